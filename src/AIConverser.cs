/*
 * Makes an AI player speak emotes from its mob data. It greets once when the live game starts at
 * turn 0, says a win or lose line at game end based on its relation to the winner, and echoes
 * emotes it receives after a delay. Outgoing emotes pick a weighted index and are sent through
 * GamePerformer as EmoteEvents. PerformEmote is the display side: it turns a class and index into
 * text shown over the player, or hands classes 12 and above to the player's emote control. isValid
 * guards each entry point, so nothing happens until Init finds the mob.
 */
using System;
using System.Collections;
using System.Linq;

using UnityEngine;

using BrisaTec;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
	public class AIConverser : MonoBehaviour, IEndGameHandler
	{
		Player player;
		MobData mobData;
		
		float lastResponse;
		Coroutine pendingResponse;

		/// <summary>
		/// Only Initialized has work: it moves to Idle after the greeting, so the greeting plays
		/// once per Init.
		/// </summary>
		enum State
		{
			Initialized,
			Idle,
		}
		State state;

		bool isValid { get { return player != null && mobData != null; } }

		public void Init(Player player, GUID mobGuid)
		{
			if (XDebug.Verify(player != null))
			{
				this.player = player;
				mobData = WorldDatabase.Instance.GetMob(mobGuid);
				XDebug.Verify(mobData != null);

				state = State.Initialized;
			}
		}

		public void Update()
		{
			if (isValid)
			{
				switch (state)
				{
					case State.Initialized:
						if (SceneSingleton<GameController>.IsInstantiated &&
							SceneSingleton<GameController>.Instance.IsGameStarted &&
							SceneSingleton<GameController>.Instance.SGame.Turn == 0 &&
							SceneSingleton<GameController>.Instance.IsLive)
						{
							state = State.Idle;
							emote(EmoteClass.Greeting);
						}
						break;
				}
			}
		}

		private void emote(EmoteClass emoteClass)
		{
			// Indexed by the EmoteClass value; an empty or null entry means the mob has no emote
			// of that class.
			string emoteDef = mobData.Emotes[(int)emoteClass];
			if (!string.IsNullOrEmpty(emoteDef))
			{
				// A negative index fails verification and nothing is sent.
				int index = Localization.GetWeightedIndex(emoteDef);
				if (XDebug.Verify(index >= 0))
				{
					GamePerformer.Instance.Perform(new EmoteEvent(player.Index, (int)emoteClass, index), true);
				}
			}
		}

		private IEnumerator emoteWithDelayCoroutine(EmoteClass emoteClass, float delay)
		{
			yield return new WaitForSeconds(delay);
			emote(emoteClass);
			pendingResponse = null;
		}
		/// <summary>
		/// Only one delayed response is queued at a time; requests made while one is pending are
		/// dropped.
		/// </summary>
		private void emoteWithDelay(EmoteClass emoteClass, float delay)
		{
			if (pendingResponse == null)
			{
				pendingResponse = StartCoroutine(emoteWithDelayCoroutine(emoteClass, delay));
			}
		}
		
		public void OnEndGame(int winnerIndex)
		{
			if (isValid)
			{
				Relation rel = GameController.Instance.GetRelation(player.Index, winnerIndex);
				if (rel.IsRelationHostile())
				{
					emote(EmoteClass.Lose);
				}
				else if (rel.IsRelationFriendly())
				{
					emote(EmoteClass.Win);
				}
			}
		}

		public void PerformEmote(int emoteClass, int index)
		{
			if (isValid && XDebug.Verify(emoteClass >= 0))
			{
				// Classes below 12 read text from mobData.Emotes; higher ones go to the extended
				// emote control.
				if (emoteClass < 12)
				{
					string emoteDef = mobData.Emotes[emoteClass];
					// Only null is skipped here, while emote also skips empty strings.
					if (emoteDef != null)
					{
						string emoteText = Localization.GetWeighted(emoteDef, index);
						if (XDebug.Verify(!string.IsNullOrEmpty(emoteText)))
						{
							Color32 color = mobData.EmoteColor.FromRgba();
							Color32 backgroundColor = mobData.EmoteBackgroundColor.FromRgba();
							player.Emote(emoteText, mobData.EmoteDisplayTime, mobData.EmoteDisplayIncrement, color, backgroundColor, mobData.EmoteFont, mobData.EmoteFontSize);
						}
					}
				}
				else
				{
					Emote emote = player.EmoteControl;
					if (XDebug.Verify(emote != null))
					{
						emote.PerformExtended(emoteClass, index);
					}
				}
			}
		}
		
		public void OnEmote(Player emotingPlayer, EmoteClass emoteClass)
		{
			if (isValid)
			{
				// Example: a response at Time 10.0 blocks replies until 11.0, and a response still
				// pending blocks too. The reply uses the same class it received.
				if (Time.time - lastResponse >= 1.0f && pendingResponse == null)
				{
					EmoteClass response = emoteClass;
					emoteWithDelay(response, mobData.EmoteReactionDelay);
					lastResponse = Time.time;
				}
			}
		}
	}
}
