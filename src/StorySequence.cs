/*
 * Holds the story rows that share one mission and trigger. It derives the sequence's total length
 * and a time-ordered list of the abilities those rows carry.
 */
using BrisaTec.Util;

using System.Collections.Generic;
using UnityEngine;

namespace BrisaTec.Ccg
{
	/// <summary>
	/// Container for generated story events
	/// </summary>
	public class StorySequence
	{
		public List<StoryData> Sequence = new List<StoryData>();
		/// <summary>
		/// Returns the largest TimeEnd in the sequence, floored at 0. An empty or null list gives
		/// 0.
		/// </summary>
		public float CalcSequenceLength()
		{
			float length = 0f;
			if (Sequence != null)
			{
				foreach (StoryData story in Sequence)
					length = XMath.Max(length, story.TimeEnd);
			}
			return length;
		}

		/// <summary>
		/// Each ability is stamped with its row's TimeStart and then sorted by time. List.Sort is
		/// not stable, so abilities with equal start times may come back in any order.
		/// </summary>
		public StoryAbilityEvent[] GetAbilityEvents()
		{
			var stories   = new List<StoryAbilityEvent>();
			foreach (StoryData story in Sequence)
			{
				if (story.Abilities != null)
				{
					foreach (SCardAbility ability in story.Abilities)
					{
						var abilityEvent = new StoryAbilityEvent();
						abilityEvent.Time = story.TimeStart;
						abilityEvent.Ability = ability;
						stories.Add(abilityEvent);
					}
				}
			}
			stories.Sort((a, b) => { return a.Time.CompareTo(b.Time); });
			return stories.ToArray();
		}
		
		/// <summary>
		/// Returns the same abilities as GetAbilityEvents, in the same time order, without the
		/// times.
		/// </summary>
		public SCardAbility[] GetAbilities()
		{
			StoryAbilityEvent[] events = GetAbilityEvents();
			var results = new List<SCardAbility>();
			foreach (var item in events)
				results.Add(item.Ability);
			return results.ToArray();
		}
	}
}
