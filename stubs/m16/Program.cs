// Stand-in for the M16 modem unit: the vehicle device the terminal's M16 service speaks to in IDP
// frames (IDPGeneralPacket) over a serial line. It starts a socat pty pair, opens the end LINK.unit
// itself and leaves LINK (default /tmp/melbemex-m16) for the program's serial factory. It acknowledges
// each frame, logs it, answers requests from the state it holds (fleet and unit id, MDT server
// address, revision 10.27, MCC channels, keep alive, watch list, job state, satellite status, held
// MT data) with the payloads the M16 service reads (see src/M16/M16Service.cs), and reports what a
// tester types or pipes in:
//
//   LD_PRELOAD=$PWD/stubs/ptymodem.so mono M16StandIn.exe [LINK] [MDT server host:port]
//
//   engine                     an engine report
//   watch unknown|no|yes       a watch-list change
//   job <state>                a job (MDT) state change
//   sat <state> <signal>       a satellite status (state as BeamModemState_Enum, e.g. _Active)
//   mt <channel> <type> <hex>  satellite MT data: an Iridium MCC packet (type as MCCPacketType), held
//                              until the terminal clears it
//   mo ok|fail                 the result given to the terminal's satellite MO data from now on
//   send <type> <hex>          any frame (type a character or 0xNN)
//   quit                       stop (as Ctrl-C does); at the end of the input it keeps serving
using System;
using System.Diagnostics;
using Process = System.Diagnostics.Process;
using System.IO;
using System.IO.Ports;
using System.Threading;
using MelbeMex.Sys;
using MelbeMex.Sys.IO;
using MelbeMex.Sys.IO.Serial;
using MelbeMex.Transport.CE.API;
using MelbeMex.Transport.CE.Core;
using MelbeMex.Transport.CE.Core.IO;
using MelbeMex.Transport.CE.Core.M16;

namespace M16StandIn
{
	public static class Program
	{
		private const byte CR = 0x0D;
		// the engine report of a 10.27 unit: battery 25 V, coolant 80, gear 5, odometer 100 km, 60 km/h, GPS odometer 3 km
		private const string Engine = "01F4 FA 0050 2900 19 82 0898 16 0007 01 00 000A 010203 000003E8 00000000 00000078 00001388 00000064"
			+ " 34120005 3C80 00000032 0000000000 0014 FF38 0064 0000 00001C20";

		private static ISerialIO _port;
		private static readonly IDPPacketParser _parser = new IDPPacketParser();
		private static readonly MCC_Iridium_Protocols _iridium = new MCC_Iridium_Protocols();
		private static string _server = "127.0.0.1:9700";
		private static WatchListStatus _watch = WatchListStatus.No;
		private static int _job;
		private static SatelliteStatusData.BeamModemState_Enum _satState = SatelliteStatusData.BeamModemState_Enum._Active;
		private static byte _signal = 3;
		private static byte[] _mt;
		private static bool _moOk = true;

		public static void Main(string[] args)
		{
			string link = args.Length > 0 ? args[0] : "/tmp/melbemex-m16";
			if (args.Length > 1)
				_server = args[1];
			// setpriv ends socat (which removes its links) when this program ends, however it ends
			Process.Start(new ProcessStartInfo("setpriv", string.Format(
				"--pdeathsig TERM socat pty,raw,echo=0,link={0} pty,raw,echo=0,link={0}.unit", link)) { UseShellExecute = false });
			for (int i = 0; i < 50 && !File.Exists(link + ".unit"); i++)
				Thread.Sleep(100);
			SerialPort serial = new SerialPort(link + ".unit", 38400);
			serial.Open();
			_port = new StreamSerialIO(serial.BaseStream);
			_port.RxHandler = Rx;
			_port.ErrorHandler = delegate(ISerialIO sender, Exception ex) { Console.WriteLine("serial error: " + ex.Message); };
			Console.WriteLine("M16 stand-in on {0} (the program opens {1})", link + ".unit", link);

			string line;
			while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
			{
				try
				{
					Command(line.Trim().Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries));
				}
				catch (Exception ex)
				{
					Console.WriteLine("bad line '{0}': {1}", line, ex.Message);
				}
			}
			if (line == null)
				Thread.Sleep(Timeout.Infinite);
			// closing ends the pending read, which would keep the process alive
			_port.ErrorHandler = null;
			_port.Dispose();
		}

