using System;
using System.IO.Ports;
using MelbeMex.Sys.Config;
using MelbeMex.Transport.CE.Core.IO;

namespace MelbeMex.Sys.IO.Serial
{
    /// <summary>
    /// Opens the real serial port a section names: Port (the device, "COM" + PortNumber when not
    /// given), BaudRate and Handshake. Reads block until data comes, so a read timeout is not set.
    /// </summary>
    public class SerialIOFactory : ISerialIOFactory
    {
        public ISerialIO Create(IConfigSection configSection, object context)
        {
            SerialPort port = new SerialPort(configSection["Port", "COM" + configSection["PortNumber", 1]], configSection["BaudRate", 38400]);
            port.Handshake = (Handshake)Enum.Parse(typeof(Handshake), configSection["Handshake", "None"]);
            port.Open();
            return new StreamSerialIO(port.BaseStream);
        }
    }
}
