using System;
using System.Text;
using MelbeMex.Transport.GenericProtocol;
using System.IO;

namespace MelbeMex.Transport.CE.Core.ShellApi
{    
    /// <summary>
    /// Shell API response with fleet id, vehicle id and serial number: two 4-byte integers then a
    /// medium string.
    /// </summary>
    public class DeviceInfoPacket : SegmentLayer
    {
        private int _fleetId;
        private int _vehicleId;
        private string _serialNumber;

        public int FleetId {
            get { return _fleetId;}
            set { _fleetId = value; }
        }

        public int VehicleId {
            get { return _vehicleId;}
            set { _vehicleId = value;}
        }

        public string SerialNumber {
            get { return _serialNumber;}
            set { _serialNumber = value;}
        }

        public DeviceInfoPacket() : base()
        {
            this.Version = 1;
            this.Type = (int)ShellApiResponseTypes.DeviceInfo;
            this._serialNumber = String.Empty;
        }

        /// <summary>
        /// Only a DeviceInfo segment is accepted; other types throw.
        /// </summary>
        public DeviceInfoPacket(SegmentLayer segment)
        {
            if (segment.Type == (int)ShellApiResponseTypes.DeviceInfo)
            {
                this.Version = segment.Version;
                this.Type = (int)ShellApiResponseTypes.DeviceInfo;
                this._serialNumber = String.Empty;

                this.Data = segment.Data;
                this.DecodeData();
            }
            else
            {
                throw new Exception(String.Format("Can only create a segment of type {0}, not {1}", ShellApiResponseTypes.DeviceInfo, segment.Type));
            }
        }

        /// <summary>
        /// Write order must match DecodeData: fleet id, vehicle id, serial number.
        /// </summary>
        public override byte[] GetBytes()
        {
            System.IO.MemoryStream mem = new System.IO.MemoryStream();
            BaseLayer.Write4ByteInteger(mem, _fleetId);
            BaseLayer.Write4ByteInteger(mem, _vehicleId);
            BaseLayer.WriteString(mem, _serialNumber, StringSizes.eMediumString);
            this.Data = mem.ToArray();
            mem.Close();
            return base.GetBytes();
        }

        /// <summary>
        /// Data must be set by base.Decode before the fields are parsed.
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
            _fleetId = BaseLayer.Read4ByteInteger(this.Data, ref byteIndex);
            _vehicleId = BaseLayer.Read4ByteInteger(this.Data, ref byteIndex);
            _serialNumber = BaseLayer.ReadString(this.Data, ref byteIndex, StringSizes.eMediumString);
        }
    }    
}
