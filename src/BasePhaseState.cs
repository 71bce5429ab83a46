using System;
using System.Text;
using BrisaTec;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
	/// <summary>
	/// A phase state that waits for a decision of one player (the acting player). Only this
	/// kind of state lets GameSimulator accept actions while it is current.
	/// </summary>
	[Serializable]
	public abstract class BasePhaseState : PhaseState
	{
		public int actingPlayerIndex = -1;
		public IID actingPlayerIID;

		protected BasePhaseState()
		{
		}

		protected BasePhaseState(IID iid, GamePhaseT gamePhase, SPlayer actingPlayer)
			: base(iid, gamePhase, true)
		{
			if (XDebug.Verify(actingPlayer != null))
			{
				actingPlayerIndex = actingPlayer.Index;
				actingPlayerIID = actingPlayer.Iid;
			}
		}

		public override bool RequiresClose => true;

		public override bool CanAct(SGame sgame, int playerIndex)
		{
			return playerIndex == actingPlayerIndex && sgame.IsValidPlayerIndex(playerIndex);
		}

		/// <summary>
		/// Whether action may be applied now: it must come from a player allowed to act and be
		/// of a type the state's phase takes.
		/// </summary>
		public virtual bool CanPerform(SGame sgame, GameAction action)
		{
			if (!CanAct(sgame, action.actor.PlayerIdx))
				return false;
			return GameSimulator.IsValidActionTypeInGamePhase(action.type, GamePhase);
		}

		public override string Activate(SGame sgame)
		{
			// Decision states are activated by their effect; one without is simply released.
			Pending = false;
			return null;
		}

		public override void PresentPreEndPhaseState(Presentation presentation)
		{
			if (presentation == null || !presentation.IsActive)
				return;
			int playerIndex = actingPlayerIndex;
			presentation.Sequence(actingPlayerIID, PresentationChannel.All, 0f, 0f, () =>
			{
				var player = GameController.GetPlayer(playerIndex);
				if (player != null)
					player.CancelDecisionTimer();
			});
		}

		/// <summary>
		/// Applies the default decision as if the acting player had chosen it, keeping the action
		/// being applied by the caller as the game's current one.
		/// </summary>
		protected string applyDefaultAction(SGame sgame, int playerIndex, GameAction action, bool isLocalUIAction)
		{
			var currentAction = sgame.CurrentGameAction;
			var lastAction = sgame.LastAction;
			string error = GameSimulator.ApplyAction(sgame, playerIndex, action, isLocalUIAction);
			sgame.CurrentGameAction = currentAction;
			sgame.LastAction = lastAction;
			return error;
		}

		protected void copyTo(BasePhaseState clone)
		{
			clone.Iid = Iid;
			clone.GamePhase = GamePhase;
			clone.Pending = Pending;
			clone.actingPlayerIndex = actingPlayerIndex;
			clone.actingPlayerIID = actingPlayerIID;
		}

		public override uint Checksum(uint cur, ChecksumFlags checksumFlags)
		{
			uint next = base.Checksum(cur, checksumFlags);
			next = CRC32.Add(actingPlayerIndex, next);
			if ((checksumFlags & ChecksumFlags.IgnoreIid) == 0)
				next = CRC32.Add(actingPlayerIID, next);
			return next;
		}

		public override uint Print(StringBuilder strb, uint cur, ChecksumFlags checksumFlags)
		{
			uint next = base.Print(strb, cur, checksumFlags);
			strb.AppendFormat("    actingPlayerIndex:{0} [{1:x}]", actingPlayerIndex, next = CRC32.Add(actingPlayerIndex, next));
			if ((checksumFlags & ChecksumFlags.IgnoreIid) == 0)
				strb.AppendFormat(" actingPlayerIID:{0} [{1:x}]", actingPlayerIID, next = CRC32.Add(actingPlayerIID, next));
			strb.Append('\n');
			return next;
		}

		public override bool OnAfterJsonDeserialize1Self(SGame sgame)
		{
			var player = sgame.GetPlayer(actingPlayerIndex);
			return XDebug.Verify(player != null && player.Iid == actingPlayerIID, "{0}: acting player mismatch", this);
		}
	}
}
