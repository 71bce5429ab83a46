/*
 * Writes one Unity PlayerPrefs entry from a script value inside a presentation sequence callback,
 * choosing the setter by the value's runtime type.
 */
using UnityEngine;
using BrisaTec;

namespace BrisaTec.Ccg
{
	public class GameScriptActionSetUnityPlayerPref : IGameScriptAction
	{
		public string Key;
		public object Value;

		public void Initialize(GameScriptTrigger trigger, bool isSessionTrigger)
		{}

		public void Execute(ref GameScriptContext context)
		{
			if (!context.Presentation.IsActive) return;

			context.Presentation.Sequence(default(IID), PresentationChannel.None, 0f, () =>
			{
				string stringValue = Value as string;
				// Strings, ints and floats are stored and null deletes the key. Any other type is
				// reported and skips Save; for example, a boxed double takes that path.
				bool saveChange = true;
				if (stringValue != null)
				{
					PlayerPrefs.SetString(Key, stringValue);
				}
				else if (Value is int)
				{
					PlayerPrefs.SetInt(Key, (int)Value);
				}
				else if (Value is float)
				{
					PlayerPrefs.SetFloat(Key, (float)Value);
				}
				else if (Value == null)
				{
					PlayerPrefs.DeleteKey(Key);
				}
				else
				{
					saveChange = false;
					XDebug.Verify(false, "Failed to set unity player prefs key: {0} to value: {1}. Unhandled type: {2}",
						Key, Value, Value != null ? Value.GetType().ToString() : "(null)");
				}

				if (saveChange)
				{
					PlayerPrefs.Save();
				}
			});
		}
	}
} // namespace BrisaTec.Ccg
