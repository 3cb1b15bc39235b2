/*
 * Relays bytes received on one serial link to another. Each chunk from the input goes first to the
 * caller's receive handler and is then sent out on the output link. Bytes sent through this object
 * go to the input. The constructor takes over the input's receive and error handlers, replacing
 * whatever was set there before.
 */
using System;

using log4net;

using MelbeMex.Sys.IO.Serial;

namespace MelbeMex.Transport.CE.Core.IO
{
    /// <summary>
    /// Summary description for SerialForwarder.
    /// </summary>
    public class SerialForwarder : ISerialIO, IDisposable
    {
        private ISerialIO _input;
        private ISerialIO _output;

        SerialIORxHandler _rxHandler;
        SerialIOErrorHandler _errorHandler;

        private ILog _log = LogManager.GetLogger(typeof(SerialForwarder));

        public SerialForwarder(ISerialIO input, ISerialIO output)
        {
            _input = input;
            // Errors are passed on with this forwarder as the sender, while received data keeps
            // the input as the sender.
            _input.ErrorHandler = new SerialIOErrorHandler(InputSerialIOError);
            _input.RxHandler = new SerialIORxHandler(InputSerialRx);
            _output = output;
        }

        private void InputSerialIOError(ISerialIO sender, Exception ex)
        {
            if(_errorHandler != null)
            {
                _errorHandler(this, ex);
            }
        }

        private void InputSerialRx(ISerialIO sender, byte[] data)
        {
            if(_rxHandler != null)
            {
                _rxHandler(sender, data);
            }
            // Forwarding runs after the handler has been called. A failure to send is only logged,
            // not raised, and a null output simply skips sending.
            try
            {
                if (_output != null)
                {
                    _output.TxBytes(data);
                }
            }
            catch (Exception ex)
            {
                _log.Error("Error forwarding Data to outstream", ex);
            }
        }

        #region ISerialIO Members

        public SerialIOErrorHandler ErrorHandler
        {
            get
            {
                return _errorHandler;
            }
            set
            {
                _errorHandler = value;
            }
        }

        public SerialIORxHandler RxHandler
        {
            get
            {
                return _rxHandler;
            }
            set
            {
                _rxHandler = value;
            }
        }

        public void TxBytes(byte[] data)
        {
            _input.TxBytes(data);
        }

        #endregion

        #region IDisposable Members

        public void Dispose()
        {
        }

        #endregion
    }
}
