/*
 * Tracks a player's ranked standing per season and turns match results into rank-point (RP) and
 * MMR changes. Ranking keeps one node per season with the newest at index 0, and most
 * current-season queries read only that first node. RP maps to a tier value of 1 to 5, one per
 * 10000 points, and to a level of 1 to 10, one per 1000 points inside the tier. Ranked works out a
 * signed RP delta from the outcome and the opponent's strength in GetRpReward or
 * getRpRewardChampions. getRpRewards then applies tier and level floors and adds tier-up rewards,
 * while GetMmrReward scales MMR changes on its own path.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using BrisaTec;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
    /// <summary>
    /// Seasonal rank record for one player. Data holds season nodes, newest first, and MMR is kept
    /// alongside them.
    /// </summary>
    [Serializable]
    public class Ranking
    {
        /// <summary>
        /// Standing within one season: league, current and highest RP, win/loss/tie counts and
        /// whether the final rewards were claimed.
        /// </summary>
        public class Node
        {
            /// <summary>
            /// Outside code cannot call this constructor; the public constructors are the ways to
            /// build a node.
            /// </summary>
            private Node()
            {

            }

            /// <summary>
            /// Starts a season with RPgc and W/L/T at zero and rewards unclaimed. LeagueName stays
            /// null here; JoinLeague sets it after construction.
            /// </summary>
            public Node(int season, DBID league, int rp, int highestRP)
            {
                Season = season;
                League = league;
                RP = rp;
                RPgc = 0;
                HighestRP = highestRP;
                W = 0;
                L = 0;
                T = 0;
                CollectedRewards = false;
            }

            /// <summary>
            /// Field-by-field copy used by Clone, so the cloned nodes can change without touching
            /// the source.
            /// </summary>
            public Node(Node other)
            {
                Season = other.Season;
                League = other.League;
                LeagueName = other.LeagueName;
                RP = other.RP;
                RPgc = other.RPgc;
                HighestRP = other.HighestRP;
                W = other.W;
                L = other.L;
                T = other.T;
                CollectedRewards = other.CollectedRewards;
            }

            public int Season;
            public DBID League;
            /// <summary>
            /// GetLeagueName uses this only as a fallback after the season-info lookup fails.
            /// </summary>
            [DoNotTransmit]
            public string LeagueName;
            public int RP;
            /// <summary>
            /// Reported by GetLatestInfo. Both JoinLeague branches reset it to zero.
            /// </summary>
            public int RPgc;
            /// <summary>
            /// When the same season is joined again, JoinLeague keeps the larger of this and the
            /// new RP.
            /// </summary>
            public int HighestRP;
            /// <summary>
            /// Win, loss and tie counts, shown as "W-L-T" by GetRecordText.
            /// </summary>
            public int W, L, T;
            /// <summary>
            /// Set by TryClaimFinalSeasonRewards; while it is true, a second claim for the season
            /// is refused.
            /// </summary>
            public bool CollectedRewards;
        }

        /// <summary>
        /// Ordered newest season first because JoinLeague inserts new seasons at index 0.
        /// HasRanking, GetLeague and the display helpers depend on that order.
        /// </summary>
        public List<Node> Data;
        public int MMR;

        /// <summary>
        /// Deep copy. A null Data stays null in the clone, and an empty list stays empty.
        /// </summary>
        public Ranking Clone()
        {
            Ranking clone = new Ranking();
            if (Data != null)
            {
                clone.Data = new List<Node>(Data.Count);
                foreach (Node item in Data)
                    clone.Data.Add(new Node(item));
            }

            clone.MMR = MMR;

            return clone;
        }

        /// <summary>
        /// True only when the newest node belongs to currentSeason. Older entries for that season
        /// are not searched, and a negative season never matches.
        /// </summary>
        public bool HasRanking(int currentSeason)
        {
            return Data != null && Data.Count > 0 && currentSeason >= 0 && Data[0].Season == currentSeason;
        }

        /// <summary>
        /// Null-safe form: a missing Ranking counts as unranked.
        /// </summary>
        public static bool HasRanking(Ranking ranking, int currentSeason)
        {
            return ranking != null && ranking.HasRanking(currentSeason);
        }

        /// <summary>
        /// Reads the newest node whatever its season. With no data it reports season -1,
        /// DBID.Invalid and zero points.
        /// </summary>
        public void GetLatestInfo(out int seasonIndex, out DBID leagueId, out int rp, out int rpgc)
        {
            if (Data == null || Data.Count == 0)
            {
                seasonIndex = -1;
                leagueId = DBID.Invalid;
                rp = 0;
                rpgc = 0;
            }
            else
            {
                seasonIndex = Data[0].Season;
                leagueId = Data[0].League;
                rp = Data[0].RP;
                rpgc = Data[0].RPgc;
            }
        }

        /// <summary>
        /// RP of the newest node, or 0 when there is no data. The season is not checked.
        /// </summary>
        public int LatestRP
        {
            get
            {
                if (Data == null || Data.Count == 0)
                    return 0;
                return Data[0].RP;
            }
        }

        /// <summary>
        /// Integer division gives one tier per 10000 RP, e.g. 23500 -&gt; 2 + 1 = 3. The clamp caps
        /// everything from 40000 up at 5, and any negative RP lands at 1.
        /// </summary>
        public static RankTier GetRankTierFromRP(int rp)
        {
            return (RankTier)XMath.Clamp(rp / 10000 + 1, 1, 5);
        }

        // [1,10]
        public static int GetRankLevelFromRP(int rp)
        {
            // When the tier is Champion the level is fixed at 1. Otherwise the thousands digit
            // inside the tier picks the level, e.g. 23500 -> 3500 / 1000 + 1 = 4. Clamping to
            // 0..49999 puts negative RP at level 1.
            RankTier tier = Ranking.GetRankTierFromRP(rp);
            if (tier == RankTier.Champion)
            {
                return 1;
            }

            rp = XMath.Clamp(rp, 0, 49999);
            return XMath.Clamp(rp % 10000 / 1000 + 1, 1, 10);
        }

        public static RankTier ConvertMmrToRankTier(int mmr)
        {
            // Index 0 of the threshold table is never compared. The first later threshold above
            // mmr picks the tier by its index, and an mmr at or past every threshold yields
            // Mythril.
            for (int ii = 1; ii < Globals.MmrToRankTier.Length; ++ii)
            {
                if (mmr < Globals.MmrToRankTier[ii])
                {
                    return (RankTier)ii;
                }
            }

            return RankTier.Mythril;
        }


        // returns [0,10]
        public int GetRankLevel(int currentSeason)
        {
            // Has no top-tier case, unlike GetRankLevelFromRP. For example, 45000 gives 45 % 10 +
            // 1 = 6. Unranked or negative RP gives 0, and 50000 or more gives 10.
            if (!HasRanking(currentSeason))
                return 0;

            int rp = Data[0].RP;
            if (rp < 0)
            {
                return 0;
            }
            else if (rp >= 50000)
            {
                return 10;
            }

            return XMath.Clamp(rp / 1000 % 10 + 1, 1, 10);
        }

        public static string GetTierName(RankTier tier)
        {
            // The localization key is built from the tier's numeric value.
            return Localization.Get(String.Format("RankedTier{0}", (int)tier));
        }

        public RankTier GetRankTier(int currentSeason)
        {
            if (Data == null)
                return RankTier.None;


            // Searches every node rather than only the newest. This lets past seasons resolve,
            // which TryClaimFinalSeasonRewards depends on.
            foreach (Node item in Data)
            {
                if (item.Season == currentSeason)
                {
                    return GetRankTierFromRP(item.RP);
                }
            }
            return RankTier.None;
        }

        public static RankTier GetRankTier(Ranking ranking, int currentSeason)
        {
            if (ranking == null)
                return RankTier.None;
            return ranking.GetRankTier(currentSeason);
        }

        public static string GetRankPointsShort(Ranking ranking, int currentSeason)
        {
            // Current-season points of "0" cover both a missing ranking and a stale newest node.
            if (ranking == null || ranking.HasRanking(currentSeason) == false)
                return "0";

            return GetRankPointsShort(ranking.Data[0].RP);
        }

        public static string GetRankPointsShort(int rp)
        {
            // Top-tier points count up from 40000 with one implied decimal, e.g. 41234 -> 1234 ->
            // "123.4". RP below 40000 after the subtraction shows as "0.0".
            if ((int)Ranking.GetRankTierFromRP(rp) >= (int)RankTier.Champion)
            {
                int rp2 = XMath.Max(rp - 40000, 0);
                return string.Format("{0}.{1}", rp2 / 10, rp2 % 10);
            }

            // Below the top tier, only the remainder inside the current 1000-point level is shown,
            // e.g. 23456 -> 456 -> "45.6". Negative RP shows "0.0".
            rp = XMath.Max(rp, 0);
            int rpDigits = rp % 1000;
            return string.Format("{0}.{1}", rpDigits / 10, rpDigits % 10);
        }

        public static string GetRecordText(Ranking ranking, int currentSeason)
        {
            if (ranking == null || ranking.HasRanking(currentSeason) == false)
                return Localization.Get("norecord");

            return string.Format("{0}-{1}-{2}", ranking.Data[0].W, ranking.Data[0].L, ranking.Data[0].T);
        }

        public static string GetRankCode(RankTier tier, int level)
        {
            string str = Localization.Get(string.Format("RankCode{0}", (int)tier));
            // Tiers above Mythril get the bare code with no level.
            if ((int)tier > (int)RankTier.Mythril)
                return str;
            return Localization.GetFormatted("RankFmt", new object[] { str, level });
        }

        public static string GetLongRankCode(int rp)
        {
            // Same rule as GetRankCode, but the level comes from RP through GetRankLevelFromRP.
            // Tiers above Mythril use the "RankedTier5" key instead of a code.
            RankTier tier = GetRankTierFromRP(rp);
            if (tier > RankTier.Mythril)
                return Localization.Get("RankedTier5");
            string str = Localization.Get(String.Format("RankCode{0}", (int)tier));
            int level = GetRankLevelFromRP(rp);
            return Localization.GetFormatted("RankFmt", new object[] { str, level });
        }

        public static RankTier GetRankTier(string rank)
        {
            if (String.IsNullOrEmpty(rank))
                return RankTier.None;
            // Only the first character decides the tier, so any string starting with 'G' counts as
            // Gold. Other letters, and lowercase ones, give None.
            switch (rank[0])
            {
                case 'B': return RankTier.Bronze;
                case 'S': return RankTier.Silver;
                case 'G': return RankTier.Gold;
                case 'M': return RankTier.Mythril;
            }
            return RankTier.None;
        }

        public string GetRankCode(int currentSeason)
        {
            if (!HasRanking(currentSeason))
                return "";
            // The level comes from GetRankLevel and the tier from GetRankTier, so both read the
            // current season's RP.
            int level = GetRankLevel(currentSeason);

            return GetRankCode(GetRankTier(currentSeason), level);
        }

        public static Color GetRankColor(RankTier tier)
        {
            // Any tier outside the configured color array falls back to white instead of throwing.
            if (!XDebug.Verify(
                GameDatabase.UiData.RankTextColor != null && tier >= 0 && tier < (RankTier)GameDatabase.UiData.RankTextColor.Length))
            {
                return Color.white;
            }

            return GameDatabase.UiData.RankTextColor[(int)tier];
        }

        public DBID GetLeague(int currentSeason)
        {
            // The league is read only when the newest node is the current season's.
            if (!HasRanking(currentSeason))
                return DBID.Invalid;

            return Data[0].League;
        }

        public RankTier GetLeagueTier(int currentSeason)
        {
            DBID leagueId = GetLeague(currentSeason);
            if (leagueId == DBID.Invalid)
                return RankTier.None;
            // The tier comes from the league id through SeasonInfo, not from RP, so it can differ
            // from GetRankTier.
            return SeasonInfo.GetTierFromLeagueDbid(leagueId);
        }

        public static RankTier GetLeagueTier(Ranking ranking, int currentSeason)
        {
            if (ranking == null)
                return RankTier.None;
            return ranking.GetLeagueTier(currentSeason);
        }

        public string GetLeagueName(SeasonInfo seasonInfo, int currentSeason)
        {
            // Lookup order: season info's league names first, then the node's stored LeagueName,
            // then "?". Being unranked this season short-circuits to the localized "unranked".
            DBID leagueID = GetLeague(currentSeason);
            if (leagueID == DBID.Invalid)
                return Localization.Get("unranked");

            if (seasonInfo != null)
            {
                if (XDebug.Verify(seasonInfo.Tiers != null))
                {
                    // The first tier whose league dictionary holds the id supplies the name.
                    foreach (SeasonInfo.TierInfo tierInfo in seasonInfo.Tiers.Values)
                    {
                        SeasonInfo.LeagueDigest leagueDigest;
                        if (tierInfo != null && tierInfo.Leagues != null && tierInfo.Leagues.TryGetValue(leagueID, out leagueDigest))
                            return leagueDigest.Name;
                    }
                }
            }
            // The stored name is read from the newest node, which GetLeague already tied to the
            // current season.
            if (Data != null && Data.Count > 0 && Data[0].LeagueName != null)
                return Data[0].LeagueName;

            return "?";
        }

        public void JoinLeague(int seasonIndex, DBID leagueId, string leagueName, int rp)
        {
            // A null list is created here, so JoinLeague works on a freshly deserialized or new
            // Ranking.
            if (Data == null)
                Data = new List<Node>();

            // A new season is pushed to the front, keeping the newest-first order. Rejoining the
            // same season replaces node 0 in place.
            if (Data.Count == 0 || Data[0].Season != seasonIndex)
            {
                Data.Insert(0, new Node(seasonIndex, leagueId, rp, rp));
            }
            else
            {
                // Only HighestRP survives the replacement. W/L/T, RPgc and CollectedRewards start
                // fresh, e.g. a previous HighestRP of 12000 with rp 9000 keeps 12000.
                Data[0] = new Node(seasonIndex, leagueId, rp, Math.Max(Data[0].HighestRP, rp));
            }

            // Set after construction because neither Node constructor takes a name.
            Data[0].LeagueName = leagueName;
        }

        public static Rewards GetFinalSeasonRewards(int season, RankTier tier)
        {
            SeasonData sd = MTSingleton<WorldDatabase>.Instance.GetSeasonData(season);

            // Tier values start at 1 while FinalRewards is zero-based, so tier 3 reads index 2. A
            // None tier gives -1 and returns null.
            int tierIndex = (int)tier - 1;
            if (sd != null &&
                sd.FinalRewards != null &&
                tierIndex >= 0 &&
                tierIndex < sd.FinalRewards.Length)
            {
                return sd.FinalRewards[tierIndex];
            }

            return null;
        }

        /// <summary>
        /// Grants a season's end rewards at most once per season node. Every failure returns None
        /// with a client key and a log line and leaves the node unchanged.
        /// </summary>
        public PersistenceTableAsFlags TryClaimFinalSeasonRewards(
            IRng rng,
            IServerSettings serverSettings,
            IPlayerData playerData,
            int season,
            SRewardsController rewardsController,
            ref List<NetMessage> updateMessages,
            out Rewards rewards, out string clientErrorKey, out string errorLog)
        {
            // The checks run in a fixed order: controller, tier, configured rewards, season node,
            // already claimed. The first failing check decides the error.
            if (!XDebug.Verify(rewardsController != null))
            {
                rewards = null;
                clientErrorKey = "InternalError";
                errorLog = $"Null rewards controller in TryClaimFinalSeasonRewards: {season} on account: {playerData.AccountId}";
                return PersistenceTableAsFlags.None;
            }

            // GetRankTier scans all nodes, so a finished season can still be claimed after a newer
            // season was joined.
            RankTier tier = GetRankTier(season);
            if (tier == RankTier.None)
            {
                rewards = null;
                clientErrorKey = "InternalError";
                errorLog = $"Invalid rank tier in TryClaimFinalSeasonRewards: {season} on account: {playerData.AccountId}";
                return PersistenceTableAsFlags.None;
            }

            Rewards seasonRewards = Ranking.GetFinalSeasonRewards(season, tier);
            if (seasonRewards == null || seasonRewards.Empty)
            {
                rewards = null;
                clientErrorKey = "InternalError";
                errorLog = $"Invalid season rewards in TryClaimFinalSeasonRewards: {season} on account: {playerData.AccountId}";
                return PersistenceTableAsFlags.None;
            }

            // Finds the season's node by season number, not by position, for the same reason.
            Node data = Data?.Find(node => node.Season == season);
            if (data == null)
            {
                rewards = null;
                clientErrorKey = "InternalError";
                errorLog = $"Invalid player ranking in TryClaimFinalSeasonRewards: {season} on account: {playerData.AccountId}";
                return PersistenceTableAsFlags.None;
            }

            if (data.CollectedRewards)
            {
                rewards = null;
                clientErrorKey = "ErrorAlreadyClaimed";
                errorLog = $"Already claimed rewards in TryClaimFinalSeasonRewards: {season} on account: {playerData.AccountId}";
                return PersistenceTableAsFlags.None;
            }

            // The configured rewards are merged into a fresh Rewards object, so the season data
            // entry is not altered.
            rewards = new Rewards();
            rewards.Merge(rng, serverSettings, playerData, seasonRewards);
            clientErrorKey = null;
            errorLog = null;
            // The node is marked claimed before the rewards are applied, so a repeat call fails
            // with ErrorAlreadyClaimed.
            data.CollectedRewards = true;

            // The Player flag is always included because CollectedRewards changed. The controller
            // adds the flags for whatever the rewards themselves touched.
            return PersistenceTableAsFlags.Player | rewardsController.Apply(rewards, ref updateMessages, MatchType.None, $"SeasonRewards_{season}");
        }
    }


    /// <summary>
    /// Reward rules for ranked matches: RP changes per match, an RP variant for the top tier, and
    /// MMR changes.
    /// </summary>
    public class Ranked : BaseGameMode
    {
        public const int NumTiers = 5;
        /// <summary>
        /// Equals 6, one past the tier count.
        /// </summary>
        public const int Last = Ranked.NumTiers + 1;
        /// <summary>
        /// The same 40000 offset that GetRankPointsShort subtracts for the top tier. It is also
        /// where GetRankTierFromRP reaches its cap of 5.
        /// </summary>
        public const int ChampionsMin = 40000;

        /// <summary>
        /// Accepts tiers from just above None up to and including Champion.
        /// </summary>
        public static bool IsValidTier(RankTier tier) { return tier > RankTier.None && tier < (RankTier.Champion + 1); }

        /// <summary>
        /// Declared new static, so it hides the base method rather than overriding it. It passes
        /// the "Ranked" label and a 1.0 multiplier to the shared standard-reward builder.
        /// </summary>
        public new static Rewards GetRewards(IRng rng, GameSetup gameSetup, IServerSettings serverSettings, IPlayerData playerData, GameResult gameResult)
        {
            return BaseGameMode.GetStandardRewards(
                rng,
                gameSetup,
                serverSettings,
                playerData,
                gameResult,
                "Ranked",
                1.0f,
                true, true, true,
                true, false, true, true);
        }

        /// <summary>
        /// Returns null when no RP change applies. Otherwise the delta, computed ten times finer
        /// than the settings' units, is passed to getRpRewards.
        /// </summary>
        public static Rewards GetRpReward(IRng rng, IServerSettings serverSettings, SGame sgame, SPlayer splayer)
        {
            if (!XDebug.Verify(serverSettings != null))
            {
                return null;
            }

            // Negative RP is treated as having no ranked standing to update.
            if (splayer.SetupData.MatchType != MatchType.Ranked ||
                 splayer.SetupData.RP < 0)
                return null;

            GameSettings gameSettings = serverSettings.GameSettings;
            if (!XDebug.Verify(gameSettings != null))
            {
                return null;
            }

            // GetOppositePlayer below assumes exactly two players.
            if (!XDebug.Verify(sgame.players.Count == 2))
            {
                return null;
            }

            SeasonData currentSeasonData = MTSingleton<WorldDatabase>.Instance.GetCurrentSeasonData();
            if (!XDebug.Verify(currentSeasonData != null))
            {
                return null;
            }

            int season = currentSeasonData.Index;

            SPlayer otherPlayer = sgame.GetOppositePlayer(splayer.Index);
            bool win = splayer.IsWinner;
            bool loss = splayer.IsLoser;
            int rp = splayer.SetupData.RP;

            RankTier rankTier = Ranking.GetRankTierFromRP(rp);
            // The tier indexes the per-tier setting arrays. The clamp keeps it in 0..5.
            int iTier = XMath.Clamp((int)rankTier, 0, Ranked.NumTiers);

            // A valid mob GUID on the opponent marks an AI match. Tiers not allowed to face AI get
            // no RP.
            bool vsAI = otherPlayer.SetupData.mobGuid != GUID.Invalid;
            if (vsAI && !gameSettings.RankedCanMatchVsAi[(int)rankTier])
                return null;

            int deltaPoints = 0;
            if (vsAI)
            {
                // Against AI, a win or loss uses the fixed VsAi values, and a draw earns half the
                // win value, e.g. 20 -> 200 / 2 = 100.
                if (win)
                {
                    deltaPoints = serverSettings.RankedRewardWinVsAi[iTier] * 10;
                }
                else if (loss)
                {
                    deltaPoints = serverSettings.RankedRewardLossVsAi[iTier] * 10;
                }
                else
                {
                    deltaPoints = serverSettings.RankedRewardWinVsAi[iTier] * 10 / 2;
                }
            }
            else
            {
                int diff;
                int fraction = 0;
                int otherRp = otherPlayer.SetupData.RP;
                // When the opponent has RP, the strength gap is measured in RP. Otherwise MMR is
                // used with its own unscaled settings.
                if (otherRp >= 0)
                {
                    {
                        int diffPrecise = (rp - otherRp);
                        // Gaps up to n count as even. Beyond n, fraction is the percentage of the
                        // way to the tier's limit. For example, RankedEven 50 and RankedLimitRP
                        // 150 give n = 500 and d = 1000. A gap of 1000 then gives diff 1 and
                        // fraction 50.
                        int n = serverSettings.RankedEven * 10;
                        // The Math.Max keeps d at least 1, so the divisions below never divide by
                        // zero even when the limit is not above the even band.
                        int d = Math.Max(serverSettings.RankedLimitRP[iTier] * 10 - n, 1);
                        if (diffPrecise > n)
                        {
                            diff = 1;
                            fraction = (XMath.Clamp(diffPrecise - n, 0, d)) * 100 / d;
                        }
                        else if (diffPrecise < -n)
                        {
                            diff = -1;
                            fraction = (XMath.Clamp(-diffPrecise - n, 0, d)) * 100 / d;
                        }
                        else
                            diff = 0;
                    }
                }
                else
                {
                    int mmr = splayer.SetupData.MMR;
                    int otherMmr = otherPlayer.SetupData.MMR;
                    {
                        int diffPrecise = (mmr - otherMmr);
                        // Same banding as the RP case, but MmrEven and RankedLimitMMR are used
                        // without the *10 scaling.
                        int n = serverSettings.MmrEven;
                        int d = Math.Max(serverSettings.RankedLimitMMR[iTier] - n, 1);
                        if (diffPrecise > n)
                        {
                            diff = 1;
                            fraction = (XMath.Clamp(diffPrecise - n, 0, d)) * 100 / d;
                        }
                        else if (diffPrecise < -n)
                        {
                            diff = -1;
                            fraction = (XMath.Clamp(-diffPrecise - n, 0, d)) * 100 / d;
                        }
                        else
                            diff = 0;
                    }
                }

                // Stronger player: the amount slides from the even value toward the vs-lower value
                // as fraction grows. For example, WinVsEven 20 and WinVsLower 10 give diff10 =
                // 100, and fraction 50 gives 200 - 50 = 150.
                if (diff > 0)
                {
                    if (!loss)
                    {
                        int diff10 = (serverSettings.RankedRewardWinVsEven[iTier] - serverSettings.RankedRewardWinVsLower[iTier]) * 10;
                        XDebug.Verify(diff10 >= 0);
                        deltaPoints = serverSettings.RankedRewardWinVsEven[iTier] * 10 - diff10 * fraction / 100;
                        // A draw falls into the !loss branch and gets half of the win amount.
                        if (!win)
                            deltaPoints /= 2;
                    }
                    else
                    {
                        int diff10 = (serverSettings.RankedRewardLossVsEven[iTier] - serverSettings.RankedRewardLossVsLower[iTier]) * 10;
                        XDebug.Verify(diff10 >= 0);
                        deltaPoints = serverSettings.RankedRewardLossVsEven[iTier] * 10 - diff10 * fraction / 100;
                    }
                }
                else if (diff < 0)
                {
                    // Weaker player: the amount slides from the even value toward the vs-higher
                    // value, added rather than subtracted.
                    if (!loss)
                    {
                        int diff10 = (serverSettings.RankedRewardWinVsHigher[iTier] - serverSettings.RankedRewardWinVsEven[iTier]) * 10;
                        XDebug.Verify(diff10 >= 0);
                        deltaPoints = serverSettings.RankedRewardWinVsEven[iTier] * 10 + diff10 * fraction / 100;
                        if (!win)
                            deltaPoints /= 2;
                    }
                    else
                    {
                        int diff10 = (serverSettings.RankedRewardLossVsHigher[iTier] - serverSettings.RankedRewardLossVsEven[iTier]) * 10;
                        XDebug.Verify(diff10 >= 0);
                        deltaPoints = serverSettings.RankedRewardLossVsEven[iTier] * 10 + diff10 * fraction / 100;
                    }
                }
                else
                {
                    // Inside the even band the plain even values apply, again halved for draws.
                    if (!loss)
                    {
                        deltaPoints = serverSettings.RankedRewardWinVsEven[iTier] * 10;
                        if (!win)
                            deltaPoints /= 2;
                    }
                    else
                    {
                        deltaPoints = serverSettings.RankedRewardLossVsEven[iTier] * 10;
                    }
                }
            }

            // Floors, level rules and tier-up rewards are applied to the raw delta there.
            return getRpRewards(rng, serverSettings, season, rp, rankTier, deltaPoints);
        }

        /// <summary>
        /// Top-tier RP change from the RP gap alone, on a 0..100 scale. It returns null when the
        /// result rounds to zero, and for draws.
        /// </summary>
        public static Rewards getRpRewardChampions(IRng rng, IServerSettings serverSettings, int season, SGame sgame, SPlayer splayer, int rp1,
            RankTier tier1, SPlayer otherPlayer)
        {
            if (serverSettings == null || splayer == null || otherPlayer == null)
            {
                return null;
            }

            bool win = splayer.IsWinner;
            bool loss = splayer.IsLoser;

            const int fFactor = 100;

            int rp2 = otherPlayer.SetupData.RP;
            int fraction = 0;
            if (win)
            {
                // A win only counts when the opponent has at least 38000 RP.
                if (rp2 < 38000)
                    return null;
                // The clamped gap plus 1000 maps to 1..2000, then to 0..100. For example, equal RP
                // gives 1000 * 100 / 2000 = 50, and beating someone 999 lower gives 100 / 2000 =
                // 0.
                fraction = ((XMath.Clamp(rp2 - rp1, -999, 1000) + 1000) * (1 * fFactor)) / 2000;
            }
            else if (loss)
            {
                // Mirror of the win formula with the gap reversed, so a higher-rated loser loses
                // more. Equal RP gives -50, and being 1000 ahead gives -100.
                fraction = -((XMath.Clamp(rp1 - rp2, -999, 1000) + 1000) * (1 * fFactor)) / 2000;
            }
            else
            {
                fraction = 0;
            }

            // A zero result means no reward object is produced at all.
            if (fraction == 0)
                return null;

            return Ranked.getRpRewards(rng, serverSettings, season, rp1, tier1, fraction);
        }

        /// <summary>
        /// Applies deltaRP to rp1 and builds the reward. Two rules apply: a result can never drop
        /// below the start of tier1, and a tier with RankedFloor set cannot drop below the start of
        /// the current level once in a row. Crossing into a higher tier adds that tier's season
        /// rewards.
        /// </summary>
        public static Rewards getRpRewards(IRng rng, IServerSettings serverSettings, int season, int rp1, RankTier tier1, int deltaRP)
        {
            if (serverSettings == null)
                return null;

            GameSettings gameSettings = serverSettings.GameSettings;
            if (gameSettings == null)
                return null;


            // floor
            int rp1MinWithinTier = ((int)tier1 - 1) * 10 * 100 * 10;
            // The tier minimum is (tier - 1) * 10000. For tier 3 that is 20000, so rp1 20300 with
            // delta -500 becomes -300 and lands on exactly 20000.
            if ((rp1 + deltaRP) < rp1MinWithinTier)
                deltaRP = rp1MinWithinTier - rp1;
            // Indexed by the tier's numeric value, so the array must cover values up to 5.
            bool floor = gameSettings.RankedFloor[(int)tier1];
            const int rpPerLevel = 1000;
            if (floor)
            {
                // rp1 could have been just below a level (a parent of this level)
                // in which case we crossed a threshold downwards and the level should not be floored
                int m = rp1 / rpPerLevel * rpPerLevel;
                // The level floor only holds when rp1 sits inside a level, not exactly on its
                // start. For example, 23400 - 600 stops at 23000. A further loss from exactly
                // 23000 then passes through, so one floored loss is absorbed and the next one
                // drops a level.
                if ((m < rp1) && (rp1 + deltaRP) < m)
                {
                    deltaRP = m - rp1;
                }
            }

            if (deltaRP > 0) // floor
            {
                int rp2 = rp1 + deltaRP;
                RankTier tier2 = Ranking.GetRankTierFromRP(rp2);
                bool floor2 = gameSettings.RankedFloor[(int)tier2];
                if (floor)
                {
                    int m = rp2 / rpPerLevel * rpPerLevel;
                    // A gain that lands exactly on a level start gets one extra point, e.g. 22900
                    // + 100 -> 23001. That keeps the new level's floor in force on the next loss.
                    if (deltaRP > 0 && rp2 == m)
                    {
                        deltaRP++;
                    }
                }
            }

            Rewards rewards = new Rewards();

            // The reward records both the delta and the resulting total.
            rewards.AddRp(deltaRP, rp1 + deltaRP);

            if (deltaRP > 0)
            {
                RankTier tier2 = Ranking.GetRankTierFromRP(rp1 + deltaRP);
                // Tier rewards are only granted on the way up, and only when the tier actually
                // changes. They come from the season's zero-based Rewards array at tier - 1.
                if (tier2 != tier1)
                {
                    int tierIndex = (int)tier2 - 1;
                    SeasonData sd = MTSingleton<WorldDatabase>.Instance.GetSeasonData(season);
                    if (sd != null &&
                        sd.Rewards != null &&
                        tierIndex >= 0 &&
                        sd.Rewards.Length > tierIndex &&
                        sd.Rewards[tierIndex] != null)
                    {
                        // Merged without player data, unlike the final-season claim.
                        rewards.Merge(rng, serverSettings, null, sd.Rewards[tierIndex]);
                    }
                }
            }

            return rewards;
        }

        /// <summary>
        /// Applies only to Ranked or Versus matches. It returns null for draws, other match types
        /// and any computed change of zero. The change is a scaled amount from 500 to -500 based on
        /// the MMR gap, capped at 5000.
        /// </summary>
        public static Rewards GetMmrReward(IRng rng, IServerSettings serverSettings, SGame sgame, SPlayer splayer)
        {
            if (sgame.MatchType != MatchType.Ranked && sgame.MatchType != MatchType.Versus)
            {
                return null;
            }

            // The failed check is only reported; the method still continues.
            XDebug.Verify(sgame.players.Count == 2);
            SPlayer otherPlayer = sgame.GetOppositePlayer(splayer.Index);
            bool win = splayer.IsWinner;
            bool loss = splayer.IsLoser;

            if (!win && !loss)
            {
                return null;
            }

            int fraction = 0;
            const int fFactor = 100;

            // Negative MMR counts as 0 on both sides.
            int mmr = XMath.Max(0, splayer.SetupData.MMR);
            int otherMmr = XMath.Max(0, otherPlayer.SetupData.MMR);
            if (win)
            {
                // A favorite's win earns less as the lead grows. A 2500 lead gives 100 - 50 = 50,
                // and a lead of 5000 or more gives 0, which becomes null.
                if (mmr >= otherMmr)
                {
                    // If you're already ahead by a lot, you don't earn anything
                    if (mmr <= otherMmr + 5000)
                    {
                        int mmrDif = mmr - otherMmr;
                        fraction = fFactor - (fFactor * mmrDif / 5000);
                    }
                }
                else
                {
                    // An underdog's win earns 100 plus up to 400 more, e.g. a 2500 gap gives 100 +
                    // 200 = 300.
                    int mmrDif = XMath.Clamp(otherMmr - mmr, 0, 5000);
                    fraction = fFactor + (400 * mmrDif / 5000);
                }
            }
            else if (mmr >= otherMmr)
            {
                // A favorite's loss costs 100 plus up to 400 more, e.g. a 5000 lead gives -500.
                int mmrDif = XMath.Clamp(mmr - otherMmr, 0, 5000);
                fraction = -(fFactor + (400 * mmrDif / 5000));
            }
            else
            {
                // An underdog's loss costs less as the gap grows. A gap of 5000 or more costs
                // nothing and returns null.
                int mmrDif = XMath.Clamp(otherMmr - mmr, 0, 5000);
                fraction = -(fFactor - (fFactor * mmrDif / 5000));
            }

            if (fraction == 0)
            {
                return null;
            }

            int mmrBefore = XMath.Max(0, splayer.SetupData.MMR);
            Rewards rewards = new Rewards();
            // The total is computed from the same zero-clamped starting MMR as the delta.
            rewards.AddMmr(fraction, mmrBefore + fraction);
            return rewards;
        }
    }


    /// <summary>
    /// Keys for redemption-code errors, grouped as constants so callers share the same strings.
    /// </summary>
    public class SRedemptionCode
    {
        public const string KeyCodeInvalid = "RedemptionCodeInvalid";
        public const string KeyCodeInactive = "RedemptionCodeInactive";
        public const string KeyCodeExpired = "RedemptionCodeExpired";
        public const string KeyAlreadyRedeemed = "RedemptionCodeAlreadyRedeemed";
        public const string KeyAlreadyRedeemedGroup = "RedemptionCodeAlreadyRedeemedGroup";
    }

    /// <summary>
    /// Redemption-code record with no behavior in this code. DeleteTimestamp is nullable, so a
    /// record with no deletion time holds no value there.
    /// </summary>
    public class RedemptionCodeData
    {
        public int      Id;
        public String   Name;
        public bool     IsEnabled;
        public DateTime? DeleteTimestamp;
        public DateTime AvailableStart;
        public DateTime AvailableEnd;
        public Int64    RedeemCountLimit;
        public GUID     RewardLootTable;
        public bool     IsMultipleRedeemsPerGroupEnabled;
        public int      CodeId;
        public Int64    RedeemCount;
        public String   RedemptionCodeSuperGroupName;
        public Dictionary<int, int> GroupToSuperGroups;
    }
}
