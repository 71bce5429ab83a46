/*
 * Runs each game action for the client and keeps the on-screen game in step with the simulated
 * game state. Perform checks an action against the synchronized state. It then either applies the
 * action to a copy, compares checksums, records it in History and hands the new state to
 * GameController, or it only sends the action to the server. A token returned by a send maps to an
 * optional failure callback; handleClientServerGameError runs that callback when the server
 * rejects the action and then undoes the optimistic UI. GameError otherwise only logs client and
 * server states side by side. Update runs every frame: it advances the presentation queue, checks
 * the presentation against the simulation once animations settle after an action, and sends a
 * thinking emote when the local player idles.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using System.Text;
using UnityEngine;
using BrisaTec;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
	/// <summary>
	/// One performer is reachable through Instance; each new construction replaces the previous one
	/// there.
	/// </summary>
	[Serializable]
	public class GamePerformer
	{
		/// <summary>
		/// Set only by the constructor, so the most recently built performer wins; static helpers
		/// such as ResetEffectInvocationBase do nothing until one exists.
		/// </summary>
		public static GamePerformer Instance { get; private set; }
		public static bool IsInstantiated => Instance != null;

		/// <summary>
		/// Raised by Perform for every action that passes validation and cleared by Update only
		/// when all creatures are idle and the queue is empty, so the presentation check waits for
		/// animations to finish.
		/// </summary>
		private bool needsValidatePresentation;
		private readonly PresentationQueue presentationQueue = new PresentationQueue();
		/// <summary>
		/// Start of the current idle period. Update compares it against IdleEmoteTimeout and resets
		/// it when the presentation settles and after each emote.
		/// </summary>
		private DateTime idleTimestampBegin = DateTime.UtcNow;
		/// <summary>
		/// The last thinking emote sent, which is excluded from the next weighted pick so the same
		/// line is not chosen twice in a row; it is -1 before any emote.
		/// </summary>
		private int idleEmoteIndexLast = -1;
		/// <summary>
		/// Holds callbacks keyed by the token from SendGameAction, stored only for a nonzero token
		/// and a non-null onFail. Dictionary.Add throws if the same token is stored twice. Entries
		/// leave through ClearOnFailAction or when a client-server error for that token arrives.
		/// </summary>
		private Dictionary<ulong, Action<string>> onFailActions = new Dictionary<ulong, Action<string>>();

		/// <summary>
		/// Set together with EffectInvocationResults by ResetEffectInvocationBase, from the given
		/// game's EffectInvocationId or 0.
		/// </summary>
		public int EffectInvocationBase;
		public readonly List<ActivationResult> EffectInvocationResults = new List<ActivationResult>();

		public GamePerformer()
		{
			Instance = this;
		}

		/// <summary>
		/// A send happens only for a local, non-replay action while in game and not in
		/// TrueClientServer mode; otherwise the token stays 0. The action is always added to
		/// History with the pre-action state. One end-turn entry is then added per turn crossed:
		/// for example, pre Turn 4 and post Turn 6 add turns 4 and 5, and the same turn adds none.
		/// </summary>
		public ulong TransmitAndRecordAction(bool isReplay, Player player, GameAction gameAction, uint prechecksum, uint postchecksum, SGame preSGame, SGame postSGame, int movesConsidered = 0)
		{
			ulong token = 0;
			if (player.IsLocal && !isReplay && !GlobalSingleton<ClientController>.Instance.TrueClientServer && GlobalSingleton<ClientController>.Instance.IsInGame) {
				// Read before History.Add below, so the index sent is the count of actions
				// recorded before this one.
				int gameActionIndex = SceneSingleton<GameController>.Instance.History.GameActionCount;
				token = GlobalSingleton<ClientController>.Instance.SendGameAction(gameActionIndex, player.Index, gameAction, prechecksum, postchecksum, movesConsidered);
			}
			SceneSingleton<GameController>.Instance.History.Add(token, player.AccountId, gameAction, prechecksum, postchecksum, preSGame, movesConsidered);
			
			// Save end turn states
			for (int i = preSGame.Turn; i < postSGame.Turn; ++i) {
				SceneSingleton<GameController>.Instance.History.AddEndTurn(i);
			}
			
			return token;
		}
		
		/// <summary>
		/// Dry run against SynchedSGame that discards the trial state. Perform treats a null result
		/// from GameSimulator.ValidateAction as success. A null player returns "null player"
		/// instead.
		/// </summary>
		public string ValidateAction(Player player, GameAction gameAction)
		{
			if (XDebug.Verify(player != null)) {
				SGame beforeSGame = SceneSingleton<GameController>.Instance.SynchedSGame;
				SGame trialSGame = null;
				uint trialChecksum;
				return GameSimulator.ValidateAction(beforeSGame, player.Index, gameAction, out trialSGame, out trialChecksum);
			}
			return "null player";
		}

		/// <summary>
		/// Logs the error and calls the callback synchronously. It returns the same string so
		/// callers can fail in a single return statement.
		/// </summary>
		private string performFail(string error, Action<string> onFail)
		{
			XDebug.LogWarning(error);
			if (onFail != null) onFail(error);
			return error;
		}

		/// <summary>
		/// Dictionary.Remove on a token that is not stored just returns false, so calling this
		/// twice is harmless.
		/// </summary>
		public void ClearOnFailAction(ulong token)
		{
			onFailActions.Remove(token);
		}

		/// <summary>
		/// Returns null when the action was applied or handed to the server, and an error string
		/// otherwise. onFail runs at once for local failures. For a sent action, it runs later
		/// through handleClientServerGameError if the server rejects it. Steps run in this order:
		/// validate, check the pre-checksum, then apply or forward.
		/// </summary>
		public string Perform(Player player, GameAction gameAction, bool isLocalAction = true, bool isLocalUIAction = true, uint expectedPreChecksum = 0, uint expectedPostChecksum = 0, bool isReplay = false, int movesConsidered = 0, Action<string> onFail = null)
		{
			if (!XDebug.Verify(player != null)) {
				return performFail("Argument null: player", onFail);
			}

			SGame beforeSGame = SceneSingleton<GameController>.Instance.SynchedSGame;
			SGame trialSGame = null;
			uint trialChecksum;
			// trialChecksum is kept for two uses: the applied state must match it, and the forward
			// path sends it as the expected post-checksum.
			string error = GameSimulator.ValidateAction(beforeSGame, player.Index, gameAction, out trialSGame, out trialChecksum);
			if (error != null) {
				return performFail(string.Format("GamePerformer.Perform action {0} validate failed: {1}", gameAction, error), onFail);
			}
			
			// Taken from the pre-action state because Metrics.PerformAction below is given the
			// state before the action.
			SPlayer sPlayer = beforeSGame.GetPlayer(player.Index);
			
			// Raised before the checksum checks, so even an action rejected below still triggers a
			// presentation check.
			needsValidatePresentation = true;
			uint preChecksum = beforeSGame.Checksum();
			// Only remote actions with a nonzero expected checksum are compared; local actions and
			// an expected 0 pass. On a mismatch the client reports the error to the server, except
			// during a replay.
			if (!XDebug.Verify(isLocalAction || expectedPreChecksum == 0 || preChecksum == expectedPreChecksum,
				"Prechecksum mismatch. GameId:{0}  Player:{1}  Action:{2}  PreChecksum:{3}  Expected:{4}",
				beforeSGame.GameId, player, gameAction, preChecksum, expectedPreChecksum)) {
				if (!SceneSingleton<GameController>.Instance.IsReplay) GlobalSingleton<ClientController>.Instance.Send(new GameErrorMessage_ClFe(0, beforeSGame.GameId, SceneSingleton<GameController>.Instance.History.GameActionCount, preChecksum, 0, GlobalSingleton<ClientController>.Instance.GameSyncCounter));
				return performFail("Checksum mismatch", onFail);
			}
			
			// Applies locally for remote actions, replays, or when not in TrueClientServer mode.
			// Otherwise the local action goes to the server only, and no new state is set here.
			if (isLocalAction == false || isReplay || GlobalSingleton<ClientController>.Instance.TrueClientServer == false) {
				// ApplyAction works on the clone, and beforeSGame is passed on as the pre-action
				// state for History and Metrics.
				SGame postSGame = beforeSGame.Clone();
				error = GameSimulator.ApplyAction(postSGame, player.Index, gameAction, isLocalUIAction);
				if (!XDebug.Verify(error == null)) {
					return performFail(string.Format("GamePerformer.Perform action {0} ApplyAction failed: {1}", gameAction, error), onFail);
				}
				uint postChecksum = postSGame.Checksum();
				// Validation and application must reach the same checksum. On a mismatch, both
				// states are printed without checksum flags, the validation state only when it
				// exists, and the shared builder is cleared between the two dumps.
				if (!XDebug.Verify(postChecksum == trialChecksum)) {
					StringBuilder sb = new StringBuilder();
					if (trialSGame != null) {
						sb.Append("Validation Game:");
						trialSGame.Print(sb, checksumFlags: ChecksumFlags.None);
						XDebug.LogWarning(sb.ToString());
					}
					sb.Clear();
					sb.Append("Applied Game:");
					postSGame.Print(sb, checksumFlags: ChecksumFlags.None);
					XDebug.LogWarning(sb.ToString());
					return performFail("Validate checksum didn't match Apply checksum", onFail);
				}
				// Same rule as the pre-checksum check, applied to the state produced by the
				// action.
				if (!XDebug.Verify(isLocalAction || expectedPostChecksum == 0 || postChecksum == expectedPostChecksum,
					"Postchecksum mismatch. GameId:{0}  Player:{1}  Action:{2}  PreChecksum:{3}  Expected:{4}",
					beforeSGame.GameId, player, gameAction, postChecksum, expectedPostChecksum)) {
					GlobalSingleton<ClientController>.Instance.Send(new GameErrorMessage_ClFe(0, beforeSGame.GameId, SceneSingleton<GameController>.Instance.History.GameActionCount, preChecksum, postChecksum, GlobalSingleton<ClientController>.Instance.GameSyncCounter));
					return performFail("Checksum mismatch", onFail);
				}
				XDebug.Log("GamePerformer.Perform: {0}, Index={1}, Action={2}, PreChecksum={3}, PostChecksum={4}, isLocalAction={5}, MovesConsidered={6}", player, SceneSingleton<GameController>.Instance.History.GameActionCount, gameAction, preChecksum, postChecksum, isLocalAction, movesConsidered);
				SceneSingleton<GameController>.Instance.Metrics.PerformAction(beforeSGame, sPlayer, gameAction);
				// History is recorded before SetNextGameState. The token is nonzero only when this
				// call actually sent the action.
				var token = TransmitAndRecordAction(isReplay, player, gameAction, preChecksum, postChecksum, beforeSGame, postSGame, movesConsidered);
				// Remote players' actions are never sent from here, so no callback is stored for
				// them.
				if (token != 0 && onFail != null) {
					onFailActions.Add(token, onFail);
				}
				
				// Order: the new state becomes next, then visual history, then GameController's
				// apply hook, and finally the acting player's AI, which sees postSGame.
				SceneSingleton<GameController>.Instance.SetNextGameState(postSGame);
				SceneSingleton<GameController>.Instance.AddVisualHistory(player.AccountId, gameAction);
				SceneSingleton<GameController>.Instance.OnApplyAction();
				if (player.AI != null) {
					player.AI.OnPerformedAction(gameAction, postSGame);
				}
				// When a replay reaches game over, GameController is told not to wait for results.
				if (postSGame.IsGameOver && isReplay) SceneSingleton<GameController>.Instance.DontExpectResults = true;
			} else {  //Need to send the game action to the server to perform on the server
				// When not in game, the action is dropped, Perform still returns null, and onFail
				// is never called.
				if (GlobalSingleton<ClientController>.Instance.IsInGame) {
					var gameActionIndex = SceneSingleton<GameController>.Instance.History.GameActionCount;
					// The trial checksum from validation goes out as the expected post-checksum.
					var token = GlobalSingleton<ClientController>.Instance.SendGameAction(gameActionIndex, player.Index, gameAction, preChecksum, trialChecksum, movesConsidered);
					if (token != 0 && onFail != null) {
						onFailActions.Add(token, onFail);
					}
				}
			}
			return null;
		}

		/// <summary>
		/// Does nothing without a valid game. During replays it performs only events marked
		/// CanPerformDuringReplay. A local event is sent to the server only while live and in game.
		/// SPerform runs on the synchronized state and decides whether the presentation-side
		/// Perform follows.
		/// </summary>
		public void Perform(IGameEvent gameEvent, bool isLocalEvent)
		{
			if (!XDebug.Verify(GameController.IsGameValid) || !XDebug.Verify(gameEvent != null)) return;
			if (!SceneSingleton<GameController>.Instance.IsLive && !gameEvent.CanPerformDuringReplay) return;
			
			if (isLocalEvent) {
				if (SceneSingleton<GameController>.Instance.IsLive && GlobalSingleton<ClientController>.Instance.IsInGame) {
					GlobalSingleton<ClientController>.Instance.SendGameEvent(gameEvent);
				}
			}

			if (gameEvent.SPerform(SceneSingleton<GameController>.Instance.SynchedSGame, ClientController.ServerPlayer, SceneSingleton<GameController>.Instance.History, SceneSingleton<GameController>.Instance.IsLive, isLocalEvent)) {
				gameEvent.Perform();
			}
		}
		
		/// <summary>
		/// Handles an error reported by the server. With no game record in TrueClientServer mode,
		/// it goes to handleClientServerGameError to run the callback and undo the UI. Otherwise it
		/// only logs: the error prefix picks which client state from History to dump next to the
		/// server's GameState, and no game state is changed.
		/// </summary>
		public void GameError(ulong token, string error, int index, int player, GameAction action, uint preChecksum, uint postChecksum, GameRecord gameRecord, int cindex = -1, SGame cgame = null)
		{
			if (!XDebug.Verify(error != null)) return;

			if (!SceneSingleton<GameController>.IsInstantiated) return;
			
			if (gameRecord == null && GlobalSingleton<ClientController>.Instance.TrueClientServer) {
				handleClientServerGameError(token, error, index, player, action, preChecksum, postChecksum);
				return;
			}

			if (!XDebug.Verify(gameRecord != null)) return;
			var sgame = gameRecord.GameState;
			if (!XDebug.Verify(sgame != null)) return;
			
			XDebug.LogWarning(error);
			
			if (error.StartsWith("Prechecksum mismatch")) {
				XDebug.Log("Prechecksum mismatch (preChecksum={0:x}; postChecksum={1:x}", preChecksum, postChecksum);
				// At index 0 with empty History there is no recorded entry yet, so the current
				// SGame is dumped instead.
				if (index == 0 && SceneSingleton<GameController>.Instance.History.GameActionCount == 0) {
					SGame cgs = SceneSingleton<GameController>.Instance.SGame;
					if (XDebug.Verify(sgame != null && cgs != null)) {
						cgs.DebugLog("Client game state");
						sgame.DebugLog("Server game state");
					}
				} else if (XDebug.Verify(index >= 0 && SceneSingleton<GameController>.Instance.History.GameActionCount > index)) {
					var ga = SceneSingleton<GameController>.Instance.History.GameAction(index);
					if (XDebug.Verify(ga != null && ga.SGame != null && sgame != null)) {
						ga.SGame.DebugLog("Client game state");
						sgame.DebugLog("Server game state");
						
						StringBuilder sb = new StringBuilder();
						ga.SGame.Print(sb);
						ClientController.LogToServer(LogLevel.Warning, "Prechecksum mismatch pregamestate gameId={0} index={1} count={2}\n==============================================================\n{3}", ga.SGame.GameId, index, SceneSingleton<GameController>.Instance.History.GameActionCount, sb.ToString());
						
						SGame cgs = SceneSingleton<GameController>.Instance.SGame;
						if (XDebug.Verify(cgs != null)) {
							sb.Clear();
							cgs.Print(sb);
							ClientController.LogToServer(LogLevel.Warning, "Prechecksum mismatch local client game state gameId={0}\n==============================================================\n{1}", cgs.GameId, sb.ToString());
						}
					}
				} else {
					var ga = SceneSingleton<GameController>.Instance.History.GameAction(SceneSingleton<GameController>.Instance.History.GameActionCount - 1);
					if (XDebug.Verify(ga != null && ga.SGame != null && sgame != null)) {
						ga.SGame.DebugLog("Client game state for index " + (SceneSingleton<GameController>.Instance.History.GameActionCount - 1));
						sgame.DebugLog("Server game state for index " + index);
					}
				}
			} else if (error.StartsWith("Postchecksum mismatch.")) {
				XDebug.Log("Postchecksum mismatch (preChecksum={0:x}; postChecksum={1:x}", preChecksum, postChecksum);
				// Dumps the entry at the failing index locally and to the server, and the current
				// client state as well.
				if (XDebug.Verify(index >= 0 && SceneSingleton<GameController>.Instance.History.GameActionCount > index)) {
					var ga = SceneSingleton<GameController>.Instance.History.GameAction(index);
					if (XDebug.Verify(ga != null && ga.SGame != null && sgame != null)) {
						ga.SGame.DebugLog("Client game state");
						sgame.DebugLog("Server game state");
						
						StringBuilder sb = new StringBuilder();
						ga.SGame.Print(sb);
						ClientController.LogToServer(LogLevel.Warning, "Postchecksum mismatch pregamestate gameId={0} index={1} count={2}\n==============================================================\n{3}", ga.SGame.GameId, index, SceneSingleton<GameController>.Instance.History.GameActionCount, sb.ToString());
					}

					SGame cgs = SceneSingleton<GameController>.Instance.SGame;
					if (XDebug.Verify(cgs != null)) {
						StringBuilder sb = new StringBuilder();
						cgs.Print(sb);
						ClientController.LogToServer(LogLevel.Warning, "Postchecksum mismatch local client game state gameId={0}\n==============================================================\n{1}", cgs.GameId, sb.ToString());
					}
					
					// When History has a later entry, that entry's state is also logged as the
					// post-state of the failing action.
					if (index + 1 < SceneSingleton<GameController>.Instance.History.GameActionCount) {
						var gyaN = SceneSingleton<GameController>.Instance.History.GameAction(index + 1);
						if (XDebug.Verify(gyaN != null && gyaN.SGame != null)) {
							StringBuilder sb = new StringBuilder();
							gyaN.SGame.Print(sb);
							ClientController.LogToServer(LogLevel.Warning, "Postchecksum mismatch postgamestate gameId={0} index={1} count={2}\n==============================================================\n{3}", gyaN.SGame.GameId, index + 1, SceneSingleton<GameController>.Instance.History.GameActionCount, sb.ToString());
						}
					}
				} else {
					var ga = SceneSingleton<GameController>.Instance.History.GameAction(SceneSingleton<GameController>.Instance.History.GameActionCount - 1);
					if (XDebug.Verify(ga != null && ga.SGame != null && sgame != null)) {
						ga.SGame.DebugLog("Client game state for index " + (SceneSingleton<GameController>.Instance.History.GameActionCount - 1));
						sgame.DebugLog("Server game state for index " + index);
						
						StringBuilder sb = new StringBuilder();
						ga.SGame.Print(sb);
						ClientController.LogToServer(LogLevel.Warning, "Postchecksum mismatch gameId={0} index={1} count={2}\n==============================================================\n{3}", ga.SGame.GameId, index, SceneSingleton<GameController>.Instance.History.GameActionCount, sb.ToString());
					}
				}
			} else if (error.StartsWith("HandleGameError")) {
				// Picks the client state in this order: the History entry at index, then the
				// caller's cgame if cindex matches, then the last History entry, then the current
				// SGame. The server state is logged in every case.
				XDebug.Log("Server response to GameError from client (index={0}; preChecksum={1:x}; postChecksum={2:x}", index, preChecksum, postChecksum);
				if (XDebug.Verify(index >= 0) &&
					SceneSingleton<GameController>.Instance.History.GameActionCount > index) {
					var ga = SceneSingleton<GameController>.Instance.History.GameAction(index);
					if (XDebug.Verify(ga != null && ga.SGame != null && sgame != null)) {
						ga.SGame.DebugLog("Client game state");
					}
				} else if (cindex == index && cgame != null) {
					cgame.DebugLog("Client game state for index " + cindex);
				} else if (SceneSingleton<GameController>.Instance.History.GameActionCount > 0) {
					var ga = SceneSingleton<GameController>.Instance.History.GameAction(SceneSingleton<GameController>.Instance.History.GameActionCount - 1);
					if (XDebug.Verify(ga != null && ga.SGame != null && sgame != null)) {
						ga.SGame.DebugLog("Client game state for index " + (SceneSingleton<GameController>.Instance.History.GameActionCount - 1));
					}
				} else {
					SGame cgs = SceneSingleton<GameController>.Instance.SGame;
					if (XDebug.Verify(sgame != null && cgs != null)) {
						cgs.DebugLog("Client game state");
					}
				}
				if ( sgame != null ) {
					sgame.DebugLog("Server game state for index " + index);
				}
			}
		}
		
		/// <summary>
		/// Runs the stored callback for the token once and removes it, then undoes optimistic UI by
		/// action type. Casting types snap the card back only while it is still in hand and pending
		/// cast. Burn needs only that the card is in hand.
		/// </summary>
		public void handleClientServerGameError(ulong token, string error, int index, int playerIndex, GameAction action, uint preChecksum, uint postChecksum)
		{
			if (!XDebug.Verify(GameController.IsGameValid)) return;
			
			Player player = GameController.GetPlayer(playerIndex);
			if (!XDebug.Verify(player != null)) return;

			Action<string> onFail;
			if (onFailActions.TryGetValue(token, out onFail)) {
				onFailActions.Remove(token);
				onFail(error);
			}
			
			// In TrueClientServer mode Perform does not set a new state for its own actions, so
			// the UI is restored from the current SGame.
			switch (action.type) {
			case GameAction.Type.Burn: {
					Card card = SceneSingleton<GameController>.Instance.TryGetObject<Card>(action.actor.iid);
					if (card != null && card.IsInHand) {
						card.SnapBackToHand();
					}
				} break;
			case GameAction.Type.CastArtifact: {
					Card card = SceneSingleton<GameController>.Instance.TryGetObject<Card>(action.actor.iid);
					if (card != null && card.IsInHand && card.PendingCast) {
						card.SnapBackToHand();
					}
				} break;
			case GameAction.Type.CastSpell: {
					Card card = SceneSingleton<GameController>.Instance.TryGetObject<Card>(action.actor.iid);
					if (card != null && card.IsInHand && card.PendingCast) {
						card.SnapBackToHand();
					}
				} break;
			case GameAction.Type.Summon: {
					Card card = SceneSingleton<GameController>.Instance.TryGetObject<Card>(action.actor.iid);
					if (card != null && card.IsInHand && card.PendingCast) {
						card.SnapBackToHand();
					}
				} break;
			case GameAction.Type.EnchantLane: {
					Card card = SceneSingleton<GameController>.Instance.TryGetObject<Card>(action.actor.iid);
					if (card != null && card.IsInHand && card.PendingCast) {
						card.SnapBackToHand();
					}
				} break;
			case GameAction.Type.ActivateTriggeredAbility:
			case GameAction.Type.DivinationChoice:
			case GameAction.Type.ShuffleHandCardsIntoLibrary: {
					SGame sGame = SceneSingleton<GameController>.Instance.SGame;
					// Presents the phase state again for every player inside one Presentation,
					// which is disposed when the block ends.
					using (Presentation presentation = new Presentation("GameSimulator.ResumeGame")) {
						foreach (SPlayer sPlayerIt in sGame.players) {
							sPlayerIt.PresentPhaseState(sGame, presentation, false);
						}
					}
					break;
				}
			case GameAction.Type.EndTurn: {
					SPlayer sPlayer = SceneSingleton<GameController>.Instance.SGame.GetPlayer(playerIndex);
					// Puts the player's end-turn stage back to the one held in SGame.
					player.EndTurnStage = sPlayer.EndTurnStage;
				} break;
			case GameAction.Type.Attack:
			case GameAction.Type.ActivateAbility:
			case GameAction.Type.Move:
			case GameAction.Type.SwapMove:
				// no modifications necessary
				break;
			case GameAction.Type.AddTargetToQueue:
			case GameAction.Type.TargetChoiceSelectionMade:
			case GameAction.Type.TargetChoiceSelectionRemoved:
			case GameAction.Type.DoneChoosing:
			case GameAction.Type.Discard:
			case GameAction.Type.MulliganShuffle:
			case GameAction.Type.MulliganFinalized:
			case GameAction.Type.ReplaceArtifact:
			// The listed types fall through to default and are logged as errors, the same as any
			// unlisted type.
			default:
				XDebug.LogError("Unhandled game error action type: {0}", action.type);
				break;
			}
		}

		public bool PresentationQueueEmpty => presentationQueue.Empty;
		
		/// <summary>
		/// Returns true only when every creature in every team's lanes is idle. If GameController
		/// or Teams is missing, the check fails and the result is true.
		/// </summary>
		private bool allIsIdle()
		{
			if (XDebug.Verify(SceneSingleton<GameController>.Instance != null && SceneSingleton<GameController>.Instance.Teams != null)) {
				foreach (var team in SceneSingleton<GameController>.Instance.Teams) {
					foreach (Creature creature in team.Lanes.Creatures) {
						if (creature.IdleInPlay == false) return false;
					}
				}
			}
			return true;
		}
		
		/// <summary>
		/// Runs every frame in this order: advance the presentation queue, check idleness, run a
		/// presentation check if one is pending, update the recorder when not live, process the
		/// destroy queue, then the idle emote.
		/// </summary>
		public void Update()
		{
			presentationQueue.Update();
			bool isIdle = allIsIdle();
			// Highlights, the presentation check and the idle timer reset run once per batch of
			// performed actions, after the screen has settled.
			if (isIdle && needsValidatePresentation == true && presentationQueue.Empty) {
				// Every seat's hand: in 2v2 the turn's player in view is the team's first seat, not his partner.
				foreach (Player player in SceneSingleton<GameController>.Instance.Players)
					player.Hand.UpdateCastableHighlights();
				validatePresentation();
				needsValidatePresentation = false;

				ResetIdleEmoteTimer();
			}
			
			// The recorder is updated only when GameRecorder is not live.
			if (GameRecorder.IsLive == false) GameRecorder.Instance.Update();
			SceneSingleton<GameController>.Instance.ProcessDestroyQueue();
			
			// Check the idle timer
			if (GameController.IsGameValid && SceneSingleton<GameController>.Instance.IsLive) {
				Player localPlayer = SceneSingleton<GameController>.Instance?.LocalPlayer;
				if (XDebug.Verify(localPlayer != null)) {
					int localPlayerIndex = localPlayer.Index;
					// Becomes true when any opponent or opponent ally is not an AI.
					bool isAgainstHumanOpponent = false;
					foreach (Player playerIt in SceneSingleton<GameController>.Instance.Players) {
						Relation relation = SceneSingleton<GameController>.Instance.GetRelation(localPlayerIndex, playerIt.Index);
						if (relation == Relation.Opponent || relation == Relation.OpponentAlly) {
							if (playerIt.IsAi == false) {
								isAgainstHumanOpponent = true;
								break;
							}
						}
					}

					if (isIdle && presentationQueue.Empty && 
						SceneSingleton<GameController>.Instance.IsPlayersTurn(localPlayerIndex) && // It is my turn
						SceneSingleton<GameController>.Instance.IsTurnTimerPaused() == false && // Turn timer is not paused
						SceneSingleton<GameController>.Instance.SGame.IsGameOn && // we are in the game
						localPlayer.EndTurnStage != EndTurnStage.Ready && // and we have not ended our turn
						isAgainstHumanOpponent && // only emote against another real person
						SceneSingleton<GameController>.Instance.GetTurnTimeRemaining() > GlobalSingleton<AudioData>.Instance.MusicController.TimerWarningTensionStartTime && // Don't emote when turn timer is about to run out
						DateTime.UtcNow > idleTimestampBegin + GlobalSingleton<GameDatabase>.Instance.uiData.IdleEmoteTimeout) { // Check if game has timed out
	
						// Send an emote!
						int emoteIndex = Localization.GetWeightedIndexExcludingIndexes("EmoteText_Thinking", new[] { idleEmoteIndexLast });
						if (XDebug.Verify(emoteIndex >= 0)) {
							ResetIdleEmoteTimer();
							idleEmoteIndexLast = emoteIndex;
							// Performed as a local event, so Perform(IGameEvent) sends it to the
							// server while live and in game.
							Perform(new EmoteEvent(localPlayerIndex, 11 /* Thinking */, emoteIndex), true);
						}
					}
				}
			}
		}
		
		public void ResetIdleEmoteTimer()
		{
			idleTimestampBegin = DateTime.UtcNow;
		}

		/// <summary>
		/// Without an instance this does nothing. A null game resets the base to 0, and the results
		/// list is cleared either way.
		/// </summary>
		public static void ResetEffectInvocationBase(SGame sgame = null)
		{
			if (!IsInstantiated) return;
			Instance.EffectInvocationBase = sgame != null ? sgame.EffectInvocationId : 0;
			Instance.EffectInvocationResults.Clear();
		}

		//----------------------------------------------------------------------
		// Debugging
		//----------------------------------------------------------------------
		private static bool s_presentationMismatch;
		
		/// <summary>
		/// Checks both directions: each presentation entity must have a simulated entity with the
		/// same IID and target type, and each simulated entity must have a presentation entity.
		/// Entities pending destruction are skipped. Players and teams are then checked through
		/// their Validate methods. Every mismatch in one pass is logged before the flag stops later
		/// passes.
		/// </summary>
		private void validatePresentation()
		{
			if (s_presentationMismatch) return; // we already mismatched, no need to keep spamming the logs
			
			SGame sGame = SceneSingleton<GameController>.Instance.SynchedSGame;
			
			// Validate the entities.
			foreach (var iEntity in SceneSingleton<GameController>.Instance.Entities) {
				if (SceneSingleton<GameController>.Instance.PendingDestruction.Contains(iEntity.Iid)) continue;
				ISEntity sEntity = sGame.GetEntity(iEntity.Iid);
				if (XDebug.Verify(sEntity != null && sEntity.Iid == iEntity.Iid && sEntity.ActionTargetType == iEntity.ActionTargetType, "SEntity lookup mismatch (Presentation:{0}  SGame:{1}", iEntity.Desc, sEntity == null ? "null" : sEntity.Desc) == false) {
					s_presentationMismatch = true;
				}
			}
			
			foreach (KeyValuePair<IID, SEntity> sEntityKVP in sGame.Entities) {
				ISEntity sEntity = sEntityKVP.Value as ISEntity;
				if (SceneSingleton<GameController>.Instance.PendingDestruction.Contains(sEntity.Iid)) continue;
				IEntity iEntity = SceneSingleton<GameController>.Instance.TryGetObject<IEntity>(sEntityKVP.Key);
				if (XDebug.Verify(iEntity != null && sEntity.Iid == iEntity.Iid && sEntity.ActionTargetType == iEntity.ActionTargetType, "Entity lookup mismatch (IID:{0}  SGame:{1}  Presentation:{2}", sEntityKVP.Key, sEntity.Desc, iEntity == null ? "null" : iEntity.Desc) == false) {
					s_presentationMismatch = true;
				}
			}
			
			// Validate Players
			foreach (var sPlayer in sGame.players) {
				var uiPlayer = GameController.GetPlayer(sPlayer.Index);
				if (XDebug.Verify(uiPlayer != null)) {
					if (uiPlayer.Validate(sPlayer) == false) {
						s_presentationMismatch = true;
					}
				}
			}
			
			// Validate Teams
			foreach (var sTeam in sGame.teams) {
				var uiTeam = GameController.GetTeam(sTeam.TeamIndex);
				if (XDebug.Verify(uiTeam != null)) {
					if (uiTeam.Validate(sTeam) == false) {
						s_presentationMismatch = true;
					}
				}
			}
		}
	}
}
