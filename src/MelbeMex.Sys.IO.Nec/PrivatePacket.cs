using System;
using System.IO;
using System.Text;

namespace MelbeMex.Sys.IO.Nec
{
    /// <summary>
    /// An NEC packet of type Private: the private message type byte, then the fields subclasses
    /// write. Every writer funnels into the byte and byte-array overloads, so a subclass that
    /// overrides those sees each byte once. Strings are ASCII.
    /// </summary>
    public class PrivatePacket : NECPacket
    {
        private byte _privateMessageType;

        public PrivatePacket(byte privateMessageType)
            : base(MessageType.Private)
        {
            _privateMessageType = privateMessageType;
        }

        public override void ToStream(Stream stream)
        {
            base.ToStream(stream);
            stream.WriteByte(_privateMessageType);
        }

        public override void Parse(byte[] data, ref int byteIndex)
        {
            base.Parse(data, ref byteIndex);
            if (data[byteIndex++] != _privateMessageType)
            {
                throw new InvalidPacketException("Expected private message type " + _privateMessageType);
            }
        }

        public override string ToString()
        {
            return string.Format("{0} private type {1}", GetType().Name, _privateMessageType);
        }

        #region Writers

        protected virtual int WriteLittleEndian(Stream stream, byte value)
        {
            stream.WriteByte(value);
            return 1;
        }

        /// <summary>
        /// Byte arrays go out as they are in either byte order.
        /// </summary>
        protected virtual int WriteLittleEndian(Stream stream, byte[] bytes)
        {
            return WriteBigEndian(stream, bytes);
        }

        protected virtual int WriteLittleEndian(Stream stream, byte[] bytes, int offset, int length)
        {
            return WriteBigEndian(stream, bytes, offset, length);
        }

        protected virtual int WriteLittleEndian(Stream stream, short value)
        {
            return WriteLittleEndian(stream, (ushort)value);
        }

        protected virtual int WriteLittleEndian(Stream stream, ushort value)
        {
            return WriteLittleEndian(stream, new byte[] { (byte)value, (byte)(value >> 8) });
        }

        protected virtual int WriteLittleEndian(Stream stream, int value)
        {
            return WriteLittleEndian(stream, (uint)value);
        }

        protected virtual int WriteLittleEndian(Stream stream, uint value)
        {
            return WriteLittleEndian(stream, new byte[] { (byte)value, (byte)(value >> 8), (byte)(value >> 16), (byte)(value >> 24) });
        }

        protected virtual int WriteBigEndian(Stream stream, byte value)
        {
            stream.WriteByte(value);
            return 1;
        }

        protected virtual int WriteBigEndian(Stream stream, byte[] bytes)
        {
            return WriteBigEndian(stream, bytes, 0, bytes.Length);
        }

        protected virtual int WriteBigEndian(Stream stream, byte[] bytes, int offset, int length)
        {
            stream.Write(bytes, offset, length);
            return length;
        }

        protected virtual int WriteBigEndian(Stream stream, short value)
        {
            return WriteBigEndian(stream, (ushort)value);
        }

        protected virtual int WriteBigEndian(Stream stream, ushort value)
        {
            return WriteBigEndian(stream, new byte[] { (byte)(value >> 8), (byte)value });
        }

        protected virtual int WriteBigEndian(Stream stream, int value)
        {
            return WriteBigEndian(stream, (uint)value);
        }

        protected virtual int WriteBigEndian(Stream stream, uint value)
        {
            return WriteBigEndian(stream, new byte[] { (byte)(value >> 24), (byte)(value >> 16), (byte)(value >> 8), (byte)value });
        }

        /// <summary>
        /// Always length bytes: text truncated to length minus one, padded with pad, then a zero
        /// terminator. Null is written as empty text.
        /// </summary>
        protected int WriteBigEndianFixedLengthString(Stream stream, string text, int length, byte pad)
        {
            byte[] bytes = new byte[length];
            text = text ?? string.Empty;
            for (int i = 0; i < length - 1; i++)
            {
                bytes[i] = pad;
            }
            Encoding.ASCII.GetBytes(text, 0, Math.Min(text.Length, length - 1), bytes, 0);

            return WriteBigEndian(stream, bytes);
        }

        /// <summary>
        /// Text truncated to maxLength minus one, then the terminator: at most maxLength bytes.
        /// </summary>
        protected int WriteBigEndianMaxLengthString(Stream stream, string text, int maxLength, byte terminator)
        {
            text = text ?? string.Empty;
            int counter = WriteBigEndian(stream, Encoding.ASCII.GetBytes(text.Substring(0, Math.Min(text.Length, maxLength - 1))));

            return counter + WriteBigEndian(stream, terminator);
        }

