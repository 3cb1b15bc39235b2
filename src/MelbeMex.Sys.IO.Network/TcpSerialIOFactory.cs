using System;

using MelbeMex.Sys.Config;
using MelbeMex.Sys.IO.Serial;

namespace MelbeMex.Sys.IO.Network
{
    /// <summary>
    /// Creates TcpSerialIO connections to the section's IPEndpoint ("address:port"), or to the
    /// factory's own host and port when the section gives none. Each connection reports its
    /// drop to the factory's error handler.
    /// </summary>
    public class TcpSerialIOFactory : ISerialIOFactory
    {
        private string _host;
        private int _port;
        private TcpSerialIOErrorHandler _errorHandler;

        /// <summary>
        /// For a services file that names the factory by class (a Stream section's ClassName).
        /// </summary>
        public TcpSerialIOFactory()
            : this(null, 0, null)
        {
        }

        public TcpSerialIOFactory(string host, int port, TcpSerialIOErrorHandler errorHandler)
        {
            _host = host;
            _port = port;
            _errorHandler = errorHandler;
        }

        public ISerialIO Create(IConfigSection configSection, object context)
        {
            string endPoint = configSection["IPEndpoint", (string)null];
            if (endPoint == null)
                return new TcpSerialIO(_host, _port, _errorHandler);
            int colon = endPoint.LastIndexOf(':');
            return new TcpSerialIO(endPoint.Substring(0, colon), int.Parse(endPoint.Substring(colon + 1)), _errorHandler);
        }
    }
}
