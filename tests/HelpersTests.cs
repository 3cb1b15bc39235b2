using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using MelbeMex.Transport.CE.Core;
using Xunit;

namespace MelbeMex.Transport.CE.Core.Tests
{
    public class HelpersTests
    {
        static readonly DateTime When = new DateTime(2024, 3, 17, 13, 45, 0);

        [Fact]
        public void DateTimeEncoderPacksDateAndCustomBits()
        {
            int bits = DateTimeEncoder.Compress(When.AddSeconds(59), 0x1B);
            Assert.Equal((24 << 24) | (2 << 20) | (16 << 15) | (13 << 10) | (45 << 4) | 0xB, bits);
            int custom = 0;
            Assert.Equal(When, DateTimeEncoder.Decompress((uint)bits, ref custom));
            Assert.Equal(0xB, custom);

            MemoryStream stream = new MemoryStream();
            stream.WriteByte(0x99);
            DateTimeEncoder.Compress(When, 5, stream);
            byte[] data = stream.ToArray();
            Assert.Equal(24, data[1]); // most significant byte first
            int index = 1;
            Assert.Equal(When, DateTimeEncoder.Decompress(data, ref index, ref custom));
            Assert.Equal(new[] { 5, 5 }, new[] { custom, index });
            Assert.Equal(When, DateTimeEncoder.Decompress(new MemoryStream(DateTimeEncoder.Compress(When))));
        }

        [Fact]
        public void DateTimeEncoderMSDateTimeKeepsTicksAndKind()
        {
            DateTime utc = new DateTime(2024, 3, 17, 13, 45, 59, 123, DateTimeKind.Utc);
            DateTime local = DateTime.Now;
            MemoryStream stream = new MemoryStream();
            DateTimeEncoder.WriteMSDateTime(stream, utc);
            DateTimeEncoder.WriteMSDateTime(stream, local);
            byte[] data = stream.ToArray();
            int index = 0;
            DateTime first = DateTimeEncoder.ReadMSDateTime(data, ref index);
            DateTime second = DateTimeEncoder.ReadMSDateTime(data, ref index);
            Assert.Equal(new object[] { utc, DateTimeKind.Utc, local, DateTimeKind.Local, 16 },
                new object[] { first, first.Kind, second, second.Kind, index });
        }

        [Theory]
        [InlineData("{0:distance}", 42, "42 Metres")]
        [InlineData("{0:distance}", 1500, "1.5 Kms")]
        [InlineData("{0:seconds_duration}", 45, "45 Seconds")]
        [InlineData("{0:seconds_duration}", 90, "1 Minute 30 Seconds")]
        [InlineData("{0:seconds_duration}", 150, "2 Minutes 30 Seconds")]
        [InlineData("{0:seconds_duration}", 3725, "1 Hour 2 Minutes 5 Seconds")]
        [InlineData("{0:seconds_duration}", 7325, "2 Hours 2 Minutes 5 Seconds")]
        [InlineData("{0:minutes_duration}", 5, "5 Minutes")]
        [InlineData("{0:minutes_duration}", 75, "1 Hour 15 Minutes")]
        [InlineData("{0:minutes_duration}", 130, "2 Hours 10 Minutes")]
        [InlineData("{0:test_hex}", 255, "00FF")]
        [InlineData("<{0:D3}|{0}>", 7, "<007|7>")]
        public void FriendlyFormatterFormatsThroughStringFormat(string format, int value, string expected)
        {
            FriendlyFormatter.AddFormatReplacer("test_hex", "X4");
            expected = expected.Replace(".", CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator);
            Assert.Equal(expected, string.Format(new FriendlyFormatter(), format, value));
        }

