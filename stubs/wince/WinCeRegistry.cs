using System;

using Microsoft.Win32;

namespace MelbeMex.Stubs.WinCe
{
    /// <summary>
    /// Stand-in for Windows CE: seeds Mono's registry with the keys the device's OS holds
    /// (time zones, the clock's AutoDST, the backlight levels). The start program and the tests
    /// call Seed before using them. Time zones are rewritten each time; the settings are only
    /// written when absent.
    /// </summary>
    public static class WinCeRegistry
    {
        private const string TimeZones = "SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion\\Time Zones";

        public static void Seed()
        {
            // SYSTEMTIME rules: month, day of week, week of month (5 = last), hour.
            Zone("AUS Eastern Standard Time", "AUS Eastern Daylight Time", "(GMT+10:00) Canberra, Melbourne, Sydney", -600, -60, 4, 0, 1, 3, 10, 0, 1, 2);
            Zone("E. Australia Standard Time", "E. Australia Daylight Time", "(GMT+10:00) Brisbane", -600, 0, 0, 0, 0, 0, 0, 0, 0, 0);
            Zone("Central Standard Time (Mexico)", "Central Daylight Time (Mexico)", "(GMT-06:00) Guadalajara, Mexico City, Monterrey", 360, 0, 0, 0, 0, 0, 0, 0, 0, 0);
            Zone("GMT Standard Time", "GMT Daylight Time", "(GMT) Dublin, Edinburgh, Lisbon, London", 0, -60, 10, 0, 5, 2, 3, 0, 5, 1);

            using (RegistryKey clock = Registry.LocalMachine.CreateSubKey("Software\\Microsoft\\Clock"))
            {
                if (clock.GetValue("AutoDST") == null)
                    clock.SetValue("AutoDST", 1);
            }
            using (RegistryKey backLight = Registry.CurrentUser.CreateSubKey("ControlPanel\\BackLight"))
            {
                foreach (string level in new string[] { "ACBacklightLevel", "BattBacklightLevel" })
                {
                    if (backLight.GetValue(level) == null)
                        backLight.SetValue(level, 175);
                }
            }
        }

        /// <summary>
        /// Writes one zone; its TZI is Bias, StandardBias, DaylightBias, StandardDate and
        /// DaylightDate (44 bytes).
        /// </summary>
        private static void Zone(string std, string dlt, string display, int bias, int daylightBias, params short[] dates)
        {
            byte[] tzi = new byte[44];
            BitConverter.GetBytes(bias).CopyTo(tzi, 0);
            BitConverter.GetBytes(daylightBias).CopyTo(tzi, 8);
            // StandardDate at 12, DaylightDate at 28; wMonth is the second field of each.
            for (int i = 0; i < 8; i++)
            {
                BitConverter.GetBytes(dates[i]).CopyTo(tzi, 14 + i / 4 * 16 + i % 4 * 2);
            }
            using (RegistryKey zone = Registry.LocalMachine.CreateSubKey(TimeZones + "\\" + std))
            {
                zone.SetValue("Display", display);
                zone.SetValue("Std", std);
                zone.SetValue("Dlt", dlt);
                zone.SetValue("TZI", tzi);
            }
        }
    }
}
