/*
 * Defines the framed packet used on the IDP link and converts it to and from bytes. Encode writes
 * a start-of-frame byte, the type byte, a two-byte payload length with the high byte first, the
 * payload and an end-of-frame byte. Decode reads the same layout back into the type and payload
 * fields and keeps the input array as RawData. ACK is the exception in both directions: it is a
 * single byte with no frame or payload. The byte constants name the type codes and other protocol
 * values that callers use.
 */
using System;

namespace MelbeMex.Transport.CE.Core
{
	/// <summary>
	/// Type and payload are plain settable fields, and nothing checks them until Encode or Decode
	/// runs.
	/// </summary>
	public class IDPGeneralPacket
	{
		public const byte IDP_ACK = 0xAC;
		public const byte IDP_SOF = 0x01;
		public const byte IDP_EOF = 0x04;

		/// <summary>
		/// Several constants share a byte value. IDP_PACKETTYPE_GPRS_REQUEST and IDP_PACKETTYPE_A
		/// are both 'A', IDP_PACKETTYPE_DATA and IDP_PACKETTYPE_D are both 'D', and
		/// IDP_PACKETTYPE_U equals IDP_TYPE_FLEET_UNITID. A received byte alone cannot tell these
		/// apart, and they cannot be case labels in the same switch.
		/// </summary>
		public const byte IDP_PACKETTYPE_GPRS_REQUEST = (byte)'A';
		public const byte IDP_GPS_REQUEST_RMC_IMMEDIATE = 0x02;

		public const byte IDP_PACKETTYPE_MDT_STATE = (byte)'s';
		public const byte IDP_PACKETTYPE_STATUS = (byte)'S';
		public const byte IDP_PACKETTYPE_DATA = (byte)'D';
		public const byte IDP_PACKETTYPE_G = (byte)'G';
		public const byte IDP_PACKETTYPE_E = (byte)'E';
		public const byte IDP_PACKETTYPE_ENGINE_DATA = (byte)'e';
		public const byte IDP_PACKETTYPE_P = (byte)'P';
		public const byte IDP_PACKETTYPE_TRANSMIT = (byte)'T';
		public const byte IDP_PACKETTYPE_U = (byte)'U';
		public const byte IDP_PACKETTYPE_A = (byte)'A';
		public const byte IDP_PACKETTYPE_D = (byte)'D';
		public const byte IDP_PACKETTYPE_VOICE = (byte)'V';
		public const byte IDP_PACKETTYPE_MDT_STATUS_REPORT = (byte)'r';
		public const byte IDP_PACKETTYPE_STATUS_REPORT = (byte)'N';

		public const byte IDP_TYPE_MDTSERVER_ADRESS = (byte)'i'; //105
		public const byte IDP_TYPE_MCC_ADDRESS_CHANNELS = (byte)'c'; //99 
		public const byte IDP_TYPE_KEEP_ALIVE_UPDATE = (byte)'Y'; //89
		public const byte IDP_TYPE_DISTANCE_UPDATE = (byte)'L'; //76
		public const byte IDP_TYPE_FLEET_UNITID = (byte)'U'; //85
		public const byte IDP_TYPE_POWER_OFF_RTS = (byte)'o'; // 111
		public const byte IDP_TYPE_FORWARD_GPS_STRING = (byte)'g';
		public const byte IDP_TYPE_LISTENER_ADRESS = (byte)'a';
		public const byte IDP_TYPE_REVISION = (byte)'R'; //82
		public const byte IDP_TYPE_TRACKING_UPDATE = (byte)'u'; //117
		public const byte IDP_TYPE_TRAILER_LIST = (byte)'t';
		public const byte IDP_TYPE_TRAILER_HITCH = (byte)'h';
		public const byte IDP_TYPE_TRAILER_DEHITCH = (byte)'d';
		public const byte IDP_TYPE_MASS_DECLARATION = (byte)'m';
		public const byte IDP_TYPE_ARRIVE_DEPART = (byte)'w';

        public const byte IDP_TYPE_SAT_STATUS_PACKET = (byte)'j'; //satelite
        public const byte IDP_TYPE_SAT_DATA_MO_RESULT = (byte)'k';
        public const byte IDP_TYPE_SAT_DATA_PACKET_MO = (byte)'K'; //satelite
        public const byte IDP_TYPE_SAT_DATA_PACKET_MT = (byte)'J'; //satelite

        public const byte IDP_PACKETTYPE_DOWNLOAD_PROGRAM = 0x88;
		public const byte IDP_PACKETTYPE_DOWNLOAD_VERIFY = 0x87;
		public const byte IDP_PACKETTYPE_DOWNLOAD_ACK  = 0x8A;
		public const byte IDP_PACKETTYPE_DOWNLOAD_NACK  = 0x8B;

		public const byte IDP_PACKETTYPE_MCC_LOGIN = 0x6C;
		public const byte IDP_PACKETTYPE_MCC_LOGIN_FROM_M16 = 0x6E;

		public const byte IDP_TYPE_POWER_OFF = 0x70;
		public const byte IDP_TYPE_FIRMWARE_UPDATE = 0x5A;

		public const int MAX_LENGTH_PAYLOAD = 1300;

		public const byte REVISION_FW_VERSION = 0x01;

