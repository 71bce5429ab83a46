/*
 * Bridges game script contexts and parsed expressions: Evaluate converts a context to its
 * activation form and runs an eval on it, and ParseOrLog parses expression text, handing the parse
 * outcome and details to XDebug.Verify.
 */
namespace BrisaTec.Ccg
{
    static class GameScriptEval
    {
        public static object Evaluate(IEval eval, ref GameScriptContext context)
        {
            // Kept in a local because a property value cannot be passed by ref.
            var scontext = context.SActivationContext;
            return eval.EvaluateUntyped(ref scontext);
        }

        public static TResult Evaluate<TResult>(IEval<TResult> eval, ref GameScriptContext context)
        {
            var scontext = context.SActivationContext;
            return eval.Evaluate(ref scontext);
        }

        public static bool ParseOrLog<TResult>(string expression, out IEval<TResult> eval)
        {
            string debugText;
            return XDebug.Verify(EvalParser.TryParse(expression, out eval, out debugText), "Failed to parse eval: {0}", debugText);
        }
    }
}
