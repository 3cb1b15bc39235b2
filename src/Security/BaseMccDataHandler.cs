using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using MelbeMex.Sys;
using MelbeMex.Sys.Config;
using MelbeMex.Sys.GPS;
using MelbeMex.Sys.IO;
using MelbeMex.Sys.Services;
using MelbeMex.Sys.Threading;
using MelbeMex.Transport.CE.API;
using MelbeMex.Transport.CE.Core.M16;
using MelbeMex.Transport.GenericProtocol;
using MelbeMex.Transport.GenericProtocol.Logistics;
using MelbeMex.Transport.GenericProtocol.Logistics.Lists;
using static MelbeMex.Transport.GenericProtocol.Logistics.PreDefinedFunction;
using MelbeMex.Transport.GenericProtocol.Logistics.Jobs;
using log4net;
using MelbeMex.Services.Phone;
using MelbeMex.Services.DownloadUpdates;
using IAddressItem = MelbeMex.Transport.GenericProtocol.Logistics.Lists.AddressItem;


namespace MelbeMex.Transport.CE.Core.Security
{
	/// <summary>
	/// An MCC data handler is a higher level class that sits above the packet layer.
	/// It performs the control of the packet layer along with parsing the data packets
	/// and raising an event that is relevat to the data that was received.
	/// </summary>
	public abstract class BaseMccDataHandler : IMccDataHandler, IMccInterface, IProvider, IDisposable, IVersion, IRunnable
	{
		#region Member Variables

		private static ILog _log = LogManager.GetLogger(typeof(BaseMccDataHandler));

		public static readonly string NO_MCC_CONNECTION = "Can't connect to the internet, try again later.";
		public static readonly string FAILED_CACHED_LOGIN = "Your cached login is invalid, please login again.";

		private IStatusModel _statusModel = null;

		private ResponseTimer		_timer = null;
		private GPRMCPosition	_gpsPosition = null;
		private bool					_hasGps = false;
		private LoginStatus				_status;
		private MccDataHandlerLoginStatus _awaitingLoginResponse;

		private int			_channel;
		private string		_name;
		private string		_username;
		private int			_fleetId = 0;
		private int			_vehicleId = 0;
		private int			_mobileId = 0;
		private LoginResponseData _loginData = null;
		private bool		_allowFreeDial = false;
		private bool		_isLoginCacheBeingProcessed = false;
		private int			_keepAliveMilliSeconds;
		private bool		_logoutOnReboot;
		private int			_logoutOnRebootOdometer;

		private InterfaceCommsService _commsService;

		protected readonly string WINCE_DOWNLOAD_PROVIDER_NAME = "WinCE";
		protected readonly string NEC_DOWNLOAD_PROVIDER_NAME = "NEC";
		protected readonly string SHELL_CONFIG_DOWNLOAD_PROVIDER_NAME = "ShellConfig";

		protected readonly string KEEP_ALIVE_COOKIE = "KEEP_ALIVE_COOKIE";
		private readonly string SEND_ASSET_COOKIE = "SEND_ASSET_COOKIE";

		#endregion

		#region Nested types

		public enum MccDataHandlerLoginStatus
		{
			NoLogin = 0,
			LoginStarted = 1,
			AwaitingLoginResponse = 2,
		}

		#endregion

		#region Properties

		protected GPRMCPosition GpsPosition { get { return _gpsPosition; } }
		protected bool HasGps { get { return _hasGps; } }

		protected MccDataHandlerLoginStatus AwaitingLoginResponse
		{
			get { return _awaitingLoginResponse; }
			set { _awaitingLoginResponse = value; }
		}

		protected string UserName
		{
			get { return _username; }
			set { _username = value; }
		}
		protected int FleetId { get { return _fleetId; } }
		protected int VehicleId { get { return _vehicleId; } }
		protected int MobileId { get { return _mobileId; } }
		protected int KeepAliveMilliSeconds { get { return _keepAliveMilliSeconds; } }

		#endregion

		#region Events

		public event MccLogin OnMccLoginStatus;

		public event MccOwnerDataReceived OnPhoneBook;

		public event MccDataReceived OnPreTrip;

		public event MccDataReceived OnPostTrip;

		public event MccDataReceived OnDivisionList;

		public event MccDataReceived OnDelayReasonList;

		public event MccDataReceived OnRejectReasonList;

		public event MccDataReceived OnPalletTypeList;

		public event MccDataReceived OnTrailerList;

		public event MccDataReceived OnVehicleUsageList;

		public event MccDataReceived OnPredefinedMessagesList;

		public event MccDataReceived OnGenericList;

		public event MccOwnerDataReceived OnJob;

		public event MccDataReceived OnLegs;

		public event MccDataReceived OnNewLegIds;

		public event MccDataReceived OnNewJobActionIds;

		public event MccDataReceived OnNewLegActionIds;

		public event MccDeleteJob OnDeleteJob;

		public event MccDeleteLeg OnDeleteLegs;

		public event MccDriverMessage OnDriverMessage;

		public event MccDataReceived OnTrilerQueryReply;

		public event MccOwnerDataReceived OnAddressBook;

		public event MccDataReceived OnPickupQuestions;

		public event MccDataReceived OnDeliveryQuestions;

		public event MccDataReceived OnFuelStations;

		public event MccOwnerDataReceived OnFleetEmailAddress;
				
		public event MccOwnerDataReceived OnDriverEmailAddress;

		public event MccPredefinedFunctionDelegate OnPredefinedFunction;

		public event MccPacketDelegate OnPacketReceived;

		public event AllowFreeDialChanged OnAllowFreeDialChanged;

		public event MccDataHandlerInitialised OnMccDataHandlerInitialised;
		
		public event MccDataReceived OnJobHistory;
		public event MccDataReceived OnJobHistoryDetailed;

		public event MccDataReceived OnJobTemplates;

		public event MccErrorMessage OnErrorMessage;

		public event MccDataReceived OnMassSchemeList;

		public event MccDataReceived OnMultiList;

		#endregion

		#region Abstract methods

		public abstract void Logout(int odometer);

		public abstract void SendTripAnswers(AnsweredQuestions answers, bool preTrip);

		public abstract void SendPhoneCallReport(PhoneCallTypes callType, int callTime, string phoneNumber, string simCardNumber, string smsMessage);

		public abstract void SendFuelReport(int listId, int listVersion, int fuelStationId, float pricePerLitre, float numberOfLitres, float totalCost, int odometer);

