/*
 * Sets up, starts, resumes and advances a card game held in an SGame. It also checks each player
 * action against the game phase and sends it to a handler for its type. SetupGame builds teams,
 * players, scenario and session scripts, then queues the creation of their scene objects;
 * BeginGame then starts each player, draws starting hands and opens the first turn through
 * BeginTurn. ApplyAction sets ActingPlayer and CurrentGameAction for the handler, runs the trigger
 * queue, ends the game when a player has died, and cancels the queued presentation on error;
 * ValidateAction runs it on a validation clone and returns a checksum. Visual work is queued as
 * lambdas through Presentation.Sequence; they capture values read at queue time and act later on
 * GameController.
 */
namespace BrisaTec.Ccg {
    using BrisaTec.Util;
    using BrisaTec;

    public partial class GameSimulator {
        /// <summary>
        /// Creates the scene-side player, team and lane objects when a presentation is active, or
        /// refills the card tracker on a reload without presentation. In presentation mode it
        /// returns early, so the reload branch only runs when IsActive is false.
        /// </summary>
        private static void initPlayersAndTeams(SGame sgame, DBID localController, Presentation presentation,
                                                bool resume) {
            if (presentation.IsActive) {
                var currentPlayer = sgame.CurrentPlayerIdx;
                var gameSetup = sgame.GameSetup;

                // PlayerInit is built from each SPlayer now. The queued lambda reads only these
                // objects and the captured currentPlayer and gameSetup, never sgame itself.
                var playerInit = new PlayerInit[sgame.players.Count];
                for (var i = 0; i < sgame.players.Count; i++) {
                    playerInit[i] = new PlayerInit(i, sgame.GetPlayer(i), localController);
                    // Each player's iid is blocked on every channel before the shared init
                    // sequence below is queued.
                    presentation.Block(playerInit[i].iid, PresentationChannel.All, 0.0f);
                }

                // IID.Invalid ties this init sequence to no single entity; all players are set up
                // in one lambda.
                presentation.Sequence(IID.Invalid, 0.0f, () =>
                {
                    foreach (var init in playerInit) {
                        var player = GameController.GetPlayer(init.playerIndex);
                        player.Init(gameSetup,
                                    init.iid,
                                    init.playerIndex,
                                    init.setupData,
                                    init.isAi,
                                    init.isLocal,
                                    init.playerModifierSlotStartIid,
                                    init.libraryIid,
                                    init.graveyardIid,
                                    init.curHealth,
                                    init.libraryCount);
                        // The player whose turn it is becomes the in-view player once its scene
                        // object is initialized.
                        if (init.playerIndex == currentPlayer) {
                            GameController.Instance.CurrentInViewPlayer = player;
                        }
                    }

                    // On resume the card tracker's libraries are not filled here.
                    if (!resume) {
                        foreach (var init in playerInit) {
                            GameController.Instance.CardTracker.InitLibrary(init.playerIndex, init.libraryCardList, init.deckCardList);
                        }
                    }
                });

                for (var i = 0; i < sgame.teams.Length; i++) {
                    // The for-loop variable is copied so each queued lambda keeps its own team
                    // index instead of sharing i.
                    var teamIndex = i;
                    // Lane iids are taken as consecutive from lane 0: lane l gets laneIidStart +
                    // l, so with a start of 40, lane 2 gets iid 42.
                    var laneIidStart = sgame.teams[i].lanes.GetLaneEntity(0).Iid;
                    var laneCount = sgame.teams[i].lanes.Count;
                    presentation.Sequence(IID.Invalid, 0.0f, () =>
                    {
                        // Each XDebug.Verify gate skips the rest of the setup when GameController,
                        // its team list, the team or its lanes are not ready.
                        if (XDebug.Verify(
                            GameController.IsInstantiated && GameController.Instance.Teams != null && teamIndex < GameController.Instance.Teams.Count)) {
                            var team = GameController.Instance.Teams[teamIndex];
                            if (XDebug.Verify(team != null)) {
                                team.Init(gameSetup, teamIndex, laneCount);
                                if (XDebug.Verify(team.Lanes != null)) {
                                    for (var l = 0; l < team.Lanes.Count; l++) {
                                        var laneIid = new IID(laneIidStart.value + (uint)l);
                                        var lane = team.Lanes.Get(l);
                                        if (XDebug.Verify(lane != null)) {
                                            // The default player for a lane is read from
                                            // GameController's SGame when the lambda runs, not
                                            // from the sgame passed in.
                                            var playerIndex = GameController.Instance.SGame.GetDefaultPlayerIndexFromTeamAndLaneIndex(team.TeamIndex, l);
                                            var isShared = team.IsSharedLane(l);
                                            lane.Init(team.TeamIndex, playerIndex, l, laneIid, isShared);
                                        }
                                    }
                                }
                            }
                        }
                    });
                }
                return;
            }

            // Without presentation, a game populated on reload fills the card tracker from each
            // player's current library and the deck in its setup data.
            if (sgame.IsPopulateOnReload) {
                for (var i = 0; i < sgame.players.Count; i++) {
                    var sPlayer = sgame.GetPlayer(i);
                    var setupData = sPlayer.SetupData;
                    var fullLibraryCardList = sPlayer.library.GetCardTrackerList();
                    var deckCardList = setupData.deck;
                    GameController.Instance.CardTracker.InitLibrary(i, fullLibraryCardList, deckCardList);
                }
            }
        }

