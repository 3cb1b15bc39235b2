/*
 * Carries a protocol version, major/minor version pairs for the NEC, CPLD, hardware and modem
 * parts, a compile-defines byte and a serial number string. ToStream writes each number as one
 * byte followed by the serial number, and Parse reads them back in the same order. The copy
 * constructor and IsSame both cover all eleven instance fields. A new field must therefore be
 * added to ToStream, Parse, the copy constructor, IsSame and ToString together.
 */
using System;
using MelbeMex.Sys.IO.Nec;
using System.IO;

namespace MelbeMex.Transport.CE.Core.Protocol
{
    public class CE_VersionSerialNumber : PrivatePacket
    {
        /// <summary>
        /// Limit passed to both serial-number string helpers, for reading and for writing.
        /// </summary>
        static readonly int MAX_SERIAL_NUMBER_CHARS = 12;
        /// <summary>
        /// Each int version field goes out as one byte through a byte cast, so only values 0..255
        /// round-trip.
        /// </summary>
        private int _protocolVersion;
        private int _necVersionMajor;
        private int _necVersionMinor;
        private byte _compileDefines;
        private int _cpldVersionMajor;
        private int _cpldVersionMinor;
        private int _hardwareVersionMajor;
        private int _hardwareVersionMinor;
        private int _modemVersionMajor;
        private int _modemVersionMinor;
        private string _serialNumber;

        #region Properites

        public int ProtocolVersion
        {
            get { return _protocolVersion; }
            set { _protocolVersion = value; }
        }
        public int NecVersionMajor
        {
            get { return _necVersionMajor; }
            set { _necVersionMajor = value; }
        }
        public int NecVersionMinor
        {
            get { return _necVersionMinor; }
            set { _necVersionMinor = value; }
        }
        public byte CompileDefines
        {
            get { return _compileDefines; }
            set { _compileDefines = value; }
        }
        public int CpldVersionMajor
        {
            get { return _cpldVersionMajor; }
            set { _cpldVersionMajor = value; }
        }
        public int CpldVersionMinor
        {
            get { return _cpldVersionMinor; }
            set { _cpldVersionMinor = value; }
        }
        public int HardwareVersionMajor
        {
            get { return _hardwareVersionMajor; }
            set { _hardwareVersionMajor = value; }
        }
        public int HardwareVersionMinor
        {
            get { return _hardwareVersionMinor; }
            set { _hardwareVersionMinor = value; }
        }
        public int ModemVersionMajor
        {
            get { return _modemVersionMajor; }
            set { _modemVersionMajor = value; }
        }
        public int ModemVersionMinor
        {
            get { return _modemVersionMinor; }
            set { _modemVersionMinor = value; }
        }
        public string SerialNumber
        {
            get { return _serialNumber; }
            set { _serialNumber = value; }
        }

        #endregion

        public CE_VersionSerialNumber()
            : base((byte)CEPrivateMessageType.CE_VERSION_SERIAL_NUMBERS)
        {
            // The serial number starts empty rather than null, so IsSame and ToString can use it
            // before any Parse or assignment.
            _serialNumber = string.Empty;
        }
        /// <summary>
        /// Copies every field from copy, which must not be null. The serial number string is shared
        /// rather than duplicated; this is harmless because strings are immutable.
        /// </summary>
        public CE_VersionSerialNumber(CE_VersionSerialNumber copy)
            : base((byte)CEPrivateMessageType.CE_VERSION_SERIAL_NUMBERS)
        {
            _compileDefines = copy._compileDefines;
            _cpldVersionMajor = copy._cpldVersionMajor;
            _cpldVersionMinor = copy._cpldVersionMinor;
            _hardwareVersionMajor = copy._hardwareVersionMajor;
            _hardwareVersionMinor = copy._hardwareVersionMinor;
            _modemVersionMajor = copy._modemVersionMajor;
            _modemVersionMinor = copy._modemVersionMinor;
            _necVersionMajor = copy._necVersionMajor;
            _necVersionMinor = copy._necVersionMinor;
            _protocolVersion = copy._protocolVersion;
            _serialNumber = copy._serialNumber;
        }

        public override void ToStream(Stream stream)
        {
            base.ToStream(stream);
            stream.WriteByte((byte)_protocolVersion);
            // Wire order puts minor before major for the NEC, hardware and modem pairs, but major
            // before minor for CPLD. Parse uses exactly this order, so the two methods must change
            // together.
            stream.WriteByte((byte)_necVersionMinor);
            stream.WriteByte((byte)_necVersionMajor);
            stream.WriteByte(_compileDefines);
            stream.WriteByte((byte)_cpldVersionMajor);
            stream.WriteByte((byte)_cpldVersionMinor);
            stream.WriteByte((byte)_hardwareVersionMinor);
            stream.WriteByte((byte)_hardwareVersionMajor);
            stream.WriteByte((byte)_modemVersionMinor);
            stream.WriteByte((byte)_modemVersionMajor);
            WriteBigEndianNullMaxLengthString(stream, _serialNumber, MAX_SERIAL_NUMBER_CHARS);
        }
        public override void Parse(byte[] data, ref int byteIndex)
        {
            base.Parse(data, ref byteIndex);
            // Mirrors ToStream byte for byte, including the mixed minor/major order.
            _protocolVersion = data[byteIndex++];
            _necVersionMinor = data[byteIndex++];
            _necVersionMajor = data[byteIndex++];
            _compileDefines = data[byteIndex++];
            _cpldVersionMajor = data[byteIndex++];
            _cpldVersionMinor = data[byteIndex++];
            _hardwareVersionMinor = data[byteIndex++];
            _hardwareVersionMajor = data[byteIndex++];
            _modemVersionMinor = data[byteIndex++];
            _modemVersionMajor = data[byteIndex++];
            ReadBigEndianNullMaxLengthString(data, ref byteIndex, ref _serialNumber, MAX_SERIAL_NUMBER_CHARS);
        }

        /// <summary>
        /// Prints each pair as major.minor, whatever their order on the wire.
        /// </summary>
        public override string ToString()
        {
            return string.Format("NEC Version numbers protocol:{0} nec:{1}.{2} compiledefines:{3} cpld:{4}.{5} hardware:{6}.{7} modem:{8}.{9} serial:{10}",
                _protocolVersion, _necVersionMajor, _necVersionMinor, _compileDefines,
                _cpldVersionMajor, _cpldVersionMinor, _hardwareVersionMajor, _hardwareVersionMinor,
                _modemVersionMajor, _modemVersionMinor, _serialNumber);
        }

        /// <summary>
        /// Returns true only when all eleven fields match. The serial check calls Equals on this
        /// instance's string, so that string must not be null; number's string may be null and then
        /// simply compares unequal.
        /// </summary>
        public bool IsSame(CE_VersionSerialNumber number)
        {
            if (_compileDefines == number._compileDefines &&
                _cpldVersionMajor == number._cpldVersionMajor &&
                _cpldVersionMinor == number._cpldVersionMinor &&
                _hardwareVersionMajor == number._hardwareVersionMajor &&
                _hardwareVersionMinor == number._hardwareVersionMinor &&
                _modemVersionMajor == number._modemVersionMajor &&
                _modemVersionMinor == number._modemVersionMinor &&
                _necVersionMajor == number._necVersionMajor &&
                _necVersionMinor == number._necVersionMinor &&
                _protocolVersion == number._protocolVersion &&
                _serialNumber.Equals( number._serialNumber))
                return true;
            return false;
        }
    }
}
