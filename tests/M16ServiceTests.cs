using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using MelbeMex.Sys.Config;
using MelbeMex.Sys.IO.Serial;
using MelbeMex.Transport.CE.API;
using MelbeMex.Transport.CE.Core.M16;
using Xunit;

namespace MelbeMex.Transport.CE.Core.Tests
{
    public class M16ServiceTests
    {
        /// <summary>The unit's end of the line, made by the service's configured factory: keeps what is sent.</summary>
        public class Line : ISerialIO, ISerialIOFactory
        {
            public static Line Last;
            public readonly List<byte> Sent = new List<byte>();
            public SerialIORxHandler RxHandler { get; set; }
            public SerialIOErrorHandler ErrorHandler { get; set; }
            public void TxBytes(byte[] data) { Sent.AddRange(data); }
            public void Dispose() { }
            public ISerialIO Create(IConfigSection configSection, object context) { return Last = new Line(); }

            /// <summary>The unit sends a frame; gives what the service sent back.</summary>
            public string Rx(byte type, string payload)
            {
                Sent.Clear();
                RxHandler(this, new IDPGeneralPacket(type, Hex(payload)).Encode());
                return Text(Sent);
            }
        }

        static byte[] Hex(string hex)
        {
            hex = hex.Replace(" ", "");
            return Enumerable.Range(0, hex.Length / 2).Select(i => Convert.ToByte(hex.Substring(i * 2, 2), 16)).ToArray();
        }

        static string Text(IEnumerable<byte> bytes) { return BitConverter.ToString(bytes.ToArray()).Replace("-", ""); }

        static M16Service Start()
        {
            XmlDocument document = new XmlDocument();
            document.LoadXml("<Service><Stream ClassName='" + typeof(Line).AssemblyQualifiedName + "'/></Service>");
            M16Service service = new M16Service();
            service.Initialise("M16", new XmlConfigSection(document.DocumentElement));
            return service;
        }

        [Fact]
        public void StartAsksUnitStateAndRaisesRepliesWithAck()
        {
            M16Service service = Start();
            service.Run();
            Assert.Equal("0155000004" + "0169000004" + "015200010104" + "0163000004" + "0159000004" + "01E2000004" + "016A000004", Text(Line.Last.Sent));

            List<string> got = new List<string>();
            service.OnMDTUnitID += id => got.Add(service.FleetID + "/" + id);
            service.OnM16VersionNumber += (major, minor) => got.Add(major + "." + minor);
            service.OnEngineData += data => got.Add(data.EngineInfo.Last().ToString());
            Assert.Equal("AC", Line.Last.Rx((byte)'U', "00000005 0000000B"));
            Assert.Equal("AC", Line.Last.Rx((byte)'R', "01 0A 1B"));
            Assert.Equal("AC", Line.Last.Rx((byte)'e', new string('0', 128) + "00001C20"));
            Assert.Equal(new[] { "5/11", "10.27", "GPS Odometer=3" }, got);
            Assert.Equal(new[] { 11, 5, 10, 27 }, new[] { service.UnitID, service.FleetID, service.Major, service.Minor });
        }

        public static IEnumerable<object[]> Requests()
        {
            Action<IM16Service>[] requests = {
                s => s.SendJobStateChanged(7),
                s => s.RequestJobState(),
                s => s.MccUserLogin(true, 12, "Al", false, m16LoginLogoutType.ForcedLogout),
                s => s.SendFatigueStartBreak(new DateTime(1970, 1, 1, 0, 1, 0, DateTimeKind.Utc)),
                s => s.SendSatelliteRxdDataPacketClear(5),
                s => s.SetOutputState(0x81),
                s => s.SendSatelliteTxdDataPacket(new MCC_Iridium_Protocols.Iridium_MCC_Packet { SequenceNumber = 42, iPacketNumber = 1, iPacketTotal = 1,
                    cMessageType = MCCPacketType.Login, Channel = 1, Payload = new byte[] { 9 } }),
            };
            string[] frames = { "73 0004 00000007", "73 0000", "6C 000A 01 0000000C 416C0D 00 02", "46 0005 03 0000003C", "4A 0004 00000005",
                "99 0001 81", "4B 0008 2A 30 2A 01 01 00 01 09" };
            return requests.Select((request, i) => new object[] { request, "01" + frames[i].Replace(" ", "") + "04" });
        }

