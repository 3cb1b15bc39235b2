using System;
using System.Drawing;
using System.IO;
using System.Net;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;

using log4net;

using Microsoft.Win32;

using MelbeMex.Transport.GenericProtocol.Logistics;

using Timezone=MelbeMex.Transport.CE.Core.TimeZone;

namespace MelbeMex.Transport.CE.Core
{
    ///<summary>
    /// Various useful utility functions.
    ///</summary>
    public class Utility
    {
        #region "DLL Imports"
        public const int LMEM_FIXED = 64;
        public const int BRIGHTNESS_MIN_VALUE = 0;
        public const int BRIGHTNESS_MAX_VALUE = 250;
        public const int BRIGHTNESS_CHANGE = 25; 
        public const int DEFAULT_BRIGHTNESS = 175;

        // This function allows you to allocate local memory. This function works almost exactly like its desktop counterpart.
        [ DllImport( "kernel32.dll" ) ]
        public static extern IntPtr LocalAlloc( int uFlags, int uBytes );

        // This function frees a local memory object and invalidates its handle.
        [ DllImport( "kernel32.dll" ) ]
        public static extern IntPtr LocalFree( IntPtr hMem );

        // This function retrieves the battery power status. This function works almost exactly like its desktop counterpart
        // except that its parameter is passed after the function is called. You will need to allocate a SYSTEM_POWER_STATUS_EX structure and set its dwLenParam parameter to the size of that structure
        // before you call this function. This function only works on CEG device or greater than 3.0 CE operating system.
        [ DllImport( "coredll.dll" ) ]
        private static extern bool GetSystemPowerStatusEx( ref SYSTEM_POWER_STATUS_EX pStatus, bool fUpdate );

        // This function creates or opens a named or unnamed event object.
        [ DllImport( "CoreDll.dll" ) ]
        private static extern IntPtr CreateEvent( string lpEventAttributes, bool bManualReset, bool bInitialState, string lpName );

        // This function modifies the state of an event object.
        [ DllImport( "coredll.dll" ) ]
        private static extern int EventModify( IntPtr hEvent, EventModification mod );

        // This function closes an open handle.
        [ DllImport( "coredll.dll" ) ]
        private static extern int CloseHandle( IntPtr h );
        #endregion

	    #region "Constructors"
        public Utility()
        {
        }
        #endregion

        #region "Class public functions"
        ///<summary>
        /// Utility.IPEndPointParse parses a string of the form
        ///	"5" or "1.2.3.4:5"
        /// and constructs an "IPEndPoint"
        ///</summary>
        public static IPEndPoint IPEndPointParse(string text)
        {
            // Splitting on ':' means a "host:port" text yields two fields; any text with more
            // colons only uses the first two, and a non-numeric port throws FormatException from
            // Int32.Parse.
            string[] fields = text.Split( ':' );

            if ( fields.Length == 1 )
            {
                // only a port was given, so use the loopback address
                return new IPEndPoint(IPAddress.Loopback, Int32.Parse( fields[0] ) );
            }
            
            // No range check is done here; a port outside 0 to 65535 makes the IPEndPoint
            // constructor throw ArgumentOutOfRangeException.
            return new IPEndPoint(IPAddress.Parse( fields[0] ), Int32.Parse( fields[1] ) );
        }
        ///<summary>
        ///Utility.ValidateEmailAddress checks the format of an email address.
        ///</summary>
        public static bool ValidateEmailAddress(string address)
        {
            Regex regExpr;  // regular expression
            Match match;

            regExpr = new Regex("^([\\w\\-\\.]+)@((\\[([0-9]{1,3}\\.){3}[0-9]{1,3}\\])|(([\\w\\-]+\\.)+)([a-zA-Z]{2,4}))$");
            match = regExpr.Match(address);

            return match.Success; 
        }

