/*
 * Destroys a scene object chosen by a script expression, as a queued presentation step. Initialize
 * must parse Object first. Execute acts only while presentation is active, and it evaluates the
 * object when the step plays.
 */
using BrisaTec;
using System;
using UnityEngine;

namespace BrisaTec.Ccg
{
	public class GameScriptActionDestroyGameObject : IGameScriptAction
	{
		public string Object;

		IEval<GameObject> ObjectEval;

		public void Initialize(GameScriptTrigger trigger, bool isSessionTrigger)
		{
			GameScriptEval.ParseOrLog(Object, out ObjectEval);
		}

		public void Execute(ref GameScriptContext context)
		{
			if (context.Presentation.IsActive)
			{
				if (XDebug.Verify(ObjectEval != null))
				{
					var contextCopy = context;
					context.Presentation.Sequence(IID.Nil, PresentationChannel.None, 0.0f, () =>
					{
						UnityEngine.Object.Destroy(GameScriptEval.Evaluate(ObjectEval, ref contextCopy));
					});
				}
			}
		}
	}
}
