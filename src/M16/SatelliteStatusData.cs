/*
 * Holds a snapshot of a satellite modem's status and converts it to and from a flat byte packet.
 * Decode fills the private fields from a payload in a fixed order, and Encode writes the same
 * fields back in that same order, so the two must change together. The copy constructor and
 * EqualsValues let a caller keep an earlier snapshot and check whether a newly decoded one
 * differs. Callers read the values through the read-only properties; only Decode and the copy
 * constructor set them.
 */
using System;
using System.Text;
using System.IO;

using MelbeMex.Sys.IO;
using MelbeMex.Transport.CE.API;

using log4net;

namespace MelbeMex.Transport.CE.Core.M16
{
    public class SatelliteStatusData
    {
        /// <summary>
        /// Shared by all instances and used only to report a Decode failure.
        /// </summary>
        private static readonly log4net.ILog _log = log4net.LogManager.GetLogger(typeof(SatelliteStatusData));

        #region Enumerated Types

        /// <summary>
        /// Enumerations of the general status of the Model_16 Satellite details
        /// </summary>
        public enum BeamModemState_Enum
        {
            /// <summary>
            /// Decode casts a raw byte straight to this enum, so member order is the wire encoding:
            /// byte 0 is _Error, 3 is _On and 10 is _Receiving. Inserting or reordering members
            /// changes how existing packets read.
            /// </summary>
            _Error,
            _Unknown,
            _Off,
            _On,
            _Initilising,
            _Status_Checking,
            _ClearingRxdBuffer,
            _MailBoxCheck,
            _Active,
            _Sending,
            _Receiving
        }

        /// <summary>
        /// Values are explicit because the codes skip numbers: 9, 24 to 31 and 34 have no member.
        /// Decode casts the 2-byte field to this type without checking, so an unnamed code is kept
        /// as a plain number rather than rejected.
        /// </summary>
        public enum BeamModem_MOState
        {
            MO_message_transferred_successfully = 0,
            MO_message_transferred_successfully_but_MTmessage_was_too_big = 1,
            MO_message_transferred_successfully_but_requested_Location_not_accepted = 2,
            Reserved_but_indicate_MO_session_success_1 = 3,
            Reserved_but_indicate_MO_session_success_2 = 4,
            Reserved_but_indicate_MO_session_failure_if_used_1 = 5,
            Reserved_but_indicate_MO_session_failure_if_used_2 = 6,
            Reserved_but_indicate_MO_session_failure_if_used_3 = 7,
            Reserved_but_indicate_MO_session_failure_if_used_4 = 8,
            GSS_reported_that_the_call_did_not_complete_in_the_allowed_time = 10,
            MO_message_queue_at_the_GSS_is_full = 11,
            MO_message_has_too_many_segments = 12,
            GSS_reported_that_the_session_did_not_complete = 13,
            Invalid_segment_size = 14,
            Access_is_denied = 15,
            reported_values = 16,
            ISU_has_been_locked_and_may_not_make_SBD_calls = 17,
            Gateway_not_responding_local_session_timeout = 18,
            Connection_lost_RF_drop = 19,
            Link_failure_A_protocol_error_caused_termination_of_the_call = 20,
            Reserved = 21,
            _but_indicate_failure_if_used = 22,
            No_network_service = 23,
            _unable_to_initiate_call = 32,
            Reserved_but_indicate_failure_if_used_1 = 33,
            ISU_is_busy_unable_to_initiate_call = 35,
            Reserved_but_indicate_failure_if_used_2 = 36
        }

        #endregion Enums

        #region Structures

        /// <summary>
        /// Structure definitions for different status required
        /// </summary>
        public struct Beam_Modem_Initiate_Binary_Structure
        {
            public BeamModem_MOState MO_Status;
            /// <summary>
            /// Declared int, but Decode fills it from a 2-byte read and Encode keeps only the low
            /// 16 bits. Only values 0 to 0xFFFF survive a round trip: 70000 is written as 0x11
            /// 0x70.
            /// </summary>
            public int MOMSN;
            public Int16 MT_Status;
            public int MTMSN;

            public Int16 MT_Length;
            public Int16 MT_Queued;
        }

        public struct Beam_Modem_Status_Structure
        {
            /// <summary>
            /// Decode fills these after the six SBD response values, in declaration order MO_Flags,
            /// MOMSN, MT_Flags, MTMSN, RA. Encode writes them in the same order.
            /// </summary>
            public Int16 MO_Flags;
            public int MOMSN;
            public Int16 MT_Flags;
            public int MTMSN;
            public Int16 RA;
        }
        #endregion Structures

        #region Private Fields

        /// <summary>
        /// General status of the modem
        /// </summary>
        private BeamModemState_Enum _modemState;

        private Beam_Modem_Initiate_Binary_Structure _BeamModemSBD_Response; // MO-MT SBD CALL Status
        private Beam_Modem_Status_Structure _BeamModemStatus;

        /// <summary>
        /// Is the Beam modem present
        /// </summary>
        private bool _modemPresent;

        /// <summary>
        /// Is there MCC Data in the satellite buffer to transmit
        /// </summary>
        private bool _mccDataTxdInSatelliteBuffer;

