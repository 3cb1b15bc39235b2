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
//   serve d|c <file> [<segment size>]
//                             serve the file as download 'd' (WinCE) or 'c' (NEC): file number 1,
//                             revision 1, segments of 512 bytes (or the size given) numbered from 1;
//                             the terminal's requests (header "<k>d", segment "<k>r" + number, verify
//                             "<k>v") are answered on their channel (or in the old protocol, as the
//                             MSTP handler sends them) with 'H', 'D' and 'V' replies
//   spoil <segment>|crc       the next reply for that segment has a wrong checksum, or the next
//                             verify a wrong CRC-32 (once each)
// The firmware versions reply 'V' is a data line: 'V', 6 bytes, WinCE major and minor, 1 byte, NEC
// major and minor, 1 byte; e.g. WinCE 3.2 and NEC 1.5 for the MSTP handler: old 56000000000000030200010500
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using MelbeMex.Sys;
using MelbeMex.Sys.IO;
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
		//served downloads by kind ('d' WinCE, 'c' NEC): the file and its segment size
		private static readonly Dictionary<char, KeyValuePair<byte[], int>> _served = new Dictionary<char, KeyValuePair<byte[], int>>();
		private static int _spoilSegment;
		private static bool _spoilCrc;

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
			else if (words[0] == "serve")
				lock (_served)
					_served[words[1][0]] = new KeyValuePair<byte[], int>(File.ReadAllBytes(words[2]), words.Length > 3 ? int.Parse(words[3]) : 512);
			else if (words[0] == "spoil" && words[1] == "crc")
				_spoilCrc = true;
			else if (words[0] == "spoil")
				_spoilSegment = int.Parse(words[1]);
			else
			{
				byte[] payload = Hex(words.Length > 1 ? words[1] : "");
				//data waits for a terminal to send to
				_heard.WaitOne();
				SendData(words[0] == "old" ? -1 : int.Parse(words[0]), payload);
			}
		}

		/// <summary>
		/// Sends data on a channel, or in the old protocol for channel -1.
		/// </summary>
		private static void SendData(int channel, byte[] payload)
		{
			//replies to downloads are sent from the receive thread
			lock (_client)
			{
				if (channel == -1)
				{
					Send(new MCCPacket(payload, 1, 1, (byte)MCCLayer.MccPacketType.Data) { iSequenceNumber = NextSequence(), iUnitId = (uint)_unitId }.ToByteArray);
					return;
				}
				MccLayer packet = new MccLayer { Channel = channel, Type = (byte)MccPacketType.Data, Data = payload, UnitId = _unitId };
				foreach (MccLayer part in MccLayer.SplitMccPacket(packet, 700))
				{
					part.SequenceNumber = NextSequence();
					Send(part.ToByteArray);
				}
			}
		}

		/// <summary>
		/// Answers a download request for a served file: the header, a segment or the verify.
		/// </summary>
		private static void ServeDownload(IMccPacket packet)
		{
			byte[] request = packet.Payload;
			KeyValuePair<byte[], int> served;
			lock (_served)
				if (request.Length < 2 || !_served.TryGetValue((char)request[0], out served))
					return;
			byte[] file = served.Key;
			int size = served.Value;
			int segments = (file.Length + size - 1) / size;
			ByteStreamWriter reply = new ByteStreamWriter();
			reply.WriteByte(request[0]);
			if (request[1] == 'd')
			{
				reply.WriteChar('H');
				reply.WriteByte(1);
				reply.WriteByte(1);
				reply.Write2ByteInteger(segments);
				reply.Write4ByteInteger(file.Length);
			}
			else if (request[1] == 'r')
			{
				int number = request[2] << 8 | request[3];
				byte[] data = new byte[Math.Max(0, Math.Min(size, file.Length - (number - 1) * size))];
				Array.Copy(file, (number - 1) * size, data, 0, data.Length);
				reply.WriteChar('D');
				reply.WriteByte(1);
				reply.WriteByte(1);
				reply.Write2ByteInteger(segments);
				reply.Write2ByteInteger(number);
				reply.Write2ByteInteger(data.Length);
				reply.WriteByteArray(data);
				reply.Write2ByteInteger(Sum(data) + (number == _spoilSegment ? 1 : 0));
				if (number == _spoilSegment)
					_spoilSegment = 0;
			}
			else if (request[1] == 'v')
			{
				reply.WriteChar('V');
				reply.WriteByte(1);
				reply.Write4ByteInteger(file.Length);
				reply.Write2ByteInteger(Sum(file));
				reply.Write4ByteUnsignedInteger(Crc32(file) ^ (_spoilCrc ? 1u : 0u));
				_spoilCrc = false;
			}
			else
				return;
			Console.WriteLine("download '{0}{1}' answered", (char)request[0], (char)request[1]);
			SendData(packet.Channel, reply.ToByteArray());
		}

		private static int Sum(byte[] data)
		{
			int sum = 0;
			foreach (byte b in data)
				sum += b;
			return sum & 0xFFFF;
		}

		private static uint Crc32(byte[] data)
		{
			uint crc = 0xFFFFFFFF;
			foreach (byte b in data)
			{
				crc ^= b;
				for (int k = 0; k < 8; k++)
					crc = (crc >> 1) ^ ((crc & 1) != 0 ? 0xEDB88320 : 0);
			}
			return ~crc;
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
				ServeDownload(packet);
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
