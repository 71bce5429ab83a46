using System;
using System.Collections.Generic;
using System.Linq;
using BrisaTec;
using BrisaTec.Util;
using UnityEngine;


// Each of these Apply* functions attempt to execute an action, then return a string
// describing an error if there was one
namespace BrisaTec.Ccg {
	public partial class GameSimulator {

		static string ApplyCastArtifactCommon(SGame sgame, SPlayer splayer, GameAction action, Presentation presentation, bool isLocalUIAction) {
	        // validate there is an actor
	        if (splayer == null)
	            return "invalid CastArtifact action: invalid acting player";
	        var scard = GetTargetCard(splayer, action.actor, true);
	        if (scard == null)
	            return "invalid CastArtifact action: invalid card";
	        if (scard.CardData.type != CardType.Artifact)
	            return "invalid CastArtifact action: card is not a spell";
	        if (splayer.GetIndexInHand(scard) < 0) { XDebug.Log("Error: invalid CastArtifact action: card [{0}] is not in hand. GameId={1}", scard.Name, sgame.GameId); return "invalid CastArtifact action: card is not in hand"; }	// validate card is currently in hand
			if (! splayer.CanPayCastingCost(scard))
				return "invalid CastArtifact action: cannot cast card";
			// resolve the target
			ISEntity[] targets = GetEntitiesFromActionTargets (sgame, action.targets);
			if (targets == null)
				return "invalid CastArtifact action: couldn't resolve target";
			if (targets.Length != 1)
				return "invalid CastArtifact action: expected single target";
			var pmodTarget = targets[0] as SPlayerModifierSlot;
			if (pmodTarget == null)
				return "invalid CastArtifact action: expected player modifier slot target";
			if (pmodTarget.GetPlayerIdx(sgame) != splayer.GetPlayerIdx(sgame))
				return "invalid CastArtifact action: target slot not owned by casting player";
			int targetSlotIndex = pmodTarget.SlotIndex;
			// From here on the card has left the hand and costs are being paid, so later error
			// returns leave the game partly changed; all target and cost checks must stay above
			// this line.
			splayer.TryRemoveCardFromHand(scard);
			scard.RevealCardFaceToAllAndStealthToTeam(sgame);
			// Pay costs for using artifact ability (triggered actions don't respect the Guard invariant, no IsValid() check)
			var eventCtx = new SActivationContext(sgame, scard, Trigger.PlayCard, targets);
			// Costs are paid before TriggerAbilities so the PlayCard triggers see the already-paid
			// state in eventCtx.
			splayer.PayCastingCost (sgame, scard, ref eventCtx);
			SAbilities.TriggerAbilities (eventCtx);
			var modifierAtTargetSlot = splayer.GetPlayerModifier(targetSlotIndex);
			bool combinePlayerModifiers = false;
			bool destroyModifierByBattlecry = false;
			SPlayerModifier playerModifier = null;
			List<SPlayerModifier.PlayerModifierToDestroy> modifierDestroyInfo = null;
			if (modifierAtTargetSlot != null) {
				var playedArtifactEffectFlags = modifierAtTargetSlot.Abilities.GetEffectFlags(modifierAtTargetSlot.CardData);
				// Stacking only applies when the existing modifier is flagged StackingArtifact and
				// shares the played card's base card; otherwise the old modifier is destroyed and
				// the artifact goes to a free slot.
				combinePlayerModifiers = playedArtifactEffectFlags.HasFlags(CardEffectFlag.StackingArtifact) && modifierAtTargetSlot != null
					&& modifierAtTargetSlot.BaseGuid == CardDatabase.Instance.GetBaseCard(scard.CardGuid);
				if (combinePlayerModifiers) {
					// The new modifier wraps the old one as SubEntity and takes over its
					// HasAction, so a stacked artifact keeps whether it can still act this turn.
					playerModifier = new SPlayerModifier(sgame, scard, targetSlotIndex);
					playerModifier.SubEntity = modifierAtTargetSlot;
					// The slot is cleared before SetPlayerModifier so the old modifier is not
					// treated as replaced or destroyed when the new one takes the same index.
					splayer.PlayerModifiers[targetSlotIndex] = null;
					playerModifier.HasAction = modifierAtTargetSlot.HasAction;
					splayer.SetPlayerModifier(sgame, playerModifier, targetSlotIndex, true);
				} else {
					// A modifier whose action target type is not PlayerModifier (for example a
					// brand) is destroyed as if by battlecry, which changes how its destruction is
					// handled and animated.
					if (modifierAtTargetSlot.ActionTargetType != ActionTarget.Type.PlayerModifier)
						destroyModifierByBattlecry = true;
					// On failure the card is already out of hand and its cost paid; the error text
					// is returned without undoing either.
					var sdestroyResult = SimulateDestroyPlayerModifier(sgame, modifierAtTargetSlot, destroyModifierByBattlecry, true, ref modifierDestroyInfo);
					if (sdestroyResult != null)
						return sdestroyResult;
					// After the destroy, a free slot is looked up again instead of reusing
					// targetSlotIndex, so the artifact lands wherever a slot is open.
					targetSlotIndex = splayer.GetOpenPlayerModifierSlotIndex();
			        if (!XDebug.Verify(targetSlotIndex >= 0))
				        return "Failed to find empty modifier slot";
				}
			}

			// Now add the player modifier we've been building since getting the new target slot.
			// NOTE Add the player modifier before moving the card to the graveyard
			// so self mods happen first, making them seem like they take priority
			// over destroyed mods. It doesn't really matter apart from the presentation
			if (playerModifier == null) {
				playerModifier = new SPlayerModifier(sgame, scard, targetSlotIndex);
				splayer.SetPlayerModifier(sgame, playerModifier, targetSlotIndex, true);
			}

            ScenarioScript.FireEvent (GameScriptContext.Summon (sgame, scard, playerModifier));

			// present animation
			if (sgame.IsPresentation && presentation.IsActive) {
				// Values are copied into locals so the delayed delegates use the state at cast
				// time, not the state of scard when the sequence plays.
				var cardIid = scard.Iid;
				int playerIndex = splayer.Index;
			    var revealed = scard.revealed;
			    var revealedStealth = scard.revealedStealth;
				// For example, a remote cast with ShowCastArtifactTime 1.0 and PlayCardAnimateTime
				// 0.5 takes 1.0 + 0.5 * 2 = 2.0 seconds; a local UI cast skips the show time and
				// takes 1.0.
				float animationTime = (isLocalUIAction ? 0 : GameDatabase.Instance.uiData.ShowCastArtifactTime)
									   + GameDatabase.Instance.uiData.PlayCardAnimateTime * 2;
				// Only remote casts block the focus-card channel, so the opponent sees the card
				// shown before it animates into play.
				if (!isLocalUIAction)
					presentation.Block (splayer.Iid, PresentationChannel.FocusCard, GameDatabase.Instance.uiData.PlayCardAnimateTime, GameDatabase.Instance.uiData.ShowCastArtifactTime);

				presentation.Sequence (cardIid, PresentationChannel.All, 0, animationTime, delegate() {
					if (XDebug.Verify (GameController.Instance.Players.IsValidIdx(playerIndex))) {
						var player = GameController.GetPlayer(playerIndex);
						var card = GameController.Instance.GetObject<Card>(cardIid);
						if (XDebug.Verify (player != null)) {
							if (XDebug.Verify (card != null)) {
								card.PrepareToCastOrBurn();
								player.Hand.Remove(card);
							    card.SetReveal(revealed, revealedStealth, false);
								// always use animation time, not actual time...
								// even if player data drastically different they will see expected animation speed
								XDebug.Verify( animationTime == card.CastArtifact(player, targetSlotIndex, isLocalUIAction) );
							}
						}
					}
				});
			    // Time is advanced after each queued sequence so the next step starts after this
			    // one instead of at the same moment.
			    presentation.UpdateTimeToCurrent(0);

				// animation for spell "war party" destroying non-keeper artifact, out of phase,
				// because duration changed. 
				// If replacing player modifier with the same card guid, nothing happens in the presentation
				// because we we to avoid flashing destroy and add fx
				if (modifierAtTargetSlot != null && ! combinePlayerModifiers) {
					PlayerModifier.SequenceDestroyPlayerModifier (sgame, playerIndex, modifierDestroyInfo, destroyModifierByBattlecry, presentation, true);
				}

				PlayerModifier.SequenceAddPlayerModifier(playerModifier.Iid, cardIid, splayer, targetSlotIndex, presentation);
				presentation.Sequence(playerModifier.Iid, 0, delegate() {
					var card = GameController.Instance.GetObject<Card>(cardIid);
					var spmod = GameController.Instance.GetObject<PlayerModifier>(playerModifier.Iid);
					if (XDebug.Verify (card != null)) {
						if (XDebug.Verify (spmod != null)) {
							FxUtil.Play (card.CardData.AwakenFx, playerIndex, Vector3.zero);
						}
					}
				});
			    presentation.UpdateTimeToCurrent(0);
			} else if (sgame.IsPopulateOnReload) { // track but don't do any presentation. Reload done at end of this leaf
			    GameController.TrackCard(scard.owner, splayer.Index, scard.Iid, scard.CardGuid, scard.BurnState, 
                    scard.Flags, scard.revealedStealth, CardTracker.TrackedZone.InPlay);
			}

			// we aren't using the spell. better no to force a turn end
			cancelSoftEndTurn (sgame, splayer, presentation);

			// Queued triggers are processed after the modifier is in place, so effects reacting to
			// the cast can see it.
			string s = ProcessTriggerQueue (sgame);
			if (s != null) return s;
			
			// Quest Track
			ScenarioScript.FireEvent (GameScriptContext.PlayCard(sgame, splayer, scard, presentation));

			return null;	// success!
		}

