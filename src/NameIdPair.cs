namespace MelbeMex.Transport.CE.Core
{
	/// <summary>
	/// Plain id and name holder; ToString returns only the name, so list controls show the name.
	/// </summary>
	public class NameIdPair
	{
		public NameIdPair(int id, string name, string tag)
		{
			_id   = id;
			_name = name;
			_tag  = tag;
		}

		public NameIdPair(int id, string name)
		{
			_id   = id;
			_name = name;
			// Tag defaults to empty rather than null so callers can use it without a null check.
			_tag = "";
		}

		public override string ToString()
		{
			return _name;
		}

        public string Name
		{
			get
			{
				return _name;
			}
			set
			{
				_name = value;
			}
		}

		public string Tag
		{
			get
			{
				return _tag;
			}
			set
			{
				_tag= value;
			}
		}

		public int Id
		{
			get
			{
				return _id;
			}
			set
			{
				_id = value;
			}
		}

		private int _id = -1;
		private string _name = "";
		private string _tag = "";

	}
}
