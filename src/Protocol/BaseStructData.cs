/*
 * Adds SOH, checksum and EOT framing to the private packet base. Every byte written through the
 * overridden WriteLittleEndian and WriteBigEndian methods is added into a single-byte running
 * checksum that wraps modulo 256. To write a packet, a subclass calls WriteHeader to reset the sum
 * and emit SOH, writes its fields through these overrides, then calls WriteTrailer to append the
 * sum and EOT. To read one, ReadHeader records where SOH sits and the length that follows it, and
 * ReadTrailer re-sums that span and checks the checksum and EOT bytes.
 */
using System;
using System.IO;
using MelbeMex.Sys.IO.Nec;

namespace MelbeMex.Transport.CE.Core.Protocol
{
    /// <summary>
    /// Base class that handles Byte Streaming in NEC packet structure.
    /// </summary>
    public class BaseStructData : PrivatePacket
    {
        #region Private Members

        private const byte SOH = 0x01;
        private const byte EOT = 0x04;
        /// <summary>
        /// Byte type, so the addition wraps: 0xF0 plus 0x20 leaves 0x10.
        /// </summary>
        private byte _checkSum;
        /// <summary>
        /// Set by ReadHeader and used by ReadTrailer, so ReadHeader must run first on the same
        /// buffer.
        /// </summary>
        private int _SOHPos;
        /// <summary>
        /// Total frame length counted from the SOH byte through EOT, read low byte first from the
        /// two bytes after SOH.
        /// </summary>
        private short _packetLength;

        #endregion //#region Private Members

        #region Constructors

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="messageType">Message type</param>
        public BaseStructData(CEPrivateMessageType messageType)
            : base((byte)messageType)
        {
            _checkSum = 0;
        }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="messageType">NEC Private Message Type</param>
        public BaseStructData(NECPrivateMessageType messageType)
            : base((byte)messageType)
        {
            _checkSum = 0;
        }

        public BaseStructData(byte messageType)
            : base(messageType)
        {
            _checkSum = 0;
        }

        #endregion //#region Constructors

        #region Overrides

        /// <summary>
        /// Each single byte goes into the checksum before the base write. The multi-byte overloads
        /// below split values into bytes and call this or the big-endian byte overload, so every
        /// written byte is counted once.
        /// </summary>
        protected override int WriteLittleEndian(Stream stream, byte value)
        {
            _checkSum += value;
            base.WriteLittleEndian(stream, value);

            return 1;
        }

        protected override int WriteLittleEndian(Stream stream, byte[] bytes)
        {
            return WriteLittleEndian(stream, bytes, 0, bytes.Length);
        }

        /// <summary>
        /// Lowest byte first: 0x01020304 is written 04 03 02 01.
        /// </summary>
        protected override int WriteLittleEndian(Stream stream, int value)
        {
            WriteLittleEndian(stream, (byte)(value));
            WriteLittleEndian(stream, (byte)(value >> 8));
            WriteLittleEndian(stream, (byte)(value >> 16));
            WriteLittleEndian(stream, (byte)(value >> 24));

            return 4;
        }

        protected override int WriteLittleEndian(Stream stream, uint value)
        {
            WriteLittleEndian(stream, (byte)(value));
            WriteLittleEndian(stream, (byte)(value >> 8));
            WriteLittleEndian(stream, (byte)(value >> 16));
            WriteLittleEndian(stream, (byte)(value >> 24));

            return 4;
        }

        /// <summary>
        /// Write a signed short in little endian
        /// </summary>
        /// <param name="stream"></param>
        /// <param name="value"></param>
        /// <returns></returns>
        protected override int WriteLittleEndian(Stream stream, short value)
        {
            WriteLittleEndian(stream, (byte)(value));
            WriteLittleEndian(stream, (byte)(value >> 8));

            return 2;
        }

        protected override int WriteLittleEndian(Stream stream, ushort value)
        {
            WriteLittleEndian(stream, (byte)(value));
            WriteLittleEndian(stream, (byte)(value >> 8));

            return 2;
        }

        /// <summary>
        /// Sums the slice here instead of calling the byte overload for each byte, then writes it
        /// in one call.
        /// </summary>
        protected override int WriteLittleEndian(Stream stream, byte[] bytes, int offset, int length)
        {
            for (int i = 0; i < length; i++)
            {
                _checkSum += bytes[offset + i];
            }

            stream.Write(bytes, offset, length);

            return length;
        }

        /// <summary>
        /// Writes exactly maxLength bytes: the text truncated or zero-padded to maxLength - 1
        /// bytes, then a closing zero. With maxLength 5, "AB" becomes 41 42 00 00 00 and "ABCDEF"
        /// becomes 41 42 43 44 00.
        /// </summary>
        protected override int WriteLittleEndianNullMaxLengthString(Stream stream, string text, int maxLength)
        {
            byte[] bytes = System.Text.Encoding.ASCII.GetBytes(text);

            for (int i = 0; i < maxLength - 1; i++)
            {
                if (i < bytes.Length)
                {
                    WriteLittleEndian(stream, bytes[i]);
                }
                else
                {
                    WriteLittleEndian(stream, (byte)0x00);
                }
            }

            WriteLittleEndian(stream, (byte)0x00);

            return maxLength;
        }

        /// <summary>
        /// Highest byte first: 0x01020304 is written 01 02 03 04.
        /// </summary>
        protected override int WriteBigEndian(Stream stream, int value)
        {
            WriteBigEndian(stream, (byte)(value >> 24));
            WriteBigEndian(stream, (byte)(value >> 16));
            WriteBigEndian(stream, (byte)(value >> 8));
            WriteBigEndian(stream, (byte)(value));

            return 4;
        }

