/*
 * Drives a computer-controlled player's turn. Each frame while the game is live and this local AI
 * player may act, it builds a search object from a cloned game state and lets it think, either as
 * a coroutine or on one background thread that is created once and reused. When the search is
 * ready, it performs the best action found and resets. The history count recorded when a think
 * starts is compared with the game history, so any new action abandons the current think, and a
 * fresh one starts on a later frame. Abort is the shared reset, used on disable, at the end of the
 * play phase, at game end and after each performed action. Think statistics accumulate across
 * turns and are logged when the game ends.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;

using UnityEngine;
using UnityEngine.EventSystems;

using BrisaTec;

namespace BrisaTec.Ccg
{
	public class AI : MonoBehaviour, IEndPlayPhaseHandler, IEndGameHandler
	{
		Player myPlayer;
		AIConverser converser;

		/// <summary>
		/// Falls back to AIData.Default when the setup has none; SetupData itself is read here
		/// without a null check.
		/// </summary>
		AIData aiData { get { return myPlayer.SetupData.AIData ?? AIData.Default; } }

		public void Awake()
		{
			myPlayer = GetComponent<Player>();
		}

		/// <summary>
		/// Auto-reset event: each Set wakes the worker once, either to pick up new think parameters
		/// or to see the abort flag.
		/// </summary>
		AutoResetEvent thinkThreadEvent = new AutoResetEvent(false);
		/// <summary>
		/// Always cancels the current think through its token. With abortThread true it also sets
		/// the flag, wakes the worker so it can return, and joins it, which blocks the caller until
		/// the thread exits.
		/// </summary>
		void stopThinkThread(bool abortThread)
		{
			if (thinkCancellationTokenSource != null)
			{
				thinkCancellationTokenSource.Cancel();
				thinkCancellationTokenSource = null;
			}

			if (abortThread)
			{
				abortThinkThreadFlag = true;
				// Without this Set the worker would stay blocked in WaitOne and Join would never
				// return.
				thinkThreadEvent.Set();
				if (thinkThread != null)
				{
					thinkThread.Join();
					thinkThread = null;
				}
			}
		}

		public void OnDestroy()
		{
			stopThinkThread(true);
		}

		/// <summary>
		/// A converser is set up only when a mob is known. That is the setup's mobGuid, or, for an
		/// AI setup without one, the EmoteLike of the gauntlet mob matched by portrait. An existing
		/// AIConverser component is reused, and once converser is set it is not initialised again.
		/// </summary>
		public void Init()
		{
			GUID mobGuid = myPlayer.SetupData?.mobGuid ?? GUID.Invalid;
			if (mobGuid == GUID.Invalid && myPlayer.SetupData != null && myPlayer.SetupData.isAi)
			{
				GauntletMobData gauntletMobData = null;
				if (Util.MTSingleton<WorldDatabase>.Instance.GetGauntletMobs().ByPortraitGuid.TryGetValue(myPlayer.SetupData.portrait, out gauntletMobData))
					mobGuid = gauntletMobData.EmoteLike;
			}
			if (myPlayer.SetupData != null && mobGuid != GUID.Invalid && (converser == null))
			{
				converser = GetComponent<AIConverser>();
				if (converser == null)
				{
					converser = gameObject.AddComponent<AIConverser>();
				}

				if (XDebug.Verify(converser != null))
				{
					converser.Init(myPlayer, mobGuid);
				}
			}
		}

		public void Update()
		{
			if (GameRecorder.IsLive)
			{
				UpdatePlayPhase();
			}
		}

		public void OnDisable()
		{
			Abort();
		}

		public bool useWorkerThread = false;

		/// <summary>
		/// Three cases. While thinking, it keeps waiting unless history grew, in which case it
		/// aborts. With no search, it starts one. With a ready search, it records stats, performs
		/// the best action and aborts, so the next frame thinks about the next action.
		/// </summary>
		void UpdatePlayPhase()
		{
			// Stays 0, so beginThink takes its time-based budget rather than a fixed count.
			long thinkTime = 0;
			if (GameRecorder.IsLive && myPlayer.IsAi && myPlayer.IsLocal && GameController.IsGameValid &&
				GameController.Instance.SGame.IsGameOn && GameController.Instance.HasTurnBegun &&
				GameController.Instance.SGame.CanPerformAnyAction(myPlayer.Index) && TutorialController.CanThinkAI() &&
				!ClientController.Instance.IsSceneChanging)
			{
				if (IsThinking)
				{
					// History changed during the think, so the cloned state the search works on is
					// stale.
					if (thinkActionCount != GameController.Instance.History.Count)
					{
						Abort();
						return;
					}
				}
				else
				{
					if (sai == null)
					{
						// Example: if thinkActionCount is 7, History.Count is 7 and EndTurnReady
						// is true, no think starts; any other case records the count and thinks.
						if (!(thinkActionCount == GameController.Instance.History.Count && myPlayer.EndTurnReady))
						{
							thinkActionCount = GameController.Instance.History.Count;
							beginThink(thinkTime);
						}
					}
					else
					{
						// The timer runs only from beginThink until here or Abort, so stats are
						// taken once per finished think.
						if (turnThinkTimer.IsRunning)
						{
							turnThinkTimer.Stop();
							movesTaken++;
							maxMemoryUsedForMove = Math.Max(maxMemoryUsedForMove, sai.MaxMemory);
							totalThinkTime += sai.TimeSpent;
							totalMovesConsidered += sai.MovesConsidered;
							totalFirstMovesImproved += sai.FirstMovesImproved;
						}

						if (sai.ThinkError != null)
						{
							XDebug.LogWarning("AI ending turn prematurely due to think error: {0}", sai.ThinkError);
						}

						GameAction action = sai != null && sai.HasBestAction ? sai.BestAction : GameAction.Invalid;
						if (action.type == GameAction.Type.Invalid)
						{
							Abort();
						}
						else
						{
							// Acts only when stand-alone or connected. Otherwise sai stays set and
							// this branch is reached again each frame until a connection exists.
							if (!(!ClientController.Instance.IsStandAlone && !ClientController.Instance.IsConnected))
							{
								GamePerformer.Instance.Perform(myPlayer, action, true, false, 0, 0, false, (int)sai.MovesConsidered);

								if (!GameController.Instance.SGame.IsGameOn)
								{
									Abort();
								}
								else
								{
									// Remaining turn time is in seconds, converted to ms here.
									// Both branches reset through Abort; the threshold only
									// decides whether the out-of-time line is logged.
									if ((long)(GameController.Instance.GetTurnTimeRemaining() * 1000) <= aiData.AIThinkThreshold)
									{
										XDebug.Log("AI ending turn prematurely due to running out of time.");
										Abort();
									}
									else
									{
										Abort();
									}
								}
							}
						}
					}
				}
			}
			else
			{
				Abort();
			}
		}

		/// <summary>
		/// Cancels any think through its token but leaves the worker thread alive for reuse. It
		/// also stops the coroutine and pauses the stats timer. Calling it when idle changes
		/// nothing.
		/// </summary>
		public void Abort()
		{
			sai = null;
			stopThinkThread(false);
			if (thinkCoroutine != null)
			{
				StopCoroutine(thinkCoroutine);
				thinkCoroutine = null;
			}

			turnThinkTimer.Stop();
		}

		public void OnEndPlayPhase()
		{
			Abort();
		}

		/// <summary>
		/// Incremented before every build, so the first search gets seed 2 and each build a new
		/// seed.
		/// </summary>
		ulong rngseed = 1;
		private SAIBase buildAi()
		{
			// The search works on a clone flagged as non-omniscient and as an AI think, never on
			// the live game state.
			SGame rgg_sgame = GameController.Instance.SGame.Clone(true, true, myPlayer.Index);
			rgg_sgame.IsPreview = false;
			rgg_sgame.IsNonOmniscient = true;
			rgg_sgame.IsAiThink = true;

			var aiData = this.aiData;
			switch (aiData.aiType)
			{
				case AIType.Default:
				case AIType.MonteCarlo:
					// Created on first use and kept across turns, shared by both Monte Carlo
					// types; the tutorial AIs receive none.
					if (longtermMemory == null)
						longtermMemory = new SAILongTermMemory();
					return new SAI2(aiData, rgg_sgame, myPlayer.Index, ++rngseed, longtermMemory);
				case AIType.MonteCarloExperimental:
					if (longtermMemory == null)
						longtermMemory = new SAILongTermMemory();
					return new SAI3(aiData, rgg_sgame, myPlayer.Index, ++rngseed, longtermMemory);
				case AIType.Tutorial01:
					return new AITutorial01(aiData, rgg_sgame, myPlayer.Index, ++rngseed);
				case AIType.StoryTutorial01:
					return new AIStoryTutorial01(aiData, rgg_sgame, myPlayer.Index, ++rngseed);
				case AIType.StoryTutorial02:
					return new AIStoryTutorial02(aiData, rgg_sgame, myPlayer.Index, ++rngseed);
				case AIType.StoryTutorial03:
					return new AIStoryTutorial03(aiData, rgg_sgame, myPlayer.Index, ++rngseed);
				case AIType.StoryTutorial04:
					return new AIStoryTutorial04(aiData, rgg_sgame, myPlayer.Index, ++rngseed);
				default:
					XDebug.LogError("Invalid AIType: {0}.", aiData.aiType);
					return null;
			}
		}

		/// <summary>
		/// True only while the mechanism for the current mode exists and the search has not
		/// reported ready.
		/// </summary>
		public bool IsThinking
		{
			get
			{
				if (useWorkerThread)
				{
					return (thinkThread != null) && sai != null && !sai.IsReady;
				}
				else
				{
					return (thinkCoroutine != null) && sai != null && !sai.IsReady;
				}
			}
		}

		/// <summary>
		/// Does nothing until a Monte Carlo AI has been built, since only that creates the
		/// long-term memory.
		/// </summary>
		public void OnPerformedAction(GameAction action, SGame gs)
		{
			if (longtermMemory != null)
			{
				longtermMemory.OnPerformedAction(myPlayer.Index, action, gs);
			}
		}

		/// <summary>
		/// Takes and clears the pending params under the lock, so each set runs at most once. A
		/// wake that finds no search does nothing.
		/// </summary>
		void thinkThreadFn()
		{
			while (true)
			{
				thinkThreadEvent.WaitOne();
				if (abortThinkThreadFlag)
				{
					return;
				}

				ThinkParams tp;
				lock (this)
				{
					tp = thinkParams;
					thinkParams = default(ThinkParams);
				}
				if (tp.SAi != null)
				{
					tp.SAi.Think(tp.ThinkTime, tp.MinCount, tp.CancellationToken);
				}
			}
		}

		struct ThinkParams
		{
			public SAIBase SAi;
			public long ThinkTime;
			public long MinCount;
			public CancellationToken CancellationToken;
		}
		ThinkParams thinkParams;

		const long thinkTimeSlice = 20;
		Stopwatch turnThinkTimer = new Stopwatch();
		/// <summary>
		/// thinkTime is the remaining turn ms minus the end-turn buffer. Example: with 9 s left,
		/// buffer 1000 and AIThinkTime 5000, thinkTime is 8000, allowedTime is 5000 and minCount is
		/// AIThinkMin. With 3 s left, thinkTime is 2000, allowedTime is 2000 and minCount is 0. A
		/// non-zero fixedCount gives allowedTime 0 and uses fixedCount as minCount.
		/// </summary>
		void beginThink(long fixedCount = 0)
		{
			if (!XDebug.Verify(!IsThinking))
			{
				return;
			}

			sai = buildAi();

			long thinkTime = (long)(GameController.Instance.GetTurnTimeRemaining() * 1000);
			thinkTime -= aiData.AIThinkTimeEndTurnBuffer;
			long allowedTime = fixedCount == 0 ? Math.Min(thinkTime, aiData.AIThinkTime) : 0;
			long minCount = fixedCount == 0 ? (thinkTime >= aiData.AIThinkTime ? aiData.AIThinkMin : 0) : fixedCount;

			if (useWorkerThread)
			{
				turnThinkTimer.Start();

				// Cancels an earlier think's token before a new source replaces it.
				stopThinkThread(false);

				thinkCancellationTokenSource = new CancellationTokenSource();
				// Written under the same lock that thinkThreadFn reads under.
				lock (this)
				{
					thinkParams.SAi = sai;
					thinkParams.ThinkTime = allowedTime;
					thinkParams.MinCount = minCount;
					thinkParams.CancellationToken = thinkCancellationTokenSource.Token;
				}
				Thread.MemoryBarrier();
				thinkThreadEvent.Set();

				if (thinkThread == null)
				{
					thinkThread = new Thread(thinkThreadFn);
					thinkThread.Start();
				}
			}
			else
			{
				turnThinkTimer.Start();

				thinkCoroutine = sai.ThinkCoroutine(allowedTime, minCount, thinkTimeSlice);
				StartCoroutine(thinkCoroutine);
			}
		}

		/// <summary>
		/// totalThinkTime grows only where movesTaken is incremented, so the per-move division has
		/// movesTaken of at least 1. Dividing by 1000 gives seconds, and the two divisions by 1024
		/// turn bytes into MB.
		/// </summary>
		public void OnEndGame(int winnerIndex)
		{
			Abort();

			if (totalThinkTime > 0)
			{
				double totalThinkTimeSeconds = totalThinkTime / 1000f;
				XDebug.Log("Player {0} TotalThinkTime: {1:F2} s, MaxMemoryUseForMove {2} MB\n" +
							"MovesTaken: {3}, Time/Move: {4:F2} s, MovesConsidered/Sec: {5}, FirstMovesImproved: {6}\n",
					myPlayer.Index, totalThinkTimeSeconds, maxMemoryUsedForMove / 1024 / 1024,
					movesTaken, totalThinkTimeSeconds / movesTaken,
					(long)(totalMovesConsidered / totalThinkTimeSeconds), totalFirstMovesImproved);
			}
		}

		Thread thinkThread;
		/// <summary>
		/// Volatile so the worker sees a value set on the main thread.
		/// </summary>
		volatile bool abortThinkThreadFlag;
		CancellationTokenSource thinkCancellationTokenSource;

		IEnumerator thinkCoroutine;

		SAIBase sai;

		/// <summary>
		/// History count captured when the current think began.
		/// </summary>
		int thinkActionCount;

		// Stats for AI think.
		long movesTaken = 0;
		long maxMemoryUsedForMove = 0;
		long totalThinkTime = 0;
		long totalMovesConsidered = 0;
		long totalFirstMovesImproved = 0;

		SAILongTermMemory longtermMemory = null;
	}
}