		public abstract void MessageRead(int id);

		public abstract void ReplyToMessage(int id, string message);

		public abstract void SendPreDefined(int listId, int version, int id);

		public abstract void SendMessage(string message);

		public abstract void SendEmail(string emailAddress, string message);

		public abstract void SendJobAlertMessage(EMailFlag emailFlag, int dispatchId, int legId, LegTypes legType);

		public abstract void SendArriveSitePacket(int dispatchId, int legId, ArriveTypes arrive, LegTypes legType);

		public abstract void SendLunchBreak(bool started, DateTime breakTime);

		public abstract void SendNonDrivingWork(bool started, DateTime eventTime);

		public abstract void SendLegCompleted(ILeg leg);

		public abstract void SendTrailerQuery(int trailerId, byte[] esn);

		public abstract void NewDriverAddress(IAddressItem entry);

		public abstract void DeleteDriverAddress(int id);

		public abstract void SendVehicleUsageReport(bool startUsage, int listVersion, int usageId);

		public abstract void SendJobReadByDriver(int dispatchId);

		public abstract void SendPredefinedFunctionResult(PredefinedFunction id, bool complete, byte[] result);

		public abstract void SendListRequest( ListId listId );

		public abstract void SendLegActionCompleted(ICompetedAction completedAction, int dispatchId, int legId);

		public abstract void SendCreateNewLeg( ILeg leg, int customerId, ListId customerListId );

		public abstract void SendLegActionStatusChanged(ILegAction legAction, int dispatchId);


		//The interface type of the mcc data handler
		public abstract InterfaceType InterfaceType { get; }
	
		//call back from timer, this will require a packet being sent
		protected abstract void KeepAlive();

		//send asset packet to transport command
		protected abstract void SendAssetPacket();

		protected abstract void CreateLoginPacket(string username, string password, int odometer, bool terminalLogin);
		
		public abstract void RequestDownloadHeader(string name);

		public abstract void RetrieveVerify(string name);

		public abstract void DownloadNextSegment(string name, int segmentNumber);

		/// <summary>
		/// Some message need to be sent before the initial login, so they must use the default channel
		/// this value returns true unless the derived class is overridden
		/// </summary>
		public abstract bool ReceiveOldProtocolPacketsOnDefaultChannel{get;}

		#endregion

		#region Public Methods

		/// <summary>
		/// Parse the incoming data packet
		/// </summary>
		/// <param name="payloadData">the data from the packet</param>
		/// <returns>true if packet type was understood and handled otherwise false</returns>
		public abstract bool ParseDataPacket(byte[] payloadData);
		
		/// <summary>
		/// Called when the other end has received and acknowledged reception of packet we sent
		/// </summary>
		/// <param name="packet">the packet we sent</param>
		/// <returns>true if was the last user packet in train</returns>
		public abstract bool AcknowledgeReceived(IMccPacket packet);

		/// <summary>
		/// Called when the payload is realised it could not be sent to the other end. 
		/// For example may be in the send queue 
		/// </summary>
		/// <param name="packet">the packet we sent</param>
		/// <returns>true if user packet was not splitted.</returns>
		public abstract bool PayloadRetryFail(IMccPacket packet);

		/// <summary>
		/// Request from the packet layer to know if the packet is a keep alive packet.
		/// </summary>
		/// <param name="packet">packet in question</param>
		/// <returns>true if is a keep alive packet</returns>
		public abstract bool IsKeepAlive(IMccPacket packet);

		/// <summary>
		/// Gets the login status.
		/// </summary>
		public LoginStatus Status
		{
			get { return _status; }
			protected set { _status = value; }
		}

		/// <summary>
		/// Gets the login data.
		/// </summary>
		public LoginResponseData LoginData
		{
			get { return _loginData; }
			protected set { _loginData = value; }
		}

		public virtual DateTime LastLoginLogoffGpsTime
		{
			get{return DateTime.MinValue;}
			set{}
		}

		public virtual int LastLoginLogoffTime
		{
			get{return 0;}
			set{}
		}

		public virtual int DriverID
		{
			get{return 0;}
			set{}
		}


		/// <summary>
		/// Login to the mcc
		/// </summary>
		/// <param name="username">username</param>
		/// <param name="password">password</param>
		/// <param name="odometer">odometer</param>
		/// <param name="terminalLogin">true if it is a terminal login</param>
		public void Login(string username, string password, int odometer, bool terminalLogin)
		{
			CommsState state = _commsService.CurrentCommsState;
			switch (state)
			{
				case CommsState.GprsWithQueue:
				case CommsState.None:
					_log.DebugFormat("Comms state {0}, fire NO_CONNECTION event" , state);
					// The third element makes SafeLoginStatusChanged skip the queue check, so the
					// failure is always shown.
					UISafeInvoker.Instance.BeginInvoke(new MethodCallInvoker(SafeLoginStatusChanged), new object[]{false, NO_MCC_CONNECTION, true/*isQueueEmpty*/});
					break;
				case CommsState.Gprs:
				case CommsState.Satellite:
					CreateLoginPacket(username, password, odometer, terminalLogin);
					break;
			}
		}

		/// <summary>
		/// Logout of the system
		/// </summary>
		/// <param name="odometer">Current odometer</param>
		/// <param name="storeValues">store values</param>
		/// <param name="useStoredValues">use stored values</param>
		public virtual	void Logout(int odometer, bool storeValues, bool useStoredValues)
		{
			Logout(odometer);
		}

		
		/// <summary>
		/// Logout of the system on the next reboot. If the MobileId 
		/// has not been set then the Logout is stored.
		/// </summary>
		/// <param name="odometer">Current odometer</param>
		public void LogoutOnReboot(int odometer)
		{
			if (_mobileId == 0)
			{
				_logoutOnReboot = true;
				_logoutOnRebootOdometer = odometer;
			}
			else
			{
				Logout(odometer);
			}
		}

