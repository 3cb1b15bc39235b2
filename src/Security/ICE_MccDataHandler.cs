/*
 * Declares the MCC data-handler contract: callback delegates, a CommsState enum and
 * IMccDataHandler. The interface sets outgoing Login, Logout and Send calls, all returning void,
 * beside events that deliver lists, jobs, messages and errors, and it exposes login state as
 * properties. Most list events use MccDataReceived and pass their data as object, so each handler
 * must cast it to the type it expects. Owner-scoped events such as the phone book and address book
 * use MccOwnerDataReceived, which adds an owner id. An implementation is IDisposable, so callers
 * can release it through Dispose.
 */
namespace MelbeMex.Transport.CE.Core.Security
{
	using System;
	using System.Collections.Generic;
	using MelbeMex.Transport.CE.API;
	using MelbeMex.Transport.GenericProtocol.Logistics;
	using MelbeMex.Transport.GenericProtocol.Logistics.Jobs;
	using MelbeMex.Transport.GenericProtocol.Logistics.Lists;
    using static MelbeMex.Transport.GenericProtocol.Logistics.PreDefinedFunction;

	public delegate void MccLogin(bool success, string message);
	public delegate void MccDataReceived(object data);

	public delegate void MccOwnerDataReceived(object data, int ownerId);


	/// <summary>
	/// Deleting a whole job needs only its dispatch id, whereas MccDeleteLeg also lists the leg ids
	/// within that dispatch; both carry a cancel message.
	/// </summary>
	public delegate void MccDeleteJob(int dispatchId, string cancelMessage);
	public delegate void MccDeleteLeg(int dispatchId, List<int> legId, string cancelMessage);

	/// <summary>
	/// Parameters arrive as raw bytes with a start flag; SendPredefinedFunctionResult sends raw
	/// bytes back with a complete flag for the same function type.
	/// </summary>
	public delegate void MccPredefinedFunctionDelegate(PreDefinedFunction.PredefinedFunction function, bool start, byte[] parameters);

	/// <summary>
	/// Each message carries a reply flag, contact fields, an expiry date and a location given as
	/// latitude and longitude doubles.
	/// </summary>
	public delegate void MccDriverMessage(int id, string message, bool reply,string name, string address, string phoneNumber, double latitude, double longitude, DateTime expiryDate);

	public delegate void AllowFreeDialChanged(bool freeDial);

	public delegate void MccDataHandlerInitialised();
	
	/// <summary>
	/// Besides the code and the text, the raw bytes involved are passed along, so a handler can
	/// inspect them.
	/// </summary>
	public delegate void MccErrorMessage(LogisticsErrorCodes errorCode, string message, byte[] associatedData);

	/// <summary>
	/// Gprs is 0, so an unassigned CommsState reads as Gprs, not None.
	/// </summary>
	public enum CommsState
	{
		Gprs,
		GprsWithQueue,
		Satellite,
		None
	}

	/// <summary>
	/// All MccDataReceived events type their payload as object, so a mismatched cast in a handler
	/// fails at run time and not at compile time.
	/// </summary>
	public interface IMccDataHandler : IDisposable
	{
		#region Events
		event MccLogin OnMccLoginStatus;

		event MccOwnerDataReceived OnPhoneBook;

		event MccDataReceived OnPreTrip;

		event MccDataReceived OnPostTrip;

		event MccDataReceived OnDivisionList;

		event MccDataReceived OnDelayReasonList;

		event MccDataReceived OnRejectReasonList;

		event MccDataReceived OnPalletTypeList;

        event MccDataReceived OnTrailerList;

		event MccDataReceived OnVehicleUsageList;

		event MccDataReceived OnPredefinedMessagesList;

		event MccDataReceived OnGenericList;

		event MccDriverMessage OnDriverMessage;

		event MccDataReceived OnTrilerQueryReply;

		event MccOwnerDataReceived OnAddressBook;

		event MccDataReceived OnPickupQuestions;

