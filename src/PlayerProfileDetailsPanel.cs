/*
 * Drives a single player-profile screen in the Unity UI for the logged-in account, another player
 * or a computer-controlled mob. The screen shows a details list, collection progress, experience,
 * social buttons, account-link buttons and a horizontally paged middle area whose tabs follow the
 * scroll position. A static instance is created by Instantiate or InstantiateAndShow, and show
 * runs initialize once before UpdateProfileData rebuilds every section and requests match history.
 * Update then handles the Ctrl+C copy, rebinds the recycled match-history rows when they are dirty
 * and animates page scrolling. A static stack of HistoryNode values lets BrowsePlayerProfile and
 * the back button move between viewed profiles, reusing any profile fetched less than RefreshTime
 * ago.
 */
namespace BrisaTec.Ccg
{
	using MatchEntryContextAndAction = BrisaTec.Util.STuple<string, System.Action<MatchEntryContext>, bool>;

	using System;
	using System.Collections;
	using System.Collections.Generic;
	using System.Text;

	using BrisaTec.Util;

	using TMPro;
	using UnityEngine;
	using UnityEngine.EventSystems;
	using UnityEngine.UI;

	using CancellationTokenSource = System.Threading.CancellationTokenSource;

	using Object = UnityEngine.Object;


	/// <summary>
	/// One scene instance at a time; the static history stack and cached link code are class-level
	/// and outlive any single instance, while instance itself is nulled in OnDestroy.
	/// </summary>
	public class PlayerProfileDetailsPanel : XPanel
	{
		/// <summary>
		/// Null until Instantiate creates the panel, and again after OnDestroy.
		/// </summary>
		public static PlayerProfileDetailsPanel Instance
		{
			get {
				return instance;
			}
		}


		public static bool IsInstantiated
		{
			get {
				return instance != null;
			}
		}


		/// <summary>
		/// The panel id this instance was last shown under; BrowsePlayerProfile and the back button
		/// pass it to MainMenu2.ShowPanel when a profile must be re-fetched.
		/// </summary>
		public EPanel Panel
		{
			get {
				return this.panel;
			}
		}


		/// <summary>
		/// Clearing the code makes the next UpdateProfileData for the player's own profile request
		/// a new one, and until then updateLinkedOAuthProviderButton leaves unlinked provider
		/// buttons non-interactive.
		/// </summary>
		public static void ResetLinkCode ()
		{
			LinkCode = null;
			LinkCodeTime = DateTime.MinValue;
		}


		/// <summary>
		/// A drag counts as a fast swipe, moving one page past the nearest, when it lasts at most
		/// this many seconds.
		/// </summary>
		public float FastSwipeTimeThreshold = 0.4f;
		/// <summary>
		/// This is the minimum horizontal pointer travel, in screen pixels, for a fast swipe.
		/// </summary>
		public float FastSwipeDistanceThreshold = 10f;
		/// <summary>
		/// Content pixels per second for page animations; OnEndDrag and onClickTab fall back to
		/// 1000 when this is zero or negative.
		/// </summary>
		public float ScrollSpeed = 500f;

		public float ShortNameWidth = 110f;
		public float LongNameWidth = 156f;

		public Text		NameField;
		public Text		LevelValue;

		public ScrollRect				Details;

		/// <summary>
		/// The four rarity bars take entries 0 to 3 of the array from
		/// GetCollectionCompletionPercent, and the overall bar takes its out value.
		/// </summary>
		public PlayerProfilePanelCollectionRarityProgress	CollectionProgressCommon;
		public PlayerProfilePanelCollectionRarityProgress	CollectionProgressUncommon;
		public PlayerProfilePanelCollectionRarityProgress	CollectionProgressRare;
		public PlayerProfilePanelCollectionRarityProgress	CollectionProgressMythic;
		public PlayerProfilePanelCollectionRarityProgress	CollectionProgressOverall;
		public RectTransform	AccountPanel;
		public RectTransform	SettingsPanel;
		public RectTransform	StatusPanel;
		public RectTransform	SocialPanel;
		public ProxyButton		FollowButton;
		public ProxyButton		BlockButton;
		public Text				OnlineStatus;
		public ProxyButton		BackButton;
		public ProgressBar		ExperienceBar;
		public ProxyButton		LinkToGoogleButton;
		public ProxyButton		LinkToFacebookButton;
		public ProxyButton		LinkToObvaBexButton;
		public ProxyButton		LogoutButton;
		public ProxyButton		EditNameButton;
		public ProxyButton		NotificationsButton;

		public PortraitSelectionUi				PortraitSelectionUiPrefab;
		public Portrait							_Portrait;
		public XButton							PortraitButton;

		public Color			GrayText = Color.gray;
		public Color			TieTextColor = Color.gray;
		public Color			LoseTextColor = Color.red;
		public Color			WinTextColor = Color.green;
		public Color			OnlineTextColor = Color.blue;
		public Color			OfflineTextColor = Color.gray;

		public PlayerProfileDetailsPanelMiddleScroll	MiddlePanelScroll;
		public Text										LoreText;
		public RectTransform							TabContainer;
		/// <summary>
		/// MiddleTabs and MiddlePanels are parallel: tab p selects panel p, and setupMiddlePanels
		/// requires equal lengths.
		/// </summary>
		public XToggle[]								MiddleTabs;
		public RectTransform[]							MiddlePanels;

		/// <summary>
		/// Right-click menu filled by OnClickMatchHistoryPlayer with watch, profile and social
		/// actions.
		/// </summary>
		public MatchHistoryContextMenu		ContextMenu;
		public NestedScrollRect				MatchHistoryScroll;
		/// <summary>
		/// Padding and spacing feed the row layout arithmetic in refreshMatchHistoryScroll.
		/// </summary>
		public RectOffset					MatchHistoryPadding;
		public float						MatchHistorySpacing;
		public MatchHistoryEntry			MatchHistoryEntryPrefab;
		public RectTransform				TooltipParent;

		public PlayerProfileDetailsEntry	DetailsEntryPrefab;

		public EmotesSelectionPanel			EmotesPanel;

		private Vector2 beginDragPos = Vector2.zero;

		/// <summary>
		/// Profile currently displayed; it is null until the first UpdateProfileData, and several
		/// getters read it without a null check.
		/// </summary>
		private PlayerProfileData		profile;
		/// <summary>
		/// The active subset of MiddlePanels and MiddleTabs, in array order; every page index in
		/// this class refers to these lists, not to the arrays.
		/// </summary>
		private List<RectTransform>		activePanels = new List<RectTransform> ();
		private List<XToggle>			activeTabs = new List<XToggle> ();
		/// <summary>
		/// The listener last added to each tab, kept so that setupMiddlePanels can remove it before
		/// adding a new one.
		/// </summary>
		private Dictionary<XToggle, UnityEngine.Events.UnityAction<bool>>	tabListeners = new Dictionary<XToggle, UnityEngine.Events.UnityAction<bool>> ();
		private bool					initialized;
		/// <summary>
		/// Holds the GameDialog token from onLinkToOAuthProviderClicked; hideLoginWithBrowserDialog
		/// hides that dialog and resets the token to 0.
		/// </summary>
		private int						LoginWithBrowserDialogToken;

		/// <summary>
		/// While true, Update lerps the middle scroll from scrollSource to scrollTarget between
		/// scrollBeginTime and scrollEndTime, all set by OnEndDrag or onClickTab.
		/// </summary>
		private bool			refreshScrollPosition;
		private float			beginDragTime;
		private float			scrollSource;
		private float			scrollTarget;
		private float			scrollBeginTime;
		private float			scrollEndTime;
		/// <summary>
		/// Normalized vertical position applied once to the match-history scroll after the next row
		/// refresh.
		/// </summary>
		private float			targetMatchHistoryScrollPos;

		/// <summary>
		/// Pool of recycled row objects; slot k shows entry firstVisibleIndex + k, so a slot's
		/// position in the pool is not its history index.
		/// </summary>
		private List <MatchHistoryEntry>	matchHistorySlugs = new List <MatchHistoryEntry> ();

		private ToggleGroup		tabsToggleGroup;
		/// <summary>
		/// Game id of the match row under the pointer, or DBID.Invalid; Ctrl+C copies it while set.
		/// </summary>
		private DBID			selectedMatchHistoryId;
		/// <summary>
		/// Deferred callback run once from Start; InstantiateAndShow uses it to delay the first
		/// show until Start has run.
		/// </summary>
		private Action			onStart;
		private EPanel			panel = EPanel.PlayerProfileDetails;
		private ModalState		modalState = ModalState.MainMenuLoadInPanel;

		/// <summary>
		/// Snapshot of a previously viewed profile with the page name and match-history scroll
		/// position to restore on back or re-browse.
		/// </summary>
		private struct HistoryNode
		{
			public PlayerProfileData	Profile;
			public string				Page;
			public float				ScrollPos;

			public HistoryNode (PlayerProfileData profile, string page, float scrollpos)
			{
				Profile = profile;
				Page = page;
				ScrollPos = scrollpos;
			}
		}
		private static PlayerProfileDetailsPanel	instance = null;
		/// <summary>
		/// Static, so the back stack survives the panel being destroyed; hide(popped: true),
		/// clearHistory and viewing one's own profile empty it.
		/// </summary>
		private static List <HistoryNode>			history = new List <HistoryNode> ();
		/// <summary>
		/// Browser link code from the server, kept with its receive time; UpdateProfileData
		/// requests a new one when it is null or 30 minutes old.
		/// </summary>
		private static string						LinkCode = null;
		private static DateTime						LinkCodeTime = DateTime.MinValue;
		// Adjust RefreshTime for perceived responsiveness vs server load
		private const long							RefreshTime = 90 * 1000;    // A minute and a half


		/// <summary>
		/// True only when the displayed profile's id equals the logged-in account id.
		/// </summary>
		public bool IsMe
		{
			get {
				return (this.profile != null) && (this.profile.Id == ClientController.Instance.AccountId);
			}
		}

		public bool IsPrivate
		{
			get {
				return (this.profile != null) && (this.profile.PrivacySetting > 0);
			}
		}

		public bool IsDeveloper
		{
			get {
				return ClientController.Instance.IsDeveloper;
			}
		}

		public bool IsMob
		{
			get {
				return (this.profile != null) && this.profile.IsMob;
			}
		}

		/// <summary>
		/// Returns 0 while no profile has been shown.
		/// </summary>
		public int Level
		{
			get {
				if (this.profile == null)
					return 0;

				return this.profile.Level;
			}
		}


		/// <summary>
		/// Captures what is needed to re-show this panel; without a profile it targets the
		/// logged-in account, and without a match-history scroll it uses 1, the top position in a
		/// Unity ScrollRect.
		/// </summary>
		public ShowPlayerProfileParams GetPanelParams ()
		{
			DBID	playerId = (this.profile != null) ? this.profile.Id : ClientController.Instance.AccountId;
			float	scroll = (this.MatchHistoryScroll != null) ? 
				this.MatchHistoryScroll.verticalNormalizedPosition : 1f;
			return new ShowPlayerProfileParams (playerId, false, curPageName, scroll, this.profile);
		}

