using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using System.Net;
using System.Net.Sockets;

using log4net;

using MelbeMex.Sys.Config;
using MelbeMex.Sys.IO.Network;
using MelbeMex.Sys;
using MelbeMex.Sys.Services;
using MelbeMex.Transport.CE.API;
using MelbeMex.Transport.CE.API.Model;
using MelbeMex.Transport.CE.Core.Security;
using MelbeMex.Transport.GenericProtocol;

using MelbeMex.Transport.CE.Core.M16;

namespace MelbeMex.Transport.CE.Core.ShellApi
{
    /// <summary>
    /// This is a service that serves the shell API for 3rd Pty apps.
    /// It runs a Udp server to manage communications with the App
    /// </summary>
    public class ShellApiService : IService, IVersion, IEnumerable, IDisposable
    {
        private static ILog _log = LogManager.GetLogger(typeof(ShellApiService));

		#region Delegates

		/// <summary>
		/// delegate to deal with start navigation event
		/// </summary>
		public delegate void StartNavigationDelegate(string name, float latitude, float longitude);

		/// <summary>
		/// delegate to deal with start phone call event
		/// </summary>
		public delegate void StartPhoneCallDelegate(string phoneNumber);

		/// <summary>
		/// delegate to deal with send message event
		/// </summary>
		public delegate void SendMessageDelegate(string message);

		#endregion

		#region Events

		/// <summary>
		/// This event is raised when the shell api requests to start a phone call
		/// </summary>
		public event StartPhoneCallDelegate OnStartPhoneCall;

		/// <summary>
		/// This event is raised when the shell api requests to start navigation
		/// </summary>
		public event StartNavigationDelegate OnStartNavigation;

		/// <summary>
		/// This event is raised when the shell api sends a message
		/// </summary>
		public event SendMessageDelegate OnSendMessage;

		#endregion

		#region IService Members
		private string _name;
		private UdpClient _udpClient;
		private UdpMonitor _udpMonitor;
		private SegmentLayerPacketParser _parser;
		private IPhoneModel _phoneModel;
		private IM16Service _m16Model;
		private ProviderCollection _providers = new ProviderCollection();
		private List<IPEndPoint> smsEndPoints = new List<IPEndPoint>();
        private List<IPEndPoint> mdtStateEndPoints = new List<IPEndPoint>();

		#endregion
		#region IDisposable Members

		public void Dispose()
		{
			if (_udpMonitor != null)
			{
				_udpMonitor.Dispose();
				_udpMonitor = null;
			}
			if (_phoneModel != null)
			{
				_phoneModel.OnSmsReadChanged -= new IPhoneModelEvent(PhoneModel_OnSmsChanged);
				_phoneModel.OnSmsUpdated -= new IPhoneModelEvent(PhoneModel_OnSmsChanged);
			}
			if (_m16Model != null)
			{
				_m16Model.OnJobStateChanged -= new JobStateChanged(M16Model_OnJobStateChanged);
			}
		}

		#endregion
		private readonly object _syncLock = new object();


		#region IService Members

		public void AddProvider(IProvider provider)
		{
			_providers.Add(provider);
		}

		/// <summary>
		/// Start up af the shell api service
		/// </summary>
		/// <param name="name"></param>
		/// <param name="configSection"></param>
		public void Initialise(string name, IConfigSection configSection)
		{
			_name = name;

			// get our attributes:
			// get the udp port to run the server on
			int port = configSection["Port", 860];

			// parser for UDP packets
			_parser = new SegmentLayerPacketParser();

			// create our udp listener
			_udpClient = new UdpClient(port);

			// get a udp monitor set up 
			_udpMonitor = new UdpMonitor(_udpClient);
			_udpMonitor.Error += new ErrorDelegate(UdpMonitorError);
			_udpMonitor.Received += new ReceiveDelegate(UdpMonitorReceived);
			// start listening
			_udpMonitor.Start();

			// model for sms status
			_phoneModel = GetModel("Phone") as IPhoneModel;
			if (_phoneModel != null)
			{
				_phoneModel.OnSmsReadChanged += new IPhoneModelEvent(PhoneModel_OnSmsChanged);
				_phoneModel.OnSmsUpdated += new IPhoneModelEvent(PhoneModel_OnSmsChanged);
			}

			InitialiseM16();
		}

