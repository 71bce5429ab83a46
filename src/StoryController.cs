using System;
using System.Collections;
using UnityEngine;
using UnityEngine.UI;
using BrisaTec;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
	public class StoryController : MonoBehaviour
	{
		/// <summary>The view each entry of the sequence shows its translated text on, at its anchor.</summary>
		public Text StoryText;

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
			playing = StartCoroutine(play(sequence));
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

		IEnumerator play(StorySequence sequence)
		{
			float start = Time.time;
			float end = start + sequence.CalcSequenceLength();
			while (Time.time < end)
			{
				// Each entry shows from its start to its end; a later entry shows over an earlier one.
				float time = Time.time - start;
				show(sequence.Sequence.FindLast(story => time >= story.TimeStart && time < story.TimeEnd));
				yield return null;
			}
			playing = null;
			finish();
		}

		void show(StoryData story)
		{
			StoryText.gameObject.SetActive(story != null);
			if (story != null)
			{
				StoryText.text = Localization.Get(story.Text);
				// The anchors from TopLeft to BottomRight are the text's nine alignments, in order.
				StoryText.alignment = (TextAnchor)(story.Anchor - StoryData.AnchorType.TopLeft);
			}
		}

		void finish()
		{
			show(null);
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
