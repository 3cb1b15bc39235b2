/*
 * Turns the payload of an engine-data message from an M16 unit into a list of named text values
 * for display. Parse picks one of two fixed byte layouts from the major and minor version given to
 * the constructor. It reads the fields in order through a ByteStreamReader, adds an EngineInfo
 * name/value pair for each shown field, and skips the bytes it does not show. It also keeps the
 * raw odometer, speed, last odometer and GPS odometer numbers, plus their positions in the list,
 * so SetDistanceFormat can later rewrite those entries in kilometres or miles. ErrorCode holds the
 * fault code taken from four payload bytes.
 */
using System;
using System.Collections.Generic;
using System.Text;
using MelbeMex.Transport.CE.Core;
using MelbeMex.Sys.IO;
using log4net;
using MelbeMex.Transport.CE.API;

namespace MelbeMex.Transport.CE.Core.M16
{
    public class EngineData
    {
        /// <summary>
        /// Used only to log failures while reading the GPS odometer.
        /// </summary>
        static ILog _log = LogManager.GetLogger(typeof(EngineData));

        public static readonly int MAX_RPM_SPEED_ELEMENTS = 4;
        public static readonly int UNKNOWN_GEAR = -125;
        public static readonly int PARKED = 125;
        
        private DateTime _time;

        private int _m16Major;
        private int _m16Minor;

        /// <summary>
        /// Rebuilt by each Parse. Entries appear in the order the fields are read, and
        /// SetDistanceFormat relies on that order.
        /// </summary>
        private List<EngineInfo> _engineInfo;

        private int _odometer = 0;
        /// <summary>
        /// Position of the Odometer entry. VehicleSpeed and LastStatusReportOdometer always follow
        /// at +1 and +2, because both layouts add all three together.
        /// </summary>
        private int _odometerIndexInEngineInfo = 0;

        private decimal _gpsOdometer = 0;
        /// <summary>
        /// Stays null when the GPS odometer was not read, which tells SetDistanceFormat to leave
        /// that entry alone.
        /// </summary>
        private int? _gpsOdometerIndexInEngineInfo = null;

        private float _vehicleSpeed = 0;
        private int _lastOdometer = 0;

        private int _totalFuel = 0;

        public DateTime TimeStamp
        {
            get { return _time; }
        }

        public int TotalFuel
        {
            get { return _totalFuel; }
        }

        public int Odometer
        {
            get { return _odometer; }
        }

        public decimal GpsOdometer
        {
            get { return _gpsOdometer; }
        }

        public List<EngineInfo> EngineInfo { get { return _engineInfo; } }
        
        private ErrorCode _engineErrorCode;

        public EngineData(int m16Major, int m16Minor)
        {
            // Records when the object was constructed, not when Parse ran, so TimeStamp does not
            // change when the payload is reparsed.
            _time = DateTime.Now;
            _m16Major = m16Major;
            _m16Minor = m16Minor;
            _engineInfo = new List<EngineInfo>();
            _engineErrorCode = null;
        }

        public void Parse(byte[] payload)
        {
            ByteStreamReader reader = new ByteStreamReader(payload);
            // The odometer indexes refer to this list, so it must be cleared before reparsing; the
            // odometer index is set again during the parse, the GPS one only if the field is there.
            _engineInfo.Clear();
            _gpsOdometerIndexInEngineInfo = null;

            //this is protocol for version 1, which is older.
            if (_m16Major < 6 || (_m16Major == 6 && _m16Minor < 80))
            {
                // Versions below 6.80 use this layout, so 6.79 and 5.99 come here. Version 6.80
                // and 10.5 go to ParseVersion6_80.
                ParseVersion1(reader);
            }
            else
            {
                ParseVersion6_80(reader);
            }
        }

