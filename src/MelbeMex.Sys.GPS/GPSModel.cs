using System;
using System.Globalization;
using System.Text;

using log4net;

using MelbeMex.Sys.IO.Serial;

namespace MelbeMex.Sys.GPS
{
    /// <summary>
    /// Reads NMEA sentences from a serial stream, one per line (CR or LF), and raises the raw and
    /// parsed events for each as it arrives. A sentence whose checksum is missing or wrong raises
    /// only RawValue.
    /// </summary>
    public class GPSModel : IGPSProcessed, IGPSRaw, IDisposable
    {
        private static ILog _log = LogManager.GetLogger(typeof(GPSModel));

        private ISerialIO _serial;
        private StringBuilder _line = new StringBuilder();
        private GPRMCPosition _position = new GPRMCPosition();

        /// <summary>
        /// Takes over the stream's RxHandler.
        /// </summary>
        public GPSModel(ISerialIO serial)
        {
            _serial = serial;
            _serial.RxHandler = new SerialIORxHandler(SerialRx);
        }

        /// <summary>
        /// Stops reading; the stream itself belongs to the caller.
        /// </summary>
        public void Dispose()
        {
            _serial.RxHandler = null;
        }

        private void SerialRx(ISerialIO sender, byte[] data)
        {
            foreach (byte dataByte in data)
            {
                if (dataByte == '\r' || dataByte == '\n')
                {
                    if (_line.Length > 0)
                    {
                        string line = _line.ToString();
                        _line.Length = 0;
                        ProcessLine(line);
                    }
                }
                else
                {
                    _line.Append((char)dataByte);
                }
            }
        }

        /// <summary>
        /// A failure in one line (a bad field or a subscriber's exception) is logged and the next
        /// line is read as usual.
        /// </summary>
        private void ProcessLine(string line)
        {
            try
            {
                Raise(RawValue, line);
                if (!ChecksumValid(line))
                {
                    if (line.StartsWith("$"))
                        _log.WarnFormat("NMEA sentence with bad checksum dropped: {0}", line);
                    return;
                }
                Raise(NMEARawValue, line);
                string[] fields = line.Substring(1, line.Length - 4).Split(',');
                // The sentence kind without its talker ("GP", "GN", ...).
                switch (fields[0].Length == 5 ? fields[0].Substring(2) : fields[0])
                {
                    case "RMC":
                        Raise(GPRMCRawValue, line);
                        ProcessRMC(fields);
                        break;
                    case "GGA":
                        Raise(GPGGARawValue, line);
                        break;
                    case "ZDA":
                        Raise(GPZDARawValue, line);
                        break;
                }
            }
            catch (Exception ex)
            {
                _log.Error("Error processing GPS sentence " + line, ex);
            }
        }

        /// <summary>
        /// "$...*hh" where hh is the XOR of the characters between '$' and '*'.
        /// </summary>
        private static bool ChecksumValid(string line)
        {
            int star = line.Length - 3;
            int expected;
            if (star < 1 || line[0] != '$' || line[star] != '*' ||
                !int.TryParse(line.Substring(star + 1), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out expected))
                return false;
            int sum = 0;
            for (int i = 1; i < star; i++)
                sum ^= line[i];
            return sum == expected;
        }

        private void ProcessRMC(string[] fields)
        {
            GPRMCPosition position = new GPRMCPosition(fields);
            bool validChanged = position.Valid != _position.Valid;
            _position = position;
            _log.DebugFormat("RMC {0} {1:F5},{2:F5} {3} kn {4} deg {5:u}", position.Valid ? "valid" : "invalid",
                position.Latitude.DegreesDecimalMinutes, position.Longitude.DegreesDecimalMinutes,
                position.SpeedAsKnots, position.Heading, position.UTCDateTime);
            if (validChanged && ValidChanged != null)
                ValidChanged(this, position);
            if (GPRMCReceived != null)
                GPRMCReceived(this, position);
        }

        private void Raise(GPSRawValueChanged handler, string line)
        {
            if (handler != null)
                handler(this, line);
        }

        #region IGPSProcessed Members

        public event GPSValueChanged GPRMCReceived;

        public event GPSValueChanged ValidChanged;

        /// <summary>
        /// The position of the latest RMC sentence, valid or not.
        /// </summary>
        public GPRMCPosition Position
        {
            get { return _position; }
        }

        #endregion

        #region IGPSRaw Members

        public event GPSRawValueChanged GPGGARawValue;

        public event GPSRawValueChanged GPRMCRawValue;

        public event GPSRawValueChanged GPZDARawValue;

        public event GPSRawValueChanged NMEARawValue;

        public event GPSRawValueChanged RawValue;

        #endregion
    }
}
