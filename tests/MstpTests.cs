using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;
using System.Threading;
using System.Windows.Forms;
using System.Xml;
using MelbeMex.Services.Phone;
using MelbeMex.Stubs.Models;
using MelbeMex.Sys.Config;
using MelbeMex.Sys.Services;
using MelbeMex.Transport.CE.API;
using MelbeMex.Transport.CE.Core.M16;
using MelbeMex.Transport.CE.Core.Security;
using MelbeMex.Transport.CE.Core.Services;
using MelbeMex.Transport.CE.Jobs;
using MelbeMex.Transport.CE.PreTrip;
using MelbeMex.Transport.GenericProtocol.Logistics;
using MelbeMex.Transport.GenericProtocol.Logistics.Lists;
using MelbeMex.Transport.GenericProtocol.OldProtocol;
using Xunit;

namespace MelbeMex.Transport.CE.Core.Tests
{
    /// <summary>An interface's stand-in: members give the value set under their name (else the
    /// default); events keep their handlers under their name.</summary>
    public class Fake : RealProxy, IRemotingTypeInfo
    {
        public string TypeName { get; set; }
        public bool CanCastTo(Type type, object o) { return true; }
        public readonly Dictionary<string, object> Values = new Dictionary<string, object>();
        public Fake(Type type) : base(type) { }
        public T Of<T>() { return (T)GetTransparentProxy(); }
        public override IMessage Invoke(IMessage msg)
        {
            IMethodCallMessage call = (IMethodCallMessage)msg;
            string name = call.MethodName.Replace("get_", "");
            object value;
            if (name.StartsWith("add_"))
            {
                Values.TryGetValue(name.Substring(4), out value);
                Values[name.Substring(4)] = Delegate.Combine((Delegate)value, (Delegate)call.Args[0]);
                value = null;
            }
            else if (!Values.TryGetValue(name, out value))
            {
                Type type = ((MethodInfo)call.MethodBase).ReturnType;
                value = type.IsValueType && type != typeof(void) ? Activator.CreateInstance(type) : null;
            }
            return new ReturnMessage(value, null, 0, call.LogicalCallContext, call);
        }
    }

    public class MstpTests
    {
        private static readonly string Header = "\x5\xb\x5\0\xb\x1\x1\x12" + new string('\0', 23);

        /// <summary>The keep-alive timer's call, by hand.</summary>
        public class Handler : MstpDataHandler
        {
            public void Tick() { KeepAlive(); }
        }

        /// <summary>
        /// The MCC services joined as the start program joins them; the MCC is a loopback socket
        /// that does not answer. What the handler sends is taken from OnSendMessageToMcc, the
        /// MCC's data is fed to ParseDataPacket.
        /// </summary>
        private sealed class Unit : IDisposable
        {
            public readonly Handler Mstp = new Handler();
            public readonly InterfaceCommsService Comms = new InterfaceCommsService();
            public readonly LoginService Logins = new LoginService();
            public readonly MccLoginProvider Login = new MccLoginProvider();
            public readonly JobsModel Jobs = new JobsModel();
            public readonly PreTripService PreTrip = new PreTripService();
            public readonly Fake M16 = new Fake(typeof(IM16Service));
            public readonly List<byte[]> Sent = new List<byte[]>();
            public readonly List<string> Events = new List<string>();
            private readonly ModelsService _models = new ModelsService();
            private readonly StatusModel _status = new StatusModel();
            private readonly PhoneModel _phone = new PhoneModel();
            private readonly UdpClient _mcc = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));

