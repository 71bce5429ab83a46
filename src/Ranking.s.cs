/*
 * Loads a schedule of seasons from a JSON resource, checks and indexes it, and answers which
 * season is active at the current UTC time. It also packs a league's tier, season and index into
 * one 64-bit DBID, and keeps each league's ranked ladder and recent matches. LoadFromResource must
 * run PostSerialize before any lookup, because that call fills bydbid and normalises open end
 * dates. The three time queries share the cursor `current`, so each scan resumes near the last
 * season it found. A league records a match through AddMatch; UpdateMatch later applies the game
 * result's RP rewards and win/loss counts, re-sorts the ladder and rolls the daily RP history.
 */
using System;
using System.Collections.Generic;
using BrisaTec;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
    [Serializable]
    public class SeasonDatabase
    {
        /// <summary>
        /// Season rows in the order read from the resource. PostSerialize expects each row's Index
        /// to equal its position and the start dates to strictly increase.
        /// </summary>
        public List<SeasonData> data = new List<SeasonData>();
        #pragma warning disable 649, 414
        /// <summary>
        /// Position where the next time query starts scanning. It is shared by GetCurrent,
        /// GetCurrentOrPrev and GetCurrentOrNext, and is never below zero when read.
        /// </summary>
        [NonSerialized][OmitFromChecksum] volatile int current;
        [NonSerialized][OmitFromChecksum] const string filename = "SeasonsDb";
        #pragma warning restore 649, 414
        /// <summary>
        /// Filled only by PostSerialize. It stays empty for an instance that was not loaded through
        /// LoadFromResource.
        /// </summary>
        [NonSerialized][OmitFromChecksum] public Dictionary<DBID, SeasonData> bydbid = new Dictionary<DBID, SeasonData>();
        [NonSerialized][OmitFromChecksum] public uint checksum;

        /// <summary>
        /// Checks every row, fills bydbid and computes the checksum. The checks only warn, so a bad
        /// row is still indexed. Messages number rows from 2 for list index 0.
        /// </summary>
        void PostSerialize()
        {
            for (int i = 0; i < data.Count; i++)
            {
                int row = i + 2;
                XDebug.VerifyWarn(data[i].Index == i, "SeasonDb index mismatch in row:{0}", row);
                XDebug.VerifyWarn(data[i].Dbid != DBID.Invalid, "SeasonDb invalid dbid in row:{0}", row);
                XDebug.VerifyWarn(data[i].Start >= new DateTime(2018, 1, 1), "SeasonDb invalid start date in row:{0}", row);
                XDebug.VerifyWarn(i == 0 || data[i].Start > data[i - 1].Start, string.Format("SeasonsDb seasons out of order in row:{0}", row));
                // An unset end date (MinValue) becomes MaxValue, so the season stays open and the
                // later end-after-start check passes.
                if (data[i].End == DateTime.MinValue)
                    data[i].End = DateTime.MaxValue;
                XDebug.VerifyWarn(data[i].End > data[i].Start, "SeasonDb end date must be later than start in row:{0}", row);
                XDebug.VerifyWarn(i == 0 || data[i].Start >= data[i - 1].End, "SeasonDb start date must be >= previous season's end date in row:{0}", row);
                // Dictionary.Add throws on a repeated dbid, so a duplicate stops loading here.
                bydbid.Add(data[i].Dbid, data[i]);
            }
            // Requires that, at load time, some season is running or still to come.
            XDebug.Verify(GetCurrentOrNext() != null);
            // Computed after the end-date fix, so open-ended seasons hash with MaxValue.
            checksum = CRC32.AddObject(this);
            XDebug.Log("SeasonsDb count: {0}   crc: {1:x}", data.Count, checksum);
            WorldDatabase.Backup(filename, this, checksum);
        }

        public static SeasonDatabase LoadFromResource(WorldDatabase wdb)
        {
            var ret = Json.FromJsonResouceFile<SeasonDatabase>(filename, true, Json.OptionFlags.PerformVersioning);
            ret.PostSerialize();
            return ret;
        }

        /// <summary>
        /// Returns null, after a failed verify, for an index outside 0..Count-1.
        /// </summary>
        public SeasonData Get(int index)
        {
            if (!XDebug.Verify(index >= 0 && index < data.Count, "Invalid season index: {0}", index))
                return null;
            return data[index];
        }

        /// <summary>
        /// Returns the season whose [Start, End) range holds the current UTC time, or null when the
        /// time falls before the first season, in a gap, or after the last one. When it reaches a
        /// season that has not started yet, it parks the cursor one row back so the previous season
        /// is scanned again next time.
        /// </summary>
        public SeasonData GetCurrent()
        {
            var utc = DateTime.UtcNow;
            for (int i = XMath.Max(current, 0); i < data.Count; i++)
            {
                if (utc >= data[i].Start && utc < data[i].End)
                {
                    current = i;
                    return data[i];
                }
                if (data[i].Start >= utc)
                {
                    current = XMath.Max(i - 1, 0);
                    break;
                }
            }
            return null;
        }

        /// <summary>
        /// Same scan as GetCurrent, but in a gap between seasons it returns the one that just
        /// ended. It returns null before the first season starts (i is 0) and after every season
        /// has ended.
        /// </summary>
        public SeasonData GetCurrentOrPrev()
        {
            var utc = DateTime.UtcNow;
            for (int i = XMath.Max(current, 0); i < data.Count; i++)
            {
                if (utc >= data[i].Start && utc < data[i].End)
                {
                    current = i;
                    return data[i];
                }
                if (data[i].Start >= utc)
                {
                    current = XMath.Max(i - 1, 0);
                    return i > 0 ? data[i - 1] : null;
                }
            }
            return null;
        }

        /// <summary>
        /// Same scan as GetCurrent, but in a gap it returns the next season to start. It returns
        /// null only when every season has already ended.
        /// </summary>
        public SeasonData GetCurrentOrNext()
        {
            var utc = DateTime.UtcNow;
            for (int i = XMath.Max(current, 0); i < data.Count; i++)
            {
                if (utc >= data[i].Start && utc < data[i].End)
                {
                    current = i;
                    return data[i];
                }
                if (data[i].Start >= utc)
                {
                    current = XMath.Max(i - 1, 0);
                    return data[i];
                }
            }
            return null;
        }

        public SeasonData GetByDbid(DBID dbid)
        {
            if (!bydbid.TryGetValue(dbid, out var ret))
                return null;
            return ret;
        }

        /// <summary>
        /// Gives the one-letter tier code used in league localisation keys. An unlisted tier gives
        /// a space.
        /// </summary>
        public static char GetTierCode(RankTier tier)
        {
            switch (tier)
            {
                case RankTier.Bronze: return 'B';
                case RankTier.Silver: return 'S';
                case RankTier.Gold: return 'G';
                case RankTier.Mythril: return 'M';
                case RankTier.Champion: return 'C';
                default: return ' ';
            }
        }
    }

    [Serializable]
    public class SeasonInfo : ISequencedPersistenceData, IPersistenceData
    {
        public long PersistenceSequenceNumber;

        public int Index;
        public DBID Dbid;
        public string Name;
        public string Welcome;
        public DateTime Start;
        public DateTime End;
        public Dictionary<RankTier, TierInfo> Tiers;
        [NonSerialized] public uint SequenceId;

        #region Bit Field - DBID is a 64-bit value

        /// <summary>
        /// League DBID layout: tier in bits 60–63, season index in bits 48–59, league index in bits
        /// 0–15, and bits 16–47 zero. For example, a tier with numeric value 2, season 5 and league
        /// 3 gives 0x2005000000000003.
        /// </summary>
        const int LEAGUE_DBID_TIER_BITS = 4;
        const int LEAGUE_DBID_TIER_SHIFT = 64 - LEAGUE_DBID_TIER_BITS;           // 60

        const int LEAGUE_DBID_SEASON_BITS = 12;
        const int LEAGUE_DBID_SEASON_SHIFT = LEAGUE_DBID_TIER_SHIFT - LEAGUE_DBID_SEASON_BITS;      // 48

        const ulong LEAGUE_DBID_INDEX_MASK = 0xffff;

        #endregion

        long ISequencedPersistenceData.PersistenceSequenceNumber { get => PersistenceSequenceNumber; set => PersistenceSequenceNumber = value; }

        private SeasonInfo()
        {}

        public SeasonInfo(int index, DBID dbid, DateTime start, DateTime end)
        {
            Index = index;
            Dbid = dbid;
            Start = start;
            End = end;
        }

        /// <summary>
        /// Builds the key from the index padded to three digits, so Index 7 looks up "Season007".
        /// </summary>
        public string GetSeasonName(string locale)
        {
            string key = string.Format("Season{0:000}", Index);
            return Localization.Get(locale, key);
        }

        public string GetSeasonWelcome(string locale)
        {
            string key = string.Format("Season{0:000}Welcome", Index);
            return Localization.Get(locale, key);
        }

        /// <summary>
        /// The key joins the tier code and the index padded to three digits, for example
        /// "LeagueG003" for Gold league 3.
        /// </summary>
        public static string GetLeagueName(string locale, RankTier tier, int index)
        {
            string key = string.Format("League{0}{1:000}", SeasonDatabase.GetTierCode(tier), index);
            return Localization.Get(locale, key);
        }

        /// <summary>
        /// A league can exist only if its name key is present in the localisation data.
        /// </summary>
        public static bool CanLeagueBeCreated(RankTier tier, int index)
        {
            string key = string.Format("League{0}{1:000}", SeasonDatabase.GetTierCode(tier), index);
            return Localization.TryGet(key) != null;
        }

        /// <summary>
        /// Verifies that Index fits in the 12-bit season field (below 4096) and that the index
        /// field does not overlap it. Then it fills in missing tiers.
        /// </summary>
        public void Init()
        {
            XDebug.Verify(Index < 1 << LEAGUE_DBID_SEASON_BITS);
            XDebug.Verify(LEAGUE_DBID_INDEX_MASK < (1ul << LEAGUE_DBID_SEASON_SHIFT));

            PostLoadFixup();
        }

        /// <summary>
        /// Makes sure every tier from Bronze up to, but not including, Max has a TierInfo with a
        /// league dictionary that holds at least league 0. It returns true if anything was added,
        /// so the caller knows the object changed and may need to be saved.
        /// </summary>
        public bool PostLoadFixup()
        {
            bool dirty = false;
            if (Tiers == null)
            {
                Tiers = new Dictionary<RankTier, TierInfo>();
                dirty = true;
            }
            for (RankTier tier = RankTier.Bronze; tier < RankTier.Max; tier++)
            {
                if (!Tiers.ContainsKey(tier))
                {
                    Tiers.Add(tier, new TierInfo());
                    dirty = true;
                }
                var tierInfo = Tiers[tier];
                if (tierInfo.Leagues == null)
                {
                    tierInfo.Leagues = new Dictionary<DBID, LeagueDigest>();
                    dirty = true;
                }
                if (tierInfo.Leagues.Count <= 0)
                {
                    // League 0's DBID comes from this season's Index. Index must be set before
                    // this runs, or the default league gets the wrong season bits.
                    var digest = new LeagueDigest(0, GenerateLeagueDbid(tier, 0));
                    tierInfo.Leagues.Add(digest.Dbid, digest);
                    dirty = true;
                }
            }
            return dirty;
        }

        /// <summary>
        /// Decodes the three fields and compares each one. Any set bits in 16–47 are ignored.
        /// </summary>
        public static bool IsValidLeagueDbid(DBID id, int season, RankTier tier, int index)
        {
            if (GetSeasonFromLeagueDbid(id) != season)
                return false;
            if (GetTierFromLeagueDbid(id) != tier)
                return false;
            if (GetIndexFromLeagueDbid(id) != index)
                return false;
            return true;
        }

        /// <summary>
        /// Each part is masked to its field width before shifting, so an out-of-range tier or
        /// season wraps around instead of spilling into a neighbouring field. A league index above
        /// 65535 keeps only its low 16 bits.
        /// </summary>
        public DBID GenerateLeagueDbid(RankTier tier, int leagueIndex)
        {
            return new DBID((((ulong)tier & ((1ul << LEAGUE_DBID_TIER_BITS) - 1)) << LEAGUE_DBID_TIER_SHIFT) |
              (((ulong)Index & ((1ul << LEAGUE_DBID_SEASON_BITS) - 1)) << LEAGUE_DBID_SEASON_SHIFT) |
              ((ulong)leagueIndex & LEAGUE_DBID_INDEX_MASK));
        }

        public static RankTier GetTierFromLeagueDbid(DBID id)
        {
            return (RankTier)((id.value >> LEAGUE_DBID_TIER_SHIFT) & ((1ul << LEAGUE_DBID_TIER_BITS) - 1));
        }

        public static int GetSeasonFromLeagueDbid(DBID id)
        {
            return (int)((id.value >> LEAGUE_DBID_SEASON_SHIFT) & ((1ul << LEAGUE_DBID_SEASON_BITS) - 1));
        }

        public static int GetIndexFromLeagueDbid(DBID id)
        {
            return (int)(id.value & LEAGUE_DBID_INDEX_MASK);
        }

        /// <summary>
        /// Makes a copy with names resolved for the given locale, or left null when locale is null.
        /// Only each league's index and DBID are copied; Count and the persistence sequence number
        /// are not. Null league entries are dropped.
        /// </summary>
        public SeasonInfo Clone(string locale)
        {
            var ret = new SeasonInfo(Index, Dbid, Start, End);
            ret.Name = locale != null ? GetSeasonName(locale) : null;
            ret.Welcome = locale != null ? GetSeasonWelcome(locale) : null;
            ret.Start = Start;
            ret.End = End;
            if (Tiers != null)
            {
                ret.Tiers = new Dictionary<RankTier, TierInfo>();
                foreach (var ii in Tiers)
                {
                    var tierCopy = new TierInfo();
                    if (ii.Value.Leagues != null)
                    {
                        foreach (var league in ii.Value.Leagues)
                        {
                            if (league.Value != null)
                            {
                                var digest = new LeagueDigest(league.Value.Index, league.Value.Dbid);
                                digest.Name = locale != null ? GetLeagueName(locale, ii.Key, digest.Index) : null;
                                tierCopy.Leagues.Add(league.Key, digest);
                            }
                        }
                    }
                    ret.Tiers.Add(ii.Key, tierCopy);
                }
            }
            return ret;
        }

        /// <summary>
        /// Returns null, after a failed verify, when Tiers is missing or has no entry for the tier.
        /// </summary>
        public TierInfo GetTier(RankTier tier)
        {
            if (!XDebug.Verify(Tiers != null))
                return null;
            if (!XDebug.Verify(Tiers.TryGetValue(tier, out var ti) && ti != null))
                return null;
            return ti;
        }

        public LeagueDigest GetLeague(RankTier tier, DBID leagueId)
        {
            var ti = GetTier(tier);
            if (ti == null || ti.Leagues == null)
                return null;
            if (!ti.Leagues.TryGetValue(leagueId, out var lg))
                return null;
            return lg;
        }

        /// <summary>
        /// Searches every tier for the league. When nothing is found it returns null and sets tier
        /// to None.
        /// </summary>
        public LeagueDigest GetLeague(DBID leagueId, out RankTier tier)
        {
            tier = RankTier.None;
            if (!XDebug.Verify(Tiers != null))
                return null;
            foreach (var ii in Tiers)
            {
                if (ii.Value != null && ii.Value.Leagues != null && ii.Value.Leagues.TryGetValue(leagueId, out var li) && li != null)
                {
                    tier = ii.Key;
                    return li;
                }
            }
            return null;
        }

        /// <summary>
        /// Returns the key of the first non-null league the dictionary enumerates, or DBID.Invalid
        /// after a failed verify.
        /// </summary>
        public DBID GetFirstLeagueId(RankTier tier)
        {
            if (!XDebug.Verify(Tiers != null))
                return DBID.Invalid;
            if (!XDebug.Verify(Tiers.TryGetValue(tier, out var ti) && ti != null))
                return DBID.Invalid;
            if (!XDebug.Verify(ti.Leagues != null && ti.Leagues.Count > 0))
                return DBID.Invalid;
            foreach (var ii in ti.Leagues)
            {
                if (XDebug.Verify(ii.Value != null))
                    return ii.Key;
            }
            return DBID.Invalid;
        }

        public class TierInfo
        {
            public Dictionary<DBID, LeagueDigest> Leagues = new Dictionary<DBID, LeagueDigest>();
        }

        public class LeagueDigest
        {
            public int Index;
            public DBID Dbid;
            public string Name;
            /// <summary>
            /// Not set anywhere in this code, and not carried over by Clone.
            /// </summary>
            public int Count;

            private LeagueDigest() { }

            public LeagueDigest(int index, DBID dbid)
            {
                Index = index;
                Dbid = dbid;
            }
        }
    }

    [Serializable]
    public class LeagueInfo : ISequencedPersistenceData, IPersistenceData, IJsonSerializeReceiver
    {
        #region From ISequencedPersistenceData

        public long PersistenceSequenceNumber;

        long ISequencedPersistenceData.PersistenceSequenceNumber { get => PersistenceSequenceNumber; set => PersistenceSequenceNumber = value; }

        #endregion

        public RankTier Tier;
        public int Index;
        public DBID Dbid;
        public DBID Season;
        /// <summary>
        /// Time of the last daily roll of the ladder's Prev history. It starts at MinValue, so the
        /// first UpdateMatch always triggers a roll.
        /// </summary>
        [DoNotTransmit] public DateTime PrevTime;
        [NonSerialized] public string Name;
        /// <summary>
        /// Ladder kept ordered by RP from highest to lowest. ladderLookup indexes the same entry
        /// objects by account id.
        /// </summary>
        public List<LadderEntry> Ladder;
        [NonSerialized] private Dictionary<DBID, LadderEntry> ladderLookup;
        /// <summary>
        /// Newest match first, capped at 200 by AddMatch. matchLookup indexes the same entries by
        /// game id.
        /// </summary>
        public List<RnkMatchEntry> Matches;
        [NonSerialized] private Dictionary<DBID, RnkMatchEntry> matchLookup;

        private LeagueInfo()
        { }

        public LeagueInfo(RankTier tier, int index, DBID dbid)
        {
            Tier = tier;
            Index = index;
            Dbid = dbid;
            Ladder = new List<LadderEntry>();
            Matches = new List<RnkMatchEntry>();
            PrevTime = DateTime.MinValue;
        }

        public void OnBeforeJsonSerialize(Json.OptionFlags flags)
        { }

        /// <summary>
        /// Rebuilds both lookups from the deserialized lists. A repeated account id or game id
        /// makes Dictionary.Add throw. If Season is missing, it is filled from the season index
        /// decoded out of this league's Dbid.
        /// </summary>
        public void OnAfterJsonDeserialize(Json.OptionFlags flags)
        {
            ladderLookup = new Dictionary<DBID, LadderEntry>();
            if (Ladder != null)
            {
                foreach (var ii in Ladder)
                    ladderLookup.Add(ii.CachedPlayerName.AccountId, ii);
            }

            matchLookup = new Dictionary<DBID, RnkMatchEntry>();
            if (Matches != null)
            {
                foreach (var ii in Matches)
                    matchLookup.Add(ii.GameId, ii);
            }

            if (Season == DBID.Invalid)
            {
                var seasonData = MTSingleton<WorldDatabase>.Instance.GetSeasonData(SeasonIndex);
                if (XDebug.Verify(seasonData != null))
                    Season = seasonData.Dbid;
            }
        }

        /// <summary>
        /// Decoded from bits 48–59 of Dbid, not read from Season.
        /// </summary>
        public int SeasonIndex { get => SeasonInfo.GetSeasonFromLeagueDbid(Dbid); }

        #region Fast Index

        private void prepareLadderLookup()
        {
            if (ladderLookup == null)
                ladderLookup = new Dictionary<DBID, LadderEntry>();
        }

        private void prepareMatchLookup()
        {
            if (matchLookup == null)
                matchLookup = new Dictionary<DBID, RnkMatchEntry>();
        }

        #endregion

        /// <summary>
        /// Inserts the entry at its RP position and returns that position. The comparison never
        /// returns zero, so the search never reports a match, and its complement is the insertion
        /// point. New entries go after all entries whose RP is equal or higher.
        /// </summary>
        public int Add(LadderEntry entry)
        {
            XList.GetAndCreateIfNull(ref Ladder);
            int i = Algorithm.BinarySearch(Ladder, entry.RP, (key, ii) => key <= ii.RP ? 1 : -1);
            i = ~i;
            if (XDebug.Verify(i >= 0 && i <= Ladder.Count))
            {
                XDebug.Log("Inserting {0}[{1}] at index {2} in league: {3}[{4}]", entry.CachedPlayerName.Name, entry.CachedPlayerName.AccountId, i, Name, Dbid);
                Ladder.Insert(i, entry);
                prepareLadderLookup();
                ladderLookup.Add(entry.CachedPlayerName.AccountId, entry);
            }
            return i;
        }

        /// <summary>
        /// Keeps at most 200 matches: when full, it drops the oldest from the end, then puts the
        /// new match at the front. For each non-mob player already on the ladder, it refreshes the
        /// picture and name and moves Last forward, but never back.
        /// </summary>
        public void AddMatch(ILog Log, RnkMatchEntry match, DateTime time)
        {
            if (!XDebug.Verify(match != null))
                return;
            if (Matches == null)
                Matches = new List<RnkMatchEntry>();
            prepareMatchLookup();
            if (Matches.Count >= 200)
            {
                var end = Matches[Matches.Count - 1];
                Matches.RemoveAt(Matches.Count - 1);
                matchLookup.Remove(end.GameId);
            }
            Matches.Insert(0, match);
            // Dictionary.Add throws if this game id is already recorded.
            matchLookup.Add(match.GameId, match);
            if (XDebug.Verify(Ladder != null))
            {
                foreach (var ii in match.Players)
                {
                    var pe = ii;
                    if (pe.IsMob)
                        continue;
                    var ladderent = FindLadderEntry(pe.CachedPlayerName.AccountId);
                    if (ladderent != null)
                    {
                        ladderent.Pic = pe.Pic;
                        ladderent.CachedPlayerName.Name = pe.CachedPlayerName.Name;
                        if (ladderent.Last < time) ladderent.Last = time;
                    }
                }
            }
        }

        /// <summary>
        /// Returns null, with a failed verify, until the lookup exists, which happens after
        /// deserialization or the first Add.
        /// </summary>
        public LadderEntry FindLadderEntry(DBID id)
        {
            if (!XDebug.Verify(ladderLookup != null))
                return null;
            ladderLookup.TryGetValue(id, out var ret);
            return ret;
        }

        public RnkMatchEntry FindMatchEntry(DBID gameId)
        {
            if (!XDebug.Verify(matchLookup != null))
                return null;
            matchLookup.TryGetValue(gameId, out var ret);
            return ret;
        }

        /// <summary>
        /// Applies a finished Versus game to a match recorded earlier. It returns false if the
        /// match is no longer in the recent list, is not live, or if the result lacks player 0.
        /// Player 1 is optional.
        /// </summary>
        public bool UpdateMatch(ILog Log, GameResult gameResult, DateTime time)
        {
            if (!Log.Verify(gameResult != null && gameResult.MatchType == MatchType.Versus && gameResult.Players != null && gameResult.Players.Count > 0))
                return false;
            var match = FindMatchEntry(gameResult.GameId);
            if (match == null)
                return false;                               // can be from an older league

            if (!match.IsLive)
                return false;                               // can be from an older run

            var p0 = gameResult.Players.Find(ii => ii.AccountId == match.Players[0].CachedPlayerName.AccountId);

            if (!XDebug.Verify(p0 != null))
                return false;                               // need entry 0 in result

            var p1 = match.Players.Length > 1 ? gameResult.Players.Find(ii => ii.AccountId == match.Players[1].CachedPlayerName.AccountId) : null;

            var le0 = FindLadderEntry(p0.AccountId);

            var le1 = p1 != null ? FindLadderEntry(p1.AccountId) : null;

            int delta0 = 0, new0 = 0;
            // The RP reward carries the change in iValue and the new total in jValue.
            if (p0.Rewards != null && p0.Rewards.rewards != null)
            {
                var rofrp = p0.Rewards.rewards.Find(ii => ii.type == Rewards.Type.RP);
                if (rofrp != null)
                {
                    delta0 = rofrp.value.iValue;
                    new0 = rofrp.value.jValue;
                }
            }
            int delta1 = 0, new1 = 0;
            if (p1 != null && p1.Rewards != null && p1.Rewards.rewards != null)
            {
                var rofrp = p1.Rewards.rewards.Find(ii => ii.type == Rewards.Type.RP);
                if (rofrp != null)
                {
                    delta1 = rofrp.value.iValue;
                    new1 = rofrp.value.jValue;
                }
            }

            // Result is from player 0's side: player 0's RP change, otherwise player 1's change
            // negated, otherwise ±10000 for a plain win or loss. If none of these apply, Result is
            // left as it was.
            if (delta0 != 0)
                match.Result = delta0;                  // Delta
            else if (delta1 != 0)
                match.Result = -delta1;                 // Delta
            else if (p0.IsWinner)
                match.Result = 10000;
            else if (p0.IsLoser)
                match.Result = -10000;

            match.Time = time;

            // The non-short-circuit `|` makes both entries update. The ladder is re-sorted only
            // when at least one entry was updated; an insertion sort suits a list that is already
            // nearly in order.
            if (updateLadderEntry(le0, p0, delta0, new0, time) | updateLadderEntry(le1, p1, delta1, new1, time))
            {
                Algorithm.InsertionSort(Ladder, (a, b) => a.RP < b.RP ? 1 : a.RP > b.RP ? -1 : 0);
            }
            // Rolls the history at most once per 24 hours of game time, measured from the last
            // roll.
            if ((time - PrevTime).TotalHours >= 24.0)
                updatePrev(time);
            return true;
        }

        /// <summary>
        /// Shifts each entry's Prev left by 16 bits and stores RP/10, clamped to 0..65535, in the
        /// low half, so Prev holds the last two daily snapshots. For example, RP 1234 stores 123;
        /// after the next roll with RP 1500, Prev is (123&lt;&lt;16)|150 and PrevRP reads 1230.
        /// </summary>
        private void updatePrev(DateTime time)
        {
            foreach (var ii in Ladder)
            {
                ii.Prev <<= 16;
                ii.Prev |= (XMath.Clamp((uint)(XMath.Max(ii.RP, 0) / 10), 0u, 65535u) & 0xffffu);
            }
            PrevTime = time;
        }

        /// <summary>
        /// RP and Peak change only when the RP delta is nonzero. Win, loss and tie counts and the
        /// streak change only for ranked play. Last is always set. It returns true whenever both
        /// the entry and the player exist, even if nothing else changed.
        /// </summary>
        private bool updateLadderEntry(LadderEntry ladderEntry, GameResultPlayer player, int rpdelta, int newrp, DateTime time)
        {
            if (ladderEntry == null || player == null)
                return false;

            if (rpdelta != 0)
            {
                ladderEntry.RP = newrp;
                ladderEntry.Peak = XMath.Max(ladderEntry.Peak, newrp);
            }
            if (player.MatchType == MatchType.Ranked)
            {
                if (player.IsWinner)
                {
                    ladderEntry.W++;
                    // S counts the current streak: positive for consecutive wins, negative for
                    // consecutive losses. A win after losses restarts it at 1; a tie leaves it
                    // alone.
                    ladderEntry.S = ladderEntry.S > 0 ? ladderEntry.S + 1 : 1;
                }
                else if (player.IsLoser)
                {
                    ladderEntry.L++;
                    ladderEntry.S = ladderEntry.S < 0 ? ladderEntry.S - 1 : -1;
                }
                else
                    ladderEntry.T++;
            }
            ladderEntry.Last = time;
            return true;
        }

        public class LadderEntry
        {
            public CachedPlayerName CachedPlayerName;
            public GUID Pic;
            public int RP;
            public int Peak;
            public int W;
            public int L;
            public int T;
            public int S;
            public uint Prev;
            public DateTime Last;

            private LadderEntry()
            {}

            public LadderEntry(DBID accountId, GUID pic, string name, int rp)
            {
                CachedPlayerName.AccountId = accountId;
                CachedPlayerName.Name = name;
                Pic = pic;
                RP = rp;
                Peak = rp;
                Prev = 0;
                Last = DateTime.UtcNow;
            }

            /// <summary>
            /// Reads the older snapshot (high 16 bits) back in RP units; resolution is lost, since
            /// snapshots store RP/10.
            /// </summary>
            public int PrevRP
            {
                get => (int)(Prev >> 16) * 10;
            }
        }
    }
}
