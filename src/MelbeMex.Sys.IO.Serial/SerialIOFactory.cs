using System;
using MelbeMex.Sys.Config;

namespace MelbeMex.Sys.IO.Serial
{
    /// <summary>
    /// PLACEHOLDER so TcpGpsService compiles on the GPS branch: the serial issue writes the real
    /// factory for serial ports; this file is dropped at merge.
    /// </summary>
    public class SerialIOFactory : ISerialIOFactory
    {
        public ISerialIO Create(IConfigSection configSection, object context)
        {
            throw new NotImplementedException("SerialIOFactory placeholder");
        }
    }
}