        [Theory]
        [InlineData("Friday", false, DayOfWeek.Friday)]
        [InlineData("friday", true, DayOfWeek.Friday)]
        [InlineData("friday", false, null)]
        [InlineData("5", false, null)]
        public void EnumHelperParsesMemberNames(string text, bool ignoreCase, object expected)
        {
            Type type = typeof(DayOfWeek);
            Assert.Equal(expected ?? "none", EnumHelper.Parse(type, text, ignoreCase, "none"));
            if (expected == null)
                Assert.Throws<InvalidCastException>(() => EnumHelper.Parse(type, text, ignoreCase));
            else
                Assert.Equal(expected, EnumHelper.Parse(type, text, ignoreCase));
            Assert.Throws<InvalidCastException>(() => EnumHelper.Parse(typeof(int), text, ignoreCase));
            Assert.Throws<InvalidCastException>(() => EnumHelper.Parse(typeof(int), text, ignoreCase, 0));
        }

        [Fact]
        public void IDPPacketEncodesAndDecodesFrames()
        {
            byte[] frame = new IDPGeneralPacket(IDPGeneralPacket.IDP_PACKETTYPE_DATA, new byte[] { 7, 0xAC, 9 }).Encode();
            Assert.Equal(new byte[] { 1, (byte)'D', 0, 3, 7, 0xAC, 9, 4 }, frame);
            IDPGeneralPacket packet = new IDPGeneralPacket();
            Assert.Null(packet.Decode(frame));
            Assert.Equal(new byte[] { 7, 0xAC, 9 }, packet.Payload);
            Assert.Equal((byte)'D', packet.PacketType);

            Assert.Equal(new byte[] { 0xAC }, new IDPACKPacket { Payload = new byte[] { 1 } }.Encode());
            Assert.Null(packet.Decode(new byte[] { 0xAC }));
            Assert.Equal(IDPGeneralPacket.IDP_ACK, packet.PacketType);
            Assert.Null(packet.Payload);
        }

        [Theory]
        [InlineData(new byte[0], "No data specified")]
        [InlineData(new byte[] { 0x44 }, "Insufficient data to decode payload length")]
        [InlineData(new byte[] { 1, 0x44, 0, 0 }, "Insufficient data to decode payload length")]
        [InlineData(new byte[] { 1, 0x44, 0, 5, 1, 4 }, "Insufficient data to decode payload correctly")]
        [InlineData(new byte[] { 1, 0x44, 0, 1, 7, 5 }, "EOF Marker was not found in frame data")]
        public void IDPPacketDecodeReportsBadFrames(byte[] data, string error)
        {
            Assert.Equal(error, new IDPGeneralPacket().Decode(data));
        }

        [Fact]
        public void IDPPacketParserSplitsAByteStream()
        {
            byte[] payload = Enumerable.Range(0, 300).Select(i => (byte)i).ToArray();
            List<byte> stream = new List<byte> { 0x55, IDPGeneralPacket.IDP_ACK };
            stream.AddRange(new IDPGeneralPacket((byte)'S', payload).Encode());
            stream.AddRange(new byte[] { 1, (byte)'x', 0, 1, 9, 0x05, 1, (byte)'s', 0, 0, 4 });
            IDPPacketParser parser = new IDPPacketParser();
            List<string> seen = new List<string>();
            foreach (byte b in stream)
            {
                IDPPacketParser.AddByteResult result = parser.AddByte(b);
                if (result == IDPPacketParser.AddByteResult.NoneYet)
                    continue;
                IDPGeneralPacket packet = parser.LastPacket;
                seen.Add(result + (packet == null ? "" : " " + packet.GetType().Name + " " + (char)packet.PacketType + packet.PayloadLength));
                if (packet != null && packet.PayloadLength > 0)
                    Assert.Equal(payload, packet.Payload);
            }
            Assert.Equal(new[] { "UnexpectedByte", "PacketReady IDPACKPacket \u00AC0", "PacketReady IDPGeneralPacket S300",
                "UnexpectedByte", "PacketReady IDPGeneralPacket s0" }, seen);
            Assert.Null(parser.LastPacket);
        }

