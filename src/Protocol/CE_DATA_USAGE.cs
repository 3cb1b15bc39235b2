using log4net;

using System;
using System.IO;

using MelbeMex.Sys.IO.Nec;


namespace MelbeMex.Transport.CE.Core.Protocol
{
	/// <summary>
	/// Wire layout after the base header: 6 date bytes (year-2000, month, day, hour, minute,
	/// second), then four big-endian ints (outgoing, incoming, IAP delay, idle counter), then 1
	/// byte for the SIM slot.
	/// </summary>
	public class CE_DATA_USAGE : BaseStructData
	{
        //---------------------------------------------------------------------

        // 4 bytes is Maximum value 4294967295 bytes
        private int _incomingDataUsage;
        private int _outGoingDataUsage;
        private DateTime _date;
        private int _iapExecTimeDelay;
        private int _idleThreadExeCntr;
        private int _simCardSlot;

        private ILog _log = LogManager.GetLogger(typeof(CE_DATA_USAGE));
        //---------------------------------------------------------------------
        public int IncomingDataUsage
		{
			get{ return _incomingDataUsage; }
			set{ _incomingDataUsage = value; }
		}
        //---------------------------------------------------------------------
        public int OutGoingDataUsage
        {
            get { return _outGoingDataUsage; }
            set { _outGoingDataUsage = value; }
        }

        public int SimCardSlot
        {
            get { return _simCardSlot; }
            set { _simCardSlot = value; }
        }

        //---------------------------------------------------------------------
        public DateTime Date
		{
			get{ return _date; }
			set{ _date = value; }
		}

        public int IapExecTimeDelay
        {
            get { return _iapExecTimeDelay; }
            set { _iapExecTimeDelay = value; }
        }

        public int IdleThreadExeCntr
        {
            get { return _idleThreadExeCntr; }
            set { _idleThreadExeCntr = value; }
        }

		//-----------------------------------------------------------------------
		public CE_DATA_USAGE() : base(CEPrivateMessageType.CE_DATA_USAGE)
		{
		}

		
		//-----------------------------------------------------------------------
		public override void ToStream(Stream stream)
		   {
		    base.ToStream (stream);

			// The year is offset from 2000 and must fit in one byte, so 2000 to 2255; for example,
			// 2024 is written as 24.
			int year = _date.Year - 2000;
			stream.WriteByte( (byte) year);
			stream.WriteByte( (byte)_date.Month);
			stream.WriteByte( (byte)_date.Day);
			stream.WriteByte( (byte)_date.Hour);
			stream.WriteByte( (byte)_date.Minute);
			stream.WriteByte( (byte)_date.Second);

            // Outgoing is written before incoming, the reverse of how the properties are declared;
            // Parse reads them in the same order.
            WriteBigEndian(stream, _outGoingDataUsage);
            WriteBigEndian(stream, _incomingDataUsage);
            WriteBigEndian(stream, _iapExecTimeDelay);
            WriteBigEndian(stream, _idleThreadExeCntr);
            stream.WriteByte((byte)_simCardSlot);
        }

        //-----------------------------------------------------------------------
        public override void Parse(byte[] data, ref int byteIndex)
		{
            base.Parse(data, ref byteIndex);

		    int year    = 2000 + data[byteIndex++];
		    int month   = data[byteIndex++];
            int day     = data[byteIndex++];
		    int hour    = data[byteIndex++];
		    int minute  = data[byteIndex++];
            int second = data[byteIndex++];

		    // Throws ArgumentOutOfRangeException for invalid fields, for example month 0.
		    _date = new DateTime( year, month, day, hour, minute, second );

            this.ReadBigEndian(data, ref byteIndex, ref _outGoingDataUsage);
            this.ReadBigEndian(data, ref byteIndex, ref _incomingDataUsage);
            this.ReadBigEndian(data, ref byteIndex, ref _iapExecTimeDelay);
            this.ReadBigEndian(data, ref byteIndex, ref _idleThreadExeCntr);
            // Written as a single byte, so only slots 0 to 255 round-trip.
            _simCardSlot = data[byteIndex++];
        }

		//-----------------------------------------------------------------------
		public override string ToString()
		{
			return String.Format( "DataUsage in:{0}, out:{1}, date:{2}, IAPExecTimeDelay:{3}, idleThreadExe_Cntr:{4}, simCardSlot:{5}", 
                _incomingDataUsage, _outGoingDataUsage, _date.ToString("HH:mm:ss dd/MM/yy"), _iapExecTimeDelay, _idleThreadExeCntr, _simCardSlot );
		}

	}
}
