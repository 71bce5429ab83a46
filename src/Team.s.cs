/*
 * Gives one team a view of the board by forwarding every lane query, change, turn-phase call and
 * presentation to the lanes held by the team's primary player. That player's index comes from the
 * game mode, is cached when the team is built, and is recomputed in OnAfterJsonDeserialize,
 * because the game link, team index and cache are not serialized and must be set again after
 * loading.
 */
using System;
using System.Text;

namespace BrisaTec.Ccg
{
	using static BrisaTec.XDebug;

	public class STeam
	{
		[NonSerialized] private SGame sgame;
		[NonSerialized] private int teamIndex;

		[NonSerialized] private int cachedPrimaryPlayerIndex;

		public int TeamIndex  { get { return teamIndex; } }

		private STeam() { }

		public STeam(SGame sgame, int teamIndex)
		{
			this.sgame = sgame;
			this.teamIndex = teamIndex;
			this.cachedPrimaryPlayerIndex = GetPrimaryPlayer(sgame, teamIndex);
		}

		/// <summary>
		/// Copies the cached index instead of recomputing it and binds the copy to the given game,
		/// so a cloned game gets teams that point at its own players.
		/// </summary>
		public STeam Clone(SGame sgame)
		{
			var clone = new STeam();
			clone.sgame = sgame;
			clone.teamIndex = teamIndex;
			clone.cachedPrimaryPlayerIndex = cachedPrimaryPlayerIndex;
			return clone;
		}

		public int PrimaryPlayerIndex { get { return this.cachedPrimaryPlayerIndex; } }

		/// <summary>
		/// Free-for-all gives each team one player with the same index; two-headed giant seats two
		/// players per team, so team 1 starts at player 2. Any other mode logs an error and returns
		/// -1.
		/// </summary>
		public static int GetPrimaryPlayer(SGame sgame, int teamIndex)
		{
			var gameMode = sgame.GameMode;
			switch (gameMode)
			{
				case GameMode.FreeForAll: return teamIndex;
				case GameMode.TwoHeadedGiant: return teamIndex * 2;
				default: LogError("Invalid game mode"); return -1;
			}
		}

		/// <summary>
		/// In two-headed giant, lanes below 6 face the defending team's first player, lanes above 6
		/// its second, and lane 6 mirrors the attacker's own seat. For attacker 3 (team 1,
		/// defending team 0): lane 2 gives 0, lane 9 gives 1, and lane 6 gives 1 because 3 is its
		/// team's second seat.
		/// </summary>
		public static int GetDefendingPlayer(SGame sgame, int attackingPlayer, int lane)
		{
			var gameMode = sgame.GameMode;
			switch (gameMode)
			{
				case GameMode.FreeForAll: return attackingPlayer == 0 ? 1 : 0;
				case GameMode.TwoHeadedGiant:
					{
						var attackingTeam = attackingPlayer / 2;
						var defendingTeam = (attackingTeam == 0 ? 1 : 0);
						if (lane < 6) return defendingTeam * 2;
						else if (lane > 6) return defendingTeam * 2 + 1;
						else return defendingTeam * 2 + (attackingPlayer == attackingTeam * 2 ? 0 : 1);
					}
				default: LogError("Invalid game mode"); return -1;
			}
		}

		/// <summary>
		/// Read on every use, so it follows the primary player's lanes in whichever game this team
		/// is bound to.
		/// </summary>
		internal SLanes lanes { get { return sgame.players[PrimaryPlayerIndex].badbad; } }
		public bool CanControl(SGame sgame, int playerIndex, int laneIndex) { return lanes.CanControl(sgame, playerIndex, laneIndex); }
		public SLaneEntity GetLaneEntity(int laneIndex) { return lanes.GetLaneEntity(laneIndex); }
		public void AddCreatureToLane(SCreature creature, int laneIdx)
		{
			lanes.SetCreature(laneIdx, creature);
		}
		public void RemoveCreatureFromLane(SCreature creature)
		{
			lanes.RemoveCreature(creature);
		}
		public SCreature GetCreatureFromLane(int laneIdx)
		{
			return lanes.GetCreature(laneIdx);
		}
		public SLaneEnchantment GetEnchantmentFromLane(int laneIdx)
		{
			return lanes.GetEnchantment(laneIdx);
		}
		public void AddEnchantmentToLane(SLaneEnchantment enchantment, int laneIdx)
		{
			lanes.SetEnchantment(laneIdx, enchantment);
		}
		public void RemoveEnchantmentFromLane(SLaneEnchantment enchantment)
		{
			lanes.RemoveEnchantment(enchantment);
		}

		public void BeginPlayPhase(SGame sgame, bool isActiveTurn)
		{
			lanes.BeginPlayPhase(sgame, isActiveTurn);
		}

		public void EndPlayPhase(SGame sgame, bool isActiveTurn)
		{
			lanes.EndPlayPhase(sgame, isActiveTurn);
		}

		public void FinalizeEndTurn(SGame sgame, bool isActiveTurn)
		{
			lanes.FinalizeEndTurn(sgame, isActiveTurn);
		}

		public void Blight(SGame sgame)
		{
			lanes.Blight(sgame);
		}

		/// <summary>
		/// Does nothing unless the presentation is active; in each lane the enchantment is
		/// presented before the creature.
		/// </summary>
		public void Present(SGame sgame, Presentation presentation)
		{
			if (presentation.IsActive)
			{
				var lanes = this.lanes;
				for (int i = 0; i < lanes.Count; i++)
				{
					if (lanes[i].enchantment != null) lanes[i].enchantment.Present(sgame, presentation);
					if (lanes[i].creature != null) lanes[i].creature.Present(sgame, presentation);
				}
			}
		}
		public bool OnAfterJsonDeserialize(SGame sgame, int teamIndex)
		{
			this.sgame = sgame;
			this.teamIndex = teamIndex;
			this.cachedPrimaryPlayerIndex = GetPrimaryPlayer(sgame, teamIndex);
			return true;
		}

		/// <summary>
		/// Returns the incoming checksum unchanged, so a team adds nothing to it; Print does the
		/// same.
		/// </summary>
		public uint Checksum(uint crc, ChecksumFlags checksumFlags)
		{
			return crc;
		}

		public uint Print(StringBuilder strb, uint crc, ChecksumFlags checksumFlags)
		{
			return crc;
		}
	}
}