		/// <summary>
		/// Logout of the system on the next reboot. If the MobileId 
		/// has not been set then the Logout is stored.
		/// </summary>
		/// <param name="odometer">Current odometer</param>
		public void LogoutOnReboot(int odometer, bool storeValues, bool useStoredValues)
		{
			if (_mobileId == 0)
			{
				_logoutOnReboot = true;
				_logoutOnRebootOdometer = odometer;
			}
			else
			{
				Logout(odometer, storeValues, useStoredValues);
			}
		}

		
		/// <summary>
		/// Gets whether free dial is allowed
		/// </summary>
		public bool AllowFreeDial
		{
			get { return _allowFreeDial; }
			// The event is raised only when the value actually changes, and it is marshalled to
			// the UI thread. The handler then reads the current field value, not the value at the
			// time of the change.
			protected set
			{
				if (_allowFreeDial != value)
				{
					_allowFreeDial = value;
					UISafeInvoker.Instance.BeginInvoke(new MethodCallInvoker(SafeAllowFreeDialChanged), null); 
				}
			}
		}
		
		#endregion

		#region Job Interface

		/// <summary>
		/// Sends a create new job action packet
		/// </summary>
		/// <param name="jobAction">new job action</param>
		public virtual void SendCreateNewJobAction(IJobAction jobAction, ICompletedJobAction completedJobAction)
		{
		}

		/// <summary>
		/// Sends a create new leg action packet
		/// </summary>
		/// <param name="dispatchId">dispatch id</param>
		/// <param name="legAction">new leg action</param>
		public virtual void SendCreateNewLegAction(int dispatchId, ILegAction legAction, ICompetedAction completedLegAction)
		{
		}

		/// <summary>
		/// Sends a create new job packet
		/// </summary>
		/// <param name="templateId">template id</param>
		/// <param name="templateListId">template list id</param>
		/// <param name="job">new job</param>
		/// <param name="legInfo">new leg info</param>
		/// <param name="customerId">customer id if new job has new customer</param>
		/// <param name="customerListId">customer list id if new job has new customer</param>
		public virtual void SendCreateNewJob(int templateId, ListId templateListId, IJob job, List<UnitCreateJobSegment.NewLegInfo> legInfo, int customerId, ListId customerListId)
		{
		}

		/// <summary>
		/// Sends a start job transaction packet
		/// </summary>
		/// <param name="dispatchId">dispatch id</param>
		public virtual void SendStartJobTransaction(int dispatchId)
		{
		}

		/// <summary>
		/// Sends a stop job transaction packet
		/// </summary>
		/// <param name="dispatchId">dispatch id</param>
		public virtual void SendStopJobTransaction(int dispatchId)
		{
		}

		/// <summary>
		/// Sends a job action status changed packet
		/// </summary>
		/// <param name="jobAction">the job action</param>
		/// <param name="dispatchId">job effected</param>
		public virtual void SendJobActionStatusChanged(IJobAction jobAction, int dispatchId)
		{
		}

		/// <summary>
		/// Sends a job action completed packet
		/// </summary>
		/// <param name="completedAction">the completed job action</param>
		/// <param name="dispatchId">job effected</param>
		public virtual void SendJobActionCompleted(ICompletedJobAction completedAction, int dispatchId)
		{
		}
		
		/// <summary>
		/// Sends a job status changed packet
		/// </summary>
		/// <param name="dispatchId">job effected</param>
		/// <param name="jobStatus">new job status</param>
		public virtual void SendJobStatusChanged(int dispatchId, JobStatus jobStatus)
		{
		}

		/// <summary>
		/// Sends a leg status changed packet
		/// </summary>
		/// <param name="leg">the leg</param>
		public virtual void SendLegStatusChanged(ILeg leg)
		{
		}
		
		/// <summary>
		/// Sends a update leg info packet
		/// </summary>
		/// <param name="leg">the leg</param>
		public virtual void SendUpdateLegInfo(ILeg leg)
		{
		}

		/// <summary>
		/// Sends a update leg action packet
		/// </summary>
		/// <param name="dispatchId">dispatch id</param>
		/// <param name="legAction">the leg action</param>
		/// <param name="completedLegAction">the completed leg action</param>
		public virtual void SendUpdateLegAction(int dispatchId, ILegAction legAction, ICompetedAction completedLegAction)
		{
		}

		/// <summary>
		/// Sends a request job history packet
		/// </summary>
		/// <param name="startTime">start time</param>
		/// <param name="endTime">end time</param>
		public virtual void SendRequestJobHistory(DateTime startTime, DateTime endTime)
		{
		}

		/// <summary>
		/// SendRequestDetailedJobHistory
		/// </summary>
		/// <param name="dispatchId"></param>
		public virtual void SendRequestDetailedJobHistory(int dispatchId)
		{
		}

		/// <summary>
		/// Sends a create container packet
		/// </summary>
		/// <param name="customerId">customer Id</param>
		/// <param name="customerList">customer list</param>
		/// <param name="containers">containers to add</param>
		public virtual void SendCreateContainerJobRequest(int customerId, ListId customerList, List<string> containers)
		{
		}

		#endregion

		#region Cached login

		/// <summary>
		/// True if login cache is being processed
		/// </summary>
		public bool IsLoginCacheBeingProcessed
		{
			get { return _isLoginCacheBeingProcessed; }
			set { _isLoginCacheBeingProcessed = value; }
		}

		/// <summary>
		/// Will send a login packet created from cached login data
		/// </summary>
		/// <param name="username">username</param>
		/// <param name="password">password</param>
		/// <param name="cachedLoginData">cached login data</param>
		public virtual void SendCachedLoginPacket(string username, string password, int odometer, LoginResponseData cachedLoginData, bool allowFreeDial, bool terminalLogin)
		{
			this.LoginData = cachedLoginData;
			_isLoginCacheBeingProcessed = true;
			_allowFreeDial = allowFreeDial;
			CreateLoginPacket(username, password, odometer, terminalLogin);
		}

		/// <summary>
		/// Clear the cached login
		/// </summary>
		public void ClearCachedLogin()
		{
			_awaitingLoginResponse = MccDataHandlerLoginStatus.NoLogin;
			_isLoginCacheBeingProcessed = false;
		}

		/// <summary>
		/// This method goes through the AllowFreeDial property, so a changed value does raise
		/// OnAllowFreeDialChanged. The status is reset to Waiting.
		/// </summary>
		public virtual void ReUseLoginProperties(LoginResponseData loginData, bool allowFreeDial, string userName)
		{
			_loginData = loginData;
			AllowFreeDial = allowFreeDial;
			UserName = userName;
			_status = LoginStatus.Waiting;
		}

		#endregion


		#region IDisposable Members

