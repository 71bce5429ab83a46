/*
 * Calls a named public method on a scene object chosen by a script expression. Initialize parses
 * Object into ObjectEval, so it must run before Execute. Execute does nothing unless presentation
 * is active. Otherwise it queues a presentation step that evaluates the object only when the step
 * plays. That step tries the method on the GameObject itself, then on each MonoBehaviour on it,
 * and stops at the first call that succeeds.
 */
using BrisaTec;
using System;
using System.Reflection;
using UnityEngine;

namespace BrisaTec.Ccg
{
	public class GameScriptActionCallGameObjectFunction : IGameScriptAction
	{
		public string	Object;
		public string	Function;
		public object[]	Arguments;

		IEval<GameObject> ObjectEval;

		public void Initialize(GameScriptTrigger trigger, bool isSessionTrigger)
		{
			GameScriptEval.ParseOrLog(Object, out ObjectEval);
		}

		public void Execute(ref GameScriptContext context)
		{
			if (!XDebug.Verify(ObjectEval != null))
				return;

			if (!XDebug.Verify(!string.IsNullOrEmpty(Function)))
				return;

			if (context.Presentation.IsActive)
			{
				// A ref parameter cannot be captured by a lambda, so the queued step works on this
				// copy.
				var contextCopy = context;
				context.Presentation.Sequence(IID.Nil, PresentationChannel.None, 0.0f, () =>
				{
					GameObject gameObject = GameScriptEval.Evaluate(ObjectEval, ref contextCopy);
					if (XDebug.Verify(gameObject != null))
					{
						//Try calling function on gameObjects MonoBehavior first
						if (TryCallFunction(gameObject, Function, Arguments))
							return;

						//Try calling function on gameObjects other MonoBehaviors
						foreach (MonoBehaviour monoBehavior in gameObject.GetComponents<MonoBehaviour>())
						{
							if (TryCallFunction(monoBehavior, Function, Arguments))
								return;
						}

						//Couldn't call function. Give up
						XDebug.Verify(false, "Failed to find function named: {0} on {1} to call", Function, gameObject);
					}
				});
			}
		}

		static bool TryCallFunction(object obj, string name, object[] args)
		{
			MethodInfo method = obj.GetType().GetMethod(name);
			if (method != null)
			{
				try
				{
					method.Invoke(obj, args);

					return true;
				}
				catch (System.Exception ex)
				{
					// An exception from the call counts as failure, so the search moves on to the
					// next component.
					XDebug.LogWarning("Exception occurred while invoking {0} on {1}. Ex: {2}", name, obj, ex);
				}
			}

			return false;
		}
	}
}
