using BrisaTec;
using BrisaTec.Util;
using Caldavo;
using System;
using System.Collections.Generic;
using System.Linq;

namespace BrisaTec.Ccg
{
	public partial class GameSimulator
	{
		/// <summary>
		/// Resolves a creature's attack on the opposing player in one lane. The steps run in a
		/// fixed order: validate, spend the attack action, build the combat context, break stealth
		/// on the attacker and the defenders, then pre-combat, presentation and combat. Returns
		/// null on success.
		/// </summary>
		private static string ResolveAttackPlayer(SGame sgame, SPlayer splayer, SCreature attacker, ActionTarget target, Presentation presentation)
		{
			SGame gameRef = sgame;
			int defendingTeamIndex;
			// Assumes two teams. Team 0 attacks team 1, and any nonzero team index attacks team 0.
			if (splayer.TeamIndex != 0)
			{
				defendingTeamIndex = 0;
			}
			else
			{
				defendingTeamIndex = 1;
			}
			STeam playerTeam = gameRef.GetTeam(defendingTeamIndex);
			if (playerTeam == null)
			{
				return "invalid Attack action: invalid team.";
			}
			int targetLane = target.index;
			// The lane is checked before ConsumeAttackAction, so a rejected attack does not spend
			// the action.
			if (!attacker.CanAttackLane(sgame, playerTeam.TeamIndex, targetLane))
			{
				return "invalid Attack action: attacker cannot target defender";
			}
			int defendingPlayerIndex = STeam.GetDefendingPlayer(sgame, splayer.Index, targetLane);
			// The action is consumed before the presentation snapshot below, so the replayed
			// StandardActions already show it as spent.
			attacker.ConsumeAttackAction();
			CombatContext combatContext = new CombatContext(sgame, splayer, attacker, playerTeam, target.index, GetAttackLanes(attacker, playerTeam, target.index));
			// Stays null unless some creature actually loses stealth. The reveal presentation is
			// skipped when it is null.
			List<SCreature> revealedCreatures = null;
			tryRevealCreatureStealth(sgame, attacker, ref revealedCreatures);
			resolveCombatPrepareDefenders(sgame, ref combatContext, ref revealedCreatures);
			if (presentation.IsActive && revealedCreatures != null)
			{
				// All reveals play in parallel and the timeline advances by the longest one. For
				// example, reveal times of 0.4 and 0.7 advance it by 0.7.
				float maxTime = 0f;
				foreach (SCreature creature in revealedCreatures)
				{
					maxTime = XMath.Max(maxTime, Creature.PresentStealthCreatureReveal(sgame, creature, presentation));
				}
				presentation.IncrementCurrentTime(maxTime);
			}
			combatContext.ResolvePreCombatAttack();
			presentation.MergeChildren();
			combatContext.CalculatePresentationAtackBuffs();
			if (presentation.IsActive)
			{
				// Shown power is the base plus the modifier, and it counts as a bonus only when
				// the modifier is positive. For example, 3 and +2 show 5 with a bonus; 3 and 0
				// show 3 without one.
				int animationAttackPower = combatContext.PresentationAttack + combatContext.PresentationAttackModifier;
				bool animationAttackBonus = combatContext.PresentationAttackModifier > 0;
				// These are snapshots taken before ResolveCombat changes the creature, so the
				// delegate applies the pre-combat state.
				IID attackerIid = attacker.Iid;
				SCreature.CreatureFlags attackerFlags = attacker.flags;
				Creature.PresentationFlag attackerPresentationFlags = attacker.GetPresentationFlags(sgame);
				ushort attackerStandardActions = attacker.StandardActions;
				ushort attackerMoveActions = attacker.MoveActions;
				// The expected length is computed up front to reserve timeline space. The delegate
				// compares it with the length the animation really uses and only logs a warning if
				// they differ.
				float beginAttackLength = Combat.GetAttackPlayerTime(animationAttackPower);
				presentation.Sequence(attackerIid, PresentationChannel.All, 0f, beginAttackLength, delegate
				{
					Player defendingPlayer = GameController.GetPlayer(defendingPlayerIndex);
					Creature attackerCreature = SceneSingleton<GameController>.Instance.GetObject<Creature>(attackerIid);
					bool condition = (defendingPlayer != null) && (attackerCreature != null);
					ParamGuard guard;
					guard = default(ParamGuard);
					if (XDebug.Verify(condition, guard, "D:\\Program Files (x86)\\Jenkins\\workspace\\CCGGit_branches_v17.3\\CCG\\Assets\\Scripts\\GameCore\\GameSimulator.s.cs", 2996))
					{
						// The attacker's state is shown before the attack's events (a tutorial step
						// looks for another creature able to attack).
						attackerCreature.Flags = attackerFlags;
						attackerCreature.PresentationFlags = attackerPresentationFlags;
						attackerCreature.StandardActions = attackerStandardActions;
						attackerCreature.MoveActions = attackerMoveActions;
						float attackPlayerTime = Combat.BeginAttackPlayer(attackerCreature, defendingPlayer, animationAttackPower, targetLane);
						if (!XMath.Approximately(attackPlayerTime, beginAttackLength))
						{
							String message = "ResolveAttackPlayer() - unexpected attack animation length";
							guard = default(ParamGuard);
							XDebug.LogWarning(message, guard, "D:\\Program Files (x86)\\Jenkins\\workspace\\CCGGit_branches_v17.3\\CCG\\Assets\\Scripts\\GameCore\\GameSimulator.s.cs", 3001);
						}
						attackerCreature.Controller.UpdateCreatureActionIndicators();
						attackerCreature.SetAttackBuff(animationAttackPower, animationAttackBonus);
						FxUtil.Play(attackerCreature.CardData?.AttackFx, attackerCreature);
					}
				});
				// Moves the timeline past the begin-attack animation, so the presentation queued
				// by ResolveCombat starts after it.
				presentation.SetCurrentTime(beginAttackLength);
			}
			combatContext.ResolveCombat();
			// Reached only after combat has resolved; every rejection above returns before this
			// call.
			cancelSoftEndTurn(sgame, splayer, presentation);
			return null;
		}

