/*
 * Holds a pending pillage choice as a phase state: the source IID and the pillaged modifier's IID.
 * Activation and presentation are handed to PillageEffect. A hard close skips the choice by
 * cancelling the state. Checksum and Print add the two IIDs after the base fields in the same
 * order, so Print returns the same value as Checksum.
 */
using System;
using System.Text;
using BrisaTec;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
	/// <summary>
	/// The acting player, who pillaged an artifact (TargetPlayerModifierIid) with SourceIid,
	/// chooses which of their own artifact slots it goes to; it can also be skipped.
	/// </summary>
	[Serializable]
	public class PillagePhaseState : BasePhaseState
	{
		public IID SourceIid;
		public IID TargetPlayerModifierIid;

		public PillagePhaseState()
		{
		}

		public PillagePhaseState(IID iid, SPlayer actingPlayer, IID sourceIid, IID targetPlayerModifierIid)
			: base(iid, GamePhaseT.Pillage, actingPlayer)
		{
			SourceIid = sourceIid;
			TargetPlayerModifierIid = targetPlayerModifierIid;
		}

		public override string Activate(SGame sgame)
		{
			return PillageEffect.ActivatePhaseState(sgame);
		}

		/// <summary>
		/// Without a choice the pillage is skipped: the artifact stays where it is.
		/// </summary>
		public override string HardClose(SGame sgame, bool isLocalUIAction)
		{
			// The choice UI is torn down only in a presentation game, and before Cancel removes
			// the state.
			if (sgame.IsPresentation)
			{
				using (var presentation = Presentation.Build(sgame, "PillagePhaseState.HardClose"))
					PresentPreEndPhaseState(presentation);
			}
			Cancel(sgame);
			return null;
		}

		public override PhaseState Clone(SGame sgame)
		{
			var clone = new PillagePhaseState();
			// copyTo fills the base fields, and the two IIDs are then set here.
			copyTo(clone);
			clone.SourceIid = SourceIid;
			clone.TargetPlayerModifierIid = TargetPlayerModifierIid;
			return clone;
		}

		public override void Present(SGame sgame, Presentation presentation, bool isReload = false)
		{
			PillageEffect.PresentReplacementChoices(sgame, presentation, this);
		}

		public override uint Checksum(uint cur, ChecksumFlags checksumFlags)
		{
			uint next = base.Checksum(cur, checksumFlags);
			// Under IgnoreIid both IIDs are left out, like the base Iid.
			if ((checksumFlags & ChecksumFlags.IgnoreIid) == 0)
			{
				next = CRC32.Add(SourceIid, next);
				next = CRC32.Add(TargetPlayerModifierIid, next);
			}
			return next;
		}

		public override uint Print(StringBuilder strb, uint cur, ChecksumFlags checksumFlags)
		{
			uint next = base.Print(strb, cur, checksumFlags);
			// Uses the same condition and order as Checksum so the printed running values match
			// it.
			if ((checksumFlags & ChecksumFlags.IgnoreIid) == 0)
			{
				strb.AppendFormat("    SourceIid:{0} [{1:x}]", SourceIid, next = CRC32.Add(SourceIid, next));
				strb.AppendFormat(" TargetPlayerModifierIid:{0} [{1:x}]\n", TargetPlayerModifierIid, next = CRC32.Add(TargetPlayerModifierIid, next));
			}
			return next;
		}
	}
}
