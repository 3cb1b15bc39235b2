/*
 * Creates serial links to a COM port exposed over TCP. The port one above the data port takes a
 * text command setting the baud rate and raw mode, and it replies with the settings it applied.
 * Once a reply confirms the speed, a StreamSerialIO is returned that connects to the data port and
 * reconnects on a later send after a failure. Ports built from config can be cached per endpoint
 * and baud rate, so several users share one link.
 */
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using MelbeMex.Sys.Config;
using MelbeMex.Sys.IO.Serial;
using log4net;

namespace MelbeMex.Transport.CE.Core.IO
{
    /// <summary>
    /// Summary description for RemoteCOMPortSerialIOFactory
    /// </summary>
    public class RemoteCOMPortSerialIOFactory : ISerialIOFactory
    {
        protected static ILog _log = LogManager.GetLogger(typeof(RemoteCOMPortSerialIOFactory));

        public RemoteCOMPortSerialIOFactory()
        {
        }

        /// <summary>
        /// Keyed by the endpoint text, a comma and the baud rate, and filled only when Shared is
        /// set. The field is static, so the cache is common to all factory instances.
        /// </summary>
        private static Dictionary<string, ISerialIO> _sharedPorts = new Dictionary<string, ISerialIO>();

        public ISerialIO Create(string endPoint, int baudRate)
        {
            // set up the end point (all in one data and control port)
            string[] parts = endPoint.Split(':');
            // Expects "address:port" with a numeric IP address; a host name or a missing port
            // throws before any connection is made.
            IPAddress address = IPAddress.Parse(parts[0]);
            int dataPort = int.Parse(parts[1]);
            // Settings go to the next port up, so data port 4000 is configured through port 4001.
            int configPort = dataPort + 1;
            bool configured = false;
            TcpClient configClient = new TcpClient();
            try
            {
                // connect
                _log.DebugFormat("address - {0}, dataPort - {1}", parts[0], dataPort);
                configClient.Connect(new IPEndPoint(address, configPort));
                Stream s = configClient.GetStream();
                using (StreamWriter configWriter = new StreamWriter(s))
                {
                    // configure
                    _log.Debug("write raw");
                    // Sends, for example, "38400 raw -echo" followed by a newline and a carriage
                    // return.
                    configWriter.Write(string.Format("{0} raw -echo\n\r", baudRate));
                    configWriter.Flush();

                    using (StreamReader configReader = new StreamReader(s))
                    {
                        // read response (expect tetherscript output)
                        //
                        // speed 38400;
                        // parity none;
                        // csize 8;
                        // stopb 1;
                        // crtscts no;
                        // xonxoff no;
                        // local yes;
                        // raw;
                        // echo no;
                        // speed 38400
                        string[] output = configReader.ReadToEnd().Split(';');
                        // The reply is read to the end of the stream and split on ';'. It succeeds
                        // on the first part whose first word is speed and whose second word equals
                        // the requested rate.
                        foreach (string line in output)
                        {
                            _log.DebugFormat("result - line {0}", line);
                            string[] bits = line.Split(' ');
                            if (bits[0].Trim() == "speed" && int.Parse(bits[1]) == baudRate)
                            {
                                _log.Debug("configured");
                                configured = true;
                                break;
                            }
                        }
                    }
                }
            }
            finally
            {
                // The configuration connection is closed whether configuration succeeds, fails or
                // throws.
                configClient.Close();
            }
            // Without a matching speed line the data connection is never opened.
            if (!configured) throw new System.ApplicationException(string.Format("Unable to configure Remote COM Port to {0}", baudRate));

            // The callback runs whenever StreamSerialIO needs a stream: first at construction, and
            // again after a failure has dropped the old one.
            return new StreamSerialIO(
                            new FunctionInvoker<Stream>(delegate
                                                {
                                                    _log.InfoFormat("Creating RemoteCOMPortSerialIOFactory on {0}:{1}", address, dataPort);
                                                    TcpClient dataClient = new TcpClient();
                                                    try
                                                    {
                                                        dataClient.Connect(new IPEndPoint(address, dataPort));
                                                    }
                                                    catch
                                                    {
                                                        // After a failed connect the client is closed before
                                                        // rethrowing, so no socket is left open.
                                                        dataClient.Close();
                                                        throw;
                                                    }
                                                    return dataClient.GetStream();
                                                }));
        }

        public ISerialIO Create(IConfigSection configSection, object context)
        {
            bool sharedPort = configSection["Shared", false];
            int baudRate = configSection["BaudRate", 38400];
            int readTimeout = configSection["ReadTimeout", -1];
            int writeTimeout = configSection["WriteTimeout", -1];
            string handshake = configSection["Handshake", "None"];	// Choice
            string ipEndPoint = configSection["IPEndpoint", string.Empty];
            string ipEndPointWithBaudRate = ipEndPoint + "," + baudRate.ToString();
            ISerialIO port = null;
            // Only shared requests consult the cache. A non-shared request always creates a new
            // port, and only a shared port is stored.
            if (sharedPort && _sharedPorts.ContainsKey(ipEndPointWithBaudRate))
            {
                port = _sharedPorts[ipEndPointWithBaudRate];
            }
            if (port == null)
            {
                port = Create(ipEndPoint, baudRate);
                if (sharedPort)
                {
                    _sharedPorts[ipEndPointWithBaudRate] = port;
                }
            }
            return port;
        }
    }
}
