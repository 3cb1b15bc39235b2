using System.Diagnostics;
using OsProcess = System.Diagnostics.Process;
using System.IO;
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
        [Fact]
        public void ComPortForwarderJoinsTheRemotePortToTheVirtualPortBothWays()
        {
            // the remote COM port server stand-in echoes, so what an app writes to COM7: (the stand-in's
            // /tmp/melbemex-ports/COM7) comes back only if it went out to the remote port and back
            ProcessStartInfo info = new ProcessStartInfo("python3", Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs/remote_com_server.py"));
            info.UseShellExecute = false;
            info.RedirectStandardOutput = true;
            OsProcess server = OsProcess.Start(info);
            string port = server.StandardOutput.ReadLine().Split(' ', ',')[2];
            XmlDocument xml = new XmlDocument();
            xml.LoadXml("<Provider FactoryClassName='MelbeMex.Sys.IO.Serial.SerialIOFactory, MelbeMex.Transport.CE.Core'>"
                + "<Stream ClassName='MelbeMex.Transport.CE.Core.IO.RemoteCOMPortSerialIOFactory, MelbeMex.Transport.CE.Core' IPEndpoint='127.0.0.1:" + port + "'/>"
                + "<VirtualPort PortNumber='7' Port='/tmp/melbemex-ports/VirtualCOM7'/></Provider>");
            ComPortForwarder forwarder = new ComPortForwarder();
            forwarder.Initialise("ForwarderTests", new XmlConfigSection(xml.DocumentElement));
            try
            {
                using (FileStream app = new FileStream("/tmp/melbemex-ports/COM7", FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite, 1))
                {
                    app.Write(Encoding.ASCII.GetBytes("$GPRMC"), 0, 6);
                    byte[] echo = new byte[6];
                    for (int read = 0; read < 6; )
                    {
                        Task<int> next = app.ReadAsync(echo, read, 6 - read);
                        Assert.True(next.Wait(3000));
                        read += next.Result;
                    }
                    Assert.Equal("$GPRMC", Encoding.ASCII.GetString(echo));
                }
            }
            finally
            {
                forwarder.Dispose();
                server.Kill();
            }
            Assert.False(File.Exists("/tmp/melbemex-ports/COM7"));
        }
    }
}
