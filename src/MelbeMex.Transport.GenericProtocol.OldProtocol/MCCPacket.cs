namespace MelbeMex.Transport.GenericProtocol.OldProtocol
{
	/// <summary>
	/// A packet of the old (Mag4) MCC protocol. It has no channel; Channel gives -1.
	/// MccPackets gives its wire layout.
	/// </summary>
	public class MCCPacket : IMccPacket
	{
		private readonly byte[] _data;
		private readonly int _packetNumber;
		private readonly int _packetTotal;
		private readonly byte _messageType;

		public int iSequenceNumber;
		public uint iUnitId;

		public MCCPacket(byte[] data, int packetNumber, int packetTotal, byte messageType)
		{
			_data = data;
			_packetNumber = packetNumber;
			_packetTotal = packetTotal;
			_messageType = messageType;
		}

		public int SequenceNumber { get { return iSequenceNumber; } }
		public int PacketNumber { get { return _packetNumber; } }
		public int PacketTotal { get { return _packetTotal; } }
		public MccPacketType PacketType { get { return (MccPacketType)_messageType; } }
		public int Channel { get { return -1; } }
		public int UnitId { get { return (int)iUnitId; } }
		public byte[] Payload { get { return _data; } }
		public byte[] ToByteArray { get { return MccPackets.Encode(this); } }
	}
}
