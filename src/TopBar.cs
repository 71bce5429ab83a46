/*
 * Drives a header bar that shows a title, one navigation button (back or settings), currency
 * counters, a battery indicator and a clock. Each scene calls the static Init. Init activates the
 * bar, wires the nav button and the Escape callback, sets the title, and then either subscribes to
 * the client controller's inventory and property-change events or drops those subscriptions. Each
 * incoming value snaps its counter on first arrival and animates it afterwards. Subscriptions are
 * removed on destroy and whenever the currency panel is hidden, so registration and unregistration
 * must stay matched pairs.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using BrisaTec.Util;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Object = System.Object;

namespace BrisaTec.Ccg
{
	/// <summary>
	/// Object to manage the currency and title information at the top of a scene.
	/// Note: this is an odd combination of hooking itself into the scene and
	/// then allowing the scene to control it... setting it up in main menu and then
	/// leaving it (so that there isn't edge popping of the controls) was the idea...
	/// </summary>
	public class TopBar : SceneSingleton<TopBar>
	{
		#region Data elements
		public RectTransform Background;
		public RectTransform SafeArea;

		/* Control buttons */
		public XButton SettingsButton;
		public XButton BackButton;

		/* Title bar */
		public GameObject TitlePanel;
		public TextMeshProUGUI Title;

		/* Currency panel */
		public AnimatedNumberCounter BoosterCounter;
		public AnimatedNumberCounter EssenceCounter;
		public AnimatedNumberCounter GoldCounter;
		public AnimatedNumberCounter PremiumCounter;

		public GameObject CurrencyPanel;
		public GameObject BoosterIcon;
		public GameObject EssenceIcon;
		public GameObject GoldIcon;
		public GameObject PremiumIcon;
		public GameObject BoostersPanel;
		public GameObject EssencePanel;
		public GameObject GoldPanel;
		public GameObject PremiumPanel;
		
		public GameObject BonusPoolPanel;

		/* Battery indicator */
		public GameObject BatteryIndicator;
		/// <summary>
		/// Set only by initBatteryIndicator, from the device's reported battery state.
		/// </summary>
		private bool showBatteryIndicator;

		public BonusPoolProgressBar BonusPoolProgressBar;

		/* Time display */
		public Text ClockText;

		/* For fading the top bar */
		public LerpToggleBase LerpToggle;

		/* To toggle interactability of the top bar */
		public CanvasGroup CanvasGroup;

		/// <summary>
		/// Predefined height for UI bar
		/// </summary>
		public float DefaultHeight = 38f;
		
		/// <summary>
		/// Toggles input for the whole bar through its CanvasGroup; TryPressBackButton reads this
		/// back through Interactable.
		/// </summary>
		public void SetInteractable(bool value)
		{
			CanvasGroup.interactable = value;
		}

		public bool Interactable => CanvasGroup.interactable;

		/// <summary>
		/// Selects which of BackButton or SettingsButton NavButton resolves to.
		/// </summary>
		private NavButtonType navButtonType;

		/// <summary>
		/// False until the first init; ShowCurrencyPanel uses it to force the first subscribe or
		/// cleanup even when the panel's active state already matches.
		/// </summary>
		private bool initialized; 
		/// <summary>
		/// Replaced on every init and invoked by Update when Escape is pressed.
		/// </summary>
		private System.Action onEscape;

		#endregion

		#region Protected methods
		public void Start()
		{
			// The application initialization call comes before the clock coroutine starts.
			ClientController.ApplicationInitialize();
			StartCoroutine(updateClock());
		}

		/// <summary>
		/// Show the top bar.
		/// </summary>
		public void Show(bool immediate = false)
		{
			if (XDebug.Verify(LerpToggle != null))
			{
				if (immediate)
					LerpToggle.SnapTo(1f);
				else
					LerpToggle.LerpTo(1f);
			}
		}

		/// <summary>
		/// Hide the top bar.
		/// </summary>
		public void Hide(bool immediate = false)
		{
			if (XDebug.Verify(LerpToggle != null))
			{
				if (immediate)
					LerpToggle.SnapTo(0f);
				else
					LerpToggle.LerpTo(0f);
			}
		}
		
		public void Update()
		{
			// Fires only while the application has focus; if no callback was given, the key press
			// does nothing.
			if (Application.isFocused && Input.GetKeyDown(KeyCode.Escape))
			{
				onEscape?.Invoke();
			}	
		}
		
		public override void OnDestroy()
		{
			// Unregisters before the base teardown so the controller stops calling handlers on
			// this destroyed object.
			CleanupHandlers();
			base.OnDestroy();
		}

		private void CleanupHandlers()
		{
			// Skips unregistration entirely when no controller instance exists.
			if (GlobalSingleton<ClientController>.IsInstantiated)
			{
				GlobalSingleton<ClientController>.Instance
					.MessageHandler.Unregister(EMessage.GetInventory, onInventoryRetrieved);

				GlobalSingleton<ClientController>.Instance.UnregisterPropertyChangeHandler(
					Property.Gold, onGoldChanged);

				GlobalSingleton<ClientController>.Instance.UnregisterPropertyChangeHandler(
					Property.Essence, onEssenceChanged);

				GlobalSingleton<ClientController>.Instance.UnregisterPropertyChangeHandler(
					Property.Mythril, onMythrilChanged);

				GlobalSingleton<ClientController>.Instance.UnregisterPropertyChangeHandler(
					Property.PveBonusEarnedToday, onPveBonusChanged);

				GlobalSingleton<ClientController>.Instance.UnregisterPropertyChangeHandler(
					Property.PvpBonusEarnedToday, onPvpBonusChanged);

				GlobalSingleton<ClientController>.Instance.UnregisterPropertyChangeHandler(
					Property.PersistentBonus, onPersistentBonusChanged);
			}
		}
		
		/// <summary>
		/// Initialize the top bar for a scene.	
		/// </summary>
		public static void Init(string titleKey, bool showCurrencyPanel,  NavButtonType navButtonType, 
			UnityEngine.Events.UnityAction onNavButtonClick, System.Action onEscape)
		{
			// These static entry points verify the singleton exists and otherwise do nothing.
			if (XDebug.Verify(IsInstantiated))
			{
				Instance.init(titleKey, showCurrencyPanel, navButtonType, onNavButtonClick, onEscape);
			}
		}

		public static void SetNavButton(NavButtonType navButtonType, UnityEngine.Events.UnityAction onNavButtonClick)
		{
			if (XDebug.Verify(IsInstantiated))
			{
				Instance.setNavButton(navButtonType, onNavButtonClick);
			}
		}
		
		public static void SetNavButtonInteractable(bool value)
		{
			if (XDebug.Verify(IsInstantiated))
			{
				Instance.setNavButtonInteractable(value);
			}
		}
		
		public bool TryPressBackButton()
		{
			// Succeeds only when the bar is interactable and the back button is the active nav
			// button. The simulated click with null event data runs the action installed by
			// setNavButton.
			if (Interactable && navButtonType == NavButtonType.Back && BackButton != null)
			{
				BackButton.OnPointerClick(null);
				return true;
			} 
			
			return false;
		}
		
		public static void InvokeNavButton()
		{
			if (XDebug.Verify(IsInstantiated))
			{
				// Clicks whichever button NavButton resolves to, without checking interactability.
				Instance.NavButton.OnPointerClick(null);
			}	
		}

		private void openStore()
		{
			// If the store is allowed and the main menu is already loaded, the store opens in
			// place; otherwise the main menu is queued with its Store target and loaded.
			if (MainMenu2.StoreMenuValidateEnabled())
			{
				if (MainMenu2.IsInstantiated)
				{
					MainMenu2.Instance.StoreMenuClick();
				}
				else
				{
					GlobalSingleton<ClientController>.Instance.PushScene("MainMenu2", "Store");
					GlobalSingleton<ClientController>.Instance.LoadLastScene();
				}
			}
		}

		public void OnClickBonusPool()
		{
			if(!GlobalSingleton<ClientController>.IsInstantiated)
				return;

			// The last rewards refresh is found from server time, converted to local time and
			// shown as "h:mm tt" alongside the daily PvE and PvP bonus amounts.
			var utcNow = GlobalSingleton<ClientController>.Instance.ServerTimeUtc;
			var refreshTimeUtc = GlobalSingleton<ClientController>.Instance
				.GameSettings.GetLastRewardsRefreshTime(utcNow);
			var local = refreshTimeUtc.ToLocalTime();
			
			var msg = Localization.GetFormatted("Hint_BonusPoolDetail",
				local.ToString("h:mm tt"),
				GlobalSingleton<ClientController>.Instance.GameSettings.PveBonusPerDay,
				GlobalSingleton<ClientController>.Instance.GameSettings.PvpBonusPerDay);

			GameDialog.ShowOk(msg, null);
		}
		
		public void OnClickPacks()
		{
			// Pack opening is reached only with a non-empty inventory while not already in that
			// scene. With no inventory, an empty one, or when already in pack opening, the click
			// goes to the store instead.
			if (GlobalSingleton<ClientController>.Instance.HasInventory
				&& GlobalSingleton<ClientController>.Instance.Inventory.Count > 0
				&& !GlobalSingleton<ClientController>.Instance.IsCurrentScene("PackOpening"))
			{
				if (MainMenu2.PacksMenuValidateEnabled())
				{
					GlobalSingleton<ClientController>.Instance.LoadScene("PackOpening");
				}
			}
			else
			{
				openStore();
			}
		}
		
		public void OnClickEssence()
		{
			// Opens the collection only from scenes other than the collection and deck editor,
			// since it would otherwise reopen what is already shown.
			if (MainMenu2.CardsMenuValidateEnabled()
				&& !GlobalSingleton<ClientController>.Instance.IsCurrentScene("CardCollection")
				&& !GlobalSingleton<ClientController>.Instance.IsCurrentScene("DeckEditor"))
			{
					GlobalSingleton<ClientController>.Instance.ShowCardCollection();
			}
		}
		
		
		public void OnClickGold()
		{
			openStore();
		}
		
		public void OnClickMythril()
		{
			openStore();
		}
		#endregion

		#region Private methods
		private void init(string titleKey, bool showCurrencyPanel, NavButtonType navButtonType, 
			UnityEngine.Events.UnityAction onNavButtonClick, System.Action onEscape)
		{
			// ShowCurrencyPanel runs before initialized is set, so the first call always sees it
			// as false and subscribes or cleans up.
			gameObject.SetActive(true);
			setNavButton(navButtonType, onNavButtonClick);
			setTitle(titleKey);
			ShowCurrencyPanel(showCurrencyPanel);
			initBatteryIndicator();
			initialized = true;
			this.onEscape = onEscape;
		}

		/// <summary>
		/// NavButtonType.Back yields BackButton; every other type yields SettingsButton.
		/// </summary>
		private XButton NavButton => navButtonType == NavButtonType.Back ? BackButton : SettingsButton;

		private void setNavButton(NavButtonType navButtonType, UnityEngine.Events.UnityAction onNavButtonClick)
		{
			if (XDebug.Verify(SettingsButton != null && BackButton != null))
			{
				this.navButtonType = navButtonType;

				// Both actions are cleared first so the hidden button keeps no stale callback from
				// a previous scene.
				SettingsButton.SetClickAction(null);
				BackButton.SetClickAction(null);
				
				BackButton.gameObject.SetActive(navButtonType == NavButtonType.Back);
				SettingsButton.gameObject.SetActive(navButtonType == NavButtonType.Settings);

				// Wraps the caller's action so the UI back sound, when configured, plays before
				// it.
				NavButton.SetClickAction(() =>
				{
					GlobalSingleton<AudioData>.Instance.UiBack?.Play2D();
					onNavButtonClick();
				});
			}
		}

		private void setNavButtonInteractable(bool value)
		{
			NavButton.interactable = value;
		}
		
		private void setTitle(string titleKey)
		{
			if (XDebug.Verify(Title != null))
			{
				// A null key hides the title panel; any other key is localized into the title
				// text.
				if (titleKey == null)
				{
					if (XDebug.Verify(TitlePanel != null))
					{
						TitlePanel.gameObject.SetActive(false);
					}
				}
				else
				{
					Title.text = Localization.Get(titleKey);
					if (TitlePanel != null)
					{
						TitlePanel.SetActive(true);
					}
				}
			}
		}

		public void ShowCurrencyPanel(bool value)
		{
			// Because && binds tighter than ||, this reads as (BoostersPanel exists and its active
			// state differs from value) or not yet initialized. For example,
			// ShowCurrencyPanel(true) after init, with the panel already active, skips
			// re-registration and so adds no duplicate handlers.
			if (BoostersPanel != null && BoostersPanel.gameObject.activeSelf != value || !initialized)
			{
				if (value)
				{
					initCurrencyValues();
				}
				else
				{
					CleanupHandlers();
				}
			}

			SetActiveIfNotNull(CurrencyPanel, value);

			var bonusPoolPanelIsActive = false;
			// The bonus pool panel is always hidden here, and its button is disabled further down
			// for the same reason.
			SetActiveIfNotNull(BonusPoolPanel, bonusPoolPanelIsActive);
			
			SetActiveIfNotNull(BoostersPanel, value);
			SetActiveIfNotNull(EssencePanel, value);
			SetActiveIfNotNull(GoldPanel, value);
			SetActiveIfNotNull(PremiumPanel, value);

			/* 
			 * Set the enabled/disabled state of the different buttons in the top bar based on the currently active scene and other state.
			 */
			var bonusPoolPanelIsEnabled = bonusPoolPanelIsActive;
			var boostersPanelIsEnabled = true;
			var essencePanelIsEnabled = true;
			var goldPanelIsEnabled = true;
			var premiumPanelIsEnabled = true;

			// Currency buttons are disabled while drafting or in a game.
			var disableAll = GlobalSingleton<ClientController>.Instance.IsCurrentScene("Draft") 
			                 || DeckEditorUi.IsInstantiated && DeckEditorUi.Instance.IsDraft
			                 || GameController.IsInstantiated;
			// All four currency buttons are disabled in the Draft scene, in a drafting deck
			// editor, or whenever a GameController exists.
			if (disableAll)
			{
				boostersPanelIsEnabled = false;
				essencePanelIsEnabled = false;
				goldPanelIsEnabled = false;
				premiumPanelIsEnabled = false;
			}

			// Essence is disabled where its click target, the card collection, is already on
			// screen.
			if (GlobalSingleton<ClientController>.Instance.IsCurrentScene("CardCollection") 
				|| GlobalSingleton<ClientController>.Instance.IsCurrentScene("DeckEditor"))
			{
				essencePanelIsEnabled = false;
			}

			SetInteractableIfNotNull(BonusPoolPanel, bonusPoolPanelIsEnabled);
			SetInteractableIfNotNull(BoostersPanel, boostersPanelIsEnabled);
			SetInteractableIfNotNull(EssencePanel, essencePanelIsEnabled);
			SetInteractableIfNotNull(GoldPanel, goldPanelIsEnabled);
			SetInteractableIfNotNull(PremiumPanel, premiumPanelIsEnabled);
		}

		private static void SetInteractableIfNotNull(GameObject gameObject, bool interactable)
		{
			if (gameObject != null)
			{
				// Only the first ProxyButton found among the children is changed; panels without
				// one are left untouched.
				var btn = gameObject.GetComponentInChildren<ProxyButton>();
				if (btn != null)
				{
					ProxyButton.VerifySetButtonInteractable(btn, interactable);
				}
			}
		}
		
		private static void SetActiveIfNotNull(GameObject gameObject, bool isActive)
		{
			if (gameObject != null)
			{
				gameObject.SetActive(isActive);
			}
		}

		/// <summary>
		/// Scane the device to see if battery indicator is available.
		/// </summary>
		private void initBatteryIndicator()
		{
			// Unity reports a battery level of -1 when it is unavailable, so the indicator shows
			// only when both the status and the level are known.
			showBatteryIndicator = SystemInfo.batteryStatus != BatteryStatus.Unknown
			                       && SystemInfo.batteryLevel >= 0.0f;
			
			if (XDebug.Verify(BatteryIndicator != null))
			{
				BatteryIndicator.SetActive(showBatteryIndicator);
			}
		}

		/// <summary>
		/// Initialize the values in the currency panel.
		/// </summary>
		private void initCurrencyValues()
		{
			if (XDebug.Verify(BoosterCounter != null))
			{
				// The handler is registered before the inventory is requested so the response is
				// caught. A cached inventory is applied directly; otherwise the response arrives
				// through the NetMessage overload.
				GlobalSingleton<ClientController>.Instance.MessageHandler.Register(EMessage.GetInventory,
					onInventoryRetrieved);
				if (GlobalSingleton<ClientController>.Instance.HasInventory)
				{
					onInventoryRetrieved(GlobalSingleton<ClientController>.Instance.Inventory);
				}
				else
				{
					GlobalSingleton<ClientController>.Instance.GetInventory(false);
				}
			}

			if (XDebug.Verify(EssenceCounter != null))
			{
				GlobalSingleton<ClientController>.Instance.RegisterPropertyChangeHandler(Property.Essence,
					onEssenceChanged);
			}

			if (XDebug.Verify(GoldCounter != null))
			{
				GlobalSingleton<ClientController>.Instance.RegisterPropertyChangeHandler(Property.Gold, 
					onGoldChanged);
			}

			if (XDebug.Verify(PremiumCounter != null))
			{
				GlobalSingleton<ClientController>.Instance.RegisterPropertyChangeHandler(Property.Mythril, 
					onMythrilChanged);
			}

			if (XDebug.Verify(BonusPoolProgressBar != null))
			{
				GlobalSingleton<ClientController>.Instance.RegisterPropertyChangeHandler(Property.PveBonusEarnedToday, 
					onPveBonusChanged);
				
				GlobalSingleton<ClientController>.Instance.RegisterPropertyChangeHandler(Property.PvpBonusEarnedToday, 
					onPvpBonusChanged);
				
				GlobalSingleton<ClientController>.Instance.RegisterPropertyChangeHandler(Property.PersistentBonus, 
					onPersistentBonusChanged);	
			}
		}

		private void onGoldChanged(Property property, int value)
		{
			if (XDebug.Verify(GoldCounter != null))
			{
				// The first value snaps DisplayValue so the counter does not animate up from its
				// initial value. For example, a first value of 500 shows 500 immediately, and a
				// later 520 only sets the target, so the counter animates from 500 to 520.
				if (!goldInitialized)
				{
					GoldCounter.DisplayValue = value;
					goldInitialized = true;
				}

				GoldCounter.TargetValue = value;
			}
		}

		/// <summary>
		/// These flags are never reset, so each counter snaps only once per TopBar lifetime.
		/// </summary>
		private bool boostersInitialized;
		private bool essenceInitialized;
		private bool goldInitialized;
		private bool premiumInitialized;
		
		private void onEssenceChanged(Property property, int value)
		{
			if (XDebug.Verify(EssenceCounter != null))
			{
				if (!essenceInitialized)
				{
					EssenceCounter.DisplayValue = value;
					essenceInitialized = true;
				}

				EssenceCounter.TargetValue = value;
			}
		}

		private void onMythrilChanged(Property property, int value)
		{
			if (XDebug.Verify(PremiumCounter != null))
			{
				if (!premiumInitialized)
				{
					PremiumCounter.DisplayValue = value;
					premiumInitialized = true;
				}

				PremiumCounter.TargetValue = value;
			}
		}

		private void onInventoryRetrieved(NetMessage untypedMessage)
		{
			// A message of any other type fails verification and is ignored.
			var msg = untypedMessage as InventoryGetResponse_FeCl;
			if(XDebug.Verify(msg != null))
				onInventoryRetrieved(msg.Inventory);
		}

		private void onInventoryRetrieved(Inventory inventory)
		{
			// Responses arriving after the bar has left its scene are ignored.
			if (!this.ExistsInScene())
				return;
			
			if (XDebug.Verify(BoosterCounter != null) 
			    && inventory != null)
			{
				int value = 0;
				// Sums quantities of booster items only. For example, booster stacks of 3 and 2
				// plus a non-booster item give 5.
				foreach (var item in inventory.Items)
				{
					if (Item.IsBooster(item.ItemTypeGuid))
					{
						value += item.Quantity;
					}
				}

				if (!boostersInitialized)
				{
					BoosterCounter.DisplayValue = value;
					boostersInitialized = true;
				}

				BoosterCounter.TargetValue = value;
			}
		}

		private void onPveBonusChanged(Property property, int value)
		{
			if (XDebug.Verify(BonusPoolProgressBar != null))
			{
				// Remaining pool is the daily allowance minus what was earned, floored at zero.
				// For example, an allowance of 100 with 120 earned gives 0, not -20.
				var pve = XMath.Max(GlobalSingleton<ClientController>.Instance.GameSettings.PveBonusPerDay - value, 0);
				BonusPoolProgressBar.PvePool = pve;
			}
		}

		private void onPvpBonusChanged(Property property, int value)
		{
			if (XDebug.Verify(BonusPoolProgressBar != null))
			{
				var pvp = XMath.Max(GlobalSingleton<ClientController>.Instance.GameSettings.PvpBonusPerDay - value, 0);
				BonusPoolProgressBar.PvpPool = pvp;
			}
		}

		private void onPersistentBonusChanged(Property property, int value)
		{
			if (XDebug.Verify(BonusPoolProgressBar != null))
			{
				// The persistent bonus is passed through unchanged.
				BonusPoolProgressBar.PersistentPool = value;
			}
		}

		private IEnumerator updateClock()
		{
			// Without a clock text, the coroutine ends at once.
			if (ClockText != null)
			{
				do
				{
					// update the text
					ClockText.text = XTime.ShortLocalTimeString;

					// wait until top of next minute
					var now = DateTime.Now;
					// Rounds up to the next minute boundary. For example, 10:15:42.300 becomes
					// 10:16:42.300, then 10:16:00.300, then 10:16:00.000, giving a wait of 17.7 s.
					// The realtime wait is unaffected by timeScale.
					var nextTime = now.AddMinutes(1);
					nextTime = nextTime.AddSeconds(-nextTime.Second);
					nextTime = nextTime.AddMilliseconds(-nextTime.Millisecond);
					var delta = nextTime - now;
					yield return new WaitForSecondsRealtime((float)delta.TotalSeconds);
				} while (true);
			}
		}
		#endregion
	}
}
