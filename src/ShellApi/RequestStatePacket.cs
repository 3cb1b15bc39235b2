using System;
using System.Text;
using MelbeMex.Transport.GenericProtocol;
using System.IO;

namespace MelbeMex.Transport.CE.Core.ShellApi
{
    /// <summary>
    /// Shell API command asking for one state; Data holds the state as a more-flag.
    /// </summary>
    public class RequestStatePacket : SegmentLayer
    {
        private RequestedState _state;

        public RequestedState State {
            get { return _state;}
            set { _state = value; }
        }

        public RequestStatePacket() : base()
        {
            this.Version = 1;
            this.Type = (int)ShellApiCommandTypes.RequestState;
        }

        /// <summary>
        /// Only a RequestState segment is accepted; other types throw.
        /// </summary>
        public RequestStatePacket(SegmentLayer segment)
        {
            if (segment.Type == (int)ShellApiCommandTypes.RequestState)
            {
                this.Version = segment.Version;
                this.Type = (int)ShellApiCommandTypes.RequestState;

                this.Data = segment.Data;
                this.DecodeData();
            }
            else
            {
                throw new Exception(String.Format("Can only create a segment of type {0}, not {1}", ShellApiCommandTypes.RequestState, segment.Type));
            }
        }

        public override byte[] GetBytes()
        {
            MemoryStream mem = new MemoryStream();
            BaseLayer.WriteMoreFlag(mem, (int)this._state);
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
        }
    }
}
