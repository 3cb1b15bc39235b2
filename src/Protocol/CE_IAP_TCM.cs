/*
 * Carries an axle count, a vehicle category and a total combined mass as a private message. These
 * fields come after whatever the base class writes or reads. ToStream and Parse handle them in the
 * same order, and that order must stay aligned.
 */
using System.IO;
using log4net;
using MelbeMex.Sys.IO.Nec;

namespace MelbeMex.Transport.CE.Core.Protocol
{
    public class CE_IAP_TCM : BaseStructData
    {
        private byte _numOfAxles = 0;
        private int _totalCombinedMass = 0;
        private byte _vehicleCategory = 0;

        private readonly ILog _log = log4net.LogManager.GetLogger(typeof(CE_IAP_TCM));

        /// <summary>
        /// Get or Set the NumOfAxles value
        /// </summary>
        public byte NumOfAxles
        {
            get { return _numOfAxles; }
            set { _numOfAxles = value; }
        }

        /// <summary>
        /// Get or Set the VehicleCategory (Configuration) value
        /// </summary>
        public byte VehicleCategory
        {
            get { return _vehicleCategory; }
            set { _vehicleCategory = value; }
        }

        public int TotalCombinedMass
        {
            get { return _totalCombinedMass; }
            set { _totalCombinedMass = value; }
        }

        /// <summary>
        /// Constructor
        /// </summary>
        public CE_IAP_TCM() : base(CEPrivateMessageType.CE_IAP_TCM) { }
        protected CE_IAP_TCM(CEPrivateMessageType messageType)
            : base(messageType)
        {

        }

        public override void ToStream(Stream stream)
        {
            base.ToStream(stream);

            // These two bytes go straight to the stream and are not added to the running checksum.
            // The mass below goes through the checksummed big-endian override as four bytes, high
            // byte first.
            stream.WriteByte(_numOfAxles);
            stream.WriteByte(_vehicleCategory);
            WriteBigEndian(stream, _totalCombinedMass);
        }

        public override void Parse(byte[] data, ref int byteIndex)
        {
            base.Parse(data, ref byteIndex);

            _numOfAxles = data[byteIndex++];
            _vehicleCategory = data[byteIndex++];
            // Read at the position where ToStream writes it, after the two single bytes.
            ReadBigEndian(data, ref byteIndex, ref _totalCombinedMass);
            _log.DebugFormat("Parsed {0}", this.ToString());
        }

        public override string  ToString()
        {
 	        return string.Format("CE_IAP_TCM NumOfAxles: {0} Configuration: {1} TotalCombinedMass: {2}", NumOfAxles, VehicleCategory, TotalCombinedMass);
        }
    }
}
