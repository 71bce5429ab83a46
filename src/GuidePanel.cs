/*
 * Builds a tabbed guide panel. Awake creates four tabs, each pairing a Toggle with a content panel
 * in Tabs and joining the ToggleGroup found above TabContainer. Any tab change shows the selected
 * panel and hides the rest. The glossary is built from ability data flagged as glossary entries,
 * sorted by localized name and split across column layouts. Rules come from numbered localization
 * keys. On each enable a fixed example card is rendered into a RawImage. After the panel fades
 * out, user settings are saved and OnClosed is raised.
 */
using System;
using System.Collections.Generic;
using BrisaTec;
using BrisaTec.Util;
using UnityEngine;
using UnityEngine.UI;

namespace BrisaTec.Ccg
{
	public class GuidePanel : XPanel
	{
		public Toggle TabPrefab;
		public RectTransform TabContainer;

		public ProxyInputField SearchInputField;

		public ProxyButton CloseButton;

		public GuideEntry GuideEntryPrefab;
		public GuideKeywordEntry GuideKeywordEntryPrefab;

		public Color KeywordColor = Color.white;

		public XPanel Glossary;
		public XPanel Factions;
		public XPanel Rules;
		public XPanel CardGuide;
		public RawImage CardGuideImageA;

		public event Action OnClosed;

		private struct TabData
		{
			public Toggle Tab;
			public XPanel Panel;
		}

		private List<TabData> Tabs = new List<TabData>();
		private ToggleGroup tabsToggleGroup;
		private BaseCard cardGuideA;

		protected override void Awake()
		{
			// tabsToggleGroup must be found before init runs, because addTab assigns it to every
			// tab.
			ProxyInputField.VerifySetButtonActive(SearchInputField, false);
			ProxyInputField.VerifySetEndEditHandler(SearchInputField, onSearchTextEndEdit);
			ProxyInputField.VerifySetValueChangedHandler(SearchInputField, onSearchTextValueChanged);

			if (XDebug.Verify(TabContainer != null))
			{
				tabsToggleGroup = TabContainer.GetComponentInParent<ToggleGroup>();
			}

			ProxyButton.VerifySetButtonClickHandler(CloseButton, onCloseButton);

			init();
		}

		private void addTab(string tabName, XPanel panel)
		{
			Toggle tab = GameObject.Instantiate<Toggle>(TabPrefab, TabContainer);
			Tabs.Add(new TabData { Tab = tab, Panel = panel });
			foreach (var tmpText in tab.GetComponentsInChildren<TMPro.TextMeshProUGUI>())
			{
				tmpText.text = tabName;
			}
			// The listener ignores the new value and re-scans every tab, so one handler covers all
			// of them.
			tab.onValueChanged.AddListener(value => onTabValueChanged());

			if (XDebug.Verify(tabsToggleGroup != null))
			{
				var toggle = tab.GetComponent<Toggle>();
				if (XDebug.Verify(toggle != null))
				{
					toggle.group = tabsToggleGroup;
				}
			}
		}

		private void init()
		{
			addTab(Localization.Get("GuideTabGlossary"), Glossary);
			addTab(Localization.Get("GuideTabRules"), Rules);
			addTab(Localization.Get("GuideTabFactions"), Factions);
			addTab(Localization.Get("GuideTabCard"), CardGuide);

			// The listener is already attached at this point, so turning on the first tab shows
			// Glossary and hides the other panels.
			Tabs[0].Tab.isOn = true;

			addGuideGlossary();
			
			// If Rules or its ScrollRect is missing, no rule entries are added.
			ScrollRect rulesScrollRect = Rules != null ? Rules.transform.GetComponentInChildren<ScrollRect>() : null;
			if (XDebug.Verify(rulesScrollRect != null))
			{
				addGuideEntries("GuideRules", GuideEntryPrefab, rulesScrollRect.content.transform);
			}
		}

		protected override void OnEnable()
		{
			base.OnEnable();

			if (XDebug.Verify(CardGuideImageA != null))
			{
				// The example card is built only on the first enable and cached in cardGuideA.
				// Later enables reactivate it and render it again.
				if (cardGuideA == null)
				{
					CardData cardData = MTSingleton<CardDatabase>.Instance.GetCardData(new GUID(71156249580506694ul), "");
					if (XDebug.Verify(cardData != null))
					{
						cardGuideA = CardTooltip.instantiateCard(cardData);
						CardTooltip.initCard(transform, cardGuideA, cardData, 0, true);

						// The revealed icon and the gallery button are switched on so that the
						// example shows them.
						var revealedIcon = (cardGuideA as Card).revealedIcon;
						if (revealedIcon != null)
						{
							revealedIcon.SetGameObjectActive(true);
						}

						if (cardGuideA.GalleryButton != null)
						{
							cardGuideA.GalleryButton.SetGameObjectActive(true);
						}
					}
				}

				if (XDebug.Verify(cardGuideA != null))
				{
					cardGuideA.gameObject.SetActive(true);
					// The render runs as a coroutine on the card object and draws into
					// CardGuideImageA.
					cardGuideA.StartCoroutine(CardTooltip.renderCard(CardGuideImageA, cardGuideA, null));
				}
			}
		}

