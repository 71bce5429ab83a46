/*
 * Activates or deactivates a scene object chosen by an expression. The expression is parsed once
 * in Initialize and evaluated only when the presentation reaches the sequenced callback.
 */
using UnityEngine;
using BrisaTec;

namespace BrisaTec.Ccg
{
	public class GameScriptActionSetGameObjectActive : IGameScriptAction
	{
		public string Object;
		public bool SetActive;

		private IEval<GameObject> ObjectEval;

		public void Initialize(GameScriptTrigger trigger, bool isSessionTrigger)
		{
			GameScriptEval.ParseOrLog(Object, out ObjectEval);
		}

		public void Execute(ref GameScriptContext context)
		{
			if (!context.Presentation.IsActive) return;

			if (!XDebug.Verify(ObjectEval != null)) return;

			// The callback cannot capture a ref parameter, so it evaluates against a copy of the
			// context taken now.
			GameScriptContext contextCopy = context;
			context.Presentation.Sequence(default(IID), PresentationChannel.None, 0f, () =>
			{
				GameObject go = GameScriptEval.Evaluate(ObjectEval, ref contextCopy);
				if (go != null)
				{
					go.SetActive(SetActive);
				}
			});
		}
	}
} // namespace BrisaTec.Ccg