        [Fact]
        public void SynchronizedQueueWorksOnTheWrappedQueue()
        {
            Queue inner = new Queue();
            SynchronizedQueue queue = new SynchronizedQueue(inner);
            queue.Enqueue(1);
            queue.Enqueue(2);
            queue.TrimToSize();
            object[] copy = new object[3];
            queue.CopyTo(copy, 1);
            Assert.Equal(new object[] { null, 1, 2 }, copy);
            Assert.Equal(new object[] { 1, 2 }, inner.ToArray());
            Assert.Equal(new object[] { 1, 2 }, queue.ToArray());
            Assert.Equal(new object[] { 1, 2 }, ((Queue)queue.Clone()).ToArray());
            Assert.Equal(new object[] { 1, 2 }, queue.Cast<object>());
            Assert.True(queue.Contains(2) && queue.IsSynchronized);
            Assert.Equal(1, queue.Peek());
            Assert.Equal(1, queue.Dequeue());
            Assert.Equal(new[] { 1, 1 }, new[] { queue.Count, inner.Count });
            queue.Clear();
            Assert.Empty(inner);
            Assert.Throws<InvalidOperationException>(() => queue.Dequeue());
        }

        [Fact]
        public void WorkerThreadCallRunsOnAnotherThreadAndSignals()
        {
            int ranOn = 0;
            AutoResetEvent done = WorkerThread.Call(delegate { Thread.Sleep(100); ranOn = Thread.CurrentThread.ManagedThreadId; });
            Assert.True(done.WaitOne(5000));
            Assert.NotEqual(0, ranOn);
            Assert.NotEqual(Thread.CurrentThread.ManagedThreadId, ranOn);
            AutoResetEvent quick = WorkerThread.Call(delegate { });
            Thread.Sleep(200);
            Assert.True(quick.WaitOne(5000));
        }

        [Fact]
        public void UISafeInvokerRunsCallsOnTheControlThread()
        {
            UISafeInvoker invoker = null;
            int uiThread = 0;
            ManualResetEvent ready = new ManualResetEvent(false);
            Thread ui = new Thread(() =>
            {
                invoker = new UISafeInvoker(new Control());
                uiThread = Thread.CurrentThread.ManagedThreadId;
                ready.Set();
                Application.Run();
            });
            ui.SetApartmentState(ApartmentState.STA);
            ui.IsBackground = true;
            ui.Start();
            Assert.True(ready.WaitOne(5000));

            List<string> calls = new List<string>();
            MethodCallInvoker record = args =>
            {
                lock (calls)
                    calls.Add((Thread.CurrentThread.ManagedThreadId == uiThread ? "ui" : "other") + ":" + string.Join(",", args));
            };
            object[] failedArgs = null;
            Exception failure = null;
            MethodCallException onError = (args, ex) => { failedArgs = args; failure = ex; };
            UISafeInvoker.InvokedMethodException += onError;
            try
            {
                Assert.True(invoker.InvokeRequired);
                invoker.Invoke(record);
                invoker.Invoke(record, 1, "a");
                Assert.True(invoker.BeginInvoke(record).AsyncWaitHandle.WaitOne(5000));
                Assert.True(invoker.BeginInvoke(record, 2, "b").AsyncWaitHandle.WaitOne(5000));
                invoker.InvokeIfRequired(record, 3);
                invoker.BeginInvokeIfRequired(record, 4);
                invoker.Invoke(args =>
                {
                    invoker.InvokeIfRequired(record, 5);
                    invoker.BeginInvokeIfRequired(record, 6);
                });
                invoker.Invoke(args => { throw new InvalidOperationException("boom"); }, 7);
                Assert.Equal(new object[] { 7 }, failedArgs);
                Assert.Equal("boom", failure.Message);
                Assert.Equal(new[] { "ui:", "ui:1,a", "ui:", "ui:2,b", "ui:3", "ui:4", "ui:5", "ui:6" }, calls);
            }
            finally
            {
                UISafeInvoker.InvokedMethodException -= onError;
                invoker.BeginInvoke(args => Application.ExitThread());
            }
        }
    }
}
