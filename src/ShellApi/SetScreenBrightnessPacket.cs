using System;
using System.Text;
using MelbeMex.Transport.GenericProtocol;
using System.IO;

namespace MelbeMex.Transport.CE.Core.ShellApi
{
    /// <summary>
    /// Shell API command setting the screen brightness, 1 (dimmest) to 10; Data holds it as a
    /// more-flag.
    /// </summary>
    public class SetScreenBrightnessPacket : SegmentLayer
    {
        private int _brightness;

        /// <summary>
        /// A value outside 1 to 10 throws, so a received one is refused before it is used as a
        /// level index.
        /// </summary>
        public int Brightness {
            get { return _brightness;}
            set
            {
                if (value < 1 || value > 10)
                {
                    throw new ArgumentOutOfRangeException("Brightness", value, "Brightness must be 1 to 10");
                }
                _brightness = value;
            }
        }

        public SetScreenBrightnessPacket() : base()
        {
            this.Version = 1;
            this.Type = (int)ShellApiCommandTypes.SetScreenBrightness;
            this._brightness = 10;
        }

        /// <summary>
        /// Only a SetScreenBrightness segment is accepted; other types throw.
        /// </summary>
        public SetScreenBrightnessPacket(SegmentLayer segment)
        {
            if (segment.Type == (int)ShellApiCommandTypes.SetScreenBrightness)
            {
                this.Version = segment.Version;
                this.Type = (int)ShellApiCommandTypes.SetScreenBrightness;

                this.Data = segment.Data;
                this.DecodeData();
            }
            else
            {
                throw new Exception(String.Format("Can only create a segment of type {0}, not {1}", ShellApiCommandTypes.SetScreenBrightness, segment.Type));
            }
        }

        public override byte[] GetBytes()
        {
            MemoryStream mem = new MemoryStream();
            BaseLayer.WriteMoreFlag(mem, this._brightness);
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
            this.Brightness = BaseLayer.ReadMoreFlag(this.Data, ref byteIndex);
        }
    }
}
