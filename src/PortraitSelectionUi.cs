/*
 * Presents the player's portraits in a scroll view and their owned portrait frames in a dropdown,
 * then sends the chosen pair to ClientController.ChangePlayerProfile. Show runs the one-time
 * wiring in init, then rebuilds the slugs and dropdown options each time the panel opens. Scroll
 * changes and dropdown changes both end in updateOkButton, so OK always reflects the current
 * portrait and frame together. ClickOk blocks input while the request is out, and the response
 * callback starts delayedHidePanel, which restores input and pops the panel; Hide stops that
 * coroutine.
 */
using System.Collections.Generic;
using System.Collections;
using BrisaTec.Util;
using UnityEngine;
using UnityEngine.Events;
using TMPro;
using UnityEngine.UI;
using BrisaTec;

namespace BrisaTec.Ccg
{
	public class PortraitSelectionUi : XBandPanel<PortraitSelectionUi>
	{
		/// <summary>
		/// Dropdown entry that carries the frame GUID behind its localized text; GUID.Invalid marks
		/// the "None" entry.
		/// </summary>
		class PortraitFrameOption : Dropdown.OptionData
		{
			public readonly GUID Guid;

			public PortraitFrameOption(GUID guid, string displayText) : base(displayText)
			{
				Guid = guid;
			}
		}

		public PortraitSlug PortraitSlugPrefab;

		public PortraitScrollView PortraitScrollView;

		public TMP_Text Caption;

		public ProxyButton OKButton;

		public MObject SelectSound;

		public ProxyDropdown PortraitFrameDropdown;

		bool initialized;

		Coroutine delayedHidePanelCoroutine;

		/// <summary>
		/// Handed to the scroll view once in init and never filled directly here; initSlugs and
		/// ClickOk read it in scroll order, and ClickOk indexes it with the scroll view's Current.
		/// </summary>
		List<PortraitSlug> portraitSlugs = new List<PortraitSlug>();

		void init()
		{
			if (!initialized)
			{
				if (XDebug.Verify(PortraitScrollView != null))
				{
					PortraitScrollView.AutoSelectOnScroll = false;
					PortraitScrollView.OnCurrentChanged += onCurrentScrollChanged;
					PortraitScrollView.Init(portraitSlugs);
				}

				ProxyButton.VerifySetButtonClickHandler(OKButton, ClickOk);

				initialized = true;
			}
		}

		/// <summary>
		/// Input is switched back on here because ClickOk and Hide turn it off. Slugs and frames
		/// are rebuilt before base.Show, so the panel opens with fresh contents.
		/// </summary>
		public override void Show(bool immediate = false, object param = null)
		{
			EnableOffscreenMove = false;
			PortraitScrollView.Interactable = true;
			Interactable = true;

			init();

			initSlugs();
			initPortraitFrames();

			base.Show(immediate, param);
		}

		public override void Hide(bool immediate = false)
		{
			// Stopping the pending coroutine keeps it from popping the panel after the panel has
			// already been hidden.
			this.SafeStopCoroutine(ref delayedHidePanelCoroutine);

			PortraitScrollView.Interactable = false;

			if (!immediate && !PanelHidden)
			{
				// The scroll view's hide animation uses the panel's fade time when an XPanelFade
				// is present and the move time otherwise, so both finish together.
				float delay = MoveTime;

				XPanelFade panelFade = GetComponent<XPanelFade>();

				if (panelFade != null)
				{
					delay = panelFade.FadeTime;
				}

				PortraitScrollView.DoHideAnimation(delay, null);
			}

			base.Hide(immediate);
		}

		void popPanel()
		{
			if (MainMenu2.IsInstantiated)
			{
				MainMenu2.Instance.PopPanel(EPanel.PortraitSelect, true);
			}
		}

		void initSlugs()
		{
			if (!XDebug.Verify(PortraitScrollView != null))
			{
				return;
			}

			PortraitScrollView.Clear();

			GUID currentPortrait = ClientController.Instance.Portrait;

			// Shared by both passes, so a portrait listed more than once gets one slug. The first
			// pass adds unlocked portraits and the second adds locked ones not marked Hidden,
			// which puts unlocked ones first. Example: A unlocked, B locked, C locked and hidden,
			// then A again, gives slugs A then B.
			HashSet<GUID> set = new HashSet<GUID>();

			foreach (PlayerPortraitData data in WorldDatabase.Instance.GetPlayerPortraits())
			{
				if (!set.Contains(data.Portrait) &&
				    ClientController.Instance.PlayerData.UnlockedPlayerPortraits.Contains(data.Portrait))
				{
					set.Add(data.Portrait);
					PortraitSlug slug = PortraitScrollView.AddSlug(PortraitSlugPrefab);

					if (XDebug.Verify(slug != null))
					{
						slug.Init(this, data.Portrait, true);
						slug.Selected = slug.Art == currentPortrait;
					}
				}
			}

			foreach (PlayerPortraitData data in WorldDatabase.Instance.GetPlayerPortraits())
			{
				if (!set.Contains(data.Portrait) && !data.Hidden)
				{
					set.Add(data.Portrait);
					PortraitSlug slug = PortraitScrollView.AddSlug(PortraitSlugPrefab);

					if (XDebug.Verify(slug != null))
					{
						slug.Init(this, data.Portrait, false);
					}
				}
			}

			PortraitScrollView.Show(true);

			// Scrolls only if the player's current portrait has a slug, and only after Show(true)
			// has run.
			int currentSlug = portraitSlugs.FindIndex((PortraitSlug ii) =>
			{
				return ii.Art == currentPortrait;
			});

			if (currentSlug >= 0)
			{
				PortraitScrollView.ScrollTo(currentSlug, false);
			}
		}

