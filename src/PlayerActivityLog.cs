using System;
using BrisaTec;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
	// keep track of when we are awake.
	public class PlayerActivityLog
	{
		// static stuff
		public static readonly TimeSpan ChunkDuration = TimeSpan.FromMinutes(10);
		private static readonly TimeSpan AwakeWindow = TimeSpan.FromHours(4);
		private static readonly TimeSpan SmallAwakeChunkRemovalThreshold = TimeSpan.FromHours(4);
		private static readonly TimeSpan SmallAwakeChunkThreshold = TimeSpan.FromHours(1);
		private static readonly TimeSpan AwakeEdgeDelay = TimeSpan.FromMinutes(20);

		/// <summary>
		/// 24 hours over 10-minute chunks gives 144 chunks per day; a 4-hour window is 24 chunks
		/// and the 20-minute edge delay is 2 chunks.
		/// </summary>
		private static int ChunkCount => (int)Math.Ceiling(XTime.Divide(TimeSpan.FromDays(1), ChunkDuration));
		private static int AwakeWindowChunkCount => (int)Math.Ceiling(XTime.Divide(AwakeWindow, ChunkDuration));
		private static int AwakeEdgeDelayChunkCount => (int)Math.Ceiling(XTime.Divide(AwakeEdgeDelay, ChunkDuration));
		public struct Entry
		{
			public DateTime Date;
			public BitSet ActivityBits; // one bit per chunk, where chunk is ChunkDuration.  represents the entire day.
			public bool IsValid => Date > XTime.UnixEpoch;
		}

		public Entry[] History; // initially UnixEpoch and no bits set
		private const int HistoryLimit = 30;

		// All-history utc offset.  If this ever changes, restart the history.
		public TimeSpan LastLocalTimeUtcOffset = TimeSpan.MinValue;

		public void MarkActive(DateTime currentTime, TimeSpan localTimeUtcOffset)
		{
			// Days are keyed by the calendar date of currentTime, so the caller decides which
			// clock and zone the days follow.
			DateTime date = currentTime.Date;

			// restart (or start) history if time zone changes (most likely to happen via error?)
			if (History == null || LastLocalTimeUtcOffset != localTimeUtcOffset)
				History = new Entry[HistoryLimit];

			// update size if need (primarily for when upgrading from version without this info slotted)
			if (History.Length != HistoryLimit)
				Array.Resize(ref History, HistoryLimit);

			// update history to shift all the days back one (i.e. something actually changed).
			if (History[0].Date != date)
			{
				// Shifts every day back one slot, so the oldest entry drops off the end and slot 0
				// is free for today.
				Array.Copy(History, 0, History, 1, History.Length - 1);
				History[0] = new Entry() { Date = date, ActivityBits = new BitSet(ChunkCount) };
			}

			// Time of day in whole chunks, for example 13:25 gives chunk 80.
			int ci = (int)XTime.Divide(currentTime.TimeOfDay, ChunkDuration);
			History[0].ActivityBits.Set(ci);

			LastLocalTimeUtcOffset = localTimeUtcOffset;
		}

		/// <summary>
		/// Works on a copy of History, so filling gaps never changes the stored log.
		/// </summary>
		public Entry[] GenerateAwakeActivityTable(DateTime currentTime)
		{
			Entry[] awakeHistory = CloneEntries(History);

			// enhance the activity history with near matches for "awake" windows which, even though we were not awake, there's no problem filling in the gap.
			int ci_chunksPerDay = ChunkCount;
			int lastActivityIndex = -1; // (startIndex, endIndex]
			// Walks every chunk of every day as one flat index, oldest day first, so index =
			// (oldest slot - day) * 144 + chunk.
			for (int i = 0; i < History.Length * ci_chunksPerDay; i++)
			{
				int ci_dayi = History.Length - 1 - i / ci_chunksPerDay;
				int ci_cindex = i % ci_chunksPerDay;

				Entry entry = awakeHistory[ci_dayi];

				if (!entry.IsValid)
				{
					// Together with the loop's i++ this jumps to chunk 0 of the next day, leaving
					// unused days untouched.
					i += ci_chunksPerDay - 1;  // skip to the next day
					continue;
				}

				// only past chunks with activity count.
				if (currentTime > entry.Date + XTime.Multiply(ChunkDuration, ci_cindex) && entry.ActivityBits[ci_cindex])
				{
					// Any two active chunks less than four hours apart have everything between
					// them marked active, and this can cross day boundaries.
					FillAwakeGap(lastActivityIndex, i, (ii) => awakeHistory[History.Length - 1 - ii / ci_chunksPerDay].ActivityBits.Set(ii % ci_chunksPerDay));
					lastActivityIndex = i;
				}
			}

			return awakeHistory;
		}

		public BitSet GenerateAwakeTable(Entry[] awakeHistory)
		{
			int ci_chunksPerDay = ChunkCount;

			// enhance the activity history with near matches for "awake" windows which, even though we were not awake, there's no problem filling in the gap.
			int lastActivityIndex = -1; // (startIndex, endIndex]

			// Calculate the average entry history
			int[] countPerChunk = new int[ci_chunksPerDay];
			int activeChunks = 0;
			int totalChunkCount = 0;
			for (int i = 0; i < History.Length * ci_chunksPerDay; i++)
			{
				int ci_dayi = i / ci_chunksPerDay;
				int ci_cindex = i % ci_chunksPerDay;

				Entry entry = awakeHistory[ci_dayi];

				// if we only have, say, 4 days logged, count those days and ignore empty chunks to the left.
				if (!entry.IsValid)
				{
					i += ci_chunksPerDay - 1;  // skip to the next day
					continue;
				}

				// only consider current and previous times for the average.
				if (System.DateTime.UtcNow > entry.Date + XTime.Multiply(ChunkDuration, ci_cindex))
				{
					if (entry.ActivityBits[ci_cindex])
					{
						countPerChunk[ci_cindex]++;
						activeChunks++;
					}
					totalChunkCount++;
				}
			}
			// Share of active chunks across all past chunks on record. With no valid days this is
			// 0/0, which gives NaN.
			float avgActiveChunks = (float)activeChunks / totalChunkCount;

			BitSet awake = new BitSet(ChunkCount);

			// count >= average = active
			for (int i = 0; i < ci_chunksPerDay; i++)
			{
				// Counts a partly elapsed day as a whole day, for example 300 past chunks gives 2
				// + 1 = 3 days.
				int uniqueDaysWithEntries = (totalChunkCount / ci_chunksPerDay) + (((totalChunkCount % ci_chunksPerDay) > 0) ? 1 : 0);
				// A chunk counts as awake when its per-day activity rate is at least the overall
				// active share.
				awake[i] = (float)countPerChunk[i] / uniqueDaysWithEntries >= avgActiveChunks;
			}

			// fill in short gaps between awake chunks, also across the end of the day.
			lastActivityIndex = -1; // (startIndex, endIndex]
			// Runs an extra four hours past the day's end so awake runs that wrap past midnight
			// get joined across the boundary.
			for (int i = 0; i < ci_chunksPerDay + AwakeWindowChunkCount; i++)
			{
				if (awake[i % awake.Length])
				{
					FillAwakeGap(lastActivityIndex, i, (ii) => awake.Set(ii % awake.Length));
					lastActivityIndex = i;
				}
			}

			// delay the "wake" time, and prepone the "sleep" time.  think about this as "It takes some time for us to fully wake up, and we're not going to consider the first 20 minutes as really awake."
			if (awake.Length > 0)
			{
				bool last = awake[0];
				for (int i = 0; i <= ci_chunksPerDay; i++)
				{
					bool current = awake[i % awake.Length];
					if (!last && current)
					{
						// start of awake marked, so delay it for a while.
						for (int ii = 0; ii < AwakeEdgeDelayChunkCount; ii++)
						{
							int index = (i + ii) % awake.Length;
							if (!awake[index])
								break;

							awake.Clear(index);
						}
						// Skips over the chunks just cleared, so the cleared start is not read
						// again as a new wake edge.
						i += XMath.Max(AwakeEdgeDelayChunkCount - 1, 0);
					}
					else if (last && !current)
					{
						// end of awake marked, so start some time earlier.
						for (int ii = 0; ii < AwakeEdgeDelayChunkCount; ii++)
						{
							// Steps back from the first asleep chunk, wrapping below 0 to the end
							// of the day.
							int index = (i - ii - 1 + awake.Length) % awake.Length;
							if (!awake[index])
								break;

							awake.Clear(index);
						}
					}
					last = current;
				}
			}

			// remove any short awake periods, as long as there is a long enough awake period.
			if (XTime.Multiply(ChunkDuration, CountLongestSequenceOfSetBits(awake)) >= SmallAwakeChunkRemovalThreshold)
			{
				lastActivityIndex = -1; // (startIndex, endIndex]
				int i_chunksPerThreshold = (int)XTime.Divide(SmallAwakeChunkThreshold, ChunkDuration);
				for (int i = 0; i < ci_chunksPerDay + i_chunksPerThreshold; i++)
				{
					if (lastActivityIndex < 0 && !awake[i % awake.Length] && awake[(i + 1) % awake.Length])
					{
						lastActivityIndex = i + 1;
					}
					else if (lastActivityIndex >= 0 && awake[i % awake.Length] && !awake[(i + 1) % awake.Length])
					{
						// An awake run shorter than one hour (six chunks) is cleared.
						if ((i - lastActivityIndex) < i_chunksPerThreshold)
						{
							for (int ii = lastActivityIndex; ii < i + 1; ii++)
								awake[ii % awake.Length] = false;
						}
						lastActivityIndex = -1;
					}
				}
			}

			return awake;
		}

		public DateTime GetNextAwakeTime(DateTime time, DateTime currentTime)
		{
			// see if we can guess a time for them based on when they TYPICALLY are awake.
			if (History != null && History[0].IsValid)
			{
				// sort of crude idea here.  But what it does is gives us a break down of which chunks of the day have a higher number of activities in our history.
				// Generally, the player should be awake in those chunks of the day more than the others.

				Entry[] awakeHistory = GenerateAwakeActivityTable(currentTime);

				BitSet awake = GenerateAwakeTable(awakeHistory);

				// starting at the current time, step through the chunks one at a time looking for an awake chunk.
				int i_curchunk = (int)XTime.Divide(time.TimeOfDay, ChunkDuration);
				for (int i = 0; i < ChunkCount; i++)
				{
					if (awake[(i_curchunk + i) % awake.Length])
					{
						// Adds whole chunks to time without snapping to a chunk boundary, so
						// minutes past the chunk start are kept.
						return time + XTime.Multiply(ChunkDuration, i);
					}
				}
			}

			// if a time zone offset is known, move times between 22:00 and 08:00 to the next 08:00.
			if (LastLocalTimeUtcOffset >= TimeSpan.FromHours(-20))
			{
				if (time.TimeOfDay >= TimeSpan.Zero && time.TimeOfDay < TimeSpan.FromHours(8))
				{
					return time + (TimeSpan.FromHours(8) - time.TimeOfDay);
				}
				else if (time.TimeOfDay >= TimeSpan.FromHours(22) && time.TimeOfDay < TimeSpan.FromHours(24))
				{
					// For example 23:00 gives 23:00 + 1h + 8h, which is 08:00 the next day.
					return time + (TimeSpan.FromHours(24) - time.TimeOfDay + TimeSpan.FromHours(8));
				}
			}

			// if we get here, just allow it to return the start of the period originally checked.
			return time;
		}

		private static void FillAwakeGap(int lastActivityIndex, int activeIndex, Action<int> setIndex)
		{
			// Needs an earlier active chunk, and the gap must be under AwakeWindow. The start is
			// filled but activeIndex is not, because the caller marks it active itself.
			if (lastActivityIndex >= 0 && XTime.Multiply(ChunkDuration, (activeIndex - lastActivityIndex)) < AwakeWindow)
			{
				// fill in the gap between the two active chunks.
				for (int i = lastActivityIndex; i < activeIndex; i++)
					setIndex(i);
			}
		}

		private static Entry[] CloneEntries(Entry[] entries)
		{
			Entry[] result = new Entry[entries.Length];
			for (int i = 0; i < entries.Length; i++)
				result[i] = new Entry() { Date = entries[i].Date, ActivityBits = entries[i].ActivityBits != null ? new BitSet(entries[i].ActivityBits) : null };
			return result;
		}

		/// <summary>
		/// Each shift-and-AND shortens every run of set bits by one, so the number of passes until
		/// all bits are zero equals the longest run.
		/// </summary>
		private static int CountLongestSequenceOfSetBits(BitSet bitSet)
		{
			BitSet b = new BitSet(bitSet);

			int ret = 0;
			while (!b.IsZero)
			{
				b.ShiftLeft(1);
				b.And(bitSet);
				ret++;
			}
			return ret;
		}
	}
}