		/// <summary>
		/// Breaks stealth on each defender in the context's order and adds them to the same list
		/// the attacker used.
		/// </summary>
		private static void resolveCombatPrepareDefenders(SGame sgame, ref CombatContext context, ref List<SCreature> revealedCreatures)
		{
			foreach (CombatContext.DefenderContext defender in context.defenders)
			{
				tryRevealCreatureStealth(sgame, defender.Defender, ref revealedCreatures);
			}
		}

		/// <summary>
		/// Breaks a creature's stealth at most once: null creatures, creatures without stealth and
		/// creatures whose stealth is already broken return early. Because HasBrokenStealth is set
		/// here, a second call for the same creature returns without firing BreakStealth again. The
		/// list is created on the first reveal.
		/// </summary>
		private static void tryRevealCreatureStealth(SGame sgame, SCreature creature, ref List<SCreature> revealedCreatures)
		{
			if (creature == null || !creature.HasStealth || creature.HasBrokenStealth)
			{
				return;
			}
			// Skips the reveal when every player already has the creature revealed.
			if (creature.RevealedStealth != sgame.AllPlayersRevealedFlags)
			{
				creature.RevealStealthAll(sgame);
			}
			creature.HasBrokenStealth = true;
			SAbilities.TriggerAbilities(new SActivationContext(sgame, creature, Trigger.BreakStealth, creature));
			XList.GetAndCreateIfNull(ref revealedCreatures).Add(creature);
		}

