/*
 * Codes mass status as characters, so Load holds 76 ('L') and NoLoad holds 78 ('N').
 */
namespace MelbeMex.Transport.CE.Core.Protocol
{
	using MelbeMex.Transport.CE.Core.M16;
	using MelbeMex.Transport.CE.Core.Security;
	using MelbeMex.Transport.GenericProtocol;
    using MelbeMex.Transport.GenericProtocol.Logistics;

	public enum IAPMassStatus
	{
		Load = 'L',
		NoLoad = 'N'
	}

}