		/// <summary>
		/// Must follow a successful Parse, because before that the list is empty and indexing
		/// throws. Values are rewritten from the stored raw numbers each time, so switching back
		/// and forth between formats does not accumulate rounding.
		/// </summary>
		public void SetDistanceFormat(DistanceSpeed setting)
        {
            if (setting == DistanceSpeed.KilometersPerHour)//kph
            {
                this._engineInfo[_odometerIndexInEngineInfo].Value = _odometer.ToString();
                this._engineInfo[_odometerIndexInEngineInfo + 1].Value = ((int)_vehicleSpeed).ToString();
                this._engineInfo[_odometerIndexInEngineInfo + 2].Value = _lastOdometer.ToString();
                if (_gpsOdometerIndexInEngineInfo != null)
                    this._engineInfo[(int)_gpsOdometerIndexInEngineInfo].Value = ((int)_gpsOdometer).ToString();
            }
            else //convert to miles
            {
                // 0.621371 converts kilometres to miles, and the cast truncates: an odometer of
                // 100 gives 62.
                int wholeMiles = (int)(_odometer * 0.621371);
                this._engineInfo[_odometerIndexInEngineInfo].Value = wholeMiles.ToString();

                // Speed keeps its fraction until the final cast, so 50.0 becomes 31.07 and shows
                // as 31.
                double mph = _vehicleSpeed * 0.621371;
                this._engineInfo[_odometerIndexInEngineInfo + 1].Value = ((int)mph).ToString();

                int lastOdometerMiles = (int)(_lastOdometer * 0.621371);
                this._engineInfo[_odometerIndexInEngineInfo + 2].Value = lastOdometerMiles.ToString();

                if (_gpsOdometerIndexInEngineInfo != null)
                    this._engineInfo[(int)_gpsOdometerIndexInEngineInfo].Value = ((int)(_gpsOdometer * 0.621371m)).ToString();
            }
        }

