/*
 * Request packet made of the NEC_GET_GPRS_COMS_COUNTER message type alone; it defines no payload
 * fields and no overrides.
 */
using MelbeMex.Sys.IO.Nec;


namespace MelbeMex.Transport.CE.Core.Protocol
{
    public class NEC_GetGPRSComsCounter : PrivatePacket
    {
        public NEC_GetGPRSComsCounter() : base((byte)NECPrivateMessageType.NEC_GET_GPRS_COMS_COUNTER)
		{
		}
    }
}
