/*
 * Defines plain record objects for server-side economy and progression metrics. They cover
 * currency or asset earned and spent, daily win rewards, daily mission add, claim and reroll, and
 * mission and puzzle completion or failure. Each constructor takes the game's typed ids and
 * flattens them into primitive fields: DBID and GUID become their numeric value, and currencies or
 * assets become name strings. The objects therefore carry only numbers and strings, and no class
 * has behaviour beyond its constructor.
 */
using BrisaTec.Ccg;
using BrisaTec.Util;

namespace BrisaTec.Server {
    /// <summary>
    /// One earn event. Despite its name, Currency holds an asset name string, which for currencies
    /// and non-currency assets alike comes from GetName.
    /// </summary>
    public class SMetricsEconEarn {
        public long AccountId;
        public string Currency;
        public int Amount;
        public int Current;
        public string Source;

        public SMetricsEconEarn(DBID accountId, Currency currency, int amount, int current, string source)
            : this(accountId, currency.GetName(), amount, current, source) {
        }

        public SMetricsEconEarn(DBID accountId, NonCurrencyAsset nonCurrencyAsset, int amount, int current, string source)
            : this(accountId, nonCurrencyAsset.GetName(), amount, current, source) {
        }

        /// <summary>
        /// Identifies a particular asset instance by joining the asset name and the GUID text with
        /// a hyphen. For example, a name Pack and a GUID printing as 1A yields "Pack-1A", while the
        /// other overloads use the bare name.
        /// </summary>
        public SMetricsEconEarn(DBID accountId, NonCurrencyAsset nonCurrencyAsset, GUID guid, int amount, int current, string source)
            : this(accountId, nonCurrencyAsset.GetName() + "-" + guid.ToString(), amount, current, source) {
        }

        /// <summary>
        /// Shared target of the three public overloads, which differ only in how they build the
        /// asset string. AccountId takes the DBID value through an explicit long cast.
        /// </summary>
        private SMetricsEconEarn(DBID accountId, string asset, int amount, int current, string source) {
            this.AccountId = (long)accountId.value;
            this.Currency = asset;
            this.Amount = amount;
            this.Current = current;
            this.Source = source;
        }
    }

    public class SMetricsEconSpend {
        public long AccountId;
        public string Currency;
        public int Amount;
        public int Current;
        public string Target;
        public int Quantity;

        /// <summary>
        /// Spend event. Quantity defaults to 1 when callers omit it, while Amount and Current are
        /// passed through as given.
        /// </summary>
        public SMetricsEconSpend(DBID accountId, Currency currency, int amount, int current, string target, int quantity = 1) {
            this.AccountId = (long)accountId.value;
            this.Currency = currency.GetName();
            this.Amount = amount;
            this.Current = current;
            this.Target = target;
            this.Quantity = quantity;
        }
    }

    public class SMetricsDailyWinReward {
        /// <summary>
        /// Unlike the other records, this keeps the DBID value in an unsigned field with no long
        /// cast.
        /// </summary>
        public ulong AccountId;
        public int Count;
        public string Source;

        public SMetricsDailyWinReward(DBID accountId, int count, string source) {
            this.AccountId = accountId.value;
            this.Count = count;
            this.Source = source;
        }
    }

    /// <summary>
    /// The mission, puzzle and daily mission records below all share this shape: the account and
    /// the item's GUID value, each cast to long.
    /// </summary>
    public class SMetricsDailyMissionAdd {
        public long AccountId;
        public long MissionGuid;

        public SMetricsDailyMissionAdd(DBID accountId, GUID missionGuid) {
            this.AccountId = (long)accountId.value;
            this.MissionGuid = (long)missionGuid.value;
        }
    }

    public class SMetricsDailyMissionClaim {
        public long AccountId;
        public long MissionGuid;

        public SMetricsDailyMissionClaim(DBID accountId, GUID missionGuid) {
            this.AccountId = (long)accountId.value;
            this.MissionGuid = (long)missionGuid.value;
        }
    }

    public class SMetricsDailyMissionReroll {
        public long AccountId;
        public long MissionGuid;

        public SMetricsDailyMissionReroll(DBID accountId, GUID missionGuid) {
            this.AccountId = (long)accountId.value;
            this.MissionGuid = (long)missionGuid.value;
        }
    }

    public class SMetricsMissionComplete {
        public long AccountId;
        public long MissionGuid;

        public SMetricsMissionComplete(DBID accountId, GUID missionGuid) {
            this.AccountId = (long)accountId.value;
            this.MissionGuid = (long)missionGuid.value;
        }
    }

    public class SMetricsMissionFail {
        public long AccountId;
        public long MissionGuid;

        public SMetricsMissionFail(DBID accountId, GUID missionGuid) {
            this.AccountId = (long)accountId.value;
            this.MissionGuid = (long)missionGuid.value;
        }
    }

    public class SMetricsPuzzleComplete {
        public long AccountId;
        public long PuzzleGuid;

        public SMetricsPuzzleComplete(DBID accountId, GUID puzzleGuid) {
            this.AccountId = (long)accountId.value;
            this.PuzzleGuid = (long)puzzleGuid.value;
        }
    }

    public class SMetricsPuzzleFail {
        public long AccountId;
        public long PuzzleGuid;

        public SMetricsPuzzleFail(DBID accountId, GUID puzzleGuid) {
            this.AccountId = (long)accountId.value;
            this.PuzzleGuid = (long)puzzleGuid.value;
        }
    }
}
