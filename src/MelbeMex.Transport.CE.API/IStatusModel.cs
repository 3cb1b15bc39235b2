namespace MelbeMex.Transport.CE.API
{
    /// <summary>
    /// A build's version: major and minor number and its name.
    /// </summary>
    public class BuildInfo
    {
        public BuildInfo(int buildMajor, int buildMinor, string buildName)
        {
            BuildMajor = buildMajor;
            BuildMinor = buildMinor;
            BuildName = buildName;
        }

        public int BuildMajor { get; private set; }
        public int BuildMinor { get; private set; }
        public string BuildName { get; private set; }
    }

    /// <summary>
    /// The unit's state as the NEC processor reports it: builds, versions, battery, serial number
    /// and ignition.
    /// </summary>
    public interface IStatusModel : IModel
    {
        /// <summary>
        /// The terminal's (WinCE) firmware build.
        /// </summary>
        BuildInfo CustomerBuild { get; }
        BuildInfo MapDllBuild { get; }
        BuildInfo MapDataBuild { get; }
        /// <summary>
        /// Battery voltage in volts.
        /// </summary>
        float Battery { get; }
        int NecVersionMajor { get; }
        int NecVersionMinor { get; }
        int ShellConfigVersionMajor { get; }
        int ShellConfigVersionMinor { get; }
        string SerialNumber { get; }
        /// <summary>
        /// ON or Off.
        /// </summary>
        TriStateStatus Ignition { get; }
    }
}