		/// <summary>
		/// Moves one creature to an empty lane that the player controls. The distance must be
		/// between 1 and the creature's move range. On success the creature's lane changes, a move
		/// action is consumed, Move abilities fire with the source and destination lanes, and
		/// MovedThisTurn is set.
		/// </summary>
		private static string ApplyMoveAction(SGame sgame, GameAction action, Presentation presentation, bool isLocalUIAction)
		{
			SPlayer splayer = GetActingPlayerAndCheckTurn(sgame, action);
			if (splayer == null)
			{
				return "invalid Move action: invalid acting player";
			}
			STeam team = sgame.GetTeam(splayer.TeamIndex);
			if (team == null)
			{
				return "invalid Move action: invalid team";
			}
			SCreature creature = GetTargetCreature(splayer, action.actor);
			if (creature == null)
			{
				return "invalid Move action: invalid creature";
			}
			if (!creature.CanMove(sgame))
			{
				return "invalid Move action: creature cannot move";
			}
			int? targetLaneIdx = GetTargetLaneIdx(splayer, action.Target);
			if (!targetLaneIdx.HasValue || !team.CanControl(sgame, splayer.Index, targetLaneIdx.Value))
			{
				return "invalid Move action: invalid target lane";
			}
			int srcLane = creature.lane;
			int dstLane = targetLaneIdx.Value;
			// For example, lane 1 to lane 3 is a distance of 2, which passes only if the move
			// range is at least 2. A distance of 0 means the creature would not move, so it is
			// rejected.
			int distance = Math.Abs(targetLaneIdx.Value - srcLane);
			if (distance == 0 || distance > creature.GetMoveRange(sgame))
			{
				return "invalid Move action: target lane is not in range";
			}
			if (team.GetCreatureFromLane(targetLaneIdx.Value) != null)
			{
				return "invalid Move action: target lane occupied";
			}
			// The creature is removed before it is added, so it never holds two lanes at once.
			team.RemoveCreatureFromLane(creature);
			team.AddCreatureToLane(creature, dstLane);
			creature.ConsumeMoveAction();
			if (presentation.IsActive)
			{
				presentation.DebugDesc = "ApplyMoveAction";
				int playerIndex = splayer.Index;
				IID creatureIid = creature.Iid;
				IID srcLaneIid = team.GetLaneEntity(srcLane).Iid;
				IID dstLaneIid = team.GetLaneEntity(dstLane).Iid;
				SCreature.CreatureFlags creatureFlags = creature.flags;
				Creature.PresentationFlag presentationFlags = creature.GetPresentationFlags(sgame);
				ushort standardActions = creature.StandardActions;
				ushort moveActions = creature.MoveActions;
				int laneLine = creature.GetLaneLine();
				float animLength = GameDatabase.UiData.CreatureMoveSeconds;
				float duration = animLength + GameDatabase.UiData.CreatureSettleAfterMoveSeconds;
				// Blocking the property channel of both lanes for the whole move keeps other lane
				// updates from playing in the middle of the animation.
				presentation.Block(srcLaneIid, PresentationChannel.Property, 0f, duration);
				presentation.Block(dstLaneIid, PresentationChannel.Property, 0f, duration);
				presentation.Sequence(creatureIid, PresentationChannel.Position, 0f, duration, delegate
				{
					Player player = GameController.GetPlayer(playerIndex);
					Creature creatureView = SceneSingleton<GameController>.Instance.GetObject<Creature>(creatureIid);
					if (XDebug.Verify(player != null && creatureView != null && creatureView.CanBeControlledBy(player), default(ParamGuard), "D:\\Program Files (x86)\\Jenkins\\workspace\\CCGGit_branches_v17.3\\CCG\\Assets\\Scripts\\GameCore\\GameSimulator.s.cs", 4173))
					{
						// The source lane is taken from the view's current lane, because the view
						// has not moved yet while the simulation already has.
						Lane fromLane = player.GetLaneByIndex(creatureView.Lane);
						Lane toLane = player.GetLaneByIndex(dstLane);
						player.RemoveCreatureFromLane(creatureView);
						creatureView.Flags = creatureFlags;
						creatureView.PresentationFlags = presentationFlags;
						creatureView.StandardActions = standardActions;
						creatureView.MoveActions = moveActions;
						FxRoot fxRoot;
						// Only adjacent moves use a directional effect. For example, lane 2 to 3
						// has delta 1 and plays the right effect; lane 2 to 0 has delta -2 and
						// plays the teleport effect.
						int laneDelta = toLane.Index - fromLane.Index;
						if (laneDelta == 1)
						{
							fxRoot = GameDatabase.Prefabs.CreatureMoveRightFxDefault;
						}
						else if (laneDelta == -1)
						{
							fxRoot = GameDatabase.Prefabs.CreatureMoveLeftFxDefault;
						}
						else
						{
							fxRoot = GameDatabase.Prefabs.CreatureMoveTeleportFxDefault;
						}
						creatureView.MoveToLane(fromLane, toLane, laneLine, animLength, fxRoot);
						TutorialController.OnMove(creatureView);
					}
				});
			}

			// Move abilities fire after the lane change, so they see the creature already in its
			// destination lane.
			SAbilities.TriggerAbilities(new SActivationContext(sgame, creature, Trigger.Move, creature, srcLane, dstLane));
			creature.MovedThisTurn = true;
			XDebug.Verify(true, default(ParamGuard), "D:\\Program Files (x86)\\Jenkins\\workspace\\CCGGit_branches_v17.3\\CCG\\Assets\\Scripts\\GameCore\\GameSimulator.s.cs", 4206);
			cancelSoftEndTurn(sgame, splayer, presentation);
			return null;
		}

