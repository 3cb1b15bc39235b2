/*
 * Converts the application's login, messaging, list, firmware and download actions to and from a
 * compact byte packet format exchanged with the MCC. Incoming payloads enter through
 * ParseDataPacket, which dispatches on the first byte to parsers. The parsers read fields with a
 * ByteStreamReader and queue their results to UI-thread callbacks through UISafeInvoker. Outgoing
 * packets are built with a ByteStreamWriter: one or two command characters, usually the shared
 * header from BuildHeaderPacket, then the command's fields, all sent via SendMessageToMcc.
 * CreateLoginPacket, AcknowledgeReceived, PayloadRetryFail, KeepAlive and ParseLoginResponse share
 * the login state held in AwaitingLoginResponse, Status, UserName, _password and _loginKeepAlives.
 */
using System;
using System.Collections.Generic;
using System.Text;
using MelbeMex.Sys.Config;
using MelbeMex.Transport.GenericProtocol;
using MelbeMex.Sys.IO;
using MelbeMex.Transport.CE.API;
using MelbeMex.Transport.GenericProtocol.Logistics;
using MelbeMex.Transport.GenericProtocol.Logistics.Lists;
using MelbeMex.Transport.GenericProtocol.Logistics.Jobs;
using MelbeMex.Sys.Services;
using MelbeMex.Services.DownloadUpdates;

namespace MelbeMex.Transport.CE.Core.Security
{
    /// <summary>
    /// The acknowledgement, retry-failure and keep-alive hooks all decide what to do from the first
    /// payload byte of the sent packet, which is the command character this class wrote first.
    /// </summary>
    public class MstpDataHandler : BaseMccDataHandler
    {
        private static log4net.ILog _log = log4net.LogManager.GetLogger(typeof(MstpDataHandler));

        /// <summary>
        /// Set by CreateLoginPacket so that BuildLoginPacket can write it, and cleared when a
        /// logout packet is acknowledged.
        /// </summary>
        private string _password;
        /// <summary>
        /// Written as a single byte into every header; Initialise fixes it at 1.
        /// </summary>
        private int _protocolVersion;
        /// <summary>
        /// Written as a single byte into every header, right after the protocol version; Initialise
        /// fixes it at 1.
        /// </summary>
        private int _hardwareType;
        /// <summary>
        /// Counts keep-alives sent while a login reply is awaited. CreateLoginPacket resets it, and
        /// KeepAlive gives up on the login wait or resends once it reaches 15.
        /// </summary>
        private int _loginKeepAlives;

        public override void Initialise(string name, IConfigSection configSection)
        {
            // The base initialisation runs first. The two header bytes are then set to fixed
            // values rather than read from configSection.
            base.Initialise(name, configSection);
            _hardwareType = 0x01;
            _protocolVersion = 0x01;
        }

        #region Process Input
        public override bool ParseDataPacket(byte[] payloadData)
        {
            ByteStreamReader reader = new ByteStreamReader(payloadData);

            // The reader is now positioned just past the command byte, so each parser starts
            // reading at the command's own fields.
            char packettype = (char)reader.ReadByte();
            switch (packettype)
            {
                case 'L':
                    ParseLoginResponse(reader);
                    break;

                case 'K':
                    ParseListResponse(reader);
                    break;

                case 'M':
                    ParseMessageResponse(reader);
                    break;

                case 'V':
                    ParseFirmwareVersionNumbersResponse(reader);
                    break;

                case 'd':
                    // 'd' and 'c' route to the same parser with different download provider names.
                    // RetrieveVerify, DownloadNextSegment and RequestDownloadHeader write these
                    // same letters for the same providers.
                    ParseDownloadData(reader, WINCE_DOWNLOAD_PROVIDER_NAME);
                    break;

                case 'c':
                    ParseDownloadData(reader, NEC_DOWNLOAD_PROVIDER_NAME);
                    break;

                case 'Q':
                    ParsePredefinedFunction(reader);
                    break;

                // Only unrecognised commands return false. Recognised ones return true even when
                // their parser logs an error or swallows an exception.
                default:
                    _log.InfoFormat("Unknown MSTP cmd {0}", packettype);
                    return false;
            }

            return (true);
        }

        /// <summary>
        /// If we get an acknowledgement for a login then we are in a tricky spot
        /// we have to say we could login, we then wait for the 1st useful retry
        /// (which will imply a change of state)
        /// </summary>
        /// <param name="packet"></param>
        public override bool AcknowledgeReceived(IMccPacket packet)
        {
            // Stays false unless a case sets it, so by default the base handling for the packet
            // stops here.
            bool process_further = false;

            switch (packet.Payload[0])
            {
                case (byte)'I':
                    // The acknowledgement only confirms that the MCC received the login packet;
                    // the actual result arrives later as an 'L' packet. KeepAlive therefore starts
                    // the 2-second polling that counts toward the 15-attempt limit.
                    AwaitingLoginResponse = MccDataHandlerLoginStatus.AwaitingLoginResponse;
                    // we will keep sending alive packets for a while
                    // but just to get the response process to stop
                    KeepAlive();
                    break;

                case (byte)'O':
                    // logged out, we did not get the response so assume that we got logged out
                    Status = LoginStatus.LoginFailed;
                    LoginData = null;
                    UserName = "";
                    _password = "";

                    // Queued on the UI thread with the current time, so the packet-received
                    // callback runs after this method returns.
                    UISafeInvoker.Instance.BeginInvoke(new MethodCallInvoker(SafePacketReceived), new object[] { DateTime.Now, MCCPacketType.Logoff });
                    process_further = true;
                    break;

                case (byte)'R':
                    // Dont bother processing these
                    break;

                default:
                    process_further = true;
                    break;
            }
            return process_further;
        }

