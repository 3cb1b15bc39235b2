using System;
using System.Collections.Generic;
using System.Collections;
using System.Text;
using MelbeMex.Sys;
using MelbeMex.Sys.Services;
using MelbeMex.Sys.GPS;
using MelbeMex.Transport.CE;
using log4net;
using MelbeMex.Sys.IO.Serial;
using MelbeMex.Sys.IO.Network;
using MelbeMex.Sys.Config;
using MelbeMex.Sys.IO;
using System.Threading;
using System.Windows.Forms;
using MelbeMex.Transport.CE.Core.IO;

namespace MelbeMex.Transport.CE.Core.Services
{
    /// <summary>
    /// GPS service that reads NMEA sentences from a TCP stream, optionally copies them to a virtual
    /// COM port, and re-raises the model's events so subscribers survive reconnects.
    /// </summary>
    public class TcpGpsService : IService, IDisposable, IVersion, System.Collections.IEnumerable, IGPSService, IGPSProcessed, IGPSRaw
    {
        static ILog _log = LogManager.GetLogger(typeof(TcpGpsService));

        private string _name = "GPS";
        ProviderCollection _providers = new ProviderCollection();
        private ISerialIO _tcpSerial = null;
        GPSModel _gpsModel = null;
        private IConfigSection _streamSection = null;
        TcpSerialIOFactory _factory = null;
        System.Threading.Timer _timer = null;
        bool _stopThread = false;
        Thread _dataCheckingThread = null;
        bool _modelStopped = true;
        DateTime _lastReceivedTime;
        object _syncTime = null;
        private VirtualComPort _virtualPort = null;
        private ISerialIO _virtualStream = null;
        private SerialForwarder _gpsStreamForwarder = null;

        public string Name {
            get {
                return _name;
            }
        }

        public void AddProvider(IProvider provider)
        {
            _providers.Add(provider);
        }

        public void Initialise(string name, IConfigSection configSection)
        {
            _name = name;
            _factory = new TcpSerialIOFactory(null, 0, this.TcpError);
            _streamSection = configSection.GetConfigSection("Stream");

            _syncTime = new object();
            _modelStopped = true;

            // A failed virtual port only logs and releases what was made; the GPS stream is still
            // created below.
            try
            {
                IConfigSection virtualSerialSection = configSection.GetConfigSection("VirtualPort");
                if (virtualSerialSection.Key != null && virtualSerialSection.Key.Equals("VirtualPort") == true)
                {
                    // Port number falls back to 4 when the section does not give one.
                    int portNumber = virtualSerialSection["PortNumber", 4];
                    this._virtualPort = new VirtualComPort(portNumber, "Virtual GPS COM Port");
                    SerialIOFactory serialFactory = new SerialIOFactory();
                    this._virtualStream = serialFactory.Create(virtualSerialSection, this);
                }
            }
            catch (Exception e)
            {
                _log.Error("Unable to create Virtual GPS port", e);
                if (this._virtualStream != null)
                {
                    this._virtualStream.Dispose();
                    this._virtualStream = null;
                }
                if (this._virtualPort != null)
                {
                    this._virtualPort.Dispose();
                    this._virtualPort = null;
                }
            }

            CreateGpsModel();
        }

        /// <summary>
        /// Providers are disposed and the list set to null, so enumerating after Dispose fails.
        /// </summary>
        public void Dispose()
        {
            _stopThread = true;
            // No TCP error, data timeout or pending retry rebuilds the connection after this.
            _modelStopped = true;
            if (_timer != null)
                _timer.Dispose();
            if (_providers != null)
            {
                foreach (IProvider provider in _providers)
                {
                    if (provider != null)
                        provider.Dispose();
                }
            }
            _providers = null;
            if (_gpsModel != null) {
                _gpsModel.Dispose();
                _gpsModel = null;
            }
            if (this._virtualStream != null)
            {
                this._virtualStream.Dispose();
                this._virtualStream = null;
            }
            if (this._tcpSerial != null)
            {
                this._tcpSerial.Dispose();
                this._tcpSerial = null;
            }
            if (this._virtualPort != null)
            {
                this._virtualPort.Dispose();
                this._virtualPort = null;
            }
        }

        #region IGPSService Members
        public IGPSProcessed Processed {
            get { return this;}
        }

        public IGPSRaw Raw {
            get { return this; }
        }

        public string VersionNumber
        {
            get { return String.Format("{0}.{1}", MajorNumber, MinorNumber); }
        }

        public int MajorNumber
        {
            get { return GetType().Assembly.GetName().Version.Major; }
        }

        public int MinorNumber
        {
            get { return GetType().Assembly.GetName().Version.Minor; }
        }

