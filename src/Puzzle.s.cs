/*
 * Tracks puzzle progress, unlock rules and rewards, and builds puzzle games from cached templates.
 * Progress maps each puzzle group to a 64-bit mask whose bit subindex is set once that puzzle is
 * completed; Complete sets bits, IsCompleted and IsUnlocked read them, and PuzzleHasCue combines
 * both with the player's level. A game is loaded from a resource file once per puzzle, cached on
 * its data, and cloned for each match before per-game ids, times and controllers are assigned.
 */
using System;
using BrisaTec.Util;


namespace BrisaTec.Ccg
{
    public class Puzzle : BaseGameMode
    {
        /// <summary>
        /// With no progress at all the answer is just whether any puzzles exist, with no cue check;
        /// otherwise a puzzle counts when the level reaches its cue and it is unlocked but not
        /// completed.
        /// </summary>
        public static bool PuzzleHasCue(System.Collections.Generic.Dictionary<int, ulong> puzzleProgress, int playerLevel)
        {
            // 3 is the minimum player level to be introduced to the puzzles.  This means the level
            // that the player has earned at least one set of puzzles.
            if (playerLevel < 3)
                return false;

            PuzzleDatabase puzzleDatabase = WorldDatabase.PuzzleDatabase;
            if (!XDebug.Verify(puzzleDatabase != null))
                return false;

            if (puzzleProgress == null)
            {
                return puzzleDatabase.Data != null && puzzleDatabase.Data.Count > 0;
            }

            foreach (PuzzleData puzzleData in puzzleDatabase.Data)
            {
                if (playerLevel >= puzzleData.cue && IsUnlocked(puzzleProgress, puzzleData.guid) && !IsCompleted(puzzleProgress, puzzleData.guid))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Relies on index being the puzzle's position in the database list, as GetNextPuzzle does.
        /// </summary>
        public static bool HasNextPuzzle(GUID guid)
        {
            PuzzleData puzzleData = WorldDatabase.GetPuzzleData(guid);
            if (!XDebug.Verify(puzzleData != null))
                return false;

            PuzzleDatabase puzzleDatabase = WorldDatabase.PuzzleDatabase;
            if (!XDebug.Verify(puzzleDatabase != null))
                return false;

            return puzzleData.index + 1 < puzzleDatabase.Data.Count;
        }

        /// <summary>
        /// A completed puzzle counts as unlocked. Otherwise a group with no rule, or a rule of zero
        /// or less, is open; a positive rule needs that many completed puzzles in the previous
        /// group, e.g. rule 3 with a previous mask of 0b1011 has three bits set, so it unlocks.
        /// </summary>
        public static bool IsUnlocked(System.Collections.Generic.Dictionary<int, ulong> puzzleProgress, GUID guid)
        {
            PuzzleData puzzleData = WorldDatabase.GetPuzzleData(guid);
            if (!XDebug.Verify(puzzleData != null))
                return false;

            if (puzzleProgress != null && puzzleProgress.ContainsKey(puzzleData.group) && (puzzleProgress[puzzleData.group] & ((ulong)1 << puzzleData.subindex)) != 0)
                return true;

            if (!XDebug.Verify(WorldDatabase.Instance.puzzledb.Rules != null))
                return false;

            if (!WorldDatabase.Instance.puzzledb.Rules.ContainsKey(puzzleData.group))
                return true;

            int ruleval = WorldDatabase.Instance.puzzledb.Rules[puzzleData.group];
            if (ruleval <= 0)
            {
                return true;
            }
            else
            {
                if (puzzleProgress == null)
                    return false;

                if (!puzzleProgress.ContainsKey(puzzleData.group - 1))
                    return false;
                
                return BitMath.CountSetBits(puzzleProgress[puzzleData.group - 1]) >= ruleval;
            }
        }

        /// <summary>
        /// Null progress or an absent group means nothing is completed.
        /// </summary>
        public static bool IsCompleted(System.Collections.Generic.Dictionary<int, ulong> puzzleProgress, GUID guid)
        {
            if (puzzleProgress == null)
                return false;

            PuzzleData puzzleData = WorldDatabase.GetPuzzleData(guid);
            if (!XDebug.Verify(puzzleData != null))
                return false;

            if (!puzzleProgress.ContainsKey(puzzleData.group))
                return false;

            return (puzzleProgress[puzzleData.group] & ((ulong)1 << puzzleData.subindex)) != 0;
        }

        /// <summary>
        /// Returns true only when the bit is newly set. Subindex must be below 64 because C# masks
        /// a ulong shift count to its low six bits, so a shift of 64 would set bit 0. E.g. subindex
        /// 3 sets mask value 8.
        /// </summary>
        public static bool Complete(IPlayerData playerData, GUID guid)
        {
            if (!XDebug.Verify(playerData != null && guid != GUID.Invalid))
                return false;

            PuzzleData puzzleData = WorldDatabase.GetPuzzleData(guid);
            if (!XDebug.Verify(puzzleData != null && puzzleData.subindex < 64))
                return false;    

            if (playerData.PuzzleProgress == null)
                playerData.PuzzleProgress = new System.Collections.Generic.Dictionary<int, ulong>();

            ulong puzzlebit = ((ulong)1) << puzzleData.subindex;

            if (!playerData.PuzzleProgress.ContainsKey(puzzleData.group))
            {
                playerData.PuzzleProgress.Add(puzzleData.group, puzzlebit);
                return true;
            }
            else
            {
                ulong progress = playerData.PuzzleProgress[puzzleData.group];
                if ((progress & puzzlebit) != 0)
                    return false;

                playerData.PuzzleProgress[puzzleData.group] = progress | puzzlebit;
                return true;
            }
        }

        /// <summary>
        /// Returns GUID.Invalid after the last puzzle or when data is missing.
        /// </summary>
        public static GUID GetNextPuzzle(GUID guid)
        {
            PuzzleData puzzleData = WorldDatabase.GetPuzzleData(guid);
            if (!XDebug.Verify(puzzleData != null))
                return GUID.Invalid;

            PuzzleDatabase puzzleDatabase = WorldDatabase.PuzzleDatabase;
            if (!XDebug.Verify(puzzleDatabase != null))
                return GUID.Invalid;

            if (puzzleData.index + 1 >= puzzleDatabase.Data.Count)
                return GUID.Invalid;

            return puzzleDatabase.Data[puzzleData.index + 1].guid;
        }

        /// <summary>
        /// Stores the puzzle's guid on the setup so GetRewards can find the puzzle from the
        /// finished game.
        /// </summary>
        public static SGame LoadGame(PuzzleData puzzleData)
        {
            SGame sgame = Json.FromJsonResouceFile<SGame>("Puzzles/" + puzzleData.name, true, Json.OptionFlags.PerformVersioning);
            if (sgame != null && sgame.GameSetup != null)
            {
                sgame.GameSetup.MissionGuid = puzzleData.guid;
            }
            return sgame;
        }

        /// <summary>
        /// Racing callers may each load the template, but the lock makes every one of them continue
        /// with whichever copy was cached first.
        /// </summary>
        public static SGame BuildGame(IRng rng, PuzzleData puzzleData, DateTime start, GUID specialEvent, DBID accountId, string locale)
        {
            if (!XDebug.Verify(puzzleData != null))
                return null;

            SGame sgame = puzzleData.sgame;
            if (sgame == null)
            {
                sgame = LoadGame(puzzleData);
                if (!XDebug.Verify(sgame != null && sgame.GameSetup != null))
                    return null;

                // We have some tearing concerns here but without using an expensive
                // mutex at this stage, it is impossible to solve. It can happen that
                // run this in parallel and the end result is that we will endup with
                // a different (but still successful) instance from that guy that won
                // the race. 
                lock (puzzleData)
                {
                    if (puzzleData.sgame == null)
                        puzzleData.sgame = sgame; // we are the lucky one, so set it
                    else
                        sgame = puzzleData.sgame; // we missed the race but no biggy, arbitrary lost
                }
            }

            // The cached template is cloned for each game, and per-game values below are assigned
            // through the clone.
            SGame instance = sgame.Clone();
            instance.CloneGameSetup();

            // Setup players and game players are paired by index, so both lists must exist, match
            // in count and hold at least one player.
            if (!XDebug.Verify(instance.GameSetup != null && instance.GameSetup.players != null && instance.GameSetup.players.Count > 0 && instance.GameSetup.players[0] != null && instance.players != null && instance.players.Count == instance.GameSetup.players.Count))
                return null;

            instance.GameSetup.id = DBID.Generate(DBID.Class.Game);
            instance.GameSetup.Start = start;
            instance.GameSetup.SpecialEvent = specialEvent;

            // Hack to use the accountId passed in for the one human player in this PvE game.
            instance.GameSetup.players[0].CachedPlayerName.AccountId = accountId;

            // Every player, AI included, is controlled by the given account, and each hand is
            // shuffled with the supplied rng.
            for (int i = 0; i < instance.GameSetup.players.Count; ++i)
            {
                PlayerSetup playerRecord = instance.GameSetup.players[i];
                playerRecord.controller = accountId;

                SPlayer player = instance.players[i];
                player.SetupData = playerRecord;

                if (player.hand != null)
                {
                    player.hand.Shuffle(rng);
                }
            }

            return instance;
        }

        /// <summary>
        /// No rewards without a mission guid or for a puzzle already completed. A winner gets a
        /// clone of the puzzle's rewards, a loser an empty Rewards; either way the guid and win
        /// flag are added.
        /// </summary>
        public static Rewards GetRewards(IRng rng, GameSetup gameSetup, IServerSettings serverSettings, IPlayerData playerData, GameResult gameResult)
        {
            GUID guid = gameSetup.MissionGuid;

            if (!guid.IsValid)
                return null;

            if (!XDebug.Verify(playerData != null) || IsCompleted(playerData.PuzzleProgress, guid))
                return null;

            Rewards rew = new Rewards();

            bool isWinner = gameResult.IsWinner(playerData.AccountId);
            if (isWinner)
            {
                PuzzleData puzzleData = WorldDatabase.GetPuzzleData(guid);
                if (XDebug.Verify(puzzleData != null) && puzzleData.Rewards != null)
                {
                    rew = puzzleData.Rewards.Clone();   
                }
            }
            rew.AddPuzzleGuid(guid, isWinner);
            return rew;
        }



        /// <summary>
        /// End turn is not accepted in puzzles; the returned string is the failure message.
        /// </summary>
        public static string ApplyEndTurnAction(SGame sgame, GameAction action, Presentation presentation, bool isLocalUIAction)
        {
            return "invalid end turn action";
        }

        /// <summary>
        /// The end-turn button instead performs a retry action for the front player.
        /// </summary>
        public static void OnClickEndTurn(int playerIndex)
        {
            Player player = SceneSingleton<GameController>.Instance.FrontPlayer;
            GameAction action = GameAction.BuildRetry(player, Localization.GetWeightedIndex("PuzzleConcede"));
            GamePerformer.Instance.Perform(player, action, true, true, 0, 0, false, 0, null);
        }
    }
}
