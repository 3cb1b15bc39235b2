using System;
using System.Collections.Generic;
using System.Diagnostics;
using OsProcess = System.Diagnostics.Process;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using MelbeMex.Sys.Config;
using MelbeMex.Sys.IO.Serial;
using MelbeMex.Sys.Services;
using MelbeMex.Transport.CE.Core.IO;
using MelbeMex.Transport.CE.Core.Services;
using Xunit;

namespace MelbeMex.Transport.CE.Core.Tests
{
    public class SerialTests
    {
        private const string Core = ", MelbeMex.Transport.CE.Core";

        private class Received
        {
            private readonly List<byte> _bytes = new List<byte>();
            public void Rx(ISerialIO sender, byte[] data) { lock (_bytes) _bytes.AddRange(data); }
            public string Text(int length)
            {
                for (int i = 0; i < 60 && _bytes.Count < length; i++) Thread.Sleep(50);
                lock (_bytes) return Encoding.ASCII.GetString(_bytes.ToArray());
            }
        }

        /// <summary>A socat pty pair: the ends A and B are serial ports joined to each other.</summary>
        private class Pty : IDisposable
        {
            public readonly string A = "/tmp/serialtests-" + Guid.NewGuid().ToString("N"), B;
            private readonly OsProcess _socat;
            public Pty()
            {
                B = A + "b";
                A += "a";
                _socat = Start("socat", string.Format("pty,raw,echo=0,link={0} pty,raw,echo=0,link={1}", A, B));
                for (int i = 0; i < 60 && !(File.Exists(A) && File.Exists(B)); i++) Thread.Sleep(50);
            }
            public void Dispose() { _socat.Kill(); _socat.WaitForExit(); }
        }

        private static OsProcess Start(string file, string arguments)
        {
            ProcessStartInfo info = new ProcessStartInfo(file, arguments);
            info.UseShellExecute = false;
            info.RedirectStandardOutput = true;
            return OsProcess.Start(info);
        }

        /// <summary>The remote COM port server stand-in on a free port pair; gives its data endpoint.</summary>
        private static OsProcess RemoteServer(out string endpoint)
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            while (!Directory.Exists(Path.Combine(dir, "stubs"))) dir = Path.GetDirectoryName(dir.TrimEnd('/'));
            OsProcess server = Start("python3", Path.Combine(dir, "stubs/remote_com_server.py"));
            endpoint = "127.0.0.1:" + server.StandardOutput.ReadLine().Split(' ', ',')[2];
            return server;
        }

        private static IConfigSection Section(string xml)
        {
            XmlDocument document = new XmlDocument();
            document.LoadXml(xml);
            return new XmlConfigSection(document.DocumentElement);
        }

        private static byte[] Ascii(string text) { return Encoding.ASCII.GetBytes(text); }

        private static string Read(Socket socket, int length)
        {
            byte[] buffer = new byte[length];
            int read = 0;
            socket.ReceiveTimeout = 3000;
            while (read < length) read += socket.Receive(buffer, read, length - read, SocketFlags.None);
            return Encoding.ASCII.GetString(buffer);
        }

        private static Socket Accept(TcpListener listener)
        {
            Task<Socket> accept = listener.AcceptSocketAsync();
            Assert.True(accept.Wait(3000));
            return accept.Result;
        }

