/*
 * Phase state for a pending forced discard: the chooser (the base's acting player), the player
 * whose hand is used, and how many cards to take. Activate caps the count to the hand size and
 * cancels when nothing is left. HardClose supplies a default choice when the phase is closed
 * without an answer. Clone, Checksum and Print cover every field, so copies and comparisons stay
 * in step.
 */
using System;
using System.Text;
using BrisaTec;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
	/// <summary>
	/// The acting player chooses count cards from the target player's hand to discard
	/// (DiscardEffect action).
	/// </summary>
	[Serializable]
	public class DiscardEffectPhaseState : BasePhaseState
	{
		/// <summary>
		/// Stays -1 unless the constructor is given a target player.
		/// </summary>
		public int targetPlayerIndex = -1;
		/// <summary>
		/// Kept with the index so later steps can check that the player at that index is still the
		/// same one.
		/// </summary>
		public IID targetPlayerIID;
		public int count;

		public DiscardEffectPhaseState()
		{
		}

		public DiscardEffectPhaseState(IID iid, SPlayer actingPlayer, SPlayer targetPlayer, int count)
			: base(iid, GamePhaseT.DiscardEffect, actingPlayer)
		{
			if (XDebug.Verify(targetPlayer != null))
			{
				targetPlayerIndex = targetPlayer.Index;
				targetPlayerIID = targetPlayer.Iid;
			}
			this.count = count;
		}

		/// <summary>
		/// The count is capped by the hand; an empty hand (or zero count) ends the state at once.
		/// </summary>
		public override string Activate(SGame sgame)
		{
			// Pending is cleared on activation; HardClose cancels while it is still set.
			Pending = false;
			var target = sgame.GetPlayer(targetPlayerIndex);
			if (target == null || target.Iid != targetPlayerIID)
				return "DiscardEffectPhaseState: unable to get target player";
			// Count 3 with 2 cards in hand becomes 2, so HardClose, Checksum and the action check
			// all see the capped value.
			if (count > target.hand.Count)
				count = target.hand.Count;
			if (count <= 0)
				Cancel(sgame);
			return null;
		}

		/// <summary>
		/// The default discards the first count cards of the target's hand.
		/// </summary>
		public override string HardClose(SGame sgame, bool isLocalUIAction)
		{
			var acting = sgame.GetPlayer(actingPlayerIndex);
			var target = sgame.GetPlayer(targetPlayerIndex);
			if (Pending || acting == null || target == null || count <= 0 || target.hand.Count == 0)
			{
				Cancel(sgame);
				return null;
			}
			// The default takes the first n cards of the hand in order; n is taken again as
			// min(count, hand size) in case the hand shrank after Activate.
			int n = XMath.Min(count, target.hand.Count);
			var targets = new ActionTarget[n];
			for (int i = 0; i < n; i++)
				targets[i] = target.hand[i].BuildActionTarget();
			return applyDefaultAction(sgame, actingPlayerIndex, GameAction.BuildDiscardEffect(acting, targets), isLocalUIAction);
		}

		public override PhaseState Clone(SGame sgame)
		{
			var clone = new DiscardEffectPhaseState();
			copyTo(clone);
			clone.targetPlayerIndex = targetPlayerIndex;
			clone.targetPlayerIID = targetPlayerIID;
			clone.count = count;
			return clone;
		}

		public override uint Checksum(uint cur, ChecksumFlags checksumFlags)
		{
			uint next = base.Checksum(cur, checksumFlags);
			next = CRC32.Add(targetPlayerIndex, next);
			// With IgnoreIid the Iid is left out, so states that differ only in instance ids give
			// the same checksum.
			if ((checksumFlags & ChecksumFlags.IgnoreIid) == 0)
				next = CRC32.Add(targetPlayerIID, next);
			next = CRC32.Add(count, next);
			return next;
		}

		public override uint Print(StringBuilder strb, uint cur, ChecksumFlags checksumFlags)
		{
			uint next = base.Print(strb, cur, checksumFlags);
			// Print folds the values in the same order as Checksum, so both give the same result,
			// and each value is shown with the running checksum after it.
			strb.AppendFormat("    targetPlayerIndex:{0} [{1:x}]", targetPlayerIndex, next = CRC32.Add(targetPlayerIndex, next));
			if ((checksumFlags & ChecksumFlags.IgnoreIid) == 0)
				strb.AppendFormat(" targetPlayerIID:{0} [{1:x}]", targetPlayerIID, next = CRC32.Add(targetPlayerIID, next));
			strb.AppendFormat(" count:{0} [{1:x}]\n", count, next = CRC32.Add(count, next));
			return next;
		}
	}
}
