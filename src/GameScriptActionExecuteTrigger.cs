/*
 * Runs another trigger of the current scenario script by name, deferred into the active
 * presentation's sequence. The trigger is looked up on the first Execute and cached for later
 * calls. The deferred callback builds its own presentation and a fresh context that shares the
 * caller's key-value store.
 */
using BrisaTec;

namespace BrisaTec.Ccg
{
	public class GameScriptActionExecuteTrigger : IGameScriptAction
	{
		public string TriggerName;
		private GameScriptTrigger CachedTrigger;

		public void Initialize(GameScriptTrigger trigger, bool isSessionTrigger)
		{}

		public void Execute(ref GameScriptContext context)
		{
			if (!XDebug.Verify(!string.IsNullOrEmpty(TriggerName))) return;

			ScenarioScript scenarioScript = context.SGame.ScenarioScript;
			if (!XDebug.Verify(scenarioScript != null)) return;

			// The lookup runs whenever nothing is cached, so a failed search repeats on every
			// Execute; the first trigger whose name matches wins.
			if (CachedTrigger == null)
			{
				foreach (GameScriptTrigger t in scenarioScript.Triggers)
				{
					if (t.Name == TriggerName)
					{
						CachedTrigger = t;
						break;
					}
				}

				XDebug.Verify(CachedTrigger != null, "Failed to find trigger named: {0}",
					TriggerName);
			}

			if (CachedTrigger != null && context.Presentation.IsActive)
			{
				SGame sgame = context.SGame;
				var keyValueStore = context.KeyValueStore;
				context.Presentation.Sequence(default(IID), 0f, () =>
				{
					using (Presentation p = Presentation.Build(sgame,
						string.Format("ExecuteTrigger.{0}", TriggerName)))
					{
						var newContext = GameScriptContext.None(sgame, p);
						newContext.KeyValueStore = keyValueStore;
						scenarioScript.TryExecuteTrigger(CachedTrigger, ref newContext);
					}
				});
			}
		}
	}
} // namespace BrisaTec.Ccg
