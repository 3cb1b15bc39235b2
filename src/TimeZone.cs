/*
 * Gives the .NET Compact Framework a time-zone list and a way to switch zones, built from the
 * registry and kernel32 calls. EnumZones reads each subkey of the Time Zones key once and turns
 * its 44-byte TZI value plus its Std and Dlt names into a TimeZone holding an unmanaged
 * TIME_ZONE_INFORMATION buffer. The resulting array is cached for all later calls. FromName and
 * CurrentTimeZone search that cache, the latter by comparing it with the system settings read
 * through GetTimeZoneInformation. Set pushes a zone's buffer to the system, and AutoAdjust reads
 * or writes the AutoDST flag under the Clock key.
 */
using System;
using System.Collections;
using System.Runtime.InteropServices;
using Microsoft.Win32;


namespace MelbeMex.Transport.CE.Core
{
	/// <summary>
	/// The .NET Compact Framework does not contain the TimeZone object so this
	/// is a work around.
	/// Code was inherited off the code proj, worked on and converted to C#
	/// http://www.codeproject.com/netcf/gettingtimezone.asp
	/// </summary>
	public class TimeZone
	{
		public TimeZone()
		{
		}
		
		#region 
		const string SKEY_TIMEZONE = "SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion\\Time Zones";
		const string SKEY_CLOCK = "Software\\Microsoft\\Clock";
		/// <summary>
		/// Besides being the LocalAlloc flag for fixed memory, its value 64 is reused below as the
		/// byte length of each name field and in the offset sums.
		/// </summary>
		public const int LMEM_FIXED = 0x0040;

		/// <summary>
		/// Sequential layout keeps the eight Int16 fields in order, 16 bytes in all, so
		/// PtrToStructure and StructureToPtr can copy it straight to and from the unmanaged
		/// buffers.
		/// </summary>
		[StructLayoutAttribute(LayoutKind.Sequential)]
		public struct SYSTEMTIME
		{
			public Int16 wYear;
			public Int16 wMonth;
			public Int16 wDayOfWeek;
			public Int16 wDay;
			public Int16 wHour;
			public Int16 wMinute;
			public Int16 wSecond;
			public Int16 wMilliseconds;

			public override string ToString()
			{
				return String.Format(
					"{0}-{1}-{2} {3} {4}:{5}:{6}.{7}",
					wYear,
					wMonth,
					wDay,
					wDayOfWeek,
					wHour,
					wMinute,
					wSecond,
					wMilliseconds);
			}
		}

		[DllImport("kernel32.dll")]
		public static extern int SetTimeZoneInformation(IntPtr lpTimeZoneInformation);

		[DllImport("kernel32.dll")]
		public static extern int GetTimeZoneInformation(IntPtr lpTimeZoneInformation);

		[DllImport("kernel32.dll")]
		public static extern IntPtr LocalAlloc(int uFlags, int uBytes);

		[DllImport("kernel32.dll")]
		public static extern IntPtr LocalFree(IntPtr hMem);

		[DllImport("kernel32.dll")]
		public static extern int SetLocalTime(ref SYSTEMTIME lpSystemTime);

		[DllImport("kernel32.dll")]
		public static extern int SetSystemTime(ref SYSTEMTIME systemtime);

		[DllImport("kernel32.dll")]
		public static extern void GetSystemTime(ref SYSTEMTIME systemtime);

		[DllImport("kernel32.dll")]
		public static extern void GetLocalTime(ref SYSTEMTIME systemtime);

		/// <summary>
		/// Used to unmarshall the time zone info from the registry into
		/// the TIME_ZONE_INFORMATION structure.
		/// </summary>
		internal struct REGTIMEZONEINFORMATION
		{
			/// <summary>
			/// Three ints (12 bytes) followed by two 16-byte SYSTEMTIMEs give the 44 bytes InitTzi
			/// requires, and this field order is the order in which the registry TZI bytes are
			/// read.
			/// </summary>
			public int Bias;
			public int StandardBias;
			public int DaylightBias;
			public SYSTEMTIME StandardDate;
			public SYSTEMTIME DaylightDate;
		}