		/// <summary>
		/// Swaps two movable creatures that the player controls. The lane indices in the action
		/// must match the lanes the creatures actually occupy, and the distance must be within both
		/// creatures' move ranges. Both creatures spend a move action, get a Move trigger and are
		/// marked MovedThisTurn.
		/// </summary>
		private static string ApplySwapMoveAction(SGame sgame, GameAction action, Presentation presentation, bool isLocalUIAction)
		{
			SPlayer splayer = GetActingPlayerAndCheckTurn(sgame, action);
			if (splayer == null)
			{
				return "invalid SwapMove action: invalid acting player";
			}
			STeam team = sgame.GetTeam(splayer.TeamIndex);
			if (team == null)
			{
				return "invalid SwapMove action: invalid team";
			}
			SCreature creature = GetTargetCreature(splayer, action.actor);
			if (creature == null)
			{
				return "invalid SwapMove action: invalid actor";
			}
			if (!creature.CanMove(sgame))
			{
				return "invalid SwapMove action: actor cannot move";
			}
			SCreature creature2 = GetTargetCreature(splayer, action.Target);
			if (creature2 == null)
			{
				return "invalid SwapMove action: invalid target";
			}
			if (!creature2.CanMove(sgame))
			{
				return "invalid SwapMove action: target cannot move";
			}
			if (!creature2.CanBeControlledBy(sgame, splayer.Index))
			{
				return "target is not controlled by player";
			}
			// The lanes in the action are compared with the creatures' real lanes, so an action
			// built from outdated positions is rejected.
			int sourceLane = action.actor.index;
			if (!team.lanes.IsValidIdx(sourceLane) || !team.CanControl(sgame, splayer.Index, sourceLane))
			{
				return "invalid SwapMove action: illegal lane index for actor";
			}
			int lane = creature.lane;
			if (sourceLane != lane)
			{
				return "invalid SwapMove action: actor was in unexpected lane";
			}
			int targetLane = action.Target.index;
			if (!team.lanes.IsValidIdx(targetLane) || !team.CanControl(sgame, splayer.Index, targetLane))
			{
				return "invalid SwapMove action: illegal lane index for target";
			}
			int lane2 = creature2.lane;
			if (targetLane != lane2)
			{
				return "invalid SwapMove action: target was in unexpected lane";
			}
			int distance = Math.Abs(sourceLane - targetLane);
			// The distance must fit both ranges. For example, lanes 0 and 2 give a distance of 2,
			// which is rejected if either creature has a range of 1.
			if (distance == 0 || distance > creature.GetMoveRange(sgame) || distance > creature2.GetMoveRange(sgame))
			{
				return "invalid Move action: target lane is not in range";
			}
			// Both creatures are removed before either is added, so neither add finds its lane
			// still held by the other creature.
			team.RemoveCreatureFromLane(creature);
			team.RemoveCreatureFromLane(creature2);
			team.AddCreatureToLane(creature, targetLane);
			team.AddCreatureToLane(creature2, sourceLane);
			creature.ConsumeMoveAction();
			creature2.ConsumeMoveAction();
			if (presentation.IsActive)
			{
				presentation.DebugDesc = "ApplySwapMove";
				int playerIndex = splayer.Index;
				IID creature1Iid = creature.Iid;
				IID creature2Iid = creature2.Iid;
				IID sourceLaneIid = team.GetLaneEntity(sourceLane).Iid;
				IID targetLaneIid = team.GetLaneEntity(targetLane).Iid;
				SCreature.CreatureFlags creature1Flags = creature.flags;
				SCreature.CreatureFlags creature2Flags = creature2.flags;
				ushort moveActions = creature.MoveActions;
				Creature.PresentationFlag presentationFlags = creature.GetPresentationFlags(sgame);
				Creature.PresentationFlag presentationFlags2 = creature2.GetPresentationFlags(sgame);
				ushort standardActions = creature.StandardActions;
				ushort standardActions2 = creature2.StandardActions;
				ushort moveActions2 = creature2.MoveActions;
				int laneLine1 = creature.GetLaneLine();
				int laneLine2 = creature2.GetLaneLine();
				float animLength = GameDatabase.UiData.CreatureMoveSeconds;
				float duration = animLength + GameDatabase.UiData.CreatureSettleAfterMoveSeconds;
				presentation.Block(sourceLaneIid, PresentationChannel.Property, 0f, duration);
				presentation.Block(targetLaneIid, PresentationChannel.Property, 0f, duration);
				// A single sequence keyed to the first creature animates both, so the second
				// creature's position channel is blocked for the same time.
				presentation.Block(creature2Iid, PresentationChannel.Position, 0f, duration);
				presentation.Sequence(creature1Iid, PresentationChannel.Position, 0f, duration, delegate
				{
					Player player = GameController.GetPlayer(playerIndex);
					Creature creatureView1 = SceneSingleton<GameController>.Instance.GetObject<Creature>(creature1Iid);
					Creature creatureView2 = SceneSingleton<GameController>.Instance.GetObject<Creature>(creature2Iid);
					if (XDebug.Verify(player != null && creatureView1 != null && creatureView2 != null && creatureView1.CanBeControlledBy(player) && creatureView2.CanBeControlledBy(player), default(ParamGuard), "D:\\Program Files (x86)\\Jenkins\\workspace\\CCGGit_branches_v17.3\\CCG\\Assets\\Scripts\\GameCore\\GameSimulator.s.cs", 4307))
					{
						Lane sourceLaneView = player.GetLaneByIndex(sourceLane);
						Lane targetLaneView = player.GetLaneByIndex(targetLane);
						player.RemoveCreatureFromLane(creatureView1);
						player.RemoveCreatureFromLane(creatureView2);
						creatureView1.Flags = creature1Flags;
						creatureView2.Flags = creature2Flags;
						creatureView1.PresentationFlags = presentationFlags;
						creatureView2.PresentationFlags = presentationFlags2;
						creatureView1.StandardActions = standardActions;
						creatureView2.StandardActions = standardActions2;
						creatureView1.MoveActions = moveActions;
						creatureView2.MoveActions = moveActions2;
						FxRoot fxRoot;
						FxRoot fxRoot2;
						// For an adjacent swap, the first creature plays an "over" effect in its
						// direction of travel and the second plays an "under" effect the opposite
						// way. Any wider swap uses the teleport effect for both.
						int laneDelta = targetLaneView.Index - sourceLaneView.Index;
						if (laneDelta == 1)
						{
							fxRoot = GameDatabase.Prefabs.CreatureMoveSwapOverRightFxDefault;
							fxRoot2 = GameDatabase.Prefabs.CreatureMoveSwapUnderLeftFxDefault;
						}
						else if (laneDelta == -1)
						{
							fxRoot = GameDatabase.Prefabs.CreatureMoveSwapOverLeftFxDefault;
							fxRoot2 = GameDatabase.Prefabs.CreatureMoveSwapUnderRightFxDefault;
						}
						else
						{
							fxRoot = GameDatabase.Prefabs.CreatureMoveTeleportFxDefault;
							fxRoot2 = GameDatabase.Prefabs.CreatureMoveTeleportFxDefault;
						}
						creatureView1.MoveToLane(sourceLaneView, targetLaneView, laneLine1, animLength, fxRoot);
						creatureView2.MoveToLane(targetLaneView, sourceLaneView, laneLine2, animLength, fxRoot2);
					}
				});
			}
			// Each creature gets its own Move trigger with its own from and to lanes: the first
			// goes from lane to lane2, the second from lane2 to lane.
			SAbilities.TriggerAbilities(new SActivationContext(sgame, creature, Trigger.Move, creature, lane, lane2));
			SAbilities.TriggerAbilities(new SActivationContext(sgame, creature2, Trigger.Move, creature2, lane2, lane));
			creature.MovedThisTurn = true;
			creature2.MovedThisTurn = true;
			XDebug.Verify(true, default(ParamGuard), "D:\\Program Files (x86)\\Jenkins\\workspace\\CCGGit_branches_v17.3\\CCG\\Assets\\Scripts\\GameCore\\GameSimulator.s.cs", 4354);
			cancelSoftEndTurn(sgame, splayer, presentation);
			return null;
		}

