using System.Text;
using BrisaTec;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
	/// <summary>
	/// Suppresses, unsuppresses or removes the listed abilities granted by the source entity.
	/// </summary>
	public class TriggerQueueNodeUpdateAbilities : TriggerQueueNode
	{
		public IID Source { get; private set; }
		public System.Collections.Generic.HashSet<GUID> AbilityGuids { get; private set; }

		public TriggerQueueNodeUpdateAbilities(Type type, SActivationContext context, IID source, System.Collections.Generic.HashSet<GUID> abilityGuids) : base(type, context)
		{
			XDebug.Verify(type == Type.SuppressedSourceAbilities || type == Type.UnsuppressSourcedAbilities || type == Type.RemoveSourcedAbilities);
			Source = source;
			// Copied so later changes to the caller's set do not alter the queued step.
			AbilityGuids = abilityGuids != null ? new System.Collections.Generic.HashSet<GUID>(abilityGuids) : null;
		}

		public override string ToString()
		{
			var sb = new StringBuilder();
			sb.AppendFormat("TriggerQueueNodeUpdateAbilities({0}; source={1}; abilities=", type, Source);
			if (AbilityGuids != null)
				sb.Append(AbilityGuids.ToDelimitedString(","));
			else
				sb.Append("null");
			sb.Append(')');
			return sb.ToString();
		}
	}
}
