using System;
using System.Collections.Generic;
using System.Reflection;
using MelbeMex.Transport.CE.Core.ShellApi;
using MelbeMex.Transport.GenericProtocol;
using Xunit;
using Result = MelbeMex.Transport.GenericProtocol.SegmentLayerPacketParser.AddByteResult;

namespace MelbeMex.Transport.CE.Core.Tests
{
    public class ShellApiPacketTests
    {
        public static IEnumerable<object[]> Packets()
        {
            yield return new object[] { new RequestDeviceInfoPacket() };
            yield return new object[] { new StartPhoneCallPacket { PhoneNumber = "0412345678" } };
            yield return new object[] { new StartNavigationPacket { Name = "Depot", Latitude = -37.5f, Longitude = 144.25f } };
            yield return new object[] { new RequestStatePacket { State = RequestedState.MDTState } };
            yield return new object[] { new SendMessagePacket { Message = "Läuft" } };
            yield return new object[] { new RegisterSmsStateEventPacket { Action = RegisterSMSEventAction.Register } };
            yield return new object[] { new SendCurrentStatePacket { State = RequestedState.MDTState, Value = "3" } };
            yield return new object[] { new SetScreenBrightnessPacket { Brightness = 7 } };
            yield return new object[] { new CurrentStatePacket { State = RequestedState.Ignition, Value = "On" } };
            yield return new object[] { new DeviceInfoPacket { FleetId = 300, VehicleId = -1, SerialNumber = "SN1" } };
            yield return new object[] { new DriverInfoPacket { DriverId = 5, LoginId = 6, PinNumber = 1234, LastLogin = new DateTime(2024, 3, 17, 13, 45, 0, DateTimeKind.Local), DriverName = "Ann" } };
            yield return new object[] { new ErrorMessagePacket { Command = 300, Message = "User Not Logged In" } };
            yield return new object[] { new SMSStatePacket { HasUnread = true, SmsSummary = "2 new" } };
        }

        private static SegmentLayer Parse(SegmentLayerPacketParser parser, byte[] bytes)
        {
            for (int i = 0; i < bytes.Length; i++)
            {
                Assert.Equal(i == bytes.Length - 1 ? Result.PacketComplete : Result.NoneYet, parser.AddByte(bytes[i]));
            }
            return parser.LastPacket;
        }

        [Theory]
        [MemberData(nameof(Packets))]
        public void PacketRoundTripsThroughParserAndDecode(SegmentLayer sent)
        {
            byte[] bytes = sent.GetBytes();
            SegmentLayer received = (SegmentLayer)Activator.CreateInstance(sent.GetType(), Parse(new SegmentLayerPacketParser(), bytes));
            SegmentLayer decoded = (SegmentLayer)Activator.CreateInstance(sent.GetType());
            Assert.Equal(bytes.Length, decoded.Decode(bytes));
            foreach (PropertyInfo property in sent.GetType().GetProperties())
            {
                Assert.Equal(property.GetValue(sent, null), property.GetValue(received, null));
                Assert.Equal(property.GetValue(sent, null), property.GetValue(decoded, null));
            }
        }

        // A corrupt start, checksum or end byte gives one Error; the parser then takes the next segment.
        [Theory]
        [InlineData(0, 0x41)]
        [InlineData(-2, 0xFF)]
        [InlineData(-1, 0x00)]
        public void CorruptSegmentIsOneErrorThenParserRecovers(int position, int value)
        {
            byte[] good = new ErrorMessagePacket { Command = 9, Message = "x" }.GetBytes();
            byte[] bad = (byte[])good.Clone();
            bad[(position + bad.Length) % bad.Length] = (byte)value;
            SegmentLayerPacketParser parser = new SegmentLayerPacketParser();
            int errors = 0;
            foreach (byte b in bad)
            {
                Result result = parser.AddByte(b);
                Assert.NotEqual(Result.PacketComplete, result);
                errors += result == Result.Error ? 1 : 0;
            }
            Assert.Equal(1, errors);
            Assert.NotEmpty(parser.LastError);
            Assert.Equal("x", new ErrorMessagePacket(Parse(parser, good)).Message);
        }

        [Fact]
        public void BrightnessOutsideOneToTenIsRefused()
        {
            SegmentLayer segment = new SegmentLayer { Type = (int)ShellApiCommandTypes.SetScreenBrightness, Data = new byte[] { 11 } };
            Assert.Throws<ArgumentOutOfRangeException>(() => new SetScreenBrightnessPacket(segment));
        }
    }
}