		/// <summary>
		/// Returns true when every current-turn player is EndTurnReady. Players not in the current
		/// turn are ignored, so if no player is in the current turn it returns true.
		/// </summary>
		private static bool checkSoftEnd(SGame sgame)
		{
			foreach (SPlayer player in sgame.players)
			{
				if (player.IsCurrentTurn && !player.EndTurnReady)
				{
					return false;
				}
			}
			return true;
		}

		/// <summary>
		/// Returns true unless some current-turn player has an EndTurnStage below Hard.
		/// </summary>
		private static bool checkHardEnd(SGame sgame)
		{
			foreach (SPlayer player in sgame.players)
			{
				if (!(player.IsCurrentTurn && player.EndTurnStage < EndTurnStage.Hard))
				{
					continue;
				}
				return false;
			}
			return true;
		}

		/// <summary>
		/// Only end-of-turn discards, where value0 is 0, are applied. They require every
		/// current-turn player to be in the soft end state and must not take the hand below its
		/// maximum. Once every current-turn player is within the maximum, the phase moves to
		/// EndTurn.
		/// </summary>
		private static string ApplyDiscard(SGame sgame, GameAction action, Presentation presentation, bool isLocalUIAction)
		{
			if (presentation.IsActive)
			{
				presentation.DebugDesc = "ApplyDiscard";
			}
			SPlayer splayer = GetActingPlayerAndCheckTurn(sgame, action);
			if (splayer == null)
			{
				return "invalid Discard action: invalid acting player";
			}
			bool isEndOfTurnDiscard = action.value0 == 0;
			if (action.targets == null || action.targets.Length == 0)
			{
				return "invalid Discard action: missing card targets";
			}
			if (isEndOfTurnDiscard && !checkSoftEnd(sgame))
			{
				return "invalid Discard action: all active players must be in soft end state";
			}
			// For example, with a hand of 9 and a maximum of 7, discarding 2 passes (9 - 2 = 7)
			// but discarding 3 is rejected (6 < 7). Discarding fewer than the excess is allowed
			// here.
			if (isEndOfTurnDiscard && splayer.HandCount - action.targets.Length < splayer.HandCountMax)
			{
				return "invalid Discard action: can't discard to less than hand max";
			}
			if (!isEndOfTurnDiscard)
			{
				return "non-end of turn discards are NYI";
			}
			// discard handles the targets in order and stops at the first card iid not found in
			// the hand. Cards handled before that point stay discarded.
			string msg = discard(sgame, splayer, action.targets, presentation);
			if (msg != null)
			{
				return "invalid Discard action: " + msg;
			}
			if (isEndOfTurnDiscard)
			{
				bool allWithinHandMax = true;
				foreach (SPlayer player in sgame.players)
				{
					if (player.IsCurrentTurn && player.HandCount > player.HandCountMax)
					{
						allWithinHandMax = false;
					}
				}
				if (allWithinHandMax)
				{
					sgame.GamePhase = GamePhaseT.EndTurn;
				}
			}
			return null;
		}

		/// <summary>
		/// For each target: remove the card from the hand, reveal it to all, fire the Discard
		/// abilities and the scenario event, then banish and remove the card if it is ephemeral or
		/// send it to the graveyard otherwise. The banished flag is copied so the view can pick the
		/// matching discard.
		/// </summary>
		internal static string discard(SGame sgame, SPlayer splayer, ActionTarget[] cardTargets, Presentation presentation)
		{
			foreach (ActionTarget actionTarget in cardTargets)
			{
				if (!splayer.TryRemoveCardFromHand(actionTarget.iid, out var card))
				{
					return "invalid card iid";
				}
				card.RevealAll(sgame);
				SAbilities.TriggerAbilities(new SActivationContext(sgame, splayer, Trigger.Discard, card));
				ScenarioScript.FireEvent(GameScriptContext.DiscardCard(sgame, splayer, card, null));
				bool banished = false;
				if (card.IsEphemeral)
				{
					card.Zone = TargetZone.Banished;
					sgame.RemoveEntity(card.Iid);
					banished = true;
				}
				else
				{
					splayer.SendCardToGraveyard(sgame, card);
				}
				if (presentation.IsActive)
				{
					int playerIndex = splayer.Index;
					IID cardIid = card.iid;
					float maxSecs = GameDatabase.UiData.GraveyardAddTimeSec;
					// Each card gets its own sequence on the player's id, lasting
					// GraveyardAddTimeSec.
					presentation.Sequence(splayer.Iid, 0f, maxSecs, delegate
					{
						Player player = GameController.GetPlayer(playerIndex);
						if (XDebug.Verify(player != null, default(ParamGuard), "D:\\Program Files (x86)\\Jenkins\\workspace\\CCGGit_branches_v17.3\\CCG\\Assets\\Scripts\\GameCore\\GameSimulator.s.cs", 4479))
						{
							player.Discard(SceneSingleton<GameController>.Instance.GetObject<Card>(cardIid), banished);
						}
						SceneSingleton<GameController>.Instance.UpdateActionIndicators();
					});
				}
			}
			return null;
		}