		event MccDataReceived OnDeliveryQuestions;

		event MccDataReceived OnFuelStations;

		event MccOwnerDataReceived OnFleetEmailAddress;

		event MccOwnerDataReceived OnDriverEmailAddress;

		event MccDataReceived OnJobTemplates;

		event MccOwnerDataReceived OnJob;

		event MccDataReceived OnLegs;

		event MccDataReceived OnNewLegIds;

		event MccDeleteJob OnDeleteJob;

		event MccDeleteLeg OnDeleteLegs;

		event MccDataReceived OnNewJobActionIds;		

		event MccDataReceived OnNewLegActionIds;

		event MccDataReceived OnJobHistory;

		event MccDataReceived OnJobHistoryDetailed;

		event MccPredefinedFunctionDelegate OnPredefinedFunction;

		event AllowFreeDialChanged OnAllowFreeDialChanged;	
		
		event MccDataHandlerInitialised OnMccDataHandlerInitialised;
		
		/// <summary>
		/// New Mass Scheme List
		/// </summary>
		event MccDataReceived OnMassSchemeList;
		
		
		event MccErrorMessage OnErrorMessage;

		event MccDataReceived OnMultiList;

		#endregion
		/// <summary>
		/// Both properties can be read but not set through this interface.
		/// </summary>
		LoginStatus  Status {get;}
		LoginResponseData LoginData {get;}

        void Login(string username,string password,int odometer, bool terminalLogin);
        void Logout(int odometer);
        /// <summary>
        /// The odometer-only overloads sit beside versions that add storeValues and
        /// useStoredValues, and LogoutOnReboot offers the same pair.
        /// </summary>
        void Logout(int odometer, bool storeValues, bool useStoredValues);
        void LogoutOnReboot(int odometer);
        void LogoutOnReboot(int odometer, bool storeValues, bool useStoredValues);
		/// <summary>
		/// The last login or logoff time is held twice, as a DateTime for GPS time and as an int,
		/// and callers can set both.
		/// </summary>
		DateTime LastLoginLogoffGpsTime{get;set;}
		int LastLoginLogoffTime{get;set;}
		int DriverID{get;set;}

		void SendTripAnswers(MelbeMex.Transport.GenericProtocol.Logistics.Lists.AnsweredQuestions answers,bool preTrip);

		/// <summary>
		/// Get and set are both public, so any holder of the interface can change this flag.
		/// </summary>
		bool IsLoginCacheBeingProcessed{get;set;}

		// allow to login with previous credentials
		void SendCachedLoginPacket(string username,string password,int odometer, LoginResponseData cachedLoginData, bool allowFreeDial, bool terminalLogin);
		/// <summary>
		/// Together with SendCachedLoginPacket, which takes an earlier LoginResponseData, these
		/// calls drop stored login data or apply it again with a free-dial flag and a user name.
		/// </summary>
		void ClearCachedLogin();
		void ReUseLoginProperties(LoginResponseData loginData, bool allowFreeDial, string userName);
		/// <summary>
		/// Read-only here; OnAllowFreeDialChanged reports each change as a bool.
		/// </summary>
		bool AllowFreeDial{get;}

		// MDT messages
		void SendPhoneCallReport(MelbeMex.Transport.GenericProtocol.Logistics.PhoneCallTypes callType,int callTime,string phoneNumber, string simCardNumber, string smsMessage);
		/// <summary>
		/// Messages are addressed by an int id both for marking them read and for replying.
		/// </summary>
		void MessageRead(int id);
		void ReplyToMessage(int id, string message);
		void SendPreDefined(int listId, int version, int id);
		void SendMessage(string message);
		void SendEmail(string emailAddress, string message);
		void SendJobAlertMessage(MelbeMex.Transport.GenericProtocol.Logistics.Jobs.EMailFlag emailFlag, int dispatchId, int legId, LegTypes legType);
		/// <summary>
		/// Price per litre, litres and total cost are passed as three separate floats, so this
		/// signature does not derive the total from the other two.
		/// </summary>
		void SendFuelReport(int listId, int listVersion, int fuelStationId, float pricePerLitre, float numberOfLitres, float totalCost, int odometer);
		void SendArriveSitePacket(int dispatchId, int legId, MelbeMex.Transport.GenericProtocol.Logistics.Jobs.ArriveTypes arrive, LegTypes legType);