        [Fact]
        public void StreamSerialIOReceivesSendsAndRecreatesAFailedStreamOnTheNextSend()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            IPEndPoint endPoint = (IPEndPoint)listener.LocalEndpoint;
            StreamSerialIO io = new StreamSerialIO(new FunctionInvoker<Stream>(delegate { return new TcpClient(endPoint.Address.ToString(), endPoint.Port).GetStream(); }));
            Received rx = new Received();
            ManualResetEvent failed = new ManualResetEvent(false);
            io.RxHandler = rx.Rx;
            io.ErrorHandler = delegate { failed.Set(); };
            Socket first = Accept(listener);
            first.Send(Ascii("in"));
            Assert.Equal("in", rx.Text(2));
            io.TxBytes(Ascii("out"));
            Assert.Equal("out", Read(first, 3));
            first.Close();
            Assert.True(failed.WaitOne(3000));
            io.TxBytes(Ascii("again"));
            Assert.Equal("again", Read(Accept(listener), 5));
            listener.Stop();
        }

        private static StreamSerialIO Connect(out Socket far)
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            TcpClient client = new TcpClient();
            client.Connect((IPEndPoint)listener.LocalEndpoint);
            far = Accept(listener);
            listener.Stop();
            return new StreamSerialIO(client.GetStream());
        }

        [Fact]
        public void SerialForwarderPassesInputToHandlerAndOutputAndSendsBackToInput()
        {
            Socket input, output;
            SerialForwarder forwarder = new SerialForwarder(Connect(out input), Connect(out output));
            Received local = new Received();
            forwarder.RxHandler = local.Rx;
            input.Send(Ascii("gps"));
            Assert.Equal("gps", local.Text(3));
            Assert.Equal("gps", Read(output, 3));
            forwarder.TxBytes(Ascii("cmd"));
            Assert.Equal("cmd", Read(input, 3));
        }

        [Fact]
        public void RemoteCOMPortSetsSpeedSharesPortsPerEndpointAndSpeedAndRejectsAnotherSpeed()
        {
            string endpoint;
            using (OsProcess server = RemoteServer(out endpoint))
            {
                RemoteCOMPortSerialIOFactory factory = new RemoteCOMPortSerialIOFactory();
                string shared = "<Stream Shared='true' IPEndpoint='" + endpoint + "' BaudRate=";
                ISerialIO port = factory.Create(Section(shared + "'9600'/>"), null);
                Assert.Same(port, factory.Create(Section(shared + "'9600'/>"), null));
                Assert.NotSame(port, factory.Create(Section(shared + "'19200'/>"), null));
                Received rx = new Received();
                port.RxHandler = rx.Rx;
                port.TxBytes(Ascii("ping"));
                Assert.Equal("ping", rx.Text(4));
                Assert.Throws<ApplicationException>(() => factory.Create(Section(shared + "'12345'/>"), null));
                server.Kill();
            }
        }

        [Fact]
        public void MultiAccessClientsShareTheServicePortAndNoServiceGivesAnInertClient()
        {
            string endpoint;
            using (OsProcess server = RemoteServer(out endpoint))
            {
                MultiAccessCOMPortService service = new MultiAccessCOMPortService();
                service.Initialise("SerialTestsShared", Section("<Service><Stream ClassName='MelbeMex.Transport.CE.Core.IO.RemoteCOMPortSerialIOFactory" + Core + "' IPEndpoint='" + endpoint + "'/></Service>"));
                ServicesList.Instance.Add("SerialTestsShared", service);
                MultiAccessCOMPortSerialIOFactory factory = new MultiAccessCOMPortSerialIOFactory();
                IConfigSection section = Section("<Stream MultiAccessCOMPortService='SerialTestsShared'/>");
                ISerialIO first = factory.Create(section, null), second = factory.Create(section, null);
                Received firstRx = new Received(), secondRx = new Received();
                first.RxHandler = firstRx.Rx;
                second.RxHandler = secondRx.Rx;
                first.TxBytes(Ascii("one"));
                second.TxBytes(Ascii("two"));
                Assert.Equal("onetwo", firstRx.Text(6));
                Assert.Equal("onetwo", secondRx.Text(6));
                factory.Create(Section("<Stream/>"), null).TxBytes(Ascii("lost"));
                service.Dispose();
                server.Kill();
            }
        }

        private static ISerialIO SerialPort(string port, Received rx)
        {
            ISerialIO io = new SerialIOFactory().Create(Section("<Stream Port='" + port + "' BaudRate='9600'/>"), null);
            io.RxHandler = rx.Rx;
            return io;
        }

        [Fact]
        public void PrinterServicePrintsDocumentCommandsToTheDevice()
        {
            using (Pty pty = new Pty())
            {
                Received printed = new Received();
                ISerialIO device = SerialPort(pty.B, printed);
                PrinterService printer = new PrinterService();
                printer.Initialise("Printer", Section("<Service><Stream ClassName='MelbeMex.Sys.IO.Serial.SerialIOFactory" + Core + "' Port='" + pty.A + "'/></Service>"));
                ServicesList.Instance.Add("Printer", printer);
                PrintDocument document = new PrintDocument();
                document.PrintCommands.AddRange(new PrintCommand[] { new BoldOnPrintCommand(), new CentreAlignOnPrintCommand(), new TextPrintCommand("Hi"), new NewLinePrintCommand(), new BoldOffPrintCommand() });
                document.Print();
                printer.PrintDocument(document);
                string bytes = "\u001bE\u0001\u001ba\u0001Hi\n\u001bE\u0000";
                Assert.Equal(bytes + bytes, printed.Text(24));
                printer.Dispose();
                device.Dispose();
            }
        }

        [Fact]
        public void COMPortsServiceFindsConfiguredPortsByName()
        {
            using (Pty pty = new Pty())
            {
                Received rx = new Received();
                ISerialIO device = SerialPort(pty.B, rx);
                COMPortsService service = new COMPortsService();
                SerialIOProvider provider = new SerialIOProvider();
                provider.Initialise("COM1", Section("<Provider ClassName='MelbeMex.Sys.IO.Serial.SerialIOFactory" + Core + "' Port='" + pty.A + "'/>"));
                service.AddProvider(provider);
                Assert.Null(service.GetComPort("COM9"));
                service.GetComPort("COM1").TxBytes(Ascii("AT"));
                Assert.Equal("AT", rx.Text(2));
                service.Dispose();
                device.Dispose();
            }
        }
    }
}
