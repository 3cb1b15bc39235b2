using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;
using System.Threading;
using System.Windows.Forms;
using System.Xml;
using MelbeMex.Sys;
using MelbeMex.Sys.Config;
using MelbeMex.Sys.Services;
using MelbeMex.Transport.CE.API;
using MelbeMex.Transport.CE.API.Model;
using MelbeMex.Transport.CE.Core.M16;
using MelbeMex.Transport.CE.Core.Security;
using MelbeMex.Transport.CE.Core.ShellApi;
using MelbeMex.Transport.GenericProtocol;
using Xunit;

namespace MelbeMex.Transport.CE.Core.Tests
{
	// the Shell API service on a loopback port, asked with the project's packets
	public class ShellApiServiceTests : IDisposable
	{
		static readonly string[] Names = { "Mcc", "LoginService", "Models", "M16" };
		readonly Double _status = new Double(typeof(IStatusModel)), _phone = new Double(typeof(IPhoneModel), typeof(ISummary)),
			_m16 = new Double(typeof(IM16Service), typeof(IService)), _driver = new Double(typeof(IDriverInfo));
		readonly ShellApiService _service = new ShellApiService();
		readonly UdpClient _app = App(), _app2 = App();
		readonly IPEndPoint _shellApi;
		readonly Form[] _windows = new Form[2];
		bool _loggedIn = true;

		public ShellApiServiceTests()
		{
			// the main window with the UI invoker, as the start program makes them, and another
			var ready = new ManualResetEvent(false);
			new Thread(() =>
			{
				for (int i = 0; i < 2; i++)
					(_windows[i] = new Form { Text = i == 0 ? "MelbeMex Shell" : "Other" }).Show();
				Hide(typeof(UISafeInvoker), null, "_instance", new UISafeInvoker(_windows[0]));
				ready.Set();
				Application.Run();
			}) { IsBackground = true }.Start();
			ready.WaitOne();
			Double models = new Double(typeof(IModelList)), provider = new Double(typeof(ILoginProvider), typeof(IDriverInfoProvider));
			models.On["GetModel"] = a => ((string)a[0] == "Phone" ? _phone : _status).Proxy;
			_status.Set(new { SerialNumber = "SN-5080" });
			_phone.Set(new { Summary = "2 new", GprsStatus = true, IsOnCall = false });
			provider.Set(new { Name = "MccLoginProvider" });
			provider.On["UsersLoggedIn"] = a => new IUser[_loggedIn ? 1 : 0];
			provider.On["GetDriverInfo"] = a => _loggedIn ? _driver.Proxy : null;
			var login = new LoginService();
			login.AddProvider((IProvider)provider.Proxy);
			var mcc = new InterfaceCommsService(); // ids as the MCC sets them
			Hide(mcc.GetType(), mcc, "_fleetId", 400);
			Hide(mcc.GetType(), mcc, "_vehicleId", 500);
			object[] services = { mcc, login, models.Proxy, _m16.Proxy };
			for (int i = 0; i < 4; i++)
				ServicesList.Instance.Add(Names[i], (IService)services[i]);

			var probe = new UdpClient(0);
			_shellApi = new IPEndPoint(IPAddress.Loopback, ((IPEndPoint)probe.Client.LocalEndPoint).Port);
			probe.Close();
			var doc = new XmlDocument();
			doc.LoadXml("<Service Port='" + _shellApi.Port + "'/>");
			_service.Initialise("ShellApi", new XmlConfigSection(doc.DocumentElement));
		}

		public void Dispose()
		{
			_service.Dispose();
			foreach (string name in Names)
				ServicesList.Instance.Remove(name);
			_app.Close();
			_app2.Close();
			_windows[0].Invoke(new MethodInvoker(() => { Array.ForEach(_windows, w => w.Close()); Application.ExitThread(); }));
		}

		[Fact]
		public void DeviceInfo()
		{
			var info = Ask<DeviceInfoPacket>(new RequestDeviceInfoPacket());
			Assert.Equal("400 500 SN-5080", info.FleetId + " " + info.VehicleId + " " + info.SerialNumber);
		}

		[Theory]
		[InlineData(2, false, true, false, "User Not Logged In")]
		[InlineData(2, true, false, false, "Can't start phone call as no GPRS")]
		[InlineData(2, true, true, true, "Can't start phone call as on another call")]
		[InlineData(3, false, true, false, "User Not Logged In")]
		[InlineData(5, false, true, false, "User Not Logged In")]
		public void RefusedCommand(int command, bool loggedIn, bool gprs, bool onCall, string error)
		{
			_loggedIn = loggedIn;
			_phone.Set(new { GprsStatus = gprs, IsOnCall = onCall });
			var reply = Ask<ErrorMessagePacket>(command == 2 ? new StartPhoneCallPacket() : command == 3 ? (SegmentLayer)new StartNavigationPacket { Name = "" } : new SendMessagePacket());
			Assert.Equal(command + " " + error, reply.Command + " " + reply.Message);
		}

