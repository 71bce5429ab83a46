/*
 * Runs the tutorial's lifecycle in a match, from setup through per-frame triggering to teardown.
 * Init must run before Update: it checks the prefabs and dialog holders, builds the single
 * character dialog, creates Lockouts, and fills Tutorials with TutorialInfo entries chosen by
 * match type and mission GUID. Each frame, Update checks those entries in list order and starts at
 * most one, removing it so it runs once. The static On* handlers pass game events to
 * TriggerTutorialEvent, which runs a one-shot action registered by the running step.
 * EndCurrentTutorial clears the shared state, and Stop also deactivates the object.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
	public partial class TutorialController : SceneSingleton<TutorialController>
    {
		// Shows a hint info next to a lane, flipping it to the other side when it would run off the board edge
		LerpToggleCanvasGroup ShowTutorialHintInfo_TargetLane(string text, Lane lane, Vector2 offset, TutorialHintInfoArrow arrowDir, float delay = 0f)
		{
			int leftIndex, rightIndex;
			// The player's leftmost and rightmost lane indexes set the edges that decide whether
			// the hint would run off the board.
			lane.Player.GetLaneIndexes(out leftIndex, out rightIndex);

			if (arrowDir == TutorialHintInfoArrow.Left)
			{
				// Example: with rightIndex 4, a left-pointing hint on lane 3 or 4 (greater than 2)
				// mirrors its x offset and points right instead, while lane 2 keeps its side.
				if (lane.Index > rightIndex - 2)
				{
					offset.x *= -1f;
					arrowDir = TutorialHintInfoArrow.Right;
				}
			}
			else if (arrowDir == TutorialHintInfoArrow.Right && lane.Index < leftIndex + 2)
			{
				// The same rule for the left edge: with leftIndex 0, a right-pointing hint on lane
				// 0 or 1 is mirrored to point left.
				offset.x *= -1f;
				arrowDir = TutorialHintInfoArrow.Left;
			}

			// The offset, which may have been mirrored, is turned into a position relative to the
			// lane's transform before the hint is shown.
			return ShowTutorialHintInfo(text, getTutorialHintOffset(lane.transform, offset), arrowDir, delay);
		}

		// This has to be run after the controller is instantiated, but before it starts updating
		public void Init()
		{
			// Validity starts from the game being valid and live, and the prefab checks below can
			// only clear it.
			bool isValid = GameController.IsGameValid && GameController.Instance.IsLive;
			// Every prefab and dialog holder must be assigned. Because || short-circuits,
			// verification stops at the first missing reference, so only that one gets reported.
			if (!XDebug.Verify(CharacterDialogPrefab != null)||
				!XDebug.Verify(TutorialInfoHintPrefab != null) ||
				!XDebug.Verify(TutorialPopupPrefab != null) ||
				!XDebug.Verify(AttackHelperPrefab != null) ||
				!XDebug.Verify(AttackArrowsHelperPrefab != null) ||
				!XDebug.Verify(BurnHelperPrefab != null) ||
				!XDebug.Verify(CastHelperPrefab != null) ||
				!XDebug.Verify(TopDialog != null) ||
				!XDebug.Verify(CenterDialog != null) ||
				!XDebug.Verify(BottomDialog != null))
			{
				isValid = false;
			}

			if (!isValid)
			{
				// Deactivating the object stops Update from running and makes isActiveAndEnabled
				// false, so every static On* handler ignores later events.
				gameObject.SetActive(false);
				return;
			}

			// Lockouts must exist before anything calls EndCurrentTutorial or Update, because both
			// use it with no null check.
			Lockouts = new LockoutHelper(TutorialPlayer);

			// we can only build up one dialog at a time, so instead of a bunch of otherwise
			// identically layed out prefers at the top/bottom/center, need to add/remove from
			// the coresponding holders, which are basically transform holders.
			//
			// Also initialize Prefab outside of constructor because these are MonoBehaviors, thus without constructors:
			// see https://stackoverflow.com/questions/16995164/instantiating-an-object-in-c-sharp
			CurrentDialog = Instantiate(CharacterDialogPrefab, TopDialog);
			if ( !XDebug.Verify(CurrentDialog != null) )
			{
				gameObject.SetActive(false);
				return;
			}

			// The dialog starts hidden. Its click handler is attached once here, so code elsewhere
			// only needs to show, hide or move this one instance.
			CurrentDialog.gameObject.SetActive(false);
			CurrentDialog.OnClickEvent += onClickCharacterDialog;

			// Set of initial tutorial starting events.

			if (GameController.Instance.MatchType == MatchType.Story)
			{
				// The mission GUID picks the script. A story mission not listed here adds no
				// entries, so Update never starts a tutorial for it.
				if (GameController.Instance.SGame.GameSetup.MissionGuid == MissionDatabase.Tutorial001Guid)
				{
					// Turn 1
					Tutorials.Add(new TutorialInfo(){ startAction = CompactTutorial01_TurnOne_A, canStartAction = ()=> TutorialPlayer.IsCurrentTurn && TurnCount == 1 });

					// Turn 2
					Tutorials.Add(new TutorialInfo(){ startAction = CompactTutorial01_TurnTwo_A, canStartAction = ()=> TutorialPlayer.IsCurrentTurn && TurnCount == 2 });

					// Turn 3
					Tutorials.Add(new TutorialInfo(){ startAction = CompactTutorial01_TurnThree_A, canStartAction = ()=> TutorialPlayer.IsCurrentTurn && TurnCount == 3 });

					// Turn 4
					Tutorials.Add(new TutorialInfo(){ startAction = CompactTutorial01_TurnFour_A, canStartAction = ()=> TutorialPlayer.IsCurrentTurn && TurnCount == 4 });
					// OpponentPlayer is the back player, so this step can run during the
					// opponent's fourth turn as well as the player's own.
					Tutorials.Add(new TutorialInfo(){ startAction = CompactTutorial01_OpponentTurnFour_A, canStartAction = ()=> OpponentPlayer.IsCurrentTurn && TurnCount == 4 });

					// Turn 5
					Tutorials.Add(new TutorialInfo(){ startAction = CompactTutorial01_TurnFive_A, canStartAction = ()=> TutorialPlayer.IsCurrentTurn && TurnCount == 5 });

					// Turn 6
					Tutorials.Add(new TutorialInfo(){ startAction = CompactTutorial01_TurnSix_A, canStartAction = ()=> TutorialPlayer.IsCurrentTurn && TurnCount == 6 });
				}
				else if (GameController.Instance.SGame.GameSetup.MissionGuid == MissionDatabase.Story001Guid)
				{
					// Turn 1
					Tutorials.Add(new TutorialInfo(){ startAction = TutorialGameOne_TurnOne_A, canStartAction = ()=> TutorialPlayer.IsCurrentTurn && TurnCount == 1 });

					// Turn 2
					Tutorials.Add(new TutorialInfo(){ startAction = TutorialGameOne_TurnTwo_A, canStartAction = ()=> TutorialPlayer.IsCurrentTurn && TurnCount == 2 });

					// Turn 3
					Tutorials.Add(new TutorialInfo(){ startAction = TutorialGameOne_TurnThree_A, canStartAction = ()=> TutorialPlayer.IsCurrentTurn && TurnCount == 3 });
				}
				else if (GameController.Instance.SGame.GameSetup.MissionGuid == MissionDatabase.Story002Guid)
				{
					// Turn 1
					Tutorials.Add(new TutorialInfo(){ startAction = TutorialGameTwo_TurnOne_A, canStartAction = ()=> TutorialPlayer.IsCurrentTurn && TurnCount == 1 });

					// Turn 2
					Tutorials.Add(new TutorialInfo(){ startAction = TutorialGameTwo_OpponentTurnTwo_A, canStartAction = ()=> OpponentPlayer.IsCurrentTurn && TurnCount == 2 });
					// Both turn-2 entries can match only on their own player's turn. An entry
					// using TurnCount >= 4 is removed once it starts, so it runs once, on the
					// first eligible turn.
					Tutorials.Add(new TutorialInfo(){ startAction = TutorialGameTwo_TurnTwo_A, canStartAction = ()=> TutorialPlayer.IsCurrentTurn && TurnCount == 2 });

					// Turn 3
					Tutorials.Add(new TutorialInfo(){ startAction = TutorialGameTwo_OpponentTurnThree_A, canStartAction = ()=> OpponentPlayer.IsCurrentTurn && TurnCount == 3 });
					Tutorials.Add(new TutorialInfo(){ startAction = TutorialGameTwo_TurnThree_A, canStartAction = ()=> TutorialPlayer.IsCurrentTurn && TurnCount == 3 });

					// Turn 4
					Tutorials.Add(new TutorialInfo(){ startAction = TutorialGameTwo_TurnFourOrGreater_A, canStartAction = ()=> TutorialPlayer.IsCurrentTurn && TurnCount >= 4 });
				}
				else if (GameController.Instance.SGame.GameSetup.MissionGuid == MissionDatabase.Story003Guid)
				{
					// Turn 1
					Tutorials.Add(new TutorialInfo(){ startAction = TutorialGameThree_TurnOne_A, canStartAction = ()=> TutorialPlayer.IsCurrentTurn && TurnCount == 1 });

					// Turn 2
					Tutorials.Add(new TutorialInfo(){ startAction = TutorialGameThree_TurnTwo_A, canStartAction = ()=> TutorialPlayer.IsCurrentTurn && TurnCount == 2 });
				}
				else if (GameController.Instance.SGame.GameSetup.MissionGuid == MissionDatabase.Story004Guid)
				{
					// Turn 1
					Tutorials.Add(new TutorialInfo(){ startAction = TutorialGameFour_TurnOne_A, canStartAction = ()=> TutorialPlayer.IsCurrentTurn && TurnCount == 1 });
				}

				else if (GameController.Instance.SGame.GameSetup.MissionGuid == MissionDatabase.Story005Guid)
				{
					// Turn 3
					Tutorials.Add(new TutorialInfo(){ startAction = TutorialGameFive_TurnThree_A, canStartAction = ()=> TutorialPlayer.IsCurrentTurn && TurnCount == 3 });
				}

				else if (GameController.Instance.SGame.GameSetup.MissionGuid == MissionDatabase.Story007Guid)
				{
					// Turn 1
					Tutorials.Add(new TutorialInfo(){ startAction = TutorialGameSeven_TurnOne_A, canStartAction = ()=> TutorialPlayer.IsCurrentTurn && TurnCount == 1 });

					// Turn 2
					Tutorials.Add(new TutorialInfo(){ startAction = TutorialGameSeven_TurnTwoOrGreater_A, canStartAction = ()=> TutorialPlayer.IsCurrentTurn && TurnCount >= 2 });
				}

				else if (GameController.Instance.SGame.GameSetup.MissionGuid == MissionDatabase.Story008Guid)
				{
					// Turn 1
					Tutorials.Add(new TutorialInfo(){ startAction = TutorialGameEight_TurnOne_A, canStartAction = ()=> TutorialPlayer.IsCurrentTurn && TurnCount == 1 });
				}

				else if (GameController.Instance.SGame.GameSetup.MissionGuid == MissionDatabase.Story010Guid)
				{
					// Turn 1
					Tutorials.Add(new TutorialInfo(){ startAction = TutorialGameTen_TurnOne_A, canStartAction = ()=> TutorialPlayer.IsCurrentTurn && TurnCount == 1 });
				}
			}
			else if (GameController.Instance.MatchType == MatchType.Puzzle &&
					 GameController.Instance.SGame != null &&
					 GameController.Instance.SGame.GameSetup != null &&
					 (GameController.Instance.SGame.GameSetup.MissionGuid != GUID.Invalid ||
					  !String.IsNullOrEmpty(GameController.Instance.SGame.GameSetup.Intro)))
			{
				// Puzzle entries compare the raw SGame.Turn to PuzzleStartTurn instead of
				// TurnCount. An entry is added only when the puzzle has a valid mission GUID or a
				// non-empty intro.
				Tutorials.Add(new TutorialInfo(){ startAction = PuzzleStartAction, canStartAction = () => TutorialPlayer.IsCurrentTurn && GameController.Instance.SGame.Turn == ClientController.Instance.PuzzleStartTurn });
			}
		}

		// Turn the tutorial off 
		void Stop()
		{
			// This tears down dialogs, helpers, lockouts and pending event actions before the
			// object goes inactive.
			EndCurrentTutorial();
			gameObject.SetActive(false);
		}

		private void Update()
		{
			// A new step is looked for only when none is active and the game has started.
			if (!isTutorialActive && IsGameStarted)
			{
				// Entries are checked in the order Init added them, and the first one whose
				// condition holds decides what happens this frame.
				foreach (TutorialInfo Tutorial in Tutorials)
				{
					if (Tutorial.canStartAction())
					{
						// A tutorial that matches before the turn has begun, or while the board
						// still shows the moves before it (the rules begin the turn first, and the
						// steps read the board's creatures), is only marked pending and all game
						// actions, End Turn and the AI stay locked, so neither player can act before it
						// starts.
						if (!HasTurnBegun || !GamePerformer.Instance.PresentationQueueEmpty)
						{
							pendingTutorial = true;
							Lockouts.LockAllGameActions();
							Lockouts.LockEndTurn();
							Lockouts.LockAI();
							// Breaking here keeps later entries from being checked while an
							// earlier match is still waiting for the turn to settle.
							break;
						}
						else if (ModalStates.IsInstantiated && ModalStates.Instance.IsActive())
						{
							// Do not trigger tutorial if there are any modal states
							// active, they would prevent the tutorial
							// from adding its dialog or fingers, etc.
							break;
						}
						else
						{
							// Game actions and the AI locked while pending are unlocked here, then
							// only end turn is relocked before the step runs.
							pendingTutorial = false;
							// These undo the locks set while the tutorial was pending. They are
							// harmless if nothing was pending.
							Lockouts.UnlockAllGameActions();
							Lockouts.UnlockAI();

							currentTutorial = Tutorial;
							// Removing the entry makes it one-shot. The break after startAction is
							// required, because a List changed during foreach throws on the next
							// MoveNext.
							Tutorials.Remove(Tutorial);

							// Cancel existing marquees
							GameController.Instance.marquee.CancelAll();

							// End turn stays locked while the step runs, until EndCurrentTutorial
							// calls UnlockAll.
							Lockouts.LockEndTurn();

							currentTutorial.startAction();
							break;
						}

					}
				}
			}

			// Hide UI elements when a modal state (such as card zoom) is active
			if (XDebug.Verify(TutorialLerpToggle != null))
			{
				// A card zoom or casting choice fades the tutorial UI out, and it comes back as
				// soon as neither modal state is active.
				bool isLockIn = ModalStates.Instance.IsActive(ModalState.CardZoom) || ModalStates.Instance.IsActive(ModalState.CastingChoice);
				TutorialLerpToggle.IsOn = !isLockIn;
			}
		}

		static bool IsGameStarted { get { return GameController.Instance.IsGameStarted; } }
		/// <summary>
		/// HasTurnBegun also requires IsGameStarted, so it is never true before the game has
		/// started.
		/// </summary>
		static bool HasTurnBegun { get { return IsGameStarted && GameController.Instance.HasTurnBegun; } }

		/// <summary>
		/// Integer division turns the raw turn counter into a one-based round number. With two
		/// players, Turn 0 and 1 give 1, and Turn 2 and 3 give 2.
		/// </summary>
		static int TurnCount { get { return GameController.Instance.SGame.Turn / GameController.Instance.SGame.players.Count + 1; } }
		static Player TutorialPlayer { get { return GameController.Instance.FrontPlayer; } }
		static Player OpponentPlayer { get { return GameController.Instance.BackPlayer; } }
		/// <summary>
		/// This is the game-state player at the front player's index, not the scene Player object.
		/// </summary>
		static SPlayer TutorialSPlayer { get { return GameController.Instance.SGame.GetPlayer(TutorialPlayer.Index); } }

		// Event based triggers

		void TriggerTutorialEvent(TutorialEvent tutorialEvent, TutorialEventParams tutorialEventParams)
		{
			Action<TutorialEventParams> action;
			// Each event holds at most one pending action.
			if (EventActions.TryGetValue(tutorialEvent, out action))
			{
				// IMPORTANT: Remove event when invoked
				EventActions.Remove(tutorialEvent);

				// Invoke event action
				action.Invoke(tutorialEventParams);
			}
		}

		private void setTutorialEventAction(TutorialEvent tutorialEvent, Action<TutorialEventParams> action)
		{
			// Dictionary.Add throws if the event already has an action, so a step must wait for
			// the earlier action to fire, or be cleared by EndCurrentTutorial, before registering
			// again.
			EventActions.Add(tutorialEvent, action);
		}

		// NOTE: These static event handlers are target agnostic, they dont care who triggers them

		public static void OnBurnBegin(Player player, Card card)
		{
			// Each handler checks that the controller exists and is active, so events from matches
			// with no tutorial, or after Stop, are dropped.
			if (SceneSingleton<TutorialController>.IsInstantiated && SceneSingleton<TutorialController>.Instance.isActiveAndEnabled)
			{
				SceneSingleton<TutorialController>.Instance.TriggerTutorialEvent(TutorialEvent.BurnBegin, new TutorialEventParams() { player = player, card = card });
			}
		}

		// This event called when burn is complete. So for animations that play back during burn, this will be called
		// before the animation starts.
		public static void OnBurnEnd(Player player, Card card)
		{
			if (SceneSingleton<TutorialController>.IsInstantiated && SceneSingleton<TutorialController>.Instance.isActiveAndEnabled)
			{
				SceneSingleton<TutorialController>.Instance.TriggerTutorialEvent(TutorialEvent.BurnEnd, new TutorialEventParams() { player = player, card = card });
			}
		}

		public static void OnSummonBegin()
		{
			if (SceneSingleton<TutorialController>.IsInstantiated && SceneSingleton<TutorialController>.Instance.isActiveAndEnabled)
			{
				SceneSingleton<TutorialController>.Instance.TriggerTutorialEvent(TutorialEvent.SummonBegin, new TutorialEventParams());
			}
		}

		// This event called when summon is complete. So for animations that play back during summon, this will be called
		// before the animation starts.
		public static void OnSummonEnd(Player player, Creature creature)
		{
			if (SceneSingleton<TutorialController>.IsInstantiated && SceneSingleton<TutorialController>.Instance.isActiveAndEnabled)
			{
				SceneSingleton<TutorialController>.Instance.TriggerTutorialEvent(TutorialEvent.SummonEnd, new TutorialEventParams() { player = player, creature = creature });
			}
		}

		public static void OnAttack(Creature attacker, Creature defender)
		{
			if (SceneSingleton<TutorialController>.IsInstantiated && SceneSingleton<TutorialController>.Instance.isActiveAndEnabled)
			{
				// The defender is not passed, so both OnAttack overloads deliver the same
				// parameters and are handled the same way.
				SceneSingleton<TutorialController>.Instance.TriggerTutorialEvent(TutorialEvent.Attack, new TutorialEventParams() { creature = attacker });
			}
		}

		public static void OnAttack(Creature attacker, Player defender)
		{
			if (SceneSingleton<TutorialController>.IsInstantiated && SceneSingleton<TutorialController>.Instance.isActiveAndEnabled)
			{
				SceneSingleton<TutorialController>.Instance.TriggerTutorialEvent(TutorialEvent.Attack, new TutorialEventParams() { creature = attacker });
			}
		}

		public static void OnCastSpell(Player player, BaseCard baseCard, IEnumerable<ISEntity> targets)
		{
			if (SceneSingleton<TutorialController>.IsInstantiated && SceneSingleton<TutorialController>.Instance.isActiveAndEnabled)
			{
				var tutorialEventParams = new TutorialEventParams() { player = player, card = baseCard, targets = targets };
				SceneSingleton<TutorialController>.Instance.TriggerTutorialEvent(TutorialEvent.CastSpell, tutorialEventParams);
			}
		}

		public static void OnMove(Creature creature)
		{
			if (SceneSingleton<TutorialController>.IsInstantiated && SceneSingleton<TutorialController>.Instance.isActiveAndEnabled)
			{
				SceneSingleton<TutorialController>.Instance.TriggerTutorialEvent(TutorialEvent.Move, new TutorialEventParams() { creature = creature });
			}
		}

		public static void OnAbility(Creature creature)
		{
			if (SceneSingleton<TutorialController>.IsInstantiated && SceneSingleton<TutorialController>.Instance.isActiveAndEnabled)
			{
				SceneSingleton<TutorialController>.Instance.TriggerTutorialEvent(TutorialEvent.Ability, new TutorialEventParams() { creature = creature });
			}
		}

		public static void OnAbility(PlayerModifier playerModifier)
		{
			if (SceneSingleton<TutorialController>.IsInstantiated && SceneSingleton<TutorialController>.Instance.isActiveAndEnabled)
			{
				// A player modifier is reported through its card, since TutorialEventParams has no
				// field for the modifier itself.
				SceneSingleton<TutorialController>.Instance.TriggerTutorialEvent(TutorialEvent.Ability, new TutorialEventParams() { card = playerModifier.Card });
			}
		}

		public static void OnZoom(Card card)
		{
			if (SceneSingleton<TutorialController>.IsInstantiated && SceneSingleton<TutorialController>.Instance.isActiveAndEnabled)
			{
				SceneSingleton<TutorialController>.Instance.TriggerTutorialEvent(TutorialEvent.Zoom, new TutorialEventParams() { card = card });
			}
		}

		public static void OnUnzoom(Card card)
		{
			if (SceneSingleton<TutorialController>.IsInstantiated && SceneSingleton<TutorialController>.Instance.isActiveAndEnabled)
			{
				SceneSingleton<TutorialController>.Instance.TriggerTutorialEvent(TutorialEvent.Unzoom, new TutorialEventParams() { card = card });
			}
		}

		public static void OnEndTurn()
		{
			if (SceneSingleton<TutorialController>.IsInstantiated && SceneSingleton<TutorialController>.Instance.isActiveAndEnabled)
			{
				// Any end-turn reminder is cleared on every end turn, whether or not a step is
				// waiting for EndTurn.
				SceneSingleton<TutorialController>.Instance.EndTurnReminderAction = null;
				SceneSingleton<TutorialController>.Instance.TriggerTutorialEvent(TutorialEvent.EndTurn, new TutorialEventParams());
			}
		}

		public static void OnEndGame()
		{
			if (SceneSingleton<TutorialController>.IsInstantiated && SceneSingleton<TutorialController>.Instance.isActiveAndEnabled)
			{
				// The end of the game shuts the tutorial down fully through Stop.
				SceneSingleton<TutorialController>.Instance.Stop();
			}
		}

		/////////////////////
		// Helper functions

		// pass GUID.Invalid to just get the most expensive castable card of the type
		Card findCanBeCastCard(CardType cardType, GUID cardGuid = default(GUID))
		{
			// get card type/guid
			if (cardGuid != GUID.Invalid)
			{
				// When a GUID is given, this returns the first castable card of the type with that
				// GUID, or null. It never falls back to another card.
				foreach (Card card in TutorialPlayer.Hand.Cards)
				{
					if (card.CardType == cardType &&
						card.CardGuid == cardGuid &&
						card.CanBeCast())
					{
						return card;
					}
				}

				return null;
			}

			// find most expensive castable card of the type
			Card maxCard = null;
			foreach (Card card in TutorialPlayer.Hand.Cards)
			{
				if (card.CardType == cardType && card.CanBeCast())
				{
					// With no GUID, the strict < keeps the earliest card among equal costs.
					// Example: castable costs 2, 5, 5 return the first 5.
					if (maxCard == null || maxCard.CastingCostClear < card.CastingCostClear)
					{
						maxCard = card;
					}
				}
			}

			return maxCard;
		}

		Creature findMyCreature(GUID cardGuid)
		{
			// get creature type/guid
			foreach (Creature creature in TutorialPlayer.Creatures)
			{
				// GUID.Invalid matches any creature, so it returns the player's first creature.
				if (cardGuid == GUID.Invalid || creature.CardGuid == cardGuid)
				{
					return creature;
				}
			}

			return null;
		}

		Creature findTargetCreature(GUID cardGuid)
		{
			// get creature type/guid
			foreach (Creature creature in GameController.Instance.GetOppositePlayer(TutorialPlayer.Index).Creatures)
			{
				if (cardGuid == GUID.Invalid || creature.CardGuid == cardGuid)
				{
					return creature;
				}
			}

			return null;
		}

		Creature findMoveCreature(GUID cardGuid, int lane)
		{
			// get creature type/guid
			foreach (Creature creature in TutorialPlayer.Creatures)
			{
				if (creature.CanMove)
				{
					if (cardGuid == GUID.Invalid || creature.CardGuid == cardGuid)
					{
						// A negative lane skips the destination check, so any movable creature
						// that matches the GUID qualifies.
						if (lane < 0 || creature.CanMoveToLane(TutorialPlayer.GetLaneByIndex(lane)))
						{
							return creature;
						}
					}
				}
			}

			return null;
		}

		Creature findAttackCreature(GUID cardGuid = default(GUID))
		{
			// get creature type/guid
			foreach (Creature creature in TutorialPlayer.Creatures)
			{
				// Only creatures that can attack right now are considered, in the player's
				// creature order.
				if (creature.CanAttack)
				{
					if (cardGuid == GUID.Invalid || creature.CardGuid == cardGuid)
					{
						return creature;
					}
				}
			}

			return null;
		}

		Card findForcedBurnCard(GUID cardGuid)
		{
			// get card guid
			if (cardGuid != GUID.Invalid)
			{
				// A matching GUID returns the card even if it cannot be cast, because a forced
				// burn does not depend on casting.
				foreach (Card card in TutorialPlayer.Hand.Cards)
				{
					if (card.CardGuid == cardGuid)
					{
						return card;
					}
				}
			}

			Card maxCard = null;
			// If no GUID is given or no card matches, the most expensive card in hand is used,
			// earliest on ties. An empty hand gives null.
			foreach (Card card in TutorialPlayer.Hand.Cards)
			{
				if (maxCard == null || maxCard.CastingCostClear < card.CastingCostClear)
				{
					maxCard = card;
				}
			}

			return maxCard;
		}

		Lane findUnoccupiedLane(Player player)
		{
			int leftIndex, rightIndex;
			// The lane bounds, the lanes searched and the occupancy all come from TutorialPlayer.
			TutorialPlayer.GetLaneIndexes(out leftIndex, out rightIndex);
			// The midpoint is measured from the left index: left 0 and right 4 give 2. Free lanes
			// 1 and 3 are both 1 away, and the first one in Lanes order is kept.
			float midIndex = (rightIndex - leftIndex) * 0.5f;

			// Chose lane closest to center
			float minDistance = 0f;
			Lane minLane = null;
			foreach (Lane lane in TutorialPlayer.Lanes)
			{
				float distance = Mathf.Abs(lane.Index - midIndex);
				if ( ! lane.CreatureInLane )
				{
					if (minLane == null || distance < minDistance)
					{
						minLane = lane;
						minDistance = distance;
					}
				}
			}

			// This is null when every lane has a creature.
			return minLane;
		}

		void EndCurrentTutorial()
		{
			stopVoiceSequence();
			// When the dialog is showing, unlocking and clearing the current and pending flags
			// wait for the hide callback, so currentTutorial stays set until the hide finishes.
			// Otherwise they happen at once.
			if (CurrentDialog.Shown)
			{
				CurrentDialog.Hide(false, () => {
					Lockouts.UnlockAll();

					currentTutorial = null;
					pendingTutorial = false;
				});
			}
			else
			{
				Lockouts.UnlockAll();

				currentTutorial = null;
				pendingTutorial = false;
			}

			// The auto-advance coroutine is stopped and its reference reset, so it cannot advance
			// text after the tutorial ends.
			this.SafeStopCoroutine(ref autoAdvanceTextCoroutine);

			SetDialogClickAction();
			SetFullscreenClickToAdvance();

			// Any one-shot event actions still registered are dropped, so they cannot fire into
			// the next tutorial or block its setTutorialEventAction calls.
			EventActions.Clear();
			stopHelperAnimationCycle();

			HideAllTutorialHintInfos();
			HideTutorialPopup();
			// These helpers are destroyed and their fields reset through ref, unlike
			// HideAllHelpers, which only flags them.
			this.SafeDestroyGameObject(ref BurnHelper);
			this.SafeDestroyGameObject(ref AttackHelper);
			this.SafeDestroyGameObject(ref AttackArrowsHelper);
			this.SafeDestroyGameObject(ref CastHelper);
		}

		void HideHelper(TutorialHelperBase helper)
		{
			if (helper != null)
			{
				// The helper is only flagged as hidden and stays alive. A null helper is skipped,
				// so callers do not need to check.
				helper.HideTutorial = true;
			}
		}

		void HideAllHelpers()
		{
			HideHelper(BurnHelper);
			HideHelper(AttackHelper);
			HideHelper(AttackArrowsHelper);
			HideHelper(CastHelper);
		}

		void ShowBurnHelper(CardData cardData)
		{
			// Any earlier burn helper is destroyed first, so only one exists, placed under
			// TutorialBurnTarget.
			this.SafeDestroyGameObject(ref BurnHelper);
			BurnHelper = Instantiate(BurnHelperPrefab, TutorialBurnTarget);
			if (XDebug.Verify(BurnHelper != null))
			{
				BurnHelper.Init(TutorialPlayer, cardData);
				// The animation cycle starts only when instantiation succeeded, so a failed
				// instantiate leaves the field null and no cycle runs.
				startHelperAnimationCycle(BurnHelper, HelperAnimationInitialDelay, 5);
			}
		}

		void ShowAttackHelper(Creature creature, int targetLaneIndex)
		{
			// As with the burn helper, the old attack helper is replaced. It is also placed under
			// TutorialBurnTarget, and the target lane index is passed to its Init.
			this.SafeDestroyGameObject(ref AttackHelper);
			AttackHelper = Instantiate(AttackHelperPrefab, TutorialBurnTarget);
			if (XDebug.Verify(AttackHelper != null))
			{
				AttackHelper.Init(TutorialPlayer, creature, targetLaneIndex);
				startHelperAnimationCycle(AttackHelper, HelperAnimationInitialDelay, 5);
			}
		}
	}
}