		/// <summary>
		/// Do not call, as we want to retain active sub-unit models
		/// between instances.
		/// </summary>
		public void Dispose()
		{
		}

		#endregion Members

		#region Private methods

		/// <summary>
		/// Cookies are matched by string value. Any cookie other than the two known ones is
		/// ignored.
		/// </summary>
		private void TimerResponseTimedOut( object cookie, object data )
		{
			if ( cookie.Equals(KEEP_ALIVE_COOKIE))
			{
				KeepAlive();
			}
			else if (cookie.Equals(SEND_ASSET_COOKIE))
			{
				SendAssetPacket();
			}
		}

		/// <summary>
		/// HasGps stays true from the first GPRMC sentence onward. GpsPosition then always holds
		/// the latest sentence received.
		/// </summary>
		private void GPRMCReceived(IGPSProcessed sender, GPRMCPosition position)
		{
			_hasGps = true;
			_gpsPosition = position;
		}

		/// <summary>
		/// Build the asset packet
		/// </summary>
		/// <param name="writer">writer</param>
		protected void BuildAssetPacket(ByteStreamWriter writer)
		{
			writer.WriteByte((byte)(_statusModel.CustomerBuild.BuildMajor));
			writer.WriteByte((byte)(_statusModel.CustomerBuild.BuildMinor));
			writer.WriteASCIIStringDelimited(_statusModel.CustomerBuild.BuildName, -1, 0x12);

			writer.WriteByte((byte)(_statusModel.MapDllBuild.BuildMajor));
			writer.WriteByte((byte)(_statusModel.MapDllBuild.BuildMinor));
			writer.WriteByte((byte)(_statusModel.MapDataBuild.BuildMajor));
			writer.WriteByte((byte)(_statusModel.MapDataBuild.BuildMinor));
			writer.WriteASCIIStringDelimited(_statusModel.MapDataBuild.BuildName, -1, 0x12);

			// Every listed assembly always adds exactly two bytes, even when it cannot be loaded.
			// This keeps the field count fixed for the receiver.
			WriteAssemblyVersionNumber(writer, "MelbeMex.Transport.CE.Shell.exe");
			WriteAssemblyVersionNumber(writer, "MelbeMex.Transport.CE.API.dll");
			WriteAssemblyVersionNumber(writer, "MelbeMex.Transport.CE.Core.dll");
			WriteAssemblyVersionNumber(writer, "MelbeMex.Transport.CE.Core.UI.dll");
			WriteAssemblyVersionNumber(writer, "MelbeMex.Transport.CE.Gui.dll");
			WriteAssemblyVersionNumber(writer, "MelbeMex.Transport.CE.IAP.dll");
			WriteAssemblyVersionNumber(writer, "MelbeMex.Transport.CE.Jobs.dll");
			WriteAssemblyVersionNumber(writer, "MelbeMex.Transport.CE.Map.dll");
			WriteAssemblyVersionNumber(writer, "MelbeMex.Transport.CE.PreTrip.dll");
			WriteAssemblyVersionNumber(writer, "MelbeMex.Transport.CE.Resources.dll");
			WriteAssemblyVersionNumber(writer, "MelbeMex.Transport.CE.Screen.dll");
			WriteAssemblyVersionNumber(writer, "MelbeMex.Transport.CE.Route.dll");
			WriteAssemblyVersionNumber(writer, "MelbeMex.Transport.CE.WebService.dll");
			WriteAssemblyVersionNumber(writer, "MelbeMex.Sys.dll");
			WriteAssemblyVersionNumber(writer, "MelbeMex.Services.Phone.dll");
			WriteAssemblyVersionNumber(writer, "MelbeMex.Services.DownloadUpdates.dll");
			WriteAssemblyVersionNumber(writer, "MelbeMex.Transport.Platform.CE.dll");

			writer.WriteByte((byte)(Environment.OSVersion.Version.Major));
			writer.WriteByte((byte)(Environment.OSVersion.Version.Minor));

			// Only drive C: is reported. If it is not found, both sizes are sent as 0.
			DriveInfo[] info = DriveInfo.GetDrives();
			int totalSize = 0, freeSize = 0;
			foreach (DriveInfo driveInfo in info)
			{
				if (driveInfo.Name.Equals("C:\\"))
				{
					// Sizes are sent as whole megabytes, with the remainder dropped. For example,
					// 2147483648 bytes becomes 2048, and 1572863 bytes becomes 1.
					totalSize = (int)(driveInfo.TotalSize / (1024 * 1024));
					freeSize = (int)(driveInfo.AvailableFreeSpace / (1024 * 1024));
				}
			}

			writer.Write4ByteInteger(totalSize);
			writer.Write4ByteInteger(freeSize);
			writer.Write2ByteInteger(0);
			// Battery is sent in tenths. For example, 12.6 becomes 126. Any fraction beyond the
			// first decimal is truncated.
			writer.Write4ByteInteger((int)(_statusModel.Battery * 10));
		}

		
		/// <summary>
		/// Write the assemly information to the writer
		/// </summary>
		/// <param name="writer">the writer</param>
		/// <param name="assemblyName">the assembly filename</param>
		private void WriteAssemblyVersionNumber(ByteStreamWriter writer, string assemblyName)
		{
			try
			{
				string name = SatelliteFile.ResolveFileName( assemblyName );
				Assembly ass = Assembly.LoadFrom(name);
				writer.WriteByte((byte)ass.GetName().Version.Major);
				writer.WriteByte((byte)ass.GetName().Version.Minor);

				_log.DebugFormat("{0} = {1}.{2}", assemblyName, ass.GetName().Version.Major, ass.GetName().Version.Minor);
			}
			catch (Exception)
			{
				writer.WriteByte(0);	//major
				writer.WriteByte(0);	//minor

				_log.ErrorFormat("can't find assembly {0}", assemblyName);
			}
		}

		/// <summary>
		/// Fire a login status event
		/// </summary>
		/// <param name="obj">was logged on, message and optional queue flag</param>
		protected void SafeLoginStatusChanged(object[] obj)
		{
			bool login = (bool)obj[0];

			string message = null;
			// Message may be null
			if (obj[1] != null)
			{
				message = obj[1].ToString();
			}

			bool isMoreLoginLogoutPacketsInQueue = false;
			// With only two elements and a message other than NO_MCC_CONNECTION, the event is held
			// back while login or logout packets are still queued. The status is then reported
			// only for the last of them.
			if (obj.Length < 3 && !NO_MCC_CONNECTION.Equals(message))
			{
				isMoreLoginLogoutPacketsInQueue = _commsService.IsMoreLoginLogoutPacketsInQueue;
			}
			
			if ((OnMccLoginStatus != null) && (false == isMoreLoginLogoutPacketsInQueue))
			{
				OnMccLoginStatus(login, message);
			}
		}
		
