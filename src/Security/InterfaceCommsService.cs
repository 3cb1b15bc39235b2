using System;
using System.Collections.Generic;
using System.Windows.Forms;
using MelbeMex.Sys.Services;
using MelbeMex.Sys.Config;
using MelbeMex.Sys.Threading;
using System.Xml;
using MelbeMex.Transport.CE.Core.M16;
using MelbeMex.Transport.GenericProtocol;
using MelbeMex.Transport.CE.API;
using System.IO;
using log4net;
using System.Net;
using static MelbeMex.Transport.CE.Core.M16.MCC_Iridium_Protocols;
using MelbeMex.Transport.CE.Core.MCC;
using MelbeMex.Transport.CE.Core.IO;
using MelbeMex.Transport.GenericProtocol.Logistics;
using MelbeMex.Sys.IO;

namespace MelbeMex.Transport.CE.Core.Security
{
    public class InterfaceCommsService : IService, IRunnable
    {
        private ResponseTimer _timer;
        private const string VS_IDS_FILE = "MobileIds.dat";
        private readonly string RESEND_COOKIE = "RESEND_COOKIE";
        private readonly string RESEND_SATELLITE_COOKIE = "RESEND_SATELLITE_COOKIE";
        private readonly string CLEAR_MCC_AND_RESEND_COOKIE = "CLEAR_MCC_AND_RESEND_COOKIE";
        private static ILog _log = LogManager.GetLogger(typeof(InterfaceCommsService));

        private int _fleetId;
        private int _vehicleId;
        private int _mobileId;
        private int _lastMobileIdToUseUntilInitialised;

        private string _mccAddress;

        private MccCommunicator _mccGprs;

        private bool _satelliteModemUsed;
        private Queue<Packet> _queuedPackets;
        private Queue<MelbeMex.Transport.CE.Core.M16.MCC_Iridium_Protocols.Iridium_MCC_Packet> _queuedSatelliteIridiumPackets;
        private Queue<Packet> _queuedSatellitePackets;
        private List<MCCPacketType> _packetTypesSatellite;
        private int _packetSatelliteMaxSize;
        private IM16Service _m16;
        private int _satelliteMccSequenceID = -1;

        private bool _gprsActiveStatus;

        private MemoryStream _receivedSatelliteData;

        private ProviderCollection _providers = new ProviderCollection();
        private string _name = "InterfaceCommsService";
        private IConfigSection _preconfiguredMccData;
        private TriStateStatus _satelliteStatus;

        public IMccDataHandler DataHandler
        {
            get
            {
                return _providers["MccDataHandler"] as IMccDataHandler;
            }
        }

        public event MccPacketDelegate OnPacketSent;
        public event MccPacketDelegate OnPacketReceived;
        public delegate void AckReveivedDelegate(DateTime time);
        public event AckReveivedDelegate OnAckReceived;
        public delegate void MccQueueSizeDelegate(int size);
        public event MccQueueSizeDelegate OnQueueSizeChanged;
        public event MccQueueSizeDelegate OnQueueSatelliteSizeChanged;
        public event MccQueueSizeDelegate OnQueueSatelliteIridiumSizeChanged;
        public delegate void MccInitData();
        public event MccInitData InitDataChanged;

        public int FleetId
        {
            get { return _fleetId; }
        }

        public int VehicleId
        {
            get { return _vehicleId; }
        }

        public string MccAddress
        {
            get { return _mccAddress; }
        }

        public int MobileId
        {
            get { return _mobileId; }
        }

        public bool IsSatelliteModemUsed
        {
            get
            {
                return _satelliteModemUsed;
            }
        }

        public CommsState CurrentCommsState
        {
            get
            {
                var result = CommsState.None;
                if (_gprsActiveStatus)
                {
                    // The queue count is read under its lock, because sends and acknowledgements
                    // change it from other threads.
                    lock (_queuedPackets)
                    {
                        if (_queuedPackets.Count == 0)
                            result = CommsState.Gprs;
                        else
                            result = CommsState.GprsWithQueue;
                    }
                }
                else
                {
                    if (_satelliteModemUsed)
                    {
                        result = CommsState.Satellite;
                    }
                }

                return result;
            }
        }

        public bool IsMoreLoginLogoutPacketsInQueue
        {
            get
            {
                bool result = false;
                lock (_queuedPackets)
                {
                    foreach (var packet in _queuedPackets)
                    {
                        if (packet.PacketType == MCCPacketType.Login ||
                            packet.PacketType == MCCPacketType.Logout)
                            result = true;
                    }
                }
                return result;
            }
        }

        public bool IsDownloadingSplitPacket
        {
            get { return _mccGprs.IsDownloadingSplitPacket; }
        }

        public void Dispose()
        {
            foreach (IProvider provider in _providers)
            {
                IDisposable disposable = provider as IDisposable;
                if (disposable != null)
                    disposable.Dispose();
            }
            if (_mccGprs != null)
                _mccGprs.Dispose();

            if (_timer != null)
            {
                _timer.Dispose();
                _timer = null;
            }
        }

        public void AddProvider(IProvider provider)
        {
            _providers.Add(provider);
        }

