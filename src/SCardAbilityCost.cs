using System;
using System.Text;
using BrisaTec;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
	/// <summary>
	/// Base of every ability cost description; callers that only read a cost hold it as this type.
	/// </summary>
	[Serializable]
	public class AbilityCost
	{
	}

	/// <summary>
	/// What activating an ability costs: mana per ManaType (index 6 is clear mana), energy, the
	/// creature's action, discards, gem and life sacrifices. Instances are interned by
	/// CardAbilityDatabase.MapAbilityCost, so equality is by value.
	/// </summary>
	[Serializable]
	public class SCardAbilityCost : AbilityCost, IEquatable<SCardAbilityCost>
	{
		[OmitIfDefault] public int[] costMana;                 // indexed by ManaType, [6] = clear
		[OmitIfDefault] public int costEnergy;
		[OmitIfDefault] public bool costAction;                 // uses the creature's standard action
		[OmitIfDefault] public bool costEnergyAction;
		[OmitIfDefault] public int costDiscardCards;
		[OmitIfDefault] public int costSacrificeGem;
		[OmitIfDefault] public int costCreatureLife;
		[OmitIfDefault] public int costPlayerLife;
		[OmitIfDefault] public bool costSacrificeSelf;
		[OmitIfDefault] public int costSacrificeCreature;
		[OmitIfDefault] public bool costManaRemaining;          // ability reads the clear mana left after paying
		[OmitIfDefault] public int costGemsRemaining;           // bit (1 << ManaType) per colour whose remaining gems are read

		public SCardAbilityCost() { }

		public int GetManaCost(ManaType manaType)
		{
			int ii = (int)manaType;
			return costMana != null && ii >= 0 && ii < costMana.Length ? costMana[ii] : 0;
		}

		public int TotalManaCost
		{
			get
			{
				int total = 0;
				if (costMana != null)
					foreach (var c in costMana)
						if (c > 0)
							total += c;
				return total;
			}
		}

		/// <summary>
		/// True when any part would be paid; the "remaining" flags only read state and are no cost.
		/// </summary>
		public bool HasCost
		{
			get
			{
				return TotalManaCost > 0
					|| costEnergy != 0
					|| costAction
					|| costEnergyAction
					|| costDiscardCards > 0
					|| costSacrificeGem > 0
					|| costCreatureLife > 0
					|| costPlayerLife > 0
					|| costSacrificeSelf
					|| costSacrificeCreature > 0;
			}
		}

		public bool CostGemsRemaining(ManaType manaType)
		{
			int bit = (int)manaType;
			return bit >= 0 && bit < 32 && (costGemsRemaining & (1 << bit)) != 0;
		}

		#region Checksum
		/// <summary>
		/// Fields are folded in declaration order; zero and false fields are skipped so an empty
		/// cost only adds its mana array length. Print must follow the same order.
		/// </summary>
		public uint Checksum(uint crc, ChecksumFlags checksumFlags)
		{
			int manaCount = costMana != null ? costMana.Length : 0;
			crc = CRC32.Add(manaCount, crc);
			for (int ii = 0; ii < manaCount; ++ii)
				crc = CRC32.Add(costMana[ii], crc);
			if (costEnergy != 0) crc = CRC32.Add(costEnergy, crc);
			if (costAction) crc = CRC32.Add(costAction, crc);
			if (costEnergyAction) crc = CRC32.Add(costEnergyAction, crc);
			if (costDiscardCards != 0) crc = CRC32.Add(costDiscardCards, crc);
			if (costSacrificeGem != 0) crc = CRC32.Add(costSacrificeGem, crc);
			if (costCreatureLife != 0) crc = CRC32.Add(costCreatureLife, crc);
			if (costPlayerLife != 0) crc = CRC32.Add(costPlayerLife, crc);
			if (costSacrificeSelf) crc = CRC32.Add(costSacrificeSelf, crc);
			if (costSacrificeCreature != 0) crc = CRC32.Add(costSacrificeCreature, crc);
			if (costManaRemaining) crc = CRC32.Add(costManaRemaining, crc);
			if (costGemsRemaining != 0) crc = CRC32.Add(costGemsRemaining, crc);
			return crc;
		}

		public uint Print(StringBuilder strb, uint cur, ChecksumFlags checksumFlags)
		{
			uint crc = cur;
			int manaCount = costMana != null ? costMana.Length : 0;
			crc = CRC32.Add(manaCount, crc);
			strb.Append("cost: mana[");
			for (int ii = 0; ii < manaCount; ++ii)
			{
				if (ii > 0) strb.Append(',');
				strb.Append(costMana[ii]);
				crc = CRC32.Add(costMana[ii], crc);
			}
			strb.AppendFormat("] [{0:x}]\n", crc);
			if (costEnergy != 0) strb.AppendFormat("costEnergy: {0} [{1:x}]\n", costEnergy, crc = CRC32.Add(costEnergy, crc));
			if (costAction) strb.AppendFormat("costAction: {0} [{1:x}]\n", costAction, crc = CRC32.Add(costAction, crc));
			if (costEnergyAction) strb.AppendFormat("costEnergyAction: {0} [{1:x}]\n", costEnergyAction, crc = CRC32.Add(costEnergyAction, crc));
			if (costDiscardCards != 0) strb.AppendFormat("costDiscardCards: {0} [{1:x}]\n", costDiscardCards, crc = CRC32.Add(costDiscardCards, crc));
			if (costSacrificeGem != 0) strb.AppendFormat("costSacrificeGem: {0} [{1:x}]\n", costSacrificeGem, crc = CRC32.Add(costSacrificeGem, crc));
			if (costCreatureLife != 0) strb.AppendFormat("costCreatureLife: {0} [{1:x}]\n", costCreatureLife, crc = CRC32.Add(costCreatureLife, crc));
			if (costPlayerLife != 0) strb.AppendFormat("costPlayerLife: {0} [{1:x}]\n", costPlayerLife, crc = CRC32.Add(costPlayerLife, crc));
			if (costSacrificeSelf) strb.AppendFormat("costSacrificeSelf: {0} [{1:x}]\n", costSacrificeSelf, crc = CRC32.Add(costSacrificeSelf, crc));
			if (costSacrificeCreature != 0) strb.AppendFormat("costSacrificeCreature: {0} [{1:x}]\n", costSacrificeCreature, crc = CRC32.Add(costSacrificeCreature, crc));
			if (costManaRemaining) strb.AppendFormat("costManaRemaining: {0} [{1:x}]\n", costManaRemaining, crc = CRC32.Add(costManaRemaining, crc));
			if (costGemsRemaining != 0) strb.AppendFormat("costGemsRemaining: {0} [{1:x}]\n", costGemsRemaining, crc = CRC32.Add(costGemsRemaining, crc));
			XDebug.Verify(crc == Checksum(cur, checksumFlags), "Checksum mismatch in SCardAbilityCost.Print");
			return crc;
		}
		#endregion

		#region Equality (used to intern equal costs)
		public bool Equals(SCardAbilityCost other)
		{
			if (ReferenceEquals(this, other)) return true;
			if (ReferenceEquals(other, null)) return false;
			// A null mana array equals an all-zero one.
			int n = Math.Max(costMana != null ? costMana.Length : 0, other.costMana != null ? other.costMana.Length : 0);
			for (int ii = 0; ii < n; ++ii)
				if (GetManaCost((ManaType)ii) != other.GetManaCost((ManaType)ii))
					return false;
			return costEnergy == other.costEnergy
				&& costAction == other.costAction
				&& costEnergyAction == other.costEnergyAction
				&& costDiscardCards == other.costDiscardCards
				&& costSacrificeGem == other.costSacrificeGem
				&& costCreatureLife == other.costCreatureLife
				&& costPlayerLife == other.costPlayerLife
				&& costSacrificeSelf == other.costSacrificeSelf
				&& costSacrificeCreature == other.costSacrificeCreature
				&& costManaRemaining == other.costManaRemaining
				&& costGemsRemaining == other.costGemsRemaining;
		}

		public override bool Equals(object obj)
		{
			return Equals(obj as SCardAbilityCost);
		}

		public override int GetHashCode()
		{
			int hash = 17;
			if (costMana != null)
			{
				// Trailing zeros are ignored so arrays that compare equal hash equal.
				int last = costMana.Length - 1;
				while (last >= 0 && costMana[last] == 0) --last;
				for (int ii = 0; ii <= last; ++ii)
					hash = hash * 31 + costMana[ii];
			}
			hash = hash * 31 + costEnergy;
			hash = hash * 31 + (costAction ? 1 : 0);
			hash = hash * 31 + (costEnergyAction ? 1 : 0);
			hash = hash * 31 + costDiscardCards;
			hash = hash * 31 + costSacrificeGem;
			hash = hash * 31 + costCreatureLife;
			hash = hash * 31 + costPlayerLife;
			hash = hash * 31 + (costSacrificeSelf ? 1 : 0);
			hash = hash * 31 + costSacrificeCreature;
			hash = hash * 31 + (costManaRemaining ? 1 : 0);
			hash = hash * 31 + costGemsRemaining;
			return hash;
		}
		#endregion

		public override string ToString()
		{
			var strb = new StringBuilder();
			Print(strb, 0, ChecksumFlags.None);
			return strb.ToString();
		}
	}
}
