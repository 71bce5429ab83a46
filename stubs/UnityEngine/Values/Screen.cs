// Stand-in for UnityEngine.Screen, Resolution and Cursor (Unity engine API): a 1920x1080 display whose settings are held in memory.
using System;
using System.Globalization;

namespace UnityEngine
{
    public struct Resolution
    {
        public int width { get; set; }
        public int height { get; set; }
        public int refreshRate { get; set; }

        public override string ToString()
        {
            return string.Format(CultureInfo.InvariantCulture, "{0} x {1} @ {2}Hz", width, height, refreshRate);
        }
    }

    public static class Screen
    {
        private const int DisplayWidth = 1920;
        private const int DisplayHeight = 1080;
        private const int DisplayRefreshRate = 60;

        private static int screenWidth = DisplayWidth;
        private static int screenHeight = DisplayHeight;
        private static bool isFullScreen = true;
        private static FullScreenMode screenMode = FullScreenMode.FullScreenWindow;

        public static int width { get { return screenWidth; } }
        public static int height { get { return screenHeight; } }

        /// <summary>
        /// Settable in this stub, unlike Unity, where Screen.dpi is read-only and gives 0 when the
        /// display's density is unknown.
        /// </summary>
        public static float dpi { get; set; } = 96f;

        public static bool fullScreen
        {
            get { return isFullScreen; }
            set
            {
                isFullScreen = value;
                if (value && screenMode == FullScreenMode.Windowed) screenMode = FullScreenMode.FullScreenWindow;
                if (!value) screenMode = FullScreenMode.Windowed;
            }
        }

        public static FullScreenMode fullScreenMode
        {
            get { return screenMode; }
            set { screenMode = value; isFullScreen = value != FullScreenMode.Windowed; }
        }

        public static ScreenOrientation orientation { get; set; } = ScreenOrientation.LandscapeLeft;

        public static int sleepTimeout { get; set; } = SleepTimeout.SystemSetting;

        public static Rect safeArea { get { return new Rect(0f, 0f, screenWidth, screenHeight); } }

        // The display's mode while full screen, otherwise the desktop's.
        public static Resolution currentResolution
        {
            get
            {
                if (isFullScreen) return new Resolution { width = screenWidth, height = screenHeight, refreshRate = DisplayRefreshRate };
                return new Resolution { width = DisplayWidth, height = DisplayHeight, refreshRate = DisplayRefreshRate };
            }
        }

        private static readonly int[,] modes =
        {
            { 800, 600 }, { 1024, 768 }, { 1280, 720 }, { 1280, 800 }, { 1280, 1024 }, { 1360, 768 },
            { 1366, 768 }, { 1440, 900 }, { 1600, 900 }, { 1680, 1050 }, { 1920, 1080 },
        };

        // Modes the display supports, smallest first as Unity lists them.
        public static Resolution[] resolutions
        {
            get
            {
                Resolution[] list = new Resolution[modes.GetLength(0)];
                for (int i = 0; i < list.Length; i++)
                    list[i] = new Resolution { width = modes[i, 0], height = modes[i, 1], refreshRate = DisplayRefreshRate };
                return list;
            }
        }

        public static void SetResolution(int width, int height, bool fullscreen)
        {
            SetResolution(width, height, fullscreen ? FullScreenMode.FullScreenWindow : FullScreenMode.Windowed);
        }

        /// <summary>
        /// The preferred refresh rate is ignored in this stub, unlike Unity, which tries to use it
        /// for the new mode.
        /// </summary>
        public static void SetResolution(int width, int height, bool fullscreen, int preferredRefreshRate)
        {
            SetResolution(width, height, fullscreen);
        }

        public static void SetResolution(int width, int height, FullScreenMode fullscreenMode)
        {
            if (width <= 0 || height <= 0) return;
            // The new size shows at once in width and height here, unlike Unity, where a
            // resolution switch takes effect only after the current frame ends.
            screenWidth = width;
            screenHeight = height;
            fullScreenMode = fullscreenMode;
        }
    }

    public static class Cursor
    {
        public static bool visible { get; set; } = true;
        public static CursorLockMode lockState { get; set; } = CursorLockMode.None;
    }
}