		/// <summary>
		/// The ToggleGroup is looked up from TabContainer upwards and later assigned to each active
		/// tab, so Unity keeps only one tab on.
		/// </summary>
		protected override void Awake ()
		{
			base.Awake ();

			if (XDebug.Verify(this.TabContainer != null)) {
				this.tabsToggleGroup = this.TabContainer.GetComponentInParent <ToggleGroup> ();
			}
		}

		/// <summary>
		/// The scroll rects are normalized before base.Start; the callback field is cleared before
		/// it is invoked so it cannot run a second time.
		/// </summary>
		protected override void Start ()
		{
			if (XDebug.Verify (MiddlePanelScroll != null)) {
				InputNormalizer.Normalize (MiddlePanelScroll, 1f);
			}
			if (XDebug.Verify (Details != null)) {
				InputNormalizer.Normalize (Details, 1f);
			}

			base.Start ();

			if (this.onStart != null) {
				Action onStart = this.onStart;
				this.onStart = null;
				onStart ();
			}
		}

		/// <summary>
		/// Removing before adding keeps a single subscription if OnEnable runs again without an
		/// OnDisable in between.
		/// </summary>
		protected override void OnEnable ()
		{
			if (ClientSocialManager.IsInstantiated) {
				ClientSocialManager.Instance.SocialActionResponse -= OnSocialActionResponse;
				ClientSocialManager.Instance.SocialActionResponse += OnSocialActionResponse;
			}
		}

		protected override void OnDisable ()
		{
			if (ClientSocialManager.IsInstantiated) {
				ClientSocialManager.Instance.SocialActionResponse -= OnSocialActionResponse;
			}
		}

		/// <summary>
		/// Only the instance reference is cleared here; the static history and link code remain for
		/// the next instance.
		/// </summary>
		protected override void OnDestroy ()
		{
			if (ClientController.IsInstantiated) {
				ClientController.Instance.MessageHandler.Unregister (EMessage.LinkOAuthProviderBrowserLinked, new MessageResponseTable.MessageHandler (this.onAccountLinked));
				ClientController.Instance.MessageHandler.Unregister (EMessage.GetMatchHistory,             new MessageResponseTable.MessageHandler (this.onRetrieveMatchHistory));
			}

			base.OnDestroy ();

			instance = null;
		}


		/// <summary>
		/// Order matters: dirty rows are rebuilt before the scroll animation, and tab and
		/// PanelStack updates happen only on the frame the animation finishes.
		/// </summary>
		private void Update ()
		{
			//	Update keyboard input
			updateKeyboardInput ();

			//	Update loading of match history slugs
			if (matchHistoryDirty) {
				// A forced refresh rebinds every visible row, because the history list may have
				// changed under slots that still show the same index.
				refreshMatchHistoryScroll (true);
			}

			//	Update animated panel scrolling
			if (!refreshScrollPosition || (MiddlePanelScroll == null)) {
				return;
			}

			// Progress runs from 0 to 1 over the animation; for example begin 10.0 s, end 10.5 s
			// and time 10.25 s give t 0.5, and a zero-length animation jumps straight to 1.
			float	t = (scrollEndTime > scrollBeginTime)
					? XMath.Clamp ((Time.time - scrollBeginTime) / (scrollEndTime - scrollBeginTime), 0f, 1f)
					: 1f;
			MiddlePanelScroll.horizontalNormalizedPosition = Mathf.Lerp (scrollSource, scrollTarget, t);

			// On completion the tab for the nearest page is turned on, with a sound only if it
			// changed, and the current page is stored in the PanelStack with match scroll 0.
			if (t >= 1f) {
				refreshScrollPosition = false;

				if (updateTabs ()) {
					AudioData.Instance.UiPanelTransitionMinor?.Play2D ();
				}

				if (this.profile != null) {
					var	panelParams = new ShowPlayerProfileParams (this.profile.Id, 
							false, curPageName, 0f, this.profile);
					ClientController.Instance.PanelStack.SetValue (EPanel.PlayerProfileDetails, panelParams);
				}
			}
		}

		private bool isCurrentPanel (string name)
		{
			int	curPage = getCurPage ();
			return (curPage >= 0) && (curPage < this.activePanels.Count) && 
				(string.Compare (this.activePanels [curPage].gameObject.name, name) == 0);
		}


		/// <summary>
		/// Ctrl+C copies a localized string built from the hovered match's host and incrementor to
		/// the system clipboard.
		/// </summary>
		private void updateKeyboardInput ()
		{
			if (InputController.IsControlC && (this.selectedMatchHistoryId != DBID.Invalid)) {
				var matchId = Localization.GetFormatted ("MatchId", this.selectedMatchHistoryId.GetHostAndIncrementor());
				XDebug.Log (matchId);
				GUIUtility.systemCopyBuffer = matchId;
				AudioData.Instance.UiOptionsClose?.Play2D ();
			}
		}


		/// <summary>
		/// Idempotent: show calls this on every display, but buttons, layout checks and message
		/// handlers are wired only the first time.
		/// </summary>
		public void initialize () {
			if (this.initialized) {
				return;
			}

			ProxyButton.VerifySetButtonClickHandler (this.LogoutButton, 		onLogoutButtonClicked);
			ProxyButton.VerifySetButtonClickHandler (this.LinkToObvaBexButton, 	onLinkToObvaBexButtonClicked);
			// The URL lambdas call GetOAuthLinkUrl, which also opens the browser-login dialog
			// before returning the address.
			ProxyButton.VerifySetOpenUrl (this.LinkToGoogleButton, ()	 => GetOAuthLinkUrl(OAuthProvider.Google));
			ProxyButton.VerifySetOpenUrl (this.LinkToFacebookButton, () => GetOAuthLinkUrl(OAuthProvider.Facebook));

			XButton.VerifySetClickAction (this.PortraitButton, onProfilePortraitButtonClicked);
			ProxyButton.VerifySetButtonClickHandler (this.EditNameButton,	onEditNameButtonClicked);

			if (XDebug.Verify(this._Portrait != null))
			{
				this._Portrait.enabled = false;
			}

			ProxyButton.VerifySetButtonClickHandler (this.BackButton,				onBackButtonClicked);

			if (XDebug.Verify(this.MiddlePanelScroll != null && this.MiddlePanelScroll.viewport != null && 
				this.MiddlePanelScroll.content != null && this.MiddlePanels != null && this.MiddlePanels.Length > 0))
			{
				// These checks only log; the names must match the switch cases in
				// isMiddlePanelActive and getMiddlePanelTabName, or a panel is treated as unknown
				// and hidden.
				XDebug.Verify (this.MiddlePanels.Length == 5, 			"PlayerProfileDetailsPanel: Unexpected MiddlePanels length");
				XDebug.Verify (this.MiddlePanels [0] != null && 
					string.Compare (this.MiddlePanels [0].gameObject.name, "CollectionPanel") == 0, 
					"PlayerProfileDetailsPanel: Expected panel 0 to be 'CollectionPanel'");
				XDebug.Verify (this.MiddlePanels [1] != null	&& 
					string.Compare (this.MiddlePanels[1].gameObject.name, "MatchHistoryPanel") == 0, 
					"PlayerProfileDetailsPanel: Expected panel 1 to be 'MatchHistoryPanel'");
				XDebug.Verify (this.MiddlePanels [2] != null	&& 
					string.Compare (this.MiddlePanels[2].gameObject.name, "EmotesPanel") == 0, 		
					"PlayerProfileDetailsPanel: Expected panel 2 to be 'EmotesPanel'");
				XDebug.Verify (this.MiddlePanels [3] != null	&& 
					string.Compare (this.MiddlePanels[3].gameObject.name, "LorePanel") == 0, 		
					"PlayerProfileDetailsPanel: Expected panel 3 to be 'LorePanel'");
				XDebug.Verify (this.MiddlePanels [4] != null	&& 
					string.Compare (this.MiddlePanels[4].gameObject.name, "PrivacyPanel") == 0, 	
					"PlayerProfileDetailsPanel: Expected panel 4 to be 'PrivacyPanel'");
				// The match-history handler is registered only when the middle-panel layout passed
				// verification, while the link handler below is registered either way.
				this.MiddlePanelScroll.Init (this);
				this.refreshScrollPosition = true;

				clearMatchHistory ();
				this.targetMatchHistoryScrollPos = 1f;
				ClientController.Instance.MessageHandler.Register (EMessage.GetMatchHistory,             new MessageResponseTable.MessageHandler (onRetrieveMatchHistory));
			}

			ClientController.Instance.MessageHandler.Register (EMessage.LinkOAuthProviderBrowserLinked, new MessageResponseTable.MessageHandler (this.onAccountLinked));

			this.initialized = true;
		}


		/// <summary>
		/// Example: another player's private, non-mob profile seen by a non-developer shows only
		/// PrivacyPanel; one's own profile shows collection and history, plus emotes while no game
		/// is active.
		/// </summary>
		static private bool isMiddlePanelActive (string name, bool isMob, bool isMe, bool isPrivate)
		{
			bool	isDev = ClientController.Instance.IsDeveloper;

			switch (name) {
			case "CollectionPanel":		return !isMob && (isMe || isDev || !isPrivate);
			case "MatchHistoryPanel":	return !isMob && (isMe || isDev || !isPrivate);
			case "EmotesPanel":			return !isMob && (isMe || isDev) && !GameController.IsActive;
			case "LorePanel":			return  isMob;
			case "PrivacyPanel":		return !(isMe || isDev) && isPrivate;
			default:
				XDebug.LogError ("Unexpected middle panel");
				break;
			}

			return false;
		}


		/// <summary>
		/// Maps a panel's object name to its tab title localization key; unknown names log an error
		/// and yield an empty string.
		/// </summary>
		static private string getMiddlePanelTabName (string name)
		{
			switch (name) {
			case "CollectionPanel":		return "Title_Collection";
			case "MatchHistoryPanel":	return "Title_MatchHistory";
			case "EmotesPanel":			return "Title_Emotes";
			case "LorePanel":			return "Title_Lore";
			case "PrivacyPanel":		return "Title_Private";
			default:
				XDebug.LogError ("Unexpected middle panel");
				break;
			}
			return string.Empty;
		}


