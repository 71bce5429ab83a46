/*
 * Runs the scripted steps of the story tutorials, the puzzle intro dialogs, one-off contextual
 * hints and forced-action sequences for the tutorial player. Steps chain through callbacks: a
 * character dialog, popup, dialog click, delay or registered tutorial event calls the next step,
 * and each chain ends in EndCurrentTutorial or a sequence context's onContinue. The Lockouts
 * member is shared across steps: they lock all game actions while text is on screen, then unlock
 * or force one specific action when the player has to act. The static ShowTutorial* entry points
 * check their conditions, install a placeholder TutorialInfo as currentTutorial, start the step
 * and return whether they did.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using BrisaTec.Util;
using TMPro;
using System.IO;

namespace BrisaTec.Ccg
{
	public partial class TutorialController : SceneSingleton<TutorialController>
	{
		#region Game five - Prestidigitante

		/// <summary>
		/// Takes the first hand card without a burn gem and points a downward hint at its burn
		/// ring, or at the card itself if there is no ring. The tutorial step ends at once either
		/// way, but the hint stays because it is reparented under the load-in panel and its own
		/// coroutine removes it later.
		/// </summary>
		private void TutorialGameFive_TurnThree_A()
		{
			var card = TutorialPlayer.Hand.FirstOrDefault(x => !x.HasBurnGem);
			if (card != null)
			{
				var transform = (card.burnRing != null) ? card.burnRing.transform : card.transform;
				var infoHint = createTutorialHintInfo(GetTutorialLoc("Hint_BurntCardDrawn"), getTutorialHintOffset(transform, new Vector2(0f, 0f)), TutorialHintInfoArrow.Down, 0f);
				infoHint.gameObject.transform.SetParent(GameController.Instance.LoadInPanelParent);

				// The current GameActionCount is passed as a snapshot, so the hint goes away as
				// soon as any new game action is recorded.
				infoHint.StartCoroutine(ShowBurntCardDrawnHintHelper(infoHint, card, GameController.Instance.History.GameActionCount));
			}
			EndCurrentTutorial();
		}

		/// <summary>
		/// Polls every 0.1 s and keeps the hint while all of these hold: the game is valid, the
		/// front player exists and has the turn, no game action has happened since the snapshot,
		/// and the card is still in hand and not being dragged. If any one fails, for example when
		/// the player starts dragging the card, the loop exits on the next poll and the hint is
		/// destroyed.
		/// </summary>
		static IEnumerator ShowBurntCardDrawnHintHelper(LerpToggleCanvasGroup infoHint, Card card, int gameActionCount)
		{
			// One WaitForSeconds instance is reused for every poll instead of creating a new one
			// each loop.
			var delayYield = new WaitForSeconds(0.1f);
			while (GameController.IsGameValid && GameController.Instance.FrontPlayer != null && GameController.Instance.FrontPlayer.IsCurrentTurn && GameController.Instance.History.GameActionCount == gameActionCount && card.IsInHand && !card.Dragging)
			{
				yield return delayYield;
			}

			MonoBehaviourUtil.SafeDestroyGameObject(ref infoHint);
		}

		#endregion

		#region Game seven - Inventor

		/// <summary>
		/// The intro is shown only when the player can burn. All actions are locked while the
		/// dialog is open, and closing the dialog ends the tutorial.
		/// </summary>
		private void TutorialGameSeven_TurnOne_A()
		{
			if (TutorialPlayer.CanBurn)
			{
				Lockouts.LockAllGameActions();
				ShowCharacterDialog("Game7_Intro", null, true, true, EndCurrentTutorial);
			}
			else
			{
				EndCurrentTutorial();
			}
		}

		/// <summary>
		/// Counts how many of gem slots 0 to 5 hold gems; slot 6 is skipped by the i != 6 test.
		/// Returns true for two or more slots. Example: ManaGems {2,0,1,0,0,0,3} counts slots 0 and
		/// 2, giving 2, so the result is true; the 3 in slot 6 never counts.
		/// </summary>
		bool getPlayerHasMultiColorGems(Player player)
		{
			var multiColorCount = 0;
			for (int i = 0; i < 7; ++i)
			{
				if (i != 6 && player.ManaGems[i] > 0)
				{
					multiColorCount++;
				}
			}
			return multiColorCount > 1;
		}

		/// <summary>
		/// If the player already has gems in more than one slot, the step ends right away.
		/// Otherwise it registers a BurnEnd check (only when a burn is possible) and an EndTurn
		/// handler, and unlocks end turn so the turn can actually end.
		/// </summary>
		private void TutorialGameSeven_TurnTwoOrGreater_A()
		{
			if (!getPlayerHasMultiColorGems(TutorialPlayer))
			{
				if (TutorialPlayer.CanBurn)
				{
					setTutorialEventAction(TutorialEvent.BurnEnd, (args) => TutorialGameSeven_CheckBurnColor());
				}

				setTutorialEventAction(TutorialEvent.EndTurn, (args) =>
				{
					EndCurrentTutorial();

					// repeat until gems fixed
					if (!getPlayerHasMultiColorGems(TutorialPlayer))
					{
						// Queues this same step again for a later turn of the tutorial player with
						// TurnCount at least 2. This repeats every turn until the gem check
						// passes.
						Tutorials.Add(new TutorialInfo { startAction = TutorialGameSeven_TurnTwoOrGreater_A, canStartAction = () => TutorialPlayer.IsCurrentTurn && TurnCount >= 2 });
					}
				});

				Lockouts.UnlockEndTurn();
			}
			else
			{
				EndCurrentTutorial();
			}
		}

		/// <summary>
		/// Runs after each burn. If the burn has produced gems in several slots, an auto-hiding
		/// hint (6 s argument) is shown above the mana bar. The tutorial does not end here; the
		/// EndTurn handler ends it.
		/// </summary>
		private void TutorialGameSeven_CheckBurnColor()
		{
			if (getPlayerHasMultiColorGems(TutorialPlayer))
			{
				ShowTutorialHintInfoAutoHide(GetTutorialLoc("Hint_MultiColorGems"), getTutorialHintOffset(TutorialPlayer.ManaBar.transform, new Vector2(0f, 40f)), TutorialHintInfoArrow.Down, 6f, 0f);
			}
		}

		#endregion

		#region Game eight - Archer

		/// <summary>
		/// Same gate as the game seven intro, but it uses a popup. Its close callback ends the
		/// tutorial.
		/// </summary>
		private void TutorialGameEight_TurnOne_A()
		{
			if (TutorialPlayer.CanBurn)
			{
				Lockouts.LockAllGameActions();
				ShowTutorialPopup(GetTutorialLoc("Story008_Intro"), () => { EndCurrentTutorial(); });
			}
			else
			{
				EndCurrentTutorial();
			}
		}

		#endregion

		#region Game ten - Weaver

		/// <summary>
		/// Starts the chain A to B to C to D: intro popup, then the Ingrid portrait moves to the
		/// bottom dialog for the "Path" dialog, then a path hint, then a zoom hint, each advanced
		/// by the previous callback.
		/// </summary>
		private void TutorialGameTen_TurnOne_A()
		{
			if (TutorialPlayer.CanBurn)
			{
				Lockouts.LockAllGameActions();
				ShowTutorialPopup(GetTutorialLoc("Story010_Intro"), () =>
				{
					// The popup is hidden before the next step, so it is not still open when the
					// portrait dialog appears.
					HideTutorialPopup();
					TutorialGameTen_TurnOne_B();
				});
			}
			else
			{
				EndCurrentTutorial();
			}
		}

		private void TutorialGameTen_TurnOne_B()
		{
			changeDialogParent(IngridPortrait, BottomDialog, () =>
			{
				ShowCharacterDialog("Path", null, true, true, TutorialGameTen_TurnOne_C);
			});
		}

		private void TutorialGameTen_TurnOne_C()
		{
			ShowTutorialHintInfo(GetTutorialLoc("Hint_Path"), getTutorialHintOffset(TutorialPlayer.Path.transform, new Vector2(120f, 60f)), TutorialHintInfoArrow.Left, 0f);
			// A dialog click, with a 2 s argument, moves on to step D.
			SetDialogClickAction(TutorialGameTen_TurnOne_D, 2f);
		}

		private void TutorialGameTen_TurnOne_D()
		{
			// The first path hint is cleared before the zoom hint is shown at the same offset, so
			// only one hint points at the path.
			HideAllTutorialHintInfos();
			ShowTutorialHintInfo(GetTutorialLoc("Hint_PathZoom"), getTutorialHintOffset(TutorialPlayer.Path.transform, new Vector2(120f, 60f)), TutorialHintInfoArrow.Left, 0f);
			SetDialogClickAction(EndCurrentTutorial, 2f);
		}

		#endregion

		#region Puzzles

		/// <summary>
		/// Locks actions and moves the Percy portrait to the top dialog, then shows the puzzle text
		/// once that move completes.
		/// </summary>
		private void PuzzleStartAction()
		{
			Lockouts.LockAllGameActions();
			changeDialogParent(PercyPortrait, TopDialog, puzzleDialog);
		}

		/// <summary>
		/// Each XDebug.Verify guards one precondition in order: the game exists, the setup has a
		/// mission guid or intro text, there are at least two players, and both have names. The
		/// first failure returns early.
		/// </summary>
		private void puzzleDialog()
		{
			if (!XDebug.Verify(GameController.IsInstantiated && GameController.Instance.SGame != null))
			{
				return;
			}

			var setup = GameController.Instance.SGame.GameSetup;
			if (!XDebug.Verify(setup != null && (setup.MissionGuid != GUID.Invalid || !string.IsNullOrEmpty(setup.Intro))))
			{
				return;
			}

			if (!XDebug.Verify(setup.players != null && setup.players.Count >= 2 && setup.players[0] != null && setup.players[1] != null))
			{
				return;
			}
			var nameP0 = setup.players[0].name;
			var nameP1 = setup.players[1].name;
			if (!XDebug.Verify(!string.IsNullOrEmpty(nameP0) && !string.IsNullOrEmpty(nameP1)))
			{
				return;
			}

			// A valid mission guid selects the puzzle's guide key, which must exist in
			// Localization and is localized by ShowCharacterDialog. Otherwise setup.Intro is shown
			// as literal text. Both paths pass the two player names as format arguments.
			if (setup.MissionGuid != GUID.Invalid)
			{
				var puzzle = WorldDatabase.GetPuzzleData(setup.MissionGuid);
				if (!XDebug.Verify(puzzle != null && !string.IsNullOrEmpty(puzzle.guide) && Localization.HasKey(puzzle.guide)))
				{
					return;
				}
				ShowCharacterDialog(puzzle.guide, new string[] { nameP0, nameP1 }, false, true, () => {
					EndCurrentTutorial();
				});
			}
			else
			{
				ShowCharacterDialogDontLocalize(setup.Intro, new string[] { nameP0, nameP1 }, false, true, () => {
					EndCurrentTutorial();
				});
			}
		}

		#endregion

		#region Contextual - modular stuff and lambda sequences

		/// <summary>
		/// Fires only in Story matches when no tutorial is running, it is the tutorial player's
		/// turn and the power can activate. The placeholder TutorialInfo has a null startAction and
		/// an always-true condition; it only marks a tutorial as current.
		/// </summary>
		public static bool ShowTutorialPowerReady()
		{
			if (IsActive() && !IsTutorialActive() && TutorialPlayer.IsCurrentTurn && GameController.IsGameValid && GameController.Instance.MatchType == MatchType.Story &&
				TutorialPlayer.Power != null && TutorialPlayer.Power.CanActivate)
			{
				Instance.currentTutorial = new TutorialInfo { startAction = null, canStartAction = () => true };
				Instance.Tutorial_Contextual_PowerReady();
				return true;
			}

			return false;
		}

		private void Tutorial_Contextual_PowerReady()
		{
			ShowTutorialHintInfo(GetTutorialLoc("Hint_Power"), getTutorialHintOffset(TutorialPlayer.Power.transform, new Vector2(0f, 0f)), TutorialHintInfoArrow.Down, 0f);
			// The hint at the power is shown before the portrait move. The dialog's completion
			// ends the tutorial.
			changeDialogParent(PercyPortrait, TopDialog, () => {
				ShowCharacterDialog("Power", null, true, true, EndCurrentTutorial);
			});
		}

		public static bool ShowTutorialCastingCost(Card card)
		{
			if (IsActive() && !IsTutorialActive() && TutorialPlayer.IsCurrentTurn && card.CanBeZoomed())
			{
				Instance.currentTutorial = new TutorialInfo { startAction = null, canStartAction = () => true };
				Instance.Tutorial_Contextual_CastingCost(card);
				return true;
			}

			return false;
		}

		/// <summary>
		/// Both handlers are registered before card.Zoom(true), so a zoom started here can move on
		/// to the B step. Unzooming, or a fullscreen click (2 s argument), ends the tutorial.
		/// </summary>
		private void Tutorial_Contextual_CastingCost(Card card)
		{
			setTutorialEventAction(TutorialEvent.Zoom, (args) => Tutorial_Contextual_CastingCost_B(args.card as Card));
			setTutorialEventAction(TutorialEvent.Unzoom, (args) => EndCurrentTutorial());

			card.Zoom(true);
			SetFullscreenClickToAdvance(EndCurrentTutorial, 2.0f);
		}

		private void Tutorial_Contextual_CastingCost_B(Card card)
		{
			// Fallback targets: the burn-gem hint uses the faction stripe, then the burn ring,
			// then the card. The cost hint uses the mana cost sprite, then the card.
			var burnGemTarget = (card.factionStripe != null) ? card.factionStripe.transform : ((card.burnRing != null) ? card.burnRing.transform : card.transform);
			var manaCostTarget = (card.manaCostSprite != null) ? card.manaCostSprite.transform : card.transform;

			var hintInfoBurnGem = ShowTutorialHintInfo(GetTutorialLoc("Hint_CardBurnGem"), getTutorialHintOffset(burnGemTarget, new Vector2(220, 0)), TutorialHintInfoArrow.Left, 0f);
			var hintInfoManaCost = ShowTutorialHintInfo(GetTutorialLoc("Hint_CardCost"), getTutorialHintOffset(manaCostTarget, new Vector2(40, 0)), TutorialHintInfoArrow.Left, 0f);
			// Shifts each hint's Z by -0.01 relative to its target transform.
			fixupTutorialHintOffsetZ(hintInfoBurnGem, burnGemTarget, -0.01f);
			fixupTutorialHintOffsetZ(hintInfoManaCost, manaCostTarget, -0.01f);
		}

		/// <summary>
		/// Same gate as the casting-cost entry, with AllowHints added.
		/// </summary>
		public static bool ShowTutorialDemise(Creature creature)
		{
			if (IsActive() && !IsTutorialActive() && AllowHints && TutorialPlayer.IsCurrentTurn && creature.CanBeZoomed())
			{
				Instance.currentTutorial = new TutorialInfo { startAction = null, canStartAction = () => true };
				Instance.Tutorial_Contextual_Demise(creature);
				return true;
			}

			return false;
		}

		private void Tutorial_Contextual_Demise(Creature creature)
		{
			setTutorialEventAction(TutorialEvent.Zoom, (args) => Tutorial_Contextual_Demise_B(args.card));
			setTutorialEventAction(TutorialEvent.Unzoom, (args) => EndCurrentTutorial());

			creature.Zoom(true);
			SetFullscreenClickToAdvance(EndCurrentTutorial, 2.0f);
		}

		/// <summary>
		/// The card argument is not used. The hint sits at the fixed offset (-260, -120) and is not
		/// attached to a target transform.
		/// </summary>
		private void Tutorial_Contextual_Demise_B(BaseCard card)
		{
			ShowTutorialHintInfo(ConvertToRichText(Localization.TryGet("DemiseExplain")), new Vector2(-260f, -120f), TutorialHintInfoArrow.Right, 0f);
		}

		public static bool ShowTutorialDeckout()
		{
			if (IsActive() && !IsTutorialActive() && AllowHints && TutorialPlayer.IsCurrentTurn)
			{
				Instance.currentTutorial = new TutorialInfo { startAction = null, canStartAction = () => true };
				Instance.Tutorial_Contextual_Deckout();
				return true;
			}

			return false;
		}

		/// <summary>
		/// Points at the tutorial player's library and then shows the Percy dialog. The dialog's
		/// completion ends the tutorial.
		/// </summary>
		private void Tutorial_Contextual_Deckout()
		{
			ShowTutorialHintInfo(ConvertToRichText(Localization.TryGet("Deck")), getTutorialHintOffset(TutorialPlayer.Library.transform, Vector2.zero), TutorialHintInfoArrow.Left, 0f);
			changeDialogParent(PercyPortrait, TopDialog, () => {
				ShowCharacterDialog("Hint_Deckout", null, true, true, EndCurrentTutorial);
			});
		}

		public static bool ShowTutorialDeckTracker()
		{
			// Also needs a card tracker, because the step reads its side button and size.
			if (IsActive() && !IsTutorialActive() && AllowHints && TutorialPlayer.IsCurrentTurn && GameController.Instance.CardTracker != null)
			{
				Instance.currentTutorial = new TutorialInfo { startAction = null, canStartAction = () => true };
				Instance.Tutorial_Contextual_DeckTracker();
				return true;
			}

			return false;
		}

		private void Tutorial_Contextual_DeckTracker()
		{
			if (XDebug.Verify(GameController.Instance.CardTracker.SideButton != null))
			{
				// The tracker is opened before its rect width is read. The hint is then moved left
				// by that full width from the side button, so it sits beside the open panel.
				GameController.Instance.CardTracker.ShowTracker(true);
				
				var trackerWidth = GameController.Instance.CardTracker.RectTransform.rect.width;
				ShowTutorialHintInfoAutoHide(ConvertToRichText(GetTutorialLoc("Hint_DeckTracker")), getTutorialHintOffset(GameController.Instance.CardTracker.SideButton.transform, new Vector2(-trackerWidth, -40f)), TutorialHintInfoArrow.Right, 6f, 0f);
				// The hint auto-hides after 6 s, and the tutorial ends after 7 s, after the hint
				// has gone.
				MonoBehaviourUtil.DoAfterDelay(this, 7f, EndCurrentTutorial);
			}
		}

		/// <summary>
		/// Unlocks everything before checking the creature. If the creature is missing or cannot
		/// activate any ability, onContinue is called directly and this step of the sequence is
		/// skipped. Otherwise actions are relocked for the optional intro dialog.
		/// </summary>
		private void Sequence_ActivateAbility(SeqForceActivateAbilityContext context)
		{
			Lockouts.UnlockAllGameActions();

			var creature = findMyCreature(context.cardGuid);
			if (creature != null && creature.CanActivateAnyAbilities(false))
			{
				Lockouts.LockAllGameActions();
				if (!string.IsNullOrEmpty(context.intro))
				{
					changeDialogParent(PercyPortrait, TopDialog, () =>
					{
						ShowCharacterDialog(context.intro, null, true, false, () => Sequence_ActivateAbility_A(context, context.target));
					});
				}
				else
				{
					Sequence_ActivateAbility_A(context, context.target);
				}
			}
			else
			{
				context.onContinue();
			}
		}

		/// <summary>
		/// Forces the context card's ability on the given target with every bit of the mask set,
		/// and locks hover tooltips. The optional hint is placed at the creature's lane. The
		/// Ability event moves on to OnUse.
		/// </summary>
		private void Sequence_ActivateAbility_A(SeqForceActivateAbilityContext context, IID target)
		{
			Lockouts.ForceCreatureAbility(context.cardGuid, target, BitSet64.All);
			Lockouts.LockHoverTooltips();

			var creature = findMyCreature(context.cardGuid);
			if (!string.IsNullOrEmpty(context.hint) && creature != null)
			{
				ShowTutorialHintInfo(GetTutorialLoc(context.hint), getTutorialHintOffset(creature.lane.transform, new Vector2(-20f, 0f)), TutorialHintInfoArrow.Right, 4f);
			}

			setTutorialEventAction(TutorialEvent.Ability, (args) =>
			{
				Sequence_ActivateAbility_OnUse(context);
			});
		}

		private void Sequence_ActivateAbility_OnUse(SeqForceActivateAbilityContext context)
		{
			// Undoes the tooltip lock from the A step, relocks all actions, and clears the fail
			// text and hints before the outro or continue.
			Lockouts.UnlockHoverTooltips();
			Lockouts.LockAllGameActions();

			ClearAttemptFailTextKey();
			HideAllTutorialHintInfos();

			if (!string.IsNullOrEmpty(context.outro))
			{
				ShowCharacterDialog(context.outro, null, true, true, context.onContinue);
			}
			else
			{
				context.onContinue();
			}
		}

		/// <summary>
		/// The artifact is looked up among the player modifiers by MatryoshkaCardGuid, while the
		/// forced ability in the A step uses context.cardGuid.
		/// </summary>
		private void Sequence_UseArtifact(SeqForceUseArtifactContext context)
		{
			Lockouts.UnlockAllGameActions();

			var playerModifier = TutorialPlayer.PlayerModifiers.FirstOrDefault(entry => entry != null && entry.CardGuid == MatryoshkaCardGuid);
			if (playerModifier != null && playerModifier.CanActivate)
			{
				Lockouts.LockAllGameActions();
				if (!string.IsNullOrEmpty(context.intro))
				{
					changeDialogParent(PercyPortrait, TopDialog, () =>
					{
						ShowCharacterDialog(context.intro, null, true, false, () => Sequence_UseArtifact_A(context, context.target));
					});
				}
				else
				{
					Sequence_UseArtifact_A(context, context.target);
				}
			}
			else
			{
				context.onContinue();
			}
		}

		private void Sequence_UseArtifact_A(SeqForceUseArtifactContext context, IID target)
		{
			Lockouts.ForceArtifactAbility(context.cardGuid, target, BitSet64.All);

			setTutorialEventAction(TutorialEvent.Ability, (args) =>
			{
				Sequence_UseArtifact_OnUse(context);
			});
		}

		private void Sequence_UseArtifact_OnUse(SeqForceUseArtifactContext context)
		{
			Lockouts.LockAllGameActions();
			ClearAttemptFailTextKey();
			HideAllTutorialHintInfos();

			// Waits context.delay seconds after the use before the outro or continue runs.
			MonoBehaviourUtil.DoAfterDelay(this, context.delay, () => Sequence_UseArtifact_OnUseResume(context));
		}

		private void Sequence_UseArtifact_OnUseResume(SeqForceUseArtifactContext context)
		{
			if (!string.IsNullOrEmpty(context.outro))
			{
				ShowCharacterDialog(context.outro, null, true, true, context.onContinue);
			}
			else
			{
				context.onContinue();
			}
		}

		/// <summary>
		/// The creature has to be found for the context lane; otherwise the step is skipped through
		/// onContinue.
		/// </summary>
		private void Sequence_ForceMove(SeqForceMoveContext context)
		{
			Lockouts.UnlockAllGameActions();

			var creature = findMoveCreature(context.cardGuid, context.lane);
			if (creature != null)
			{
				Lockouts.LockAllGameActions();
				if (!string.IsNullOrEmpty(context.intro))
				{
					changeDialogParent(PercyPortrait, BottomDialog, () =>
					{
						ShowCharacterDialog(context.intro, null, true, false, () => Sequence_ForceMove_A(context, creature));
					});
				}
				else
				{
					Sequence_ForceMove_A(context, creature);
				}
			}
			else
			{
				context.onContinue();
			}
		}

		private void Sequence_ForceMove_A(SeqForceMoveContext context, Creature creature)
		{
			// The allowed-lane mask has only the context lane's bit set. Example: lane 2 gives 1
			// << 2 = 4, binary 100.
			Lockouts.ForceMove(context.cardGuid, new BitSet64((ulong)(1 << context.lane)));

			// If the creature cannot move once forced, the sequence continues at once instead of
			// waiting for a Move event.
			if (XDebug.Verify(creature != null && creature.CanMove))
			{
				setTutorialEventAction(TutorialEvent.Move, (args) =>
				{
					Sequence_ForceMove_OnMove(context);
				});
				return;
			}

			context.onContinue();
		}

		private void Sequence_ForceMove_OnMove(SeqForceMoveContext context)
		{
			Lockouts.LockAllGameActions();
			ClearAttemptFailTextKey();
			HideAllTutorialHintInfos();

			if (!string.IsNullOrEmpty(context.outro))
			{
				ShowCharacterDialog(context.outro, null, true, true, context.onContinue);
			}
			else
			{
				context.onContinue();
			}
		}

		private void Sequence_ForceAttack(SeqForceAttackContext context)
		{
			Lockouts.UnlockAllGameActions();

			var attackCreature = findAttackCreature(context.cardGuid);
			// An invalid targetGuid means the attack has no fixed defender. A valid one must
			// resolve to a creature, or the step is skipped.
			var defendCreature = context.targetGuid.IsValid ? findTargetCreature(context.targetGuid) : null;

			if (attackCreature != null && (!context.targetGuid.IsValid || defendCreature != null))
			{
				Lockouts.LockAllGameActions();
				if (!string.IsNullOrEmpty(context.intro))
				{
					// Passed as the dialog's fourth argument; it is true when a threat or
					// instruction dialog follows the intro.
					var hasMoreDialog = !string.IsNullOrEmpty(context.displayThreat) || !string.IsNullOrEmpty(context.instruction);
					var attackerName = Localization.Get(attackCreature.Name);
					var defenderName = defendCreature != null ? Localization.Get(defendCreature.Name) : string.Empty;
					changeDialogParent(PercyPortrait, BottomDialog, () =>
					{
						ShowCharacterDialog(context.intro, null, true, hasMoreDialog, () => Sequence_ForceAttack_ShowThreat(context, attackCreature, defendCreature));
					});
				}
				else
				{
					Sequence_ForceAttack_ShowThreat(context, attackCreature, defendCreature);
				}
			}
			else
			{
				context.onContinue();
			}
		}

		private void Sequence_ForceAttack_ShowThreat(SeqForceAttackContext context, Creature attackCreature, Creature defendCreature)
		{
			if (!string.IsNullOrEmpty(context.displayThreat))
			{
				HideAllTutorialHintInfos();
				var hasMoreDialog = !string.IsNullOrEmpty(context.instruction);
				var attackerName = Localization.Get(attackCreature.Name);
				var defenderName = defendCreature != null ? Localization.Get(defendCreature.Name) : string.Empty;
				// The threat text is formatted with the attacker and defender names, using an
				// empty defender name when there is none. Trident attack arrows from the
				// attacker's lane stay up while the dialog is open, and its callback hides them in
				// the A step.
				ShowCharacterDialog(context.displayThreat, new string[] { attackerName, defenderName }, true, hasMoreDialog, () => Sequence_ForceAttack_A(context, attackCreature, defendCreature));
				ShowTridentAttackArrowsHelper(attackCreature, attackCreature.Lane);
			}
			else
			{
				Sequence_ForceAttack_A(context, attackCreature, defendCreature);
			}
		}

		private void Sequence_ForceAttack_A(SeqForceAttackContext context, Creature attackCreature, Creature defendCreature)
		{
			HideHelper(AttackArrowsHelper);
			Lockouts.UnlockAllGameActions();

			if (XDebug.Verify(attackCreature != null && attackCreature.CanAttack))
			{
				// With a defender, the attack is forced onto its Iid and a one-bit mask for its
				// lane; lane 1 gives mask 2. Without a defender, IID.Invalid and a mask with every
				// bit set are passed.
				Lockouts.ForceAttack(context.cardGuid, defendCreature?.Iid ?? IID.Invalid, defendCreature != null ? new BitSet64((ulong)(1 << defendCreature.Lane)) : BitSet64.All);
				if (context.lockHoverTooltips)
				{
					Lockouts.LockHoverTooltips();
				}

				var attackerName = Localization.Get(attackCreature.Name);
				var defenderName = defendCreature != null ? Localization.Get(defendCreature.Name) : string.Empty;

				if (!string.IsNullOrEmpty(context.hint))
				{
					ShowTutorialHintInfo_TargetLane(GetTutorialLoc(context.hint), attackCreature.lane, new Vector2(-40f, 40f), TutorialHintInfoArrow.Right, 0f);
				}

				if (!string.IsNullOrEmpty(context.instruction))
				{
					ShowCharacterDialog(context.instruction, new string[] { attackerName, defenderName }, true, false, null);
				}

				// Sets the fail message, formatted with both names. Sequence_ForceAttack_OnAttack
				// clears it once the attack happens.
				SetAttemptFailTextKey("Attack_AttemptFail", new string[] { attackerName, defenderName });

				setTutorialEventAction(TutorialEvent.Attack, (args) =>
				{
					Sequence_ForceAttack_OnAttack(context);
				});

				// The helper points at the defender's lane, or at the attacker's own lane when
				// there is no defender.
				ShowAttackHelper(attackCreature, defendCreature != null ? defendCreature.Lane : attackCreature.Lane);
			}
			else
			{
				context.onContinue();
			}
		}

		private void Sequence_ForceAttack_OnAttack(SeqForceAttackContext context)
		{
			// Unlocks tooltips only when the A step locked them, using the same context flag.
			if (context.lockHoverTooltips)
			{
				Lockouts.UnlockHoverTooltips();
			}

			Lockouts.LockAllGameActions();
			HideHelper(AttackHelper);
			ClearAttemptFailTextKey();
			HideAllTutorialHintInfos();

			if (!string.IsNullOrEmpty(context.outro))
			{
				ShowCharacterDialog(context.outro, null, true, true, context.onContinue);
			}
			else
			{
				context.onContinue();
			}
		}
		
		private void Sequence_ForceSummon(SeqForceSummonContext context)
		{
			// Locks actions while the Percy portrait moves to the top dialog. The A step runs
			// after the move completes.
			Lockouts.LockAllGameActions();
			changeDialogParent(PercyPortrait, TopDialog, () =>
			{
				Sequence_ForceSummon_A(context);
			});
		}

		private void Sequence_ForceSummon_A(SeqForceSummonContext context)
		{
			HideAllTutorialHintInfos();
			Lockouts.UnlockAllGameActions();

			// Looks the card up while actions are unlocked, then relocks for the intro. Unlike the
			// other contexts, this onContinue takes an argument, and null is passed when no
			// castable card is found.
			var creatureCard = findCanBeCastCard(CardType.Creature, context.cardGuid);
			if (creatureCard != null)
			{
				Lockouts.LockAllGameActions();
				var creatureName = Localization.Get(creatureCard.Name);
				if (!string.IsNullOrEmpty(context.intro))
				{
					ShowCharacterDialog(context.intro, new string[] { creatureName }, true, false, () => Sequence_ForceSummon_B(context, creatureCard));
				}
				else
				{
					Sequence_ForceSummon_B(context, creatureCard);
				}
			}
			else
			{
				context.onContinue(null);
			}
		}
		
		#endregion
	}
}
