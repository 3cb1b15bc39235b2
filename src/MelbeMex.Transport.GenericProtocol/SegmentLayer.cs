using System;
using System.IO;

namespace MelbeMex.Transport.GenericProtocol
{
    /// <summary>
    /// A segment on the wire: start byte 0x02, version, type, big-endian 2-byte data length,
    /// data, checksum (sum of version to the last data byte, modulo 256), end byte 0x03.
    /// Packets derive from it, fill Data in GetBytes and parse it after Decode.
    /// </summary>
    public class SegmentLayer
    {
        internal const byte StartByte = 0x02;
        internal const byte EndByte = 0x03;
        internal const int HeaderSize = 5;
        internal const int TrailerSize = 2;

        private int _version;
        private int _type;
        private byte[] _data = new byte[0];

        public SegmentLayer()
        {
        }

        public int Version
        {
            get { return _version; }
            set { _version = value; }
        }

        public int Type
        {
            get { return _type; }
            set { _type = value; }
        }

        public byte[] Data
        {
            get { return _data; }
            set { _data = value == null ? new byte[0] : value; }
        }

        /// <summary>
        /// The whole segment, framed around Data.
        /// </summary>
        public virtual byte[] GetBytes()
        {
            if (_data.Length > 0xFFFF)
            {
                throw new Exception(String.Format("Segment data of {0} bytes is too long", _data.Length));
            }
            byte[] bytes = new byte[HeaderSize + _data.Length + TrailerSize];
            bytes[0] = StartByte;
            bytes[1] = (byte)_version;
            bytes[2] = (byte)_type;
            bytes[3] = (byte)(_data.Length >> 8);
            bytes[4] = (byte)_data.Length;
            _data.CopyTo(bytes, HeaderSize);
            bytes[bytes.Length - 2] = CheckSum(bytes, bytes.Length - 2);
            bytes[bytes.Length - 1] = EndByte;
            return bytes;
        }

        /// <summary>
        /// Reads one segment from the start of payload into Version, Type and Data and returns
        /// its size in bytes; a malformed segment throws.
        /// </summary>
        public virtual int Decode(byte[] payload)
        {
            BaseLayer.CheckLength(payload, 0, HeaderSize);
            if (payload[0] != StartByte)
            {
                throw new Exception(String.Format("Segment starts with 0x{0:X2}, not 0x{1:X2}", payload[0], StartByte));
            }
            int total = TotalSize(payload);
            BaseLayer.CheckLength(payload, 0, total);
            byte checkSum = CheckSum(payload, total - 2);
            if (payload[total - 2] != checkSum)
            {
                throw new Exception(String.Format("Segment checksum 0x{0:X2}, expected 0x{1:X2}", payload[total - 2], checkSum));
            }
            if (payload[total - 1] != EndByte)
            {
                throw new Exception(String.Format("Segment ends with 0x{0:X2}, not 0x{1:X2}", payload[total - 1], EndByte));
            }
            _version = payload[1];
            _type = payload[2];
            _data = new byte[total - HeaderSize - TrailerSize];
            Array.Copy(payload, HeaderSize, _data, 0, _data.Length);
            return total;
        }

        /// <summary>
        /// Size of the whole segment from its header.
        /// </summary>
        internal static int TotalSize(byte[] header)
        {
            return HeaderSize + ((header[3] << 8) | header[4]) + TrailerSize;
        }

        private static byte CheckSum(byte[] bytes, int end)
        {
            byte sum = 0;
            for (int i = 1; i < end; i++)
            {
                sum += bytes[i];
            }
            return sum;
        }

        protected static void Write4ByteUInteger(Stream stream, uint value)
        {
            BaseLayer.Write4ByteInteger(stream, (int)value);
        }

        protected static uint Read4ByteUInteger(byte[] data, ref int byteIndex)
        {
            return (uint)BaseLayer.Read4ByteInteger(data, ref byteIndex);
        }

        protected static void WriteBool(Stream stream, bool value)
        {
            stream.WriteByte(value ? (byte)1 : (byte)0);
        }

        protected static bool ReadBool(byte[] data, ref int byteIndex)
        {
            BaseLayer.CheckLength(data, byteIndex, 1);
            return data[byteIndex++] != 0;
        }

        /// <summary>
        /// Writes the text then the delimiter byte.
        /// </summary>
        protected static void WriteString(Stream stream, string text, byte delimiter)
        {
            byte[] bytes = BaseLayer.GetTextBytes(text);
            stream.Write(bytes, 0, bytes.Length);
            stream.WriteByte(delimiter);
        }

        /// <summary>
        /// Reads text up to the delimiter byte and moves past it; a missing delimiter throws.
        /// </summary>
        protected static string ReadString(byte[] data, ref int byteIndex, byte delimiter)
        {
            int end = byteIndex < data.Length ? Array.IndexOf(data, delimiter, byteIndex) : -1;
            if (end < 0)
            {
                throw new Exception(String.Format("String at {0} has no delimiter 0x{1:X2}", byteIndex, delimiter));
            }
            string text = BaseLayer.TextEncoding.GetString(data, byteIndex, end - byteIndex);
            byteIndex = end + 1;
            return text;
        }
    }
}
