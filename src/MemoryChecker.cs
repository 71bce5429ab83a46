/*
 * Tracks the managed memory in use and its peak across threads, with one lock guarding the stats
 * and the notice settings. UpdateMemoryStats samples the GC, records a new peak with its context,
 * and raises OnNewUsedMemoryHighwaterMark when the peak reaches the notice level. The level then
 * steps up by the quantum, so each band fires at most once. Initialize can reset both values at
 * any time.
 */
using System;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
    public static class MemoryChecker
    {
        private static readonly object sync = new object();
        private static MemoryStats stats;
        private static long notifyLevel = Globals.NotifyWebUsedMemoryHighwaterMarkInitial;
        private static long notifyQuantum = Globals.NotifyWebUsedMemoryHighwaterMarkQuantum;

        /// <summary>Raised (on the thread that updated) when the peak passes the notice level; the level then rises by the quantum.</summary>
        public static event Action<MemoryStats> OnNewUsedMemoryHighwaterMark;

        public static void Initialize(long initialNotifyLevel, long notifyStep)
        {
            lock (sync)
            {
                notifyLevel = initialNotifyLevel;
                // The step is at least 1, so the raise loop in UpdateMemoryStats always ends.
                notifyQuantum = Math.Max(1L, notifyStep);
            }
        }

        public static MemoryStats GetMemoryStats()
        {
            lock (sync)
            {
                return stats;
            }
        }

        /// <summary>Samples the memory in use now; context names what was running if this is a new peak.</summary>
        public static MemoryStats UpdateMemoryStats(string context)
        {
            // False means no collection is forced first, so the figure may include garbage not yet
            // collected.
            long used = GC.GetTotalMemory(false);
            MemoryStats result;
            bool notify = false;
            lock (sync)
            {
                stats.usedMemorySize = used;
                // Only a new peak can raise a notice; a lower or equal sample just updates the
                // current size.
                if (used > stats.usedMemoryHighwaterMark)
                {
                    stats.usedMemoryHighwaterMark = used;
                    stats.usedMemoryHighwaterContext = context;
                    if (used >= notifyLevel)
                    {
                        notify = true;
                        // The level is raised past the sample in whole steps: level 100, step 50,
                        // used 230 gives 150, 200, then 250.
                        while (notifyLevel <= used)
                        {
                            notifyLevel += notifyQuantum;
                        }
                    }
                }
                result = stats;
            }
            // The event is raised outside the lock, so handlers that call back into MemoryChecker
            // cannot deadlock on it. Copying it to a local first means an unsubscribe after the
            // null check cannot leave a null to invoke.
            if (notify)
            {
                Action<MemoryStats> handler = OnNewUsedMemoryHighwaterMark;
                if (handler != null)
                {
                    handler(result);
                }
            }
            return result;
        }
    }
}