		private void InitialiseM16()
		{
			if (_m16Model == null)
			{
				lock (_syncLock)
				{
					if (_m16Model == null)
					{

						// Subscribing for M16 events
						_m16Model = ServicesList.Instance["M16"] as IM16Service;
						if (_m16Model != null)
						{
							_m16Model.OnJobStateChanged += new JobStateChanged(M16Model_OnJobStateChanged);
						}
					}
				}
			}
		}

        private void M16Model_OnJobStateChanged(int currentState)
        {
            CurrentStatePacket packet = new CurrentStatePacket();
            packet.State = MelbeMex.Transport.CE.Core.ShellApi.RequestedState.MDTState;
            packet.Value = currentState.ToString();
            byte[] data = packet.GetBytes();
            _log.DebugFormat("SendMDT {0} stat {1}", packet.State, packet.Value);

            lock (mdtStateEndPoints)
            foreach (IPEndPoint mdtEndPoint in mdtStateEndPoints)
            {
                _udpClient.Send(data, data.Length, mdtEndPoint);
                _log.DebugFormat("Send {0} stat {1} to {2}:{3}", packet.State, packet.Value, mdtEndPoint.Address, mdtEndPoint.Port);
            }
        }

		private void PhoneModel_OnSmsChanged(IPhoneModel phoneModel)
		{			
			//if there is no EndPoint, it doesn't is no need to send any message
			if (smsEndPoints.Count > 0)
			{
				SMSStatePacket packet = new SMSStatePacket();
				packet.HasUnread = phoneModel.UnreadSmsMessages;
				ISummary asSummary = phoneModel as ISummary;
				if (asSummary != null)
				{
					packet.SmsSummary = asSummary.Summary;
				}
				else
				{
					packet.SmsSummary = string.Empty;
				}
				BroadcastSmsState(packet);
			}
		}

		#endregion

        #region IVersion Members

        public string Name
        {
            get { return _name; }
        }

        public string VersionNumber
        {
            get { return string.Format("{0}.{1}", MajorNumber, MinorNumber); }
        }

        public int MajorNumber
        {
            get { return this.GetType().Assembly.GetName().Version.Major; }
        }

        public int MinorNumber
        {
            get { return this.GetType().Assembly.GetName().Version.Minor; }
        }

        public DateTime Date
        {
            get
            {
                string path = this.GetType().Assembly.ManifestModule.FullyQualifiedName;
                System.IO.FileInfo info = new System.IO.FileInfo(path);
                return info.CreationTime;
            }
        }
        #endregion
        #region IEnumerable Members

        public IEnumerator GetEnumerator()
		{
			return _providers.GetEnumerator();
		}

		#endregion

		#region Event handlers
		void UdpMonitorError(object sender, ErrorArgs args)
		{
			_log.Info("error from udpmonitor for ShellAPI");
		}

