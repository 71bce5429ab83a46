/*
 * Runs a crafting panel that stands in for a card picked in a deck editor. Init stores the
 * collection, deck, update callback and the card's variant list. Show hides that source card and
 * puts a cached zoomed copy in its place, and updateInfo then sets the make, wild, prestige and
 * unmake buttons, costs and currency counters and starts a half-second polling loop for cost
 * labels and adjusted-cost hints. A button click leads, sometimes through a confirmation dialog,
 * into make or unmake. These lock the panel, record pendingCraftGuid, call ClientController, and
 * on success play an effect whose ContactTime delays updateCardAfterMake or updateCardAfterUnmake,
 * which call updateFn, clear the pending state and refresh. Init must run before Show, and Hide or
 * OnDisable run any post-craft update still owed before cached cards are released.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BrisaTec;
using BrisaTec.Util;
using UnityEngine;
using UnityEngine.UI;

namespace BrisaTec.Ccg {
	/// <summary>
	/// Enabled chooses whether Show fades the panel in or out. OverlapsTooltips adds a toggle
	/// button that swaps between crafting and the card's tooltips.
	/// </summary>
	public class CraftingPanel : XPanel {
		/// <summary>
		/// When true, Show and FadeInOut show CraftingTooltipsButtonPanel, and updateVisualCard
		/// hides the visual card's tooltips while crafting is Enabled.
		/// </summary>
		public bool OverlapsTooltips { get; set; }

		/// <summary>
		/// Read by Show to pick fade-in or fade-out; the two toggle-button handlers flip it
		/// together with InfoPanel.Enabled.
		/// </summary>
		public bool Enabled { get; set; }

		/// <summary>
		/// Set by Init; position needs its Canvas, and updateVisualCard hands it each new visual
		/// card.
		/// </summary>
		public CardInfoPanel InfoPanel { get; set; }

		public ProxyButton MakeEssenceButton;
		public ProxyButton MakeWildButton;
		public ProxyButton PrestigeButton;
		public ProxyButton UnmakeButton;
		public LerpToggleBase LerpToggle;
		public CanvasGroup CanvasGroup;
		public float Spacing;
		public XPanel CraftingTooltipsButtonPanel;
		public ProxyButton CraftingTooltipsToggleButton;
		public AnimatedNumberCounter EssenceNumberCounter;
		public Image EssenceIcon;
		public AnimatedNumberCounter WildCounter;
		public Image WildIcon;
		public Image WildCostIcon;
		public AnimatedNumberCounter MythrilCounter;
		public Image MythrilIcon;
		public Text MakeCost;
		public Text UnmakeCost;
		public Text PrestigeCost;
		public Text WildCost;
		public XButton VariantLeft;
		public XButton VariantRight;
		public GameObject MakeEssencePanel;
		public GameObject MythrilPanel;
		public GameObject WildPanel;
		public Graphic Background;

		/// <summary>
		/// Hint objects, active only while the adjusted cost differs from the base cost and a
		/// countdown is still running.
		/// </summary>
		public MouseOver MakeCostAdjustedMouseOver;
		public MouseOver UnmakeCostAdjustedMouseOver;
		/// <summary>
		/// Rich-text size for the second line built by generateDoubleLineButtonText.
		/// </summary>
		public int DetailTextSize = 20;
		public Color MakeAmountColor = Color.red;
		public Color UnmakeAmountColor = Color.green;

		/// <summary>
		/// Guid of a make or unmake whose delayed follow-up has not run yet; GUID.Invalid when
		/// nothing is pending, which Hide and OnDisable test before flushing.
		/// </summary>
		private GUID pendingCraftGuid = GUID.Invalid;
		/// <summary>
		/// Supplied by Init; called with the crafted guid and true after an unmake, false after a
		/// make.
		/// </summary>
		private Action<GUID, bool> updateFn;
		private Coroutine confirmUnmakeCoroutine;
		/// <summary>
		/// Handles from DoAfterDelay. A non-null handle means a delayed post-craft update is still
		/// owed, and the update methods use it as a run-once guard.
		/// </summary>
		private Coroutine updateCardAfterMakeCoroutine;
		private Coroutine updateCardAfterUnmakeCoroutine;
		/// <summary>
		/// Polling loop handle; stopped before every craft and by Hide, ClearCard and OnDestroy.
		/// </summary>
		private Coroutine updateValuesCoroutine;
		/// <summary>
		/// Gates the Interactable setter and every button's interactable state; cleared by Hide.
		/// </summary>
		private bool visible;
		/// <summary>
		/// True from make or unmake until clearPendingCraft. While set, Hide's fade-out callback
		/// leaves the object active so the craft can finish.
		/// </summary>
		private bool pendingCraft;
		/// <summary>
		/// Until Init runs, updateInfo treats each call as needing the counters snapped rather than
		/// animated.
		/// </summary>
		private bool initialized;
		private int essenceCounterToken;
		/// <summary>
		/// Last card data shown by updateInfo; when a different card arrives, counters jump
		/// straight to their values.
		/// </summary>
		private CardData prevData;
		private const float updateValuesTick = 0.5f;

		/// <summary>
		/// The card that opened the panel; Show deactivates it and Hide reactivates it.
		/// </summary>
		private EditorCard sourceCard;
		/// <summary>
		/// Points at whichever cached copy is on screen: visualCardCache for regular art,
		/// visualCardCacheEx for full art. Both are created lazily and destroyed on Hide.
		/// </summary>
		private EditorCard visualCard;
		private EditorCard visualCardCache;
		private EditorCard visualCardCacheEx;
		/// <summary>
		/// Copied from the database in Init; selectVariant steps through it with wraparound.
		/// </summary>
		private List<GUID> variantList;
		private ICardCollection collection;
		private IDeck deck;

		/// <summary>
		/// Wires the arrow buttons to step one variant back or forward.
		/// </summary>
		protected override void Awake ()
		{
			if (XDebug.Verify(VariantLeft != null)) {
				VariantLeft.SetClickAction(() => {
					selectVariant(-1);
				});
			}

			if (XDebug.Verify(VariantRight != null)) {
				VariantRight.SetClickAction(() => {
					selectVariant(1);
				});
			}
		}

		protected override void Start ()
		{
			base.Start ();

			// Overwrites any inspector value with the component on this object; the Interactable
			// property reads it directly.
			XDebug.Verify((CanvasGroup = GetComponent<CanvasGroup>()) != null);
		}

		protected override void OnDisable ()
		{
			// Runs whichever post-craft update is owed. Each returns at once unless its own
			// delayed handle is set, so only the started one takes effect and the pending state is
			// settled before the object goes inactive.
			if (pendingCraftGuid.IsValid) {
				updateCardAfterMake(pendingCraftGuid);
				updateCardAfterUnmake(pendingCraftGuid);
			}

			if (TopBar.Instance != null) {
				TopBar.Instance.EssenceCounter.ReenableAnimation(ref essenceCounterToken);
			}
		}

		/// <summary>
		/// Stops polling and forgets the source card. The check expects the source card to be
		/// active again, as Hide leaves it.
		/// </summary>
		public void ClearCard()
		{
			MonoBehaviourUtil.SafeStopCoroutine(this, ref updateValuesCoroutine);

			XDebug.Verify(sourceCard == null || sourceCard.gameObject.activeSelf);
			sourceCard = null;
		}

		/// <summary>
		/// Snaps the fade fully off, deactivates the panel and hides the toggle panel at once,
		/// without touching the source or visual cards.
		/// </summary>
		public void Clear()
		{
			if (XDebug.Verify(LerpToggle != null)) {
				LerpToggle.ClearOnLerpComplete();
				LerpToggle.SnapTo(0f);
			}

			gameObject.SetActive(false);

			if (XDebug.Verify(CraftingTooltipsButtonPanel != null)) {
				CraftingTooltipsButtonPanel.Hide(true);
			}
		}

		/// <summary>
		/// Must precede Show, which relies on sourceCard, collection and deck. A null collection or
		/// deck later counts as zero copies.
		/// </summary>
		public void Init(CardInfoPanel infoPanel, EditorCard card, Action<GUID, bool> updateFn, ICardCollection collection, IDeck deck)
		{
			this.collection = collection;
			this.deck = deck;

			InfoPanel = infoPanel;
			sourceCard = card;
			visible = true;

			variantList = new List<GUID>(MTSingleton<CardDatabase>.Instance.GetAllCardVariants(card.Guid));
			this.updateFn = updateFn;
			initialized = true;
		}

		/// <summary>
		/// Places the toggle-button panel at the bottom edge of the source card, converted into
		/// InfoPanel's canvas space.
		/// </summary>
		void position()
		{
			if (!XDebug.Verify(sourceCard != null)) {
				return;
			}
			if (!XDebug.Verify(InfoPanel != null && InfoPanel.Canvas != null)) {
				return;
			}
			
			if (XDebug.Verify(CraftingTooltipsButtonPanel != null)) {
				// Half the collider height, scaled by the card's world Y scale, along the card's
				// rotated down axis. For example, collider height 2 and lossy Y scale 0.5 give an
				// offset of 0.5 units below the card centre.
				var offset = sourceCard.transform.rotation * -Vector3.up * sourceCard.transform.lossyScale.y * sourceCard.Collider.size.y * 0.5f;
				CraftingTooltipsButtonPanel.AnchoredPosition = WorldToCanvasPosition(
					sourceCard.transform.position + offset,
					InfoPanel.Canvas);
			}
		}

		/// <summary>
		/// Swaps the source card for the visual copy first, then fades the panel in or out by
		/// Enabled. The toggle button is relabelled and re-bound to switch to the other mode.
		/// </summary>
		public override void Show(bool immediate = false)
		{
			position();
			if (XDebug.Verify(sourceCard != null)) {
				sourceCard.ShowTooltipCollection(false, false, false);
				sourceCard.SetActive(false);
				updateVisualCard(sourceCard.Guid);
			}

			if (Enabled) {
				visible = true;

				gameObject.SetActive(true);

				updateInfo();

				LerpToggle.ClearOnLerpComplete();
				LerpToggle.IsOn = true;

				if (OverlapsTooltips && XDebug.Verify(CraftingTooltipsButtonPanel != null)) {
					CraftingTooltipsButtonPanel.Show(immediate);
					CraftingTooltipsToggleButton.Text = "Crafting_ShowTooltips";
					ProxyButton.VerifySetButtonClickHandler(CraftingTooltipsToggleButton, onTooltipsButtonClicked);
				}
				else if (CraftingTooltipsButtonPanel.IsActive()) {
					CraftingTooltipsButtonPanel.Hide(immediate);
				}
			}
			else {
				visible = false;

				LerpToggle.ClearOnLerpComplete();
				// Fades out and deactivates the object only once the fade completes.
				LerpToggle.SetIsOnWithComplete(false, (s, a) => gameObject.SetActive(false));

				// Even with crafting off, the toggle panel stays up so the user can switch
				// crafting back on.
				if (OverlapsTooltips) {
					if (XDebug.Verify(CraftingTooltipsButtonPanel != null)) {
						CraftingTooltipsButtonPanel.Show(immediate);
						CraftingTooltipsToggleButton.Text = "Crafting_ShowCrafting";
						ProxyButton.VerifySetButtonClickHandler(CraftingTooltipsToggleButton, onCraftingButtonClicked);
					}
				}
			}
		}

		/// <summary>
		/// Turns crafting on and re-shows InfoPanel with its Enabled flag matched.
		/// </summary>
		void onCraftingButtonClicked()
		{
			if (!Enabled) {
				Enabled = true;
				if (XDebug.Verify(InfoPanel != null)) {
					InfoPanel.Enabled = true;
					InfoPanel.Show(false);
				}
			}
		}

		void onTooltipsButtonClicked()
		{
			// Requires Interactable so the user cannot leave crafting while a craft or dialog has
			// the panel locked.
			if (Enabled && Interactable) {
				Enabled = false;
				if (XDebug.Verify(InfoPanel != null)) {
					InfoPanel.Enabled = false;
					InfoPanel.Show(false);
				}
			}
		}

		/// <summary>
		/// Fades in only when Enabled, but always fades out. The toggle panel follows, shown on
		/// fade-in only when OverlapsTooltips.
		/// </summary>
		public void FadeInOut(bool fadeIn)
		{
			if (Enabled || !fadeIn) {
				if (XDebug.Verify(LerpToggle != null)) {
					LerpToggle.IsOn = fadeIn;
				}
			}
			if (CraftingTooltipsButtonPanel != null) {
				if (fadeIn) {
					if (OverlapsTooltips) {
						CraftingTooltipsButtonPanel.Show(false);
					}
				}
				else {
					CraftingTooltipsButtonPanel.Hide(false);
				}
			}
		}

		/// <summary>
		/// The order matters. Polling stops, any owed post-craft update runs while visualCard and
		/// the cached cards still exist, then the copies are released and the source card returns.
		/// </summary>
		public override void Hide(bool immediate = false)
		{
			MonoBehaviourUtil.SafeStopCoroutine(this, ref updateValuesCoroutine);
			if (pendingCraftGuid.IsValid) {
				updateCardAfterMake(pendingCraftGuid);
				updateCardAfterUnmake(pendingCraftGuid);
			}

			if (visualCard != null) {
				visualCard.ShowTooltipCollection(false, false, false);
				visualCard = null;
			}
			// Passed by ref so the fields can be cleared, and updateVisualCard then builds fresh
			// copies on the next Show.
			MonoBehaviourUtil.SafeDestroyGameObject(ref visualCardCache);
			MonoBehaviourUtil.SafeDestroyGameObject(ref visualCardCacheEx);
			if (sourceCard != null) {
				sourceCard.SetActive(true);
			}

			visible = false;
			// visible is cleared first, so the setter stores false whatever value is given.
			Interactable = false;

			if (XDebug.Verify(LerpToggle != null)) {
				LerpToggle.ClearOnLerpComplete();
				if (immediate) {
					LerpToggle.SnapTo(0f);
					gameObject.SetActive(false);
				} else {
					LerpToggle.SetIsOnWithComplete(false, (s, a) => {
						// A craft still in flight keeps the object alive; clearPendingCraft
						// deactivates it later.
						if (!pendingCraft) {
							gameObject.SetActive(false);
						}
					});
				}
			}

			// Abandons a deck check that may still be waiting on RetrieveAllDecks.
			MonoBehaviourUtil.SafeStopCoroutine(this, ref confirmUnmakeCoroutine);

			if (XDebug.Verify(CraftingTooltipsButtonPanel != null)) {
				if (CraftingTooltipsButtonPanel.IsActive())
				{
					CraftingTooltipsButtonPanel.Hide(immediate);
				}
			}
		}

		protected override void OnDestroy()
		{
			MonoBehaviourUtil.SafeStopCoroutine(this, ref updateValuesCoroutine);

			base.OnDestroy();
		}

		/// <summary>
		/// Ends the pending craft. If Hide already ran and its fade finished, this performs the
		/// deactivation that Hide's callback skipped.
		/// </summary>
		void clearPendingCraft()
		{
			pendingCraft = false;
			pendingCraftGuid = GUID.Invalid;

			if (!visible && LerpToggle.IsLerpComplete) {
				gameObject.SetActive(false);
			}
		}

		/// <summary>
		/// The setter ANDs with visible, so a hidden panel stays locked; for example, setting true
		/// after Hide still stores false.
		/// </summary>
		public override bool Interactable {
			get {
				return CanvasGroup.interactable;
			}
			set {
				CanvasGroup.interactable = visible && value;
			}
		}

		/// <summary>
		/// Returns the base cost from game settings alone and the adjusted cost from the player's
		/// collection, plus the time left on that adjustment. Error reports are dropped.
		/// </summary>
		public static void GetMakeAmounts(CardData carddata, out int makeAmount, out int makeAmountAdjusted, out TimeSpan timeRemainingAdjusted) {
			CardCollection.ErrorReport err;
			makeAmount = CardCollection.GetMakeAmount(ClientController.Instance.GameSettings, carddata, out err);
			makeAmountAdjusted = CardCollection.GetMakeAmountWithUndo(ClientController.Instance.GameSettings, ClientController.Instance.Collection, carddata, out _, out _, out timeRemainingAdjusted);
		}

		public static void GetUnmakeAmounts(CardData carddata, out int unmakeAmount, out int unmakeAmountAdjusted, out TimeSpan timeRemainingAdjusted) {
			CardCollection.ErrorReport err;
			unmakeAmount = CardCollection.GetUnmakeAmount(ClientController.Instance.GameSettings, carddata, out err);
			unmakeAmountAdjusted = CardCollection.GetUnmakeAmountWithUndo(ClientController.Instance.GameSettings, ClientController.Instance.Collection, carddata, out _, out _, out timeRemainingAdjusted);
		}

		/// <summary>
		/// Returns the collection-adjusted cost, which is the figure shown on the button. The error
		/// report and time are discarded.
		/// </summary>
		public static int GetMakeAmount(CardData carddata, out int opindex)
		{
			CardCollection.ErrorReport err;
			TimeSpan _;
			return CardCollection.GetMakeAmountWithUndo(
				ClientController.Instance.GameSettings, ClientController.Instance.Collection, carddata, out opindex, out err, out _);
		}

		public static int GetUnmakeAmount(CardData carddata, out int opindex)
		{
			CardCollection.ErrorReport err;
			TimeSpan _;
			return CardCollection.GetUnmakeAmountWithUndo(
				ClientController.Instance.GameSettings, ClientController.Instance.Collection, carddata, out opindex, out err, out _);
		}

		/// <summary>
		/// A result of zero or less makes updateInfo treat prestige upgrading as unavailable for
		/// the card.
		/// </summary>
		public static int GetPrestigeUpgradeAmount(CardData cardData)
		{
			CardCollection.ErrorReport err;
			return CardCollection.GetPrestigeUpgradeAmount(
				ClientController.Instance.GameSettings,
				cardData,
				out err);
		}

		/// <summary>
		/// Builds Unity rich text. For example, "Make", "-40" and red at size 20 give
		/// "Make\n&lt;size=20&gt;&lt;color=#FF0000&gt;-40&lt;/color&gt;&lt;/size&gt;".
		/// </summary>
		string generateDoubleLineButtonText(string textA, string textB, Color color)
		{
			return String.Format("{0}\n<size={1}><color=#{2}>{3}</color></size>",
				textA, DetailTextSize, ColorUtility.ToHtmlStringRGB(color), textB);
		}

		/// <summary>
		/// Recomputes ownership flags, button availability, costs, counters and background for the
		/// visual card, then restarts polling. Does nothing without a visual card.
		/// </summary>
		void updateInfo()
		{
			var cardData = visualCard != null ? visualCard.CardData : null;

			if (!XDebug.Verify(cardData != null)) {
				return;
			}

			var ownedAmt = (uint)(collection?.GetCardCount(cardData.guid) ?? 0);
			var deckAmt = (uint)(deck?.GetCardCount(cardData.guid) ?? 0);

			visualCard.IsOwned = ownedAmt != 0;
			visualCard.AllowGallery = ownedAmt != 0;
			// Phantom marks a deck using more copies than are owned, for example two in the deck
			// with one owned.
			visualCard.Phantom = deckAmt > ownedAmt;
			visualCard.SetupCount(ownedAmt);
			visualCard.SetupGalleryButton();

			// Computed before prevData is updated. It stays true on the first pass and whenever
			// the card changes.
			var needsTimeUpdate = !initialized || cardData != prevData;
			prevData = cardData;

			// Locked while a craft is pending, otherwise unlocked subject to visible.
			Interactable = !pendingCraft;

			var cardIsWild = cardData.type == CardType.Wild;
			int makeAmt, makeAmtOpIndex;
			int unmakeAmt, unmakeAmtOpIndex;

			makeAmt = GetMakeAmount(cardData, out makeAmtOpIndex);
			unmakeAmt = GetUnmakeAmount(cardData, out unmakeAmtOpIndex);

			// Wild cards are exempt from the cap. For example, with a cap of 2 for the rarity and
			// 2 owned, both make buttons are disabled.
			bool reachedMaxPossibleCards = !cardIsWild && ownedAmt >= GameDatabase.GetMaxCountInDeckByRarity(cardData.rarity);

			bool canAffordEssenceMake = (ClientController.Instance.Essence >= makeAmt);

			// The wild icon always comes from the Core set, chosen by rarity and burn.
			var wildIcon = GameDatabase.Instance.GetWildCardIcon(CardSet.Core, cardData.rarity, cardData.burn);
			if (XDebug.Verify(wildIcon != null)) {
				if (XDebug.Verify(WildIcon != null)) {
					WildIcon.sprite = wildIcon;
				}
				if (XDebug.Verify(WildCostIcon != null)) {
					WildCostIcon.sprite = wildIcon;
				}
			}

			uint applicableWildsAmt = ClientController.Instance.GetApplicableWildCardCount(cardData);
			// Wild cards and vanity cards cannot be made with a wild.
			bool canUseWild = !cardIsWild && !cardData.IsVanity;
			bool canAffordWildMake = canUseWild && applicableWildsAmt != 0;

			//Mythril
			var prestigeCardGuid = MTSingleton<CardDatabase>.Instance.GetCardDataVariant(cardData.guid, vanity: true);
			int prestigeUpgradeCost = GetPrestigeUpgradeAmount( MTSingleton<CardDatabase>.Instance.GetCardData(prestigeCardGuid) );
			uint ownedBaseLevelAmount = ClientController.Instance.Collection.GetCardCount(MTSingleton<CardDatabase>.Instance.GetBaseCard(cardData.guid));
			uint ownedPrestigeLevelAmount = ClientController.Instance.Collection.GetCardCount(prestigeCardGuid);
			bool reachedMaxPossiblePrestigeCards = ownedPrestigeLevelAmount >= GameDatabase.GetMaxCountInDeckByRarity(cardData.rarity);
			bool canUsePrestigeUpgrade = prestigeUpgradeCost > 0 && !cardData.IsVanity;
			// Needs a positive cost, a non-vanity card, enough Mythril and at least one base copy.
			// For example, cost 100 with 150 Mythril and one base copy owned is affordable.
			bool canAffordPrestigeUpgrade = canUsePrestigeUpgrade && ClientController.Instance.Mythril >= prestigeUpgradeCost && ownedBaseLevelAmount != 0;

			//Essence Make
			if (XDebug.Verify(MakeEssencePanel != null)){
				MonoBehaviourUtil.SetGameObjectActive(MakeEssencePanel, !cardIsWild);
			}
			if (XDebug.Verify(MakeEssenceButton != null)) {
				// Handlers are re-bound on every refresh, so they capture the current card's guid.
				ProxyButton.VerifySetButtonClickHandler(MakeEssenceButton, () => confirmMakeUseEssence(cardData.guid));
				MakeEssenceButton.Text = Localization.Get("Crafting_Make");
				MakeEssenceButton.Instance.Interactable = visible && !reachedMaxPossibleCards && canAffordEssenceMake;

				UITextUtility.VerifySetText(MakeCost, String.Format("-{0}", makeAmt));
				UITextUtility.VerifySetTextColor(MakeCost, MakeAmountColor);
			}

			//Wild Make
			if (XDebug.Verify(WildPanel != null)){
				MonoBehaviourUtil.SetGameObjectActive(WildPanel, canUseWild);
			}
			if (XDebug.Verify(MakeWildButton != null)) {
				ProxyButton.VerifySetButtonClickHandler(MakeWildButton, () => confirmMakeUseWild(cardData.guid));
				MakeWildButton.Text = Localization.Get("Crafting_Make");
				MakeWildButton.Instance.Interactable = visible && !reachedMaxPossibleCards && canAffordWildMake;

				// A wild make always costs exactly one wild card.
				UITextUtility.VerifySetText(WildCost, "-1");
				UITextUtility.VerifySetTextColor(WildCost, MakeAmountColor);
			}

			//Mythril Prestige
			if (XDebug.Verify(MythrilPanel != null)){
				MonoBehaviourUtil.SetGameObjectActive(MythrilPanel, canUsePrestigeUpgrade);
			}
			if (XDebug.Verify(PrestigeButton != null)) {
				ProxyButton.VerifySetButtonClickHandler(PrestigeButton, () => confirmMakePrestigeUpgrade(prestigeCardGuid));
				PrestigeButton.Text = Localization.Get("Crafting_Prestige");
				PrestigeButton.Instance.Interactable = visible && !reachedMaxPossiblePrestigeCards && canAffordPrestigeUpgrade;

				UITextUtility.VerifySetText(PrestigeCost, String.Format("-{0}", prestigeUpgradeCost));
				UITextUtility.VerifySetTextColor(PrestigeCost, MakeAmountColor);
			}

			//Unmake
			if (XDebug.Verify(UnmakeButton != null)) {
				// Unmake needs level 1 or higher and at least one owned copy. There is no currency
				// check because unmaking adds essence.
				bool meetsLevelRequirement = ClientController.Instance.PlayerLevel >= 1 && ownedAmt != 0;
				UnmakeButton.Instance.Interactable = visible && meetsLevelRequirement;
				// The lambda reads visualCard when clicked, not when bound.
				ProxyButton.VerifySetButtonClickHandler(UnmakeButton, () => confirmUnmake(visualCard));
				UnmakeButton.Text = Localization.Get("Crafting_Unmake");

				UITextUtility.VerifySetText(UnmakeCost, String.Format("+{0}", unmakeAmt));
				UITextUtility.VerifySetTextColor(UnmakeCost, UnmakeAmountColor);
			}

			//Currency Counters
			if (XDebug.Verify(EssenceNumberCounter != null)) {
				var essence = ClientController.Instance.Essence;
				EssenceNumberCounter.TargetValue = essence;
				if (needsTimeUpdate) {
					EssenceNumberCounter.DisplayValue = essence;
				}
			}
			if (XDebug.Verify(WildCounter != null)) {
				WildCounter.TargetValue = (int)applicableWildsAmt;
				if (needsTimeUpdate) {
					WildCounter.DisplayValue = (int)applicableWildsAmt;
				}
			}
			if (XDebug.Verify(MythrilCounter != null)){
				var mythril = ClientController.Instance.Mythril;
				MythrilCounter.TargetValue = mythril;
				if (needsTimeUpdate) {
					MythrilCounter.DisplayValue = mythril;
				}
			}


			// Background material is indexed by burn, and the check also keeps the index inside
			// the array.
			if (XDebug.Verify(Background != null && GameDatabase.UiData.FactionTooltipMaterial != null && (int)cardData.burn < GameDatabase.UiData.FactionTooltipMaterial.Length)) {
				Background.material = GameDatabase.UiData.FactionTooltipMaterial[(int)cardData.burn];
			}

			// Uses the same handle that make, unmake, Hide and ClearCard stop.
			MonoBehaviourUtil.SafeStartSingleCoroutine(this, ref updateValuesCoroutine, updateButtonValuesCoroutine(cardData));
		}

		/// <summary>
		/// Every updateValuesTick seconds, refreshes cost labels on buttons that are already
		/// interactable and updates both adjusted-cost hints. It never changes which buttons are
		/// interactable.
		/// </summary>
		IEnumerator updateButtonValuesCoroutine(CardData cardData)
		{
			while (true) {
				// Ends once the panel is inactive in the hierarchy, so a hidden panel stops
				// polling.
				if (this.gameObject == null || !this.gameObject.activeInHierarchy) {
					yield break;
				}

				if (!pendingCraft && Interactable && cardData != null) {
					//Essence Make
					if (XDebug.Verify(MakeEssenceButton != null) && MakeEssenceButton.Instance.Interactable) {
						int makeAmt, makeAmtOpIndex;
						makeAmt = GetMakeAmount(cardData, out makeAmtOpIndex);

						MakeEssenceButton.Text = Localization.Get("Crafting_Make");

						UITextUtility.VerifySetText(MakeCost, String.Format("-{0}", makeAmt));
						UITextUtility.VerifySetTextColor(MakeCost, MakeAmountColor);
					}

					//Unmake
					if (XDebug.Verify(UnmakeButton != null) && UnmakeButton.Instance.Interactable) {
						int unmakeAmt, unmakeAmtOpIndex;
						unmakeAmt = GetUnmakeAmount(cardData, out unmakeAmtOpIndex);

						UnmakeButton.Text = Localization.Get("Crafting_Unmake");

						UITextUtility.VerifySetText(UnmakeCost, String.Format("+{0}", unmakeAmt));
						UITextUtility.VerifySetTextColor(UnmakeCost, UnmakeAmountColor);
					}
				}
				if (cardData != null) {
					int makeAmt;
					int makeAdjustedAmt;
					TimeSpan makeTimeRemaining;
					GetMakeAmounts(cardData, out makeAmt, out makeAdjustedAmt, out makeTimeRemaining);
					// For example, base cost 40, adjusted cost 20 and 3 minutes remaining show the
					// hint with a countdown. With equal costs or no time left it stays hidden,
					// although its text is still set.
					MonoBehaviourUtil.SetGameObjectActive(MakeCostAdjustedMouseOver, makeAmt != makeAdjustedAmt && makeTimeRemaining > TimeSpan.Zero);
					if (makeTimeRemaining > TimeSpan.Zero) {
						MakeCostAdjustedMouseOver.MouseOverString = Localization.GetFormatted("Crafting_MakeCostAdjustedHintCountdown", makeAdjustedAmt, makeAmt, Localization.GetCountdownTimer("GenericCountdown", makeTimeRemaining));
					}
					else {
						MakeCostAdjustedMouseOver.MouseOverString = Localization.GetFormatted("Crafting_MakeCostAdjustedHint", makeAdjustedAmt, makeAmt);
					}

					int unmakeAmt;
					int unmakeAdjustedAmt;
					TimeSpan unmakeTimeRemaining;
					GetUnmakeAmounts(cardData, out unmakeAmt, out unmakeAdjustedAmt, out unmakeTimeRemaining);
					MonoBehaviourUtil.SetGameObjectActive(UnmakeCostAdjustedMouseOver, unmakeAmt != unmakeAdjustedAmt && unmakeTimeRemaining > TimeSpan.Zero);
					if (unmakeTimeRemaining > TimeSpan.Zero) {
						UnmakeCostAdjustedMouseOver.MouseOverString = Localization.GetFormatted("Crafting_UnmakeCostAdjustedHintCountdown", unmakeAdjustedAmt, unmakeAmt, Localization.GetCountdownTimer("GenericCountdown", unmakeTimeRemaining));
					}
					else {
						UnmakeCostAdjustedMouseOver.MouseOverString = Localization.GetFormatted("Crafting_UnmakeCostAdjustedHint", unmakeAdjustedAmt, unmakeAmt);
					}
				}

				yield return new WaitForSeconds(updateValuesTick);
			}
		}

		/// <summary>
		/// Essence makes need no confirmation dialog.
		/// </summary>
		void confirmMakeUseEssence(GUID makeCardGuid)
		{
			make(makeCardGuid, false, false);
		}

		/// <summary>
		/// Locks the panel while the warning dialog is open; Cancel unlocks it and confirm proceeds
		/// to make.
		/// </summary>
		void confirmMakeUseWild(GUID makeCardGuid)
		{
			Interactable = false;
			GameDialog.Show(Localization.Get("WildMakeWarning"), Localization.Get("MakeConfirm"),
				(int tok) => {
					GameDialog.Hide(tok);
					make(makeCardGuid, true, false);
				}, Localization.Get("Cancel"),
				(int tok) => {
					GameDialog.Hide(tok);
					Interactable = true;
				});
		}

		void confirmMakePrestigeUpgrade(GUID makeCardGuid)
		{
			Interactable = false;
			GameDialog.Show(Localization.Get("PrestigeUpgradeWarning"), Localization.Get("PrestigeUpgradeConfirm"),
				(int tok) => {
					GameDialog.Hide(tok);
					make(makeCardGuid, false, true);
				}, Localization.Get("Cancel"),
				(int tok) => {
					GameDialog.Hide(tok);
					Interactable = true;
				});
		}


		/// <summary>
		/// Stops polling, locks the panel, records the pending guid, enters the Crafting modal
		/// state and calls MakeCard. On error it resets and refreshes. On success it updates
		/// counters and plays an effect, delaying the follow-up until ContactTime.
		/// </summary>
		void make(GUID makeCardGuid, bool useWild, bool prestigeUpgrade)
		{
			if (!XDebug.Verify(makeCardGuid.IsValid)) {
				return;
			}

			MonoBehaviourUtil.SafeStopCoroutine(this, ref updateValuesCoroutine);

			Interactable = false;
			pendingCraft = true;
			pendingCraftGuid = makeCardGuid;

			var cardData = MTSingleton<CardDatabase>.Instance.GetCardData(makeCardGuid);
			if (!XDebug.Verify(cardData != null)) {
				return;
			}

			// The modal state lasts for the server call and is cleared first in the callback, on
			// both outcomes.
			ModalStates.Instance.Set(ModalState.Crafting, null, () => { });

			ClientController.Instance.MakeCard(makeCardGuid, useWild, prestigeUpgrade,
				(string error) => {
					ModalStates.Instance.Clear(ModalState.Crafting, null);
					if (error != null) {
						clearPendingCraft();

						updateInfo();
						return;
					}

					if (XDebug.Verify(EssenceNumberCounter != null)) {
						EssenceNumberCounter.TargetValue = ClientController.Instance.Essence;
					}

					if (XDebug.Verify(WildCounter != null)) {
						var applicableWilds = ClientController.Instance.GetApplicableWildCardCount(cardData);
						WildCounter.TargetValue = (int)applicableWilds;
					}

					if (XDebug.Verify(MythrilCounter != null)){
						MythrilCounter.TargetValue = ClientController.Instance.Mythril;
					}

					FxRoot makeFxPrefab;
					Image material;
					// A vanity result plays the prestige effect, flying from the Mythril icon for
					// a prestige upgrade or the essence icon otherwise. Wild and essence makes use
					// their own effect and icon.
					if (cardData.IsVanity){
						makeFxPrefab = GameDatabase.Instance.prefabs.MakePrestigeFx;
						material = prestigeUpgrade ? MythrilIcon : EssenceIcon;
					}else if (useWild) {
						makeFxPrefab = GameDatabase.Instance.prefabs.MakeWildFx;
						material = WildIcon;
					}
					else {
						makeFxPrefab = GameDatabase.Instance.prefabs.MakeFx;
						material = EssenceIcon;
					}

					// If the effect cannot play, the callback, cleanup and refresh run right away
					// instead of after a delay.
					if (XDebug.Verify(makeFxPrefab != null && material != null && visualCard != null)) {
						var fxParams = new FxParams(visualCard.gameObject, material.gameObject);
						var makeFx = FxRoot.PlayFromPrefab(makeFxPrefab, fxParams);
						updateCardAfterMakeCoroutine = MonoBehaviourUtil.DoAfterDelay(this, makeFx.ContactTime, () => updateCardAfterMake(makeCardGuid));
					}
					else {
						if (updateFn != null) {
							updateFn(makeCardGuid, false);
						}
						clearPendingCraft();

						updateInfo();
					}
				});
		}

		/// <summary>
		/// Returns unless a delayed make update is outstanding. Clearing the handle first makes
		/// later calls from Hide or OnDisable no-ops.
		/// </summary>
		void updateCardAfterMake(GUID cardGuid)
		{
			if (updateCardAfterMakeCoroutine == null) {
				return;
			}
			updateCardAfterMakeCoroutine = null;

			XDebug.Verify(pendingCraftGuid == cardGuid);

			if (updateFn != null) {
				updateFn(cardGuid, false);
			}

			clearPendingCraft();

			updateInfo();
		}

		/// <summary>
		/// Requires at least one owned copy, then locks the panel while decks are checked.
		/// </summary>
		void confirmUnmake(EditorCard card)
		{
			if (!XDebug.Verify(card != null && card.Count != 0)) {
				return;
			}

			Interactable = false;

			confirmUnmakeCoroutine = StartCoroutine(ConfirmUnmakeCoroutine(card));
		}

		/// <summary>
		/// Fetches all decks, then warns only if some non-featured deck holds at least as many
		/// copies as are owned. For example, with 2 owned, a deck holding 2 triggers the dialog but
		/// a deck holding 1 does not. A deck that cannot be loaded counts as a match.
		/// </summary>
		IEnumerator ConfirmUnmakeCoroutine(EditorCard card)
		{
			bool gotResponse = false;
			ClientController.Instance.RetrieveAllDecks(_ => {
				gotResponse = _;
			});

			// Resumes once the RetrieveAllDecks callback passes true.
			yield return new WaitUntil(() => gotResponse);

			bool inAnyDecks = false;
			foreach (var digest in ClientController.Instance.DeckDigests) {
				var deck = ClientController.Instance.GetDeck(digest.Dbid);
				if (!XDebug.Verify(deck != null)) {
					inAnyDecks = true;
					break;
				}
				if (!deck.IsFeatured && deck.GetCardCount(card.Guid) >= card.Count) {
					inAnyDecks = true;
					break;
				}
			}
			if (!inAnyDecks) {
				unmake(card);
				yield break;
			}

			GameDialog.Show(Localization.Get("UnmakeWarning"), Localization.Get("UnmakeConfirm"),
				(int tok) => {
					GameDialog.Hide(tok);
					unmake(card);
				}, Localization.Get("UnmakeCancel"),
				(int tok) => {
					GameDialog.Hide(tok);
					Interactable = true;
				});
		}

		/// <summary>
		/// Follows the same flow as make. The effect flies from the unmade card to the essence
		/// icon, and the follow-up runs after ContactTime.
		/// </summary>
		void unmake(EditorCard card)
		{
			if (!XDebug.Verify(card != null && card.Count != 0)) {
				return;
			}

			MonoBehaviourUtil.SafeStopCoroutine(this, ref updateValuesCoroutine);

			Interactable = false;
			pendingCraft = true;
			pendingCraftGuid = card.Guid;

			ModalStates.Instance.Set(ModalState.Crafting, null, () => { });

			ClientController.Instance.UnmakeCard(card.Guid,
				(string error) => {
					ModalStates.Instance.Clear(ModalState.Crafting, null);

					if (error != null) {
						clearPendingCraft();

						updateInfo();
						return;
					}

					if (XDebug.Verify(EssenceNumberCounter != null)) {
						EssenceNumberCounter.TargetValue = ClientController.Instance.Essence;
					}

					var fxParams = new FxParams(card.gameObject, EssenceIcon.gameObject);
					var unmakeFx = FxRoot.PlayFromPrefab(GameDatabase.Instance.prefabs.UnmakeFx, fxParams);
					updateCardAfterUnmakeCoroutine = MonoBehaviourUtil.DoAfterDelay(this, unmakeFx.ContactTime, () => updateCardAfterUnmake(card.Guid));
				});
		}

		/// <summary>
		/// Same run-once guard as updateCardAfterMake, but it also re-enables the top bar's essence
		/// animation and reports true to updateFn.
		/// </summary>
		void updateCardAfterUnmake(GUID cardGuid)
		{
			if (updateCardAfterUnmakeCoroutine == null) {
				return;
			}
			updateCardAfterUnmakeCoroutine = null;

			TopBar.Instance.EssenceCounter.ReenableAnimation(ref essenceCounterToken);

			XDebug.Verify(pendingCraftGuid == cardGuid);

			if (updateFn != null) {
				updateFn(cardGuid, true);
			}

			clearPendingCraft();
			
			updateInfo();
		}

		/// <summary>
		/// Picks the full-art or regular cache by card data and hides the other one. The chosen
		/// copy is created on first use under the source card's parent in Zoomed state, then
		/// matched to the source card's transform and layer before updateInfo runs.
		/// </summary>
		void updateVisualCard(GUID cardGuid)
		{
			if (!XDebug.Verify(sourceCard != null)) {
				return;
			}

			var cardData = MTSingleton<CardDatabase>.Instance.GetCardData(cardGuid);
			if (!XDebug.Verify(cardData != null)) {
				return;
			}

			if (cardData.IsFullArt) {
				if (visualCardCache != null) {
					visualCardCache.ShowTooltipCollection(false, false, false);
					visualCardCache.SetActive(false);
				}
				if (visualCardCacheEx == null) {
					visualCardCacheEx = EditorCard.InstantiateEditorCard(true, sourceCard.transform.parent);
					visualCardCacheEx.SetState(BaseEditorCard.State.Zoomed);
					visualCardCacheEx.OnGalleryFn = onGallery;
				}
				visualCard = visualCardCacheEx;
			}
			else {
				if (visualCardCacheEx != null) {
					visualCardCacheEx.ShowTooltipCollection(false, false, false);
					visualCardCacheEx.SetActive(false);
				}
				if (visualCardCache == null) {
					visualCardCache = EditorCard.InstantiateEditorCard(false, sourceCard.transform.parent);
					visualCardCache.SetState(BaseEditorCard.State.Zoomed);
					visualCardCache.OnGalleryFn = onGallery;
				}
				visualCard = visualCardCache;
			}

			var ownedAmt = (uint)(collection?.GetCardCount(cardData.guid) ?? 0);
			var deckAmt = (uint)(deck?.GetCardCount(cardData.guid) ?? 0);

			// Uses the same owned and deck counts that updateInfo applies afterwards, so both
			// agree.
			visualCard.info = new EditorCardInfo(cardGuid, ownedAmt, ownedAmt != 0, ownedAmt != 0, deckAmt > ownedAmt);
			visualCard.Setup(false, true);
			visualCard.SetActive(true);

			visualCard.transform.SetPositionAndRotation(sourceCard.transform.position, sourceCard.transform.rotation);
			visualCard.transform.localScale = sourceCard.transform.localScale;

			visualCard.SetLayer(sourceCard.gameObject.layer);

			visualCard.ShowCount(ownedAmt);

			updateInfo();

			InfoPanel.SetCard(visualCard);
			// Card tooltips stay visible unless crafting is Enabled and overlaps them.
			if (!OverlapsTooltips || !Enabled) {
				visualCard.ShowTooltipCollection(true, true, false);
			}
			else {
				visualCard.ShowTooltipCollection(false, false, false);
			}
		}

		void selectVariant(int dir)
		{
			// Refuses while locked by a pending craft or an open dialog.
			if (!Interactable) {
				//busy
				return;
			}

			if (XDebug.Verify(visualCard != null)) {
				if (XDebug.Verify(variantList != null && variantList.Count > 0)) {
					int foundIdx = variantList.FindIndex(x => x == visualCard.Guid);
					if (XDebug.Verify(foundIdx >= 0)) {
						// Wraps around in both directions. For example, with 3 variants at index
						// 0, dir -1 gives (0 - 1 + 3) % 3 = 2.
						int nextIdx = (foundIdx + dir + variantList.Count) % variantList.Count;
						updateVisualCard(variantList[nextIdx]);
					}
				}
			}
		}

		/// <summary>
		/// Opening the gallery hides the card's tooltips and fades the info panel out. Closing it
		/// restores tooltips unless InfoPanel is Enabled and overlapping, then fades the panel back
		/// in.
		/// </summary>
		void onGallery(BaseEditorCard card, bool showGallery)
		{
			if (!XDebug.Verify(card != null)) {
				return;
			}

			if (showGallery) {
				card.ShowTooltipCollection(false, false, false);
				InfoPanel.FadeInOut(false);
			} else {
				if (!InfoPanel.Enabled || !InfoPanel.OverlapsTooltips) {
					card.ShowTooltipCollection(true, true, false);
				}
				InfoPanel.FadeInOut(true);
			}
		}

	}
}
