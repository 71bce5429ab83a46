/*
 * Holds the choice that follows a draw: which player must put cards from their hand back into
 * their library, and how many. The state is built with a target player, then activated, where it
 * cancels itself if the hand can't supply minCount cards. It is closed by the player's answer or
 * by HardClose, which builds a default answer. Clone, Checksum and Print each cover the same four
 * fields, so a new field must be added to all three.
 */
using System;
using System.Collections.Generic;
using System.Text;
using BrisaTec;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
	/// <summary>
	/// The target player chooses between minCount and maxCount cards of their hand to shuffle
	/// into their library (ShuffleHandCardsIntoLibrary action).
	/// </summary>
	[Serializable]
	public class DrawCardAndShufflePhaseState : BasePhaseState
	{
		/// <summary>
		/// -1 until a target is set, and it stays -1 if the constructor's check finds a null
		/// target.
		/// </summary>
		public int targetPlayerIndex = -1;
		/// <summary>
		/// Kept beside the index so Activate can check that the player at that index is still the
		/// same entity.
		/// </summary>
		public IID targetPlayerIID;
		public int minCount;
		public int maxCount;

		/// <summary>
		/// Left empty for Clone, which copies every field itself.
		/// </summary>
		public DrawCardAndShufflePhaseState()
		{
		}

		public DrawCardAndShufflePhaseState(IID iid, SPlayer actingPlayer, SPlayer targetPlayer, int minCount, int maxCount)
			: base(iid, GamePhaseT.DrawCardAndShuffle, actingPlayer)
		{
			if (XDebug.Verify(targetPlayer != null))
			{
				targetPlayerIndex = targetPlayer.Index;
				targetPlayerIID = targetPlayer.Iid;
			}
			this.minCount = minCount;
			this.maxCount = maxCount;
		}

		/// <summary>
		/// The choice is the target's (the card owner's) to make, on behalf of the acting player.
		/// </summary>
		public override bool CanAct(SGame sgame, int playerIndex)
		{
			return (playerIndex == actingPlayerIndex || playerIndex == targetPlayerIndex) && sgame.IsValidPlayerIndex(playerIndex);
		}

		/// <summary>
		/// A target whose hand can't supply minCount cards has nothing to choose.
		/// </summary>
		public override string Activate(SGame sgame)
		{
			// Cleared here because HardClose cancels instead of acting while the state is still
			// pending.
			Pending = false;
			var target = sgame.GetPlayer(targetPlayerIndex);
			if (target == null || target.Iid != targetPlayerIID)
				return "DrawCardAndShufflePhaseState: unable to get target player";
			// For example, minCount 2 with one card in hand, or maxCount 1 with minCount 2,
			// cancels the choice at once.
			if (minCount <= 0 || target.hand.Count < minCount || maxCount < minCount)
				Cancel(sgame);
			return null;
		}

		/// <summary>
		/// The default shuffles the first minCount cards of the hand.
		/// </summary>
		public override string HardClose(SGame sgame, bool isLocalUIAction)
		{
			var target = sgame.GetPlayer(targetPlayerIndex);
			if (Pending || target == null || minCount <= 0 || target.hand.Count < minCount)
			{
				Cancel(sgame);
				return null;
			}
			var cards = new List<SCard>(minCount);
			// Takes the first minCount cards in hand order; with minCount 2 that is hand[0] and
			// hand[1].
			for (int i = 0; i < minCount; i++)
				cards.Add(target.hand[i]);
			return applyDefaultAction(sgame, targetPlayerIndex, GameAction.BuildShuffleHandCardsIntoLibrary(target, cards), isLocalUIAction);
		}

		public override PhaseState Clone(SGame sgame)
		{
			var clone = new DrawCardAndShufflePhaseState();
			// copyTo fills the base-class fields; the fields below are this class's own.
			copyTo(clone);
			clone.targetPlayerIndex = targetPlayerIndex;
			clone.targetPlayerIID = targetPlayerIID;
			clone.minCount = minCount;
			clone.maxCount = maxCount;
			return clone;
		}

		public override uint Checksum(uint cur, ChecksumFlags checksumFlags)
		{
			uint next = base.Checksum(cur, checksumFlags);
			next = CRC32.Add(targetPlayerIndex, next);
			// With IgnoreIid set, states that differ only in their entity ids give the same
			// checksum.
			if ((checksumFlags & ChecksumFlags.IgnoreIid) == 0)
				next = CRC32.Add(targetPlayerIID, next);
			next = CRC32.Add(minCount, next);
			next = CRC32.Add(maxCount, next);
			return next;
		}

		public override uint Print(StringBuilder strb, uint cur, ChecksumFlags checksumFlags)
		{
			uint next = base.Print(strb, cur, checksumFlags);
			// Each field is printed next to the running CRC after it is added, in the same order
			// as Checksum.
			strb.AppendFormat("    targetPlayerIndex:{0} [{1:x}]", targetPlayerIndex, next = CRC32.Add(targetPlayerIndex, next));
			if ((checksumFlags & ChecksumFlags.IgnoreIid) == 0)
				strb.AppendFormat(" targetPlayerIID:{0} [{1:x}]", targetPlayerIID, next = CRC32.Add(targetPlayerIID, next));
			strb.AppendFormat(" minCount:{0} [{1:x}]", minCount, next = CRC32.Add(minCount, next));
			strb.AppendFormat(" maxCount:{0} [{1:x}]\n", maxCount, next = CRC32.Add(maxCount, next));
			return next;
		}
	}
}
