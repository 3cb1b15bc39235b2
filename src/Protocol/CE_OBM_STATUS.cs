/*
 * Represents an on/off status message: one flag byte after the base class content, parsed back
 * into a bool and logged at debug level.
 */
using System;
using System.IO;
using log4net;
using MelbeMex.Sys.IO.Nec;

namespace MelbeMex.Transport.CE.Core.Protocol
{
    public class CE_OBM_STATUS : BaseStructData
    {
        private bool _enabled = false;

        private readonly ILog _log = log4net.LogManager.GetLogger(typeof(CE_OBM_STATUS));

        /// <summary>
        /// Get or Set the Enabled value
        /// </summary>
        public bool Enabled
        {
            get { return _enabled; }
            set { _enabled = value; }
        }

        /// <summary>
        /// Constructor
        /// </summary>
        public CE_OBM_STATUS() : base(CEPrivateMessageType.CE_OBM_STATUS) { }
        protected CE_OBM_STATUS(CEPrivateMessageType messageType)
            : base(messageType)
        {

        }

        public override void ToStream(Stream stream)
        {
            base.ToStream(stream);

            // Convert.ToByte gives 1 for true and 0 for false.
            stream.WriteByte(Convert.ToByte(_enabled));
        }

        public override void Parse(byte[] data, ref int byteIndex)
        {
            base.Parse(data, ref byteIndex);

            byte val = data[byteIndex++];
            try
            {
                // Any nonzero byte reads as true, so a received 2 becomes true and is sent back as
                // 1. If an exception occurs, _enabled keeps its previous value.
                _enabled = Convert.ToBoolean(val);
            }
            catch (Exception ex)
            {
                _log.Error("Parsing CE_OBM_STATUS " + ex.Message, ex);
            }
            _log.DebugFormat("Parsed {0}", this.ToString());
        }

        public override string ToString()
        {
            return string.Format("CE_OBM_STATUS Enabled: {0}", _enabled);
        }
    }
}