        public void Initialise(string name, IConfigSection configSection)
        {
            _name = name;
            var factory = configSection.CreateInstance("EventFactoryType") as IEventFactory;
            _timer = new ResponseTimer(factory);
            _timer.ResponseTimedOut += new ResponseTimer.ResponseTimerEvent(TimerResponseTimedOut);

            _mccGprs = new MccCommunicator(_timer);
            _mccGprs.OnDataReceived += new MccCommunicator.ReceivedDataDelegate(MccGprs_OnDataReceived);
            _mccGprs.OnAckReceived += new MccCommunicator.MccPacketDelegate(MccGprs_OnAckReceived);
            _mccGprs.OnRetryFail += new MccCommunicator.MccPacketDelegate(MccGprs_OnRetryFail);

            _queuedPackets = new Queue<Packet>();
            _queuedSatellitePackets = new Queue<Packet>();
            _queuedSatelliteIridiumPackets = new Queue<Iridium_MCC_Packet>();

            LoadIds();
            LoadGprsQueue();
            LoadSatelliteQueue();

            _satelliteModemUsed = false;
            _packetTypesSatellite = new List<MCCPacketType>();
            // Every child element names a packet type to send by satellite. The satellite modem
            // counts as used only if at least one is listed. An unknown name makes Enum.Parse
            // throw.
            if (configSection.CustomNode != null && configSection.CustomNode.HasChildNodes)
            {
                foreach (XmlNode node in configSection.CustomNode.ChildNodes)
                {
                    _packetTypesSatellite.Add((MCCPacketType)Enum.Parse(typeof(MCCPacketType), node.InnerText, true));
                    if (!_satelliteModemUsed)
                        _satelliteModemUsed = true;
                }
            }
            // Maximum size in bytes of one modem packet. It defaults to 330 when not configured.
            _packetSatelliteMaxSize = configSection["MccSatelliteMaxTxdPacketSize", 330];


            _preconfiguredMccData = configSection.GetConfigSection("MCC_InitData");
            // A missing MCC_InitData section shows up as a null Key. Clearing the field makes Run
            // skip the preconfigured values.
            if (_preconfiguredMccData.Key == null)
                _preconfiguredMccData = null;
        }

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
                string fileName = this.GetType().Assembly.ManifestModule.FullyQualifiedName;