		/// <summary>
		/// Only players in the current turn are trimmed to their hand limit.
		/// </summary>
		public static void DiscardCurrentTurnPlayersToHandLimit(SGame sgame, Presentation presentation)
		{
			foreach (SPlayer player in sgame.players)
			{
				if (player.IsCurrentTurn)
				{
					discardToHandLimit(sgame, player, presentation);
				}
			}
		}

		/// <summary>
		/// Picks the excess cards at random. It fills an index array with 0..n-1, shuffles it with
		/// the game's rng and discards the cards at the first excess indices. For example, a hand
		/// of 9 with a maximum of 7 and a shuffled order starting [4, 0, ...] discards hand[4] and
		/// hand[0].
		/// </summary>
		private static void discardToHandLimit(SGame sgame, SPlayer splayer, Presentation presentation)
		{
			int excess = splayer.hand.Count - splayer.HandCountMax;
			if (excess <= 0)
			{
				return;
			}
			int[] order = new int[splayer.hand.Count];
			int incrementor = 0;
			Algorithm.Generate<int>(order, () => incrementor++);
			Algorithm.Shuffle(order, sgame.rng, 0, -1);
			// All targets are built before any card is removed, so the indices still refer to the
			// hand as it was.
			ActionTarget[] targets = new ActionTarget[excess];
			for (int i = 0; i < targets.Length; i++)
			{
				int handIndex = order[i];
				targets[i] = ActionTarget.BuildCard(splayer.hand[handIndex]);
			}
			XDebug.Verify(discard(sgame, splayer, targets, presentation) == null, default(ParamGuard), "D:\\Program Files (x86)\\Jenkins\\workspace\\CCGGit_branches_v17.3\\CCG\\Assets\\Scripts\\GameCore\\GameSimulator.s.cs", 4528);
		}

		/// <summary>
		/// Puzzle matches hand End Turn to the puzzle logic, except while the AI is thinking.
		/// </summary>
		private static string ApplyEndTurnAction(SGame sgame, GameAction action, Presentation presentation, bool isLocalUIAction)
		{
			SPlayer splayer = GetActingPlayerAndCheckTurn(sgame, action);
			if (splayer == null)
			{
				return "invalid End Turn action: invalid acting player";
			}
			if (sgame.MatchType == MatchType.Puzzle && !sgame.IsAiThink)
			{
				return Puzzle.ApplyEndTurnAction(sgame, action, presentation, isLocalUIAction);
			}
			// This is true only when value0 is 0, which selects a soft end. Any other value
			// selects a hard end.
			if ((int)(action.value0 + 1) == 1)
			{
				return performSoftEndTurn(sgame, splayer, presentation, isLocalUIAction);
			}
			return hardEndTurn(sgame, splayer, presentation, isLocalUIAction);
		}

		/// <summary>
		/// Marks the player ready, then checks whether every current-turn player is ready.
		/// </summary>
		private static string performSoftEndTurn(SGame sgame, SPlayer splayer, Presentation presentation, bool isLocalUIAction)
		{
			splayer.EndTurnStage = EndTurnStage.Ready;
			return checkAndPresentHardEnd(sgame, presentation);
		}

		/// <summary>
		/// When every current-turn player has soft-ended, four-player games enter the EndTurn
		/// phase, and the presentation runs EndTurnAll with the turn number captured now. It
		/// returns null whether or not that happens.
		/// </summary>
		private static string checkAndPresentHardEnd(SGame sgame, Presentation presentation)
		{
			if (checkSoftEnd(sgame))
			{
				if (sgame.GameSetup.IsFourPlayer)
				{
					sgame.GamePhase = GamePhaseT.EndTurn;
				}
				if (presentation.IsActive)
				{
					int turnNumber = sgame.Turn;
					presentation.Sequence(IID.Invalid, 0f, delegate
					{
						SceneSingleton<GameController>.Instance.EndTurnAll(turnNumber);
					});
				}
			}
			return null;
		}