        /// <summary>
        /// Older layout. Fields are read in a fixed order, so every byte must be consumed, even the
        /// ones not shown, or all later fields shift. An exception from the reader before the
        /// optional tail reaches Parse's caller and leaves the list partly filled.
        /// </summary>
        private void ParseVersion1(ByteStreamReader reader)
        {
            int iData, i; 
            
            // Integer division drops the remainder, so a raw value of 250 shows as 12.
            iData = reader.Read2ByteInteger(); _engineInfo.Add(new EngineInfo("BatteryVoltage", (iData / 20).ToString()));
            //FI BUS bug fix. The message format is wrong. 2.5 was putting instead of /2.5
            float coolantLevel = reader.ReadByte() / 2.5f; _engineInfo.Add(new EngineInfo("CoolantLevel", coolantLevel.ToString()));
            iData = reader.Read2ByteInteger(); _engineInfo.Add(new EngineInfo("CoolantTemp", (iData).ToString()));
            // A raw zero is kept as 0 instead of being converted. Otherwise, for example, 10000
            // becomes 10000/32 - 273 = 39.
            iData = reader.Read2ByteInteger(); if (iData != 0) { iData = (iData / 32) - 273; } _engineInfo.Add(new EngineInfo("OilTemp", (iData).ToString()));
            iData = reader.ReadByte() * 4; _engineInfo.Add(new EngineInfo("OilPressure", (iData).ToString()));


            // The gear byte is offset by 125. A raw 128 gives gear 3 and 125 gives 0; raw values
            // below 97 give Unknown and values above 153 give Park.
            iData = reader.ReadByte(); iData -= 125;

            if (iData < -28)
            {
                _engineInfo.Add(new EngineInfo("Gear", "Unknown"));
            }
            else if (iData > 28)
            {
                _engineInfo.Add(new EngineInfo("Gear", "Park"));
            }
            else
            {
                _engineInfo.Add(new EngineInfo("Gear", (iData).ToString()));
            }

            iData = reader.Read2ByteInteger(); _engineInfo.Add(new EngineInfo("MaxRPM", (iData).ToString()));
            iData = reader.ReadByte(); _engineInfo.Add(new EngineInfo("MaxRPM_Divided", (iData).ToString()));


            // These four bytes are read and discarded to keep the reader aligned.
            for (i = 0; i < MAX_RPM_SPEED_ELEMENTS; i++)
            {
                iData = reader.ReadByte();

            }
            iData = reader.Read2ByteInteger(); _engineInfo.Add(new EngineInfo("BrakeApplications", (iData).ToString()));

            // A value of 1 maps to Off, and anything else maps to On.
            if (reader.ReadByte() == 1)
            {
                _engineInfo.Add(new EngineInfo("BrakePedal", "Off"));
            }
            else
            {
                _engineInfo.Add(new EngineInfo("BrakePedal", "On"));
            }
            // This byte is skipped; the 2-byte value after it is the one shown as the timing.
            iData = reader.ReadByte();
            iData = reader.Read2ByteInteger();
            _engineInfo.Add(new EngineInfo("BrakePedalTiming", (iData).ToString()));
            iData = reader.ReadByte(); _engineInfo.Add(new EngineInfo("GFront", (iData).ToString()));
            iData = reader.ReadByte(); _engineInfo.Add(new EngineInfo("GBack", (iData).ToString()));
            iData = reader.ReadByte(); _engineInfo.Add(new EngineInfo("GLeftRight", (iData).ToString()));
            iData = reader.Read4ByteInteger(); _engineInfo.Add(new EngineInfo("TotalEngineHours", (iData).ToString()));
            // The first 4-byte value is discarded. The second is divided by 10, so 125 shows as
            // 12.5.
            iData = reader.Read4ByteInteger(); float fuelEconomy = reader.Read4ByteInteger() / 10f; _engineInfo.Add(new EngineInfo("FuelEconomy", (fuelEconomy).ToString()));
            _totalFuel = reader.Read4ByteInteger(); _engineInfo.Add(new EngineInfo("TotalFuel", (_totalFuel).ToString()));
            // Odometer is not added here. It is added later with speed so the three distance
            // entries sit next to each other.
            _odometer = reader.Read4ByteInteger();

            // NB. A number of changes were needed to get this working. Note the following
            // 1. faultCodes was the wrong size
            // 2. We needed to typecast 255 to a byte in the check.
            // 3. Calculating the order of the low and high bytes for bit shifting was wrong.

            byte[] faultCodes = reader.ReadBytes(4);
            // All four bytes are consumed even when ReadErrorCode returns null.
            _engineErrorCode = ReadErrorCode(faultCodes);
            // Speed has 8 fractional bits, so 12800 gives 50.0.
            _vehicleSpeed = reader.Read2ByteInteger() / 256.0f;
            _lastOdometer = reader.Read4ByteInteger();


            // Recorded before the three Adds so that it points at Odometer.
            _odometerIndexInEngineInfo = _engineInfo.Count;
            _engineInfo.Add(new EngineInfo("Odometer", _odometer.ToString()));
            _engineInfo.Add(new EngineInfo("VehicleSpeed", ((int)_vehicleSpeed).ToString()));
            _engineInfo.Add(new EngineInfo("LastStatusReportOdometer", _lastOdometer.ToString()));
            
            // Five bytes are skipped to reach the optional trailing fields.
            iData = reader.ReadByte();
            iData = reader.ReadByte();
            iData = reader.ReadByte();
            iData = reader.ReadByte();
            iData = reader.ReadByte();

            try
            {
                // The payload may end here, so the extra fields are read only when bytes remain. A
                // short tail throws into the empty catch, and entries already added from the tail
                // stay in the list.
                if (reader.RemainingLength > 0)
                {

                    iData = (reader.ReadByte() * 2); _engineInfo.Add(new EngineInfo("TurboPressure", (iData).ToString()));
                    iData = ((int)(reader.ReadByte() * 0.4)); _engineInfo.Add(new EngineInfo("ThrottlePosition", (iData).ToString()));
                    iData = reader.ReadByte(); iData -= 125; _engineInfo.Add(new EngineInfo("EngineDemandActualPercentage", (iData).ToString()));
                    iData = reader.ReadByte(); iData -= 125; _engineInfo.Add(new EngineInfo("EngineDemandDriverPercentage", (iData).ToString()));

                    if (reader.ReadByte() == 1)
                    {
                        _engineInfo.Add(new EngineInfo("CruiseControl", "On"));
                    }
                    else
                    {
                        _engineInfo.Add(new EngineInfo("CruiseControl", "Off"));
                    }
                    // Unlike OilTemp, there is no zero check here, so a raw 0 shows as -273.
                    iData = reader.Read2ByteInteger(); iData = (iData / 32) - 273; _engineInfo.Add(new EngineInfo("ExhaustGasTemperature", (iData).ToString()));
                    iData = reader.ReadByte();
                    iData = reader.ReadByte();
                }
            }
            catch
            {
                //do nothing.
            }
            // Two cases both show as None: a null code (some byte was 255) and a code whose two
            // parts are both zero.
            if (_engineErrorCode != null && !_engineErrorCode.NoCode)
            {
                _engineInfo.Add(new EngineInfo("Engine Error Code", string.Empty));
                _engineInfo.Add(new EngineInfo("   Suspect Parameter", _engineErrorCode.SuspectParameter.ToString()));
                _engineInfo.Add(new EngineInfo("   Failure Mode Id", _engineErrorCode.FailureModeIdentifier.ToString()));
            }
            else
            {
                _engineInfo.Add(new EngineInfo("Engine Error Code", "None"));
            }
        }

