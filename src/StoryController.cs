using System;
using System.Collections;
using UnityEngine;
using BrisaTec;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
	public class StoryController : MonoBehaviour
	{
		StorySequence current;
		Action onEnd;
		Coroutine playing;

		public bool IsPlaying { get { return current != null; } }
		public StorySequence Current { get { return current; } }

		/// <summary>Plays the sequence of the mission for the trigger; onEnd runs when it ends or when there is none.</summary>
		public void Show(GUID missionGuid, StoryTriggerEvent trigger, Action onEnd, bool pauseGame)
		{
			Stop();
			var sequence = MTSingleton<WorldDatabase>.Instance.storydb.GetStorySequence(missionGuid, trigger);
			if (sequence == null)
			{
				if (onEnd != null)
				{
					onEnd();
				}
				return;
			}
			current = sequence;
			this.onEnd = onEnd;
			playing = StartCoroutine(play(sequence.CalcSequenceLength()));
		}

		public void Stop()
		{
			if (playing != null)
			{
				StopCoroutine(playing);
				playing = null;
			}
			finish();
		}

		IEnumerator play(float length)
		{
			float end = Time.time + length;
			while (Time.time < end)
			{
				yield return null;
			}
			playing = null;
			finish();
		}

		void finish()
		{
			var end = onEnd;
			current = null;
			onEnd = null;
			if (end != null)
			{
				end();
			}
		}
	}
}
