using System;
using System.Text;
using MelbeMex.Transport.GenericProtocol;
using System.IO;

namespace MelbeMex.Transport.CE.Core.ShellApi
{
    /// <summary>
    /// Shell API command (SendState) giving the shell a state and its text value; Data holds the
    /// state as a more-flag then a medium string, as in CurrentStatePacket.
    /// </summary>
    public class SendCurrentStatePacket : SegmentLayer
    {
        private RequestedState _state;
        private string _value;

        public RequestedState State {
            get { return _state;}
            set { _state = value; }
        }

        public string Value
        {
            get { return _value; }
            set { _value = value; }
        }

        public SendCurrentStatePacket() : base()
        {
            this.Version = 1;
            this.Type = (int)ShellApiCommandTypes.SendState;
            this._value = String.Empty;
        }

        /// <summary>
        /// Only a SendState segment is accepted; other types throw.
        /// </summary>
        public SendCurrentStatePacket(SegmentLayer segment)
        {
            if (segment.Type == (int)ShellApiCommandTypes.SendState)
            {
                this.Version = segment.Version;
                this.Type = (int)ShellApiCommandTypes.SendState;
                this._value = String.Empty;

                this.Data = segment.Data;
                this.DecodeData();
            }
            else
            {
                throw new Exception(String.Format("Can only create a segment of type {0}, not {1}", ShellApiCommandTypes.SendState, segment.Type));
            }
        }

        public override byte[] GetBytes()
        {
            MemoryStream mem = new MemoryStream();
            BaseLayer.WriteMoreFlag(mem, (int)this._state);
            BaseLayer.WriteString(mem, this._value, StringSizes.eMediumString);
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
            this._state = (RequestedState)BaseLayer.ReadMoreFlag(this.Data, ref byteIndex);
            this._value = BaseLayer.ReadString(this.Data, ref byteIndex, StringSizes.eMediumString);
        }
    }
}
