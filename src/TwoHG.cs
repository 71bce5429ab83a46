/*
 * Reward rules for the TwoHG game mode. Both methods hand off to the standard reward helpers,
 * using the TwoHGRewardsMultiplier from the server's game settings.
 */
using BrisaTec.Util;


namespace BrisaTec.Ccg
{
    public class TwoHG : BaseGameMode
    {
        public static Rewards GetRewards(IRng rng, GameSetup gameSetup, IServerSettings serverSettings,
            IPlayerData playerData, GameResult gameResult)
        {
            // Passes the label "2v2" and a fixed set of option flags along with the mode's
            // multiplier.
            return GetStandardRewards(rng, gameSetup, serverSettings, playerData, gameResult, "2v2",
                serverSettings.GameSettings.TwoHGRewardsMultiplier, true, true, true, true, false, true, true);
        }

        /// <summary>
        /// Fills every out value from the standard preview for MatchType.TwoHG, passing
        /// humanOpponent through unchanged.
        /// </summary>
        public static void GetRewardsPreview(IServerSettings serverSettings, IPlayerData playerData,
            bool humanOpponent, out int Coin, out bool BonusCoin, out int Xp, out int EmblemChance,
            out int SingleCardReward, out int LoserCoin, out int LoserXp)
        {
            GetStandardRewardsPreview(serverSettings, playerData, MatchType.TwoHG,
                serverSettings.GameSettings.TwoHGRewardsMultiplier, humanOpponent, out Coin, out BonusCoin, out Xp,
                out EmblemChance, out SingleCardReward, out LoserCoin, out LoserXp);
        }
    }
}
