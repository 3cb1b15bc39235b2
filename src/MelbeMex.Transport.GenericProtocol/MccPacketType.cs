namespace MelbeMex.Transport.GenericProtocol
{
	/// <summary>
	/// The MCC packet types; the old protocol's MCCLayer.MccPacketType has the same values.
	/// </summary>
	public enum MccPacketType : byte
	{
		Data = 1,
		Ack = 2
	}
}
