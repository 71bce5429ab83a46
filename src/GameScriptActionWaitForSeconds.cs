/*
 * Advances the active presentation's current time by the configured number of seconds; when the
 * presentation is inactive nothing happens.
 */
using BrisaTec;

namespace BrisaTec.Ccg
{
	public class GameScriptActionWaitForSeconds : IGameScriptAction
	{
		public float Seconds;

		public void Initialize(GameScriptTrigger trigger, bool isSessionTrigger)
		{}

		public void Execute(ref GameScriptContext context)
		{
			if (!context.Presentation.IsActive) return;

			context.Presentation.IncrementCurrentTime(Seconds);
		}
	}
} // namespace BrisaTec.Ccg
