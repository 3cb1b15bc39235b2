using System;
using System.Text;

namespace MelbeMex.Sys.IO
{
    /// <summary>
    /// Reads values in order from a byte array. Integers are in network byte order (high byte
    /// first), as ByteStreamWriter writes them; reading past the end throws
    /// ByteStreamReaderException.
    /// </summary>
    public class ByteStreamReader
    {
        private byte[] _data;
        private int _position;

        public ByteStreamReader(byte[] data)
        {
            _data = data;
        }

        /// <summary>
        /// Bytes not yet read.
        /// </summary>
        public int RemainingLength
        {
            get { return _data.Length - _position; }
        }

        public byte PeekByte()
        {
            Need(1);
            return _data[_position];
        }

        public byte ReadByte()
        {
            Need(1);
            return _data[_position++];
        }

        public byte[] ReadBytes(int count)
        {
            Need(count);
            byte[] bytes = new byte[count];
            Array.Copy(_data, _position, bytes, 0, count);
            _position += count;
            return bytes;
        }

        /// <summary>
        /// Skips count bytes.
        /// </summary>
        public void MoveBytes(int count)
        {
            Need(count);
            _position += count;
        }

        /// <summary>
        /// Unsigned 16-bit value, 0 to 65535.
        /// </summary>
        public int Read2ByteInteger()
        {
            return (int)ReadUnsigned(2);
        }

        public int Read4ByteInteger()
        {
            return (int)ReadUnsigned(4);
        }

        public uint Read4ByteUnsignedInteger()
        {
            return ReadUnsigned(4);
        }

        /// <summary>
        /// Reads characters up to the delimiter, which is consumed, or until maxLength characters
        /// have been read (a negative maxLength means no limit).
        /// </summary>
        public string ReadASCIIStringDelimited(int maxLength, byte delimiter)
        {
            return ReadASCIIStringDelimited(maxLength, new byte[] { delimiter }, true);
        }

        /// <summary>
        /// Reads characters up to any of the delimiters, or until maxLength characters have been
        /// read (a negative maxLength means no limit). A delimiter that ends the string is consumed
        /// only when consumeDelimiter is true, so a caller can peek at it.
        /// </summary>
        public string ReadASCIIStringDelimited(int maxLength, byte[] delimiters, bool consumeDelimiter)
        {
            StringBuilder text = new StringBuilder();
            while (maxLength < 0 || text.Length < maxLength)
            {
                if (Array.IndexOf(delimiters, PeekByte()) >= 0)
                {
                    break;
                }
                text.Append((char)ReadByte());
            }
            if (consumeDelimiter && RemainingLength > 0 && Array.IndexOf(delimiters, _data[_position]) >= 0)
            {
                _position++;
            }
            return text.ToString();
        }

        private uint ReadUnsigned(int count)
        {
            Need(count);
            uint value = 0;
            for (int i = 0; i < count; i++)
            {
                value = (value << 8) | _data[_position++];
            }
            return value;
        }

        private void Need(int count)
        {
            if (count < 0 || count > RemainingLength)
            {
                throw new ByteStreamReaderException(string.Format("Cannot read {0} bytes at offset {1}, {2} remain", count, _position, RemainingLength));
            }
        }
    }
}
