/*
 * Moves UI focus with Tab and Shift+Tab. StaticUpdate must be called every frame from elsewhere. A
 * UiNavigation component on the selected object can name explicit Next and Previous targets.
 * Without one, or when its field is empty, the Selectable's own down and up navigation is used.
 * SetCurrent selects the target and starts text entry when it is an InputField.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace BrisaTec
{
	public class UiNavigation : MonoBehaviour
	{
		public Selectable Next;
		public Selectable Previous;

		/// <summary>
		/// Selects the selectable (and activates an input field for typing).
		/// </summary>
		public static void SetCurrent(Selectable selectable)
		{
			EventSystem eventSystem = EventSystem.current;
			if (selectable == null || eventSystem == null)
				return;
			eventSystem.SetSelectedGameObject(selectable.gameObject);
			InputField inputField = selectable as InputField;
			// Activating the field lets typing start without a further click.
			if (inputField != null)
				inputField.ActivateInputField();
		}

		/// <summary>
		/// Called once a frame: Tab moves to the next selectable, Shift+Tab to the previous one.
		/// </summary>
		public static void StaticUpdate()
		{
			if (!Input.GetKeyDown(KeyCode.Tab))
				return;
			EventSystem eventSystem = EventSystem.current;
			// Nothing happens while nothing is selected, so Tab cannot move focus into the UI from
			// outside it.
			if (eventSystem == null || eventSystem.currentSelectedGameObject == null)
				return;

			bool back = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
			GameObject current = eventSystem.currentSelectedGameObject;
			Selectable target = null;

			UiNavigation link = current.GetComponent<UiNavigation>();
			if (link != null)
				target = back ? link.Previous : link.Next;

			if (target == null)
			{
				Selectable selectable = current.GetComponent<Selectable>();
				if (selectable != null)
					target = back ? selectable.navigation.selectOnUp : selectable.navigation.selectOnDown;
			}

			target = Util.ProxySelectable.Resolve(target);
			// A target that is not interactable or not active leaves the selection where it is,
			// without searching past it.
			if (target != null && target.IsInteractable() && target.gameObject.activeInHierarchy)
				SetCurrent(target);
		}
	}
}
