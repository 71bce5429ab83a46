/*
 * Simulates several player actions against the game state: activating a creature's ability,
 * summoning a creature from hand or at setup, enchanting a lane, dispatching an attack, and
 * killing a creature. Each entry point checks its inputs in turn and returns the first failure as
 * an error string, or null once the action has been applied. Summons and lane enchantments run
 * through a shared common method and then the lower-level SummonCreature or EnchantLane, which
 * change the team's lanes and fire Summon and EnterPlay triggers. When a Presentation is active,
 * the needed values are read into locals first, and closures queued on it later update scene
 * objects looked up by IID. The order of steps matters: the card leaves the hand before play
 * triggers fire, costs are paid before abilities trigger, and final zone moves are scheduled on
 * the game's trigger queue rather than done at once.
 */
using System;
using System.Collections.Generic;
using BrisaTec;
using BrisaTec.Util;
using XDebug = BrisaTec.XDebug;

namespace BrisaTec.Ccg
{
    public partial class GameSimulator
    {
        #region Simulate: Player Actions

        #region ActivateAbility

        /// <summary>
        /// Resolves the creature and its ability at index action.value0, checks that the ability
        /// can be activated and that every target resolves, then reveals the creature and queues a
        /// wind-up animation. It then builds the activation context, has the player and then the
        /// creature pay the cost, kills the creature if paying left it at zero health or less, and
        /// triggers the ability. An unwind animation is queued only if the creature survives. If
        /// the ability reports a post-activation, the ability is removed, and the soft end turn is
        /// cancelled. Returns null on success.
        /// </summary>
        private static string ApplyActivateCreatureAbilityAction(SGame sgame, SPlayer activatingPlayer, SCreature screature, GameAction action, Presentation presentation, bool isLocalUIAction)
        {
            // Validate creature ability
            if (screature == null)
            { return "invalid ActivateAbility action: invalid creature"; }
            // The available abilities come from the creature's ability set, resolved against its
            // card data, so the index in the action refers to this array.
            SCardAbility[] abilities = screature.Abilities.GetAbilities(screature.CardData);
            // An index equal to or past the array length is rejected. For example, with two
            // abilities, value0 of 2 fails here.
            if (action.value0 >= abilities.Length)
            { return "invalid ActivateAbility action: invalid ability index"; }
            SCardAbility sability = abilities[action.value0];
            CardAbilityData adata = sability.Data;
            // The index is kept so the same slot can be passed to TriggerAbility after the costs
            // are paid.
            int abilityIdx = action.value0;

            // Check for activation
            if (!screature.CanActivateAbility(sgame, activatingPlayer, abilities[action.value0], action.value0))
            { return "invalid ActivateAbility action: creature cannot activate ability"; }

            // Validate targets
            ISEntity[] targets = GetEntitiesFromActionTargets(sgame, action.targets);
            // A resolved array shorter than the action's target list means at least one target
            // could not be found. The action fails before the creature is revealed or any cost is
            // paid.
            if (targets == null || targets.Length != action.targets.Length)
            { return "invalid ActivateAbility action: unable to resolve target"; }

            // Reveal creature
            screature.TryRevealStealthAndPresent(sgame, presentation);

            // The scene is driven only through queued closures. The creature's IID goes into a
            // local so that, when a closure runs, it looks the scene creature up by id and skips
            // the step if the creature is gone.
            if (presentation.IsActive)
            {
                presentation.DebugDesc = "ApplyActivateAbilityAction";
                IID creatureIid = screature.Iid;
                // The wind-up runs for the combat wind-up time plus half a second. For example, a
                // wind-up time of 0.3 gives an animation 0.8 long.
                float animLength = GlobalSingleton<GameDatabase>.Instance.uiData.CombatAnimationBase.AttackWindUpTime + 0.5f;

                // Briefly holds the acting player's mana bar channel at the start of this step, so
                // mana changes from paying the cost are not shown before it.
                presentation.Block(activatingPlayer.Iid, PresentationChannel.ManaBar, 0.0f, 0.1f);

                // Plays the activation wind-up on the creature's position channel for the full
                // animation length, passing the ability data and resolved targets to the scene
                // creature.
                presentation.Sequence(creatureIid, PresentationChannel.Position, 0f, animLength, () =>
                {
                    Creature creature = SceneSingleton<GameController>.Instance.GetObject<Creature>(creatureIid);
                    if (creature != null)
                    { creature.BeginActivateAbility(adata, targets, isLocalUIAction); }
                });
                // Moves the presentation clock past the wind-up, so everything queued afterwards
                // (costs, effects, unwind) plays after it.
                presentation.IncrementCurrentTime(animLength);
            }

            // Build context
            ACTargets stargets;
            // The target lane comes from the first target only. With no targets, the context gets
            // NullSEntity.Instance as its target and lane -1.
            int targetLane;
            if (targets != null && targets.Length > 0)
            { stargets = new ACTargets(targets); targetLane = targets[0].Lane; }
            else
            { stargets = new ACTargets(NullSEntity.Instance); targetLane = -1; }

            // The creature is the source and Activate is the trigger. The same target set and the
            // same source-lane and target-lane pair are passed for both pairs of parameters.
            SActivationContext activationContext = new SActivationContext(sgame, screature
                                                                              , Trigger.Activate, stargets, stargets
                                                                              , screature.Lane, targetLane, screature.Lane
                                                                              , targetLane);
            // Stored values from the action are copied into the context before cost payment, so
            // PayAbilityCost already sees them.
            CopyActionValueStoreToContext(action, ref activationContext);
            // The player pays first and gets the context by ref, so the payment can write into it.
            // The creature then pays its own share of the ability cost.
            XDebug.Verify(activatingPlayer.PayAbilityCost(sgame, screature, sability, ref activationContext));
            XDebug.Verify(screature.PayAbilityCost(sgame, activatingPlayer, sability));

            // Scenario scripts learn of the activation after costs are paid and before the ability
            // resolves.
            ScenarioScript.FireEvent(GameScriptContext.ActivateAbility(sgame, screature, activationContext.STarget, null));

            // Kill the creature if paying for the ability left it without health
            if (screature.CurHealth <= 0)
            {
                // This is passed false for banish. The ability below still triggers after this
                // kill, using the context built above.
                KillCreature(sgame, screature, false);
            }

            // Trigger ability
            SCardAbility.PostActivation postActivation;
            // Triggers the ability through the card's ability list at the saved index.
            // postActivation reports whether the ability should be disabled or removed afterwards.
            // If this returns an error, the costs above have already been paid.
            string actionError = screature.scard.abilities.TriggerAbility(screature.CardData, activationContext, abilityIdx, out postActivation);
            if (actionError != null)
            { return "invalid ActivateAbility action: " + actionError; }

            // Skipped when the ability killed the creature or took it out of play, so no unwind
            // plays on a creature that has left.
            if (presentation.IsActive && screature.IsAlive && screature.IsInPlay(sgame))
            {
                IID creatureIid = screature.Iid;
                float animLength = GlobalSingleton<GameDatabase>.Instance.uiData.CombatAnimationBase.AttackUnwindTime;
                SCreature.CreatureFlags flags = screature.flags;
                // Flags and a clone of the abilities are taken after the ability resolved, so the
                // scene shows the post-activation state. Later simulation changes do not reach the
                // clone the closure applies.
                SAbilities abilitiesClone = screature.Abilities.Clone();

                // A zero-length hold on the card's property channel at the current time.
                presentation.Block(screature.scard.Iid, PresentationChannel.Property, 0f, 0f);
                presentation.Sequence(creatureIid, PresentationChannel.Position, 0f, animLength, () =>
                {
                    Creature creature = SceneSingleton<GameController>.Instance.GetObject<Creature>(creatureIid);
                    if (creature != null)
                    {
                        creature.EndActivateAbility(animLength);
                        creature.Flags = flags;
                        creature.OverwriteAbilities(abilitiesClone);
                        TutorialController.OnAbility(creature);
                    }
                });
            }

            // Remove the ability if we did the post activation play
            if (postActivation != SCardAbility.PostActivation.None)
            {
                // Uses the ability's Source. The last argument is true only for
                // PostActivation.Disable; any other value that is not None removes the ability
                // with false.
                screature.RemoveAbility(ref activationContext, adata, sability.Source
                                        , postActivation == SCardAbility.PostActivation.Disable
                                        );
            }

            // Reached only when every step succeeded; any error returned earlier leaves the soft
            // end turn in place.
            cancelSoftEndTurn(sgame, activatingPlayer, presentation);
            return null;
        }

