/*
 * Holds one team's ordered list of Lane components. Init fills the list from this object's
 * children when it is empty, hides the surplus and trims the list to the lane count. Index-based
 * lookups then return null instead of throwing when an index falls outside the list. Validate
 * checks the shown creatures and enchantments against the game state lane by lane.
 */
using System.Collections.Generic;
using UnityEngine;
using BrisaTec;

namespace BrisaTec.Ccg
{
	public class Lanes : MonoBehaviour
	{
		/// <summary>
		/// Entries may be null; every accessor below skips or tolerates them.
		/// </summary>
		public List<Lane> lanes = new List<Lane>();

		Team team;

		public Team Team { get { return team; } }
		public int Count { get { return lanes.Count; } }
		public List<Lane> LaneList { get { return lanes; } }

		/// <summary>
		/// Lazily yields occupied lanes' creatures in lane order; empty lanes are skipped.
		/// </summary>
		public IEnumerable<Creature> Creatures
		{
			get
			{
				foreach (var lane in lanes)
				{
					if (lane != null && lane.CreatureInLane != null)
					{
						yield return lane.CreatureInLane;
					}
				}
			}
		}

		public IEnumerable<LaneEnchantment> Enchantments
		{
			get
			{
				foreach (var lane in lanes)
				{
					if (lane != null && lane.Enchantment != null)
					{
						yield return lane.Enchantment;
					}
				}
			}
		}

		/// <summary>Takes the lanes under this object in their order; extra ones are hidden.</summary>
		public void Init(Team team, int laneCount)
		{
			// The list is only filled when empty, so lanes assigned in the Inspector are kept as
			// given. The search includes inactive children.
			this.team = team;
			if (lanes.Count == 0)
			{
				lanes.AddRange(GetComponentsInChildren<Lane>(true));
			}
			// Too few lanes is reported but not fatal: all of them stay active and nothing is
			// removed.
			XDebug.Verify(lanes.Count >= laneCount, "{0}: {1} lanes for {2}", team, lanes.Count, laneCount);
			for (int i = 0; i < lanes.Count; i++)
			{
				if (lanes[i] != null)
				{
					// Example: with four lanes and a laneCount of 3, lanes 0 to 2 are shown and
					// lane 3 is hidden.
					lanes[i].gameObject.SetActive(i < laneCount);
				}
			}
			// The trim comes after hiding, so the removed lanes are already inactive. After this,
			// Count equals laneCount, and a second Init does not refill the list.
			if (lanes.Count > laneCount)
			{
				lanes.RemoveRange(laneCount, lanes.Count - laneCount);
			}
		}

		public Lane Get(int index)
		{
			// Any out-of-range index returns null, so the GetCreature and GetEnchantment helpers
			// built on it also never throw.
			return index >= 0 && index < lanes.Count ? lanes[index] : null;
		}

		public Creature GetCreature(int index)
		{
			var lane = Get(index);
			return lane != null ? lane.CreatureInLane : null;
		}

		public LaneEnchantment GetEnchantment(int index)
		{
			var lane = Get(index);
			return lane != null ? lane.Enchantment : null;
		}

		/// <summary>The shown lanes hold the creatures and enchantments the game state has in them.</summary>
		public bool Validate(SLanes slanes)
		{
			bool result = true;
			// Only indexes present on both sides are compared; extra lanes on either side are not
			// checked.
			for (int i = 0; i < lanes.Count && i < slanes.Count; i++)
			{
				var slane = slanes[i];
				var creature = GetCreature(i);
				IID expected = slane.creature != null ? slane.creature.Iid : IID.Invalid;
				IID shown = creature != null ? creature.Iid : IID.Invalid;
				// The non-short-circuit &= makes every lane's check run and log, even after an
				// earlier mismatch.
				result &= XDebug.Verify(expected == shown, "{0} lane {1}: creature {2} shown, {3} in the game", team, i, shown, expected);
				var enchantment = GetEnchantment(i);
				IID expectedEnchantment = slane.enchantment != null ? slane.enchantment.Iid : IID.Invalid;
				IID shownEnchantment = enchantment != null ? enchantment.Iid : IID.Invalid;
				result &= XDebug.Verify(expectedEnchantment == shownEnchantment, "{0} lane {1}: enchantment {2} shown, {3} in the game", team, i, shownEnchantment, expectedEnchantment);
			}
			return result;
		}
	}
}
