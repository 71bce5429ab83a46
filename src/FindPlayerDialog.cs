/*
 * Shows a tabbed, searchable player picker and reports the chosen player's id and name through the
 * callback given to Init. Init builds the tabs and each tab sets currentSource, while the search
 * field drives refreshData, which waits one second before a server search (All, Online) and reads
 * local social lists directly for the other tabs. Results pass through updateData, which applies
 * the optional selector, and then through a generic pool that reuses entry clones and activates
 * only the rows near the viewport. findRequestSerial is raised on every accepted change so that
 * late server replies are dropped, and OnEnable refreshes only after Init has run.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Assertions;

using BrisaTec;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
	public class FindPlayerDialog : XPanel
	{
		public Toggle TabPrefab;
		public RectTransform TabContainer;
		public ScrollRect PlayerScroll;
		/// <summary>
		/// Gap added to the entry prefab's own height to give the row pitch; see getEntrySpacing.
		/// </summary>
		public float PlayerScrollEntrySpacing = 2.0f;
		public ProxyInputField SearchInputField;
		public ProxyButton SelectButton;
		public FindPlayerEntry PlayerEntryPrefab;
		public TextMeshProUGUI TitleText;
		public Text StatusText;

		private List<Toggle>            Tabs = new List<Toggle>();
		/// <summary>
		/// Rows currently shown; playerEntries is the pool of clones, which only grows and may hold
		/// more objects than playerData has rows.
		/// </summary>
		private List<PlayerDesc>        playerData = new List<PlayerDesc>();
		private List<FindPlayerEntry>   playerEntries = new List<FindPlayerEntry>();

		private PlayerSelectDelegate	selectorFunc;
		private ToggleGroup				tabsToggleGroup;
		private Action<NameIdPair>		onSelect;
		/// <summary>
		/// Row pitch used for every row position, the content height and the visible-range math in
		/// onScroll.
		/// </summary>
		private float					entrySpacing = 0;
		/// <summary>
		/// Pending one-second search coroutine; refreshData stops it whenever a new filter is
		/// accepted.
		/// </summary>
		private Coroutine				delayedRequestResults;
		/// <summary>
		/// Each server callback captures this value when its request is made and acts only if it
		/// still matches when the reply arrives.
		/// </summary>
		private int						findRequestSerial;
		/// <summary>
		/// Set by Init; until then OnEnable does not refresh.
		/// </summary>
		private bool					initialized;

		/// <summary>
		/// Returning false leaves the player out; otherwise the out values set the row's
		/// interactable state and status text.
		/// </summary>
		public delegate bool PlayerSelectDelegate(NameIdPair player, out bool interactable, out string statusText);

		/// <summary>
		/// Example: gap 2 and prefab height 40 give a pitch of 42, so the row at index 3 sits at y
		/// = -126; without a prefab only the gap is used.
		/// </summary>
		private float getEntrySpacing()
		{
			float spacing = PlayerScrollEntrySpacing;
			if (XDebug.Verify(PlayerEntryPrefab != null))
			{
				RectTransform rectTransform = PlayerEntryPrefab.GetComponent<RectTransform>();
				if (XDebug.Verify(rectTransform))
				{
					spacing += rectTransform.rect.height;
				}
			}

			return spacing;
		}

		protected override void Awake()
		{
			// Computed once here because updateData and onScroll divide by it.
			this.entrySpacing = this.getEntrySpacing();

			ProxyInputField.VerifySetEndEditHandler(this.SearchInputField, this.onFilterTextEndEdit);
			ProxyInputField.VerifySetValueChangedHandler(this.SearchInputField, this.onFilterTextValueChanged);

			if (XDebug.Verify(this.TabContainer != null))
			{
				// Searched on TabContainer and its parents so that the tabs added later can share
				// one group.
				this.tabsToggleGroup = this.TabContainer.GetComponentInParent<ToggleGroup>();
			}

			if (XDebug.Verify(this.PlayerScroll != null))
			{
				// Each scroll re-evaluates which pooled entries are active.
				this.PlayerScroll.onValueChanged.AddListener(this.onScroll);
			}
		}

		private void setStatusText(string text)
		{
			if (XDebug.Verify(this.StatusText != null))
			{
				this.StatusText.text = text;
			}
		}

		private void addTab(string tabName, FindPlayerSource source)
		{
			Toggle newTab = Instantiate(this.TabPrefab, this.TabContainer);
			this.Tabs.Add(newTab);

			TextMeshProUGUI[] textLabels = newTab.GetComponentsInChildren<TextMeshProUGUI>();
			{
				foreach (TextMeshProUGUI textLabel in textLabels)
				{
					textLabel.text = tabName;
				}
			}

			// The listener ignores the new value, so any change on this tab, on or off, sets
			// currentSource to this tab's source.
			newTab.onValueChanged.AddListener(delegate (bool value) { this.onTabValueChanged(source); });

			if (XDebug.Verify(this.tabsToggleGroup != null))
			{
				Toggle tabToggle = newTab.GetComponent<Toggle>();
				if (XDebug.Verify(tabToggle != null))
				{
					tabToggle.group = this.tabsToggleGroup;
				}

				// Turning the first tab on fires its listener, which selects its source; this only
				// happens when a toggle group was found.
				newTab.isOn = (this.Tabs.Count == 1);
			}
		}

		private string getTabLabel(FindPlayerSource source)
		{
			switch (source)
			{
				case FindPlayerSource.All: return Localization.Get("FindPlayerTabAll");
				case FindPlayerSource.Online: return Localization.Get("FindPlayerTabOnline");
				case FindPlayerSource.Following: return Localization.Get("FindPlayerTabFollowing");
				case FindPlayerSource.Followers: return Localization.Get("FindPlayerTabFollowers");
				case FindPlayerSource.Favorite: return Localization.Get("FindPlayerTabFavorite");
				case FindPlayerSource.Guild: return Localization.Get("FindPlayerTabGuild");
			}

			// Label for any value without a case.
			return "---";
		}

		public void Init(string titleText, string buttonText, Action<NameIdPair> onSelect, IEnumerable<FindPlayerSource> availableSources, PlayerSelectDelegate selector = null)
		{
			if (XDebug.Verify(this.TitleText != null))
			{
				this.TitleText.text = titleText;
			}

			foreach (Toggle tab in this.Tabs)
			{
				// The foreach variable cannot be passed by ref, so a local copy is handed to the
				// destroy helper.
				Toggle tabRef = tab;
				MonoBehaviourUtil.SafeDestroyGameObject(ref tabRef);
			}

			this.Tabs.Clear();

			if (XDebug.Verify(this.SelectButton != null))
			{
				this.SelectButton.Text = buttonText;
			}

			this.selectorFunc = selector;
			this.onSelect = onSelect;

			ProxyButton.VerifySetButtonClickHandler(this.SelectButton, this.onSelectButton);
			// The button stays disabled until SelectPlayer finds an entry.
			ProxyButton.VerifySetButtonInteractable(this.SelectButton, false);

			this.setStatusText(Localization.Get("FindPlayerStatusIdle"));

			foreach (FindPlayerSource source in availableSources)
			{
				this.addTab(this.getTabLabel(source), source);
			}

			this.initialized = true;
		}

		public override void Show(bool immediate = false)
		{
			base.Show(immediate);

			if (XDebug.Verify(this.SearchInputField != null))
			{
				// Gives the search field focus so the user can type at once.
				this.SearchInputField.Instance.Select();
			}
		}

		protected override void OnEnable()
		{
			base.OnEnable();

			if (this.initialized)
			{
				// Forced so that text equal to lastFilterText from an earlier showing is searched
				// again.
				this.refreshData(true, false);
			}
		}

		#region SelectPlayer

		/// <summary>
		/// Clears the old highlight, then looks up the pooled entry with this id; updateData passes
		/// DBID.Invalid to clear the selection.
		/// </summary>
		public void SelectPlayer(DBID accountId)
		{
			if (this.currentSelectedPlayer != null)
			{
				this.currentSelectedPlayer.SetSelected(false);
			}

			this.currentSelectedPlayer = this.playerEntries.Find(entry => accountId == entry.AccountId);
			if (this.currentSelectedPlayer != null)
			{
				this.currentSelectedPlayer.SetSelected(true);
			}

			// The button is enabled only while an entry is selected.
			ProxyButton.VerifySetButtonInteractable(this.SelectButton, (this.currentSelectedPlayer != null));
		}

		private void onSelectButton()
		{
			if (XDebug.Verify((this.currentSelectedPlayer != null)))
			{
				this.onSelect?.Invoke(new NameIdPair(this.currentSelectedPlayer.AccountId, this.currentSelectedPlayer.Name));
			}
		}

		private FindPlayerEntry currentSelectedPlayer;

		#endregion

		#region Displayed Data

		/// <summary>
		/// Lower-cased with the invariant culture so that refreshData compares text without case; a
		/// missing field or empty text yields string.Empty.
		/// </summary>
		private string getFilterText(ProxyInputField proxyInputField)
		{
			if (XDebug.Verify((proxyInputField != null)))
			{
				string filterText = proxyInputField.Text;
				if (!string.IsNullOrEmpty(filterText))
				{
					return filterText.ToLowerInvariant();
				}
			}

			return string.Empty;
		}

		private void updateData(List<NameIdPair> inData)
		{
			// Clears the selection first because the pooled entries are about to be rebound to
			// other players.
			this.SelectPlayer(DBID.Invalid);

			if (((inData != null) && (inData.Count > 0)))
			{
				if (null != this.selectorFunc)
				{
					this.playerData.Clear();

					foreach (NameIdPair entry in inData)
					{
						bool interactable;
						string status;
						// The selector may drop a player or mark it not interactable along with a
						// status.
						if (this.selectorFunc(entry, out interactable, out status))
						{
							this.playerData.Add(new PlayerDesc(entry.AccountId, entry.Name, interactable, status));
						}
					}
				}
				else
				{
					this.playerData.Clear();

					foreach (NameIdPair entry in inData)
					{
						// With no selector, every player is kept, interactable and without status
						// text.
						this.playerData.Add(new PlayerDesc(entry.AccountId, entry.Name, true, string.Empty));
					}
				}
			}
			else
			{
				this.playerData.Clear();
			}

			this.updateData(this.PlayerScroll, this.PlayerEntryPrefab, this.playerData, this.playerEntries, this.setPlayerEntry);

			// A single interactable result is selected at once, so a search that returns exactly
			// one name enables the button right away.
			if (this.playerData.Count == 1 && this.playerData[0].Interactable)
			{
				this.SelectPlayer(this.playerData[0].AccountId);
			}
		}

		private void setPlayerEntry(FindPlayerEntry playerEntry, PlayerDesc playerDesc, int index)
		{
			playerEntry.SetData(this, playerDesc.AccountId, playerDesc.Name, playerDesc.Interactable, playerDesc.Status);
		}

		private struct PlayerDesc
		{
			public DBID AccountId;
			public string Name;
			public bool Interactable;
			public string Status;

			public PlayerDesc(DBID accountId, string name, bool interactable, string status)
			{
				this.AccountId = accountId;
				this.Name = name;
				this.Interactable = interactable;
				this.Status = status;
			}
		}

		/// <summary>
		/// Rebinds cached clones first, then instantiates clones for the rest. Example: 5 cached
		/// and 8 rows gives 5 rebound and 3 created; 8 cached and 3 rows leaves 5 clones with stale
		/// data, which onScroll deactivates.
		/// </summary>
		private void updateData<T, U>(ScrollRect scrollRect, T entryPrefab, List<U> data, List<T> entriesCache, Action<T, U, int> setData) where T : MonoBehaviour
		{
			if (!XDebug.Verify(scrollRect != null && entryPrefab != null && data != null && entriesCache != null && setData != null))
			{
				return;
			}

			// Create enough clones that we can scroll through whole table.
			//	We're only going to be enabling the ones that are actually in view.
			int dataIndex = 0;
			for (int cacheIndex = 0; dataIndex < data.Count && cacheIndex < entriesCache.Count; dataIndex++, cacheIndex++)
			{
				T cachedEntry = entriesCache[cacheIndex];
				setData(cachedEntry, data[dataIndex], dataIndex);
				setAnchoredPosition(cachedEntry.transform, -dataIndex * this.entrySpacing);
			}

			for (; dataIndex < data.Count; dataIndex++)
			{
				T newEntry = Instantiate(entryPrefab, scrollRect.content);
				setData(newEntry, data[dataIndex], dataIndex);
				setAnchoredPosition(newEntry.transform, -dataIndex * this.entrySpacing);
				entriesCache.Add(newEntry);
			}

			// Content height equals rows times pitch, so the scroll range matches the list.
			scrollRect.content.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, data.Count * this.entrySpacing);
			// onScroll reads the content position itself, so a zero delta is enough to update
			// which entries are visible.
			this.onScroll(scrollRect, entryPrefab, data, entriesCache, setData, Vector2.zero);
		}

		private void onScroll(Vector2 delta)
		{
			this.onScroll(this.PlayerScroll, this.PlayerEntryPrefab, this.playerData, this.playerEntries, this.setPlayerEntry, delta);
		}

		private void onScroll<T, U>(ScrollRect scrollRect, T entryPrefab, List<U> data, List<T> entriesCache, Action<T, U, int> setData, Vector2 value) where T : MonoBehaviour
		{
			if (!XDebug.Verify(scrollRect != null && entryPrefab != null && data != null && entriesCache != null && setData != null))
			{
				return;
			}

			// Nothing is done while the viewport has no height.
			if (scrollRect.viewport.rect.height <= 0)
			{
				return;
			}

			// Determine if we have enough data to potentially empty the window or enable objects
			//	throughout the whole window.
			int entryCount = data.Count;

			// Example: pitch 42, curY 420 and viewport 300 give endY 720, startIndex 10 - 1 = 9
			// and endIndex min(count - 1, 17 + 2) = 19, which keeps one spare row above the view
			// and two below it.
			float curY = scrollRect.content.anchoredPosition.y;
			float endY = curY + scrollRect.viewport.rect.height;
			int startIndex = XMath.Max(0, (int)(curY / this.entrySpacing) - 1);
			int endIndex = XMath.Min(entryCount - 1, (int)(endY / this.entrySpacing) + 2);

			for (int index = 0; index < entriesCache.Count; index++)
			{
				T element = entriesCache[index];
				// endIndex never exceeds count - 1, so pooled entries past the data are always
				// deactivated; with no rows endIndex is -1 and every entry is hidden.
				bool enabled = (index >= startIndex && index <= endIndex);
				// SetActive is called only when the state changes.
				if (element.gameObject.activeSelf != enabled)
				{
					element.gameObject.SetActive(enabled);
				}
			}
		}

		private static void setAnchoredPosition(Transform transform, float y)
		{
			RectTransform rectTransform = transform.GetComponent<RectTransform>();
			if (XDebug.Verify(rectTransform != null))
			{
				// x is fixed at 0 and rows stack downward from the top of the content through
				// negative y.
				rectTransform.anchoredPosition = new Vector2(0, y);
			}
		}

		#endregion

		#region Search

		private void onFindPlayerResponse(NetMessage untypedResponse)
		{
			// Responses of any other message type are ignored.
			if (XDebug.Verify((untypedResponse as SocialFindPlayerResults_FeCl) != null))
			{
				SocialFindPlayerResults_FeCl typedResponse = (untypedResponse as SocialFindPlayerResults_FeCl);

				List<NameIdPair> sortedResponse = new List<NameIdPair>(typedResponse.Results);
				// Sorted by name with string.CompareTo, which compares by culture.
				sortedResponse.Sort((NameIdPair a, NameIdPair b) => { return a.Name.CompareTo(b.Name); });

				this.updateData(sortedResponse);

				this.setStatusText(this.playerData.Count > 0 ? string.Empty : Localization.Get("FindPlayerStatusNoResults"));
			}
		}

		private void doRefreshData(string filterText)
		{
			this.lastFilterText = filterText;
			// Captured now and compared in the callback; if another refreshData raised the serial
			// in the meantime, the reply is discarded.
			int serial = this.findRequestSerial;

			ClientSocial socialClient = GlobalSingleton<ClientController>.Instance.Social;
			if (socialClient != null)
			{
				// Maximum number of results asked of the server.
				uint maxPlayers = 20;
				switch (this.currentSource)
				{
					case FindPlayerSource.All:
					{
						// Empties the list while the server reply is awaited.
						this.updateData(null);

						if (!string.IsNullOrEmpty(filterText))
						{
							this.setStatusText(Localization.Get("FindPlayerStatusPending"));

							ulong reqId = GlobalSingleton<ClientController>.Instance.RegisterMessageHandler(
								this,
								(NetMessage untypedResponse, ResponseTable.CallbackContext callbackContext) => { if (serial == this.findRequestSerial) { this.onFindPlayerResponse(untypedResponse); } });
							GlobalSingleton<ClientController>.Instance.Send(new SocialFindPlayer_ClFe(reqId, filterText, maxPlayers, false));
						}
						else
						{
							this.setStatusText(Localization.Get("FindPlayerStatusIdle"));
						}
					} break;

					case FindPlayerSource.Online:
					{
						this.updateData(null);

						if (!string.IsNullOrEmpty(filterText))
						{
							this.setStatusText(Localization.Get("FindPlayerStatusPending"));

							ulong reqId = GlobalSingleton<ClientController>.Instance.RegisterMessageHandler(
								this,
								(NetMessage untypedResponse, ResponseTable.CallbackContext callbackContext) => { if (serial == this.findRequestSerial) { this.onFindPlayerResponse(untypedResponse); } });
							// Differs from the All case only in the final true argument.
							GlobalSingleton<ClientController>.Instance.Send(new SocialFindPlayer_ClFe(reqId, filterText, maxPlayers, true));
						}
						else
						{
							this.setStatusText(Localization.Get("FindPlayerStatusIdle"));
						}
					} break;

					case FindPlayerSource.Followers:
					{
						List<ClientSocialFriend> filteredFriends = new List<ClientSocialFriend>();
						// Local data is filtered by name through DefaultNameFilter, sorted by
						// DefaultSortFriend and shown at once, with no server call or delay.
						socialClient.GetFollowersData(filteredFriends, delegate (string name) { return ClientSocial.DefaultNameFilter(name, filterText); }, ClientSocial.DefaultSortFriend);

						List<NameIdPair> displayData = filteredFriends.ConvertAll((ClientSocialFriend entry) => { return new NameIdPair(entry.AccountId, entry.Name); });
						this.updateData(displayData);

						this.setStatusText(this.playerData.Count > 0 ? string.Empty : Localization.Get("FindPlayerStatusNoResults"));
					} break;

					case FindPlayerSource.Following:
					{
						List<ClientSocialFriend> filteredFriends = new List<ClientSocialFriend>();
						socialClient.GetFollowingData(filteredFriends, delegate (string name) { return ClientSocial.DefaultNameFilter(name, filterText); }, ClientSocial.DefaultSortFriend);

						List<NameIdPair> displayData = filteredFriends.ConvertAll((ClientSocialFriend entry) => { return new NameIdPair(entry.AccountId, entry.Name); });
						this.updateData(displayData);

						this.setStatusText(this.playerData.Count > 0 ? string.Empty : Localization.Get("FindPlayerStatusNoResults"));
					} break;

					case FindPlayerSource.Favorite:
					{
						List<ClientSocialFriend> allFriends = new List<ClientSocialFriend>();
						// Favourites are taken from the following list, keeping only entries whose
						// IsFavorite is set.
						socialClient.GetFollowingData(allFriends, delegate (string name) { return ClientSocial.DefaultNameFilter(name, filterText); }, ClientSocial.DefaultSortFriend);

						List<NameIdPair> displayData = new List<NameIdPair>();
						foreach (ClientSocialFriend entry in allFriends)
						{
							if (entry.IsFavorite)
							{
								displayData.Add(new NameIdPair(entry.AccountId, entry.Name));
							}
						}
						this.updateData(displayData);

						this.setStatusText(this.playerData.Count > 0 ? string.Empty : Localization.Get("FindPlayerStatusNoResults"));
					} break;

					case FindPlayerSource.Guild:
					{
						List<ClientSocialFriend> guildMembers = new List<ClientSocialFriend>();
						List<NameIdPair> displayData = guildMembers.ConvertAll((ClientSocialFriend entry) => { return new NameIdPair(entry.AccountId, entry.Name); });
						this.updateData(displayData);

						this.setStatusText(this.playerData.Count > 0 ? string.Empty : Localization.Get("FindPlayerStatusNoResults"));
					} break;
				}
			}
		}

		private IEnumerator delayedRefreshData(string filterText)
		{
			// Because refreshData stops the previous coroutine, only the last text typed within a
			// second is searched.
			yield return new WaitForSeconds(1.0f);

			this.doRefreshData(filterText);
		}

		/// <summary>
		/// forceRefresh clears lastFilterText so that the same text runs again; immediate skips the
		/// delay, for example after editing ends.
		/// </summary>
		private void refreshData(bool forceRefresh, bool immediate)
		{
			if (forceRefresh)
			{
				this.lastFilterText = null;
			}

			string filterText = this.getFilterText(this.SearchInputField);
			// Unchanged text does nothing. Text still waiting for its delayed search is not yet
			// stored in lastFilterText, so ending the edit searches it at once and cancels the
			// wait.
			if (this.lastFilterText == null || !this.lastFilterText.Equals(filterText))
			{
				this.findRequestSerial++;
				MonoBehaviourUtil.SafeStopCoroutine(this, ref delayedRequestResults);

				// Only the server-backed sources are delayed; the local lists refresh on every
				// keystroke.
				if (!immediate && (this.currentSource == FindPlayerSource.All || this.currentSource == FindPlayerSource.Online))
				{
					this.updateData(null);
					// A delayed search needs at least two characters; shorter text shows the idle
					// status and is stored as searched, so the same short text is not run again.
					if (!string.IsNullOrEmpty(filterText) && filterText.Length >= 2)
					{
						this.setStatusText(Localization.Get("FindPlayerStatusPending"));

						MonoBehaviourUtil.SafeStartSingleCoroutine(this, ref delayedRequestResults, this.delayedRefreshData(filterText));
					}
					else
					{
						this.setStatusText(Localization.Get("FindPlayerStatusIdle"));
						this.lastFilterText = filterText;
					}
				}
				else
				{
					this.doRefreshData(filterText);
				}
			}
		}

		private void onFilterTextEndEdit(string filterText)
		{
			this.refreshData(false, true);
		}

		private void onFilterTextValueChanged(string filterText)
		{
			this.refreshData(false, false);
		}

		private void onTabValueChanged(FindPlayerSource source)
		{
			this.currentSource = source;
			// While inactive, only the source is recorded; the refresh in OnEnable applies it
			// later.
			if (this.isActiveAndEnabled)
			{
				this.refreshData(true, false);
			}
		}

		/// <summary>
		/// Used until a tab switches on; addTab turns the first tab on.
		/// </summary>
		private FindPlayerSource currentSource = FindPlayerSource.All;

		/// <summary>
		/// Tab order follows the sequence given to Init, not the order of this enum.
		/// </summary>
		public enum FindPlayerSource
		{
			All = 0,
			Online,
			Followers,
			Following,
			Favorite,
			Guild,
		}

		// store last searched value (text or filter) 
		private string lastFilterText;

		#endregion
	}
}