		/// <summary>
		/// Fire a PhoneBookChanged event
		/// </summary>
		/// <param name="obj">phone book and packet result</param>
		protected void SafePhoneBookChanged(object[] obj)
		{
			if (OnPhoneBook != null)
			{
				OnPhoneBook(obj[0], (int)obj[1]);
			}
		}
		
		protected void SafePreTrip(object[] obj)
		{
			if (OnPreTrip != null)
			{
				OnPreTrip(obj[0]);
			}
		}
		
		protected void SafePostTrip(object[] obj)
		{
			if (OnPostTrip != null)
			{
				OnPostTrip(obj[0]);
			}
		}
		
		/// <summary>
		/// Fire a OnDivisionList event
		/// </summary>
		/// <param name="obj">divisions</param>
		protected void SafeDivisionChanged(object[] obj)
		{
			if (OnDivisionList != null)
			{
				OnDivisionList(obj[0]);
			}
		}
		
		/// <summary>
		/// Fire a OnDelayReasonList event
		/// </summary>
		/// <param name="obj">delay reasons</param>
		protected void SafeDelayReasonChanged(object[] obj)
		{
			if (OnDelayReasonList != null)
			{
				OnDelayReasonList(obj[0]);
			}
		}
		
		/// <summary>
		/// Fire a OnRejectReasonList event
		/// </summary>
		/// <param name="obj">refuse reasons</param>
		protected void SafeRejectReasonChanged(object[] obj)
		{
			if (OnRejectReasonList != null)
			{
				OnRejectReasonList(obj[0]);
			}
		}
		
		/// <summary>
		/// Fire a OnPalletTypeList event
		/// </summary>
		/// <param name="obj">pallet types</param>
		protected void SafePalletTypeChanged(object[] obj)
		{
			if (OnPalletTypeList != null)
			{
				OnPalletTypeList(obj[0]);
			}
		}

		
		/// <summary>
		/// Fire a OnTrailerList event
		/// </summary>
		/// <param name="obj">trailers</param>
		protected void SafeTrailerChanged(object[] obj)
		{
			if (OnTrailerList != null)
			{
				OnTrailerList(obj[0]);
			}
		}

		
		/// <summary>
		/// Fire a OnVehicleUsageList event
		/// </summary>
		/// <param name="obj">vehicle usages</param>
		protected void SafeVehicleUsageChanged(object[] obj)
		{
			if (OnVehicleUsageList != null)
			{
				OnVehicleUsageList(obj[0]);
			}
		}

		/// <summary>
		/// Fire a OnPredefinedMessagesList event
		/// </summary>
		/// <param name="obj">messages</param>
		protected void SafePreDefinedMessagesChanged(object[] obj)
		{
			if (OnPredefinedMessagesList != null)
			{
				OnPredefinedMessagesList(obj[0]);
			}
		}
		
		protected void SafeGenericListChanged(object[] obj)
		{
			if (OnGenericList != null)
			{
				OnGenericList(obj[0]);
			}
		}

		protected void SafeJobTemplateChanged(object[] obj)
		{
			if (OnJobTemplates != null)
			{
				OnJobTemplates( obj[0] );
			}
		}
			
		
		/// <summary>
		/// Fire a OnJob event
		/// </summary>
		/// <param name="obj">job and packet result</param>
		protected void SafeJob(object[] obj)
		{
			if (OnJob != null)
			{
				OnJob(obj[0], (int)obj[1]);
			}
		}
		
		/// <summary>
		/// Fire a OnLegs event
		/// </summary>
		/// <param name="obj">legs</param>
		protected void SafeLegs(object[] obj)
		{
			if (OnLegs != null)
			{
				OnLegs(obj[0]);
			}
		}
		
		/// <summary>
		/// Fire a OnNewLegIds event
		/// </summary>
		/// <param name="obj">legs</param>
		protected void SafeNewLegIds(object[] obj)
		{
			if (OnNewLegIds != null)
			{
				OnNewLegIds(obj[0]);
			}
		}
		
		/// <summary>
		/// Fire a OnNewJobActionIds event
		/// </summary>
		/// <param name="obj">legs</param>
		protected void SafeNewJobActionIds(object[] obj)
		{
			if (OnNewJobActionIds != null)
			{
				OnNewJobActionIds(obj[0]);
			}
		}
		
		/// <summary>
		/// Fire a OnNewLegActionIds event
		/// </summary>
		/// <param name="obj">legs</param>
		protected void SafeNewLegActionIds(object[] obj)
		{
			if (OnNewLegActionIds != null)
			{
				OnNewLegActionIds(obj[0]);
			}
		}
		
		/// <summary>
		/// Fire a OnDeleteJob event
		/// </summary>
		/// <param name="obj">dispatch id and legs</param>
		protected void SafeDeleteJob(object[] obj)
		{
			if (OnDeleteJob != null)
			{
				OnDeleteJob((int)obj[0], (string)obj[1]);
			}
		}
		
		/// <summary>
		/// Fire a OnDeleteLegs event
		/// </summary>
		/// <param name="obj">dispatch id and legs</param>
		protected void SafeDeleteLeg(object[] obj)
		{
			if (OnDeleteLegs != null)
			{
				OnDeleteLegs((int)obj[0], (List<int>)obj[1], (string)obj[2]);
			}
		}
		
		/// <summary>
		/// Fire a OnDriverMessage event
		/// </summary>
		/// <param name="obj">message</param>
		protected void SafeDriverMessage(object[] obj)
		{
			// A nine-element array is the full message format. Any other length uses only the
			// first three elements, and blanks the rest as zeros, empty strings and
			// DateTime.MinValue.
			if (OnDriverMessage != null)
			{
				if (obj.Length == 9)
				{
					OnDriverMessage((int)obj[0], obj[1].ToString(), (bool)obj[2], obj[3].ToString(),
										obj[4].ToString(), obj[5].ToString(), (double)obj[6], (double)obj[7], (DateTime)obj[8]);
				}
				else
				{
					// Support old format messages.
					OnDriverMessage((int)obj[0], obj[1].ToString(), (bool)obj[2], string.Empty,
										string.Empty, string.Empty, 0.0, 0.0, DateTime.MinValue);
				}
			}
		}

