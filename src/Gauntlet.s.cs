/*
 * Tracks one player's gauntlet run: drafting a card collection, building a deck from it, then
 * fighting a fixed sequence of stages against random mobs with a limited number of lives. Begin
 * resets the run and starts a draft. SetDeck moves the run from Drafting to OnDeck. BeginNextBout
 * builds a game and records its stage through HandleNextBout, which moves the run to InCombat.
 * Complete records each result, then advances the stage or spends a life. GetRewards holds each
 * bout's gold in RewardsEscrow, and GetFinalRewards pays that gold out together with an emblem
 * roll and, after the final stage, a relic; CompleteLevel then unlocks the next level.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BrisaTec;
using BrisaTec.Ccg;
using BrisaTec.Util;
using static BrisaTec.Util.Json;
using Random = System.Random;

namespace BrisaTec.Ccg
{
    #region GAUNTLET STATE CLASS
	[Serializable] 
	public class GauntletState : BaseGameMode, IJsonSerializeReceiver, ISequencedPersistenceData
	{
		/// <summary>
		/// Seven days in milliseconds: 7*24*60*60*1000 = 604,800,000.
		/// </summary>
		public static long Expiry = 7 * 24 * 60 * 60 * 1000;
		/// <summary>
		/// Begin copies this into Version for each new run.
		/// </summary>
		public static int CurrentVersion = 1;
		/// <summary>
		/// Neither reset nor clear touches Level, so it carries over between runs; only
		/// CompleteLevel raises it.
		/// </summary>
		public int Level = 1;
		public long PersistenceSequenceNumber;

		/// <summary>
		/// Record of one bout: its level, its slot in Stages, the game id, the opponent's name and
		/// art, and the result.
		/// </summary>
		[Serializable]
		public class GauntletStage
		{
			public int StageLevel;
			public int StageIndex;
			public DBID Id;
			public string Name;
			public GUID Art;
			public uint Params;
			public EState State;
			public SGame GameState;
			public GameHistory GameHistory;

			private GauntletStage()
			{
			}

			public GauntletStage(int stageLevel, int stageIndex, DBID id)
			{
				State = EState.None;
				StageLevel = stageLevel;
				StageIndex = stageIndex;
				Id = id;
				GameState = null;
			}

			/// <summary>
			/// A stage becomes InProgress in BeginNextBout and becomes Won or Lost in Complete.
			/// </summary>
			public enum EState
			{
				None,
				InProgress,
				Won,
				Lost
			}
		}

		public enum EAction	// Updates to Client\html\src\SPec.js must match!
		{
			Start,
			Deck,
			Yield,
			Next,
			Continue,
			CollectReward
		}

		/// <summary>
		/// Complete marks a run that ended after at least one stage; None means no run, and Expired
		/// is set only by expire.
		/// </summary>
		public enum EState	// Updates to Client\html\src\SPec.js must match!
		{
			None,
			Expired,
			Drafting,
			OnDeck,
			InCombat,
			Complete
		}
		
		public int Version;
		
		public long StartTime;
		public long LastPlayTime;

		public EState State;
		public int Lives;
		/// <summary>
		/// Index into Stages of the bout being played or about to be played.
		/// </summary>
		public int Stage;
		public int Rounds;
		/// <summary>
		/// Relics and Collection travel with the run: PostReceiveFixup rebuilds DraftState on them.
		/// </summary>
		[HashSetGUID]
		public HashSet<GUID> Relics;
		public CardList Collection;
		public List<int> ColorWeights;
		[HashSetSerialization(Enum = typeof(ManaType))]
		public HashSet<ManaType> AvailableDraftColors;

		public Deck Deck;

		public SDraft DraftState;

		/// <summary>
		/// Copied from the draft parameters in Begin and used as the lower bound in IsDeckValid.
		/// </summary>
		public int MinDeckSize;

		/// <summary>
		/// Stays null until HandleNextBout allocates it for stage 0, sized to the level's stage
		/// count from the gauntlet database.
		/// </summary>
		public GauntletStage[] Stages;
		/// <summary>
		/// Gold withheld from each bout's rewards until GetFinalRewards merges it and sets this
		/// back to null.
		/// </summary>
		public Rewards RewardsEscrow;

		#region Behaviours
		public void OnBeforeJsonSerialize(OptionFlags flags)
		{
		}

		long ISequencedPersistenceData.PersistenceSequenceNumber
		{ 
			get { return PersistenceSequenceNumber; } 
			set { PersistenceSequenceNumber = value; }
		}

		/// <summary>
		/// Wipes the run's data but leaves State, Level, Version, MinDeckSize, Rounds and
		/// RewardsEscrow as they are.
		/// </summary>
		private void clear()
		{
			Lives = 0;
			Stage = 0;
			Relics = null;
			Collection = null;
			ColorWeights = null;
			AvailableDraftColors = null;
			Deck = null;
			DraftState = null;
			Stages = null;
			StartTime = LastPlayTime = 0;
		}
		
		private void reset(string reason)
		{
			if (reason != null)	{ XDebug.Log($"Reset gauntlet state: {reason}"); }
			State = EState.None;
			StartTime = 0;
			LastPlayTime = 0;
			clear();
		}
		
		/// <summary>
		/// Unlike reset, this leaves State at Expired, so InProgress reports false while the expiry
		/// stays visible.
		/// </summary>
		private void expire()
		{
			XDebug.Log($"Expired gauntlet state");
			State = EState.Expired;
			clear();
		}
		
		private static SDraftParameters getDraftParameters()
		{
			return SDraftParameters.GetOrLoadFromResource("DraftParameters");
		}

		private static SDraftParameters getAiDraftParameters()
		{
			return SDraftParameters.GetOrLoadFromResource("DraftParameters");
		}
		
		/// <summary>
		/// A deck loaded without a name gets the localized "DraftDeck" name.
		/// </summary>
		public void OnAfterJsonDeserialize(OptionFlags flags)
		{
			if (Deck != null && Deck.Name == null)
			{
				Deck.Name = Localization.Get("DraftDeck");
			}
		}
		
		/// <summary>
		/// Returns false only when a drafting run lacks its collection, colors or draft. DraftState
		/// is then re-initialized with no rng, sharing this run's Relics, Collection, ColorWeights
		/// and colors. Relics is created first so the draft gets a set. If the draft parameters
		/// fail to load, it still returns true but skips the re-initialization.
		/// </summary>
		public bool PostReceiveFixup()
		{
			if (State == EState.Drafting)
			{
				if (!XDebug.Verify(Collection != null) || !XDebug.Verify(AvailableDraftColors != null) || !XDebug.Verify(DraftState != null))	{ return false; }

				XHashSet.GetOrCreate(ref Relics);
				var draftParameters = getDraftParameters();
				if (XDebug.Verify(draftParameters != null))
				{
					DraftState.Init(null, draftParameters, Relics, Collection, ColorWeights, AvailableDraftColors);
				}
			}
			XHashSet.GetOrCreate(ref Relics);
			return true;
		}
		#endregion

		#region Public Accessors
		/// <summary>
		/// For example, with MinDeckSize 40 a 39-card deck is invalid.
		/// </summary>
		public bool IsDeckValid
		{
			get { return Deck != null && Deck.Count >= MinDeckSize ? true : false; }
		}

		/// <summary>
		/// True for Drafting, OnDeck, InCombat and Complete.
		/// </summary>
		public bool InProgress
		{
			get { return State != EState.None && State != EState.Expired; }
		}

		public bool HasNextBout
		{
			get { return InProgress && State != EState.Complete; }
		}

		public int StageCount
		{
			get { return Stages != null ? Stages.Length : 0; }
		}

		/// <summary>
		/// Requires a valid deck, the InCombat state and an in-range, non-null current stage that
		/// is still InProgress.
		/// </summary>
		public bool InCombat
		{
			get
			{
				if (!IsDeckValid || State != EState.InCombat || Stages == null || Stage < 0 || Stage >= Stages.Length ||
				    Stages[Stage] == null || Stages[Stage].State != GauntletStage.EState.InProgress)
				{
					return false;
				}
				return true;
			}
		}

		/// <summary>
		/// Ends drafting without touching Deck; DraftState is dropped even when the run was not
		/// drafting.
		/// </summary>
		public void SetDeck()
		{
			if (State == EState.Drafting)
			{
				State = EState.OnDeck;
				Stage = 0;
			}
			DraftState = null;
		}
		
		// Updates to Client\html\src\SPec.js must match!
		public string SetDeck(CardList deck, List<GUID> playerModifiers, string name, GUID art, DeckCardback cardback, IPlayerData playerData)
		{
			// Returns an error string for the first failed check, in the order name, art,
			// cardback; null means success. ValidateCardback takes the cardback by ref, so the
			// deck is built with whatever value it leaves.
			if (!Deck.ValidateDeckName(name))
			{
				return "Invalid deck name";
			}
			if (!Deck.ValidateDeckArt(art))
			{
				return "Invalid deck art";
			}
			string err = DeckCardback.ValidateCardback(playerData, ref cardback);
			if (err != null)
			{
				return err;
			}

			// With a null deck the existing Deck is kept and only revalidated below.
			if (deck != null)
			{
				// The submitted list is pruned against the run's Collection before it is copied
				// into a new Deck.
				deck.Prune(Collection);
				this.Deck = new Deck(DBID.Invalid, name, art, cardback, 0l, 0l, deck.Count, DeckFlags.Gauntlet, Deck.FindFirstPlayerModifierOfType(playerModifiers, CardType.Path), Deck.FindFirstPlayerModifierOfType(playerModifiers, CardType.Power), deck.CardColorFlags);
				this.Deck.SetAllCards(deck);
				this.Deck.SetPlayerModifiers(playerModifiers, Relics);
			}

			// On failure the new Deck stays assigned, but State and DraftState are unchanged.
			if (!IsDeckValid)
			{
				return "Invalid deck";
			}

			if (State == EState.Drafting)
			{
				State = EState.OnDeck;
				Stage = 0;
			}
			DraftState = null;
			LastPlayTime = XTime.Milliseconds;
			return null;
		}

		/// <summary>
		/// Both lookups run before reset, so a failure returns false and leaves the previous run
		/// intact. Relics, Collection, ColorWeights and AvailableDraftColors are handed to the new
		/// SDraft, so later drafting changes them in place.
		/// </summary>
		public bool Begin(Rng rng, Dictionary<GUID, uint> availablePrestigeCards)
		{
			var draftParameters = getDraftParameters();
			if (!XDebug.Verify(draftParameters != null))
			{
				return false;
			}
			
			var levelData = MTSingleton<WorldDatabase>.Instance.GetGauntletLevelData(Level);
			if (!XDebug.Verify(levelData != null))
			{
				return false;
			}
			
			reset("begin");

			Version = CurrentVersion;
			StartTime	= LastPlayTime = XTime.Milliseconds;
			State				= EState.Drafting;
			Lives				= levelData.Lives;
			Stage				= 0;
			Relics				= new HashSet<GUID>();
			Collection			= new CardList();
			ColorWeights		= SDraft.GetDefaultColorWeights();
			AvailableDraftColors = new HashSet<ManaType>();
			// Adds every mana type from Blue up to, but not including, Count.
			for (var mana = ManaType.Blue; mana < ManaType.Count; ++mana)
			{
				AvailableDraftColors.Add(mana);
			}
			DraftState			= new SDraft(rng, draftParameters, Relics, Collection, ColorWeights, AvailableDraftColors, availablePrestigeCards);				
			MinDeckSize			= draftParameters.MinDeckSize;
			// Stages is set up later, by the first HandleNextBout.
			Stages				= null;
			return true;
		}

		/// <summary>
		/// Null outside OnDeck and InCombat or when Stage is out of range. It is also null when
		/// OnDeck after a win, because the next stage's slot is not filled until its bout begins.
		/// </summary>
		private GauntletStage currentStage
		{
			get
			{
				if (!XDebug.VerifyWarn(State == EState.OnDeck || State == EState.InCombat))
				{
					return null;
				}
				if (!XDebug.Verify(Stages != null && Stage >= 0 && Stage < Stages.Length))
				{
					return null;
				}
				return Stages[Stage];
			}
		}

		public string CurrentOpponentName
		{
			get
			{
				var stage = currentStage;
				if (!XDebug.VerifyWarn(stage != null))
				{
					return null;
				}
				return stage.Name;
			}
		}

		public GUID CurrentOpponentArt
		{
			get
			{
				var stage = currentStage;
				if (!XDebug.VerifyWarn(stage != null))
				{
					return GUID.Invalid;
				}
				return stage.Art;
			}
		}
	
		/// <summary>
		/// Stores the stage in its slot and switches the run to InCombat. A retry after a loss
		/// replaces the Lost entry at the same index. The array is only allocated when the first
		/// stored stage has index 0.
		/// </summary>
		public bool HandleNextBout(GauntletStage stage)
		{
			if (!XDebug.Verify(stage != null)) { return false; }
			if (!XDebug.Verify(stage.StageLevel == Level)) { return false; }
			
			var gsd = MTSingleton<WorldDatabase>.Instance.gauntletdb;
			int numStages = gsd.GetNumStagesInLevel(Level);
			if (!XDebug.Verify(numStages > 0)) { return false; }
			
			if (!XDebug.Verify(stage.StageIndex >= 0 && stage.StageIndex < numStages)) { return false; }

			if (Stages == null)	
			{ 
				if (!XDebug.Verify(stage.StageIndex == 0)) { return false; }
				Stages = new GauntletStage[numStages];
			}
			
			Stages[stage.StageIndex] = stage;
			State = EState.InCombat;
			
			return true;
		}
		
		/// <summary>
		/// The next bout: the player against a mob of the stage's health and initiative, in the look of
		/// a gauntlet mob. The run enters it (HandleNextBout); null when there is none.
		/// </summary>
		public GameSetup BeginNextBout(IRng rng, GameSettings settings, PlayerSetup human, string locale)
		{
			// Null when the deck is invalid or the database has no data for this level and stage.
			GauntletData stageData = IsDeckValid ? MTSingleton<WorldDatabase>.Instance.GetGauntletData(Level, Stage) : null;
			if (stageData == null)	{ return null; }
			human.MatchType = MatchType.Gauntlet;
			if (!initializePlayer(settings, human))	{ return null; }
			PlayerSetup mob = getRandomMob(settings, rng, MatchType.Gauntlet, GUID.Invalid, human, 1, human.Level, locale);
			if (mob == null)	{ return null; }
			mob.MatchType = MatchType.Gauntlet;
			// The mob takes its health and initiative from the stage data.
			mob.health = stageData.Health;
			mob.initiative = stageData.Initiative;
			var looks = MTSingleton<WorldDatabase>.Instance.gauntletmobdb.Data;
			if (looks != null && looks.Count > 0)
			{
				// Picks a portrait from gauntletmobdb with a random index bounded by the entry
				// count.
				mob.portrait = looks[(int)rng.GenerateUint((uint)looks.Count)].Portrait;
			}
			// OR-ing with 1 makes the seed odd and never zero; for example, a draw of 4 becomes 5.
			var setup = new GameSetup(generateGameId(Stage), (ulong)rng.GenerateUint() | 1uL, MatchType.Gauntlet, GameMode.FreeForAll);
			setup.players.Add(human);
			setup.players.Add(mob);
			SpecialEventsDatabase.SpecialEventsSetup(setup, settings, rng);
			var stage = new GauntletStage(Level, Stage, setup.id)
			{
				Name = mob.name,
				Art = mob.portrait,
				State = GauntletStage.EState.InProgress,
			};
			// If HandleNextBout rejects the stage, the built setup is discarded, though
			// human.MatchType has already been changed.
			return HandleNextBout(stage) ? setup : null;
		}

		private static DBID generateGameId(int stage)
		{
			return DBID.Generate(DBID.Class.Game, stage);
		}

		/// <summary>
		/// Ignored unless stage and dbid match the current InProgress bout. A win on the last stage
		/// of three (Stage 2) completes the run, while a win on Stage 1 moves to Stage 2 OnDeck. A
		/// loss with Lives &gt; 1 spends a life and retries the same stage; the last life ends the
		/// run. With neither flag set, the stage is marked Lost without costing a life.
		/// </summary>
		public void Complete(int stage, DBID dbid, bool won, bool lose)
		{
			if (!XDebug.Verify(Stages != null && stage >= 0 && Stages.Length > stage && Stages[stage] != null))	{ return; }
			if (!XDebug.Verify(State == EState.InCombat))															{ return; }
			if (!XDebug.Verify(Stage == stage && Stages[Stage].Id == dbid && Stages[Stage].State == GauntletStage.EState.InProgress))	{ return; }

			if (won)
			{
				Stages[Stage].State = GauntletStage.EState.Won;
				if (Stage >= Stages.Length - 1)
				{
					State = EState.Complete;
				}
				else
				{
					Stage += 1;
					State = EState.OnDeck;
				}
			}
			else if (lose)
			{
				Stages[Stage].State = GauntletStage.EState.Lost;
				if (Lives > 1)
				{
					Lives -= 1;
					State = EState.OnDeck;
				}
				else
				{
					Lives = 0;
					State = Stage == 0 ? EState.None : EState.Complete;	// EState.Complete shows in Town is Failed state (e.g. as opposed to None, which collapses the UI)
				}
				// A standalone client clears its in-progress flag and saves locally when the run
				// collapses to None.
				if (State == EState.None && ClientController.Instance.IsStandAlone)
				{
					ClientController.Instance.GauntletInProgress = false;
					ClientController.Instance.SaveLocal();
				}
			}
			else	// Trainer
			{
				Stages[Stage].State = GauntletStage.EState.Lost;
				State = EState.OnDeck;
			}
			LastPlayTime = XTime.Milliseconds;
		}
		
		/// <summary>
		/// Accepted only after the final stage is won. Level stops at GetNumLevels: with 5 levels,
		/// Level 5 stays 5.
		/// </summary>
		public void CompleteLevel(int level, DBID dbid)
		{
			if (!XDebug.Verify(Level == level)) 																													{ return; }
			if (!XDebug.Verify(Stages != null && Stages.Length != 0 && Stages[Stages.Length-1] != null))															{ return; }
			if (!XDebug.Verify(State == EState.Complete))																										{ return; }
			if (!XDebug.Verify(Stage == Stages.Length - 1 && Stages[Stage].Id == dbid && Stages[Stage].State == GauntletStage.EState.Won))	{ return; }
			
			var gsd = MTSingleton<WorldDatabase>.Instance.gauntletdb;
			if (XDebug.Verify(Level < gsd.GetNumLevels()))
			{
				Level += 1;
			}
		}
		
		/// <summary>
		/// Unlike the private reset, this also clears and saves a standalone client's in-progress
		/// flag.
		/// </summary>
		public void Reset(string reason)
		{
			reset(reason);
			if (ClientController.Instance.IsStandAlone)
			{
				ClientController.Instance.GauntletInProgress = false;
				ClientController.Instance.SaveLocal();
			}
		}

		/// <summary>
		/// Reads Stages[Stage], so for a non-final win it must run before Complete; after Complete
		/// it finds the next stage's empty slot and returns null. Gold entries are moved into
		/// RewardsEscrow, zeroed, then removed, so the returned rewards carry no gold but do carry
		/// a gauntlet stage marker.
		/// </summary>
		public Rewards GetRewards(IRng rng, GameSetup gameSetup, IServerSettings serverSettings, GameResult gameResult, IPlayerData playerData)
		{
			if (!XDebug.Verify(Stages != null))	{ return null; }
			if (!XDebug.Verify(Stage < Stages.Length))	{ return null; }
			if (!XDebug.Verify(Stages[Stage] != null))	{ return null; }
			if (!XDebug.Verify(gameResult != null))	{ return null; }
			if (!XDebug.Verify(playerData != null))	{ return null; }
			
			GameResultPlayer playerResult = gameResult.GetPlayerResult(playerData.AccountId);
			if (!XDebug.Verify(playerResult != null)) { return null; }
			
			Rewards rewards = GetStandardRewards(rng, gameSetup, serverSettings, playerData, gameResult, "Gauntlet", 1, true, true, true, false, false, true);
			// Only a win on the last stage earns the extra coin and the bonus-pool gold.
			if (Stage == Stages.Length -1 && playerResult.IsWinner)
			{
				rewards.AddGold(serverSettings.GameSettings.PerfectGauntletExtraCoin);
				var extraTrickle = ExtractTrickleGoldFromBonusPools(serverSettings.GameSettings, playerData, false, 0, serverSettings.GameSettings.PerfectGauntletExtraBonusCoin, true);
				rewards.AddGold(extraTrickle);
			}
			foreach (var r in rewards)
			{
				var type = r.type;
				if (type == Rewards.Type.Gold)
				{
					if (RewardsEscrow == null)
					{
						RewardsEscrow = new Rewards();
					}
					RewardsEscrow.AddGold(r.value.iValue);
					r.value.iValue = 0;
				}
			}
			rewards.rewards.RemoveAll(reward => (reward.type == Rewards.Type.Gold) && (reward.value.iValue == 0));
			rewards.AddGauntletStage(Stage, Stages[Stage].Id, playerResult.IsWinner, playerResult.IsLoser);
			return rewards;
		}
		
		/// <summary>
		/// CrystalChance is discarded and EmblemChance is forced to 0; in this mode emblems come
		/// only from the roll in GetFinalRewards.
		/// </summary>
		public static void GetRewardsPreview(IServerSettings serverSettings, IPlayerData playerData, out int Coin, out bool BonusCoin, out int Xp, out int EmblemChance, out int SingleCardReward, out int LoserCoin)
		{
			int CrystalChance;
			GetStandardRewardsPreview(serverSettings, playerData, MatchType.Gauntlet, 1, false, out Coin, out BonusCoin, out Xp, out EmblemChance, out SingleCardReward, out LoserCoin, out CrystalChance);
			EmblemChance = 0;
		}
		
		public Rewards GetFinalRewards(IServerSettings serverSettings, IPlayerData playerData, IRng rng)
		{
			if (!XDebug.Verify(playerData != null))	{ return null; }
			if (!XDebug.Verify(State == EState.Complete || State == EState.OnDeck))	{ return null; }

			// When losing a level, Stage is incremented however Winrate is stored at Stage. Roll back Stage so we get the right values.
			var currentStage = Stages?.ElementAtOrDefault(Stage);

			// This rollback changes Stage for good. For example, after winning stages 0 and 1 with
			// Stage at the empty slot 2, Stage falls back to 1.
			if (currentStage == null && Stage > 0)
			{
				Stage--;
				currentStage = Stages?.ElementAtOrDefault(Stage);
			}

			// The last won stage: the current one if it is Won, otherwise the one before. A Lost
			// stage 2 gives 1, and a Lost stage 0 gives -1, which skips the emblem roll.
			var rewardsStage = currentStage?.State == GauntletStage.EState.Won ? Stage : Stage - 1;


			var rewards = new Rewards();
			// Escrowed gold is merged in once, then the escrow is cleared so it cannot be paid out
			// again.
			rewards = Rewards.Merge(rng, serverSettings, playerData, rewards, RewardsEscrow);
			RewardsEscrow = null;

			if (rewardsStage >= 0)
			{
				// Reward emblem
				var stageData = MTSingleton<WorldDatabase>.Instance.GetGauntletData(Level, rewardsStage);
				
				// The emblem is granted when a roll from GenerateInt(100) is less than or equal to
				// the stage's EmblemChance.
				if (XDebug.Verify(stageData != null) && rng.GenerateInt(100) <= stageData.EmblemChance)
				{
					rewards.AddEmblems(1);
				}
			}

			var maxStage = MTSingleton<WorldDatabase>.Instance.gauntletdb.GetNumStagesInLevel(Level);
			// Reaching the last stage adds a relic from the unowned-relic loot table, plus a level
			// marker unless this is the last level.
			if (rewardsStage == maxStage - 1)
			{
				// Reward legendary card
				BaseGameMode.AddRewardsFromLootTable(serverSettings, playerData, rng, rewards, LootTableDatabase.RandomUnownedRelicTable);
				
				if ((currentStage != null) && (Level < MTSingleton<WorldDatabase>.Instance.gauntletdb.GetNumLevels()))
				{
					rewards.AddGauntletLevel(Level, currentStage.Id);
				}
			}

			return rewards;
		}
		#endregion
	}
	#endregion
}
