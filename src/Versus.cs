/*
 * Supplies reward calculations for the casual versus mode by forwarding to BaseGameMode's standard
 * reward routines. GetRewards passes the "Casual" label, a factor of 1.0f and a fixed set of
 * boolean flags.
 */
using BrisaTec.Util;

namespace BrisaTec.Ccg {
	public class Versus : BaseGameMode
	{
		public static Rewards GetRewards(IRng rng, GameSetup gameSetup, IServerSettings serverSettings, IPlayerData playerData, GameResult gameResult)
		{
			return GetStandardRewards(rng, gameSetup, serverSettings, playerData, gameResult, 
                "Casual",
                1.0f,
                true,
                true,
                true,
                true,
                false,
                true,
                true);
		}

		/// <summary>
		/// Uses the same 1.0f factor as GetRewards and passes the caller's match type and
		/// human-opponent flag straight through.
		/// </summary>
		public static void GetRewardsPreview(IServerSettings serverSettings, IPlayerData playerData, MatchType matchType, bool humanOpponent,
			out int Coin, out bool BonusCoin, out int Xp, out int EmblemChance, out int SingleCardReward, out int LoserCoin, out int LoserXp)
		{
			GetStandardRewardsPreview(serverSettings, playerData, matchType, 1.0f, humanOpponent,
				out Coin, out BonusCoin, out Xp, out EmblemChance, out SingleCardReward, out LoserCoin, out LoserXp);
		}
	}
}
