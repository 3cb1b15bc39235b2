/*
 * Carries a timestamp, a spec version string, a vehicle category, an axle count, a mass status and
 * an optional TCM value. The timestamp uses the same six-byte layout as NEC_IAP_SDC. It is
 * followed by the version, a 16-bit category, one byte each for axles and mass status, and TCM as
 * a 32-bit count of tenths. Parse reads the fields back in the same order.
 */
using System;
using System.IO;
using MelbeMex.Sys.IO.Nec;


namespace MelbeMex.Transport.CE.Core.Protocol
{
    public class NEC_IAP_SDM : PrivatePacket
    {
        private DateTime _UTCDateTime;
        private string _IAPSpecVersion;
        
        private ushort _vehicleCategory;
        private byte _noOfAxles;
        private IAPMassStatus _massStatus;
        /// <summary>
        /// Null means no TCM value; on the wire it is sent as 0.
        /// </summary>
        private float? _tcm;


        public NEC_IAP_SDM()
            : base((byte)NECPrivateMessageType.NEC_IAP_SDM)
        {
        }

        public NEC_IAP_SDM(DateTime utcDateTime,
                           string specVersion,
                           ushort vehicleCategory,
                           byte noOfAxles,
                           IAPMassStatus massStatus,
                           float? tcm)
            : base((byte)NECPrivateMessageType.NEC_IAP_SDM)
        {
            _UTCDateTime = utcDateTime;
            _IAPSpecVersion = specVersion;
            _vehicleCategory = vehicleCategory;
            _noOfAxles = noOfAxles;
            _massStatus = massStatus;
            _tcm = tcm;
        }

        public override void ToStream(Stream stream)
        {
            base.ToStream(stream);
            WriteBigEndian(stream, Convert.ToByte(_UTCDateTime.Day & 0xff));
            WriteBigEndian(stream, Convert.ToByte(_UTCDateTime.Month & 0xff));
            WriteBigEndian(stream, Convert.ToByte((_UTCDateTime.Year - 2000) & 0xff));
            WriteBigEndian(stream, Convert.ToByte(_UTCDateTime.Hour & 0xff));
            WriteBigEndian(stream, Convert.ToByte(_UTCDateTime.Minute & 0xff));
            WriteBigEndian(stream, Convert.ToByte(_UTCDateTime.Second & 0xff));

            WriteBigEndianFixedLengthString(stream, _IAPSpecVersion, 5, 0x20);

            WriteBigEndian(stream, _vehicleCategory);
            WriteBigEndian(stream, _noOfAxles);
            WriteBigEndian(stream, Convert.ToByte((int)_massStatus & 0xff));
            // TCM goes out in tenths: 12.5 becomes 125, and null becomes 0. Convert.ToUInt32
            // rounds to the nearest whole number and throws OverflowException for negative results
            // below -0.5.
            WriteBigEndian(stream, Convert.ToUInt32((_tcm??0)*10));
            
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

            _UTCDateTime = new DateTime(year + 2000, month, day,
                                        hour, minute, second);

            ReadBigEndianFixedLengthString(data, ref byteIndex, ref _IAPSpecVersion, 4);
            ReadBigEndian(data, ref byteIndex, ref _vehicleCategory);
            ReadBigEndian(data, ref byteIndex, ref _noOfAxles);

            // Enum.Parse on the byte's numeric text accepts any value 0..255, including ones
            // IAPMassStatus does not define.
            _massStatus = (IAPMassStatus)Enum.Parse(typeof(IAPMassStatus), data[byteIndex++].ToString(), true);

            uint tcm = 0;
            ReadBigEndian(data, ref byteIndex, ref tcm);
            // Divides back from tenths, so a value written as null comes back as 0, not null.
            _tcm = (float)tcm / 10f;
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

        public ushort VehicleCategory
        {
            get { return _vehicleCategory; }
            set { _vehicleCategory = value; }
        }

        public byte NoOfAxles
        {
            get { return _noOfAxles; }
            set { _noOfAxles = value; }
        }

        public IAPMassStatus MassStatus
        {
            get { return _massStatus; }
            set { _massStatus = value; }
        }

        public float? TCM
        {
            get
            {
                // Hides the stored value whenever the status is NoLoad. A TCM set alongside NoLoad
                // still reaches the wire through ToStream, but not through this getter.
                if (_massStatus == IAPMassStatus.NoLoad)
                    return null;
                return _tcm;
            }
            set { _tcm = value; }
        }

        /// <summary>
        /// Shows the stored TCM (0 when null) even for NoLoad, unlike the TCM getter.
        /// </summary>
        public override string ToString()
        {

            return
                String.Format("UTCDateTime: {0}, IAPSpecVersion: {1}, VehicleCategory: {2}, NoOfAxles: {3}, MassStatus: {4}, TCM: {5}",
                 _UTCDateTime, _IAPSpecVersion, _vehicleCategory, _noOfAxles, _massStatus, _tcm ?? 0);
        }

    }
}
