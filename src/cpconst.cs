namespace MelbeMex.Transport.CE.Core
{
//	Status Bits in the Exchange object status property:
    public enum StatusCondition
	{
		/// <summary>
		/// Values are single-bit flags so several statuses can be ORed into one mask.
		/// </summary>
		StatusMovmentSensor				= 0x0000001,		// A movment sensor is configured and is detecting movement
		StatusVehicleSpeeding			= 0x0000002,		// Speed trigger settup - vehicle is currently speeding
		StatusIOExternalInput1			= 0x0000004,		// An external input that is configued as a door 
		StatusIOExternalInput2			= 0x0000008,		// An external input that is configued not as a door.
		StatusIOExternalScreenPwrButton	= 0x0000010,		// External Screen power button (currently not used)
	};

//	Alarm Bits in the Exchange object alarm property:
	public enum AlarmCondition
	{
		/// <summary>
		/// Values are single-bit flags so several alarms can be ORed into one mask.
		/// </summary>
		AlarmExtnPwrDisc				= 0x0000001,		// Main power has been disconnected
		AlarmExtnPwrDiscIgnOn			= 0x0000002,		// Main power disconection while ignition is on
		AlarmMovementIgnOff				= 0x0000004,		// Movement while ignition is off.
		AlarmMovementPwrDisc			= 0x0000008,		// Movement while main powr could be off
		AlarmIgnDisc					= 0x0000010,		// Ignition has been disconnected from the GDT
		AlarmMovementDisc				= 0x0000020,		// Movement has been disconnected from the GDT
		AlarmAccessToData				= 0x0000040,		// Access to data on the GDT
		AlarmAccessToSoftware			= 0x0000080,		// Access to software on the GDT
		AlarmGpsAntDisc					= 0x0000100,		// GPS antenna has been disconnected from the GDT
		AlarmCaseIntrustion				= 0x0000200,		// vechicle entered in a critical area
	};	

	//	Ce Private Message Types (unique to Ce<->EOBC communications)
    public enum CEPrivateMessageType
	{
		/// <summary>
		/// Values are wire codes in the CE to EOBC protocol and must not be renumbered.
		/// </summary>
		CE_GPRS_COMS_COUNTER			= 0x07,
		CE_VERSION_INFO					= 0x0D,
		CE_IAP_SD_CATEGORY_UPDATE		= 0x15,
		CE_IAP_SD_COMMENT_UPDATE		= 0x17,
		CE_IGN_STATE_CHANGE				= 0x20,		// Eobc has taken in an ignition being turned on or off
		CE_POWER_OFF					= 0x28,		// Sent at a normal power off event
		CE_GET_LOCAL_TIME				= 0x46,
		CE_SCREEN_OFF					= 0x52,		// Sent by the Screen Saver process to indicate it has turned the display off
		CE_SCREEN_ON					= 0x53,		// Sent by the Screen Saver process to indicate it has turned the display on
		CE_DATA_USAGE					= 0x5C,		// Sent from the CP to the CE to update data usage. Normally sent at the end of a program or on a PM value change
		CE_VERSION_SERIAL_NUMBERS		= 0x60,
		CE_OPERATING_STATUS				= 0x61,
		CE_IAP_TCM						= 0x64,
		CE_OBM_STATUS					= 0x65,
		CE_IMS_VERSION					= 0x70,
	};

	//	NEC Private Message Types
    public enum NECPrivateMessageType
	{	//	CE/WinCE SYSTEM REQUESTS - NOT time critical                       **** 
		/// <summary>
		/// Several codes share values with CEPrivateMessageType, such as 0x07, 0x0D, 0x46 and 0x60,
		/// pairing a request with its reply.
		/// </summary>
		NEC_WINCE_STARTUP				= 0x03,
		NEC_GET_GPRS_COMS_COUNTER		= 0x07,
		NEC_GET_VERSION_INFO			= 0x0D,                            
		NEC_IAP_SDM						= 0x10,
		NEC_IAP_SDC						= 0x11,
		NEC_IAP_SD_CATEGORY_UPDATE_REQ	= 0x14,
		NEC_IAP_SD_COMMENT_UPDATE_REQ	= 0x16,
		NEC_IAP_SET_ID					= 0x18,
		NEC_DISPLAY_POWER				= 0x29,
		NEC_REBOOT_WINCE				= 0x2A,
		NEC_WINCE_SET_VOLUME			= 0x2B,
		NEC_GET_LOCAL_TIME				= 0x46,
		NEC_VERSION_SERIAL_NUMBERS		= 0x60,
		NEC_OPERATING_STATUS			= 0x61,
		NEC_CONTROL_SIM_CARD			= 0x62,
		NEC_SAVE_4000_LOGS				= 0x63,
		NEC_OBM_STATUS_REQ				= 0x65,
	}

	public enum SimCardStatus
	{
		/// <summary>
		/// Values are the ASCII character codes of the status digit, so a received character can be
		/// cast directly.
		/// </summary>
		NotRegistered					= '0',
		Registered						= '1',
		Searching						= '2',
		RegistrationDenied				= '3',
		Unknown							= '4',
		Roaming							= '5',
	};
}