        /// <summary>
        /// Cant really do much here...
        /// </summary>
        /// <param name="packet"></param>
        /// <returns></returns>
        public override bool PayloadRetryFail(IMccPacket packet)
        {
            // Returning true hands the packet back to the base for further handling; the default
            // case logs it as a retry.
            bool process_further = false;

            switch (packet.Payload[0])
            {
                case (byte)'I':
                    // The login packet has given up retrying. Without a cached login the UI is
                    // told the login failed with NO_MCC_CONNECTION. While a cached login is being
                    // processed, the UI is not told here and true is returned instead.
                    AwaitingLoginResponse = MccDataHandlerLoginStatus.NoLogin;
                    if (!IsLoginCacheBeingProcessed)
                    {
                        UISafeInvoker.Instance.BeginInvoke(new MethodCallInvoker(SafeLoginStatusChanged), new object[] { false, NO_MCC_CONNECTION });
                    }
                    else
                    {
                        process_further = true;
                    }
                    break;


                case (byte)'R':
                    // Failed keep-alives are only logged and are never handed back to the base.
                    _log.ErrorFormat("No Reply from MCC for message cmd {0}", (char)packet.Payload[0]);
                    break;

                default:
                    _log.ErrorFormat("No Reply from MCC for message cmd {0}, retry", (char)packet.Payload[0]);
                    process_further = true;
                    break;
            }
            return (process_further);
        }

        public override bool IsKeepAlive(IMccPacket packet)
        {
            // Matches the 'R' that KeepAlive writes first. AcknowledgeReceived and
            // PayloadRetryFail also recognise keep-alives by this byte.
            return (packet.Payload[0] == (byte)'R');
        }

        public override InterfaceType InterfaceType
        {
            get { return InterfaceType.CDMA; }
        }

        #endregion

        #region Send Messages
        /// <summary>
        /// Force this stream down the radio channel all over future
        /// </summary>
        public override bool ReceiveOldProtocolPacketsOnDefaultChannel { get { return true; } }

        public override void SendTripAnswers(AnsweredQuestions answers, bool preTrip)
        {
            // Dont care here we dont send pretrip and postTrip replies
        }

        public override void SendPhoneCallReport(PhoneCallTypes callType, int callTime, string phoneNumber, string simCardNumber, string smsMessage)
        {
            // The packet is laid out as 'K', a call-type letter, the common header, the phone
            // number, a 2-byte call time and the SIM card number. smsMessage is not written.
            _log.Debug("Sending Phone call report to the MCC");

            ByteStreamWriter writer = new ByteStreamWriter();
            writer.WriteChar('K');
            // A callType outside these five writes no letter, so the header follows 'K' directly.
            switch (callType)
            {
                case PhoneCallTypes.IncomingCall: writer.WriteChar('I'); break;
                case PhoneCallTypes.IncomingSMS: writer.WriteChar('P'); break;
                case PhoneCallTypes.OutgoingCall: writer.WriteChar('O'); break;
                case PhoneCallTypes.OutGoingSMS: writer.WriteChar('T'); break;
                case PhoneCallTypes.PhoneNumberDialled: writer.WriteChar('S'); break;
            }
            BuildHeaderPacket(writer);
            writer.WriteASCIIStringDelimited(phoneNumber, 10, 0x0A);
            writer.Write2ByteInteger(callTime);
            writer.WriteASCIIStringDelimited(simCardNumber, 20, 0x07);
            byte[] msgData = writer.ToByteArray();
            SendMessageToMcc(msgData, MCCPacketType.Phone);
        }

        /// <summary>
        /// ReplyToMessage and SendPreDefined both end up here, so free text, replies and predefined
        /// messages all go out as the same 'M','F' packet.
        /// </summary>
        public override void SendMessage(string message)
        {
            _log.DebugFormat("Sending message to the MCC: {0}", message);
            ByteStreamWriter writer = new ByteStreamWriter();
            writer.WriteChar('M');
            writer.WriteChar('F');
            BuildHeaderPacket(writer);
            writer.WriteASCIIStringDelimited(message, 120, 0x07);
            byte[] msgData = writer.ToByteArray();

            SendMessageToMcc(msgData, MCCPacketType.Driver);
        }

        /// <summary>
        /// The message is only sent when the list id and version both match the Jobs model's
        /// current predefined list. The text is then looked up locally and sent as free text, so
        /// the MCC receives the text rather than the id. For example, listId 3 version 2 while the
        /// model holds 3 version 1 is only logged, and nothing is sent.
        /// </summary>
        public override void SendPreDefined(int listId, int version, int id)
        {
            IJobsModel jobModel = GetModel("Jobs") as IJobsModel;
            if (jobModel != null)
            {
                // This dereferences PredefinedMessages.Id, so the Jobs model must hold a
                // predefined list by the time this is called.
                if (listId == jobModel.PredefinedMessages.Id.Id && version == jobModel.PredefinedMessages.Id.Version)
                {
                    string message = jobModel.PredefinedMessageText(id);
                        
                    if (message != null)
                    {
                        SendMessage(message);
                    }
                    else
                    {
                        _log.DebugFormat("Can't find predefined message {0} in message list", id);
                    }
                }
                else
                {
                    _log.DebugFormat(
                        "trying to send predefined message from wrong list {0}, v{1} current list = {2}, v{3}",
                        listId,
                        version,
                        jobModel.PredefinedMessages.Id.Id,
                        jobModel.PredefinedMessages.Id.Version);
                }
            }
            else
            {
                _log.DebugFormat(
                    "No Jobs model, can't send predefined message");
            }
        }

