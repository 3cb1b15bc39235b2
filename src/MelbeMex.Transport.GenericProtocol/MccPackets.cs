using System;
using System.IO;
using MelbeMex.Sys;
using MelbeMex.Transport.GenericProtocol.OldProtocol;

namespace MelbeMex.Transport.GenericProtocol
{
	/// <summary>
	/// The wire layout of both MCC protocols. A packet is one datagram: the header, then the payload
	/// up to the end of the datagram. Header: protocol (1 old, 2 new), type, channel (new protocol
	/// only), unit id (4 bytes, big-endian), sequence number, packet number, packet total.
	/// </summary>
	public static class MccPackets
	{
		private const byte OLD_PROTOCOL = 1;
		private const byte NEW_PROTOCOL = 2;

		/// <summary>
		/// Decodes a datagram from the MCC into an MccLayer, or an old-protocol MCCPacket (channel -1).
		/// </summary>
		public static IMccPacket DecodeMccPacket(byte[] data)
		{
			bool old = data.Length > 0 && data[0] == OLD_PROTOCOL;
			int x = 1;
			if (data.Length < (old ? 9 : 10) || (!old && data[0] != NEW_PROTOCOL))
				throw new ArgumentException("not an MCC packet: " + StringHelper.GetBufferHexString(data, true, false));
			byte type = data[x++];
			int channel = old ? -1 : data[x++];
			int unitId = data[x] << 24 | data[x + 1] << 16 | data[x + 2] << 8 | data[x + 3];
			x += 4;
			int sequence = data[x++];
			int packetNumber = data[x++];
			int packetTotal = data[x++];
			byte[] payload = new byte[data.Length - x];
			Array.Copy(data, x, payload, 0, payload.Length);
			if (old)
				return new MCCPacket(payload, packetNumber, packetTotal, type) { iSequenceNumber = sequence, iUnitId = (uint)unitId };
			return new MccLayer { Type = type, Channel = channel, UnitId = unitId, SequenceNumber = sequence, Data = payload,
				PacketNumber = packetNumber, PacketTotal = packetTotal };
		}

		/// <summary>
		/// The ack of a data packet; channel -1 gives an old-protocol ack.
		/// </summary>
		public static IMccPacket CreateMccAckPacket(int channel, int unitId, int sequence)
		{
			if (channel == -1)
				return new MCCPacket(new byte[0], 1, 1, (byte)MCCLayer.MccPacketType.Ack) { iSequenceNumber = sequence, iUnitId = (uint)unitId };
			return new MccLayer { Channel = channel, Type = (byte)MccPacketType.Ack, Data = new byte[0], UnitId = unitId, SequenceNumber = sequence };
		}

		internal static byte[] Encode(IMccPacket packet)
		{
			bool old = packet is MCCPacket;
			MemoryStream os = new MemoryStream();
			os.WriteByte(old ? OLD_PROTOCOL : NEW_PROTOCOL);
			os.WriteByte((byte)packet.PacketType);
			if (!old)
				os.WriteByte((byte)packet.Channel);
			for (int shift = 24; shift >= 0; shift -= 8)
				os.WriteByte((byte)(packet.UnitId >> shift));
			os.WriteByte((byte)packet.SequenceNumber);
			os.WriteByte((byte)packet.PacketNumber);
			os.WriteByte((byte)packet.PacketTotal);
			os.Write(packet.Payload, 0, packet.Payload.Length);
			return os.ToArray();
		}
	}
}
