/*
 * Shows a localized emote line from a player chosen by a script expression. Initialize wraps the
 * parsed entity expression in a Player evaluator. Execute looks up the text and the player at
 * once. It then queues an emote-channel step lasting show plus fade seconds, keyed to the player's
 * Iid, or to Nil when no player was found. If no player was found, it is evaluated again when the
 * step plays.
 */
using BrisaTec;
using UnityEngine;

namespace BrisaTec.Ccg
{
	public class GameScriptActionEmote : IGameScriptAction
	{
		public string Player;
		public string LocalizationKey;
		public bool ExplicitShowFadeSec;
		public float EmoteShowSec;
		public float EmoteFadeSec;
		public float EmoteFontSize;

		IEval<Player> PlayerEval;

		public void Initialize(GameScriptTrigger trigger, bool isSessionTrigger)
		{
			IEval<ISEntity> seval;
			if (GameScriptEval.ParseOrLog(Player, out seval))
			{
				PlayerEval = new EvalSEntityToEntity<Player>(seval);
			}
		}

		public void Execute(ref GameScriptContext context)
		{
			if (!XDebug.Verify(PlayerEval != null))
				return;

			string localizedText = Localization.Get(LocalizationKey);
			if (!XDebug.Verify(localizedText != null))
				return;

			var contextCopy = context;
			Player player = GameScriptEval.Evaluate(PlayerEval, ref contextCopy);
			IID playerIid = IID.Nil;
			
			if (player != null)
			{
				playerIid = player.Iid;
			}

			context.Presentation.Sequence(playerIid, PresentationChannel.Emote, 0.0f, EmoteShowSec + EmoteFadeSec, () =>
			{
				if (player == null)
				{
					player = GameScriptEval.Evaluate(PlayerEval, ref contextCopy);
				}

				if (XDebug.Verify(player != null))
				{
					// A font size near zero counts as unset. Explicit timing with a size uses the
					// full Emote in white; timing only uses EmoteSpecificTime; size only uses
					// EmoteSpecificSize; neither uses the default.
					if (ExplicitShowFadeSec && !Mathf.Approximately(EmoteFontSize, 0.0f))
					{
						player.Emote(localizedText, EmoteShowSec, EmoteFadeSec, EmoteFontSize, Color.white, Color.clear, null);
					}
					else if (ExplicitShowFadeSec && Mathf.Approximately(EmoteFontSize, 0.0f))
					{
						player.EmoteSpecificTime(localizedText, EmoteShowSec, EmoteFadeSec);
					}
					else if (!ExplicitShowFadeSec && !Mathf.Approximately(EmoteFontSize, 0.0f))
					{
						player.EmoteSpecificSize(localizedText, EmoteFontSize);
					}
					else
					{
						player.Emote(localizedText);
					}
				} 
			});
		}
	}
}