        /// <summary>
        /// Queues the opening marquee on the Marquee channel after a fixed 3 second delay. Its
        /// length is 1 second when resuming. For a new game it is min(2, 1 + largest starting hand
        /// × initial draw interval): a hand of 5 at 0.15 s gives 1.75 s, and at 0.3 s it gives 2.5
        /// s, which is capped to 2.
        /// </summary>
        private static void presentPlayers(SGame sgame, Presentation presentation, bool resumeGame) {
            if (presentation.IsActive) {
                // The current player index is read now, so the marquee names the player who held
                // the turn when this was queued.
                var currentPlayerIdx = sgame.CurrentPlayerIdx;

                var drawTimeBetween = GlobalSingleton<GameDatabase>.Instance.uiData.TimeBetweenDrawsInitial;
                var displayDelay = 3.0f;
                var displayTime = resumeGame ? 1.0f : XMath.Min(2.0f, 1.0f + getMaxStartingHandSize(sgame) * drawTimeBetween);
                presentation.Sequence(Globals.GameIid, PresentationChannel.Marquee, displayDelay, displayTime,
                                      () =>
                                      {
                                          // The BetweenTurns modal state is set as the marquee
                                          // starts; the sequence below clears it.
                                          ModalStates.Instance.Set(ModalState.BetweenTurns);

                                          if (resumeGame) {
                                              GameController.Instance.DisplayBeginTurnMarquee(displayTime, currentPlayerIdx);
                                          } else {
                                              GameController.Instance.DisplayStartGameMarquee(displayTime, currentPlayerIdx);
                                          }
                                      });
                // The marquee's wait ends with it, also when the turn it opens began before it showed.
                presentation.Sequence(Globals.GameIid, PresentationChannel.Marquee, displayDelay + displayTime, () => ModalStates.Instance.Clear(ModalState.BetweenTurns));
            }
        }

        /// <summary>
        /// Rebuilds the session triggers of the game's script from each player's daily missions and
        /// active achievements. A ScenarioScript is created and attached to sgame only when one is
        /// needed and none exists yet. Existing session triggers are cleared first, so calling this
        /// again does not stack them.
        /// </summary>
        private static void setupSessionScript(SGame sgame) {
            var script = sgame.ScenarioScript;
            if (script != null) {
                script.ClearSessionTriggers();
            }
            foreach (var playerSetup in sgame.GameSetup.players) {
                if (playerSetup.DailyMissionCollection != null) {
                    foreach (var missionId in playerSetup.DailyMissionCollection) {
                        // Verify is evaluated first, so an unknown mission id is reported even
                        // when a script already exists. A script is created only for a mission
                        // found in DailyMissionDatabase.
                        if (XDebug.Verify(MTSingleton<DailyMissionDatabase>.Instance.Get(missionId) != null) && script == null) {
                            script = new ScenarioScript();
                            sgame.SetScenarioScript(script);
                        }
                        // InitializeScript runs for every mission id in the collection, whether or
                        // not the gate above created a script.
                        SDailyMissionState.InitializeScript(script, sgame.GameSetup, playerSetup, missionId);
                    }
                }

                if (playerSetup.ActiveAchievements != null) {
                    foreach (var achievementId in playerSetup.ActiveAchievements) {
                        // Any achievement id creates a script if none exists; there is no database
                        // check here.
                        if (script == null) {
                            script = new ScenarioScript();
                            sgame.SetScenarioScript(script);
                        }
                        AchievementSpec.InitializeScript(script, sgame.GameSetup, playerSetup, achievementId);
                    }
                }
            }
            // Session triggers are initialized once, after all players' missions and achievements
            // have been added.
            if (script != null) {
                script.InitializeSessionTriggers();
            }
        }