		/// <summary>
		/// Lays the active panels side by side from x = 0; for example three active panels 400 wide
		/// give content 1200 wide, while an inactive panel is moved to the running x without
		/// advancing it.
		/// </summary>
		private void setupMiddlePanels (bool isMob, bool isMe, bool isPrivate)
		{
			if (XDebug.Verify (this.MiddlePanelScroll != null && this.MiddlePanelScroll.viewport != null && 
				this.MiddlePanelScroll.content != null && this.MiddlePanels != null && this.MiddlePanels.Length > 0 && 
				this.MiddleTabs.Length == this.MiddlePanels.Length)) {
				this.
				activePanels.Clear ();
				activeTabs.Clear ();
				this.panelCount = 0;

				float posX = 0f;
				for (int p = 0; p < this.MiddlePanels.Length; p++) {
					RectTransform	panel = this.MiddlePanels [p];
					XToggle			toggle = this.MiddleTabs [p];

					bool	isActive = isMiddlePanelActive (panel.gameObject.name, isMob, isMe, isPrivate);

					panel.anchoredPosition = new Vector2 (posX, 0f);

					MonoBehaviourUtil.SetGameObjectActive (panel, isActive);
					MonoBehaviourUtil.SetGameObjectActive (toggle, isActive);
					// The state is read back from activeSelf after setting it, so the lists hold
					// exactly the panels that ended up active.
					if (panel.gameObject.activeSelf) {
						posX += panel.rect.width;
						this.activePanels.Add (panel);
						this.activeTabs.Add (toggle);
						this.panelCount++;
					}
				}

				this.MiddlePanelScroll.content.SetSizeWithCurrentAnchors (RectTransform.Axis.Horizontal, posX);

				this.MiddlePanelScroll.horizontal = (this.panelCount > 1);

				for (int tog = 0; tog < this.activeTabs.Count; tog++) {
					XToggle		toggle = this.activeTabs [tog];

					if (XDebug.Verify (toggle != null)) {
						var	text = toggle.GetComponentInChildren <TextMeshProUGUI> ();
						if (XDebug.Verify (text != null)) {
							text.text = Localization.Get (getMiddlePanelTabName (this.activePanels [tog].gameObject.name));
						}

						// A per-iteration copy, so each lambda selects its own page rather than
						// the final loop value.
						int	index = tog;
						// The listener added by an earlier call is removed first, so each tab
						// keeps exactly one listener from this panel.
						UnityEngine.Events.UnityAction<bool>	oldListener;
						if (this.tabListeners.TryGetValue (toggle, out oldListener)) {
							toggle.onValueChanged.RemoveListener (oldListener);
						}
						UnityEngine.Events.UnityAction<bool>	listener = (bool value) => {
							// ignoreToggle is non-zero while updateTabs sets isOn, so programmatic
							// tab changes do not start a new scroll animation.
							if (value && (ignoreToggle == 0)) {
								onClickTab (index);
							}
						};
						this.tabListeners [toggle] = listener;
						toggle.onValueChanged.AddListener (listener);

						if (XDebug.Verify (this.tabsToggleGroup != null)) {
							toggle.group = this.tabsToggleGroup;
						}
					}
				}
			}

		}


		/// <summary>
		/// Builds the URL with the cached static link code, which may be null if none has been
		/// received.
		/// </summary>
		private string GetOAuthLinkUrl(OAuthProvider oauthProvider)
		{
			return GetOAuthLinkUrl(oauthProvider, LinkCode);
		}


		/// <summary>
		/// Opens the "login with browser" dialog first, then appends the LinkCode and OAuthProvider
		/// query pairs to the site's external account link address.
		/// </summary>
		public string GetOAuthLinkUrl (OAuthProvider oauthProvider, string linkCode)
		{
			this.onLinkToOAuthProviderClicked (oauthProvider);

			string url	= HttpUtil.PrefixWithHttpOrHttpsIfMissing(SiteConfig.Instance.GetWebsiteUrl ("/Account/ExternalAccountLink?"));

			StringBuilder	sb = new StringBuilder ();
			HttpUtil.AppendUrlKeyValue (sb, "LinkCode", linkCode);
			HttpUtil.AppendUrlKeyValue (sb, "OAuthProvider", oauthProvider.ToString ());

			return url + sb.ToString ();
		}


		public void UpdateLinkedOAuthProviders ()
		{
			updateLinkedOAuthProviderButton (OAuthProvider.Google,   this.LinkToGoogleButton,     "LinkedToGoogle");
			updateLinkedOAuthProviderButton (OAuthProvider.Facebook, this.LinkToFacebookButton,   "LinkedToFacebook");
			updateLinkedOAuthProviderButton (OAuthProvider.Rhino,    this.LinkToObvaBexButton, "LinkedToObvaBex");
		}


		/// <summary>
		/// A linked provider gets its linked label key; a button is interactable only when unlinked
		/// and a link code is cached, and the label is not reset for unlinked providers.
		/// </summary>
		private void updateLinkedOAuthProviderButton (OAuthProvider oauthProvider, ProxyButton button,
												 					string linkedTextKey)
		{
			if (XDebug.Verify (button != null) && button.ExistsInScene ()) {
				var allLinks    = ClientController.Instance.PlayerData.LinkedOAuthProviders;
				bool isLinked   = (allLinks != null) && allLinks.Contains (oauthProvider);
				if (isLinked) {
				    button.Text = linkedTextKey;
				}
				button.Instance.Interactable = (!isLinked) && (LinkCode != null);
			}
		}


		private int			panelCount;


		/// <summary>
		/// Creates and immediately hides the instance only if none exists; with an existing
		/// instance the panel, modal state and onStart arguments are ignored and the result is
		/// simply true.
		/// </summary>
		public static bool Instantiate (PlayerProfileDetailsPanel prefab, 
			Transform parent, EPanel panel, ModalState modalState, Action onStart = null)
		{
			if (instance == null)
			{
				if (XDebug.Verify(prefab != null) && XDebug.Verify(parent != null))
				{
					instance = Object.Instantiate(prefab, parent.transform);
					instance.panel = panel;
					instance.modalState = modalState;
					instance.onStart = onStart;
					instance.profile = null;
					instance.Hide (immediate: true);
				}
				else
					return false;
			}

			return XDebug.Verify(instance != null);
		}


		/// <summary>
		/// An existing instance is shown at once, while a new one gets its show queued as onStart
		/// and is activated so Unity runs Start, which invokes it.
		/// </summary>
		public static bool InstantiateAndShow (PlayerProfileDetailsPanel prefab, 
			Transform parent, EPanel panel, ModalState modalState, bool clearHistory, 
			PlayerProfileData profile, bool pushed = false, 
			bool immediate = false, string page = null, float scrollPos = 1f)
		{
			// The history should be cleared when this panel is shown, unless
			// this function is only being called to update the PlayerProfileData.
			if (clearHistory) {
				history.Clear ();
			}

			if (IsInstantiated) {
				// The modal state is registered with HideIfVisible(true) as its close callback,
				// which also empties the history.
				ClientController.SetModalStateForPanel (panel, modalState, instance, pushed,
					() => HideIfVisible(true));
				Instance.panel = panel;
				Instance.modalState = modalState;
				Instance.show(profile, page, scrollPos, immediate);
				return true;
			}

			if (!Instantiate (prefab, parent, panel, modalState,  () => Instance.show(profile, page, scrollPos, immediate))) {
				return false;
			}

			instance.gameObject.SetActive (true);
			ClientController.SetModalStateForPanel (panel, modalState, instance, pushed,
				() => HideIfVisible(true));
			return true;
		}


		/// <summary>
		/// The modal state is cleared or suppressed even when the panel is already inactive; hide
		/// runs only if it is visible.
		/// </summary>
		public static void HideIfVisible (bool popped)
		{
			if (instance != null)
			{
				ClientController.ClearOrSuppressModalStateForPanel(instance.modalState, instance, popped);
				if (instance.IsActive())
				{
					instance.hide(popped);
				}
			}
		}


		/// <summary>
		/// Callers must use InstantiateAndShow, since showing requires a profile; the private show
		/// reaches base.Show directly.
		/// </summary>
		public override void Show (bool immediate = false)
		{
			throw new NotSupportedException ();
		}


		private void hide (bool popped)
		{
			AudioData.Instance.UiPanelTransition?.Play2D ();

			if (popped) {
				history.Clear ();
			}
			base.Hide (immediate: false);
		}


		/// <summary>
		/// initialize runs before base.Show so handlers exist before the panel appears; a null
		/// profile hides the account panel and leaves the rest as it was.
		/// </summary>
		private void show (PlayerProfileData profile, string page = null, float scrollPos = 1f, bool immediate = false)
		{
			this.initialize ();

			base.Show (immediate);

			if (XDebug.Verify (profile != null) == false) {
				if (XDebug.Verify (AccountPanel != null)) {
					AccountPanel.gameObject.SetActive (false);
				}
				return;
			}

			UpdateProfileData (profile, page, scrollPos);

			if (XDebug.Verify(this.ContextMenu != null)) {
				this.ContextMenu.Hide (true);
			}
		}

