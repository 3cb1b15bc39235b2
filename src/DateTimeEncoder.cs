using System;
using System.Text;
using System.IO;

namespace MelbeMex.Transport.CE.Core
{
    /// <summary>
    /// Class to encapsulate the compression and uncompression of a DateTime value 
    /// into/from a 32 bit integer.
    /// As the range of years is limited to Years - 2000 to 2255.
    /// The general format is...
    ///   Year:   8 bits 
    ///   Month:  4
    ///   Day:    5
    ///   Hour:   5
    ///   Minute: 6
    ///   Custom: 4
    ///   ( = 32 Bits)
    /// 
    /// NOTE: Second and Milliseconds are not stored.
    /// </summary>
    public class DateTimeEncoder
    {
        private DateTimeEncoder()
        {
        }

        #region Decompress

        public static DateTime Decompress(byte[] data, ref int byteIndex)
        {
            MemoryStream stream = new MemoryStream(data, byteIndex, data.Length - byteIndex);
            try
            {
                return Decompress(stream);
            }
            finally
            {
                // Runs even when decoding throws, so byteIndex always advances past whatever bytes
                // were consumed; normally that is four.
                byteIndex += (int)stream.Position;
                stream.Close();
            }
        }

        public static DateTime Decompress(byte[] data, ref int byteIndex, ref int custom)
        {
            MemoryStream stream = new MemoryStream(data, byteIndex, data.Length - byteIndex);
            try
            {
                return Decompress(stream, ref custom);
            }
            finally
            {
                byteIndex += (int)stream.Position;
                stream.Close();
            }
        }

        public static DateTime Decompress(Stream stream)
        {
            int custom = 0;
            return Decompress(stream, ref custom);
        }

        public static DateTime Decompress(uint dateTimeBits, ref int custom)
        {
            // Split the bits into the date time parts
            short year = (short)((dateTimeBits & 0xff000000) >> 24); // Year
            short month = (short)((dateTimeBits & 0xf00000) >> 20); // Month
            short day = (short)((dateTimeBits & 0xf8000) >> 15); // Day
            short hour = (short)((dateTimeBits & 0x7c00) >> 10); // Hour
            short minute = (short)((dateTimeBits & 0x3F0) >> 4); // Minute
            custom = (int)(dateTimeBits & 0x0F);            // Custom Bits

            // Month and day are stored zero-based, so one is added back here; a stored year field
            // of 24 gives 2024. Out-of-range fields, such as a month field above 11, make the
            // DateTime constructor throw.
            return new DateTime(year + 2000, month + 1, day + 1, hour, minute, 0);
        }

        public static DateTime Decompress(Stream stream, ref int custom)
        {
            // Sent in network byte format
            uint dateTimeBits = 0;
            // ReadByte returns -1 at end of stream, and that is ORed in as all ones rather than
            // detected, so a short buffer yields a garbage value or a constructor exception.
            dateTimeBits |= (uint)(stream.ReadByte() << 24);
            dateTimeBits |= (uint)(stream.ReadByte() << 16);
            dateTimeBits |= (uint)(stream.ReadByte() << 8);
            dateTimeBits |= (uint)(stream.ReadByte());

            return Decompress(dateTimeBits, ref custom);
        }
        #endregion

        #region Compress

        public static byte[] Compress(DateTime dateTime)
        {
            MemoryStream stream = new MemoryStream();
            try
            {
                Compress(dateTime, stream);
                return stream.ToArray();
            }
            finally
            {
                stream.Close();
            }
        }

        public static void Compress(DateTime dateTime, Stream stream)
        {
            Compress(dateTime, 0, stream);
        }

        public static int Compress(DateTime dateTime, int custom)
        {
            int dateTimeBits = 0;
            // Year must be 2000 to 2255 to fit the top 8 bits. Earlier years go negative and spill
            // into the sign bits. Seconds and milliseconds are dropped.
            dateTimeBits |= (dateTime.Year - 2000) << 24;  // Year
            dateTimeBits |= (dateTime.Month - 1) << 20;    // Month
            dateTimeBits |= (dateTime.Day - 1) << 15;  // Day
            dateTimeBits |= (dateTime.Hour) << 10; // Hour
            dateTimeBits |= (dateTime.Minute) << 4;    // Minute
            // Only the low four bits of custom are kept; a custom of 0x1F is stored as 0xF.
            dateTimeBits |= (custom & 0x0F);           // Custom Bits

            return dateTimeBits;
        }

        public static void Compress(DateTime dateTime, int custom, Stream stream)
        {
            // Sent in network byte format
            int dateTimeBits = Compress(dateTime, custom);

            // Written most significant byte first, which matches the order Decompress reads back.
            stream.WriteByte((byte)(dateTimeBits >> 24));
            stream.WriteByte((byte)(dateTimeBits >> 16));
            stream.WriteByte((byte)(dateTimeBits >> 8));
            stream.WriteByte((byte)(dateTimeBits));
        }

        #endregion

        #region Direct MS datetimes
        /// <summary>
        /// Writes datetime as per the MS serialisation using the BitConverter IL
        /// so it will be the same on all devices
        /// </summary>
        /// <param name="stream"></param>
        /// <param name="date"></param>
        public static void WriteMSDateTime(Stream stream, DateTime date)
        {
            // Packs the Kind into the top two bits above the 62-bit tick count. Ticks never exceed
            // 62 bits, so the two do not overlap.
            long msDate = date.Ticks | ((Int64)date.Kind << 62);
            byte[] buffer = BitConverter.GetBytes(msDate);
            stream.Write(buffer, 0, 8);
        }

        /// <summary>
        /// Read a date time as defined in the MS serialisation using the BitConverter IL
        /// so it will be the same on all devices
        /// </summary>
        /// <param name="data"></param>
        /// <param name="byteIndex"></param>
        /// <returns></returns>
        public static DateTime ReadMSDateTime(byte[] data, ref int byteIndex)
        {
            // BitConverter uses the machine's byte order, so this reads back only what
            // WriteMSDateTime wrote on a device with the same endianness.
            long msDate = BitConverter.ToInt64(data, byteIndex);
            byteIndex += 8;
            long ticks = msDate & 0x3FFFFFFFFFFFFFFF;
            // The cast to ulong before shifting stops the sign bit from spreading into the Kind
            // value.
            DateTimeKind kind = (DateTimeKind)((int)((ulong)msDate >> 62));
            return new DateTime(ticks, kind);
        }

        #endregion        
    }
}
