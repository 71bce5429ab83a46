// Stand-in for UnityEngine.SystemInfo and QualitySettings (Unity engine API): facts read from the real machine; quality options held in memory.
using System;
using System.IO;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text;

namespace UnityEngine
{
    public static class SystemInfo
    {
        public const string unsupportedIdentifier = "n/a";

        private static string uniqueId;

        // A stable per-machine id: a hash of the machine id (or host name and MAC addresses).
        public static string deviceUniqueIdentifier
        {
            get
            {
                if (uniqueId != null) return uniqueId;
                string source = null;
                try
                {
                    if (File.Exists("/etc/machine-id")) source = File.ReadAllText("/etc/machine-id").Trim();
                }
                catch (Exception) { }
                if (string.IsNullOrEmpty(source))
                {
                    StringBuilder sb = new StringBuilder(Environment.MachineName);
                    try
                    {
                        foreach (NetworkInterface nic in NetworkInterface.GetAllNetworkInterfaces())
                            sb.Append(nic.GetPhysicalAddress().ToString());
                    }
                    catch (Exception) { }
                    source = sb.ToString();
                }
                using (SHA1 sha = SHA1.Create())
                {
                    byte[] h = sha.ComputeHash(Encoding.UTF8.GetBytes(source));
                    StringBuilder hex = new StringBuilder();
                    foreach (byte b in h) hex.Append(b.ToString("x2"));
                    uniqueId = hex.ToString();
                }
                return uniqueId;
            }
        }

        public static string deviceName { get { return Environment.MachineName; } }
        public static string deviceModel { get { return System.Runtime.InteropServices.RuntimeInformation.OSArchitecture + " PC"; } }
        public static string operatingSystem { get { return System.Runtime.InteropServices.RuntimeInformation.OSDescription; } }
        public static int processorCount { get { return Environment.ProcessorCount; } }

        public static int systemMemorySize
        {
            get
            {
                // Reports the .NET garbage collector's view of available memory, which a container
                // or heap limit can lower, unlike Unity, which reports the machine's physical
                // memory.
                long bytes = GC.GetGCMemoryInfo().TotalAvailableMemoryBytes;
                return (int)(bytes / (1024 * 1024));
            }
        }

        /// <summary>
        /// A fixed name in this stub, unlike Unity, which names the graphics device in use.
        /// </summary>
        public static string graphicsDeviceName { get { return "Null Device"; } }

        // Battery from /sys/class/power_supply when the machine has one; otherwise -1 / Unknown like a desktop.
        public static float batteryLevel
        {
            get
            {
                string dir = BatteryDir();
                if (dir == null) return -1f;
                try
                {
                    int pct;
                    if (int.TryParse(File.ReadAllText(Path.Combine(dir, "capacity")).Trim(), out pct)) return Mathf.Clamp01(pct / 100f);
                }
                catch (Exception) { }
                return -1f;
            }
        }

        public static BatteryStatus batteryStatus
        {
            get
            {
                string dir = BatteryDir();
                if (dir == null) return BatteryStatus.Unknown;
                try
                {
                    switch (File.ReadAllText(Path.Combine(dir, "status")).Trim())
                    {
                        case "Charging": return BatteryStatus.Charging;
                        case "Discharging": return BatteryStatus.Discharging;
                        case "Not charging": return BatteryStatus.NotCharging;
                        case "Full": return BatteryStatus.Full;
                    }
                }
                catch (Exception) { }
                return BatteryStatus.Unknown;
            }
        }

        private static string BatteryDir()
        {
            try
            {
                const string root = "/sys/class/power_supply";
                if (!Directory.Exists(root)) return null;
                foreach (string d in Directory.GetDirectories(root, "BAT*"))
                    if (File.Exists(Path.Combine(d, "capacity"))) return d;
            }
            catch (Exception) { }
            return null;
        }
    }

    public static class QualitySettings
    {
        public static int vSyncCount { get; set; } = 1;
        public static int antiAliasing { get; set; } = 0;
        public static AnisotropicFiltering anisotropicFiltering { get; set; } = AnisotropicFiltering.Enable;
        public static ShadowQuality shadows { get; set; } = ShadowQuality.All;
        public static ShadowResolution shadowResolution { get; set; } = ShadowResolution.Medium;
        public static bool softParticles { get; set; } = false;
    }
}