		/// <summary>
		/// Rebuilds every section for the given profile; it is also called directly by
		/// BrowsePlayerProfile and the back button to reuse cached profiles without a server round
		/// trip.
		/// </summary>
		public void UpdateProfileData(PlayerProfileData profile, string page, float scrollPos = 1f)
		{
			bool	isPanelShowing = this.IsActive () &&
				(this.profile != null) && (this.profile.Id == profile.Id);
			this.profile = profile;
			// Showing one's own profile returns to the root of the navigation, so the back stack
			// is emptied.
			if (IsMe)
				history.Clear();

			verifySetText (this.NameField, profile.Name, 64608232);
			verifySetText (this.LevelValue, profile.Level.ToString(), 64608234);

			if (XDebug.Verify (this.Details != null && this.Details.content != null)) {
				// All detail rows are destroyed and recreated on each update, so their order is
				// the order of the addDetailsEntry calls below.
				MonoBehaviourUtil.DestroyChildren (this.Details.content);
			}

			{ Color color;
				// Each braced block keeps its own color local; Color.clear from the rank getters
				// leaves the prefab's text color unchanged.
				addDetailsEntry ("CurrentRank",		getCurrentRank (out color),	color,	null, 64608235);
			}
			{ Color color;
				addDetailsEntry ("HighestRank",		getHighestRank (out color),	color,	null, 64608236);
			}
			addDetailsEntry	("CareerWins",		profile.Wins.ToString(),		null, 64608237);
			addDetailsEntry	("SeasonWins",		getCurrentSeasonWins().ToString(), null, 64608238);
			addDetailsEntry	("LadderWins",		getLadderWins().ToString(),		null, 64608239);
			addDetailsEntry	("Maat",			profile.Maat.ToString(),		"MaatHint", 64608240);
			// The coin cap value comes from the logged-in player's own PlayerData, not from the
			// viewed profile.
			if (!IsMob && (IsMe || IsDeveloper || !IsPrivate)) {
				addDetailsEntry	("CoinCap",		
					ClientController.Instance.PlayerData.MaxGold().ToString(),	"CoinCapHint", 64608241);
			}
			if (IsDeveloper) {
				addDetailsEntry	("Renown",		getRenown().ToString(),			"RenownHint", 64608242);
			}
			addDetailsEntry	("FavoriteCard",	getFavoriteCard(),				"FavoriteCardHint", 64608243);
			addDetailsEntry	("Creation",		getCreation(),					null, 64608244);
			if (!IsMob && (IsMe || IsDeveloper || !IsPrivate)) {
				addDetailsEntry	("TimePlayed",	getTotalTimePlayed(),			null, 64608245);
			}

			if (XDebug.Verify (this.ExperienceBar != null)) {
				if (!IsMob) {
					this.ExperienceBar.gameObject.SetActive (true);

					int currentExperience, maxExperience;
					// Converts the profile's level and total XP into the current and maximum
					// values for the bar.
					WorldDatabase.Instance.GetPlayerLevelProgress (profile.Level, profile.XP, 
						out currentExperience, out maxExperience);

					this.ExperienceBar.CurrentValue = currentExperience;
					this.ExperienceBar.MaximumValue = maxExperience;
				} else {
					this.ExperienceBar.gameObject.SetActive (false);
				}
			}

			if (XDebug.Verify(this._Portrait != null))
			{
				this._Portrait.SetPortrait (profile.Pic);
				this._Portrait.SetPortraitFlair (profile.PortraitFrame);
			}
			XButton.VerifySetButtonInteractable (this.PortraitButton, this.IsMe && MainMenu2.IsInstantiated);

			// Renaming is offered only for one's own non-guest account in the main menu when the
			// name change has not been used.
			if (XDebug.Verify (this.EditNameButton != null)) {
				bool	allowEdit = false;
				if (this.IsMe && MainMenu2.IsInstantiated && 
						!ClientController.Instance.PlayerData.IsGuestAccount && 
						!ClientController.Instance.UsedNameChange) {
					allowEdit = true;
				}
				ProxyButton.VerifySetButtonActive (this.EditNameButton, allowEdit);
				ProxyButton.VerifySetButtonInteractable (this.EditNameButton, allowEdit);
			}

			var collectionCompletionProportions = PlayerProfileData.GetCollectionCompletionPercent(CardSet.Core, profile.Cards, out var collectionCompletionOverall);
			if (XDebug.Verify(collectionCompletionProportions != null)) {
				this.verifySetCompletionProportion(this.CollectionProgressCommon,   collectionCompletionProportions[0], 64618240);
				this.verifySetCompletionProportion(this.CollectionProgressUncommon, collectionCompletionProportions[1], 64618241);
				this.verifySetCompletionProportion(this.CollectionProgressRare,     collectionCompletionProportions[2], 64618242);
				this.verifySetCompletionProportion(this.CollectionProgressMythic,   collectionCompletionProportions[3], 64618243);
				this.verifySetCompletionProportion(this.CollectionProgressOverall,  collectionCompletionOverall, 64618249);
			}

			if (IsMe) {
				if (XDebug.Verify(this.EmotesPanel != null)) {
					this.EmotesPanel.Init();
				}
			}

			if (XDebug.Verify(this.SettingsPanel != null)) {
				this.SettingsPanel.gameObject.SetActive(IsMe);
			}

			if (XDebug.Verify(this.StatusPanel != null))
			{
				this.StatusPanel.gameObject.SetActive(IsMe == false);
			}
			if (this.verifySetActive(this.OnlineStatus, IsMe == false && IsMob == false, 64618244))
			{
				this.OnlineStatus.text = Localization.Get(profile.Online ? "Online" : "Offline");
				this.OnlineStatus.color = profile.Online ? this.OnlineTextColor : this.OfflineTextColor;
			}
			// Back is shown when there is a previous profile to return to, or when viewing someone
			// else, in which case it closes the panel.
			var backButtonEnabled = (history.Count > 0) || (IsMe == false);
			ProxyButton.VerifySetButtonActive(this.BackButton, backButtonEnabled);

			bool isLoggedInAndMe = this.IsMe && MainMenu2.IsInstantiated && 
				ClientController.Instance.IsLoggedIn;
			if (XDebug.Verify(this.AccountPanel != null)) {
				this.AccountPanel.gameObject.SetActive (isLoggedInAndMe);
			}

			// Social
			this.updateSocialPanel();

			// A new link code is requested when none is cached or the cached one is 30 minutes
			// old; the callback stores it and refreshes the buttons.
			if (!ClientController.Instance.IsStandAlone && this.IsMe && MainMenu2.IsInstantiated) {
				this.UpdateLinkedOAuthProviders();

				if ((LinkCode == null) || 
						(DateTime.UtcNow >= LinkCodeTime + TimeSpan.FromMinutes(30))) {
					ClientController.Instance.LinkOAuthBrowser(this.onLinkOAuthBrowserLinkCodeReceived);
				}
			}

			verifySetActive (this.NotificationsButton, false, 64618246);

			if (verifySetActive (this.LogoutButton, 
					this.IsMe && MainMenu2.IsInstantiated && ClientController.Instance.IsLoggedIn, 64618248)) {
	
				ProxyButton.VerifySetButtonInteractable (this.LogoutButton, this.IsMe && MainMenu2.IsInstantiated && ClientController.Instance.IsLoggedIn);
			}

			// The middle panels are rebuilt for this profile's visibility rules before the tab
			// sync, because updateTabs indexes activeTabs.
			this.setupMiddlePanels(profile.IsMob, this.IsMe, this.IsPrivate);

			this.refreshScrollPosition = true;
			this.updateTabs ();

			if (profile.IsMob && (profile.MobGuid != GUID.Invalid)) {
				if (XDebug.Verify(this.LoreText != null)) {
					string loreKey = null;

					MobData mob	= WorldDatabase.Instance.TryGetMob (profile.MobGuid);
					if (mob != null) {
						loreKey = mob.Lore;
					}

					this.LoreText.text = string.IsNullOrEmpty (loreKey) ? "" : Localization.TryGet (loreKey);
				}
			}

			this.targetMatchHistoryScrollPos = scrollPos;

			// Cached history, and mobs, go through the same handler with a null message, which
			// marks the rows dirty; otherwise the server reply reaches onRetrieveMatchHistory
			// through the handler registered in initialize.
			if (profile.MatchHistory != null || this.IsMob)
			{
				// We already have the match history data; treat it as if we've received a GetMatchHistoryMessage_FeCl
				this.onRetrieveMatchHistory(null);
			}
			else if (XDebug.Verify(ClientController.Instance.IsLoggedIn))
			{
				ClientController.Instance.Send(new GetMatchHistoryMessage_ClFe(profile.Id));
			}

			if (XDebug.Verify(this.MiddlePanelScroll != null) && (page != null)) {
				// Runs as a single coroutine so a newer page request replaces an older one still
				// waiting for its frame.
				MonoBehaviourUtil.SafeStartSingleCoroutine(this, ref this.scrollPageCoroutine, this.doScrollToPage(page));
			}

			AudioData.Instance.UiPanelTransition?.Play2D ();
		}


		private void updateSocialPanel ()
		{
			// Visibility flag for the social panel: a logged-in viewer looking at another non-mob
			// player with the social manager present.
			bool	table = (this.profile != null) && !this.IsMe && !this.IsMob && ClientController.Instance.IsLoggedIn && ClientSocialManager.IsInstantiated;

			if (XDebug.Verify(this.SocialPanel != null)) {
				MonoBehaviourUtil.SetGameObjectActive (this.SocialPanel, table);
			}
 
			if (table) {
				DBID		accountId = this.profile.Id;
				// Following is offered only when not blocking; for example, when blocking, Block
				// becomes Unblock and Follow is hidden unless an existing follow remains to undo.
				bool		canBlock = table && !ClientController.Instance.Social.IsBlocking(accountId);
				bool		isBlocked = table && ClientController.Instance.Social.IsBlocking(accountId);
				bool		canFollow = table && canBlock && !ClientController.Instance.Social.IsFollowing(accountId);
				bool		isFollowed = table && ClientController.Instance.Social.IsFollowing(accountId);

				ProxyButton.VerifySetButtonActive (this.FollowButton, canFollow || isFollowed);
				ProxyButton.VerifySetButtonText (this.FollowButton, canFollow ? "ContextMenu_Follow" : "ContextMenu_Unfollow");
				// The lambdas capture the flags at setup time; OnSocialActionResponse rebuilds
				// them after each social action.
				ProxyButton.VerifySetButtonClickHandler (this.FollowButton, () => {
					this.onClickContextSocialAction (accountId, (canFollow ? SocialAction.Follow : SocialAction.Unfollow));
				});

				ProxyButton.VerifySetButtonActive (this.BlockButton, canBlock || isBlocked);
				ProxyButton.VerifySetButtonText (this.BlockButton, canBlock ? "ContextMenu_Block" : "ContextMenu_Unblock");
				ProxyButton.VerifySetButtonClickHandler (this.BlockButton, () => {
					this.onClickContextSocialAction (accountId, (canBlock ? SocialAction.Block : SocialAction.Unblock));
				});
			}
		}

		/// <summary>
		/// Any social response re-evaluates the follow and block buttons; the arguments are not
		/// inspected.
		/// </summary>
		private void OnSocialActionResponse (SocialAction action, DBID gameId, ClientSocialRelation other, string error)
		{
			this.updateSocialPanel ();
		}

		/// <summary>
		/// Looks up the name and portrait the social manager holds for the account and sends the
		/// action with the current UTC time.
		/// </summary>
		private void onClickContextSocialAction (DBID accountId, SocialAction action)
		{
			if (!XDebug.Verify (!ClientController.Instance.IsStandAlone)) {
				return;
			}

			string	playerName;
			GUID	portrait;
			long	rp;
			ClientSocialManager.Instance.Lookup (accountId, out playerName, out portrait, out rp);
			ClientSocialManager.Instance.PerformSocialAction (
				action, playerName, accountId, portrait, DateTime.UtcNow
			);
		}


