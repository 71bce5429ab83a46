/*
 * Holds one player's row of lane slots. Each slot pairs an optional creature with an optional lane
 * enchantment, and a parallel list of lane entities serves control checks. Only a primary player
 * allocates the lists: Init does it for a new game, and OnAfterJsonDeserialize1Self does it after
 * loading, where lanes come from JSON and lane entities are rebuilt. OnAfterJsonDeserialize2Post
 * follows that first pass. The set and remove methods keep each slot and the occupant's own lane
 * field in step, and the phase, checksum and print methods walk lanes in index order.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text;
using BrisaTec;
using BrisaTec.Util;
using BrisaTec.Ccg;

namespace BrisaTec.Ccg
{
    [System.Serializable]
    public struct SLanes
    {
		//
		// Data:
		[System.NonSerialized][SerializeToJson] List<SLane>      lanes;
		[System.NonSerialized]                  List<SLaneEntity> laneEntities;

		// Indices:
		public const	int IndexInvalid	= -1;

		// Properties:
		public int Count   { get { return lanes.Count; } }
		public SLane this[int ii] { get {return lanes[ii];} }
		/// <summary>
		/// Stays false until Init or deserialization allocates lanes, and stays false for
		/// non-primary players; Count, the indexer and IsValidIdx all need lanes allocated.
		/// </summary>
		public bool IsValid { get { return(lanes != null); } }

		// Functions:
		public bool IsValidIdx(int ii) { return (ii >= 0 && ii < lanes.Count); }

		//
		//
		public void Init(SPlayer player)
		{
			SGame sgame = player.SGame; if(!XDebug.Verify(sgame != null)) return;
			// Non-primary players return here with both lists null, so their SLanes stays invalid
			// and the null-guarded loops below do nothing for them.
			if (!player.IsPrimaryPlayer)
				return;
			int playerIndex = player.Index;
			int teamIndex = sgame.GetTeamIndex(playerIndex);

			// Both lists get one entry per lane, so index i in lanes and in laneEntities describes
			// the same lane.
			int lanes_per_side = sgame.LanesPerSide;

			lanes = new List<SLane>(lanes_per_side);
			laneEntities = new List<SLaneEntity>(lanes_per_side);

			for (int laneIndex = 0; laneIndex < lanes_per_side; laneIndex++)
			{
				// Sets creature and enchantment to null
				lanes.Add(new SLane(null, null));
				laneEntities.Add(new SLaneEntity(sgame, teamIndex, laneIndex));
			}
		}

		//
		//
		public bool OnAfterJsonDeserialize1Self(SPlayer player)
		{
			SGame sgame = player.SGame; if(!XDebug.Verify(sgame != null)) return false;

			if (!player.IsPrimaryPlayer)
				return true;
			int player_idx = player.Index;
			int team_index = sgame.GetTeamIndex(player_idx);

			// A save without lane data still gets a full row of empty lanes sized from
			// LanesPerSide; a saved row keeps its own length.
			if (lanes == null)
			{
				int lanes_per_side = sgame.LanesPerSide;

				lanes = new List<SLane>(lanes_per_side);
				for (int laneIndex = 0; laneIndex < lanes_per_side; ++laneIndex)
				{
					lanes.Add(new SLane(null, null));
				}
			}

			// Lane entities are not saved, so they are rebuilt here to match lanes.Count; the
			// first lane whose own fix-up fails stops the rebuild, and the failure is passed up.
			laneEntities = new List<SLaneEntity>(lanes.Count);
			for (int laneIndex = 0; laneIndex < lanes.Count; ++laneIndex)
			{
				if (!lanes[laneIndex].OnAfterJsonDeserialize1Self(sgame, player)) return false;
				laneEntities.Add(new SLaneEntity(sgame, team_index, laneIndex));
			}

			return true;
		}

		//
		//
		public bool OnAfterJsonDeserialize2Post(SPlayer player)
		{
			SGame sgame = player.SGame;
			if (!player.IsPrimaryPlayer)
				return true;
			// Relies on the first pass having set lanes for a primary player, since lanes is read
			// here without a null check.
			foreach (SLane lane in lanes)
				if (!lane.OnAfterJsonDeserialize2Post(sgame, player)) return false;
			return true;
		}

		//
		// Player lane action functions:
		public bool CanControl(SGame sgame, int playerIndex, int laneIndex)
		{
			// The owning player and team come from the lane entity rather than from this player,
			// and the game makes the final decision.
			if(!XDebug.Verify(IsValidIdx(laneIndex))) return false;
			var laneEntity    = laneEntities[laneIndex];
			int laneTeam      = laneEntity.TeamIndex;
			int lanePlayerIdx = laneEntity.GetPlayerIdx(sgame);
			return sgame.CanControl(playerIndex, lanePlayerIdx, laneTeam, laneIndex);
		}

		//
		//
		public SLaneEntity GetLaneEntity(int laneIndex)
		{
			if(!XDebug.Verify(laneEntities != null)) return null;
			return                   laneEntities[laneIndex];
		}

		//
		// Creature functions:
		public SCreature GetCreature(int ii)
		{
			if(IsValidIdx(ii))
			{
				// An out-of-range index, an empty lane and a creature with an invalid Iid all give
				// null; the last case also fails the Verify check.
				var creature = lanes[ii].creature;
				if(creature != null)
				{
					if(XDebug.Verify(creature.Iid.IsValid))
						return creature;
				}
			}
			return null;
		}

		//
		//
		public void SetCreature(int ii, SCreature creature)
		{
			// Placing into an occupied lane is rejected, so the current creature must be removed
			// first; the lane's enchantment is carried into the new lane value.
			if(!XDebug.Verify(IsValidIdx(ii) && creature != null)) return;
			if(!XDebug.Verify(lanes[ii].creature == null))         return;
			lanes[ii] = new SLane(creature, lanes[ii].enchantment);
			// The creature records its own lane so that RemoveCreature can find the slot without
			// searching.
			creature.lane = ii;
		}

		//
		//
		public void RemoveCreature(SCreature creature)
		{
			if(!XDebug.Verify(creature != null &&
							  IsValidIdx(creature.lane)))                return;
			// Only the creature actually stored at its recorded lane can be removed.
			if(!XDebug.Verify(lanes[creature.lane].creature == creature)) return;
			lanes[creature.lane] = new SLane(null, lanes[creature.lane].enchantment);
			// Moves the creature's lane out of range: any lane below 20 becomes negative, which
			// IsValidIdx rejects, so lane 3 becomes -17.
			creature.lane = creature.lane - 20;
		}

		// Enchantment functions:
		public SLaneEnchantment GetEnchantment(int ii)
		{
			if(IsValidIdx(ii))
			{
				var enchantment = lanes[ii].enchantment;
				if(enchantment != null)
				{
					if(XDebug.Verify(enchantment.Iid.IsValid))
						return enchantment;
				}
			}
			return null;
		}

		//
		//
		public void SetEnchantment(int ii, SLaneEnchantment enchantment)
		{
			// Same rules as SetCreature: the slot must be empty, and the lane's creature is kept.
			if(!XDebug.Verify(IsValidIdx(ii) && enchantment != null)) return;
			if(!XDebug.Verify(lanes[ii].enchantment == null))         return;
			lanes[ii] = new SLane(lanes[ii].creature, enchantment);
			enchantment.lane = ii;
		}

		//
		//
		public void RemoveEnchantment(SLaneEnchantment enchantment)
		{
			if(!XDebug.Verify(enchantment != null &&
							  IsValidIdx(enchantment.lane)))                  return;
			if(!XDebug.Verify(lanes[enchantment.lane].enchantment == enchantment)) return;
			lanes[enchantment.lane] = new SLane(lanes[enchantment.lane].creature, null);
			// Same shift as RemoveCreature, so lane 1 becomes -19.
			enchantment.lane -= 20;
		}

		// Lane Marker Functions
		public bool GetMarker(int ii)
		{
			if(IsValidIdx(ii))
				return lanes[ii].Marker;
			return false;
		}

		//
		//
		public void SetMarker(int ii, bool value)
		{
			// Out-of-range indices are ignored quietly here, unlike the Verify-checked creature
			// and enchantment setters.
			if (IsValidIdx(ii))
			{
				// The lane is copied out, changed and written back; if SLane is a value type,
				// setting Marker through the list indexer would change only a copy.
				SLane lane = lanes[ii];
				lane.Marker = value;
				lanes[ii] = lane;
			}
		}

		//
		// Clone functions:
		public SLanes Clone(SGame sgame)
		{
			SLanes lanes = default(SLanes);
			if(this.lanes != null)
			{
				lanes.lanes = new List<SLane>(this.lanes.Count);
				// The clone shares this same laneEntities list object, while the lanes list and
				// its occupants are cloned.
				lanes.laneEntities = this.laneEntities;
				for(int ii = 0;ii < this.lanes.Count;++ii)
				{
					SLane copy = this.lanes[ii];

					//
					SCreature creature = copy.creature;
					// An occupant with an invalid Iid is dropped, which leaves that lane empty in
					// the clone.
					SCreature creatureClone =
						creature == null || !creature.Iid.IsValid
						? null
						: creature.Clone(sgame);

					//
					SLaneEnchantment enchantment   = copy.enchantment;
					SLaneEnchantment enchantmentClone =
						enchantment == null || !enchantment.Iid.IsValid
						? null
						: enchantment.Clone(sgame);


					lanes.lanes.Add(new SLane(creatureClone, enchantmentClone));
				}
			}
			return lanes;
		}

		//
		// Enumerable interface:
		public IEnumerable<SCreature> Creatures
		{
			get
			{
				// A yielding getter: lanes is read only when enumeration starts, and lanes without
				// a creature are skipped.
				if(lanes != null)
				foreach(var lane in lanes)
					if(lane.creature != null)
						yield return lane.creature;
			}
		}

		//
		// Battle state functions:
		public void BeginPlayPhase(SGame sgame, bool activeTurn)
		{
			if(lanes != null)
			{
				// In each lane the creature is handled before the enchantment.
				for(int ii = 0;ii < lanes.Count;++ii)
				{
					var c = lanes[ii].creature;
					if(c != null) c.BeginPlayPhase(sgame, activeTurn);

					var e = lanes[ii].enchantment;
					if(e != null) e.BeginPlayPhase(sgame, activeTurn);
				}
			}
		}

		//
		//
		public void Blight(SGame sgame)
		{
			// Only creatures are blighted; enchantments are left untouched.
			if(lanes != null)
			{
				for(int ii = 0;ii < lanes.Count;++ii)
				{
					var c = lanes[ii].creature;
					if(c != null) c.Blight(sgame);
				}
			}
		}

		//
		//
		public void EndPlayPhase(SGame sgame, bool activeTurn)
		{
			if(lanes != null)
			{
				for(int ii = 0;ii < lanes.Count;++ii)
				{
					var c = lanes[ii].creature;
					if(c != null) c.EndPlayPhase(sgame, activeTurn);

					var e = lanes[ii].enchantment;
					if(e != null) e.EndPlayPhase(sgame, activeTurn);
				}

				// Regeneration runs only on the active turn, and only after every lane's creature
				// and enchantment has ended its play phase.
				if(activeTurn)
				{
					foreach(var c in Creatures)
						c.Regenerate(sgame);
				}
			}
		}

		//
		//
		public void FinalizeEndTurn(SGame sgame, bool isActiveTurn)
		{
			if(lanes != null)
			{
				// Nothing happens on the inactive turn, so the isActiveTurn passed on is always
				// true.
				if(isActiveTurn)
				{
					foreach(var c in Creatures)
						c.FinalizeEndTurn(sgame, isActiveTurn);
				}
			}
		}

        //
        //
        public uint Checksum(uint crc, ChecksumFlags checksumFlags)
        {
            if(lanes != null)
            {
                // Lanes are folded in index order with the creature before the enchantment; the
                // lane index itself is not added, and empty slots add nothing.
                for(int ii = 0;ii < lanes.Count;++ii)
                {
                    if(lanes[ii].creature != null)      crc = lanes[ii].creature.Checksum(crc, checksumFlags);
                    if(lanes[ii].enchantment != null)   crc = lanes[ii].enchantment.Checksum(crc, checksumFlags);
                }
            }
            return crc;
        }

        //
        //
        public uint Print(
            StringBuilder strb,
            uint cur,
            ChecksumFlags checksumFlags
            )
        {
            // Appends only occupied lanes, threading crc through the creature and then the
            // enchantment in the same order Checksum uses, and returns the running value.
            uint crc = cur;

            if (lanes != null)
            {
                strb.Append("Lanes:\n");
                for (int ii = 0; ii < lanes.Count; ii++)
                {
                    SCreature creature = lanes[ii].creature;
                    SLaneEnchantment enchantment = lanes[ii].enchantment;

                    if (creature != null || enchantment != null)
                    {
                        strb.AppendFormat("Lane: {0}\n", ii);

                        if (creature != null)
                        {
                            strb.Append("Creature:\n");
                            crc = creature.Print(strb, crc, checksumFlags);
                        }
                        if (enchantment != null)
                        {
                            strb.Append("Lane enchantment:\n");
                            crc = enchantment.Print(strb, crc, checksumFlags);
                        }
                    }
                }
            }
            return crc;
        }
    }
}
