/*
 * Message listing the daily mission states that were removed; like the added message it carries no
 * request token.
 */
using System;
using System.Collections.Generic;

namespace BrisaTec.Ccg
{
    public class DailyMissionsRemoved_FeCl : NetMessage
    {
        public List<SDailyMissionState> Missions;

        private DailyMissionsRemoved_FeCl() : base(EMessage.DailyMissionsRemoved) { }
        public DailyMissionsRemoved_FeCl(List<SDailyMissionState> missions) : this() { Missions = missions; }
    }
}
