/*
 * Keeps one period's tournament schedule as a persisted record: the index counts PeriodDays-long
 * periods from a fixed UTC inception, and the id and start time are derived from it. Listings sit
 * in tracks sorted by id. Start is not serialized, so OnAfterJsonDeserialize rebuilds it and
 * repairs the track array after reading JSON, while GetClientView copies a bounded page of each of
 * the first two tracks for sending.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace BrisaTec.Ccg
{
	using static BrisaTec.Util.XTime;

	[Serializable]
	public class TournamentSchedule
	: ISequencedPersistenceData
	, IPersistenceData
	, Util.IJsonSerializeReceiver
	{
		[DoNotTransmit]
		public long PersistenceSequenceNumber;
		long ISequencedPersistenceData.PersistenceSequenceNumber
		{
			get => PersistenceSequenceNumber;
			set => PersistenceSequenceNumber = value;
		}

		public DBID Dbid;
		public int Index;

		public long ClientSequenceNumberMask { get; set; }
		public HashSet<DBID> Loaded { get; set; }

		public SortedList<DBID, TournamentDigest>[] Tracks;

		[NonSerialized] public DateTime Start;
		public DateTime End => Start.AddDays(1);
		public TournamentState State { get; set; }
		public bool Valid => State == TournamentState.Valid;

		public static DateTime Inception = new DateTime(2019, 6, 23, 0, 0, 0, DateTimeKind.Utc);
		/// <summary>
		/// The cast applies to the day count before the division, so whole days are divided by
		/// PeriodDays; 10.5 days after inception gives 10 / 7 = 1, and any time before inception
		/// maps to period 0.
		/// </summary>
		public static int GetIndex(DateTime utc)
		{
			var t = utc - Inception;
			var d = t.TotalDays;
			return d < 0 ? 0 : (int)d / PeriodDays;
		}
		public static int MaxIndex => GetIndex(DateTime.UtcNow.AddDays(MaxAheadDays));
		public static int Current => GetIndex(DateTime.UtcNow);
		public static bool IsCurrent(DateTime start) => start <= DateTime.UtcNow && DateTime.UtcNow < start.AddDays(1);
		public static long INVALID_SEQ = -1;
		public static DBID GetTourneyScheduleDbid(int index) => DBID.Generate(DBID.Class.Event, index);
		public static DateTime GetStartTimeFromIndex(int index) => Inception.AddDays(index * PeriodDays);
		public static int MaxLengthHours = 24;
		public static int PeriodDays = 7;
		public static int RegistrationWarningMinutes = 60;
		public static int StartWarningMinutes = 60;
		public static int MaxAheadDays = 60;
		public static int MaxSend = 100;
		public static int NumTracks = 2;

		private TournamentSchedule() { }
		public TournamentSchedule(int index)
		{
			PersistenceSequenceNumber = 0;
			Index = index;
			Dbid = GetTourneyScheduleDbid(index);
			Start = GetStartTimeFromIndex(index);
			Tracks = new SortedList<DBID, TournamentDigest>[NumTracks];
			for (int i = 0; i < NumTracks; ++i) Tracks[i] = new SortedList<DBID, TournamentDigest>();
		}

		/// <summary>
		/// The stored sequence is XORed with a mask, and a zero result is replaced by 1, so clients
		/// never see zero.
		/// </summary>
		public long ClientSequence
		{
			get
			{
				var n = PersistenceSequenceNumber ^ ClientSequenceNumberMask;
				return n != 0 ? n : 1;
			}
		}

		/// <summary>
		/// Starts at offset trackA in track 0 and trackB in track 1 and copies at most MaxSend
		/// entries from each; with 180 entries and trackA 150, entries 150 to 179 are sent.
		/// </summary>
		public TournamentSchedule GetClientView(TournamentFilter filter, int trackA, int trackB)
		{
			var clone = new TournamentSchedule(Index);
			for (int i = trackA; i < Tracks[0].Count && i < trackA + MaxSend; ++i)
				clone.Tracks[0].Add(Tracks[0].Keys[i], Tracks[0].Values[i]);
			for (int i = trackB; i < Tracks[1].Count && i < trackB + MaxSend; ++i)
				clone.Tracks[1].Add(Tracks[1].Keys[i], Tracks[1].Values[i]);
			return clone;
		}

		public string WriteToJson(Util.Json.OptionFlags flags = Util.Json.OptionFlags.WriteEnumsAsStrings | Util.Json.OptionFlags.DoNotMask | Util.Json.OptionFlags.WriteVersion | Util.Json.OptionFlags.Persistence) => Util.Json.Write(this, flags, int.MaxValue);
		public static TournamentSchedule ReadFromJson(string data, Util.Json.OptionFlags flags) => Util.Json.Parse<TournamentSchedule>(data, out var result, flags) ? result : default(TournamentSchedule);
		public void OnBeforeJsonSerialize(Util.Json.OptionFlags flags)
		{
		}

		public void OnAfterJsonDeserialize(Util.Json.OptionFlags flags)
		{
			Start = GetStartTimeFromIndex(Index);
			// A missing array, or one whose length differs from NumTracks, is replaced by a
			// NumTracks-long array that keeps as many existing tracks as fit.
			if (Tracks == null || Tracks.Length != NumTracks)
			{
				var old = Tracks;
				Tracks = new SortedList<DBID, TournamentDigest>[NumTracks];
				if (old != null) { for (int i = 0; i < Util.XMath.Min<int>(old.Length, NumTracks); ++i) Tracks[i] = old[i]; }
			}
			// Null slots, whether from the resize or from the JSON itself, get empty lists so
			// every track can be indexed.
			for (int i = 0; i < Tracks.Length; ++i)
			{
				if (Tracks[i] == null) Tracks[i] = new SortedList<DBID, TournamentDigest>();
			}
		}
	}
}
