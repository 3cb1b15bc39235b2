using System;
using System.IO;
using MelbeMex.Transport.CE.Core;
using Xunit;

namespace MelbeMex.Transport.CE.Core.Tests
{
    public class HelpersTests
    {
        [Fact]
        public void DateTimeEncoderRoundTripsWithCustomBits()
        {
            DateTime when = new DateTime(2024, 3, 17, 13, 45, 0);
            byte[] packed = DateTimeEncoder.Compress(when);
            Assert.Equal(4, packed.Length);
            int index = 0;
            Assert.Equal(when, DateTimeEncoder.Decompress(packed, ref index));
            Assert.Equal(4, index);
        }
    }
}
