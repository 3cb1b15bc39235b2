using MelbeMex.Sys.IO.Nec;

using log4net;

using System;
using System.IO;
namespace MelbeMex.Transport.CE.Core.Protocol
{
    /// <summary>
    /// MDT -> PC for requesting the current local time on the MDT...
    /// </summary>
    public class CE_GET_LOCAL_TIME : PrivatePacket
	{
		public CE_GET_LOCAL_TIME() : base( (byte) (CEPrivateMessageType.CE_GET_LOCAL_TIME) )
		{
		}

        private ILog _log = LogManager.GetLogger( typeof( CE_GET_LOCAL_TIME ) );

        public DateTime UtcDateTime
        {
            get { return _dateTime; }
            set { _dateTime = value; }
        }

		public override void ToStream(Stream stream)
		{
		    base.ToStream( stream );
            
            // Same 6-byte date layout as CE_DATA_USAGE, with the year stored as year minus 2000.
            int year = _dateTime.Year - 2000;
			stream.WriteByte( (byte) year);
			stream.WriteByte( (byte)_dateTime.Month);
			stream.WriteByte( (byte)_dateTime.Day);
			stream.WriteByte( (byte)_dateTime.Hour);
			stream.WriteByte( (byte)_dateTime.Minute);
			stream.WriteByte( (byte)_dateTime.Second);
		}

		public override void Parse(byte[] data, ref int byteIndex)
		{
			base.Parse (data, ref byteIndex);

		    int year = 2000 + data[byteIndex++];
		    int month  = data[byteIndex++];
		    int day    = data[byteIndex++];
            int hour   = data[byteIndex++];
            int minute = data[byteIndex++];
            int second = data[byteIndex++];

            try
            {
                // The time is always treated as UTC; ToString converts it to local time for
                // display.
                _dateTime = new DateTime( year, month, day, hour, minute, second, DateTimeKind.Utc );
            }
            catch( Exception e )
            {
                _log.ErrorFormat( "can't parse NEC DateTime. {0}", e.Message );
                // "throw e" resets the stack trace to this point.
                throw e;
            }
		}

		public override string ToString()
		{
			return String.Format("GetLocalTime {0}", _dateTime.ToLocalTime().ToString());
		}

	    private DateTime _dateTime;
	}
}
