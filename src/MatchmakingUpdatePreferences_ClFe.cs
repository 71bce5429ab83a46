/*
 * Client request to change the preferences of an existing matchmaking session, sent with a token
 * and capped at a MaxLen of 200.
 */
using System;
using System.Collections.Generic;

namespace BrisaTec.Ccg
{
    [Readable(MaxLen = 200)]
    public class MatchmakingUpdatePreferences_ClFe : NetMessage
    {
        public DBID MatchSessionId;
        public MatchmakingPreferences Preferences;

        private MatchmakingUpdatePreferences_ClFe() : base(EMessage.MatchmakingQueueUpdatePreferences) { }
        public MatchmakingUpdatePreferences_ClFe(ulong token, DBID matchSessionId, MatchmakingPreferences preferences) : base(EMessage.MatchmakingQueueUpdatePreferences, token)
        {
            MatchSessionId = matchSessionId;
            Preferences = preferences;
        }
    }
}