		private static void Command(string[] words)
		{
			if (words.Length == 0)
				return;
			ByteStreamWriter payload = new ByteStreamWriter();
			byte type;
			switch (words[0])
			{
				case "engine":
					type = IDPGeneralPacket.IDP_PACKETTYPE_ENGINE_DATA;
					payload.WriteByteArray(Hex(Engine));
					break;
				case "watch":
					_watch = (WatchListStatus)Enum.Parse(typeof(WatchListStatus), words[1], true);
					type = Answer(IDPGeneralPacket.WATCHLIST, null, payload);
					break;
				case "job":
					_job = int.Parse(words[1]);
					type = Answer(IDPGeneralPacket.IDP_PACKETTYPE_MDT_STATE, null, payload);
					break;
				case "sat":
					_satState = (SatelliteStatusData.BeamModemState_Enum)Enum.Parse(typeof(SatelliteStatusData.BeamModemState_Enum), words[1], true);
					_signal = byte.Parse(words[2]);
					type = Answer(IDPGeneralPacket.IDP_TYPE_SAT_STATUS_PACKET, null, payload);
					break;
				case "mt":
					MCC_Iridium_Protocols.Iridium_MCC_Packet packet = new MCC_Iridium_Protocols.Iridium_MCC_Packet();
					packet.Channel = int.Parse(words[1]);
					packet.cMessageType = (MCCPacketType)Enum.Parse(typeof(MCCPacketType), words[2], true);
					packet.iPacketNumber = packet.iPacketTotal = 1;
					packet.Payload = Hex(words.Length > 3 ? words[3] : "");
					_mt = _iridium.EncodeToArray(packet);
					type = Answer(IDPGeneralPacket.IDP_TYPE_SAT_DATA_PACKET_MT, null, payload);
					break;
				case "mo":
					_moOk = words[1] == "ok";
					return;
				case "send":
					type = words[1].StartsWith("0x") ? Convert.ToByte(words[1], 16) : (byte)words[1][0];
					payload.WriteByteArray(Hex(words.Length > 2 ? words[2] : ""));
					break;
				default:
					Console.WriteLine("unknown command " + words[0]);
					return;
			}
			Send(type, payload);
		}

		private static void Rx(ISerialIO sender, byte[] data)
		{
			foreach (byte b in data)
			{
				IDPPacketParser.AddByteResult result = _parser.AddByte(b);
				if (result == IDPPacketParser.AddByteResult.Error)
					Console.WriteLine("bad frame: " + _parser.LastError);
				if (result != IDPPacketParser.AddByteResult.PacketReady)
					continue;
				IDPGeneralPacket packet = _parser.LastPacket;
				if (packet.PacketType == IDPGeneralPacket.IDP_ACK)
					continue;
				byte[] request = packet.Payload ?? new byte[0];
				Console.WriteLine("<- {0} {1}", Name(packet.PacketType), StringHelper.GetBufferHexString(request, true, false));
				_port.TxBytes(new IDPACKPacket().Encode());
				ByteStreamWriter payload = new ByteStreamWriter();
				byte type = Answer(packet.PacketType, request, payload);
				if (type != 0)
					Send(type, payload);
			}
		}