        ///<summary>
        ///Utility.SetLocalTime sets the local time of the CE device.
        ///</summary>
        public static bool SetLocalTime(DateTime newTime)
        {
            // Milliseconds are left at zero, so the clock is set to whole seconds only.
            Timezone.SYSTEMTIME sysTime;

            sysTime = new Timezone.SYSTEMTIME();
            sysTime.wDay = (short)newTime.Day;
            sysTime.wMonth = (short)newTime.Month;
            sysTime.wYear = (short)newTime.Year;
            sysTime.wDayOfWeek = (short)newTime.DayOfWeek;
            sysTime.wHour = (short)newTime.Hour;
            sysTime.wMinute = (short)newTime.Minute;
            sysTime.wSecond = (short)newTime.Second;

            // The native call returns zero on failure, which is mapped to false rather than
            // thrown.
            return (Timezone.SetLocalTime(ref sysTime) == 0 ? false : true);
        }
        ///<summary>
        ///Utility.GetLocalTime gets the local time of the CE device.
        ///</summary>
        public static DateTime GetLocalTime()
        {
            Timezone.SYSTEMTIME sysTime;

            sysTime = new Timezone.SYSTEMTIME();
            Timezone.GetLocalTime(ref sysTime);

            // Milliseconds from the device clock are dropped, so two reads within the same second
            // compare equal.
            return new DateTime(sysTime.wYear,
                                 sysTime.wMonth,
                                 sysTime.wDay, 
                                 sysTime.wHour, 
                                 sysTime.wMinute, 
                                 sysTime.wSecond);
        }
        ///<summary>
        ///Utility.SetSystemTime sets the system time of the CE device.
        ///</summary>
        public static bool SetSystemTime(DateTime newTime)
        {
            // Same field mapping as SetLocalTime, but the value is taken as UTC by the system
            // clock call.
            Timezone.SYSTEMTIME sysTime;

            sysTime = new Timezone.SYSTEMTIME();
            sysTime.wDay = (short)newTime.Day;
            sysTime.wMonth = (short)newTime.Month;
            sysTime.wYear = (short)newTime.Year;
            sysTime.wDayOfWeek = (short)newTime.DayOfWeek;
            sysTime.wHour = (short)newTime.Hour;
            sysTime.wMinute = (short)newTime.Minute;
            sysTime.wSecond = (short)newTime.Second;

            return (Timezone.SetSystemTime(ref sysTime) == 0 ? false : true);
        }

        ///<summary>
        ///Utility.GetSystemTime gets the system time of the CE device.
        ///</summary>
        public static DateTime GetSystemTime()
        {
            Timezone.SYSTEMTIME sysTime;

            sysTime = new Timezone.SYSTEMTIME();
            Timezone.GetSystemTime(ref sysTime);

            return new DateTime(sysTime.wYear,
                sysTime.wMonth,
                sysTime.wDay, 
                sysTime.wHour, 
                sysTime.wMinute, 
                sysTime.wSecond);
        }
        public static bool MakeDirectory(string path)
        {
            DirectoryInfo myDir;
            myDir = new DirectoryInfo(path);
            if(!myDir.Exists)
               myDir.Create();
            myDir.Refresh();
            return myDir.Exists;
        }
        #endregion

        #region "CE Utility functions"
        ///<summary>
        ///Utility.IsDate checks whether a passed string is a valid date
        ///</summary>
        public static bool IsDate(string stringDate)
        {
            bool result = true;

            try
            {
                // Any exception, including ArgumentNullException for null input, counts as "not a
                // date".
                DateTime.Parse(stringDate);
            }

            catch(Exception)
            {
                result = false;
            }
            return result;
        }
        ///<summary>
        ///Utility.IsNumeric checks whether a passed string is a valid number
        ///</summary>
        public static bool IsNumeric(string stringNumber)
        {
            bool result = true;

            try
            {
                // Only FormatException is caught, so null input or a value beyond double range
                // throws instead of returning false.
                Double.Parse(stringNumber);
            }

            catch(FormatException)
            {
                return false;
            }

            return result;
        }
        ///<summary>
        ///Utility.StringToDecimal converts a strings decimal
        ///</summary>
        public static decimal StringToDecimal(string stringNumber)
        {
            bool result = true;

            try
            {
                // Parse is only a probe; the real conversion below happens only when it succeeded,
                // and any failure yields zero.
                decimal.Parse(stringNumber);
            }

            catch
            {
                result = false;
            }

            if (result)
                return Convert.ToDecimal(stringNumber);

            return Convert.ToDecimal(0); 
        }
        ///<summary>
        ///Utility.StringToInt converts a string to a integer
        ///</summary>
        public static int StringToInt(string stringNumber)
        {
            int result = 0;

            // IsNumeric accepts values such as "1.5", so the text is read as the double that
            // IsNumeric checked and rounded to the nearest integer.
            if (IsNumeric(stringNumber))
                result = Convert.ToInt32(Convert.ToDouble(stringNumber));

            return result; 
        }
        ///<summary>
        ///Utility.FormattedBSB converts a unformatted number to a formatted number
        ///</summary>
        public static String FormattedBSB(String unformattedBSB)
        {
            string formattedBSB = unformattedBSB;

            // Dashes and spaces are stripped before padding so "12-345" becomes "012345" and then
            // "012-345".
            formattedBSB = formattedBSB.Replace("-", "");
            formattedBSB = formattedBSB.Replace(" ", "");

            formattedBSB = formattedBSB.PadLeft(6, '0');
            // Input longer than six digits is not truncated, so the dash lands after the third
            // character of the longer string.
            formattedBSB = formattedBSB.Insert(3, "-");

            return formattedBSB;
        }
        ///<summary>
        ///Utility.AssemblyVersion returns the assembly version of the main part of the application
        ///</summary>
        public static string AssemblyVersion()
        {
            // Reports the version of the assembly holding this code, not the caller's.
            return Assembly.GetExecutingAssembly().GetName().Version.ToString();
        }
        ///<summary>
        ///Utility.AssemblyVersion returns the assembly version of the parameter
        ///</summary>
        public static string AssemblyVersion(Assembly callingAssembly)
        {
            return callingAssembly.GetName().Version.ToString();
        }
      
