/*
 * Reports an ignition on/off change as a single byte after the base fields; Parse and ToStream
 * read and write that byte at the same position.
 */
using System;
using System.IO;


namespace MelbeMex.Transport.CE.Core.Protocol
{
	public class CE_IGN_STATE_CHANGE : BaseStructData
	{
	    public enum IgnitionState
	    {
            Off = 0,
            On = 1
	    }

		public CE_IGN_STATE_CHANGE() : base (CEPrivateMessageType.CE_IGN_STATE_CHANGE)
		{
		}

		protected CE_IGN_STATE_CHANGE(CEPrivateMessageType messageType) : base(messageType)
		{
		}

	    IgnitionState _ignition;
        public IgnitionState Ignition
        {
            get { return _ignition; }
            set { _ignition = value; }
        }

        public override void Parse(byte[] data, ref int byteIndex)
        {
            base.Parse(data, ref byteIndex);

            byte ignition = 0;
            ReadBigEndian(data, ref byteIndex, ref ignition);
            // Enum.Parse on the numeric text accepts any byte, so a value such as 2 yields an
            // undefined IgnitionState instead of throwing.
            _ignition = (IgnitionState)Enum.Parse(typeof(IgnitionState), ignition.ToString(), true);
        }

        public override void ToStream(Stream stream)
        {
            base.ToStream(stream);

            WriteBigEndian(stream, Convert.ToByte(_ignition));
        }

	}
}