		void SendLunchBreak(bool started, DateTime breakTime);
		void SendNonDrivingWork(bool started, DateTime eventTime);

		void SendJobReadByDriver(int dispatchId);

		void SendLegCompleted(MelbeMex.Transport.GenericProtocol.Logistics.Jobs.ILeg leg);
		void SendTrailerQuery(int trailerId, byte[] esn);
		void SendVehicleUsageReport(bool startUsage, int listVersion, int usageId);

		/// <summary>
		/// Like the other sends it returns nothing, so any list that comes back can arrive only
		/// through the events above.
		/// </summary>
		void SendListRequest(ListId listId);

		void SendLegActionCompleted(MelbeMex.Transport.GenericProtocol.Logistics.Jobs.ICompetedAction completedAction,int dispatchId, int legId);
		void SendCreateNewLeg(MelbeMex.Transport.GenericProtocol.Logistics.Jobs.ILeg leg, int customerId, ListId customerListId);
		void SendCreateNewJobAction(MelbeMex.Transport.GenericProtocol.Logistics.Jobs.IJobAction jobAction, MelbeMex.Transport.GenericProtocol.Logistics.Jobs.ICompletedJobAction completedJobAction);
		/// <summary>
		/// The template and the customer each come with their own ListId, which names the list each
		/// id belongs to.
		/// </summary>
		void SendCreateNewJob(int templateId, ListId templateListId, MelbeMex.Transport.GenericProtocol.Logistics.Jobs.IJob job, List<UnitCreateJobSegment.NewLegInfo> legInfo, int customerId, ListId customerListId);
		void SendCreateNewLegAction(int dispatchId, MelbeMex.Transport.GenericProtocol.Logistics.Jobs.ILegAction legAction, MelbeMex.Transport.GenericProtocol.Logistics.Jobs.ICompetedAction completedLegAction);
		void SendLegActionStatusChanged(MelbeMex.Transport.GenericProtocol.Logistics.Jobs.ILegAction legAction, int dispatchId);
		void SendStartJobTransaction(int dispatchId);
		void SendStopJobTransaction(int dispatchId);
		void SendJobActionCompleted(MelbeMex.Transport.GenericProtocol.Logistics.Jobs.ICompletedJobAction completedAction, int dispatchId);
		void SendJobActionStatusChanged(MelbeMex.Transport.GenericProtocol.Logistics.Jobs.IJobAction jobAction, int dispatchId);
		void SendJobStatusChanged(int dispatchId, JobStatus jobStatus);
		void SendLegStatusChanged(MelbeMex.Transport.GenericProtocol.Logistics.Jobs.ILeg leg);
		void SendUpdateLegInfo(ILeg leg);
		void SendUpdateLegAction(int dispatchId, ILegAction legAction, ICompetedAction completedLegAction);
		/// <summary>
		/// History can be requested for a time window or, in detail, for a single dispatch.
		/// </summary>
		void SendRequestJobHistory(DateTime startTime, DateTime endTime);
		void SendRequestDetailedJobHistory(int dispatchId);
		void SendCreateContainerJobRequest(int customerId, ListId customerList, List<string> containers);
		/// <summary>
		/// A driver's own address entry is added as a full AddressItem but deleted by its id alone.
		/// </summary>
		void NewDriverAddress(AddressItem entry);
		void DeleteDriverAddress(int id);
		void SendPredefinedFunctionResult(PreDefinedFunction.PredefinedFunction id, bool complete, byte[] result);
		
	}
}