        public override void SendFuelReport(int listId, int listVersion, int fuelStationId, float pricePerLitre, float numberOfLitres, float totalCost, int odometer)
        {
            // not supported
        }

        /// <summary>
        /// Uses the same 'M','R' layout, with the id widened to 4 bytes, as the receipt
        /// ParseMessageResponse sends automatically. This one is sent with MCCPacketType.Driver,
        /// the receipt with DriverIdRead.
        /// </summary>
        public override void MessageRead(int id)
        {
            _log.DebugFormat("Sending message read to the MCC: {0}", id);
            ByteStreamWriter writer = new ByteStreamWriter();
            writer.WriteChar('M');
            writer.WriteChar('R');
            BuildHeaderPacket(writer);
            writer.Write4ByteInteger(id);
            writer.WriteByte(0x07);
            byte[] msgData = writer.ToByteArray();

            SendMessageToMcc(msgData, MCCPacketType.Driver);
        }

        public override void ReplyToMessage(int id, string message)
        {
            // The id is not used, so a reply is indistinguishable from a new message sent with
            // SendMessage.
            SendMessage(message);
        }

        public override void SendEmail(string emailAddress, string message)
        {
            // not supported
        }

        public override void SendJobAlertMessage(EMailFlag emailFlag, int dispatchId, int legId, LegTypes legType)
        {
            // not supported
        }

        public override void SendArriveSitePacket(int dispatchId, int legId, ArriveTypes arrive, LegTypes legType)
        {
            // not supported
        }

        public override void SendLunchBreak(bool started, DateTime breakTime)
        {
            // not supported
        }

        public override void SendNonDrivingWork(bool started, DateTime eventTime)
        {
            // not supported
        }

        public override void SendLegCompleted(ILeg leg)
        {
            // not supported
        }

        public override void SendTrailerQuery(int trailerId, byte[] esn)
        {
            // not supported
        }

        public override void NewDriverAddress(AddressItem entry)
        {
            // not supported
        }

        public override void DeleteDriverAddress(int id)
        {
            // not supported
        }

        public override void SendVehicleUsageReport(bool startUsage, int listVersion, int usageId)
        {
            // not supported
        }

        public override void SendJobReadByDriver(int dispatchId)
        {
            // not supported
        }

        public override void SendListRequest(ListId listId)
        {
            // not supported
        }

        public override void SendLegActionCompleted(ICompetedAction completedAction, int dispatchId, int legId)
        {
            // not supported
        }

        public override void SendCreateNewLeg(ILeg leg, int customerId, ListId customerListId)
        {
            // not supported
        }

        public override void SendLegActionStatusChanged(ILegAction legAction, int dispatchId)
        {
            // not supported
        }
        public override void RetrieveVerify(string name)
        {
            _log.DebugFormat("Sending Verify Download packet for {0} to the MCC", name);
            ByteStreamWriter writer = new ByteStreamWriter();
            // The first byte is 'd' for the WinCE provider name and 'c' for any other name. The
            // second byte selects the request: 'v' verify, 'r' segment, 'd' header.
            if (name.Equals(WINCE_DOWNLOAD_PROVIDER_NAME))
            {
                writer.WriteChar('d');
            }
            else
            {
                writer.WriteChar('c');
            }
            writer.WriteChar('v');
            byte[] msgData = writer.ToByteArray();
            SendMessageToMcc(msgData, MCCPacketType.DownLoadVerify);
        }

        public override void DownloadNextSegment(string name, int segmentNumber)
        {
            _log.DebugFormat("Sending Request Download Segment {0} for {1} to the MCC", segmentNumber, name);
            ByteStreamWriter writer = new ByteStreamWriter();
            if (name.Equals(WINCE_DOWNLOAD_PROVIDER_NAME))
            {
                writer.WriteChar('d');
            }
            else
            {
                writer.WriteChar('c');
            }
            writer.WriteChar('r');
            // The segment number follows the 'r' sub-command as 2 bytes. This method is also
            // called again with the same number when a received segment's checksum fails.
            writer.Write2ByteInteger(segmentNumber);
            byte[] msgData = writer.ToByteArray();
            SendMessageToMcc(msgData, MCCPacketType.DownLoadSegment);
        }

        public override void RequestDownloadHeader(string name)
        {
            _log.DebugFormat("Sending Request Download packet for {0} to the MCC", name);
            ByteStreamWriter writer = new ByteStreamWriter();
            if (name.Equals(WINCE_DOWNLOAD_PROVIDER_NAME))
            {
                writer.WriteChar('d');
            }
            else
            {
                writer.WriteChar('c');
            }
            // The MCC's reply to this request comes back through ParseDownloadData with sub-type
            // 'H'.
            writer.WriteChar('d');
            byte[] msgData = writer.ToByteArray();
            SendMessageToMcc(msgData, MCCPacketType.DownLoadReq);
        }

