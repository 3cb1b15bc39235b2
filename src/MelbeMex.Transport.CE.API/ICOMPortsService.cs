using MelbeMex.Sys.IO.Serial;

namespace MelbeMex.Transport.CE.API
{
    /// <summary>
    /// The configured serial ports, found by name.
    /// </summary>
    public interface ICOMPortsService
    {
        /// <summary>
        /// The named port, or null when there is none of that name.
        /// </summary>
        ISerialIO GetComPort(string name);
    }
}
