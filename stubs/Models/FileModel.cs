// Stand-in helper for the device models (Status: the NEC processor; Phone: the phone modem): their
// values are what a tester writes in a text file of key=value lines.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading;
using MelbeMex.Sys.Config;
using MelbeMex.Sys.IO;
using MelbeMex.Transport.CE.Core.Services;

namespace MelbeMex.Stubs.Models
{
	/// <summary>
	/// A model whose values are the key=value lines of a text file (setting "File", default the
	/// model's name + ".txt" beside the program). The file is checked once a second and read
	/// again when it changes; a missing file or key gives the default.
	/// </summary>
	public abstract class FileModel : ProviderBase
	{
		private static readonly log4net.ILog _log = log4net.LogManager.GetLogger(typeof(FileModel));

		private Dictionary<string, string> _values = new Dictionary<string, string>();
		private string _file;
		private DateTime _stamp;
		private Timer _timer;

		public override void Initialise(string name, IConfigSection configSection)
		{
			base.Initialise(name, configSection);
			_file = SatelliteFile.ResolveFileName(configSection["File", name + ".txt"]);
			Read();
			_timer = new Timer(delegate { if (File.GetLastWriteTimeUtc(_file) != _stamp) { Read(); Changed(); } }, null, 1000, 1000);
		}

		public override void Dispose()
		{
			if (_timer != null)
				_timer.Dispose();
		}

		/// <summary>
		/// Called after the file has been read again.
		/// </summary>
		protected virtual void Changed()
		{
		}

		protected string Value(string key, string defaultValue)
		{
			string value;
			return _values.TryGetValue(key, out value) ? value : defaultValue;
		}

		/// <summary>
		/// A "major.minor" value (its first word) as two numbers.
		/// </summary>
		protected int[] Pair(string key)
		{
			string[] parts = Value(key, "0.0").Split(' ')[0].Split('.');
			return new int[] { int.Parse(parts[0]), parts.Length > 1 ? int.Parse(parts[1]) : 0 };
		}

		protected float Number(string key)
		{
			return float.Parse(Value(key, "0"), CultureInfo.InvariantCulture);
		}

		private void Read()
		{
			Dictionary<string, string> values = new Dictionary<string, string>();
			try
			{
				_stamp = File.GetLastWriteTimeUtc(_file);
				if (File.Exists(_file))
				{
					foreach (string line in File.ReadAllLines(_file))
					{
						int equals = line.IndexOf('=');
						if (equals > 0)
							values[line.Substring(0, equals).Trim()] = line.Substring(equals + 1).Trim();
					}
				}
			}
			catch (IOException ex)
			{
				_log.ErrorFormat("Can't read {0}: {1}", _file, ex.Message);
			}
			_values = values;
			_log.InfoFormat("{0} model read {1}: {2} values", Name, _file, values.Count);
		}
	}
}
