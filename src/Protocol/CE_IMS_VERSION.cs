/*
 * Represents a version message holding a major and a minor byte, written and read after the base
 * class's own content. Equality between two instances depends only on these two numbers.
 */
using System;
using System.IO;
using MelbeMex.Sys.IO.Nec;

namespace MelbeMex.Transport.CE.Core.Protocol
{
    /// <summary>
    /// Module Get - CE_IMS_VERSION
    /// </summary>
    public class CE_IMS_VERSION : BaseStructData, IEquatable<CE_IMS_VERSION>
    {
        private byte _major = 0;
        private byte _minor = 0;

        /// <summary>
        /// Constructor
        /// </summary>
        public CE_IMS_VERSION()
            : base(CEPrivateMessageType.CE_IMS_VERSION)
        {

        }

        protected CE_IMS_VERSION(CEPrivateMessageType messageType)
            : base(messageType)
        {

        }

        public override void Parse(byte[] data, ref int byteIndex)
        {
            base.Parse(data, ref byteIndex);

            // Reads major then minor, matching ToStream. Each read advances byteIndex by one, so
            // the caller's index ends two bytes past the base content.
            _major = data[byteIndex++];
            _minor = data[byteIndex++];
        }

        public override void ToStream(Stream stream)
        {
            base.ToStream(stream);

            // Written directly to the stream, so these bytes are not counted in the BaseStructData
            // checksum.
            stream.WriteByte(_major);
            stream.WriteByte(_minor);
        }

        #region Public Properties

        /// <summary>
        /// Get or Set the Major value
        /// </summary>
        public byte Major
        {
            get { return _major; }
            set { _major = value; }
        }

        /// <summary>
        /// Get or Set the Minor value
        /// </summary>
        public byte Minor
        {
            get { return _minor; }
            set { _minor = value; }
        }

        #endregion //#region Public Properties

        #region IEquatable<CE_IMS_VERSION> interface

        public bool Equals(CE_IMS_VERSION other)
        {
            // A null argument gives false. Any other instance is equal when both bytes match, so
            // 2.5 equals any other 2.5.
            if (other != null && ((this.Major == other.Major) && (this.Minor == other.Minor)))
                return true;
            else return false;
        }

        #endregion // IEquatable<CE_IMS_VERSION> interface

        #region Overrides

        public override string ToString()
        {
            return string.Format("CE_IMS_VERSION Major: {0} Minor: {1}", _major, _minor);
        }

        #endregion // Overrides
    }
}
