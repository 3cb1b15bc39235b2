using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using System.Xml;
using MelbeMex.Stubs.Phone;
using MelbeMex.Sys.Config;
using MelbeMex.Sys.IO.Serial;
using MelbeMex.Sys.Services;
using MelbeMex.Transport.CE.API;
using MelbeMex.Transport.CE.Core.M16;
using MelbeMex.Transport.CE.Core.Security;
using MelbeMex.Transport.GenericProtocol;
using MelbeMex.Transport.GenericProtocol.OldProtocol;
using Xunit;
using static MelbeMex.Transport.CE.Core.M16.MCC_Iridium_Protocols;
using static MelbeMex.Transport.GenericProtocol.Logistics.PreDefinedFunction;

namespace MelbeMex.Transport.CE.Core.Tests
{
	/// <summary>
	/// The "Mcc" service with the MSTP data handler, a loopback UDP peer as the MCC, the M16 service
	/// on an in-process line and the phone stand-in.
	/// </summary>
	public class InterfaceCommsTests : IDisposable
	{
		/// <summary>The M16 unit's end of the M16 service's line: keeps the satellite MO frames, sends frames.</summary>
		public class Line : ISerialIO, ISerialIOFactory
		{
			public static Line Last;
			public readonly BlockingCollection<IDPGeneralPacket> Sent = new BlockingCollection<IDPGeneralPacket>();
			private readonly IDPPacketParser _parser = new IDPPacketParser();
			public SerialIORxHandler RxHandler { get; set; }
			public SerialIOErrorHandler ErrorHandler { get; set; }
			public ISerialIO Create(IConfigSection configSection, object context) { return Last = new Line(); }
			public void Dispose() { }

			public void TxBytes(byte[] data)
			{
				lock (_parser)
					foreach (byte b in data)
						if (_parser.AddByte(b) == IDPPacketParser.AddByteResult.PacketReady)
						{
							IDPGeneralPacket frame = _parser.LastPacket;
							if (frame.PacketType == IDPGeneralPacket.IDP_TYPE_SAT_DATA_PACKET_MO)
								Sent.Add(frame);
						}
			}

			public void Rx(byte type, params byte[] payload) { RxHandler(this, new IDPGeneralPacket(type, payload).Encode()); }
		}

		/// <summary>The MSTP data handler as the MSTP interface, sending what a test gives it.</summary>
		private class Handler : MstpDataHandler
		{
			public override InterfaceType InterfaceType { get { return InterfaceType.Mstp; } }
			public void Send(MCCPacketType type, params byte[] data) { SendMessageToMcc(data, type, false); }
		}

		private const int Unit = 5 * 256 + 11;
		private readonly UdpClient _peer = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
		private IPEndPoint _unit;
		private byte _sequence;
		private InterfaceCommsService _service;
		private Handler _handler;
		private M16Service _m16;
		private PhoneStandIn _phone;

		public InterfaceCommsTests()
		{
			UiThread.Use();
			Clean();
		}

		public void Dispose()
		{
			Stop();
			if (_phone != null)
				_phone.Dispose();
			_peer.Close();
			foreach (string name in new[] { "M16", "Mcc", "Phone" })
				ServicesList.Instance.Remove(name);
			Clean();
		}

		private static string Beside(string name)
		{
			return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, name);
		}

		private static void Clean()
		{
			foreach (string name in new[] { "packets.bin", "packetsSatellite.bin", "MobileIds.dat", "gprs" })
				File.Delete(Beside(name));
		}

		private static int QueueFile()
		{
			return BitConverter.ToInt32(File.ReadAllBytes(Beside("packets.bin")), 0);
		}

		/// <summary>Starts the service as the program does, MCC_InitData giving the peer, fleet 5 and the MSTP channel 7.</summary>
		private void Start(int vehicle = 11, string satelliteTypes = "")
		{
			XmlDocument doc = new XmlDocument();
			doc.LoadXml("<Service><Stream ClassName='" + typeof(Line).AssemblyQualifiedName + "'/></Service>");
			_m16 = new M16Service();
			_m16.Initialise("M16", new XmlConfigSection(doc.DocumentElement));
			ServicesList.Instance.Add("M16", _m16);
			doc.LoadXml(string.Format("<Service><MCC_InitData IPEndpoint='{0}' Port='0' FleetId='5' VehicleId='{1}' MstpChannel='7'/><Custom>{2}</Custom></Service>",
				_peer.Client.LocalEndPoint, vehicle, satelliteTypes));
			_service = new InterfaceCommsService();
			_service.Initialise("Mcc", new XmlConfigSection(doc.DocumentElement));
			_handler = new Handler();
			_handler.Initialise("MccDataHandler", new XmlConfigSection(null));
			_service.AddProvider(_handler);
			ServicesList.Instance.Add("Mcc", _service);
			((IRunnable)_service).Run();
		}