		void UdpMonitorReceived(object sender, ReceiveArgs args)
		{
			// go through the packet
			try
			{
				if (_log.IsDebugEnabled)
				{
					_log.DebugFormat("Shell API received : {0}", StringHelper.GetBufferHexString(args.Data, true, false));
				}
				_parser.Reset();
				for (int i = 0; i < args.Data.Length; i++)
				{
					// parse the packet bytes
					SegmentLayerPacketParser.AddByteResult result = _parser.AddByte(args.Data[i]);
					switch (result)
					{
						case SegmentLayerPacketParser.AddByteResult.Error:
							{
								string errorMessage = string.Format("Error reading Shell API command: {0}", _parser.LastError);
								_log.Error(errorMessage);

								SendErrorMessage(errorMessage, 0, args.EndPoint);
								break;
							}
						case SegmentLayerPacketParser.AddByteResult.PacketComplete:
							{
								// This is a complete packet, so read it
								SegmentLayer segment = _parser.LastPacket;
								// now reset the parser...and process this packet...
								_parser.Reset();
								_log.InfoFormat("Shell API received command {0} ", segment.Type);
								try
								{
									switch (segment.Type)
									{
										case (int)ShellApiCommandTypes.RequestDeviceInfo:
											// get device info
											RequestDeviceInfo(new RequestDeviceInfoPacket(segment), args.EndPoint);
											break;
										case (int)ShellApiCommandTypes.StartPhoneCall:
											// Start phone call
											StartPhoneCall(new StartPhoneCallPacket(segment), args.EndPoint);
											break;
										case (int)ShellApiCommandTypes.StartNavigation:
											// Start Nav
											StartNavigation(new StartNavigationPacket(segment), args.EndPoint);
											break;
										case (int)ShellApiCommandTypes.RequestState:
											// Get state
											RequestState(new RequestStatePacket(segment), args.EndPoint);
											break;
										case (int)ShellApiCommandTypes.SendMessage:
											// Send message
											SendMessage(new SendMessagePacket(segment), args.EndPoint);
											break;
										case (int)ShellApiCommandTypes.RegisterSmsStateEvent:
											//Register sms state event
											RegisterSmsStateEvent(new RegisterSmsStateEventPacket(segment), args.EndPoint);
											break;
										case (int)ShellApiCommandTypes.SendState:
											// send current state
											SendState(new SendCurrentStatePacket(segment), args.EndPoint);
											break;
										case (int)ShellApiCommandTypes.RequestDriverInfo:
											// get driver info
											RequestDriverInfo(segment.Type, args.EndPoint);
											break;
										case (int)ShellApiCommandTypes.SetScreenBrightness:
											//set screen brightness
											SetScreenBrightness(new SetScreenBrightnessPacket(segment));
											break;
										default:
											{
												string badCommand = string.Format("Unknown Shell API command {0}", segment.Type);
												_log.Error(badCommand);
                                               	SendErrorMessage(badCommand, segment.Type, args.EndPoint);
                                                break;
											}
                                      
									}
								}
								catch (Exception ex)
								{
									// catch any exceptions and be sure to send a NACK back to the res
									_log.Error(ex.Message, ex);
									SendErrorMessage(ex.Message, segment.Type, args.EndPoint);
								}
								break;
							}
					}
				}
			}
			catch (Exception ex)
			{
				_log.Error("Error reading ShellAPI command", ex);
			}
		}

		/// <summary>
		/// Processes a send current state packet
		/// </summary>
		/// <param name="currentState"></param>
		/// <param name="endPoint"></param>
        private void SendState(SendCurrentStatePacket currentState, IPEndPoint endPoint)
        {
            _log.ErrorFormat("SendingMDT State: {0} Value: {1}", currentState.State, currentState.Value);
            if (currentState.State == RequestedState.MDTState)
            {
                try
                {
                    int state = System.Convert.ToInt32(currentState.Value);
					InitialiseM16();
                    if (_m16Model != null)
                    {
                        _m16Model.SendJobStateChanged(state);
                    }
                    else
                    {
                        _log.Debug("Error _m16Model is null");
                    }
                }
                catch (Exception ex)
                {
                    _log.Error("Error reading SendState command. " + ex.Message, ex);
                    SendErrorMessage(ex.Message, currentState.Type, endPoint);
                }
            }
        }

		private void SendErrorMessage(string error, int command, IPEndPoint endPoint)
		{
			_log.ErrorFormat("Sending Error message to 3rd party App for command {0}: {1}", command, error);
			ErrorMessagePacket packet = new ErrorMessagePacket();
			packet.Command = command;
			packet.Message = error;
			byte[] data = packet.GetBytes();
			_udpClient.Send(data, data.Length, endPoint);
		}

		/// <summary>
		/// Send back the device info
		/// </summary>
		/// <param name="packet"></param>
		/// <param name="endPoint"></param>
		private void RequestDeviceInfo(RequestDeviceInfoPacket packet, IPEndPoint endPoint)
		{
			DeviceInfoPacket segment = new DeviceInfoPacket();
			InterfaceCommsService iface = ServicesList.Instance["Mcc"] as InterfaceCommsService;
			segment.FleetId = iface.FleetId;
			segment.VehicleId = iface.VehicleId;
			IStatusModel status = GetModel("Status") as IStatusModel;
			segment.SerialNumber = status.SerialNumber;
			byte[] data = segment.GetBytes();
			_udpClient.Send(data, data.Length, endPoint);
		}