		/// <summary>
		/// Marks the player Hard. While other current-turn players are not yet Hard, it only queues
		/// EndTurnAll and waits. Once all are Hard, it closes open phases, trims hands, runs
		/// EndTurn and finalizes.
		/// </summary>
		private static string hardEndTurn(SGame sgame, SPlayer splayer, Presentation presentation, bool isLocalUIAction)
		{
			int currentTurn = sgame.Turn;
			splayer.EndTurnStage = EndTurnStage.Hard;
			if (!checkHardEnd(sgame))
			{
				if (presentation.IsActive)
				{
					presentation.Sequence(IID.Invalid, 0f, delegate
					{
						SceneSingleton<GameController>.Instance.EndTurnAll(currentTurn);
					});
				}
				return null;
			}
			string error = closeOpenPhases(sgame, isLocalUIAction);
			if (error != null)
			{
				return error;
			}
			// Closing phases can end the game or advance the turn. Comparing against the turn
			// saved at entry stops this method from ending a turn a second time.
			int turn = sgame.Turn;
			if (sgame.GamePhase == GamePhaseT.GameOver || turn != currentTurn)
			{
				return null;
			}
			sgame.GamePhase = GamePhaseT.EndTurn;
			DiscardCurrentTurnPlayersToHandLimit(sgame, presentation);
			error = EndTurn(sgame, presentation, isLocalUIAction);
			if (error != null)
			{
				return "invalid End Turn action: failed to end turn: " + error;
			}
			// If EndTurn leaves the game in a phase other than EndTurn, the method returns without
			// finalizing.
			if (sgame.GamePhase != GamePhaseT.EndTurn)
			{
				return null;
			}
			return FinalizeEndTurn(sgame, isLocalUIAction);
		}

		/// <summary>
		/// Closes any phases left open, runs the current team's end-of-turn finalization, presents
		/// the end of the turn and, if every player is still alive, advances to the next turn and
		/// begins it.
		/// </summary>
		public static string FinalizeEndTurn(SGame sgame, bool isLocalUIAction)
		{
			string error = closeOpenPhases(sgame, isLocalUIAction);
			if (error != null)
			{
				return error;
			}
			int curTeam = sgame.CurrentTeam;
			sgame.teams[curTeam].FinalizeEndTurn(sgame, isActiveTurn: true);
			if (sgame.IsPresentation)
			{
				SceneSingleton<GameController>.Instance.OnEndTurn();
				using Presentation presentation = Presentation.Build(sgame, "FinalizeEndTurn");
				if (presentation.IsActive)
				{
					presentation.Sequence(Globals.GameIid, PresentationChannel.All, 0f, 0f,
						() => SceneSingleton<GameController>.Instance.OnTurnEndedPresentation());
				}
			}
			// If any player is dead, no next turn is started.
			if (sgame.AreAllPlayersAlive())
			{
				sgame.NextTurn();
				error = BeginTurn(sgame, true);
				if (error != null)
				{
					return "invalid End Turn action: failed to begin turn: " + error;
				}
			}
			return null;
		}

		/// <summary>
		/// Hard-closes phase states one after another while the current one requires closing,
		/// because closing one can expose another. Returns the first error.
		/// </summary>
		private static string closeOpenPhases(SGame sgame, bool isLocalUIAction)
		{
			while (sgame.CurrentPhaseState != null && sgame.CurrentPhaseState.RequiresClose)
			{
				string error = sgame.CurrentPhaseState.HardClose(sgame, isLocalUIAction);
				if (error != null)
				{
					return error;
				}
			}
			return null;
		}

		/// <summary>
		/// The emote text is a weighted localized pick keyed by match type and chosen by value0.
		/// The timeline is then advanced to ConcedeHealthDelay, so the concede's own presentation
		/// follows the emote. The concede is applied whether or not a presentation is active.
		/// </summary>
		private static string ApplyConcedeAction(SGame sgame, GameAction action, Presentation presentation, bool isLocalUIAction)
		{
			SPlayer splayer = GetActingPlayerAndCheckTurn(sgame, action);
			if (splayer == null)
			{
				return "invalid Concede action: invalid acting player";
			}
			if (presentation.IsActive)
			{
				presentation.DebugDesc = "ApplyConcedeAction";
				int playerIndex = splayer.Index;
				string key = sgame.MatchType == MatchType.Puzzle ? "PuzzleConcede" : "ConcedeEmote";
				string emote = Localization.GetWeighted(key, (int)action.value0);
				float duration = Player.CalculateEmoteDisplaySec(emote);
				presentation.Sequence(splayer.Iid, PresentationChannel.Emote, 0f, duration, delegate
				{
					GlobalSingleton<AudioData>.Instance.GameplayConcede?.Play2D();
					Player player = GameController.GetPlayer(playerIndex);
					if (XDebug.Verify(player != null, default(ParamGuard), "D:\\Program Files (x86)\\Jenkins\\workspace\\CCGGit_branches_v17.3\\CCG\\Assets\\Scripts\\GameCore\\GameSimulator.s.cs", 4724))
					{
						player.Emote(emote);
					}
				});
				presentation.SetCurrentTime(GameDatabase.UiData.ConcedeHealthDelay);
			}
			splayer.Concede(sgame);
			return null;
		}

