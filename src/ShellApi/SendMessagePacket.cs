using System;
using System.Text;
using MelbeMex.Transport.GenericProtocol;
using System.IO;

namespace MelbeMex.Transport.CE.Core.ShellApi
{
    /// <summary>
    /// Shell API command passing a text message to the shell; Data holds it as a medium string.
    /// </summary>
    public class SendMessagePacket : SegmentLayer
    {
        private string _message;

        public string Message {
            get { return _message;}
            set { _message = value; }
        }

        public SendMessagePacket() : base()
        {
            this.Version = 1;
            this.Type = (int)ShellApiCommandTypes.SendMessage;
            this._message = String.Empty;
        }

        /// <summary>
        /// Only a SendMessage segment is accepted; other types throw.
        /// </summary>
        public SendMessagePacket(SegmentLayer segment)
        {
            if (segment.Type == (int)ShellApiCommandTypes.SendMessage)
            {
                this.Version = segment.Version;
                this.Type = (int)ShellApiCommandTypes.SendMessage;
                this._message = String.Empty;

                this.Data = segment.Data;
                this.DecodeData();
            }
            else
            {
                throw new Exception(String.Format("Can only create a segment of type {0}, not {1}", ShellApiCommandTypes.SendMessage, segment.Type));
            }
        }

        public override byte[] GetBytes()
        {
            MemoryStream mem = new MemoryStream();
            BaseLayer.WriteString(mem, this._message, StringSizes.eMediumString);
            this.Data = mem.ToArray();
            mem.Close();
            return base.GetBytes();
        }

        public override int Decode(byte[] payload)
        {
            int totalByteSize = base.Decode(payload);
            this.DecodeData();
            return totalByteSize;
        }

        private void DecodeData()
        {
            int byteIndex = 0;
            this._message = BaseLayer.ReadString(this.Data, ref byteIndex, StringSizes.eMediumString);
        }
    }
}