        #endregion ActivateAbility

        #region Summon

        /// <summary>
        /// The in-turn entry point. GetActingPlayerAndCheckTurn supplies the acting player, and a
        /// null result, also used for a turn-check failure, rejects the action.
        /// </summary>
        private static string ApplySummonAction(SGame sgame, GameAction action, Presentation presentation, bool isLocalUIAction)
        {
            SPlayer splayer = GetActingPlayerAndCheckTurn(sgame, action);
            if (splayer == null)
            { return "invalid Summon action: invalid acting player"; }
            return ApplySummonActionCommon(sgame, splayer, action, presentation, isLocalUIAction);
        }

        /// <summary>
        /// Lets a caller summon outside the normal turn flow with a player it already holds; there
        /// is no turn check, only a null check.
        /// </summary>
        public static string ApplySummonOutOfTurn(SGame sgame, SPlayer splayer, GameAction action, Presentation presentation, bool isLocalUIAction)
        {
            if (splayer == null)
            { return "invalid SummonOutOfTurn action: invalid acting player"; }
            return ApplySummonActionCommon(sgame, splayer, action, presentation, isLocalUIAction);
        }

        /// <summary>
        /// Checks the team, the card, that the card is in hand, that the cost is payable and the
        /// card is a creature, and the lane, in that order. It then removes the card from hand,
        /// runs PreEnterPlay triggers, pays the cost, fires PlayCard triggers, and drains the
        /// trigger queue. Only after that does it queue the summon presentation and call
        /// SummonCreature. Every error after the hand removal is returned with the card already out
        /// of the hand.
        /// </summary>
        private static string ApplySummonActionCommon(SGame sgame, SPlayer splayer, GameAction action, Presentation presentation, bool isLocalUIAction)
        {
            // Validate input
            if (splayer == null)
            { return "invalid Summon action: invalid acting player"; }

            // The team is resolved from the player's team index. The lane control check and the
            // later summon both work against this team's lanes.
            STeam steam = sgame.GetTeam(splayer.TeamIndex);
            if (steam == null)
            { return "invalid Summon action: invalid team"; }

            // Resolves the card named by the action's actor from this player's cards.
            SCard scard = GetTargetCard(splayer, action.actor, true);
            if (scard == null)
            { return "invalid Summon action: invalid card"; }

            // The hand index is read before the card is removed, because the PreEnterPlay triggers
            // are given the slot the card left.
            int cardHandIdx = splayer.GetIndexInHand(scard);
            if (cardHandIdx < 0)
            {
                XDebug.Log("Error: invalid Summon action: card [{0}] is not in hand. GameId={1}", scard.Name, sgame.GameId);
                return "invalid Summon action: card is not in hand";
            }

            // One combined check: the player must be able to pay, and the card must be a creature.
            // Either failure gives the same message.
            if (!splayer.CanPayCastingCost(scard) || scard.CardData.type != CardType.Creature)
            { return "invalid Summon action: cannot cast card"; }

            // The lane comes from the action's target as a nullable index. A missing lane, or one
            // the team does not let this player control, is rejected.
            int? targetLaneIdx = GetTargetLaneIdx(splayer, action.Target);
            if (!targetLaneIdx.HasValue || !steam.CanControl(sgame, splayer.Index, targetLaneIdx.Value))
            { return "invalid Summon action: invalid target lane"; }

            // This last check runs before any state changes, so a rejection up to here leaves the
            // game untouched.
            if (!splayer.CanSummonInLane(scard, targetLaneIdx.Value))
            { return "invalid Summon action: failed CanSummonInLane() check"; }

            // Move card to battlemat
            splayer.TryRemoveCardFromHand(scard);

            // Trigger PreEnterPlay triggers
            string actionError = TriggerPreEnterPlayTriggers(sgame, scard, scard, cardHandIdx, targetLaneIdx.Value);
            // A PreEnterPlay failure is returned after the card has already left the hand.
            if (actionError != null)
            { return "invalid PreEnterPlay TriggerAbilities action: " + actionError; }

            // Prepare to handle revealed stealth
            scard.InitializeAbilityRevealForCreatureSummon(sgame);

            // Trigger last minute play triggers
            SActivationContext activationContext = new SActivationContext(sgame, scard, Trigger.PlayCard, splayer, null);
            // The PlayCard context is built first so that cost payment can write into it by ref.
            // The PlayCard triggers below then run with that context.
            splayer.PayCastingCost(sgame, scard, ref activationContext);

            // PlayCard triggers fire after the cost is paid and before the creature exists on the
            // battlemat.
            actionError = SAbilities.TriggerAbilities(activationContext);
            if (actionError != null)
            { return "invalid TriggerAbilities action: " + actionError; }

            // Notify 3P
            ScenarioScript.FireEvent(GameScriptContext.PlayCard(sgame, splayer, scard, presentation));

            // Resolve the queue
            actionError = ProcessTriggerQueue(sgame, false);
            // The queue is drained before the summon, so effects queued by the play and
            // PreEnterPlay triggers resolve before the creature enters its lane.
            if (actionError != null)
            { return actionError; }

            // Announce the impending summon
            IID creatureIid = sgame.GenerateIID();
            // The IID was generated outside this branch because SummonCreature needs it whether or
            // not a presentation runs. The presentation also uses it to hold channels for a
            // creature that does not exist yet.
            if (presentation.IsActive)
            {
                presentation.DebugDesc = "ApplySummonAction";
                int playerIndex = splayer.Index;
                IID cardIid = scard.Iid;
                CardData cardData = scard.CardData;
                int lane = targetLaneIdx.Value;
                int line = scard.GetLaneLine();

                uint revealed = scard.revealed;
                uint revealedStealth = scard.revealedStealth;
                SAbilities abilities = scard.Abilities.Clone();
                // The reveal icon shows only for a stealth card whose stealth reveal flags include
                // the opposing team.
                bool showRevealIcon = scard.HasStealth && SPlayer.IsRevealedToOpposingTeam(sgame, scard.revealedStealth, playerIndex);

                GameDatabase.UIData uiData = GlobalSingleton<GameDatabase>.Instance.uiData;
                float toDisplayTargetTime = uiData.CreatureSummonToDisplayTargetTime;
                float displayPauseTime = uiData.CreatureSummonDisplayPauseTime;
                // The total is the sum of four UI timings. For example, 0.4 to reach the display
                // spot, 0.6 pause, 0.5 to the battlemat and 0.2 delay gives 1.7.
                float animLength = toDisplayTargetTime + displayPauseTime + uiData.CreatureSummonToBattleMat + uiData.CreatureSummonDelay;
                // A local action uses its own timings and does not hold the player's FocusCard
                // channel. A remote action holds that channel with the display timings, so the
                // played card is shown before other focus.
                if (isLocalUIAction)
                {
                    toDisplayTargetTime = uiData.CreatureSummonLocalToDisplayTargetTime;
                    displayPauseTime = uiData.CreatureSummonLocalDisplayPauseTime;
                    animLength = toDisplayTargetTime + displayPauseTime + uiData.CreatureSummonToBattleMat + uiData.CreatureSummonDelay;
                }
                else
                {
                    presentation.Block(splayer.Iid, PresentationChannel.FocusCard, toDisplayTargetTime, displayPauseTime);
                }
                // Holds every channel of the not-yet-created creature for the whole summon
                // animation, so steps queued for it by SummonCreature wait until the card reaches
                // the lane.
                presentation.Block(creatureIid, PresentationChannel.All, 0f, animLength);

                // In the scene, the card leaves the owner's hand, takes the captured data,
                // abilities and reveal state, and animates to the lane and line captured above.
                presentation.Sequence(scard.Iid, PresentationChannel.Position, 0f, () =>
                {
                    Player owner = GameController.GetPlayer(playerIndex);
                    Card card = SceneSingleton<GameController>.Instance.GetObject<Card>(cardIid);
                    if (XDebug.Verify(owner != null && card != null))
                    {
                        card.PrepareToCastOrBurn();
                        owner.Hand.Remove(card);
                        card.SetData(cardData);
                        card.OverwriteAbilities(abilities);
                        card.SetReveal(revealed, revealedStealth, showRevealIcon, null, CardTracker.TrackedZone.NoChange);
                        card.Summon(owner.GetLaneByIndex(lane), line, isLocalUIAction);
                    }
                });
                // Sets the clock to the absolute animation length rather than advancing it, so
                // later steps start when the summon animation ends.
                presentation.SetCurrentTime(animLength);
            }
            else if (sgame.IsPopulateOnReload)
            {
                // With no active presentation but a reload that rebuilds the scene, the card is
                // recorded in the tracker as in play so the tracker matches the game state.
                GameController.TrackCard(scard.owner, splayer.Index, scard.Iid, scard.CardGuid, scard.BurnState, scard.Flags
                                         , scard.revealedStealth, CardTracker.TrackedZone.InPlay
                                         );
            }

            // Summon!
            actionError = SummonCreature(sgame, creatureIid, scard, splayer, targetLaneIdx.Value, presentation);
            // A summon error is returned after the cost was paid and the presentation queued.
            if (actionError != null)
            { return actionError; }

            // As with ability activation, the soft end turn is cancelled only after a fully
            // successful summon.
            cancelSoftEndTurn(sgame, splayer, presentation);
            return null;
        }

