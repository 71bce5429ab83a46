using System.Reflection;
using UnityEngine;
using BrisaTec;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
	public class GameScriptActionSetGameObjectValue : IGameScriptAction
	{
		public string Object;
		public string FieldName;
		public object Value;

		public IEval<GameObject> ObjectEval;

		public void Initialize(GameScriptTrigger trigger, bool isSessionTrigger)
		{
			// This action is not meant for session triggers, presumably because they run without
			// the game scene.
			XDebug.Verify(!isSessionTrigger);
			GameScriptEval.ParseOrLog(Object, out ObjectEval);

			// We cannot initialize the GameObject here, because the game scene
			// is probably not loaded. It wouldn't be safe to cache the GameObject
			// here either early lookups would be bad.
		}

		public void Execute(ref GameScriptContext context)
		{
			if (!XDebug.Verify(ObjectEval != null)) return;

			if (!XDebug.Verify(!string.IsNullOrEmpty(FieldName))) return;

			if (!context.Presentation.IsActive) return;

			// Lookup is deferred to the sequenced step so the object is found in the scene as it
			// is when the step plays.
			GameScriptContext contextCopy = context;
			context.Presentation.Sequence(default(IID), PresentationChannel.None, 0f, () =>
			{
				GameObject target = GameScriptEval.Evaluate(ObjectEval, ref contextCopy);
				// if we are acting on a GameObject, then there is probably a MonoBehavior
				// that needs changing.

				if (!XDebug.Verify(target != null)) return;

				// The GameObject's own members are tried first, then each MonoBehaviour in
				// component order, and the first matching name wins.
				if (TrySetValue(target, FieldName, Value)) return; // try to set on the GO

				foreach (MonoBehaviour mono in target.GetComponents<MonoBehaviour>())
				{
					if (TrySetValue(mono, FieldName, Value)) return; // try each mono
				}

				XDebug.Verify(false, "Failed to find property or field named: {0} on {1} to set to {2}",
					FieldName, target, Value);
			});
		}

		/// <summary>
		/// Only public instance or static members match by exact, case-sensitive name, and
		/// properties are checked before fields. No type conversion is done, so Value must already
		/// be assignable to the member's type.
		/// </summary>
		private static bool TrySetValue(object obj, string name, object value)
		{
			System.Type type = obj.GetType();
			foreach (PropertyInfo prop in type.GetProperties())
			{
				if (name == prop.Name && prop.GetSetMethod() != null)
				{
					// A property with no public setter is skipped, so fields and other
					// components are tried instead.
					prop.GetSetMethod().Invoke(obj, new object[] { value });
					return true;
				}
			}

			foreach (FieldInfo field in type.GetFields())
			{
				if (name == field.Name)
				{
					field.SetValue(obj, value);
					return true;
				}
			}

			return false;
		}
	}
} // namespace BrisaTec.Ccg
