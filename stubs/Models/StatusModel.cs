// Stand-in for the Status model: what the NEC processor reports (builds, versions, battery, serial
// number, ignition), set by a tester in a key=value file, e.g.
//   CustomerBuild=2.5 Customer build
//   MapDllBuild=1.2
//   MapDataBuild=3.4 Map data
//   Battery=12.6
//   NecVersion=4.1
//   ShellConfigVersion=1.0
//   SerialNumber=SN0001
//   Ignition=ON
using System.Globalization;
using MelbeMex.Transport.CE.API;

namespace MelbeMex.Stubs.Models
{
	/// <summary>
	/// The "Status" model of the "Models" service, read from its file (see FileModel).
	/// </summary>
	public class StatusModel : FileModel, IStatusModel
	{
		public BuildInfo CustomerBuild { get { return Build("CustomerBuild"); } }
		public BuildInfo MapDllBuild { get { return Build("MapDllBuild"); } }
		public BuildInfo MapDataBuild { get { return Build("MapDataBuild"); } }
		public float Battery { get { return Number("Battery"); } }
		public int NecVersionMajor { get { return Pair("NecVersion")[0]; } }
		public int NecVersionMinor { get { return Pair("NecVersion")[1]; } }
		public int ShellConfigVersionMajor { get { return Pair("ShellConfigVersion")[0]; } }
		public int ShellConfigVersionMinor { get { return Pair("ShellConfigVersion")[1]; } }
		public string SerialNumber { get { return Value("SerialNumber", ""); } }

		public TriStateStatus Ignition
		{
			get { return string.Compare(Value("Ignition", "Off"), "ON", true, CultureInfo.InvariantCulture) == 0 ? TriStateStatus.ON : TriStateStatus.Off; }
		}

		/// <summary>
		/// "major.minor name"
		/// </summary>
		private BuildInfo Build(string key)
		{
			string value = Value(key, "0.0");
			int space = value.IndexOf(' ');
			int[] version = Pair(key);
			return new BuildInfo(version[0], version[1], space < 0 ? "" : value.Substring(space + 1));
		}
	}
}