		void updateOkButton()
		{
			PortraitSlug curSlug = PortraitScrollView.CurrentSlug;
			// A missing current slug counts as locked, so the short-circuit never reads
			// curSlug.Art when curSlug is null. OK is enabled only when something changed, meaning
			// a different portrait or a different frame from the saved profile.
			bool locked = curSlug != null ? curSlug.IsLocked : true;
			GUID frame = getSelectedPortraitFrame();

			if (XDebug.Verify(OKButton != null))
			{
				OKButton.Instance.Interactable = !locked &&
				                                 (curSlug.Art != ClientController.Instance.Portrait ||
				                                  frame !=
				                                  ClientController.Instance.PlayerData.PortraitFrame);
			}
		}

		void onCurrentScrollChanged()
		{
			updateOkButton();

			PortraitSlug curSlug = PortraitScrollView.CurrentSlug;

			if (curSlug != null)
			{
				if (XDebug.Verify(Caption != null))
				{
					PlayerPortraitData data = curSlug.Data;

					if (XDebug.Verify(data != null))
					{
						string name = Localization.Get(data.Name);
						string caption = name;
						// A locked portrait that is a player level reward gets the formatted
						// caption with the index from FindPlayerLevelReward. Any other locked
						// portrait shows only its name.
						if (curSlug.IsLocked)
						{
							int index = WorldDatabase.Instance.FindPlayerLevelReward(Rewards.Type.Portrait, data.Portrait);
							if (index >= 0)
							{
								caption = Localization.GetFormatted("PortraitSelectionCaption", name, index);
							}
						}
						Caption.text = caption;
					}
				}
			}
		}

		void initPortraitFrames()
		{
			if (!XDebug.Verify(PortraitFrameDropdown != null))
			{
				return;
			}

			List<Dropdown.OptionData> options = new List<Dropdown.OptionData>();

			// Create an Option for every flair we own.
			foreach (PortraitFlairData flair in WorldDatabase.Instance.GetPortraitFlairs())
			{
				// Only frames that are not hidden and are in the inventory are offered. With no
				// inventory, the list holds only "None".
				if (!flair.Hidden && ClientController.Instance.HasInventory && ClientController.Instance.Inventory.PortraitFlairs.Contains(flair.Guid))
				{
					options.Add(new PortraitFrameOption(flair.Guid, Localization.Get(flair.Name)));
				}
			}

			// Sort the options based on the name that we show the users.
			options.Sort((a, b) =>
			{
				return a.text.CompareTo(b.text);
			});

			// Add the "None" option to the end of the list.
			options.Add(new PortraitFrameOption(GUID.Invalid, Localization.Get("PortraitFlairNone")));

			PortraitFrameDropdown.Options = options;

			// Update the value to what the player has chosen.
			if (XDebug.Verify(ClientController.Instance.HasPlayerData))
			{
				// If the saved frame is not among the options, the dropdown value is left as it
				// was.
				int frameIndex = options.FindIndex(entry => (entry as PortraitFrameOption).Guid == ClientController.Instance.PlayerData.PortraitFrame);
				if (frameIndex >= 0)
				{
					PortraitFrameDropdown.Value = frameIndex;
				}
			}

			PortraitFrameDropdown.SetValueChanged(OnPortraitFrameDropdownChanged);
		}

		/// <summary>
		/// Returns the GUID of the dropdown's current entry. GUID.Invalid means either that "None"
		/// is chosen or that a check failed.
		/// </summary>
		GUID getSelectedPortraitFrame()
		{
			if (XDebug.Verify(PortraitFrameDropdown != null) &&
			    XDebug.Verify(PortraitFrameDropdown.Instance.options.IsValidIdx(PortraitFrameDropdown.Instance.value)))
			{
				PortraitFrameOption option = PortraitFrameDropdown.Instance.options[PortraitFrameDropdown.Instance.value] as PortraitFrameOption;

				if (XDebug.Verify(option != null))
				{
					return option.Guid;
				}
			}

			return GUID.Invalid;
		}

		void OnPortraitFrameDropdownChanged(int unused)
		{
			updateOkButton();
		}

		/// <summary>
		/// Runs after the profile response. Input comes back and the panel is popped after a fixed
		/// half second, without looking at the message's contents.
		/// </summary>
		IEnumerator delayedHidePanel(SetPlayerProfileDataMessage message)
		{
			if (!XDebug.Verify(message != null))
			{
				Interactable = true;
				yield return null;
			}

			// Don't immediately close to give the server time to validate whether the icon was successfully changed or not.
			yield return new WaitForSeconds(0.5f);
			Interactable = true;
			popPanel();
		}

		void ClickOk()
		{
			if (XDebug.Verify(PortraitScrollView != null))
			{
				int current = PortraitScrollView.Current;

				if (!XDebug.Verify(current >= 0 && current < portraitSlugs.Count))
				{
					return;
				}

				GUID guid = portraitSlugs[current].Art;

				// Selection marks move to the confirmed portrait before the server replies.
				foreach (PortraitSlug slug in portraitSlugs)
				{
					slug.Selected = slug.Art == guid;
				}

				GUID portraitFrame = getSelectedPortraitFrame();

				SelectSound?.Play2D();

				// Input is disabled only when ChangePlayerProfile returns true.
				if (ClientController.Instance.ChangePlayerProfile(guid, portraitFrame,
					m => { this.SafeStartCoroutine(ref delayedHidePanelCoroutine,
						delayedHidePanel(m as SetPlayerProfileDataMessage)); }))
				{
					Interactable = false;
				}
			}
		}
	}
}
