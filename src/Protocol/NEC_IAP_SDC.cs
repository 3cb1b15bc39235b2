/*
 * Carries a timestamp, a spec version string, a one-byte comment code and a comment text. ToStream
 * writes the timestamp as six bytes (day, month, year offset from 2000, hour, minute, second),
 * then the version, the code and the comment. Parse reads the same sequence back and rebuilds the
 * DateTime from the six bytes.
 */
using System;
using System.IO;
using MelbeMex.Sys.IO.Nec;


namespace MelbeMex.Transport.CE.Core.Protocol
{
    public class NEC_IAP_SDC:PrivatePacket
    {

        private DateTime _UTCDateTime;
        private string _IAPSpecVersion;
        private byte _commentCode;
        private string _comment;

        public NEC_IAP_SDC()
            : base((byte)NECPrivateMessageType.NEC_IAP_SDC)
        {
        }

        /// <summary>
        /// Stores the given values unchanged for ToStream to encode.
        /// </summary>
        public NEC_IAP_SDC(DateTime utcDateTime,
                           string specVersion,
                           byte commentCode,
                           string comment)
            : base((byte)NECPrivateMessageType.NEC_IAP_SDC)
        {
            _UTCDateTime = utcDateTime;
            _IAPSpecVersion = specVersion;
            _commentCode = commentCode;
            _comment = comment;
        }

        public override void ToStream(Stream stream)
        {
            base.ToStream(stream);
            WriteBigEndian(stream, Convert.ToByte(_UTCDateTime.Day & 0xff));
            WriteBigEndian(stream, Convert.ToByte(_UTCDateTime.Month & 0xff));
            // The year is stored in one byte as an offset from 2000, so only years from 2000 up to
            // 255 years later survive. Sub-second parts of the time are dropped entirely.
            WriteBigEndian(stream, Convert.ToByte((_UTCDateTime.Year-2000) & 0xff));
            WriteBigEndian(stream, Convert.ToByte(_UTCDateTime.Hour & 0xff));
            WriteBigEndian(stream, Convert.ToByte(_UTCDateTime.Minute & 0xff));
            WriteBigEndian(stream, Convert.ToByte(_UTCDateTime.Second & 0xff));

            WriteBigEndianFixedLengthString(stream, _IAPSpecVersion, 5, 0x20);

            WriteBigEndian(stream, Convert.ToByte(_commentCode & 0xff));

            WriteBigEndianMaxLengthString(stream, _comment, 41, 10);


            
        }

        public override void Parse(byte[] data, ref int byteIndex)
        {
            base.Parse(data, ref byteIndex);
            byte day = data[byteIndex++];
            byte month = data[byteIndex++];
            byte year = data[byteIndex++];
            byte hour = data[byteIndex++];
            byte minute = data[byteIndex++];
            byte second = data[byteIndex++];

            // The DateTime constructor throws ArgumentOutOfRangeException for impossible fields,
            // such as month 0 or day 31 in a 30-day month. The result has Kind Unspecified, even
            // though the field name marks it as UTC.
            _UTCDateTime = new DateTime(year + 2000, month, day,
                                        hour,minute,second);

            ReadBigEndianFixedLengthString(data, ref byteIndex, ref _IAPSpecVersion, 4);
            ReadBigEndian(data, ref byteIndex, ref _commentCode);
            ReadBigEndianMaxLengthString(data, ref byteIndex, ref _comment, 41, 10);

        }


        public DateTime UTCDateTime
        {
            get { return _UTCDateTime; }
            set { _UTCDateTime = value; }
        }

        public string IAPSpecVersion
        {
            get { return _IAPSpecVersion; }
            set { _IAPSpecVersion = value; }
        }

        public byte CommentCode
        {
            get { return _commentCode; }
            set { _commentCode = value; }
        }

        public string Comment
        {
            get { return _comment; }
            set { _comment = value; }
        }

        public override string ToString()
        {

            return
                String.Format("UTCDateTime: {0}, IAPSpecVersion: {1}, CommentCode: {2}, Comment: {3}",
                 _UTCDateTime, _IAPSpecVersion, _commentCode, _comment);
        }

    }
}