	    static string ApplyCastSpellAction(SGame sgame, GameAction action, Presentation presentation, bool isLocalUIAction) {
		    // Unlike ApplyCastSpellOutOfTurn, this entry checks that it is the acting player's
		    // turn.
		    var splayer = GetActingPlayerAndCheckTurn(sgame, action);
            if (splayer == null)
                return "invalid CastSpell action: invalid acting player";

            return ApplyCastSpellActionCommon(sgame, splayer, action, presentation, isLocalUIAction);
        }

        /// Assumes current game phase.
	    public static string ApplyCastSpellOutOfTurn(SGame sgame, SPlayer splayer, GameAction action, Presentation presentation, bool isLocalUIAction) {
            if (splayer == null)
                return "invalid CastSpellOutOfTurn action: invalid acting player";

            return ApplyCastSpellActionCommon(sgame, splayer, action, presentation, isLocalUIAction);
        }

        static string ApplyCastSpellActionCommon(SGame sgame, SPlayer splayer, GameAction action, Presentation presentation, bool isLocalUIAction) {
	        if (splayer == null)
	            return "invalid CastSpell action: invalid acting player";
		    var scard = GetTargetCard(splayer, action.actor, true);
		    if (scard == null)
			    return "invalid CastSpell action: invalid card";
            if (scard.CardData.type != CardType.Spell && scard.CardData.type != CardType.Item)
                return "invalid CastSpell action: card is not a spell";
		    if (splayer.GetIndexInHand(scard) < 0) { XDebug.Log("Error: invalid CastSpell action: card [{0}] is not in hand. GameId={1}", scard.Name, sgame.GameId); return "invalid CastSpell action: card is not in hand"; }	// validate card is currently in hand
		    if (! splayer.CanPayCastingCost(scard))
			    return "invalid CastSpell action: cannot cast card";
		    // resolve the targets
		    var targets = GetEntitiesFromActionTargets(sgame, action.targets);
		    // Every requested target must resolve; a single missing entity rejects the whole cast
		    // before anything is paid.
		    if (targets == null || targets.Length != action.targets.Length)
			    return "invalid CastSpell action: couldn't resolve target";
		    Trigger castSpellTrigger;
		    if (! scard.CardData.TryGetCastSpellOrItemTrigger(out castSpellTrigger))
			    return "invalid CastSpell action: cound't get trigger";
		    // The spell is revealed to everyone before its effects run, so the opponent always
		    // sees which spell caused them.
		    scard.RevealCardFaceAll(sgame); // you didn't think you could surprise your opponent with a spell effect, did you?	
		    var trigger = new TriggerSet(Trigger.PlayCard, castSpellTrigger);	// NOTE this is just message passing; doesn't need to be the same as trigger evaluated
		    var context = new SActivationContext(sgame, scard, trigger, targets);
			CopyActionValueStoreToContext(action, ref context);
			int storedCastingChoice;
			// A CastingChoice already in the action's value store wins; value0 is used only when
			// nonzero, so a choice of 0 can only be passed through the value store.
			if (action.TryGetValue("CastingChoice", out storedCastingChoice))
				context.GetOrCreateValueStore()["CastingChoice"] = storedCastingChoice;
			else if (action.value0 != 0)
				context.GetOrCreateValueStore()["CastingChoice"] = (int)action.value0;
		    splayer.PayCastingCost(sgame, scard, ref context);
		    int numSpellTriggered = 0;
			// The card leaves the hand before its abilities trigger, so effects that count or
			// check the hand do not see it.
			splayer.TryRemoveCardFromHand(scard);
			// Quest track
			ScenarioScript.FireEvent(GameScriptContext.PlayCard(sgame, splayer, scard, presentation));
			ScenarioScript.FireEvent(GameScriptContext.CastSpell(sgame, scard, targets, presentation));
			// NOTE combat phase starts here, because triggers can do combat actions
		    string errorString = SAbilities.TriggerAbilities(context, ref numSpellTriggered);
		    if (errorString != null)
			    return "invalid CastSpell action: " + errorString;
		    // A spell that triggered no ability is reported as an error, even though its cost is
		    // already paid and the card has left the hand.
		    if (numSpellTriggered == 0)
			    return "invalid CastSpell action: no abilities activated";
		    // we aren't using the spell. better no to force a turn end
		    cancelSoftEndTurn (sgame, splayer, presentation);
		    // present animation
		    if (presentation.IsActive) {
			    presentation.DebugDesc = "ApplyCastSpellAction";
				int currentPlayer = splayer.Index;
				var cardIid = scard.Iid;
			    var scardData = scard.CardData;
				var revealed = scard.revealed;
				var revealedStealth = scard.revealedStealth;
				if (!isLocalUIAction)
					presentation.Block (splayer.Iid, PresentationChannel.FocusCard, 0.6f, 1.3f);
				float duration = GameDatabase.Instance.uiData.PlayCardAnimateTime;
				presentation.Sequence(cardIid, PresentationChannel.Position, 0, duration, delegate() {
					var player = GameController.GetPlayer(currentPlayer);
					var card = GameController.Instance.GetObject<Card>(cardIid);
					if (XDebug.Verify (player != null && card != null)) {
                        // The card visuals are reset to the spell's data first, since the
                        // opponent's client may only have had a hidden card until now.
                        card.SetData(scardData);
						card.PrepareToCastOrBurn();
						player.Hand.Remove(card);
					    card.SetReveal(revealed, revealedStealth, false);

						card.CastSpell(player, targets, isLocalUIAction);
					}
				});
			    presentation.UpdateTimeToCurrent(0);
		    }

		    errorString = ProcessTriggerQueue(sgame);
		    if (errorString != null)
			    return errorString;
			// Merge children that were added which contain triggered spells, preventing
			// the removal of scard IFF scard is still in the game. IE, if scard is removed
			// after its triggers are triggered, the triggers should -not- be merged
			presentation.MergeChildren();
            // scard may have already moved itself or been removed by its spell
		    if (sgame.GetEntity(scard.Iid) != null) {
			    if (! scard.ParentEntityIid.IsValid) {	// could have been attached to a creature by receiving artifact
				    // Banished and ephemeral spells are taken out of the game instead of going to
				    // the graveyard.
				    if (scard.BanishAfterUse || scard.IsEphemeral) {
					    if (presentation.IsActive) {
							int playerIndex = splayer.Index;
							var cardGuid = scard.Guid;
							var cardIid = scard.Iid;
					        int owner = scard.owner;
						    var cardBurnState = scard.BurnState;
						    var cardFlags = scard.Flags;
					        uint revealed = scard.revealedStealth;
						    float duration = GameDatabase.Instance.uiData.CardBanishTime;
							presentation.Sequence (scard.Iid, PresentationChannel.All, 0, duration,
								delegate() {
                                    var card = GameController.Instance.GetObject<Card>(cardIid);
									if (XDebug.Verify (card != null)) {
										card.BanishFromGame();
									}

								    GameController.TrackCard(owner, playerIndex, cardIid, cardGuid, cardBurnState, cardFlags, revealed, CardTracker.TrackedZone.Banished);
								});
						} else if (sgame.IsPopulateOnReload) { // track but don't do any presentation. Reload done at end of this leaf
				            GameController.TrackCard(scard.owner, splayer.Index, scard.Iid, scard.CardGuid, scard.BurnState, 
				                scard.Flags, scard.revealedStealth, CardTracker.TrackedZone.Banished);
				        }
						// NOTE banishing a card doesn't remove it from the hand
						// (unless this changes, really should remove it from hand
						// once the client knows to do so)
				        scard.Zone = TargetZone.Banished;
				        // The entity is removed after the presentation values were copied, because
				        // the delegate can no longer read them from scard.
				        sgame.RemoveEntity(scard.Iid);
				    } else {
					    splayer.SendCardToGraveyard(sgame, scard);
					    if (presentation.IsActive) {
						    int currentPlayer = splayer.Index;
							var cardIid = scard.Iid;
							float duration = GameDatabase.Instance.uiData.GraveyardAddTimeSec;
						    // Abilities are cloned so the graveyard card shows them as they were
						    // when cast, even if scard changes later.
						    var scardAbilities = scard.Abilities.Clone();
							presentation.Sequence (splayer.Iid, PresentationChannel.Graveyard, 0, duration,
								delegate() {
									var player = GameController.GetPlayer(currentPlayer);
									var card = GameController.Instance.GetObject<Card>(cardIid);
									if (XDebug.Verify (player != null && card != null)) {
                                        card.OverwriteAbilities(scardAbilities);
										card.SendToGraveyard();
									}
								});
					    }
				    }
			    }
		    }
		    return null;	// success!
	    }


