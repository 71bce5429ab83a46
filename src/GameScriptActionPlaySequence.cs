/*
 * Plays the story sequence stored for the current mission and the configured story trigger. The
 * story controller's display is scheduled in the presentation right after its last node, lasting
 * the sequence's computed length.
 */
using BrisaTec;
using BrisaTec.Util;

// We want the trigger so that we can read the script from data model like all
// other scripted triggers
namespace BrisaTec.Ccg
{
	public class GameScriptActionPlaySequence : IGameScriptAction
	{
		public StoryTriggerEvent Trigger;

		public void Initialize(GameScriptTrigger trigger, bool isSessionTrigger)
		{}

		public void Execute(ref GameScriptContext context)
		{
			GUID missionGuid = context.SGame.GameSetup.MissionGuid;

			StoryTriggerEvent storyTrigger = Trigger;
			StorySequence story = null;
			// With an invalid mission guid no lookup happens, so story stays null and the warning
			// path skips scheduling.
			if (missionGuid != GUID.Invalid)
			{
				story = MTSingleton<WorldDatabase>.Instance.storydb.GetStorySequence(
					missionGuid, storyTrigger);
			}

			if (XDebug.VerifyWarn(story != null,
				"Missing story sequence for mission guid='{0}' trigger='{1}",
				missionGuid, storyTrigger))
			{
				context.Presentation.Sequence(IID.Invalid,
					context.Presentation.GetLastNodeEndTime(),
					story.CalcSequenceLength(), () =>
				{
					GameController gameController = SceneSingleton<GameController>.Instance;
					gameController.StoryController.Show(missionGuid,
						storyTrigger, null, true);
				});
			}
		}
	}
} // namespace BrisaTec.Ccg
