using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MelbeMex.Transport.CE.API;
using MelbeMex.Transport.CE.Core.M16;
using Xunit;

namespace MelbeMex.Transport.CE.Core.Tests
{
    public class M16DataTests
    {
        // Engine report up to the five spare bytes; the older layout has 4 more RPM bytes after Head.
        const string Head = "01F4 FA 0050 2900 19 82 0898 16";
        const string Body = "0007 01 00 000A 010203 000003E8 00000000 00000078 00001388 00000064 34120005 3C80 00000032 0000000000";
        const string GForce = "0014 FF38 0064 0000";

        static byte[] Hex(string hex)
        {
            hex = hex.Replace(" ", "");
            return Enumerable.Range(0, hex.Length / 2).Select(i => Convert.ToByte(hex.Substring(i * 2, 2), 16)).ToArray();
        }

        static string Info(EngineData data)
        {
            return string.Join("|", data.EngineInfo.Select(i => i.ToString()));
        }

        static EngineData Parse(int major, int minor, string hex)
        {
            EngineData data = new EngineData(major, minor);
            data.Parse(Hex(hex));
            return data;
        }

        [Theory]
        [InlineData(6, 50, true)]
        [InlineData(5, 90, true)]
        [InlineData(7, 0, false)]
        public void EngineDataParsesOlderAndNewerLayouts(int major, int minor, bool older)
        {
            EngineData data = Parse(major, minor, older ? Head + "00000000" + Body : Head + Body + GForce);
            string info = Info(data);
            Assert.Contains("BatteryVoltage=25|CoolantLevel=100|CoolantTemp=80|OilTemp=55|OilPressure=100|Gear=5|MaxRPM=2200", info);
            Assert.Contains("FuelEconomy=12|TotalFuel=5000|Odometer=100|VehicleSpeed=60|LastStatusReportOdometer=50", info);
            Assert.Equal(!older, info.Contains("|   Acc X=-2|   Acc Y=1|   Acc Z=0|"));
            Assert.EndsWith("|   Suspect Parameter=4660|   Failure Mode Id=5", info);
        }

        [Theory]
        [InlineData(GForce + "00001C20", true)]
        [InlineData(GForce, false)]
        public void EngineDataReadsGpsOdometerFrom1027AndSwitchesToMiles(string tail, bool hasGps)
        {
            EngineData data = Parse(10, 27, Head + Body + tail);
            Assert.Equal(hasGps, Info(data).EndsWith("|GPS Odometer=3"));

            data.SetDistanceFormat(DistanceSpeed.MilesPerHour);
            Assert.Contains("Odometer=62|VehicleSpeed=37|LastStatusReportOdometer=31", Info(data));
            Assert.Equal(hasGps, Info(data).EndsWith("|GPS Odometer=2"));
            data.SetDistanceFormat(DistanceSpeed.KilometersPerHour);
            Assert.Contains("Odometer=100|VehicleSpeed=60|LastStatusReportOdometer=50", Info(data));
            Assert.Equal(hasGps, Info(data).EndsWith("|GPS Odometer=3"));

            data.Parse(Hex(Head + Body + GForce));
            data.SetDistanceFormat(DistanceSpeed.MilesPerHour);
            Assert.DoesNotContain("GPS Odometer", Info(data));
        }

        [Fact]
        public void MassDeclarationPayloadLayout()
        {
            MassDeclarationData data = new MassDeclarationData();
            data.ScalesType = MassDeclarationData.ScaleType.LoadSMART;
            data.TotalMass = 42.5f;
            data.AxleGroups.Add(new MassDeclarationData.AxleGroupMass { MassAxleGroup = 6.0, AxleGroupType = MassDeclarationData.SectionType.PRIME_1_1 });
            data.AxleGroups.Add(new MassDeclarationData.AxleGroupMass { MassAxleGroup = 36.5, AxleGroupType = MassDeclarationData.SectionType.SEMI_3 });
            data.LegId = 7;
            data.MassSchemeItemID = 9;
            data.OverWeight = true;
            data.TicketId = "T1";
            Assert.Equal(Hex("0100 0000109A 02 0000025801 00000E4210 00000007 00000009 01 543112"), data.Payload);
        }

        // present, txd, state _Active, signal 5, SBD response (MO 11, MOMSN 258, MT 1, MTMSN 515, len 16, queued 0),
        // status (MO flags 0, MOMSN 258, MT flags 1, MTMSN 515, RA 7), rxd, IMEI + CR
        const string SatStatus = "01010805 000B0102000102030010 0000 0000010200010203 0007 01 333030303334303130313233343530 0D";