            public Unit(bool gprs = true, bool run = true)
            {
                UiThread.Use();
                Cleanup();
                string status = Path.GetTempPath() + "mstp-status.txt", phone = Path.GetTempPath() + "mstp-phone.txt";
                File.WriteAllText(status, "CustomerBuild=2.5 Cust\nBattery=12.6\n");
                File.WriteAllText(phone, "FleetPhoneBookId=5.3\n");
                Fake phoneProvider = new Fake(typeof(IPhoneProvider));
                phoneProvider.Values["GprsActive"] = gprs;
                Fake phoneService = new Fake(typeof(IPhoneService));
                phoneService.Values["Provider"] = phoneProvider.Of<IPhoneProvider>();
                ServicesList.Instance.Add("M16", M16.Of<IService>());
                ServicesList.Instance.Add("Phone", phoneService.Of<IPhoneService>());
                Add("Models", _models, null, Jobs, "Jobs");
                _status.Initialise("Status", Section("<P File='" + status + "'/>"));
                _phone.Initialise("Phone", Section("<P File='" + phone + "'/>"));
                _models.AddProvider(_status);
                _models.AddProvider(_phone);
                Add("PreTrip", PreTrip, null, null, null);
                Add("Mcc", Comms, "<S EventFactoryType='MelbeMex.Sys.Threading.EventFactory, MelbeMex.Transport.CE.Core'><MCC_InitData IPEndpoint='127.0.0.1:"
                    + ((IPEndPoint)_mcc.Client.LocalEndPoint).Port + "' Port='0' FleetId='5' VehicleId='11'/></S>", Mstp, "MccDataHandler");
                Add("LoginService", Logins, null, Login, "MccLoginProvider");
                Mstp.OnSendMessageToMcc += (data, channel, type, old) => { lock (Sent) Sent.Add(data); };
                Mstp.OnPhoneBook += (data, owner) => Record("book", data);
                Mstp.OnPredefinedMessagesList += data => Record("messages", data);
                Mstp.OnPreTrip += data => Record("pretrip", data);
                Mstp.OnDriverMessage += (id, message, reply, name, address, number, lat, lon, expiry) => Record("message", id + " " + message);
                Mstp.OnPredefinedFunction += (function, start, parameters) => Record("function", function + " " + start + " " + BitConverter.ToString(parameters));
                Login.OnLoginStatusChanged += (name, result) => Record(name, result.Success + " " + result.Message);
                if (run)
                    Run();
            }

            public void Run()
            {
                Jobs.Run();
                PreTrip.Run();
                Comms.Run();
                Mstp.Run();
                Logins.Run();
                Login.Run();
            }

            /// <summary>The packets sent so far that start with that text.</summary>
            public List<string> SentStarting(string start)
            {
                lock (Sent)
                    return Sent.Select(Text).Where(s => s.StartsWith(start)).ToList();
            }

            public void Raise(string name, params object[] args)
            {
                ((Delegate)M16.Values[name]).DynamicInvoke(args);
                UiThread.Flush();
            }

            public void Parse(string data)
            {
                Assert.True(Mstp.ParseDataPacket(Bytes(data)));
                UiThread.Flush();
            }

            public void Dispose()
            {
                Comms.Dispose();
                _status.Dispose();
                _phone.Dispose();
                _mcc.Close();
                Cleanup();
            }

            private void Record(string name, object data)
            {
                List list = data as List;
                if (list != null)
                    data = list.ListType + " " + list.Id.Id + "." + list.Id.Version + ":" + string.Concat(list.ListItems.Select(i => " " + i.ItemId + " " + i.Name + (i is PhoneItem ? " " + ((PhoneItem)i).PhoneNumber : "")));
                lock (Events)
                    Events.Add(name + " " + data);
            }

            private static void Add(string name, IService service, string xml, IProvider provider, string providerName)
            {
                service.Initialise(name, Section(xml ?? "<S/>"));
                ServicesList.Instance.Add(name, service);
                if (provider != null)
                {
                    provider.Initialise(providerName, Section("<P Channel='3'/>"));
                    service.AddProvider(provider);
                }
            }

            private static IConfigSection Section(string xml)
            {
                XmlDocument document = new XmlDocument();
                document.LoadXml(xml);
                return new XmlConfigSection(document.DocumentElement);
            }

