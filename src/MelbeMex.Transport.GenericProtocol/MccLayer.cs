using System;
using System.IO;

namespace MelbeMex.Transport.GenericProtocol
{
	/// <summary>
	/// A packet of the MCC protocol with channels; MccPackets gives its wire layout.
	/// A payload too big for one packet is split into numbered packets and reformed at the other end.
	/// </summary>
	public class MccLayer : IMccPacket
	{
		public MccLayer()
		{
			PacketNumber = 1;
			PacketTotal = 1;
		}

		public int Channel { get; set; }
		/// <summary>
		/// The MccPacketType as a byte.
		/// </summary>
		public byte Type { get; set; }
		public byte[] Data { get; set; }
		public int UnitId { get; set; }
		public int SequenceNumber { get; set; }
		public int PacketNumber { get; internal set; }
		public int PacketTotal { get; internal set; }

		public MccPacketType PacketType
		{
			get { return (MccPacketType)Type; }
		}

		public byte[] Payload
		{
			get { return Data; }
		}

		public byte[] ToByteArray
		{
			get { return MccPackets.Encode(this); }
		}

		/// <summary>
		/// Splits the packet into packets 1 to n of the same channel, type and unit,
		/// each with at most maxSize bytes of its data.
		/// </summary>
		public static MccLayer[] SplitMccPacket(MccLayer packet, int maxSize)
		{
			int total = Math.Max(1, (packet.Data.Length + maxSize - 1) / maxSize);
			MccLayer[] packets = new MccLayer[total];
			for (int i = 0; i < total; i++)
			{
				byte[] part = new byte[Math.Min(maxSize, packet.Data.Length - i * maxSize)];
				Array.Copy(packet.Data, i * maxSize, part, 0, part.Length);
				packets[i] = new MccLayer { Channel = packet.Channel, Type = packet.Type, UnitId = packet.UnitId,
					SequenceNumber = packet.SequenceNumber, Data = part, PacketNumber = i + 1, PacketTotal = total };
			}
			return packets;
		}

		/// <summary>
		/// Joins the split packets, in the order of their packet numbers, into one packet.
		/// Throws when a packet is missing or repeated.
		/// </summary>
		public static MccLayer ReformMccPacket(MccLayer[] packets)
		{
			MccLayer[] ordered = new MccLayer[packets[0].PacketTotal];
			foreach (MccLayer p in packets)
			{
				if (p.PacketTotal != ordered.Length || p.PacketNumber < 1 || p.PacketNumber > ordered.Length || ordered[p.PacketNumber - 1] != null)
					throw new ArgumentException(string.Format("packet {0} of {1} does not fit a message of {2}", p.PacketNumber, p.PacketTotal, ordered.Length));
				ordered[p.PacketNumber - 1] = p;
			}
			MemoryStream data = new MemoryStream();
			foreach (MccLayer p in ordered)
			{
				if (p == null)
					throw new ArgumentException("packet missing from a split message");
				data.Write(p.Data, 0, p.Data.Length);
			}
			MccLayer last = ordered[ordered.Length - 1];
			return new MccLayer { Channel = last.Channel, Type = last.Type, UnitId = last.UnitId, SequenceNumber = last.SequenceNumber, Data = data.ToArray() };
		}
	}
}
