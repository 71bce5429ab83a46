/*
 * Phase state for Divination and DivinationAndDraw. It records the chooser (the base's acting
 * player), the target player whose library supplies the cards, the source card and ability guids,
 * and how many cards to take. DivinationEffect handles activation and presentation. This class
 * holds the Candidates and returns them to the library on Cancel. HardClose offers the first
 * candidate as the default choice; the state also deep-copies, checksums and prints Candidates and
 * restores them after JSON loading.
 */
using System;
using System.Collections.Generic;
using System.Text;
using BrisaTec;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
	/// <summary>
	/// Divination (or divination-and-draw): count cards come off the target's library as
	/// Candidates when the state activates, and the acting player picks among them.
	/// </summary>
	[Serializable]
	public class DivinationPhaseState : BasePhaseState
	{
		public int targetPlayerIndex = -1;
		public IID targetPlayerIID;
		public GUID cardGuid;
		public GUID abilityGuid;
		public int count;
		/// <summary>
		/// Null or empty until candidates are taken; HardClose cancels in either case.
		/// </summary>
		public List<SCard> Candidates;

		public DivinationPhaseState()
		{
		}

		public DivinationPhaseState(IID iid, GamePhaseT gamePhase, SPlayer actingPlayer, SPlayer targetPlayer, GUID cardGuid, GUID abilityGuid, int count)
			: base(iid, gamePhase, actingPlayer)
		{
			// The Verify result is ignored, so any other phase is reported but construction
			// carries on.
			XDebug.Verify(gamePhase == GamePhaseT.Divination || gamePhase == GamePhaseT.DivinationAndDraw, "DivinationPhaseState: unexpected phase {0}", gamePhase);
			if (XDebug.Verify(targetPlayer != null))
			{
				targetPlayerIndex = targetPlayer.Index;
				targetPlayerIID = targetPlayer.Iid;
			}
			this.cardGuid = cardGuid;
			this.abilityGuid = abilityGuid;
			this.count = count;
		}

		public override string Activate(SGame sgame)
		{
			return DivinationEffect.ActivatePhaseState(sgame);
		}

		/// <summary>
		/// The default choice is the first candidate; a state that never drew candidates is
		/// cancelled.
		/// </summary>
		public override string HardClose(SGame sgame, bool isLocalUIAction)
		{
			var chooser = sgame.GetPlayer(actingPlayerIndex);
			if (Pending || Candidates == null || Candidates.Count == 0 || chooser == null)
			{
				Cancel(sgame);
				return null;
			}
			return applyDefaultAction(sgame, actingPlayerIndex, GameAction.BuildDivinationChoice(chooser, Candidates[0]), isLocalUIAction);
		}

		/// <summary>
		/// Puts any candidates back on top of the target's library in their drawn order, then
		/// removes the state.
		/// </summary>
		public override void Cancel(SGame sgame)
		{
			if (Candidates != null && Candidates.Count > 0)
			{
				var target = sgame.GetPlayer(targetPlayerIndex);
				if (XDebug.Verify(target != null))
				{
					// Walking backwards and adding each card to the top restores the drawn order:
					// candidates A, B, C are added as C, B, A, so A ends on top.
					for (int i = Candidates.Count - 1; i >= 0; --i)
					{
						var scard = Candidates[i];
						if (scard == null)
							continue;
						target.library.AddCardToTop(scard, scard.revealed, 0);
						sgame.RemoveEntity(scard.iid);
					}
				}
				// Clearing before base.Cancel means a second Cancel does not put the cards back
				// again.
				Candidates.Clear();
			}
			base.Cancel(sgame);
		}

		public override PhaseState Clone(SGame sgame)
		{
			var clone = new DivinationPhaseState();
			copyTo(clone);
			clone.targetPlayerIndex = targetPlayerIndex;
			clone.targetPlayerIID = targetPlayerIID;
			clone.cardGuid = cardGuid;
			clone.abilityGuid = abilityGuid;
			clone.count = count;
			if (Candidates != null)
			{
				clone.Candidates = new List<SCard>(Candidates.Count);
				foreach (var scard in Candidates)
					clone.Candidates.Add(scard == null ? null : (sgame != null ? scard.Clone(sgame) : scard));
			}
			return clone;
		}

		public override void Present(SGame sgame, Presentation presentation, bool isReload = false)
		{
			DivinationEffect.PresentDivinationChoices(sgame, presentation, this, isReload);
		}

		public override uint Checksum(uint cur, ChecksumFlags checksumFlags)
		{
			uint next = base.Checksum(cur, checksumFlags);
			next = CRC32.Add(targetPlayerIndex, next);
			if ((checksumFlags & ChecksumFlags.IgnoreIid) == 0)
				next = CRC32.Add(targetPlayerIID, next);
			next = CRC32.Add(cardGuid, next);
			next = CRC32.Add(abilityGuid, next);
			next = CRC32.Add(count, next);
			// Candidates are folded in list order, so reordering them changes the checksum; null
			// entries are skipped.
			if (Candidates != null)
			{
				foreach (var scard in Candidates)
				{
					if (scard != null)
						next = scard.Checksum(next, checksumFlags);
				}
			}
			return next;
		}

		public override uint Print(StringBuilder strb, uint cur, ChecksumFlags checksumFlags)
		{
			uint next = base.Print(strb, cur, checksumFlags);
			strb.AppendFormat("    targetPlayerIndex:{0} [{1:x}]", targetPlayerIndex, next = CRC32.Add(targetPlayerIndex, next));
			if ((checksumFlags & ChecksumFlags.IgnoreIid) == 0)
				strb.AppendFormat(" targetPlayerIID:{0} [{1:x}]", targetPlayerIID, next = CRC32.Add(targetPlayerIID, next));
			strb.AppendFormat(" cardGuid:{0} [{1:x}]", cardGuid, next = CRC32.Add(cardGuid, next));
			strb.AppendFormat(" abilityGuid:{0} [{1:x}]", abilityGuid, next = CRC32.Add(abilityGuid, next));
			strb.AppendFormat(" count:{0} [{1:x}]\n", count, next = CRC32.Add(count, next));
			if (Candidates != null)
			{
				foreach (var scard in Candidates)
				{
					if (scard != null)
					{
						strb.Append("    Candidate: ");
						// Each candidate prints itself and continues the same running checksum.
						next = scard.Print(strb, next, checksumFlags);
					}
				}
			}
			return next;
		}

		public override bool OnAfterJsonDeserialize1Self(SGame sgame)
		{
			if (!base.OnAfterJsonDeserialize1Self(sgame))
				return false;
			var target = sgame.GetPlayer(targetPlayerIndex);
			// Restoring fails when the stored index no longer leads to the player with the stored
			// Iid.
			if (!XDebug.Verify(target != null && target.Iid == targetPlayerIID, "{0}: target player mismatch", this))
				return false;
			if (Candidates != null)
			{
				foreach (var scard in Candidates)
				{
					if (!XDebug.Verify(scard != null) || !scard.OnAfterJsonDeserialize1Self(sgame, null, 0, 0))
						return false;
					// Loaded candidates are marked as being in the Library zone.
					scard.zone = TargetZone.Library;
				}
			}
			return true;
		}

		/// <summary>
		/// The second pass runs each candidate's post-load step and stops at the first failure.
		/// </summary>
		public override bool OnAfterJsonDeserialize2Post(SGame sgame)
		{
			if (Candidates != null)
			{
				foreach (var scard in Candidates)
				{
					if (scard != null && !scard.OnAfterJsonDeserialize2Post(sgame, null))
						return false;
				}
			}
			return true;
		}
	}
}