		/// <summary>
		/// Keeps the Win32 structure as a raw 172-byte block so GetTimeZoneInformation and
		/// SetTimeZoneInformation can use it directly. Each property reads or writes at a fixed
		/// offset: Bias 0, StandardName 4, StandardDate 68, StandardBias 84, DaylightName 88,
		/// DaylightDate 152, DaylightBias 168.
		/// </summary>
		public class TIME_ZONE_INFORMATION
		{
			private IntPtr _buffer;
			public override string ToString()
			{
				return String.Format("Bias={0} StdName={1} StdDate={2} StdBias={3} DayName={4} DayDate={5} DayBias={6}", Bias, StandardName, StandardDate, StandardBias, DaylightName, DaylightDate, DaylightBias);
			}
			public TIME_ZONE_INFORMATION()
			{
				// Need 4 (Bias) + 64 (StandardName) + 16 (StandardDate) + 4 (StandardBias) + 64 (DaylightName) + 16 (DaylightDate) + 4 (DaylightBias) = 172 bytes
				_buffer = LocalAlloc(LMEM_FIXED, 172);
			}

			~TIME_ZONE_INFORMATION()
			{
				// The buffer is released only by the finalizer, so each instance holds its 172
				// bytes until garbage collection runs.
				LocalFree(_buffer);
			}

            /// <summary>
            /// parse'a the string from the pointer
            /// </summary>
            /// <param name="index">index into the pointer's buffer</param>
            /// <param name="length">length to extract in bytes</param>
            /// <returns></returns>
			private string GetString(int index, int length)
			{
				// Reads length / 2 UTF-16 characters, 32 for a 64-byte name, from an address
				// formed with ToInt32, then cuts the result at the first NUL so the padding is
				// dropped.
				string s = Marshal.PtrToStringUni(new IntPtr(_buffer.ToInt32() + index), length / 2);
				int nul = s.IndexOf(((char)0));
				{
					if (nul >= 0)
						s = s.Substring(0, nul);
				}
				return s;
			}

			public int Bias
			{
				get
				{
					return Marshal.ReadInt32(_buffer, 0);
				}
				set
				{
					Marshal.WriteInt32(_buffer, 0, value);
				}
			}

			public string StandardName
			{
				get
				{
					return GetString(4, LMEM_FIXED);
				}
				set
				{
					SetString(4, LMEM_FIXED, value);
				}
			}

			public SYSTEMTIME StandardDate
			{
				get
				{
					return (SYSTEMTIME)Marshal.PtrToStructure(new IntPtr(_buffer.ToInt32() + 4 + LMEM_FIXED), typeof(SYSTEMTIME));
				}
				set
				{
					Marshal.StructureToPtr(value, new IntPtr(_buffer.ToInt32() + 4 + LMEM_FIXED), false);
				}
			}

			public int StandardBias
			{
				get
				{
					return Marshal.ReadInt32(_buffer, 84);
				}
				set
				{
					Marshal.WriteInt32(_buffer, 84, value);
				}
			}

			public string DaylightName
			{
				get
				{
					return GetString(88, LMEM_FIXED);
				}
				set
				{
					SetString(88, LMEM_FIXED, value);
				}
			}

            /// <summary>
            /// Sets a string value to the pointer's buffer at the specified location and length
            /// </summary>
            /// <param name="index">index into the buffer</param>
            /// <param name="length">length of string to insert</param>
            /// <param name="s">string to insert</param>
			private void SetString(int index, int length, string s)
			{
				// The name field is always written in full: unused bytes stay zero and the last
				// two bytes are forced to zero, so a stored name ends with a NUL character. A
				// 40-character name gives 80 bytes, is cut to 64, and loses its 32nd character to
				// the terminator, leaving 31.
				byte[] abSet = new byte[length];
				byte[] b = System.Text.Encoding.Unicode.GetBytes(s);
				if (b.Length < length)
					length = b.Length;
				Array.Copy(b, 0, abSet, 0, length);
				abSet[abSet.Length - 2] = abSet[abSet.Length - 1] = (byte)0;
				Marshal.Copy(abSet, 0, new IntPtr(_buffer.ToInt32() + index), abSet.Length);
			}

