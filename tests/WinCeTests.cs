using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using MelbeMex.Stubs.WinCe;
using MelbeMex.Sys;
using Microsoft.Win32;
using Xunit;
using Process = MelbeMex.Transport.CE.Core.Process;
using TimeZone = MelbeMex.Transport.CE.Core.TimeZone;

namespace MelbeMex.Transport.CE.Core.Tests
{
    public class WinCeTests
    {
        const string Zones = "SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion\\Time Zones";

        [DllImport("coredll.dll")]
        static extern IntPtr CreateEvent(string attributes, bool manualReset, bool initialState, string name);
        [DllImport("coredll.dll")]
        static extern uint WaitForSingleObject(IntPtr handle, uint milliseconds);
        [DllImport("coredll.dll")]
        static extern bool CloseHandle(IntPtr handle);

        public WinCeTests()
        {
            WinCeRegistry.Seed();
        }

        [Fact]
        public void ClockKeepsTheSetTimeAndRandomIntDrawsFreshNumbers()
        {
            DateTime machine = DateTime.UtcNow, set = new DateTime(2031, 5, 6, 7, 8, 9);
            try
            {
                Assert.True(Utility.SetLocalTime(set));
                Assert.InRange((Utility.GetLocalTime() - set).TotalSeconds, 0, 1);
                Assert.True(Utility.SetSystemTime(set));
                Assert.InRange((Utility.GetSystemTime() - set).TotalSeconds, 0, 1);
                Assert.InRange((DateTime.UtcNow - machine).TotalMinutes, 0, 1);
                for (int i = 0; i < 20; i++)
                {
                    int value = Utility.RandomInt(4, 2, false);
                    Assert.True(value == 1 || value == 3, value.ToString());
                }
                HashSet<int> drawn = new HashSet<int>();
                for (int i = 0; i < 20; i++)
                    drawn.Add(Utility.RandomInt(1000, -1, true));
                Assert.True(drawn.Count > 2, drawn.Count.ToString());
                Task<int> onlyZero = Task.Run(() => Utility.RandomInt(1, 0, true) + Utility.RandomInt(1, 5, false) + Utility.RandomInt(2, 1, false));
                Assert.True(onlyZero.Wait(5000));
                Assert.Equal(0, onlyZero.Result);
            }
            finally
            {
                Utility.SetSystemTime(DateTime.UtcNow);
            }
        }

        [Fact]
        public void BrightnessIsStoredForBothSourcesAndSignalled()
        {
            IntPtr changed = CreateEvent(null, false, false, "BackLightLevelChangeEvent");
            try
            {
                Utility.Brightness = 125;
                Assert.Equal(125, Utility.Brightness);
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey("ControlPanel\\BackLight"))
                {
                    Assert.Equal(125, key.GetValue("ACBacklightLevel"));
                    Assert.Equal(125, key.GetValue("BattBacklightLevel"));
                }
                Assert.Equal(0u, WaitForSingleObject(changed, 2000));
                Assert.Equal(0x102u, WaitForSingleObject(changed, 0));
            }
            finally
            {
                CloseHandle(changed);
            }
        }

        [Fact]
        public void TimeZonesAreListedSetAndCurrent()
        {
            TimeZone.TIME_ZONE_INFORMATION before = new TimeZone.TIME_ZONE_INFORMATION();
            before.Get();
            bool autoDst = TimeZone.AutoAdjust;
            try
            {
                // Mono's registry gives key names in lower case, so zones are picked by Std
                TimeZone aus = Array.Find(TimeZone.EnumZones(), z => z.StandardName == "AUS Eastern Standard Time");
                Assert.Equal("(GMT+10:00) Canberra, Melbourne, Sydney", aus.DisplayName);
                Assert.Equal(new[] { 600, 600, 660 }, new[] { aus.Bias, aus.StandardBias, aus.DaylightBias });
                TimeZone mexico = Array.Find(TimeZone.EnumZones(), z => z.StandardName == "Central Standard Time (Mexico)");
                Assert.Same(mexico, TimeZone.FromName("Central Standard Time (Mexico)"));
                mexico.Set();
                Assert.Same(mexico, TimeZone.CurrentTimeZone);
                Assert.Equal(-6, Math.Round((Utility.GetLocalTime() - Utility.GetSystemTime()).TotalHours));
                TimeZone.TIME_ZONE_INFORMATION other = new TimeZone.TIME_ZONE_INFORMATION();
                other.Bias = 90;
                other.Set();
                Assert.Null(TimeZone.CurrentTimeZone);
                TimeZone.AutoAdjust = !autoDst;
                Assert.Equal(!autoDst, TimeZone.AutoAdjust);
            }
            finally
            {
                TimeZone.AutoAdjust = autoDst;
                before.Set();
            }
        }

