/*
 * Measures how much the game window's frame adds around its drawable area. It compares the Windows
 * window rectangle and client rectangle of the process's main window.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace BrisaTec.Ccg
{
    public partial class OptionsGraphicsPanel
    {
        /// <summary>
        /// Four ints laid out in order, matching the native rectangle that the two user32 calls
        /// fill in.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct NativeRect
        {
            public int Left;
            public int Top;
            public int Right;
            public int Bottom;
        }

        [DllImport("user32.dll")]
        private static extern bool GetWindowRect(IntPtr hWnd, out NativeRect rect);

        [DllImport("user32.dll")]
        private static extern bool GetClientRect(IntPtr hWnd, out NativeRect rect);

        /// <summary>
        /// Width and height the game window's frame adds to its drawable (client) area; 0 when
        /// there is no window to measure or the platform has no such frame.
        /// </summary>
        private static void GetWindowBorders(out int width, out int height)
        {
            width = 0;
            height = 0;
            // The platform check keeps the user32 imports from being called on any other system.
            if (!OperatingSystem.IsWindows())
            {
                return;
            }
            try
            {
                IntPtr handle = Process.GetCurrentProcess().MainWindowHandle;
                NativeRect window, client;
                if (handle == IntPtr.Zero || !GetWindowRect(handle, out window) || !GetClientRect(handle, out client))
                {
                    return;
                }
                // Example: a 1936 by 1119 window around a 1920 by 1080 client area gives 16 and
                // 39. Math.Max keeps either value from going below 0.
                width = Math.Max(0, (window.Right - window.Left) - (client.Right - client.Left));
                height = Math.Max(0, (window.Bottom - window.Top) - (client.Bottom - client.Top));
            }
            catch (Exception)
            {
                // Any failure while querying the process or the window gives no border instead of
                // throwing.
                width = 0;
                height = 0;
            }
        }
    }
}
