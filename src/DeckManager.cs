using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine.UI;
using UnityEngine;
using UnityEngine.EventSystems;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
	public class DeckManager : XBandPanel<DeckManager>
	{
		public enum DeckSortMode
		{
			LastPlayed,
			LastModified,
			Name,
			Last
		}

		public DeckEditorUi DeckEditor;
		public DeckManagerScrollView DeckManagerScrollView;
		public CanvasGroup CanvasGroup;
		public ProxyButton SelectButton;
		public ProxyButton NewButton;
		public ProxyButton CopyButton;
		public ProxyButton EditButton;
		public ProxyButton DeleteButton;
		public ProxyButton PracticeButton;
		public Text DeckStats;
		public Button DeckStatsButton;
		public Material LegalDeckArtMaterial;
		public Material InvalidDeckArtMaterial;
		public Color LegalDeckNameColor;
		public Color InvalidDeckNameColor;
		public DeckSlug DeckSlugPrefab;
		public DeckSlug FeaturedDeckSlugPrefab;
		public DeckStatsDialog DeckStatsDialogPrefab;
		public MObject SelectSound;
		public XButton SortButton;

		List<DeckSlug> deckSlugs = new List<DeckSlug>();

		bool initialized;

		bool isButtonPanelInteractable = true;

		const string errorRetrievingDecklist = "Error retrieving decklist.";

		private static string GetDeckSortModeLabel(DeckManager.DeckSortMode deckSortMode)
		{
			switch (deckSortMode)
			{
				case DeckSortMode.LastModified:
					return Localization.Get("DeckManagerSort_LastModified");
				case DeckSortMode.LastPlayed:
					return Localization.Get("DeckManagerSort_LastPlayed");
				case DeckSortMode.Name:
					return Localization.Get("DeckManagerSort_Name");
			}
			XDebug.LogWarning(string.Format("Unsupported deck manager sort {0}.", deckSortMode));
			return "??";
		}

		// Forcibly reload the deck list from the server.
		bool isRefreshingDecks;
		void refreshDecks()
		{
			// Reload the deck list from the server.
			isRefreshingDecks = true;
			updateButtonsInteractable();
			GlobalSingleton<ClientController>.Instance.RetrieveDecklist(
				(DeckList deckList) =>
				{
					onGetDecks();
				});
		}

		public bool Visible { get { return gameObject.activeSelf; } }

		void init()
		{
			if (initialized)
				return;
          
			// Set AutoSelectOnScroll FALSE.  Otherwise scrolling SNAPS to the nearest Slug.
			if (XDebug.Verify(DeckManagerScrollView != null))
			{
				DeckManagerScrollView.AutoSelectOnScroll = false;
				DeckManagerScrollView.OnCurrentChanged += onCurrentDeckChanged;
				DeckManagerScrollView.Init(deckSlugs);
			}

			ProxyButton.VerifySetButtonClickHandler(SelectButton, onClickSelectButton);
			ProxyButton.VerifySetButtonClickHandler(EditButton, onClickEditButton);
			ProxyButton.VerifySetButtonClickHandler(DeleteButton, onClickDeleteButton);
			ProxyButton.VerifySetButtonClickHandler(PracticeButton, onClickPracticeButton);

			if (XDebug.Verify(SortButton != null))
			{
				SortButton.SetClickAction(this.onClickSortButton);
				SortButton.SetText(GetDeckSortModeLabel(GlobalSingleton<ClientController>.Instance.DeckManagerSort));
			}

			if (XDebug.Verify(NewButton != null))
			{
				NewButton.SetButtonClickHandler(onClickNewButton);
				NewButton.Instance.IsTooltipShownWhenNotInteractable = true;
			}
			if (XDebug.Verify(CopyButton != null))
			{
				CopyButton.SetButtonClickHandler(onClickCopyButton);
				CopyButton.Instance.IsTooltipShownWhenNotInteractable = true;
			}

			updateButtonsInteractable();

			initialized = true;
		}

		private string getNewAndCopyButtonInteractableError()
		{
			var digests = GlobalSingleton<ClientController>.Instance.DeckDigests;
			// An empty string disables New and Copy without showing a tooltip while decks reload,
			// digests are missing or the panel is locked; null means allowed.
			if (isRefreshingDecks || digests == null || !isButtonPanelInteractable)
				return string.Empty;
			// Caps the list at 100 decks; at or over that, New and Copy are disabled and show this
			// tooltip key.
			if (digests.Count >= 100)
				return "MaxDecksReached";
			else
				return null;
		}
		
		private void updateButtonsInteractable()
		{
			var newAndCopyError = getNewAndCopyButtonInteractableError();
			// An empty error becomes a null tooltip, so only a real error shows a tooltip.
			var sharedTooltip = string.IsNullOrEmpty(newAndCopyError) ? null : newAndCopyError;
 
			if (NewButton != null)
			{
				NewButton.Tooltip = sharedTooltip;
			}
			if (CopyButton != null)
			{
				CopyButton.Tooltip = sharedTooltip;
			}

			bool canInteract = isButtonPanelInteractable && !isRefreshingDecks;

			// Current equipped deck
			DBID equippedDeckId = (GlobalSingleton<ClientController>.Instance.EquippedDigest != null ?
				GlobalSingleton<ClientController>.Instance.EquippedDigest.Dbid : DBID.Invalid);

			// Deck being selected.
			bool isCurrentDeckEquipped = false;
			bool isUsable = false;
			bool isFeaturedDeck = false;

			var slug = DeckManagerScrollView.CurrentSlug;
			string deckStats = "";
			if (slug != null)
			{
				isCurrentDeckEquipped = slug.Dbid == equippedDeckId;
				isUsable = GlobalSingleton<ClientController>.Instance.IsDeckUsable(slug.Dbid);
				Deck deck = GlobalSingleton<ClientController>.Instance.DeckList.Get(slug.Dbid);
				if (deck != null)
				{
					isFeaturedDeck = deck.IsFeatured;
					if (deck.IsFeatured)
						deckStats = Localization.Get("DeckManager_FeaturedStats");
					else
						deckStats = deck.StatsDesc;
				}
			}

			if (XDebug.Verify(DeckStats != null))
			{
				DeckStats.text = deckStats;
				if (XDebug.Verify(DeckStatsButton != null))
				{
					DeckStatsButton.interactable = !string.IsNullOrEmpty(deckStats);
					// Listeners are cleared before adding so that repeated calls do not stack
					// handlers.
					DeckStatsButton.onClick.RemoveAllListeners();
					DeckStatsButton.onClick.AddListener(this.onClickDeckStatsButton);
				}
			}

			ProxyButton.VerifySetButtonText(EditButton, isFeaturedDeck ?
				"DeckManager_View" : "DeckManager_Edit");

			ProxyButton.VerifySetButtonInteractable(NewButton, canInteract && newAndCopyError == null);
			ProxyButton.VerifySetButtonInteractable(CopyButton, canInteract && newAndCopyError == null);
			// Select only if the deck is not already selected, and it is usable.
			ProxyButton.VerifySetButtonInteractable(SelectButton, canInteract && deckSlugs.Count > 0 && !isCurrentDeckEquipped
				&& isUsable && !GlobalSingleton<ClientController>.Instance.IsMob);
			ProxyButton.VerifySetButtonInteractable(EditButton, canInteract && deckSlugs.Count > 0);
			// We cannot delete the featured decks
			ProxyButton.VerifySetButtonInteractable(DeleteButton, canInteract && deckSlugs.Count > 0 
				&& !GlobalSingleton<ClientController>.Instance.IsMob
				&& !isFeaturedDeck);
			// Practice requires a deck that the player has equipped and a usable current deck.
			ProxyButton.VerifySetButtonInteractable(PracticeButton, canInteract && deckSlugs.Count > 0
				&& equippedDeckId != DBID.Invalid && isUsable);
		}

		void onGetDecks()
		{
			isRefreshingDecks = false;

			// Reuses the existing slugs when there are any, so that selection and positions
			// survive a refresh; otherwise builds the list from scratch.
			if (deckSlugs.Count > 0)
			{
				updateSlugs();
			}
			else
			{
				initSlugs();
			}

			DeckManagerScrollView.Show(true);

			DBID selectedDeck = DBID.Invalid;

			// The last edited deck wins over the equipped one, so the view comes back to the deck
			// that was just open in the editor.
			if (GlobalSingleton<ClientController>.Instance.HasDigest(GlobalSingleton<ClientController>.Instance.LastEditedDeck))
			{
				selectedDeck = GlobalSingleton<ClientController>.Instance.LastEditedDeck;
			}
			else
			if (GlobalSingleton<ClientController>.Instance.EquippedDigest != null)
			{
				selectedDeck = GlobalSingleton<ClientController>.Instance.EquippedDigest.Dbid;
			}

			if (deckSlugs.Count > 0)
			{
				// FindIndex returns -1 when no slug matches, and the Max clamps that to the first
				// slug.
				int cur = XMath.Max(0, deckSlugs.FindIndex((DeckSlug ii) => { return ii.Dbid == selectedDeck; }));
				DeckManagerScrollView.ScrollTo(cur, false);
			}

			updateButtonsInteractable();
		}

		void initSlugs()
		{
			if (!XDebug.Verify(DeckManagerScrollView != null))
				return;

			DeckManagerScrollView.Clear();

			var deckList = GlobalSingleton<ClientController>.Instance.DeckList;
			if (!XDebug.Verify(deckList != null))
			{
				fatalError(errorRetrievingDecklist);
				return;
			}

			foreach (var deck in deckList.Decks)
			{
				// Featured decks are only listed when the client enables them.
				if ((deck.Flags & DeckFlags.Featured) != 0 && !GlobalSingleton<ClientController>.Instance.DisplayFeaturedDecks)
					continue;
				addDeck(deck);
			}

			sortDecks(true);
		}

		void updateSlug(DeckSlug slug, Deck deck)
		{
			DeckDigest digest = deck.GetDigest();

			GUID artID = digest.Art != GUID.Invalid ? digest.Art : Globals.NewDeckArt;
			// Player profiles may store invalid decks.  While this is sketchy, do not use the
			// IsValid function because we want to know if the deck SHOULD be valid even if the player
			// was unable to download it.  Standard legal and player profile shouldn't interfere out of
			// standard valid decks anyway, so just use standard legal.

			// Remove the not standard legal highlight from the slugs in mob because they will
			// never be standard legal
			bool standardLegal = GlobalSingleton<ClientController>.Instance.IsMob || (digest.IsStandardLegal && !digest.IsPhantom);

			Color nameColor = standardLegal ? LegalDeckNameColor : InvalidDeckNameColor;
			Material artMaterial = standardLegal ? LegalDeckArtMaterial : InvalidDeckArtMaterial;
			slug.Init(this, digest.Dbid, digest.Name, nameColor, artID, artMaterial, digest.PathCard, digest.PowerCard, digest.CardColorFlags);
			// Set INVALID TRUE because otherwise color will display to yellow highlight even if standard legal.
			slug.Invalid = !standardLegal;
			// Marks the slug of the equipped deck, if any is equipped.
			slug.Selected = GlobalSingleton<ClientController>.Instance.EquippedDigest != null &&
				digest.Dbid == GlobalSingleton<ClientController>.Instance.EquippedDigest.Dbid;
			slug.LastModified = deck.LastModified;
			slug.LastUsed = deck.LastUsed;
			slug.DeckFlags = deck.Flags;
		}

		void updateSlugs()
		{
			var deckList = GlobalSingleton<ClientController>.Instance.DeckList;
			if (!XDebug.Verify(deckList != null))
			{
				fatalError(errorRetrievingDecklist);
				return;
			}

			foreach (Deck deck in deckList.Decks)
			{
				// Featured decks are only listed when the client enables them.
				if ((deck.Flags & DeckFlags.Featured) != 0 && !GlobalSingleton<ClientController>.Instance.DisplayFeaturedDecks)
					continue;
				// Matching is by Dbid; any deck with no slug yet is added as a new one.
				DeckSlug slug = deckSlugs.Find(ii => ii.Dbid == deck.Dbid);
				if (slug == null)
				{
					// Deck is new.  Must have been officially added.
					addDeck(deck);
					continue;
				}

				updateSlug(slug, deck);
			}

			// If any slugs are NOT in the updated digests, the deck must be removed since it
			// is no longer on the server.
			for (int ii = deckSlugs.Count - 1; ii >= 0; --ii)
			{
				DeckSlug slug = deckSlugs[ii];
				if (!deckList.HasDeck(slug.Dbid))
				{
					// The deck has been removed.
					DeckManagerScrollView.RemoveSlug(ii);
				}
			}

			sortDecks(true);
		}

		public override void Show(bool immediate = false, System.Object param = null)
		{
			init();

			CanvasGroup.interactable = true;
			DeckManagerScrollView.Interactable = true;
			if (PanelHidden)
			{
				DeckManagerScrollView.Clear();
			}
			refreshDecks();
			base.Show(immediate, param);

			TooltipManager<UITooltip>.Clear();
			// This needs to be called AFTER the refresh decks or it will fail because
			// decklist will be null
			enableButtonPanel(true, true);
		}

		public override void Hide(bool immediate = false)
		{
			CanvasGroup.interactable = false;
			DeckManagerScrollView.Interactable = false;
			base.Hide(immediate);
		}

		void onClickSortButton()
		{
			DeckManager.DeckSortMode mode = GlobalSingleton<ClientController>.Instance.DeckManagerSort;
			// Advances to the next sort mode and wraps before Last, which is only the count and
			// never a real mode: LastPlayed(0) -> LastModified(1) -> Name(2) -> LastPlayed(0).
			mode = (DeckManager.DeckSortMode)(((int)mode + 1) % (int)DeckManager.DeckSortMode.Last);
			GlobalSingleton<ClientController>.Instance.DeckManagerSort = mode;

			sortDecks(false);

			if (SortButton != null)
				SortButton.SetText(GetDeckSortModeLabel(mode));
		}

		void sortDecks(bool immediate)
		{
			// Determine the slug that is already selected.
			DeckSlug currentSlug = DeckManagerScrollView.CurrentSlug;
			// Deselect the current deck, otherwise rebuilding the list will cause multiple slugs to 
			// be selected.
			DeckManagerScrollView.Select(-1);

			DeckManager.DeckSortMode sortMode = GlobalSingleton<ClientController>.Instance.DeckManagerSort;
			switch (sortMode)
			{
				case DeckSortMode.LastModified:
					deckSlugs.Sort((DeckSlug x, DeckSlug y) =>
					{
						// In every mode featured decks sort before all others (true > false,
						// negated).
						if (x.IsFeatured != y.IsFeatured)
							return -x.IsFeatured.CompareTo(y.IsFeatured);
						if (x.LastModified != y.LastModified)
							// This is backwards because higher number (more recent) should sort at top instead of bottom.
							return -x.LastModified.CompareTo(y.LastModified);
						// If NOT MODIFIED, sort by name since the user probably does not care.
						return x.DeckName.CompareTo(y.DeckName);
					});
					break;
				case DeckSortMode.LastPlayed:
					deckSlugs.Sort((DeckSlug x, DeckSlug y) =>
					{
						if (x.IsFeatured != y.IsFeatured)
							return -x.IsFeatured.CompareTo(y.IsFeatured);
						if (x.LastUsed != y.LastUsed)
							// This is backwards because higher number (more recent) should sort at top instead of bottom.
							return -x.LastUsed.CompareTo(y.LastUsed);
						if (x.LastModified != y.LastModified)
							// This is backwards because higher number (more recent) should sort at top instead of bottom.
							return -x.LastModified.CompareTo(y.LastModified);
						// As last resort, go by name.
						return x.DeckName.CompareTo(y.DeckName);
					});
					break;
				case DeckSortMode.Name:
					deckSlugs.Sort((DeckSlug x, DeckSlug y) =>
					{
						if (x.IsFeatured != y.IsFeatured)
							return -x.IsFeatured.CompareTo(y.IsFeatured);
						return x.DeckName.CompareTo(y.DeckName);
					});
					break;
			}

			DeckManagerScrollView.RefreshSlugs(immediate);
			if (currentSlug != null)
			{
				int newCurrent = deckSlugs.FindIndex((DeckSlug ii) => { return ii.Dbid == currentSlug.Dbid; });
				if (newCurrent >= 0)
					DeckManagerScrollView.ScrollTo(newCurrent, immediate);
			}
		}

		void ShowDeckEditor(Deck deck)
		{
			GlobalSingleton<ClientController>.Instance.LastEditedDeck = deck.Dbid;

			if (DeckEditor != null)
			{
				DeckEditor.Show(deck);
			}
			else
			{
				// Push the DeckSelect scene manually so we know to return to
				// MainMenu2 instead of MainMenu.
				GlobalSingleton<ClientController>.Instance.PushScene("MainMenu2", "DeckSelect");
				EditorSettings settings = new EditorSettings();
				settings.ResetToDefault();
				settings.Deck = deck;

				if (deck.IsFeatured)
				{
					// Featured decks open read-only in the editor.
					settings.Flags |= EditorSettings.EFlags.Readonly;
				}

				GlobalSingleton<ClientController>.Instance.ShowEditor(settings);
			}
		}

		DeckSlug addDeck(Deck deck)
		{
			var prefab = deck.IsFeatured ? FeaturedDeckSlugPrefab : DeckSlugPrefab;
			// Inserted at the front; the sortDecks call that follows puts it in its proper place.
			DeckSlug slug = DeckManagerScrollView.InsertSlug(prefab, 0);
			updateSlug(slug, deck);
			return slug;
		}

		void onCurrentDeckChanged()
		{
			updateButtonsInteractable();
		}

		void onClickSelectButton()
		{
			int deckIndex = DeckManagerScrollView.Current;
			// Validate that the requested current selection is within our range of digests.
			if (!XDebug.Verify(deckIndex >= 0 && deckIndex < deckSlugs.Count))
			{
				errorDialog("Invalid deck index", false);
				return;
			}

			selectDeck(deckSlugs[deckIndex], deckIndex);
		}

		// Sets the active deck to the indicated deck arguments.  Returns false if the selection could
		// not be made, and true on success.
		bool selectDeck(DeckSlug slug, int index)
		{
			if (!CanvasGroup.interactable)
				return false;

			// Reads the deck from deckSlugs by index; the slug argument is not used for it.
			DBID deckDbid = deckSlugs[index].Dbid;

			DeckDigest digest = GlobalSingleton<ClientController>.Instance.DeckDigests.Find(ii => ii.Dbid == deckDbid);
			if (!XDebug.Verify(digest != null))
				return false;

			// Cannot select a deck that has yellow highlighting because it is not valid for the user's profile.
			if (!digest.IsEquippable)
				return false;

			// Equipping the deck that is already equipped is a no-op that returns false.
			if (GlobalSingleton<ClientController>.Instance.EquippedDigest != null &&
				GlobalSingleton<ClientController>.Instance.EquippedDigest.Dbid == deckDbid)
				return false;

			GlobalSingleton<ClientController>.Instance.SetEquippedDeck(deckDbid);
			DBID selectedDeck = GlobalSingleton<ClientController>.Instance.EquippedDigest != null ?
				GlobalSingleton<ClientController>.Instance.EquippedDigest.Dbid : DBID.Invalid;
			int cur = deckSlugs.FindIndex((DeckSlug ii) => { return ii.Dbid == selectedDeck; });
			if (cur >= 0)
				DeckManagerScrollView.ScrollTo(cur, false);

			// Update the selection on all the slugs; although only the equip and old equip decks are affected,
			// this is safer than looking them up.
			foreach (DeckSlug ii in deckSlugs)
				ii.Selected = GlobalSingleton<ClientController>.Instance.EquippedDigest != null &&
					ii.Dbid == GlobalSingleton<ClientController>.Instance.EquippedDigest.Dbid;

			SelectSound?.Play2D();

			// The featured-deck info dialog shows only the first time, until the hint is recorded.
			if (digest.IsFeatured &&
				GlobalSingleton<ClientController>.Instance.SHints != null &&
				GlobalSingleton<ClientController>.Instance.SHints.Get(Hint.FeaturedDeck) == 0)
			{
				GameDialog.Show(Localization.Get("DeckManager_FeaturedInfo"), Localization.Get("OK"), null);
				GlobalSingleton<ClientController>.Instance.SetHint(Hint.FeaturedDeck);
			}

			updateButtonsInteractable();
			return true;
		}

		void onClickNewButton()
		{
			if (XDebug.Verify(CanvasGroup != null))
			{
				if (!CanvasGroup.interactable)
					return;

				// Make sure our new deck art exists.
				if (!XDebug.Verify(ArtDatabase.Instance.ContainsFraming(Globals.NewDeckArt),
					"Missing new deck art in DeckArtDatabase"))
				{
					errorDialog("Unable to find new deck art in DeckArtDatabase.", false);
					return;
				}

				// New deck will be put directly after current selection
				int index = XMath.Clamp(DeckManagerScrollView.Current + 1, 0, deckSlugs.Count);
				string name = Localization.Get("New Deck");
				List<DeckDigest> digests = GlobalSingleton<ClientController>.Instance.DeckDigests;
				if (XDebug.Verify(digests != null))
				{
					// Deck names must be unique; find the first unused deck name.
					HashSet<string> existingNames = new HashSet<string>();
					foreach (DeckDigest ii in digests)
					{
						existingNames.Add(ii.Name);
					}
					int uniqueNumber = 1;
					// Tries "New Deck", then the numbered form starting at 2, until a name not
					// used by any digest is found.
					while (existingNames.Contains(name))
					{
						++uniqueNumber;
						name = Localization.GetFormatted("New Deck Number", uniqueNumber);
					}
				}

				// Create the new deck.
				Deck deck = GlobalSingleton<ClientController>.Instance.CreateDeck(name);
				if (!XDebug.Verify(deck != null))
				{
					errorDialog("Failed to create deck.", false);
					return;
				}

				// Use the favorited cardback by default.
				deck.Cardback = GlobalSingleton<ClientController>.Instance.FavoriteCardback;

				// Add the new deck to our scroll view.
				var prefab = deck.IsFeatured ? FeaturedDeckSlugPrefab : DeckSlugPrefab;
				DeckSlug newSlug = DeckManagerScrollView.InsertSlug(prefab, index);
				if (!XDebug.Verify(newSlug != null))
				{
					errorDialog("Failed to add deck to scroll view.", false);
					return;
				}
				newSlug.Init(this, deck.Dbid, deck.Name, LegalDeckNameColor, Globals.NewDeckArt,
					LegalDeckArtMaterial, deck.PathPlayerModifier, deck.PowerPlayerModifier, deck.CardColorFlags);

				DeckManagerScrollView.SnapTo(index);

				// Locks the panel until the editor opens; Show re-enables it if loading fails.
				enable(false);

				// Ensure we have a card collection before we create a deck.
				GlobalSingleton<ClientController>.Instance.RetrieveCollection(null);

				// Open new deck
				DeckManagerScrollView.DoNewAnimation(index, () =>
				{
					showEditor(deck);
				});
			}
		}

		void onClickCopyButton()
		{
			if (deckSlugs.Count <= 0)
				return;

			if (XDebug.Verify(CanvasGroup != null && DeckManagerScrollView.Current < deckSlugs.Count))
			{
				if (!CanvasGroup.interactable)
					return;

				int index = DeckManagerScrollView.Current;
				if (!XDebug.Verify(index >= 0 && index < deckSlugs.Count))
				{
					errorDialog("Invalid deck index", false);
					return;
				}
				DeckSlug original = deckSlugs[index];
				if (!XDebug.Verify(original != null && original.Dbid != DBID.Invalid))
				{
					errorDialog("Failed to copy deck", false);
					return;
				}

				string name = copyDeckName(original.DeckName);

				// Insert the new slug right after the original.
				int newIndex;
				DeckSlug newSlug = DeckManagerScrollView.CopySlug(DeckSlugPrefab, index, out newIndex);
				if (!XDebug.Verify(newSlug != null && newIndex >= 0))
				{
					errorDialog("Failed to copy deck", false);
					return;
				}
				// The copy has DBID.Invalid until it is saved, and OnPointerClick ignores slugs
				// with that id.
				newSlug.Init(this, DBID.Invalid, name, original.NameColor, original.DeckArt, original.ArtMaterial,
					original.PathCard, original.PowerCard, original.CardColorFlags);

				enable(false);

				// Ensure we have a card collection before we create a deck.
				GlobalSingleton<ClientController>.Instance.RetrieveCollection(null);
				// Retrieve the original deck to copy.
				GlobalSingleton<ClientController>.Instance.RetrieveDeck(original.Dbid, null);

				// Puts the copy just in front of the original (z - 10) before the copy animation
				// starts.
				newSlug.transform.localPosition = original.transform.localPosition + new Vector3(0, 0, -10);
				newSlug.transform.localScale = original.transform.localScale;

				DeckManagerScrollView.DoCopyAnimation(index, () =>
				{
					copyDeck(original.Dbid, name);
				});
			}
		}

		void copyDeck(DBID deckId, string name)
		{
			if (!XDebug.Verify(deckId != DBID.Invalid))
			{
				errorDialog("Error copying deck.", false);
				return;
			}

			StartCoroutine(waitForLoad(deckId, () =>
			{
				Hide();
				Deck original = GlobalSingleton<ClientController>.Instance.GetDeck(deckId);
				if (!XDebug.Verify(original != null))
				{
					errorDialog("Error retrieving deck or collection", false);
					Show();
					return;
				}
				// Clone with DBID.Invalid so that saving creates a new deck instead of overwriting
				// the original.
				Deck deck = original.Clone(DBID.Invalid); // Copies by value, not by reference.
				deck.Name = name;

				// Clear our featured bit!
				deck.Flags &= ~DeckFlags.Featured;

				ShowDeckEditor(deck);

			}, () =>
			{
				// We failed to load the deck or collection, cancel out.
				Show();
			}));
		}

		void editDeck(DeckSlug slug, int index)
		{
			if (!CanvasGroup.interactable) return;

			// Disable all buttons until deck load event.
			enable(false);

			// Ensure we have a card collection before we create a deck.
			GlobalSingleton<ClientController>.Instance.RetrieveCollection(null);

			// Retrieve the correct deck.
			GlobalSingleton<ClientController>.Instance.RetrieveDeck(slug.Dbid, null);

			// Open deck that was being pointed to.
			DeckManagerScrollView.DoEditAnimation(index, () =>
			{
				showEditor(slug.Dbid);
			});
		}

		// Select when the slug is clicked.
		// Pointer click isn't an event that the scroll view handles, so handle it here.
		public void OnPointerClick(PointerEventData eventData, DeckSlug slug)
		{
			if (slug == null || slug.Dbid == DBID.Invalid)
			{
				// An invalid slug was probably being dragged and released.
				return;
			}

			int index = deckSlugs.FindIndex((DeckSlug ii) => { return ii == slug; });
			if (index >= 0)
			{
				int current = DeckManagerScrollView.Current;
				// Click any deck that is already selected to activate the deck editor.
				// Click any unselected deck to change selection.
				if (index == current)
				{
					// A double click on the current deck opens the editor; a single click equips
					// it.
					if (eventData.clickCount > 1)
					{
						editDeck(slug, index);
					}
					else
					{
						selectDeck(slug, index);
					}
				}
				else
				{
					DeckManagerScrollView.ScrollTo(index, false);
				}
			}
		}

		void onClickEditButton()
		{
			if (deckSlugs.Count <= 0)
				return;

			if (!CanvasGroup.interactable)
				return;

			int index = DeckManagerScrollView.Current;
			if (!XDebug.Verify(index >= 0 && index < deckSlugs.Count))
			{
				errorDialog("Invalid deck index", false);
				return;
			}
			DeckSlug slug = deckSlugs[index];
			if (!XDebug.Verify(slug != null && slug.Dbid != DBID.Invalid))
			{
				errorDialog("Null deck", false);
				return;
			}

			editDeck(slug, index);
		}

		void onClickDeleteButton()
		{
			if (deckSlugs.Count <= 0)
				return;

			int index = DeckManagerScrollView.Current;
			if (!XDebug.Verify(index >= 0 && index < deckSlugs.Count))
			{
				errorDialog("Invalid deck index", false);
				return;
			}
			DeckSlug slug = deckSlugs[index];
			if (!XDebug.Verify(slug != null && slug.Dbid != DBID.Invalid))
			{
				errorDialog("Null deck", false);
				return;
			}
			// A deck chosen for a pending match cannot be deleted.
			if (GlobalSingleton<ClientController>.Instance.MatchSelectedDeckId.IsValid && slug.Dbid == GlobalSingleton<ClientController>.Instance.MatchSelectedDeckId)
			{
				errorDialog("Match_DeckInUse");
				return;
			}

			// Disabled while the confirmation dialog is open; Cancel re-enables it.
			enable(false);

			GameDialog.Show(Localization.Get("Editor_ConfirmDeckDeletion"), Localization.Get("OK"),
				(int tok) =>
				{
					deleteDeckOk(tok, index, slug.Dbid);
				},
				Localization.Get("Cancel"),
				(int tok) =>
				{
					GameDialog.Hide(tok);
					enable(true);
				}, -1, 0);
		}

		void deleteDeckOk(int token, int index, DBID deckId)
		{
			GameDialog.Hide(token);
			DeckManagerScrollView.DoDeleteAnimation(index, () =>
			{
				deleteDeck(index, deckId);
			});
		}

		bool deleteDeck(int index, DBID deckId)
		{
			if (!XDebug.Verify(index >= 0 && index < deckSlugs.Count))
			{
				fatalError("Failed to delete deck.");
				return false;
			}

			DeckSlug slug = deckSlugs[index];
			// Guards against the list having changed during the animation: the slug at index must
			// still be the deck that was confirmed.
			if (!XDebug.Verify(slug.Dbid == deckId))
			{
				fatalError("Failed to delete deck.");
				return false;
			}

			// Request the server delete the deck.
			if (!GlobalSingleton<ClientController>.Instance.DeleteDeck(deckId))
			{
				fatalError("Failed to delete deck.");
				return false;
			}

			// Remove it from our deck list.
			deckSlugs.RemoveAt(index);

			updateButtonsInteractable();

			Destroy(slug.gameObject);

			// Adjust the scroll past the point we deleted
			if (deckSlugs.Count > 0)
			{
				// We may now be scrolled too far away.
				index = XMath.Clamp(index - 1, 0, deckSlugs.Count - 1);
			}
			else
			{
				index = 0;
			}

			DeckManagerScrollView.FinishDeleteAnimation(index, () =>
			{
				enable(true);
			});

			// Immediately download the deck list again.
			GlobalSingleton<ClientController>.Instance.RetrieveDecklist(null);

			return true;
		}

		void enable(bool interactable)
		{
			bool visible = this.gameObject.activeSelf;
			// Re-enabling a hidden panel shows it first, which also refreshes the decks.
			if (interactable && !visible)
			{
				Show();
				visible = true;
			}
			CanvasGroup.interactable = interactable;

			// This may be the same as interactable, but the visible portion may
			// be enabled yet non-interactable while a deck is loading.
			enableButtonPanel(visible, interactable);
		}

		void enableButtonPanel(bool visible, bool interactable)
		{
			// A hidden panel is never interactable, whatever is asked for.
			interactable = visible && interactable;
			isButtonPanelInteractable = interactable;

			DeckManagerScrollView.Interactable = interactable;
			updateButtonsInteractable();
		}

		public void UpdateDeckStats()
		{
			updateButtonsInteractable();
		}

		void showEditor(Deck deck)
		{
			if (!XDebug.Verify(deck != null))
			{
				errorDialog("Null deck", false);
				return;
			}

			// Ensure we have a card collection before we create a deck.
			StartCoroutine(waitForLoad(DBID.Invalid, () =>
			{
				Hide();
				if (!XDebug.Verify(deck != null))
				{
					errorDialog("Failed to retrieve deck", false);
					Show();
					return;
				}

				// Edits a clone so changes in the editor do not touch the cached deck until saved.
				ShowDeckEditor(deck.Clone(deck.Dbid)); // Copies by value, not by reference.
                
			}, () =>
			{
				// We failed to load the collection, don't enter the editor.
				Show();
			}));
		}

		void showEditor(DBID deckId)
		{
			if (!XDebug.Verify(deckId != DBID.Invalid))
			{
				errorDialog("Invalid deck id", false);
				return;
			}
			// Ensure we have a card collection before we create a deck.
			StartCoroutine(waitForLoad(deckId, () =>
			{
				Hide();
				Deck original = GlobalSingleton<ClientController>.Instance.GetDeck(deckId);
				if (!XDebug.Verify(original != null))
				{
					errorDialog("Failed to retrieve deck", false);
					Show();
					return;
				}

				ShowDeckEditor(original.Clone(original.Dbid)); // Copies by value, not by reference.
                
			}, () =>
			{
				// We failed to load the deck or collection, cancel out.
				Show();
			}));
		}

		IEnumerator waitForLoad(DBID deckId, System.Action actionOnLoad, System.Action actionOnFail)
		{
			bool success = false;
			// Polls up to 120 times at 0.1 s apart, so the wait gives up after about 12 seconds
			// and then runs actionOnFail if one was given.
			for (int ii = 0; ii < 12 * 10; ++ii)
			{
				// DBID.Invalid means only the card collection is needed; any other id also waits
				// for that deck to be loaded.
				if (GlobalSingleton<ClientController>.Instance.HasCollection && (deckId == DBID.Invalid || GlobalSingleton<ClientController>.Instance.HasDeck(deckId)))
				{
					if (XDebug.Verify(actionOnLoad != null))
					{
						actionOnLoad();
						success = true;
						break;
					}
				}
				yield return new WaitForSeconds(0.1f);
			}
			if (!success && actionOnFail != null)
			{
				actionOnFail();
			}
		}

		string getNameRoot(string name, string copyOfString)
		{
			// Remove the "(#)" from the name root if it is present.
			if (name[name.Length - 1] == ')')
			{
				int index = name.LastIndexOf('(');
				// The number is only stripped when " (" comes before it, so "Deck(2)" keeps its
				// parentheses and "Deck (2)" becomes "Deck".
				if (index >= 1 && (name[index - 1] == ' '))
				{
					// Strip off the existing number.
					name = name.Substring(0, index - 1);
				}
			}

			// If a deck (not arbitrary name) is copied a second time, just use the
			// root name instead of Copy of Copy of name.
			// Remove the "Copy of " from the name root if it is present.
			int cmp = String.Compare(name, 0, copyOfString, 0, copyOfString.Length, true);
			if (cmp == 0 && name.Length > copyOfString.Length)
			{
				// A name equal to the bare prefix with nothing after it is kept as it is.
				name = name.Substring(copyOfString.Length + 1);
			}

			return name;
		}

		string copyDeckName(string original)
		{
			string copyOfString = Localization.Get("Copy of");
			string nameRoot = getNameRoot(original, copyOfString);

			// Find the largest copy number already in use for this name.
			int smallestCopyOf = 0;
			foreach (DeckSlug ii in deckSlugs)
			{
				// Look for "Name" itself.
				if (String.Compare(ii.DeckName, nameRoot, false) == 0)
				{
					smallestCopyOf = XMath.Max(smallestCopyOf, 1);
				}

				// Look for just "Copy of".
				if (ii.DeckName.Length > copyOfString.Length && String.Compare(ii.DeckName, 0, copyOfString, 0, copyOfString.Length, true) == 0)
				{
					// The +1 skips the space after the "Copy of" prefix; a name equal to the bare
					// prefix with nothing after it is skipped.
					string remainder = ii.DeckName.Substring(copyOfString.Length + 1);
					int cmp = String.Compare(nameRoot, remainder, true);
					if (cmp == 0)
					{
						smallestCopyOf = XMath.Max(smallestCopyOf, 2);
					}
				}

				// Look for "Name (#)".
				// Strip off the "(#)" from the name root if it is present.
				if (String.Compare(ii.DeckName, 0, nameRoot, 0, nameRoot.Length, true) == 0 && ii.DeckName[ii.DeckName.Length - 1] == ')')
				{
					int index = ii.DeckName.LastIndexOf('(');
					int number;
					if (index >= 0 && Int32.TryParse(ii.DeckName.Substring(index + 1, ii.DeckName.Length - index - 2), out number))
					{
						smallestCopyOf = XMath.Max(smallestCopyOf, number);
					}
				}
			}

			// Zero or one means neither "Copy of Name" nor a numbered copy exists yet, so the
			// plain "Copy of" form is tried first if it fits in 40 characters.
			if (smallestCopyOf <= 1)
			{
				string result = copyOfString + " " + nameRoot;
				if (result.Length <= Globals.MaxDeckNameLength)
				{
					return result;
				}
			}

			// The next free number is one past the largest found; "Copy of Name" counts as 2, so
			// the next copy after it is "Name (3)".
			smallestCopyOf += 1;

			string suffix = " (" + smallestCopyOf.ToString() + ")";
			// Truncates the root so the name plus suffix fits in 40 characters, e.g. root "Fire"
			// with count 3 gives "Fire (3)".
			string result2 = nameRoot.Substring(0, XMath.Clamp(Globals.MaxDeckNameLength - suffix.Length, 0, (nameRoot.Length))) + suffix;
			if (result2.Length <= Globals.MaxDeckNameLength)
			{
				return result2;
			}
			else
			{
				return "Deck";
			}
		}

		void onClickPracticeButton()
		{
			if (deckSlugs.Count <= 0)
				return;

			if (!CanvasGroup.interactable)
				return;

			DBID equippedDeckId = GlobalSingleton<ClientController>.Instance.EquippedDigest != null ?
				GlobalSingleton<ClientController>.Instance.EquippedDigest.Dbid : DBID.Invalid;
			if (equippedDeckId == DBID.Invalid)
				return;

			int index = DeckManagerScrollView.Current;
			if (!XDebug.Verify(index >= 0 && index < deckSlugs.Count))
			{
				errorDialog("Invalid deck index", false);
				return;
			}
			DeckSlug slug = deckSlugs[index];
			if (!XDebug.Verify(slug != null && slug.Dbid != DBID.Invalid))
			{
				errorDialog("Null deck", false);
				return;
			}

			ShowCoinLimitWarningIfNeeded(MainMenu2.Instance?.LoadInPanelParent, (bool continueAnyway) =>
			{
				if (continueAnyway)
				{
					enable(false);

					DeckManagerScrollView.DoEditAnimation(index, () =>
					{
						GlobalSingleton<ClientController>.Instance.BeginSinglePlayerPractice(slug.Dbid);
					});
				}
			});
		}

		public static void ShowCoinLimitWarningIfNeeded(Transform parent, System.Action<bool> callback)
		{
			int resultCurrentCoins, missingExperience, resultEarnedCoins, missingCoinsUntilNextLevel, currentPlayerLevel;
			bool earnResultsAreOverflowingBronze;
			// Only the resulting coin count is used; the other outputs are read and ignored.
			Practice.GetRewardsPreview(MTSingleton<StandaloneSettingsHandle>.Instance.ServerSettings, GlobalSingleton<ClientController>.Instance.PlayerData, out resultCurrentCoins, out earnResultsAreOverflowingBronze, out resultEarnedCoins, out missingExperience, out missingCoinsUntilNextLevel, out currentPlayerLevel);
			CoinLimitWarning.ShowIfNeeded(resultCurrentCoins, parent, callback);
		}

		// View the stats for the currently selected deck.
		void onClickDeckStatsButton()
		{
			if (XDebug.Verify(DeckStatsDialogPrefab != null))
			{
				DeckSlug slug = DeckManagerScrollView.CurrentSlug;
				if (slug != null)
				{
					Deck deck = GlobalSingleton<ClientController>.Instance.DeckList.Get(slug.Dbid);
					if (deck != null)
					{
						DeckStatsDialog.InstantiateAndShow(DeckStatsDialogPrefab, false, deck);
					}
				}
			}
		}

		void errorDialog(string message, bool localize = true)
		{
			if (localize)
			{
				message = Localization.Get(message);
			}

			GameDialog.Show(message, Localization.Get("OK"));
		}

		void fatalError(string message)
		{
			// Acknowledging a fatal error leaves this screen for the main menu.
			GameDialog.Show(Localization.Get(message), Localization.Get("OK") , (int tok) =>
			{
				GlobalSingleton<ClientController>.Instance.LoadMainMenu();
			});
		}
	}
}
