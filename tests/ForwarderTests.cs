using System.Diagnostics;
using OsProcess = System.Diagnostics.Process;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using System.Xml;
using MelbeMex.Sys.Config;
using MelbeMex.Transport.CE.Core.Services;
using Xunit;

namespace MelbeMex.Transport.CE.Core.Tests
{
    public class ForwarderTests
    {
        private static IConfigSection Section(string xml)
        {
            XmlDocument document = new XmlDocument();
            document.LoadXml(xml);
            return new XmlConfigSection(document.DocumentElement);
        }

        /// <summary>Opens the app side of a virtual port as another app would, writes and reads.</summary>
        private static string AppSide(int port, string write, int length)
        {
            using (FileStream app = new FileStream("/tmp/melbemex-ports/COM" + port, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite, 1))
            {
                app.Write(Encoding.ASCII.GetBytes(write), 0, write.Length);
                byte[] read = new byte[length];
                for (int count = 0; count < length; )
                {
                    Task<int> next = app.ReadAsync(read, count, length - count);
                    Assert.True(next.Wait(3000));
                    count += next.Result;
                }
                return Encoding.ASCII.GetString(read);
            }
        }

        [Fact]
        public void ComPortForwarderJoinsTheRemotePortToTheVirtualPortBothWays()
        {
            // the remote COM port server stand-in echoes, so what an app writes to COM7: comes back
            // only if it went out to the remote port and back
            ProcessStartInfo info = new ProcessStartInfo("python3", Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs/remote_com_server.py"));
            info.UseShellExecute = false;
            info.RedirectStandardOutput = true;
            OsProcess server = OsProcess.Start(info);
            string port = server.StandardOutput.ReadLine().Split(' ', ',')[2];
            ComPortForwarder forwarder = new ComPortForwarder();
            forwarder.Initialise("ForwarderTests", Section("<Provider FactoryClassName='MelbeMex.Sys.IO.Serial.SerialIOFactory, MelbeMex.Transport.CE.Core'>"
                + "<Stream ClassName='MelbeMex.Transport.CE.Core.IO.RemoteCOMPortSerialIOFactory, MelbeMex.Transport.CE.Core' IPEndpoint='127.0.0.1:" + port + "'/>"
                + "<VirtualPort PortNumber='7' Port='/tmp/melbemex-ports/VirtualCOM7'/></Provider>"));
            try
            {
                Assert.Equal("$GPRMC", AppSide(7, "$GPRMC", 6));
            }
            finally
            {
                forwarder.Dispose();
                server.Kill();
            }
            Assert.False(File.Exists("/tmp/melbemex-ports/COM7"));
        }

        [Fact]
        public void ComPortForwarderStopsRetryingWhenDisposed()
        {
            // nothing answers on the remote COM port's config port (data port + 1) at first
            TcpListener config = new TcpListener(IPAddress.Loopback, 0);
            config.Start();
            int port = ((IPEndPoint)config.LocalEndpoint).Port;
            config.Stop();
            ComPortForwarder forwarder = new ComPortForwarder();
            forwarder.Initialise("ForwarderTests", Section("<Provider FactoryClassName='MelbeMex.Sys.IO.Serial.SerialIOFactory, MelbeMex.Transport.CE.Core'>"
                + "<Stream ClassName='MelbeMex.Transport.CE.Core.IO.RemoteCOMPortSerialIOFactory, MelbeMex.Transport.CE.Core' IPEndpoint='127.0.0.1:" + (port - 1) + "'/>"
                + "<VirtualPort PortNumber='7' Port='/tmp/melbemex-ports/VirtualCOM7'/></Provider>"));
            forwarder.Dispose();
            config = new TcpListener(IPAddress.Loopback, port);
            config.Start();
            try
            {
                System.Threading.Thread.Sleep(11000);
                Assert.False(config.Pending());
            }
            finally
            {
                config.Stop();
            }
        }

        [Fact]
        public void TcpGpsServiceCopiesSentencesToItsVirtualPort()
        {
            TcpListener gpsd = new TcpListener(IPAddress.Loopback, 0);
            gpsd.Start();
            TcpGpsService gps = new TcpGpsService();
            gps.Initialise("ForwarderTestsGPS", Section("<S><Stream IPEndpoint='127.0.0.1:" + ((IPEndPoint)gpsd.LocalEndpoint).Port + "'/>"
                + "<VirtualPort PortNumber='8' Port='/tmp/melbemex-ports/VirtualCOM8'/></S>"));
            try
            {
                string rmc = "$GPRMC,012345.00,A,3748.8160,S,14457.7980,E,12.5,87.3,150324,,,A*4B\r\n";
                byte[] bytes = Encoding.ASCII.GetBytes(rmc);
                using (TcpClient client = gpsd.AcceptTcpClient())
                {
                    client.GetStream().Write(bytes, 0, bytes.Length);
                    Assert.Equal(rmc, AppSide(8, "", rmc.Length));
                }
            }
            finally
            {
                gps.Dispose();
                gpsd.Stop();
            }
        }
    }
}