        ///<summary>
        ///Utility.DateDiff is a specialised datediff function
        ///</summary>
        public static int DateDiff(string interval, DateTime date1, DateTime date2)
        {
            // Arguments are swapped so date1 is always the later one.
            if(date1 < date2)
                return DateDiff(interval, date2, date1);

            // Month and year counts compare calendar fields only; 31 Jan to 1 Feb gives one month.
            int year = date1.Year - date2.Year;
            int month = date1.Month - date2.Month;

            if(interval.ToUpper() == "M")
                return year * 12 + month;
            if(interval.ToUpper() == "Y")
                return year;
            return (date1 - date2).Days;
        }

        private static readonly Random _randomIntGenerator = new Random();

        // random index generator utility
        public static int RandomInt(int maxInt, //- NOT and end range, eg. Next(10) gives {0..9} only
                                    int excludeInt,// - excluded integer
                                    bool allowZero)        
                                     // - whether zero may be returned
        {
			// Returns 0 at once when no valid range exists, because Next(maxInt) needs a positive
			// bound.
			if(maxInt <= 0)
				return 0;
			// With maxInt 1 the only value Next can give is 0, and with maxInt 2 also 1; the loop
			// below never ends when each of them is disallowed or excluded.
			if((maxInt == 1 && (!allowZero || excludeInt == 0)) || (maxInt == 2 && !allowZero && excludeInt == 1))
					return 0;            

            bool keepGenerating = true;    //- used for the loop
            int randomIndex = 0;
            // One generator for every call, so calls within the same second give different numbers.
            lock(_randomIntGenerator)
            while(keepGenerating)         //- generation cycle
            {
                randomIndex = _randomIntGenerator.Next(maxInt); //- A new integer
                if(randomIndex != excludeInt) // - this prevents the excluded int from being produced
                    if(allowZero || randomIndex != 0) { //- stop generating
                            keepGenerating = false;
						}			
            }
            return randomIndex;
        }
        /// <summary>
        /// Sums bytes from iStartPos up to but not including iEndPos; the short wraps silently past
        /// 32767.
        /// </summary>
        public static short CalculateCheckSum(byte[] tBuffer, int iStartPos, int iEndPos)
        {
			short Checksum = 0;
			for(int i = iStartPos; i < iEndPos; i++)
			{
				Checksum += (short)tBuffer[i]; 
			}

			return Checksum;
        }
		public static short CalculateCheckSum(Stream stream) 
		{
			short Checksum = 0;
			byte[] ba = new byte[1024];
			int result;
			do 
			{
				// Reads until Read returns 0, so the stream is left at its end.
				result = stream.Read(ba, 0, ba.Length);
				for (int i=0; i<result; i++) 
				{
					Checksum += ba[i];
				}

			} while (result > 0);

			return Checksum;
		}
		public static short CheckSum(int i) 
		{
			// Adds the four bytes of the int; e.g. 0x01020304 gives 1+2+3+4 = 10.
			return (short)(((i & 0xFF000000) >> 24) + 
				((i & 0x00FF0000) >> 16) + 
				((i & 0x0000FF00) >> 8) + 
				(i & 0x000000FF));
		}
		public static short CheckSum(Point b) 
		{
			return (short)(CheckSum(b.X) + CheckSum(b.Y));
		}
        /// <summary>
        /// Converts degrees to radians
        /// </summary>
        public static double ToRadians(double degree)
        {
            return degree * Math.PI / 180;
        }
        /// <summary>
        /// Converts radians to degrees
        /// </summary>
        public static double ToDegrees(double radians)
        {
            return radians * 180 / Math.PI;
        }
        /// <summary>
        /// Given start and end points as Lat/Long converts distance between them into metres
        /// </summary>
        public static double DistanceBetweenPoints(double lat1, double lon1, double lat2, double lon2)
        {
            lat1 = Utility.ToRadians(lat1);
            lon1 = Utility.ToRadians(lon1);
            lat2 = Utility.ToRadians(lat2);
            lon2 = Utility.ToRadians(lon2);
            double dLon = lon2 - lon1;
            double dLat = lat2 - lat1;
            
            // Haversine formula; a is the square of half the chord length between the points.
            double a   = Math.Pow(Math.Sin(dLat/2),2) +
                        Math.Cos(lat1)*Math.Cos(lat2) *
                        Math.Pow(Math.Sin(dLon/2),2);
            double c   = 2 * Math.Atan2(Math.Sqrt(a), Math.Sqrt(1-a));
            // Uses a 6367 km Earth radius, so results are in metres on that sphere.
            double d   = 6367 * c * 1000;// convert to metres

            return d;
        }
        /// <summary>
        /// Used in a CIRCLE LOCATION to convert metres to latitude distance.
        /// </summary>
        public static double DistanceLatitude(double distanceMetres)
        {
            // One degree of latitude is taken as 111120 metres, so 1000 m gives about 0.009
            // degrees.
            return distanceMetres / 111120; //  1 degree  @ latitude is 111.12k metre
        }

