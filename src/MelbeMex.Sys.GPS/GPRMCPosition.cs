using System;
using System.Globalization;

namespace MelbeMex.Sys.GPS
{
    /// <summary>
    /// A latitude or longitude.
    /// </summary>
    public class GPSCoordinate
    {
        private double _degrees;

        public GPSCoordinate(double degrees)
        {
            _degrees = degrees;
        }

        /// <summary>
        /// NMEA's degrees and decimal minutes as signed decimal degrees (degrees + minutes / 60),
        /// negative for south and west.
        /// </summary>
        public double DegreesDecimalMinutes
        {
            get { return _degrees; }
        }

        /// <summary>
        /// From NMEA's "dddmm.mmmm" and its hemisphere letter; an empty field gives 0.
        /// </summary>
        internal static GPSCoordinate Parse(string value, string hemisphere)
        {
            double raw = GPRMCPosition.ParseNumber(value);
            int degrees = (int)(raw / 100);
            double result = degrees + (raw - degrees * 100) / 60;
            return new GPSCoordinate(hemisphere == "S" || hemisphere == "W" ? -result : result);
        }
    }

    /// <summary>
    /// The position of one RMC sentence. A new one (no sentence yet) is invalid, at 0,0, with
    /// UTCDateTime DateTime.MinValue.
    /// </summary>
    public class GPRMCPosition
    {
        private bool _valid = false;
        private GPSCoordinate _latitude = new GPSCoordinate(0);
        private GPSCoordinate _longitude = new GPSCoordinate(0);
        private DateTime _utcDateTime = DateTime.MinValue;
        private double _speedAsKnots = 0;
        private double _heading = 0;

        public GPRMCPosition()
        {
        }

        /// <summary>
        /// From the fields of "$xxRMC,hhmmss.ss,A|V,llll.ll,N|S,yyyyy.yy,E|W,knots,course,ddmmyy,..."
        /// (fields[0] is the address); empty fields give 0, an empty time or date MinValue.
        /// </summary>
        internal GPRMCPosition(string[] fields)
        {
            _valid = fields[2] == "A";
            _latitude = GPSCoordinate.Parse(fields[3], fields[4]);
            _longitude = GPSCoordinate.Parse(fields[5], fields[6]);
            _speedAsKnots = ParseNumber(fields[7]);
            _heading = ParseNumber(fields[8]);
            if (fields[1].Length >= 6 && fields[9].Length == 6)
            {
                string date = fields[9];
                double time = ParseNumber(fields[1]);
                int hhmmss = (int)time;
                _utcDateTime = new DateTime(2000 + int.Parse(date.Substring(4, 2)), int.Parse(date.Substring(2, 2)),
                    int.Parse(date.Substring(0, 2)), hhmmss / 10000, hhmmss / 100 % 100, hhmmss % 100,
                    (int)Math.Round((time - hhmmss) * 1000), DateTimeKind.Utc);
            }
        }

        internal static double ParseNumber(string value)
        {
            return value.Length == 0 ? 0 : double.Parse(value, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// True for status A (a fix), false for V.
        /// </summary>
        public bool Valid
        {
            get { return _valid; }
        }

        public GPSCoordinate Latitude
        {
            get { return _latitude; }
        }

        public GPSCoordinate Longitude
        {
            get { return _longitude; }
        }

        public DateTime UTCDateTime
        {
            get { return _utcDateTime; }
        }

        public double SpeedAsKnots
        {
            get { return _speedAsKnots; }
        }

        /// <summary>
        /// Course over ground in degrees true.
        /// </summary>
        public double Heading
        {
            get { return _heading; }
        }
    }
}
