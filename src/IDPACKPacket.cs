namespace MelbeMex.Transport.CE.Core
{
	/// <summary>
	/// Acknowledgement packet, encoded as the single IDP_ACK byte.
	/// </summary>
	public class IDPACKPacket : IDPGeneralPacket
	{
		/// <summary>
		/// Encode sends this as the single byte 0xAC.
		/// </summary>
		public IDPACKPacket() : base(IDPGeneralPacket.IDP_ACK)
		{
		}
	}
}