		/// <summary>
		/// Fire an OnTrilerQueryReply event
		/// </summary>
		/// <param name="obj">TriagerQueryResult</param>
		protected void SafeTrailerQueryReply(object[] obj)
		{
			if (OnTrilerQueryReply != null)
			{
				OnTrilerQueryReply(obj[0]);
			}
		}

		/// <summary>
		/// Fire a OnPickupQuestions event
		/// </summary>
		/// <param name="obj">pickup questions</param>
		protected void SafePickupQuestions(object[] obj)
		{
			if (OnPickupQuestions != null)
			{
				OnPickupQuestions(obj[0]);
			}
		}
		
		/// <summary>
		/// Fire a OnDeliveryQuestions event
		/// </summary>
		/// <param name="obj">delivery questions</param>
		protected void SafeDeliveryQuestions(object[] obj)
		{
			if (OnDeliveryQuestions != null)
			{
				OnDeliveryQuestions(obj[0]);
			}
		}
		
		protected void SafeAddressBookChanged(object[] obj)
		{
			if (OnAddressBook != null)
			{
				OnAddressBook(obj[0], (int)obj[1]);
			}
		}

		protected void SafeFuelStations(object[] obj)
		{
			if (OnFuelStations != null)
			{
				OnFuelStations(obj[0]);
			}
		}
		
		protected void SafeFleetEmailChanged(object[] obj)
		{
			if (OnFleetEmailAddress != null)
			{
				OnFleetEmailAddress(obj[0], (int)obj[1]);
			}
		}

		protected void SafeDriverEmailChanged(object[] obj)
		{
			if (OnDriverEmailAddress != null)
			{
				OnDriverEmailAddress(obj[0], (int)obj[1]);
			}
		}


		protected void SafePredefinedFunction(object[] obj)
		{
			if (OnPredefinedFunction != null)
			{
				PredefinedFunction function = (PredefinedFunction)obj[0];
				bool start = (bool)obj[1];
				byte[] parameters = (byte[])obj[2];
				OnPredefinedFunction( function, start, parameters );
			}
		}
		
		protected void SafePacketReceived(object[] obj)
		{
			if (OnPacketReceived!=null)
			{
				OnPacketReceived((DateTime)obj[0], (MCCPacketType) obj[1]);
			}
		}

		protected void SafeAllowFreeDialChanged(object[] obj)
		{
			if (OnAllowFreeDialChanged != null)
			{
				OnAllowFreeDialChanged(_allowFreeDial);
			}
		}

		/// <summary>
		/// Fire a OnJobHistory event
		/// </summary>
		/// <param name="obj">job history</param>
		protected void SafeJobHistory(object[] obj)
		{
			if (OnJobHistory != null)
			{
				OnJobHistory(obj[0]);
			}

		}

		protected void SafeJobHistoryDetailed(object[] obj)
		{
			if (OnJobHistoryDetailed != null)
			{
				OnJobHistoryDetailed(obj[0]);
			}
		}

		/// <summary>
		/// Fires on MccError packet received
		/// </summary>
		/// <param name="obj">result</param>
		protected void SafeErrorMessage(object[] obj)
		{
			if (OnErrorMessage != null)
			{
				OnErrorMessage((LogisticsErrorCodes)obj[0], (string)obj[1],(byte[])obj[2]);
			}
		}

		protected void SafeMassSchemeList(object[] obj)
		{
			if (OnMassSchemeList != null)
			{
				OnMassSchemeList(obj[0]);
			}
		}

		protected void SafeMultiList(object[] obj)
		{
			if (OnMultiList != null)
			{
				OnMultiList(obj[0]);
			}
		}

		/// <summary>
		/// Set the packet timer
		/// </summary>
		/// <param name="time">time, in milliseconds</param>
		protected void SetTimer(int time, object cookie)
		{
			_timer.SetTimer(cookie, null, time);
		}
		
		/// <summary>
		/// Convert a lattitude/longitude value
		/// </summary>
		/// <param name="uiLatLon">input lat/lon value</param>
		/// <returns>lat/lon value</returns>
		protected double ConvLatLon(uint uiLatLon)
		{
			uint uiValue = 0;
			double dLatLon = 0;
			bool bNegative = false;

			if((uiLatLon & 0x10000000) == 0x10000000)
			{
				uiValue = uiLatLon - 0x10000000;
				bNegative = true;
			}
			else
			{
				uiValue = uiLatLon;
			}
			dLatLon = Convert.ToDouble(uiValue) / 600000;
			if(bNegative)
			{
				dLatLon *= -1;
			}
			return dLatLon;
		}
		
		/// <summary>
		/// Convert a lattitude/longitude value
		/// </summary>
		/// <param name="dLatLon">input lat/lon value</param>
		/// <returns>lat/lon value</returns>
		protected uint ConvLatLon(double dLatLon)
		{
			uint uiValue = 0;

			if(dLatLon < 0)
			{
				uiValue = Convert.ToUInt32((dLatLon * -1) * 600000);
				uiValue += 0x10000000;
			}
			else
			{
				uiValue = Convert.ToUInt32(dLatLon * 600000);
			}
			return uiValue;
		}

		
		/// <summary>
		/// Check the current firmware and config versions and request an update package if necessary
		/// </summary>
		/// <param name="firmwareMajor">Current inTouch firmware major version</param>
		/// <param name="firmwareMinor">Current inTouch firmware minor version</param>
		protected void CheckForUpdates(int firmwareMajor, int firmwareMinor, int necFirmwareMajor, int necFirmwareMinor)
		{
			CheckForUpdates(firmwareMajor, firmwareMinor, necFirmwareMajor, necFirmwareMinor, -1, -1 );
		}

