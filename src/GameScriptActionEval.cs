/*
 * Runs a parsed integer expression only for its effect on the script context. Initialize parses
 * the Eval text once, unless an expression was already supplied, and Execute evaluates it and
 * discards the result.
 */
using BrisaTec;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
	internal class GameScriptActionEval : IGameScriptAction
	{
		public string Eval;

		public IEval<long> EvalParsed;

		private GameScriptActionEval()
		{}

		public void Initialize(GameScriptTrigger trigger, bool isSessionTrigger)
		{
			string error;
			if (EvalParsed == null &&
				!EvalParser.TryParse(Eval, out EvalParsed, out error))
			{
				XDebug.LogWarning("Failed to parse game script eval action: {0}: {1}",
					Eval, error);
			}
		}

		public void Execute(ref GameScriptContext context)
		{
			if (!XDebug.Verify(EvalParsed != null)) return;

			GameScriptEval.Evaluate(EvalParsed, ref context);
		}
	}
} // namespace BrisaTec.Ccg
