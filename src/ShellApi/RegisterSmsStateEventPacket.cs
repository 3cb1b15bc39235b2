using System;
using System.Text;
using MelbeMex.Transport.GenericProtocol;
using System.IO;

namespace MelbeMex.Transport.CE.Core.ShellApi
{
    /// <summary>
    /// Shell API command carrying a single SMS event action encoded as a more-flag.
    /// </summary>
    public class RegisterSmsStateEventPacket : SegmentLayer
    {
        private RegisterSMSEventAction _action;

        public RegisterSMSEventAction Action {
            get { return _action;}
            set {_action = value; }
        }

        public RegisterSmsStateEventPacket() : base()
        {
            this.Version = 1;
            this.Type = (int)ShellApiCommandTypes.RegisterSmsStateEvent;
        }

        /// <summary>
        /// Only a RegisterSmsStateEvent segment is accepted; other types throw.
        /// </summary>
        public RegisterSmsStateEventPacket(SegmentLayer segment)
        {
            if (segment.Type == (int)ShellApiCommandTypes.RegisterSmsStateEvent)
            {
                this.Version = segment.Version;
                this.Type = (int)ShellApiCommandTypes.RegisterSmsStateEvent;

                this.Data = segment.Data;
                this.DecodeData();
            }
            else
            {
                throw new Exception(String.Format("Can only create a segment of type {0}, not {1}", ShellApiCommandTypes.RegisterSmsStateEvent, segment.Type));
            }
        }

        public override byte[] GetBytes()
        {
            MemoryStream mem = new MemoryStream();
            BaseLayer.WriteMoreFlag(mem, (int)this._action);
            this.Data = mem.ToArray();
            mem.Close();
            return base.GetBytes();
        }

        /// <summary>
        /// base.Decode fills Data before the action is read from it.
        /// </summary>
        public override int Decode(byte[] payload)
        {
            int totalByteSize = base.Decode(payload);
            this.DecodeData();
            return totalByteSize;
        }

        private void DecodeData()
        {
            int byteIndex = 0;
            this._action = (RegisterSMSEventAction)BaseLayer.ReadMoreFlag(this.Data, ref byteIndex);
        }
    }
}
