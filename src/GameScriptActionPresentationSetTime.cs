/*
 * Sets the active presentation's current time to a fixed value; when the presentation is inactive
 * nothing happens.
 */
namespace BrisaTec.Ccg
{
	public class GameScriptActionPresentationSetTime : IGameScriptAction
	{
		public float CurrentTime;

		public void Initialize(GameScriptTrigger trigger, bool isSessionTrigger)
		{}

		public void Execute(ref GameScriptContext context)
		{
			if (!context.Presentation.IsActive) return;

			context.Presentation.SetCurrentTime(CurrentTime);
		}
	}
} // namespace BrisaTec.Ccg
