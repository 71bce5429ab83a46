/*
 * Lets a player look at the top cards of a player's library and then keep them in order, send some
 * to the bottom or shuffle some back, optionally drawing the chosen cards. Activation pushes a
 * pending DivinationPhaseState, and ActivatePhaseState later takes the candidate cards off the
 * library. PresentDivinationChoices shows the candidates on the card wheel, and closing the wheel
 * builds a DivinationChoice action. ApplyDivinationChoiceAction checks that action against the
 * range from GetDivinationEffect, moves each candidate and pops the phase state. The wheel, range
 * counting and action checks all share the canTarget tag test.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
    public class DivinationEffect : CardEffect
    {
        /// <summary>
        /// Chooses what happens to the candidates in ApplyDivinationChoiceAction. With Peek, every
        /// candidate goes back or is drawn. With Bottom, unchosen cards go to the library bottom.
        /// With Shuffle, unchosen cards are shuffled into the library.
        /// </summary>
        public enum Style
        {
            Peek,
            Bottom,
            Shuffle,
        }

        Style style;
        /// <summary>
        /// When set, the pushed phase is DivinationAndDraw, so drawOrPutOnLibrary puts the chosen
        /// cards into the hand instead of onto the library.
        /// </summary>
        bool andDraw;
        /// <summary>
        /// Enables a selection range read from the effect's Values, with candidates filtered by the
        /// secondary target tags, instead of the fixed single pick.
        /// </summary>
        bool extended;

        public DivinationEffect(Style style, bool andDraw, bool extended = false)
        {
            this.andDraw = andDraw;
            this.style = style;
            this.extended = extended;
        }

        public override TargetFlagSet ValidTargetFlags
        {
            get { return TargetFlagPreset.AnyPlayer; }
        }

        /// <summary>
        /// Runs a dry activation with perform false. It succeeds as soon as one target resolves to
        /// a player and an acting player exists, so any result with an Error counts as
        /// untargetable. Effect index 0 is passed because the dry run never reads Values.
        /// </summary>
        public override bool CanTarget(SActivationContext context, SCardAbility ability, int effectIndex, bool evaluateForTriggerScheduling)
        {
            ActivationResult result = InternalActivate(ref context, ability, 0, false);
            return (result.Error == null);
        }

        /// <summary>
        /// A candidate may be picked only if it passes HasTags with the effect's
        /// secondaryEffectTargetTags. A null card, missing effects or an out-of-range index fails
        /// XDebug.Verify and returns false.
        /// </summary>
        static bool canTarget(CardAbilityData abilityData, int effectIndex, SCard card)
        {
            if (!XDebug.Verify(card != null &&
                               abilityData != null && abilityData.effects != null &&
                               effectIndex >= 0 && effectIndex < abilityData.effects.Length))
            {
                return false;
            }
            if (!card.HasTags(abilityData.effects[effectIndex].secondaryEffectTargetTags))
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Lowers maxCount to the number of candidates that pass canTarget. For example, with
        /// maxCount 3 and only 2 candidates carrying the needed tags, the result is 2. With no
        /// valid candidates it is 0.
        /// </summary>
        static int getRestrictedMaxCount(int maxCount, DivinationPhaseState divinationState, CardAbilityData abilityData, int effectIndex)
        {
            int candidatesValidCount = 0;
            if (XDebug.Verify(abilityData != null && effectIndex >= 0 && effectIndex < abilityData.effects.Length))
            {
                foreach (SCard card in divinationState.Candidates)
                {
                    if (canTarget(abilityData, effectIndex, card))
                    {
                        candidatesValidCount++;
                    }
                }
            }
            return XMath.Min(candidatesValidCount, maxCount);
        }

        /// <summary>
        /// Resolves the divination effect for the ability stored in the phase state and works out
        /// how many cards may be picked. Every failure, including an empty candidate list, returns
        /// null with both counts at 0. ApplyDivinationChoiceAction treats that null as an error.
        /// Peek allows 0..0 and a plain effect allows exactly 1..1. An extended effect reads its
        /// range from Values[0] and Values[1].
        /// </summary>
        public static DivinationEffect GetDivinationEffect(SGame sgame, DivinationPhaseState divinationState, out int minCount, out int maxCount, out CardAbilityData abilityData, out int effectIndex)
        {
            effectIndex = -1;
            abilityData = CardAbilityDatabase.Instance.GetCardAbilityData(divinationState.abilityGuid);
            if (!XDebug.Verify(abilityData != null))
            {
                minCount = 0;
                maxCount = 0;
                return null;
            }

            DivinationEffect effect = abilityData.FindEffectAndIndex<DivinationEffect>(out effectIndex);
            if (!XDebug.Verify(effectIndex >= 0 && effect != null))
            {
                minCount = 0;
                maxCount = 0;
                return null;
            }

            SPlayer actingSplayer = sgame.GetPlayer(divinationState.actingPlayerIndex);
            SPlayer targetSplayer = sgame.GetPlayer(divinationState.targetPlayerIndex);
            if (!XDebug.Verify(actingSplayer != null && targetSplayer != null))
            {
                minCount = 0;
                maxCount = 0;
                return null;
            }
            // No candidates means nothing to choose. PresentDivinationChoices then shows no wheel,
            // and the action check rejects a choice.
            if (divinationState.Candidates == null || divinationState.Candidates.Count <= 0)
            {
                XDebug.Log("DivinationEffect.GetDivinationEffect() no candidates");
                minCount = 0;
                maxCount = 0;
                return null;
            }


            minCount = 1;
            maxCount = 1;
            if (effect.style == Style.Peek)
            {
                minCount = 0;
                maxCount = 0;
            }
            else if (effect.extended && abilityData.effects[effectIndex].Values != null)
            {
                //Tutoring Script, Evaluate the effect range values for the acting player
                SActivationContext context = new SActivationContext(sgame, actingSplayer, TriggerSet.None, NullSEntity.Instance);

                // Both bounds are evaluated in a fresh context for the acting player with no
                // trigger, so they can depend on that player's game state.
                minCount = abilityData.effects[effectIndex].Values[0].EvaluateInteger(ref context);
                maxCount = abilityData.effects[effectIndex].Values[1].EvaluateInteger(ref context);

                //Adjsut the range based on how many valid targets are candidates
                maxCount = getRestrictedMaxCount(maxCount, divinationState, abilityData, effectIndex);
                // Min is clamped after max is restricted. For example, a range of 2..4 with only 1
                // valid candidate becomes 1..1, and with no valid candidates it becomes 0..0.
                minCount = XMath.Min(minCount, maxCount);
            }
            return effect;
        }

        /// <summary>
        /// Snapshot of a candidate's state, taken when presentation is scheduled. The delayed wheel
        /// delegate builds client cards from these values, so it does not read the simulation state
        /// at a later time. Abilities are stored as a clone for the same reason.
        /// </summary>
        public class PresentationCardInfo
        {
            public IID Iid;
            public GUID Guid;
            public BurnState BurnState;
            public int PlayerIndex;
            public uint Revealed;
            public uint RevealedStealth;
            public CardFlags Flags;
            public SAbilities Abilities;
            public PresentationCardInfo(IID iid, int playerIndex, GUID guid, BurnState burnState, uint revealed, uint revealedStealth, CardFlags flags, SAbilities abilities)
            {
                this.Iid = iid;
                this.PlayerIndex = playerIndex;
                this.Guid = guid;
                this.BurnState = burnState;
                this.Revealed = revealed;
                this.RevealedStealth = revealedStealth;
                this.Flags = flags;
                this.Abilities = abilities;
            }
        }

        /// <summary>
        /// Tracks how many cards are selected on the wheel for an extended effect and reports when
        /// the count moves into or out of [SelectionMin, SelectionMax]. Its CanTarget is installed
        /// as the wheel's per-card filter. It subscribes to the wheel in the constructor, so
        /// Dispose must be called when the wheel closes.
        /// </summary>
        private class ExtendedValidator : IDisposable
        {
            public event EventHandler IsValidChanged;

            public int SelectionCount { get; private set; }
            public bool IsValid { get { return SelectionCount >= SelectionMin && SelectionCount <= SelectionMax; } }

            public readonly CardAbilityData AbilityData;
            public readonly int EffectIndex;
            public readonly int SelectionMin;
            public readonly int SelectionMax;
            public readonly string ErrorKey;
            public bool CanAdd { get { return (SelectionCount < SelectionMax); } }
            public bool CanRemove { get { return (SelectionCount > SelectionMin); } }

            readonly CardWheel cardWheel;

            /// <summary>
            /// Returns null when the card may be picked, otherwise the localized text for ErrorKey.
            /// The client card is mapped back to its simulation card by Iid so that the shared
            /// canTarget rule decides.
            /// </summary>
            public string CanTarget(Card card)
            {
                SCard scard = GameController.Instance.SGame.GetEntity<SCard>(card.Iid);
                if (canTarget(AbilityData, EffectIndex, scard))
                {
                    return null;
                }
                return Localization.Get(ErrorKey);
            }


            public ExtendedValidator(CardWheel cardWheel, CardAbilityData abilityData, int effectIndex, int selectionMin, int selectionMax, string errorKey)
            {
                this.cardWheel = cardWheel;
                this.AbilityData = abilityData;
                this.EffectIndex = effectIndex;
                this.SelectionMin = selectionMin;
                this.SelectionMax = selectionMax;
                this.ErrorKey = errorKey;

                cardWheel.SelectionChanged += OnSelectionChanged;
            }

            /// <summary>
            /// Unhooks from the wheel and drops all IsValidChanged subscribers, so the wheel
            /// delegates added in PresentDivinationChoices stop firing.
            /// </summary>
            public void Dispose()
            {
                cardWheel.SelectionChanged -= OnSelectionChanged;
                IsValidChanged = null;
            }

            /// <summary>
            /// Add and Remove adjust the count step by step, while Reset and any other change type
            /// recount from the wheel. The event fires only when validity flips. For example, with
            /// a range of 1..2, going from 0 to 1 fires the event, from 1 to 2 does not, and from 2
            /// to 3 fires it again.
            /// </summary>
            void OnSelectionChanged(object sender, CardWheelSelectionChangedArgs args)
            {
                bool wasValid = IsValid;
                switch (args.ChangeType)
                {
                    case CardWheelSelectionChangedType.Add:
                        ++SelectionCount;
                        break;
                    case CardWheelSelectionChangedType.Remove:
                        if (XDebug.Verify(SelectionCount > 0))
                        {
                            --SelectionCount;
                        }
                        break;
                    case CardWheelSelectionChangedType.Reset:
                        SelectionCount = cardWheel.SelectedCardCount;
                        break;
                    default:
                        SelectionCount = cardWheel.SelectedCardCount;
                        break;
                }

                if (IsValid != wasValid)
                {
                    OnIsValidChanged();
                }
            }

            protected void OnIsValidChanged()
            {
                if (IsValidChanged != null)
                {
                    IsValidChanged(this, EventArgs.Empty);
                }
            }
        }
        /// <summary>
        /// Client-side presentation of a divination phase. It returns early when presentation is
        /// inactive, the game is over or no effect and range can be resolved. Candidate snapshots
        /// and animation blocks are set up right away. The wheel itself is built in a sequenced
        /// delegate that runs after the zoom-to-wheel time. The wheel's close handlers then feed
        /// onCardSelected, which submits the player's choice as a game action.
        /// </summary>
        public static void PresentDivinationChoices(SGame sgame, Presentation presentation, DivinationPhaseState divinationState, bool isReload)
        {
            if (!XDebug.Verify(presentation != null && divinationState != null))
            {
                return;
            }
            if (!presentation.IsActive)
            {
                return;
            }
            if (sgame.IsGameOver)
            {
                return;
            }


            CardAbilityData outAbilityData;
            int outMinCount;
            int outMaxCount;
            int effectIndex;
            DivinationEffect effect = GetDivinationEffect(sgame, divinationState, out outMinCount, out outMaxCount, out outAbilityData, out effectIndex);
            if (effect == null)
            {
                return;
            }

            // Set from the candidates' owner. All candidates are expected to share one owner,
            // whose client player supplies the library the wheel shows.
            int targetPlayerIndex = -1;
            float animateToWheelTime = GameDatabase.Instance.uiData.DrawZoomStart;
            PresentationCardInfo[] presentationCards = new PresentationCardInfo[divinationState.Candidates.Count];
            for (int i = 0; i < divinationState.Candidates.Count; ++i)
            {
                SCard candidateCard = divinationState.Candidates[i];
                // these could be put on different players but that's going to require some code rework
                XDebug.Verify(targetPlayerIndex == -1 || targetPlayerIndex == candidateCard.owner);

                targetPlayerIndex = candidateCard.owner;
                presentationCards[i] = new PresentationCardInfo(candidateCard.Iid, candidateCard.owner, candidateCard.CardGuid, candidateCard.BurnState, candidateCard.revealed, candidateCard.revealedStealth, candidateCard.Flags, candidateCard.Abilities.Clone());
                // Blocks each candidate on every channel for the zoom time, so other presentation
                // of these cards waits until the wheel opens.
                presentation.Block(candidateCard.Iid, PresentationChannel.All, 0f, animateToWheelTime);
            }

            int actingPlayerIndex = divinationState.actingPlayerIndex;
            presentation.Sequence(divinationState.actingPlayerIID, PresentationChannel.All, 0f, animateToWheelTime, delegate
            {
                Player actingPlayer = GameController.GetPlayer(actingPlayerIndex);
                if (!XDebug.Verify(actingPlayer != null))
                {
                    return;
                }

                Player targetPlayer = GameController.GetPlayer(targetPlayerIndex);
                if (!XDebug.Verify(targetPlayer != null))
                {
                    return;
                }

                // Cards already present on the client are reused. Missing ones are created at the
                // top of the target library from the snapshot. Inserting at index 0 reverses the
                // list, so the first candidate ends up last on the wheel.
                List<Card> cards = new List<Card>();
                foreach (PresentationCardInfo presentationCard in presentationCards)
                {
                    bool ignoreDrawAnim = !isReload;
                    Card card = GameController.Instance.TryGetObject<Card>(presentationCard.Iid);
                    if (card == null)
                    {
                        card = targetPlayer.Library.InstantiateCardAtTop(
                            presentationCard.Iid,
                            presentationCard.Guid,
                            presentationCard.BurnState,
                            presentationCard.Revealed,
                            presentationCard.RevealedStealth,
                            presentationCard.Flags,
                            CardTracker.TrackedZone.NoChange,
                            true,
                            ignoreDrawAnim);
                        card.OverwriteAbilities(presentationCard.Abilities);
                    }
                    cards.Insert(0, card);
                }

                // An out-of-turn choice gets the full out-of-turn decision time whenever a turn
                // timer is running.
                if (!actingPlayer.IsCurrentTurn)
                {
                    //If this is an out of turn effect, override the timer to full time
                    if (GameController.Instance.IsTurnTimerActive())
                    {
                        actingPlayer.SetDecisionTimer((float)(ClientController.Instance.GameSettings.OutOfTurnDecisionTimeLimit.TotalSeconds));
                    }
                }

                // Only the client whose acting player has visible UI builds the wheel. The wheel
                // is cancelled and cleared first, so earlier state and handlers do not carry over.
                if (actingPlayer.IsUiVisible)
                {
                    CardWheel cardWheel = GameController.Instance.CardWheel;
                    cardWheel.Cancel();
                    cardWheel.ClearValues();
                    cardWheel.ControlFlags = CardWheelControlFlags.Ok;
                    cardWheel.OverlayClickCancels = false;

                    String divinationTitle = "PickDivination";
                    //use the ability guid to display custom text on the empty state
                    if (divinationState.abilityGuid != GUID.Invalid)
                    {
                        if (!String.IsNullOrEmpty(outAbilityData.WheelTitle))
                        {
                            divinationTitle = outAbilityData.WheelTitle;
                            //Peek is most related to library, so use its library custom text as well
                            //Check if a custom non-looking peek line should be used
                            if (String.Compare(divinationTitle, "PeekDeck") == 0)
                            {
                                // A "PeekDeck" title is replaced by a key for the viewer's own or
                                // the opponent's deck. The wheel loses its OK control, closes on
                                // an overlay click and allows no targeting, so it only shows the
                                // cards.
                                divinationTitle = (targetPlayerIndex == GameController.Instance.FrontPlayerIdx) ? "PeekYourDeck" : "PeekOpponentDeck";
                                cardWheel.ControlFlags = CardWheelControlFlags.None;
                                cardWheel.OverlayClickCancels = true;
                                cardWheel.TargetingMode = TargetingMode.None;
                            }
                        }
                        else
                        {
                            XDebug.LogWarning("{0}[{1}] is missing WheelTitle", outAbilityData.name, outAbilityData.guid);
                        }
                    }
                    cardWheel.SetInstructions(divinationTitle, divinationState.cardGuid, outMinCount, outMaxCount);

                    // The targeting mode follows the range. For example, 0..0 (Peek) selects
                    // nothing, 1..1 selects a single card, and a range such as 1..3 toggles
                    // several cards.
                    if (outMaxCount == 0)
                    {
                        cardWheel.TargetingMode = TargetingMode.None;
                    }
                    else if (outMinCount == 1 && outMaxCount == 1)
                    {
                        cardWheel.TargetingMode = TargetingMode.Single;
                    }
                    else
                    {
                        cardWheel.TargetingMode = TargetingMode.Toggle;
                    }

                    cardWheel.TargetsMax = outMaxCount;
                    cardWheel.SetLeftRightLabels(null, Localization.Get("LibraryTop"));
                    cardWheel.ControllingPlayer = actingPlayer;

                    if (effect.extended)
                    {
                        // Validators and close handlers are attached only when the game is live.
                        if (GameController.Instance.IsLive)
                        {
                            // The error key is the wheel title with "Error" added. For example,
                            // "PickDivination" gives "PickDivinationError".
                            ExtendedValidator validator = new ExtendedValidator(cardWheel, outAbilityData, effectIndex, outMinCount, outMaxCount, divinationTitle + "Error");

                            Dictionary<IID, SCard> scardMap = new Dictionary<IID, SCard>();
                            foreach (SCard scard in divinationState.Candidates)
                            {
                                scardMap[scard.Iid] = scard;
                            }
                            // Candidates that fail the tag test, or that have no matching
                            // simulation card, get their art refreshed with true. The first close
                            // handler below reverses this by refreshing all cards with false.
                            foreach (Card card in cards)
                            {
                                SCard scard = null;
                                if (!scardMap.TryGetValue(card.Iid, out scard) || !canTarget(outAbilityData, effectIndex, scard))
                                {
                                    card.RefreshArtMaterial(true);
                                }
                            }

                            // The handler starts as null so the delegate can refer to its own
                            // variable and unsubscribe itself on the first close.
                            EventHandler<CardWheel.SelectionEventArgs> restoreCardArtOnCloseHandler = null;
                            restoreCardArtOnCloseHandler = delegate (object sender, CardWheel.SelectionEventArgs args)
                            {
                                cardWheel.OnClose -= restoreCardArtOnCloseHandler;
                                for (int i = 0; i < cards.Count; ++i)
                                {
                                    cards[i].RefreshArtMaterial(false);
                                }
                            };

                            cardWheel.OnClose += restoreCardArtOnCloseHandler;

                            cardWheel.CanTarget = validator.CanTarget;

                            cardWheel.IsOkayValid = delegate
                            {
                                return validator.IsValid;
                            };
                            validator.IsValidChanged += delegate
                            {
                                cardWheel.OnOkayValidatorChanged();
                            };

                            // The close handlers run in the order they are added. The choice is
                            // read with the validator still live, and only then is the validator
                            // disposed.
                            cardWheel.OnClose += delegate (object sender, CardWheel.SelectionEventArgs args)
                            {
                                effect.onCardSelected(cardWheel, actingPlayer, args, validator);
                            };
                            cardWheel.OnClose += delegate (object sender, CardWheel.SelectionEventArgs args)
                            {
                                validator.Dispose();
                            };
                        }
                    }
                    else
                    {
                        if (GameController.Instance.IsLive)
                        {
                            //We ignore vanish/hide on the card entirely, and assume the scripters know what they are doing to not have a trivial candidate list     
                            SelectionCountValidator validator = new SelectionCountValidator(cardWheel, outMinCount, outMaxCount);
                            cardWheel.IsOkayValid = delegate
                            {
                                return validator.IsValid;
                            };
                            validator.IsValidChanged += delegate
                            {
                                cardWheel.OnOkayValidatorChanged();
                            };

                            cardWheel.OnClose += delegate (object sender, CardWheel.SelectionEventArgs args)
                            {
                                effect.onCardSelected(cardWheel, actingPlayer, args);
                            };
                            cardWheel.OnClose += delegate (object sender, CardWheel.SelectionEventArgs args)
                            {
                                validator.Dispose();
                            };
                        }
                    }

                    // Opens the wheel for the target library with the cards in their reversed
                    // order. The predicate passed to Show returns false for every card.
                    cardWheel.Show(CardWheelType.Divination, targetPlayer.Library, cards, (Card cc) => false, true);
                }
            });
        }

        /// <summary>
        /// Shared by CanTarget (perform false) and Activate (perform true). In a dry run the first
        /// target that resolves returns Success. In a real run each target player gets a
        /// DivinationPhaseState pushed with the card count. The result starts as NoTargets and
        /// turns into Success once a state is pushed.
        /// </summary>
        ActivationResult InternalActivate(ref SActivationContext context, SCardAbility ability, int effectIndex, bool perform)
        {
            if (context.sgame == null || context.sgame.IsGameOver)
            {
                return new ActivationResult(ActivationResultType.GameOver);
            }
            if (context.sgame.IsPlacement)
            {
                return new ActivationResult(ActivationResultType.Fizzled);
            }

            ActivationResult result = new ActivationResult(ActivationResultType.NoTargets);
            InitializeActivationResultStealth(ref result, context.sactor, ability);
            // A target may be a player or a library. A library is resolved to its owning player,
            // and anything else is an error.
            foreach (ISEntity target in context.GetTargets())
            {
                SPlayer splayer = target as SPlayer;
                if (splayer == null)
                {
                    SLibrary slibrary = target as SLibrary;
                    if (slibrary != null)
                    {
                        splayer = slibrary.SPlayer;
                    }
                    if (splayer == null)
                    {
                        return new ActivationResult(ActivationResultType.Error, "simulate DivinationEffect: invalid target splayer");
                    }
                }

                SPlayer actingSplayer = context.ActingPlayer;
                if (actingSplayer == null)
                {
                    return new ActivationResult(ActivationResultType.Error, "simulate DivinationEffect: invalid acting splayer");
                }

                if (!perform)
                {
                    return new ActivationResult(ActivationResultType.Success);
                }

                int count = ability.Values[effectIndex].EvaluateInteger(ref context);
                // The count is clamped to the target library size. For example, a value of 5
                // against a library of 3 cards gives 3. A count of 0 returns NoTargets right away,
                // with no phase pushed.
                count = XMath.Clamp(count, 0, splayer.library.Count);
                if (count == 0)
                {
                    return new ActivationResult(ActivationResultType.NoTargets);
                }

                TryRevealStealthAndPresent(ref result, context.sgame, context.sactor, context.STarget, null, perform);

                ScenarioScript.FireEvent(GameScriptContext.Divination(context.sgame, context.sactor, actingSplayer, count));

                GamePhaseT divinationPhase = (andDraw ? GamePhaseT.DivinationAndDraw : GamePhaseT.Divination);
                // The state is pushed as pending with only a count. ActivatePhaseState draws the
                // actual candidates later.
                DivinationPhaseState state = new DivinationPhaseState(context.sgame.GenerateIID(), divinationPhase, actingSplayer, splayer, ability.CardGuid, ability.Data.guid, count);
                context.sgame.PushPhaseState(state);
                result.NoTargets = false;
                result.Success = true;
            }
            return result;
        }

        public override ActivationResult Activate(ref SActivationContext context, SCardAbility ability, int effectIndex)
        {
            return InternalActivate(ref context, ability, effectIndex, true);
        }

        /// <summary>
        /// Close handler for plain effects. A hard close cancels the timer, empties the wheel and
        /// sends no action. With exactly one card on the wheel, that card is chosen even without
        /// OK. Otherwise an OK close takes the first selected card. Peek always submits a null
        /// card, and any other close submits null too.
        /// </summary>
        void onCardSelected(CardWheel cardWheel, Player player, CardWheel.SelectionEventArgs args)
        {
            if ((args.SelectionControlFlags & CardWheelControlFlags.HardClose) != 0)
            {
                player.CancelDecisionTimer();
                cardWheel.RemoveAll(CardState.None, true, true);
                return;
            }

            Card card = null;

            // if exclusive, ie divine/clairvoyance, determine selected card
            if (style != Style.Peek)
            {
                if (cardWheel.Cards.Count() == 1)
                {
                    // this softens the UX a bit for the case where you're looking at 1 card
                    card = cardWheel.Cards.First();
                }
                else if (args.SelectionControlFlags == CardWheelControlFlags.Ok)
                {
                    card = cardWheel.SelectedCardFirst;
                }
            }

            cardWheel.RemoveAll(CardState.None, true, true);

            GameAction action = GameAction.BuildDivinationChoice(player, card);
            GamePerformer.Instance.Perform(player, action);
        }

        /// <summary>
        /// Close handler for extended effects. When the wheel holds no more cards than the minimum,
        /// every card is submitted. Otherwise an OK close takes the selected cards, skipping nulls
        /// and duplicates, up to SelectionMax. For example, with a maximum of 2 and three selected
        /// cards, the first two are sent. Any other close sends an empty list.
        /// </summary>
        void onCardSelected(CardWheel cardWheel, Player player, CardWheel.SelectionEventArgs args, ExtendedValidator validator)
        {
            if ((args.SelectionControlFlags & CardWheelControlFlags.HardClose) != 0)
            {
                player.CancelDecisionTimer();
                cardWheel.RemoveAll(CardState.None, true, true);
                return;
            }

            List<Card> cards = new List<Card>();
            //Handle a snap determinization where we match all available
            if (cardWheel.Cards.Count() <= validator.SelectionMin)
            {
                cards.AddRange(cardWheel.Cards);
            }
            else if (args.SelectionControlFlags == CardWheelControlFlags.Ok)
            {
                int limit = 0;
                foreach (Card card in cardWheel.SelectedCards)
                {
                    if (limit >= validator.SelectionMax)
                    {
                        break;
                    }
                    if (card != null)
                    {
                        if (XDebug.Verify(cards.Find(cc => cc == card) == null))
                        {
                            cards.Add(card);
                            ++limit;
                        }
                    }
                }
            }
            cardWheel.RemoveAll(CardState.None, true, true);

            GameAction action = GameAction.BuildDivinationChoice(player, cards);
            GamePerformer.Instance.Perform(player, action);
        }

        /// <summary>
        /// Applies a DivinationChoice action to the simulation. It returns null on success,
        /// otherwise an error message. The action is rejected outside a divination phase, for a
        /// different actor, or for selections that break the range. Each candidate is then moved
        /// according to the effect's style, and the divination phase state is popped.
        /// </summary>
        public static string ApplyDivinationChoiceAction(SGame sgame, GameAction action, Presentation presentation, bool isLocalUIAction)
        {
            if (presentation.IsActive)
            {
                presentation.DebugDesc = "ApplyDivinationChoiceAction";
            }

            if (sgame.GamePhase != GamePhaseT.Divination && sgame.GamePhase != GamePhaseT.DivinationAndDraw)
            {
                return string.Format("DivinationChoice action not allowed in GamePhase {0}.", sgame.GamePhase);
            }

            PhaseState curPhaseState = sgame.CurrentPhaseState;
            if (curPhaseState == null)
            {
                return "PhaseStates is null or empty.";
            }

            DivinationPhaseState divinationState = curPhaseState as DivinationPhaseState;
            if (divinationState == null)
            {
                return "Expected divination state.";
            }

            ISEntity actorSEntity = sgame.GetEntity(action.actor.iid);
            if (actorSEntity == null)
            {
                return "invalid DivinationChoice action: invalid actor";
            }
            else if (action.actor.iid != divinationState.actingPlayerIID)
            {
                return "invalid DivinationChoice action: actor doesn't match divination state";
            }

            SPlayer actingSplayer = GameSimulator.GetActingPlayerAndCheckTurn(sgame, action);
            if (actingSplayer == null)
            {
                return "invalid DivinationChoice action: invalid acting player";
            }

            SPlayer targetSplayer = sgame.players[divinationState.Candidates[0].owner];
            if (targetSplayer == null)
            {
                return "invalid target player";
            }

            CardAbilityData abilityData = CardAbilityDatabase.Instance.GetCardAbilityData(divinationState.abilityGuid);
            if (!XDebug.Verify(abilityData != null))
            {
                return "invalid ability guid in state";
            }

            int effectIndex = -1;
            DivinationEffect effect = abilityData.FindEffectAndIndex<DivinationEffect>(out effectIndex);
            if (!XDebug.Verify(effectIndex >= 0 && effect != null))
            {
                return "couldn't find divination effect index";
            }

            // Selections are checked only for non-Peek styles that name targets. The range is
            // recomputed with GetDivinationEffect, so the check matches what the wheel allowed.
            if (effect.style != Style.Peek && action.targets != null && action.targets.Length > 0)
            {
                int rangeMinCount;
                int rangeMaxCount;
                CardAbilityData rangeAbilityData;
                int rangeEffectIndex;
                if (GetDivinationEffect(sgame, divinationState, out rangeMinCount, out rangeMaxCount, out rangeAbilityData, out rangeEffectIndex) == null)
                {
                    return "invalid DivinationChoice action: couldn't evaluate selection range";
                }

                //Selecting every candidate is accepted when there are no more candidates than the minimum
                bool takesAllCandidates = (action.targets.Length == divinationState.Candidates.Count && divinationState.Candidates.Count <= rangeMinCount);
                // Taking every candidate skips the count and tag checks. For example, a plain
                // effect has a 1..1 range, so with one candidate a single target is accepted. That
                // mirrors the all-cards path in the extended close handler.
                if (!takesAllCandidates)
                {
                    if (action.targets.Length > rangeMaxCount)
                    {
                        return "invalid DivinationChoice action: too many targets";
                    }
                    if (effect.extended)
                    {
                        for (int i = 0; i < action.targets.Length; ++i)
                        {
                            int targetIndex = i;
                            // A target not found among the candidates is not tag-checked here.
                            // Bottom and Shuffle return an error when they cannot find it.
                            SCard targetCard = divinationState.Candidates.Find(x => x != null && x.iid == action.targets[targetIndex].iid);
                            if (targetCard != null && !canTarget(abilityData, effectIndex, targetCard))
                            {
                                return "invalid DivinationChoice action: target not allowed";
                            }
                        }
                    }
                }
            }

            //We don't allow null wheel selections, but the complete candidate exit is done above
            //if we have a selection validator for this case dont drag these matched full list results around
            int candidateCount = (divinationState.Candidates != null) ? divinationState.Candidates.Count : 0;
            // Peek moves every candidate, while other styles stagger by the number of targets in
            // the action. This count only affects animation timing.
            int selectionCount = (effect.style == Style.Peek) ? candidateCount : action.TargetCount;

            float animateToLibraryTime = 0f;
            float animateToLibraryDelay = 0f;
            float animateToLibraryMaxDelay = 0f;
            float presentKnowlistTime = 0f;
            if (presentation.IsActive)
            {
                divinationState.PresentPreEndPhaseState(presentation);

                animateToLibraryTime = GameDatabase.UiData.WheelToLibraryTime;
                animateToLibraryDelay = GameController.Instance.CardWheel.AnimateBetweenCardDelay;
                animateToLibraryMaxDelay = selectionCount * animateToLibraryDelay;
                // For example, with 3 candidates, a 0.1 delay between cards and a 0.5 move time,
                // the known-list presentation waits 2×0.1+0.5 = 0.7. Each candidate is then
                // blocked for 0.8.
                presentKnowlistTime = (XMath.Max(0, candidateCount - 1) * animateToLibraryDelay) + animateToLibraryTime;

                foreach (SCard scard in divinationState.Candidates)
                {
                    presentation.Block(scard.Iid, PresentationChannel.All, 0f, presentKnowlistTime + 0.1f);
                }

                int actingPlayerIndex = actingSplayer.Index;
                // After one card delay, the acting player's client empties and hard-closes its
                // wheel, but only if that player still controls the wheel.
                presentation.Sequence(actingSplayer.Iid, PresentationChannel.All, 0f, animateToLibraryDelay, delegate
                {
                    if (GameController.GetPlayer(actingPlayerIndex).IsUiVisible)
                    {
                        CardWheel cardWheel = GameController.Instance.CardWheel;
                        if (XDebug.Verify(cardWheel != null) &&
                            cardWheel.ControllingPlayer.Index == actingPlayerIndex)
                        {
                            cardWheel.RemoveAll(CardState.None, true, true);
                            cardWheel.HardClose();
                        }
                    }
                });
            }

            switch (effect.style)
            {
                case Style.Peek:
                    {
                        int index = 0;
                        // Walks the candidates from last to first, so the first candidate is
                        // handled last. For example, with A, B, C the calls go C (index 0), B (1),
                        // A (2), and the index staggers the animations.
                        for (int i = divinationState.Candidates.Count - 1; i >= 0; --i)
                        {
                            SCard scard = divinationState.Candidates[i];
                            if (scard == null || scard.owner != targetSplayer.Index)
                            {
                                return "unexpected target player";
                            }
                            divinationState.Candidates.RemoveAt(i);
                            drawOrPutOnLibrary(sgame, presentation, actingSplayer, targetSplayer, scard, index, animateToLibraryDelay, animateToLibraryTime);
                            ++index;
                        }
                        break;
                    }
                case Style.Bottom:
                    {
                        if (action.targets != null)
                        {
                            // Each chosen target is taken out of the candidate list by iid and
                            // drawn or put on top. A target missing from the candidates aborts
                            // with an error.
                            for (int i = 0; i < action.targets.Length; ++i)
                            {
                                int index = divinationState.Candidates.FindIndex(x => x.iid == action.targets[i].iid);
                                if (index == -1)
                                {
                                    return "invalid DivinationChoice action: failed to find target in candidates";
                                }
                                SCard scard = divinationState.Candidates[index];
                                if (scard == null || scard.owner != targetSplayer.Index)
                                {
                                    return "unexpected target player";
                                }
                                divinationState.Candidates.RemoveAt(index);
                                drawOrPutOnLibrary(sgame, presentation, actingSplayer, targetSplayer, scard, i, animateToLibraryDelay, animateToLibraryTime);
                            }
                        }

                        // The remaining candidates are shuffled with the game's rng before going
                        // to the bottom, so their order under the library is not the order they
                        // were seen in. Reveal flags are cleared only when more than one card goes
                        // down.
                        Algorithm.Shuffle(divinationState.Candidates, sgame.rng);
                        for (int i = 0; i < divinationState.Candidates.Count; ++i)
                        {
                            SCard scard = divinationState.Candidates[i];
                            if (scard.owner != targetSplayer.Index)
                            {
                                return "unexpected target player";
                            }
                            if (divinationState.Candidates.Count > 1)
                            {
                                scard.revealed = 0;
                            }
                            targetSplayer.library.AddCardToBottom(scard);
                            sgame.RemoveEntity(scard.Iid);
                            // Bottom animations start after all chosen-card animations. For
                            // example, with 2 targets and a 0.1 delay, they begin at 0.2, 0.3 and
                            // so on.
                            Library.SendCardToBottom(presentation, targetSplayer, scard, animateToLibraryMaxDelay + (i * animateToLibraryDelay), animateToLibraryTime);
                        }
                        break;
                    }
                case Style.Shuffle:
                    {
                        // Chosen cards are held aside while the rest are shuffled in. They are
                        // placed afterwards, so the shuffle cannot bury them.
                        List<SCard> restoreInDrawOrder = new List<SCard>();
                        if (action.targets != null)
                        {
                            for (int i = 0; i < action.targets.Length; ++i)
                            {
                                int index = divinationState.Candidates.FindIndex(x => x.iid == action.targets[i].iid);
                                if (index == -1)
                                {
                                    return "invalid DivinationChoice action: failed to find target in candidates";
                                }
                                SCard scard = divinationState.Candidates[index];
                                if (scard == null || scard.owner != targetSplayer.Index)
                                {
                                    return "unexpected target player";
                                }
                                divinationState.Candidates.RemoveAt(index);
                                restoreInDrawOrder.Add(scard);
                            }
                        }

                        // Reveal flags are cleared unless a single unchosen card goes into an
                        // empty library, where it is the only card and its position stays known.
                        bool needReveal = (divinationState.Candidates.Count > 1 || targetSplayer.library.Count > 0);
                        for (int i = 0; i < divinationState.Candidates.Count; ++i)
                        {
                            SCard scard = divinationState.Candidates[i];
                            if (scard.owner != targetSplayer.Index)
                            {
                                return "unexpected target player";
                            }
                            if (needReveal)
                            {
                                scard.revealed = 0;
                            }
                            targetSplayer.library.AddCardShuffled(sgame.rng, scard);
                            sgame.RemoveEntity(scard.Iid);
                            Library.SendCardToDeckShuffled(presentation, targetSplayer, scard, animateToLibraryMaxDelay + (i * animateToLibraryDelay), animateToLibraryTime);
                        }

                        // The held cards are drawn or put on top in the order they were chosen,
                        // after the shuffle.
                        for (int i = 0; i < restoreInDrawOrder.Count; ++i)
                        {
                            SCard scard = restoreInDrawOrder[i];
                            drawOrPutOnLibrary(sgame, presentation, actingSplayer, targetSplayer, scard, i, animateToLibraryDelay, animateToLibraryTime);
                        }
                        break;
                    }
                default:
                    XDebug.LogWarning("Unhandled divination style");
                    break;
            }
            Library.PresentKnownList(presentation, targetSplayer, presentKnowlistTime);

            if (presentation.IsActive)
            {
                Player actingPlayer = GameController.GetPlayer(actingSplayer.Index);
                if (XDebug.Verify(actingPlayer != null))
                {
                    actingPlayer.CancelDecisionTimer();
                }
            }

            // The phase state is popped only after every candidate has left the candidate list.
            sgame.PopPhaseState();
            return null;
        }

        /// <summary>
        /// Moves one candidate out of the divination. In a DivinationAndDraw phase, the card goes
        /// through the Draw trigger, the draw event, a reveal to the acting team, the hand and the
        /// AddCardToHand trigger. Otherwise it is revealed to the acting team and put on top of the
        /// target library. The index multiplies animInterval to stagger animations. During a reload
        /// without presentation, the card is tracked in its new zone instead.
        /// </summary>
        static void drawOrPutOnLibrary(SGame sgame, Presentation presentation, SPlayer actingSplayer, SPlayer targetSplayer, SCard scard, int index, float animInterval, float animLength)
        {
            if (sgame.GamePhase == GamePhaseT.DivinationAndDraw)
            {
                SAbilities.TriggerAbilities(new SActivationContext(sgame, targetSplayer, Trigger.Draw, scard));
                ScenarioScript.FireEvent(GameScriptContext.Draw(sgame, targetSplayer, scard, presentation));

                scard.RevealCardFaceAndStealthToTeam(sgame, actingSplayer.Index);

                targetSplayer.AddCardToHand(scard, -1);
                SAbilities.TriggerAbilities(new SActivationContext(sgame, scard, Trigger.AddCardToHand, NullSEntity.Instance));

                if (presentation.IsActive)
                {
                    Player player = GameController.GetPlayer(targetSplayer.GetPlayerIdx(sgame));
                    // The reveal values are read after the card has been revealed, so the hand
                    // animation shows the card as the acting team now sees it.
                    uint revealed = scard.revealed;
                    uint revealedStealth = scard.revealedStealth;
                    if (XDebug.Verify(player != null))
                    {
                        player.Hand.PresentDrawCardFromWheel(scard.Iid, revealed, revealedStealth, presentation, index * animInterval);
                    }
                }
                else if (sgame.IsPopulateOnReload)
                {
                    GameController.TrackCard(scard.owner, targetSplayer.Index, scard.Iid, scard.CardGuid, scard.BurnState, scard.Flags, scard.revealedStealth, CardTracker.TrackedZone.Hand);
                }
            }
            else
            {
                scard.RevealCardFaceAndStealthToTeam(sgame, actingSplayer.Index);

                // The card joins the library as a library card with its current reveal flags. Its
                // SCard entity is removed from the game after that.
                targetSplayer.library.AddCardToTop(scard, scard.revealed, 0);
                sgame.RemoveEntity(scard.iid);

                if (presentation.IsActive)
                {
                    Library.SendCardToTop(presentation, targetSplayer, scard, index * animInterval, animLength);
                }
                else if (sgame.IsPopulateOnReload)
                {
                    GameController.TrackCard(scard.owner, targetSplayer.Index, scard.Iid, scard.CardGuid, scard.BurnState, scard.Flags, scard.revealedStealth, CardTracker.TrackedZone.Library);
                }
            }
        }

        /// <summary>
        /// Runs a pending divination phase. The phase, pending flag, both players' ids, an empty
        /// candidate list and a non-negative count are all checked first. The method then draws up
        /// to count cards from the target library as candidates. It returns null on success,
        /// including when the library was empty and the phase was cancelled.
        /// </summary>
        public static string ActivatePhaseState(SGame sgame)
        {
            if (sgame.GamePhase != GamePhaseT.Divination && sgame.GamePhase != GamePhaseT.DivinationAndDraw)
            {
                return "Expected game phase to be Divination or DivinationAndDraw";
            }
            DivinationPhaseState divinationState = sgame.CurrentPhaseState as DivinationPhaseState;
            if (divinationState == null)
            {
                return "Null DivinationPhaseState";
            }
            if (!divinationState.Pending)
            {
                return "Expected DivinationPhaseState to be pending";
            }
            SPlayer actingSplayer = sgame.GetPlayer(divinationState.actingPlayerIndex);
            if (actingSplayer == null || actingSplayer.Iid != divinationState.actingPlayerIID)
            {
                return "Unable to get acting player";
            }
            SPlayer targetSplayer = sgame.GetPlayer(divinationState.targetPlayerIndex);
            if (targetSplayer == null || targetSplayer.Iid != divinationState.targetPlayerIID)
            {
                return "Unable to get target player";
            }
            if (divinationState.Candidates != null && divinationState.Candidates.Count != 0)
            {
                return "Expected null or empty candidates";
            }
            if (divinationState.count < 0)
            {
                return "Expected count >= 0";
            }

            // Cleared before drawing, so a second call fails the Pending check instead of drawing
            // again.
            divinationState.Pending = false;

            divinationState.Candidates = new List<SCard>(divinationState.count);
            // Stops early when the library runs out. For example, a count of 3 against 2 library
            // cards gives 2 candidates.
            for (int i = 0; i < divinationState.count && targetSplayer.library.Count > 0; ++i)
            {
                SLibCard cardFromLib = targetSplayer.library.Draw();
                // Persisting abilities remembered for the library card are recalled, then
                // forgotten in the library, and attached to the new SCard.
                SCardAbility[] persistAbilities = targetSplayer.library.Recall(cardFromLib.iid);
                targetSplayer.library.Forget(cardFromLib.iid);

                bool isMemorizing = sgame.IsNonOmniscient;
                SCard scard = new SCard(sgame, cardFromLib.iid, cardFromLib.Guid, targetSplayer.index, TargetZone.Library, cardFromLib.Flags, isMemorizing);
                scard.AddPersistOutOfPlayAbilities(persistAbilities);
                scard.RevealCardFaceAndStealthToTeam(sgame, actingSplayer.index);
                scard.BurnState = cardFromLib.BurnState;

                ScenarioScript.FireEvent(GameScriptContext.InitCard(sgame, scard, null));
                divinationState.Candidates.Add(scard);
            }

            // With no cards drawn the phase is cancelled, so no wheel is presented.
            if (divinationState.Candidates.Count <= 0)
            {
                divinationState.Cancel(sgame);
                return null;
            }

            if (sgame.IsPresentation)
            {
                // The presentation is built and disposed around Present, which shows the
                // candidates in the divination wheel.
                using (Presentation presentation = Presentation.Build(sgame, "DivinationEffect.InternalActivate"))
                {
                    divinationState.Present(sgame, presentation, false);
                }
            }
            return null;
        }
    }
}
