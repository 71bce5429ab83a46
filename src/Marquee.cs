/*
 * Shows one text message at a time on a UI Text and queues the rest in order. Display either
 * replaces what is shown and drops the queue (interrupt) or waits its turn. Update hides a message
 * once its duration passes, and hideCurrent always pulls the next queued message, so a timeout, a
 * cancel and CancelAll all advance the queue the same way.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using BrisaTec;

namespace BrisaTec.Ccg
{
	public class Marquee : MonoBehaviour
	{
		public enum EntryBehavior
		{
			None,
			FadeIn,
			PopIn,
		}

		public enum ExitBehavior
		{
			None,
			FadeOut,
		}

		class Message
		{
			public int id;
			public string text;
			public TextAnchor anchor;
			public Color color;
			public float duration;
			/// <summary>
			/// Stays -1 until show stamps it with Time.time; Update measures the duration from that
			/// stamp.
			/// </summary>
			public float shownAt = -1f;
			public EntryBehavior entry;
			public ExitBehavior exit;
		}

		public Text Text;
		public float FadeTime = 0.25f;

		readonly List<Message> queue = new List<Message>();
		Message current;
		/// <summary>
		/// Starts at 1 so every issued id is positive, which lets callers keep -1 as "no message"
		/// for TryCancel.
		/// </summary>
		int nextId = 1;

		/// <summary>The text shown now (empty when nothing is shown).</summary>
		public string CurrentText { get { return current != null ? current.text : ""; } }

		public int Display(string text, float duration)
		{
			return Display(text, TextAnchor.MiddleCenter, Color.white, duration);
		}

		/// <summary>Queues a message (or replaces the shown one when interrupt is set) and returns its id.</summary>
		public int Display(string text, TextAnchor anchor, Color color, float duration, bool interrupt = true, int priority = -1,
			EntryBehavior entry = EntryBehavior.FadeIn, ExitBehavior exit = ExitBehavior.FadeOut)
		{
			var message = new Message
			{
				id = nextId++,
				text = text ?? "",
				anchor = anchor,
				color = color,
				duration = duration,
				entry = entry,
				exit = exit,
			};
			// Interrupt clears the queue before showing, and show overwrites current without
			// calling hideCurrent, so the old message is dropped without advancing the queue.
			if (interrupt)
			{
				queue.Clear();
				show(message);
			}
			else if (current == null)
			{
				show(message);
			}
			else
			{
				queue.Add(message);
			}
			return message.id;
		}

		/// <summary>Removes the message if it is still shown or queued; the id is set to -1.</summary>
		public bool TryCancel(ref int id)
		{
			if (id < 0)
			{
				return false;
			}
			int cancelId = id;
			// The caller's id is reset even when the message has already expired, so a second call
			// returns false at once.
			id = -1;
			if (current != null && current.id == cancelId)
			{
				hideCurrent();
				return true;
			}
			// Only queued messages are left to check; ids are unique, so at most one is removed.
			return queue.RemoveAll(m => m.id == cancelId) > 0;
		}

		public void CancelAll()
		{
			queue.Clear();
			hideCurrent();
		}

		void show(Message message)
		{
			current = message;
			current.shownAt = Time.time;
			if (Text != null)
			{
				Text.text = message.text;
				Text.alignment = message.anchor;
				Text.color = message.color;
				Text.gameObject.SetActive(true);
			}
		}

		void hideCurrent()
		{
			current = null;
			if (Text != null)
			{
				Text.text = "";
				Text.gameObject.SetActive(false);
			}
			// Queued messages are shown in the order they were added, one per hide.
			if (queue.Count > 0)
			{
				var next = queue[0];
				queue.RemoveAt(0);
				show(next);
			}
		}

		void Update()
		{
			// A duration of infinity never times out and stays until cancelled or replaced. With
			// duration 3 and shownAt 10, the message hides on the first frame where Time.time is
			// 13 or later.
			if (current != null && !float.IsInfinity(current.duration) && Time.time >= current.shownAt + current.duration)
			{
				hideCurrent();
			}
		}
	}
}
