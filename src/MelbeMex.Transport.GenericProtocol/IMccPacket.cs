namespace MelbeMex.Transport.GenericProtocol
{
	/// <summary>
	/// A packet exchanged with the MCC, of either protocol. Old-protocol packets have channel -1.
	/// </summary>
	public interface IMccPacket
	{
		int SequenceNumber { get; }
		int PacketNumber { get; }
		int PacketTotal { get; }
		MccPacketType PacketType { get; }
		int Channel { get; }
		int UnitId { get; }
		byte[] Payload { get; }
		/// <summary>
		/// The packet as it goes on the wire.
		/// </summary>
		byte[] ToByteArray { get; }
	}
}
