/*
 * Data holders that pair multipliers with days of the week and group them by match type under a
 * cache string.
 */
using System;
using System.Collections.Generic;

namespace BrisaTec.Ccg
{
	internal class ScheduledGameModeMultiplierEntry
	{
		public readonly double Multiplier;
		public readonly DayOfWeek DayOfWeek;

		public ScheduledGameModeMultiplierEntry(double multiplier, DayOfWeek dayOfWeek)
		{
			this.Multiplier = multiplier;
			this.DayOfWeek = dayOfWeek;
		}
	}

	internal class ScheduledGameModeMultiplier
	{
		public readonly string CacheString;
		/// <summary>
		/// Starts empty and the constructor adds nothing, so callers fill the per-match-type lists.
		/// </summary>
		public readonly Dictionary<MatchType, List<ScheduledGameModeMultiplierEntry>> MatchTypeToGameModeMultipliers = new Dictionary<MatchType, List<ScheduledGameModeMultiplierEntry>>();
			
		public ScheduledGameModeMultiplier(string cacheString)
		{
			this.CacheString = cacheString;
		}
	}
}