        /// <summary>
        /// Used in a CIRCLE LOCATION to convert metres to longitude distance.
        /// </summary>
        public static double DistanceLongitude(double distanceMetres, double latitude)
        {
            // Longitude degrees shrink with the cosine of latitude; at 60 degrees 1000 m is about
            // 0.018 degrees, and at the poles this divides by near zero.
            return distanceMetres / (Math.Cos(Utility.ToRadians(latitude)) * 111120);
        }
        /// <summary>
        /// Generic protocol function to create a Circle Location
        /// </summary>
        public static MelbeMex.Transport.GenericProtocol.Logistics.Location CreateCircleLocation(int radius,
                                                                                      double latitude,
                                                                                      double longitude)
        {
            return new Location(LocationTypes.CIRCLE)
            {
                CentrePoint = new LocationPoint(latitude, longitude),
                Radius = radius,
            };
        }

        #endregion

        #region Hardware properties
        
        /// <summary>
        /// Hardware type enumeration.
        /// </summary>
        public enum HardwareTypes
        {
            Unknown = 0,
            Hardware_5080 = 0x1,
            M7 = 0x2,
            M7R = 0x3,
        }

        /// <summary>
        /// Unknown is always replaced with Hardware_5080 on first read.
        /// </summary>
        public static HardwareTypes HardwareType
        {
            get
            {
                if (_hardwareType == HardwareTypes.Unknown)
                {
                    _hardwareType = HardwareTypes.Hardware_5080;
                }
                return _hardwareType;
            }
        }

        public static bool IsM7
        {
            get
            {
                // The cached value is only ever set to false here.
                if (!_isM7.HasValue)
                {
                    _isM7 = false;
                }
                return _isM7.Value;
            }
        }

        public static float WinCeImageVersion
        {
            get
            {
                if (!_winCeImageVersion.HasValue)
                {
                    _winCeImageVersion = 0;
                }

                return _winCeImageVersion.Value;
            }
        }

        public static string WinCeImageProduct
        {
            get
            {
                if (_winCeImageProduct == null)
                {
                    _winCeImageProduct = "Unknown";
                }

                return _winCeImageProduct;
            }
        }

        private static bool? _isM7;
        private static float? _winCeImageVersion;
        private static string _winCeImageProduct = null;

        private static ILog _log = LogManager.GetLogger(typeof(Utility));
        private static HardwareTypes _hardwareType = HardwareTypes.Unknown;