		/// <summary>
		/// Retry is allowed only in puzzle matches. It sets the Retry flag and then concedes, using
		/// the same emote and timing as a puzzle concede.
		/// </summary>
		private static string ApplyRetryAction(SGame sgame, GameAction action, Presentation presentation, bool isLocalUIAction)
		{
			if (sgame.MatchType != MatchType.Puzzle)
			{
				return "invalid Retry action: invalid game mode";
			}
			SPlayer splayer = GetActingPlayerAndCheckTurn(sgame, action);
			if (splayer == null)
			{
				return "invalid Retry action: invalid acting player";
			}
			if (presentation.IsActive)
			{
				presentation.DebugDesc = "ApplyRetryAction";
				int playerIndex = splayer.Index;
				string key = "PuzzleConcede";
				string emote = Localization.GetWeighted(key, (int)action.value0);
				float duration = Player.CalculateEmoteDisplaySec(emote);
				presentation.Sequence(splayer.Iid, PresentationChannel.Emote, 0f, duration, delegate
				{
					Player player = GameController.GetPlayer(playerIndex);
					if (XDebug.Verify(player != null, default(ParamGuard), "D:\\Program Files (x86)\\Jenkins\\workspace\\CCGGit_branches_v17.3\\CCG\\Assets\\Scripts\\GameCore\\GameSimulator.s.cs", 4770))
					{
						player.Emote(emote);
					}
				});
				presentation.SetCurrentTime(GameDatabase.UiData.ConcedeHealthDelay);
			}
			sgame.Retry = true;
			splayer.Concede(sgame);
			return null;
		}

		/// <summary>
		/// Unlike closeOpenPhases, this hard-closes only the current phase state, and only if that
		/// state requires closing.
		/// </summary>
		private static string ApplyForceDecision(SGame sgame, GameAction action, Presentation presentation, bool isLocalUIAction)
		{
			if (GetActingPlayerAndCheckTurn(sgame, action) == null)
			{
				return "invalid ForceDecision action: invalid acting player";
			}
			if (sgame.CurrentPhaseState == null || !sgame.CurrentPhaseState.RequiresClose)
			{
				return "invalid ForceDecision action: invalid current phase state";
			}
			string msg = sgame.CurrentPhaseState.HardClose(sgame, isLocalUIAction);
			if (msg != null)
			{
				return msg;
			}
			return null;
		}

		/// <summary>
		/// Returns the largest StartingHandSize among the players, or 0 if there are no players or
		/// none has a positive size.
		/// </summary>
		private static int getMaxStartingHandSize(SGame sgame)
		{
			int maxSize = 0;
			foreach (SPlayer player in sgame.players)
			{
				if (player.StartingHandSize > maxSize)
				{
					maxSize = player.StartingHandSize;
				}
			}
			return maxSize;
		}

		/// <summary>
		/// The actor's player index must be in range before CanPerform runs. Either failure returns
		/// null, and callers turn that into their own error string.
		/// </summary>
		public static SPlayer GetActingPlayerAndCheckTurn(SGame sgame, GameAction action)
		{
			if (action.actor.PlayerIdx < 0 || action.actor.PlayerIdx >= sgame.players.Count)
			{
				return null;
			}
			if (!CanPerform(sgame, action))
			{
				return null;
			}
			return sgame.players[action.actor.PlayerIdx];
		}

		/// <summary>
		/// Concede is always allowed and Retry only in puzzles. Decision-type actions defer to the
		/// phase state, and End Turn needs only the player's turn, even in the EndTurn phase.
		/// Discards with a nonzero value0 are blocked during EndTurn. Out-of-turn actions need the
		/// PlayCardOutOfTurn phase and the phase state's approval. Every other action needs the
		/// player's turn and is blocked during EndTurn.
		/// </summary>
		private static bool CanPerform(SGame sgame, GameAction action)
		{
			switch (action.type)
			{
			case GameAction.Type.Concede:
				return true;
			case GameAction.Type.Retry:
				return sgame.MatchType == MatchType.Puzzle;
			case GameAction.Type.ForceDecision:
				return PhaseStateCanPerform(sgame, action);
			case GameAction.Type.ActivateTriggeredAbility:
			case GameAction.Type.DivinationChoice:
			case GameAction.Type.ShuffleHandCardsIntoLibrary:
			case GameAction.Type.DiscardEffect:
				return PhaseStateCanPerform(sgame, action);
			case GameAction.Type.EndTurn:
				return sgame.IsPlayersTurn(action.actor.PlayerIdx);
			case GameAction.Type.Discard:
				if (!sgame.IsPlayersTurn(action.actor.PlayerIdx))
				{
					return false;
				}
				if (action.value0 != 0 && sgame.GamePhase == GamePhaseT.EndTurn)
				{
					return false;
				}
				return true;
			case GameAction.Type.NoActionOutOfTurn:
			case GameAction.Type.CastArtifactOutOfTurn:
			case GameAction.Type.CastSpellOutOfTurn:
			case GameAction.Type.SummonOutOfTurn:
			case GameAction.Type.EnchantLaneOutOfTurn:
				if (sgame.GamePhase != GamePhaseT.PlayCardOutOfTurn)
				{
					return false;
				}
				return PhaseStateCanPerform(sgame, action);
			default:
				if (sgame.GamePhase == GamePhaseT.EndTurn)
				{
					return false;
				}
				return sgame.IsPlayersTurn(action.actor.PlayerIdx);
			}
		}

		/// <summary>
		/// Returns false when the current phase state is null or is not a BasePhaseState.
		/// </summary>
		private static bool PhaseStateCanPerform(SGame sgame, GameAction action)
		{
			BasePhaseState basePhaseState = sgame.CurrentPhaseState as BasePhaseState;
			if (basePhaseState == null)
			{
				return false;
			}
			return basePhaseState.CanPerform(sgame, action);
		}
	}
}
