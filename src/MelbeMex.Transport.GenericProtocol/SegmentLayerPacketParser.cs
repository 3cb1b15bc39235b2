using System;
using MelbeMex.Sys.IO;

namespace MelbeMex.Transport.GenericProtocol
{
    /// <summary>
    /// Rebuilds segments from a byte stream, one byte at a time. After an error it resets itself
    /// and skips bytes until the next start byte.
    /// </summary>
    public class SegmentLayerPacketParser
    {
        public enum AddByteResult
        {
            NoneYet,
            PacketComplete,
            Error
        }

        private ExpandingByteBuffer _buffer = new ExpandingByteBuffer(128);
        private int _count;
        private int _totalSize;
        private bool _skipping;
        private string _lastError = String.Empty;
        private SegmentLayer _lastPacket;

        public string LastError
        {
            get { return _lastError; }
        }

        /// <summary>
        /// The segment completed by the last AddByte that returned PacketComplete.
        /// </summary>
        public SegmentLayer LastPacket
        {
            get { return _lastPacket; }
        }

        /// <summary>
        /// Drops any partly read segment.
        /// </summary>
        public void Reset()
        {
            _buffer.Reset();
            _count = 0;
            _totalSize = 0;
            _skipping = false;
        }

        public AddByteResult AddByte(byte b)
        {
            if (_count == 0 && b != SegmentLayer.StartByte)
            {
                // only the first stray byte of a run is reported
                if (_skipping)
                {
                    return AddByteResult.NoneYet;
                }
                return Fail(String.Format("Unexpected byte 0x{0:X2} before a segment start", b));
            }
            _skipping = false;
            _buffer.Add(b);
            _count++;
            if (_count == SegmentLayer.HeaderSize)
            {
                _totalSize = SegmentLayer.TotalSize(_buffer.TrimmedBuffer);
            }
            if (_count < SegmentLayer.HeaderSize || _count < _totalSize)
            {
                return AddByteResult.NoneYet;
            }
            SegmentLayer segment = new SegmentLayer();
            try
            {
                segment.Decode(_buffer.TrimmedBuffer);
            }
            catch (Exception ex)
            {
                return Fail(ex.Message);
            }
            _lastPacket = segment;
            Reset();
            return AddByteResult.PacketComplete;
        }

        private AddByteResult Fail(string error)
        {
            Reset();
            _skipping = true;
            _lastError = error;
            return AddByteResult.Error;
        }
    }
}