			public SYSTEMTIME DaylightDate
			{
				get
				{
					return (SYSTEMTIME)Marshal.PtrToStructure(new IntPtr(_buffer.ToInt32() + 4 + LMEM_FIXED + 16 + 4 + LMEM_FIXED), typeof(SYSTEMTIME));
				}
				set
				{
					Marshal.StructureToPtr(value, new IntPtr(_buffer.ToInt32() + 4 + LMEM_FIXED + 16 + 4 + LMEM_FIXED), false);
				}
			}

			public int DaylightBias
			{
				get
				{
					return Marshal.ReadInt32(_buffer, 168);
				}
				set
				{
					Marshal.WriteInt32(_buffer, 168, value);
				}
			}

			public void Set()
			{
				SetTimeZoneInformation(_buffer);
			}

			public void Get()
			{
				// Overwrites every field of this buffer with the system's current settings, which
				// CurrentTimeZone then compares against the cached zones.
				GetTimeZoneInformation(_buffer);
			}

		}


		/// <summary>
		/// Shared cache filled once by EnumZones; it stays null if enumeration throws, so a later
		/// call tries again.
		/// </summary>
		static TimeZone[] _zones = null;
		private static readonly object _lockObj = new object();
		#endregion
#region Members
		private TIME_ZONE_INFORMATION _tzi = null;
		private string _name;
		private string _displayName;
		private string _standardName;
		private string _daylightName;
#endregion
#region Public Properties
		public string Name { get { return _name; } }
		public string DisplayName { get { return _displayName; } }
		public string StandardName { get { return _standardName; } }
		public string DaylightName { get { return _daylightName; } }
		/// <summary>
		/// Stored biases are minutes added to local time to get UTC, so they are negated here. For
		/// Bias 300 and DaylightBias -60, Bias returns -300 and DaylightBias returns -(300 - 60) =
		/// -240.
		/// </summary>
		public int Bias { get { return -_tzi.Bias; } }
		public int StandardBias { get { return -(_tzi.Bias + _tzi.StandardBias); } }
		public int DaylightBias { get { return -(_tzi.Bias + _tzi.DaylightBias); } }
#endregion
#region Public Functions
		public static TimeZone FromName(string name)
		{
			TimeZone[] zones = EnumZones();
			for (int i = 0; i < zones.Length; i++)
			{
				// The name match ignores case and returns the first hit; no match throws
				// ArgumentOutOfRangeException rather than returning null.
				if (string.Compare(zones[i].Name, name, true) == 0)
					return zones[i];
			}
			throw new ArgumentOutOfRangeException("name", "Unknown time zone name " + name);
		}

		public static TimeZone[] EnumZones()
		{
			// The unlocked test skips the lock once the cache exists, and the second test inside
			// the lock stops two threads that both saw null from reading the registry twice.
			if (_zones == null)
			{
				lock (_lockObj)
				{
					if (_zones == null)
					{
						ArrayList zones = new ArrayList();
						RegistryKey timeZones = Registry.LocalMachine.OpenSubKey(SKEY_TIMEZONE);
						try
						{
							string[] zoneNames = timeZones.GetSubKeyNames();
							foreach (string zoneName in zoneNames)
							{
								RegistryKey zone = timeZones.OpenSubKey(zoneName);
								try
								{
									TimeZone tz = new TimeZone();
									tz._name = zoneName;
									tz._displayName = (string)zone.GetValue("Display");
									tz._standardName = (string)zone.GetValue("Std");
									tz._daylightName = (string)zone.GetValue("Dlt");
									// InitTzi copies the _daylightName field into the buffer, so
									// the Dlt value must be stored before this call.
									tz.InitTzi((byte[])zone.GetValue("TZI"), tz._standardName);
									zones.Add(tz);
								}
								finally
								{
									if (zone != null)
										zone.Dispose();
								}

							}
						}
						finally
						{
							if (timeZones != null)
								timeZones.Dispose();
						}
						// Filled before it is shared, so a caller outside the lock never sees empty slots.
						TimeZone[] filled = new TimeZone[zones.Count];
						zones.CopyTo(filled);
						_zones = filled;
					}
				}
			}

			return _zones;
		}