        static string ApplyActivateAbilityAction(SGame sgame, GameAction action, Presentation presentation, bool isLocalUIAction) {
            var splayer = GetActingPlayerAndCheckTurn(sgame, action);
            if (splayer == null)
                return "invalid ActivateAbility: invalid acting player";   // acting player not provided or invalid

            // only some cast actions are valid (artifacts, units, relics, talismans, etc)
            switch (action.actor.type) {
                case ActionTarget.Type.Creature: {
                    var sunit = GetTargetCreature(splayer, action.actor);
                    if (sunit == null)
                        return "invalid ActivateAbility: creature actor not found";
					return ApplyActivateCreatureAbilityAction(sgame, splayer, sunit, action, presentation, isLocalUIAction);
                }
                case ActionTarget.Type.PlayerModifier: {
                    var sartifact = GetTargetPlayerModifier(splayer, action.actor);
                    if (sartifact == null || sartifact.CardData.type!=CardType.Artifact)
                        return "invalid ActivateAbility: artifact actor not found or invalid";   // resolved actor not found or invalid
                    return ApplyActivatePlayerModifierAbilityAction(sgame, splayer, sartifact, action, presentation, isLocalUIAction);
                }
                case ActionTarget.Type.Brand: {
                    var sbrand = GetTargetBrand(splayer, action.actor);
                    if (sbrand == null || sbrand.CardData.type!=CardType.Brand)
                        return "invalid ActivateAbility: brand actor not found or invalid";     
                    return ApplyActivatePlayerModifierAbilityAction(sgame, splayer, sbrand, action, presentation, isLocalUIAction);
                }
                case ActionTarget.Type.Power: {
                    var srelic = splayer.Power;
                    if (srelic == null)
                        return "invalid ActivateAbility: power actor not found";     
                    return ApplyActivateRelicAbilityAction(sgame, splayer, srelic, action, presentation, isLocalUIAction);
                }
	                default:
		                return "invalid ActivateAbility: invalid actor type";
            }
        }
		/// <summary>
		/// This resolves the targets for an ability that is waiting for them in the
		/// ActivateTargetedAbility phase; the actor must match the one that phase is waiting on.
		/// </summary>
		static string ApplyActivateTriggeredAbilityAction(SGame sgame, GameAction action, Presentation presentation, bool isLocalUIAction, ISEntity sactor) {
			var splayer = GetActingPlayerAndCheckTurn(sgame, action);
			if (splayer == null)
				return "invalid ActivateTriggeredAbility: invalid acting player";
			// make sure there's an SCardAbility in the current phase state that matches this actor
			if (sgame.GamePhase != GamePhaseT.ActivateTargetedAbility)
				return "invalid ActivateTriggeredAbility: invalid game phase";
			var abilityState = sgame.CurrentPhaseState as ActivateTargetedAbilityPhaseState;
			if (abilityState == null)
				return "invalid ActivateTriggeredAbility: invalid game phase";
			if (action.actor.iid != abilityState.actorIID)
				return "invalid ActivateTriggeredAbility: invalid actor";
			if (sactor == null) {	// DEMOBUGS-1643
				sactor = sgame.GetEntity(abilityState.actorIID);
				if (sactor == null) 
					sactor = abilityState.BuildUntypedSource();
			}
			var targets = GetEntitiesFromActionTargets(sgame, action.targets);
			if (targets == null || targets.Length != action.targets.Length)
				return "invalid ActivateTriggeredAbilityAction action: unable to resolve targets";
			return TriggeredTargetedAbilityEffect.ApplyAction(sgame, splayer, sactor, targets, (int)action.value0, isLocalUIAction);
		}