		public override void OnFadeEnd()
		{
			base.OnFadeEnd();
			// Only the fade that leaves the panel inactive triggers the close work. A fade-in does
			// nothing here.
			if (!IsActive())
			{
				if (GlobalSingleton<ClientController>.IsInstantiated
					&& GlobalSingleton<ClientController>.Instance.HasPlayerData)
				{
					// This persists the per-ability tooltip choices made through GuideKeywordEntry
					// toggles.
					GlobalSingleton<ClientController>.Instance.SaveUserSettings();
				}

				OnClosed?.Invoke();
			}
		}

		private void onCloseButton()
		{
			Hide(false);
		}

		private void addGuideGlossary()
		{
			if (!XDebug.Verify(Glossary != null))
			{
				return;
			}

			if (!XDebug.Verify(GuideKeywordEntryPrefab != null))
			{
				return;
			}

			ScrollRect glossaryScrollRect = Glossary.transform.GetComponentInChildren<ScrollRect>();
			if (!XDebug.Verify(glossaryScrollRect != null))
			{
				return;
			}

			// Each VerticalLayoutGroup under the scroll content acts as one column. This includes
			// one on the content object itself, if present.
			VerticalLayoutGroup[] layoutGroups = glossaryScrollRect.content.transform.GetComponentsInChildren<VerticalLayoutGroup>();
			if (XDebug.Verify(layoutGroups != null && layoutGroups.Length > 0))
			{
				var abilityDatas = new List<CardAbilityData>();
				foreach (var cardAbilityData in MTSingleton<CardAbilityDatabase>.Instance.byname.Values)
				{
					// Only abilities flagged as glossary entries that have both a name key and a
					// tooltip key are listed.
					if (cardAbilityData.GlossaryEntry
						&& !string.IsNullOrEmpty(cardAbilityData.name)
						&& !string.IsNullOrEmpty(cardAbilityData.tooltip))
					{
						abilityDatas.Add(cardAbilityData);
					}
				}

				// Entries are ordered by localized name, not by key.
				abilityDatas.Sort((CardAbilityData a, CardAbilityData b) => Localization.Get(a.name).CompareTo(Localization.Get(b.name)));

				for (int i = 0; i < abilityDatas.Count; i++)
				{
					var abilityData = abilityDatas[i];
					// Entries are split into roughly equal consecutive runs across the columns.
					// With 9 entries and 2 columns the run length is (9+2-1)/2 = 5, so entries 0–4
					// go to column 0 and 5–8 to column 1. The run length is rounded up, so it is
					// at least 1 and the index never passes the last column.
					VerticalLayoutGroup layoutGroup = layoutGroups[i/((abilityDatas.Count + layoutGroups.Length - 1)/layoutGroups.Length)];
					string name = Localization.Get(abilityData.name);
					string description;
					// An extended text is preferred. For a tooltip key "Foo", "FooExtended" is
					// tried first and "Foo" is the fallback.
					if (!Localization.TryGet(abilityData.tooltip + "Extended", out description))
					{
						description = Localization.Get(abilityData.tooltip);
					}

					// The letters X, Y, Z and W are passed as the format arguments.
					name = Localization.Format(name, "X", "Y", "Z", "W");
					description = Localization.Format(description, "X", "Y", "Z", "W");

					// The markers \1 and \0 become color tags. With a white KeywordColor, \1 turns
					// into <color=#FFFFFF>.
					description = description.Replace("\\1", string.Format("<color=#{0}>", ColorUtility.ToHtmlStringRGB(KeywordColor))).Replace("\\0", "</color>");

					GameObject.Instantiate<GuideKeywordEntry>(GuideKeywordEntryPrefab, layoutGroup.transform)
						.Init(name, description, CardAbilities.GetAbilityIcon(abilityData, tooltip: true), abilityData.guid);
				}
			}
		}

		/// <summary>
		/// Reads keys prefix1, prefix2 and so on until the first missing key. For example, if
		/// GuideRules1 to GuideRules3 exist but GuideRules4 does not, three entries are created,
		/// and any later keys are ignored.
		/// </summary>
		private void addGuideEntries(string entryPrefix, GuideEntry entryPrefab, Transform parent)
		{
			if (!XDebug.Verify(entryPrefab != null))
			{
				return;
			}

			int idx = 1;
			string text;
			while (Localization.TryGet(entryPrefix + idx, out text))
			{
				GameObject.Instantiate<GuideEntry>(entryPrefab, parent).Text.text = text;
				idx++;
			}
		}

		/// <summary>
		/// Returns the field's text lowercased, or an empty string when the field is missing or
		/// empty.
		/// </summary>
		private string getSearchText(ProxyInputField proxyInputField)
		{
			if (XDebug.Verify(proxyInputField != null)
				&& !string.IsNullOrEmpty(proxyInputField.Text))
			{
				return proxyInputField.Text.ToLowerInvariant();
			}

			return string.Empty;
		}

		private void onTabValueChanged()
		{
			foreach (TabData tabData in Tabs)
			{
				if (tabData.Tab.isOn)
				{
					tabData.Panel.Show(false);
				}
				else
				{
					tabData.Panel.Hide(false);
				}
			}
		}

		private void onSearchTextEndEdit(string searchText)
		{
		}

		private void onSearchTextValueChanged(string searchText)
		{
		}
	}
}