		/// <summary>
		/// Compares the required versions with the ones the status model reports, in a fixed order:
		/// WinCE firmware first, then shell config, then NEC. Each branch that finds a difference
		/// returns after its request, so one call asks for at most one download. A later call can
		/// then pick up the next difference. Nothing happens until Run has loaded the status model.
		/// </summary>
		protected void CheckForUpdates(int firmwareMajor, int firmwareMinor, int necFirmwareMajor, int necFirmwareMinor, int shellConfigMajor, int shellConfigMinor)
		{
			_log.DebugFormat("CheckForUpdates WinCE required {0}.{1}, NEC required {2}.{3}, Config required {4}.{5}", firmwareMajor, firmwareMinor, necFirmwareMajor, necFirmwareMinor, shellConfigMajor, shellConfigMinor );	
			
			if (_statusModel != null)
			{		
				_log.DebugFormat("CheckForUpdates WinCE current {0}.{1}, NEC current {2}.{3}, Config current {4}.{5}",  
					_statusModel.CustomerBuild.BuildMajor, _statusModel.CustomerBuild.BuildMinor, _statusModel.NecVersionMajor, _statusModel.NecVersionMinor, 
					_statusModel.ShellConfigVersionMajor, _statusModel.ShellConfigVersionMinor);

				//we store these values as 0 if not supported. This is to support MccDataHandlers that can not receive config and NEC updates
				if (firmwareMajor != 0||firmwareMinor != 0)
				{
					//check if we need a new firmware download request
					if ((firmwareMajor != _statusModel.CustomerBuild.BuildMajor) || (firmwareMinor != _statusModel.CustomerBuild.BuildMinor))
					{
						CheckDownloadRequest(WINCE_DOWNLOAD_PROVIDER_NAME);
						return;
					}
				}
			
				//check if we need a new config download request
				if (shellConfigMajor > 0 || shellConfigMinor >= 0)
				{					
					if ((shellConfigMajor != _statusModel.ShellConfigVersionMajor) ||
						(shellConfigMinor != _statusModel.ShellConfigVersionMinor))
						{						
							CheckDownloadRequest(SHELL_CONFIG_DOWNLOAD_PROVIDER_NAME);
							return;
						}
				}

				//check if we need a new NEC download request
				if (necFirmwareMajor != 0||necFirmwareMinor != 0)
				{									
					if ((necFirmwareMajor != _statusModel.NecVersionMajor) ||
						(necFirmwareMinor != _statusModel.NecVersionMinor))
						{
							CheckDownloadRequest(NEC_DOWNLOAD_PROVIDER_NAME);	
						}
				}
			}
		}

		/// <summary>
		/// Checks a download find and if it is waiting send a header request to the transport command
		/// </summary>
		/// <param name="name">name of downlaod file</param>
		private void CheckDownloadRequest(string name)
		{
			IDownloadUpdateService downloadService = ServicesList.Instance["DownloadUpdates"] as IDownloadUpdateService;
			if (downloadService != null)
			{
				IDownloadUpdateProvider provider = downloadService[name];
				if(provider!=null)
				{
					//only a waiting download file should be requesed
					if (provider.State == DownloadUpdateState.Waiting)
					{				
						RequestDownloadHeader(name);
					}
					else
					{
						_log.DebugFormat("{0} download update provider state is {1}, don't request header", provider.Name,provider.State);
					}
				}
				else
				{
					_log.DebugFormat("{0} provider does not exist", name);	
				}
			}
			else
			{
				_log.Debug("downloadService does not exist");
			}
		}

		/// <summary>
		/// Send a message to the MCC
		/// </summary>
		/// <param name="data">the data</param>
		protected void SendMessageToMcc(byte[] data, MCCPacketType packetType, bool oldProtocol)
		{
			OnSendMessageToMcc(data, _channel, packetType, oldProtocol);

			if(packetType == MCCPacketType.DataLoginPacket)
			{
				this.Status = LoginStatus.Requested;
				UISafeInvoker.Instance.BeginInvoke(new MethodCallInvoker(SafeLoginStatusChanged), new object[]{true, null, true/*isQueueEmpty*/});
			}
		}

		/// <summary>
		/// Write a 2 byte unsigned integer to the byte stream writer
		/// </summary>
		/// <param name="writer">the writer</param>
		/// <param name="value">the value</param>
		protected void Write2ByteUInteger(ByteStreamWriter writer, ushort value)
		{
			byte[] temp = BitConverter.GetBytes(value);
			writer.WriteByte(temp.Length > 0 ? temp[0] : (byte)0);
			writer.WriteByte(temp.Length > 1 ? temp[1] : (byte)0);						
		}

		/// <summary>
		/// Read a 2 byte unsigned integer from the stream reader
		/// </summary>
		/// <param name="reader">the reader</param>
		/// <returns>unsigned integer</returns>
		protected ushort Read2ByteUInterger(ByteStreamReader reader)
		{
			uint value = 0;
			byte[] tempArray = reader.ReadBytes(2);
			value = tempArray[1];
			value = value << 8;
			value += tempArray[0];
			return (ushort)value;
		}

		/// <summary>
		/// Login packet has been received by other end
		/// </summary>
		protected void LoginPacketAcked()
		{
			_commsService.PackedAcked();	
		}

		/// <summary>
		/// Resend last packet request
		/// </summary>
		protected void Resend()
		{
			_commsService.ResendLaskPacket();
		}

		protected bool IsDownloadingSplitPacket
		{
			get { return _commsService.IsDownloadingSplitPacket; }
		}

		/// <summary>
		/// Requires a "Models" service to be registered before this is called.
		/// </summary>
		protected IModel GetModel( string name )
		{
			IModelList modelList = ServicesList.Instance["Models"] as IModelList;
			return modelList.GetModel( name );
		}

		
		/// <summary>
		/// Handles the VideoTransportViewPositions function inside the handler itself. It answers
		/// with a fresh asset packet and then reports completion with a single result byte of 1.
		/// Every other function is left to outside subscribers.
		/// </summary>
		private void PredefinedFunctionStarted(PredefinedFunction function, bool start, byte[] parameters)
		{
			if (function == PredefinedFunction.VideoTransportViewPositions)
			{
				SendAssetPacket();
				SendPredefinedFunctionResult(function, true, new byte[]{1});
			}
		}
		
		/// <summary>
		/// Event received when keep alive packet timer is changed
		/// </summary>
		/// <param name="seconds">number of seconds</param>
		private void KeepAliveSecondsChanged(int seconds)
		{
			_keepAliveMilliSeconds = seconds * 1000;
		}

		#endregion

		#region IMccDataHandler Members

		/// <summary>
		/// Get/set the channel number
		/// </summary>
		public int Channel
		{
			get { return _channel; }
			set { _channel = value; }
		}

