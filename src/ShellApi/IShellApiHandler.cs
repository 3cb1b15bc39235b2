/*
 * Numbers the shell API commands and responses; several responses reuse their command's number,
 * for example DeviceInfo 1, CurrentState 4 and DriverInfo 9.
 */
namespace MelbeMex.Transport.CE.Core.ShellApi
{
	public enum ShellApiCommandTypes
	{
		RequestDeviceInfo = 1,
		StartPhoneCall = 2,
		StartNavigation = 3,
		RequestState = 4,
		SendMessage = 5,
		RegisterSmsStateEvent = 6,
		SendState = 8,
		RequestDriverInfo = 9,
		SetScreenBrightness = 10
	}

	public enum RequestedState
	{
		Ignition,
		IsDriverLoggedIn,
		MDTState
	}

	public enum ShellApiResponseTypes
	{
		ErrorMessage = 0,
		DeviceInfo = 1,
		CurrentState = 4,
		SmsState = 7,
		DriverInfo = 9,
	}

	public enum RegisterSMSEventAction
	{
		UnRegister		= 0,
		Register		= 1,
	}

}