        /// <summary>
        /// Is there MCC Data in the satellite buffer to receive
        /// </summary>
        private bool _mccDataRxdInSatelliteBuffer;

        /// <summary>
        /// RAW signal strength response
        /// </summary>
        private byte _signalStrength;

        /// <summary>
        /// IMEI number of the satellite modem ASCII
        /// </summary>
        private string _IMEI = "";

        #endregion Private fields

        /// <summary>
        /// All counters and flags start at zero, the same as the field defaults, so the state
        /// starts at _Error, its zero member.
        /// </summary>
        public SatelliteStatusData()
        {
            // intialise all fields to there default values
            _BeamModemSBD_Response = new Beam_Modem_Initiate_Binary_Structure();
            _BeamModemStatus = new Beam_Modem_Status_Structure();
        }

        /// <summary>
        /// Copy constructor of a status data
        /// </summary>
        /// <param name="data"></param>
        public SatelliteStatusData(SatelliteStatusData data)
        {
            _modemState = data._modemState;
            // Both structures are value types, so these assignments copy them. Later Decode calls
            // on either object do not affect the other.
            _BeamModemSBD_Response = data._BeamModemSBD_Response;
            _BeamModemStatus = data._BeamModemStatus;
            _IMEI = data._IMEI;
            _modemPresent = data._modemPresent;
            _mccDataTxdInSatelliteBuffer = data._mccDataTxdInSatelliteBuffer;
            _mccDataRxdInSatelliteBuffer = data._mccDataRxdInSatelliteBuffer;
            _signalStrength = data._signalStrength;
        }

        /// <summary>
        /// Returns true only when every compared field matches. It checks state, presence, both
        /// buffer flags, signal, IMEI, MO_Status, MT_Status, the SBD MOMSN, MO_Flags and MT_Flags.
        /// Two snapshots that differ only in MTMSN, MT_Length, MT_Queued, RA or the status MOMSN
        /// compare equal.
        /// </summary>
        public bool EqualsValues(SatelliteStatusData other)
        {
            bool ret = true;
            if (_modemState != other._modemState) ret = false;
            if (_modemPresent != other._modemPresent) ret = false;
            if (_mccDataTxdInSatelliteBuffer != other._mccDataTxdInSatelliteBuffer) ret = false;
            if (_mccDataRxdInSatelliteBuffer != other._mccDataRxdInSatelliteBuffer) ret = false;
            if (_signalStrength != other._signalStrength) ret = false;
            if (_BeamModemSBD_Response.MO_Status != other._BeamModemSBD_Response.MO_Status) ret = false;
            if (_BeamModemSBD_Response.MT_Status != other._BeamModemSBD_Response.MT_Status) ret = false;
            if (_BeamModemSBD_Response.MOMSN != other._BeamModemSBD_Response.MOMSN) ret = false;
            if (_BeamModemStatus.MO_Flags != other._BeamModemStatus.MO_Flags) ret = false;
            if (_BeamModemStatus.MT_Flags != other._BeamModemStatus.MT_Flags) ret = false;
            // Compares the strings by value, so two separately decoded identical IMEIs match.
            if (_IMEI != other._IMEI) ret = false;

            return ret;
        }

        /// <summary>
        /// Decode the modem status data packet.
        /// </summary>
        /// <param name="payload"></param>
        public void Decode(byte[] payload)
        {
            // Any exception during reading is logged and swallowed. Fields read before the failure
            // keep their new values, so a truncated payload leaves a mix of new and previous data
            // and the caller gets no signal.
            try
            {
                ByteStreamReader stream = new ByteStreamReader(payload);

                // Any nonzero byte becomes true, so a flag byte of 2 decodes as true and Encode
                // writes it back as 1.
                _modemPresent = Convert.ToBoolean(stream.ReadByte());
                _mccDataTxdInSatelliteBuffer = Convert.ToBoolean(stream.ReadByte());

                _modemState = (BeamModemState_Enum)stream.ReadByte();

                _signalStrength = stream.ReadByte();

                // The six SBD response values come first and the five status values follow. The
                // receive flag comes after them, not beside the transmit flag.
                _BeamModemSBD_Response.MO_Status = (BeamModem_MOState)stream.Read2ByteInteger();
                _BeamModemSBD_Response.MOMSN = stream.Read2ByteInteger();
                _BeamModemSBD_Response.MT_Status = (Int16)stream.Read2ByteInteger();
                _BeamModemSBD_Response.MTMSN = stream.Read2ByteInteger();
                _BeamModemSBD_Response.MT_Length = (Int16)stream.Read2ByteInteger();
                _BeamModemSBD_Response.MT_Queued = (Int16)stream.Read2ByteInteger();

                _BeamModemStatus.MO_Flags = (Int16)stream.Read2ByteInteger();
                _BeamModemStatus.MOMSN = stream.Read2ByteInteger();
                _BeamModemStatus.MT_Flags = (Int16)stream.Read2ByteInteger();
                _BeamModemStatus.MTMSN = stream.Read2ByteInteger();
                _BeamModemStatus.RA = (Int16)stream.Read2ByteInteger();

                _mccDataRxdInSatelliteBuffer = Convert.ToBoolean(stream.ReadByte());

                // The IMEI is the last field, read up to 20 bytes or up to the 0x0D byte that
                // Encode appends after it.
                _IMEI = stream.ReadASCIIStringDelimited(20, (byte)0x0D);
            }
            catch (Exception ex)
            {
                SatelliteStatusData._log.ErrorFormat("Unable to decode M16 satellite status pachet. {0}", ex.Message);
            }
        }