        /// <summary>
        /// A creature the player's setup has in play from the start: its card comes into play and
        /// the creature is summoned to the lane, as a summon effect's is.
        /// </summary>
        public static string PlaceStartingCreature(SGame sgame, SPlayer splayer, int laneIdx, GUID guid, Presentation presentation)
        {
            // The card is created straight into the InPlay zone for its player; it never passes
            // through the hand.
            SCard scard = new SCard(sgame, guid, splayer.Index, TargetZone.InPlay, CardFlags.None, false, true);
            // A starting creature is revealed to everyone, so the reveal flags captured below are
            // complete.
            scard.RevealAll(sgame);
            IID creatureIid = sgame.GenerateIID();
            if (presentation.IsActive)
            {
                int playerIndex = splayer.Index;
                IID cardIid = scard.Iid;
                var owner = scard.owner;
                CardData cardData = scard.CardData;
                BurnState burnState = scard.BurnState;
                CardFlags cardFlags = scard.Flags;
                uint revealed = scard.revealed;
                uint revealedStealth = scard.revealedStealth;
                SAbilities abilities = scard.Abilities.Clone();
                // No scene card exists yet, so the closure instantiates one, initialises it with
                // the same IID and captured state, puts it in the InPlay state but inactive, and
                // records it in the tracker as in play.
                presentation.Sequence(cardIid, 0, () =>
                {
                    Card card = Card.Instantiate(cardData);
                    if (XDebug.Verify(card != null))
                    {
                        card.Init(cardIid, cardData, burnState, owner, cardFlags, revealed, revealedStealth, false, true);
                        card.OverwriteAbilities(abilities);
                        card.SetState(CardState.InPlay);
                        card.SetActive(false);
                        GameController.TrackCard(owner, playerIndex, card.Iid, card.CardGuid, card.BurnState, card.CardFlags, card.RevealedAndRevealedStealthFlags, CardTracker.TrackedZone.InPlay);
                    }
                });
            }
            // The creature then comes into play through the same path as a summon from hand, with
            // the IID generated above.
            return SummonCreature(sgame, creatureIid, scard, splayer, laneIdx, presentation);
        }

