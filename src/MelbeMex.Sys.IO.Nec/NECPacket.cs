using System.IO;

namespace MelbeMex.Sys.IO.Nec
{
    /// <summary>
    /// Standard messages on the NEC link; the byte value is the first byte of a packet.
    /// </summary>
    public enum MessageType : byte
    {
        Ack = 0x06,
        /// <summary>
        /// Followed by a private message type byte and its payload.
        /// </summary>
        Private = 0x80,
    }

    /// <summary>
    /// Called for a received packet; handled carries from one chained handler to the next.
    /// </summary>
    public delegate void PacketHandler(NECPacket packet, ref bool handled);

    /// <summary>
    /// A packet on the NEC link: its message type byte, then what subclasses add.
    /// </summary>
    public class NECPacket
    {
        private MessageType _messageType;

        public NECPacket(MessageType messageType)
        {
            _messageType = messageType;
        }

        public virtual void ToStream(Stream stream)
        {
            stream.WriteByte((byte)_messageType);
        }

        /// <summary>
        /// Reads what ToStream writes, starting at byteIndex and leaving it after the packet.
        /// </summary>
        public virtual void Parse(byte[] data, ref int byteIndex)
        {
            if (data[byteIndex++] != (byte)_messageType)
            {
                throw new InvalidPacketException("Expected message type " + _messageType);
            }
        }
    }
}
