using System;
using System.Collections;
using System.IO;
using System.Threading;

using log4net;

using MelbeMex.Sys;
using MelbeMex.Sys.Config;
using MelbeMex.Sys.GPS;
using MelbeMex.Sys.IO.Serial;
using MelbeMex.Sys.Loader;
using MelbeMex.Sys.Services;

namespace MelbeMex.Transport.CE.Core.Services
{
    /// <summary>
    /// Collects bytes from a configured serial stream and raises OnBarCodeReceived once per line,
    /// tagging each bar code with the GPS position current when its line terminator arrived.
    /// </summary>
    public class BarCodeService : IService, IRunnable
    {
        //-------------------------------------------------------------------------
        public delegate void BarCodeReceivedDelegate( BarCode barCode );
        //-------------------------------------------------------------------------
        public event BarCodeReceivedDelegate OnBarCodeReceived;

        //-------------------------------------------------------------------------
        public void Dispose()
        {
            // Safe to call more than once: both fields are nulled after disposal, so a second call
            // does nothing.
            if (_providers != null)
            {
                foreach (IProvider provider in _providers)
                {
                    if (provider != null)
                    {
                        provider.Dispose();
                    }
                }
            }

            // After Dispose, AddProvider and GetEnumerator throw because the collection is gone.
            _providers = null;

            if (_timer != null)
            {
                _timer.Dispose();
            }

            if (_barCodeStream != null)
            {
                _barCodeStream.Dispose();
                _barCodeStream = null;
            }
        }

        //-----------------------------------------------------------------------
        public void AddProvider(IProvider provider)
        {
            _providers.Add(provider);
        }

        //-----------------------------------------------------------------------
        public void Initialise(string name, IConfigSection configSection)
        {
            _name = name;

            // The "Stream" section is kept because OpenBarCode passes it to the factory again on
            // every retry.
            _streamSection = configSection.GetConfigSection("Stream");
            _factory = (ISerialIOFactory) TypeHelper.CreateConfiguredInstance(_streamSection, "ClassName");

            // The buffer must exist before OpenBarCode hooks RxHandler, since data can arrive as
            // soon as the stream is created.
            _buffer = new MemoryStream();
            OpenBarCode();
        }

        //-----------------------------------------------------------------------
        public string Name
        {
            get
            {
                return _name;
            }
        }

        //-----------------------------------------------------------------------
        public string VersionNumber
        {
            get
            {
                return string.Format("{0}.{1}", MajorNumber, MinorNumber);
            }
        }

        //-----------------------------------------------------------------------
        public int MajorNumber
        {
            get
            {
                return GetType().Assembly.GetName().Version.Major;
            }
        }

        //-----------------------------------------------------------------------
        public int MinorNumber
        {
            get
            {
                return GetType().Assembly.GetName().Version.Minor;
            }
        }

        //-----------------------------------------------------------------------
        public DateTime Date
        {
            get
            {
                string fileName = GetType().Assembly.ManifestModule.FullyQualifiedName;
                FileInfo fileInfo = new FileInfo(fileName);
                return fileInfo.CreationTime;
            }
        }

        //-----------------------------------------------------------------------
        public IEnumerator GetEnumerator()
        {
            return _providers.GetEnumerator();
        }

        //-----------------------------------------------------------------------
        private void BarCodeSerialIOError(ISerialIO sender, Exception ex)
        {
            _log.Error("IO Error reading bar code data", ex);
        }

        //-----------------------------------------------------------------------
        private void BarCodeSerialRx(ISerialIO sender, byte[] data)
        {
            try
            {
                foreach (byte dataByte in data)
                {
                    // Zero bytes are dropped outright so they never reach the buffer or the bar
                    // code text.
                    if (dataByte != 0)
                    {
                        _buffer.WriteByte(dataByte);

                        // The terminator itself is kept in the buffer. A CR LF pair closes two
                        // lines, so the second holds only LF and the emptiness check below has to
                        // filter it out.
                        if ((dataByte == '\n') || (dataByte == '\r'))
                        {
                            // Tagged with an empty position before Run has set _gps, or without
                            // a GPS service.
                            BarCode barCode = new BarCode(_buffer.ToArray(), _gps != null ? _gps.Processed.Position : new GPRMCPosition());

                            // A fresh buffer per line, so the array handed to BarCode is never
                            // written again.
                            _buffer = new MemoryStream();

                            // if not empty string
                            if ( (barCode.BarCodeString.Length > 0) && (OnBarCodeReceived != null) )
                            {
                                OnBarCodeReceived( barCode ); // public
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure, including one thrown by a subscriber, stops processing the rest of
                // this chunk; bytes after the failure are lost.
                _log.Error("Error reading bar code data", ex);
            }
        }

        //-----------------------------------------------------------------------
        private void OpenBarCode()
        {
            try
            {
                // The factory gets this service as the owner of the stream it builds.
                _barCodeStream = _factory.Create(_streamSection, this);
                _barCodeStream.ErrorHandler = new SerialIOErrorHandler(BarCodeSerialIOError);
                _barCodeStream.RxHandler = new SerialIORxHandler(BarCodeSerialRx);
            }
            catch( Exception e )
            {
                _log.ErrorFormat( "Error creating Bar Code Service, will retry again in 10 seconds. {0}", e.Message );
                // One-shot timer: a 10000 ms due time with an infinite period, so each failure
                // schedules exactly one retry; RetryOpenBarCode runs on a thread-pool thread.
                _timer = new Timer(RetryOpenBarCode, null, 10000, Timeout.Infinite);
            }
        }

        //-----------------------------------------------------------------------
        private void RetryOpenBarCode( object state )
        {
            // The timer is disposed before retrying so that, if the retry fails again, the new
            // timer replaces it rather than leaking the old one.
            _timer.Dispose();
            OpenBarCode();
        }
        //-------------------------------------------------------------------------
        public void Run()
        {
            // The GPS lookup waits until Run, when the services list is expected to be filled; the
            // lookup gives null if "GPS" isn't an IGPSService.
            _gps = ServicesList.Instance["GPS"] as IGPSService;
        }
        //-----------------------------------------------------------------------


        //-----------------------------------------------------------------------
        private string _name;
        private ISerialIO _barCodeStream;
        private MemoryStream _buffer;
        private IGPSService _gps;
        private IConfigSection _streamSection;
        private ISerialIOFactory _factory;
        private ProviderCollection _providers = new ProviderCollection();
        
        private Timer _timer;
        private static ILog _log = LogManager.GetLogger(typeof(BarCodeService));
        //-------------------------------------------------------------------------
    }
}