        /// <summary>
        /// Checks the card type, the team and the lane range, then creates the SCreature, marks it
        /// as entering play, counts it for the turn and adds it to the lane. It queues the scene
        /// creation, fires the Summon and EnterPlay triggers, schedules FinalizeEnterPlay on the
        /// game's queue, and notifies scenario scripts. The card must already be out of the zone it
        /// came from; this method does not remove it.
        /// </summary>
        public static string SummonCreature(SGame sgame, IID creatureIid, SCard scard, SPlayer splayer
                                            , int laneIdx, Presentation presentation
                                            )
        {
            // Validate input
            if (scard.CardData.type != CardType.Creature)
            { return "invalid creature scard"; }

            STeam steam = sgame.GetTeam(splayer.TeamIndex);
            if (steam == null)
            { return "invalid Summon action: invalid team"; }

            int laneIdxLow, laneIdxHigh;
            splayer.GetLaneIndexes(out laneIdxLow, out laneIdxHigh);
            // The player's lane range is inclusive at both ends. For example, with low 0 and high
            // 2, lane 2 is accepted and lane 3 is rejected.
            if (laneIdx < laneIdxLow || laneIdx > laneIdxHigh)
            { return "invalid lane index"; }

            // Create SCreature
            SCreature screature = new SCreature(sgame, creatureIid, scard, steam.TeamIndex);
            // Set before the lane add and the triggers below. The FinalizeEnterPlay node scheduled
            // later closes out the entry.
            screature.IsEnteringPlay = true;
            // Counted as soon as the creature is made, so it still counts if the triggers below
            // return an error.
            splayer.CreaturesCreatedThisTurnCount++;
            // Add the card to the lane (this is actually where it moves zones)
            steam.AddCreatureToLane(screature, laneIdx);

            // Present
            if (presentation.IsActive)
            {
                presentation.MergeChildren();
                int playerIndex = splayer.Index;
                IID cardIid = scard.Iid;
                int laneLine = screature.GetLaneLine();
                // Only the flags inside PresentMask are passed to the scene creature.
                SCreature.CreatureFlags flags = screature.flags & SCreature.CreatureFlags.PresentMask;
                Creature.PresentationFlag presentationFlags = screature.GetPresentationFlags(sgame);
                ushort standardActions = screature.StandardActions;
                ushort moveActions = screature.MoveActions;
                int attack = screature.Attack;
                int curHealth = screature.CurHealth;
                int maxHealth = screature.MaxHealth;

                TutorialController.OnSummonBegin();

                //Remove the card from hand and add a creature to lane both blocked on blueprint release
                float animLength = GlobalSingleton<GameDatabase>.Instance.uiData.CreatureSummonRelease;
                // Creates the scene creature from the card with the stats captured above, for the
                // length of the release animation. The awaken effect plays only if the creature
                // came back with card data.
                presentation.Sequence(creatureIid, PresentationChannel.All, 0f, animLength, () =>
                {
                    Player owner = GameController.GetPlayer(playerIndex);
                    Lane lane = owner.GetLaneByIndex(laneIdx);
                    Card card = SceneSingleton<GameController>.Instance.GetObject<Card>(cardIid);
                    if (XDebug.Verify(owner != null && card != null && lane != null))
                    {
                        Creature creature = owner.Summon(creatureIid, card, lane, laneLine, standardActions
                                                         , moveActions, flags, presentationFlags, attack, curHealth
                                                         , maxHealth
                                                         );
                        if (XDebug.Verify(creature != null && creature.CardDataOrStealthCardData != null))
                        {
                            FxUtil.Play(creature.CardDataOrStealthCardData.AwakenFx, creature);
                        }
                        TutorialController.OnSummonEnd(owner, creature);
                    }
                });
            }

            // Trigger
            string actionError = SAbilities.TriggerAbilities(new SActivationContext(sgame, screature, new TriggerSet(Trigger.Summon, Trigger.EnterPlay), screature));
            if (actionError != null)
            { return "invalid TriggerAbilities action: " + actionError; }

            // The end of entering play is deferred to the game's trigger queue instead of being
            // done here, so it resolves in queue order.
            sgame.Schedule(TriggerQueueNode.Type.FinalizeEnterPlay, new SActivationContext(sgame, screature, TriggerSet.None, NullSEntity.Instance));
            if (presentation.IsActive)
            {
                presentation.MergeChildren();
            }

            ScenarioScript.FireEvent(GameScriptContext.Summon(sgame, scard, screature, presentation));

            return null;
        }