		[Fact]
		public void AcceptedCommandsReachTheUiAndACallTheMainWindow()
		{
			var got = new BlockingCollection<string>();
			_service.OnStartPhoneCall += number => got.Add("call " + number);
			_service.OnStartNavigation += (name, lat, lon) => got.Add("nav " + name + " " + lat + " " + lon);
			_service.OnSendMessage += text => got.Add("message " + text);
			Assert.True(Win32.ActivateApplication(_windows[1].Text));
			Assert.True(Becomes(_windows[1]));
			Send(new StartPhoneCallPacket { PhoneNumber = "0412345678" });
			Send(new StartNavigationPacket { Name = "Depot", Latitude = -37.5f, Longitude = -144.25f });
			Send(new SendMessagePacket { Message = "Läuft" });
			foreach (string expected in new[] { "call 0412345678", "nav Depot -37.5 -144.25", "message Läuft" })
				Assert.Equal(expected, got.Take(new CancellationTokenSource(3000).Token));
			Assert.True(Becomes(_windows[0]));
		}

		[Theory]
		[InlineData(RequestedState.Ignition, true, "On")]
		[InlineData(RequestedState.Ignition, false, "Off")]
		[InlineData(RequestedState.IsDriverLoggedIn, true, "true")]
		[InlineData(RequestedState.IsDriverLoggedIn, false, "false")]
		public void RequestState(RequestedState state, bool on, string value)
		{
			_status.Set(new { Ignition = on ? TriStateStatus.ON : TriStateStatus.Off });
			_loggedIn = on;
			var reply = Ask<CurrentStatePacket>(new RequestStatePacket { State = state });
			Assert.Equal(state + " " + value, reply.State + " " + reply.Value);
		}

		[Fact]
		public void MdtStateGoesBetweenM16AndEachAppOnce()
		{
			foreach (UdpClient app in new[] { _app, _app, _app2 })
				Send(new RequestStatePacket { State = RequestedState.MDTState }, app);
			Sync(_app);
			Sync(_app2);
			Assert.Equal("RequestJobStateRequestJobStateRequestJobState", string.Concat(_m16.Calls));
			_m16.Raise("OnJobStateChanged", 5);
			foreach (UdpClient app in new[] { _app, _app2 })
			{
				var state = Receive<CurrentStatePacket>(app);
				Assert.Equal("MDTState 5", state.State + " " + state.Value);
				Sync(app);
			}
			Send(new SendCurrentStatePacket { State = RequestedState.MDTState, Value = "3" });
			Sync(_app);
			Assert.Equal("SendJobStateChanged3", _m16.Calls.ToArray()[3]);
		}

		[Fact]
		public void SmsStateGoesToEachAppOnceUntilUnregistered()
		{
			_phone.Set(new { UnreadSmsMessages = true });
			foreach (UdpClient app in new[] { _app, _app, _app2 })
			{
				Send(new RegisterSmsStateEventPacket { Action = RegisterSMSEventAction.Register }, app);
				AssertSmsState(app, true);
			}
			_phone.Raise("OnSmsUpdated", _phone.Proxy);
			AssertSmsState(_app, true);
			Sync(_app);
			Send(new RegisterSmsStateEventPacket { Action = RegisterSMSEventAction.UnRegister });
			Sync(_app);
			_phone.Set(new { UnreadSmsMessages = false });
			_phone.Raise("OnSmsReadChanged", _phone.Proxy);
			Sync(_app);
			AssertSmsState(_app2, true);
			AssertSmsState(_app2, false);
		}

		[Fact]
		public void DriverInfoOrNotLoggedIn()
		{
			var driver = new { DriverId = 5, LoginId = 6, PinNumber = 1234, LastLogin = new DateTime(2024, 3, 17, 13, 45, 0), DriverName = "Ann" };
			_driver.Set(driver);
			var request = new SegmentLayer { Version = 1, Type = 9 };
			var reply = Ask<DriverInfoPacket>(request);
			Assert.Equal(driver, new { reply.DriverId, reply.LoginId, reply.PinNumber, reply.LastLogin, reply.DriverName });
			_loggedIn = false;
			Assert.Equal("User Not Logged In", Ask<ErrorMessagePacket>(request).Message);

			// an app on another host is refused, whether or not a driver is logged in
			_loggedIn = true;
			IPAddress other = NetworkInterface.GetAllNetworkInterfaces().SelectMany(n => n.GetIPProperties().UnicastAddresses).Select(u => u.Address)
				.FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(a));
			if (other != null)
				using (var remote = new UdpClient(new IPEndPoint(other, 0)))
				{
					remote.Client.ReceiveTimeout = 3000;
					byte[] bytes = request.GetBytes();
					remote.Send(bytes, bytes.Length, new IPEndPoint(other, _shellApi.Port));
					Assert.Equal("Driver info is given to local apps only", Receive<ErrorMessagePacket>(remote).Message);
				}
		}