		/// <summary>
		/// A row is created only when its label key exists in localization and the value is
		/// non-null; otherwise a warning with the given id is logged and nothing is added.
		/// </summary>
		private void addDetailsEntry(string labelKey, string value, string mouseover, int verifyId) {
			if (XDebug.Verify(this.Details != null && this.Details.content != null &&
				this.DetailsEntryPrefab != null &&
				!string.IsNullOrEmpty(labelKey) && Localization.HasKey(labelKey) && (value != null)))
			{
				var newEntry = Object.Instantiate<PlayerProfileDetailsEntry>(
					this.DetailsEntryPrefab, this.Details.content);
				if (XDebug.Verify(newEntry != null && newEntry.Label != null && newEntry.Value != null)) {
					newEntry.Label.text = Localization.Get(labelKey);
					newEntry.Value.text = value;
					if (!string.IsNullOrEmpty(mouseover)) {
						if (XDebug.Verify(newEntry.MouseOver != null && Localization.HasKey(mouseover))) {
							newEntry.MouseOver.MouseOverString = mouseover;
						}
					}
				}
			}
			else
				XDebug.LogWarning (string.Format("addDetailsEntry. VerifyID: {0}", verifyId));
		}
		/// <summary>
		/// Same as the overload above, except that a non-clear color is applied to the value text.
		/// </summary>
		private void addDetailsEntry(string labelKey, string value, Color valueColor, string mouseover, int verifyId) {
			if (XDebug.Verify(this.Details != null && this.Details.content != null &&
				this.DetailsEntryPrefab != null &&
				!string.IsNullOrEmpty(labelKey) && Localization.HasKey(labelKey) && (value != null)))
			{
				var	newEntry = Object.Instantiate<PlayerProfileDetailsEntry>(
					this.DetailsEntryPrefab, this.Details.content);
				if (XDebug.Verify(newEntry != null && newEntry.Label != null && newEntry.Value != null)) {
					newEntry.Label.text = Localization.Get(labelKey);
					newEntry.Value.text = value;
					if (valueColor != Color.clear) {
						newEntry.Value.color = valueColor;
					}
					if (!string.IsNullOrEmpty(mouseover)) {
						if (XDebug.Verify(newEntry.MouseOver != null && Localization.HasKey(mouseover))) {
							newEntry.MouseOver.MouseOverString = mouseover;
						}
					}
				}
			}
			else
				XDebug.LogWarning (string.Format("addDetailsEntry. VerifyID: {0}", verifyId));
		}

		private void UpdateNotificationsButton ()
		{
			if (XDebug.Verify(this.NotificationsButton != null))
			{
				this.NotificationsButton.LocalizeText = true;
				this.NotificationsButton.Text = ClientController.Instance.PlayerData.IsSignedUpForMobileNotifications ? "NotificationsOn" : "NotificationsOff";
				this.NotificationsButton.SetButtonClickHandler(this.OnNotificationsButtonClicked);
			}
		}

		/// <summary>
		/// The button stays disabled until the server callback has updated its label, and disabling
		/// notifications also clears local notifications.
		/// </summary>
		private void OnNotificationsButtonClicked()
		{
			if (XDebug.Verify (this.NotificationsButton != null)) {
				this.NotificationsButton.Interactable = false;
				ClientController.Instance.SetIsSignedUpForMobileNotifications (
					!ClientController.Instance.PlayerData.IsSignedUpForMobileNotifications,
						(string error) => {

							// Clear notifications if disabling notifications
							if (!ClientController.Instance.PlayerData.IsSignedUpForMobileNotifications) {
								LocalNotificationController.Instance.ClearNotifications ();
							}
							this.UpdateNotificationsButton ();
							this.NotificationsButton.Interactable = true;
				    });
			}
		}

		private Coroutine		scrollPageCoroutine;

		/// <summary>
		/// Waits a frame so setupMiddlePanels' layout sizes apply, then jumps without animation; a
		/// page that is not active is ignored.
		/// </summary>
		private IEnumerator doScrollToPage (string page)
		{
			// Wait a frame
			yield return null;

			int	index = this.getPageIndex (page);
			if (index >= 0) {
				this.MiddlePanelScroll.horizontalNormalizedPosition = this.getScrollTarget (index);
				this.updateTabs ();
			}
		}

		private void verifySetCompletionProportion (PlayerProfilePanelCollectionRarityProgress	collectionProgress,
			float proportionComplete, int verifyId) {
			if (collectionProgress != null) {
				collectionProgress.ProportionComplete = proportionComplete;
			}
			else
				XDebug.LogWarning ("collectionProgress is null. VerifyID: {0}", verifyId);
		}

		/// <summary>
		/// Shows the latest season's current rank only if that season is the current or previous
		/// one; otherwise, or when the season data is null, it shows "unranked".
		/// </summary>
		private string getCurrentRank (out Color color) {
			color = Color.clear;
			string	value = Localization.Get("unranked");
			if ((null != this.profile) && (null != this.profile.Ranking)) {
				int seasonIndex;
				DBID rankXSeasonId;
				int currentRP, highestRP;
				this.profile.Ranking.GetLatestInfo(out seasonIndex, out rankXSeasonId, out currentRP, out highestRP);
				if(seasonIndex == WorldDatabase.Instance.GetCurrentOrPrevSeasonData()?.Index){
					value	= Ranking.GetLongRankCode (currentRP);
					color = Ranking.GetRankColor(Ranking.GetRankTierFromRP(currentRP));
				}
			}
			return value;
		}

		/// <summary>
		/// Takes the maximum HighestRP across all seasons; for example nodes with 1200 and 1850
		/// give 1850, and starting from 0 keeps the result non-negative.
		/// </summary>
		private string getHighestRank (out Color color) {
			color = Color.clear;
			string	value = Localization.Get("unranked");
		    if ((null != this.profile.Ranking) && (null != this.profile.Ranking.Data) &&
		    	(0 < this.profile.Ranking.Data.Count)) {
				int highestRP = 0;
		    	foreach (Ranking.Node node in this.profile.Ranking.Data) {
					highestRP = Math.Max (highestRP, node.HighestRP);
				}
				value = Ranking.GetLongRankCode (highestRP);
				color = Ranking.GetRankColor(Ranking.GetRankTierFromRP(highestRP));
			}
		    return value;
		}


		/// <summary>
		/// Wins of the first ranking node whose season matches the current or previous season,
		/// otherwise 0.
		/// </summary>
		private int getCurrentSeasonWins () {
			int value = 0;
		    if ((null != this.profile.Ranking) && (null != this.profile.Ranking.Data) &&
		    	(0 < this.profile.Ranking.Data.Count)) {
		    	foreach (Ranking.Node node in this.profile.Ranking.Data) {
					if (node.Season == WorldDatabase.Instance.GetCurrentOrPrevSeasonData()?.Index) {
						value = node.W;
						break;
					}
				}
			}
			return value;
		}


		/// <summary>
		/// Sums wins across all seasons; for example 12 and 30 give 42.
		/// </summary>
		private int getLadderWins () {
			int value = 0;
		    if ((null != this.profile.Ranking) && (null != this.profile.Ranking.Data) &&
		    	(0 < this.profile.Ranking.Data.Count)) {
				foreach (Ranking.Node node in this.profile.Ranking.Data) {
					value += node.W;
				}
			}
			return value;
		}


		/// <summary>
		/// MMR, or 0 without ranking data; non-developers see negative values raised to 0.
		/// </summary>
		private int getRenown() {
			int		value = profile.Ranking?.MMR ?? 0;
			if (!ClientController.Instance.IsDeveloper) {
				value = XMath.Max (0, value);
			}
			return value;
		}


		/// <summary>
		/// Falls back to a fixed card id when no favorite is set or it is not in the database, and
		/// returns an empty string if even that is missing.
		/// </summary>
		private string getFavoriteCard () {
			CardData	card = null;
			if (this.profile.FavoriteCard != GUID.Invalid) {
				card = CardDatabase.Instance.GetCardData (this.profile.FavoriteCard, "");
			}
			if (card == null) {
				card = CardDatabase.Instance.GetCardData (new GUID (71156249580506694ul), "");
			}
			if (!XDebug.Verify(card != null)) {
				return "";
			}
			return Localization.Get (card.name);
		}


		/// <summary>
		/// A creation time of 0 means unknown and shows nothing; otherwise the millisecond
		/// timestamp is shown as a local short date ("d").
		/// </summary>
		private string getCreation () {
			long createTimeMilliseconds = (null != profile) ? profile.Creation : 0;
			if (createTimeMilliseconds == 0)
				return "";
			
			var creationDate = XTime.TimestampMillisecondsToDateTime(createTimeMilliseconds);
			return creationDate.ToLocalTime().ToString("d");
		}


		private string getTotalTimePlayed() {
			// Milliseconds are cut to whole minutes before converting to hours; for example
			// 5,430,000 ms gives 90 minutes and 1.5 hours.
			var timePlayedInMinutes = (long)(this.profile != null ? this.profile.TotalTimePlayed : 0) / (1000 * 60);
			double timePlayedInHours = XMath.Max(0, (double)timePlayedInMinutes / 60);
			return Localization.GetFormatted("TimePlayedHours", timePlayedInHours);
		}


		/// <summary>
		/// Returns the value that was set, so callers can fill the component only when it became
		/// visible.
		/// </summary>
		private bool verifySetActive (MonoBehaviour component, bool value, int verifyId) {
			if (component != null) {
				component.gameObject.SetActive (value);
				return value;
			}

			XDebug.LogWarning ("Component is null. VerifyID: {0}", verifyId);
			return false;
		}

		private void verifySetText (Text textUi, string text, int verifyId) {
			if (textUi != null) {
				textUi.gameObject.SetActive (true);
				textUi.text = text;
			}
			else
				XDebug.LogWarning ("Text element is null. VerifyID: {0}", verifyId);
		}

		private void verifySetTextColor (Text textUi, Color color, int verifyId)
		{
			if (textUi != null) {
				textUi.color = color;
			}
			else
				XDebug.LogWarning ("Text element is null. VerifyID: {0}", verifyId);
		}

		/// <summary>
		/// The OK handler validates with the chat filter and shows every issue on separate lines;
		/// only a SuccessMessage updates the name field, and only locally.
		/// </summary>
		private void onEditNameButtonClicked ()
		{
			if (!XDebug.Verify(this.IsMe)) {
				return;
			}

			TextInputDialogConfig	config = new TextInputDialogConfig () {
				Prompt = Localization.Get ("InputPlayerName"),
				InputInitialValue = this.profile.Name,
				InputCharacterLimit = 15,
				InputCharValidate = this.playerNameValidateChar
			};
			config.ButtonConfigs.Add (new ButtonConfig () {ButtonText = Localization.Get ("OK"), 						
					OnClick = () => {
						string playerName = TextInputDialog.Instance.Input.Instance.text;

						var invalidNameIssues = AccountDataShared.ValidatePlayerName(ClientController.Instance.ChatFilter, playerName);
						var localizedValidationMessages = new List<string>();
						foreach (string issue in invalidNameIssues) {
							localizedValidationMessages.Add(Localization.Get(issue));
						}
						if(localizedValidationMessages.Count > 0) {
							GameDialog.ShowOk(string.Join("\n", localizedValidationMessages.ToArray()));
						} else {
							TextInputDialog.Hide (config.Token);
							int	changingNameToken = GameDialog.Show (Localization.Get ("ChangingName"), 0);
							ClientController.Instance.ChangePlayerName (playerName, (NetMessage untypedResponse) => {

								GameDialog.Hide (changingNameToken);

								if (untypedResponse is SuccessMessage) {
									this.NameField.text = playerName;

								} else if (untypedResponse is ErrorMessage) {

								} else {
									XDebug.LogWarning ("Unhandled response: {0}", untypedResponse);
									GameDialog.ShowOk(Localization.Get ("InternalError"));
								}
							});
						}
					}}
			);
			config.AddCancelButton ();
			TextInputDialog.Show (config);
		}

