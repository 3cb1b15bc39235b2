using System;
using System.IO;
using System.Text;

namespace MelbeMex.Transport.GenericProtocol
{
    /// <summary>
    /// Field encoders shared by the protocol layers. Integers are big-endian, text is UTF-8.
    /// </summary>
    public class BaseLayer
    {
        internal static readonly Encoding TextEncoding = Encoding.UTF8;

        private BaseLayer()
        {
        }

        /// <summary>
        /// Writes a non-negative value in 7-bit groups, most significant first; the top bit of a
        /// byte is set when another byte follows.
        /// </summary>
        public static void WriteMoreFlag(Stream stream, int value)
        {
            uint rest = (uint)value;
            int shift = 28;
            while (shift > 0 && (rest >> shift) == 0)
            {
                shift -= 7;
            }
            for (; shift > 0; shift -= 7)
            {
                stream.WriteByte((byte)(0x80 | ((rest >> shift) & 0x7F)));
            }
            stream.WriteByte((byte)(rest & 0x7F));
        }

        public static int ReadMoreFlag(byte[] data, ref int byteIndex)
        {
            uint value = 0;
            byte b;
            do
            {
                CheckLength(data, byteIndex, 1);
                b = data[byteIndex++];
                value = (value << 7) | (uint)(b & 0x7F);
            } while ((b & 0x80) != 0);
            return (int)value;
        }

        public static void Write4ByteInteger(Stream stream, int value)
        {
            for (int shift = 24; shift >= 0; shift -= 8)
            {
                stream.WriteByte((byte)(value >> shift));
            }
        }

        public static int Read4ByteInteger(byte[] data, ref int byteIndex)
        {
            CheckLength(data, byteIndex, 4);
            int value = 0;
            for (int i = 0; i < 4; i++)
            {
                value = (value << 8) | data[byteIndex++];
            }
            return value;
        }

        /// <summary>
        /// Writes exactly width bytes: the text cut to width, padded with zero bytes.
        /// </summary>
        public static void WriteString(Stream stream, string text, int width)
        {
            byte[] bytes = GetTextBytes(text);
            byte[] field = new byte[width];
            Array.Copy(bytes, field, Math.Min(bytes.Length, width));
            stream.Write(field, 0, width);
        }

        /// <summary>
        /// Reads a field of width bytes; the text ends at the first zero byte.
        /// </summary>
        public static string ReadString(byte[] data, ref int byteIndex, int width)
        {
            CheckLength(data, byteIndex, width);
            int end = Array.IndexOf(data, (byte)0, byteIndex, width);
            string text = TextEncoding.GetString(data, byteIndex, (end < 0 ? byteIndex + width : end) - byteIndex);
            byteIndex += width;
            return text;
        }

        /// <summary>
        /// Writes the text's byte count in a big-endian prefix as wide as size says, then the text.
        /// </summary>
        public static void WriteString(Stream stream, string text, StringSizes size)
        {
            byte[] bytes = GetTextBytes(text);
            int width = (int)size;
            if (bytes.Length >> (8 * width) != 0)
            {
                throw new ArgumentException(String.Format("String of {0} bytes is too long for {1}", bytes.Length, size));
            }
            for (int shift = 8 * (width - 1); shift >= 0; shift -= 8)
            {
                stream.WriteByte((byte)(bytes.Length >> shift));
            }
            stream.Write(bytes, 0, bytes.Length);
        }

        public static string ReadString(byte[] data, ref int byteIndex, StringSizes size)
        {
            int width = (int)size;
            CheckLength(data, byteIndex, width);
            int length = 0;
            for (int i = 0; i < width; i++)
            {
                length = (length << 8) | data[byteIndex++];
            }
            CheckLength(data, byteIndex, length);
            string text = TextEncoding.GetString(data, byteIndex, length);
            byteIndex += length;
            return text;
        }

        internal static byte[] GetTextBytes(string text)
        {
            return text == null ? new byte[0] : TextEncoding.GetBytes(text);
        }

        /// <summary>
        /// Throws when fewer than count bytes are left from byteIndex, so a short field is
        /// reported rather than read past.
        /// </summary>
        internal static void CheckLength(byte[] data, int byteIndex, int count)
        {
            if (data.Length - byteIndex < count)
            {
                throw new Exception(String.Format("Field needs {0} bytes at {1}, data holds {2}", count, byteIndex, data.Length));
            }
        }
    }
}