		/// <summary>Starts with the phone stand-in and the M16's satellite modem active.</summary>
		private void StartWithSatellite(string satelliteTypes)
		{
			_phone = new PhoneStandIn();
			_phone.Initialise("Phone", new XmlConfigSection(null));
			ServicesList.Instance.Add("Phone", _phone);
			Start(11, satelliteTypes);
			byte[] status = new byte[28];
			status[0] = 1;
			status[2] = (byte)SatelliteStatusData.BeamModemState_Enum._Active;
			status[27] = 13;
			Line.Last.Rx(IDPGeneralPacket.IDP_TYPE_SAT_STATUS_PACKET, status);
		}

		private void Stop()
		{
			if (_service != null)
				_service.Dispose();
			if (_m16 != null)
				_m16.Dispose();
		}

		/// <summary>The next data packet from the unit other than the handler's keep-alives ("RJ..."), which are acked.</summary>
		private IMccPacket Next(bool ack = true, int ms = 3000)
		{
			_peer.Client.ReceiveTimeout = ms;
			while (true)
			{
				IMccPacket packet = MccPackets.DecodeMccPacket(_peer.Receive(ref _unit));
				if (packet.PacketType == MccPacketType.Ack)
					continue;
				bool keepAlive = packet.Payload[0] == 'R' && packet.Payload.Length > 1;
				if (ack || keepAlive)
					Send(MccPackets.CreateMccAckPacket(packet.Channel, packet.UnitId, packet.SequenceNumber));
				if (!keepAlive)
					return packet;
			}
		}

		/// <summary>The payload in hex; a predefined function result as "Q" id ":" result.</summary>
		private static string Show(IMccPacket packet)
		{
			byte[] data = packet.Payload;
			return data[0] == 'Q' ? "Q" + data[33] + ":" + BitConverter.ToString(data, 37, data.Length - 38) : BitConverter.ToString(data);
		}

		private void Send(IMccPacket packet)
		{
			byte[] data = packet.ToByteArray;
			_peer.Send(data, data.Length, _unit);
		}

		private void Mcc(PredefinedFunction function)
		{
			Send(new MCCPacket(new byte[] { (byte)'Q', (byte)function, 1, 0, 0 }, 1, 1, (byte)MCCLayer.MccPacketType.Data) { iSequenceNumber = ++_sequence, iUnitId = Unit });
		}

		[Theory]
		[InlineData(11, 1)]
		[InlineData(12, 0)]
		public void QueueGoesOneAtATimeAndAfterARestartOnlyForTheSameVehicle(int vehicle, int resent)
		{
			Start();
			_handler.Send(MCCPacketType.Driver, 1);
			_handler.Send(MCCPacketType.Driver, 2);
			IMccPacket first = Next(false);
			Assert.Equal(new object[] { "01", 7, Unit }, new object[] { Show(first), first.Channel, first.UnitId });
			Assert.Throws<SocketException>(() => Next(false, 300));
			Send(MccPackets.CreateMccAckPacket(7, Unit, first.SequenceNumber));
			Assert.Equal("02", Show(Next(false)));
			Stop();

			Start(vehicle);
			if (resent == 1)
				Assert.Equal("02", Show(Next(false)));
			else
				Assert.Throws<SocketException>(() => Next(false, 500));
			Assert.Equal(resent, QueueFile());
			Assert.EndsWith("5|" + vehicle, File.ReadAllText(Beside("MobileIds.dat")).Trim());
		}

		[Fact]
		public void MessagesQueuedWhileAcksArriveGoOnceEach()
		{
			Start();
			Thread sender = new Thread(() => { for (int i = 128; i < 208; i++, Thread.Sleep(1)) _handler.Send(MCCPacketType.Driver, (byte)i); });
			sender.Start();
			List<byte> seen = new List<byte>();
			while (seen.Count < 80)
				seen.Add(Next().Payload[0]);
			sender.Join();
			Assert.Throws<SocketException>(() => Next(true, 500));
			Assert.Equal(Enumerable.Range(128, 80).Select(i => (byte)i), seen);
		}

		/// <summary>The head's 'R' payload is acked but stays queued (the MSTP handler keeps keep-alives).</summary>
		[Theory]
		[InlineData(PredefinedFunction.RemoveMccPacket, "52,52,02,Q2:02-00-00-00,Q3:52,Q4:01,Q5:01")]
		[InlineData(PredefinedFunction.DropMccQueue, "52,52,Q1:01")]
		public void PredefinedFunctionsWorkOnTheQueue(PredefinedFunction last, string wire)
		{
			Start();
			_handler.Send(MCCPacketType.Driver, (byte)'R');
			_handler.Send(MCCPacketType.Driver, 2);
			List<string> seen = new List<string> { Show(Next()) };
			foreach (PredefinedFunction function in new[] { PredefinedFunction.MccQueueCount, PredefinedFunction.GetFirstMccPacket, PredefinedFunction.SendNextMccPacket, last })
				Mcc(function);
			while (seen.Count < wire.Split(',').Length)
				seen.Add(Show(Next()));
			Assert.Equal(wire, string.Join(",", seen));
			Assert.Throws<SocketException>(() => Next(true, 500));
			Assert.Equal(0, QueueFile());
		}

