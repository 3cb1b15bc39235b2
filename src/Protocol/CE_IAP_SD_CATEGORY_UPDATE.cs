using System;
using System.IO;
using System.Collections.ObjectModel;
using log4net;


namespace MelbeMex.Transport.CE.Core.Protocol
{
	/// <summary>
	/// Layout: IVUID, spec version, a one-byte count, then for each entry a one-byte code, a
	/// description, and a 3-byte axle mask.
	/// </summary>
	public class CE_IAP_SD_CATEGORY_UPDATE : BaseStructData
	{
        private ILog _log = LogManager.GetLogger( typeof( CE_IAP_SD_CATEGORY_UPDATE ) );

        [Serializable]
        public class VehicleCategoryAxles
        {
            private readonly int _categoryCode;
            private readonly string _categoryDescription;
            private readonly byte[] _axleMask;

            public VehicleCategoryAxles( int categoryCode, string categoryDescription, byte[] axleMask )
            {
                _categoryCode = categoryCode;
                _categoryDescription = categoryDescription;
                _axleMask = axleMask;
            }

            public int CategoryCode
            {
                get { return _categoryCode; }
            }

            public string CategoryDescription
            {
                get { return _categoryDescription; }
            }

            public byte[] AxleMask
            {
                get { return _axleMask; }
            }
            public override string ToString()
            {
                return String.Format( "CategoryCode: {0}, CategoryDescription: {1}, AxleMask: {2}", _categoryCode, _categoryDescription, _axleMask );
            }
        }

        /// <summary>
        /// Keyed by CategoryCode, so two entries with the same code make Add throw
        /// ArgumentException, which fails Parse.
        /// </summary>
        public class VehicleCategoryAxlesCollection : KeyedCollection<int, VehicleCategoryAxles>
        {
            protected override int GetKeyForItem( VehicleCategoryAxles item )
            {
                return item.CategoryCode;
            }
        }

        private string _IVUID;

        public string IVUID
        {
            get { return _IVUID; }
            set { _IVUID = value; }
        }

        private string _specVersion;

        public string SpecVersion
        {
            get { return _specVersion; }
            set { _specVersion = value; }
        }

        private VehicleCategoryAxlesCollection _validVehicleCategoryAxles;

        public VehicleCategoryAxlesCollection ValidVehicleCategoryAxles
        {
            get { return _validVehicleCategoryAxles; }
            set { _validVehicleCategoryAxles = value; }
        }

		public CE_IAP_SD_CATEGORY_UPDATE() : base(CEPrivateMessageType.CE_IAP_SD_CATEGORY_UPDATE)
		{
		}

        protected CE_IAP_SD_CATEGORY_UPDATE( CEPrivateMessageType messageType ) : base( messageType )
        {
        }

        public override void Parse(byte[] data, ref int byteIndex)
        {
            _log.Debug( "parse base class" );
            base.Parse( data, ref byteIndex );

            // Parse reads 12 and 4 characters, while ToStream writes 13 and 5 padded with spaces,
            // so the field lengths differ between the two directions.
            ReadBigEndianFixedLengthString( data, ref byteIndex, ref _IVUID, 12 );
            _log.DebugFormat( "parse IVUID = {0}", _IVUID );

            ReadBigEndianFixedLengthString( data, ref byteIndex, ref _specVersion, 4 );
            _log.DebugFormat( "parse specVersion = {0}", _specVersion );

            byte count = 0;
            ReadBigEndian( data, ref byteIndex, ref count );
            _log.DebugFormat( "parse category count = {0}", count );


            _validVehicleCategoryAxles = new VehicleCategoryAxlesCollection();
            // Runs from 1 to count inclusive, giving exactly count entries; a count of 0 yields an
            // empty collection rather than null.
            for ( int i = 1; i <= count; i++ )
            {
                _log.DebugFormat( "parse category = {0}", i );
                byte categoryCode = 0;
                ReadBigEndian( data, ref byteIndex, ref categoryCode );
                _log.DebugFormat( "parse categoryCode = {0}", categoryCode );


                string categoryDescription = "";
                // Arguments 41 and 10 must match the ones in WriteBigEndianMaxLengthString below.
                ReadBigEndianMaxLengthString( data, ref byteIndex, ref categoryDescription, 41, 10 );
                _log.DebugFormat( "parse categoryDesc = {0}", categoryDescription );

                // The mask must be allocated at 3 bytes beforehand, since the read fills the
                // array's existing length.
                byte[] axleMask = new byte[3];
                ReadBigEndian( data, ref byteIndex, ref axleMask );
                _log.DebugFormat( "parse mask = {0}", axleMask );

                VehicleCategoryAxles vehicleCategories = new VehicleCategoryAxles( categoryCode,
                    categoryDescription, axleMask );

                _validVehicleCategoryAxles.Add( vehicleCategories );
            }
        }

        public override void ToStream(Stream stream)
        {
            base.ToStream( stream );

            WriteBigEndianFixedLengthString( stream, _IVUID, 13, 0x20 ); // space
            WriteBigEndianFixedLengthString( stream, _specVersion, 5, 0x20 ); // space

            if ( _validVehicleCategoryAxles == null )
            {
                // A null collection is sent as a count of zero.
                WriteBigEndian( stream, Convert.ToByte( 0 ) );
            }
            else
            {
                 // The count is masked to one byte, so 256 entries would be written as 0 while all
                 // 256 entries still follow.
                 WriteBigEndian(stream, Convert.ToByte(_validVehicleCategoryAxles.Count & 0xFF));

                foreach ( VehicleCategoryAxles vehicleAxle in _validVehicleCategoryAxles )
                {
                    // Codes above 255 are truncated to the low byte; for example, 300 is sent as
                    // 44.
                    WriteBigEndian( stream, Convert.ToByte( vehicleAxle.CategoryCode & 0xFF ) );
                    WriteBigEndianMaxLengthString( stream, vehicleAxle.CategoryDescription, 41, 10 );
                    // The mask is written at its own length; it must be 3 bytes to match Parse.
                    WriteBigEndian( stream, vehicleAxle.AxleMask );
                }
            }
        }

        public override string ToString()
        {
            string categories = "";
            if ( _validVehicleCategoryAxles != null )
            {
                foreach ( VehicleCategoryAxles vehicleAxle in _validVehicleCategoryAxles )
                {
                    categories += vehicleAxle.ToString() + ",";
                }
                if ( _validVehicleCategoryAxles.Count > 0 )
                    categories = categories.TrimEnd( new[] { ',' } );
            }
            return String.Format( "IVUID: {0}, SpecVersion: {1}, ValidVehicleCategoryAxles: {2}", _IVUID, _specVersion , categories );
        }
	}
}
