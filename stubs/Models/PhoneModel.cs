// Stand-in for the Phone model: what the phone modem reports (fleet phone book held, GPRS, call,
// SMS messages), set by a tester in a key=value file, e.g.
//   FleetPhoneBookId=5.3
//   GprsStatus=true
//   IsOnCall=false
//   UnreadSms=true
//   Sms=2 new messages
// A change of UnreadSms raises OnSmsReadChanged, a change of Sms raises OnSmsUpdated.
using MelbeMex.Transport.CE.API;
using MelbeMex.Transport.CE.API.Model;
using MelbeMex.Transport.CE.Core;
using MelbeMex.Transport.GenericProtocol.Logistics.Lists;

namespace MelbeMex.Stubs.Models
{
	/// <summary>
	/// The "Phone" model of the "Models" service, read from its file (see FileModel); its events
	/// are raised on the UI thread. Summary is the "Sms" value.
	/// </summary>
	public class PhoneModel : FileModel, IPhoneModel, ISummary
	{
		private bool _unread;
		private string _summary;

		public event IPhoneModelEvent OnSmsReadChanged;
		public event IPhoneModelEvent OnSmsUpdated;

		public ListId FleetPhoneBookId
		{
			get { int[] id = Pair("FleetPhoneBookId"); return new ListId(id[0], id[1]); }
		}

		public bool GprsStatus { get { return Flag("GprsStatus"); } }
		public bool IsOnCall { get { return Flag("IsOnCall"); } }
		public bool UnreadSmsMessages { get { return Flag("UnreadSms"); } }
		public string Summary { get { return Value("Sms", ""); } }

		public override void Initialise(string name, MelbeMex.Sys.Config.IConfigSection configSection)
		{
			base.Initialise(name, configSection);
			_unread = UnreadSmsMessages;
			_summary = Summary;
		}

		protected override void Changed()
		{
			if (_unread != UnreadSmsMessages)
			{
				_unread = UnreadSmsMessages;
				UISafeInvoker.Instance.BeginInvoke(delegate { if (OnSmsReadChanged != null) OnSmsReadChanged(this); });
			}
			if (_summary != Summary)
			{
				_summary = Summary;
				UISafeInvoker.Instance.BeginInvoke(delegate { if (OnSmsUpdated != null) OnSmsUpdated(this); });
			}
		}

		private bool Flag(string key)
		{
			return bool.Parse(Value(key, "false"));
		}
	}
}
