/*
 * A game mode whose setup puts one player against one randomly chosen mob. BuildGameSetup prepares
 * the player as a Brawl match and picks a mob. It then builds a free-for-all Brawl game with the
 * player first and the mob second, and hands it to the special-events setup. The bout properties
 * are constants.
 */
using System;
using System.Runtime.CompilerServices;
using BrisaTec.Util;


namespace BrisaTec.Ccg
{
    public class Trials : BaseGameMode
    {
        public bool HasNextBout
        {
            get { return false; }
        }

        public bool IsFinalBout
        {
            get { return false; }
        }

        public int Stage
        {
            get { return 1; }
        }

        public static GameSetup BuildGameSetup(IRng rng, GameSettings gameSettings, DateTime start, GUID specialEvent,
            PlayerSetup player, string locale)
        {
            player.MatchType = MatchType.Brawl;
            // A failed player initialization ends the build with null before any mob is chosen.
            if (!initializePlayer(gameSettings, player))
                return null;

            player.TurnTime = 0;

            var mobSetup = getRandomMob(gameSettings, rng, MatchType.Brawl, specialEvent, player, 1, player.Level, locale);
            if (!XDebug.Verify(mobSetup != null))
                return null;
            // The mob is picked as a Brawl opponent, and only afterwards is its own match type
            // switched to Trials; the game itself stays Brawl.
            mobSetup.MatchType = MatchType.Trials;

            var gameSetup = new GameSetup(DBID.Generate(DBID.Class.Game), 0, MatchType.Brawl, GameMode.FreeForAll)
            {
                players =
                {
                    player,
                    mobSetup
                },
                Start = start,
                SpecialEvent = specialEvent
            };

            // Runs after both players are in the setup, so the special-event step sees the full
            // player list.
            SpecialEventsDatabase.SpecialEventsSetup(gameSetup, gameSettings, rng);

            return gameSetup;
        }

        public static Rewards GetRewards(IRng rng, GameSetup gameSetup, IServerSettings serverSettings,
            IPlayerData playerData, GameResult gameResult)
        {
           return null;
        }
    }
}
