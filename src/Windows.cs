using System;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace BrisaTec.Ccg
{
    public static class Windows
    {
        [DllImport("user32.dll")]
        private static extern bool IsIconic(IntPtr hWnd);

        /// <summary>True when the game's window is minimised; a process without a window is never minimised.</summary>
        public static bool IsMinimized()
        {
            if (!OperatingSystem.IsWindows())
            {
                return false;
            }
            try
            {
                IntPtr handle = Process.GetCurrentProcess().MainWindowHandle;
                return handle != IntPtr.Zero && IsIconic(handle);
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
