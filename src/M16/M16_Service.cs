namespace MelbeMex.Transport.CE.Core.M16
{
	using System;
	using System.Collections.Generic;
	using System.Net;
	using MelbeMex.Transport.CE.API;
	using MelbeMex.Transport.CE.Core.Security;
	using MelbeMex.Transport.GenericProtocol;
	using MelbeMex.Transport.GenericProtocol.Logistics;
	using MelbeMex.Transport.GenericProtocol.Logistics.EmployeeInOut;
	using MelbeMex.Transport.GenericProtocol.Logistics.Jobs;

	public delegate void CurrentTrailersDelegate(TrailerUnit[] units);
	public delegate void MDTServerAddress(IPEndPoint address);
	public delegate void MDTUnitID(int Id);
	public delegate void SimCardNumber(string number);
	public delegate void NetworkNameDelegate(string name);
	public delegate void SerialNumberDelegate(string number);
	public delegate void ImeiDelegate(string imei);
	public delegate void IgnitionDelegate(bool on);
	public delegate void ListenerAddress(IPEndPoint address);
	public delegate void M16VersionNumber(int major, int minor);

	public delegate void M16CommsUpdate(DateTime lastPacketSent, DateTime lastAckReceived, DateTime lastNonAckReceived, M16PacketType lastPacketType, int queueSize);
	public delegate void TrailerChanged(bool attached, string trailer, int odometer);
	public delegate void KeepAliveChanged(int seconds);
	public delegate void MassDeclarationMade(MassDeclarationData.ScaleType scales, double mass, int vehicleCategory, List<MassDeclarationData.AxleGroupMass> axleGroups);
	public delegate void SatelliteStatusUpdate(SatelliteStatusData Status);
	public delegate void SatelliteMccDataRxd(MCC_Iridium_Protocols.Iridium_MCC_Packet iridiMCCRxdPacket);
	public delegate void SatelliteMccDataTxdResult(bool result, int mccPacketID);
	public delegate void DriverPointsRuleBroken(int uniqueID, int points);
	public delegate void DriverPointsServerRuleBroken(int uniqueID, int points);

	public delegate void SpeedLimitRequired(bool required);
	public delegate void JobStateChanged(int currentState);
	public delegate void RequestFatigue();
	public delegate void MDTRulesChanged(List<MDTRule> mdtRules);
	public delegate void WatchListChanged(WatchListStatus status);
	public delegate void InputStatusChanged(bool input1, bool input2, bool input3, bool input4);
	public delegate void InterfaceChannelsChanged(Dictionary<InterfaceType, int> channels);
	public delegate void RetroBreaksChanged(List<RetroBreak> breaks);
	public delegate void TrackingFlagsChanged(TrackingFlags flags);

	/// <summary>
	/// Plain value type, so a List&lt;RetroBreak&gt; passed to RetroBreaksChanged holds copies;
	/// changing an element read from the list does not change the stored one.
	/// </summary>
	public struct RetroBreak
	{
		public DateTime StartTime;
		/// <summary>
		/// Null means the break has no recorded end yet; only StartTime is always present.
		/// </summary>
		public DateTime? EndTime;
	}

	/// <summary>
	/// Value type, so a default instance has every flag false.
	/// </summary>
	public struct TrackingFlags
	{
		public bool DisablePhoneCallOnIgnitionOn;
	}

	/// <summary>
	/// Unknown is the first member and so the default, which lets a never-answered query stay
	/// distinct from a No.
	/// </summary>
	public enum WatchListStatus
	{
		Unknown,
		No,
		Yes
	}

	public enum MdtStatusReportType
	{
		None,
		AuxilleryState1,
		AuxilleryState2,
		AuxilleryState3,
		AuxilleryState4,
		MdtState1,
		MdtState2,
		MdtState3,
		MdtState4

	}

	/// <summary>
	/// Member order sets the underlying values, starting with LoginSuccess at zero, so inserting or
	/// reordering members changes what existing values mean.
	/// </summary>
	public enum M16LoginType
	{
		LoginSuccess,
		CredentailFail,
		DriverInactive,
		CardInactive,
		PinIncorrect,
		LoggedIntoAnotherVehicle
	}

	/// <summary>
	/// Values are positional from zero, like M16LoginType; keep new members at the end.
	/// </summary>
	public enum m16LoginLogoutType
	{
		ManualLogout,
		Login,
		ForcedLogout,
		FailedPreTrip
	}

	/// <summary>
	/// Raised with the result of a login check; only LoginSuccess marks an accepted login.
	/// </summary>
	public delegate void M16LoginStateChanged(int driverUserId, int driverPin, M16LoginType loginType);

	/// <summary>
	/// Outbound calls are named Send or Request; the events are how results arrive.
	/// </summary>
	public interface IM16Service
	{
		void MccUserLogin(bool login, int driverId, string driverName,bool autoShutDown,m16LoginLogoutType logoutType);
		void SendShutDownAfterLogout();
		void SendEngineDataRequest();
		void SendFleetUnitIdRequest();
		void SendMdtServerRequest();
		void SendListenerRequest();
		void SendRevisonRequest();
		void SendNetworkRequest();
		void SendSerialNumberRequest();
		void SendImeiRequest();
		void SendSimCardNumberRequest();
		void SendIgnitionRequest();
		void SendCommsRequest();
		void SendTrailerRequest();
		void SendMassDeclaration(MassDeclarationData data);
		void SendSatelliteTxdDataPacket(MCC_Iridium_Protocols.Iridium_MCC_Packet mccSatellitePacket);
		void SendSatelliteCheckStatus();
		void SendSatelliteRxdDataPacketRead();
		/// <summary>
		/// MTMSN is passed as it stands.
		/// </summary>
		void SendSatelliteRxdDataPacketClear(int MTMSN);
		void RequestMdtRules();
		void RequestDriverPointsGroupId();
		/// <summary>
		/// The sequence number travels with the rule report; keep the value supplied rather than
		/// making a new one.
		/// </summary>
		void SendMdtRuleBroken(int id, int points, int output1, int output2, int sequenceNumber);
		void SendServerRuleBroken(int output1, int output2, int sequenceNumber);
		void SendSpeedLimit(int speedLimit);
		void SendFatigueCommand(FatigueSubCommnad subCommand);
		void SendFatigueStartBreak(DateTime breakTimeUtc);
		void RequestJobState();
		void SendJobStateChanged(int value);
		void SendMDTStatusReport(MdtStatusReportType reportType);
		void SendStatusReport(byte reasonCode, byte inputNumber);
		void SetOutputState(byte outputWithState);
		void RequestM16LoginState();
		void SendInputStatusRequest();
		void SendRetroBreakInfo(int speedOnBreak, int speedStartingBreak, int minStationaryTime);
		void SendRetorBreakAck(int numberOfStationaryPeriods);
		void SendSetOutputFor5Seconds(int output);
		void RequestTrackingFlags();
		void RequestRecalibrate();

		event Error OnError;
		event SimCardNumber OnSimCardNumber;
		event MDTServerAddress OnMDTServerAddress;
		event MDTUnitID OnMDTUnitID;
		event EngineDataUpdated OnEngineData;

		event ListenerAddress OnListenerAddress;
		event M16VersionNumber OnM16VersionNumber;
		
		event NetworkNameDelegate OnNetworkName;
		event SerialNumberDelegate OnSerialNumber;
		event ImeiDelegate OnImei;
		event IgnitionDelegate OnIgnitionChanged;
		
		event M16CommsUpdate OnM16CommsUpdate;
		event CurrentTrailersDelegate OnNewTrailerList;
		event TrailerChanged OnTrailerChanged;
		event KeepAliveChanged OnKeepAliveChanged;
		event MassDeclarationMade OnMassDeclarationMade;
		event SatelliteStatusUpdate OnSatellilteStateChange;
		event SatelliteMccDataTxdResult OnSatelliteMCCPacketTxdResult;

		event SatelliteMccDataRxd OnSatelliteMCCPacketRxd;
		event MDTRulesChanged OnMdtRulesChanged;
		event DriverPointsVersionChanged OnDriverPointVersionChanged;
		event DriverPointsRuleBroken OnDriverPointsRuleBroken;
		event DriverPointsServerRuleBroken OnDriverPointsServerRuleBroken;
		event SpeedLimitRequired OnSpeedLimitRequired;
		event ArrivedDepartWaypoint OnArriveDepart;

		event InterfaceChannelsChanged OnInterfaceChannelsChanged;
		event WatchListChanged OnWatchListChanged;
		event RequestFatigue OnRequestFatigue;
		event JobStateChanged OnJobStateChanged;
		event M16LoginStateChanged OnM16LoginStateChanged;
		event InputStatusChanged OnInputStatusChanged;
		event RetroBreaksChanged OnRetroBreaksChanged;
		event TrackingFlagsChanged OnTrackingFlagsChanged;


		/// <summary>
		/// UnitID, FleetID, Major and Minor are read-only here.
		/// </summary>
		int UnitID { get; }
		int FleetID { get; }
		int Major { get; }
		int Minor { get; }

		SatelliteStatusData GetSatelliteStatusData { get; }
		WatchListStatus IsOnWatchList { get; }
	}


	/// <summary>
	/// Values are fixed wire codes and are mixed hex and decimal; STATUS_POSITION_REPORT is 195,
	/// which is 0xC3, just after STATUS_REPORT at 0xC1. No two members may share a value.
	/// </summary>
	public enum M16PacketType
	{
		GEN_RESET = 0x9F,
		GEN_IM_ALIVE_FULL = 0x90,
		GEN_IM_ALIVE = 0x91,
		GEN_CLEAR_SENDBUF = 0x9B,

		STATUS_REPORT = 0xC1,
		STATUS_POSITION_REPORT = 195,

		GPS_ENGINE_HISTORY = 0xE1,

		CONFIG_NEW_FILE = 0xD1,
		CONFIG_SCHEDULE_INFO = 0xD6,
		CONFIG_SCHEDULE_CLEAR = 0xD7,
		CONFIG_NETWORK_INFO = 0xD5,
		CONFIG_CUSTOMER_INFO = 0xD8,
		CONFIG_ROUTE_UPDATE = 0xD9,
		CONFIG_ROUTE_DELETE = 0xDA,
		CONFIG_NEW_SETPT = 0xD3,
		CONFIG_TOTAL_ACTIVE = 0xD0,

		GEN_OUTPUT = 0x99,

		/// <summary>
		/// Lowercase 0xfe is the same number as 0xFE; the case of a hex literal has no effect.
		/// </summary>
		SYSTEM_AUTO_CALIBRATE = 0xfe,

		/// <summary>
		/// The download codes count down from 0x8F to 0x87, with 0x8B to 0x89 left unused.
		/// </summary>
		DOWNLOAD_PROGRAM = 0x8F,
		DOWNLOAD_VERIFY = 0x8E,
		DOWNLOAD_IO_BOX = 0x8D,
		DOWNLOAD_IO_BOX_VERIFY = 0x8C,
		DOWNLOAD_MDT = 0x88,
		DOWNLOAD_MDT_VERIFY = 0x87,
	} ;
}