		/// <summary>
		/// Set the response timer. This is how the data handler builds in time outs
		/// </summary>
		/// <param name="timer"></param>
		public void SetResponseTimer( ResponseTimer timer )
		{
			// Each call adds one more handler to the timer's event.
			_timer = timer;
			_timer.ResponseTimedOut += new ResponseTimer.ResponseTimerEvent(TimerResponseTimedOut);
		}

		/// <summary>
		/// All ids are stored before anything else runs, so that a replayed logout uses the new
		/// ids.
		/// </summary>
		public void UpdateFleetAndVehicle(int fleetId, int vehicleId, int mobileId, bool mobileIdFirstInitialised)
		{
			bool changed = false;
			if (_fleetId != fleetId || _vehicleId != vehicleId || _mobileId != mobileId)
			{
				changed = true;
			}
			_log.DebugFormat("Changed = {0}, fireEvent = {1}, _mobileId = {2}, mobileId = {3}", changed, mobileIdFirstInitialised, _mobileId, mobileId);
			_fleetId = fleetId;
			_vehicleId = vehicleId;
			_mobileId = mobileId;
			
			// The following steps run only when one of the three ids has changed. They clear any
			// cached login, send a stored logout, and restart the timers: keep-alive after 2
			// seconds and the asset packet after 30 seconds. Setting the same ids again does none
			// of this.
			if (changed)
			{
				ClearCachedLogin();
				if (_logoutOnReboot)
				{
					_logoutOnReboot = false;
					Logout(_logoutOnRebootOdometer);
				}

				SetTimer(2000, KEEP_ALIVE_COOKIE );
				SetTimer(30000, SEND_ASSET_COOKIE);
			}

			// The initialised event depends only on the caller's flag, not on whether the ids
			// changed.
			if (mobileIdFirstInitialised)
			{
				if (OnMccDataHandlerInitialised != null)
				{
					_log.Debug("Fire Mcc Data Handler Event");
					OnMccDataHandlerInitialised();
				}
			}
		}
		
		/// <summary>
		/// Send Packet to Mcc Event
		/// </summary>
		public event SendMessageToMcc OnSendMessageToMcc;

		#endregion

		#region IProvider Members

		public string Name
		{
			get	{ return _name; }
		}

		public string Description
		{
			get	{ return string.Format("interface for {0}", _name); }
		}

		/// <summary>
		/// Initialise the data handler
		/// </summary>
		/// <param name="name"></param>
		/// <param name="configSection"></param>
		public virtual void Initialise( string name, Sys.Config.IConfigSection configSection)
		{
			_name = name;

			_channel = configSection["Channel", -1];
			_hasGps = false;
			_status = LoginStatus.Requested;
			_allowFreeDial = false;
			_keepAliveMilliSeconds = 60000;
			ClearCachedLogin();

			OnPredefinedFunction += new MccPredefinedFunctionDelegate(PredefinedFunctionStarted);
		}

		#endregion

		#region IVersion Members

		public string VersionNumber { get { return string.Format("{0}.{1}", MajorNumber, MinorNumber); } }

		/// <summary>
		/// Major and minor numbers come from the derived type's assembly.
		/// </summary>
		public int MajorNumber { get { return GetType().Assembly.GetName().Version.Major; } }
		
		public int MinorNumber { get { return GetType().Assembly.GetName().Version.Minor; } }
		
		/// <summary>
		/// Reports the creation time of the file holding the concrete handler's assembly, not this
		/// base assembly.
		/// </summary>
		public DateTime Date
		{
			get 
			{ 
				// We know that the file that contains this type is a file on disk
				// and not a piped stream, meaning that this will get us the path and name of the file.
				// With that information, we can build a FileInfo object, which can give us the 
				// creation time of the file.
				string fileName = GetType().Assembly.ManifestModule.FullyQualifiedName;
				FileInfo info = new FileInfo(fileName);
				return info.CreationTime;
			}
		}

		#endregion

		#region IRunnable Members

		/// <summary>
		/// Collects services from ServicesList. Login, logging out and update checks rely on the
		/// comms service and status model assigned here. A missing M16 or GPS service is tolerated,
		/// which leaves the keep-alive at its default and HasGps false.
		/// </summary>
		public void Run()
		{
			_commsService = ServicesList.Instance["Mcc"] as InterfaceCommsService;

			IM16Service m16Service = ServicesList.Instance["M16"] as IM16Service;
			if (m16Service != null)
			{
				m16Service.OnKeepAliveChanged += new KeepAliveChanged(KeepAliveSecondsChanged);
			}

			IGPSService gpsService = ServicesList.Instance["GPS"] as IGPSService;
			if (gpsService != null)
			{
				gpsService.Processed.GPRMCReceived += new GPSValueChanged(GPRMCReceived);
			}

			// Listen for download updates.
			IDownloadUpdateService updateService = ServicesList.Instance["DownloadUpdates"] as IDownloadUpdateService;
			if (updateService != null)
			{
				IDownloadUpdateProvider provider;
				// The provider lookup or hook-up may throw when a provider is absent. Each
				// provider therefore has its own try block, so one missing provider does not stop
				// the others from being wired.
				try
				{
					// Get firmware provider
					provider = updateService[WINCE_DOWNLOAD_PROVIDER_NAME];

					provider.OnDownloadSegment += new DownloadSegment(DownloadNextSegment);
					provider.OnRetrieveVerify += new VerifyDownload(RetrieveVerify);
				}
				catch 
				{
					_log.Error("No WinCE download update provider on the download service");
				}

				try
				{
					// Get NEC provider
					provider = updateService[NEC_DOWNLOAD_PROVIDER_NAME];

					provider.OnDownloadSegment += new DownloadSegment(DownloadNextSegment);
					provider.OnRetrieveVerify += new VerifyDownload(RetrieveVerify);
				}
				catch 
				{
					_log.Error("No NEC download update provider on the download service");
				}
				
				try
				{
					// Get shell config provider
					provider = updateService[SHELL_CONFIG_DOWNLOAD_PROVIDER_NAME];

					provider.OnDownloadSegment += new DownloadSegment(DownloadNextSegment);
					provider.OnRetrieveVerify += new VerifyDownload(RetrieveVerify);
				}
				catch 
				{
					_log.Error("No Shell Config download update provider on the download service");
				}
			}

			// Get the status model.
			_statusModel = GetModel( "Status" ) as IStatusModel;
		}

		#endregion
	}
}
