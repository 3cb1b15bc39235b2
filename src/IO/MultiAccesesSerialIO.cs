/*
 * Adapts a shared MultiAccessCOMPortService to ISerialIO. It subscribes to the service's receive
 * and error events and relays each one to whichever handlers the caller has set. Outgoing bytes go
 * straight to the service's Send. Dispose unsubscribes both handlers from the service.
 */
using System;

using MelbeMex.Sys.IO.Serial;
using log4net;

using MelbeMex.Transport.CE.Core.Services;
using MelbeMex.Transport.GenericProtocol.Logistics;

namespace MelbeMex.Transport.CE.Core.IO
{
    /// <summary>
    /// Summary description for MultiAccesesSerialIO.
    /// </summary>
    public class MultiAccesesSerialIO : ISerialIO, IDisposable
    {
        private static readonly ILog _log = LogManager.GetLogger(typeof(MultiAccesesSerialIO));

        private readonly MultiAccessCOMPortService _service;

        public MultiAccesesSerialIO(MultiAccessCOMPortService service)
        {
            // A null service is only logged and the object is still built; TxBytes then does
            // nothing and no events ever arrive.
            if (service != null)
            {
                _service = service;
                _service.OnReceived += new SerialIORxHandler(Service_OnReceived);
                _service.OnError += new SerialIOErrorHandler(Service_OnError);
            }
            else
            {
                _log.Error("Error initialise MultiAccesesSerialIO.  service cannot be null");
            }           
        }

        private void Service_OnError(ISerialIO sender, Exception ex)
        {
            if(errorHandler != null)
            {
                // The sender passed on is the one the service supplied, not this adapter.
                errorHandler(sender, ex);
            }
        }

        private void Service_OnReceived(ISerialIO sender, byte[] data)
        {
            if(receiveHandler != null)
            {
                receiveHandler(sender, data);
            }
        }


        private SerialIORxHandler receiveHandler; // delegate
        public SerialIORxHandler RxHandler
        {
            get { return receiveHandler; }
            set { receiveHandler = value; }
        }

        private SerialIOErrorHandler errorHandler;
        public SerialIOErrorHandler ErrorHandler
        {
            get { return errorHandler; }
            set { errorHandler = value; }
        }

        public void TxBytes(byte[] data)
        {
            if (_service != null)
            {
                _service.Send(data);
            }
        }

        #region IDisposable Members

        /// <summary>
        /// Detaches from the service's events.
        /// </summary>
        public void Dispose()
        {
            if (_service != null)
            {
                // A new delegate over the same instance method equals the one added in the
                // constructor, so this removes that subscription.
                _service.OnReceived -= new SerialIORxHandler(Service_OnReceived);
                _service.OnError -= new SerialIOErrorHandler(Service_OnError);
            }
        }

        #endregion
    }
}
