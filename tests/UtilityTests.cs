using System;
using System.Drawing;
using System.IO;
using System.Linq;
using MelbeMex.Transport.CE.Core;
using MelbeMex.Transport.GenericProtocol.Logistics;
using Xunit;
using Bit = MelbeMex.Transport.CE.Core.Utility.Bit;

namespace MelbeMex.Transport.CE.Core.Tests
{
    public class UtilityTests
    {
        [Fact]
        public void UtilityChecksAndConvertsText()
        {
            Assert.Equal("127.0.0.1:4001", Utility.IPEndPointParse("4001").ToString());
            Assert.Equal("10.1.2.3:5", Utility.IPEndPointParse("10.1.2.3:5").ToString());
            Assert.Throws<FormatException>(() => Utility.IPEndPointParse("10.1.2.3:x"));
            Assert.True(Utility.ValidateEmailAddress("driver.one@fleet.com.au"));
            Assert.True(Utility.ValidateEmailAddress("ops@[10.0.0.1]"));
            Assert.False(Utility.ValidateEmailAddress("driver@fleet"));
            Assert.True(Utility.IsDate("2024-03-17 13:45"));
            Assert.False(Utility.IsDate("2024-02-30") || Utility.IsDate(null));
            Assert.True(Utility.IsNumeric("-12"));
            Assert.False(Utility.IsNumeric("12a"));
            Assert.Equal(-12.5m, Utility.StringToDecimal((-12.5m).ToString()));
            Assert.Equal(0m, Utility.StringToDecimal("x"));
            Assert.Equal(new[] { 42, 0, 42 }, new[] { Utility.StringToInt("42"), Utility.StringToInt("4x"), Utility.StringToInt((41.75).ToString()) });
            Assert.Equal("012-345", Utility.FormattedBSB("12-345"));
            Assert.Equal("123-456", Utility.FormattedBSB("123 456"));
            Assert.Equal(typeof(Utility).Assembly.GetName().Version.ToString(), Utility.AssemblyVersion());
            Assert.Equal(GetType().Assembly.GetName().Version.ToString(), Utility.AssemblyVersion(GetType().Assembly));
            Assert.Equal(Utility.HardwareTypes.Hardware_5080, Utility.HardwareType);
            Assert.False(Utility.IsM7);
            Assert.Equal(0f, Utility.WinCeImageVersion);
            Assert.Equal("Unknown", Utility.WinCeImageProduct);
        }

        [Fact]
        public void UtilityMakesAMissingDirectory()
        {
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            Assert.True(Utility.MakeDirectory(path));
            Directory.Delete(path);
        }

        [Theory]
        [InlineData("M", 2)]
        [InlineData("y", 1)]
        [InlineData("D", 91)]
        public void UtilityDateDiffCountsFromEarlierToLater(string interval, int expected)
        {
            DateTime earlier = new DateTime(2023, 11, 1), later = new DateTime(2024, 1, 31);
            Assert.Equal(expected, Utility.DateDiff(interval, later, earlier));
            Assert.Equal(expected, Utility.DateDiff(interval, earlier, later));
        }

        [Fact]
        public void UtilitySumsAndMeasures()
        {
            Assert.Equal(255, Utility.CalculateCheckSum(new byte[] { 9, 2, 3, 250, 9 }, 1, 4));
            Assert.Equal(unchecked((short)400000), Utility.CalculateCheckSum(new MemoryStream(Enumerable.Repeat((byte)200, 2000).ToArray())));
            Assert.Equal(10, Utility.CheckSum(0x01020304));
            Assert.Equal(256, Utility.CheckSum(unchecked((int)0xFF000001)));
            Assert.Equal(6, Utility.CheckSum(new Point(0x0102, 3)));
            Assert.Equal(Math.PI, Utility.ToRadians(180), 12);
            Assert.Equal(90, Utility.ToDegrees(Math.PI / 2), 12);
            Assert.Equal(6367000 * Math.PI / 180, Utility.DistanceBetweenPoints(0, 0, 0, 1), 6);
            Assert.Equal(0, Utility.DistanceBetweenPoints(-27.5, 153, -27.5, 153), 6);
            Assert.Equal(0.01, Utility.DistanceLatitude(1111.2), 12);
            Assert.Equal(0.02, Utility.DistanceLongitude(1111.2, 60), 12);
            Location circle = Utility.CreateCircleLocation(250, -27.5, 153.25);
            Assert.Equal(new object[] { LocationTypes.CIRCLE, 250, -27.5, 153.25 },
                new object[] { circle.LocationType, circle.Radius, circle.CentrePoint.Latitude, circle.CentrePoint.Longitude });
        }

        [Fact]
        public void UtilityBitHandlesMasksFieldsAndBinaryText()
        {
            Assert.Equal(0x13u, Bit.SetOn(0x10, (BitFlag)0x3));
            Assert.Equal(0x02u, Bit.SetOff(0x13, (BitFlag)0x11));
            Assert.Equal(0u, Bit.ClearField(0xFF));
            Assert.True(Bit.AnyOn(0x13, (BitFlag)0x21) && Bit.AllOn(0x13, (BitFlag)0x3));
            Assert.False(Bit.AllOn(0x13, (BitFlag)0x21) || Bit.AnyOn(0x13, (BitFlag)0x20));
            Assert.Equal(new[] { "19", "00000013", "1" + new string('0', 30) + "1" },
                new[] { Bit.ToStringDec(19), Bit.ToStringHex(0x13), Bit.ToStringBin(0x80000001) });
            Assert.Equal(0x35, Bit.TwoIntToByte(5, 4, 3));
            Assert.Equal(new[] { 5, 3 }, Bit.ByteToTwoInt(0x35, 4));

            byte[] buffer = { 0xFF, 0x00, 0xFF };
            Assert.True(Bit.SetNumber(ref buffer, 6, 13, 0xA5));
            Assert.Equal(new byte[] { 0xFE, 0x94, 0xFF }, buffer);
            Assert.Equal(0xA5u, Bit.GetNumber(buffer, 6, 13));
            Assert.False(Bit.SetNumber(ref buffer, 0, 1, 7));
            Assert.False(Bit.SetNumber(ref buffer, 20, 30, 1));
            Assert.Equal(0u, Bit.GetNumber(buffer, 20, 30));

            Assert.Equal(new[] { "101", "00000101", "00000011", "" },
                new[] { Bit.UInt32ToBinaryStr(5), Bit.UInt32ToBinaryStr(5, 8), Bit.ByteToBinaryStrPadZeros(3), Bit.UInt32ToBinaryStr(5, 2) });
            Assert.Equal(new[] { 5u, 0u }, new[] { Bit.BinaryStrToUInt32("101"), Bit.BinaryStrToUInt32("12") });
            Assert.Equal(3, Bit.BinaryStrToByte("11"));
            Assert.Equal(new byte[] { 1, 2, 3, 4 }, Bit.UInt32ToByteArray(0x01020304));
            Assert.Equal(new byte[] { 1, 2 }, Bit.UInt16ToByteArray(0x0102));
            Assert.Equal("OK", Bit.FromByteArrayToASCII(new byte[] { 79, 75 }));
        }
    }
}