        #endregion Summon

        #region EnchantLane

        /// <summary>
        /// In-turn entry for enchanting a lane. As with Summon, the player is resolved with the
        /// turn check before the shared steps.
        /// </summary>
        private static string ApplyEnchantLaneAction(SGame sgame, GameAction action, Presentation presentation, bool isLocalUIAction)
        {
            SPlayer splayer = GetActingPlayerAndCheckTurn(sgame, action);
            if (splayer == null)
            { return "invalid enchant lane action: invalid acting player"; }
            return ApplyEnchantLaneActionCommon(sgame, splayer, action, presentation, isLocalUIAction);
        }

        /// <summary>
        /// Out-of-turn entry; the caller supplies the player and there is no turn check.
        /// </summary>
        public static string ApplyEnchantLaneOutOfTurn(SGame sgame, SPlayer splayer, GameAction action, Presentation presentation, bool isLocalUIAction)
        {
            if (splayer == null)
            { return "invalid enchant lane action: invalid acting player"; }
            return ApplyEnchantLaneActionCommon(sgame, splayer, action, presentation, isLocalUIAction);
        }

        /// <summary>
        /// Runs the same checks as a summon, but for a LaneEnchantment card and CanEnchantLane. It
        /// then removes the card from hand, reveals it to all, and pays the cost. Next it queues
        /// the animation, fires the PlayCard triggers, and calls EnchantLane. There is no
        /// PreEnterPlay step and no queue drain here. On a trigger or EnchantLane failure, the
        /// presentation built so far is cancelled.
        /// </summary>
        private static string ApplyEnchantLaneActionCommon(SGame sgame, SPlayer splayer, GameAction action, Presentation presentation, bool isLocalUIAction)
        {
            // Validate input
            if (splayer == null)
            { return "invalid enchant lane action: invalid acting player"; }

            string playerError;

            STeam steam = sgame.GetTeam(splayer.TeamIndex);
            if (steam == null)
            { return "invalid enchant lane action: invalid team"; }

            SCard scard = GetTargetCard(splayer, action.actor, true);
            if (scard == null)
            { return "invalid enchant lane action: invalid card"; }

            int cardHandIdx = splayer.GetIndexInHand(scard);
            if (cardHandIdx < 0)
            {
                XDebug.Log("Error: invalid EnchantLane action: card [{0}] is not in hand. GameId={1}", scard.Name, sgame.GameId);
                return "invalid EnchantLane action: card is not in hand";
            }

            if (!splayer.CanPayCastingCost(scard) || scard.CardData.type != CardType.LaneEnchantment)
            { return "invalid enchant lane action: cannot cast card"; }

            int? targetLaneIdx = GetTargetLaneIdx(splayer, action.Target);
            if (!targetLaneIdx.HasValue || !steam.CanControl(sgame, splayer.Index, targetLaneIdx.Value))
            { return "invalid enchant lane action: invalid target lane"; }

            if (!splayer.CanEnchantLane(scard, targetLaneIdx.Value))
            { return "invalid enchant lane action: failed CanEnchantLane() check"; }

            // Move card to battlemat
            splayer.TryRemoveCardFromHand(scard);
            // The card is revealed to everyone as it leaves the hand, so the reveal flags captured
            // for the scene are complete.
            scard.RevealAll(sgame);

            // Trigger last minute play triggers
            SActivationContext activationContext = new SActivationContext(sgame, scard, Trigger.PlayCard, splayer);
            // Cost payment writes into the PlayCard context by ref. Unlike a summon, that
            // context's triggers fire only after the presentation has been queued.
            splayer.PayCastingCost(sgame, scard, ref activationContext);

            // Notify 3P
            ScenarioScript.FireEvent(GameScriptContext.PlayCard(sgame, splayer, scard, presentation));

            // Announce the impending enchantment
            IID enchantmentIid = sgame.GenerateIID();
            if (presentation.IsActive)
            {
                presentation.MergeChildren();
                presentation.DebugDesc = "ApplyEnchantLaneAction";
                int playerIndex = splayer.Index;
                IID cardIid = scard.Iid;
                CardData cardData = scard.CardData;
                int lane = targetLaneIdx.Value;
                uint revealed = scard.revealed;
                uint revealedStealth = scard.revealedStealth;

                // Fixed timings: 1.5 for a remote action, or 1 for a local one. A remote action
                // also holds the player's FocusCard channel with 0.6 and 1.3 as its timings.
                float animLength = 1.5f;
                if (isLocalUIAction)
                {
                    animLength = 1f;
                }
                else
                {
                    presentation.Block(splayer.Iid, PresentationChannel.FocusCard, 0.6f, 1.3f);
                }
                // Holds all channels of the new enchantment's IID for the animation, so the steps
                // EnchantLane queues for it wait until the card has moved.
                presentation.Block(enchantmentIid, PresentationChannel.All, 0f, animLength);

                presentation.Sequence(cardIid, PresentationChannel.Position, 0f, animLength, () =>
                {
                    Player owner = GameController.GetPlayer(playerIndex);
                    Card card = SceneSingleton<GameController>.Instance.GetObject<Card>(cardIid);
                    if (XDebug.Verify(owner != null && card != null))
                    {
                        card.PrepareToCastOrBurn();
                        owner.Hand.Remove(card);
                        card.SetReveal(revealed, revealedStealth, false, null, CardTracker.TrackedZone.NoChange);
                        card.SetData(cardData);
                        card.Enchant(owner.GetLaneByIndex(lane), animLength, isLocalUIAction);
                    }
                });
                // Sets the clock to the absolute animation length, as in the summon path.
                presentation.SetCurrentTime(animLength);
            }
            else if (sgame.IsPopulateOnReload)
            {
                GameController.TrackCard(scard.owner, splayer.Index, scard.Iid, scard.CardGuid, scard.BurnState, scard.Flags
                                         , scard.revealedStealth, CardTracker.TrackedZone.InPlay
                                         );
            }

            // Trigger the play
            playerError = SAbilities.TriggerAbilities(activationContext);
            // A failed PlayCard trigger cancels the presentation so the queued card animation does
            // not play. The card has already left the hand and the cost is paid.
            if (playerError != null)
            {
                presentation.Cancel();
                return "invalid enchant lane action - TriggerAbilities(CastSpell): " + playerError;
            }

            // Enchant!
            playerError = EnchantLane(sgame, enchantmentIid, scard, splayer, targetLaneIdx.Value);
            if (playerError != null)
            {
                presentation.Cancel();
                // The message names EnterPlay, but the error also covers EnchantLane's lane, team
                // and Clobber failures.
                return "invalid enchant lane action - TriggerAbilities(EnterPlay): " + playerError;
            }

            cancelSoftEndTurn(sgame, splayer, presentation);

            return null;
        }