        #endregion

        #region Screen Brightness

        /// <summary>
        /// Gets/Sets the precent brightness.  Based on Acr Power or not
        /// maximum is 250
        /// </summary>
        public static int Brightness
        {
            get
            {
                int brightness = 0;
                try
                {
                    // CreateSubKey also creates the key when absent, so a missing key reads as
                    // level 0.
                    RegistryKey regKey = Registry.CurrentUser.CreateSubKey("ControlPanel\\BackLight");
                    // The AC and battery levels are kept apart; which one is read depends on the
                    // power source at call time.
                    if ( AcPower )
                    {
                        brightness = Convert.ToInt32(regKey.GetValue("ACBacklightLevel"));
                    }
                    else
                    {
                        brightness = Convert.ToInt32(regKey.GetValue("BattBacklightLevel"));
                    }
                    regKey.Close();
                }
                catch (Exception ex)
                {
                    _log.Error(ex);
                }
                
                return brightness;
            }

            set
            {
                RegistryKey regKey = Registry.CurrentUser.CreateSubKey("ControlPanel\\BackLight");
                // Both levels are written so the brightness stays the same whatever the power
                // source.
                regKey.SetValue("ACBacklightLevel", value);
                regKey.SetValue("BattBacklightLevel", value);
                regKey.Close();

                // The named event tells the backlight driver to reread the registry levels.
                IntPtr _eventHandle = CreateEvent( null, false, false, "BackLightLevelChangeEvent" );
                if ( _eventHandle == IntPtr.Zero )
                {
                    _log.Error( "Failed to create event to update brightness" );
                }

                try
                {
                    // The event is auto-reset, so Set releases one waiting thread and then clears.
                    EventModify( _eventHandle, EventModification.Set );
                }
                finally
                {
                    CloseHandle( _eventHandle );
                }
            }
        }

        /// <summary>
        /// Determine if we have AC Power.
        /// </summary>
        private static bool AcPower
        {
            get
            {
                SYSTEM_POWER_STATUS_EX pwr = new SYSTEM_POWER_STATUS_EX();
                GetSystemPowerStatusEx(ref pwr, true);
                // ACLineStatus values other than 0, such as an unknown status, read as AC power
                // present.
                return Convert.ToBoolean(pwr.ACLineStatus);
            }
        }

        /// <summary>
        /// Battery Power status structure. Used for GetSystemPowerStatusEx API call.
        /// </summary>
        public struct SYSTEM_POWER_STATUS_EX
        {
            public byte ACLineStatus;                                       // AC line status
            public byte BatteryFlag;                                        // battery flag
            public byte BatteryLifePercent;                                 // percentage of battery remaining as double word
            public byte Reserved1;                                          // reserved
            public int BatteryLifeTime;                                    // number of seconds of battery life remaining, or 0xFFFFFFFF if remaining seconds are unknown
            public int BatteryFullLifeTime;                                // number of seconds of battery life when at full charge, or 0xFFFFFFFF if full lifetime is unknown
            public byte Reserved2;                                          // reserved
            public byte BatteryBackupFlag;                                  // backup battery flag
            public byte BackupBatteryLifePercent;					 // percentage of backup battery left as double word
            public byte Reserved3;                                          // reserved
            public int BackupBatteryLifeTime;                              // number of seconds of backup battery life remaining
            public int BackupBatteryFullLifeTime;                          // number of seconds of backup battery life when at full charge
        }

        private enum EventModification
        {
            Pulse = 1,      // Signals one waiting thread and releases immediately; if manual-reset event, releases all waiting threads.
            Reset = 2,      // Resets (removes signal from) event object; if threads are waiting for event to become signalled, threads remain blocked.
            Set = 3        // Signals event object; releases any/all blocked threads.
        }
        #endregion

        #region Bit Manipulation

        public class Bit
        {
            #region Bit level functions
            //----------------------------------------

            public static string ToStringDec( uint Mask )
            {
                string Result = "";
                try
                {
                    Result = string.Format( "{0}", Mask );
                }
                catch ( ArgumentNullException e )
                {
                    System.Console.WriteLine( "Exception caught in ToStringDec: {0}", e.ToString() );
                }
                catch ( FormatException e )
                {
                    System.Console.WriteLine( "Exception caught in ToStringDec: {0}", e.ToString() );
                }
                return Result;
            }
        
