/*
 * Request that carries a single spec version string after the base fields; ToStream and Parse pass
 * it through the shared fixed-length string helpers.
 */
using System;
using System.IO;
using MelbeMex.Sys.IO.Nec;


namespace MelbeMex.Transport.CE.Core.Protocol
{
    public class NEC_IAP_SD_CATEGORY_UPDATE_REQ :PrivatePacket
    {
        private string _IAPSpecVersion;

        public NEC_IAP_SD_CATEGORY_UPDATE_REQ()
            : base((byte)NECPrivateMessageType.NEC_IAP_SD_CATEGORY_UPDATE_REQ)
        {
        }

        /// <summary>
        /// Use this overload or the IAPSpecVersion setter to supply the version that ToStream
        /// writes; the parameterless constructor leaves it null.
        /// </summary>
        public NEC_IAP_SD_CATEGORY_UPDATE_REQ(string specVersion)
            : base((byte)NECPrivateMessageType.NEC_IAP_SD_CATEGORY_UPDATE_REQ)
        {
            _IAPSpecVersion = specVersion;
        }

        public override void ToStream(Stream stream)
        {
            base.ToStream(stream);

            WriteBigEndianFixedLengthString(stream, _IAPSpecVersion, 5, 0x20);
        }

        public override void Parse(byte[] data, ref int byteIndex)
        {
            base.Parse(data, ref byteIndex);

            ReadBigEndianFixedLengthString(data, ref byteIndex, ref _IAPSpecVersion, 4);
        }


        public string IAPSpecVersion
        {
            get { return _IAPSpecVersion; }
            set { _IAPSpecVersion = value; }
        }


        public override string ToString()
        {

            return
                String.Format("IAPSpecVersion: {0}",
                 _IAPSpecVersion);
        }

    }
}
