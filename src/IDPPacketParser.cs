using System;
using System.Collections;
using MelbeMex.Sys.IO;

namespace MelbeMex.Transport.CE.Core
{
	/// <summary>
	/// This class builds IDPGeneralPackets one character at a time and can be used
	/// whenever a stream of incoming characters requires lookahead functionality.
	/// This is often the case with data that is read in from a serial connection.
	/// </summary>
	public class IDPPacketParser
	{
		/// <summary>
		/// Collects the payload bytes but is never read back. The packet is decoded again from
		/// _buffer.
		/// </summary>
		private ArrayList _payLoad = new ArrayList();  

		public enum AddByteResult
		{
			NoneYet,
			UnexpectedByte,
			PacketReady,
			Error
		}

		private enum PacketState
		{
			SOF,
			MessageType,
			DataLength1,
			DataLength2,
			Payload, 
			EOF
		}

		private ExpandingByteBuffer			_buffer;
		private PacketState	_packetState;
		private int _dataLength;
		/// <summary>
		/// A running byte sum that wraps at 256. It is never compared with anything.
		/// </summary>
		private byte _checkSum;
		private IDPGeneralPacket _lastPacket;
		private string _errorMessage;

		public IDPPacketParser()
		{
			_buffer = new ExpandingByteBuffer(128);
			_packetState = PacketState.SOF;
			_errorMessage = "";
		}

		/// <summary>
		/// Only the state is reset. The buffer is cleared at the next SOF.
		/// </summary>
		public void Reset()
		{
			_packetState = PacketState.SOF;
		}

		/// <summary>
		/// This method collates a number of iterative calls to build up an IDPGeneralPacket object.
		/// </summary>
		/// <param name="b">Current Byte to add to the current Packet</param>
		/// <returns>Result of the operation indicating expected outcomes.</returns>
		public AddByteResult AddByte(byte b)
		{
			switch (_packetState)
			{
				case PacketState.SOF:
					if (b == IDPGeneralPacket.IDP_SOF)
					{
						_payLoad.Clear();
						_buffer.Reset();
						_buffer.Add(b);
						_checkSum = b;
						_packetState = PacketState.MessageType;
					}
					else
					{
						// An ACK byte completes a packet only while the parser is waiting for SOF.
						// Inside a frame, 0xAC is treated as data.
						if (b == IDPGeneralPacket.IDP_ACK)
						{
							_buffer.Reset();
							_buffer.Add(b);
							_checkSum = b;
							_packetState = PacketState.SOF; //reset after any packet
							_lastPacket = new IDPACKPacket();
							return AddByteResult.PacketReady;
						}
						else
						{
							// Bytes outside a frame are reported as unexpected, and the parser
							// keeps waiting for SOF.
							return AddByteResult.UnexpectedByte;
						}
					}
					break;

				case PacketState.MessageType:
					_buffer.Add(b);
					_checkSum += b;
					_packetState = PacketState.DataLength1;
					break;

				case PacketState.DataLength1:
					_buffer.Add(b);
					_dataLength = b << 8;
					_checkSum += b;
					_packetState = PacketState.DataLength2;
					break;

				case PacketState.DataLength2:
					_buffer.Add(b);
					// Big-endian length, so 0x01 followed by 0x2C gives 300.
					_dataLength = _dataLength | b;
					_checkSum += b;
					//accept packets with no payload
					if (_dataLength == 0)
					{
						_packetState = PacketState.EOF;
					}
					else
					{
						_packetState = PacketState.Payload;
					}
					break;

				case PacketState.Payload:
					_payLoad.Add(b);
					_buffer.Add(b);
					_checkSum += b;
					if (--_dataLength == 0)
					{
						_packetState = PacketState.EOF;
					}
					break;

				case PacketState.EOF:
					// The parser returns to SOF whatever this byte is, so a bad terminator drops
					// the whole frame.
					_packetState = PacketState.SOF;
					if (b == IDPGeneralPacket.IDP_EOF)
					{
						_buffer.Add(b);
						_lastPacket = new IDPGeneralPacket();
						// Runs the full frame through Decode to get the same checks and payload
						// copy used elsewhere.
						_errorMessage = _lastPacket.Decode(_buffer.TrimmedBuffer);
						if (_errorMessage != null)
						{
							return AddByteResult.Error;
						}
						else
						{
							return AddByteResult.PacketReady;
						}
					}
					else
					{
						return AddByteResult.UnexpectedByte;
					}
			}
			return AddByteResult.NoneYet;
		}

		public string LastError
		{
			get {return _errorMessage;}
		}

		/// <summary>
		/// Reading this hands the packet over and clears it, so a second read returns null.
		/// </summary>
		public IDPGeneralPacket LastPacket
		{
			get
			{
				IDPGeneralPacket pack = _lastPacket;
				_lastPacket = null;
				return pack;
			} 
		}
	}
}
