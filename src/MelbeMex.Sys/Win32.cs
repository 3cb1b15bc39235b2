using System;
using System.Runtime.InteropServices;

namespace MelbeMex.Sys
{
    /// <summary>
    /// Window calls of the Windows CE system library (coredll.dll).
    /// </summary>
    public class Win32
    {
        [DllImport("coredll.dll")]
        private static extern IntPtr FindWindow(string lpClassName, string lpWindowName);

        [DllImport("coredll.dll")]
        private static extern bool SetForegroundWindow(IntPtr hWnd);

        /// <summary>
        /// Brings the top-level window with the given title to the foreground; false when no
        /// window has that title or it cannot be brought forward.
        /// </summary>
        public static bool ActivateApplication(string windowTitle)
        {
            IntPtr hWnd = FindWindow(null, windowTitle);
            return hWnd != IntPtr.Zero && SetForegroundWindow(hWnd);
        }
    }
}