        /// <summary>
        /// Checks the lane range and team. If the lane already has an enchantment, it destroys it
        /// first, then creates the new enchantment and adds it to the lane. When the game is
        /// presenting, it queues the fade-in and the old one's removal on its own Presentation. It
        /// then notifies scenario scripts and fires Clobber, only when one was replaced, followed
        /// by Summon and EnterPlay. The lane range is inclusive, as in SummonCreature.
        /// </summary>
        public static string EnchantLane(SGame sgame, IID enchantmentIid, SCard scard, SPlayer splayer, int laneIdx)
        {
            int laneIdxLow, laneIdxHigh;
            splayer.GetLaneIndexes(out laneIdxLow, out laneIdxHigh);
            if (laneIdx < laneIdxLow || laneIdx > laneIdxHigh)
            { return "invalid lane index"; }

            STeam steam = sgame.GetTeam(splayer.TeamIndex);
            if (steam == null)
            { return "invalid enchant action: invalid team"; }

            steam.GetCreatureFromLane(laneIdx);
            // Read before the new enchantment is added, so it refers to the one being replaced.
            var laneSEnchantment = steam.GetEnchantmentFromLane(laneIdx);
            // Replace any enchantment already in the lane.
            if (laneSEnchantment != null)
                SimulateDestroyEnchantment(sgame, laneSEnchantment, false);

            // The new enchantment is created for the team's index and only then added, after the
            // old one is destroyed.
            var enchant = new SLaneEnchantment(sgame, enchantmentIid, scard, steam.TeamIndex);
            steam.AddEnchantmentToLane(enchant, laneIdx);

            // Present
            if (sgame.IsPresentation)
            {
                // This step builds and disposes its own Presentation rather than using the
                // caller's, and is gated on sgame.IsPresentation.
                using (var presentation = new Presentation("GameSimulator.EnchantLane"))
                {
                    // The replaced enchantment's id, a clone of its abilities and its ephemeral
                    // flag are captured here, after SimulateDestroyEnchantment ran, for the
                    // removal closure below. An invalid IID marks that there was nothing to
                    // replace.
                    SAbilities existingSLaneEnchantmentAbilities = default(SAbilities);
                    IID existingSEnchantmentIid = IID.Invalid;
                    bool existingSLaneEnchantmentEphemeral = false;
                    if (laneSEnchantment != null)
                    {
                        existingSEnchantmentIid = laneSEnchantment.Iid;
                        existingSLaneEnchantmentAbilities = laneSEnchantment.Abilities.Clone();
                        existingSLaneEnchantmentEphemeral = laneSEnchantment.IsEphemeral;
                    }

                    IID cardIid = scard.Iid;
                    float laneEnchFadePeriod = GlobalSingleton<GameDatabase>.Instance.uiData.LaneEnchFadePeriod;
                    // Holds the card's position channel for a short time at the start, before the
                    // enchantment appears.
                    presentation.Block(cardIid, PresentationChannel.Position, 0.0f, 0.1f);
                    // The new enchantment fades in over LaneEnchFadePeriod. Lowering the old one's
                    // sorting order by one keeps the new art drawn on top while both are visible.
                    presentation.Sequence(enchantmentIid, 0f, laneEnchFadePeriod, () =>
                    {
                        if (existingSEnchantmentIid.IsValid)
                        {//push the existing enchantment behind the new one
                            var enchantment = SceneSingleton<GameController>.Instance.GetObject<LaneEnchantment>(existingSEnchantmentIid);
                            if (enchantment != null)
                                enchantment.art.sortingOrder = enchantment.art.sortingOrder - 1;
                        }
                        Player owner = GameController.GetPlayer(splayer.Index);
                        Card card = SceneSingleton<GameController>.Instance.GetObject<Card>(cardIid);
                        Lane lane = owner.GetLaneByIndex(laneIdx);
                        if (XDebug.Verify(owner != null && card != null && lane != null))
                        {
                            owner.Enchant(enchantmentIid, card, lane);
                        }
                    });
                    if (existingSEnchantmentIid.IsValid)
                    {//remove the existing enchantment
                        // Removal starts once the fade-in period has passed. For example, with a
                        // fade period of 0.5, the timing arguments are 0.5 and 1.1.
                        presentation.Sequence(existingSEnchantmentIid, laneEnchFadePeriod, laneEnchFadePeriod * 2 + 0.1f, () =>
                        {
                            var enchantment = SceneSingleton<GameController>.Instance.GetObject<LaneEnchantment>(existingSEnchantmentIid);
                            if (enchantment != null)
                            {
                                enchantment.OverwriteAbilities(existingSLaneEnchantmentAbilities);
                                // An ephemeral enchantment's card is tracked as banished with
                                // every player's reveal flag set and then removed from the game.
                                // Any other enchantment goes to the graveyard.
                                if (existingSLaneEnchantmentEphemeral)
                                {
                                    if (enchantment.Card != null)
                                    {
                                        Card card = (enchantment.Card as Card);
                                        if (card != null)
                                        {
                                            GameController.TrackCard(card.OwnerIndex, card.OwnerIndex, card.Iid, card.CardGuid, card.BurnState
                                                , card.CardFlags, SceneSingleton<GameController>.Instance.SGame.AllPlayersRevealedFlags
                                                , CardTracker.TrackedZone.Banished);
                                        }
                                    }
                                    enchantment.RemoveFromGame();
                                }
                                else
                                    enchantment.SendToGraveyard();
                            }
                        });
                    }
                }
            }

            ScenarioScript.FireEvent(GameScriptContext.Summon(sgame, scard, enchant));
            string actionError = null;
            // Clobber fires only on a replacement, with the new enchantment as the source and the
            // replaced one as the target.
            if (laneSEnchantment != null)
            {
                actionError = SAbilities.TriggerAbilities(new SActivationContext(sgame, enchant
                                                                                 , new TriggerSet(Trigger.Clobber)
                                                                                 , laneSEnchantment));
                if (actionError != null)
                { return "invalid TriggerAbilities action: " + actionError; }
            }
            // The new enchantment is both the source and the target of its own Summon and
            // EnterPlay triggers.
            actionError = SAbilities.TriggerAbilities(new SActivationContext(sgame, enchant
                                                                             , new TriggerSet(Trigger.Summon
                                                                                              , Trigger.EnterPlay)
                                                                             , enchant));
            if (actionError != null)
            { return "invalid TriggerAbilities action: " + actionError; }
            return null;
        }

