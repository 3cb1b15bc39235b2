using System;
using System.IO;

namespace MelbeMex.Sys.IO
{
    /// <summary>
    /// Builds a byte array in order. Integers are written in network byte order (high byte
    /// first), as ByteStreamReader reads them.
    /// </summary>
    public class ByteStreamWriter
    {
        private MemoryStream _stream = new MemoryStream();

        public void WriteByte(byte value)
        {
            _stream.WriteByte(value);
        }

        /// <summary>
        /// Writes one ASCII byte.
        /// </summary>
        public void WriteChar(char value)
        {
            _stream.WriteByte((byte)value);
        }

        public void WriteByteArray(byte[] bytes)
        {
            _stream.Write(bytes, 0, bytes.Length);
        }

        /// <summary>
        /// Writes the low 16 bits.
        /// </summary>
        public void Write2ByteInteger(int value)
        {
            WriteUnsigned((uint)value, 2);
        }

        public void Write4ByteInteger(int value)
        {
            WriteUnsigned((uint)value, 4);
        }

        public void Write4ByteUnsignedInteger(uint value)
        {
            WriteUnsigned(value, 4);
        }

        /// <summary>
        /// Fixed-length field: exactly length bytes, the text cut short or padded with zero bytes.
        /// </summary>
        public void WriteASCIIString(string text, int length)
        {
            for (int i = 0; i < length; i++)
            {
                WriteChar(i < text.Length ? text[i] : '\0');
            }
        }

        /// <summary>
        /// Writes at most maxLength characters (all of them when maxLength is negative; none when
        /// text is null), then the delimiter.
        /// </summary>
        public void WriteASCIIStringDelimited(string text, int maxLength, byte delimiter)
        {
            string value = text ?? string.Empty;
            int count = maxLength < 0 ? value.Length : Math.Min(maxLength, value.Length);
            for (int i = 0; i < count; i++)
            {
                WriteChar(value[i]);
            }
            _stream.WriteByte(delimiter);
        }

        public byte[] ToByteArray()
        {
            return _stream.ToArray();
        }

        private void WriteUnsigned(uint value, int count)
        {
            for (int shift = (count - 1) * 8; shift >= 0; shift -= 8)
            {
                _stream.WriteByte((byte)(value >> shift));
            }
        }
    }
}
