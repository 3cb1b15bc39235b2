namespace MelbeMex.Transport.CE.Core.M16
{
	using System;
	using System.Collections;
	using System.Collections.Generic;
	using System.Text;
	using System.Threading;
	using log4net;
	using MelbeMex.Sys.Config;
	using MelbeMex.Sys.IO;
	using MelbeMex.Sys.IO.Serial;
	using MelbeMex.Sys.Loader;
	using MelbeMex.Sys.Services;
	using MelbeMex.Transport.CE.API;
	using MelbeMex.Transport.CE.Core.Services;

	/// <summary>
	/// Speaks to the M16 unit in IDPGeneralPacket frames over the stream its "Stream" section
	/// configures (retried every 10 seconds until it can be made). Each request method sends one
	/// frame; each frame the unit sends is acknowledged with an IDPACKPacket, then raised as its event
	/// (logged at Info) on the receiving thread. Payloads: integers 4 bytes high byte first; flags,
	/// outputs and enum values 1 byte; times 4-byte seconds since 1970 UTC; text ASCII ended by CR
	/// (0x0D), as the IMEI in the satellite status; lists repeat to the end of the payload. A
	/// request has no payload unless noted; the unit answers with a frame of the same type.
	/// </summary>
	public class M16Service : ServiceBase, IRunnable, IM16Service
	{
		private static readonly ILog _log = LogManager.GetLogger(typeof(M16Service));
		private const byte CR = 0x0D;
		private static readonly DateTime Epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

		private IConfigSection _streamSection;
		private ISerialIOFactory _factory;
		private ISerialIO _stream;
		private Timer _timer;
		private bool _running;
		private readonly object _txLock = new object();
		private readonly IDPPacketParser _parser = new IDPPacketParser();
		private readonly MCC_Iridium_Protocols _iridium = new MCC_Iridium_Protocols();

		private int _unitId;
		private int _fleetId;
		private int _major;
		private int _minor;
		private SatelliteStatusData _satelliteStatus = new SatelliteStatusData();
		private WatchListStatus _watchList;
		private DateTime _lastPacketSent;
		private DateTime _lastAckReceived;
		private DateTime _lastNonAckReceived;
		private byte _lastPacketType;

		public event Error OnError;
		public event SimCardNumber OnSimCardNumber;
		public event MDTServerAddress OnMDTServerAddress;
		public event MDTUnitID OnMDTUnitID;
		public event EngineDataUpdated OnEngineData;
		public event ListenerAddress OnListenerAddress;
		public event M16VersionNumber OnM16VersionNumber;
		public event NetworkNameDelegate OnNetworkName;
		public event SerialNumberDelegate OnSerialNumber;
		public event ImeiDelegate OnImei;
		public event IgnitionDelegate OnIgnitionChanged;
		public event M16CommsUpdate OnM16CommsUpdate;
		public event CurrentTrailersDelegate OnNewTrailerList;
		public event TrailerChanged OnTrailerChanged;
		public event KeepAliveChanged OnKeepAliveChanged;
		public event MassDeclarationMade OnMassDeclarationMade;
		public event SatelliteStatusUpdate OnSatellilteStateChange;
		public event SatelliteMccDataTxdResult OnSatelliteMCCPacketTxdResult;
		public event SatelliteMccDataRxd OnSatelliteMCCPacketRxd;
		public event MDTRulesChanged OnMdtRulesChanged;
		public event DriverPointsVersionChanged OnDriverPointVersionChanged;
		public event DriverPointsRuleBroken OnDriverPointsRuleBroken;
		public event DriverPointsServerRuleBroken OnDriverPointsServerRuleBroken;
		public event SpeedLimitRequired OnSpeedLimitRequired;
		public event ArrivedDepartWaypoint OnArriveDepart;
		public event InterfaceChannelsChanged OnInterfaceChannelsChanged;
		public event WatchListChanged OnWatchListChanged;
		public event RequestFatigue OnRequestFatigue;
		public event JobStateChanged OnJobStateChanged;
		public event M16LoginStateChanged OnM16LoginStateChanged;
		public event InputStatusChanged OnInputStatusChanged;
		public event RetroBreaksChanged OnRetroBreaksChanged;
		public event TrackingFlagsChanged OnTrackingFlagsChanged;

		public int UnitID { get { return _unitId; } }
		public int FleetID { get { return _fleetId; } }
		public int Major { get { return _major; } }
		public int Minor { get { return _minor; } }
		public SatelliteStatusData GetSatelliteStatusData { get { return _satelliteStatus; } }
		public WatchListStatus IsOnWatchList { get { return _watchList; } }

		public override void Initialise(string name, IConfigSection configSection)
		{
			base.Initialise(name, configSection);
			_streamSection = configSection.GetConfigSection("Stream");
			_factory = TypeHelper.CreateConfiguredInstance(_streamSection, "ClassName") as ISerialIOFactory;
			CreateStream();
		}

		/// <summary>
		/// Asks the unit for its state once every service has subscribed (and again whenever the
		/// stream is made later).
		/// </summary>
		public void Run()
		{
			_running = true;
			if (_stream != null)
				RequestUnitState();
		}

		private void RequestUnitState()
		{
			SendFleetUnitIdRequest();
			SendMdtServerRequest();
			SendRevisonRequest();
			Send(IDPGeneralPacket.IDP_TYPE_MCC_ADDRESS_CHANNELS);
			Send(IDPGeneralPacket.IDP_TYPE_KEEP_ALIVE_UPDATE);
			Send(IDPGeneralPacket.WATCHLIST);
			SendSatelliteCheckStatus();
		}

		private void CreateStream()
		{
			try
			{
				ISerialIO stream = _factory.Create(_streamSection, this);
				stream.RxHandler = new SerialIORxHandler(M16Rx);
				stream.ErrorHandler = new SerialIOErrorHandler(M16SerialIOError);
				_stream = stream;
				if (_running)
					RequestUnitState();
			}
			catch (Exception ex)
			{
				_log.ErrorFormat("Error creating the M16 stream, will try again in 10 seconds. {0}", ex.Message);
				_timer = new Timer(RetryCreateStream, null, 10000, Timeout.Infinite);
			}
		}

		private void RetryCreateStream(object state)
		{
			_timer.Dispose();
			CreateStream();
		}

		public override void Dispose()
		{
			if (_timer != null)
				_timer.Dispose();
			ISerialIO stream = _stream;
			_stream = null;
			if (stream != null)
				stream.Dispose();
			base.Dispose();
		}

		#region requests

		// 0x6C: login 1, driver id 4, driver name text, auto shut down 1, m16LoginLogoutType 1
		public void MccUserLogin(bool login, int driverId, string driverName, bool autoShutDown, m16LoginLogoutType logoutType)
		{
			Send(IDPGeneralPacket.IDP_PACKETTYPE_MCC_LOGIN, login, driverId, driverName, autoShutDown, (byte)logoutType);
		}

		public void SendShutDownAfterLogout() { Send(IDPGeneralPacket.IDP_TYPE_POWER_OFF); }
		public void SendEngineDataRequest() { Send(IDPGeneralPacket.IDP_PACKETTYPE_ENGINE_DATA); }
		public void SendFleetUnitIdRequest() { Send(IDPGeneralPacket.IDP_TYPE_FLEET_UNITID); }
		public void SendMdtServerRequest() { Send(IDPGeneralPacket.IDP_TYPE_MDTSERVER_ADRESS); }
		public void SendListenerRequest() { Send(IDPGeneralPacket.IDP_TYPE_LISTENER_ADRESS); }
		// 'R': REVISION_FW_VERSION 1
		public void SendRevisonRequest() { Send(IDPGeneralPacket.IDP_TYPE_REVISION, IDPGeneralPacket.REVISION_FW_VERSION); }
		// 'A' (GPRS request): what is asked, 1 byte: 'N' network name, 'S' serial number, 'I' IMEI, 'C' SIM card number
		public void SendNetworkRequest() { Send(IDPGeneralPacket.IDP_PACKETTYPE_GPRS_REQUEST, (byte)'N'); }
		public void SendSerialNumberRequest() { Send(IDPGeneralPacket.IDP_PACKETTYPE_GPRS_REQUEST, (byte)'S'); }
		public void SendImeiRequest() { Send(IDPGeneralPacket.IDP_PACKETTYPE_GPRS_REQUEST, (byte)'I'); }
		public void SendSimCardNumberRequest() { Send(IDPGeneralPacket.IDP_PACKETTYPE_GPRS_REQUEST, (byte)'C'); }
		// 'S' asks for the ignition and the inputs together; the reply raises both events
		public void SendIgnitionRequest() { Send(IDPGeneralPacket.IDP_PACKETTYPE_STATUS); }
		public void SendInputStatusRequest() { Send(IDPGeneralPacket.IDP_PACKETTYPE_STATUS); }

		/// <summary>
		/// Reports the link to the unit; frames are written at once, so nothing waits in a queue.
		/// </summary>
		public void SendCommsRequest()
		{
			Raise("OnM16CommsUpdate", OnM16CommsUpdate, _lastPacketSent, _lastAckReceived, _lastNonAckReceived, (M16PacketType)_lastPacketType, 0);
		}

		public void SendTrailerRequest() { Send(IDPGeneralPacket.IDP_TYPE_TRAILER_LIST); }
		// 'm': MassDeclarationData.Payload
		public void SendMassDeclaration(MassDeclarationData data) { Send(IDPGeneralPacket.IDP_TYPE_MASS_DECLARATION, data.Payload); }
		// 'K': MCC_Iridium_Protocols.EncodeToArray
		public void SendSatelliteTxdDataPacket(MCC_Iridium_Protocols.Iridium_MCC_Packet mccSatellitePacket)
		{
			Send(IDPGeneralPacket.IDP_TYPE_SAT_DATA_PACKET_MO, _iridium.EncodeToArray(mccSatellitePacket));
		}
		public void SendSatelliteCheckStatus() { Send(IDPGeneralPacket.IDP_TYPE_SAT_STATUS_PACKET); }
		public void SendSatelliteRxdDataPacketRead() { Send(IDPGeneralPacket.IDP_TYPE_SAT_DATA_PACKET_MT); }
		// 'J': MTMSN 4 (a 'J' with no payload reads)
		public void SendSatelliteRxdDataPacketClear(int MTMSN) { Send(IDPGeneralPacket.IDP_TYPE_SAT_DATA_PACKET_MT, MTMSN); }
		public void RequestMdtRules() { Send(IDPGeneralPacket.DRIVER_POINTS_MDT_RULES); }
		public void RequestDriverPointsGroupId() { Send(IDPGeneralPacket.DRIVER_POINTS_RULES_VERSION); }
		// 0x9c: rule id 4, points 4, output1 1, output2 1, sequence number 4
		public void SendMdtRuleBroken(int id, int points, int output1, int output2, int sequenceNumber)
		{
			Send(IDPGeneralPacket.DRIVER_POINTS_RULE_BROKEN, id, points, (byte)output1, (byte)output2, sequenceNumber);
		}
		// 0xa0: output1 1, output2 1, sequence number 4
		public void SendServerRuleBroken(int output1, int output2, int sequenceNumber)
		{
			Send(IDPGeneralPacket.DRIVER_POINTS_SERVER_RULE_BROKEN_DRIVE_OUTPUT, (byte)output1, (byte)output2, sequenceNumber);
		}
		// 0x9e: speed limit 4
		public void SendSpeedLimit(int speedLimit) { Send(IDPGeneralPacket.DRIVER_POINTS_SPEED_LIMIT_CHANGED, speedLimit); }
		// 'F': FatigueSubCommnad 1 (DriverStartsBreak followed by the break time 4)
		public void SendFatigueCommand(FatigueSubCommnad subCommand) { Send(IDPGeneralPacket.FATIGUE, (byte)subCommand); }
		public void SendFatigueStartBreak(DateTime breakTimeUtc) { Send(IDPGeneralPacket.FATIGUE, (byte)FatigueSubCommnad.DriverStartsBreak, breakTimeUtc); }
		public void RequestJobState() { Send(IDPGeneralPacket.IDP_PACKETTYPE_MDT_STATE); }
		// 's': job state 4
		public void SendJobStateChanged(int value) { Send(IDPGeneralPacket.IDP_PACKETTYPE_MDT_STATE, value); }
		// 'r': MdtStatusReportType 1
		public void SendMDTStatusReport(MdtStatusReportType reportType) { Send(IDPGeneralPacket.IDP_PACKETTYPE_MDT_STATUS_REPORT, (byte)reportType); }
		// 'N': reason code 1, input number 1
		public void SendStatusReport(byte reasonCode, byte inputNumber) { Send(IDPGeneralPacket.IDP_PACKETTYPE_STATUS_REPORT, reasonCode, inputNumber); }
		// 0x99 (M16PacketType.GEN_OUTPUT): output with its state 1
		public void SetOutputState(byte outputWithState) { Send((byte)M16PacketType.GEN_OUTPUT, outputWithState); }
		public void RequestM16LoginState() { Send(IDPGeneralPacket.IDP_PACKETTYPE_MCC_LOGIN_FROM_M16); }
		// 'b': speed on break 4, speed starting a break 4, minimum stationary time 4
		public void SendRetroBreakInfo(int speedOnBreak, int speedStartingBreak, int minStationaryTime)
		{
			Send(IDPGeneralPacket.RETRO_BREAK, speedOnBreak, speedStartingBreak, minStationaryTime);
		}
		// '@': number of stationary periods 4
		public void SendRetorBreakAck(int numberOfStationaryPeriods) { Send(IDPGeneralPacket.RETRO_BREAK_ACK, numberOfStationaryPeriods); }
		// 0xa1: output 1
		public void SendSetOutputFor5Seconds(int output) { Send(IDPGeneralPacket.SET_OUTPUT_FOR_5_SECONDS, (byte)output); }
		public void RequestTrackingFlags() { Send(IDPGeneralPacket.TRACKING_FLAGS); }
		public void RequestRecalibrate() { Send(IDPGeneralPacket.RECALIBRATE); }

		/// <summary>
		/// Sends one frame whose payload is the values in order: byte 1 byte, bool 1 byte (1 for
		/// true), int 4 bytes, DateTime 4-byte seconds since 1970, string text ended by CR, byte[] as
		/// it is.
		/// </summary>
		private void Send(byte type, params object[] values)
		{
			ByteStreamWriter writer = new ByteStreamWriter();
			foreach (object value in values)
			{
				if (value is byte) writer.WriteByte((byte)value);
				else if (value is bool) writer.WriteByte((bool)value ? (byte)1 : (byte)0);
				else if (value is int) writer.Write4ByteInteger((int)value);
				else if (value is DateTime) writer.Write4ByteInteger((int)((DateTime)value - Epoch).TotalSeconds);
				else if (value is string) writer.WriteASCIIStringDelimited((string)value, -1, CR);
				else writer.WriteByteArray((byte[])value);
			}
			Write(new IDPGeneralPacket(type, writer.ToByteArray()).Encode());
			_lastPacketSent = DateTime.Now;
			_lastPacketType = type;
		}

		/// <summary>
		/// Failures, including a stream not made yet, are logged and not thrown, as the printer does.
		/// </summary>
		private void Write(byte[] bytes)
		{
			lock (_txLock)
			{
				try
				{
					_stream.TxBytes(bytes);
				}
				catch (Exception ex)
				{
					_log.Error("Error sending to the M16", ex);
				}
			}
		}

		#endregion

		#region received frames

		private void M16SerialIOError(ISerialIO sender, Exception ex)
		{
			RaiseError("IO Error reading M16 data: " + ex.Message);
		}

		private void M16Rx(ISerialIO sender, byte[] data)
		{
			foreach (byte b in data)
			{
				IDPPacketParser.AddByteResult result = _parser.AddByte(b);
				if (result == IDPPacketParser.AddByteResult.PacketReady)
					Received(_parser.LastPacket);
				else if (result == IDPPacketParser.AddByteResult.Error)
					RaiseError("Bad frame from the M16: " + _parser.LastError);
			}
		}

		private void Received(IDPGeneralPacket packet)
		{
			if (packet.PacketType == IDPGeneralPacket.IDP_ACK)
			{
				_lastAckReceived = DateTime.Now;
				return;
			}
			_lastNonAckReceived = DateTime.Now;
			Write(new IDPACKPacket().Encode());
			try
			{
				Handle(packet.PacketType, packet.Payload ?? new byte[0]);
			}
			catch (Exception ex)
			{
				_log.Error(string.Format("Unable to handle M16 frame 0x{0:X2}", packet.PacketType), ex);
				RaiseError(string.Format("Unable to handle M16 frame 0x{0:X2}: {1}", packet.PacketType, (ex.InnerException ?? ex).Message));
			}
		}

		private void Handle(byte type, byte[] payload)
		{
			ByteStreamReader reader = new ByteStreamReader(payload);
			switch (type)
			{
				case IDPGeneralPacket.IDP_PACKETTYPE_ENGINE_DATA: // the engine report as EngineData.Parse reads it for the unit's revision
					EngineData engineData = new EngineData(_major, _minor);
					engineData.Parse(payload);
					Raise("OnEngineData", OnEngineData, engineData);
					break;
				case IDPGeneralPacket.IDP_TYPE_FLEET_UNITID: // fleet id 4, unit id 4
					_fleetId = reader.Read4ByteInteger();
					_unitId = reader.Read4ByteInteger();
					Raise("OnMDTUnitID", OnMDTUnitID, _unitId);
					break;
				case IDPGeneralPacket.IDP_TYPE_MDTSERVER_ADRESS: // "address:port" text
					Raise("OnMDTServerAddress", OnMDTServerAddress, Utility.IPEndPointParse(Text(reader)));
					break;
				case IDPGeneralPacket.IDP_TYPE_LISTENER_ADRESS: // "address:port" text
					Raise("OnListenerAddress", OnListenerAddress, Utility.IPEndPointParse(Text(reader)));
					break;
				case IDPGeneralPacket.IDP_TYPE_REVISION: // REVISION_FW_VERSION 1, major 1, minor 1
					reader.ReadByte();
					_major = reader.ReadByte();
					_minor = reader.ReadByte();
					Raise("OnM16VersionNumber", OnM16VersionNumber, _major, _minor);
					break;
				case IDPGeneralPacket.IDP_PACKETTYPE_GPRS_REQUEST: // what is answered 1 ('N', 'S', 'I', 'C' as asked), text
					byte what = reader.ReadByte();
					string text = Text(reader);
					if (what == 'N') Raise("OnNetworkName", OnNetworkName, text);
					else if (what == 'S') Raise("OnSerialNumber", OnSerialNumber, text);
					else if (what == 'I') Raise("OnImei", OnImei, text);
					else if (what == 'C') Raise("OnSimCardNumber", OnSimCardNumber, text);
					break;
				case IDPGeneralPacket.IDP_PACKETTYPE_STATUS: // ignition 1, inputs 1 (bit 0 is input 1 ... bit 3 input 4)
					Raise("OnIgnitionChanged", OnIgnitionChanged, reader.ReadByte() != 0);
					int inputs = reader.ReadByte();
					Raise("OnInputStatusChanged", OnInputStatusChanged, (inputs & 1) != 0, (inputs & 2) != 0, (inputs & 4) != 0, (inputs & 8) != 0);
					break;
				case IDPGeneralPacket.IDP_TYPE_MCC_ADDRESS_CHANNELS: // per interface: InterfaceType 1, channel 1
					Dictionary<InterfaceType, int> channels = new Dictionary<InterfaceType, int>();
					while (reader.RemainingLength > 0)
						channels[(InterfaceType)reader.ReadByte()] = reader.ReadByte();
					Raise("OnInterfaceChannelsChanged", OnInterfaceChannelsChanged, channels);
					break;
				case IDPGeneralPacket.IDP_TYPE_KEEP_ALIVE_UPDATE: // seconds 4
					Raise("OnKeepAliveChanged", OnKeepAliveChanged, reader.Read4ByteInteger());
					break;
				case IDPGeneralPacket.IDP_TYPE_TRAILER_LIST: // per trailer: its text
					List<string> trailers = new List<string>();
					while (reader.RemainingLength > 0)
						trailers.Add(Text(reader));
					Raise("OnNewTrailerList", OnNewTrailerList, trailers);
					break;
				case IDPGeneralPacket.IDP_TYPE_TRAILER_HITCH: // trailer text, odometer 4
				case IDPGeneralPacket.IDP_TYPE_TRAILER_DEHITCH:
					Raise("OnTrailerChanged", OnTrailerChanged, type == IDPGeneralPacket.IDP_TYPE_TRAILER_HITCH, Text(reader), reader.Read4ByteInteger());
					break;
				case IDPGeneralPacket.IDP_TYPE_MASS_DECLARATION: // ScaleType 1, vehicle category 1, total mass 4, per axle group: mass 4, SectionType 1 (masses in hundredths of a tonne, as MassDeclarationData)
					MassDeclarationData.ScaleType scales = (MassDeclarationData.ScaleType)reader.ReadByte();
					int category = reader.ReadByte();
					double mass = reader.Read4ByteInteger() / 100.0;
					List<MassDeclarationData.AxleGroupMass> groups = new List<MassDeclarationData.AxleGroupMass>();
					while (reader.RemainingLength > 0)
					{
						MassDeclarationData.AxleGroupMass group = new MassDeclarationData.AxleGroupMass();
						group.MassAxleGroup = reader.Read4ByteInteger() / 100.0;
						group.AxleGroupType = (MassDeclarationData.SectionType)reader.ReadByte();
						groups.Add(group);
					}
					Raise("OnMassDeclarationMade", OnMassDeclarationMade, scales, mass, category, groups);
					break;
				case IDPGeneralPacket.IDP_TYPE_ARRIVE_DEPART: // arrived 1, waypoint id 4, flags 1
					Raise("OnArriveDepart", OnArriveDepart, reader.ReadByte() != 0, reader.Read4ByteInteger(), (int)reader.ReadByte());
					break;
				case IDPGeneralPacket.IDP_TYPE_SAT_STATUS_PACKET: // as SatelliteStatusData.Decode reads it
					SatelliteStatusData status = new SatelliteStatusData();
					status.Decode(payload);
					_satelliteStatus = status;
					Raise("OnSatellilteStateChange", OnSatellilteStateChange, status);
					break;
				case IDPGeneralPacket.IDP_TYPE_SAT_DATA_MO_RESULT: // sent 1, sequence number 1 (the Iridium packet's)
					Raise("OnSatelliteMCCPacketTxdResult", OnSatelliteMCCPacketTxdResult, reader.ReadByte() != 0, (int)reader.ReadByte());
					break;
				case IDPGeneralPacket.IDP_TYPE_SAT_DATA_PACKET_MT: // as MCC_Iridium_Protocols.DecodeToObject reads it
					Raise("OnSatelliteMCCPacketRxd", OnSatelliteMCCPacketRxd, _iridium.DecodeToObject(payload));
					break;
				case IDPGeneralPacket.DRIVER_POINTS_MDT_RULES: // per rule: id 4, points 4, output1 1, output2 1
					List<MDTRule> rules = new List<MDTRule>();
					while (reader.RemainingLength > 0)
					{
						MDTRule rule = new MDTRule();
						rule.Id = reader.Read4ByteInteger();
						rule.Points = reader.Read4ByteInteger();
						rule.Output1 = reader.ReadByte();
						rule.Output2 = reader.ReadByte();
						rules.Add(rule);
					}
					Raise("OnMdtRulesChanged", OnMdtRulesChanged, rules);
					break;
				case IDPGeneralPacket.DRIVER_POINTS_RULES_VERSION: // group id 4, major 1, minor 1
					Raise("OnDriverPointVersionChanged", OnDriverPointVersionChanged, reader.Read4ByteInteger(), (int)reader.ReadByte(), (int)reader.ReadByte());
					break;
				case IDPGeneralPacket.DRIVER_POINTS_RULE_BROKEN: // rule id 4, points 4
					Raise("OnDriverPointsRuleBroken", OnDriverPointsRuleBroken, reader.Read4ByteInteger(), reader.Read4ByteInteger());
					break;
				case IDPGeneralPacket.DRIVER_POINTS_SERVER_RULE_BROKEN: // rule id 4, points 4, GPS time 4, location text, output1 1, output2 1
					Raise("OnDriverPointsServerRuleBroken", OnDriverPointsServerRuleBroken, reader.Read4ByteInteger(), reader.Read4ByteInteger(),
						Epoch.AddSeconds(reader.Read4ByteInteger()), Text(reader), (int)reader.ReadByte(), (int)reader.ReadByte());
					break;
				case IDPGeneralPacket.DRIVER_POINTS_REQUEST_SPEED_LIMIT: // required 1
					Raise("OnSpeedLimitRequired", OnSpeedLimitRequired, reader.ReadByte() != 0);
					break;
				case IDPGeneralPacket.FATIGUE: // FatigueSubCommnad 1; the unit asks only RequestFatigue
					if (reader.ReadByte() == (byte)FatigueSubCommnad.RequestFatigue)
						Raise("OnRequestFatigue", OnRequestFatigue);
					break;
				case IDPGeneralPacket.WATCHLIST: // WatchListStatus 1
					_watchList = (WatchListStatus)reader.ReadByte();
					Raise("OnWatchListChanged", OnWatchListChanged, _watchList);
					break;
				case IDPGeneralPacket.RETRO_BREAK: // per break: start time 4, end time 4 (0 while it has not ended)
					List<RetroBreak> breaks = new List<RetroBreak>();
					while (reader.RemainingLength > 0)
					{
						RetroBreak retroBreak = new RetroBreak();
						retroBreak.StartTime = Epoch.AddSeconds(reader.Read4ByteInteger());
						int end = reader.Read4ByteInteger();
						if (end != 0)
							retroBreak.EndTime = Epoch.AddSeconds(end);
						breaks.Add(retroBreak);
					}
					Raise("OnRetroBreaksChanged", OnRetroBreaksChanged, breaks);
					break;
				case IDPGeneralPacket.TRACKING_FLAGS: // flags 1 (bit 0 DisablePhoneCallOnIgnitionOn)
					TrackingFlags flags = new TrackingFlags();
					flags.DisablePhoneCallOnIgnitionOn = (reader.ReadByte() & 1) != 0;
					Raise("OnTrackingFlagsChanged", OnTrackingFlagsChanged, flags);
					break;
				case IDPGeneralPacket.IDP_PACKETTYPE_MDT_STATE: // job state 4
					Raise("OnJobStateChanged", OnJobStateChanged, reader.Read4ByteInteger());
					break;
				case IDPGeneralPacket.IDP_PACKETTYPE_MCC_LOGIN_FROM_M16: // driver user id 4, driver pin 4, M16LoginType 1
					Raise("OnM16LoginStateChanged", OnM16LoginStateChanged, reader.Read4ByteInteger(), reader.Read4ByteInteger(), (M16LoginType)reader.ReadByte());
					break;
				default:
					_log.WarnFormat("M16 frame 0x{0:X2} with {1} bytes not handled", type, payload.Length);
					break;
			}
		}

		private static string Text(ByteStreamReader reader)
		{
			return reader.ReadASCIIStringDelimited(-1, CR);
		}

		/// <summary>
		/// Logs the event with its values, then raises it.
		/// </summary>
		private void Raise(string name, Delegate handler, params object[] values)
		{
			if (_log.IsInfoEnabled)
			{
				string[] texts = new string[values.Length];
				for (int i = 0; i < values.Length; i++)
					texts[i] = Describe(values[i]);
				_log.InfoFormat("M16 {0}({1})", name, string.Join(", ", texts));
			}
			if (handler != null)
				handler.DynamicInvoke(values);
		}

		private void RaiseError(string message)
		{
			_log.Error(message);
			Error handler = OnError;
			if (handler != null)
				handler(message);
		}

		private static string Describe(object value)
		{
			SatelliteStatusData status = value as SatelliteStatusData;
			MCC_Iridium_Protocols.Iridium_MCC_Packet packet = value as MCC_Iridium_Protocols.Iridium_MCC_Packet;
			if (status != null)
				return string.Format("{0} signal {1}, MO waiting {2}, MT waiting {3}, IMEI {4}", status.modemState, status.signalStrength,
					status.mccDataTxdInSatelliteBuffer, status.mccDataRxdInSatelliteBuffer, status.IMEI);
			if (packet != null)
				return string.Format("{0} on channel {1}, part {2} of {3}, {4} bytes", packet.cMessageType, packet.Channel,
					packet.IridiPacketNo, packet.IridiPacketTotal, packet.Payload.Length);
			if (value is EngineData)
				value = ((EngineData)value).EngineInfo;
			IEnumerable list = value as IEnumerable;
			if (list == null || value is string)
				return Convert.ToString(value);
			StringBuilder text = new StringBuilder("[");
			foreach (object item in list)
				text.Append(text.Length > 1 ? ", " : "").Append(Describe(item));
			return text.Append("]").ToString();
		}

		#endregion
	}
}
