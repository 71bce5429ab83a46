/*
 * Builds the setup for a practice match in which the second player is an AI opponent controlled by
 * the first, and reports that the mode grants nothing. Both players are initialized through the
 * base game mode before the game setup is created and handed to special-event setup.
 */
using System;
using BrisaTec;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
    public class Practice : BaseGameMode
    {
        public static GameSetup BuildGameSetup(IRng rng, GameSettings gameSettings, DateTime start, GUID specialEvent, PlayerSetup player1, PlayerSetup player2, string locale)
        {
            // With any player or deck missing, or if either player's initialization fails, no
            // setup is built and null is returned.
            if (!XDebug.Verify(player1 != null && player2 != null && player1.deck != null && player2.deck != null))
                return null;

            player1.MatchType = MatchType.Practice;
            if (!initializePlayer(gameSettings, player1))
                return null;

            // Assigned after initialization, so it replaces whatever turn time initialization set.
            player1.TurnTime = 0;

            // The opponent gets a newly generated player id and copies the human's portrait and
            // level before its own initialization runs.
            player2.CachedPlayerName.AccountId = DBID.Generate(DBID.Class.Player, 1);

            player2.portrait = player1.portrait;
            player2.Level = player1.Level;
            player2.MatchType = MatchType.Practice;

            if (!initializePlayer(gameSettings, player2))
                return null;

            player2.TurnTime = 0;

            // The opponent is owned by the first player's id and driven by a default AI.
            player2.controller = player1.id;
            player2.isAi = true;
            player2.AIData = new AIData();
            player2.AIData.aiType = AIType.Default;
            player2.AIData.Initialize();

            GameSetup gameSetup = new GameSetup(DBID.Generate(DBID.Class.Game), 0, MatchType.Practice, GameMode.FreeForAll)
            {
                players = { player1, player2 },
                Start = start,
                SpecialEvent = specialEvent
            };

            SpecialEventsDatabase.SpecialEventsSetup(gameSetup, gameSettings, rng);

            return gameSetup;
        }
    
        /// <summary>
        /// Practice games grant no rewards, and the preview reports zero or false for every value.
        /// </summary>
        public static Rewards GetRewards(IRng rng, GameSetup gameSetup, IServerSettings serverSettings, IPlayerData playerData, GameResult gameResult)
        {
            return null;
        }
    
        public static void GetRewardsPreview(IServerSettings serverSettings, IPlayerData playerData, out int Coin, out bool BonusCoin, out int Xp, out int EmblemChance, out int SingleCardReward, out int LoserCoin)
        {
            Coin = 0;
	        BonusCoin = false;
	        Xp = 0;
	        EmblemChance = 0;
	        SingleCardReward = 0;
            LoserCoin = 0;
        }
    }
}
