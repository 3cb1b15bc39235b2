using System;
using System.Collections.Generic;
using System.IO;

using MelbeMex.Transport.CE.API;

namespace MelbeMex.Transport.CE.Core.M16
{
    /// <summary>
    /// Frames MCC packets for the satellite link, including splitting into numbered parts and
    /// batching into a length-prefixed stream.
    /// </summary>
    public class MCC_Iridium_Protocols
    {
        /// <summary>
        /// Creates an iridium packet from an array of MCC packet and represents it as a MCC_Iridium_Packet
        /// </summary>
        /// <param name="bData">An mcc packet represented in a byte array.</param>
        /// <returns></returns>
        public Iridium_MCC_Packet DecodeToObject(byte[] bData)
        {
            // A multi-part header carries an extra packet-number byte, so it needs eight bytes
            // where a single packet needs seven.
            if (bData == null || bData.Length < 2 || bData.Length < (bData[1] == 0x31 ? 8 : 7))
            {
                throw new ArgumentException("Iridium MCC packet is shorter than its header.", "bData");
            }

            Iridium_MCC_Packet mcciri = new Iridium_MCC_Packet();
            int x = 0;
            byte b = 0;

            // M16 DESIGN (M16_Generic_Packet_Structure) - Leading byte is skipped.
            x++;

            // iPIDWithLengthType - Multiple Packet Number Indicator (0x30 if Single packet & 0x31 if multiple)
            b = bData[x++];
            if (b == 0x31)
            {
                // Packet number and total share one byte, so each is limited to 0 to 15.
                mcciri.IridiPacketNo = (byte)((bData[x] >> 4) & 0x0f);//packet number is stored in the upper nibble
                mcciri.IridiPacketTotal = (byte)(bData[x++] & 0x0f);//total number of packets stored in the lower nibble
            }
            else
            {
                mcciri.IridiPacketNo = 1;
                mcciri.IridiPacketTotal = 1;
            }

            mcciri.SequenceNumber = bData[x++];

            mcciri.iPacketNumber = bData[x++];
            mcciri.iPacketTotal = bData[x++];
            // Enum.Parse throws when the byte is not a defined MCCPacketType name or value,
            // rejecting the whole packet.
            mcciri.cMessageType = (MCCPacketType)Enum.Parse(typeof(MCCPacketType), bData[x++].ToString(), true); // Packet Class PID

            mcciri.Channel = bData[x++];

            // Everything after the channel byte is payload; it may be empty.
            mcciri.Payload = new byte[bData.Length - x];
            for (int i = 0; i < mcciri.Payload.Length; i++) mcciri.Payload[i] = bData[x++];

            return mcciri;
        }

        /// <summary>
        /// Creates an array of Iridium packets from a MCC_Packet
        /// </summary>
        /// <param name="IridiMCC">A Iridium_MCC_Packet</param>
        /// <returns></returns>
        public byte[] EncodeToArray(Iridium_MCC_Packet IridiMCC)
        {
            MemoryStream os = new MemoryStream();

            // This leading byte is skipped by DecodeToObject, so its value is not read back.
            os.WriteByte(IridiMCC.SequenceNumber); // M16 DESIGN

            // A total of 0 or 1 is sent as a single packet with no number byte.
            if ((IridiMCC.IridiPacketTotal > 1))
            {
                os.WriteByte(0x31);//for iPIDWithLengthType flag of 1 (Multiple packets)
                byte b = (byte)(((IridiMCC.IridiPacketNo << 4) & 0xf0) + (IridiMCC.IridiPacketTotal & 0x0f));
                os.WriteByte(b);//for iPIDWithLengthType flag of 1 (Multiple packets)
            }
            else
            {
                os.WriteByte(0x30);//for iPIDWithLengthType flag of 0 (NOT Multiple packets)
            }

            os.WriteByte(IridiMCC.SequenceNumber); // M16 DESIGN

            os.WriteByte(IridiMCC.iPacketNumber);
            os.WriteByte(IridiMCC.iPacketTotal);
            os.WriteByte((byte)IridiMCC.cMessageType); // Packet Class PID

            // Channel is an int but only its low byte is sent.
            os.WriteByte((byte)IridiMCC.Channel); // M16 DESIGN

            os.Write(IridiMCC.Payload, 0, IridiMCC.Payload.Length);

            return os.ToArray();
        }

        /// <summary>
        /// Reads a count, then for each entry its index, length and bytes, as written by
        /// EncodeFromQueue2Writer.
        /// </summary>
        public Queue<Iridium_MCC_Packet> DecodeFromReader2Queue(ref BinaryReader reader)
        {
            byte[] buffer = null;
            Iridium_MCC_Packet mccIridiPacket = null;
            Queue<Iridium_MCC_Packet> mccIridiPackets = new Queue<Iridium_MCC_Packet>();

            int arrayCount = reader.ReadInt32();
            for (int i = 0; i < arrayCount; i++)
            {
                int index = reader.ReadInt32();
                // An out-of-order index or negative length ends the read early and returns what
                // was decoded so far.
                if (index != i)
                {
                    break;
                }
                int elementCount = reader.ReadInt32();
                if (elementCount < 0)
                {
                    break;
                }
                buffer = ReadAvailableBytes(reader, elementCount);
                mccIridiPacket = DecodeToObject(buffer);
                mccIridiPackets.Enqueue(mccIridiPacket);
            }

            return mccIridiPackets;
        }

        /// <summary>
        /// Returns fewer than count bytes if the stream ends, which DecodeToObject then rejects as
        /// too short.
        /// </summary>
        private static byte[] ReadAvailableBytes(BinaryReader reader, int count)
        {
            MemoryStream ms = new MemoryStream();
            while (count > 0)
            {
                // Reads in chunks so a large claimed length does not allocate that much up front.
                byte[] chunk = reader.ReadBytes(Math.Min(count, 81920));
                if (chunk.Length == 0)
                {
                    break;
                }
                ms.Write(chunk, 0, chunk.Length);
                count -= chunk.Length;
            }
            return ms.ToArray();
        }

        public void EncodeFromQueue2Writer(Queue<Iridium_MCC_Packet> mccIridiPackets, ref BinaryWriter writer)
        {
            byte[] buffer = null;

            writer.Write(mccIridiPackets.Count);
            int index = 0;
            foreach (Iridium_MCC_Packet msgMCCIri in mccIridiPackets)
            {
                writer.Write(index);
                buffer = this.EncodeToArray(msgMCCIri);
                writer.Write(buffer.Length);
                writer.Write(buffer);

                index++;
            }
        }

        public class Iridium_MCC_Packet
        {
            public uint iUnitId;
            public MCCPacketType cMessageType;
            public byte IridiPacketNo;
            public byte IridiPacketTotal;
            public byte iPacketNumber;
            public byte iPacketTotal;
            public byte SequenceNumber; //M16 DESIGN - Packet Reference Number
            public byte[] Payload;
            public int Channel;
        }
    }
}
