/*
 * Runs a game-playing AI's search and lists its legal moves for a card game. A caller either
 * blocks on Think with a cancellation token or steps ThinkCoroutine, and both repeatedly call the
 * subclass's Think until limits are met, then call its ChooseAction and raise the ready flag. The
 * static ListActions family walks the game state for the current phase and hands each candidate
 * GameAction, with a weight and score modifier, to an IActionEvaluator. The evaluator gates each
 * candidate, weights it and collects it through AddAction. EvalScore turns a game state into one
 * number from a chosen player's point of view, adding friendly material and subtracting the rest.
 * Diagnostic counters are reset in init and reported by GetDiagnostics.
 */
using ParamGuard = BrisaTec.ParamGuard;
using XDebug = BrisaTec.XDebug;
using XMath = BrisaTec.Util.XMath;

using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Text;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
    public abstract class SAIBase
    {
        /// <summary>
        /// Contract the listing code relies on: Init is called once per ListActions call before
        /// anything else, and GetNextDecisionType is polled in a loop until it returns None, so it
        /// must eventually do so. The bool Eval methods decide whether a card or ability is worth
        /// expanding at all. The uint Eval methods return a weight per concrete target, where 0
        /// drops that target. AddAction receives every surviving candidate with its weight and
        /// score modifier.
        /// </summary>
        public interface IActionEvaluator
        {
            /// <summary>
            /// Random source used when candidates are sampled rather than listed exhaustively, as
            /// in the draw-and-shuffle phase.
            /// </summary>
            IRng Rng { get; }
            void Init(SGame sg, SPlayer pl);
            AIDecisionType GetNextDecisionType();
            bool EvalBurn(SGame sg, SPlayer pl, SCard card);
            bool EvalSummon(SGame sg, SPlayer pl, SCard card, int lane);
            bool EvalCastSpell(SGame sg, SPlayer pl, SCard card);
            uint EvalCastSpell(SGame sg, SPlayer pl, SCard card, ISEntity target, out float scoremod);
            bool EvalCastLane(SGame sg, SPlayer pl, SCard card, int lane);
            uint EvalMove(SGame sg, SPlayer pl, SCreature creature, out float scoremod);
            bool EvalActivateAbility(SGame sg, SPlayer pl, SCreature creature, SCardAbility ability);
            uint EvalActivateAbility(SGame sg, SPlayer pl, SCreature creature, SCardAbility ability, ISEntity target, out float scoremod);
            bool EvalActivateAbility(SGame sg, SPlayer pl, SPlayerModifier artifact, SCardAbility ability);
            uint EvalActivateAbility(SGame sg, SPlayer pl, SPlayerModifier artifact, SCardAbility ability, ISEntity target, out float scoremod);
            bool EvalActivateAbility(SGame sg, SPlayer pl, SRelic srelic, SCardAbility ability);
            uint EvalActivateAbility(SGame sg, SPlayer pl, SRelic srelic, SCardAbility ability, ISEntity target, out float scoremod);
            bool EvalActivateTriggeredAbility(SGame sg, SPlayer pl, ISEntity sentity, SCardAbility ability);
            uint EvalActivateTriggeredAbility(SGame sg, SPlayer pl, ISEntity sentity, SCardAbility ability, ISEntity target, out float scoremod);
            uint EvalEndTurn(SGame sg, SPlayer pl, out float scoremod);

            void AddAction(SGame sg, SPlayer pl, GameAction action, uint weight, float scoreModifier);
        }

        /// <summary>
        /// Weight given to candidates that have no per-target evaluation; the move and very-low
        /// weights below are alternatives for subclasses. These are static and writable, so a
        /// change affects every AI instance.
        /// </summary>
        protected static uint DefaultEvalWeight = 10;
        protected static uint DefaultMoveWeight = 3;
        protected static uint DefaultVeryLowWeight = 1;
        /// <summary>
        /// Negative score modifier available to subclasses for move actions.
        /// </summary>
        protected static float DefaultMoveModifier = -.1f;

        // inputs
        protected AIData    aiData;
        /// <summary>
        /// Index into gs.players of the player this AI acts for; it is also the point of view
        /// passed around when the AI lists its own turn.
        /// </summary>
        protected int       me;

        // results
        protected GameAction bestAction;
        /// <summary>
        /// Best action and its score found so far by the subclass's search. bestAction may already
        /// hold a fallback end-turn action set by init.
        /// </summary>
        protected float      bestScore;

        // task state
        protected volatile bool      isThinking;
        /// <summary>
        /// Volatile because a worker thread running Think writes these while another thread polls
        /// IsReady and HasBestAction.
        /// </summary>
        protected volatile bool      hasBestAction;
        protected volatile bool      ready;
        /// <summary>
        /// Last exception caught from Think or ChooseAction; the think loops stop on the first one,
        /// and Clear resets it.
        /// </summary>
        protected Exception          thinkError;

        /// <summary>
        /// Shared with the subclass; this base class only stores the reference.
        /// </summary>
        protected SAILongTermMemory  longTermMemory;

        private bool isThreaded;
        /// <summary>
        /// Memory baseline captured at init. MaxMemory reports the peak above this value, so a run
        /// that never exceeds the baseline reports zero or less.
        /// </summary>
        private long memoryAtStart;
        private long maxMemory;
        private long timeSpent;
        protected long totalMovesConsidered;
        /// <summary>
        /// Per-depth counters sized halfDepths+1, so they are indexed 0..halfDepths inclusive;
        /// GetDiagnostics prints every slot.
        /// </summary>
        protected int[] movesConsidered;
        protected int movesRejected;
        protected int duplicateStates;
        protected int[] turnsConsidered;
        public int bestDepth = 0;
        protected float scoreModifier;
        /// <summary>
        /// Optional extra text appended verbatim to the end of GetDiagnostics; null means nothing
        /// is appended.
        /// </summary>
        protected string moveList;

        protected abstract bool Think();
        protected abstract bool ChooseAction();

        public bool IsReady { get { return ready; } }
        public GameAction BestAction { get { return bestAction; } }
        public bool HasBestAction {get {return hasBestAction;} }

        /// <summary>
        /// Peak recorded by TrackMemoryUsage minus the baseline taken when init ran.
        /// </summary>
        public long MaxMemory { get { return maxMemory - memoryAtStart; } }
        public long TimeSpent { get { return timeSpent; } }
        public long MovesConsidered { get { return totalMovesConsidered; } }
        public long FirstMovesImproved { get; protected set; }
        public Exception ThinkError { get { return thinkError; } }

        /// <summary>
        /// Construction and the public Init share one private init, so an instance can be reused
        /// for a new position without reallocation.
        /// </summary>
        protected SAIBase(AIData aiData, SGame gs, int me, SAILongTermMemory longtermMemory)
        {
            init(aiData, gs, me, longtermMemory);
        }

        public virtual void Init(AIData aiData, SGame gs, int me, SAILongTermMemory longtermMemory)
        {
            init(aiData, gs, me, longtermMemory);
        }

        /// <summary>
        /// Stores the inputs, installs a fallback action, clears the ready flag and resets all
        /// counters. If the player has not yet marked end turn, a Ready-stage end-turn action
        /// becomes bestAction, so HasBestAction is true before any thinking and the AI always has
        /// something legal to submit. If the player is already end-turn ready, no fallback is set.
        /// </summary>
        private void init(AIData aiData, SGame gs, int me, SAILongTermMemory longtermMemory)
        {
            this.aiData = aiData;
            this.me = me;
            longTermMemory = longtermMemory;

            SPlayer player = gs.players[me];
            if (!player.EndTurnReady)
            {
                bestAction = GameAction.BuildEndTurn(player, EndTurnStage.Ready);
                hasBestAction = true;
            }
            else
            {
                hasBestAction = false;
            }
            ready = false;
            initDiagnosticData();
        }

        /// <summary>
        /// Clears the flags and the stored error but leaves bestAction, the counters and the inputs
        /// untouched; a later init restores the rest.
        /// </summary>
        public virtual void Clear()
        {
            ready = false;
            hasBestAction = false;
            thinkError = null;
        }

        /// <summary>
        /// memoryAtStart and maxMemory start equal, so the peak only grows from the baseline. The
        /// arrays are freshly allocated, so their slots already start at zero.
        /// </summary>
        private void initDiagnosticData()
        {
            maxMemory = memoryAtStart = GC.GetTotalMemory( false );
            timeSpent = 0;
            totalMovesConsidered = 0;
            FirstMovesImproved = 0;
            movesConsidered = new int[aiData.halfDepths+1];
            turnsConsidered = new int[aiData.halfDepths+1];
            for( int i = 0; i < aiData.halfDepths; i++ )
            {
                movesConsidered[i] = 0;
                turnsConsidered[i] = 0;
            }
            movesRejected = 0;
            duplicateStates = 0;
            bestDepth = 0;
            scoreModifier = 0;
            moveList = null;
        }


        /// <summary>
        /// One search step: samples memory, then runs the subclass's Think. It returns false when
        /// Think reports it is finished or fails, and false after storing any exception in
        /// thinkError; both think loops stop on false.
        /// </summary>
        public bool innerThink() 
        {
            try
            {
                TrackMemoryUsage();
                if (Think() == false)
                    return false;
            }
            catch (Exception e)
            {
                XDebug.LogWarning("AI exception {0}", e);
                thinkError = e;
                return false;
            }
            return true;
        }

        /// <summary>
        /// Runs the subclass's ChooseAction after searching. HasBestAction is only raised on a true
        /// result, so a false result or an exception leaves any earlier fallback action in place.
        /// </summary>
        public void chooseAction()
        {
            try
            {
                if (ChooseAction())
                    hasBestAction = true;
            }
            catch (Exception e)
            {
                XDebug.LogWarning("AI exception {0}", e);
                thinkError = e;
            }
        }

        /// <summary>
        /// Blocking search for a worker thread. The loop ends on cancellation, when a step returns
        /// false, or once both the time budget and the minimum move count are met; for example,
        /// thinktime 500 and mincount 1000 keep going after 500 ms until 1000 moves are counted.
        /// ChooseAction always runs afterwards, even when the run was cancelled.
        /// </summary>
        public void Think(long thinktime, long mincount, CancellationToken cancellationToken)
        {
            Stopwatch timer = new Stopwatch();
            timer.Start();
            isThinking = true;
            isThreaded = true;
            while (cancellationToken.IsCancellationRequested == false)
            {
                if (!innerThink())
                    break;
                // Both limits must be met before stopping; time alone is not enough while
                // totalMovesConsidered is still below mincount.
                if (timer.ElapsedMilliseconds >= thinktime && totalMovesConsidered >= mincount)
                    break;
            }
            chooseAction();
            isThinking = false;
            timer.Stop();
            timeSpent += timer.ElapsedMilliseconds;
            // Full fence so the writes to bestAction, hasBestAction and the counters are visible
            // to other threads before they can observe ready as true.
            Thread.MemoryBarrier();
            ready = true;
        }

        /// <summary>
        /// Cooperative version of Think for a single-threaded caller that steps the enumerator.
        /// Each step runs search work for about timeSlice milliseconds, then yields. It continues
        /// while either the time budget or the move minimum is unmet, which is the same stop rule
        /// as the threaded loop, but without a cancellation token.
        /// </summary>
        public IEnumerator ThinkCoroutine(long thinktime, long mincount, long timeSlice)
        {
            Stopwatch timer = new Stopwatch();
            timer.Start();
            isThinking = true;
            isThreaded = false;
            bool ok = true;
            while (ok && (timer.ElapsedMilliseconds < thinktime || totalMovesConsidered < mincount))
            {
                long start = timer.ElapsedMilliseconds;
                long iterations = 0;
                // The inner loop tests the elapsed slice before each step, so it runs at least one
                // innerThink per slice when timeSlice is zero or more, and a single long step can
                // overrun the slice.
                for (; timeSlice >= (timer.ElapsedMilliseconds - start); )
                {
                    if (innerThink() == false)
                    {
                        XDebug.Log("innerThink returned false");
                        ok = false;
                        break;
                    }
                    iterations++;
                }
                // Hands control back to the caller; the search resumes where it left off on the
                // next MoveNext.
                yield return null;
            }
            chooseAction();
            isThinking = false;
            timer.Stop();
            timeSpent += timer.ElapsedMilliseconds;
            // No explicit barrier here, since this path runs on the caller's own thread.
            ready = true;
            yield break;
        }

        /// <summary>
        /// Builds a multi-line report: a summary line, a rejected and duplicate line, one line per
        /// depth from 0 to halfDepths inclusive, the first-moves-improved count, then moveList if
        /// present.
        /// </summary>
        public virtual string GetDiagnostics()
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendFormat("Threaded:{0}  Max memory used:{1:n0}  Time spent thinking:{2:n0} msec  Best score:{3}  Score modifier:{4}  Best depth:{5}\n",
                isThreaded, MaxMemory, timeSpent, bestScore, scoreModifier, bestDepth);
            sb.AppendFormat(" Moves rejected: {0:n0}   Duplicate game states discarded: {1:n0}\n", movesRejected, duplicateStates);
            for (int i = 0; i <= aiData.halfDepths; i++)
                sb.AppendFormat(" {0}: Moves considered: {1:n0}  Turns considered: {2:n0}\n", i, movesConsidered[i], turnsConsidered[i]);
            sb.AppendFormat("First moves improved:{0}\n", FirstMovesImproved);
            if(moveList != null)
            {
                sb.Append(moveList);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Raises maxMemory to the used size reported by MemoryChecker when that exceeds the
        /// previous peak; called at the start of every search step.
        /// </summary>
        protected void TrackMemoryUsage()
        {
            Util.MemoryStats stats = MemoryChecker.UpdateMemoryStats( "AI" );
            if( stats.usedMemorySize > maxMemory )
            {
                maxMemory = stats.usedMemorySize;
            }
        }

        /// <summary>
        /// A player may act either on their own turn or during an out-of-turn play phase in which
        /// they are the acting player. The phase state must be a PlayCardOutOfTurnPhaseState for
        /// the second case; otherwise Verify reports it and the result is false.
        /// </summary>
        protected static bool isPlayersTurn(SGame gs, int playerIndex)
        {
            if (gs.IsPlayersTurn(playerIndex))
                return true;
            if(gs.GamePhase == GamePhaseT.PlayCardOutOfTurn)
            {
                PlayCardOutOfTurnPhaseState oot = gs.CurrentPhaseState as PlayCardOutOfTurnPhaseState;
                if (XDebug.Verify(oot != null) && oot.actingPlayerIndex == playerIndex)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// On the AI's own turn only its own actions are listed. Otherwise actions are listed for
        /// every player for whom isPlayersTurn holds, so the same evaluator can collect candidates
        /// for several players in one call.
        /// </summary>
        protected void ListActions(SGame gs, IActionEvaluator evaluator)
        {
            if(isPlayersTurn(gs, me))
            {
                ListActions(gs, me, evaluator, aiData);
            }
            else
            {
                for (int i = 0; i < gs.players.Count; i++)
                {
                    if(isPlayersTurn(gs, i))
                    {
                        ListActions(gs, i, evaluator, aiData);
                    }
                }
            }
        }

        /// <summary>
        /// Scans the card's cast-spell abilities and reports whether any needs more than one
        /// target. minTargets and maxTargets start at 1 and take the largest values among the
        /// multi-target abilities only. Example: abilities (min 1, max 3) and (min 2, max 2) give
        /// true, min 2, max 3. Callers reject only min &gt; 1, so a spell with min 1 and max 3
        /// still goes down the single-target path.
        /// </summary>
        private static bool isMultiTargetSpell(SGame gs, SCard scard, out int minTargets, out int maxTargets)
        {
            // The evaluation context is built for the acting player, so the target counts are only
            // meaningful when that player owns the card.
            XDebug.Verify(gs.ActingPlayer == scard.owner);
            SActivationContext context = new SActivationContext(gs, scard, Trigger.CastSpell);
            bool hasMultipleTargets = false;
            minTargets = maxTargets = 1;
            IEnumerable<SCardAbility> atrs = scard.Abilities.GetAbilitiesForTrigger(scard.CardData, Trigger.CastSpell);
            foreach (SCardAbility atr in atrs)
            {
                int atrMax = (int)atr.TargetsMax.Evaluate(ref context);
                int atrMin = (int)atr.TargetsMin.Evaluate(ref context);
                if (atrMax > 1 || atrMin > 1)
                {
                    hasMultipleTargets = true;
                    if (atrMax > maxTargets)
                        maxTargets = atrMax;
                    if (atrMin > minTargets)
                        minTargets = atrMin;
                }
            }
            return hasMultipleTargets;
        }

        /// <summary>
        /// Entry point for one player's candidate list. It resets the evaluator, handles the
        /// end-turn-ready case, then dispatches on the game phase. Play, out-of-turn and the choice
        /// phases each call their own lister, and every path that reaches AddAction uses this
        /// player or the phase's acting or target player.
        /// </summary>
        public static void ListActions(SGame gs, int playerIndex, IActionEvaluator evaluator, AIData aiData)
        {
            if (XDebug.Verify(playerIndex >= 0 && playerIndex < gs.players.Count) == false)
                return;
            SPlayer curp = gs.players[playerIndex];
            evaluator.Init(gs, curp);
            // A player who has already marked end turn can only finish it. With more cards in hand
            // than HandCountMax, each single-card discard is offered with the end-of-turn flag;
            // otherwise a Hard-stage end turn is the only candidate.
            if (curp.EndTurnReady)
            {
                // In a four-player game outside the EndTurn phase nothing is added and no early
                // return happens, so control continues into the phase switch below.
                if (gs.IsFourPlayer && gs.GamePhase != GamePhaseT.EndTurn)
                {
                    // in 4 player, the first stage places the end turn on the gs.  players cannot act again at that point
                }
                else
                {
                    if (curp.hand.Count > curp.HandCountMax)
                    {
                        listDiscardChoices(gs, curp, evaluator, true);
                    }
                    else
                    {
                        evaluator.AddAction(gs, curp, GameAction.BuildEndTurn(curp, EndTurnStage.Hard), DefaultEvalWeight, 0);
                    }
                    return;
                }
            }

            // The default label comes before Play, but C# case order does not affect matching, so
            // Play is still reached for GamePhaseT.Play.
            switch (gs.GamePhase)
            {
                case GamePhaseT.DivinationAndDraw:
                case GamePhaseT.Divination: listDivinationChoices(gs, curp, evaluator); break;
                case GamePhaseT.DrawCardAndShuffle: listDrawCardAndShuffleChoices(gs, curp, evaluator); break;
                case GamePhaseT.ActivateTargetedAbility: listActivateTargetedAbilityChoices(gs, curp, evaluator); break;
                case GamePhaseT.Pillage: listPillageChoices(gs, curp, evaluator); break;
                case GamePhaseT.DiscardEffect: listDiscardEffectChoices(gs, curp, evaluator); break;
                case GamePhaseT.PlayCardOutOfTurn:
                    // Each call lists all out-of-turn plays for one decision the evaluator hands
                    // out. Passing is always added afterwards, so the list is never empty in this
                    // phase.
                    while( evaluator.GetNextDecisionType() != AIDecisionType.None )
                        listPlayCardOutOfTurnActions( gs, curp, evaluator );
                    evaluator.AddAction(gs, curp, GameAction.BuildNoActionOutOfTurn(curp), DefaultEvalWeight, 0);
                    break;

                case GamePhaseT.GameOver:
                    break;

                default:
                    XDebug.LogError("Need to implement AI handling");
                    break;

                case GamePhaseT.Play:
                    // Normal turn actions may be blocked even on the player's turn; in that case
                    // no actions are listed, not even end turn.
                    if( !gs.CanPerformNormalTurnActions(playerIndex) )
                        break;
                    // This sets the game's acting player, which later checks such as
                    // isMultiTargetSpell verify against; the game state passed in is changed by
                    // listing.
                    gs.ActingPlayer = playerIndex;
                    if ( gs.IsPlayerAlive(playerIndex) )
                    {
                        AIDecisionType choice = AIDecisionType.None;
                        // The evaluator decides which groups of actions to list and in what order.
                        // Act lists creature moves, abilities and attacks, then artifact and relic
                        // abilities.
                        do
                        {
                            choice = evaluator.GetNextDecisionType();
                            switch (choice)
                            {
                                case AIDecisionType.Burn:
                                    listBurnActions(gs, curp, evaluator);
                                    break;
                                case AIDecisionType.Play:
                                    listPlayActions(gs, curp, evaluator);
                                    break;
                                case AIDecisionType.Act:
                                    listCreatureActions(gs, curp, evaluator, aiData);
                                    listArtifactActions(gs, curp, evaluator);
                                    listRelicActions(gs, curp, evaluator);
                                    break;
                            }
                        } while (choice != AIDecisionType.None);
                    }

                    //Nobody can block Passing
                        float endturnModifier;
                        // End turn is offered after the decision loop even when the player is not
                        // alive. Four-player games use the Ready stage, which matches the fallback
                        // action set in init, while two-player games end with Hard.
                        uint endturnWeight = evaluator.EvalEndTurn(gs, curp, out endturnModifier);
                        EndTurnStage endturnStage = gs.IsFourPlayer ? EndTurnStage.Ready : EndTurnStage.Hard;
                        evaluator.AddAction(gs, curp, GameAction.BuildEndTurn(curp, endturnStage), endturnWeight, endturnModifier);
                    break;
            }
        }

        /// <summary>
        /// One candidate per hand card, each discarding exactly that card. endOfTurn is passed
        /// straight into the built action.
        /// </summary>
        private static void listDiscardChoices(SGame gs, SPlayer curp, IActionEvaluator evaluator, bool endOfTurn)
        {
            for (int i = 0; i < curp.hand.Count; i++)
            {
                ActionTarget target = ActionTarget.BuildCard(curp.hand[i]);
                GameAction action = GameAction.BuildDiscard(curp, new ActionTarget[] { target }, endOfTurn);
                evaluator.AddAction(gs, curp, action, DefaultEvalWeight, 0);
            }
        }

        /// <summary>
        /// The chooser comes from the phase state, not from curp, so the candidates are attributed
        /// to whoever the divination phase says is picking.
        /// </summary>
        private static void listDivinationChoices(SGame gs, SPlayer curp, IActionEvaluator evaluator)
        {
            DivinationPhaseState state = gs.CurrentPhaseState as DivinationPhaseState;
            if (XDebug.Verify(state != null && state.Candidates != null && state.Candidates.Count > 0) == false)
                return;

            SPlayer chooser = gs.GetPlayer(state.actingPlayerIndex);
            if (XDebug.Verify(chooser != null) == false)
                return;

            foreach (SCard candidate in state.Candidates)
            {
                GameAction action = GameAction.BuildDivinationChoice(chooser, candidate);
                evaluator.AddAction(gs, chooser, action, DefaultEvalWeight, 0);
            }
        }

        /// <summary>
        /// Offers cards from the target player's hand to shuffle back into the library. The phase
        /// must ask for at least one card, max must not be below min, and the hand must hold at
        /// least min cards. The actions are attributed to the target player, not the chooser.
        /// </summary>
        private static void listDrawCardAndShuffleChoices(SGame gs, SPlayer curp, IActionEvaluator evaluator)
        {
            DrawCardAndShufflePhaseState state = gs.CurrentPhaseState as DrawCardAndShufflePhaseState;
            if (XDebug.Verify(state != null && state.minCount > 0 && !(state.maxCount < state.minCount)) == false)
                return;

            SPlayer chooser = gs.GetPlayer(state.actingPlayerIndex);
            if (XDebug.Verify(chooser != null) == false)
                return;

            SPlayer target = gs.GetPlayer(state.targetPlayerIndex);
            if (XDebug.Verify(target != null) == false)
                return;

            if (XDebug.Verify(target.hand.Count >= state.minCount) == false)
                return;

            // Exactly one card required: every hand card is offered on its own, so a 5-card hand
            // yields 5 candidates.
            if (state.minCount == 1 && state.maxCount == 1)
            {
                List<SCard> cards = new List<SCard>(1);
                for (int c = 0; c < target.hand.Count; c++)
                {
                    cards.Clear();
                    cards.Add(target.hand[c]);
                    GameAction action = GameAction.BuildShuffleHandCardsIntoLibrary(target, cards);
                    evaluator.AddAction(gs, target, action, DefaultEvalWeight, 0);
                }
            }
            else // this is not really what we want to randomize, but is correct and will work for now as a first pass.
            {
                // Random sampling instead of enumerating combinations: one candidate per hand
                // card, each a random subset. Example: hand 5, min 2, max 3 gives 5 candidates,
                // each of 2 or 3 distinct cards taken from a fresh shuffle of the indexes.
                List<int> cardIndexes = new List<int>(target.hand.Count);
                for (int i = 0; i < target.hand.Count; i++)
                    cardIndexes.Add(i);
                List<SCard> cards = new List<SCard>(state.maxCount);
                for (int a = 0; a < target.hand.Count; a++)
                {
                    // The random count is capped at the hand size, so a max above the hand count
                    // can never ask for more cards than exist.
                    int count = Math.Min(evaluator.Rng.GenerateInt(state.minCount, state.maxCount), target.hand.Count);
                    cards.Clear();
                    Algorithm.Shuffle(cardIndexes, evaluator.Rng);
                    // The loop takes the first count indices of the shuffled list. Count is
                    // limited to hand.Count, so it never reads past the list.
                    for (int i = 0; i < count; i++)
                        cards.Add(target.hand[cardIndexes[i]]);

                    GameAction action = GameAction.BuildShuffleHandCardsIntoLibrary(target, cards);
                    evaluator.AddAction(gs, target, action, DefaultEvalWeight, 0);
                }
            }
        }

        /// <summary>
        /// Resumes a triggered ability that is waiting for a target. The actor is looked up by id,
        /// or rebuilt from the phase state when it no longer exists as an entity, for example after
        /// it left play.
        /// </summary>
        private static void listActivateTargetedAbilityChoices(SGame gs, SPlayer curp, IActionEvaluator evaluator)
        {
            ActivateTargetedAbilityPhaseState state = gs.CurrentPhaseState as ActivateTargetedAbilityPhaseState;
            if (XDebug.Verify(state != null) == false)
                return;

            SPlayer actingPlayer = gs.GetPlayer(state.actingPlayerIndex);
            if (XDebug.Verify(actingPlayer != null) == false)
                return;

            ISEntity actor = gs.GetEntity(state.actorIID) ?? state.BuildUntypedSource();

            // The ability index is found by the ability's guid on the actor; a missing ability
            // stops listing, and the index found is what the built action carries.
            int abilityIndex = actor.Abilities.GetFirstAbilityWithGuid(actor.CardData, state.ability.Data.guid);
            if (XDebug.Verify(abilityIndex >= 0) == false)
                return;

            SCardAbility ability = state.ability;

            if (evaluator.EvalActivateTriggeredAbility(gs, actingPlayer, actor, ability))
            {
                considerActivateTriggeredAbilityActions(gs, actingPlayer, actor, ability, abilityIndex, evaluator);
            }
        }

        /// <summary>
        /// One pillage candidate per slot index of the acting player's modifier array, whether or
        /// not that slot is filled; nothing is offered unless player, source and target all
        /// resolve.
        /// </summary>
        private static void listPillageChoices( SGame gs, SPlayer curp, IActionEvaluator evaluator )
        {
            PillagePhaseState state = gs.CurrentPhaseState as PillagePhaseState;
            if ( XDebug.Verify( state != null ) == false )
                return;
            
            SPlayer actingPlayer = gs.GetPlayer( state.actingPlayerIndex );
            ISEntity sourceEntity = gs.GetEntity( state.SourceIid );
            ISEntity pillageTarget = gs.GetEntity(state.TargetPlayerModifierIid);
            if ( XDebug.Verify( actingPlayer != null ) && XDebug.Verify( sourceEntity != null ) && XDebug.Verify( pillageTarget != null ) )
                for (int i = 0; i < actingPlayer.PlayerModifiers.Length; i++)
                    evaluator.AddAction(gs, actingPlayer, GameAction.BuildPillage(sourceEntity.BuildActionTarget(), pillageTarget.BuildActionTarget(), i), DefaultEvalWeight, 0);
        }

        /// <summary>
        /// Forced discard chosen by the acting player from the target player's hand. A count of one
        /// gives one candidate per card; a larger count gives a single candidate built from a
        /// sorted hand.
        /// </summary>
        private static void listDiscardEffectChoices(SGame gs, SPlayer curp, IActionEvaluator evaluator)
        {
            DiscardEffectPhaseState state = gs.CurrentPhaseState as DiscardEffectPhaseState;
            if (XDebug.Verify(state != null) == false)
                return;

            SPlayer actingPlayer = gs.GetPlayer(state.actingPlayerIndex);
            SPlayer targetPlayer = gs.GetPlayer(state.targetPlayerIndex);
            if (XDebug.Verify(actingPlayer != null))
            {
                if (XDebug.Verify(targetPlayer != null))
                {
                    if (state.count == 1)
                    {
                        foreach (SCard card in targetPlayer.hand)
                        {
                            evaluator.AddAction(gs, actingPlayer, GameAction.BuildDiscardEffect(actingPlayer, 
                                new ActionTarget[1] { card.BuildActionTarget() }), DefaultEvalWeight, 0);
                        }
                    }
                    else
                    {
                        // The relation is taken from curp, not the acting player. A friendly
                        // target loses its lowest-rated cards first, and a hostile target loses
                        // its highest-rated cards first; any other relation keeps hand order.
                        Relation relation = gs.GetRelation(curp.Index, targetPlayer);
                        List<SCard> cardsInHand = new List<SCard>(targetPlayer.hand);
                        if (relation.IsRelationFriendly())
                        {
                            cardsInHand.Sort(SCardComparerRankingAscending);
                        }
                        else if(relation.IsRelationHostile())
                        {
                            cardsInHand.Sort(SCardComparerRankingDescending);
                        }
                        ActionTarget[] targets = new ActionTarget[Math.Min(state.count, cardsInHand.Count)];
                        // This reads state.count cards from the hand, or the whole hand if the
                        // target holds fewer cards.
                        for (int i = 0; i < targets.Length; i++)
                        {
                            targets[i] = cardsInHand[i].BuildActionTarget();
                        }

                        evaluator.AddAction(gs, actingPlayer, GameAction.BuildDiscardEffect(actingPlayer, targets.ToArray()), DefaultEvalWeight, 0);
                    }
                }
            }
        }

        /// <summary>
        /// Comparison for ascending rating: the sign of the scaled difference orders the cards.
        /// Example: ratings 3 and 1 give 20000, so the rating-3 card sorts after the rating-1 card.
        /// The descending version just swaps its arguments.
        /// </summary>
        private static int SCardComparerRankingAscending(SCard a, SCard b)
        {
            return (int)(a.CardData.rating - b.CardData.rating) * 10000;
        }

        private static int SCardComparerRankingDescending(SCard a, SCard b)
        {
            return SCardComparerRankingAscending(b, a);
        }

        /// <summary>
        /// Burning needs both an unused burn action this turn and room for another mana gem. Each
        /// card must also be valid, visible to its owner, burnable, able to add its gem type and
        /// approved by the evaluator.
        /// </summary>
        private static void listBurnActions(SGame gs, SPlayer curp, IActionEvaluator evaluator)
        {
            if (curp.IsBurnActionAvailable == false)
                return;
            if (curp.CanAddManaGem == false)
                return;

            for (int i = 0; i < curp.hand.Count; i++)
            {
                if (SCard.IsValid(curp.hand[i]) && 
                    curp.hand[i].IsCardFaceRevealed(curp.Index) == true &&
                    curp.hand[i].IsBurnable && curp.CanAddManaGemOfType(curp.hand[i].CardData.burn) &&
                    evaluator.EvalBurn(gs, curp, curp.hand[i]))
                {
                    evaluator.AddAction(gs, curp, GameAction.BuildBurn(curp.hand[i]), DefaultEvalWeight, 0);
                }
            }
        }

        /// <summary>
        /// Lists casts from hand on a normal turn. Every card must be valid, face-revealed to its
        /// owner and affordable before its type decides which actions to build. Creatures and
        /// enchantments are tried in each lane in the player's lane range, spells and items per
        /// target, and artifacts per slot.
        /// </summary>
        private static void listPlayActions(SGame gs, SPlayer curp, IActionEvaluator evaluator)
        {
            gs.ActingPlayer = curp.Index;
            STeam team = curp.Team;
            for (int i = 0; i < curp.hand.Count; i++)
            {
                SCard card = curp.hand[i];
                if (SCard.IsValid(card) == false)
                {
                    continue;
                }
                if (card.IsCardFaceRevealed(curp.Index) == false)
                {
                    continue;
                }
                if (curp.CanPayCastingCost(card) == false)
                {
                    continue;
                }

                switch (card.CardData.type)
                {
                    case CardType.Creature:
                        int min, max;
                        curp.GetLaneIndexes(out min, out max);
                        for (int l = min; l <= max; l++)
                        {
                            // A creature is only offered into an empty lane where summoning is
                            // allowed; no replacement of an existing creature is considered.
                            if (!SCard.IsValid(team.lanes[l].creature) && curp.CanSummonInLane(card, l) && evaluator.EvalSummon(gs, curp, card, l))
                            {
                                evaluator.AddAction(gs, curp, GameAction.BuildSummon(card, team.TeamIndex, l), DefaultEvalWeight, 0);
                            }
                        }
                        break;
                    case CardType.Spell:
                    case CardType.Item:
                        // The bool check decides whether to expand the spell at all; each target
                        // then gets its own weight, and a weight of 0 drops that target.
                        if (evaluator.EvalCastSpell(gs, curp, card))
                        {
                            int numTargetMin;
                            int numTargetMax;
                            // Spells needing two or more targets are logged and produce no
                            // candidates; spells with at most one required target use the
                            // single-target listing.
                            if (isMultiTargetSpell(gs, card, out numTargetMin, out numTargetMax) && numTargetMin > 1)
                            {
                                XDebug.LogError("NYI - handle multitarget spells");
                            }
                            else if(card.CardData.TryGetCastSpellOrItemTrigger(out Trigger type))
                            {
                                foreach (ISEntity target in gs.GetTargets(card, type))
                                {
                                    float scoremod;
                                    uint w = evaluator.EvalCastSpell(gs, curp, card, target, out scoremod);
                                    if (w > 0)
                                        evaluator.AddAction(gs, curp, GameAction.BuildCastSpell(card, new ActionTarget[] { target.BuildActionTarget() }), w, scoremod);
                                }
                            }
                        }
                        break;
                    case CardType.LaneEnchantment:
                        curp.GetLaneIndexes(out min, out max);
                        for (int l = min; l <= max; l++)
                        {
                            SLaneEnchantment oldEnchantment = team.lanes[l].enchantment;
                            // An enchantment may go into an empty lane or replace the existing one
                            // when the card can clobber it.
                            if (!SCard.IsValid(oldEnchantment) || card.CanClobber(oldEnchantment))
                            {
                                if (evaluator.EvalCastLane(gs, curp, card, l))
                                {
                                    evaluator.AddAction(gs, curp, GameAction.BuildEnchantLane(card, curp.TeamIndex, l), DefaultEvalWeight, 0);
                                }
                            }
                        }
                        break;
                    case CardType.Artifact:
                        // A negative slot index means no specific slot is required, so every slot
                        // up to PlayerModifiersMax is offered; otherwise only the returned slot is
                        // offered.
                        int castSlotIndex = curp.GetCastPlayerModifierSlotIndex(card);
                        if (castSlotIndex < 0)
                        {
                            for (int i2 = 0; i2 < curp.PlayerModifiersMax; i2++)
                            {
                                evaluator.AddAction(gs, curp, GameAction.BuildCastArtifact(card, curp.PlayerModifierSlots[i2]), DefaultEvalWeight, 0);
                            }
                            break;
                        }
                        evaluator.AddAction(gs, curp, GameAction.BuildCastArtifact(card, curp.PlayerModifierSlots[castSlotIndex]), DefaultEvalWeight, 0);
                        break;
                }
            }
        }

        /// <summary>
        /// Mirrors listPlayActions but builds the out-of-turn action variants. Lane enchantments
        /// are gated by CanEnchantLane instead of the empty-or-clobber test. It is called once per
        /// decision while the evaluator keeps returning decisions, so a card can be listed more
        /// than once.
        /// </summary>
        private static void listPlayCardOutOfTurnActions(SGame gs, SPlayer curp, IActionEvaluator evaluator)
        {
            gs.ActingPlayer = curp.Index;
            STeam team = curp.Team;
            for (int i = 0; i < curp.hand.Count; i++)
            {
                SCard card = curp.hand[i];
                if (SCard.IsValid(card) == false)
                {
                    continue;
                }
                if (card.IsCardFaceRevealed(curp.Index) == false)
                {
                    continue;
                }
                if (curp.CanPayCastingCost(card) == false)
                {
                    continue;
                }

                switch (card.CardData.type)
                {
                    case CardType.Creature:
                        int min, max;
                        curp.GetLaneIndexes(out min, out max);
                        for (int l = min; l <= max; l++)
                        {
                            if (!SCard.IsValid(team.lanes[l].creature) && curp.CanSummonInLane(card, l) && evaluator.EvalSummon(gs, curp, card, l))
                            {
                                evaluator.AddAction(gs, curp, GameAction.BuildSummonOutOfTurn(card, team.TeamIndex, l), DefaultEvalWeight, 0);
                            }
                        }
                        break;
                    case CardType.Spell:
                    case CardType.Item:
                        if (evaluator.EvalCastSpell(gs, curp, card))
                        {
                            int numTargetMin;
                            int numTargetMax;
                            if (isMultiTargetSpell(gs, card, out numTargetMin, out numTargetMax) && numTargetMin > 1)
                            {
                                XDebug.LogError("NYI - handle multitarget spells");
                            }
                            else if (card.CardData.TryGetCastSpellOrItemTrigger(out Trigger type))
                            {
                                foreach (ISEntity target in gs.GetTargets(card, type))
                                {
                                    float scoremod;
                                    uint w = evaluator.EvalCastSpell(gs, curp, card, target, out scoremod);
                                    if (w > 0)
                                        evaluator.AddAction(gs, curp, GameAction.BuildCastSpellOutOfTurn(card, new ActionTarget[] { target.BuildActionTarget() }), w, scoremod);
                                }
                            }
                        }
                        break;
                    case CardType.LaneEnchantment:
                        curp.GetLaneIndexes(out min, out max);
                        for (int l = min; l <= max; l++)
                        {
                            SLaneEnchantment oldEnchantment = team.lanes[l].enchantment;
                            if (curp.CanEnchantLane(card, l) && evaluator.EvalCastLane(gs, curp, card, l))
                            {
                                evaluator.AddAction(gs, curp, GameAction.BuildEnchantLaneOutOfTurn(card, curp.TeamIndex, l), DefaultEvalWeight, 0);
                            }
                        }
                        break;
                    case CardType.Artifact:
                        int castSlotIndex = curp.GetCastPlayerModifierSlotIndex(card);
                        if (castSlotIndex < 0)
                        {
                            for (int i2 = 0; i2 < curp.PlayerModifiersMax; i2++)
                            {
                                evaluator.AddAction(gs, curp, GameAction.BuildCastArtifactOutOfTurn(card, curp.PlayerModifierSlots[i2]), DefaultEvalWeight, 0);
                            }
                            break;
                        }
                        evaluator.AddAction(gs, curp, GameAction.BuildCastArtifactOutOfTurn(card, curp.PlayerModifierSlots[castSlotIndex]), DefaultEvalWeight, 0);
                        break;
                }
            }
        }


        /// <summary>
        /// Checks that the player's lane range fits inside the team's lanes, then lists moves,
        /// abilities and attacks for every valid creature in that range.
        /// </summary>
        private static void listCreatureActions(SGame gs, SPlayer curp, IActionEvaluator evaluator, AIData aiData )
        {
            if (XDebug.Verify(gs != null && curp != null) == false)
                return;
            STeam team = curp.Team;
            if (XDebug.Verify(team != null && team.lanes.IsValid) == false)
                return;
            int min, max;
            curp.GetLaneIndexes(out min, out max);
            if (XDebug.Verify(min >= 0 && max < team.lanes.Count) == false)
                return;
            for (int l = min; l <= max; l++)
            {
                SCreature creature = team.lanes[l].creature;
                if (SCreature.IsValid(creature))
                    listCreatureActions(gs, curp, creature, evaluator, aiData);
            }
        }

        /// <summary>
        /// Looks only at abilities carrying the Activate trigger that the artifact can use now and
        /// that the evaluator approves. The ability's position j in GetAbilities becomes the index
        /// stored in the action. Empty slots are skipped.
        /// </summary>
        private static void listArtifactActions(SGame gs, SPlayer curp, IActionEvaluator evaluator)
        {
            for (int i = 0; i < curp.PlayerModifiers.Length; i++)
            {
                SPlayerModifier pm = curp.PlayerModifiers[i];
                if (pm == null)
                    continue;
                SCardAbility[] atrspm = pm.Abilities.GetAbilities(pm.CardData);
                for (int j = 0; j < atrspm.Length; j++)
                {
                    SCardAbility atr = atrspm[j];
                    if (atr.Data.triggerFlags.HasTrigger(Trigger.Activate) && pm.CanActivateAbility(gs, atr) && evaluator.EvalActivateAbility(gs, curp, pm, atr))
                    {
                        considerActivateAbilityActions(gs, curp, pm, atr, j, evaluator);
                    }
                }
            }
        }

        /// <summary>
        /// Same rule as artifacts, applied to the player's single Power relic when one exists.
        /// </summary>
        private static void listRelicActions(SGame gs, SPlayer curp, IActionEvaluator evaluator)
        {
            SRelic relic = curp.Power;
            if (relic != null)
            {
                SCardAbility[] atrsRelic = relic.Abilities.GetAbilities(relic.CardData);
                for (int j = 0; j < atrsRelic.Length; j++)
                {
                    SCardAbility atr = atrsRelic[j];
                    if (atr.Data.triggerFlags.HasTrigger(Trigger.Activate) && relic.CanActivateAbility(gs, atr) && evaluator.EvalActivateAbility(gs, curp, relic, atr))
                    {
                        considerActivateAbilityActions(gs, curp, relic, atr, j, evaluator);
                    }
                }
            }
        }

        /// <summary>
        /// Moves are listed only when the AI data enables them and the creature can move, and only
        /// when the creature's own move weight is above zero. Abilities are then filtered by
        /// CanActivateAbility with the ability index, with no Activate-trigger test here, and
        /// attacks are listed last.
        /// </summary>
        private static void listCreatureActions(SGame gs, SPlayer curp, SCreature creature, IActionEvaluator evaluator, AIData aiData )
        {
            if (XDebug.Verify(aiData != null && SCreature.IsValid(creature)) == false)
                return;

            if ( aiData.considerMoving && creature.CanMove(gs) )
            {
                float modifier;
                uint weight = evaluator.EvalMove(gs, curp, creature, out modifier);
                if (weight > 0)
                {
                    STeam team = curp.Team;
                    int[] destinations = creature.GetMoveDestinations(gs);
                    foreach( int l in destinations )
                    {
                        // An occupied destination becomes a swap, allowed only if the occupant can
                        // also move. The weight is the integer average of both move weights and
                        // the modifier is the plain average. Example: 10 and 3 give (10 + 3) / 2 =
                        // 6.
                        SCreature other = team.lanes[l].creature;
                        if( other != null )
                        {
                            if( !other.CanMove(gs) )
                                continue;
                            float moveModifier;
                            uint moveWeight = evaluator.EvalMove(gs, curp, other, out moveModifier);
                            // weight is overwritten here and is not restored, so later
                            // destinations in this loop start from the averaged value instead of
                            // the creature's own move weight.
                            weight = (weight + moveWeight) / 2;
                            // weight is unsigned, so this only skips a zero result.
                            if (weight <= 0)
                                continue;
                            evaluator.AddAction(gs, curp, GameAction.BuildSwapMove(creature, other), weight, (modifier+moveModifier)/2);
                        }
                        else
                        {
                            evaluator.AddAction(gs, curp, GameAction.BuildMove(creature, team.TeamIndex, l), weight, modifier);
                        }
                    }
                }
            }

            SCardAbility[] atrsSC = creature.Abilities.GetAbilities(creature.CardData);
            if( XDebug.Verify( atrsSC != null ) )
            {
                for ( int j = 0; j < atrsSC.Length; j++ )
                {
                    SCardAbility atr = atrsSC[ j ];
                    if ( creature.CanActivateAbility( gs, curp, atr, j ) && evaluator.EvalActivateAbility( gs, curp, creature, atr ) )
                    {
                        considerActivateAbilityActions( gs, curp, creature, atr, j, evaluator );
                    }
                }
            }

            if (creature.CanAttack(gs))
            {
                considerAttackActions(gs, curp, creature, evaluator);
            }
        }

        /// <summary>
        /// Offers attacks on the opposing player's lane facing the attacker and the two lanes
        /// beside it; CanAttackLane decides which of the three are legal, including lanes past
        /// either end.
        /// </summary>
        private static void considerAttackActions( SGame gs, SPlayer player, SCreature attacker, IActionEvaluator evaluator )
        {
            int opIndex = gs.GetOppositePlayerIndex( player.Index );
            int mel = attacker.lane;
            SPlayer opper = gs.players[ opIndex ];
            STeam optm = opper.Team;
            
            if ( attacker.CanAttackLane(gs, optm.TeamIndex, mel) )
            {
                evaluator.AddAction( gs, player, GameAction.BuildAttack( attacker, SGame.GetAttackTarget( opper, mel ) ), DefaultEvalWeight, 0 );
            }
            if ( attacker.CanAttackLane(gs, optm.TeamIndex, mel-1) )
            {
                evaluator.AddAction( gs, player, GameAction.BuildAttack( attacker, SGame.GetAttackTarget( opper, mel - 1 ) ), DefaultEvalWeight, 0 );
            }
            if ( attacker.CanAttackLane(gs, optm.TeamIndex, mel+1) )
            {
                evaluator.AddAction( gs, player, GameAction.BuildAttack( attacker, SGame.GetAttackTarget( opper, mel + 1 ) ), DefaultEvalWeight, 0 );
            }
        }

        /// <summary>
        /// Expands one creature ability into one candidate per target; the target set depends on
        /// the ability index. Since the weight is unsigned, != 0 has the same effect as the &gt; 0
        /// tests in the other overloads.
        /// </summary>
        private static void considerActivateAbilityActions(SGame gs, SPlayer curp, SCreature creature, SCardAbility ability, int abilityIndex, IActionEvaluator evaluator )
        {
            IEnumerable<ISEntity> targets = gs.GetTargets( curp, creature, ability, abilityIndex );
            foreach( ISEntity target in targets)
            {
                float modifier;
                uint weight = evaluator.EvalActivateAbility( gs, curp, creature, ability, target, out modifier );
                if ( weight != 0 )
                    evaluator.AddAction( gs, curp, GameAction.BuildActivateAbility( creature, target.BuildActionTarget(), abilityIndex ), weight, modifier );
            }
        }

        /// <summary>
        /// Triggered abilities can carry stored values from the phase that started them. The value
        /// store is passed to target listing only when the current phase is an
        /// ActivateTargetedAbilityPhaseState, and is null otherwise.
        /// </summary>
        private static void considerActivateTriggeredAbilityActions( SGame gs, SPlayer curp, ISEntity sactor, SCardAbility ability, int abilityIndex, IActionEvaluator evaluator )
        {
            SValueStore? valueStore = (gs.CurrentPhaseState as ActivateTargetedAbilityPhaseState)?.ValueStore;
            IEnumerable<ISEntity> targets = gs.GetTargets( curp, sactor, ability, abilityIndex, valueStore );
            foreach ( ISEntity target in targets )
            {
                float modifier;
                uint weight = evaluator.EvalActivateTriggeredAbility( gs, curp, sactor, ability, target, out modifier );
                if ( weight > 0)
                    evaluator.AddAction( gs, curp, GameAction.BuildActivateTriggeredAbility(sactor.BuildActionTarget(), target.BuildActionTarget(), abilityIndex), weight, modifier );
            }
        }

        /// <summary>
        /// Artifact version of the per-target expansion; the source of the built action is the
        /// artifact itself.
        /// </summary>
        private static void considerActivateAbilityActions(SGame gs, SPlayer curp, SPlayerModifier artifact, SCardAbility ability, int abilityIndex, IActionEvaluator evaluator )
        {
            IEnumerable<ISEntity> targets = gs.GetTargets( curp, artifact, ability, abilityIndex );
            foreach( ISEntity target in targets)
            {
                float modifier;
                uint weight = evaluator.EvalActivateAbility( gs, curp, artifact, ability, target, out modifier );
                if ( weight > 0 )
                {
                    evaluator.AddAction( gs, curp, GameAction.BuildActivateAbility( artifact, target.BuildActionTarget(), abilityIndex ), weight, modifier );
                }
            }
        }

        private static void considerActivateAbilityActions(SGame gs, SPlayer curp, SRelic relic, SCardAbility ability, int abilityIndex, IActionEvaluator evaluator )
        {
            IEnumerable<ISEntity> targets = gs.GetTargets( curp, relic, ability, abilityIndex );
            foreach( ISEntity target in targets )
            {
                float modifier;
                uint weight = evaluator.EvalActivateAbility( gs, curp, relic, ability, target, out modifier );
                if ( weight > 0 )
                {
                    evaluator.AddAction( gs, curp, GameAction.BuildActivateAbility( relic, target.BuildActionTarget(), abilityIndex ), weight, modifier );
                }
            }
        }

        /// <summary>
        /// Sums a score over all players from pov's point of view. Dead players add only the fixed
        /// owner or opponent death scores, and a dead ally adds nothing. Living owner and opponent
        /// add a health curve M*h^P+B. Every living player's mana, hand, modifier and, for owner
        /// and opponent only, lane scores are added for friends and subtracted for everyone else.
        /// </summary>
        protected float EvalScore(SGame gs, int pov)
        {
            float score = 0;
            for (int i = 0; i < gs.players.Count; i++)
            {
                SPlayer player = gs.players[i];
                Relation rel = gs.GetRelation(pov, i);

                bool isOwner = rel == Relation.Owner;
                bool isFriend = rel == Relation.Owner || rel == Relation.Ally;
                bool isOpponent = rel == Relation.Opponent;

                if ( !gs.IsPlayerAlive( player.Index ) )
                {
                    if (isOwner)
                        score += aiData.scoreIfDead;
                    else if (isOpponent)
                        score += aiData.scoreIfOpponentDead;
                    continue;
                }
                if (isOwner)
                {
                    // Health is clamped at zero so a negative health value cannot feed the power
                    // curve. Example: M 2, P 1, B 0 and 10 health give 20.
                    int h = XMath.Max(0, player.CurHealth);
                    score += (aiData.scorePerHealthM * XMath.Pow(h, aiData.scorePerHealthP) + aiData.scorePerHealthB);
                }
                else if( isOpponent )
                {
                    int h = XMath.Max(0, player.CurHealth);
                    score += (aiData.scorePerOppHealthM * XMath.Pow(h, aiData.scorePerOppHealthP) + aiData.scorePerOppHealthB);
                }
                float pscore = 0;
                pscore += evalScoreForMana( player );
                pscore += evalScoreForCardsInHand( player );
                pscore += evalScoreForPlayerModifiers( player );
                if (isOwner || isOpponent)
                {
                    pscore += evalScoreForLanes( player );
                }
                // Allies count with the owner. Any relation that is neither owner nor ally,
                // including opponents, has its material subtracted.
                score += isFriend ? pscore : -pscore;
            }
            return score;
        }

        /// <summary>
        /// Adds M*max^P+B for each of the mana types cast from indexes 0 through 6, so every type
        /// contributes its term, including the constant B, even when the player's maximum for it is
        /// zero.
        /// </summary>
        private float evalScoreForMana(SPlayer curp)
        {
            float score = 0;
            for (int i = 0; i < 7; i++)
            {
                int max = curp.GetMaxMana( (ManaType)i );
                score += (aiData.scorePerManaGemM * XMath.Pow( (int)max, aiData.scorePerManaGemP ) + aiData.scorePerManaGemB);
            }
            return score;
        }

        /// <summary>
        /// Known cards score their rating times the playable or unplayable multiplier times 0.2,
        /// depending on whether the player can pay for them now. Unknown or invalid cards use the
        /// average of the two multipliers times scorePerUnknownCard times 0.2. Example: multipliers
        /// 1.0 and 0.5 with unknown 2.0 give 0.75 * 2.0 * 0.2 = 0.3 per card.
        /// </summary>
        private float evalScoreForCardsInHand(SPlayer curp)
        {
            float score = 0;
            for (int c = 0; c < curp.HandCount; c++)
            {
                SCard card = curp.hand[c];

                CardData cdata = curp.hand[c].CardData;


                if (cdata != null && cdata != CardData.Invalid)
                {

                    // scale back the hand modifiers as a temporary hack while we still don't know what cards are in the draw deck.
                    if (curp.CanPayCastingCost( curp.hand[ c ] ) )
                    {
                        score += aiData.scorePerPlayableCard * aiData.GetRating(curp.hand[ c ].CardData) * 0.2f;
                    }
                    else
                        score += aiData.scorePerUnplayableCard * aiData.GetRating(curp.hand[ c ].CardData) * 0.2f;
                }
                else
                {
                    //treat as on average of a playable card and unplayable card.
                    score += (aiData.scorePerPlayableCard + aiData.scorePerUnplayableCard) / 2 * aiData.scorePerUnknownCard * 0.2f;
                }
            }
            return score;
        }

        /// <summary>
        /// Each slot may hold a chain of modifiers linked through SubEntity. The walk follows the
        /// chain until an entry is missing, is not a player modifier or has no card, and every card
        /// in it adds rating * scorePerCardInLane * 0.2.
        /// </summary>
        private float evalScoreForPlayerModifiers( SPlayer player )
        {
            float score = 0;
            if ( player.PlayerModifiers != null )
            {
                float mul = aiData.scorePerCardInLane;
                for ( int pm = 0; pm < player.PlayerModifiers.Length; pm++ )
                for ( SPlayerModifier modifier = player.PlayerModifiers[ pm ]; modifier != null && modifier.HasCard; modifier = modifier.SubEntity as SPlayerModifier )
                {
                    CardData card = modifier.CardData;
                    float s = mul * aiData.GetRating(card) * 0.2f;
                    score += s;
                }
            }
            return score;
        }

        /// <summary>
        /// Scores every lane of the player's team, not just the player's own lane range. A
        /// creature's rating is adjusted by health and attack above its printed values and by its
        /// energy, then floored at 0.5. Example: rating 2, health 5 against printed 3 with health
        /// buff 0.5, attack and energy unchanged, gives 3, so it adds mul * 3 * 0.2.
        /// </summary>
        private float evalScoreForLanes( SPlayer player )
        {
            float score = 0;
            float mul = aiData.scorePerCardInLane;
            STeam myteam = player.Team;
            for ( int l = 0; l < myteam.lanes.Count; l++ )
            {
                SCreature creature = myteam.lanes[ l ].creature;
                if ( SCard.IsValid( creature ) )
                {
                    float r = aiData.GetRating(creature.scard.CardData);
                    float addHealth = creature.CurHealth - creature.CardData.health;
                    float addAttack = creature.Attack - creature.CardData.attack;
                    r += addHealth * aiData.scorePerCreatureHealthBuff;
                    r += addAttack * aiData.scorePerCreatureAttackBuff;
                    r += creature.Energy * aiData.scorePerEnergy;
                    // The floor keeps a heavily debuffed creature worth a small positive amount
                    // instead of a negative one.
                    if (r < 0.5f)
                        r = 0.5f;   // have to do it this way because of asymmetry in comparisons.
                    score += mul * r * 0.2f;
                }
                SLaneEnchantment enchantment = myteam.lanes[ l ].enchantment;
                if ( SCard.IsValid( enchantment ) )
                {
                    float s = mul * aiData.GetRating(enchantment.scard.CardData) * 0.2f;
                    // When the lane also holds a creature object, a NoOccupy-style enchantment
                    // adds its raw AiQuant unscaled. Any other enchantment adds the scaled
                    // occupied-lane bonus.
                    if( creature != null )
                    {
                        if ( enchantment.scard.CardData.AiStyle == AiStyle.NoOccupy )
                        {
                            s += enchantment.scard.CardData.AiQuant;
                        }
                        else
                        {
                            s += mul * aiData.scorePerOccupiedEnchantment * 0.2f;
                        }
                    }
                    score += s;
                }
            }
            return score;
        }
    }
}