		/// <summary>
		/// Writes the answer to a request (or, with a null request, the report of the state) and gives
		/// its frame type; 0 when there is nothing to answer.
		/// </summary>
		private static byte Answer(byte type, byte[] request, ByteStreamWriter payload)
		{
			switch (type)
			{
				case IDPGeneralPacket.IDP_TYPE_FLEET_UNITID:
					payload.Write4ByteInteger(5);
					payload.Write4ByteInteger(11);
					break;
				case IDPGeneralPacket.IDP_TYPE_MDTSERVER_ADRESS:
				case IDPGeneralPacket.IDP_TYPE_LISTENER_ADRESS:
					payload.WriteASCIIStringDelimited(_server, -1, CR);
					break;
				case IDPGeneralPacket.IDP_TYPE_REVISION:
					payload.WriteByteArray(new byte[] { IDPGeneralPacket.REVISION_FW_VERSION, 10, 27 });
					break;
				case IDPGeneralPacket.IDP_TYPE_MCC_ADDRESS_CHANNELS:
					payload.WriteByteArray(new byte[] { (byte)InterfaceType.Logistics, 1, (byte)InterfaceType.Mstp, 2, (byte)InterfaceType.DrvPts, 3 });
					break;
				case IDPGeneralPacket.IDP_TYPE_KEEP_ALIVE_UPDATE:
					payload.Write4ByteInteger(60);
					break;
				case IDPGeneralPacket.WATCHLIST:
					payload.WriteByte((byte)_watch);
					break;
				case IDPGeneralPacket.IDP_PACKETTYPE_ENGINE_DATA:
					payload.WriteByteArray(Hex(Engine));
					break;
				case IDPGeneralPacket.IDP_PACKETTYPE_MDT_STATE:
					if (request != null && request.Length > 0)
					{
						_job = new ByteStreamReader(request).Read4ByteInteger();
						return 0;
					}
					payload.Write4ByteInteger(_job);
					break;
				case IDPGeneralPacket.IDP_TYPE_SAT_STATUS_PACKET:
					// present, MO waiting, state, signal, eleven 2-byte SBD values, MT waiting, IMEI
					payload.WriteByteArray(new byte[] { 1, 0, (byte)_satState, _signal });
					payload.WriteByteArray(new byte[22]);
					payload.WriteByte(_mt != null ? (byte)1 : (byte)0);
					payload.WriteASCIIStringDelimited("300234010753370", -1, CR);
					break;
				case IDPGeneralPacket.IDP_TYPE_SAT_DATA_PACKET_MO:
					MCC_Iridium_Protocols.Iridium_MCC_Packet mo = _iridium.DecodeToObject(request);
					Console.WriteLine("   satellite MO {0} on channel {1}, sequence {2}: {3}", mo.cMessageType, mo.Channel, mo.SequenceNumber,
						StringHelper.GetBufferHexString(mo.Payload, true, false));
					payload.WriteByteArray(new byte[] { _moOk ? (byte)1 : (byte)0, mo.SequenceNumber });
					return IDPGeneralPacket.IDP_TYPE_SAT_DATA_MO_RESULT;
				case IDPGeneralPacket.IDP_TYPE_SAT_DATA_PACKET_MT:
					// a request with an MTMSN clears the held MT data; one without reads it
					if (_mt == null || (request != null && request.Length > 0))
					{
						_mt = null;
						return 0;
					}
					payload.WriteByteArray(_mt);
					break;
				default:
					return 0;
			}
			return type;
		}

		private static void Send(byte type, ByteStreamWriter payload)
		{
			byte[] data = payload.ToByteArray();
			Console.WriteLine("-> {0} {1}", Name(type), StringHelper.GetBufferHexString(data, true, false));
			_port.TxBytes(new IDPGeneralPacket(type, data).Encode());
		}

		private static string Name(byte type)
		{
			return type > 0x20 && type < 0x7F ? "'" + (char)type + "'" : "0x" + type.ToString("X2");
		}

		private static byte[] Hex(string text)
		{
			text = text.Replace(" ", "");
			byte[] bytes = new byte[text.Length / 2];
			for (int i = 0; i < bytes.Length; i++)
				bytes[i] = Convert.ToByte(text.Substring(i * 2, 2), 16);
			return bytes;
		}
	}
}