        static string ApplyActivatePlayerModifierAbilityAction(SGame sgame, SPlayer splayer, SPlayerModifier splayerModifier, GameAction action, Presentation presentation, bool isLocalUIAction) {
            if (splayerModifier == null)
                return "invalid ActivateAbility action: invalid splayer modifier";
            if (! splayerModifier.CanActivate(sgame))
                return "invalid ActivateAbility action: player modifier cannot activate";
            var targets = GetEntitiesFromActionTargets(sgame, action.targets);
            if (targets == null || targets.Length != action.targets.Length)
                return "invalid ActivateAbility action: unable to resolve target";
            // Only abilities that match the chosen targets on Activate count; if none match, the
            // action is rejected before any cost is paid.
            var sabilitiesActivated = new List<SCardAbility>(splayerModifier.GetAbilitiesTriggeredOnTargets(sgame, targets, Trigger.Activate));
            if (sabilitiesActivated == null || sabilitiesActivated.Count == 0)
                return "invalid ActivateAbility action: no modifier abilities activated";
		    var context = new SActivationContext(sgame, splayerModifier, Trigger.Activate, targets);
		    CopyActionValueStoreToContext(action, ref context);
            // validate same as ApplyActivateCreatureAbilityAction
            foreach (var sabilityActivated in sabilitiesActivated) {
                if (!splayer.CanPayAbilityCost(splayerModifier, sabilityActivated))
                    return "invalid ActivateAbility action: cannot pay modifier player ability cost";
                if (! splayerModifier.CanPayAbilityCost(sabilityActivated))
                    return "invalid ActivateAbility action: cannot pay modifier ability cost";
            }
            // TargetingLine animation
			if (presentation.IsActive) {
				var targetIid = splayerModifier.Iid;
				float animLength = GameDatabase.Instance.uiData.ArtifactActivateWindUpTime;
				// assumes activated game 
				presentation.Sequence(targetIid, PresentationChannel.Position, 0, animLength, delegate() {
					var pmod = GameController.Instance.GetObject<PlayerModifier>(targetIid);
					if (pmod != null) {
						pmod.BeginActivateAbilityTargeting(animLength, targets, isLocalUIAction);
					}
				});
			}
            // NOTE from now on don't return prior to triggering effect, because cost has been paid
            // pay costs of ability. Assumed to respect invariants (no IsValid()), since triggered actions always execute.
            foreach (var sabilityActivated in sabilitiesActivated) {
                // Payment is wrapped in Verify only; the checks above are expected to guarantee
                // success, and a failure is logged without stopping the activation.
                XDebug.Verify(splayer.PayAbilityCost(sgame, splayerModifier, sabilityActivated, ref context));
                XDebug.Verify(splayerModifier.PayAbilityCost(sabilityActivated, presentation));
            }
            // trigger the ability itself
            int numTriggered = 0;
            string s = SAbilities.TriggerAbilities(context, ref numTriggered);
            if (s != null)
                return "invalid ActivateAbility action: " + s;
			// end activation targeting animation (THE CARD MIGHT HAVE BEEN DESTROYED BY THIS POINT)
			if (presentation.IsActive) {
				var targetIid = splayerModifier.Iid;
				// For remote actions on cards with a targeting line, the first second of the
				// wind-down is skipped so the line stays visible longer.
				bool keepTargeting = !isLocalUIAction && splayerModifier.CardData.TargetingLine;
				float skipTime = keepTargeting ? 1 : 0;
				float animLength = GameDatabase.Instance.uiData.ArtifactActivateWindDownTime;
				presentation.Sequence(targetIid, PresentationChannel.Position, skipTime, animLength, delegate() {
					var pmod = GameController.Instance.GetObject<PlayerModifier>(targetIid);
					if (pmod != null) {
						pmod.EndActivateAbilityTargeting(animLength);
						TutorialController.OnAbility (pmod);
					}
				});
			}
		    // NOTE hmm, since presentation is out of BEGIN ACTION blocking just because we are killing ourself on our
		    // turn doesn't mean that the end turn loop will start up the presentation system. maybe this doesn't matter
		    // because we are locking out endTurns on the client for a couple of seconds worst case...
		    cancelSoftEndTurn (sgame, splayer, presentation);
            return null;    // success!
        }

