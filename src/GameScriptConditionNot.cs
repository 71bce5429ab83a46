/*
 * Inverts one subcondition and forwards Initialize to it; a missing subcondition is reported and
 * evaluates to false rather than true.
 */
namespace BrisaTec.Ccg
{
	public class GameScriptConditionNot : IGameScriptCondition
	{
		public IGameScriptCondition Subcondition;

		public void Initialize(GameScriptTrigger trigger)
		{
			if (!XDebug.Verify(Subcondition != null)) return;

			Subcondition.Initialize(trigger);
		}

		public bool Evaluate(ref GameScriptContext context)
		{
			if (!XDebug.Verify(Subcondition != null)) return false;

			return !Subcondition.Evaluate(ref context);
		}
	}
} // namespace BrisaTec.Ccg