        #endregion EnchantLane

        #region Attack

        /// <summary>
        /// Finds the acting player with the turn check and the attacker, and checks that the
        /// attacker can attack. It then dispatches on the target type: a creature target goes to
        /// ResolveAttack, and a player target to ResolveAttackPlayer, which is not passed
        /// isLocalUIAction. Any other target type is an error.
        /// </summary>
        private static string ApplyAttackAction(SGame sgame, GameAction action, Presentation presentation, bool isLocalUIAction)
        {
            presentation.DebugDesc = "ApplyAttackAction";

            SPlayer splayer = GetActingPlayerAndCheckTurn(sgame, action);
            if (splayer == null)
            { return "invalid Attack action: invalid acting player"; }

            // Get attacker
            SCreature attacker = GetTargetCreature(splayer, action.actor);
            if (attacker == null)
            { return "invalid Attack action: invalid attacker"; }

            if (!attacker.CanAttack(sgame))
            { return "invalid Attack action: attacker cannot attack"; }

            if (action.Target.type == ActionTarget.Type.Creature)
            {
                return ResolveAttack(sgame, splayer, attacker, action.Target, presentation, isLocalUIAction);
            }
            if (action.Target.type == ActionTarget.Type.Player)
            {
                return ResolveAttackPlayer(sgame, splayer, attacker, action.Target, presentation);
            }
            return "invalid Attack action: invalid target type";
        }

