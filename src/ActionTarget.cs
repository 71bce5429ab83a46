using System;
using BrisaTec;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
	/// <summary>
	/// Reference to an entity that an action acts with or on, in a form that survives the network
	/// and the game history (Json, public fields): the entity type, its player (or team for lanes),
	/// an index (hand position, lane or slot, depending on the type) and its iid.
	/// GameSimulator resolves it back to an entity in a given game.
	/// </summary>
	[Serializable]
	public partial struct ActionTarget : IEquatable<ActionTarget>
	{
		public enum Type
		{
			None,
			Card,               // card in hand (or just put into the graveyard); index = hand position
			Creature,           // index = lane
			Lane,               // teamIdx + index = lane
			LaneEnchantment,    // index = lane
			Player,             // index = lane, for attacks on the player through a lane
			Library,
			Graveyard,
			PlayerModifier,     // artifact; index = slot
			PlayerModifierSlot, // index = slot
			Brand,              // index = slot
			Path,
			Power,
			LibraryCard,        // card in the library, found by iid
			UntypedSource,      // source without an entity of its own (triggered abilities)
		}

		public Type type;
		public int playerIdx;
		public int teamIdx;
		public int index;
		public IID iid;
		[OmitIfDefault] public GUID guid;

		public static readonly ActionTarget None = new ActionTarget(Type.None, -1, -1, -1, IID.Invalid);

		public ActionTarget(Type type, int playerIdx, int teamIdx, int index, IID iid)
		{
			this.type = type;
			this.playerIdx = playerIdx;
			this.teamIdx = teamIdx;
			this.index = index;
			this.iid = iid;
			this.guid = GUID.Invalid;
		}

		public int PlayerIdx => playerIdx;
		public int TeamIdx => teamIdx;

		#region Build

		static int TeamOf(SGame sgame, int playerIdx)
		{
			if (sgame == null || !sgame.IsValidPlayerIndex(playerIdx))
				return -1;
			return sgame.GetTeamIndex(playerIdx);
		}

		/// <summary>
		/// A card of its owner's hand; index is its hand position (-1 when not in hand).
		/// </summary>
		public static ActionTarget BuildCard(SCard card)
		{
			if (!XDebug.Verify(card != null))
				return None;
			var sgame = card.SGame;
			int handIndex = -1;
			if (sgame != null && sgame.IsValidPlayerIndex(card.owner))
			{
				var owner = sgame.GetPlayer(card.owner);
				if (owner != null && owner.hand != null)
					handIndex = owner.hand.IndexOf(card);
			}
			return new ActionTarget(Type.Card, card.owner, TeamOf(sgame, card.owner), handIndex, card.Iid);
		}

		/// <summary>
		/// A card in a player's library, found again by iid; guid records which card it is.
		/// </summary>
		public static ActionTarget BuildLibraryCard(IID iid, int playerIndex, GUID guid)
		{
			var target = new ActionTarget(Type.LibraryCard, playerIndex, -1, -1, iid);
			target.guid = guid;
			return target;
		}

		public static ActionTarget BuildCreature(SCreature creature)
		{
			if (!XDebug.Verify(creature != null))
				return None;
			var sgame = creature.SCard != null ? creature.SCard.SGame : null;
			int playerIdx = sgame != null ? creature.GetPlayerIdx(sgame) : creature.OwnerIndex;
			return new ActionTarget(Type.Creature, playerIdx, creature.TeamIndex, creature.Lane, creature.Iid);
		}

		public static ActionTarget BuildLaneEnchantment(SLaneEnchantment enchantment)
		{
			if (!XDebug.Verify(enchantment != null))
				return None;
			var sgame = enchantment.SGame;
			int playerIdx = sgame != null ? enchantment.GetPlayerIdx(sgame) : -1;
			int teamIdx = sgame != null ? enchantment.GetTeamIndex(sgame) : -1;
			return new ActionTarget(Type.LaneEnchantment, playerIdx, teamIdx, enchantment.Lane, enchantment.Iid);
		}

		/// <summary>
		/// A lane is named by team and lane index only; it has no player.
		/// </summary>
		public static ActionTarget BuildLane(int team, int lane)
		{
			return new ActionTarget(Type.Lane, -1, team, lane, IID.Invalid);
		}

		/// <summary>
		/// The player; lane says through which lane an attack reaches the player (-1 for none).
		/// </summary>
		public static ActionTarget BuildPlayer(SPlayer player, int lane = -1)
		{
			if (!XDebug.Verify(player != null))
				return None;
			return new ActionTarget(Type.Player, player.Index, player.TeamIndex, lane, player.Iid);
		}

		public static ActionTarget BuildPlayerModifier(SPlayerModifier playerModifier)
		{
			return BuildModifier(Type.PlayerModifier, playerModifier);
		}

		public static ActionTarget BuildBrand(SPlayerModifier brand)
		{
			return BuildModifier(Type.Brand, brand);
		}

		static ActionTarget BuildModifier(Type type, SPlayerModifier playerModifier)
		{
			if (!XDebug.Verify(playerModifier != null))
				return None;
			var sgame = playerModifier.SCard != null ? playerModifier.SCard.SGame : null;
			int playerIdx = sgame != null ? playerModifier.GetPlayerIdx(sgame) : playerModifier.OwnerIndex;
			return new ActionTarget(type, playerIdx, TeamOf(sgame, playerIdx), playerModifier.SlotIndex, playerModifier.Iid);
		}

		public static ActionTarget BuildPlayerModifierSlot(SGame sgame, SPlayerModifierSlot slot)
		{
			if (!XDebug.Verify(slot != null))
				return None;
			int playerIdx = slot.GetPlayerIdx(sgame);
			return new ActionTarget(Type.PlayerModifierSlot, playerIdx, TeamOf(sgame, playerIdx), slot.SlotIndex, slot.Iid);
		}

		/// <summary>
		/// A path or power, typed by the relic itself.
		/// </summary>
		public static ActionTarget BuildRelic(SRelic relic)
		{
			if (!XDebug.Verify(relic != null))
				return None;
			var sgame = relic.SGame;
			int playerIdx = relic.GetPlayerIdx(sgame);
			return new ActionTarget(relic.ActionTargetType, playerIdx, TeamOf(sgame, playerIdx), -1, relic.Iid);
		}

		public static ActionTarget BuildLibrary(SGame sgame, SLibrary library)
		{
			if (!XDebug.Verify(library != null))
				return None;
			int playerIdx = library.GetPlayerIdx(sgame);
			return new ActionTarget(Type.Library, playerIdx, TeamOf(sgame, playerIdx), -1, library.Iid);
		}

		public static ActionTarget BuildGraveyard(SGame sgame, SGraveyard graveyard)
		{
			if (!XDebug.Verify(graveyard != null))
				return None;
			int playerIdx = graveyard.GetPlayerIdx(sgame);
			return new ActionTarget(Type.Graveyard, playerIdx, TeamOf(sgame, playerIdx), -1, graveyard.Iid);
		}

		#endregion

		#region Equality

		public bool Equals(ActionTarget other)
		{
			return type == other.type && playerIdx == other.playerIdx && teamIdx == other.teamIdx
				&& index == other.index && iid == other.iid && guid == other.guid;
		}

		public override bool Equals(object obj)
		{
			return obj is ActionTarget && Equals((ActionTarget)obj);
		}

		public override int GetHashCode()
		{
			int hash = (int)type;
			hash = Algorithm.HashCombine(hash, playerIdx);
			hash = Algorithm.HashCombine(hash, teamIdx);
			hash = Algorithm.HashCombine(hash, index);
			hash = Algorithm.HashCombine(hash, iid.GetHashCode());
			hash = Algorithm.HashCombine(hash, guid.GetHashCode());
			return hash;
		}

		public static bool operator ==(ActionTarget a, ActionTarget b)
		{
			return a.Equals(b);
		}

		public static bool operator !=(ActionTarget a, ActionTarget b)
		{
			return !a.Equals(b);
		}

		/// <summary>
		/// Compares a type with the type of a target, e.g. entity.ActionTargetType == ActionTarget.None.
		/// </summary>
		public static bool operator ==(Type type, ActionTarget target)
		{
			return type == target.type;
		}

		public static bool operator !=(Type type, ActionTarget target)
		{
			return type != target.type;
		}

		#endregion

		public uint Checksum(uint crc)
		{
			crc = CRC32.Add((int)type, crc);
			crc = CRC32.Add(playerIdx, crc);
			crc = CRC32.Add(teamIdx, crc);
			crc = CRC32.Add(index, crc);
			crc = CRC32.Add(iid, crc);
			return CRC32.Add(guid, crc);
		}

		public override string ToString()
		{
			switch (type)
			{
				case Type.None:
					return "ActionTarget(None)";
				case Type.Lane:
					return string.Format("ActionTarget(Lane team={0} lane={1})", teamIdx, index);
				default:
					return string.Format("ActionTarget({0} player={1} index={2} iid={3})", type, playerIdx, index, iid);
			}
		}
	}
}
