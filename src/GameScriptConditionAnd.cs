using System.Collections.Generic;

namespace BrisaTec.Ccg
{
	// And means all conditions must be true and
	// Or meeans any condition must be true or
	public class GameScriptConditionAnd : IGameScriptCondition
	{
		public List<IGameScriptCondition> Subconditions;

		public void Initialize(GameScriptTrigger trigger)
		{
			if (Subconditions != null)
			{
				foreach (IGameScriptCondition condition in Subconditions)
				{
					condition.Initialize(trigger);
				}
			}
		}

		public bool Evaluate(ref GameScriptContext context)
		{
			// A missing list counts as true.
			if (Subconditions == null) return true;

			foreach (IGameScriptCondition condition in Subconditions)
			{
				// Short-circuits, so later subconditions are not evaluated once one fails.
				if (!condition.Evaluate(ref context)) return false;
			}

			return true;
		}
	}
} // namespace BrisaTec.Ccg