		// The command sets M7 and M7R screens only; on Hardware_5080 it changes nothing and has no answer.
		[Fact]
		public void ScreenBrightnessOnHardware5080()
		{
			Assert.Equal(Utility.HardwareTypes.Hardware_5080, Utility.HardwareType);
			int level = Utility.Brightness;
			Send(new SetScreenBrightnessPacket { Brightness = 3 });
			Sync(_app);
			Assert.Equal(level, Utility.Brightness);
		}

		// start, version, type, 2-byte length, data, checksum, end
		[Theory]
		[InlineData("02016300006403", "99 Unknown Shell API command 99")]
		[InlineData("02016300000003", "0 Error reading Shell API command: Segment checksum 0x00, expected 0x64")]
		[InlineData("02010A00010B1703", "10 Brightness must be 1 to 10")]
		public void BadCommandIsAnsweredWithAnError(string hex, string error)
		{
			SendHex(_app, hex);
			var reply = Receive<ErrorMessagePacket>(_app);
			Assert.StartsWith(error, reply.Command + " " + reply.Message);
			Sync(_app);
		}

		[Fact]
		public void EachDatagramIsReadOnItsOwn()
		{
			SendHex(_app, "020104000501"); // truncated
			Send(new RequestDeviceInfoPacket(), _app2);
			Assert.Equal(500, Receive<DeviceInfoPacket>(_app2).VehicleId);
			SendHex(_app, "02016300000003");
			Receive<ErrorMessagePacket>(_app);
			SendHex(_app, "5A5A"); // stray bytes after an error
			Assert.Equal("Error reading Shell API command: Unexpected byte 0x5A before a segment start", Receive<ErrorMessagePacket>(_app).Message);
		}

		void SendHex(UdpClient app, string hex)
		{
			var bytes = new byte[hex.Length / 2];
			for (int i = 0; i < bytes.Length; i++)
				bytes[i] = Convert.ToByte(hex.Substring(2 * i, 2), 16);
			app.Send(bytes, bytes.Length, _shellApi);
		}

		static void Hide(Type type, object o, string field, object value)
		{
			type.GetField(field, BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance).SetValue(o, value);
		}

		static bool Becomes(Form form)
		{
			for (int i = 0; i < 100; i++, Thread.Sleep(20))
				if ((bool)form.Invoke(new Func<bool>(() => Form.ActiveForm == form)))
					return true;
			return false;
		}

		static UdpClient App()
		{
			var app = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
			app.Client.ReceiveTimeout = 3000;
			return app;
		}

		void Send(SegmentLayer packet, UdpClient app = null)
		{
			byte[] bytes = packet.GetBytes();
			(app ?? _app).Send(bytes, bytes.Length, _shellApi);
		}

		T Ask<T>(SegmentLayer packet)
		{
			Send(packet);
			return Receive<T>(_app);
		}

		static T Receive<T>(UdpClient app)
		{
			IPEndPoint from = null;
			var parser = new SegmentLayerPacketParser();
			foreach (byte b in app.Receive(ref from))
				parser.AddByte(b);
			return (T)Activator.CreateInstance(typeof(T), parser.LastPacket);
		}

		// answers come in order: all sent to the app before this one are in
		void Sync(UdpClient app)
		{
			Send(new RequestStatePacket { State = RequestedState.IsDriverLoggedIn }, app);
			Assert.Equal(RequestedState.IsDriverLoggedIn, Receive<CurrentStatePacket>(app).State);
		}

		void AssertSmsState(UdpClient app, bool unread)
		{
			var state = Receive<SMSStatePacket>(app);
			Assert.Equal(unread + " 2 new", state.HasUnread + " " + state.SmsSummary);
		}

		// double of a service, model or provider: answers from On, where event handlers go too; records other calls
		class Double : RealProxy, IRemotingTypeInfo
		{
			readonly Type[] _types;
			public readonly Dictionary<string, Func<object[], object>> On = new Dictionary<string, Func<object[], object>>();
			public readonly BlockingCollection<string> Calls = new BlockingCollection<string>();
			public readonly object Proxy;

			public Double(params Type[] types) : base(types[0])
			{
				_types = types;
				Proxy = GetTransparentProxy();
			}

			public string TypeName { get; set; }

			public bool CanCastTo(Type type, object o)
			{
				return Array.Exists(_types, type.IsAssignableFrom);
			}

			public void Set(object properties)
			{
				foreach (PropertyInfo property in properties.GetType().GetProperties())
					On["get_" + property.Name] = a => property.GetValue(properties, null);
			}

			public void Raise(string name, object arg)
			{
				On[name](new[] { arg });
			}

			public override IMessage Invoke(IMessage message)
			{
				var call = (IMethodCallMessage)message;
				object result = null;
				if (call.MethodName.StartsWith("add_"))
					On[call.MethodName.Substring(4)] = ((Delegate)call.Args[0]).DynamicInvoke;
				else if (On.ContainsKey(call.MethodName))
					result = On[call.MethodName](call.Args);
				else
					Calls.Add(call.MethodName + string.Concat(call.Args));
				return new ReturnMessage(result, null, 0, call.LogicalCallContext, call);
			}
		}
	}
}