		private void RequestDriverInfo(int segmentType, IPEndPoint endPoint)
		{
			// The driver's PIN goes only to apps on this unit, as the port listens on every interface.
			if (!IPAddress.IsLoopback(endPoint.Address))
			{
				SendErrorMessage("Driver info is given to local apps only", segmentType, endPoint);
				return;
			}

			LoginService login = ServicesList.Instance["LoginService"] as LoginService;
			if (login == null)
			{
				string error = "Error retrieving LoginService";
				_log.Error(error);
				SendErrorMessage(error, segmentType, endPoint);
				return;
			}


			IDriverInfoProvider dip = login.Provider("MccLoginProvider") as IDriverInfoProvider;
			if (dip == null)
			{
				string error = "Error retrieving MccLoginProvider";
				_log.Error(error);
				SendErrorMessage(error, segmentType, endPoint);
				return;
			}


			IDriverInfo driverInfo = dip.GetDriverInfo();

			if (driverInfo == null)
			{
				string warnMessage = "User Not Logged In";
				_log.Info(warnMessage);
				SendErrorMessage(warnMessage, segmentType, endPoint);
				return;
			}

			_log.Debug("Creating DriverInfoPacket");
			_log.Debug(string.Format("Creating DriverInfoPacket - DriverId = {0}, LoginId = {1}, PinNumber = {2}, LastLogin = {3}, DriverName = {4}", driverInfo.DriverId.ToString(), driverInfo.LoginId.ToString(), "****", driverInfo.LastLogin.ToString(), driverInfo.DriverName));

			DriverInfoPacket segment = new DriverInfoPacket();
			segment.DriverId = driverInfo.DriverId;
			segment.LoginId = driverInfo.LoginId;
			segment.PinNumber = driverInfo.PinNumber;
			segment.LastLogin = driverInfo.LastLogin;
			segment.DriverName = driverInfo.DriverName;

			_log.Debug("Get Bytes");
			byte[] data = segment.GetBytes();
			_log.Debug("Packet to send: " + StringHelper.GetBufferHexString(data, true, false));
			_udpClient.Send(data, data.Length, endPoint);
			_log.Debug("Packet sent");
		}

		/// <summary>
		/// Set screen brightness
		/// </summary>
		private void SetScreenBrightness(SetScreenBrightnessPacket packet)
		{
			_log.Info("Setting brightness to " + packet.Brightness.ToString());

			switch (Utility.HardwareType)
			{
				case Utility.HardwareTypes.M7:
					int[] values = new int[]{0, 2, 6, 15, 20, 37, 62, 125, 187, 250}; // 1 to 10
					Utility.Brightness = values[packet.Brightness - 1];
					break;

				case Utility.HardwareTypes.M7R:
					try
					{
						// Send OSD Command byte values 0 - 9 to port 880 at 10.1.2.3
						IPEndPoint endPoint = new IPEndPoint(System.Net.IPAddress.Parse("10.1.2.3"), 880);
						using (UdpClient m7rOsdUdpClient = new UdpClient())
						{
							byte[] data = {0x01, (byte)(packet.Brightness - 1)};
							m7rOsdUdpClient.Send(data, data.Length, endPoint);
							_log.Debug("Sending OSD command to set brigthness to " + packet.Brightness.ToString());
	                        _log.Debug("Packet to send: " + StringHelper.GetBufferHexString(data, true, false));
							m7rOsdUdpClient.Close();
						}
					}
					catch (Exception ex)
					{
						_log.Error("Error sending screen off command via UDP", ex);
					}
					break;
			}
		}

		#region SmsState
		private void BroadcastSmsState(SMSStatePacket packet)
		{
			try
			{
				if (smsEndPoints.Count > 0)
				{
					byte[] data = packet.GetBytes();
					lock (smsEndPoints)
					foreach (IPEndPoint smsEndPoint in smsEndPoints)
					{
						try
						{
							_udpClient.Send(data, data.Length, smsEndPoint);																
						}
						catch (Exception ex1)
						{
							_log.Error("Error BroadcastSmsState. EndPoint: " + smsEndPoint.ToString(), ex1);
						}
					}
				}
			}
			catch (Exception ex)
			{
				_log.Error("Error BroadcastSmsState", ex);
			}
		}

