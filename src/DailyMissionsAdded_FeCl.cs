/*
 * Message announcing one or more new daily missions together with the time of the last daily
 * mission refresh; unlike the reroll reply it has no request token.
 */
using System;
using System.Collections.Generic;

namespace BrisaTec.Ccg
{
    public class DailyMissionsAdded_FeCl : NetMessage
    {
        public List<SDailyMissionState> Missions;
        public DateTime LastDailyMissionRefresh;

        private DailyMissionsAdded_FeCl() : base(EMessage.DailyMissionsAdded) { }
        public DailyMissionsAdded_FeCl(List<SDailyMissionState> missions, DateTime lastDailyMissionRefresh) : this()
        {
            Missions = missions;
            LastDailyMissionRefresh = lastDailyMissionRefresh;
        }
        /// <summary>
        /// Single-mission shortcut: wraps the mission in a new one-element list and chains to the
        /// list constructor.
        /// </summary>
        public DailyMissionsAdded_FeCl(SDailyMissionState mission, DateTime lastDailyMissionRefresh)
            : this(new List<SDailyMissionState> { mission }, lastDailyMissionRefresh) { }
    }
}
