namespace MelbeMex.Transport.GenericProtocol.OldProtocol
{
	/// <summary>
	/// The old (Mag4) MCC protocol, without channels.
	/// </summary>
	public static class MCCLayer
	{
		/// <summary>
		/// Same values as the new protocol's MccPacketType.
		/// </summary>
		public enum MccPacketType : byte
		{
			Data = GenericProtocol.MccPacketType.Data,
			Ack = GenericProtocol.MccPacketType.Ack
		}
	}
}