        public override void SendPredefinedFunctionResult(MelbeMex.Transport.GenericProtocol.Logistics.PreDefinedFunction.PredefinedFunction id, bool complete, byte[] result)
        {
            // The packet is laid out as 'Q', the header, the function id byte, a completion flag
            // of 1 or 0, an unsigned 2-byte length, the result bytes and a final byte. This
            // mirrors what ParsePredefinedFunction reads, minus the header.
            ByteStreamWriter writer = new ByteStreamWriter();
            writer.WriteChar('Q');
            BuildHeaderPacket(writer);
            writer.WriteByte((byte)id);
            if (complete)
            {
                writer.WriteByte(1);
            }
            else
            {
                writer.WriteByte(0);
            }
            Write2ByteUInteger(writer, (ushort)result.Length);
            // An empty result writes only a zero length. The parser likewise reads content only
            // when the length is above zero.
            if (result.Length > 0)
            {
                writer.WriteByteArray(result);
            }
            writer.WriteByte(0x12);
            byte[] msgData = writer.ToByteArray();
            SendMessageToMcc(msgData, MCCPacketType.PreDefinedFunction2);
        }
        #endregion

        #region Packet Builders

        protected override void CreateLoginPacket(string username, string password, int odometer, bool terminalLogin)
        {
            // A MobileId of 0 means the handler is not initialised. The check runs before any
            // state changes, so the throw leaves the stored user name and password untouched.
            if (MobileId == 0)
            {
                throw new Exception("Mcc not initialised, can't login");
            }

            _log.InfoFormat("Sending Login packet to the MCC for user {0}", username);

            // These must be stored before the packet is built, because BuildHeaderPacket writes
            // UserName and BuildLoginPacket writes _password.
            UserName = username;
            _password = password;
            AwaitingLoginResponse = MccDataHandlerLoginStatus.LoginStarted;

            ByteStreamWriter writer = new ByteStreamWriter();
            BuildLoginPacket(writer);
            byte[] msgData = writer.ToByteArray();

            // Resetting the counter starts this attempt's 15-keep-alive limit from zero before the
            // send.
            _loginKeepAlives = 0;
            SendMessageToMcc(msgData, MCCPacketType.Login);
        }

        public override void Logout(int odometer)
        {
            // Free dial is revoked at once. The stored credentials are only cleared when
            // AcknowledgeReceived sees the 'O' packet acknowledged.
            AllowFreeDial = false;
            _log.Debug("Sending Logout packet to the MCC");

            ByteStreamWriter writer = new ByteStreamWriter();
            writer.WriteChar('O');
            BuildHeaderPacket(writer);
            writer.WriteByte(0x07);
            byte[] msgData = writer.ToByteArray();

            SendMessageToMcc(msgData, MCCPacketType.Logoff);
        }

        #endregion

        #region Parsers

        private void ParseLoginResponse(ByteStreamReader reader)
        {
            // Any login reply ends the wait, whether it reports success or failure.
            AwaitingLoginResponse = MccDataHandlerLoginStatus.NoLogin;

            char responseType = (char)reader.ReadByte();
            string response = null;
            bool suceeded = false;
            // Clearing LoginData first means only a 'C' reply leaves login data behind.
            LoginData = null;
            switch (responseType)
            {
                case 'P':
                    response = "Password not valid";
                    break;

                case 'C':
                    suceeded = true;
                    Status = LoginStatus.LoggedIn;
                    // After 'C' the reply carries a user id byte, one byte that is skipped, and a
                    // terminal-login flag; only a flag of 1 enables free dial.
                    int userId = reader.ReadByte();
                    reader.ReadByte();
                    byte terminalLogin = reader.ReadByte();
                    if (terminalLogin == 1)
                    {
                        AllowFreeDial = true;
                    }
                    WebServiceInfo info = new WebServiceInfo("http://203.0.113.10:8090/MelbeMex.XMLWebSvcTransport/Service1.asmx", "YOUR_USERNAME", "YOUR_PASSWORD", FleetId, VehicleId);
                    LoginData = new LoginResponseData(false, 0, UserName, "unknown", info, string.Empty, userId);
                    break;

                case 'O':
                    response = "Logout, you are already logged into another Unit";
                    break;

                case 'U':
                    // The meaning of 'U' depends on the earlier Status. After LoginFailed it is
                    // reported as a failed login. Otherwise the unit is set to LoggedOut and
                    // reported with suceeded set to true and the forced-logout text.
                    if (Status == LoginStatus.LoginFailed)
                        response = "Username not valid";
                    else
                    {
                        suceeded = true;
                        Status = LoginStatus.LoggedOut;
                        AllowFreeDial = false;
 
                        response = "You have been logged out of this unit as you have logged into another one.";
                    }
                    break;

                default:
                    response = string.Format("unknown login command {0}", responseType);
                    break;
            }

            // With a cached login, the cache is cleared for any reply. A failed reply is then
            // turned into LoggedOut, reported as succeeded with FAILED_CACHED_LOGIN instead of the
            // specific reason.
            if (IsLoginCacheBeingProcessed)
            {
                ClearCachedLogin();
                if (!suceeded)
                {
                    Status = LoginStatus.LoggedOut;
                    AllowFreeDial = false;
                    suceeded = true;
                    response = FAILED_CACHED_LOGIN;
                }
            }

            // Our current keep alive packet is now trashed
            LoginPacketAcked();


            _log.InfoFormat("Login cmd received: {0}", response);

            // The status-change callback is queued before the packet-received callback, and
            // UISafeInvoker runs them in that order.
            UISafeInvoker.Instance.BeginInvoke(new MethodCallInvoker(SafeLoginStatusChanged), new object[] { suceeded, response });
            UISafeInvoker.Instance.BeginInvoke(new MethodCallInvoker(SafePacketReceived), new object[] { DateTime.Now, MCCPacketType.Login });
        }

