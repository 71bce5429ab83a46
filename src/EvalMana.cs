using BrisaTec;
using UnityEngine.Scripting;

namespace BrisaTec.Ccg
{
	/// <summary>
	/// Gets the number of mana owned by sPlayer. Pass 0 to get the amount of red mana; 
	/// pass -1 to get total amount of mana from all six colors.
	/// </summary>
	[Preserve]
	[System.Serializable]
	internal class EvalManaCount : EvalBinOpBase<ISEntity, long, long>
	{
		public override TriggerSet TriggerFlags { get { return new TriggerSet(Trigger.PropertyChanged); } }
		public override TargetFlagSet TargetFlags { get { return new TargetFlagSet(TargetFlag.Player) | A.TargetFlags & TargetFlagPreset.AnyRelation; } }

		private EvalManaCount() : base(null, null) { }
		public EvalManaCount(IEval<ISEntity> splayer, IEval<long> manaColor) : base(splayer, manaColor) { }

		/// <summary>
		/// manaColor -1 sums the current mana of the first six ManaType values. Any other value
		/// must index manaGems, or the verify fails and 0 is returned.
		/// </summary>
		public override long Evaluate(ref SActivationContext context)
		{
			ISEntity ent = A.Evaluate(ref context);
			if (ent != null)
			{
				SPlayer splayer = ent as SPlayer;
				if (splayer != null)
				{
					long manaColor = B.Evaluate(ref context);

					if (manaColor == -1)
					{
						// The total is accumulated as int, then widened to long on return.
						int manaTotal = 0;
						for (int i = 0; i < 6; ++i)
						{
							manaTotal += splayer.GetMana((ManaType)i);
						}
						return manaTotal;
					}
					else if (Util.ListExtensions.IsValidIdx(splayer.manaGems, (int)manaColor))
					{
						return splayer.GetMana((ManaType)manaColor);
					}
					else
						XDebug.Verify(false, "Failed to get mana count from mana type: {0} for {1}", manaColor, splayer);
				}
				else
					XDebug.Verify(false, "Failed to get {0} as splayer", ent);
			}
			return 0;
		}
	}

	/// <summary>
	/// Gets the number of a mana color owned by sPlayer. Pass 0 to get the amount of red mana; 
	/// pass -1 to get total amount of mana from all six colors.
	/// </summary>
	[Preserve]
	[System.Serializable]
	internal class EvalManaGemCount : EvalBinOpBase<ISEntity, long, long>
	{
		/// <summary>
		/// Counts maximum mana (gems), not current mana. It is triggered by a burn or a property
		/// change on the player, plus the relation flags of operand A.
		/// </summary>
		public override TriggerSet TriggerFlags { get { return new TriggerSet(Trigger.Burn, Trigger.PropertyChanged); } }
		public override TargetFlagSet TargetFlags { get { return new TargetFlagSet(TargetFlag.Player) | A.TargetFlags & TargetFlagPreset.AnyRelation; } }

		private EvalManaGemCount() : base(null, null) { }
		public EvalManaGemCount(IEval<ISEntity> splayer, IEval<long> manaColor) : base(splayer, manaColor) { }

		/// <summary>
		/// Same selector rules as EvalManaCount: -1 sums GetMaxMana over six types, and an
		/// out-of-range color returns 0 after a failed verify.
		/// </summary>
		public override long Evaluate(ref SActivationContext context)
		{
			ISEntity ent = A.Evaluate(ref context);
			if (ent != null)
			{
				SPlayer splayer = ent as SPlayer;
				if (splayer != null)
				{
					long manaColor = B.Evaluate(ref context);

					if (manaColor == -1)
					{
						int manaTotal = 0;
						for (int i = 0; i < 6; ++i)
						{
							manaTotal += splayer.GetMaxMana((ManaType)i);
						}
						return manaTotal;
					}
					else if (Util.ListExtensions.IsValidIdx(splayer.manaGems, (int)manaColor))
					{
						return splayer.GetMaxMana((ManaType)manaColor);
					}
					else
						XDebug.Verify(false, "Failed to get mana gem count from mana type: {0} for {1}", manaColor, splayer);
				}
				else
					XDebug.Verify(false, "Failed to get {0} as splayer", ent);
			}
			return 0;
		}
	}
}
