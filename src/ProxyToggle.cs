using System;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using BrisaTec;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
	/// <summary>
	/// Allows us to instantiate an XToggle prefab. The prefab can be regular or embedded inside a SubAsset.
	/// </summary>
	[ExecuteInEditMode()]
	public class ProxyToggle : ProxyPrefabBase<XToggle>, IRefreshText
	{
#region Default Fields
		[Serializable]
		public struct DefaultFields
		{
			public ToggleGroup group;
			public bool interactable;
			public bool isOn;
		}
#endregion // Default

		[SerializeField]
		private DefaultFields Defaults = new DefaultFields() { interactable = true };

		[SerializeField]
		private bool _LocalizeText = true;

		[SerializeField]
		private bool _CapitalizeText = false;

		[SerializeField, TextArea(3, 10)]
		public string _Text = null;

		[SerializeField]
		public int _TextSize;

		[SerializeField]
		public bool _TextSizeBestFit = true;

		/// <summary>
		/// Only applied when best fit is on and _TextSizeBestFitMax is above zero.
		/// </summary>
		[SerializeField]
		public int _TextSizeBestFitMin = 0;

		/// <summary>
		/// Zero or less leaves the text component's own best-fit range untouched.
		/// </summary>
		[SerializeField]
		public int _TextSizeBestFitMax;

		[SerializeField]
		public bool _WordWrapAffected = false;

		/// <summary>
		/// Only read when _WordWrapAffected is set; any value above zero turns wrapping on, zero or
		/// less lets text overflow.
		/// </summary>
		[SerializeField]
		public float _WordWrap = 0f;

		[SerializeField]
		public bool _TextColorAffected;

		[SerializeField]
		public Color _TextColor;

		public enum LayoutStyle
		{
			Left,
			Right
		}

		[SerializeField]
		public LayoutStyle _Layout = LayoutStyle.Left;

		/// <summary>
		/// NaN means no override; any other value replaces the bottom offset of the button rect
		/// after layout.
		/// </summary>
		[SerializeField]
		public float _ButtonOffsetMinOverride = float.NaN;

		[SerializeField]
		public Selectable _NavigationPrevious;

		[SerializeField]
		public Selectable _NavigationNext;

		internal UnityAction<bool> onValueChangedAction;

#region Events

		[Serializable]
		public class ToggleEvents
		{
			public Toggle.ToggleEvent onValueChanged = new Toggle.ToggleEvent();
		}
		[SerializeField]
		private ToggleEvents events = null;

#endregion // Events

#region Toggle Interface

		public ToggleGroup group
		{
			get { return Instance.group; }
			set { Instance.group = value; }
		}

		public bool interactable
		{
			get { return Instance.interactable; }
			set { Instance.interactable = value; }
		}

		public bool isOn
		{
			get { return Instance.isOn; }
			set { Instance.isOn = value; }
		}

#endregion // Toggle Interface

#region IButton properties

		public Image Icon
		{
			get { return Instance.Icon; }
			set { Instance.Icon = value; }
		}

		public bool CapitalizeText
		{
			get { return _CapitalizeText; }
			set { _CapitalizeText = value; RefreshText(); }
		}

		public bool LocalizeText
		{
			get { return _LocalizeText; }
			set { _LocalizeText = value; RefreshText(); }
		}

		public string Text
		{
			get { return _Text; }
			set { _Text = value; RefreshText(); }
		}

		public int TextSize
		{
			get { return _TextSize; }
			set { _TextSize = value; RefreshText(); }
		}

		public bool TextSizeBestFit
		{
			get { return _TextSizeBestFit; }
			set { _TextSizeBestFit = value; RefreshText(); }
		}

		public int TextSizeBestFitMin
		{
			get { return _TextSizeBestFitMin; }
			set { _TextSizeBestFitMin = value; RefreshText(); }
		}

		public int TextSizeBestFitMax
		{
			get { return _TextSizeBestFitMax; }
			set { _TextSizeBestFitMax = value; RefreshText(); }
		}
		public bool WordWrapAffected
		{
			get { return _WordWrapAffected; }
			set { _WordWrapAffected = value; RefreshText(); }
		}

		public float WordWrap
		{
			get { return _WordWrap; }
			set { _WordWrap = value; RefreshText(); }
		}

		public bool TextColorAffected
		{
			get { return _TextColorAffected; }
			set { _TextColorAffected = value; RefreshText(); }
		}

		public Color TextColor
		{
			get { return _TextColor; }
			set { _TextColor = value; RefreshText(); }
		}

		public LayoutStyle Layout
		{
			get { return _Layout; }
			set { _Layout = value; RefreshLayout(); }
		}

		public float ButtonOffsetMinOverride
		{
			get { return _ButtonOffsetMinOverride; }
			set { _ButtonOffsetMinOverride = value; RefreshLayout(); }
		}

		public Selectable NavigationPrevious
		{
			get { return _NavigationPrevious; }
			set { _NavigationPrevious = value; UpdateNavigation(); }
		}

		public Selectable NavigationNext
		{
			get { return _NavigationNext; }
			set { _NavigationNext = value; UpdateNavigation(); }
		}

		public ToggleEvents Events
		{
			get { return events; }
			set { events = value; }
		}

#endregion // IToggle properties

		private void UpdateToggle()
		{
			if (IsInstantiated)
			{
			}
		}

		public void RefreshText()
		{
			if (IsInstantiated)
			{
				// Refresh the OG text components (could be used by non-TypogenicTexts)
				string text = LocalizeText && !String.IsNullOrEmpty(_Text) ? Localization.Get(_Text) : _Text;
				if (_CapitalizeText && text != null)
				{
					// A null _Text is left as is when capitalization is on.
					text = text.ToUpper();
				}

				Text[] texts = Instance.gameObject.GetComponentsInChildren<Text>(true);
				foreach (Text txt in texts)
				{
					// A TextSize of 0 or less leaves each component's own font size in place.
					if (TextSize > 0)
					{
						txt.fontSize = TextSize;
					}

					txt.resizeTextForBestFit = TextSizeBestFit;
					if (TextSizeBestFit)
					{
						// Without a positive maximum the existing min and max sizes stay as they
						// are.
						if (TextSizeBestFitMax > 0)
						{
							txt.resizeTextMinSize = TextSizeBestFitMin;
							txt.resizeTextMaxSize = TextSizeBestFitMax;
						}
						// Best fit shrinks text to the box, so vertical overflow is cut; without
						// it text may spill past the box.
						txt.verticalOverflow = VerticalWrapMode.Truncate;
					}
					else
					{
						txt.verticalOverflow = VerticalWrapMode.Overflow;
					}

					txt.text = text;

					if (TextColorAffected)
					{
						txt.color = TextColor;
					}

					if (WordWrapAffected)
					{
						txt.horizontalOverflow = (WordWrap > 0f) ? HorizontalWrapMode.Wrap : HorizontalWrapMode.Overflow;
					}
				}

				// Refresh the items that might affect the text, e.g. TypogenicText
				TypogenicText typogenicText = Instance.gameObject.GetComponentInChildren<TypogenicText>();
				if (typogenicText != null)
				{
					typogenicText.Text = text;

					if (TextSize > 0)
					{
						typogenicText.Size = TextSize;
					}

					if (TextColorAffected)
					{
						// Only the top-left corner colour is set.
						typogenicText.ColorTopLeft = TextColor;
					}

					if (WordWrapAffected)
					{
						typogenicText.WordWrap = WordWrap;
					}
				}
			}
		}

		// Our toggles are a list of toggles up and down the list. Let's have the toggle dictate
		// by its left or right layout alignment where the ToggleLabel should be.
		private void RefreshLayout()
		{
			if (IsInstantiated)
			{
				AspectRatioFitter fitter = Instance.gameObject.GetComponentInChildren<AspectRatioFitter>();
				if (fitter != null)
				{
					RectTransform rect = fitter.GetComponent<RectTransform>();
					ToggleLabelAnchor anchor = Instance.gameObject.GetComponentInChildren<ToggleLabelAnchor>();
					Text text = Instance.gameObject.GetComponentInChildren<Text>();

					// All three parts must exist; if any is missing the layout is left unchanged.
					if (rect != null && anchor != null && text != null)
					{
						if (Layout == LayoutStyle.Left)
						{
							rect.pivot = new Vector2(0f, 0.5f);
							rect.anchorMin = new Vector2(0f, 0f);
							rect.anchorMax = new Vector2(0f, 1f);
							rect.anchoredPosition = new Vector2(0f, 0f);

							anchor.Anchor = ToggleLabelAnchor.LabelAnchor.Right;
							text.alignment = TextAnchor.MiddleLeft;
						}
						else
						{
							rect.pivot = new Vector2(1f, 0.5f);
							rect.anchorMin = new Vector2(1f, 0f);
							rect.anchorMax = new Vector2(1f, 1f);
							// Right layout puts the button at the right edge with the label to its
							// left and text right-aligned.
							rect.anchoredPosition = new Vector2(1f, 0f);

							anchor.Anchor = ToggleLabelAnchor.LabelAnchor.Left;
							text.alignment = TextAnchor.MiddleRight;
						}

						if (!float.IsNaN(ButtonOffsetMinOverride))
						{
							rect.offsetMin = new Vector2(rect.offsetMin.x, ButtonOffsetMinOverride);
						}
					}
				}
			}
		}

		private void UpdateNavigation()
		{
			ProxySelectable.UpdateNavigation<XToggle>(this, _NavigationNext, _NavigationPrevious);
		}

		private void updateInstanceFromDefaults()
		{
			if (IsInstantiated)
			{
				Instance.group = Defaults.group;
				Instance.interactable = Defaults.interactable;
				Instance.isOn = Defaults.isOn;
			}
		}

		/// <summary>
		/// Recreates the ProxyPrefab's XToggle instance from scratch. Use this whenever the parent
		/// prefab or SubAsset asset is updated.
		/// </summary>
		public override void RefreshProxyInstance()
		{
			// Values start from Defaults and are replaced by the live instance's values when one
			// exists, so a rebuild keeps the current state.
			Toggle.ToggleEvent onValueChanged = null;
			ToggleGroup tg = Defaults.group;
			bool interactable = Defaults.interactable;
			bool isOn = Defaults.isOn;

			bool reinstantiate = IsInstantiated;
			// If we are already instantiated, store the current instance events state.
			if (reinstantiate)
			{
				tg = Instance.group;
				interactable = Instance.interactable;
				isOn = Instance.isOn;
				onValueChanged = Instance.onValueChanged;
			}

			// The old instance must be read before it is destroyed.
			DestroyInstance();

			// Assuming the editor has a valid asset path as well as the ProxyToggle object is active,
			// we may instantiate.
			CreateProxyInstance();

			// If we were were instantiated, we should now apply all of the old values.
			if (IsInstantiated && reinstantiate)
			{
				Instance.group = tg;
				Instance.interactable = interactable;
				Instance.isOn = isOn;
				// The stored event only replaces the new one when there was a previous instance.
				if (onValueChanged != null)
				{
					Instance.onValueChanged = onValueChanged;
				}
			}
		}

		protected override void InitializeInstance(GameObject proxyInstance)
		{
			base.InitializeInstance(proxyInstance);
			if (IsInstantiated)
			{
				// Always subscribe to the internal method.
				Instance.onValueChanged.AddListener(events.onValueChanged.Invoke);

				// Defaults are applied first, then layout, text and navigation on the new
				// instance.
				updateInstanceFromDefaults();
				RefreshLayout();
				RefreshText();
				UpdateNavigation();
			}
		}

		/// <summary>
		/// Holds at most one action: the previous one is removed before the new one is added, and
		/// null just clears it.
		/// </summary>
		public void SetValueChanged(UnityAction<bool> action)
		{
			if (onValueChangedAction != null)
			{
				// Remove the previous listener on our regular event.
				events.onValueChanged.RemoveListener(onValueChangedAction);
				onValueChangedAction = null;
			}

			// Always delegate.
			if (action != null)
			{
				onValueChangedAction = action;
				events.onValueChanged.AddListener(onValueChangedAction);
			}
		}

#region Static Usage

		public static bool VerifySetValueChangedAction(ProxyToggle toggle, UnityAction<bool> action)
		{
			if (XDebug.Verify(toggle != null))
			{
				toggle.SetValueChanged(action);
				return true;
			}
			return false;
		}

		public static bool VerifySetInteractable(ProxyToggle toggle, bool value)
		{
			if (XDebug.Verify(toggle != null))
			{
				// Goes through Instance directly, so an uninstantiated toggle is not guarded here.
				toggle.Instance.interactable = value;
				return true;
			}
			return false;
		}

		public static void VerifySetActive(ProxyToggle toggle, bool value)
		{
			if (XDebug.Verify(toggle != null))
			{
				toggle.gameObject.SetActive(value);
			}
		}

		public static void VerifySetOn(ProxyToggle toggle, bool value)
		{
			if (XDebug.Verify(toggle != null))
			{
				toggle.isOn = value;
			}
		}

#endregion // Static Usage
	}


	/// <summary>
	/// Manages which item in a scroll list is selected by Pointer and Selectable. Usual path
	/// of setting a selectable's target does not work well with selectables that are parents
	/// of an interactable GameObject.
	/// </summary>
	public class ProxyToggleSelectable : ProxySelectable<XToggle>
	{
	}
}