		[Fact]
		public void RemovedPacketIsGoneFromTheSavedQueue()
		{
			// the function's result goes by satellite, so only the removal itself saves packets.bin
			StartWithSatellite("<Type>PreDefinedFunction2</Type>");
			_handler.Send(MCCPacketType.Driver, (byte)'R');
			Next();
			File.WriteAllText(Beside("gprs"), "0");
			Thread.Sleep(1000);
			Mcc(PredefinedFunction.RemoveMccPacket);
			IDPGeneralPacket frame;
			Assert.True(Line.Last.Sent.TryTake(out frame, 2000));
			Assert.Equal(0, QueueFile());
		}

		[Fact]
		public void UrgentAndKeepAlivePacketsBypassTheQueue()
		{
			Start();
			_handler.Send(MCCPacketType.Driver, (byte)'R');
			_handler.Send(MCCPacketType.Driver, 2);
			List<string> seen = new List<string> { Show(Next()) };
			_handler.Send(MCCPacketType.Urgent, 3);
			_handler.Send(MCCPacketType.KeepAlive, (byte)'R');
			Assert.Equal(2, QueueFile());
			for (int i = 0; i < 3; i++)
				seen.Add(Show(Next()));
			Assert.Equal("52,03,52,02", string.Join(",", seen));
		}

		[Fact]
		public void OnlyTheLogoffIsSentWhileOnTheWatchList()
		{
			Start();
			_handler.Send(MCCPacketType.Driver, 1);
			Assert.Equal("01", Show(Next()));
			Assert.Throws<SocketException>(() => Next(true, 500)); // its ack is taken
			Line.Last.Rx(IDPGeneralPacket.WATCHLIST, (byte)WatchListStatus.Yes);
			_handler.Send(MCCPacketType.Driver, 2);
			Mcc(PredefinedFunction.MccQueueCount);
			_handler.Logout(0);
			Assert.Equal((byte)'O', Next().Payload[0]);
			Assert.Throws<SocketException>(() => Next(true, 500));
			Line.Last.Rx(IDPGeneralPacket.WATCHLIST, (byte)WatchListStatus.No);
			Mcc(PredefinedFunction.MccQueueCount);
			Assert.Equal("Q2:00-00-00-00", Show(Next()));
		}

		[Fact]
		public void WithGprsDownSatelliteTypesGoInModemPartsAndBackToGprsWhenItReturns()
		{
			XmlDocument services = new XmlDocument();
			services.Load(Beside("Services.xml"));
			StartWithSatellite(services.SelectSingleNode("//Service[@Name='Mcc']/Custom").InnerXml);
			_handler.Send(MCCPacketType.Driver, (byte)'R');
			Assert.Equal("52", Show(Next()));
			File.WriteAllText(Beside("gprs"), "0");

			byte[] message = Enumerable.Range(0, 1000).Select(i => (byte)i).ToArray();
			List<string> parts = new List<string>();
			List<byte> sent = new List<byte>();
			IDPGeneralPacket frame;
			for (int i = 0; i < 5; i++)
			{
				Assert.True(Line.Last.Sent.TryTake(out frame, 2000));
				Iridium_MCC_Packet part = new MCC_Iridium_Protocols().DecodeToObject(frame.Payload);
				parts.Add(string.Format("{0}/{1}.{2}/{3}:{4}", part.iPacketNumber, part.iPacketTotal, part.IridiPacketNo, part.IridiPacketTotal, part.Payload.Length));
				sent.AddRange(part.Payload);
				Assert.Equal(new object[] { MCCPacketType.Driver, 7 }, new object[] { part.cMessageType, part.Channel });
				Line.Last.Rx(IDPGeneralPacket.IDP_TYPE_SAT_DATA_MO_RESULT, 1, part.SequenceNumber);
				if (i == 0)
					_handler.Send(MCCPacketType.Driver, message);
			}
			Assert.Equal("1/1.1/1:1,1/2.1/2:330,1/2.2/2:330,2/2.1/2:330,2/2.2/2:10", string.Join(",", parts));
			Assert.Equal(new[] { (byte)'R' }.Concat(message), sent);

			_handler.Send(MCCPacketType.Driver, 2);
			Assert.True(Line.Last.Sent.TryTake(out frame, 2000));
			File.WriteAllText(Beside("gprs"), "1");
			Assert.Equal("02", Show(Next()));
		}
	}
}