        #endregion Attack

        /// <summary>
        /// Simulates the death of a SCreature.
        /// </summary>
        /// <param name="sgame"></param>
        /// <param name="screature"></param>
        /// <param name="banish">If true, the card is banished. Otherwise, it is sent to graveyard.</param>
        /// <param name="success">True if the creature was in play and has been killed.</param>
        /// <returns></returns>
        private static string killCreature(SGame sgame, SCreature screature, bool banish, out bool success)
        {
            // success stays false, and no error is returned, when the creature is already
            // destroyed, has no card, or sits on an invalid lane index; the call then does
            // nothing.
            success = false;
            if (screature.Destroyed || !screature.HasCard)
            {
                return null;
            }
            STeam steam = screature.Team;
            if (!steam.lanes.IsValidIdx(screature.lane))
            {
                return null;
            }
            success = true;
            // banish is widened by the BanishOnKilled effect. toBanish also covers an ephemeral
            // card. For example, an ephemeral creature killed normally still gets the Death
            // trigger and the opponent-turn flag, but is finalized by removal from play rather
            // than by death.
            banish = banish || screature.HasEffectFlag(CardEffectFlag.BanishOnKilled);
            bool toBanish = banish || screature.SCard.IsEphemeral;

            // This presentation is built from the game itself, so a kill queues its steps
            // whichever action caused it.
            using (var presentation = Presentation.Build(sgame, "GameSimulator.killCreature"))
            {
                screature.TryRevealStealthAndPresent(sgame, presentation);

                // Read while the creature is still in its lane; it is used for the opponent-turn
                // check at the end.
                int playerIdx = screature.GetPlayerIdx(sgame);

                // Set the health to 0 so that there can be no attempt to heal it in OnDeath Triggers (example: IR0003)
                screature.TemporaryHealth = 0;
                screature.BaseHealth = 0;

                // Trigger OnDeath behaviors
                TriggerSet triggers = Trigger.LeavePlay;
                if (!banish)
                { triggers = triggers | Trigger.Death; }
                // Triggers fire while the creature is still in the lane, after its health is
                // zeroed. On an error, the call returns with health already zero and the creature
                // not removed.
                string error = SAbilities.TriggerAbilities(new SActivationContext(sgame, screature, triggers, screature));
                if (error != null)
                { return "invalid OnDeath action: " + error; }

                // The lane index is saved before removal because the lane entity's IID is looked
                // up from it afterwards.
                int lane = screature.Lane;
                steam.RemoveCreatureFromLane(screature);

                if (sgame.IsPresentation)
                {
                    XDebug.Log(string.Format("killCreature:{0}", screature));
                    IID creatureIid = screature.Iid;
                    IID laneIid = steam.GetLaneEntity(lane).Iid;
                    presentation.Block(laneIid, PresentationChannel.Property, 0f, 0f);
                    presentation.Block(screature.SCard.Iid, PresentationChannel.Position, 0f, 0f);

                    // In the scene, the creature is set to dying, taken off its controller's lane
                    // and plays its death effect. TryGetObject is used so a missing scene creature
                    // is simply skipped.
                    presentation.Sequence(creatureIid, PresentationChannel.Position | PresentationChannel.Property, 0f, 0f, () =>
                    {

                        Creature creature = SceneSingleton<GameController>.Instance.TryGetObject<Creature>(creatureIid);
                        if (creature != null)
                        {
                            creature.SetState(Creature.State.Dying);
                            // remove creature hint so player doesn't see riserank swap
                            creature.Controller.RemoveCreatureFromLane(creature);
                            if (creature.CardData != null)
                            {
                                FxUtil.Play(creature.CardData.DeathFx, creature);
                            }
                        }
                    });

                }

                // Schedule finalization
                if (toBanish)
                {
                    // Only the flag is set and the finalize step scheduled; the move to banishment
                    // or the graveyard happens when the queue node runs.
                    screature.IsMarkedForBanish = true;
                    sgame.Schedule(TriggerQueueNode.Type.FinalizeDeathRemoveFromPlay, new SActivationContext(sgame, screature, TriggerSet.None, NullSEntity.Instance));
                }
                else
                {
                    screature.IsMarkedForDeath = true;
                    sgame.Schedule(TriggerQueueNode.Type.FinalizeDeath, new SActivationContext(sgame, screature, TriggerSet.None, NullSEntity.Instance));
                }

                // Scenario scripts are told of the death after finalization is scheduled, whether
                // the creature is banished or killed.
                ScenarioScript.FireEvent(GameScriptContext.Death(sgame, screature, presentation));

                if (!banish)
                {
                    // record if a creature died outside of a players turn
                    // this is essential because this information can't be inferred in hindsight
                    // only the caller knows if its turn or not
                    var player = sgame.GetPlayer(playerIdx);
                    // This check uses banish, not toBanish, so an ephemeral creature that dies
                    // normally still sets the flag.
                    if (!player.IsCurrentTurn)
                    {
                        player.HasCreaturedKilledDuringOpponentsTurn = true;
                    }
                }
            }

            return null;
        }

        #endregion Simulate: Player Actions
    }
}
