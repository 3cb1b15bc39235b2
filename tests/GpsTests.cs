using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Xml;
using MelbeMex.Sys.Config;
using MelbeMex.Sys.GPS;
using MelbeMex.Sys.IO.Serial;
using MelbeMex.Sys.Services;
using MelbeMex.Transport.CE.Core.Services;
using Xunit;

namespace MelbeMex.Transport.CE.Core.Tests
{
    public class GpsTests
    {
        class Line : ISerialIO
        {
            public SerialIORxHandler RxHandler { get; set; }
            public SerialIOErrorHandler ErrorHandler { get; set; }
            public void TxBytes(byte[] data) { }
            public void Dispose() { }
        }

        static IConfigSection Section(string xml)
        {
            XmlDocument document = new XmlDocument();
            document.LoadXml(xml);
            return new XmlConfigSection(document.DocumentElement);
        }

        static byte[] Ascii(string s) { return Encoding.ASCII.GetBytes(s); }

        static System.Diagnostics.Process Run(string file, string args)
        {
            return System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(file, args) { UseShellExecute = false });
        }

        static void Send(TcpClient client, string s) { client.GetStream().Write(Ascii(s), 0, s.Length); }

        [Theory]
        [InlineData("$GPRMC,012345.00,A,3748.8160,S,14457.7980,E,12.5,87.3,150324,,,A*4B", true, true, -37.8136, 144.9633, 12.5, 87.3)]
        [InlineData("$GPRMC,012348.00,A,5130.5000,N,00007.5000,W,0.0,270.0,150324,,,A*44", true, true, 51.508333, -0.125, 0, 270)]
        [InlineData("$GPRMC,012347.00,V,,,,,,,150324,,,N*7F", true, false, 0, 0, 0, 0)]
        [InlineData("$GPRMC,012345.00,A,3748.8160,S,14457.7980,E,12.5,87.3,150324,,,A*4C", false, false, 0, 0, 0, 0)]
        public void ModelParsesRmcChecksAndSigns(string sentence, bool good, bool valid, double lat, double lon, double knots, double heading)
        {
            Line line = new Line();
            GPSModel model = new GPSModel(line);
            List<string> events = new List<string>();
            model.RawValue += (s, raw) => events.Add("raw");
            model.NMEARawValue += (s, raw) => events.Add("nmea");
            model.GPRMCRawValue += (s, raw) => events.Add("rmc " + raw);
            model.ValidChanged += (s, p) => events.Add("valid " + p.Valid);
            model.GPRMCReceived += (s, p) => events.Add("pos");
            line.RxHandler(line, Ascii("\n" + sentence.Substring(0, 20)));
            line.RxHandler(line, Ascii(sentence.Substring(20) + "\r\n"));

            List<string> expected = new List<string> { "raw" };
            if (good) expected.AddRange(new[] { "nmea", "rmc " + sentence });
            if (valid) expected.Add("valid True");
            if (good) expected.Add("pos");
            Assert.Equal(expected, events);
            GPRMCPosition p0 = model.Position;
            Assert.Equal(valid, p0.Valid);
            Assert.Equal(lat, p0.Latitude.DegreesDecimalMinutes, 5);
            Assert.Equal(lon, p0.Longitude.DegreesDecimalMinutes, 5);
            Assert.Equal(knots, p0.SpeedAsKnots);
            Assert.Equal(heading, p0.Heading);
            Assert.Equal(good ? new DateTime(2024, 3, 15, 1, 23, sentence[12] - '0' + 40) : DateTime.MinValue, p0.UTCDateTime);
        }

        [Fact]
        public void BarCodesAreTaggedWithGpsPosition()
        {
            TcpListener gpsd = new TcpListener(IPAddress.Loopback, 0);
            TcpListener scanner = new TcpListener(IPAddress.Loopback, 0);
            gpsd.Start();
            scanner.Start();
            TcpGpsService gps = new TcpGpsService();
            BarCodeService barCodes = new BarCodeService();
            AutoResetEvent fix = new AutoResetEvent(false);
            List<BarCode> received = new List<BarCode>();
            gps.Processed.GPRMCReceived += (s, p) => fix.Set();
            barCodes.OnBarCodeReceived += b => { lock (received) received.Add(b); };
            try
            {
                gps.Initialise("GPS", Section("<S><Stream IPEndpoint='127.0.0.1:" + ((IPEndPoint)gpsd.LocalEndpoint).Port + "'/></S>"));
                ServicesList.Instance.Add("GPS", gps);
                barCodes.Initialise("BarCode", Section("<S><Stream ClassName='MelbeMex.Sys.IO.Network.TcpSerialIOFactory, MelbeMex.Transport.CE.Core' IPEndpoint='127.0.0.1:" + ((IPEndPoint)scanner.LocalEndpoint).Port + "'/></S>"));
                Assert.IsAssignableFrom<IRunnable>(barCodes).Run();
                using (TcpClient gpsdClient = gpsd.AcceptTcpClient())
                using (TcpClient scannerClient = scanner.AcceptTcpClient())
                {
                    byte[] watch = new byte[64];
                    Assert.Equal("?WATCH={\"nmea\":true}", Encoding.ASCII.GetString(watch, 0, gpsdClient.GetStream().Read(watch, 0, 64)));
                    Send(gpsdClient, "{\"class\":\"VERSION\"}\r\n$GPRMC,012345.00,A,3748.8160,S,14457.7980,E,12.5,87.3,150324,,,A*4B\r\n");
                    Assert.True(fix.WaitOne(3000));
                    Send(scannerClient, "\0AB\0C123\r\n \n XYZ \r");
                    for (int i = 0; i < 30 && received.Count < 2; i++) Thread.Sleep(100);
                }
                Assert.Equal(new[] { "ABC123", "XYZ" }, received.ConvertAll(b => b.BarCodeString));
                Assert.Equal(-37.8136, received[1].GpsPosition.Latitude.DegreesDecimalMinutes, 5);
            }
            finally
            {
                ServicesList.Instance.Remove("GPS");
                barCodes.Dispose();
                gps.Dispose();
                gpsd.Stop();
                scanner.Stop();
            }
        }