            private static void Cleanup()
            {
                foreach (string name in new[] { "M16", "Phone", "Models", "PreTrip", "Mcc", "LoginService", "GPS" })
                    ServicesList.Instance.Remove(name);
                foreach (string file in new[] { "packets.bin", "packetsSatellite.bin", "MobileIds.dat" })
                    File.Delete(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, file));
            }
        }

        private static byte[] Bytes(string text) { return text.Select(c => (byte)c).ToArray(); }
        private static string Text(byte[] data) { return new string(data.Select(b => (char)b).ToArray()); }

        [Theory]
        [InlineData(true, false, "LC\u0007\u0000\u0001", "True ", 1)]
        [InlineData(true, false, "LP", "False Password not valid", 0)]
        [InlineData(true, false, "LO", "False Logout, you are already logged into another Unit", 0)]
        [InlineData(true, false, "LU", "True You have been logged out of this unit as you have logged into another one.", 0)]
        [InlineData(true, true, "LP", "True Your cached login is invalid, please login again.", 0)]
        [InlineData(false, false, null, "False Can't connect to the internet, try again later.", 0)]
        public void LoginRepliesReachTheLoginService(bool gprs, bool cached, string reply, string expected, int users)
        {
            using (Unit unit = new Unit(gprs))
            {
                unit.Logins.Login("MccLoginProvider", "1234", "5678");
                if (reply != null)
                {
                    Assert.Equal(new[] { "I" + Header + "1234\n5678\u0003\u0000\a\u0000\a" }, unit.SentStarting("I"));
                    Assert.True(unit.Login.IsLoginInProcess);
                    unit.Mstp.IsLoginCacheBeingProcessed = cached;
                    unit.Parse(reply);
                }
                UiThread.Flush();
                Assert.Equal(new[] { "MccLoginProvider " + expected }, unit.Events);
                Assert.False(unit.Login.IsLoginInProcess);
                Assert.Equal(users, unit.Logins.UsersLoggedIn("MccLoginProvider").Length);
                Assert.Equal(users == 1, unit.Mstp.AllowFreeDial);
                IDriverInfo driver = unit.Login.GetDriverInfo();
                Assert.Equal(users == 1 ? "7 1234 5678 1234" : null, driver == null ? null : driver.DriverId + " " + driver.LoginId + " " + driver.PinNumber + " " + driver.DriverName);
            }
        }

        [Fact]
        public void UnansweredLoginEndsAfterFifteenKeepAlivesOnce()
        {
            using (Unit unit = new Unit())
            {
                unit.Logins.Login("MccLoginProvider", "1234", "5678");
                unit.Mstp.AcknowledgeReceived(new MCCPacket(Bytes("I"), 1, 1, 0));
                for (int i = 0; i < 40; i++)
                    unit.Mstp.Tick();
                UiThread.Flush();
                Assert.Equal(new[] { "MccLoginProvider False Can't connect to the internet, try again later." }, unit.Events);
            }
        }

        [Theory]
        [InlineData("KP\u0003\n\u00010399998888\vDepot\n\u0002000\vPolice\a", "book FleetPhoneBook 5.3: 1 Depot 0399998888 2 Police 000", "\u0000\a\u0000")]
        [InlineData("KD\u0002\n\u00070411\vHome\a", "book DriverPhoneBook -1.2: 7 Home 0411", "\u0000\a\u0000")]
        [InlineData("KM\u0009\n*12\vRunning late\n*13\vArrived\a", "messages Messages 9.0: 12 Running late 13 Arrived", "\u0009\a\u0000")]
        [InlineData("KQ\u0004\n*1\vTyres ok?\a", "pretrip PreTrip 4.0: 1 Tyres ok?", "\u0000\a\u0004")]
        [InlineData("M\u0005Call base\u000f", "message 5 Call base", null)]
        public void ListsAndMessagesFromMccRaiseTheirEventsAndAreKept(string data, string expected, string loginLists)
        {
            using (Unit unit = new Unit())
            {
                unit.Parse(data);
                Assert.Equal(new[] { expected }, unit.Events);
                Assert.Equal(data[0] == 'M' ? new[] { "MR" + Header + "\n\0\0\0\u0005\a" } : new string[0], unit.SentStarting("M"));
                unit.Logins.Login("MccLoginProvider", "1", "2");
                Assert.Equal(loginLists == null ? 0 : 1, unit.SentStarting("I").Count(i => i.EndsWith("\u0003" + loginLists + "\a")));
            }
        }

        [Theory]
        [InlineData("message", "MF", "Hello\a")]
        [InlineData("read", "MR", "\0\0\0\u0005\a")]
        [InlineData("reply", "MF", "Yes\a")]
        [InlineData("predefined", "MF", "Arrived\a")]
        [InlineData("wrong list", null, null)]
        [InlineData("IncomingCall", "KI", null)]
        [InlineData("IncomingSMS", "KP", null)]
        [InlineData("OutgoingCall", "KO", null)]
        [InlineData("OutGoingSMS", "KT", null)]
        [InlineData("PhoneNumberDialled", "KS", null)]
        public void MessagesAndCallReportsGoToTheMcc(string action, string start, string end)
        {
            using (Unit unit = new Unit())
            {
                unit.Parse("KM\u0009\n*12\vRunning late\n*13\vArrived\a");
                PhoneCallTypes type;
                if (action == "message")
                    unit.Mstp.SendMessage("Hello");
                else if (action == "read")
                    unit.Mstp.MessageRead(5);
                else if (action == "reply")
                    unit.Mstp.ReplyToMessage(5, "Yes");
                else if (Enum.TryParse(action, out type))
                    unit.Mstp.SendPhoneCallReport(type, 65, "0412345678", "SIM1", "");
                else
                    unit.Mstp.SendPreDefined(action == "predefined" ? 9 : 8, 0, 13);
                Assert.Equal(start == null ? new string[0] : new[] { start + Header + "\n" + (end ?? "0412345678\n\0ASIM1\a") }, unit.SentStarting("M").Concat(unit.SentStarting("K")));
            }
        }

        [Fact]
        public void VideoPositionsFunctionIsRaisedAndAnsweredWithAssetAndResult()
        {
            using (Unit unit = new Unit())
            {
                unit.Parse("Q\u0006\u0001\u0002\u0000ab");
                Assert.Equal(new[] { "function VideoTransportViewPositions True 61-62" }, unit.Events);
                Assert.Equal(new[] { "Q" + Header + "\n\u0006\u0001\u0001\u0000\u0001\u0012" }, unit.SentStarting("Q"));
                string asset = Assert.Single(unit.SentStarting("Z"));
                Assert.StartsWith("Z" + Header + "\n\u0002\u0005Cust\u0012\0\0\0\0\u0012", asset);
                Assert.EndsWith("\0\0\0\u007e", asset);
            }
        }

        [Fact]
        public void LogoutsGoOnceTheMobileIdIsKnownAndOnTheWatchList()
        {
            using (Unit unit = new Unit(run: false))
            {
                unit.Mstp.LogoutOnReboot(0);
                Assert.Empty(unit.SentStarting("O"));
                unit.Run();
                unit.Mstp.LogoutOnReboot(0);
                unit.Raise("OnWatchListChanged", WatchListStatus.Yes);
                Assert.Equal(3, unit.SentStarting("O" + Header + "\n\a").Count);
            }
            using (Unit unit = new Unit())
            {
                unit.Logins.Login("MccLoginProvider", "1234", "5678");
                unit.Parse("LC\u0007\u0000\u0000");
                Assert.NotNull(unit.Logins.IsLoggedIn("MccLoginProvider", "1234"));
                unit.Logins.Logout("MccLoginProvider", "1234");
                Assert.Equal("O" + Header + "1234\n\a", unit.SentStarting("O").Last());
                unit.Mstp.AcknowledgeReceived(new MCCPacket(Bytes("O"), 1, 1, 0));
                Assert.Empty(unit.Logins.UsersLoggedIn("MccLoginProvider"));
            }
        }

        [Fact]
        public void KeepAlivesGoEveryPeriodTheM16Sets()
        {
            using (Unit unit = new Unit())
            {
                unit.Raise("OnKeepAliveChanged", 1);
                for (int i = 0; i < 50 && unit.SentStarting("RJ").Count < 3; i++)
                    Thread.Sleep(100);
                Assert.Equal(new[] { "RJ" + Header + "\n\a" }, unit.SentStarting("RJ").Distinct());
                Assert.Equal(3, unit.SentStarting("RJ").Count);
            }
        }
    }
}
