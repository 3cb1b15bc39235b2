// Stand-in for the MCC fleet server: a plain UDP peer on loopback for trying the terminal's MCC link.
// It acknowledges each data packet it receives, logs what it receives, and sends the data a tester
// types (or pipes from a file) to the terminal: the last address it heard from, or one given.
//
//   mono MccStandIn.exe <port> [<terminal host:port> <unit id>]
//
// Input lines:
//   <channel> <hex payload>   data on a channel (split into packets of 700 bytes when longer)
//   old <hex payload>         data in the old protocol
//   to <host:port> <unit id>  the terminal to send to
//   again                     send the last packet again (a duplicate)
//   ack on|off                acknowledge received data, or not (to make the terminal retry)
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using MelbeMex.Sys;
using MelbeMex.Sys.IO.Network;
using MelbeMex.Transport.GenericProtocol;
using MelbeMex.Transport.GenericProtocol.OldProtocol;

namespace MccStandIn
{
	public static class Program
	{
		private static UdpClient _client;
		private static IPEndPoint _terminal;
		private static int _unitId;
		private static bool _ack = true;
		private static byte _sequence;
		private static byte[] _last;
		private static readonly ManualResetEvent _heard = new ManualResetEvent(false);

		public static int Main(string[] args)
		{
			if (args.Length != 1 && args.Length != 3)
			{
				Console.Error.WriteLine("usage: MccStandIn.exe <port> [<terminal host:port> <unit id>]");
				return 2;
			}
			_client = new UdpClient(new IPEndPoint(IPAddress.Loopback, int.Parse(args[0])));
			if (args.Length == 3)
				SetTerminal(args[1], args[2]);
			UdpMonitor monitor = new UdpMonitor(_client);
			monitor.Received += Received;
			monitor.Error += delegate(object sender, ErrorArgs e) { Console.WriteLine("receive error: " + e.Cause.Message); };
			monitor.Start();
			Console.WriteLine("MCC stand-in listening on {0}", _client.Client.LocalEndPoint);

			string line;
			while ((line = Console.ReadLine()) != null)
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
			monitor.Dispose();
			return 0;
		}

		private static void Command(string[] words)
		{
			if (words.Length == 0)
				return;
			if (words[0] == "to")
				SetTerminal(words[1], words[2]);
			else if (words[0] == "ack")
				_ack = words[1] == "on";
			else if (words[0] == "again")
				Send(_last);
			else
			{
				byte[] payload = Hex(words.Length > 1 ? words[1] : "");
				//data waits for a terminal to send to
				_heard.WaitOne();
				if (words[0] == "old")
					Send(new MCCPacket(payload, 1, 1, (byte)MCCLayer.MccPacketType.Data) { iSequenceNumber = NextSequence(), iUnitId = (uint)_unitId }.ToByteArray);
				else
				{
					MccLayer packet = new MccLayer { Channel = int.Parse(words[0]), Type = (byte)MccPacketType.Data, Data = payload, UnitId = _unitId };
					foreach (MccLayer part in MccLayer.SplitMccPacket(packet, 700))
					{
						part.SequenceNumber = NextSequence();
						Send(part.ToByteArray);
					}
				}
			}
		}

		private static void Received(object sender, ReceiveArgs args)
		{
			IMccPacket packet;
			try
			{
				packet = MccPackets.DecodeMccPacket(args.Data);
			}
			catch (Exception ex)
			{
				Console.WriteLine("from {0}: {1} ({2})", args.EndPoint, StringHelper.GetBufferHexString(args.Data, true, false), ex.Message);
				return;
			}
			Console.WriteLine("from {0}: {1} unit {2} channel {3} seq {4} packet {5} of {6}: {7}", args.EndPoint, packet.PacketType,
				packet.UnitId, packet.Channel, packet.SequenceNumber, packet.PacketNumber, packet.PacketTotal,
				StringHelper.GetBufferHexString(packet.Payload, true, false));
			_terminal = args.EndPoint;
			_unitId = packet.UnitId;
			_heard.Set();
			if (packet.PacketType == MccPacketType.Data && _ack)
			{
				byte[] ack = MccPackets.CreateMccAckPacket(packet.Channel, packet.UnitId, packet.SequenceNumber).ToByteArray;
				Console.WriteLine("ack seq {0}", packet.SequenceNumber);
				_client.Send(ack, ack.Length, args.EndPoint);
			}
		}

		private static void SetTerminal(string address, string unitId)
		{
			string[] hostPort = address.Split(':');
			_terminal = new IPEndPoint(Dns.GetHostAddresses(hostPort[0])[0], int.Parse(hostPort[1]));
			_unitId = int.Parse(unitId);
			_heard.Set();
		}

		private static void Send(byte[] data)
		{
			Console.WriteLine("send to {0}: {1}", _terminal, StringHelper.GetBufferHexString(data, true, false));
			_client.Send(data, data.Length, _terminal);
			_last = data;
		}

		private static int NextSequence()
		{
			//0 makes the terminal drop a part-received message, so it is skipped
			_sequence = (byte)(_sequence == 255 ? 1 : _sequence + 1);
			return _sequence;
		}

		private static byte[] Hex(string text)
		{
			byte[] bytes = new byte[text.Length / 2];
			for (int i = 0; i < bytes.Length; i++)
				bytes[i] = Convert.ToByte(text.Substring(i * 2, 2), 16);
			return bytes;
		}
	}
}
