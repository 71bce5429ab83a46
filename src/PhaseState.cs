using System;
using System.Text;
using BrisaTec;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
	/// <summary>
	/// An entry of SGame.PhaseStates. The plain PhaseState is a marker that remembers the game
	/// phase to return to (for instance EndTurn) while a decision state pushed in front of it
	/// runs; decision states derive from BasePhaseState. Pending is set until the state has
	/// been activated by GameSimulator.ProcessTriggerQueue.
	/// </summary>
	[Serializable]
	public class PhaseState
	{
		public IID Iid;
		public GamePhaseT GamePhase;
		public bool Pending;

		public PhaseState()
		{
		}

		public PhaseState(IID iid, GamePhaseT gamePhase, bool pending)
		{
			Iid = iid;
			GamePhase = gamePhase;
			Pending = pending;
		}

		/// <summary>
		/// Whether the state must be closed (HardClose) before a turn may end. A marker left at
		/// the front of the list has served its purpose, so it always qualifies.
		/// </summary>
		public virtual bool RequiresClose => true;

		/// <summary>
		/// Who may act while this state is current. Under a marker, the players whose turn it is.
		/// </summary>
		public virtual bool CanAct(SGame sgame, int playerIndex)
		{
			return sgame.IsPlayersTurn(playerIndex) && sgame.IsPlayerAlive(playerIndex);
		}

		/// <summary>
		/// Runs once when the state reaches the front while Pending. A marker has nothing to
		/// decide: it removes itself, leaving the game in the phase it stands for.
		/// </summary>
		public virtual string Activate(SGame sgame)
		{
			Pending = false;
			if (sgame.CurrentPhaseState == this)
				sgame.PopPhaseState();
			return null;
		}

		/// <summary>
		/// Forces the state closed, making the default decision where one is needed.
		/// </summary>
		public virtual string HardClose(SGame sgame, bool isLocalUIAction)
		{
			Cancel(sgame);
			return null;
		}

		/// <summary>
		/// Removes the state without a decision.
		/// </summary>
		public virtual void Cancel(SGame sgame)
		{
			Pending = false;
			if (sgame == null || sgame.PhaseStates == null)
				return;
			if (sgame.CurrentPhaseState == this)
				sgame.PopPhaseState();
			else
				sgame.PhaseStates.Remove(this);
		}

		/// <summary>
		/// An independent copy for the cloned game (sgame may be null for a presentation copy).
		/// </summary>
		public virtual PhaseState Clone(SGame sgame)
		{
			return new PhaseState(Iid, GamePhase, Pending);
		}

		public virtual uint Checksum(uint cur, ChecksumFlags checksumFlags)
		{
			uint next = cur;
			if ((checksumFlags & ChecksumFlags.IgnoreIid) == 0)
				next = CRC32.Add(Iid, next);
			next = CRC32.Add((uint)GamePhase, next);
			next = CRC32.Add(Pending, next);
			return next;
		}

		/// <summary>
		/// Prints the fields in Checksum order with the running value; returns the same checksum.
		/// </summary>
		public virtual uint Print(StringBuilder strb, uint cur, ChecksumFlags checksumFlags)
		{
			uint next = cur;
			strb.AppendFormat("{0}:", GetType().Name);
			if ((checksumFlags & ChecksumFlags.IgnoreIid) == 0)
				strb.AppendFormat(" Iid:{0} [{1:x}]", Iid, next = CRC32.Add(Iid, next));
			strb.AppendFormat(" GamePhase:{0} [{1:x}]", GamePhase, next = CRC32.Add((uint)GamePhase, next));
			strb.AppendFormat(" Pending:{0} [{1:x}]\n", Pending, next = CRC32.Add(Pending, next));
			return next;
		}

		public void Print(StringBuilder strb)
		{
			Print(strb, 0, 0);
		}

		public virtual bool OnAfterJsonDeserialize1Self(SGame sgame)
		{
			return true;
		}

		public virtual bool OnAfterJsonDeserialize2Post(SGame sgame)
		{
			return true;
		}

		/// <summary>
		/// Shows the decision UI for the state (also used when a saved game is reloaded).
		/// </summary>
		public virtual void Present(SGame sgame, Presentation presentation, bool isReload = false)
		{
		}

		/// <summary>
		/// Tears down the decision UI just before the decision is applied.
		/// </summary>
		public virtual void PresentPreEndPhaseState(Presentation presentation)
		{
		}

		/// <summary>
		/// Runs inside the presentation sequence after the state was removed.
		/// </summary>
		public virtual void PresentEnd(Presentation presentation)
		{
		}

		public override string ToString() => $"{GetType().Name}({GamePhase}, Iid:{Iid}, Pending:{Pending})";
	}
}