        private void ParseListResponse(ByteStreamReader reader)
        {
            // The list packet starts with a type character and a one-byte list id, followed by the
            // entries.
            char type = (char)reader.ReadByte();

            int listId = reader.ReadByte();

            List book;

            switch (type)
            {
                case 'P':
                    book = new List(ListTypes.FleetPhoneBook);
                    // Fleet phone books use the fleet id and the received byte as their ListId.
                    // The 'P' case returns instead of breaking, which has the same effect because
                    // nothing follows the switch.
                    book.Id = new ListId(FleetId, listId);
                    ParsePhonebookResponse(reader, book);
                    return;

                case 'D':
                    // The driver phone book is keyed by the user name parsed as an integer. A name
                    // of "1234" gives ListId(1234, listId), while a non-numeric or null name
                    // leaves -1.
                    int userId = -1;
                    try
                    {
                        userId = int.Parse(UserName);
                    }
                    catch
                    {
                    }
                    book = new List(ListTypes.DriverPhoneBook);
                    book.Id = new ListId(userId, listId);
                    ParsePhonebookResponse(reader, book);
                    break;

                case 'M':
                    ParsePreDefinedMessages(reader, listId);
                    break;

                case 'Q': // pre trip questions
                    ParsePreTrip(reader, listId);
                    break;

                default:
                    _log.ErrorFormat("unknown list type {0}", type);
                    break;
            }
        }

        private void ParsePhonebookResponse(ByteStreamReader reader, List book)
        {
            _log.InfoFormat("Reading {1} phonebook {0}", book.Id.Version, book.ListType.ToString());
            // Each entry starts with a '\n' byte, and the loop stops at the first byte that is not
            // one. A list with no entries still produces an empty book and both notifications.
            while (reader.PeekByte() == '\n')
            {
                reader.ReadByte();
                PhoneItem item = new PhoneItem();
                // Each entry holds a one-byte item id, then the number and the name as delimited
                // ASCII strings.
                item.ItemId = reader.ReadByte();
                item.PhoneNumber = reader.ReadASCIIStringDelimited(100, 0x0B);
                item.Name = reader.ReadASCIIStringDelimited(100, new byte[] { 0x0A, 0x07 }, false);

                _log.InfoFormat("Location {0} {1} = {2}", item.ItemId, item.Name, item.PhoneNumber);
                book.ListItems.Add(item);
            }
            UISafeInvoker.Instance.BeginInvoke(new MethodCallInvoker(SafePhoneBookChanged), new object[] { book, 0 });
            // The packet-received notification carries FleetPhonelist or DriverPhoneList depending
            // on the book's list type.
            if (book.ListType == ListTypes.FleetPhoneBook)
                UISafeInvoker.Instance.BeginInvoke(new MethodCallInvoker(SafePacketReceived), new object[] { DateTime.Now, MCCPacketType.FleetPhonelist });
            else
                UISafeInvoker.Instance.BeginInvoke(new MethodCallInvoker(SafePacketReceived), new object[] { DateTime.Now, MCCPacketType.DriverPhoneList });
        }

        private void ParsePreDefinedMessages(ByteStreamReader reader, int listId)
        {
            try
            {
                List list = new List(ListTypes.Messages);
                // Here the received byte becomes the first ListId component with 0 as the second,
                // whereas phone books put it second. BuildLoginPacket later sends
                // PredefinedMessages.Id.Id back.
                list.Id = new ListId(listId, 0);
                _log.InfoFormat("Reading predefined questions {0}", listId);
                while (reader.PeekByte() == '\n')
                {
                    reader.ReadByte();
                    ListItem item = new ListItem();
                    // One byte after the '\n' marker is skipped. The item id is then ASCII digits,
                    // so the text "12" becomes 12.
                    reader.ReadByte();
                    //Actual Question no
                    item.ItemId = int.Parse(reader.ReadASCIIStringDelimited(100, 0x0B));
                    //Actual Question Text
                    item.Name = reader.ReadASCIIStringDelimited(100, new byte[] { 0x0A, 0x07 }, false);

                    _log.InfoFormat("Entry {0} = {1}", item.ItemId, item.Name);
                    list.ListItems.Add(item);
                }
                UISafeInvoker.Instance.BeginInvoke(new MethodCallInvoker(SafePreDefinedMessagesChanged), new object[] { list });
                // Response
                UISafeInvoker.Instance.BeginInvoke(new MethodCallInvoker(SafePacketReceived), new object[] { DateTime.Now, MCCPacketType.List_Predefined_Msgs });
            }
            catch (Exception ex)
            {
                _log.Error("Error reading predefined messages", ex);
            }
        }

