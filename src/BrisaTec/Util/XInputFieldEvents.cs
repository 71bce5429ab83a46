/*
 * Serializable value-changed and end-edit events for an input field, both created up front so new
 * instances hold non-null events.
 */
using System;
using UnityEngine.UI;

namespace BrisaTec.Util
{
	[Serializable]
	public class XInputFieldEvents
	{
		public InputField.OnChangeEvent onValueChanged = new InputField.OnChangeEvent();
		public InputField.SubmitEvent onEndEdit = new InputField.SubmitEvent();
	}
}