        /// <summary>
        /// Uses the assembly file's creation time as its build date.
        /// </summary>
        public DateTime Date {
            get { 
                //Hack bull to find out the build date of this assembly. 
                string location = GetType().Assembly.ManifestModule.FullyQualifiedName;
                System.IO.FileInfo file = new System.IO.FileInfo(location);
                return file.CreationTime;
             }
        }
        #endregion

        public IEnumerator GetEnumerator()
        {
            return _providers.GetEnumerator();
        }

        private void CreateGpsModel()
        {
            try
            {
                this._tcpSerial = _factory.Create(_streamSection, this);

                //Send a request to have the GPS Data always sent without the request. JSON is what we must be turned on
                //  https://gpsd.gitlab.io/gpsd/gpsd_json.html
                string json = "?WATCH={\"nmea\":true}";
                byte[] bytes = Encoding.ASCII.GetBytes( json );
                this._tcpSerial.TxBytes( bytes );

                // With a virtual port the model reads through the forwarder, so each sentence is
                // also copied to the virtual COM port.
                if (this._virtualStream != null)
                {
                    this._gpsStreamForwarder = new SerialForwarder(this._tcpSerial, this._virtualStream);
                    _gpsModel = new GPSModel(this._gpsStreamForwarder);
                }
                else
                {
                    _gpsModel = new GPSModel(this._tcpSerial);
                }
                _gpsModel.GPGGARawValue += new GPSRawValueChanged(GpsModel_GPGGARawValue);
                _gpsModel.GPRMCRawValue += new GPSRawValueChanged(GpsModel_GPRMCRawValue);
                _gpsModel.GPRMCReceived += new GPSValueChanged( GpsModel_GPRMCReceived );
                _gpsModel.GPZDARawValue += new GPSRawValueChanged(GpsModel_GPZDARawValue);
                _gpsModel.NMEARawValue += new GPSRawValueChanged(GpsModel_NMEARawValue);
                _gpsModel.RawValue += new GPSRawValueChanged(GpsModel_RawValue);
                _gpsModel.ValidChanged += new GPSValueChanged(GpsModel_ValidChanged);
                // Cleared so a later TCP error or data timeout may trigger one rebuild of this
                // connection.
                _modelStopped = false;
                _stopThread = false;
                // Start the timeout window now so the watchdog does not fire before the first
                // sentence arrives.
                _lastReceivedTime = DateTime.Now;
                // Each model gets its own watchdog thread; ClearGpsModel sets _stopThread to end
                // the previous one, and one that sleeps through that ends as it is no longer current.
                Thread dataCheckingThread = new Thread(new ThreadStart(this.DataReceivedThread));
                dataCheckingThread.Name = "Check GPS Data being received";
                _dataCheckingThread = dataCheckingThread;
                dataCheckingThread.Start();
            }
            catch (Exception ex)
            {
                // Any failure leaves no half-built model or socket behind, and a one-shot timer
                // (infinite period) retries after 10 seconds.
                _log.ErrorFormat("Error creating GPS Model, while try again in 10 seconds. {0}", ex.Message);
                ClearGpsModel();
                _timer = new System.Threading.Timer(RetryCreateGpsModel, null, 10000, Timeout.Infinite);
            }
        }

        private void RetryCreateGpsModel(object state)
        {
            // The one-shot timer is finished once it fires; CreateGpsModel makes a new one if it
            // fails again.
            _timer.Dispose();
            CreateGpsModel();
        }

        /// <summary>
        /// Called by the TCP factory on socket errors; _modelStopped makes sure only the first
        /// error of a connection triggers a rebuild.
        /// </summary>
        private void TcpError(TcpSerialIO sender, Exception ex)
        {
            _log.Error("Error on GPS TCP port, will recreate TCP Connection and GPS Model", ex);
            // The same lock as the watchdog's rebuild, so only one of them rebuilds.
            lock (_syncTime)
            if (_modelStopped == false)
            {
                _modelStopped = true;
                ResetGpsModel();
            }
        }

        /// <summary>
        /// Sets _stopThread first so the current watchdog thread exits, then detaches handlers so
        /// the old model raises nothing through this service.
        /// </summary>
        private void ClearGpsModel()
        {            
            _stopThread = true;
            if (_gpsModel != null)
            {
                _gpsModel.Dispose();
                _gpsModel.GPGGARawValue -= new GPSRawValueChanged(GpsModel_GPGGARawValue);
                _gpsModel.GPRMCRawValue -= new GPSRawValueChanged(GpsModel_GPRMCRawValue);
                _gpsModel.GPRMCReceived -= new GPSValueChanged(GpsModel_GPRMCReceived);
                _gpsModel.GPZDARawValue -= new GPSRawValueChanged(GpsModel_GPZDARawValue);
                _gpsModel.NMEARawValue -= new GPSRawValueChanged(GpsModel_NMEARawValue);
                _gpsModel.RawValue -= new GPSRawValueChanged(GpsModel_RawValue);
                _gpsModel.ValidChanged -= new GPSValueChanged(GpsModel_ValidChanged);
                _gpsModel = null;
            }
            if (this._tcpSerial != null)
            {
                this._tcpSerial.Dispose();
                this._tcpSerial = null;
            }
        }

