/*
 * Reply to a daily mission reroll request, sent with the request's token; it carries the rerolled
 * mission's Guid, its new state and the time of the reroll.
 */
using System;
using System.Collections.Generic;

namespace BrisaTec.Ccg
{
    public class DailyMissionRerollResponse_FeCl : NetMessage
    {
        /// <summary>Guid of the mission that was rerolled.</summary>
        public GUID Guid;
        public SDailyMissionState Mission;
        public DateTime LastReroll;

        /// <summary>
        /// The private constructor sets only the message type; the public one also sets the token
        /// and payload.
        /// </summary>
        private DailyMissionRerollResponse_FeCl() : base(EMessage.DailyMissionReroll) { }
        public DailyMissionRerollResponse_FeCl(ulong token, GUID guid, SDailyMissionState mission, DateTime lastReroll) : base(EMessage.DailyMissionReroll, token)
        {
            Guid = guid;
            Mission = mission;
            LastReroll = lastReroll;
        }
    }
}
