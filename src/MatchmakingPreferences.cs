/*
 * Serializable set of four matchmaking opt-in booleans, all false in a default-constructed value.
 */
using System;
using System.Xml.Serialization;


namespace BrisaTec.Ccg {
[Serializable]
[Readable]
public struct MatchmakingPreferences {
  public bool AllowAi , AllowExpandedWindow , AllowCasualInRanked , AllowRankedInCasual;
}
}
