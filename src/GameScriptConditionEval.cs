/*
 * Treats a parsed integer expression as a condition, where any nonzero result counts as true. The
 * expression is either passed in already built or parsed once from text during Initialize; if
 * parsing failed, Evaluate returns false.
 */
using BrisaTec;

namespace BrisaTec.Ccg
{
	public class GameScriptConditionEval : IGameScriptCondition
	{
		public string Eval;

		public IEval<long> EvalParsed;

		private GameScriptConditionEval() // for serialization
		{}

		public GameScriptConditionEval(string evalStr)
		{
			Eval = evalStr;
		}

		public GameScriptConditionEval(IEval<long> eval)
		{
			EvalParsed = eval;
		}

		public void Initialize(GameScriptTrigger trigger)
		{
			string error;
			if (EvalParsed == null &&
				!EvalParser.TryParse(Eval, out EvalParsed, out error))
			{
				XDebug.LogWarning("Failed to parse game script eval condition: {0}: {1}",
					Eval, error);
			}
		}

		public bool	Evaluate(ref GameScriptContext context)
		{
			return EvalParsed != null && 0L != GameScriptEval.Evaluate(EvalParsed, ref context);
		}
	} // GameScriptConditionEval
} // namespace BrisaTec.Ccg