            public static string ToStringHex( uint Mask )
            {
                string Result = "";
                try
                {
                    Result = string.Format( "{0:x8}", Mask );
                }
                catch ( ArgumentNullException e )
                {
                    System.Console.WriteLine( "Exception caught in ToStringHex: {0}", e.ToString() );
                }
                catch ( FormatException e )
                {
                    System.Console.WriteLine( "Exception caught in ToStringHex: {0}", e.ToString() );
                }
                return Result;
            }
        
            public static string ToStringBin( uint Mask )
            {
                string Result = "";
                try
                {
                    // Casting to int keeps the bit pattern, so values of 0x80000000 and above
                    // still print as 32 binary digits.
                    Result = Convert.ToString( ( int )Mask, 2 );
                }
                catch ( InvalidCastException e )
                {
                    System.Console.WriteLine( "Exception caught in ToStringBin: {0}", e.ToString() );
                }
                catch ( OverflowException e )
                {
                    System.Console.WriteLine( "Exception caught in ToStringBin: {0}", e.ToString() );
                }
                catch ( ArgumentNullException e )
                {
                    System.Console.WriteLine( "Exception caught in ToStringBin: {0}", e.ToString() );
                }
                catch ( FormatException e )
                {
                    System.Console.WriteLine( "Exception caught in ToStringBin: {0}", e.ToString() );
                }	
                return Result;
            }
        
            public static uint ClearField( uint Mask )
            {
                // Replaces the whole mask with zero; the input value is ignored.
                Mask = SetField( Mask, 0x0000000 );
                return Mask;
            }
        
            private static uint SetField( uint Mask, BitFlag flg )
            {
                Mask = ( uint )flg;
                return Mask;
            }
        
            public static uint SetOn( uint Mask, BitFlag flg )
            {
                Mask |= ( uint )flg;
                return Mask;
            }
        
            public static uint SetOff( uint Mask, BitFlag flg )
            {
                Mask &= ~( uint )flg;
                return Mask;
            }
        
            public static bool AnyOn( uint Mask, BitFlag flg )
            {
                return ( ( Mask & ( uint )flg ) != 0x0000000 ) ? true : false;
            }
        
            public static bool AllOn( uint Mask, BitFlag flg )
            {
                return ( ( Mask & ( uint )flg ) == ( uint )flg ) ? true : false;
            }
        
            /// <summary>
            /// Int1 is expected to fit in Int1Size bits; wider values overlap Int2's bits because
            /// the parts are added, not ORed.
            /// </summary>
            public static byte TwoIntToByte( int Int1, int Int1Size, int Int2 )
            {
                byte Result = 0;
        
                byte BitSettings1 = ( byte )( Int1 & 0x0FF );
                // With Int1Size 4, Int1 5 and Int2 3 the result is 0x35.
                byte BitSettings2 = ( byte )( ( Int2 & 0x0FF ) << Int1Size );
        
                Result = ( byte )( BitSettings2 + BitSettings1 );
                return Result;
            }
        
            public static int[] ByteToTwoInt( byte FromByte, int Int1Size )
            {
                int[] Result = new int[2];
        
                // Shifting left then right by 8 - Int1Size drops the upper bits; for 0x35 with
                // size 4 this gives 5 and 3.
                int UpperInt1 = ( FromByte & 0x0FF ) << ( 8 - Int1Size );
                int UpperInt1b = ( UpperInt1 & 0x0FF ) >> ( 8 - Int1Size );
                Result[0] = UpperInt1b;
                int UpperInt2 = ( FromByte & 0x0FF ) >> Int1Size;
                Result[1] = UpperInt2;
                return Result;
            } 
            //----------------------------------------

            #endregion
			#region String, ext to CP Functions

			#region Convert a byte array to ASCII Text
			/*
				This function will take an byte array and
				convert its contents to usable ASCII text.
                
				Utility.Bit.FromByteArrayToASCII(
							[Byte Array Source],
				*/
			public static string FromByteArrayToASCII(byte[] ByteArray)
			{
				// Bytes are decoded as UTF-8, which matches ASCII only for values below 0x80.
				System.Text.Encoding enc = System.Text.Encoding.UTF8;
        
				return enc.GetString(ByteArray, 0, ByteArray.Length);
			}
			#endregion
			#endregion			

			#region Custom User functions Bit and Number conversions