        private void ParsePreTrip(ByteStreamReader reader, int listId)
        {
            try
            {
                _log.InfoFormat("Reading PreTrip id {0} ", listId);
                // Each entry has the same layout as a predefined message: marker, skipped byte,
                // ASCII id, then text.
                QuestionList list = new QuestionList(false );
                list.Id = new ListId(listId, 0);
                while (reader.PeekByte() == '\n')
                {
                    reader.ReadByte();
                    QuestionItem item = new QuestionItem();
                    // Every question is given the FreeText type; the entry carries no type
                    // information.
                    reader.ReadByte();
                    //Actual Question no
                    item.ItemId = int.Parse(reader.ReadASCIIStringDelimited(100, 0x0B));
                    //Actual Question Text
                    item.Name = reader.ReadASCIIStringDelimited(100, new byte[] { 0x0A, 0x07 }, false);
                    // question type
                    item.QuestionType = QuestionTypes.FreeText;
                    _log.InfoFormat("Question {0} {1} = {2}", item.ItemId, item.QuestionType, item.Name);
                    list.ListItems.Add(item);
                }
                // Call pretrip
                UISafeInvoker.Instance.BeginInvoke(new MethodCallInvoker(SafePreTrip), new object[] { list });
                // Response
                UISafeInvoker.Instance.BeginInvoke(new MethodCallInvoker(SafePacketReceived), new object[] { DateTime.Now, MCCPacketType.List_PreTrip });

            }
            catch (Exception ex)
            {
                _log.Error("Error reading pre-trip questions", ex);
            }
        }


        private void ParseMessageResponse(ByteStreamReader reader)
        {
            // A one-byte id and the message text are read, then a read receipt carrying the same
            // id is sent straight back without waiting for the driver.
            int id = reader.ReadByte();
            string message = reader.ReadASCIIStringDelimited(100, 0x0F);
            _log.InfoFormat("Message received {0}", message);

            // The display callback is only queued, so the receipt below usually goes out before
            // the UI shows the message.
            UISafeInvoker.Instance.BeginInvoke(new MethodCallInvoker(SafeDriverMessage), new object[] { id, message, false });

            _log.DebugFormat("Sending message has been received to the MCC: {0}", id);
            ByteStreamWriter writer = new ByteStreamWriter();
            writer.WriteChar('M');
            writer.WriteChar('R');
            BuildHeaderPacket(writer);
            writer.Write4ByteInteger(id);
            writer.WriteByte(0x07);
            byte[] msgData = writer.ToByteArray();

            SendMessageToMcc(msgData, MCCPacketType.DriverIdRead);
        }

        private void ParseFirmwareVersionNumbersResponse(ByteStreamReader reader)
        {
            // Six leading bytes are skipped, then two major/minor pairs are read, each followed by
            // one skipped byte. The pairs are passed to CheckForUpdates in the order they arrive.
            reader.MoveBytes(6);
            int cmpMajor = reader.ReadByte();
            int cmpMinor = reader.ReadByte();
            reader.MoveBytes(1);
            int asmpMajor = reader.ReadByte();
            int asmpMinor = reader.ReadByte();
            reader.MoveBytes(1);

            CheckForUpdates(cmpMajor, cmpMinor, asmpMajor, asmpMinor);

            UISafeInvoker.Instance.BeginInvoke(new MethodCallInvoker(SafePacketReceived), new object[] { DateTime.Now, MCCPacketType.Version });
        }

        private void ParseDownloadData(ByteStreamReader reader, string name)
        {
            char sub_type = (char)reader.ReadByte();
            // The provider is looked up by name on every download packet. The sub-type letter then
            // selects a header, verify or segment layout.
            IDownloadUpdateService downloadService = ServicesList.Instance["DownloadUpdates"] as IDownloadUpdateService;
            IDownloadUpdateProvider provider = downloadService[name];
            _log.InfoFormat("Received Download data {0} for {1} from MCC", sub_type, name);
            UInt32 file_length = 0;
            switch (sub_type)
            {
                case 'H':
                    // Header packet: file number, revision, 2-byte segment count and 4-byte file
                    // length, handed to the provider to start a new download.
                    int file_no = reader.ReadByte();
                    int revision = reader.ReadByte();
                    int total_segments = reader.Read2ByteInteger();
                    file_length = reader.Read4ByteUnsignedInteger();
                    provider.NewUpdateToDownload(file_no, revision, total_segments, file_length);
                    UISafeInvoker.Instance.BeginInvoke(new MethodCallInvoker(SafePacketReceived), new object[] { DateTime.Now, MCCPacketType.DownLoadReq });
                    break;

                case 'V':
                    // Verify packet: one byte is skipped, then the length, a 2-byte checksum and a
                    // 4-byte CRC are read. Note that VerifyDownload takes the CRC before the
                    // checksum.
                    reader.ReadByte();
                    file_length = reader.Read4ByteUnsignedInteger();
                    int checksum = reader.Read2ByteInteger();
                    UInt32 crc32 = reader.Read4ByteUnsignedInteger();
                    provider.VerifyDownload(file_length, crc32, checksum);
                    UISafeInvoker.Instance.BeginInvoke(new MethodCallInvoker(SafePacketReceived), new object[] { DateTime.Now, MCCPacketType.DownLoadVerify });
                    break;

                case 'D':
                    try
                    {
                        // Segment packet: file number, revision, total segments, segment number
                        // and length, then the data and a 2-byte sum.
                        file_no = reader.ReadByte();
                        int seg_revision = reader.ReadByte();
                        int total_segs = reader.Read2ByteInteger();
                        int seg_no = reader.Read2ByteInteger();
                        int seg_len = reader.Read2ByteInteger();
                        byte[] data = reader.ReadBytes(seg_len);
                        int sum = reader.Read2ByteInteger();

                        // The check value is the byte sum reduced to its low 16 bits. For example,
                        // 300 bytes of 0xFF sum to 76500, which gives 76500 - 65536 = 10964. A
                        // mismatch asks the MCC for the same segment again; a match passes a
                        // one-segment array to the provider.
                        int total = 0;
                        for (int i = 0; i < data.Length; i++)
                        {
                            total += data[i];
                        }

                        byte[] tmp_buf = BitConverter.GetBytes(total);
                        ushort total_check = BitConverter.ToUInt16(tmp_buf, 0);
                        if (total_check != sum)
                        {
                            _log.ErrorFormat("Segment {0} Checksum {1} not correct, calculated checksum = {2}", seg_no, sum, total_check);
                            DownloadNextSegment(name, seg_no);
                        }
                        else
                        {
                            SegmentData seg = new SegmentData(seg_no, data);
                            provider.SegmentsDownloaded(file_no, seg_revision, total_segs,
                                new SegmentData[] { seg });
                        }
                        UISafeInvoker.Instance.BeginInvoke(new MethodCallInvoker(SafePacketReceived), new object[] { DateTime.Now, MCCPacketType.DownLoadSegment });
                    }
                    catch (Exception ex)
                    {
                        _log.Error("Error downloading segment", ex);
                        provider.RequestSegmentFailed();
                        provider.RequestNextSegment();
                    }
                    break;

                default:
                    _log.ErrorFormat("Unknown download packet Data sub command {0}", sub_type);
                    break;
            }
        }