        [Theory]
        [MemberData(nameof(Requests))]
        public void RequestSendsItsFrame(Action<IM16Service> request, string frame)
        {
            M16Service service = Start();
            request(service);
            Assert.Equal(frame, Text(Line.Last.Sent));
        }

        public static IEnumerable<object[]> Reports()
        {
            Action<M16Service, List<string>>[] subscribe = {
                (s, got) => s.OnWatchListChanged += status => got.Add(status + " " + s.IsOnWatchList),
                (s, got) => s.OnJobStateChanged += state => got.Add(state.ToString()),
                (s, got) => s.OnMDTServerAddress += address => got.Add(address.ToString()),
                (s, got) => s.OnInterfaceChannelsChanged += channels => got.Add(string.Join(",", channels)),
                (s, got) => s.OnSatelliteMCCPacketTxdResult += (sent, sequence) => got.Add(sent + " " + sequence),
                (s, got) => s.OnSatelliteMCCPacketRxd += p => got.Add(p.cMessageType + " " + p.Channel + " " + Text(p.Payload)),
                (s, got) => s.OnSatellilteStateChange += status => got.Add(status.modemState + " " + status.signalStrength + " "
                    + status.mccDataRxdInSatelliteBuffer + " " + status.IMEI + " " + (status == s.GetSatelliteStatusData)),
                (s, got) => s.OnRetroBreaksChanged += breaks => got.Add(breaks.Count + " " + breaks[0].StartTime.ToString("HH:mm") + " " + breaks[0].EndTime),
                (s, got) => s.OnRequestFatigue += () => got.Add("fatigue"),
            };
            object[][] frames = {
                new object[] { 0xE2, "02", "Yes Yes" },
                new object[] { 's', "00000004", "4" },
                new object[] { 'i', "3132372E302E302E313A39373030 0D", "127.0.0.1:9700" },
                new object[] { 'c', "0001 0203", "[Logistics, 1],[DrvPts, 3]" },
                new object[] { 'k', "01 2A", "True 42" },
                new object[] { 'J', "00 30 00 01 01 07 01 0102", "Driver 1 0102" },
                new object[] { 'j', "01 00 08 03" + new string('0', 44) + "01 3330 0D", "_Active 3 True 30 True" },
                new object[] { 'b', "0000003C 00000000", "1 00:01 " },
                new object[] { 'F', "00", "fatigue" },
            };
            return frames.Select((f, i) => new object[] { subscribe[i], Convert.ToByte(f[0]), f[1], f[2] });
        }

        [Theory]
        [MemberData(nameof(Reports))]
        public void ReportIsAckedAndRaisesItsEvent(Action<M16Service, List<string>> subscribe, byte type, string payload, string raised)
        {
            M16Service service = Start();
            List<string> got = new List<string>();
            subscribe(service, got);
            Assert.Equal("AC", Line.Last.Rx(type, payload));
            Assert.Equal(new[] { raised }, got);
        }

        [Theory]
        [InlineData((byte)0xAC, "", "", "")]
        [InlineData((byte)'U', "0005", "AC", "Unable to handle M16 frame 0x55: Cannot read 4 bytes at offset 0, 2 remain")]
        public void AckIsNotAckedAndBadPayloadRaisesError(byte type, string payload, string sent, string error)
        {
            M16Service service = Start();
            List<string> errors = new List<string>();
            service.OnError += errors.Add;
            service.OnMDTUnitID += id => errors.Add("raised");
            Assert.Equal(sent, Line.Last.Rx(type, payload));
            Assert.Equal(error, string.Join("|", errors));
        }
    }
}
