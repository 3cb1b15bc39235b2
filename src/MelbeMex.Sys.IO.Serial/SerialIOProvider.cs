using System;
using MelbeMex.Sys.Config;
using MelbeMex.Sys.Loader;
using MelbeMex.Transport.CE.Core.Services;

namespace MelbeMex.Sys.IO.Serial
{
    /// <summary>
    /// A serial port listed as a provider, so that a service (COMPortsService) hands it out by
    /// name: the factory its ClassName setting names creates the port from the provider's settings.
    /// </summary>
    public class SerialIOProvider : ProviderBase, ISerialIO
    {
        private ISerialIO _port;

        public override string Description
        {
            get { return "Serial port " + _name; }
        }

        public override void Initialise(string name, IConfigSection configSection)
        {
            base.Initialise(name, configSection);
            ISerialIOFactory factory = (ISerialIOFactory)TypeHelper.CreateConfiguredInstance(configSection, "ClassName");
            _port = factory.Create(configSection, this);
        }

        public SerialIORxHandler RxHandler
        {
            get { return _port.RxHandler; }
            set { _port.RxHandler = value; }
        }

        public SerialIOErrorHandler ErrorHandler
        {
            get { return _port.ErrorHandler; }
            set { _port.ErrorHandler = value; }
        }

        public void TxBytes(byte[] data)
        {
            _port.TxBytes(data);
        }

        public override void Dispose()
        {
            if (_port != null)
                _port.Dispose();
        }
    }
}
