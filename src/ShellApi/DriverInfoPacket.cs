using System;
using System.Text;
using MelbeMex.Transport.GenericProtocol;
using System.IO;

namespace MelbeMex.Transport.CE.Core.ShellApi
{
    /// <summary>
    /// Shell API response with driver details: three 4-byte integers, a date-time and a medium
    /// string, in that order.
    /// </summary>
    public class DriverInfoPacket : SegmentLayer
    {
        private int _driverId;
        private int _loginId;
        private int _pinNumber;
        private DateTime _lastLogin;
        private string _driverName;

        public int DriverId {
            get { return _driverId; }
            set { _driverId = value;}
        }

        public int LoginId {
            get { return _loginId;}
            set { _loginId = value; }
        }

        public int PinNumber {
            get { return _pinNumber;}
            set { _pinNumber = value;}
        }

        public DateTime LastLogin {
            get { return _lastLogin;}
            set { _lastLogin = value;}
        }

        public string DriverName {
            get { return _driverName;}
            set { _driverName = value;}
        }

        public DriverInfoPacket() : base()
        {
            this.Version = 1;
            this.Type = (int)ShellApiResponseTypes.DriverInfo;
            this._driverName = String.Empty;
        }

        /// <summary>
        /// Only a DriverInfo segment is accepted; other types throw.
        /// </summary>
        public DriverInfoPacket(SegmentLayer segment)
        {
            if (segment.Type == (int)ShellApiResponseTypes.DriverInfo)
            {
                this.Version = segment.Version;
                this.Type = (int)ShellApiResponseTypes.DriverInfo;
                this._driverName = String.Empty;

                this.Data = segment.Data;
                this.DecodeData();
            }
            else
            {
                throw new Exception(String.Format("Can only create a segment of type {0}, not {1}", ShellApiResponseTypes.DriverInfo, segment.Type));
            }
        }

        /// <summary>
        /// Field order here and in DecodeData must stay the same, or every later field reads from
        /// the wrong offset.
        /// </summary>
        public override byte[] GetBytes()
        {
            using (System.IO.MemoryStream mem = new System.IO.MemoryStream())
            {
                BaseLayer.Write4ByteInteger(mem, _driverId);
                BaseLayer.Write4ByteInteger(mem, _loginId);
                BaseLayer.Write4ByteInteger(mem, _pinNumber);
                DateTimeEncoder.WriteMSDateTime(mem, _lastLogin);
                BaseLayer.WriteString(mem, _driverName, StringSizes.eMediumString);
                this.Data = mem.ToArray();                
            }
            return base.GetBytes();
        }

        /// <summary>
        /// base.Decode fills Data before the driver fields are parsed from it.
        /// </summary>
        public override int Decode(byte[] payload)
        {
            int totalByteSize = base.Decode(payload);
            this.DecodeData();
            return totalByteSize;
        }

        private void DecodeData()
        {
            int byteIndex = 0;
            _driverId = BaseLayer.Read4ByteInteger(this.Data, ref byteIndex);
            _loginId = BaseLayer.Read4ByteInteger(this.Data, ref byteIndex);
            _pinNumber = BaseLayer.Read4ByteInteger(this.Data, ref byteIndex);
            _lastLogin = DateTimeEncoder.ReadMSDateTime(this.Data, ref byteIndex);
            _driverName = BaseLayer.ReadString(this.Data, ref byteIndex, StringSizes.eMediumString);
        }
    }
}
