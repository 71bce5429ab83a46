/*
 * Shows one player of a card game on the board and keeps it tied to the game state: most state
 * queries ask GameController's SGame by the player index, and return neutral values when no game
 * is valid. Init must run first. It records identity and setup, builds the selection controller
 * and the mana gem array, and registers the entity. It then initialises the slots, library,
 * graveyard, portrait, mana bar, hand and, for a local AI, the AI component. Lane, artifact and
 * health methods keep the shown board in step with the game: creatures and enchantments sit in the
 * team's lanes, and artifacts sit in an array beside the slots that can be compacted. All emotes
 * share one bubble, and its hide coroutine restarts with each new emote.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using BrisaTec;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
	/// <summary>
	/// As a player it carries no card, so its card members return null, invalid ids and lane -1.
	/// </summary>
	public class Player : Entity, IEntity
	{
		[Header("Board")]
		public Portrait portrait;
		public Library library;
		public Graveyard graveyard;
		public BaseHand hand;
		public ManaBarBase manaBar;
		public ManaBubble manaBubble;
		public BurnHealthIndicator burnHealthIndicator;
		public PathObject path;
		public PowerObject power;
		public Transform pathTooltipTarget;
		public Transform powerTooltipTarget;
		public Transform banishTarget;
		public PlayerModifierSlot[] playerModifierSlots = new PlayerModifierSlot[0];
		public Emote emoteControl;
		public SelectionController selectionController;
		public GameTimer decisionTimer;
		public Button endTurnButton;
		public Button HandButton;
		public GameObject manaBarZone;

		// Seconds an emote stays up per character beyond the minimum.
		const float emoteMinDisplaySec = 2.0f;
		const float emoteSecPerChar = 0.05f;
		const float emoteMaxDisplaySec = 6.0f;
		const float emoteFadeSec = 0.5f;

		/// <summary>
		/// Invalid and -1 until Init runs; Desc, PlayerIdx and every game lookup use index, so
		/// calls made before Init pass -1.
		/// </summary>
		IID iid = IID.Invalid;
		int index = -1;
		PlayerSetup setupData;
		bool isAi;
		bool isLocal;
		int curHealth;
		/// <summary>
		/// Holds one counter per ManaType value once Init runs; UpdateMana replaces it with a copy
		/// of the game's gems.
		/// </summary>
		int[] manaGems = new int[0];
		/// <summary>
		/// Init sizes it to the larger of the setup's modifier maximum and the slot count, so it
		/// can hold more entries than there are slots.
		/// </summary>
		PlayerModifier[] playerModifiers = new PlayerModifier[0];
		/// <summary>
		/// Set through the EndTurnStage property; EndTurnReady holds for Ready and for every later
		/// stage.
		/// </summary>
		EndTurnStage endTurnStage = EndTurnStage.None;

		// ---------------------------------------------------------------- IEntity

		public IID Iid { get { return iid; } }
		public string Desc { get { return string.Format("Player[{0}]", index); } }
		public int PlayerIdx { get { return index; } }
		public bool HasCard { get { return false; } }
		public BaseCard Card { get { return null; } }
		public GUID CardGuid { get { return GUID.Invalid; } }
		public CardData CardData { get { return null; } }
		public int Lane { get { return -1; } }
		public ActionTarget.Type ActionTargetType { get { return ActionTarget.Type.Player; } }
		public ActionTarget BuildActionTarget() { return new ActionTarget(ActionTarget.Type.Player, index, TeamIndex, -1, iid); }
		public SAbilities Abilities
		{
			get
			{
				// With no valid game SPlayer is null, and the default abilities are returned.
				var splayer = SPlayer;
				return splayer != null ? splayer.Abilities : default(SAbilities);
			}
		}
		public MonoBehaviour ToMonoBehaviour() { return this; }
		public Transform Transform { get { return transform; } }
		public override IEntity IEntity { get { return this; } }

		// ---------------------------------------------------------------- state

		public int Index { get { return index; } }
		public PlayerSetup SetupData { get { return setupData; } }
		public DBID AccountId { get { return setupData != null ? setupData.controller : DBID.Invalid; } }
		public string Name
		{
			get
			{
				// Returns an empty string, not null, both without setup data and when the cached
				// name is null.
				if (setupData == null)
				{
					return "";
				}
				return setupData.CachedPlayerName.Name ?? "";
			}
		}
		public GUID PortraitGuid { get { return setupData != null ? setupData.portrait : GUID.Invalid; } }
		public bool IsAi { get { return isAi; } }
		public bool IsLocal { get { return isLocal; } }
		/// <summary>
		/// Reads the setup, not the flag given to Init: the player is a mob when the setup names a
		/// mob guid or marks the player as AI.
		/// </summary>
		public bool IsMob { get { return setupData != null && (setupData.mobGuid != GUID.Invalid || setupData.isAi); } }
		/// <summary>
		/// Looks the component up on every read; Init adds it only for an AI player run on this
		/// device.
		/// </summary>
		public AI AI { get { return GetComponent<AI>(); } }
		public int CurHealth { get { return curHealth; } }
		public int[] ManaGems { get { return manaGems; } }

		public SPlayer SPlayer
		{
			get { return GameController.IsGameValid ? GameController.Instance.SGame.GetPlayer(index) : null; }
		}

		public int TeamIndex
		{
			// Gives team 0 when no game is valid, so Team and the lane methods then use that team.
			get { return GameController.IsGameValid ? GameController.Instance.SGame.GetTeamIndex(index) : 0; }
		}

		public Team Team { get { return GameController.GetTeam(TeamIndex); } }

		public Player Opposite
		{
			get { return GameController.IsGameValid ? GameController.Instance.GetOppositePlayer(index) : null; }
		}

		public bool IsFrontPlayer { get { return GameController.IsInstantiated && GameController.Instance.FrontPlayerIdx == index; } }
		/// <summary>
		/// A back player is any player other than the front one whose relation to the front player
		/// is hostile.
		/// </summary>
		public bool IsBackPlayer { get { return GameController.IsInstantiated && !IsFrontPlayer && GameController.Instance.GetRelation(GameController.Instance.FrontPlayerIdx, index).IsRelationHostile(); } }
		public bool IsCurrentTurn { get { return GameController.IsGameValid && GameController.Instance.SGame.IsPlayersTurn(index); } }

		/// <summary>The board shows this player's choices (it's played here, or the game is watched from his side).</summary>
		public bool IsUiVisible
		{
			get
			{
				if (!GameController.IsInstantiated)
				{
					return false;
				}
				// In a live game only the local human's choices show; otherwise only the front
				// player's choices show.
				if (GameController.Instance.IsLive)
				{
					return isLocal && !isAi;
				}
				return IsFrontPlayer;
			}
		}

		/// <summary>The person at this device may act for this player.</summary>
		public bool IsUiEnabled
		{
			// An AI player is never controlled from the UI, even when it runs on this device.
			get { return isLocal && !isAi && GameController.IsInstantiated && GameController.Instance.IsLive; }
		}

		public EndTurnStage EndTurnStage
		{
			get { return endTurnStage; }
			set { endTurnStage = value; }
		}

		/// <summary>
		/// Relies on the enum order: Ready and every stage after it count as ended.
		/// </summary>
		public bool EndTurnReady { get { return endTurnStage >= EndTurnStage.Ready; } }

		/// <summary>
		/// The end turn button's click: the person at this device ends this player's turn, unless a
		/// tutorial holds it or reminds him of what the turn still offers; in a puzzle, ending the turn gives the puzzle up to try it again.
		/// </summary>
		public void ClickEndTurn()
		{
			// All guards run before any reminder or action: the click is dropped when the UI may
			// not act, the turn has already ended, normal turn actions are not allowed, or the
			// tutorial blocks it.
			if (!IsUiEnabled || EndTurnReady || !GameController.CanPerformNormalTurnActions(index) || !TutorialController.CanEndTurn())
			{
				return;
			}
			// A tutorial's reminder of what the turn still offers shows in place of ending it.
			if (TutorialController.ShowEndTurnReminder())
			{
				return;
			}
			// A puzzle hands the click to Puzzle and sends no end turn action.
			if (GameController.Instance.MatchType == MatchType.Puzzle)
			{
				Puzzle.OnClickEndTurn(index);
				return;
			}
			// Builds the end turn action from the game's player at this index with the Ready
			// stage, and performs it with this player as the source.
			GamePerformer.Instance.Perform(this, GameAction.BuildEndTurn(GameController.Instance.SGame.GetPlayer(index), EndTurnStage.Ready), true, false);
		}

		/// <summary>The shown end of turn is taken back (the game reset it); false when the player had not ended it.</summary>
		public bool CancelEndTurnReady()
		{
			bool wasReady = EndTurnReady;
			// Clearing the stage makes EndTurnReady false, so ClickEndTurn accepts the next click
			// again.
			endTurnStage = EndTurnStage.None;
			return wasReady || endTurnStage == EndTurnStage.None;
		}

		/// <summary>The context menu of this player's portrait (the one the portrait opens), null until it first opens.</summary>
		public PortraitContextMenu ContextMenu { get { return portrait != null ? portrait.ContextMenu : null; } }

		public bool HasActiveContextMenu
		{
			// Counts as open only while the menu's object is active in the hierarchy; a menu that
			// exists but is hidden counts as closed.
			get { return ContextMenu != null && ContextMenu.gameObject.activeInHierarchy; }
		}

		/// <summary>Hidden cards of the other player may be shown to this one (himself and his allies).</summary>
		public bool CanSeeHiddenInfoFrom(int playerIndex)
		{
			// A player always sees his own cards, even without a valid game; other players' cards
			// need a valid game and a friendly relation.
			if (playerIndex == index)
			{
				return true;
			}
			return GameController.IsGameValid && GameController.Instance.GetRelation(index, playerIndex).IsRelationFriendly();
		}

		public bool CanBurn
		{
			get
			{
				return GameController.IsGameValid && canBurn(GameController.Instance.SGame);
			}
		}

		/// <summary>The player may still burn a card for mana this turn in the given state.</summary>
		public bool canBurn(SGame sgame)
		{
			// Takes the state as a parameter so any state can be asked, not only the current one;
			// a null state or an index outside it gives false.
			if (sgame == null || !sgame.IsValidPlayerIndex(index))
			{
				return false;
			}
			return sgame.GetPlayer(index).IsBurnActionAvailable;
		}

		public Portrait Portrait { get { return portrait; } }
		public Library Library { get { return library; } }
		public Graveyard Graveyard { get { return graveyard; } }
		public BaseHand Hand { get { return hand; } }
		public ManaBarBase ManaBar { get { return manaBar; } }
		public ManaBubble ManaBubble { get { return manaBubble; } }
		public BurnHealthIndicator BurnHealthIndicator { get { return burnHealthIndicator; } }
		/// <summary>
		/// Falls back to the player's own transform when no banish target is set.
		/// </summary>
		public Transform BanishTarget { get { return banishTarget != null ? banishTarget : transform; } }
		public Emote EmoteControl { get { return emoteControl; } }
		public SelectionController SelectionController { get { return selectionController; } }
		public PlayerModifierSlot[] PlayerModifierSlots { get { return playerModifierSlots; } }
		public PlayerModifier[] PlayerModifiers { get { return playerModifiers; } }
		public Dictionary<Card, ActionTarget> LibraryCardTargets { get; set; }

		public PathObject Path
		{
			get { return path; }
			set { path = value; }
		}

		public PowerObject Power
		{
			get { return power; }
			set { power = value; }
		}

		/// <summary>Where the path's and the power's cards sit, shown as their tooltips.</summary>
		public Transform PathTooltipTarget { get { return pathTooltipTarget; } }
		public Transform PowerTooltipTarget { get { return powerTooltipTarget; } }

		public IEnumerable<Lane> Lanes
		{
			get
			{
				// Being an iterator, it computes the range on each enumeration. A missing team or
				// lane list yields nothing, and null lanes inside the range are skipped.
				int left, right;
				GetLaneIndexes(out left, out right);
				var team = Team;
				if (team == null || team.Lanes == null)
				{
					yield break;
				}
				for (int i = left; i <= right; i++)
				{
					var lane = team.Lanes.Get(i);
					if (lane != null)
					{
						yield return lane;
					}
				}
			}
		}

		/// <summary>The creatures in this player's lanes.</summary>
		public IEnumerable<Creature> Creatures
		{
			get
			{
				// Lanes without a creature are skipped, so there are at most as many creatures as
				// lanes.
				foreach (var lane in Lanes)
				{
					if (lane.CreatureInLane != null)
					{
						yield return lane.CreatureInLane;
					}
				}
			}
		}

		// ---------------------------------------------------------------- setup

		public void Init(GameSetup gameSetup, IID iid, int playerIndex, PlayerSetup setupData, bool isAi, bool isLocal,
			IID playerModifierSlotStartIid, IID libraryIid, IID graveyardIid, int curHealth, int libraryCount)
		{
			// Identity, index and setup are stored before base.Init and AddEntity, so they are in
			// place when the entity registers.
			this.iid = iid;
			this.index = playerIndex;
			this.setupData = setupData;
			// A new selection controller replaces any one assigned in the inspector.
			selectionController = new SelectionController(this);
			this.isAi = isAi;
			this.isLocal = isLocal;
			this.curHealth = curHealth;
			this.manaGems = new int[Enum.GetValues(typeof(ManaType)).Length];
			base.Init();
			GameController.AddEntity(this);

			// Without setup data the slot count is used; either way the array is at least as long
			// as the slot list, so every slot index is valid in GetPlayerModifier.
			int slotCount = setupData != null ? setupData.PlayerModifiersMax : playerModifierSlots.Length;
			playerModifiers = new PlayerModifier[Math.Max(slotCount, playerModifierSlots.Length)];
			for (int i = 0; i < playerModifierSlots.Length; i++)
			{
				if (playerModifierSlots[i] != null)
				{
					// Slot IIDs follow on from the given start: with a start of 100, slot 2 gets
					// 102. Null slots keep their place, so later slots still get the start plus
					// their own index.
					playerModifierSlots[i].Init(this, i, new IID(playerModifierSlotStartIid.value + (uint)i));
				}
			}
			if (library != null)
			{
				library.Init(this, libraryIid, libraryCount);
			}
			if (graveyard != null)
			{
				graveyard.Init(this, graveyardIid);
			}
			if (portrait != null)
			{
				portrait.Init(this);
			}
			if (manaBar != null)
			{
				manaBar.Init(this);
			}
			if (burnHealthIndicator != null)
			{
				burnHealthIndicator.Init(curHealth);
			}
			if (emoteControl != null)
			{
				// Emotes start muted when the game has muted this player's account.
				bool muted = GameController.IsInstantiated && GameController.Instance.IsMuted(AccountId);
				emoteControl.Init(this, muted);
			}
			if (hand != null)
			{
				hand.Init(this);
			}
			// Only an AI run on this device gets an AI component; an existing one is reused and
			// initialised again.
			if (isAi && isLocal)
			{
				var ai = GetComponent<AI>();
				if (ai == null)
				{
					ai = gameObject.AddComponent<AI>();
				}
				ai.Init();
			}
		}

		// ---------------------------------------------------------------- lanes

		public Lane GetLaneByIndex(int laneIndex)
		{
			var team = Team;
			// Returns null when the team can't be found.
			return team != null ? team.GetLaneByIndex(laneIndex) : null;
		}

		/// <summary>The first and last lane index this player plays in.</summary>
		public void GetLaneIndexes(out int left, out int right)
		{
			// Returns lanes 0 to 6 when no game is valid.
			left = 0;
			right = 6;
			if (!GameController.IsGameValid)
			{
				return;
			}
			var sgame = GameController.Instance.SGame;
			// In a four player game the team's primary player gets lanes 0 to 6, and the other
			// player gets 6 to LanesPerSide - 1; with LanesPerSide of 10 that is 6 to 9. A missing
			// team counts as primary.
			if (sgame.IsFourPlayer)
			{
				var team = Team;
				bool primary = team == null || team.PrimaryPlayerIndex == index;
				left = primary ? 0 : 6;
				right = primary ? 6 : sgame.LanesPerSide - 1;
			}
			else
			{
				// Otherwise the player spans every lane of the side, 0 to LanesPerSide - 1.
				right = sgame.LanesPerSide - 1;
			}
		}

		public void AddCreatureToLane(Creature creature, Lane lane, int laneLine, bool updateLaneLine)
		{
			// A failed check stops the call before any lane changes.
			if (!XDebug.Verify(creature != null && lane != null))
			{
				return;
			}
			// Clearing the creature from every lane first keeps it in a single lane, also when it
			// moves within the team.
			RemoveCreatureFromLane(creature);
			lane.CreatureInLane = creature;
			creature.SetLaneLine(laneLine);
			creature.lane = lane;
			// updateLaneLine chooses whether the creature's UpdateLaneLine runs after the new lane
			// and line are set.
			if (updateLaneLine)
			{
				creature.UpdateLaneLine();
			}
		}

		public void RemoveCreatureFromLane(Creature creature)
		{
			if (creature == null)
			{
				return;
			}
			var team = Team;
			if (team == null || team.Lanes == null)
			{
				return;
			}
			// Scans every lane of the team instead of trusting creature.lane, so the creature is
			// cleared wherever it sits; lanes of other teams are not searched.
			for (int i = 0; i < team.Lanes.Count; i++)
			{
				var lane = team.Lanes.Get(i);
				if (lane != null && lane.CreatureInLane == creature)
				{
					lane.CreatureInLane = null;
				}
			}
		}

		public void AddEnchantmentToLane(LaneEnchantment enchantment, Lane lane)
		{
			if (!XDebug.Verify(enchantment != null && lane != null))
			{
				return;
			}
			// As with creatures, the enchantment is first cleared from any lane of the team, so it
			// ends up in only one lane.
			RemoveEnchantmentFromLane(enchantment);
			lane.Enchantment = enchantment;
			enchantment.SetLane(lane);
		}

		public void RemoveEnchantmentFromLane(LaneEnchantment enchantment)
		{
			if (enchantment == null)
			{
				return;
			}
			var team = Team;
			if (team == null || team.Lanes == null)
			{
				return;
			}
			for (int i = 0; i < team.Lanes.Count; i++)
			{
				var lane = team.Lanes.Get(i);
				if (lane != null && lane.Enchantment == enchantment)
				{
					lane.Enchantment = null;
				}
			}
		}

		/// <summary>Makes the creature of a summoned card and puts it in the lane.</summary>
		public Creature Summon(IID creatureIid, Card card, Lane lane, int laneLine, ushort standardActions, ushort moveActions,
			SCreature.CreatureFlags flags, Creature.PresentationFlag presentationFlags, int attack, int curHealth, int maxHealth)
		{
			if (!XDebug.Verify(card != null && lane != null))
			{
				return null;
			}
			var creature = Creature.Instantiate();
			// A null result from Creature.Instantiate returns null before any lane changes.
			if (!XDebug.Verify(creature != null))
			{
				return null;
			}
			// The creature is initialised before it enters the lane, set idle once it is placed,
			// and only then reported to the hints.
			creature.Init(creatureIid, card, lane.TeamIndex, standardActions, moveActions, flags, presentationFlags, attack, curHealth, maxHealth);
			AddCreatureToLane(creature, lane, laneLine, true);
			creature.SetState(Creature.State.IdleInPlay);
			GameController.Instance.Hints.OnEnterPlay(creature);
			return creature;
		}

		/// <summary>Makes the shown enchantment of a card cast on a lane.</summary>
		public LaneEnchantment Enchant(IID enchantmentIid, Card card, Lane lane)
		{
			if (!XDebug.Verify(card != null && lane != null))
			{
				return null;
			}
			// The enchantment is built for the lane, initialised with this player as owner, and
			// then placed.
			var enchantment = LaneEnchantment.Instantiate(lane);
			enchantment.Init(this, enchantmentIid, card, lane);
			AddEnchantmentToLane(enchantment, lane);
			return enchantment;
		}

		public void UpdatePlayerModifierActionIndicators()
		{
			foreach (var pm in playerModifiers)
			{
				if (pm != null)
				{
					pm.UpdateActionIndicators();
				}
			}
		}

		public void UpdateCreatureActionIndicators()
		{
			// Walks Creatures, so only creatures in this player's own lane range are updated.
			foreach (var creature in Creatures)
			{
				creature.UpdateActionIndicators();
			}
		}

		// ---------------------------------------------------------------- cards

		/// <summary>A card leaves the hand for the graveyard (or the banished pile).</summary>
		public void Discard(Card card, bool banished)
		{
			if (!XDebug.Verify(card != null))
			{
				return;
			}
			// The card leaves the hand first and is then sent to the graveyard or banished; with
			// no hand, only the move happens.
			if (hand != null)
			{
				hand.TryRemove(card);
			}
			if (banished)
			{
				card.BanishFromGame();
			}
			else
			{
				card.SendToGraveyard();
			}
		}

		public void UpdateMana(ManaBarBase.RefreshCause cause, int[] mana, int[] temp, int[] gems)
		{
			if (gems != null)
			{
				// Keeps a copy, so later changes to the caller's array don't change ManaGems; null
				// gems keep the previous counts.
				manaGems = (int[])gems.Clone();
			}
			if (manaBar != null)
			{
				manaBar.UpdateMana(cause, gems, mana, temp);
			}
		}

		public void ModifyHealth(int newHealth, int delta)
		{
			// Validate later compares this stored value with the game's health.
			curHealth = newHealth;
			if (portrait != null && portrait.Health != null)
			{
				portrait.Health.SetHealth(newHealth);
			}
			if (burnHealthIndicator != null)
			{
				burnHealthIndicator.SetHealthText(newHealth);
			}
		}

		public void PresentSavedByCantTakeDamageBelowOne(List<SCardAbility> savingAbilities)
		{
			// Does nothing for a null or empty list or without a portrait; otherwise each saving
			// ability is only logged.
			if (savingAbilities == null || savingAbilities.Count == 0 || portrait == null)
			{
				return;
			}
			foreach (var ability in savingAbilities)
			{
				XDebug.Log("{0} saved from death by {1}", this, ability);
			}
		}

		// ---------------------------------------------------------------- artifacts

		public PlayerModifierSlot GetPlayerModifierSlot(int slotIndex)
		{
			// An out of range index gives null instead of throwing.
			return slotIndex >= 0 && slotIndex < playerModifierSlots.Length ? playerModifierSlots[slotIndex] : null;
		}

		public PlayerModifier GetPlayerModifier(int slotIndex)
		{
			return slotIndex >= 0 && slotIndex < playerModifiers.Length ? playerModifiers[slotIndex] : null;
		}

		public void SetPlayerModifier(PlayerModifier playerModifier, int slotIndex)
		{
			// An index outside the modifier array is reported and the call is ignored.
			if (!XDebug.Verify(slotIndex >= 0 && slotIndex < playerModifiers.Length))
			{
				return;
			}
			playerModifiers[slotIndex] = playerModifier;
		}

		/// <summary>Makes the shown artifact of a card in the slot.</summary>
		public PlayerModifier SetPlayerModifier(IID iid, IID cardIid, int slotIndex)
		{
			var slot = GetPlayerModifierSlot(slotIndex);
			// A missing prefab, slot or card returns null before anything is created.
			var prefab = GlobalSingleton<GameDatabase>.Instance.prefabs.PlayerModifier;
			var card = GameController.Instance.GetObject<BaseCard>(cardIid);
			if (!XDebug.Verify(prefab != null && slot != null && card != null))
			{
				return null;
			}
			// Instantiated with instantiateInWorldSpace false, so the artifact takes its placement
			// relative to the slot.
			var playerModifier = Instantiate(prefab, slot.transform, false);
			playerModifier.Init(this, iid, card, slot, slotIndex, true);
			SetPlayerModifier(playerModifier, slotIndex);
			return playerModifier;
		}

		/// <summary>The shown artifact leaves play: out of its slot, forgotten by the board and destroyed.</summary>
		public void DestroyPlayerModifier(PlayerModifier playerModifier)
		{
			// Clears every entry that holds the artifact, leaving a gap that ShiftPlayerModifiers
			// can close.
			for (int i = 0; i < playerModifiers.Length; i++)
			{
				if (playerModifiers[i] == playerModifier)
				{
					playerModifiers[i] = null;
				}
			}
			// The entity is unregistered before its object is destroyed.
			GameController.RemoveEntity(playerModifier.Iid);
			Destroy(playerModifier.gameObject);
		}

		/// <summary>Moves the artifacts down over the emptied slots so they fill the first slots.</summary>
		public void ShiftPlayerModifiers()
		{
			// Compacts in place and keeps the order: [A, null, B] becomes [A, B, null], with B's
			// Index set to 1 and B moved under slot 1.
			int to = 0;
			for (int from = 0; from < playerModifiers.Length; from++)
			{
				var pm = playerModifiers[from];
				if (pm == null)
				{
					continue;
				}
				if (from != to)
				{
					playerModifiers[to] = pm;
					playerModifiers[from] = null;
					pm.Index = to;
					// When the array is longer than the slot list, the slot is null and the
					// artifact keeps its current parent.
					var slot = GetPlayerModifierSlot(to);
					pm.Slot = slot;
					if (slot != null)
					{
						pm.transform.SetParent(slot.transform, false);
					}
				}
				to++;
			}
		}

		// ---------------------------------------------------------------- decisions and emotes

		public void SetDecisionTimer(float seconds)
		{
			// Without a timer object the call does nothing.
			if (decisionTimer != null)
			{
				decisionTimer.SetTimer(seconds);
			}
		}

		public void CancelDecisionTimer()
		{
			if (decisionTimer != null)
			{
				decisionTimer.CancelTimer();
			}
		}

		/// <summary>How long an emote text stays up: longer texts stay longer.</summary>
		public static float CalculateEmoteDisplaySec(string text)
		{
			// Display time is 2 s plus 0.05 s per character, held between 2 and 6 s: 40 characters
			// give 4 s, 100 give 6 s, and null or empty text gives 2 s.
			int length = string.IsNullOrEmpty(text) ? 0 : text.Length;
			return Mathf.Clamp(emoteMinDisplaySec + length * emoteSecPerChar, emoteMinDisplaySec, emoteMaxDisplaySec);
		}

		public void Emote(string text)
		{
			// Shows white text on a clear background; a font size of 0 keeps the current size.
			Emote(text, CalculateEmoteDisplaySec(text), emoteFadeSec, 0f, Color.white, Color.clear, null);
		}

		public void EmoteSpecificTime(string text, float displaySec, float fadeSec)
		{
			Emote(text, displaySec, fadeSec, 0f, Color.white, Color.clear, null);
		}

		public void EmoteSpecificSize(string text, float fontSize)
		{
			Emote(text, CalculateEmoteDisplaySec(text), emoteFadeSec, fontSize, Color.white, Color.clear, null);
		}

		/// <summary>The emote control's bubble shows the text.</summary>
		public void Emote(string text, float displaySec, float fadeSec, float fontSize, Color textColor, Color backgroundColor, string font)
		{
			if (emoteControl != null && emoteControl.EmoteText != null)
			{
				emoteControl.EmoteText.text = text ?? "";
				emoteControl.EmoteText.color = textColor;
				// Only a positive size changes the font, rounded to the nearest whole size.
				if (fontSize > 0f)
				{
					emoteControl.EmoteText.fontSize = Mathf.RoundToInt(fontSize);
				}
			}
			if (emoteControl != null && emoteControl.Background != null)
			{
				emoteControl.Background.color = backgroundColor;
			}
			// The bubble is hidden once the display and fade seconds have both passed.
			showEmote(null, displaySec + fadeSec);
		}

		/// <summary>An AI opponent's line: shown for displaySec plus displayIncrement per character.</summary>
		public void Emote(string text, float displaySec, float displayIncrement, Color textColor, Color backgroundColor, string font, int fontSize)
		{
			// Example: displaySec 2, displayIncrement 0.1 and a 30 character text give 5 s, plus
			// the standard fade; no clamp applies here.
			int length = string.IsNullOrEmpty(text) ? 0 : text.Length;
			Emote(text, displaySec + displayIncrement * length, emoteFadeSec, fontSize, textColor, backgroundColor, font);
		}

		public void Emote(GameObject anim, float displaySec, float fadeSec, Color textColor, Color backgroundColor)
		{
			if (emoteControl != null && emoteControl.EmoteText != null)
			{
				// Clears the text so that only the animation object shows in the bubble.
				emoteControl.EmoteText.text = "";
			}
			if (emoteControl != null && emoteControl.Background != null)
			{
				emoteControl.Background.color = backgroundColor;
			}
			showEmote(anim, displaySec + fadeSec);
		}

		/// <summary>
		/// The animation object and the pending hide are shared by all emotes; showEmote replaces
		/// both.
		/// </summary>
		GameObject emoteAnim;
		Coroutine emoteHide;

		/// <summary>Shows the bubble (and the animation object) and hides them again after the time.</summary>
		void showEmote(GameObject anim, float totalSec)
		{
			// An animation left from the last emote is turned off when a different one is shown.
			if (emoteAnim != null && emoteAnim != anim)
			{
				emoteAnim.SetActive(false);
			}
			emoteAnim = anim;
			if (anim != null)
			{
				anim.SetActive(true);
			}
			if (emoteControl != null && emoteControl.LerpToggle != null)
			{
				emoteControl.LerpToggle.LerpTo(1f);
			}
			// Stopping the pending hide gives a new emote its full time, instead of letting the
			// earlier timer hide it.
			if (emoteHide != null)
			{
				StopCoroutine(emoteHide);
			}
			emoteHide = StartCoroutine(hideEmoteAfter(totalSec));
		}

		System.Collections.IEnumerator hideEmoteAfter(float seconds)
		{
			yield return new WaitForSeconds(seconds);
			// After the wait the bubble lerps closed and the current animation object is turned
			// off.
			if (emoteControl != null && emoteControl.LerpToggle != null)
			{
				emoteControl.LerpToggle.LerpTo(0f);
			}
			if (emoteAnim != null)
			{
				emoteAnim.SetActive(false);
			}
			// Marks that no hide is pending any more.
			emoteHide = null;
		}

		// ---------------------------------------------------------------- reveal

		/// <summary>The revealed mask includes the player this device shows the board for.</summary>
		public static bool IsRevealedToLocalPlayer(uint revealed)
		{
			if (!GameController.IsInstantiated)
			{
				// With no GameController, every mask counts as revealed.
				return true;
			}
			int front = GameController.Instance.FrontPlayerIdx;
			// Bit n of the mask stands for player n: with front player 2 and mask 0b0101 the
			// result is true; a negative front index reveals everything.
			return front < 0 || (revealed & (1u << front)) != 0;
		}

		public static bool IsAbilityRevealedToLocalPlayer(SCardAbility ability)
		{
			if (ability == null)
			{
				return false;
			}
			// A null ability counts as hidden; with no GameController, any other ability counts as
			// revealed.
			return !GameController.IsInstantiated || ability.IsRevealed(GameController.Instance.FrontPlayerIdx);
		}

		// ---------------------------------------------------------------- checks

		public bool Validate(SPlayer splayer)
		{
			bool result = true;
			// The checks are combined with &= so each one runs and reports even after another
			// fails; the health check needs a non-null SPlayer.
			result &= XDebug.Verify(splayer != null && splayer.Iid == iid, "{0}: IID mismatch", this);
			if (splayer != null)
			{
				result &= XDebug.Verify(splayer.CurHealth == curHealth, "{0}: health {1} shown, {2} in the game", this, curHealth, splayer.CurHealth);
			}
			return result;
		}

		public override string ToString()
		{
			return string.Format("Player[{0}] {1}", index, Name);
		}
	}
}
