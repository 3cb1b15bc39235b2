using System;
using System.Text;
using MelbeMex.Transport.GenericProtocol;
using System.IO;

namespace MelbeMex.Transport.CE.Core.ShellApi
{
    /// <summary>
    /// Shell API response with a requested state and a text value; Data holds the state as a
    /// more-flag then a medium string.
    /// </summary>
    public class CurrentStatePacket : SegmentLayer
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

        public CurrentStatePacket() : base()
        {
            this.Version = 1;
            this.Type = (int)ShellApiResponseTypes.CurrentState;
            this._value = String.Empty;
        }

        /// <summary>
        /// Wraps a received segment; any other segment type throws instead of decoding the wrong
        /// layout.
        /// </summary>
        public CurrentStatePacket(SegmentLayer segment)
        {
            if (segment.Type == (int)ShellApiResponseTypes.CurrentState)
            {
                this.Version = segment.Version;
                this.Type = (int)ShellApiResponseTypes.CurrentState;
                this._value = String.Empty;

                this.Data = segment.Data;
                this.DecodeData();
            }
            else
            {
                throw new Exception(String.Format("Can only create a segment of type {0}, not {1}", ShellApiResponseTypes.CurrentState, segment.Type));
            }
        }

        /// <summary>
        /// Fields must be written in the same order DecodeData reads them.
        /// </summary>
        public override byte[] GetBytes()
        {
            MemoryStream mem = new MemoryStream();
            BaseLayer.WriteMoreFlag(mem, (int)this._state);
            BaseLayer.WriteString(mem, this._value, StringSizes.eMediumString);
            this.Data = mem.ToArray();
            mem.Close();
            return base.GetBytes();
        }

        /// <summary>
        /// base.Decode fills Data first; DecodeData then parses the fields from it.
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
            this._state = (RequestedState)BaseLayer.ReadMoreFlag(this.Data, ref byteIndex);
            this._value = BaseLayer.ReadString(this.Data, ref byteIndex, StringSizes.eMediumString);
        }
    }
}