		private void InitTzi(byte[] info, string name)
		{
			// Only the 44-byte REGTIMEZONEINFORMATION layout is accepted; any other size throws
			// before memory is allocated.
			if (info.Length != 44)
				throw new ArgumentException("Information size is incorrect", "info");
			IntPtr ptr = LocalAlloc(LMEM_FIXED, info.Length);
			try
			{
				// Copy the registry data into the buffer
				Marshal.Copy(info, 0, ptr, info.Length);
				// Convert the buffer into a REGTIMEZONE
				REGTIMEZONEINFORMATION zoneInfo = (REGTIMEZONEINFORMATION)Marshal.PtrToStructure(ptr, typeof(REGTIMEZONEINFORMATION));
				// Copy the columns that are the same
				_tzi = new TIME_ZONE_INFORMATION();
				_tzi.Bias = zoneInfo.Bias;
				_tzi.DaylightBias = zoneInfo.DaylightBias;
				_tzi.StandardBias = zoneInfo.StandardBias;
				_tzi.DaylightDate = zoneInfo.DaylightDate;
				_tzi.StandardDate = zoneInfo.StandardDate;
				// The names are not in the TZI value; they are the zone's Std and Dlt values.
				_tzi.StandardName = name;
				_tzi.DaylightName = _daylightName;
			}
			finally
			{
				LocalFree(ptr);
			}
		}


		public static TimeZone CurrentTimeZone
		{
			get
			{
				TimeZone[] zones = EnumZones();
				TIME_ZONE_INFORMATION cur = new TIME_ZONE_INFORMATION();
				cur.Get();
				for (int i = 0; i < zones.Length; i++)
				{
					// Zones match on the three biases and the standard name only, not on the
					// transition dates. The first match wins, and null is returned when nothing
					// matches.
					if (zones[i]._tzi.Bias == cur.Bias
						&& zones[i]._tzi.DaylightBias == cur.DaylightBias
						&& zones[i]._tzi.StandardBias == cur.StandardBias
						&& zones[i]._standardName == cur.StandardName)
					{
						return zones[i];
					}
				}
				return null;
			}
		}

		public void Set()
		{
			_tzi.Set();
			// Force .NET to discover the change
			System.Globalization.CultureInfo.CurrentCulture.ClearCachedData();
		}

		public override string ToString()
		{
			if (_tzi != null)
				return _tzi.ToString();
			else
				return "No TimeZone Set";
		}
#endregion
#region AutoAdjust
		public static bool AutoAdjust
		{
			get
			{
				RegistryKey key = Registry.LocalMachine.OpenSubKey(SKEY_CLOCK, true);
				if (key != null)
				{
					try
					{
						// A missing AutoDST value converts to false, while a missing Clock key
						// makes the getter return true. The key is opened writable even for
						// reading.
						return Convert.ToBoolean(key.GetValue("AutoDST"));
					}
					finally
					{
						key.Close();
					}
				}
				else
					return true;
			}
			set
			{
				RegistryKey key = Registry.LocalMachine.OpenSubKey(SKEY_CLOCK, true);
				if (key != null)
				{
					try
					{
						// Stored as 1 or 0. When the Clock key does not exist, nothing is written
						// and no error is raised.
						key.SetValue("AutoDST", value ? 1 : 0);
					}
					finally
					{
						key.Close();
					}
				}
			}
		}
#endregion AutoAdjust
    }
}