		/// <summary>
		/// Returning '\0' rejects the typed character; for example 'é' or '~' is dropped because it
		/// is not in the allowed set.
		/// </summary>
		private char playerNameValidateChar (string text, int charIndex, char ch)
		{
			if ("ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789 !@#$%^&*()-_+<>?".IndexOf (ch) < 0)
				return '\0';

			return ch;
		}

		/// <summary>
		/// Only available for one's own profile; opens portrait selection through the main menu.
		/// </summary>
		private void onProfilePortraitButtonClicked ()
		{
			if (!XDebug.Verify(this.IsMe)) {
				return;
			}

            if (MainMenu2.IsInstantiated) {
                MainMenu2.Instance.ShowPanel(EPanel.PortraitSelect);
			}
		}

		private void onLinkToObvaBexButtonClicked ()
		{
			MainMenu2.Instance.ShowPanel (EPanel.LinkRegisterRhinoAccountPanel);
		}

		/// <summary>
		/// The dialog's token is kept so that a cancel or a link confirmation can close it.
		/// </summary>
		private void onLinkToOAuthProviderClicked (OAuthProvider oauthProvider)
		{
			if (!XDebug.Verify(this.IsMe)) {
				return;
			}

			string dialogText = Localization.Get ("OAuthLoginWithBrowser");
			string cancelText = Localization.Get ("Cancel");
			this.LoginWithBrowserDialogToken = GameDialog.Show(dialogText, cancelText, this.onLoginWithBrowserCancel);
		}


		private void onLoginWithBrowserCancel(int dialogToken)
		{
			this.hideLoginWithBrowserDialog ();
		}

		/// <summary>
		/// A failed request leaves no code, which keeps the link buttons disabled; a successful one
		/// stores the code and its UTC receive time.
		/// </summary>
		private void onLinkOAuthBrowserLinkCodeReceived (XResult<string> linkCodeXResult)
		{
			if (linkCodeXResult.IsFaulted) {
				XDebug.LogWarning ("Failed to get oauth link code: {0}", linkCodeXResult.Error);
				LinkCode = null;
			} else {
				LinkCode = linkCodeXResult.Result;
				LinkCodeTime = DateTime.UtcNow;
			}
			this.UpdateLinkedOAuthProviders ();
		}


		private void hideLoginWithBrowserDialog ()
		{
			GameDialog.Hide (this.LoginWithBrowserDialogToken);
			LoginWithBrowserDialogToken = 0;
		}

		/// <summary>
		/// The server reports that the browser link finished; the used code is dropped so the next
		/// own-profile view requests a new one.
		/// </summary>
		private void onAccountLinked (NetMessage untypedMessage)
		{
			if (!XDebug.Verify(untypedMessage is LinkOAuthProviderBrowserLinked_FeCl)) {
				return;
			}

			this.hideLoginWithBrowserDialog ();
			LinkCode = null;
			this.UpdateLinkedOAuthProviders ();
		}


		private void onLoggedInWithGoogleLocally (LoginWithGoogleResult result)
		{
			switch (result.ErrorCode) {
			case LoginWithGoogleResultErrorCode.Success:
				var	cancel = new CancellationTokenSource ();
				if (MainMenu2.IsInstantiated) {
					MainMenu2.Instance.ShowCancelModalPanel (Localization.Get("MainMenu_AccountLinking"), appendDots: true);
					EventHandler<CancelModalPanelClosedEventArgs> onClosed = null;
					onClosed = (object sender, CancelModalPanelClosedEventArgs args) => {
						CancelModalPanel.Instance.Closed -= onClosed;
						cancel.Cancel ();
					};
					CancelModalPanel.Instance.Closed += onClosed;
				}
				var	provider = OAuthProvider.Google;
				ClientController.Instance.LinkOAuth (provider, result.Code, cancel.Token, this.onOAuthLinked);
				break;
			case LoginWithGoogleResultErrorCode.NetworkError:
				GameDialog.ShowOk (Localization.Get ("MainMenu_OAuthLinkError_NetworkError"));
				break;
			case LoginWithGoogleResultErrorCode.Timeout:
				GameDialog.ShowOk (Localization.Get ("MainMenu_OAuthLinkError_Timeout"));
				break;
			case LoginWithGoogleResultErrorCode.SignInCancelled:
				GameDialog.ShowOk (Localization.Get ("MainMenu_OAuthLinkError_Cancelled"));
				break;
			case LoginWithGoogleResultErrorCode.SignInFailed:
				GameDialog.ShowOk (Localization.Get ("MainMenu_OAuthLinkError_SignInFailed"));
				break;
			case LoginWithGoogleResultErrorCode.InternalError:
			case LoginWithGoogleResultErrorCode.CcgInternalError:
				GameDialog.ShowOk (Localization.Get ("InternalError"));
				break;
			default:
				XDebug.LogWarning ("Unhandled login result: {0}", result.ErrorCode);
				GameDialog.ShowOk (Localization.Get ("InternalError"));
				break;
			}
		}

		private void onOAuthLinked (XResult result)
		{
			if (MainMenu2.IsInstantiated) {
				MainMenu2.Instance.PopPanel (EPanel.CancelModalPanel);
			}
			this.UpdateLinkedOAuthProviders ();
			string	dialogText;
			if (result.IsFaulted) {
				dialogText = Localization.Get (result.Error.ErrorMsg);
			} else {
				dialogText = Localization.Get ("MainMenu_AccountLinked");
			}
			GameDialog.ShowOk (dialogText);
		}


		/// <summary>
		/// The panel stays non-interactive until a GameDialog modal state is cleared, which the
		/// handler below watches for.
		/// </summary>
		private void onLogoutButtonClicked () {
			if (!XDebug.Verify(this.IsMe)) {
				return;
			}

			this.Interactable = false;
			ModalStates.Instance.Changed += this.onModalStatesChangedDuringLogoutPanel;
			MainMenu2.Instance.OnClickLogoutButton ();
		}


		private void onModalStatesChangedDuringLogoutPanel (object sender, ModalStateChangedArgs args)
		{
			if ((args.State == ModalState.GameDialog) && (args.Set == false)) {
				this.Interactable = true;
			}
		}


		/// <summary>
		/// Turns on the tab for the nearest page and returns true if it was off; try/finally keeps
		/// ignoreToggle balanced even if setting isOn throws.
		/// </summary>
		private bool updateTabs ()
		{
			bool isChange = false;

			if (XDebug.Verify(this.activeTabs != null)) {
				int	curPage = this.getCurPage();
				if (XDebug.Verify((curPage < this.activeTabs.Count) &&
						(this.activeTabs [curPage] != null))) {
					isChange = !this.activeTabs [curPage].isOn;
					try {
						ignoreToggle++;
						this.activeTabs [curPage].isOn = true;
					} finally {
						ignoreToggle--;
					}
				}
			}

			return isChange;
		}


		/// <summary>
		/// Stops any running animation so it does not fight the user's drag.
		/// </summary>
		public void OnBeginDrag (PointerEventData eventData)
		{
			this.refreshScrollPosition = false;
			this.beginDragTime = Time.time;
			this.beginDragPos = eventData.position;
		}


		/// <summary>
		/// Finds the page whose start, in normalized scroll units, is nearest the current position;
		/// for example three 400 px panels in a 400 px viewport put starts at 0, 0.5 and 1, so
		/// position 0.6 gives page 1.
		/// </summary>
		private int getCurPage ()
		{
			if (XDebug.Verify (this.MiddlePanelScroll && (this.activePanels != null) && (this.activePanels.Count > 0))) {
				// The minimum of 1 avoids dividing by zero when the content is no wider than the
				// viewport.
				float scrollDistance = XMath.Max (1f, this.MiddlePanelScroll.content.rect.width - this.MiddlePanelScroll.viewport.rect.width);

				int indexClosest = -1;
				float distClosest = float.MaxValue;
				float posX = 0f;
				for (int p = 0; p < this.activePanels.Count; p++) {
					float dist = XMath.Abs ((posX / scrollDistance) - this.MiddlePanelScroll.horizontalNormalizedPosition);
					if (dist < distClosest) {
						distClosest = dist;
						indexClosest = p;
					}

					posX += this.activePanels [p].rect.width;
				}

				return XMath.Max (0, indexClosest);
			}

			return 0;
		}


		/// <summary>
		/// Object name of the nearest active page, used as the page key in HistoryNode and panel
		/// parameters.
		/// </summary>
		private string curPageName {
			get {
				int curPage = this.getCurPage();
				if (!XDebug.Verify ((curPage >= 0) && (curPage < this.activePanels.Count))) {
					return null;
				}
				return this.activePanels [curPage].gameObject.name;
			}
		}

		private int getPageIndex (string name)
		{
			if (!XDebug.Verify(this.activePanels != null, "PlayerProfileDetailsPanel: activePanels is null")) {
				return -1;
			}

			for (int i = 0; i < this.activePanels.Count; i++) {
				if (string.Compare (this.activePanels [i].gameObject.name, name) == 0) {
					return i;
				}
			}

			return -1;
		}

		/// <summary>
		/// Same normalization as getCurPage, clamped because a narrow last panel can start beyond
		/// the scrollable distance; in the example above, page 2 gives 800 / 800 = 1.
		/// </summary>
		private float getScrollTarget (int page)
		{
			if (page < 0) {
				return 0f;
			}

			float scrollDistance = XMath.Max (1f, this.MiddlePanelScroll.content.rect.width - this.MiddlePanelScroll.viewport.rect.width);
			float posX = 0f;
			for (int i = 0; i < this.activePanels.Count; i++) {
				if (this.activePanels [i].gameObject.activeSelf) {
					if (i == page) {
						return XMath.Clamp (posX / scrollDistance, 0f, 1f);
					}

					posX += this.activePanels [i].rect.width;
				}
			}
			return 0f;
		}


		/// <summary>
		/// Returns false when the clamp leaves the page unchanged, for example at the first or last
		/// page.
		/// </summary>
		public bool ScrollPage (int delta)
		{
			if (!XDebug.Verify(this.activePanels != null)) {
				return false;
			}

			var	curPage = this.getCurPage ();
			var	newPage = XMath.Clamp (curPage + delta, 0, this.activePanels.Count - 1);
			if (newPage == curPage) {
				return false;
			}

			// Show new page
			this.onClickTab (newPage);
			return true;
		}


