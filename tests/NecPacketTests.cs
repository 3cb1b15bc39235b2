using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MelbeMex.Sys.IO.Nec;
using MelbeMex.Transport.CE.Core.Protocol;
using Xunit;

namespace MelbeMex.Transport.CE.Core.Tests
{
    public class NecPacketTests
    {
        static readonly DateTime When = new DateTime(2024, 3, 17, 13, 45, 9, DateTimeKind.Utc);

        public static IEnumerable<object[]> Packets()
        {
            var category = new CE_IAP_SD_CATEGORY_UPDATE { IVUID = "IVU000000042", SpecVersion = "1.0", ValidVehicleCategoryAxles = new CE_IAP_SD_CATEGORY_UPDATE.VehicleCategoryAxlesCollection() };
            category.ValidVehicleCategoryAxles.Add(new CE_IAP_SD_CATEGORY_UPDATE.VehicleCategoryAxles(3, "Rigid truck", new byte[] { 1, 2, 3 }));
            category.ValidVehicleCategoryAxles.Add(new CE_IAP_SD_CATEGORY_UPDATE.VehicleCategoryAxles(9, new string('d', 40), new byte[] { 0, 0, 7 }));
            var comments = new CE_IAP_SD_COMMENT_UPDATE { IVUID = "IVU000000042", SpecVersion = "2.10", CommentCodeItemList = new CE_IAP_SD_COMMENT_UPDATE.CommentCodeCollection() };
            comments.CommentCodeItemList.Add(new CE_IAP_SD_COMMENT_UPDATE.CommentCodeItem(4, "Tyre change"));
            var versions = new CE_VERSION_INFO();
            versions.Software = new[] { new CE_VERSION_INFO.OneVersion { Revision = 0x01020304 }, new CE_VERSION_INFO.OneVersion { Revision = 7 }, new CE_VERSION_INFO.OneVersion { Revision = uint.MaxValue } };
            return new List<object[]>
            {
                new object[] { new CE_DATA_USAGE { Date = When, IncomingDataUsage = 1000000, OutGoingDataUsage = -5, IapExecTimeDelay = 30, IdleThreadExeCntr = 256, SimCardSlot = 2 } },
                new object[] { new CE_GET_LOCAL_TIME { UtcDateTime = When } },
                new object[] { category },
                new object[] { comments },
                new object[] { new CE_IAP_TCM { NumOfAxles = 5, VehicleCategory = 12, TotalCombinedMass = 42500 } },
                new object[] { new CE_IGN_STATE_CHANGE { Ignition = CE_IGN_STATE_CHANGE.IgnitionState.On } },
                new object[] { new CE_IMS_VERSION { Major = 3, Minor = 14 } },
                new object[] { new CE_OBM_STATUS { Enabled = true } },
                new object[] { new CE_OpertionalStatus { IgnitionState = 1, MotionState = 1, Battery = 12.5f, GpsAntenna = 1, Alarm = 0x12345, Status = 0x11, SimCard = SimCardStatus.Roaming, IapQueueSize = -3 } },
                new object[] { versions },
                new object[] { new CE_VersionSerialNumber { ProtocolVersion = 2, NecVersionMajor = 4, NecVersionMinor = 1, CompileDefines = 0x81, CpldVersionMajor = 5, CpldVersionMinor = 6, HardwareVersionMajor = 7, HardwareVersionMinor = 8, ModemVersionMajor = 9, ModemVersionMinor = 10, SerialNumber = "SN123456789" } },
                new object[] { new NEC_GET_VERSION_INFO() },
                new object[] { new NEC_GetGPRSComsCounter() },
                new object[] { new NEC_IAP_SDC(When, "1.00", 7, "Flat tyre") },
                new object[] { new NEC_IAP_SDM(When, "1.00", 300, 6, IAPMassStatus.Load, 42.5f) },
                new object[] { new NEC_IAP_SD_CATEGORY_UPDATE_REQ("1.00") },
            };
        }

        static byte[] Bytes(NECPacket packet)
        {
            var stream = new MemoryStream();
            packet.ToStream(stream);
            return stream.ToArray();
        }

