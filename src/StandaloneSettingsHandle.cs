/*
 * Supplies server settings for a game running without a server. A singleton handle creates one
 * StandaloneServerSettings in its constructor and exposes it through IServerSettingsHandle. The
 * settings return fixed numbers or arrays taken from Globals, and take game settings from the
 * client controller.
 */
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
    public class StandaloneSettingsHandle : MTSingleton<StandaloneSettingsHandle>, IServerSettingsHandle, ISingleton
    {
        public StandaloneSettingsHandle() : base()
        {
            this.ServerSettings = new StandaloneServerSettings();
        }

        public IServerSettings ServerSettings { get; private set; }

        // Inherited Methods
        public ISingleton Init()
        {
            // Needs no setup beyond the constructor, so it returns this same instance.
            return this;
        }
    }

    public class StandaloneServerSettings : IServerSettings
    {
        /// <summary>
        /// Yields null when no ClientController instance exists, because of the ?. access.
        /// </summary>
        GameSettings IServerSettings.GameSettings => GlobalSingleton<ClientController>.Instance?.GameSettings;

        /// <summary>
        /// Each expression-bodied property is evaluated on every read, so the array-valued ones
        /// return whatever Globals holds at that moment.
        /// </summary>
        public int SpecialBoosterChance => 200;
        public int[] VanityCardBoosterChance => Globals.VanityCardBoosterChance;
        public int[] WildCardBoosterChance => Globals.WildCardBoosterChance;
        public int QueueTimetoMatchDisallowPlayerSec => 3;
        public int[] QueueTimeToMatchSec => Globals.QueueTimeToMatchSec;
        public int[] QueueTimeToMatchAnyoneSec => Globals.QueueTimeToMatchAnyoneSec;
        public int[] MatchMakerWindowMidRP => Globals.MatchMakerWindowMidRP;
        public int[] MatchMakerWindowMidMMR => Globals.MatchMakerWindowMidMMR;
        public int[] MatchMakerWindowFullRP => Globals.MatchMakerWindowFullRP;
        public int[] MatchMakerWindowFullMMR => Globals.MatchMakerWindowFullMMR;
        public int RankedEven => 100;
        public int MmrEven => 300;
        public int[] RankedLimitRP => Globals.RankedLimitRP;
        public int[] RankedLimitMMR => Globals.RankedLimitMMR;
        public int[] RankedRewardWinVsAi => Globals.RankedRewardWinVsAi;
        public int[] RankedRewardLossVsAi => Globals.RankedRewardLossVsAi;
        public int[] RankedRewardWinVsEven => Globals.RankedRewardWinVsEven;
        public int[] RankedRewardLossVsEven => Globals.RankedRewardLossVsEven;
        public int[] RankedRewardWinVsLower => Globals.RankedRewardWinVsLower;
        public int[] RankedRewardLossVsLower => Globals.RankedRewardLossVsLower;
        public int[] RankedRewardWinVsHigher => Globals.RankedRewardWinVsHigher;
        public int[] RankedRewardLossVsHigher => Globals.RankedRewardLossVsHigher;
        public int NewAccountBonusPool => 10800;
        public System.TimeSpan TimeBias => System.TimeSpan.Zero;
    }
}