		/// <summary>
		/// A quick swipe to the right (positive x) targets the previous page; the duration is the
		/// pixel distance over ScrollSpeed, for example 0.3 to 0.5 over 800 px is 160 px, or 0.32 s
		/// at 500.
		/// </summary>
		public void OnEndDrag (PointerEventData eventData)
		{
			// Start the animation
			this.refreshScrollPosition = true;

			int	backForth = 0;

			if ((Time.time - this.beginDragTime) <= this.FastSwipeTimeThreshold) {
				float swipeDistX = eventData.position.x - this.beginDragPos.x;
				if (XMath.Abs (swipeDistX) >= this.FastSwipeDistanceThreshold) {
					backForth = (swipeDistX > 0f) ? -1 : 1;
				}
			}

			this.scrollSource = this.MiddlePanelScroll.horizontalNormalizedPosition;
			this.scrollTarget = this.getScrollTarget (XMath.Clamp (this.getCurPage () + backForth, 0, this.activePanels.Count - 1));

			float	scrollDistance = XMath.Max (1f, this.MiddlePanelScroll.content.rect.width - this.MiddlePanelScroll.viewport.rect.width);
			float	scrollLength = XMath.Abs(this.scrollTarget - this.scrollSource) * scrollDistance;
			this.scrollBeginTime = Time.time;
			this.scrollEndTime = this.scrollBeginTime + scrollLength / ((this.ScrollSpeed > 0f) ? this.ScrollSpeed : 1000f);
		}

		/// <summary>
		/// Updates the tab highlight live while dragging, with a sound each time the nearest page
		/// changes.
		/// </summary>
		public void OnDrag (PointerEventData eventData)
		{
			if (updateTabs ()) {
				AudioData.Instance.UiPanelTransitionMinor?.Play2D ();
			}
		}


		/// <summary>
		/// Same animation setup as OnEndDrag, aimed at the clamped tab index instead of a swipe
		/// result.
		/// </summary>
		private void onClickTab (int index)
		{
			// Start the animation
			this.refreshScrollPosition = true;

			this.scrollSource = this.MiddlePanelScroll.horizontalNormalizedPosition;
			this.scrollTarget = this.getScrollTarget (XMath.Clamp (index, 0, this.activePanels.Count-1));

			float	scrollDistance = XMath.Max (1f, this.MiddlePanelScroll.content.rect.width - this.MiddlePanelScroll.viewport.rect.width);
			float	scrollLength = XMath.Abs(this.scrollTarget - this.scrollSource) * scrollDistance;
			this.scrollBeginTime = Time.time;
			this.scrollEndTime = this.scrollBeginTime + scrollLength / ((this.ScrollSpeed > 0f) ? this.ScrollSpeed : 1000f);

			AudioData.Instance.UiPanelTransitionMinor?.Play2D ();
		}


		//
		//	Match history
		//

		private bool matchHistoryDirty;
		private bool updateMatchHistoryPosition;

		/// <summary>
		/// Children are unparented before Destroy because Unity defers destruction to the end of
		/// the frame, so childCount would otherwise never fall and the loop would not end.
		/// </summary>
		private void clearMatchHistory ()
		{
			if (XDebug.Verify(this.MatchHistoryScroll != null && this.MatchHistoryScroll.viewport != null && this.MatchHistoryScroll.content != null))
			{
				while (this.MatchHistoryScroll.content.childCount > 0)
				{
					var	child = this.MatchHistoryScroll.content.GetChild (0);
					child.SetParent (null);
					Object.Destroy (child.gameObject);
				}

				float	containerHeight = this.MatchHistoryScroll.viewport.rect.height;
				this.MatchHistoryScroll.content.SetSizeWithCurrentAnchors (RectTransform.Axis.Vertical, containerHeight);
			}

			this.matchHistorySlugs.Clear ();
		}


		/// <summary>
		/// Counter rather than a flag, so nested updateTabs calls still suppress the tab listeners.
		/// </summary>
		private int ignoreToggle;


		/// <summary>
		/// A null message means the data is already on the profile; a server reply is accepted only
		/// for the profile currently displayed.
		/// </summary>
		private void onRetrieveMatchHistory (NetMessage untypedMessage)
		{
			if (untypedMessage != null) {
				GetMatchHistoryMessage_FeCl	getMatchHistoryMessage = untypedMessage as GetMatchHistoryMessage_FeCl;

				if (XDebug.Verify(getMatchHistoryMessage != null)
					&& (getMatchHistoryMessage.Account == this.profile.Id)
					&& (getMatchHistoryMessage.MatchHistory != null )
				)
				{
					this.profile.MatchHistory = getMatchHistoryMessage.MatchHistory;
				}
			}

			if (this.profile.MatchHistory == null)
			{
				clearMatchHistory ();
				return;
			}

			if (
				XDebug.Verify (
					this.MatchHistoryScroll != null && 
					this.MatchHistoryScroll.viewport != null && 
					this.MatchHistoryScroll.content != null && 
					this.MatchHistoryEntryPrefab != null
				) == false
			) {
				return;
			}

			this.MatchHistoryScroll.ScrollHandler = onMatchHistoryScroll;
			// The rows themselves are built on the next Update, which sees the dirty flag and
			// forces a full rebind.
			this.matchHistoryDirty = true;
			this.updateMatchHistoryPosition = true;
		}


		/// <summary>
		/// Measures an existing row; if the content has none, it borrows the first pooled slot or
		/// creates one and adds it to the pool.
		/// </summary>
		private float getMatchHistorySlugHeight ()
		{
			MatchHistoryEntry match = this.MatchHistoryScroll.content.GetComponentInChildren<MatchHistoryEntry>();

			if (match == null) {
				if (XDebug.Verify(this.matchHistorySlugs != null)) {
					if (this.matchHistorySlugs.Count == 0) {
						match = Instantiate<MatchHistoryEntry>(this.MatchHistoryEntryPrefab, this.MatchHistoryScroll.content);
						this.matchHistorySlugs.Add(match);
					} else {
						match = this.matchHistorySlugs[0];
					}
				} else {
					return 0f;
				}
			}

			if (!XDebug.Verify(match != null)) {
				return 0f;
			}

			RectTransform	rt = match.GetComponent<RectTransform>();
			if (!XDebug.Verify(rt != null)) {
				return 0f;
			}

			return rt.rect.height;
		}


		private void onMatchHistoryScroll (Vector2 value)
		{
			this.refreshMatchHistoryScroll (false);
		}

		/// <summary>
		/// Virtualized list: only rows near the viewport are bound to pooled slots, with one spare
		/// row above and two below the visible range.
		/// </summary>
		private void refreshMatchHistoryScroll (bool forceRefresh)
		{
			if (!XDebug.Verify(profile != null)) {
				return;
			}

			if (this.profile.MatchHistory == null) {
				return;
			}

			List <MatchEntry> history = this.profile.MatchHistory.GetSortedByTime ();
			int regularCount = ((history != null) ? history.Count : 0);
			if (regularCount <= 0) {
				clearMatchHistory ();
				this.matchHistoryDirty = false;
				return;
			}

			bool restricted = MainMenu2.IsInstantiated;
			float scrollY = this.MatchHistoryScroll.content.anchoredPosition.y;
			float	scrollBottom = scrollY + this.MatchHistoryScroll.viewport.rect.height;

			float slugHeight = this.getMatchHistorySlugHeight();
			float slugSpacing = slugHeight + this.MatchHistorySpacing;
			// Example: a row height of 80 with spacing 10 gives 90; with top padding 10 and
			// scrollY 900, (890 / 90) is 9 minus 1, so the first index is 8.
			int firstVisibleIndex = XMath.Clamp (
				(int)((scrollY - this.MatchHistoryPadding.top)/slugSpacing) - 1, 
				0, regularCount - 1);
			// Continuing the example, a 600 px viewport with bottom padding 10 gives (1510 / 90)
			// 16 plus 2, so the last index is 18, each clamped to the last entry.
			int lastVisibleIndex = XMath.Clamp (
				(int)((scrollBottom + this.MatchHistoryPadding.bottom)/slugSpacing) + 2, 
				0, regularCount - 1);

			int	match = 0;

			float	bottomPadding = this.MatchHistoryPadding.bottom;

			float	viewportHeight = this.MatchHistoryScroll.viewport.rect.height;
			float	totalHeight = this.MatchHistoryPadding.top + this.MatchHistoryPadding.bottom +
										history.Count * (this.getMatchHistorySlugHeight() + this.MatchHistorySpacing);
			// Short lists get extra bottom padding so the content fills the viewport and the rows
			// stay at the top.
			if (totalHeight < viewportHeight) {
				bottomPadding += viewportHeight - totalHeight;
			}
			totalHeight = XMath.Max (viewportHeight, totalHeight);
			if (!XMath.Approximately (this.MatchHistoryScroll.content.sizeDelta.y, totalHeight)) {
				this.MatchHistoryScroll.content.SetSizeWithCurrentAnchors (RectTransform.Axis.Vertical, totalHeight);
			}

			for (int entry = firstVisibleIndex; entry <= lastVisibleIndex; entry++, match++)
			{
				if (match < this.matchHistorySlugs.Count)
				{
					MatchHistoryEntry	slug = this.matchHistorySlugs [match];

					if (!slug.gameObject.activeSelf) {
						slug.gameObject.SetActive (true);
					}

					// Rebinds only when the slot now shows a different entry or a full refresh is
					// forced.
					if ((slug.Index != entry) | forceRefresh) {
						slug.SetData (this, entry, this.profile.Id, history[entry], restricted);
					}

					// Entry 0 gets the largest y; for example 3 entries, spacing 90 and padding 10
					// give entry 0 at 235 and entry 2 at 55.
					setAnchoredPosition (slug.transform, bottomPadding + (regularCount - entry - 0.5f) * slugSpacing);
				} else {
					MatchHistoryEntry	slug = Instantiate<MatchHistoryEntry> (this.MatchHistoryEntryPrefab, this.MatchHistoryScroll.content);
					if (!slug.gameObject.activeSelf) {
						slug.gameObject.SetActive (true);
					}

					if ((slug.Index != entry) | forceRefresh) {
						slug.SetData (this, entry, this.profile.Id, history[entry], restricted);
					}
		
					setAnchoredPosition (slug.transform, bottomPadding + (regularCount - entry - 0.5f) * slugSpacing);

					this.matchHistorySlugs.Add (slug);
				}
			}

			// Leftover slots are hidden, not destroyed, so later scrolling can reuse them.
			for (; match < this.matchHistorySlugs.Count; match++) {
				MatchHistoryEntry slug = this.matchHistorySlugs [match];
				if (slug.gameObject.activeSelf) {
					slug.gameObject.SetActive (false);
				}
			}

			this.matchHistoryDirty = false;

			// The requested scroll position is applied only on the first refresh after new data,
			// so it does not override later user scrolling.
			if (this.updateMatchHistoryPosition) {
				this.MatchHistoryScroll.verticalNormalizedPosition = XMath.Clamp (this.targetMatchHistoryScrollPos, 0f, 1f);
				this.updateMatchHistoryPosition = false;
			}
		}

		static private void setAnchoredPosition (Transform transform, float y)
		{
			RectTransform	rt = transform.GetComponent <RectTransform> ();
			if (XDebug.Verify(rt != null)) {
				rt.anchoredPosition = new Vector2 (0f, y);
			}
		}