        [Fact]
        public void SatelliteStatusDecodesEncodesAndCompares()
        {
            SatelliteStatusData status = new SatelliteStatusData();
            status.Decode(Hex(SatStatus));
            Assert.True(status.modemPresent && status.mccDataTxdInSatelliteBuffer && status.mccDataRxdInSatelliteBuffer);
            Assert.Equal(SatelliteStatusData.BeamModemState_Enum._Active, status.modemState);
            Assert.Equal(5, status.signalStrength);
            Assert.Equal(SatelliteStatusData.BeamModem_MOState.MO_message_queue_at_the_GSS_is_full, status.GetBinaryModemSBDResponse.MO_Status);
            Assert.Equal(258, status.GetBinaryModemSBDResponse.MOMSN);
            Assert.Equal(515, status.GetModemStatus.MTMSN);
            Assert.Equal("300034010123450", status.IMEI);
            Assert.Equal(Hex(SatStatus), status.Encode());

            SatelliteStatusData copy = new SatelliteStatusData(status);
            Assert.True(copy.EqualsValues(status));
            copy.Decode(Hex(SatStatus.Replace("0007 01", "0009 01")));
            Assert.True(copy.EqualsValues(status)); // RA is not compared
            copy.Decode(Hex(SatStatus.Replace("01010805", "01010806")));
            Assert.False(copy.EqualsValues(status));
        }

        static MCC_Iridium_Protocols.Iridium_MCC_Packet Iridium(byte no, byte total)
        {
            return new MCC_Iridium_Protocols.Iridium_MCC_Packet { IridiPacketNo = no, IridiPacketTotal = total, SequenceNumber = 9, iPacketNumber = 1, iPacketTotal = 2, cMessageType = MCCPacketType.Driver, Channel = 4, Payload = new byte[] { 0x4D, 0x46 } };
        }

        [Theory]
        [InlineData(1, 1, "09 30 09 01 02 07 04 4D46")]
        [InlineData(2, 3, "09 31 23 09 01 02 07 04 4D46")]
        public void IridiumPacketEncodesAndDecodes(int no, int total, string wire)
        {
            MCC_Iridium_Protocols protocols = new MCC_Iridium_Protocols();
            byte[] bytes = protocols.EncodeToArray(Iridium((byte)no, (byte)total));
            Assert.Equal(Hex(wire), bytes);

            MCC_Iridium_Protocols.Iridium_MCC_Packet back = protocols.DecodeToObject(bytes);
            Assert.Equal(new object[] { (byte)no, (byte)total, (byte)9, (byte)1, (byte)2, MCCPacketType.Driver, 4 },
                new object[] { back.IridiPacketNo, back.IridiPacketTotal, back.SequenceNumber, back.iPacketNumber, back.iPacketTotal, back.cMessageType, back.Channel });
            Assert.Equal(new byte[] { 0x4D, 0x46 }, back.Payload);
        }

        [Theory]
        [InlineData("0930090102 07")]
        [InlineData("0931230901 0207")]
        public void IridiumPacketShorterThanHeaderIsRejected(string wire)
        {
            Assert.Throws<ArgumentException>(() => new MCC_Iridium_Protocols().DecodeToObject(Hex(wire)));
        }

        [Fact]
        public void IridiumQueueRoundTripsThroughWriterAndReader()
        {
            MCC_Iridium_Protocols protocols = new MCC_Iridium_Protocols();
            Queue<MCC_Iridium_Protocols.Iridium_MCC_Packet> queue = new Queue<MCC_Iridium_Protocols.Iridium_MCC_Packet>(new[] { Iridium(1, 1), Iridium(1, 2), Iridium(2, 2) });
            MemoryStream stream = new MemoryStream();
            BinaryWriter writer = new BinaryWriter(stream);
            protocols.EncodeFromQueue2Writer(queue, ref writer);
            stream.Position = 0;
            BinaryReader reader = new BinaryReader(stream);

            Queue<MCC_Iridium_Protocols.Iridium_MCC_Packet> back = protocols.DecodeFromReader2Queue(ref reader);
            Assert.Equal(queue.Select(p => BitConverter.ToString(protocols.EncodeToArray(p))), back.Select(p => BitConverter.ToString(protocols.EncodeToArray(p))));
        }
    }
}