			#region Extract a number from a byte stream
			///  <summary>
			/// 
			/// This function will take an byte array and extract
			/// the bit in the bit position "Start" to the bit
			/// position "End" and return it as a number.
			///
			/// Do not pass an instance of the class CPortStream
			/// to this method. Pass CPortStream.Buffer.
			///
			/// Utility.Bit.GetNumber([Byte Array],
			///                   [Start Position],
			///                   [End Position]);
			///
			/// [Byte Array]     : pointer to byte array.
			/// [Start Position] : start bit to obtain.
			/// [End Position]   : end bit to obtain.
			///
			///  </summary>
            public static uint GetNumber( byte[] tBuffer, int iBitPosStart, int iBitPosEnd )
			{
				System.Text.StringBuilder	sBuilder	=  null;
				string						sNumber		=  "";
				int							i			=  0;
				int							j			=  0;
				int							iStartByte	=  0;
				int							iEndByte	=  0;
				int							iBitCount	=  0;
				int							iMaxBits	=  0;

				try
				{
					if( tBuffer == null || iBitPosStart < 0 || iBitPosEnd < iBitPosStart ) return 0;

					// Bit positions count from the most significant bit of byte 0, so bit 0 is the
					// top bit of the first byte.
					iMaxBits	=  tBuffer.Length * 8;
					if( iBitPosStart >= iMaxBits || iBitPosEnd >= iMaxBits ) return 0;

					//	Determine bit position to byte
					//	 7 	= 0
					//	 9 	= 1
					//	 11	= 1
					//	 15	= 1			 		 		 	 	 		 		 					   
					iStartByte	=  iBitPosStart / 8; 	
					iEndByte	=  iBitPosEnd 	/ 8; 
					
					// Starts the bit counter at the first bit of the start byte so earlier bytes
					// are skipped.
					iBitCount	=  iStartByte * 8;
					sBuilder	=  new System.Text.StringBuilder();

					for( i = iStartByte; i <= iEndByte; i++ )
					{
						sNumber	=  ByteToBinaryStrPadZeros( tBuffer[ i ] );
						if( sNumber.Length == 0 ) return 0;
						
						for( j = 0; j < 8; j++ )
						{
							if( iBitCount >= iBitPosStart && iBitCount <= iBitPosEnd )
							{
								sBuilder.Append( sNumber[ j ] );
							}

							iBitCount++;

							//	Stops decoding the current byte now because there is
							//	no further information in relation to our search
							if( iBitCount > iBitPosEnd )break;
						}
					}
					// Fields wider than 32 bits overflow ToUInt32 and come back as 0.
					return BinaryStrToUInt32( sBuilder.ToString() );
				}
				catch
				{
					return 0;
				}
				finally
				{
					sBuilder	=  null;
				}
			}
			#endregion
			#region Set a bit in a byte stream

			///  <summary>
			/// This function will take a byte array and set it 
			/// with bit positions to a number.
			///
			/// Utility.Bit.SetNumber([ByteArray Pointer],
			///                   [Start Position],
			///                   [End Position],
			///                   [Unsigned int32]);
			///
			/// [Byte Array]     : pointer to byte array.
			/// [Start Position] : start bit to set.
			/// [End Position]   : end bit to set.
			/// [Unsigned int32] : 32 unsigned bit number.
			///  </summary>
            public static bool SetNumber( ref byte[] tBuffer, int iBitPosStart, int iBitPosEnd, uint uNumber )
			{
				char[]	cNum		=  null;
				string	sNumber		=  null;
				string	sTempNumber	=	null;
				int		i			=  0;
				int		j			=  0;
				int		iTempNum	=  0;
				int		iStartByte	=  0;
				int		iEndByte	=  0;
				int		iBitCount	=  0;
				int		iMaxBits	=  0;
				bool	bChange		=  false;

				try
				{
					if( tBuffer == null || iBitPosStart < 0 || iBitPosEnd < iBitPosStart ) return false;

					iMaxBits	=  tBuffer.Length * 8;
					if( iBitPosStart >= iMaxBits || iBitPosEnd >= iMaxBits ) return false;

					//	Converts number to string binary for character building
					sTempNumber	=  UInt32ToBinaryStr( uNumber, iBitPosEnd - iBitPosStart + 1 );
					if( sTempNumber.Length == 0 ) return false;

					//	Determine bit position to byte
					//	 7 	= 0
					//	 9 	= 1
					//	 11	= 1
					//	 15	= 1			 		 		 	 	 		 		 					   
					iStartByte	=  iBitPosStart / 8; 	
					iEndByte	=  iBitPosEnd 	/ 8; 
					
					//	Skips any bytes needed not to search
					//	for the correct starting bit.
					iBitCount	=  iStartByte * 8;

					for( i = iStartByte; i <= iEndByte; i++ )
					{
						cNum	=  ByteToBinaryStrPadZeros( tBuffer[ i ] ).ToCharArray();
						if( cNum.Length == 0 ) return false;

						for( j = 0; j < 8; j++ )
						{
							if( iBitCount >= iBitPosStart && iBitCount <= iBitPosEnd )
							{
								bChange		=  true;
								// Field bits are copied most significant first, matching the order
								// GetNumber reads them.
								cNum[ j ]	=  sTempNumber[ iTempNum ];
								iTempNum++;
							}
							iBitCount++;
						}

						if( bChange )
						{
							//	Temporary bit counter is no longer used
							//	as we have the correct starting bit marker.
							sNumber					=  new string( cNum );
							// Only bytes that held a field bit are rewritten; other bits of those
							// bytes keep their old values.
							tBuffer[ i ]			=  BinaryStrToByte( sNumber );
							bChange					=  false;
							sNumber					=	null;
						}
					}

					return true;
				}
				catch
				{
					return false;
				}
				finally
				{
					cNum			=  null;
				}
			}