        static string ApplyActivateRelicAbilityAction(SGame sgame, SPlayer splayer, SRelic srelic, GameAction action, Presentation presentation, bool isLocalUIAction) {
            if (srelic == null)
                return "invalid ActivateAbility action: invalid relic";
            if (! srelic.CanActivateAnyAbilities(sgame))
                return "invalid ActivateAbility action: srelic cannot activate";
            var targets = GetEntitiesFromActionTargets(sgame, action.targets);
            if (targets == null || targets.Length != action.targets.Length)
                return "invalid ActivateAbility action: unable to resolve target";
            // Hero powers also fire UsePower in addition to Activate, so abilities keyed to either
            // trigger respond.
            var triggers = (TriggerSet)Trigger.Activate;
            if (srelic.ActionTargetType == ActionTarget.Type.Power)
                triggers |= Trigger.UsePower;
            var context = new SActivationContext(sgame, srelic, triggers, targets);
            // The relation between the relic owner and the target is set only for single-target
            // activations; with zero or several targets it keeps its default.
            if (targets.Length == 1)
                context.relation = sgame.GetRelation(srelic.GetPlayerIdx(sgame), targets[0].GetPlayerIdx(sgame));

            CopyActionValueStoreToContext(action, ref context);
            var sabilitiesActivated = new List<SCardAbility>(srelic.GetAbilitiesTriggeredOnTargets(context));
            if (sabilitiesActivated == null || sabilitiesActivated.Count == 0)
                return "invalid ActivateAbility action: no modifier abilities activated";

            // validate
            foreach (var sabilityActivated in sabilitiesActivated) {
                if (! srelic.CanActivateAbility(sgame, sabilityActivated))
                    return "invalid ActivateAbility action: cannot activate ability";
            }
            if (presentation.IsActive) {
                int playerIdx = splayer.Index;
                var targetIid = srelic.Iid;
                float animLength = GameDatabase.Instance.uiData.ArtifactActivateWindUpTime;
                presentation.Sequence(targetIid, PresentationChannel.Position, 0, animLength, delegate() {
                    var player = GameController.GetPlayer(playerIdx);
                    if (XDebug.Verify (player != null && player.Power != null && player.Power.Iid == targetIid)) {
                        player.Power.BeginActivateAbility(animLength, targets, isLocalUIAction);
                    }
                });
            }
            // pay costs
            foreach (var sabilityActivated in sabilitiesActivated) {
                // Only abilities still triggered on the targets pay their cost, so abilities that
                // do not fire cost nothing.
                if (sabilityActivated.IsTriggeredOnTarget(context))
                    XDebug.Verify(srelic.PayAbilityCost(ref context, sabilityActivated, presentation));
            }
		    int numTriggered = 0;
		    string s = SAbilities.TriggerAbilities(context, ref numTriggered);
		    if (s != null)
			    return "invalid ActivateAbility action: " + s;
		    // merge children that were added to the scene loader due to death
		    // Otherwise their Finished()s will be called when removing srelic,
		    // which is a bug when the Desired() property is used in their presentation.
		    presentation.MergeChildren();
		    // end activation targeting animation (THE CARD MIGHT HAVE BEEN DESTROYED BY THIS POINT)
		    if (presentation.IsActive) {
				var targetIid = srelic.Iid;
				bool keepTargeting = !isLocalUIAction && srelic.CardData.TargetingLine;
				float skipTime = keepTargeting ? 1 : 0;
				float animLength = GameDatabase.Instance.uiData.ArtifactActivateWindDownTime;
			    presentation.Sequence (targetIid, PresentationChannel.Position, skipTime, animLength, delegate() {
				    Player player = GameController.GetPlayer(splayer.Index);
				    if (XDebug.Verify (player != null && player.Power != null && player.Power.Iid == targetIid)) {
					    player.Power.EndActivateAbility(animLength);
				    }
			    });
		    }
            cancelSoftEndTurn(sgame, splayer, presentation);
            return null;    // success!
        }



	}
}