        public const byte DRIVER_POINTS_MDT_RULES = 0x9a;
        public const byte DRIVER_POINTS_RULES_VERSION = 0x9b;
		public const byte DRIVER_POINTS_RULE_BROKEN = 0x9c;
		public const byte DRIVER_POINTS_REQUEST_SPEED_LIMIT  = 0x9d;
		public const byte DRIVER_POINTS_SPEED_LIMIT_CHANGED  = 0x9e;
        public const byte DRIVER_POINTS_SERVER_RULE_BROKEN = 0x9f;
        public const byte DRIVER_POINTS_SERVER_RULE_BROKEN_DRIVE_OUTPUT = 0xa0;
        public const byte FATIGUE = (byte)'F';
        public const byte WATCHLIST = 0xe2;
        public const byte RETRO_BREAK = (byte)'b';
        public const byte RETRO_BREAK_ACK = (byte)'@';

        public const byte SET_OUTPUT_FOR_5_SECONDS = 0xa1;
        public const byte TRACKING_FLAGS = 0xa2;
        public const byte RECALIBRATE = 0xa3;

		private byte _packetType;
		private byte[] _payload;
		private byte[] _rawData;

		public byte PacketType
		{
			get { return _packetType; }
			set { _packetType = value; }
		}

		public byte[] Payload
		{
			get { return _payload; }
			set { _payload = value; }
		}

		/// <summary>
		/// Reports 0 for a null payload, so callers need not null-check Payload before using the
		/// length.
		/// </summary>
		public int PayloadLength
		{
			get 
			{
				if (_payload != null)
				{
					return _payload.Length;
				}
				else
				{
					return 0;
				}
			}
		}

		/// <summary>
		/// Set by every Decode call, including ones that return an error, and null after
		/// construction. It is the array that was passed in, not a copy.
		/// </summary>
		public byte[] RawData
		{
			get
			{
				return _rawData;
			}
		}

		/// <summary>
		/// A type of 0x00 and a null payload encode as a five-byte frame with a zero length.
		/// </summary>
		public IDPGeneralPacket() : this(0x00, null)
		{
		}


		public IDPGeneralPacket(byte packetType) : this(packetType, null)
		{
		}

		/// <summary>
		/// The payload array is stored as given, so later changes the caller makes to it show up in
		/// Encode.
		/// </summary>
		public IDPGeneralPacket(byte packetType, byte[] payload)
		{
			_packetType = packetType;
			_payload = payload;
		}

		/// <summary>
		/// Prepares the packet for transmission over the communications channel.
		/// </summary>
		/// <returns>Raw encoded byte array representation of the packet</returns>
		public byte[] Encode()
		{
			byte[] encodedPacket = null;

			// An ACK ignores any payload and is sent as the lone IDP_ACK byte, matching the
			// single-byte check in Decode.
			if (_packetType == IDP_ACK)
			{
				encodedPacket = new byte[]{IDP_ACK};
			}
			else
			{
				int length = _payload == null ? 0 : _payload.Length;
				// Five framing bytes surround the payload: SOF, type, two length bytes and EOF.
				// Type 'S' with a 3-byte payload gives 8 bytes: 01 53 00 03, the payload, then 04.
				encodedPacket = new byte[5+length];
				int i = 0;
				encodedPacket[i++] = IDP_SOF;
				encodedPacket[i++] = _packetType;
				// The high byte goes first. A 300-byte payload gives 0x01 then 0x2C, since 300 =
				// 1*256 + 44.
				encodedPacket[i++] = (byte)(length / 256);
				encodedPacket[i++] = (byte)(length % 256);
				if (length > 0)
				{
					Array.Copy(_payload, 0, encodedPacket, i, length);
					i += length;
				}
				// After the copy, i points at the last slot, which takes the EOF marker.
				encodedPacket[i] = IDP_EOF;
			}

			return encodedPacket;
		}

		/// <summary>
		/// Initilizes members of the object with decoded values from raw data.
		/// </summary>
		/// <param name="data">Raw encoded data</param>
		/// <returns>null if OK, error message on error</returns>
		public string Decode(byte[] data)
		{
			_rawData = data;

			string errorMessage = null;
			// An empty or null array returns an error without changing the type or payload.
			if (data == null || (data != null && data.Length == 0))
			{
				errorMessage = "No data specified";
			}
			else
			{
				int i = 1;
				// Any array that starts with IDP_ACK decodes as an ACK, and later bytes are not
				// examined.
				if (data[0] == IDP_ACK)
				{
					_packetType = IDP_ACK;
					_payload = null;
				}
				else
				{
					// The check needs room for the SOF, the type, both length bytes and the EOF.
					if (data.Length < i + 4)
					{
						errorMessage = "Insufficient data to decode payload length";
					}
					else
					{
						// Byte 0 is stepped over, the type comes from byte 1, and the length from
						// bytes 2 and 3. If a later check fails, the type field already holds this
						// new value.
						_packetType = data[i++];
						int payloadLength = Convert.ToInt32(data[i]) * 256 + Convert.ToInt32(data[i + 1]);
						i += 2;
						// Needs the payload plus one EOF byte after index 4, so a declared length
						// of 3 requires at least 8 bytes. Longer arrays are accepted, and bytes
						// after the EOF position are ignored.
						if (data.Length < i + payloadLength + 1)
						{
							errorMessage = "Insufficient data to decode payload correctly";
						}
						else
						{
							if (payloadLength > 0)
							{
								_payload = new byte[payloadLength];
								Array.Copy(data, i, _payload, 0, payloadLength);
								i += payloadLength;
							}
							else
							{
								// A zero length leaves Payload null rather than empty, which is
								// the form Encode treats as no payload.
								_payload = null;
							}

							// At this point i points just past the payload.
							if (data[i] != IDP_EOF)
							{
								errorMessage = "EOF Marker was not found in frame data";
							}
						}
					}
				}
			}
			// Null means success, so callers test for null, not for an empty string.
			return errorMessage;
		}
	}
}
