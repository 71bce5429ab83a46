/*
 * Builds a brawl game between a prepared player and a randomly chosen opponent, and hands reward
 * calculation and reward previews to the shared game-mode helpers with a fixed argument of 1.
 * Setup returns null if player initialization or opponent selection fails, so callers must handle
 * a missing game.
 */
using System;
using System.Linq;
using BrisaTec;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
	public class Brawl : BaseGameMode
	{
		public static GameSetup BuildGameSetup(IRng rng, GameSettings gameSettings, DateTime start, GUID specialEvent, PlayerSetup player, int levelModifier, string locale)
		{
			player.MatchType = MatchType.Brawl;

			if (!BaseGameMode.initializePlayer(gameSettings, player))
			{
				return (null);
			}

			player.TurnTime = 0;

			// With a zero level modifier the opponent uses the player's own level.
			var monsterLevel = player.Level;

			// A negative modifier first caps the base at 15: a level 20 player with -3 gets 12,
			// and the result is clamped to 1 through the maximum player level.
			if (levelModifier < 0)
			{
				monsterLevel = XMath.Clamp(XMath.Min(player.Level, 15) + levelModifier, 1, WorldDatabase.Instance.MaxPlayerLevel);
			}
			else if (levelModifier > 0)
			{
				monsterLevel = XMath.Clamp(player.Level + levelModifier, 1, WorldDatabase.Instance.MaxPlayerLevel);
			}

			var mob = BaseGameMode.getRandomMob(gameSettings, rng, MatchType.Brawl, specialEvent, player, 1, monsterLevel, locale);

			if (!XDebug.Verify(mob != null))
			{
				return (null);
			}

			mob.MatchType = MatchType.Brawl;
			mob.TurnTime = 0;


			var gameSetup = new GameSetup(DBID.Generate(DBID.Class.Game), 0UL, MatchType.Brawl, GameMode.FreeForAll)
			{
				players = { player, mob },
				Start = start,
				SpecialEvent = specialEvent
			};

			// Special event setup runs only after the players, start time and event are set on the
			// game setup.
			SpecialEventsDatabase.SpecialEventsSetup(gameSetup, gameSettings, rng);

			return (gameSetup);
		}

		public static Rewards GetRewards(IRng rng, GameSetup gameSetup, IServerSettings serverSettings, IPlayerData playerData, GameResult gameResult)
		{
			var rewards = BaseGameMode.GetStandardRewards(rng, gameSetup, serverSettings, playerData, gameResult, "Brawl", 1);

			return (rewards);
		}


		public static void GetRewardsPreview(IServerSettings serverSettings, IPlayerData playerData, out int Coin, out bool BonusCoin, out int Xp, out int EmblemChance, out int SingleCardReward)
		{
			// The helper also fills these two values, but this preview does not pass them back to
			// its caller.
			int AccountXp;
			int ClusterCoin;
			BaseGameMode.GetStandardRewardsPreview(serverSettings, playerData, MatchType.Brawl, 1, false, out Coin, out BonusCoin, out Xp, out EmblemChance, out SingleCardReward, out AccountXp, out ClusterCoin);
		}

	}
}
