/*
 * Server-side view of a player: account id, timestamp lists per throttle class, and increments for
 * daily mission and achievement progress.
 */
using System;
using System.Collections.Generic;

namespace BrisaTec.Ccg {
public interface IServerPlayer {
  DBID AccountId { get; }
  Dictionary<MessageThrottleClass, List<DateTime>> MessageThrottle { get; }
  void DailyMissionProgressIncrement(GUID dailyMissionGuid, long incrementAmount);
  void AchievementProgressIncrement(GUID achievementGuid, long incrementAmount);
}
}