        /// <summary>
        /// Builds the game state for a new game, or keeps the loaded state on resume, then runs the
        /// scripts and queues the intro presentation. On a new game, player i is created from
        /// GameSetup.players[i], so player indices follow the setup order.
        /// </summary>
        public static void SetupGame(SGame sgame, DBID localController, bool resume) {
            if (!resume) {
                // not resuming, so we should init new game state
                if (sgame.GameSetup.Scenario != null) {
                    // The game's script is the result of Scenario.Clone(), not the GameSetup's own
                    // Scenario instance.
                    sgame.SetScenarioScript(sgame.GameSetup.Scenario.Clone());
                }

                // init teams and players
                for (var i = 0; i < sgame.teams.Length; i++) {
                    // Team slots are filled in place; the length of the teams array is fixed
                    // before this call.
                    sgame.teams[i] = new STeam(sgame, i);
                }
                for (var i = 0; i < sgame.GameSetup.players.Count; i++) {
                    var playerSetup = sgame.GameSetup.players[i];
                    var sPlayer = new SPlayer(sgame, i, playerSetup);
                    sPlayer.IsAi = playerSetup.isAi;
                    sgame.players.Add(sPlayer);
                }

                // Initiative is rolled only after all players exist.
                sgame.RollInitiative();
            }

            // run script "setup" function, if it's present
            if (sgame.ScenarioScript != null) {
                // The scenario script's setup runs on resume as well as on a new game.
                sgame.ScenarioScript.Initialize();
            }

            // Session setup comes after the scenario script is set, so missions and achievements
            // attach to that script before a new one would be created.
            setupSessionScript(sgame);

            // present the game intro animation and make gameobjects for players/teams
            using (var presentation = Presentation.Build(sgame, "GameSimulator.IntroGame")) {
                // The resume flag is passed on so the card tracker's libraries are only filled for
                // a new game.
                initPlayersAndTeams(sgame, localController, presentation, resume);
            }
        }


        /// <summary>
        /// Starts a freshly set up game inside one presentation. The marquee is queued first. Then
        /// each player is started and gets its BeginGame script event, triggers run, and starting
        /// hands are drawn. A game-wide BeginGame event follows, and the first turn opens with draw
        /// set to false.
        /// </summary>
        public static void BeginGame(SGame sgame) {
            using (var presentation = Presentation.Build(sgame, "GameSimulator.BeginGame")) {
                presentPlayers(sgame, presentation, false);

                // application of start gameobject script for effects and setting up triggers which persist for their turn.
                foreach (var player in sgame.players) {
                    // Start runs for every player before the queue is processed, so start effects
                    // from all players are in place before any triggers run.
                    player.Start(sgame, presentation);
                    ScenarioScript.FireEvent(GameScriptContext.BeginGame(sgame, player, presentation));
                }
                
                ProcessTriggerQueue(sgame, false);

                // hand/draw processing is after scripting, so any modifications to draw/hand size happens at once
                foreach (var player in sgame.players) {
                    // StartingHandSize is read after the triggers and scripts above, so any change
                    // they made to hand size applies here.
                    player.DrawCardsFromLibrary(sgame, player.StartingHandSize, null, IID.Invalid, 0.5f, true);
                }

                presentation.MergeChildren();
                // NullSEntity stands in for a player, so scripts get a game-wide BeginGame event
                // after the per-player ones.
                ScenarioScript.FireEvent(GameScriptContext.BeginGame(sgame, NullSEntity.Instance, presentation));

                // Draw Phase/Begin Turn
                BeginTurn(sgame, false);

                // all these triggers are held until here, so the first turn can get set up correctly first
                ProcessTriggerQueue(sgame, true);
            }
        }

