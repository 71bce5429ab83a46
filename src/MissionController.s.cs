/*
 * Manages story missions: which missions a player may start, the two-seat setup for a mission
 * match, the rewards after it, and the next mission in the chain on completion. All progress lives
 * in the player's MissionState, whose InProgress map and Complete set are changed by
 * EnableMission, TryAddMission, Complete and the private clear helper. Mission definitions come
 * from WorldDatabase.Instance. Every check goes through XDebug.Verify, and a failed one ends the
 * method with false, null or no change.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
	public class MissionController : BaseGameMode
	{
		/// <summary>
		/// Unlocks parent missions whose OnLoadEval condition passes for this player. The condition
		/// needs a game to evaluate against, so a local game is built from the player's profile
		/// only for that. Returns false with no changes when IsMob is set or the mission data is
		/// missing, and true otherwise, even if nothing was enabled.
		/// </summary>
		public static bool OnLoad(PlayerData playerData)
		{
			if (GlobalSingleton<ClientController>.Instance.IsMob)
			{
				return false;
			}
			if (!XDebug.Verify(playerData != null && playerData.Missions != null))
			{
				return false;
			}
			MissionState missions = playerData.Missions;
			if (!XDebug.Verify(missions.Complete != null && missions.InProgress != null))
			{
				return false;
			}
			GameSetup gameSetup = new GameSetup(GlobalSingleton<ClientController>.Instance.AccountId, 0uL, MatchType.None, GameMode.FreeForAll);
			PlayerSetup playerSetup = new PlayerSetup();
			playerSetup.CachedPlayerName.Name = playerData.Name;
			playerSetup.portrait = playerData.Portrait;
			playerSetup.portraitFrame = playerData.PortraitFrame;
			playerSetup.Level = playerData.Level;
			playerSetup.handsize = 7;
			playerSetup.HandCountMax = 9;
			playerSetup.TurnTime = 0;
			gameSetup.players.Add(playerSetup);
			// Teams are filled before AddPlayer runs, and both seats are built from the same
			// PlayerSetup; seat 0 becomes the acting player that the condition sees through the
			// context.
			SGame sGame = new SGame(gameSetup, false);
			for (int i = 0; i < sGame.teams.Length; i++)
			{
				sGame.teams[i] = new STeam(sGame, i);
			}
			for (int j = 0; j < 2; j++)
			{
				sGame.AddPlayer(new SPlayer(sGame, j, playerSetup));
			}
			SPlayer sPlayer = sGame.players[0];
			sGame.ActingPlayer = sPlayer.Index;
			SActivationContext context = new SActivationContext(sGame, sPlayer, null);
			foreach (MissionData mission2 in WorldDatabase.Instance.Missions)
			{
				// Evaluate is the last test, so it runs only for visible, non-dev parent missions
				// that are neither in progress nor complete.
				if (mission2.IsParent && mission2.OnLoadEval != null && !missions.InProgress.ContainsKey(mission2.Guid) && !missions.Complete.Contains(mission2.Guid) && !mission2.Hide && !mission2.DevOnly && mission2.OnLoadEval.Evaluate(ref context) != 0)
				{
					EnableMission(playerData, mission2);
				}
			}
			return true;
		}

		/// <summary>
		/// A mission with no valid Parent counts as its own parent, so the result works as the
		/// family key in both cases.
		/// </summary>
		private static GUID getParentGuid(MissionData missionData)
		{
			if (!(missionData.Parent != GUID.Invalid))
			{
				return missionData.Guid;
			}
			return missionData.Parent;
		}

		/// <summary>
		/// Removes the mission's whole family from InProgress: the parent and each of its children.
		/// Nothing is removed when the parent lookup fails.
		/// </summary>
		private static void clear(MissionState missionState, MissionData mission)
		{
			GUID parentGuid = getParentGuid(mission);
			MissionData mission2 = WorldDatabase.Instance.GetMission(parentGuid);
			if (XDebug.Verify(mission2 != null))
			{
				missionState.InProgress.Remove(mission2.Guid);
				if (mission2.Children != null)
				{
					MissionData[] children = mission2.Children.ToArray();
					for (int i = 0; i < children.Length; i++)
					{
						MissionData missionData = children[i];
						missionState.InProgress.Remove(missionData.Guid);
					}
				}
			}
		}

		/// <summary>
		/// Starts a mission with progress 0. A completed mission fails verification, and one
		/// already in progress is skipped quietly. clear runs first, so enabling a child drops its
		/// parent and siblings, and only one mission per family stays in progress.
		/// </summary>
		public static void EnableMission(PlayerData playerData, MissionData mission)
		{
			if (XDebug.Verify(playerData != null && playerData.Missions != null))
			{
				MissionState missions = playerData.Missions;
				if (XDebug.Verify(missions.InProgress != null && missions.Complete != null) && XDebug.Verify(!missions.Complete.Contains(mission.Guid)) && !missions.InProgress.ContainsKey(mission.Guid))
				{
					XDebug.Log("Enable mission: {0}", mission.Name);
					clear(missions, mission);
					missions.InProgress.Add(mission.Guid, 0uL);
				}
			}
		}

		/// <summary>
		/// Builds the opponent seat from the mission's Mob entry: selectMobDeck chooses the deck,
		/// the name is localized, and the setup from GetMobPlayerSetup is marked Story with no turn
		/// timer.
		/// </summary>
		private static PlayerSetup getMob(IRng rng, DBID controllerId, GameDifficulty difficulty, MissionData missionData, string locale)
		{
			if (!XDebug.Verify(missionData != null && missionData.Mob != GUID.Invalid))
			{
				return null;
			}
			MobData mob = WorldDatabase.Instance.GetMob(missionData.Mob);
			if (!XDebug.Verify(mob != null))
			{
				return null;
			}
			Deck deck = selectMobDeck(rng, mob);
			if (!XDebug.Verify(deck != null))
			{
				return null;
			}
			string text = Localization.Get(locale, mob.NameKey);
			PlayerSetup mobPlayerSetup = GetMobPlayerSetup(controllerId, 1, difficulty, mob, deck, text);
			if (!XDebug.Verify(mobPlayerSetup != null))
			{
				return null;
			}
			mobPlayerSetup.MatchType = MatchType.Story;
			mobPlayerSetup.CardBurnStyle = missionData.CardBurnStyle;
			mobPlayerSetup.TurnTime = 0;
			return mobPlayerSetup;
		}

		/// <summary>
		/// Builds the human seat from the mission's Player entry, a MobData, not from the account's
		/// collection: the mob's first saved deck and its stats fill the setup. playerLevel is only
		/// validated (1 to MaxPlayerLevel, with level data present) and is not copied in.
		/// </summary>
		private static PlayerSetup getPlayer(DBID playerId, GameDifficulty difficulty, int playerLevel, MissionData missionData, string locale)
		{
			if (!XDebug.Verify(playerId != DBID.Invalid && missionData != null))
			{
				return null;
			}
			if (!XDebug.Verify(playerLevel > 0 && playerLevel <= WorldDatabase.Instance.MaxPlayerLevel))
			{
				return null;
			}
			if (!XDebug.Verify(WorldDatabase.Instance.GetPlayerLevelData(playerLevel) != null))
			{
				return null;
			}
			if (!XDebug.Verify(missionData.Player != GUID.Invalid))
			{
				return null;
			}
			MobData mob = WorldDatabase.Instance.GetMob(missionData.Player);
			if (!XDebug.Verify(mob != null))
			{
				return null;
			}
			PlayerSaveData playerSaveData = PlayerSaveData.LoadMob(mob);
			if (!XDebug.Verify(playerSaveData != null))
			{
				return null;
			}
			if (!XDebug.Verify(playerSaveData.decks != null && playerSaveData.decks.Count > 0))
			{
				return null;
			}
			Deck deck = playerSaveData.decks[0];
			if (!XDebug.Verify(deck != null && deck.Count != 0))
			{
				return null;
			}
			PlayerSetup playerSetup = new PlayerSetup();
			playerSetup.CachedPlayerName.AccountId = playerId;
			playerSetup.controller = playerId;
			playerSetup.CachedPlayerName.Name = Localization.Get(locale, mob.NameKey);
			playerSetup.portrait = mob.portrait;
			playerSetup.mobGuid = mob.guid;
			playerSetup.isAi = false;
			playerSetup.Level = mob.Level;
			// A StartingHandSize of 0 means the default of 7 cards.
			playerSetup.handsize = ((mob.StartingHandSize != 0) ? mob.StartingHandSize : 7);
			playerSetup.TurnTime = 0;
			playerSetup.HandCountMax = 9;
			playerSetup.CardBurnStyle = missionData.CardBurnStyle;
			playerSetup.health = mob.HitPoints;
			playerSetup.initiative = mob.Initiative;
			if (mob.StartingInPlayCards != null)
			{
				playerSetup.StartingInPlayCards = (GUID[])mob.StartingInPlayCards.Clone();
			}
			// Easy adds the mob's Easy modifiers and clamps each sum: hand 0..16, health 1..10000,
			// initiative -100..100. For example, health 5 with modifier -10 gives -5, clamped to
			// 1.
			if (difficulty == GameDifficulty.Easy)
			{
				playerSetup.handsize = XMath.Clamp(playerSetup.handsize + mob.StartingHandSizeModifierEasy, 0, 16);
				playerSetup.health = XMath.Clamp(playerSetup.health + mob.HitPointModifierEasy, 1, 10000);
				playerSetup.initiative = XMath.Clamp(playerSetup.initiative + mob.InitiativeModifierEasy, -100, 100);
			}
			playerSetup.ConfigureDeck(deck);
			playerSetup.AIData = null;
			return playerSetup;
		}

		/// <summary>
		/// Returns a Story match with the player in seat 0 and the mob in seat 1, or null if a seat
		/// fails or the mission is hidden. MissionGuid must be set before InitializeScript, which
		/// looks the mission up from it.
		/// </summary>
		public static GameSetup BuildGameSetup(IRng rng, GameSettings gameSettings, DateTime start, GUID specialEvent, DBID playerId, int playerLevel, GameDifficulty difficulty, MissionData missionData, string locale)
		{
			if (!XDebug.Verify(missionData != null))
			{
				return null;
			}
			PlayerSetup player = getPlayer(playerId, difficulty, playerLevel, missionData, locale);
			if (!XDebug.Verify(player != null))
			{
				return null;
			}
			player.MatchType = MatchType.Story;
			PlayerSetup mob = getMob(rng, playerId, difficulty, missionData, locale);
			if (!XDebug.Verify(mob != null))
			{
				return null;
			}
			if (!XDebug.Verify(!missionData.Hide))
			{
				return null;
			}
			player.deckOrdered = missionData.PlayerCardOrder;
			mob.deckOrdered = missionData.MobCardOrder;
			GameSetup gameSetup = new GameSetup(DBID.Generate(DBID.Class.Game), 0uL, MatchType.Story, GameMode.FreeForAll);
			gameSetup.players.Add(player);
			gameSetup.players.Add(mob);
			gameSetup.MissionGuid = missionData.Guid;
			gameSetup.Start = start;
			gameSetup.SpecialEvent = specialEvent;
			if (gameSetup.Scenario == null)
			{
				gameSetup.Scenario = new ScenarioScript();
			}
			InitializeScript(gameSetup.Scenario, gameSetup, missionData.Guid);
			return gameSetup;
		}

		/// <summary>
		/// Returns null when the mission GUID is invalid or the mission is already complete for
		/// this player. A winner gets the Clone of the mission's Rewards, a loser an empty Rewards;
		/// both record the mission GUID with the win flag.
		/// </summary>
		public static Rewards GetRewards(IRng rng, GameSetup gameSetup, GameResult gameResult, IPlayerData playerData)
		{
			if (!XDebug.Verify(gameSetup.MissionGuid.IsValid))
			{
				return null;
			}
			if (!XDebug.Verify(playerData != null && playerData.MissionState != null) || playerData.MissionState.IsComplete(gameSetup.MissionGuid))
			{
				return null;
			}
			Rewards rewards = new Rewards();
			bool flag = gameResult.IsWinner(playerData.AccountId);
			if (flag)
			{
				MissionData mission = WorldDatabase.Instance.GetMission(gameSetup.MissionGuid);
				if (!XDebug.Verify(mission != null && mission.Rewards != null))
				{
					return null;
				}
				rewards = mission.Rewards.Clone();
			}
			rewards.AddMissionGuid(gameSetup.MissionGuid, flag);
			return rewards;
		}

		/// <summary>
		/// Completion is recorded under the parent GUID. The FollowedBy chain is then walked past
		/// hidden or dev-only missions until one is added to InProgress, or is in progress or complete already.
		/// </summary>
		public static void Complete(MissionState missionState, GUID missionGuid)
		{
			if (!XDebug.Verify(missionState != null && missionGuid != GUID.Invalid))
			{
				return;
			}
			MissionData mission = WorldDatabase.Instance.GetMission(missionGuid);
			if (!XDebug.Verify(mission != null))
			{
				return;
			}
			clear(missionState, mission);
			missionState.Complete.Add(getParentGuid(mission));
			// Example: A is followed by hidden B, and B by C. Completing A skips B and adds C. A
			// visible dev-only mission is also passed over, since TryAddMission returns false for
			// it.
			MissionData missionData = mission;
			while (missionData != null && missionData.FollowedBy != GUID.Invalid)
			{
				missionData = WorldDatabase.Instance.GetMission(missionData.FollowedBy);
				if (!XDebug.Verify(missionData != null))
				{
					break;
				}
				if (!missionData.Hide && (missionState.IsInProgress(missionData.Guid) || missionState.IsComplete(missionData) || TryAddMission(missionState, missionData.Guid)))
				{
					break;
				}
			}
		}

		/// <summary>
		/// Adds the mission with progress 0 unless it is unknown or dev-only. It does not check
		/// InProgress first; Complete calls it only after IsInProgress returned false.
		/// </summary>
		public static bool TryAddMission(MissionState missionState, GUID missionGuid)
		{
			MissionData mission = WorldDatabase.Instance.GetMission(missionGuid);
			if (mission != null && !mission.DevOnly)
			{
				missionState.InProgress.Add(missionGuid, 0uL);
				return true;
			}
			return false;
		}

		/// <summary>
		/// Nothing is merged when the mission has no GameScript.
		/// </summary>
		public static void InitializeScript(ScenarioScript script, GameSetup gameSetup, GUID missionGuid)
		{
			MissionData mission = WorldDatabase.Instance.GetMission(gameSetup.MissionGuid);
			if (XDebug.Verify(mission != null) && mission.GameScript != null)
			{
				script.Merge(mission.GameScript);
			}
		}

		public static string GetScriptTriggerName(int playerIndex, GUID missionGuid)
		{
			return $"Player[{playerIndex}].Mission[{missionGuid}]";
		}
	}
}
