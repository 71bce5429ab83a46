/*
 * Extends the Unity UI Button with replaceable callbacks for each pointer, selection and submit
 * event. It also adds hover, press and release sounds, a localized tooltip and a gamepad hotkey
 * hint. Each override runs the base Button handling first and then its stored action; most skip
 * the action when the button is not interactable. A click comes from a left pointer click, from
 * submit, or from Click, which builds a left-button event. Each state change is rebroadcast
 * through OnStateTransitionEvent as an EState.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using BrisaTec.Ccg;

namespace BrisaTec.Util
{
	public class XButton : Button
	{
		/// <summary>
		/// Same order as Selectable.SelectionState.
		/// </summary>
		public enum EState
		{
			Normal,
			Highlighted,
			Pressed,
			Selected,
			Disabled,
		}

		[Serializable]
		public class StateTransitionEvent : UnityEvent<EState> { }

		/// <summary>
		/// Invoked after every base state transition, instant or not, with the new state.
		/// </summary>
		public StateTransitionEvent OnStateTransitionEvent = new StateTransitionEvent();

		public string Tooltip;
		public Vector2 TooltipBias;
		public bool IsTooltipShownWhenNotInteractable;

		public MObject PressSound;
		public MObject ReleaseSound;
		public MObject HoverSound;

		public string HotkeyBinding;
		public Image HotkeyHint;
		/// <summary>
		/// Set only through SetHotkeyBinding.
		/// </summary>
		public InputController.EGamepadInput HotkeyInput { get; private set; }

		public UnityAction<BaseEventData> submitAction { get; private set; }
		public UnityAction<BaseEventData> selectAction { get; private set; }
		public UnityAction<BaseEventData> deselectAction { get; private set; }
		public UnityAction<PointerEventData> clickAction { get; private set; }
		public UnityAction<PointerEventData> pointerEnterAction { get; private set; }
		public UnityAction<PointerEventData> pointerExitAction { get; private set; }
		public UnityAction<PointerEventData> pointerDownAction { get; private set; }
		public UnityAction<PointerEventData> pointerUpAction { get; private set; }

		/// <summary>
		/// Records whether the tooltip manager accepted a show, so a hide is requested only for a
		/// tooltip this button opened.
		/// </summary>
		private bool tooltipShown;

		public bool Interactable
		{
			get { return interactable; }
			set { interactable = value; }
		}

		public EState CurrentSelectionState
		{
			// The cast converts by underlying number, so states 0 through 4 map to Normal through
			// Disabled.
			get { return (EState)currentSelectionState; }
		}

		/// <summary>
		/// Replaces the click action; null clears it.
		/// </summary>
		public void SetClickAction(UnityAction action)
		{
			// The parameterless action is wrapped, and the pointer data is dropped.
			clickAction = action == null ? (UnityAction<PointerEventData>)null : (PointerEventData data) => action();
		}

		/// <summary>
		/// Replaces the click action, or adds to it when replace is false.
		/// </summary>
		public void SetClickAction(UnityAction<PointerEventData> action, bool replace = true)
		{
			// Delegate addition keeps the existing handlers and runs them first. Adding to null
			// gives just the new action.
			clickAction = replace ? action : clickAction + action;
		}

		public void SetSubmitAction(UnityAction<BaseEventData> action) { submitAction = action; }
		public void SetSelectAction(UnityAction<BaseEventData> action) { selectAction = action; }
		public void SetDeselectAction(UnityAction<BaseEventData> action) { deselectAction = action; }
		public void SetPointerEnterAction(UnityAction<PointerEventData> action) { pointerEnterAction = action; }
		public void SetPointerExitAction(UnityAction<PointerEventData> action) { pointerExitAction = action; }
		public void SetPointerDownAction(UnityAction<PointerEventData> action) { pointerDownAction = action; }
		public void SetPointerUpAction(UnityAction<PointerEventData> action) { pointerUpAction = action; }

		/// <summary>
		/// Hooks a proxy's serialized events so they fire along with the actions.
		/// </summary>
		public void AddEvents(InteractableEvents events)
		{
			if (events == null)
				return;
			// Each += chains the event's Invoke after any action already set. A later Set call for
			// that action replaces the whole chain, dropping these hooks.
			clickAction += events.onClick.Invoke;
			pointerEnterAction += events.onPointerEnter.Invoke;
			pointerExitAction += events.onPointerExit.Invoke;
			pointerDownAction += events.onPointerDown.Invoke;
			submitAction += events.onSubmit.Invoke;
			selectAction += events.onSelect.Invoke;
			deselectAction += events.onDeselect.Invoke;
		}

		public void SetHotkeyBinding(string binding, InputController.EGamepadInput input)
		{
			HotkeyBinding = binding;
			HotkeyInput = input;
			// The hint shows only when the binding text is non-empty. HotkeyInput is stored either
			// way.
			if (HotkeyHint != null)
				HotkeyHint.gameObject.SetActive(!string.IsNullOrEmpty(binding));
		}

		/// <summary>
		/// Clicks the button from code, as a left click would.
		/// </summary>
		public void Click()
		{
			// The same guards as OnPointerClick, checked here before an event is built.
			if (!IsActive() || !IsInteractable())
				return;
			// A fresh event for the current event system, with only the button field set.
			PointerEventData data = new PointerEventData(EventSystem.current);
			data.button = PointerEventData.InputButton.Left;
			OnPointerClick(data);
		}

		public void SetText(string text)
		{
			// Inactive children are included. Only the first component of each text type is
			// updated, so a button with both UI Text and TMP text gets both.
			Text uiText = GetComponentInChildren<Text>(true);
			if (uiText != null)
				uiText.text = text;
			TMP_Text tmpText = GetComponentInChildren<TMP_Text>(true);
			if (tmpText != null)
				tmpText.text = text;
			TypogenicText typogenicText = GetComponentInChildren<TypogenicText>(true);
			if (typogenicText != null)
				typogenicText.Text = text;
		}

		public void SetTextColor(Color color)
		{
			Text uiText = GetComponentInChildren<Text>(true);
			if (uiText != null)
				uiText.color = color;
			TMP_Text tmpText = GetComponentInChildren<TMP_Text>(true);
			if (tmpText != null)
				tmpText.color = color;
		}

		public static bool VerifySetClickAction(XButton button, UnityAction action)
		{
			// Returns false, without touching anything, when the verify check on a non-null button
			// fails.
			if (!XDebug.Verify(button != null))
				return false;
			button.SetClickAction(action);
			return true;
		}

		public static bool VerifySetButtonInteractable(XButton button, bool value)
		{
			if (!XDebug.Verify(button != null))
				return false;
			button.Interactable = value;
			return true;
		}

		public override void OnPointerClick(PointerEventData eventData)
		{
			// Right and middle clicks are ignored entirely, so neither the base onClick nor
			// clickAction runs for them.
			if (eventData.button != PointerEventData.InputButton.Left || !IsActive() || !IsInteractable())
				return;
			base.OnPointerClick(eventData);
			if (clickAction != null)
				clickAction(eventData);
		}

		public override void OnSubmit(BaseEventData eventData)
		{
			// Sampled before base.OnSubmit runs, so the decision reflects the state at the moment
			// of submit.
			bool canPress = IsActive() && IsInteractable();
			base.OnSubmit(eventData);
			if (!canPress)
				return;
			if (submitAction != null)
				submitAction(eventData);
			// Submit also counts as a click. clickAction runs after submitAction, with a blank
			// pointer event.
			if (clickAction != null)
				clickAction(new PointerEventData(EventSystem.current));
		}

		public override void OnPointerEnter(PointerEventData eventData)
		{
			base.OnPointerEnter(eventData);
			if (pointerEnterAction != null)
				pointerEnterAction(eventData);
			// The enter action runs even when the button is not interactable; only the sound
			// depends on interactability.
			if (HoverSound != null && IsInteractable())
				HoverSound.Play2D();
			// showTooltip applies its own checks for empty text and interactability.
			showTooltip(true);
		}

		public override void OnPointerExit(PointerEventData eventData)
		{
			base.OnPointerExit(eventData);
			if (pointerExitAction != null)
				pointerExitAction(eventData);
			showTooltip(false);
		}

		public override void OnPointerDown(PointerEventData eventData)
		{
			base.OnPointerDown(eventData);
			// Base handling always runs. The action and the sound are skipped when the button is
			// not interactable.
			if (!IsInteractable())
				return;
			if (pointerDownAction != null)
				pointerDownAction(eventData);
			if (PressSound != null)
				PressSound.Play2D();
		}

		public override void OnPointerUp(PointerEventData eventData)
		{
			base.OnPointerUp(eventData);
			if (!IsInteractable())
				return;
			if (pointerUpAction != null)
				pointerUpAction(eventData);
			if (ReleaseSound != null)
				ReleaseSound.Play2D();
		}

		public override void OnSelect(BaseEventData eventData)
		{
			base.OnSelect(eventData);
			if (selectAction != null)
				selectAction(eventData);
		}

		public override void OnDeselect(BaseEventData eventData)
		{
			base.OnDeselect(eventData);
			if (deselectAction != null)
				deselectAction(eventData);
		}

		protected override void OnDisable()
		{
			// Hiding first means a disabled button closes any tooltip it opened.
			showTooltip(false);
			base.OnDisable();
		}

		protected override void DoStateTransition(SelectionState state, bool instant)
		{
			base.DoStateTransition(state, instant);
			OnStateTransitionEvent.Invoke((EState)state);
		}

		private void showTooltip(bool show)
		{
			if (show)
			{
				// No tooltip is shown for an empty key, or for a non-interactable button unless
				// IsTooltipShownWhenNotInteractable is set.
				if (string.IsNullOrEmpty(Tooltip) || (!IsInteractable() && !IsTooltipShownWhenNotInteractable))
					return;
				string text = Localization.Get(Tooltip);
				// Tooltip holds a localization key. The text is looked up on every show, and the
				// callback fills the tooltip, centred.
				tooltipShown = TooltipManager<UITooltip>.ShowTooltip(gameObject, TooltipBias, tooltip => tooltip.SetValues(text, TextAnchor.MiddleCenter));
			}
			else if (tooltipShown)
			{
				// Cleared before hiding, so a second exit does not hide again.
				tooltipShown = false;
				TooltipManager<UITooltip>.HideTooltip(gameObject);
			}
		}
	}
}