        [Theory]
        [MemberData(nameof(Packets))]
        public void PacketRoundTrips(PrivatePacket packet)
        {
            byte[] bytes = Bytes(packet);
            var copy = (PrivatePacket)Activator.CreateInstance(packet.GetType());
            int index = 0;
            copy.Parse(bytes, ref index);

            Assert.Equal(bytes.Length, index);
            Assert.Equal(bytes, Bytes(copy));
            Assert.Equal(packet.ToString(), copy.ToString());
            foreach (var property in packet.GetType().GetProperties().Where(p => p.CanRead))
            {
                object value = property.GetValue(packet, null);
                if (value is string || !(value is IEnumerable))
                    Assert.Equal(value, property.GetValue(copy, null));
            }
        }

        /// <summary>
        /// SOH, length, a 6-byte null-padded string, checksum, EOT: 11 bytes.
        /// </summary>
        class Framed : BaseStructData
        {
            public string Text;
            public Framed() : base((byte)0x42) { }

            public override void ToStream(Stream stream)
            {
                WriteHeader(stream);
                WriteLittleEndian(stream, (short)11);
                WriteBigEndianNullMaxLengthString(stream, Text, 6);
                WriteTrailer(stream);
            }

            public override void Parse(byte[] data, ref int byteIndex)
            {
                ReadHeader(data, ref byteIndex);
                ReadBigEndianNullMaxLengthString(data, ref byteIndex, ref Text, 6);
                ReadTrailer(data, ref byteIndex);
            }
        }

        [Fact]
        public void FramedPacketRoundTrips()
        {
            byte[] bytes = Bytes(new Framed { Text = "AB" });
            Assert.Equal(new byte[] { 1, 11, 0, 0x41, 0x42, 0, 0, 0, 0, 1 + 11 + 0x41 + 0x42, 4 }, bytes);
            var copy = new Framed();
            int index = 0;
            copy.Parse(bytes, ref index);
            Assert.Equal("AB", copy.Text);
            Assert.Equal(11, index);
        }

        [Theory]
        [InlineData(9, 0)]    // checksum
        [InlineData(10, 3)]   // EOT
        [InlineData(0, 2)]    // SOH
        [InlineData(1, 40)]   // length past the buffer
        public void BadFramingThrows(int position, byte value)
        {
            byte[] bytes = Bytes(new Framed { Text = "AB" });
            bytes[position] = value;
            int index = 0;
            Assert.Throws<InvalidPacketException>(() => new Framed().Parse(bytes, ref index));
        }

        [Fact]
        public void DispatcherRunsHandlersInOrder()
        {
            var log = new List<string>();
            PacketHandler first = (NECPacket p, ref bool handled) => { log.Add("first " + handled); handled = true; };
            PacketHandler second = (NECPacket p, ref bool handled) => log.Add("second " + handled);
            var dispatcher = new PacketDispatcher("nec");
            dispatcher.AddHandler(MessageType.Ack, first);
            dispatcher.AddHandler(MessageType.Ack, second);
            dispatcher.AddHandler(CEPrivateMessageType.CE_IAP_TCM, second);
            dispatcher.AddHandler(NECPrivateMessageType.NEC_IAP_SDM, first);

            bool done = false;
            dispatcher.Dispatch(MessageType.Ack, null, ref done);
            dispatcher.Dispatch(CEPrivateMessageType.CE_IAP_TCM, new CE_IAP_TCM(), ref done);
            done = false;
            dispatcher.Dispatch(NECPrivateMessageType.NEC_IAP_SDM, new NEC_IAP_SDM(), ref done);
            Assert.Equal(new[] { "first False", "second True", "second True", "first False" }, log);
            Assert.True(done);

            Assert.Throws<PacketDispatcherException>(() => dispatcher.Dispatch(CEPrivateMessageType.CE_POWER_OFF, null, ref done));
            done = false;
            new PacketDispatcher("quiet", false).Dispatch(MessageType.Private, null, ref done);
            Assert.False(done);
        }
    }
}