        static int Watchdogs()
        {
            int count = 0;
            foreach (string task in Directory.GetDirectories("/proc/self/task"))
                try { if (File.ReadAllText(task + "/comm").Trim() == "Check GPS Data") count++; }
                catch (IOException) { }
            return count;
        }

        [Fact]
        public void TcpGpsServiceKeepsOneWatchdogOverADropAndStopsRetryingWhenDisposed()
        {
            TcpListener gpsd = new TcpListener(IPAddress.Loopback, 0);
            gpsd.Start();
            int port = ((IPEndPoint)gpsd.LocalEndpoint).Port;
            TcpGpsService gps = new TcpGpsService();
            try
            {
                gps.Initialise("GPS", Section("<S><Stream IPEndpoint='127.0.0.1:" + port + "'/></S>"));
                gpsd.AcceptTcpClient().Close();
                using (TcpClient again = gpsd.AcceptTcpClient())
                {
                    Thread.Sleep(300);
                    Assert.Equal(1, Watchdogs());
                    gpsd.Stop();
                }
                // the reconnect is refused, so a retry waits 10 s; the service goes before it
                Thread.Sleep(1000);
                gps.Dispose();
                gpsd = new TcpListener(IPAddress.Loopback, port);
                gpsd.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                gpsd.Start();
                Thread.Sleep(11000);
                Assert.False(gpsd.Pending());
                Assert.Equal(0, Watchdogs());
            }
            finally
            {
                gps.Dispose();
                gpsd.Stop();
            }
        }

        [Fact]
        public void TcpGpsServiceReadsGpsdAndSeesItStop()
        {
            TcpListener free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            int port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            string log = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs/gps/drive.nmea");
            System.Diagnostics.Process gpsfake = Run("timeout", "-s INT 30 gpsfake -q -c 0.05 -P " + port + " " + log);
            TcpGpsService gps = new TcpGpsService();
            List<GPRMCPosition> positions = new List<GPRMCPosition>();
            List<bool> valid = new List<bool>();
            List<string> gga = new List<string>();
            gps.Processed.GPRMCReceived += (s, p) => { lock (positions) positions.Add(p); };
            gps.Processed.ValidChanged += (s, p) => valid.Add(p.Valid);
            gps.Raw.GPGGARawValue += (s, raw) => gga.Add(raw);
            try
            {
                for (int i = 0; i < 50; i++)
                {
                    try { new TcpClient("127.0.0.1", port).Close(); break; }
                    catch (SocketException) { Thread.Sleep(100); }
                }
                gps.Initialise("GPS", Section("<S><Stream IPEndpoint='127.0.0.1:" + port + "'/></S>"));
                Predicate<GPRMCPosition> first = p => p.UTCDateTime.Second == 45;
                for (int i = 0; i < 50 && (valid.Count < 3 || !positions.Exists(first)); i++) Thread.Sleep(100);
                Assert.Equal(new[] { true, false, true }, valid.GetRange(0, 3));
                GPRMCPosition rmc = positions.Find(first);
                Assert.Equal(new object[] { -37.8136, 144.9633, 12.5, 87.3, new DateTime(2024, 3, 15, 1, 23, 45) },
                    new object[] { Math.Round(rmc.Latitude.DegreesDecimalMinutes, 4), Math.Round(rmc.Longitude.DegreesDecimalMinutes, 4), rmc.SpeedAsKnots, rmc.Heading, rmc.UTCDateTime });
                Assert.Contains("$GPGGA,012345.00,3748.8160,S,14457.7980,E,1,08,0.9,31.0,M,-2.0,M,,*5E", gga);

                Run("kill", "-INT " + gpsfake.Id).WaitForExit();
                Assert.True(gpsfake.WaitForExit(5000));
                Thread.Sleep(300);
                Assert.Equal(DateTime.MinValue, positions[positions.Count - 1].UTCDateTime);
            }
            finally
            {
                gps.Dispose();
                if (!gpsfake.HasExited) Run("kill", "-INT " + gpsfake.Id);
            }
        }
    }
}