                FileInfo fi = new FileInfo(fileName);
                return fi.CreationTime;
            }
        }

        public System.Collections.IEnumerator GetEnumerator()
        {
            return _providers.GetEnumerator();
        }

        public void Run()
        {
            int currentMobileId = GetMobileId(_fleetId, _vehicleId);
            _log.DebugFormat("FleetId {0}, VehicleId {1}, _mobileId {2}, _lastMobileId {3}, current mobileId {4}", _fleetId, _vehicleId, _mobileId, _lastMobileIdToUseUntilInitialised, currentMobileId);

            foreach (IMccInterface mccInterface in _providers)
            {
                mccInterface.SetResponseTimer(_timer);
                mccInterface.OnSendMessageToMcc += new SendMessageToMcc(InterfaceOnSendMessageToMcc);
                mccInterface.OnPacketReceived += new MccPacketDelegate(InterfaceOnPacketReceived);

                mccInterface.UpdateFleetAndVehicle(_fleetId, _vehicleId, currentMobileId, false);
            }

            DataHandler.OnPredefinedFunction += new MccPredefinedFunctionDelegate(OnPredefinedFunction);

            MelbeMex.Services.Phone.IPhoneService phoneService = ServicesList.Instance["Phone"] as MelbeMex.Services.Phone.IPhoneService;

            if (phoneService != null)
            {
                MelbeMex.Services.Phone.IPhoneProvider provider = phoneService.Provider;
                provider.GprsActiveChanged
                    += new MelbeMex.Services.Phone.PhoneEvent(OnPhoneGPRSActiveChange);
                _gprsActiveStatus = provider.GprsActive;
            }
            else
                _gprsActiveStatus = false;

            _m16 = ServicesList.Instance["M16"] as IM16Service;
            if (_m16 != null)
            {
                _m16.OnSatelliteMCCPacketTxdResult += new SatelliteMccDataTxdResult(SatelliteIridiumMCCTxdResult);
                _m16.OnSatelliteMCCPacketRxd += new SatelliteMccDataRxd(SatelliteIridiumMCCPacketRxd);
                _m16.OnInterfaceChannelsChanged += new InterfaceChannelsChanged(UpdateInterfaceChannels);
                _m16.OnMDTServerAddress += new MDTServerAddress(MccServerAddressChanged);
                _m16.OnMDTUnitID += new MDTUnitID(UnitIdChanged);
                // The satellite state handler is attached only when satellite packet types are
                // configured. Without them _satelliteStatus keeps its default value.
                if (_satelliteModemUsed)
                    _m16.OnSatellilteStateChange += new SatelliteStatusUpdate(SatellilteStatusStateChange);
                _m16.OnWatchListChanged += new WatchListChanged(M16WatchListChanged);
            }

            if(_preconfiguredMccData != null)
            {
                // The value must have the form "address:port". The non-HTTP port defaults to that
                // port plus 2, in the same way as MccServerAddressChanged.
                string[] ip = _preconfiguredMccData["IPEndpoint", "127.0.0.0:1"].Split(':');
                int mccPort = int.Parse(ip[1]);
                IPEndPoint mccAddress = new IPEndPoint(IPAddress.Parse(ip[0]), mccPort);
                int mccNonHttpPort = _preconfiguredMccData["Port", mccPort + 2];
                int fleetId = _preconfiguredMccData["FleetId", 5];
                int vehicleId = _preconfiguredMccData["VehicleId", 11];

                _mccAddress = mccAddress.ToString();
                _mccGprs.SetMccAddress(mccAddress, mccNonHttpPort);

                Dictionary<InterfaceType, int> channels = new Dictionary<InterfaceType, int>();
                // -2 means the setting is absent, so that interface's channel is left as it is.
                int channel = _preconfiguredMccData["LogisticsChannel", -2];
                if (channel != -2)
                    channels.Add(InterfaceType.Logistics, channel);
                channel = _preconfiguredMccData["MstpChannel", -2];
                if (channel != -2)
                    channels.Add(InterfaceType.Mstp, channel);
                channel = _preconfiguredMccData["DriverPointsChannel", -2];
                if (channel != -2)
                    channels.Add(InterfaceType.DrvPts, channel);
                UpdateInterfaceChannels(channels);
                UpdateFleetAndVehicle(fleetId, vehicleId);
            }

            // Starts the watchdog at once, so a queue loaded from disk is sent again if nothing
            // happens within two minutes.
            _timer.SetTimer(CLEAR_MCC_AND_RESEND_COOKIE, null, 120000);
        }

        public IMccInterface GetInterface(string name)
        {
            if (_providers.ContainsProvider(name))
                return _providers[name] as IMccInterface;
            return null;
        }

        /// <summary>
        /// Removes the head of the GPRS queue, which is the packet waiting for an acknowledgement,
        /// and then sends the next one. A second call for the same acknowledgement would remove an
        /// unsent packet.
        /// </summary>
        public void PackedAcked()
        {
            _timer.ClearTimer(CLEAR_MCC_AND_RESEND_COOKIE);

            lock (_queuedPackets)
            {
                if (_queuedPackets.Count > 0)
                {
                    Packet packet = _queuedPackets.Dequeue();
                    _log.DebugFormat("removed packet {0} from queue", packet.PacketType);
                    SaveGprsQueue();
                }

                SendNextPacket();
            }
        }

        public void ResendLaskPacket()
        {
            _timer.SetTimer(RESEND_COOKIE, null, 30000);
        }

        #region events

        private void MccGprs_OnRetryFail(IMccPacket packet)
        {
            bool found = false;
            bool isKeepAlive = false;
            foreach (IMccInterface mccInterface in _providers)
            {
                // Channel -1 marks old-protocol packets, and these go to every provider that
                // accepts them on the default channel.
                if (mccInterface.Channel == packet.Channel
                    || (packet.Channel == -1 && mccInterface.ReceiveOldProtocolPacketsOnDefaultChannel))
                {
                    if (mccInterface.PayloadRetryFail(packet))
                        found = true;
                    else if (mccInterface.IsKeepAlive(packet))
                        isKeepAlive = true;
                }
            }

            // When a provider takes over the retry failure, the same head packet is sent again
            // after 30 seconds. A keep-alive failure leaves the queue untouched. Any other failure
            // drops the head packet as if it had been acknowledged.
            if (found)
            {
                _timer.ClearTimer(CLEAR_MCC_AND_RESEND_COOKIE);
                ResendLaskPacket();
            }
            else if (!isKeepAlive)
                PackedAcked();
        }

        private void MccGprs_OnAckReceived(IMccPacket packet)
        {
            bool found = false;
            foreach (IMccInterface mccInterface in _providers)
            {
                if (mccInterface.Channel == packet.Channel
                    || (packet.Channel == -1 && mccInterface.ReceiveOldProtocolPacketsOnDefaultChannel))
                {
                    if (mccInterface.AcknowledgeReceived(packet))
                        found = true;
                }
            }

            if (found)
                PackedAcked();

            if (OnAckReceived != null)
                OnAckReceived(DateTime.Now);
        }

        private void MccGprs_OnDataReceived(byte[] data, int channel)
        {
            // Incoming data is ignored while the unit is on the watch list. The send methods also
            // return early, and M16WatchListChanged restarts sending when the unit leaves the
            // list.
            if (_m16.IsOnWatchList == WatchListStatus.Yes)
                return;

            foreach (IMccInterface mccInterface in _providers)
                if (mccInterface.Channel == channel
                    || (channel == -1 && mccInterface.ReceiveOldProtocolPacketsOnDefaultChannel))
                {
                    mccInterface.ParseDataPacket(data);
                }
        }

        private void UnitIdChanged(int Id)
        {
            UpdateFleetAndVehicle(_m16.FleetID, Id);
        }

        private void UpdateFleetAndVehicle(int fleetId, int vehicleId)
        {
            int oldMobileId = GetMobileId(_fleetId, _vehicleId);
            bool changed = _fleetId != fleetId || (_vehicleId != vehicleId);
            _fleetId = fleetId;
            _vehicleId = vehicleId;
            bool firstInitialised = false;
            // _mobileId stays 0 from LoadIds until the first call here, so this flag is true only
            // on the first update after start-up.
            if (_mobileId == 0)
                firstInitialised = true;

            _mobileId = GetMobileId(_fleetId, _vehicleId);
            if (changed)
            {
                SaveIds();
                _log.DebugFormat("FleetId {0}, VehicleId {1}, _mobileId {2}, _lastMobileId {3}, old mobileId {4}, firstInitialised {5}", _fleetId, _vehicleId, _mobileId, _lastMobileIdToUseUntilInitialised, oldMobileId, firstInitialised);
            }

            _mccGprs.SetMobileId(_mobileId);

            foreach (IMccInterface mccInterface in _providers)
                mccInterface.UpdateFleetAndVehicle(fleetId, vehicleId, _mobileId, firstInitialised);

            // Queued packets are flushed only on the first initialisation, and only if they were
            // built for this same mobile id or if no ids were loaded from disk. Otherwise the else
            // branch drops both queues, because their packets belong to another identity.
            if (firstInitialised && (_lastMobileIdToUseUntilInitialised == _mobileId || _lastMobileIdToUseUntilInitialised == 0))
            {
                SendNextPacket();     // send first packet, might be login

                if (_queuedSatellitePackets.Count > 0)
                    _timer.SetTimer(RESEND_SATELLITE_COOKIE, null, 10000);

                if (InitDataChanged != null)
                    InitDataChanged();
            }
            else if (oldMobileId != _mobileId)
            {
                lock (_queuedPackets)
                {
                    _queuedPackets.Clear();
                    SaveGprsQueue();
                }
                lock (_queuedSatellitePackets)
                {
                    _queuedSatellitePackets.Clear();
                    _queuedSatelliteIridiumPackets.Clear();
                    SaveSatelliteQueue();
                }
                if (InitDataChanged != null)
                    InitDataChanged();
            }
        }

        private void MccServerAddressChanged(IPEndPoint address)
        {
            string mccAddress = address.ToString();

            if (_mccAddress == null || !_mccAddress.Equals(mccAddress))
            {
                _mccAddress = mccAddress;
                _mccGprs.SetMccAddress(address, address.Port + 2);
                if (InitDataChanged != null)
                    InitDataChanged();
            }
        }

        private void UpdateInterfaceChannels(Dictionary<InterfaceType, int> channels)
        {
            foreach (IMccInterface mccInterface in _providers)
            {
                if (channels.ContainsKey(mccInterface.InterfaceType))
                    mccInterface.Channel = channels[mccInterface.InterfaceType];
            }

            if (InitDataChanged != null)
                InitDataChanged();
        }

        private void SatelliteIridiumMCCTxdResult(bool result, int SatelliteMCCSequenceID)
        {
            try
            {
                _log.InfoFormat("received satellite result: {0}, seq:{1}, last sent seq id {2}", result, SatelliteMCCSequenceID, _satelliteMccSequenceID);
                // Only a successful result for the last sequence sent counts. A stale or failed
                // result leaves both queues as they are, and the resend timer sends the same
                // packet again.
                if (result && SatelliteMCCSequenceID == _satelliteMccSequenceID)
                {
                    _satelliteMccSequenceID = -1;
                    lock (_queuedSatellitePackets)
                    {
                        if (_queuedSatelliteIridiumPackets.Count > 0)
                        {
                            _log.Info("removing packet form Iridium queue");
                            _queuedSatelliteIridiumPackets.Dequeue();
                            UISafeInvoker.Instance.BeginInvoke(new MethodCallInvoker(SafeQueueSizeSatelliteIridiumChanged), _queuedSatelliteIridiumPackets.Count);
                        }
                        // The whole message leaves the satellite queue only once every modem
                        // packet built from it has been confirmed.
                        if (_queuedSatelliteIridiumPackets.Count == 0 && _queuedSatellitePackets.Count > 0)
                        {
                            _log.Info("removing packet form satellite queue");
                            _queuedSatellitePackets.Dequeue();
                            SaveSatelliteQueue();
                            UISafeInvoker.Instance.BeginInvoke(new MethodCallInvoker(SafeQueueSizeSatelliteChanged), _queuedSatellitePackets.Count);
                        }
                    }

                    SendNextPacketSatellite();
                }
            }
            catch (Exception e)
            {
                _log.Error("Error in processing the satellite modem send mcc packet response", e);
            }
        }

        private void SatelliteIridiumMCCPacketRxd(MelbeMex.Transport.CE.Core.M16.MCC_Iridium_Protocols.Iridium_MCC_Packet iridiMccPacket)
        {
            try
            {
                byte[] data = null;
                if (iridiMccPacket.IridiPacketTotal == 1)
                    data = iridiMccPacket.Payload;
                else
                {
                    // Packet number 1 starts a new buffer. If a later part arrives without part 1,
                    // _receivedSatelliteData is null and the exception is logged below. A repeated
                    // part 1 throws away the partial data.
                    if (iridiMccPacket.IridiPacketNo == 1)
                        _receivedSatelliteData = new MemoryStream();
                    _receivedSatelliteData.Write(iridiMccPacket.Payload, 0, iridiMccPacket.Payload.Length);
                    if (iridiMccPacket.IridiPacketNo == iridiMccPacket.IridiPacketTotal)
                    {
                        data = _receivedSatelliteData.ToArray();
                        _receivedSatelliteData = null;
                    }
                }

                // Stays -1 in the log while a multi-part message is still incomplete.
                int length = -1;
                if (data != null)
                {
                    length = data.Length;

                    foreach (IMccInterface mccInterface in _providers)
                        if (mccInterface.Channel == iridiMccPacket.Channel
                            || (iridiMccPacket.Channel == -1 && mccInterface.ReceiveOldProtocolPacketsOnDefaultChannel))
                        {
                            mccInterface.ParseDataPacket(data);
                        }
                }

                _log.InfoFormat("Satellite IridiMCC Packet decoding.  Packet No:{0} of Packet Total:{1}, length:{2}", iridiMccPacket.IridiPacketNo, iridiMccPacket.IridiPacketTotal, length);
            }
            catch (Exception e)
            {
                _log.Error("Error in processing the incoming IridiMCC packet from the satellite modem", e);
            }
        }

        private void SatellilteStatusStateChange(SatelliteStatusData status)
        {
            if (_satelliteModemUsed)
            {
                TriStateStatus oldSatelliteStatus = _satelliteStatus;
                _log.Info("MCC satellite state changed event" + status.modemState.ToString());
                if (status.modemPresent)
                {
                    switch (status.modemState)
                    {
                        case SatelliteStatusData.BeamModemState_Enum._On:
                        case SatelliteStatusData.BeamModemState_Enum._Initilising:
                        case SatelliteStatusData.BeamModemState_Enum._Status_Checking:
                        case SatelliteStatusData.BeamModemState_Enum._ClearingRxdBuffer:
                        case SatelliteStatusData.BeamModemState_Enum._MailBoxCheck:
                        case SatelliteStatusData.BeamModemState_Enum._Active:
                        case SatelliteStatusData.BeamModemState_Enum._Sending:
                        case SatelliteStatusData.BeamModemState_Enum._Receiving:
                            _satelliteStatus = status.signalStrength > 0 ? TriStateStatus.Good : TriStateStatus.Bad;
                            break;
                        case SatelliteStatusData.BeamModemState_Enum._Off:
                            _satelliteStatus = TriStateStatus.Off;
                            break;
                    }
                }
                else
                    _satelliteStatus = TriStateStatus.Off;

                _log.InfoFormat("old status {0}, current status {1}", oldSatelliteStatus, _satelliteStatus);
                // The data handler is told only about changes between off and not off. A change
                // between Good and Bad sends no message.
                if (oldSatelliteStatus == TriStateStatus.Off && _satelliteStatus != TriStateStatus.Off)
                    DataHandler.SendMessage("Satellite Active");
                else if (oldSatelliteStatus != TriStateStatus.Off && _satelliteStatus == TriStateStatus.Off)
                    DataHandler.SendMessage("Satellite De-Active");
            }
        }

        void M16WatchListChanged(WatchListStatus status)
        {
            if (status != WatchListStatus.Yes)
            {
                SendNextPacket();
                SendNextPacketSatellite();
            }
        }

        void OnPredefinedFunction(PreDefinedFunction.PredefinedFunction function, bool start, byte[] parameters)
        {
            if (function == PreDefinedFunction.PredefinedFunction.DropMccQueue)
            {
                try
                {
                    lock (_queuedPackets)
                    {
                        _queuedPackets.Clear();
                        SaveGprsQueue();
                    }
                    lock (_queuedSatellitePackets)
                    {
                        _queuedSatellitePackets.Clear();
                        _queuedSatelliteIridiumPackets.Clear();
                        SaveSatelliteQueue();
                    }
                    DataHandler.ClearCachedLogin();
                    DataHandler.SendPredefinedFunctionResult(function, true, new byte[] { 1 });
                }
                catch (Exception e)
                {
                    _log.ErrorFormat("Exception thrown trying to execute PredefinedFunction.DropMccQueue. {0}", e.Message);
                    DataHandler.SendPredefinedFunctionResult(function, true, new byte[1]);
                }
            }
            else if (function == PreDefinedFunction.PredefinedFunction.MccQueueCount)
            {
                int queueSize = 0;
                try
                {
                    lock (_queuedPackets)
                        queueSize = _queuedPackets.Count;
                }
                catch (Exception e)
                {
                    _log.ErrorFormat("Exception thrown trying to execute PredefinedFunction.MccQueueCount. {0}", e.Message);
                    queueSize = -1;
                }
                // The count goes back as the four bytes from BitConverter in machine byte order.
                // -1 reports a failure.
                DataHandler.SendPredefinedFunctionResult(function, true, BitConverter.GetBytes(queueSize));
            }
            else if (function == PreDefinedFunction.PredefinedFunction.GetFirstMccPacket)
            {
                byte[] returnValue = new byte[0];
                try
                {
                    lock (_queuedPackets)
                    {
                        if (_queuedPackets.Count > 0)
                            returnValue = _queuedPackets.Peek().Data;
                    }
                }
                catch (Exception e)
                {
                    _log.ErrorFormat("Exception thrown trying to execute PredefinedFunction.GetFirstMccPacket. {0}", e.Message);
                    returnValue = new byte[0];
                }

                DataHandler.SendPredefinedFunctionResult(function, true, returnValue);
            }
            else if (function == PreDefinedFunction.PredefinedFunction.SendNextMccPacket)
            {
                SendNextPacket();
                DataHandler.SendPredefinedFunctionResult(function, true, new byte[] { 1 });
            }
            else if (function == PreDefinedFunction.PredefinedFunction.RemoveMccPacket)
            {
                lock (_queuedPackets)
                {
                    if (_queuedPackets.Count > 0)
                    {
                        _queuedPackets.Dequeue();
                        SaveGprsQueue();
                    }
                }
                SendNextPacket();
                DataHandler.SendPredefinedFunctionResult(function, true, new byte[] {1 });
            }
        }

        private void InterfaceOnSendMessageToMcc(byte[] data, int channel, MCCPacketType packetType, bool oldProtocol)
        {
            if (_m16.IsOnWatchList == WatchListStatus.Yes && packetType != MCCPacketType.Logoff)
                return;

            // Satellite is used only when GPRS is down, the type is configured for satellite, and
            // the modem is not off. All other packets go to the GPRS path even while GPRS is down,
            // where they wait in the queue.
            if (!_gprsActiveStatus
                && _packetTypesSatellite.Contains(packetType)
                && _satelliteModemUsed
                && _satelliteStatus != TriStateStatus.Off)
            {
                lock (_queuedSatellitePackets)
                {
                    _log.DebugFormat("add packet {0} to Satellite queue", packetType);
                    _queuedSatellitePackets.Enqueue(new Packet(data, channel, packetType, oldProtocol));
                    SaveSatelliteQueue();

                    // Only the first packet in an empty queue starts a send. Later packets wait
                    // for confirmation of the one ahead of them.
                    if (_queuedSatellitePackets.Count == 1)
                        SendNextPacketSatellite();
                }
            }
            else
            {
                // Urgent and keep-alive packets bypass the queue. They are not saved or retried
                // here, and they are not the head packet that PackedAcked removes.
                if (packetType == MCCPacketType.Urgent || packetType == MCCPacketType.KeepAlive)
                {
                    _mccGprs.SendMessageToMcc(data, channel, oldProtocol);
                    UISafeInvoker.Instance.BeginInvoke(new MethodCallInvoker(SafePacketSent), DateTime.Now, packetType);
                }
                else
                {
                    lock (_queuedPackets)
                    {
                        _log.DebugFormat("add packet {0} to queue", packetType);
                        _queuedPackets.Enqueue(new Packet(data, channel, packetType, oldProtocol));
                        SaveGprsQueue();

                        // A count of 1 means nothing is waiting for an acknowledgement, so this
                        // packet goes out at once. Any other count means it waits its turn behind
                        // the head packet.
                        if (_queuedPackets.Count == 1)
                        {
                            _log.DebugFormat("sending packet {0} to MCC", packetType);
                            _timer.ClearTimer(RESEND_COOKIE);
                            _mccGprs.SendMessageToMcc(data, channel, oldProtocol);
                            _timer.SetTimer(CLEAR_MCC_AND_RESEND_COOKIE, null, 120000);
                            UISafeInvoker.Instance.BeginInvoke(new MethodCallInvoker(SafePacketSent), DateTime.Now, packetType);
                        }
                    }
                }
            }
        }

        private void InterfaceOnPacketReceived(DateTime time, MCCPacketType packetType)
        {
            UISafeInvoker.Instance.BeginInvoke(new MethodCallInvoker(SafePacketReceived), time, packetType);
        }

        private void TimerResponseTimedOut(object cookie, object data)
        {
            if (cookie.Equals(RESEND_COOKIE))
                SendNextPacket();
            else if (cookie.Equals(RESEND_SATELLITE_COOKIE))
                SendNextPacketSatellite();
            else if (cookie.Equals(CLEAR_MCC_AND_RESEND_COOKIE))
            {
                _log.Error("No data sent for 2 minutes, clear MCC and retry with last packet");
                _mccGprs.ClearMccQueues();
                SendNextPacket();
            }
        }

        private void OnPhoneGPRSActiveChange(MelbeMex.Services.Phone.IPhoneProvider phone)
        {
            _gprsActiveStatus = phone.GprsActive;
            _log.InfoFormat("received gprs from phone provider : {0}", _gprsActiveStatus);

            Packet[] satellitePackets = null;

            if (_gprsActiveStatus)
            {
                _log.Info("moving packets from satellite to MCC queue");
                lock (_queuedSatellitePackets)
                {
                    // Modem packets are dropped and rebuilt later. Whole messages move to the end
                    // of the GPRS queue, behind anything already queued there.
                    _queuedSatelliteIridiumPackets.Clear();
                    if (_queuedSatellitePackets.Count > 0)
                    {
                        satellitePackets = _queuedSatellitePackets.ToArray();
                        _queuedSatellitePackets.Clear();
                        SaveSatelliteQueue();
                    }
                }

                if (satellitePackets != null)
                {
                    lock (_queuedPackets)
                    {
                        foreach (Packet packet in satellitePackets)
                            _queuedPackets.Enqueue(packet);
                        SaveGprsQueue();
                    }

                    SendNextPacket();
                }
            }
            else if (!_gprsActiveStatus && _packetTypesSatellite.Count > 0)
            {
                // This count is read without the lock and checked again inside it, because the
                // queue can change in between.
                if (_queuedPackets.Count > 0)
                {
                    lock (_queuedPackets)
                    {
                        if (_queuedPackets.Count > 0)
                        {
                            satellitePackets = _queuedPackets.ToArray();
                            _queuedPackets.Clear();
                        }
                    }

                    if (satellitePackets != null)
                    {
                        // Packets of types not sent by satellite are put back on the GPRS queue,
                        // still in their original order.
                        foreach (Packet packet in satellitePackets)
                        {
                            // The GPRS head packet may have been sent already. It is now moved or
                            // re-queued with no record of that earlier send.
                            if (_packetTypesSatellite.Contains(packet.PacketType))
                            {
                                lock (_queuedSatellitePackets)
                                {
                                    _queuedSatellitePackets.Enqueue(packet);
                                }
                            }
                            else
                            {
                                lock (_queuedPackets)
                                {
                                    _queuedPackets.Enqueue(packet);
                                }
                            }
                        }

                        lock (_queuedPackets) SaveGprsQueue();
                        lock (_queuedSatellitePackets) SaveSatelliteQueue();
                        SendNextPacketSatellite();
                    }
                }
            }
        }
        #endregion


        #region file I/O

        private void SaveGprsQueue()
        {
            SaveQueuedPackets("packets.bin", _queuedPackets);
            UISafeInvoker.Instance.BeginInvoke(new MethodCallInvoker(SafeQueueSizeChanged), _queuedPackets.Count);
        }

        private void SaveSatelliteQueue()
        {
            SaveQueuedPackets("packetsSatellite.bin", _queuedSatellitePackets);
            UISafeInvoker.Instance.BeginInvoke(new MethodCallInvoker(SafeQueueSizeSatelliteChanged), _queuedSatellitePackets.Count);
            UISafeInvoker.Instance.BeginInvoke(new MethodCallInvoker(SafeQueueSizeSatelliteIridiumChanged), _queuedSatelliteIridiumPackets.Count);
        }

        /// <summary>
        /// File layout: a count, then for each packet its type, channel, data length, data bytes
        /// and old-protocol flag. LoadQueuedPackets reads the fields back in the same order.
        /// File.Create truncates the file first, so a failure part-way leaves a short file, and the
        /// next load logs an error partway through the read.
        /// </summary>
        private void SaveQueuedPackets(string fileName, Queue<Packet> queue)
        {
            string outputFleName = SatelliteFile.ResolveFileName(fileName);
            FileStream file = null;
            BinaryWriter writer = null;
            try
            {
                file = File.Create(outputFleName);
                writer = new BinaryWriter(file);
                writer.Write(queue.Count);

                foreach (Packet packet in queue)
                {
                    writer.Write((int)packet.PacketType);
                    writer.Write(packet.Channel);
                    writer.Write(packet.Data.Length);
                    writer.Write(packet.Data);
                    writer.Write(packet.OldProtocol);
                }
            }
            catch (Exception ex)
            {
                _log.ErrorFormat("unable to save {0}: {1}", outputFleName, ex.Message);
            }
            finally
            {
                if (writer != null)
                    writer.Close();
                if (file != null)
                    file.Close();
            }
        }

        private void LoadGprsQueue()
        {
            LoadQueuedPackets("packets.bin", _queuedPackets);
            UISafeInvoker.Instance.BeginInvoke(new MethodCallInvoker(SafeQueueSizeChanged), _queuedPackets.Count);
        }

        private void LoadSatelliteQueue()
        {
            LoadQueuedPackets("packetsSatellite.bin", _queuedSatellitePackets);
            UISafeInvoker.Instance.BeginInvoke(new MethodCallInvoker(SafeQueueSizeSatelliteIridiumChanged), _queuedSatelliteIridiumPackets.Count);
            UISafeInvoker.Instance.BeginInvoke(new MethodCallInvoker(SafeQueueSizeSatelliteChanged), _queuedSatellitePackets.Count);
        }

        private void LoadQueuedPackets(string fileName, Queue<Packet> queue)
        {
            string inputFilename = SatelliteFile.ResolveFileName(fileName);

            if (File.Exists(inputFilename))
            {
                FileStream file = null;
                BinaryReader reader = null;

                try
                {
                    file = File.OpenRead(inputFilename);
                    reader = new BinaryReader(file);
                    lock (queue)
                    {
                        // The queue is cleared before reading. If the file is cut short, the
                        // packets read before the error stay queued.
                        queue.Clear();
                        int count = reader.ReadInt32();
                        _log.DebugFormat("Reading {0} queued packets from file", count);
                        for (int i = 0; i < count; i++)
                        {
                            MCCPacketType packetType = (MCCPacketType)reader.ReadInt32();
                            int channel = reader.ReadInt32();
                            int length = reader.ReadInt32();
                            byte[] data = reader.ReadBytes(length);
                            bool oldProtocol = reader.ReadBoolean();

                            queue.Enqueue(new Packet(data, channel, packetType, oldProtocol));
                            _log.DebugFormat("Packet {0} is a {1}", i, packetType);
                        }
                    }
                }
                catch (Exception ex)
                {
                    _log.ErrorFormat("unable to read {0}: {1}", inputFilename, ex.Message);
                }
                finally
                {
                    if (reader != null)
                        reader.Close();
                    if (file != null)
                        file.Close();
                }
            }
        }

        private void LoadIds()
        {
            string fileName = VS_IDS_FILE;

            string inputFilename = SatelliteFile.ResolveFileName(fileName);
            if (File.Exists(inputFilename))
            {
                ReadDatFile inputData = null;
                try
                {
                    inputData = new ReadDatFile(fileName, true);
                    inputData.SplitNextLine('|', 2);
                    _fleetId = inputData.ReadNextSplitAsInt();
                    _vehicleId = inputData.ReadNextSplitAsInt();
                    // The saved ids are kept only as a candidate. _mobileId stays 0 until fleet
                    // and vehicle are confirmed, so UpdateFleetAndVehicle can decide whether the
                    // queues loaded from disk may still be sent.
                    _lastMobileIdToUseUntilInitialised = GetMobileId(_fleetId, _vehicleId);
                    _mobileId = 0;
                }
                catch (Exception ex)
                {
                    _log.ErrorFormat("unable to read {0}: {1}", fileName, ex.Message);
                    _fleetId = 0;
                    _vehicleId = 0;
                    _mobileId = 0;
                    _lastMobileIdToUseUntilInitialised = 0;
                }
                finally
                {
                    if (inputData != null)
                    {
                        inputData.Close();
                    }
                }
            }
            else
                _log.DebugFormat("Skipping load of mobile IDs - {0} does not exist", fileName);
        }

        private void SaveIds()
        {
            try
            {
                using (WriteDatFile data = new WriteDatFile(VS_IDS_FILE, 1))
                {
                    data.Write(_fleetId);
                    data.WriteSplitChar('|');
                    data.Write(_vehicleId);
                }
            }
            catch (Exception e)
            {
                _log.ErrorFormat("unable to save {0}. {1}", VS_IDS_FILE, e.Message);
            }
        }
        #endregion

        #region private methods

        /// <summary>
        /// Builds the modem packets for the head of the satellite queue only. The head stays queued
        /// until its last modem packet is confirmed. The caller must hold the satellite queue lock.
        /// </summary>
        private void CreateNextIriduimPacket()
        {
            if (_queuedSatellitePackets.Count > 0)
            {
                Packet packet = _queuedSatellitePackets.Peek();
                Iridium_MCC_Packet iridMccPacket = null;
                // Splits in two levels. The payload is cut into MCC segments of twice the
                // satellite size, and each segment is cut again into modem packets of the
                // configured size. With the default of 330 bytes, a 1000-byte message becomes
                // segments of 660 and 340 bytes, which gives 2 + 2 modem packets. Each total must
                // fit in a byte, or Convert.ToByte throws.
                List<byte[]> packets = _mccGprs.GetPayloadIntoMCCSegments(packet.Data, _packetSatelliteMaxSize * 2);
                _log.DebugFormat("{0} packets for mcc satellite message of length {1}", packets.Count, packet.Data.Length);

                int PacketNum = 1;
                foreach (byte[] payload in packets)
                {
                    List<byte[]> iridipackets = _mccGprs.GetPayloadIntoMCCSegments(payload, _packetSatelliteMaxSize);
                    byte iridiPacketId = 1;

                    foreach (byte[] iridiPayload in iridipackets)
                    {
                        iridMccPacket = new Iridium_MCC_Packet();
                        iridMccPacket.cMessageType = packet.PacketType;
                        iridMccPacket.Channel = packet.Channel;
                        iridMccPacket.Payload = iridiPayload;
                        iridMccPacket.iUnitId = (uint)MobileId;
                        iridMccPacket.IridiPacketNo = iridiPacketId;
                        iridMccPacket.IridiPacketTotal = Convert.ToByte(iridipackets.Count);
                        iridMccPacket.iPacketNumber = Convert.ToByte(PacketNum);
                        iridMccPacket.iPacketTotal = Convert.ToByte(packets.Count);
                        // The sequence number is left at 0 here and set only when the packet is
                        // actually handed to the modem in SendNextPacketSatellite.
                        iridMccPacket.SequenceNumber = 0;
                        _queuedSatelliteIridiumPackets.Enqueue(iridMccPacket);

                        iridiPacketId++;
                    }
                    PacketNum++;
                }
                UISafeInvoker.Instance.BeginInvoke(new MethodCallInvoker(SafeQueueSizeSatelliteIridiumChanged), _queuedSatelliteIridiumPackets.Count);
            }
        }

        private void SendNextPacket()
        {
            if (_m16.IsOnWatchList == WatchListStatus.Yes)
                return;
            lock (_queuedPackets)
            {
                if (_queuedPackets.Count > 0)
                {
                    // Peek, not Dequeue: the packet stays at the head until PackedAcked removes
                    // it, so it survives a restart through packets.bin.
                    Packet packet = _queuedPackets.Peek();

                    bool supportschannel = false;

                    foreach (IMccInterface mccInterface in _providers)
                    {
                        if (mccInterface.Channel == packet.Channel
                            || (packet.Channel == -1 && mccInterface.ReceiveOldProtocolPacketsOnDefaultChannel))
                        {
                            supportschannel = true;
                        }
                    }

                    // A packet whose channel no provider serves would never be acknowledged, so it
                    // is dropped and the next one is tried. This recursion runs once per
                    // unsupported packet in a row, inside a lock that the same thread already
                    // holds.
                    if (supportschannel)
                    {
                        // don't send real time events if DataHandler has not finished processing logins.
                        if (packet.PacketType == MCCPacketType.Login)
                            DataHandler.IsLoginCacheBeingProcessed = true;

                        _timer.ClearTimer(RESEND_COOKIE);
                        _log.DebugFormat("sending next packet {0} to MCC", packet.PacketType);
                        _mccGprs.SendMessageToMcc(packet.Data, packet.Channel, packet.OldProtocol);
                        // Every send re-arms the two-minute watchdog. PackedAcked clears it, and
                        // if it fires, the MCC queues are cleared and the head packet is sent
                        // again.
                        _timer.SetTimer(CLEAR_MCC_AND_RESEND_COOKIE, null, 120000);
                        UISafeInvoker.Instance.BeginInvoke(new MethodCallInvoker(SafePacketSent), DateTime.Now, packet.PacketType);
                    }
                    else
                    {
                        _queuedPackets.Dequeue();
                        SendNextPacket();
                    }
                }
            }
        }

        private void SendNextPacketSatellite()
        {
            if (_m16.IsOnWatchList == WatchListStatus.Yes)
                return;

            lock (_queuedSatellitePackets)
            {
                // Modem packets are rebuilt only when the previous message has been fully sent, so
                // partly sent messages keep their split.
                if (_queuedSatelliteIridiumPackets.Count == 0)
                {
                    CreateNextIriduimPacket();
                }
                if (_queuedSatelliteIridiumPackets.Count > 0)
                {
                    // Re-armed on every call, so the head modem packet is retried every 10 seconds
                    // until its confirmation arrives.
                    _timer.SetTimer(RESEND_SATELLITE_COOKIE, null, 10000);
                    Iridium_MCC_Packet irPacket = _queuedSatelliteIridiumPackets.Peek();
                    // Nothing new is handed over while the modem still holds an earlier packet.
                    // Nothing is sent either below the _MailBoxCheck state, and in both cases the
                    // timer tries again.
                    if (!_m16.GetSatelliteStatusData.mccDataTxdInSatelliteBuffer)
                    {
                        if (_m16.GetSatelliteStatusData.modemState >= SatelliteStatusData.BeamModemState_Enum._MailBoxCheck)
                        {
                            irPacket.SequenceNumber = _mccGprs.NextSequenceId();
                            // Stored before handing the packet over, as the confirmation may come
                            // at once. SatelliteIridiumMCCTxdResult matches confirmations against
                            // this value.
                            _satelliteMccSequenceID = irPacket.SequenceNumber;
                            _log.DebugFormat("sending next satellite mcc packet type:{0}, length:{1}, Queue size:{2}, SequenceId:{3}", irPacket.cMessageType, irPacket.Payload.Length, _queuedSatelliteIridiumPackets.Count, irPacket.SequenceNumber);
                            _m16.SendSatelliteTxdDataPacket(irPacket);
                            UISafeInvoker.Instance.BeginInvoke(new MethodCallInvoker(SafePacketSent), DateTime.Now, irPacket.cMessageType);
                        }
                    }
                    else
                    {
                        _log.DebugFormat("Satellite mcc packet already on the m16 queue type:{0}.  Queue size:{1}", irPacket.cMessageType, _queuedSatelliteIridiumPackets.Count);
                    }
                }
            }
        }

        private int GetMobileId(int fleetId, int vehicleId)
        {
            // Packs fleet and vehicle into one id, with the vehicle in the low eight bits: fleet
            // 5, vehicle 11 gives 5*256+11 = 1291. A vehicle id of 256 or more spills into the
            // fleet part, so two different pairs can give the same id.
            return (fleetId * 256) + vehicleId;
        }

        #endregion

        #region safe invoker delegate methods

        private void SafePacketSent(object[] obj)
        {

            if (OnPacketSent != null)
                OnPacketSent((DateTime)obj[0], (MCCPacketType)obj[1]);
        }

        private void SafePacketReceived(object[] obj)
        {

            if (OnPacketReceived != null)
                OnPacketReceived((DateTime)obj[0], (MCCPacketType)obj[1]);
        }

        private void SafeQueueSizeChanged(object[] obj)
        {
            if (OnQueueSizeChanged != null)
                OnQueueSizeChanged((int)obj[0]);
        }

        private void SafeQueueSizeSatelliteChanged(object[] obj)
        {
            if (OnQueueSatelliteSizeChanged != null)
                OnQueueSatelliteSizeChanged((int)obj[0]);
        }

        private void SafeQueueSizeSatelliteIridiumChanged(object[] obj)
        {
            if (OnQueueSatelliteIridiumSizeChanged != null)
                OnQueueSatelliteIridiumSizeChanged((int)obj[0]);
        }
        #endregion

        class Packet
        {
            private byte[] _data;
            private int _channel;
            private MCCPacketType _packetType;
            private bool _oldProtocol;

            public byte[] Data
            {
                get { return _data; }
                set { _data = value; }
            }
            public int Channel
            {
                get { return _channel; }
            }
            public MCCPacketType PacketType
            {
                get { return _packetType; }
            }
            public bool OldProtocol
            {
                get { return _oldProtocol; }
            }

            public Packet(byte[] data, int channel, MCCPacketType packetType, bool oldProtocol)
            {
                _data = data;
                _channel = channel;
                _packetType = packetType;
                _oldProtocol = oldProtocol;
            }
        }
    }
}