        private void ParsePredefinedFunction(ByteStreamReader reader)
        {
            // The id byte is cast straight to the enum without a range check. For the flag that
            // follows, only the value 1 counts as complete.
            MelbeMex.Transport.GenericProtocol.Logistics.PreDefinedFunction.PredefinedFunction id = (MelbeMex.Transport.GenericProtocol.Logistics.PreDefinedFunction.PredefinedFunction)reader.ReadByte();
            bool complete = false;
            if (reader.ReadByte() == 1)
            {
                complete = true;
            }
            int contentLength = this.Read2ByteUInterger(reader);
            // Zero-length content yields an empty array rather than null, so the callback always
            // receives an array.
            byte[] content = new byte[0];
            if (contentLength > 0)
            {
                content = reader.ReadBytes(contentLength);
            }
            UISafeInvoker.Instance.BeginInvoke(new MethodCallInvoker(SafePacketReceived), new object[] { DateTime.Now, MCCPacketType.PreDefinedFunction });
            UISafeInvoker.Instance.BeginInvoke(new MethodCallInvoker(SafePredefinedFunction), new object[] { id, complete, content });
        }

        #endregion
        #region Support functions
        /// <summary>
        /// The header is laid out as a 2-byte MobileId, a 1-byte FleetId, a 2-byte VehicleId, the
        /// protocol and hardware bytes, the GPS block, then the user name and a final byte. The
        /// byte cast keeps only the low 8 bits, so fleet 300 is written as 44.
        /// </summary>
        private void BuildHeaderPacket(ByteStreamWriter writer)
        {
            writer.Write2ByteInteger(MobileId);
            writer.WriteByte((byte)FleetId);
            writer.Write2ByteInteger(VehicleId);
            writer.WriteByte((byte)_protocolVersion);
            writer.WriteByte((byte)_hardwareType);

            BuildGpsPacket(writer);
            // A null user name writes nothing here, leaving only the final byte after the GPS
            // block. The name is written at its full length.
            if (UserName != null)
                writer.WriteASCIIString(UserName, UserName.Length);
            writer.WriteByte(0x0A);
        }

        private void BuildGpsPacket(ByteStreamWriter writer)
        {
            // This leading byte is always written. Both branches then write 23 bytes, so the
            // header keeps the same size with or without a fix.
            writer.WriteByte(18);

            if (HasGps)
            {
                // An unset DateTime formats with the 12-hour "hh" as "01/01/0001 12:00". A
                // position is only used when its timestamp differs from that value.
                if (GpsPosition.UTCDateTime.ToString("dd/MM/yyyy hh:mm", System.Globalization.CultureInfo.InvariantCulture) != "01/01/0001 12:00")
                {
                    //Lat and Long * 600 000 to fit inits
                    int latlon = ConvLatLon(GpsPosition.Latitude.DegreesDecimalMinutes);
                    writer.Write4ByteInteger(latlon);
                    latlon = ConvLatLon(GpsPosition.Longitude.DegreesDecimalMinutes);
                    writer.Write4ByteInteger(latlon);
                    writer.WriteByte((byte)GpsPosition.UTCDateTime.Day);
                    writer.WriteByte((byte)GpsPosition.UTCDateTime.Month);
                    // The year is sent as its offset from 2000, so year 2000 + n is written as n.
                    int year = GpsPosition.UTCDateTime.Year - 2000;
                    writer.WriteByte((byte)year);
                    writer.WriteByte((byte)GpsPosition.UTCDateTime.Hour);
                    writer.WriteByte((byte)GpsPosition.UTCDateTime.Minute);
                    writer.WriteByte((byte)GpsPosition.UTCDateTime.Second);
                    // Speed in knots is truncated toward zero and then cut to one byte, so values
                    // above 255 wrap around.
                    int speed = (int)GpsPosition.SpeedAsKnots;
                    writer.WriteByte((byte)speed);
                    writer.Write2ByteInteger((int)GpsPosition.Heading);
                    // Zero is written where the no-GPS branch puts the odometer.
                    writer.Write4ByteInteger(0);
                    writer.Write2ByteInteger(0); // altitude
                    return;
                }
            }
            // default if we have no gps data
            writer.Write4ByteUnsignedInteger(0x00000000);            // Latitude
            writer.Write4ByteUnsignedInteger(0x00000000);     // Longitude
            writer.WriteByte(0);     // D
            writer.WriteByte(0);     // M
            writer.WriteByte(0);     // Y
            writer.WriteByte(0);     // Hr
            writer.WriteByte(0);     // Min
            writer.WriteByte(0);     // Sec
            writer.WriteByte(0);     // Speed
            writer.Write2ByteInteger(0);    // Heading
            writer.Write4ByteInteger(0);   // Odometer
            writer.Write2ByteInteger(0);    // Altitude
        }

