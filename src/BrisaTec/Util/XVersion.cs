using System;
using System.Collections.Generic;

namespace BrisaTec.Util
{
    public static class XVersion
    {
        /// <summary>
        /// Upgrades data (the parsed JSON object of one value) from dataVersion to targetVersion in
        /// place. Returns false when the data cannot be upgraded.
        /// </summary>
        public delegate bool ConversionFunction(int dataVersion, int targetVersion, Dictionary<string, object> data);

        /// <summary>Returned by Json.ParseVersion when the version cannot be read.</summary>
        public const int Invalid = -1;

        /// <summary>The oldest format version.</summary>
        public const int Zero = 0;

        /// <summary>
        /// The format version this build writes (Json.OptionFlags.WriteVersion) and upgrades to. The
        /// newest step of the registered converters is 50.
        /// </summary>
        public const int Current = 50;

        /// <summary>
        /// Saved games older than this are discarded instead of upgraded: from version 26 on every
        /// game-state upgrade step checks its result.
        /// </summary>
        public const int MinimumValidGameState = 26;

        private static readonly object registryLock = new object();
        private static readonly Dictionary<Type, ConversionFunction> converters = new Dictionary<Type, ConversionFunction>();

        /// <summary>
        /// Registers the converter used for data parsed as T. A later registration for the same
        /// type replaces the earlier one.
        /// </summary>
        public static void RegisterVersioning<T>(ConversionFunction conversionFunction)
        {
            Type type = typeof(T);
            lock (registryLock)
            {
                if (conversionFunction == null)
                {
                    converters.Remove(type);
                }
                else
                {
                    converters[type] = conversionFunction;
                }
            }
        }

        public static bool TryGetConversion(Type type, out ConversionFunction conversionFunction)
        {
            conversionFunction = null;
            if (type == null)
            {
                return false;
            }

            lock (registryLock)
            {
                return converters.TryGetValue(type, out conversionFunction);
            }
        }
    }
}
