/*
 * Wraps a generic segment as a start-phone-call command whose payload is one phone-number string.
 * GetBytes writes the number into Data with the base layer's string writer, limit 18, before the
 * base class serializes. Decode and the copying constructor do the reverse: the base class fills
 * Data, then the number is read back with the same limit.
 */
using System;
using System.Text;

namespace MelbeMex.Transport.CE.Core.ShellApi
{
    public class StartPhoneCallPacket: MelbeMex.Transport.GenericProtocol.SegmentLayer
    {
        private string _phoneNumber;

        public string PhoneNumber
        {
            get { return _phoneNumber; }
            set { _phoneNumber = value; }
        }

        public StartPhoneCallPacket() : base()
        {
            Version = 1;
            Type = (int)ShellApi.ShellApiCommandTypes.StartPhoneCall;
            _phoneNumber = String.Empty;
        }

        public StartPhoneCallPacket(MelbeMex.Transport.GenericProtocol.SegmentLayer segment)
        {
            // Rejects any segment whose Type is not StartPhoneCall, so DecodeData never parses
            // another command's payload.
            if (segment.Type != (int)ShellApiCommandTypes.StartPhoneCall)
                throw new Exception(String.Format("Can only create a segment of type {0}, not {1}", ShellApiCommandTypes.StartPhoneCall, segment.Type));
            Version = segment.Version;
            Type = (int)ShellApiCommandTypes.StartPhoneCall;
            _phoneNumber = String.Empty;
            Data = segment.Data;
            DecodeData();
        }

        public override byte[] GetBytes()
        {
            System.IO.MemoryStream mem = new System.IO.MemoryStream();
            MelbeMex.Transport.GenericProtocol.BaseLayer.WriteString(mem, _phoneNumber, 18);
            Data = mem.ToArray();
            mem.Close();
            // Data is rebuilt on each call, since PhoneNumber's setter only changes the field and
            // leaves Data as it was.
            return base.GetBytes();
        }

        public override int Decode(byte[] payload)
        {
            int ret = base.Decode(payload);
            DecodeData();
            return ret;
        }

        private void DecodeData()
        {
            int index = 0;
            _phoneNumber = MelbeMex.Transport.GenericProtocol.BaseLayer.ReadString(Data, ref index, 18);
        }
    }
}