        private void BuildLoginPacket(ByteStreamWriter writer)
        {
            // The login packet is laid out as 'I', the header, the password as 4 ASCII characters,
            // the fleet phone book version, the predefined message list id, a separator byte, the
            // pre-trip question id and a final byte.
            writer.WriteChar('I');
            BuildHeaderPacket(writer);

            // Password
            writer.WriteASCIIString(_password, 4);

            IPhoneModel pbm = GetModel("Phone") as IPhoneModel;
            // Each missing model or service writes 0 in its slot, so the packet length stays
            // fixed.
            if (pbm != null)
            {
                writer.WriteByte((byte)pbm.FleetPhoneBookId.Version);
            }
            else
            {
                writer.WriteByte(0);
            }

            IJobsModel jobM = GetModel("Jobs") as IJobsModel;
            if (jobM != null)
            {
                writer.WriteByte((byte)jobM.PredefinedMessages.Id.Id);
            }
            else
            {
                writer.WriteByte(0);
            }

            writer.WriteByte(0x07);

            IPreTripService pretrip = ServicesList.Instance["PreTrip"] as IPreTripService;
            if (pretrip != null)
            {
                writer.WriteByte((byte)pretrip.QuestionsId);
            }
            else
            {
                writer.WriteByte(0);
            }

            writer.WriteByte(0x07);
        }

        protected override void KeepAlive()
        {
            ByteStreamWriter writer = new ByteStreamWriter();
            // A keep-alive is sent first in every case; the branches below only choose when the
            // next one is scheduled.
            writer.WriteChar('R');
            writer.WriteChar('J');
            BuildHeaderPacket(writer);
            writer.WriteByte(0x07);
            byte[] msgData = writer.ToByteArray();

            _log.Debug("Sending Keep Alive message to MCC");
            SendMessageToMcc(msgData, MCCPacketType.KeepAlive);

            if (AwaitingLoginResponse == MccDataHandlerLoginStatus.AwaitingLoginResponse)
            {
                // While a split packet is downloading, the counter is reset to zero, so the login
                // wait cannot time out during the download.
                _loginKeepAlives++;
                if (IsDownloadingSplitPacket)
                {
                    _loginKeepAlives = 0;
                }
                // Under the limit, the next keep-alive runs 2000 ms later. The 15th one therefore
                // comes roughly 30 seconds after the login acknowledgement.
                if (_loginKeepAlives < 15)
                {
                    SetTimer(2000, KEEP_ALIVE_COOKIE);
                }
                else
                {
                    // Without a cached login, the UI is told the login failed, polling returns to
                    // the normal interval and the login packet is dropped. With a cached login,
                    // the counter is reset and Resend is called; no timer is set on that path.
                    if (!IsLoginCacheBeingProcessed)
                    {
                        UISafeInvoker.Instance.BeginInvoke(new MethodCallInvoker(SafeLoginStatusChanged), new object[] { false, NO_MCC_CONNECTION });
                        SetTimer(KeepAliveMilliSeconds, KEEP_ALIVE_COOKIE);
                        _loginKeepAlives = 0;
                        AwaitingLoginResponse = MccDataHandlerLoginStatus.NoLogin;
                        // its dead get rid of it
                        LoginPacketAcked();
                    }
                    else
                    {
                        _loginKeepAlives = 0;
                        Resend();
                    }
                }
            }
            else
            {
                // Outside a login wait, keep-alives run at the configured KeepAliveMilliSeconds
                // interval.
                SetTimer(KeepAliveMilliSeconds, KEEP_ALIVE_COOKIE);
            }
        }

        protected override void SendAssetPacket()
        {
            // The asset packet is laid out as 'Z', the common header and the fields written by
            // BuildAssetPacket.
            ByteStreamWriter writer = new ByteStreamWriter();
            writer.WriteChar('Z');

            BuildHeaderPacket(writer);
            BuildAssetPacket(writer);

            byte[] msgData = writer.ToByteArray();

            SendMessageToMcc(msgData, MCCPacketType.Asset);
        }

        protected int ConvLatLon(double dLatLon)
        {
            // The value is multiplied by 600000 and rounded by Convert.ToInt32, which rounds
            // halves to even. For example, 1.5 gives 900000 and -37.8136 gives -22688160.
            return Convert.ToInt32(dLatLon * 600000.00);
        }

        private void SendMessageToMcc(byte[] data, MCCPacketType packetType)
        {
            // Every send in this class goes through this overload, which always passes true as the
            // third argument.
            SendMessageToMcc(data, packetType, true);
        }

        #endregion
    }
}