        /// <summary>
        /// Encode the satellite status ready for transmit purposes
        /// </summary>
        /// <returns>An array of bytes representing this object</returns>
        public byte[] Encode()
        {
            // Builds the packet in the exact order Decode reads it: two flag bytes, state, signal,
            // eleven 2-byte values, the receive flag, then the ASCII IMEI and a 0x0D terminator.
            // With an empty IMEI the packet is 28 bytes.
            byte[] packetByte;
            MemoryStream os = new System.IO.MemoryStream();
            ASCIIEncoding enc = new ASCIIEncoding();

            os.WriteByte(Convert.ToByte(_modemPresent));
            os.WriteByte(Convert.ToByte(_mccDataTxdInSatelliteBuffer));

            os.WriteByte((byte)_modemState);

            os.WriteByte(_signalStrength);

            // Each value is written as its low 16 bits, high byte first, as Decode reads them.
            packetByte = TwoBytes((Int16)_BeamModemSBD_Response.MO_Status);
            os.Write(packetByte, 0, 2);
            packetByte = TwoBytes(_BeamModemSBD_Response.MOMSN);
            os.Write(packetByte, 0, 2);
            // MT_Status is Int16, so a negative value keeps its sign bits through TwoBytes: -1
            // becomes 0xFF 0xFF.
            packetByte = TwoBytes(_BeamModemSBD_Response.MT_Status);
            os.Write(packetByte, 0, 2);
            packetByte = TwoBytes(_BeamModemSBD_Response.MTMSN);
            os.Write(packetByte, 0, 2);
            packetByte = TwoBytes(_BeamModemSBD_Response.MT_Length);
            os.Write(packetByte, 0, 2);
            packetByte = TwoBytes(_BeamModemSBD_Response.MT_Queued);
            os.Write(packetByte, 0, 2);

            packetByte = TwoBytes(_BeamModemStatus.MO_Flags);
            os.Write(packetByte, 0, 2);
            packetByte = TwoBytes(_BeamModemStatus.MOMSN);
            os.Write(packetByte, 0, 2);
            packetByte = TwoBytes(_BeamModemStatus.MT_Flags);
            os.Write(packetByte, 0, 2);
            packetByte = TwoBytes(_BeamModemStatus.MTMSN);
            os.Write(packetByte, 0, 2);
            packetByte = TwoBytes(_BeamModemStatus.RA);
            os.Write(packetByte, 0, 2);

            os.WriteByte(Convert.ToByte(_mccDataRxdInSatelliteBuffer));

            // ASCII encoding gives one byte per character, so the string length is also the byte
            // count. Characters outside ASCII are written as the encoder's replacement byte.
            os.Write(enc.GetBytes(_IMEI), 0, _IMEI.Length);
            os.WriteByte(0x0D);

            return os.ToArray();
        }

        /// <summary>
        /// Takes the low 16 bits, high byte first: 0x1234 gives 0x12 0x34, and 70000 (0x11170)
        /// gives 0x11 0x70, dropping the top bits.
        /// </summary>
        private static byte[] TwoBytes(int value) { return new byte[] { (byte)(value >> 8), (byte)value }; }

        #region Public Properties

        /// <summary>
        /// Is the Beam Modem present
        /// </summary>
        public bool modemPresent { get { return _modemPresent; } }
        /// <summary>
        /// Is there MCC Data in the satellite buffer to transmit MCC to Omni
        /// </summary>
        public bool mccDataTxdInSatelliteBuffer { get { return _mccDataTxdInSatelliteBuffer; } }

        /// <summary>
        /// Is there MCC Data in the satellite buffer to receive
        /// </summary>
        public bool mccDataRxdInSatelliteBuffer { get { return _mccDataRxdInSatelliteBuffer; } }

        /// <summary>
        /// IMEI number of the Beam Modem
        /// </summary>
        public string IMEI { get { return _IMEI; } }

        /// <summary>
        /// Current state of the Beam Modem
        /// </summary>
        public BeamModemState_Enum modemState { get { return _modemState; } }

        /// <summary>
        /// Signal strength of the Beam Modem
        /// </summary>
        public byte signalStrength { get { return _signalStrength; } }

        /// <summary>
        /// Response Packet Access - SBD Command 1
        /// </summary>
        public Beam_Modem_Initiate_Binary_Structure GetBinaryModemSBDResponse { get { return _BeamModemSBD_Response; } }

        /// <summary>
        /// Response Packet Access - SBD Command 2
        /// </summary>
        public Beam_Modem_Status_Structure GetModemStatus { get { return _BeamModemStatus; } }

        #endregion Public Properties
    }
}