        /// <summary>
        /// Layout for version 6.80 and later. Up to the last odometer it matches the older layout,
        /// except that the four discarded bytes after MaxRPM_Divided are gone and the three G-force
        /// bytes are skipped instead of shown. It then adds air temperature, three acceleration
        /// axes and, for 10.27 and later, a GPS odometer.
        /// </summary>
        private void ParseVersion6_80(ByteStreamReader reader)
        {
            int iData;
            iData = reader.Read2ByteInteger(); _engineInfo.Add(new EngineInfo("BatteryVoltage", (iData / 20).ToString()));
            //FI BUS bug fix. The message format is wrong. 2.5 was putting instead of /2.5

            float coolantLevel = reader.ReadByte() / 2.5f;
            _engineInfo.Add(new EngineInfo("CoolantLevel", (coolantLevel).ToString()));
            iData = reader.Read2ByteInteger(); _engineInfo.Add(new EngineInfo("CoolantTemp", (iData).ToString()));
            iData = reader.Read2ByteInteger(); if (iData != 0) { iData = (iData / 32) - 273; } _engineInfo.Add(new EngineInfo("OilTemp", (iData).ToString()));
            iData = reader.ReadByte() * 4; _engineInfo.Add(new EngineInfo("OilPressure", (iData).ToString()));

            iData = reader.ReadByte(); iData -= 125;
            if (iData < -28)
            {
                _engineInfo.Add(new EngineInfo("Gear", "Unknown"));
            }
            else if (iData > 28)
            {
                _engineInfo.Add(new EngineInfo("Gear", "Park"));
            }
            else
            {
                _engineInfo.Add(new EngineInfo("Gear", (iData).ToString()));
            }
            iData = reader.Read2ByteInteger(); _engineInfo.Add(new EngineInfo("MaxRPM", (iData).ToString()));
            iData = reader.ReadByte(); _engineInfo.Add(new EngineInfo("MaxRPM_Divided", (iData).ToString()));

            iData = reader.Read2ByteInteger(); _engineInfo.Add(new EngineInfo("BrakeApplications", (iData).ToString()));

            if (reader.ReadByte() == 1)
            {
                _engineInfo.Add(new EngineInfo("BrakePedal", "Off"));
            }
            else
            {
                _engineInfo.Add(new EngineInfo("BrakePedal", "On"));
            }
            iData = reader.ReadByte();
            iData = reader.Read2ByteInteger();

            _engineInfo.Add(new EngineInfo("BrakePedalTiming", (iData).ToString()));

            iData = reader.ReadByte();
            iData = reader.ReadByte();
            iData = reader.ReadByte();
            iData = reader.Read4ByteInteger(); _engineInfo.Add(new EngineInfo("TotalEngineHours", (iData).ToString()));
            iData = reader.Read4ByteInteger(); float fuelEconomy = reader.Read4ByteInteger() / 10f; _engineInfo.Add(new EngineInfo("FuelEconomy", (fuelEconomy).ToString()));
            _totalFuel = reader.Read4ByteInteger(); _engineInfo.Add(new EngineInfo("TotalFuel", (_totalFuel).ToString()));
            _odometer = reader.Read4ByteInteger();


            // NB. A number of changes were needed to get this working. Note the following
            // 1. faultCodes was the wrong size
            // 2. We needed to typecast 255 to a byte in the check.
            // 3. Calculating the order of the low and high bytes for bit shifting was wrong.

            byte[] faultCodes = reader.ReadBytes(4);
            _engineErrorCode = ReadErrorCode(faultCodes);
            _vehicleSpeed = reader.Read2ByteInteger() / 256.0f;
            _lastOdometer = reader.Read4ByteInteger();


            _odometerIndexInEngineInfo = _engineInfo.Count;
            _engineInfo.Add(new EngineInfo("Odometer", _odometer.ToString()));
            _engineInfo.Add(new EngineInfo("VehicleSpeed", ((int)_vehicleSpeed).ToString()));
            _engineInfo.Add(new EngineInfo("LastStatusReportOdometer", _lastOdometer.ToString()));

            iData = reader.ReadByte();
            iData = reader.ReadByte();
            iData = reader.ReadByte();
            iData = reader.ReadByte();
            iData = reader.ReadByte();
            
            // A header entry with an empty value; the indented names below it are its sub-items.
            _engineInfo.Add(new EngineInfo("GForce Sensor", ""));
            iData = reader.Read2ByteInteger(); _engineInfo.Add(new EngineInfo("   Air Temp", iData.ToString()));

            // The low two bytes of the int are reinterpreted as a signed 16-bit value (on a
            // little-endian machine) and divided by 100. For example, 0xFF38 becomes -200 and
            // shows as -2.
            iData = reader.Read2ByteInteger(); float accX = BitConverter.ToInt16(BitConverter.GetBytes(iData), 0) / 100f; _engineInfo.Add(new EngineInfo("   Acc X", accX.ToString()));
            iData = reader.Read2ByteInteger(); float accY = BitConverter.ToInt16(BitConverter.GetBytes(iData), 0) / 100f; _engineInfo.Add(new EngineInfo("   Acc Y", accY.ToString()));
            iData = reader.Read2ByteInteger(); float accZ = BitConverter.ToInt16(BitConverter.GetBytes(iData), 0) / 100f; _engineInfo.Add(new EngineInfo("   Acc Z", accZ.ToString()));

            //error codes
            if (_engineErrorCode != null && !_engineErrorCode.NoCode)
            {
                _engineInfo.Add(new EngineInfo("Engine Error Code", string.Empty));
                _engineInfo.Add(new EngineInfo("   Suspect Parameter", _engineErrorCode.SuspectParameter.ToString()));
                _engineInfo.Add(new EngineInfo("   Failure Mode Id", _engineErrorCode.FailureModeIdentifier.ToString()));
            }
            else
            {
                _engineInfo.Add(new EngineInfo("Engine Error Code", "None"));
            }

           
            // The GPS odometer is read only from version 10.27 on: 10.27 and 11.0 read it, 10.26
            // does not.
            if (_m16Major > 10 || (_m16Major == 10 && _m16Minor >= 27))
            {
                try
                {
                    iData = reader.Read4ByteInteger();
                    // Decimal keeps the fraction: a raw 7200 gives 7200/3600*1.852 = 3.704, which
                    // is shown truncated as 3.
                    _gpsOdometer = ((decimal)iData / 3600) * 1.852m;
                    //NB. the GPS coordinate check is handled in the server. Note that there is no spare payload to put it here.
                    _gpsOdometerIndexInEngineInfo = _engineInfo.Count;
                    _engineInfo.Add(new EngineInfo("GPS Odometer", (((int)_gpsOdometer)).ToString()));
                }
                catch (ByteStreamReaderException ex)
                {
                    // In both catches the read failed before the index was set. The index
                    // therefore stays null and the GPS Odometer entry is simply absent.
                    _log.Debug("Parsing GPSOdometer " + ex.Message);
                    _gpsOdometer = 0;
                }
                catch (Exception ex)
                {
                    _log.Error("Parsing GPSOdometer " + ex.Message);
                    _gpsOdometer = 0;
                }
            }
        }