		private void RegisterSmsStateEvent(RegisterSmsStateEventPacket packetRequest,IPEndPoint EndPoint)
		{								
			_log.DebugFormat("RegisterSmsStateEvent Action: {0} EndPoint: {1}", packetRequest.Action, EndPoint.ToString());
			if (packetRequest.Action == RegisterSMSEventAction.Register)
			{
				lock (smsEndPoints)
				if (EndPoint != null)
				{
					bool smsEndPointFound = false;
					foreach (IPEndPoint smsEndPoint in smsEndPoints)
					{
						if (smsEndPoint.Address.Equals(EndPoint.Address) && smsEndPoint.Port == EndPoint.Port)
						{
							smsEndPointFound = true;
							break;
						}
					}
					if (!smsEndPointFound)
					{
						smsEndPoints.Add(EndPoint);
					}
				}
                //now that the is an EndPoint, let's send it the current SMS status.
                {
                    {
                        if (_phoneModel != null)
                        {
                            SMSStatePacket packet = new SMSStatePacket();
                            packet.HasUnread = _phoneModel.UnreadSmsMessages;
                            ISummary asSummary = _phoneModel as ISummary;
                            if (asSummary != null)
                            {
                                packet.SmsSummary = asSummary.Summary;
                            }
                            else
                            {
                                packet.SmsSummary = string.Empty;
                            }
                            byte[] data = packet.GetBytes();
                            try
                            {
                                _udpClient.Send(data, data.Length, EndPoint);
                            }
                            catch (Exception ex1)
                            {
                                _log.Error("Error BroadcastSmsState. EndPoint: " + EndPoint.ToString(), ex1);
                            }
                        }
                    }
                }
			}
			else
			{
				lock (smsEndPoints)
				if (smsEndPoints.Contains(EndPoint))
				{
					smsEndPoints.Remove(EndPoint);
				}
			}
		}
		#endregion

		/// <summary>
		/// Processe a start phone call packet
		/// </summary>
		/// <param name="phonePacket"></param>
		private void StartPhoneCall(StartPhoneCallPacket phonePacket, IPEndPoint endPoint)
		{
			_log.InfoFormat("start phone call to {0}", phonePacket.PhoneNumber);

			// Check that the user is logged in
			if (!IsUserLoggedIn())
			{
				SendErrorMessage("User Not Logged In", phonePacket.Type, endPoint);
				return;
			}

			// can only do if the GPRS thing is up for sure mmm?
			IPhoneModel phoneModel = GetModel("Phone") as IPhoneModel;
			if (!phoneModel.GprsStatus)
			{
				SendErrorMessage("Can't start phone call as no GPRS", phonePacket.Type, endPoint);
				return;
			}

			if (phoneModel.IsOnCall)
			{
				SendErrorMessage("Can't start phone call as on another call", phonePacket.Type, endPoint);
				return;
			}

			// this must be done in the UI thread
			UISafeInvoker.Instance.BeginInvoke(new MethodCallInvoker(SafeStartPhoneCall), new object[] { phonePacket });
		}

		/// <summary>
		/// Process a start navigation packet
		/// </summary>
		/// <param name="navPacket"></param>
		private void StartNavigation(StartNavigationPacket navPacket, IPEndPoint endPoint)
		{
			_log.InfoFormat("start nav to {0} pos {1}, {2}", navPacket.Name, navPacket.Latitude, navPacket.Longitude);

			// Check that the user is logged in
			if (!IsUserLoggedIn())
			{
				SendErrorMessage("User Not Logged In", navPacket.Type, endPoint);
				return;
			}

			// this must be done in the UI thread
			UISafeInvoker.Instance.BeginInvoke(new MethodCallInvoker(SafeStartNavigation), new object[] { navPacket });
		}

