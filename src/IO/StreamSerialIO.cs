/*
 * Wraps a Stream as an ISerialIO using a chain of asynchronous reads into one buffer. Each
 * completed read is copied out and handed to the receive handler before the next read starts. It
 * takes either an existing stream or a callback that opens one. With a callback, a read or write
 * failure closes and drops the stream, so the next send opens a fresh one. Failures on either path
 * are logged and passed to the error handler.
 */
using System;

using log4net;

using MelbeMex.Sys.IO.Serial;
using System.IO;
using System.Net.Sockets;

namespace MelbeMex.Transport.CE.Core.IO
{
    public class StreamSerialIO : ISerialIO, IDisposable
    {
        protected static ILog _log = LogManager.GetLogger(typeof(StreamSerialIO));

        private FunctionInvoker<Stream> _createStreamCallback;
        private Stream _stream;
        private SerialIORxHandler _rxHandler;
        private SerialIOErrorHandler _errorHandler;
        /// <summary>
        /// Reused by each read; received bytes are copied into a new array before the next read
        /// starts.
        /// </summary>
        private byte[] _rxBuffer = new byte[1024];

        public StreamSerialIO(Stream stream)
        {
            _stream = stream;
            _stream.BeginRead(_rxBuffer, 0, _rxBuffer.Length, new AsyncCallback(StreamEndRead), _stream);
        }

        private Stream GetStream()
        {
            // The unlocked test skips locking once a stream exists, and the test repeated under
            // the lock stops two callers from both opening a stream.
            if (_stream == null && _createStreamCallback != null)
            {
                lock (_createStreamCallback)
                {
                    if (_stream == null)
                    {
                        _stream = _createStreamCallback();
                        // Starting the read chain here lets received data flow as soon as a stream
                        // exists, even before anything is sent.
                        _stream.BeginRead(_rxBuffer, 0, _rxBuffer.Length, new AsyncCallback(StreamEndRead), _stream);
                    }
                }
            }
            return _stream;
        }

        public StreamSerialIO(FunctionInvoker<Stream> createStreamCallback)
        {
            _createStreamCallback = createStreamCallback;
            GetStream();
        }

        private void StreamEndRead(IAsyncResult ar)
        {
            try
            {
                // The stream travels as the async state, so the chain keeps reading the stream it
                // started on even after _stream is replaced.
                Stream stream = (Stream)ar.AsyncState;
                if (stream != null) // if we have chucked the stream
                {
                    int len = stream.EndRead(ar);
                    // A zero-length read is end of stream: it fails like a read error.
                    if (len == 0) throw new IOException("End of stream");
                    if (len > 0)
                    {
                        if (_rxHandler != null)
                        {
                            byte[] data = new byte[len];
                            Array.Copy(_rxBuffer, 0, data, 0, len);
                            _rxHandler(this, data);
                        }
                    }
                    // Each completed read starts the next one; an exception anywhere above ends
                    // the chain for this stream.
                    stream.BeginRead(_rxBuffer, 0, _rxBuffer.Length, new AsyncCallback(StreamEndRead), stream);
                }
            }
            catch (Exception ex)
            {
                _log.Error("StreamSerialIO_StreamEndRead Exception", ex);
                // if we created the stream
                if (_createStreamCallback != null)
                {
                    // close and lose it so we recreate it on next Tx
                    ((Stream)ar.AsyncState).Close();
                    // Only a stream opened by the callback is dropped; a stream given to the
                    // constructor stays in place, but its reads have stopped.
                    _stream = null;
                }
                if (_errorHandler != null)
                {
                    _errorHandler(this, ex);
                }
            }
        }



        public void TxBytes(byte[] data)
        {
            // May open a new stream through the callback if the previous one was dropped; with
            // neither a stream nor a callback, nothing is sent.
            Stream stream = GetStream();
            if (stream != null)
            {
                try
                {
                    stream.Write(data, 0, data.Length);
                }
                catch (Exception ex)
                {
                    _log.Error("StreamSerialIO_TxBytes Exception", ex);
                    // if we created the stream
                    if (_createStreamCallback != null)
                    {
                        // close and lose it so we recreate it on next Tx
                        stream.Close();
                        _stream = null;
                    }
                    if (_errorHandler != null)
                    {
                        _errorHandler(this, ex);
                    }
               }
            }
        }

        #region ISerialIO Members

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

        #endregion

        #region IDisposable Members

        /// <summary>
        /// Closes only the current stream; a dropped stream was already closed when it was dropped.
        /// </summary>
        public void Dispose()
        {
            if (_stream != null)
            {
                _stream.Close();
            }
        }

        #endregion
    }
}
