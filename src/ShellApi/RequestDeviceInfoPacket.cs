using System;
using MelbeMex.Transport.GenericProtocol;

namespace MelbeMex.Transport.CE.Core.ShellApi
{
    /// <summary>
    /// Shell API command asking for device info; it carries no fields of its own.
    /// </summary>
    public class RequestDeviceInfoPacket : SegmentLayer
    {
        public RequestDeviceInfoPacket()
            : base()
        {
            this.Version = 1;
            this.Type = (int)ShellApiCommandTypes.RequestDeviceInfo;
        }

        /// <summary>
        /// Copies Data as received without parsing, since this packet defines no fields.
        /// </summary>
        public RequestDeviceInfoPacket(SegmentLayer segment)
        {
            if (segment.Type == (int)ShellApiCommandTypes.RequestDeviceInfo)
            {
                this.Version = segment.Version;
                this.Type = (int)ShellApiCommandTypes.RequestDeviceInfo;
                this.Data = segment.Data;
            }
            else
            {
                throw new Exception(String.Format("Can only create a segment of type {0}, not {1}", ShellApiCommandTypes.RequestDeviceInfo, segment.Type));
            }
        }
    }
}
