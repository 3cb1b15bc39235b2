using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using MelbeMex.Sys.Threading;
using MelbeMex.Transport.CE.Core.MCC;
using MelbeMex.Transport.GenericProtocol;
using MelbeMex.Transport.GenericProtocol.OldProtocol;
using Xunit;

namespace MelbeMex.Transport.CE.Core.Tests
{
	/// <summary>MccCommunicator against an MCC peer on a loopback UDP port.</summary>
	public class MccTests : IDisposable
	{
		private const int Unit = 70000;
		private readonly ResponseTimer _timer = new ResponseTimer(null);
		private readonly MccCommunicator _comm;
		private readonly UdpClient _peer = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
		private IPEndPoint _terminal;
		private readonly BlockingCollection<IMccPacket> _acks = new BlockingCollection<IMccPacket>();
		private readonly BlockingCollection<IMccPacket> _fails = new BlockingCollection<IMccPacket>();
		private readonly BlockingCollection<KeyValuePair<int, byte[]>> _data = new BlockingCollection<KeyValuePair<int, byte[]>>();

		public MccTests()
		{
			_comm = new MccCommunicator(_timer);
			_comm.OnAckReceived += p => _acks.Add(p);
			_comm.OnRetryFail += p => _fails.Add(p);
			_comm.OnDataReceived += (d, c) => _data.Add(new KeyValuePair<int, byte[]>(c, d));
		}

		public void Dispose()
		{
			_comm.Dispose();
			_peer.Close();
			_timer.Dispose();
		}

		private void Connect()
		{
			_comm.SetMobileId(Unit);
			_comm.SetMccAddress((IPEndPoint)_peer.Client.LocalEndPoint, 0);
		}

		private IMccPacket Receive(int ms = 2000)
		{
			_peer.Client.ReceiveTimeout = ms;
			byte[] data = _peer.Receive(ref _terminal);
			return MccPackets.DecodeMccPacket(data);
		}

		private void Send(IMccPacket packet)
		{
			byte[] data = packet.ToByteArray;
			_peer.Send(data, data.Length, _terminal);
		}

		private static byte[] Bytes(int length)
		{
			return Enumerable.Range(0, length).Select(i => (byte)(i * 7)).ToArray();
		}

		[Theory]
		[InlineData(false, 1500, 3)]
		[InlineData(true, 1400, 2)]
		public void MessagesGoOneAtATimeSplitAndAreSentOnAck(bool old, int length, int parts)
		{
			Connect();
			int channel = old ? -1 : 3;
			_comm.SendMessageToMcc(Bytes(length), channel, old);
			_comm.SendMessageToMcc(new byte[] { 9 }, channel, old);
			List<byte> sent = new List<byte>();
			for (int seq = 0; seq <= parts; seq++)
			{
				IMccPacket packet = Receive();
				Assert.Equal(new object[] { MccPacketType.Data, seq, channel, Unit, seq < parts ? seq + 1 : 1, seq < parts ? parts : 1 },
					new object[] { packet.PacketType, packet.SequenceNumber, packet.Channel, packet.UnitId, packet.PacketNumber, packet.PacketTotal });
				if (seq < parts)
					sent.AddRange(packet.Payload);
				if (seq == 0)
					Assert.Throws<SocketException>(() => Receive(300));
				Send(MccPackets.CreateMccAckPacket(channel, Unit, seq));
			}
			Assert.Equal(Bytes(length), sent.ToArray());
			for (int seq = 0; seq <= parts; seq++)
			{
				IMccPacket acked;
				Assert.True(_acks.TryTake(out acked, 2000));
				Assert.Equal(seq, acked.SequenceNumber);
			}
		}

		[Fact]
		public void UnackedMessageIsTriedThreeTimesFiveSecondsApartThenFailsAndTheNextGoes()
		{
			Connect();
			Stopwatch clock = Stopwatch.StartNew();
			_comm.SendMessageToMcc(new byte[] { 1 }, 4, false);
			_comm.SendMessageToMcc(new byte[] { 2 }, 4, false);
			for (int i = 0; i < 3; i++)
			{
				Assert.Equal(0, Receive(6000).SequenceNumber);
				Assert.InRange(clock.ElapsedMilliseconds, i * 5000 - 100, i * 5000 + 1500);
			}
			IMccPacket failed;
			Assert.True(_fails.TryTake(out failed, 6000));
			Assert.Equal(new byte[] { 1 }, failed.Payload);
			Assert.InRange(clock.ElapsedMilliseconds, 14900, 16500);
			Assert.Equal(1, Receive().SequenceNumber);
		}

