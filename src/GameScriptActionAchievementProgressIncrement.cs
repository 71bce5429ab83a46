/*
 * Adds an evaluated amount to a player's achievement progress on the server. Execute acts only
 * when a server player exists, the game is not over and the run is not an action validation;
 * Initialize does nothing.
 */
using BrisaTec;

namespace BrisaTec.Ccg
{
	class GameScriptActionAchievementProgressIncrement : IGameScriptAction
	{
		readonly PlayerSetup		PlayerSetup;
		readonly GUID				AchievementGuid;
		readonly IEval<long>		ValueEval;

		GameScriptActionAchievementProgressIncrement() { }

		public GameScriptActionAchievementProgressIncrement(PlayerSetup playerSetup, GUID dailyMissionGuid, IEval<long> valueEval)
		{
			PlayerSetup = playerSetup;
			AchievementGuid = dailyMissionGuid;
			ValueEval = valueEval;
		}

		public void Execute(ref GameScriptContext context)
		{
			var sctx = context.SActivationContext;
			// ValueEval is evaluated only inside this guard, so no value is computed when the
			// increment is skipped.
			if (PlayerSetup != null && PlayerSetup.ServerPlayer != null && !context.SGame.IsGameOver && !context.SGame.IsValidateAction)
			{
				PlayerSetup.ServerPlayer.AchievementProgressIncrement(AchievementGuid, ValueEval.Evaluate(ref sctx));
			}				
		}

		public void Initialize(GameScriptTrigger trigger, bool isSessionTrigger)
		{
			;
		}
	}
}