        [Fact]
        public void UnknownTimeZoneNameThrows()
        {
            Assert.Throws<ArgumentOutOfRangeException>(() => TimeZone.FromName("Nowhere Standard Time"));
        }

        [Fact]
        public void ZoneWithWrongTziSizeStopsTheEnumeration()
        {
            FieldInfo cache = typeof(TimeZone).GetField("_zones", BindingFlags.NonPublic | BindingFlags.Static);
            cache.SetValue(null, null);
            using (RegistryKey bad = Registry.LocalMachine.CreateSubKey(Zones + "\\WinCeTests Zone"))
            {
                bad.SetValue("TZI", new byte[40]);
            }
            try
            {
                Assert.Throws<ArgumentException>(() => TimeZone.EnumZones());
                Assert.Null(cache.GetValue(null));
            }
            finally
            {
                Registry.LocalMachine.DeleteSubKey(Zones + "\\WinCeTests Zone");
            }
        }

        [Fact]
        public void ProcessesAreListedFoundKilledAndForegroundOwnerKnown()
        {
            string name = "wincetests-" + System.Diagnostics.Process.GetCurrentProcess().Id;
            string exe = Path.Combine(Path.GetTempPath(), name);
            File.Copy("/bin/sleep", exe, true);
            try
            {
                using (System.Diagnostics.Process child = System.Diagnostics.Process.Start(exe, "30"))
                {
                    Process found = null;
                    for (int i = 0; i < 100 && found == null; i++, Thread.Sleep(20))
                        found = Process.FindProcess(name);
                    Assert.Equal(child.Id, found.Handle.ToInt32());
                    Assert.Contains(Process.GetProcesses(), p => p.Handle.ToInt32() == child.Id && p.ThreadCount == 1);
                    Assert.True(Process.KillProcess(name));
                    Assert.True(child.WaitForExit(5000));
                }
                using (Form form = ShowForm("WinCeTests Process"))
                {
                    Assert.True(Win32.ActivateApplication(form.Text));
                    Assert.Equal(System.Diagnostics.Process.GetCurrentProcess().Id, Process.GetActiveProcess().Handle.ToInt32());
                }
            }
            finally
            {
                File.Delete(exe);
            }
        }

        [Fact]
        public void VirtualComPortIsRegisteredActivatedAndRemoved()
        {
            const string key = "Drivers\\MelbeMexVirtualCOMPorts\\9";
            VirtualComPort port = new VirtualComPort(9, "WinCeTests Port");
            try
            {
                Assert.Equal("COM9:", port.PortName);
                Assert.True(port.DriverLoaded);
                using (RegistryKey values = Registry.LocalMachine.OpenSubKey(key))
                {
                    Assert.Equal("COM", values.GetValue("Prefix"));
                    Assert.Equal("WinCeTests Port", values.GetValue("FriendlyName"));
                    Assert.Equal(Microsoft.Win32.RegistryValueKind.String, values.GetValueKind("Dll"));
                }
                // the device is active already
                Assert.Throws<Exception>(() => new VirtualComPort(9, "WinCeTests Port"));
            }
            finally
            {
                port.Dispose();
            }
            Assert.Null(Registry.LocalMachine.OpenSubKey(key));
            new VirtualComPort(9, "WinCeTests Port").Dispose();
        }

        [Fact]
        public void ActivateApplicationBringsTheWindowForward()
        {
            using (Form shell = ShowForm("WinCeTests Shell"))
            using (Form other = ShowForm("WinCeTests Other"))
            {
                foreach (Form form in new[] { other, shell })
                {
                    Assert.True(Win32.ActivateApplication(form.Text));
                    Pump();
                    Assert.Same(form, Form.ActiveForm);
                }
                Assert.False(Win32.ActivateApplication("WinCeTests None"));
            }
        }

        static Form ShowForm(string title)
        {
            Form form = new Form();
            form.Text = title;
            form.Show();
            Pump();
            return form;
        }

        static void Pump()
        {
            for (int i = 0; i < 10; i++, Thread.Sleep(20))
                Application.DoEvents();
        }
    }
}
