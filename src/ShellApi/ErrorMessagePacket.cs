using System;
using System.Text;
using MelbeMex.Transport.GenericProtocol;
using System.IO;

namespace MelbeMex.Transport.CE.Core.ShellApi
{
    /// <summary>
    /// Shell API error response holding a command number as a more-flag and a medium-string
    /// message.
    /// </summary>
    public class ErrorMessagePacket : SegmentLayer
    {
        private int _command;
        private string _message;

        public int Command {
            get { return _command;}
            set { _command = value; }
        }

        public string Message {
            get { return _message;}
            set { _message = value; }
        }

        public ErrorMessagePacket() : base()
        {
            this.Version = 1;
            this.Type = (int)ShellApiResponseTypes.ErrorMessage;
            this._message = String.Empty;
        }

        /// <summary>
        /// Only an ErrorMessage segment is accepted; other types throw.
        /// </summary>
        public ErrorMessagePacket(SegmentLayer segment)
        {
            if (segment.Type == (int)ShellApiResponseTypes.ErrorMessage)
            {
                this.Version = segment.Version;
                this.Type = (int)ShellApiResponseTypes.ErrorMessage;
                this._message = String.Empty;

                this.Data = segment.Data;
                this.DecodeData();
            }
            else
            {
                throw new Exception(String.Format("Can only create a segment of type {0}, not {1}", ShellApiResponseTypes.ErrorMessage, segment.Type));
            }
        }

        /// <summary>
        /// Command then message, the order DecodeData reads.
        /// </summary>
        public override byte[] GetBytes()
        {
            MemoryStream mem = new MemoryStream();
            BaseLayer.WriteMoreFlag(mem, _command);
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
            this._command = BaseLayer.ReadMoreFlag(this.Data, ref byteIndex);
            this._message = BaseLayer.ReadString(this.Data, ref byteIndex, StringSizes.eMediumString);
        }
    }
}
