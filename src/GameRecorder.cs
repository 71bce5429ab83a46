/*
 * Drives the replay and spectating of a game and holds the replay speed and pause state. Start,
 * called once the board is set up, creates the single instance unless the game is live. Update
 * then hands the recorded action and event nodes one at a time to GamePerformer, waiting between
 * them according to the ReplaySpeed mode and until the board is idle. Speed and pause are static
 * and reach Unity through Time.timeScale, which is never set while the game is live. Append adds
 * nodes arriving for a spectated game, and Jump either hurries forward or reloads the combat scene
 * to replay up to an earlier turn.
 */
using System;
using BrisaTec;
using BrisaTec.Util;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace BrisaTec.Ccg
{
	public class GameRecorder
	{
		public static readonly string[] ReplaySpeedText = new string[]
		{
			"ReplaySpeed_Slowest",
			"ReplaySpeed_Slow",
			"ReplaySpeed_Normal",
			"ReplaySpeed_Fast",
			"ReplaySpeed_Fastest",
		};

		/// <summary>
		/// Time scale for each speed setting, indexed by speedSetting from 0 to 4 in step with
		/// ReplaySpeedText; the normal setting 2 maps to 1.0, and setting 4 plays four times as
		/// fast.
		/// </summary>
		static readonly float[] speeds = new float[] { 0.25f, 0.5f, 1.0f, 2.0f, 4.0f };

		public const int MinSpeedSetting = 0;
		public const int MaxSpeedSetting = 4;
		const int normalSpeedSetting = 2;

		// Pause between replayed actions when the recorded times are not followed.
		const float shortActionDelay = 0.5f;

		static GameRecorder instance;
		static ReplayType replayType = ReplayType.Live;
		static int speedSetting = normalSpeedSetting;
		static bool isPaused;

		GameController controller;
		GameHistory history;
		ReplaySpeed replaySpeed;
		int replayToTurn;
		int nextNode;
		float waitUntil;
		long lastNodeTime;

		public static GameRecorder Instance { get { return instance; } }
		public static bool IsInstantiated { get { return instance != null; } }

		/// <summary>The shown game is played now by its players (not a replay, not spectated).</summary>
		public static bool IsLive { get { return replayType == ReplayType.Live; } }
		public static bool IsReplay { get { return replayType == ReplayType.Replay; } }
		public static bool IsPaused { get { return isPaused; } }

		public static int SpeedSetting
		{
			get { return speedSetting; }
			set
			{
				// Out-of-range values are clamped, so a setting of 7 becomes 4 and GameSpeed never
				// indexes past the array.
				speedSetting = Mathf.Clamp(value, MinSpeedSetting, MaxSpeedSetting);
				applyTimeScale();
			}
		}

		public static float GameSpeed { get { return speeds[speedSetting]; } }

		public static void SetPause(bool value)
		{
			isPaused = value;
			applyTimeScale();
		}

		static void applyTimeScale()
		{
			// A live game keeps whatever time scale it has; speed and pause only take effect in
			// replays.
			if (IsLive)
			{
				return;
			}
			// A time scale of 0 freezes Time.time, so the waitUntil deadlines in Update stop
			// advancing too; at speed 2 a 3-second wait passes in 1.5 real seconds.
			Time.timeScale = isPaused ? 0f : GameSpeed;
		}

		/// <summary>Called by the GameController once the board is set up.</summary>
		public static void Start(GameController controller, ReplayType type, GameHistory history, ReplaySpeed replaySpeed, int replayToTurn)
		{
			replayType = type;
			isPaused = false;
			// Live games get no instance, so Instance is null and callers have to check
			// IsInstantiated.
			if (type == ReplayType.Live)
			{
				instance = null;
				return;
			}
			instance = new GameRecorder();
			instance.controller = controller;
			// A null history becomes an empty one, so a spectated game can start with nothing and
			// grow through Append.
			instance.history = history ?? new GameHistory();
			instance.replaySpeed = replaySpeed;
			instance.replayToTurn = replayToTurn;
			instance.nextNode = 0;
			// The first node is held back for one second after the start.
			instance.waitUntil = Time.time + 1.0f;
			instance.lastNodeTime = 0;
			applyTimeScale();
		}

		public static void Shutdown()
		{
			instance = null;
			replayType = ReplayType.Live;
			isPaused = false;
		}

		/// <summary>New nodes of a spectated game arrive here.</summary>
		public void Append(GameHistory.INode node)
		{
			// A node of any other kind is dropped.
			var action = node as GameHistory.GameActionNode;
			if (action != null)
			{
				history.Add(action);
			}
			var gameEvent = node as GameHistory.GameEventNode;
			if (gameEvent != null)
			{
				history.Add(gameEvent.Event);
			}
		}

		public bool HasMoreActions { get { return history != null && nextNode < history.Count; } }

		bool isCatchingUp
		{
			get { return controller != null && controller.SGame != null && controller.SGame.Turn < replayToTurn; }
		}

		/// <summary>Moves the replay: forward skips the waits, backward restarts the replay up to an earlier turn.</summary>
		public void Jump(float seconds)
		{
			if (controller == null || controller.SGame == null)
			{
				return;
			}
			if (seconds >= 0f)
			{
				waitUntil = Time.time;
				// Moving forward clears the current wait and sets the catch-up target to at least
				// the next turn, so Update performs nodes back to back until the turn advances.
				replayToTurn = Math.Max(replayToTurn, controller.SGame.Turn + 1);
				return;
			}
			var parameters = GlobalSingleton<CombatSceneParameters>.Instance;
			parameters.ReplayType = replayType;
			parameters.History = history;
			parameters.SGame = null;
			parameters.GameSetup = controller.GameSetup;
			// Moving backward hands the whole history to a freshly loaded combat scene, which
			// replays up to one turn before the current one and never below 0; on turn 5 it
			// replays to turn 4.
			parameters.ReplayToTurn = Math.Max(0, controller.SGame.Turn - 1);
			// The static instance and replay state are cleared before the scene is reloaded.
			Shutdown();
			SceneManager.LoadScene(Globals.CombatSceneName);
		}

		/// <summary>Driven by GamePerformer.Update while the game is not live: performs the next recorded node when its time has come and the board is idle.</summary>
		public void Update()
		{
			if (isPaused || controller == null || history == null || !GameController.IsGameValid)
			{
				return;
			}
			if (nextNode >= history.Count)
			{
				return;
			}
			// While catching up, a node is performed on every Update, ignoring both the wait and
			// the presentation queue.
			bool catchingUp = isCatchingUp;
			if (!catchingUp)
			{
				if (Time.time < waitUntil || !GamePerformer.Instance.PresentationQueueEmpty)
				{
					return;
				}
			}

			var node = history[nextNode];
			// The index moves on before the node is performed, so a failing node is logged and
			// skipped rather than retried.
			nextNode++;
			// A node of neither kind keeps the previous time, which gives no delay under Original
			// speed.
			long nodeTime = lastNodeTime;
			var actionNode = node as GameHistory.GameActionNode;
			var eventNode = node as GameHistory.GameEventNode;
			if (actionNode != null)
			{
				nodeTime = actionNode.Time;
				// The recorded account id picks the acting player; a missing player fails the
				// verify and the action is skipped.
				int playerIndex = controller.SGame.GetPlayer(actionNode.AccountId);
				var player = GameController.GetPlayer(playerIndex);
				if (XDebug.Verify(player != null, "GameRecorder: no player for account {0}", actionNode.AccountId))
				{
					bool ignoreChecksums = GlobalSingleton<CombatSceneParameters>.Instance.IgnoreChecksums;
					// With IgnoreChecksums set, zeros are passed in place of the recorded
					// checksums.
					string error = GamePerformer.Instance.Perform(player, actionNode.Action, false, false,
						ignoreChecksums ? 0 : actionNode.PreChecksum, ignoreChecksums ? 0 : actionNode.PostChecksum, true, actionNode.MovesConsidered);
					if (error != null)
					{
						XDebug.LogWarning("GameRecorder: replayed action {0} failed: {1}", nextNode - 1, error);
					}
				}
			}
			else if (eventNode != null)
			{
				nodeTime = eventNode.Time;
				if (eventNode.Event != null)
				{
					GamePerformer.Instance.Perform(eventNode.Event, false);
				}
			}

			float delay;
			switch (replaySpeed)
			{
			case ReplaySpeed.Original:
				// Original speed follows the recorded gaps in milliseconds: nodes at 12000 and
				// 15500 give 3.5 seconds, and any gap is held between 0 and 30 seconds.
				delay = Mathf.Clamp((nodeTime - lastNodeTime) / 1000f, 0f, 30f);
				break;
			case ReplaySpeed.Fast:
				delay = 0f;
				break;
			// Every other mode waits the fixed short delay.
			default:
				delay = shortActionDelay;
				break;
			}
			lastNodeTime = nodeTime;
			waitUntil = Time.time + delay;
		}
	}
}