        /// <summary>
        /// Returns null when any of the four bytes is 255. Otherwise bytes 0 and 1 form a 16-bit
        /// parameter with the low byte first, and the low five bits of byte 3 give the mode. For
        /// example, bytes 10 02 xx 25 give 0x0210 = 528 and 0x25 &amp; 0x1F = 5.
        /// </summary>
        private  ErrorCode ReadErrorCode(byte[] errorCode)
        {

            foreach (byte b in errorCode)
            {
                if (b == 255)
                {
                    return null;
                }
            }
            ErrorCode errorCodeObject = new ErrorCode();

            int code = 0;
                                    
            code = errorCode[1];
            code = code << 8;
            code = code + errorCode[0];

            errorCodeObject.SuspectParameter = code;
            errorCodeObject.FailureModeIdentifier = (errorCode[3] & 0x1F);
            return errorCodeObject;
        }
    }

    /// <summary>
    /// A plain holder; NoCode is true only when both parts are zero.
    /// </summary>
    public class ErrorCode
    {
        public int SuspectParameter;
        public int FailureModeIdentifier;

        public bool NoCode
        {
            get
            {
                if (SuspectParameter == 0 && FailureModeIdentifier == 0)
                    return true;

                return false;
            }
        }
    }

    /// <summary>
    /// One display row. SetDistanceFormat rewrites Value in place, and ToString gives Name=Value,
    /// such as Odometer=62.
    /// </summary>
    public class EngineInfo
    {
        public string Name;
        public string Value;

        public EngineInfo(string name, string value)
        {
            Name = name;
            Value = value;
        }

        #region Object Members

        public override string ToString()
        {
            return string.Format("{0}={1}", Name, Value);
        }

        #endregion
    }
}
