/*
 * Stores a fixed value in the context's key-value store under a variable name, overwriting any
 * earlier value; without a store it does nothing.
 */
using BrisaTec;

namespace BrisaTec.Ccg
{
	public class GameScriptActionSetVariable : IGameScriptAction
	{
		public string Variable;
		public object Value;

		public void Initialize(GameScriptTrigger trigger, bool isSessionTrigger)
		{}

		public void Execute(ref GameScriptContext context)
		{
			if (context.KeyValueStore == null) return;

			if (!XDebug.Verify(!string.IsNullOrEmpty(Variable))) return;

			context.KeyValueStore[Variable] = Value;
		}
	}
} // namespace BrisaTec.Ccg
