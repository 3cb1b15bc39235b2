/*
 * Request packet that carries only its NEC_GET_VERSION_INFO message type and adds no fields.
 */
using MelbeMex.Sys.IO.Nec;

namespace MelbeMex.Transport.CE.Core.Protocol
{
	public class NEC_GET_VERSION_INFO : PrivatePacket
	{
		public NEC_GET_VERSION_INFO() : base((byte)NECPrivateMessageType.NEC_GET_VERSION_INFO)
		{
		}
	}
}