        /// <summary>
        /// Always maxLength bytes: text truncated to maxLength minus one, padded with zeros, then a
        /// zero terminator.
        /// </summary>
        protected virtual int WriteLittleEndianNullMaxLengthString(Stream stream, string text, int maxLength)
        {
            return WriteBigEndianFixedLengthString(stream, text, maxLength, 0x00);
        }

        protected virtual int WriteBigEndianNullMaxLengthString(Stream stream, string text, int maxLength)
        {
            return WriteBigEndianFixedLengthString(stream, text, maxLength, 0x00);
        }

        /// <summary>
        /// Seven bits per byte, least significant group first, high bit set on all but the last.
        /// </summary>
        protected virtual int WriteBigEndianMoreFlag(Stream stream, int value)
        {
            return WriteMoreFlag(stream, value, 7);
        }

        /// <summary>
        /// Fifteen bits per big-endian 16-bit word, least significant group first, high bit set on
        /// all but the last: values up to 0x7FFF take one word. Negative values yield one word.
        /// </summary>
        protected int Write16BitBigEndianMoreFlag(Stream stream, int value)
        {
            return WriteMoreFlag(stream, value, 15);
        }

        private int WriteMoreFlag(Stream stream, int value, int bits)
        {
            int more = 1 << bits;
            int counter = 0;

            while (value >= more)
            {
                counter += WriteGroup(stream, value & (more - 1) | more, bits);
                value >>= bits;
            }

            return counter + WriteGroup(stream, value & (more - 1), bits);
        }

        private int WriteGroup(Stream stream, int group, int bits)
        {
            return bits == 7 ? WriteBigEndian(stream, (byte)group) : WriteBigEndian(stream, (ushort)group);
        }

        #endregion // Writers

        #region Readers

        protected void ReadBigEndian(byte[] data, ref int byteIndex, ref byte value)
        {
            value = data[byteIndex++];
        }

        /// <summary>
        /// Fills the array at its existing length.
        /// </summary>
        protected void ReadBigEndian(byte[] data, ref int byteIndex, ref byte[] value)
        {
            Array.Copy(data, byteIndex, value, 0, value.Length);
            byteIndex += value.Length;
        }

        protected void ReadBigEndian(byte[] data, ref int byteIndex, ref short value)
        {
            value = (short)(data[byteIndex++] << 8 | data[byteIndex++]);
        }

        protected void ReadBigEndian(byte[] data, ref int byteIndex, ref ushort value)
        {
            short read = 0;
            ReadBigEndian(data, ref byteIndex, ref read);
            value = (ushort)read;
        }

        protected void ReadBigEndian(byte[] data, ref int byteIndex, ref int value)
        {
            value = data[byteIndex++] << 24 | data[byteIndex++] << 16 | data[byteIndex++] << 8 | data[byteIndex++];
        }

        protected void ReadBigEndian(byte[] data, ref int byteIndex, ref uint value)
        {
            int read = 0;
            ReadBigEndian(data, ref byteIndex, ref read);
            value = (uint)read;
        }

        /// <summary>
        /// Reads a field of length characters and its terminator, as WriteBigEndianFixedLengthString
        /// writes it with length plus one; trailing spaces and zeros are dropped.
        /// </summary>
        protected void ReadBigEndianFixedLengthString(byte[] data, ref int byteIndex, ref string text, int length)
        {
            text = Encoding.ASCII.GetString(data, byteIndex, length).TrimEnd(' ', '\0');
            byteIndex += length + 1;
        }

        /// <summary>
        /// Reads up to maxLength minus one characters until the terminator, then the terminator.
        /// </summary>
        protected void ReadBigEndianMaxLengthString(byte[] data, ref int byteIndex, ref string text, int maxLength, byte terminator)
        {
            int start = byteIndex;
            while (byteIndex - start < maxLength - 1 && data[byteIndex] != terminator)
            {
                byteIndex++;
            }

            text = Encoding.ASCII.GetString(data, start, byteIndex - start);
            byteIndex++;
        }

        /// <summary>
        /// Reads the maxLength bytes that WriteBigEndianNullMaxLengthString writes.
        /// </summary>
        protected void ReadBigEndianNullMaxLengthString(byte[] data, ref int byteIndex, ref string text, int maxLength)
        {
            ReadBigEndianFixedLengthString(data, ref byteIndex, ref text, maxLength - 1);
        }

        protected void Read16BitBigEndianMoreFlag(byte[] data, ref int byteIndex, ref int value)
        {
            ushort word = 0;
            int shift = 0;
            value = 0;

            do
            {
                ReadBigEndian(data, ref byteIndex, ref word);
                value |= (word & 0x7FFF) << shift;
                shift += 15;
            }
            while ((word & 0x8000) != 0);
        }

        #endregion // Readers
    }
}
