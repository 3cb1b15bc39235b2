namespace MelbeMex.Transport.CE.Core.Protocol
{
	using MelbeMex.Transport.API.Diagnostics;
	using MelbeMex.Transport.CE.API;
	using MelbeMex.Transport.CE.Core.Comms;
	using MelbeMex.Transport.CE.Core.Comms.Core;
	using MelbeMex.Transport.CE.Core.M16;
	using MelbeMex.Transport.CE.Core.RAS;
	using MelbeMex.Transport.CE.Core.Security;
	using MelbeMex.Transport.CE.Core.Utils;
	using MelbeMex.Transport.GenericProtocol;
	using MelbeMex.Transport.GenericProtocol.Logistics.EmployeeInOut;
    using MelbeMex.Transport.GenericProtocol.Logistics;

	/// <summary>
	/// Values are the char codes of the letters, so a byte read as 'L' or 'N' casts straight to
	/// this enum; any other byte gives an unnamed value.
	/// </summary>
	public enum IAPMassStatus
	{
		Load = 'L',
		NoLoad = 'N'
	}

}