		[Fact]
		public void WithoutMobileIdMessageFailsAtOnce()
		{
			_comm.SetMccAddress((IPEndPoint)_peer.Client.LocalEndPoint, 0);
			_comm.SendMessageToMcc(new byte[] { 5 }, 2, false);
			IMccPacket failed;
			Assert.True(_fails.TryTake(out failed, 0));
			Assert.Equal(2, failed.Channel);
			Assert.Throws<SocketException>(() => Receive(300));
		}

		[Theory]
		[InlineData(false)]
		[InlineData(true)]
		public void DataFromMccIsAckedReassembledAndDuplicatesDropped(bool old)
		{
			Connect();
			_comm.SendMessageToMcc(new byte[] { 1 }, 6, false);
			Send(MccPackets.CreateMccAckPacket(6, Unit, Receive().SequenceNumber));
			int channel = old ? -1 : 6;
			byte[] message = Bytes(1000);
			List<IMccPacket> packets = new List<IMccPacket>();
			if (old)
			{
				packets.Add(new MCCPacket(message.Take(600).ToArray(), 1, 2, (byte)MCCLayer.MccPacketType.Data) { iSequenceNumber = 1, iUnitId = Unit });
				packets.Add(new MCCPacket(message.Skip(600).ToArray(), 2, 2, (byte)MCCLayer.MccPacketType.Data) { iSequenceNumber = 2, iUnitId = Unit });
				packets.Add(new MCCPacket(new byte[] { 8 }, 1, 1, (byte)MCCLayer.MccPacketType.Data) { iSequenceNumber = 3, iUnitId = Unit });
			}
			else
			{
				MccLayer[] parts = MccLayer.SplitMccPacket(new MccLayer { Channel = 6, Type = (byte)MccPacketType.Data, Data = message, UnitId = Unit }, 600);
				parts[0].SequenceNumber = 1;
				parts[1].SequenceNumber = 2;
				packets.AddRange(parts);
				packets.Add(new MccLayer { Channel = 6, Type = (byte)MccPacketType.Data, Data = new byte[] { 8 }, UnitId = Unit, SequenceNumber = 3 });
			}
			packets.Add(packets[2]);
			foreach (IMccPacket packet in packets)
			{
				Send(packet);
				IMccPacket ack = Receive();
				Assert.Equal(new object[] { MccPacketType.Ack, packet.SequenceNumber, channel, Unit },
					new object[] { ack.PacketType, ack.SequenceNumber, ack.Channel, ack.UnitId });
			}
			KeyValuePair<int, byte[]> data;
			Assert.True(_data.TryTake(out data, 2000));
			Assert.Equal(channel, data.Key);
			Assert.Equal(message, data.Value);
			Assert.True(_data.TryTake(out data, 2000));
			Assert.Equal(new byte[] { 8 }, data.Value);
			Assert.False(_data.TryTake(out data, 300));
		}

		[Fact]
		public void BothProtocolsDecodeAsEncoded()
		{
			MccLayer layer = MccLayer.SplitMccPacket(new MccLayer { Channel = 200, Type = (byte)MccPacketType.Data, Data = Bytes(5), UnitId = Unit, SequenceNumber = 255 }, 3)[1];
			IMccPacket[] packets =
			{
				layer,
				new MCCPacket(Bytes(4), 2, 3, (byte)MCCLayer.MccPacketType.Data) { iSequenceNumber = 17, iUnitId = 3000000000 },
				MccPackets.CreateMccAckPacket(0, Unit, 4),
				MccPackets.CreateMccAckPacket(-1, Unit, 4)
			};
			foreach (IMccPacket sent in packets)
			{
				IMccPacket got = MccPackets.DecodeMccPacket(sent.ToByteArray);
				Assert.Equal(sent.GetType(), got.GetType());
				Assert.Equal(new object[] { sent.PacketType, sent.SequenceNumber, sent.PacketNumber, sent.PacketTotal, sent.Channel, sent.UnitId, sent.Payload },
					new object[] { got.PacketType, got.SequenceNumber, got.PacketNumber, got.PacketTotal, got.Channel, got.UnitId, got.Payload });
			}
			Assert.Equal(new byte[] { 21, 28 }, layer.Payload);
			Assert.Throws<ArgumentException>(() => MccPackets.DecodeMccPacket(new byte[] { 3, 1, 0, 0, 0, 0, 0, 0, 1, 1 }));
			Assert.Throws<ArgumentException>(() => MccPackets.DecodeMccPacket(new byte[] { 2, 1, 0, 0, 0, 0, 0, 0, 1 }));
		}
	}
}
