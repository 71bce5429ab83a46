/*
 * Snaps one scene object onto another's world position and rotation. Both objects are chosen by
 * expressions parsed once in Initialize and evaluated in a sequenced presentation callback against
 * a copy of the context.
 */
using UnityEngine;
using BrisaTec;

namespace BrisaTec.Ccg
{
	public class GameScriptActionTransform : IGameScriptAction
	{
		public string Object;
		public string Target;

		private IEval<GameObject> ObjectEval;
		private IEval<GameObject> TargetEval;

		public void Initialize(GameScriptTrigger trigger, bool isSessionTrigger)
		{
			GameScriptEval.ParseOrLog(Object, out ObjectEval);
			GameScriptEval.ParseOrLog(Target, out TargetEval);
		}

		public void Execute(ref GameScriptContext context)
		{
			if (!XDebug.Verify(ObjectEval != null)) return;

			if (!XDebug.Verify(TargetEval != null)) return;

			if (!context.Presentation.IsActive) return;

			// Both expressions are checked before the presentation test, so a failed parse is
			// reported even when the presentation is inactive.
			GameScriptContext contextCopy = context;
			context.Presentation.Sequence(default(IID), PresentationChannel.None, 0f, () =>
			{
				GameObject go = GameScriptEval.Evaluate(ObjectEval, ref contextCopy);
				GameObject targetGO = GameScriptEval.Evaluate(TargetEval, ref contextCopy);

				if (XDebug.Verify(go != null))
				{
					if (XDebug.Verify(targetGO != null))
					{
						go.transform.position = targetGO.transform.position;
						go.transform.rotation = targetGO.transform.rotation;
					}
				}
			});
		}
	}
} // namespace BrisaTec.Ccg
