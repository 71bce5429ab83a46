/*
 * Runs the end-of-match screen. WinLose decides whether the result is a tie, a win or a loss by
 * checking how the front player relates to the winner, then shows the banner text and animation.
 * It then either starts the rewards sequence at once or waits for game results behind a failsafe
 * timer. After rewards, ShowButtonPanel fills the left, center and right buttons according to the
 * live match type. Most buttons that leave the match go through end, which ends combat, hides the
 * panel and graphic, and fades out before running a follow-up action. The type field set in
 * WinLose drives the text, animation names and button choices, so WinLose must run first.
 */
using UnityEngine;
using UnityEngine.Events;
using TMPro;
using System;
using System.Collections;
using BrisaTec;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
	public class WinLoseController : MonoBehaviour {
		public TextMeshProUGUI Text = null;
		public LerpToggleTypogenic TapToContinueText = null;
		public LerpToggleBase LerpToggleButtonPanel = null;
		public LerpToggleBase LerpToggleButtonBackground = null;
		public ProxyButton ButtonLeft = null;
		public ProxyButton ButtonRight = null;
		public ProxyButton ButtonCenter = null;
		public ProxyButton HideButton = null;
		public ProxyButton GoodGameButton = null;
		public RectTransform GoodGameHint = null;
		public Transform StartTarget = null;
		public Transform EndTarget = null;
		public Animator Animator = null;
		public SocialNotification SocialNotification = null;
		/// <summary>
		/// Measured from when the screen was shown, not from when results arrived: shown at t=10
		/// and results at t=11.5 gives a wait of 10+3-11.5 = 1.5 seconds.
		/// </summary>
		public float RewardsDelay = 3.0f;
		/// <summary>
		/// Pause in seconds before the button panel appears, whether it follows the rewards or the
		/// failsafe.
		/// </summary>
		public float Delay = 1.5f;
		/// <summary>
		/// If results have not arrived this many seconds after WinLose, the buttons are shown
		/// without the rewards sequence.
		/// </summary>
		public float FailsafeDelay = 15.0f;

		enum Type { Tie, Lose, Win }
		/// <summary>
		/// Defaults to Win until WinLose sets it; getText, the animation names and every button
		/// layout read it.
		/// </summary>
		Type type = Type.Win;
		/// <summary>
		/// Set by show and read by ShowRewardsDelayed to compute the remaining wait.
		/// </summary>
		float showTimestamp;
		/// <summary>
		/// True only when the rewards were non-null and non-empty.
		/// </summary>
		bool hadRewards = false;
		/// <summary>
		/// Set once the failsafe fires, so that results arriving late do not start a second
		/// rewards-and-buttons chain.
		/// </summary>
		bool failsafe = false;
		ProxyButton playAgainButton = null;
		Coroutine showRewardsCoroutine = null;
		Coroutine failsafeCoroutine = null;

		/// <summary>
		/// Maps the result to the Animator trigger fired in show; the default case falls through to
		/// Win.
		/// </summary>
		string getAnimation ()
		{
			switch(this.type) {
			case WinLoseController.Type.Tie:
				return "draw";
			case WinLoseController.Type.Lose:
				return "lose";
			default:
			case WinLoseController.Type.Win:
				return "win";
			}
		}

		/// <summary>
		/// These strings are matched against clip names in hideGraphic to find the clip length, so
		/// they must equal the clip names in the controller; Tie and Win share one clip.
		/// </summary>
		string getClickOffAnimation ()
		{
			switch(this.type) {
			case WinLoseController.Type.Tie:
				return "ClickOff";
			case WinLoseController.Type.Lose:
				return "ClickOffLose";
			default:
			case WinLoseController.Type.Win:
				return "ClickOff";
			}
		}

		/// <summary>
		/// Builds the banner text. In live games it uses the fixed "You Win"/"You Lose" keys;
		/// otherwise it names the winner, or the winning pair found through GetAlliedPlayer in
		/// four-player games. It returns an empty string when a needed player is missing.
		/// </summary>
		string getText ()
		{
			Player alliedPlayer;
			Player player;
			switch (this.type) {
			case Type.Tie:
				return Localization.Get ("Tie");
			case Type.Lose:
				// For a loss the back player is treated as the winner, so its name (and its ally's
				// name in four-player games) is shown.
				if (SceneSingleton<GameController>.Instance.IsFourPlayer) {
					player = SceneSingleton<GameController>.Instance.BackPlayer;
					alliedPlayer = player == null ? null : SceneSingleton<GameController>.Instance.GetAlliedPlayer (player.Index);
					if (!XDebug.Verify (player != null && alliedPlayer != null)) {
						return "";
					}
					return Localization.GetFormatted ("2PlayerWins", new object[] { player.Name, alliedPlayer.Name });
				}
				if (SceneSingleton<GameController>.Instance.IsLive) {
					return Localization.Get ("You Lose");
				}
				player = SceneSingleton<GameController>.Instance.BackPlayer;
				if (!XDebug.Verify (player != null)) {
					return "";
				}
				return Localization.GetFormatted ("PlayerWins", new object[] { player.Name });
			default:
			case Type.Win:
				// For a win the front player (and its ally in four-player games) is named as the
				// winner.
				if (SceneSingleton<GameController>.Instance.IsFourPlayer) {
					player = SceneSingleton<GameController>.Instance.FrontPlayer;
					alliedPlayer = player == null ? null : SceneSingleton<GameController>.Instance.GetAlliedPlayer (player.Index);
					if (!XDebug.Verify (player != null && alliedPlayer != null)) {
						return "";
					}
					return Localization.GetFormatted ("2PlayerWins", new object[] { player.Name, alliedPlayer.Name });
				}
				if (SceneSingleton<GameController>.Instance.IsLive) {
					return Localization.Get ("You Win");
				}
				if (!XDebug.Verify (SceneSingleton<GameController>.Instance.FrontPlayer != null)) {
					return "";
				}
				return Localization.GetFormatted ("PlayerWins", new object[] { SceneSingleton<GameController>.Instance.FrontPlayer.Name });
			}
		}

		/// <summary>
		/// Entry point at game end; a negative winnerIndex means a tie. The returned string is a
		/// plain, unlocalized summary such as "Game End: Tie". Example: winnerIndex 2 with a
		/// hostile relation to the front player gives Lose.
		/// </summary>
		public string WinLose (int winnerIndex)
		{
			SocialNotification.Initialize ();
			SceneSingleton<GameController>.Instance.DisableHints ();
			gameObject.SetActive (true);
			string result;
			Player winner = null;
			// A non-negative index that resolves to no player also ends up in the tie branch,
			// after the Verify logs it.
			if (winnerIndex >= 0) {
				winner = GameController.GetPlayer (winnerIndex);
				XDebug.Verify (winner != null);
			}
			if (winner == null) {
				result = "Game End: Tie";
				this.type = Type.Tie;
			} else {
				result = string.Format ("Game End: {0} wins.", winner.Name);
				// The relation is judged from the front player's side, so any relation that is not
				// hostile counts as a Win, including the front player's own index or an ally's.
				if (SceneSingleton<GameController>.Instance.GetRelation (SceneSingleton<GameController>.Instance.FrontPlayerIdx, winnerIndex).IsRelationHostile ()) {
					this.type = Type.Lose;
				} else {
					this.type = Type.Win;
				}
			}
			if (XDebug.Verify (SceneSingleton<GameController>.Instance.StoryController != null)) {
				SceneSingleton<GameController>.Instance.StoryController.Stop ();
			}
			CardTooltipController.HideAll ();
			// OnGameResultsReceived does nothing unless this modal state is active, so it must be
			// set before results are handled below.
			ModalStates.Instance.Set (ModalState.GameEnd, null, null);
			// show records showTimestamp, so it has to run before ShowRewardsDelayed computes its
			// wait.
			this.show();
			// If results are already in or none are expected, rewards start now; otherwise the
			// failsafe timer waits for OnGameResultsReceived to be called again.
			if (SceneSingleton<GameController>.Instance.ReceivedGameResults || SceneSingleton<GameController>.Instance.DontExpectResults) {
				OnGameResultsReceived ();
			} else {
				failsafeCoroutine = StartCoroutine(this.FailsafeExit ());
			}
			return result;
		}

		/// <summary>
		/// Also called from outside when results arrive late. It is ignored once the GameEnd state
		/// is no longer active or after the failsafe has fired, so the button panel is not built
		/// twice.
		/// </summary>
		public void OnGameResultsReceived ()
		{
			if (!ModalStates.Instance.IsActive (ModalState.GameEnd)) {
				return;
			}
			if (!failsafe) {
				showRewardsCoroutine = StartCoroutine(this.ShowRewardsDelayed ());
			}
		}

		/// <summary>
		/// After FailsafeDelay, it checks again; if results are still missing it marks the failsafe
		/// and goes straight to the buttons, skipping rewards.
		/// </summary>
		IEnumerator FailsafeExit ()
		{
			yield return new WaitForSeconds (this.FailsafeDelay);
			if (!SceneSingleton<GameController>.Instance.ReceivedGameResults) {
				failsafe = true;
				StartCoroutine (ShowButtonPanel ());
			}
		}

		/// <summary>
		/// Waits out the rest of RewardsDelay, hides the banner text and reads the rewards. The
		/// clickRewards trigger fires only for non-empty rewards. InstantiateAndShow is called even
		/// for null or empty rewards, with OnRewardsShown as the callback that continues to the
		/// buttons.
		/// </summary>
		IEnumerator ShowRewardsDelayed ()
		{
			yield return new WaitForSeconds (showTimestamp + RewardsDelay - Time.time);
			if (Text != null) {
				Text.gameObject.SetActive (false);
			}
			Rewards GetRewards = SceneSingleton<GameController>.Instance.GetRewards ();
			XDebug.Log ("ShowRewardsDelayed: {0}", GetRewards == null ? "null" : GetRewards.Count.ToString ());
			hadRewards = GetRewards != null && !GetRewards.Empty;
			if(hadRewards)
			{
				if (XDebug.Verify (Animator != null)) {
					Animator.SetTrigger ("clickRewards");
				}
			}
			RewardsController.InstantiateAndShow (null, GetRewards, new Action (this.OnRewardsShown));
		}

		/// <summary>
		/// Continues the chain after the rewards display: it hides the rewards controller, fires
		/// rewardsComplete and schedules the button panel.
		/// </summary>
		void OnRewardsShown ()
		{
			if (SceneSingleton<RewardsController>.Instance != null) {
				SceneSingleton<RewardsController>.Instance.Hide ();
			}
			if (XDebug.Verify (Animator != null)) {
				Animator.SetTrigger ("rewardsComplete");
			}
			StartCoroutine (this.ShowButtonPanel ());
		}

		IEnumerator ShowTapToContinueDelayed ()
		{
			yield return new WaitForSeconds (Delay);
			if (XDebug.Verify (TapToContinueText != null)) {
				TapToContinueText.gameObject.SetActive (true);
				TapToContinueText.Initialize ();
				TapToContinueText.ConversionProportion = 0.0f;
				TapToContinueText.IsOn = true;
			}
			ModalStates.Instance.SetEndFunction (ModalState.GameEnd, () => exitGame());
			ModalStates.Instance.EnableClickToClear (ModalState.GameEnd);
			if (hadRewards)
			{
				ModalStates.Instance.Clear (ModalState.GameEnd, null);
			}
		}

		/// <summary>
		/// A null key hides the button. Any other key, including the empty string used for
		/// icon-only buttons, shows the button and sets its text key and click handler. A null
		/// button is only logged by Verify.
		/// </summary>
		static void initButton (ProxyButton proxyButton, string key, UnityAction action = null)
		{
			if (XDebug.Verify (proxyButton != null)) {
				if (key != null)
				{
					proxyButton.gameObject.SetActive (true);
					proxyButton.Text = key;
					proxyButton.SetButtonClickHandler (action);
				}
				else
				{
					proxyButton.gameObject.SetActive (false);
				}
			}
		}

		static void initButtonLocalized (ProxyButton proxyButton, string text, UnityAction action = null)
		{
			if (XDebug.Verify (proxyButton != null)) {
				if (text != null)
				{ 
					proxyButton.gameObject.SetActive (true);
					proxyButton.LocalizeText = false;
					proxyButton.Text = text;
					proxyButton.Instance.SetClickAction(action);
				}
				else
				{
					proxyButton.gameObject.SetActive (false);
				}
			}
		}

		/// <summary>
		/// Shows the coin-limit warning for the next mission and proceeds only if the player
		/// continues. The chapter comes from the current scene's IntValue, or 0 without a scene.
		/// </summary>
		void nextStoryMission (GUID nextMission)          
		{
			StoryPanel.ShowCoinLimitWarningIfNeeded(nextMission, OverlayCamera.Instance?.Canvas?.transform, (continueAnyway) =>
			{
				if (continueAnyway)
				{
					int chapter = ClientController.Instance.CurrentScene != null ? ClientController.Instance.CurrentScene.IntValue : 0;
					end(() => { ClientController.Instance.BeginStoryMission(nextMission, chapter); }); 
				}
			});
		}

		/// <summary>
		/// Retries without a coin-limit warning; if mission data is missing, GUID.Invalid is passed
		/// on.
		/// </summary>
		void retryStoryMission ()	
		{
			MissionData missionData = getCurrentMissionData ();
			GUID missionGuid = missionData != null ? missionData.Guid : GUID.Invalid;
			int chapter = ClientController.Instance.CurrentScene != null ? ClientController.Instance.CurrentScene.IntValue : 0;
			end (() => {ClientController.Instance.RetryStoryMission (missionGuid, chapter);});
		}

		/// <summary>
		/// Starts another brawl after the coin-limit warning, only if the player chooses to
		/// continue.
		/// </summary>
		void anotherBrawl ()
		{
			BrawlPanel.ShowCoinLimitWarningIfNeeded(OverlayCamera.Instance?.Canvas?.transform, (continueAnyway) =>
			{
				if (continueAnyway)
				{
					end(() => { GlobalSingleton<ClientController>.Instance.BeginSinglePlayerBrawl(); }); 	
				}
			});
		}

		/// <summary>
		/// Replays with the stored PracticeDeckId; initButtonPanelPractice offers this only when
		/// that id is valid.
		/// </summary>
		void anotherPractice ()
		{
			DeckManager.ShowCoinLimitWarningIfNeeded(OverlayCamera.Instance?.Canvas?.transform, (continueAnyway) =>
			{
				if (continueAnyway)
				{
					end(() => { GlobalSingleton<ClientController>.Instance.BeginSinglePlayerPractice(GlobalSingleton<ClientController>.Instance.PracticeDeckId); } );
				}
			});
		}

		/// <summary>
		/// Goes straight to the next arena bout without end, so there is no fade-out or click-off
		/// animation.
		/// </summary>
		void requeueArena ()
		{
			GlobalSingleton<ClientController>.Instance.EndCombat ();
			GlobalSingleton<ClientController>.Instance.BeginArenaBout (0);
		}

		/// <summary>
		/// Like requeueArena this skips end; after the coin-limit warning it joins matchmaking with
		/// the same deck.
		/// </summary>
		void requeueVersus (MatchType matchType, DBID deckId)
		{
			RankedPanel.ShowCoinLimitWarningIfNeeded(matchType, OverlayCamera.Instance?.Canvas?.transform, (continueAnyway) =>
			{
				if (continueAnyway)
				{
					GlobalSingleton<ClientController>.Instance.EndCombat ();
					GlobalSingleton<ClientController>.Instance.JoinMatchmakingQueue (matchType, 0, null, deckId);
				}
			});
		}

		void exitToMainMenu ()
		{
			GlobalSingleton<ClientController>.Instance.EndCombat ();
			SceneSingleton<GameController>.Instance.ExitGame ();
		}

		/// <summary>
		/// False when the game is invalid or has no mission GUID; otherwise it asks Puzzle about
		/// the next puzzle after the current one.
		/// </summary>
		bool hasNextPuzzle {
			get {
				if (!GameController.IsGameValid) {
					return false;
				}
				GUID currPuzzleGuid = SceneSingleton<GameController>.Instance.SGame.GameSetup.MissionGuid;
				if (currPuzzleGuid == GUID.Invalid)
					return false;
				return Puzzle.HasNextPuzzle (currPuzzleGuid);
			}
		}

		/// <summary>
		/// Restarts the current puzzle by its mission GUID, using exitGame instead when the game or
		/// the GUID is invalid.
		/// </summary>
		void retryPuzzle()
		{
			if (!XDebug.Verify (GameController.IsGameValid)) {
				end (exitGame);
				return;
			}
			GUID puzzleGuid = SceneSingleton<GameController>.Instance.SGame.GameSetup.MissionGuid;
			if (!XDebug.Verify (puzzleGuid != GUID.Invalid)) {
				end (exitGame);
				return;
			}
			end (() => GlobalSingleton<ClientController>.Instance.BeginPuzzleGame (puzzleGuid));
		}

		/// <summary>
		/// Resolves the following puzzle's GUID first, because the coin-limit warning is keyed by
		/// that puzzle rather than the current one.
		/// </summary>
		void nextPuzzle ()
		{
			if (!XDebug.Verify (GameController.IsGameValid)) {
				end (exitGame);
				return;
			}
			GUID puzzleGuid = Puzzle.GetNextPuzzle (SceneSingleton<GameController>.Instance.SGame.GameSetup.MissionGuid);
			if (!XDebug.Verify (puzzleGuid != GUID.Invalid)) {
				end (exitGame);
				return;
			}
			PuzzlePanel.ShowCoinLimitWarningIfNeeded(puzzleGuid, OverlayCamera.Instance?.Canvas?.transform, (continueAnyway) =>
			{
				if (continueAnyway)
				{
					end(() => GlobalSingleton<ClientController>.Instance.BeginPuzzleGame(puzzleGuid));
				}
			});
		}

		void nextTrial()
		{
			end(exitGame);
		}

		/// <summary>
		/// After the fade, BeginGauntletBout reports asynchronously: on success the Gauntlet combat
		/// scene loads; on failure combat ends and the game exits.
		/// </summary>
		void nextGauntletBout() 
		{
			end(() =>
			{
				GlobalSingleton<ClientController>.Instance.BeginGauntletBout(success => 
				{
					if (success)
						GlobalSingleton<ClientController>.Instance.LoadCombatScene("Gauntlet", null, null, null); 
					else
					{
						GlobalSingleton<ClientController>.Instance.EndCombat();
						SceneSingleton<GameController>.Instance.ExitGame();
					}
				});
			});
		}

		/// <summary>
		/// Returns null at the first missing link (game, setup or valid mission GUID), each logged
		/// by Verify.
		/// </summary>
		MissionData getCurrentMissionData()
		{
			if (!XDebug.Verify(SceneSingleton<GameController>.Instance.SGame != null)) return null;
			GameSetup GameSetup = SceneSingleton<GameController>.Instance.SGame.GameSetup;
			if (!XDebug.Verify(GameSetup != null)) return null;
			if (!XDebug.Verify(GameSetup.MissionGuid != GUID.Invalid)) return null;
			return MTSingleton<WorldDatabase>.Instance.GetMission(GameSetup.MissionGuid);
		}

		/// <summary>
		/// Hides the panel, plays click-off and hides the hide button. It then fades for 1 second
		/// plus the scene fade time before playing the outro. onStorySequenceOutroEnd runs either
		/// way, even without a StoryController.
		/// </summary>
		void showStorySequenceOutro(GUID missionGuid, StoryTriggerEvent storyTriggerEvent)
		{
			if (LerpToggleButtonPanel != null)
			{
				LerpToggleButtonPanel.IsOn = false;
			}
			if (Animator != null)
			{
				Animator.SetTrigger("clickOff");
			}
			showHideButton(false);
			fadeOut(1.0f, () => 
			{
				if (XDebug.Verify(SceneSingleton<GameController>.Instance.StoryController != null))
				{
					SceneSingleton<GameController>.Instance.StoryController.Show(
						missionGuid, 
						storyTriggerEvent,
						() => { onStorySequenceOutroEnd(); }, 
						false);
				}
				else
				{
					onStorySequenceOutroEnd();
				}
			});
		}

		/// <summary>
		/// Toggles the button's parent, so the container it sits in hides with it.
		/// </summary>
		void showHideButton (bool value)
		{
			if (XDebug.Verify (HideButton != null &&  HideButton.transform.parent != null))
			{
				HideButton.transform.parent.gameObject.SetActive (value);
			}
		}

		/// <summary>
		/// The empty key shows the button without a label and wires it to goodGame.
		/// </summary>
		void showGoodGameButton (bool value)
		{
			if(XDebug.Verify(GoodGameButton != null && GoodGameButton.transform.parent != null))
			{
				GoodGameButton.transform.parent.gameObject.SetActive(value);
				initButton(GoodGameButton, "", new UnityAction(goodGame));
			}
		}

		/// <summary>
		/// Rebuilds the buttons with the mission-data overload, which does not look for an outro,
		/// so Continue does not replay it. It then snaps the background fully on before showing the
		/// panel.
		/// </summary>
		private void onStorySequenceOutroEnd()
		{
			MissionData m = getCurrentMissionData();
			initButtonPanelStoryMode(m);

			if (LerpToggleButtonPanel != null && LerpToggleButtonBackground != null)
			{
				LerpToggleButtonBackground.SnapTo(1.0f);
				LerpToggleButtonPanel.IsOn = true;
			}
		}

		/// <summary>
		/// Win with a follow-up mission: early missions (chapter 1 or lower, episode 2 or lower)
		/// whose follow-up is not complete get only a centered Next; chapter 1 episode 3 gets Main
		/// Menu plus Next. Win without a follow-up gets only Main Menu. Loss or tie gets Main Menu
		/// plus Retry.
		/// </summary>
		void initButtonPanelStoryMode (MissionData missionData)
		{
			if (this.type == WinLoseController.Type.Win) {
				if (missionData != null && missionData.FollowedBy != GUID.Invalid) {
					if (missionData.Chapter <= 1 && missionData.Episode <= 2 && !ClientController.Instance.MissionState.IsComplete (missionData.FollowedBy)) {
						initButton (ButtonCenter, "WinLose_NextMission", () => {
							nextStoryMission (missionData.FollowedBy);
						});
						initButton (ButtonLeft, null);
						initButton (ButtonRight, null);
					} else {
						initButton (ButtonCenter, null);
						initButton (ButtonLeft, "WinLose_MainMenu", exitGame);
						initButton (ButtonRight, "WinLose_NextMission", () => {
							nextStoryMission (missionData.FollowedBy);
						});
					}
				} else {
					initButton (ButtonCenter, "WinLose_MainMenu", exitGame);
					initButton (ButtonLeft, null);
					initButton (ButtonRight, null);
				}
			} else {
				initButton (ButtonCenter, null);
				initButton (ButtonLeft, "WinLose_MainMenu", exitGame);
				initButton (ButtonRight, "WinLose_Retry", retryStoryMission);
			}
		}

		/// <summary>
		/// Looks up an outro sequence for OutroWin or OutroLose; a tie counts as OutroLose. If one
		/// exists, the only button is Continue, which plays it; otherwise the layout comes from the
		/// mission-data overload.
		/// </summary>
		void initButtonPanelStoryMode ()
		{
			MissionData missionData = getCurrentMissionData();

			StorySequence storySequence = null;
			StoryTriggerEvent storyTriggerEvent =
				this.type == WinLoseController.Type.Win
					? StoryTriggerEvent.OutroWin
					: StoryTriggerEvent.OutroLose;

			if (missionData != null && missionData.Guid != GUID.Invalid)
			{
				storySequence = MTSingleton<WorldDatabase>.Instance.storydb.GetStorySequence(missionData.Guid, storyTriggerEvent);
			}

			if (storySequence != null)
			{
				initButton (ButtonCenter, "WinLose_Continue",
					() => {
						showStorySequenceOutro(missionData.Guid, storyTriggerEvent);
					});
				initButton (ButtonLeft, null);
				initButton (ButtonRight, null);
				return;
			}

			initButtonPanelStoryMode(missionData);
		}

		/// <summary>
		/// Play Again appears only when a practice deck id is stored, since anotherPractice reuses
		/// it.
		/// </summary>
		void initButtonPanelPractice ()
		{
			initButton (ButtonCenter, null);
			initButton (ButtonLeft, "WinLose_MainMenu", exitGame);
			if (GlobalSingleton<ClientController>.Instance.PracticeDeckId != DBID.Invalid)
			{
				initButton (ButtonRight, "WinLose_PlayAgain", anotherPractice);
			}
			else
			{
				initButton (ButtonRight, null);
			}
		}

		void initButtonPanelBrawl ()
		{
			initButton (ButtonCenter, null);
			initButton (ButtonLeft, "WinLose_MainMenu", exitGame);
			initButton (ButtonRight, "WinLose_PlayAgain", anotherBrawl);
		}

		/// <summary>
		/// Key example: with StageCount 3, stage 0 gives WinLose_NextBout0 and stage 2 gives
		/// WinLose_FinalBout. Losses, ties and a missing state use the default layout.
		/// </summary>
		void initButtonPanelGauntlet ()
		{
			GauntletState gauntletState = GlobalSingleton<ClientController>.Instance.GauntletState;
			if (type == Type.Win && XDebug.Verify(gauntletState != null, "WinLoseController - null gauntlet state") && gauntletState.HasNextBout) 
			{
				initButton (ButtonCenter, null);
				initButton (ButtonLeft, "WinLose_MainMenu", exitGame);
				string key = gauntletState.Stage < (gauntletState.StageCount - 1) 
					? $"WinLose_NextBout{gauntletState.Stage}" 
					: "WinLose_FinalBout";
				initButton(ButtonRight, key, nextGauntletBout);
			} 
			else
			{
				initButtonPanelDefault ();
			}
		}

		/// <summary>
		/// Only a win with another bout offers Requeue. The click first calls VerifySetButtonActive
		/// with false on that button, then requeues.
		/// </summary>
		void initButtonPanelArena ()
		{
			ArenaState arenaState = GlobalSingleton<ClientController>.Instance.ArenaState;
			if (type == Type.Win && XDebug.Verify(arenaState != null, "WinLoseController - null arena state") && arenaState.HasNextBout) 
			{
				initButton (ButtonCenter, "WinLose_MainMenu", exitGame);
				initButton (ButtonLeft, null);
				initButton (ButtonRight, "WinLose_Requeue", ()=>
					{
						ProxyButton.VerifySetButtonActive(ButtonRight, false);
						requeueArena();
					});
			} 
			else
			{
				initButtonPanelDefault ();
			}
		}

		/// <summary>
		/// Matches with a valid MatchGroupId get no requeue. Otherwise the requeue keeps the same
		/// deck, and any type other than Ranked requeues as Versus.
		/// </summary>
		void initButtonPanelVersus ()
		{
			PlayerSetup playerSetup = SceneSingleton<GameController>.Instance.FrontPlayerSetup;
			if (playerSetup.MatchGroupId.IsValid)
			{
				initButton (ButtonCenter, null);
				initButton (ButtonLeft, "WinLose_MainMenu", exitGame);
				initButton (ButtonRight, null);
			}
			else
			{
				MatchType matchType = playerSetup.MatchType == MatchType.Ranked ? MatchType.Ranked : MatchType.Versus;
				DBID deckId = playerSetup.deckId;

				initButton (ButtonCenter, null);
				initButton (ButtonLeft, "WinLose_MainMenu", exitGame);
				initButton (ButtonRight, "WinLose_Requeue", () =>
					{
						ProxyButton.VerifySetButtonActive(ButtonRight, false);
						requeueVersus(matchType, deckId);
					});
			}
		}

		/// <summary>
		/// Same idea as Versus, except that grouped matches use the default layout and requeues
		/// always use TwoHG.
		/// </summary>
		void initButtonPanelTwoHG ()
		{
			PlayerSetup playerSetup = SceneSingleton<GameController>.Instance.FrontPlayerSetup;
			if (playerSetup.MatchGroupId.IsValid)
			{
				initButtonPanelDefault ();
			}
			else
			{
				DBID deckId = playerSetup.deckId;

				initButton (ButtonCenter, null);
				initButton (ButtonLeft, "WinLose_MainMenu", exitGame);
				initButton (ButtonRight, "WinLose_Requeue", () =>
					{
						ProxyButton.VerifySetButtonActive(ButtonRight, false);
						requeueVersus(MatchType.TwoHG, deckId);
					});
			}
		}

		/// <summary>
		/// Loss or tie offers Retry; a win with a next puzzle offers the next puzzle; a win without
		/// one falls back to the default layout.
		/// </summary>
		void initButtonPanelPuzzle()
		{
			if (type != WinLoseController.Type.Win || hasNextPuzzle)
			{
				initButton(ButtonCenter, null);
				initButton(ButtonLeft, "WinLose_MainMenu", exitGame);
				if (type != WinLoseController.Type.Win)
				{
					initButton(ButtonRight, "WinLose_Retry", retryPuzzle);
				}
				else
				{
					initButton(ButtonRight, "WinLose_Puzzle", nextPuzzle);
				}
			}
			else
			{
				initButtonPanelDefault();
			}
		}

		/// <summary>
		/// The key carries the trial stage unless IsFinalBout, in which case it uses the final-bout
		/// key.
		/// </summary>
		void initButtonPanelTrials()
		{
			Trials trials = GlobalSingleton<ClientController>.Instance.Trials;
			if (type == WinLoseController.Type.Win && XDebug.Verify(trials != null) && trials.HasNextBout)
			{
				initButton(ButtonCenter, null);
				initButton(ButtonLeft, "WinLose_MainMenu", exitGame);
				string key = !trials.IsFinalBout
					? $"WinLose_NextBout{trials.Stage}"
					: "WinLose_FinalBout";
				initButton(ButtonRight, key, nextTrial);
			}
			else
			{
				initButtonPanelDefault();
			}
		}

		/// <summary>
		/// Single centered Main Menu button; the left and right buttons are hidden.
		/// </summary>
		void initButtonPanelDefault ()
		{
			initButton (ButtonCenter, "WinLose_MainMenu", exitGame);
			initButton (ButtonLeft, null);
			initButton (ButtonRight, null);
		}

		/// <summary>
		/// Waits Delay, then builds the layout for the live match type; games that are not live
		/// always get the default layout. It then sets up the hide button and the good-game hint,
		/// and finally turns the panel on.
		/// </summary>
		IEnumerator ShowButtonPanel ()
		{
			yield return new WaitForSeconds (Delay);
			if (XDebug.Verify (SceneSingleton<GameController>.IsInstantiated
				&& LerpToggleButtonPanel != null
				&& ButtonLeft != null && ButtonRight != null && ButtonCenter != null)) {
				bool showHide = true;
				if (SceneSingleton<GameController>.Instance.IsLive) {
					switch (SceneSingleton<GameController>.Instance.MatchType) {
					case MatchType.Story:
						initButtonPanelStoryMode ();
						break;
					case MatchType.Practice:
						initButtonPanelPractice ();
						break;
					case MatchType.Brawl:
						initButtonPanelBrawl ();
						break;
					case MatchType.Gauntlet:
						initButtonPanelGauntlet ();
						break;
					case MatchType.Arena:
						initButtonPanelArena ();
						break;
					case MatchType.Versus:
						initButtonPanelVersus ();
						break;
					case MatchType.Ranked:
						XDebug.LogWarning ("Ranked games should have a match type of versus!");
						initButtonPanelVersus ();
						break;
					case MatchType.Demo:
						initButtonPanelDefault ();
						break;
					case MatchType.TwoHG:
						initButtonPanelTwoHG ();
						break;
					case MatchType.Puzzle:
						initButtonPanelPuzzle ();
						break;
					case MatchType.Trials:
						initButtonPanelTrials();
						break;
					default:
						XDebug.LogError ("Unhandled match type.");
						initButtonPanelDefault ();
						break;
					}
				} else {
					initButtonPanelDefault ();
				}
				if (XDebug.Verify (HideButton != null)) {
					showHideButton (showHide);
					if (showHide) {
						initButton (HideButton, "", hideWinLose);
					}
				}
				// The hint shows only while the good-game button is active, and only until
				// Hint.Maat has been set by a first use in goodGame.
				if (XDebug.Verify (GoodGameButton != null && GoodGameHint != null)) {
					if (GoodGameButton.isActiveAndEnabled) {
						MonoBehaviourUtil.SetGameObjectActive (GoodGameHint, !(SceneSingleton<GameController>.Instance.Hints.IsSet (Hint.Maat)));
					}
				}
				if (XDebug.Verify (LerpToggleButtonBackground != null)) {
					// In live games against humans, show already turned the panel on, so the
					// background eases in; otherwise it snaps fully on.
					if (LerpToggleButtonPanel.IsOn) {
						LerpToggleButtonBackground.IsOn = true;
					} else {
						LerpToggleButtonBackground.SnapTo (1.0f);
					}
				}
				LerpToggleButtonPanel.IsOn = true;
			}
		}

		/// <summary>
		/// Lets the player view the board: it suppresses the GameEnd state, hides the graphic,
		/// restores the hands and shows a game-over instruction with a float.MaxValue duration.
		/// </summary>
		void hideWinLose ()
		{
			ModalStates.Instance.Suppress (ModalState.GameEnd, null);
			showHideButton (false);
			hideGraphic ();
			setHandsVisible (true);
			SceneSingleton<GameController>.Instance.DisplayInstruction (Localization.Get ("WinLose_GameOver"), float.MaxValue);
		}

		/// <summary>
		/// Works only in live games. It disables the button, performs a GoodGame emote with a
		/// weighted voice-over index, and on first use sets Hint.Maat and hides the hint.
		/// </summary>
		void goodGame ()
		{
			if (SceneSingleton<GameController>.IsInstantiated) {
				if (SceneSingleton<GameController>.Instance.IsLive) {
					GoodGameButton.Interactable = false;
					int playerIndex = SceneSingleton<GameController>.Instance.FrontPlayerIdx;
					EmoteClass emoteClass = EmoteClass.GoodGame;
					int vOIndex = Localization.GetWeightedIndex ("EmoteText_GG");
					var fe = new EmoteEvent (playerIndex, (int)emoteClass, vOIndex);
					GamePerformer.Instance.Perform (fe, true);
					if (!SceneSingleton<GameController>.Instance.Hints.IsSet (Hint.Maat)) {
						ClientController.Instance.SetHint (Hint.Maat);	//mark as shown
						if (XDebug.Verify (GoodGameHint != null)) {
							MonoBehaviourUtil.SetGameObjectActive (GoodGameHint, false);
						}
					}
				}
			}
		}

		void requestRematch()
		{
			if(SceneSingleton<GameController>.IsInstantiated && SceneSingleton<GameController>.Instance.IsLive)
			{
				if(playAgainButton != null)
				{
					playAgainButton.Interactable = false;
				}
				int playerIndex = SceneSingleton<GameController>.Instance.FrontPlayerIdx;
				EmoteClass emoteClass = EmoteClass.PlayAgain;
				int vOIndex = Localization.GetWeightedIndex("EmoteText_PlayAgain");
				var fe = new EmoteEvent(playerIndex, (int)emoteClass, vOIndex);
				GamePerformer.Instance.Perform(fe, true);
			}
		}

		/// <summary>
		/// Stops the music and fades the ambient sound over MusicFadeOutTime, sets the blackout
		/// state, then runs action after delay plus the scene fade-out time.
		/// </summary>
		void fadeOut (float delay, Action action)
		{
			GlobalSingleton<AudioData>.Instance.MusicController.Stop (GlobalSingleton<AudioData>.Instance.MusicFadeOutTime);
			Moona.MSound ambient = GlobalSingleton<AudioData>.Instance.GameplayCombatSceneAmbient;
			if (ambient != null) {
				ambient.Stop (Moona.MUtil.StopMode.FadeOut, GlobalSingleton<AudioData>.Instance.MusicFadeOutTime, Moona.MUtil.EasingCurve.Linear);
			}
			ModalStates.Instance.Set(ModalState.WinLoseBlackout, null, null);
			this.DoAfterDelay (delay + GameDatabase.UiData.SceneFadeOutTime, action);
		}

		/// <summary>
		/// Shows or hides each player's mana bar and bubble, power, end-turn button and hand; a
		/// missing part is logged and skipped.
		/// </summary>
		void setHandsVisible (bool visible)
		{
			foreach(Player p in SceneSingleton<GameController>.Instance.Players) {
				if (XDebug.Verify (p.ManaBar != null)) {
					p.ManaBar.Show (visible);
					if (XDebug.Verify (p.ManaBar.ManaBubble != null)) {
						p.ManaBar.ManaBubble.gameObject.SetActive (visible);
					}
				}
				if (XDebug.Verify (p.Power != null)) {
					p.Power.gameObject.SetActive (visible);
				}
				if (XDebug.Verify (p.endTurnButton != null)) {
					p.endTurnButton.gameObject.SetActive (visible);
				}
				if (XDebug.Verify (p.Hand != null)) {
					p.Hand.Show (visible);
				}
			}
		}

		/// <summary>
		/// Restores replay UI and TimeScale 1, records the timestamp, hides the hands and starts
		/// the banner.
		/// </summary>
		void show ()
		{
			if (SceneSingleton<GameController>.IsInstantiated) {
				SceneSingleton<GameController>.Instance.ReplayUi.Hide (false);
				SceneSingleton<GameController>.Instance.TimeScale = 1.0f;
			}
			showTimestamp = Time.time;
			setHandsVisible (false);
			gameObject.SetActive (true);
			if (XDebug.Verify (LerpToggleButtonPanel != null && LerpToggleButtonBackground != null)) {
				LerpToggleButtonBackground.SnapTo (0.0f);
				// In live games against humans the panel comes up at once with the good-game
				// button, before results; otherwise the panel starts snapped off.
				if (SceneSingleton<GameController>.Instance.IsLive && SceneSingleton<GameController>.Instance.IsVsHuman) {
					LerpToggleButtonPanel.IsOn = true;
					showGoodGameButton (true);
				} else {
					LerpToggleButtonPanel.SnapTo (0.0f);
					showGoodGameButton (false);
				}
				MonoBehaviourUtil.SetGameObjectActive (GoodGameHint, false);
			}
			if (XDebug.Verify (Text != null)) {
				Text.text = getText ();
				if (StartTarget != null && EndTarget != null) {
					// Moves the banner from StartTarget to EndTarget; the second node carries a
					// time of 0.6.
					AnimPath.Animate (Text.gameObject, new AnimPath.Node[] { new AnimPath.Node (StartTarget.position, StartTarget.rotation, StartTarget.localScale, 0.0f), new AnimPath.Node (EndTarget.position, EndTarget.rotation, EndTarget.localScale, 0.6f) });
				}
			}
			if (Animator != null) {
				Animator.gameObject.SetActive (true);
				// winner is true only for Win, so a tie animates like a loss for this flag.
				Animator.SetBool ("winner", this.type == WinLoseController.Type.Win);
				Animator.SetTrigger (getAnimation ());
			}
		}

		/// <summary>
		/// Main Menu action: it runs the full end sequence and then exits the game.
		/// </summary>
		void exitGame ()
		{
			end(() => { SceneSingleton<GameController>.Instance.ExitGame(); });
		}

		/// <summary>
		/// Returns the click-off clip length, found by name through getClickOffAnimation, or 0 when
		/// there is no Animator or no clip matches.
		/// </summary>
		float hideGraphic ()
		{
			float clickOffTime = 0.0f;
			if (Animator != null)
			{
				Animator.SetTrigger ("clickOff");
				AnimationClip clip = Array.Find (Animator.runtimeAnimatorController.animationClips, ii => {
					return String.Compare (ii.name, getClickOffAnimation ()) == 0;
				});
				if (XDebug.Verify (clip != null)) {
					clickOffTime = clip.length;
				}
			}
			return clickOffTime;
		}

		/// <summary>
		/// Ends combat first, then turns off the tap text and panel and plays click-off; endAction
		/// runs only after fadeOut's 1 second plus the scene fade.
		/// </summary>
		void end (Action endAction)
		{
			GlobalSingleton<ClientController>.Instance.EndCombat ();
			if (TapToContinueText != null) {
				TapToContinueText.IsOn = false;
			}
			if (LerpToggleButtonPanel != null) {
				LerpToggleButtonPanel.IsOn = false;
			}
			hideGraphic ();
			if (XDebug.Verify (endAction != null)) {
				fadeOut (1f, endAction);
			}
		}

		public void HandlePlayAgain (int cur, int total, bool allPresent)
		{
			if(playAgainButton != null)
			{
				if(allPresent)
				{
					initButtonLocalized(playAgainButton, Localization.GetFormatted("WinLose_PlayAgainX", new object[] { cur, total }), requestRematch);
				}
				else
				{
					playAgainButton.Interactable = false;
					playAgainButton.LocalizeText = false;
					playAgainButton.Text = "WinLose_PlayAgain";
				}
			}
		}
	}
}