		//
		//	PlayerEntry Interactions
		//

		public void OnPointerEnter (MatchHistoryEntry matchHistoryEntry, PointerEventData eventData)
		{
			this.selectedMatchHistoryId = matchHistoryEntry.GameId;
		}


		/// <summary>
		/// Clears only when the row left is still the selected one, so entering the next row before
		/// leaving the old keeps the new selection.
		/// </summary>
		public void OnPointerExit (MatchHistoryEntry matchHistoryEntry, PointerEventData eventData)
		{
			if (this.selectedMatchHistoryId == matchHistoryEntry.GameId) {
				this.selectedMatchHistoryId = DBID.Invalid;
			}
		}

		/// <summary>
		/// The current profile is pushed first, then the stack is searched for the target; a match
		/// younger than RefreshTime is reused and stays in the stack, otherwise the main menu
		/// re-shows the panel for the entry.
		/// </summary>
		public void BrowsePlayerProfile (PlayerEntryContext playerEntry)
		{
			if (!XDebug.Verify(playerEntry != null)) {
				return;
			}

			if (this.profile.Id == playerEntry.Id) {
				return;
			}

			string page = this.curPageName;
			history.Add (new HistoryNode (this.profile, page, this.MatchHistoryScroll.verticalNormalizedPosition));

			int	index = history.FindIndex((HistoryNode ii) => { return ii.Profile.Id == playerEntry.Id; } );
			if ((index >= 0) && (XTime.Milliseconds - history [index].Profile.Time < RefreshTime)) {
				this.UpdateProfileData (history [index].Profile, page, history [index].ScrollPos);
			} else {
				if (MainMenu2.IsInstantiated) {
					MainMenu2.Instance.ShowPanel (this.panel, false,
						new ShowPlayerProfileParams (playerEntry, page, false));
				}
			}
		}


		/// <summary>
		/// With no history the panel's modal state is cleared; otherwise the last node is popped
		/// and reused if fetched under 90 s ago, for example 60,000 ms is below RefreshTime.
		/// </summary>
		private void onBackButtonClicked ()
		{
			if (history.Count == 0) {
				ModalStates.Instance.Clear (this.modalState, instance);
			} else {
				HistoryNode node = history [history.Count - 1];
				history.RemoveAt (history.Count - 1);

				if (XTime.Milliseconds - node.Profile.Time < RefreshTime) {
					this.UpdateProfileData (node.Profile, node.Page, node.ScrollPos);
				} else {
					if (MainMenu2.IsInstantiated) {
						MainMenu2.Instance.ShowPanel (this.panel, false,
							new ShowPlayerProfileParams (node.Profile.Id, false, 
								node.Page, node.ScrollPos, node.Profile)
						);
					}
				}
			}
		}


		//
		//	Right Click - Context Menu
		//

		public void OnClickMatchHistoryPlayer (PlayerEntryContext playerEntry, RectTransform clickedTransform, PointerEventData data)
		{
			// Watch needs a game id and the main menu; social actions exclude the player themself
			// and mobs; follow appears only when not blocking.
			if (!XDebug.Verify(playerEntry != null &&
				clickedTransform != null && this.ContextMenu != null))
			{
				return;
			}

			DBID	accountId = playerEntry.Id;
			bool	table =
					(playerEntry.GameId != DBID.Invalid && MainMenu2.IsInstantiated);
			bool	detail = true;
			bool	social = (accountId != ClientController.Instance.AccountId) && 
					!playerEntry.IsMob && (ClientController.Instance.Social != null);
			bool	canChallenge = social && 
				ClientSocialManager.Instance.CanChallenge(accountId);
			bool	canBlock = social && !ClientController.Instance.Social.IsBlocking (accountId);
			bool	isBlocked = social && ClientController.Instance.Social.IsBlocking (accountId);
			bool	canFollow = social && canBlock && !ClientController.Instance.Social.IsFollowing (accountId);
			bool	isFollowed = social && ClientController.Instance.Social.IsFollowing (accountId);

			List <MatchEntryContextAndAction>	actions = new List<MatchEntryContextAndAction> ();
			actions.Add (new MatchEntryContextAndAction ("ContextMenu_Watch",   (MatchEntryContext e) => this.onClickContextWatch (e, accountId), table));
			actions.Add (new MatchEntryContextAndAction ("ContextMenu_Profile", this.onClickContextProfile, detail));
			if (canChallenge) {
				// The confirm dialog supplies the social action to perform, which is then sent for
				// the clicked entry.
				actions.Add (new MatchEntryContextAndAction("ContextMenu_Challenge", (MatchEntryContext ctx) => {
					ClientSocialManager.Instance.ConfirmChallenge(accountId, 
						(SocialAction act) => this.onClickContextSocialAction (ctx, act)
					);
				}, true));
			}
			if (canFollow) {
				actions.Add (new MatchEntryContextAndAction ("ContextMenu_Follow",   (MatchEntryContext ctx) => this.onClickContextSocialAction (ctx, SocialAction.Follow),   true));
			}
			if (isFollowed) {
				actions.Add (new MatchEntryContextAndAction ("ContextMenu_Unfollow", (MatchEntryContext ctx) => this.onClickContextSocialAction (ctx, SocialAction.Unfollow), true));
			}
			if (canBlock) {
				actions.Add (new MatchEntryContextAndAction ("ContextMenu_Block",    (MatchEntryContext ctx) => {
					ClientSocialManager.Instance.ConfirmBlock (accountId,
						() => this.onClickContextSocialAction (ctx, SocialAction.Block)
					);
				}, true));
			}
			if (isBlocked) {
				actions.Add (new MatchEntryContextAndAction ("ContextMenu_Unblock",  (MatchEntryContext ctx) => this.onClickContextSocialAction (ctx, SocialAction.Unblock),  true));
			}

			this.ContextMenu.Show (clickedTransform.position, playerEntry, actions);
		}


		private void onClickContextWatch (MatchEntryContext matchEntry, DBID pov)
		{
			this.OnClickContextWatch(matchEntry, pov);
		}
		/// <summary>
		/// Registers a response handler first so its message id can go with the Replay request; a
		/// Replay reply is handed to HandleReplayMessage from the given account's point of view.
		/// </summary>
		public void OnClickContextWatch (MatchEntryContext matchEntry, DBID pov)
		{
			if (!XDebug.Verify(matchEntry != null && matchEntry.GameId != DBID.Invalid)) {
				return;
			}

			if (XDebug.Verify(ClientController.Instance.IsLoggedIn)) {
				var messageId = ClientController.Instance.RegisterMessageHandler (
					(MonoBehaviour)this,
					(NetMessage untypedResponse, ResponseTable.CallbackContext callbackContext) => {

					switch (untypedResponse.EMessage) {
					case EMessage.Error: {
						string errorDesc = (untypedResponse as ErrorMessage)?.Error ?? "Cast error";
						XDebug.Verify (false, "Error={0}", errorDesc);
						break;
					}

					case EMessage.Replay:
						ClientController.Instance.HandleReplayMessage (
							untypedResponse as Replay_FeCl, pov
						);
						break;

					default: {
						XDebug.Verify (false, "Unexpected response");
						break;
					}
					}
				});

				ClientController.Instance.Send (
					new Replay_ClFe (messageId, matchEntry.GameId));
			}
		}


		private void onClickContextProfile (MatchEntryContext entry)
		{
			this.BrowsePlayerProfile (entry as PlayerEntryContext);
		}

		/// <summary>
		/// Sends the action with the entry's own name, id and picture, without looking them up in
		/// the social manager.
		/// </summary>
		private void onClickContextSocialAction (MatchEntryContext entry, SocialAction action)
		{
			if (!XDebug.Verify(!ClientController.Instance.IsStandAlone)) {
				return;
			}
			var	playerEntry = entry as PlayerEntryContext;
			if (!XDebug.Verify(playerEntry != null)) {
				return;
			}
			ClientSocialManager.Instance.PerformSocialAction (action, playerEntry.Name, playerEntry.Id, playerEntry.Pic, DateTime.UtcNow);
		}


		/// <summary>
		/// The level comes from the mob data looked up by the entry's Pic, else from a negative RP
		/// (for example RP -7 gives level 7), else 1; XP is that level's Experience value.
		/// </summary>
		public static PlayerProfileData GenerateMobProfileData (PlayerEntryContext playerEntry)
		{
			if (!XDebug.Verify (playerEntry != null && playerEntry.IsMob)) {
				return null;
			}

			PlayerProfileData	profileData = new PlayerProfileData ();
			profileData.Id = playerEntry.Id;
			profileData.Name = playerEntry.LocalizedName;
			profileData.Pic = playerEntry.Portrait;
			profileData.MobGuid = playerEntry.MobGuid;
			profileData.FavoriteCard = GUID.Invalid;

			int	level = 1;
			MobData			mobData = WorldDatabase.Instance.TryGetMob(playerEntry.Pic);
			if (mobData != null) {
				level = mobData.Level;
			} else if (playerEntry.RP < 0) {
				level = -playerEntry.RP;
			}
			profileData.Level = level;

			int	xp = 0;
			PlayerLevelData	playerLevelData = WorldDatabase.Instance.GetPlayerLevelData (level);
			if (playerLevelData != null) {
				xp = playerLevelData.Experience;
			}
			profileData.XP = xp;
			profileData.Maat = 0;
			profileData.Wins = 0;
			profileData.Ranking = null;
			profileData.Creation = 0;
			profileData.TotalTimePlayed = 0;

			return profileData;
		}


		public static PlayerProfileData GenerateMobProfileData (Player player)
		{
			if (!XDebug.Verify(player != null && player.IsMob && player.SetupData != null)) {
				return null;
			}

			PlayerProfileData	profileData = new PlayerProfileData ();
			// Built from game data only, with the seat's mob id, so IsMe is false and, as a mob's, no server
			// history is requested for it.
			profileData.Id = player.SetupData.id;
			profileData.Name = player.Name;
			profileData.Pic = player.SetupData.portrait;
			profileData.MobGuid = player.SetupData.mobGuid;
			// The seat's level is clamped to the range 1 to MaxPlayerLevel before its XP is looked
			// up.
			profileData.Level = XMath.Clamp (player.SetupData.Level, 1, WorldDatabase.Instance.MaxPlayerLevel);

			int	xp = 0;
			PlayerLevelData	playerLevelData = WorldDatabase.Instance.GetPlayerLevelData (profileData.Level);
			if (playerLevelData != null) {
				xp = playerLevelData.Experience;
			}
			profileData.XP = xp;
			profileData.Maat = 0;
			profileData.Wins = 0;
			profileData.Ranking = null;
			profileData.Creation = 0;
			profileData.TotalTimePlayed = 0;
			profileData.FavoriteCard = GUID.Invalid;

			return profileData;
		}
	}
}