        /// <summary>
        /// Rebuilds the scene for a loaded game and returns false, doing nothing else, when sgame
        /// is null or in an unexpected phase. The phase is accepted if it is Play or GameOver, or
        /// if a decision is pending. It returns true whether or not a presentation is shown.
        /// </summary>
        public static bool ResumeGame(SGame sgame) {
            if (!XDebug.Verify(sgame != null)) {
                return false;
            }
            if (!XDebug.Verify(sgame.GamePhase == GamePhaseT.Play || sgame.IsDecisionPending || sgame.GamePhase == GamePhaseT.GameOver, "Unexpected game state:{0}", sgame.GamePhase)) {
                return false;
            }
      
            // The effect invocation base is reset before any presentation work, and also when
            // IsPresentation is false.
            GamePerformer.ResetEffectInvocationBase(sgame);

            if (sgame.IsPresentation) {
                // A Presentation is constructed directly here instead of through
                // Presentation.Build.
                using (var presentation = new Presentation("GameSimulator.ResumeGame")) {
                    presentPlayers(sgame, presentation, true);

                    //init all cards before populating zones
                    foreach (var p in sgame.players) {
                        p.Present(sgame, presentation);
                    }
                    foreach (var t in sgame.teams) {
                        t.Present(sgame, presentation);
                    }
                    presentation.UpdateTimeToCurrent();
                    
                    // PostPresent runs for every player only after all players and teams are
                    // presented and presentation time is advanced.
                    foreach (var p in sgame.players) {
                        p.PostPresent(sgame, presentation);
                    }
                    
                    if (sgame.GamePhase == GamePhaseT.GameOver) {
                        // end game
                        presentation.UpdateTimeToCurrent();
                        presentation.Sequence(Globals.GameIid, 0.1f, () => ModalStates.Instance.Clear(ModalState.BetweenTurns));
                        // FindIndex yields -1 when no player is marked as winner, and that -1 is
                        // passed to OnEndGame.
                        var winnerIndex = sgame.players.FindIndex(p => p.IsWinner);
                        presentation.Sequence(IID.Invalid, 2.0f, () => {
                            // End-game handling is skipped if the GameEnd modal is already active.
                            // Results are marked as not expected only when none have been
                            // received.
                            if (!ModalStates.Instance.IsActive(ModalState.GameEnd)) {
                                if (!GameController.Instance.ReceivedGameResults) {
                                    GameController.Instance.DontExpectResults = true;
                                }
                                GameController.Instance.OnEndGame(winnerIndex);
                            }
                        });
                    } else {
                        // begin turn
                        GameController.Instance.OnBeginTurn();
                        presentation.UpdateTimeToCurrent();
                        // The delayed lambda is handed this Clone result instead of sgame, which
                        // can change before the lambda runs.
                        var presentationSGame = sgame.Clone(true, true);
                        presentation.Sequence(Globals.GameIid, 0.1f, () => {
                            ModalStates.Instance.Clear(ModalState.BetweenTurns);
                            GameController.Instance.OnBeginTurnPresentation(true, presentationSGame);
                        });
                        // The hard-end check runs after the begin-turn presentation is queued.
                        checkAndPresentHardEnd(sgame, presentation);
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Maps each action type to the phases in which it may be applied. Board actions and
        /// casting are allowed in Play and GameOver, while Burn is allowed only in Play. Each
        /// decision answer is allowed only in the phase that asks for it. Concede and Retry are
        /// allowed in any phase. For example, Burn in GameOver returns false while Attack in
        /// GameOver returns true.
        /// </summary>
        public static bool IsValidActionTypeInGamePhase(GameAction.Type actionType, GamePhaseT gamePhase) {
            switch (actionType) {
            case GameAction.Type.Attack:
            case GameAction.Type.Move:
            case GameAction.Type.SwapMove:
                return gamePhase == GamePhaseT.Play || gamePhase == GamePhaseT.GameOver;
            case GameAction.Type.Burn:
                return gamePhase == GamePhaseT.Play;
            case GameAction.Type.CastArtifact:
            case GameAction.Type.CastSpell:
            case GameAction.Type.Summon:
            case GameAction.Type.EnchantLane:
                return gamePhase == GamePhaseT.Play || gamePhase == GamePhaseT.GameOver;
            case GameAction.Type.ActivateAbility:
                return gamePhase == GamePhaseT.Play || gamePhase == GamePhaseT.GameOver;
            case GameAction.Type.DiscardEffect:
                return gamePhase == GamePhaseT.DiscardEffect;
            case GameAction.Type.Discard:
            case GameAction.Type.EndTurn:
                // Discard and EndTurn are allowed in every phase except GameOver and None.
                return gamePhase != GamePhaseT.GameOver && gamePhase != GamePhaseT.None;
            case GameAction.Type.DivinationChoice:
                return gamePhase == GamePhaseT.Divination || gamePhase == GamePhaseT.DivinationAndDraw;
            case GameAction.Type.ShuffleHandCardsIntoLibrary:
                return gamePhase == GamePhaseT.DrawCardAndShuffle;
            case GameAction.Type.ActivateTriggeredAbility:
                return gamePhase == GamePhaseT.ActivateTargetedAbility;
            case GameAction.Type.Pillage:
                return gamePhase == GamePhaseT.Pillage;
            case GameAction.Type.Concede:
            case GameAction.Type.Retry:
                return true;
            case GameAction.Type.ForceDecision:
                // ForceDecision is allowed in every phase that waits on a player choice, including
                // the out-of-turn play phase.
                return gamePhase == GamePhaseT.Divination || gamePhase == GamePhaseT.DivinationAndDraw ||
                       gamePhase == GamePhaseT.DrawCardAndShuffle || gamePhase == GamePhaseT.ActivateTargetedAbility || 
                       gamePhase == GamePhaseT.Pillage || gamePhase == GamePhaseT.DiscardEffect ||
                       gamePhase == GamePhaseT.PlayCardOutOfTurn;
            case GameAction.Type.NoActionOutOfTurn:
            case GameAction.Type.CastArtifactOutOfTurn:
            case GameAction.Type.CastSpellOutOfTurn:
            case GameAction.Type.SummonOutOfTurn:
            case GameAction.Type.EnchantLaneOutOfTurn:
                return gamePhase == GamePhaseT.PlayCardOutOfTurn;
           
            default:
                // An action type not listed goes through XDebug.Verify(false), which reports the
                // type and supplies the return value.
                return XDebug.Verify(false, $"Unhandled game action: {actionType}");
      }
        }

        /// <summary>
        /// Returns null on success or an error message. The actor, player and phase checks return
        /// before any state is touched. After those checks, ActingPlayer, CurrentGameAction and
        /// LastAction are set for the handler. ActingPlayer is restored before return, while the
        /// other two keep the new action.
        /// </summary>
        public static string ApplyAction(SGame sgame, int player, GameAction action, bool isLocalUIAction = false, ISEntity actor = null) {
            // common checks
            if (action.actor.type == ActionTarget.Type.None) {
                return string.Format("ApplyAction - invalid actor");
            }
            // An actor of type UntypedSource passes only for ActivateTriggeredAbility; any other
            // action type with it is rejected.
            if (action.actor.type == ActionTarget.Type.UntypedSource && action.type != GameAction.Type.ActivateTriggeredAbility) {
                // untyped actors can only be used to activate a triggered ability.
                return string.Format("ApplyAction - invalid actor");
            }
            if (player < 0 || player >= sgame.players.Count) {
                return string.Format("ApplyAction - invalid player");
            }

            var splayer = sgame.GetPlayer(player);

            if (!IsValidActionTypeInGamePhase(action.type, sgame.GamePhase)) {
                return string.Format("action {0} not allowed in game phase {1}.", action.type, sgame.GamePhase);
            }

            var oldActingPlayer = sgame.ActingPlayer;
            sgame.ActingPlayer = splayer.Index;
            sgame.CurrentGameAction = action;
            // A readable description is built only in presentation mode; otherwise LastAction is
            // an empty string.
            sgame.LastAction = sgame.IsPresentation? action.GetDesc(sgame): "";

            string errorMessage = null;
            using (var presentation = Presentation.Build(sgame, "")) {
                switch (action.type) {
                case GameAction.Type.Burn:
                    errorMessage = ApplyBurnAction(sgame, action, presentation, isLocalUIAction);
                    break;
                case GameAction.Type.CastArtifact:
                    errorMessage = ApplyCastArtifactAction(sgame, action, presentation, isLocalUIAction);
                    break;
                case GameAction.Type.CastSpell:
                    errorMessage = ApplyCastSpellAction(sgame, action, presentation, isLocalUIAction);
                    break;
                case GameAction.Type.ActivateAbility:
                    errorMessage = ApplyActivateAbilityAction(sgame, action, presentation, isLocalUIAction);
                    break;
                case GameAction.Type.ActivateTriggeredAbility:
                    errorMessage = ApplyActivateTriggeredAbilityAction(sgame, action, presentation, isLocalUIAction, actor);
                    break;
                case GameAction.Type.Summon:
                    errorMessage = ApplySummonAction(sgame, action, presentation, isLocalUIAction);
                    break;
                case GameAction.Type.EnchantLane:
                    errorMessage = ApplyEnchantLaneAction(sgame, action, presentation, isLocalUIAction);
                    break;
                case GameAction.Type.Attack:
                    errorMessage = ApplyAttackAction(sgame, action, presentation, isLocalUIAction);
                    break;
                case GameAction.Type.Move:
                    errorMessage = ApplyMoveAction(sgame, action, presentation, isLocalUIAction);
                    break;
                case GameAction.Type.SwapMove:
                    errorMessage = ApplySwapMoveAction(sgame, action, presentation, isLocalUIAction);
                    break;
                case GameAction.Type.DivinationChoice:
                    errorMessage = DivinationEffect.ApplyDivinationChoiceAction(sgame, action, presentation, isLocalUIAction);
                    break;
                case GameAction.Type.ShuffleHandCardsIntoLibrary:
                    errorMessage = DrawCardAndShuffleEffect.ApplyShuffleHandCardsIntoLibraryAction(sgame, action, presentation, isLocalUIAction);
                    break;
                case GameAction.Type.Discard:
                    errorMessage = ApplyDiscard(sgame, action, presentation, isLocalUIAction);
                    break;
                case GameAction.Type.DiscardEffect:
                    errorMessage = DiscardEffect.ApplyDiscardEffectAction(sgame, action, presentation, isLocalUIAction);
                    break;
                case GameAction.Type.Pillage:
                    errorMessage = PillageEffect.ApplyPillageAction(sgame, action, presentation, isLocalUIAction);
                    break;
                case GameAction.Type.EndTurn:
                    // EndTurn runs with no acting player; the old value is still restored after
                    // the switch.
                    sgame.ActingPlayer = -1;
                    errorMessage = ApplyEndTurnAction(sgame, action, presentation, isLocalUIAction);
                    break;
                case GameAction.Type.Concede:
                    errorMessage = ApplyConcedeAction(sgame, action, presentation, isLocalUIAction);
                    break;
                case GameAction.Type.Retry:
                    errorMessage = ApplyRetryAction(sgame, action, presentation, isLocalUIAction);
                    break;
                case GameAction.Type.ForceDecision:
                    errorMessage = ApplyForceDecision(sgame, action, presentation, isLocalUIAction);
                    break;                    
                case GameAction.Type.NoActionOutOfTurn:
                case GameAction.Type.CastArtifactOutOfTurn:
                case GameAction.Type.CastSpellOutOfTurn:
                case GameAction.Type.SummonOutOfTurn:
                case GameAction.Type.EnchantLaneOutOfTurn:
                    // All five out-of-turn types share one handler, which tells them apart by
                    // action type.
                    errorMessage = PlayCardOutOfTurnEffect.ApplyAction(sgame, action, presentation, isLocalUIAction);
                    break;
                default:
                    errorMessage = "invalid game action type";
                    break;
                }
            
                if (errorMessage == null) {
                    // Triggers run only after a successful handler, and a trigger error counts as
                    // an action error, so it also cancels the presentation.
                    errorMessage = ProcessTriggerQueue(sgame, true);
                }

                // The death check runs after the triggers, so a death caused by a trigger of the
                // action also ends the game.
                if (errorMessage == null) {
                    // Victim of attack cannot pillage if dead.
                    // Move here in case trigger from attack killed the target.
                    if (!sgame.AreAllPlayersAlive()) {
                        EndGame(sgame, isLocalUIAction);
                    }
                } else {
                    // discard all the presentation events since the action was invalid
                    presentation.Cancel();
                }

                // The saved acting player is restored on both the success path and the error path.
                sgame.ActingPlayer = oldActingPlayer;
            }
            return errorMessage;
        }

        /// <summary>
        /// Applies the action to a validation clone instead of sgame. validatedSGame is set on
        /// every path and is null when the first clone fails. postchecksum is 0 whenever a message
        /// is returned.
        /// </summary>
        public static string ValidateAction(SGame sgame, int player, GameAction action, out SGame validatedSGame, out uint postchecksum) {
            validatedSGame = sgame.CloneForValidation();
            if (validatedSGame == null) {
                postchecksum = 0;
                return "ValidateAction(): Error cloning game prior to ApplyAction().";
            }
            validatedSGame.IsValidateAction = true;
            // The reset is applied to the original sgame, not to the clone the action runs on.
            GamePerformer.ResetEffectInvocationBase(sgame);
            // isLocalUIAction is false, so validation runs as a non-local action.
            var message = ApplyAction(validatedSGame, player, action, false);
            if (message != null) {
                postchecksum = 0;
                return message;
            }

            // The result of this Clone is only checked for null and then dropped; the checksum
            // below is taken from validatedSGame.
            if (validatedSGame.Clone(true) == null) {
                postchecksum = 0;
                return "ValidateAction(): Error cloning game post ApplyAction().";
            }
            postchecksum = validatedSGame.Checksum();
            return null;
        }

        /// <summary>
        /// Copies each key and value of the action's value store into the context's store,
        /// overwriting keys that are already present. When the action's store is empty,
        /// GetOrCreateValueStore is never called, so no store is created on the context.
        /// </summary>
        private static void CopyActionValueStoreToContext(GameAction action, ref SActivationContext context) {
            foreach (var kvPair in action.EnumerateValueStore()) {
                context.GetOrCreateValueStore()[kvPair.Key] = kvPair.Value;
            }
        }

        /// <summary>
        /// This switches the game to the play phase, calls BeginPlayPhase for the turn owner first
        /// and then for the other players, followed by the teams. It returns an error and changes
        /// nothing when the phase is not None, Play or EndTurn.
        /// </summary>
        public static string BeginTurn(SGame sgame, bool draw) {
            using (var presentation = Presentation.Build(sgame, "BeginTurn")) {
                // draw phase director event
                if (sgame.IsPresentation) {
                    // Presentation time is moved 0.25 s forward before the marquee, which then
                    // starts with no further delay and lasts 2 s.
                    const float displayDelay = 0.25f;
                    const float displayTime = 2.0f;
                    presentation.UpdateTimeToCurrent(displayDelay);
                    var currentPlayer = sgame.CurrentPlayerIdx;
                    presentation.Sequence(Globals.GameIid, PresentationChannel.Marquee, 0.0f, displayTime,
                                          () =>
                                          {
                                              GameController.Instance.CurrentInViewPlayer = GameController.GetPlayer(currentPlayer);
                                              // On turn 0 no begin-turn marquee is shown; only the
                                              // in-view player is switched.
                                              if (sgame.turn > 0) {
                                                  GameController.Instance.DisplayBeginTurnMarquee(displayTime, currentPlayer);
                                              }
                                          });
                }
      

                if (sgame.GamePhase != GamePhaseT.None && sgame.GamePhase != GamePhaseT.Play && sgame.GamePhase != GamePhaseT.EndTurn) {
                    return "Unexpected game phase";
                }
                sgame.GamePhase = GamePhaseT.Play;

                // No player is acting while the phase hooks run.
                sgame.ActingPlayer = -1;
                                
                // begin for turn owner
                for (var i = 0; i < sgame.players.Count; i++) {
                    var sPlayer = sgame.players[i];
                    if (sPlayer.IsCurrentTurn) {
                        sPlayer.BeginPlayPhase(sgame, true, draw);
                    }
                }

                // begin for others
                for (var i = 0; i < sgame.players.Count; i++) {
                    var sPlayer = sgame.players[i];
                    if (!sPlayer.IsCurrentTurn) {
                        sPlayer.BeginPlayPhase(sgame, false, draw);
                    }
                }

                // begin teams
                var current = sgame.CurrentTeam;
                // The team step uses exactly two slots: with current 0 the other team is 1, and
                // with current 1 it is 0.
                sgame.teams[current].BeginPlayPhase(sgame, true);
                sgame.teams[1 - current].BeginPlayPhase(sgame, false);

                // Triggers from the phase hooks are resolved before Blight, and Blight's own
                // triggers are resolved right after it.
                ProcessTriggerQueue(sgame, false);
                
                // Only the team whose turn it is is blighted.
                sgame.teams[current].Blight(sgame);

                ProcessTriggerQueue(sgame, false);
                
                if (sgame.IsPresentation) {
                    GameController.Instance.OnBeginTurn();
                    // The predicate is false only for the game iid on the Marquee or Emote
                    // channel, so those two are treated apart from every other channel when time
                    // is advanced.
                    presentation.UpdateTimeToCurrent((iid, ch) => iid != Globals.GameIid || (ch != PresentationChannel.Marquee && ch != PresentationChannel.Emote));
                    // The delayed lambda gets this Clone result instead of sgame, which later
                    // actions may change.
                    var presentationSGame = sgame.Clone(true, true);
                    presentation.Sequence(Globals.GameIid, PresentationChannel.None, 0.0f, () => {
                        ModalStates.Instance.Clear(ModalState.BetweenTurns);
                        GameController.Instance.OnBeginTurnPresentation(false, presentationSGame);
                    });
                }

                // call script functions for sessions during 'beginTurn'
                for (var i = 0; i < sgame.players.Count; i++) {
                    var sPlayer = sgame.players[i];
                    if (sPlayer.IsCurrentTurn) {
                        // The BeginTurn script event fires only for the player whose turn it is,
                        // after the triggers above.
                        ScenarioScript.FireEvent(GameScriptContext.BeginTurn(sgame, sPlayer, presentation));
                    }
                }
            }

            
            return null;
        }

        /// <summary>
        /// Closes the current play phase and returns an error without changes unless the phase is
        /// Play or EndTurn. Players end their phase turn-owner first, then the rest, then the
        /// current team and the other team. Queued triggers run after that, and the script EndTurn
        /// event fires for the turn owner. GamePhase itself is not changed here.
        /// </summary>
        public static string EndTurn(SGame sgame, Presentation presentation, bool isLocalUIAction) {
            if (sgame.GamePhase != GamePhaseT.Play && sgame.GamePhase != GamePhaseT.EndTurn) {
                return "Unexpected game phase";
            }

            if (presentation.IsActive) {
                presentation.DebugDesc = "ApplyEndTurnAction";
                presentation.UpdateTimeToCurrent();
      
                // The empty 0.1 s sequence on all channels of the game iid adds a short pause
                // before the end-of-turn effects play.
                presentation.Sequence(Globals.GameIid, PresentationChannel.All, 0.0f, 0.1f,
                                      () =>
                                      {
                                      });
            }

            sgame.ActingPlayer = -1;

            // end for turn owner
            for (var i = 0; i < sgame.players.Count; i++) {
                var splayer = sgame.players[i];
                if (splayer.IsCurrentTurn) {
                    splayer.EndPlayPhase(sgame, true);
                }
            }

            // end for others
            for (var i = 0; i < sgame.players.Count; i++) {
                var splayer = sgame.players[i];
                if (!splayer.IsCurrentTurn) {
                    splayer.EndPlayPhase(sgame, false);
                }
            }
            
            // end teams
            var current = sgame.CurrentTeam;
            sgame.teams[current].EndPlayPhase(sgame, true);
            // As in BeginTurn, the other team is slot 1 - current, which uses exactly two teams.
            sgame.teams[1 - current].EndPlayPhase(sgame, false);

            // run any triggers that should fire at this point.
            ProcessTriggerQueue(sgame, false);

            // call script functions for sessions during 'endTurn'
            for (var i = 0; i < sgame.players.Count; i++) {
                var sPlayer = sgame.players[i];
                if (sPlayer.IsCurrentTurn) {
                    ScenarioScript.FireEvent(GameScriptContext.EndTurn(sgame, sPlayer, presentation));
                }
            }
            return null;
        }

        /// <summary>
        /// Checks a burn in a fixed order and returns the first failure. The order is: acting
        /// player on turn, burn allowed for that player, actor resolves to a card, card in hand,
        /// mana rack has room for the card's burn type, card burnable, and burn gem available. Only
        /// after every check passes does it burn the card and drop any pending end-turn ready
        /// state.
        /// </summary>
        private static string ApplyBurnAction(SGame sgame, GameAction action, Presentation presentation, bool isLocalUIAction) {
            var actingPlayer = GetActingPlayerAndCheckTurn(sgame, action);
            if (actingPlayer == null) {
                return "invalid Burn action: invalid acting player";
            }

            if (!actingPlayer.IsBurnActionAvailable) {
                return "invalid Burn action: current player may not burn";
            }

            var card = GetTargetCard(actingPlayer, action.actor, true);
            if (card == null) {
                return "invalid Burn action: invalid card";
            }

            // burn only works on cards in hand
            var cardIdx = actingPlayer.GetIndexInHand(card);
            // A negative hand index means the card was found but is not in hand; this case is also
            // logged with the game id.
            if (cardIdx < 0) {
                XDebug.Log("Error: invalid Burn action: card [{0}] is not in hand. GameId={1}", card.Name, sgame.GameId);
                return "invalid Burn action: card is not in hand";
            }

            // check if resulting mana gem count exceeds max gem capacity of mana rack
            if (!actingPlayer.CanAddManaGemOfType(card.CardData.burn)) {
                return "invalid Burn action: cannot add mana gem of type";
            }

            if (!card.IsBurnable) {
                return "invalid Burn action: unburnable";
            }

            if (card.BurnState != BurnState.Available) {
                return "invalid Burn action: missing burn gem";
            }

            actingPlayer.Burn(sgame, card, presentation, isLocalUIAction);
            cancelSoftEndTurn(sgame, actingPlayer, presentation);
            return null;
        }

        /// <summary>
        /// Taking an action after marking end turn Ready sets the stage back to None. In
        /// presentation mode it also queues the UI cancel on the player's iid. Stages other than
        /// Ready are left unchanged.
        /// </summary>
        private static void cancelSoftEndTurn(SGame sgame, SPlayer splayer, Presentation presentation) {
            if (splayer.EndTurnStage == EndTurnStage.Ready) {
                splayer.EndTurnStage = EndTurnStage.None;
                if (presentation.IsActive) {
                    var playerIndex = splayer.Index;
                    presentation.Sequence(splayer.Iid, PresentationChannel.None, 0.0f, 0.0f,
                    () => {
                        // The player index is captured instead of splayer, and the scene player is
                        // looked up when the lambda runs.
                        var player = GameController.GetPlayer(playerIndex);
                        if (XDebug.Verify(player != null)) {
                            XDebug.Verify(player.CancelEndTurnReady());
                        }
                    });
                }
            }
        }

        /// <summary>
        /// The in-turn cast checks that the acting player holds the turn, then hands off to the
        /// logic it shares with the out-of-turn cast.
        /// </summary>
        private static string ApplyCastArtifactAction(SGame sgame, GameAction action, Presentation presentation, bool isLocalUIAction) {
            var actingPlayer = GetActingPlayerAndCheckTurn(sgame, action);
            if (actingPlayer == null) {
                return "invalid CastArtifact action: invalid acting player";
            }
            return ApplyCastArtifactCommon(sgame, actingPlayer, action, presentation, isLocalUIAction);
        }

        /// <summary>
        /// The out-of-turn cast receives the player from its caller, makes no turn check and only
        /// rejects null.
        /// </summary>
        public static string ApplyCastArtifactOutOfTurn(SGame sgame, SPlayer splayer, GameAction action, Presentation presentation, bool isLocalUIAction) {
            if (splayer == null) {
                return "invalid CastArtifactOutOfTurn action: invalid acting player";
            }
            return ApplyCastArtifactCommon(sgame, splayer, action, presentation, isLocalUIAction);
        }
    }
}