        /// <summary>
        /// Subscribers get one last GPRMCReceived before reconnecting; after the clear Position is
        /// a new empty GPRMCPosition because no model exists.
        /// </summary>
        private void ResetGpsModel()
        {
            ClearGpsModel();
            if (GPRMCReceived != null)
            {
                GPRMCReceived(this, this.Position);
            }
            CreateGpsModel();
        }

        private void DataReceivedThread()
        {
            int sleepCount = 0;
            bool resetGpsModel = false;
            while (_stopThread == false && _dataCheckingThread == Thread.CurrentThread)
            {
                //check every 30 seconds
                if (sleepCount >= 30 * 10)
                {
                    TimeSpan diffInTime;
                    lock (_syncTime)
                    {
                        diffInTime = DateTime.Now - _lastReceivedTime;
                    }
                    // More than 30 seconds since the last RawValue means the stream is treated as
                    // dead and the connection is rebuilt.
                    if (diffInTime.TotalSeconds > 30)
                    {
                        _log.ErrorFormat("Havn't received GPS data for {0}, re create GPS connection", diffInTime.TotalSeconds);
                        resetGpsModel = true;
                        _stopThread = true;
                    }

                    //reset the sleep count
                    sleepCount = 0;
                }
                // Skipping the sleep once stopping lets the loop exit at once instead of after
                // another 100 ms.
                if (_stopThread == false)
                    Thread.Sleep(100);
                sleepCount++;
            }

            // Only rebuild if no TCP error has already done so; setting _modelStopped first, under
            // the lock TcpError takes, keeps TcpError from starting a second rebuild.
            lock (_syncTime)
            if (resetGpsModel == true && _modelStopped == false)
            {
                _modelStopped = true;
                ClearGpsModel();
                CreateGpsModel();
            }
        }

        void GpsModel_ValidChanged(IGPSProcessed sender, GPRMCPosition position)
        {
            if (ValidChanged != null)
            {
                ValidChanged(sender, position);
            }
        }

        /// <summary>
        /// Every raw sentence refreshes the timestamp the watchdog thread checks, under the same
        /// lock.
        /// </summary>
        void GpsModel_RawValue(IGPSRaw sender, string rawString)
        {
            lock (_syncTime)
            {
                _lastReceivedTime = DateTime.Now;
            }

            if (RawValue != null)
            {
                RawValue(sender, rawString);
            }
        }

        void GpsModel_NMEARawValue(IGPSRaw sender, string rawString)
        {
            if (NMEARawValue != null)
            {
                NMEARawValue(sender, rawString);
            }
        }

        void GpsModel_GPZDARawValue(IGPSRaw sender, string rawString)
        {
            if (GPZDARawValue != null)
            {
                GPZDARawValue(sender, rawString);
            }
        }

        void GpsModel_GPRMCReceived(IGPSProcessed sender, GPRMCPosition position)
        {            
            if (GPRMCReceived != null)
            {
                GPRMCReceived(sender, position);
            }
        }

        void GpsModel_GPRMCRawValue(IGPSRaw sender, string rawString)
        {
            if (GPRMCRawValue != null)
            {
                GPRMCRawValue(sender, rawString);
            }
        }

        void GpsModel_GPGGARawValue(IGPSRaw sender, string rawString)
        {
            if (GPGGARawValue != null)
            {
                GPGGARawValue(sender, rawString);
            }
        }

        #region IGPSProcessed Members

        public event GPSValueChanged GPRMCReceived;

        /// <summary>
        /// Returns an empty position while no model exists, such as during a reconnect or retry
        /// wait.
        /// </summary>
        public GPRMCPosition Position
        {
            get
            {
                if (_gpsModel != null)
                    return _gpsModel.Position;
                return new GPRMCPosition();
            }
        }

        public event GPSValueChanged ValidChanged;

        #endregion

        #region IGPSPRaw Members

        public event GPSRawValueChanged GPGGARawValue;

        public event GPSRawValueChanged GPRMCRawValue;

        public event GPSRawValueChanged GPZDARawValue;

        public event GPSRawValueChanged NMEARawValue;

        public event GPSRawValueChanged RawValue;

        #endregion
    }
}