			#endregion

            public static string UInt32ToBinaryStr( uint uNumber )
            {
                return UInt32ToBinaryStr( uNumber, 0 );
            }
            /// number to binary string conversion
			public static string UInt32ToBinaryStr( uint uNumber, int iSize )
			{
				string sNumber = "";
               
				try
				{
                    // Widening to long before conversion avoids a sign bit for values of
                    // 0x80000000 and above.
                    sNumber = Convert.ToString((long)uNumber, 2);

					if (iSize == 0)
					{
						iSize = sNumber.Length;
					}
					else
					{
						// An empty string signals that the number needs more bits than iSize
						// allows.
						if ( iSize < sNumber.Length ) return "";
						if ( iSize > sNumber.Length )
						{
							sNumber = sNumber.PadLeft(iSize, '0');
						}
					}

                    return sNumber;
				}
				catch
				{
					return "";
				}
			}
        
			/// binary string to number conversion
			public static uint BinaryStrToUInt32( string sBinary )
			{
				try
				{
                    return System.Convert.ToUInt32(sBinary, 2);
				}
				catch
				{
					return 0;
				}
			}
			public static string ByteToBinaryStrPadZeros( byte tByte )
			{
				return UInt32ToBinaryStr( (uint)tByte, 8 );
			}
			public static byte BinaryStrToByte( string sBinary )
			{
				try
				{
					return System.Convert.ToByte( sBinary, 2 );
				}
				catch
				{
					return 0;
				}
			}

			public static byte[] UInt32ToByteArray( uint uNumber )
			{
				byte[] tByteArray		=  null;

				try
				{
					tByteArray = new byte[ 4 ];
					// Bytes are written big-endian, most significant first.
					tByteArray[ 0 ]	=  (byte)( ( uNumber & 0xFF000000 ) >> 24 ); 
					tByteArray[ 1 ]	=  (byte)( ( uNumber & 0x00FF0000 ) >> 16 ); 
					tByteArray[ 2 ]	=  (byte)( ( uNumber & 0x0000FF00 ) >> 8	 ); 
					tByteArray[ 3 ]	=  (byte)( ( uNumber & 0x000000FF ) ); 
	
					return tByteArray;
				}
				catch
				{
					return null;
				}
				finally
				{
					tByteArray				=  null;
				}
			}
			public static byte[] UInt16ToByteArray( ushort uNumber )
			{
				byte[] tByteArray		=  null;

				try
				{
					tByteArray = new byte[ 2 ];

					// Bytes are written big-endian, most significant first.
					tByteArray[ 0 ]	=  (byte)( ( uNumber & 0xFF00 ) >> 8	 ); 
					tByteArray[ 1 ]	=  (byte)( ( uNumber & 0x00FF )			); 
	
					return tByteArray;
				}
				catch
				{
					return null;
				}
				finally
				{
					tByteArray				=  null;
				}
			}

			#endregion
			#endregion	
		} // Bit Manipulation class
    }
}
