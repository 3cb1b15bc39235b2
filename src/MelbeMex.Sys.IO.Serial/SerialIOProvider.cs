using System;
using MelbeMex.Sys.Config;
using MelbeMex.Sys.Loader;
using MelbeMex.Sys.Services;

namespace MelbeMex.Sys.IO.Serial
{
    /// <summary>
    /// A serial port listed as a provider, so that a service (COMPortsService) hands it out by
    /// name: the factory its ClassName setting names creates the port from the provider's settings.
    /// </summary>
    public class SerialIOProvider : IProvider, ISerialIO
    {
        private string _name;
        private ISerialIO _port;

        public string Name
        {
            get { return _name; }
        }

        public string Description
        {
            get { return "Serial port " + _name; }
        }

        public void Initialise(string name, IConfigSection configSection)
        {
            _name = name;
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

        public void Dispose()
        {
            if (_port != null)
                _port.Dispose();
        }

        public string VersionNumber
        {
            get { return string.Format("{0}.{1}", MajorNumber, MinorNumber); }
        }

        public int MajorNumber
        {
            get { return GetType().Assembly.GetName().Version.Major; }
        }

        public int MinorNumber
        {
            get { return GetType().Assembly.GetName().Version.Minor; }
        }

        public DateTime Date
        {
            get { return new System.IO.FileInfo(GetType().Assembly.ManifestModule.FullyQualifiedName).CreationTime; }
        }
    }
}