        protected override int WriteBigEndian(Stream stream, uint value)
        {
            WriteBigEndian(stream, (byte)(value >> 24));
            WriteBigEndian(stream, (byte)(value >> 16));
            WriteBigEndian(stream, (byte)(value >> 8));
            WriteBigEndian(stream, (byte)(value));

            return 4;
        }

        /// <summary>
        /// Write a signed short in big endian
        /// </summary>
        /// <param name="stream"></param>
        /// <param name="value"></param>
        /// <returns></returns>
        protected override int WriteBigEndian(Stream stream, short value)
        {
            WriteBigEndian(stream, (byte)(value >> 8));
            WriteBigEndian(stream, (byte)(value));

            return 2;
        }

        protected override int WriteBigEndian(Stream stream, ushort value)
        {
            WriteBigEndian(stream, (byte)(value >> 8));
            WriteBigEndian(stream, (byte)(value));

            return 2;
        }

        /// <summary>
        /// Unlike the little-endian byte overload, this writes to the stream directly and does not
        /// call the base method.
        /// </summary>
        protected override int WriteBigEndian(Stream stream, byte value)
        {
            _checkSum += value;
            stream.WriteByte(value);

            return 1;
        }

        protected override int WriteBigEndian(Stream stream, byte[] bytes)
        {
            return WriteBigEndian(stream, bytes, 0, bytes.Length);
        }

        protected override int WriteBigEndian(Stream stream, byte[] bytes, int offset, int length)
        {
            for (int i = 0; i < length; i++)
            {
                _checkSum += bytes[offset + i];
            }

            stream.Write(bytes, offset, length);

            return length;
        }

        /// <summary>
        /// Single bytes have no order, so the big-endian form is the same as the little-endian one.
        /// </summary>
        protected override int WriteBigEndianNullMaxLengthString(Stream stream, string text, int maxLength)
        {
            return WriteLittleEndianNullMaxLengthString(stream, text, maxLength);
        }

        /// <summary>
        /// Emits 7-bit groups starting with the lowest and sets bit 7 on every group except the
        /// last. For 300: 300 &amp; 0x7F is 0x2C, written as 0xAC; the remaining 2 is written as
        /// 0x02, and the method returns 2. Values up to 127 take one byte.
        /// </summary>
        protected override int WriteBigEndianMoreFlag(Stream stream, int value)
        {
            int counter = 0;

            while (value > 127)
            {
                counter += WriteBigEndian(stream, (byte)(value & 0x7F | 0x80));
                value >>= 7;
            }

            counter += WriteBigEndian(stream, (byte)(value & 0x7F));
            return counter;
        }

        #endregion // Overrides

        #region Protected Methods

        /// <summary>
        /// Undercarriage method to write to a packet stream
        /// </summary>
        /// <param name="stream">Stream to write</param>
        protected void WriteHeader(Stream stream)
        {
            // Resetting here makes the checksum cover only this frame, starting with the SOH byte
            // itself.
            _checkSum = 0;
            WriteLittleEndian(stream, SOH);
        }

        /// <summary>
        /// Undercarriage method to write to a packet stream
        /// </summary>
        /// <param name="stream">Stream to write</param>
        protected void WriteTrailer(Stream stream)
        {
            // Written straight to the stream, so neither byte changes _checkSum. The trailer must
            // come after all field writes.
            stream.WriteByte(_checkSum);
            stream.WriteByte(EOT);
        }

        protected void ReadHeader(byte[] data, ref int byteIndex)
        {
            // Saved so ReadTrailer can re-sum the frame from this position.
            _SOHPos = byteIndex;
            byte soh = data[byteIndex++];
            if (soh == SOH)
            {
                // Low byte first: bytes 0x06 0x00 give 6. Above 32767 the short becomes negative,
                // and ReadTrailer rejects it.
                _packetLength = (short)(data[byteIndex++] | (data[byteIndex++] << 8));
                return;
            }

            throw new InvalidPacketException("Expected SOH in custom NEC Struct");
        }

        /// <summary>
        /// Undercarriage method to read a packet stream
        /// </summary>
        /// <param name="data">Stream to read</param>
        /// <param name="byteIndex">index to contine from</param>
        protected void ReadTrailer(byte[] data, ref int byteIndex)
        {
            byte checksum = 0;
            int pos;

            if (data[_SOHPos] == SOH)
            {
                // The frame must hold at least the checksum and EOT and must fit in the buffer.
                if (_packetLength < 2 || _SOHPos + _packetLength > data.Length)
                {
                    throw new InvalidPacketException("Length invalid in custom NEC Struct");
                }

                // Example: with SOH at 0 and length 6, bytes 0 to 3 are summed, the checksum is at
                // 4 and EOT at 5. byteIndex is moved there however far field parsing got.
                for (pos = _SOHPos; pos < (_SOHPos + _packetLength - 2); pos++) // -2 for checksum + EOT
                {
                    checksum += data[pos];
                }

                byteIndex = (_SOHPos + _packetLength - 2);
            }

            // If the byte at _SOHPos is not SOH, the sum stays 0 and byteIndex is used as given.
            if (checksum != data[byteIndex++])
            {
                throw new InvalidPacketException("Checksum Invalid in custom NEC Struct");
            }

            if (data[byteIndex++] != EOT)
            {
                throw new InvalidPacketException("Expected EOT in custom NEC Struct");
            }
        }

        #endregion // Protected Methods
    }
}
