using System;
using System.IO;
using System.Net.Sockets;

using MelbeMex.Sys.IO.Serial;

namespace MelbeMex.Sys.IO.Network
{
    public delegate void TcpSerialIOErrorHandler(TcpSerialIO sender, Exception ex);

    /// <summary>
    /// A serial stream over a TCP connection. The first read failure, or the far end closing,
    /// goes to ErrorHandler and to the handler given at creation, and reading stops; nothing is
    /// reported once the stream has been disposed.
    /// </summary>
    public class TcpSerialIO : ISerialIO
    {
        private TcpClient _client;
        private NetworkStream _stream;
        private byte[] _rxBuffer = new byte[1024];
        private TcpSerialIOErrorHandler _droppedHandler;
        private SerialIORxHandler _rxHandler;
        private SerialIOErrorHandler _errorHandler;
        private volatile bool _disposed = false;

        /// <summary>
        /// Connects at once; a failed connect throws.
        /// </summary>
        public TcpSerialIO(string host, int port, TcpSerialIOErrorHandler droppedHandler)
        {
            _droppedHandler = droppedHandler;
            _client = new TcpClient();
            _client.Connect(host, port);
            _stream = _client.GetStream();
            _stream.BeginRead(_rxBuffer, 0, _rxBuffer.Length, new AsyncCallback(StreamEndRead), null);
        }

        private void StreamEndRead(IAsyncResult ar)
        {
            try
            {
                int len = _stream.EndRead(ar);
                if (len == 0)
                    throw new IOException("Connection closed by the remote end");
                if (_rxHandler != null)
                {
                    byte[] data = new byte[len];
                    Array.Copy(_rxBuffer, 0, data, 0, len);
                    _rxHandler(this, data);
                }
                _stream.BeginRead(_rxBuffer, 0, _rxBuffer.Length, new AsyncCallback(StreamEndRead), null);
            }
            catch (Exception ex)
            {
                if (_disposed)
                    return;
                if (_errorHandler != null)
                    _errorHandler(this, ex);
                if (_droppedHandler != null)
                    _droppedHandler(this, ex);
            }
        }

        /// <summary>
        /// A failed write throws to the caller.
        /// </summary>
        public void TxBytes(byte[] data)
        {
            _stream.Write(data, 0, data.Length);
        }

        public SerialIORxHandler RxHandler
        {
            get { return _rxHandler; }
            set { _rxHandler = value; }
        }

        public SerialIOErrorHandler ErrorHandler
        {
            get { return _errorHandler; }
            set { _errorHandler = value; }
        }

        public void Dispose()
        {
            _disposed = true;
            _client.Close();
        }
    }
}
