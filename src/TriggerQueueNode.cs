using System.Text;
using BrisaTec;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
	/// <summary>
	/// One step waiting in SGame's trigger queue. GameSimulator.ProcessTriggerQueue dispatches on
	/// type; most types act on context.sactor, the others use a subclass carrying extra data.
	/// </summary>
	public class TriggerQueueNode
	{
		public enum Type
		{
			ActivateAbility,
			SuppressedSourceAbilities,
			UnsuppressSourcedAbilities,
			RemoveSourcedAbilities,
			UpdateConditionalEvalAbilities,
			AddMovingIntoRangeAbilities,
			ExpiresWhenSourceLeavesAbilities,
			ExpiresWhenSourceUnoccupiedAbilities,
			ExpiresWhenSourceOutOfRangeAbilities,
			ExpiresWhenSourceRelationChangedAbilities,
			ExpireTagRestrictedAbilities,
			CheckPersistWhileEvalAbilities,
			FinalizeEnterPlay,
			FinalizeDeathRemoveFromPlay,
			FinalizeDeath,
			LeavePlay,
			Occupied,
			DamageArtifacts,
		}

		public Type type;

		/// <summary>
		/// A field so the handlers can pass it on by ref.
		/// </summary>
		public SActivationContext context;

		public TriggerQueueNode(Type type, SActivationContext context)
		{
			this.type = type;
			this.context = context;
		}

		public override string ToString()
		{
			return string.Format("TriggerQueueNode({0}; actor={1}; triggers={2}; target={3})", type, context.sactor, context.triggers, context.STarget);
		}
	}
}