		/// <summary>
		/// Process a request state packet
		/// </summary>
		/// <param name="packet"></param>
		private void RequestState(RequestStatePacket packet, IPEndPoint endPoint)
		{
			CurrentStatePacket reply = new CurrentStatePacket();
			reply.State = packet.State;
			switch (packet.State)
			{
				case RequestedState.Ignition:
					IStatusModel status = GetModel("Status") as IStatusModel;
					if (status.Ignition == TriStateStatus.ON)
					{
						reply.Value = "On";
					}
					else
					{
						reply.Value = "Off";
					}
					_log.InfoFormat("received ignition request, sending response {0}", reply.Value);
					break;
				case RequestedState.IsDriverLoggedIn:
					if (IsUserLoggedIn())
					{
						reply.Value = "true";
					}
					else
					{
						reply.Value = "false";
					}
					break;
                case RequestedState.MDTState:
                    RegisterMDTStateEvent(endPoint);
					InitialiseM16();
					if (_m16Model != null)
                    {
                        _m16Model.RequestJobState();
                    }
                    else
                    {
                        _log.Debug("Error _m16Model is null");
                    }
                    return;
				default:
					// log an error here
					_log.ErrorFormat("Shell API Request State command, unknown parameter {0}", packet.State);
					return;
			}
			byte[] data = reply.GetBytes();
            _udpClient.Send(data, data.Length, endPoint);
        }

        private void RegisterMDTStateEvent(IPEndPoint endPoint)
        {
            try
            {
                lock (mdtStateEndPoints)
                if (endPoint != null)
                {
                    bool mdtEndPointFound = false;
                    foreach (IPEndPoint mdtEP in mdtStateEndPoints)
                    {
                        if (mdtEP.Address.Equals(endPoint.Address) && mdtEP.Port == endPoint.Port)
                        {
                            mdtEndPointFound = true;
                            break;
                        }
                    }
                    if (!mdtEndPointFound)
                    {
                        mdtStateEndPoints.Add(endPoint);
                    }
                }
            }
            catch (Exception ex)
            {
                _log.Error("RegisterMDTStateEvent " + ex.Message, ex);
            }
        }

		/// <summary>
		/// Process a send message packet
		/// </summary>
		/// <param name="messagePacket"></param>
		private void SendMessage(SendMessagePacket messagePacket, IPEndPoint endPoint)
		{
			_log.InfoFormat("Send Message {0}", messagePacket.Message);

			// Check that the user is logged in
			if (!IsUserLoggedIn())
			{
				SendErrorMessage("User Not Logged In", messagePacket.Type, endPoint);
				return;
			}

			// this must be done in the UI thread
			UISafeInvoker.Instance.BeginInvoke(new MethodCallInvoker(SafeSendMessage), new object[] { messagePacket });
		}
		#endregion

		/// <summary>
		/// Returns an IModel for a named model
		/// </summary>
		/// <param name="name"></param>
		/// <returns></returns>
		private IModel GetModel(string name)
		{
			IModelList modelList = ServicesList.Instance["Models"] as IModelList;
			return modelList.GetModel(name);
		}

		/// <summary>
		/// Check that the user is logged in
		/// </summary>
		/// <returns></returns>
		private bool IsUserLoggedIn()
		{
			try
			{
				LoginService login = ServicesList.Instance["LoginService"] as LoginService;
				IUser[] users = login.UsersLoggedIn("MccLoginProvider");
				if (users.Length > 0)
				{
					return true;
				}
			}
			catch
			{
			}
			return false;
		}

		#region Invoked from UI thread

		/// <summary>
		/// All these safe methods need to be called via an invoker
		/// </summary>
		/// <param name="arguments"></param>
		private void SafeStartPhoneCall(object[] arguments)
		{
			// bring this app to the foreground
			Win32.ActivateApplication("MelbeMex Shell");
			if (OnStartPhoneCall != null)
			{
				StartPhoneCallPacket packet = (StartPhoneCallPacket)arguments[0];
				OnStartPhoneCall(packet.PhoneNumber);
			}
		}

		/// <summary>
		/// All these safe methods need to be called via an invoker
		/// </summary>
		/// <param name="arguments"></param>
		private void SafeStartNavigation(object[] arguments)
		{
			// bring this app to the foreground
			Win32.ActivateApplication("MelbeMex Shell");
			if (OnStartNavigation != null)
			{
				StartNavigationPacket packet = (StartNavigationPacket)arguments[0];
				OnStartNavigation(packet.Name, packet.Latitude, packet.Longitude);
			}
		}

		/// <summary>
		/// All these safe methods need to be called via an invoker
		/// </summary>
		/// <param name="arguments"></param>
		private void SafeSendMessage(object[] arguments)
		{
			if (OnSendMessage != null)
			{
				SendMessagePacket packet = (SendMessagePacket)arguments[0];
				OnSendMessage(packet.Message);
			}
		}
		#endregion
	}
}
