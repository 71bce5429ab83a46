/*
 * Shows one store product in the store and sells its SKU for gold, mythril or real money.
 * Initialize must be called first: it keeps the panel and display data, fills the text and art,
 * wires the buttons and shows prices. Buy sets IsPurchasing, which disables every buy button and
 * sets a modal state. Every purchase path ends in onPurchaseResult, which clears that state,
 * reports to the StorePanel and refreshes prices. Prices and affordability are checked again
 * against the player's balance on store opening, on zoom and on each purchasing change.
 */
using System.Collections.Generic;
using BrisaTec.Util;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace BrisaTec.Ccg
{
    public class StoreTile : MonoBehaviour, IStoreTile
    {
        public Text Title;
        public Text Description;
        public Image ProductImage;
        public MainMenuProxyButton ProductButton;
        public Text GoldPriceText;
        public Text MythrilPriceText;
        public StorePriceLabel UsdPriceLabel;
        public ProxyButton BuyGoldButton;
        public ProxyButton BuyMythrilButton;
        public ProxyButton BuyUsdButton;
        public LerpToggleBase DetailsLerpToggle;
        public LerpToggleBase ProcessingLerpToggle;
        public RectTransform animRoot;
        public Vector2 zoomOffset;

        public StorePanel StorePanel { get; private set; }
        public StoreDisplayData StoreDisplayData { get; private set; }
        public MonoBehaviour MonoBehaviour { get { return this; } }
        public bool IsZoomable { get { return true; } }
        public RectTransform AnimRoot { get { return animRoot; } }
        public Vector2 ZoomOffset { get { return zoomOffset; } }
        public bool IsActiveSelf { get { return gameObject.activeSelf; } }

        /// <summary>
        /// True from the start of Buy until its result arrives; while it is set, a second Buy
        /// returns at once and all buy buttons are non-interactable.
        /// </summary>
        public bool IsPurchasing { get; private set; }

        /// <summary>The localized product name: its DisplayName, else its Name.</summary>
        public static string GetProductName(StoreDisplayData data)
        {
            if (data == null)
            {
                return string.Empty;
            }
            // An empty DisplayName, not only a null one, falls back to Name as the localization
            // key.
            return Localization.Get(!string.IsNullOrEmpty(data.DisplayName) ? data.DisplayName : data.Name);
        }

        /// <summary>The localized one-line description: InfoText, else ProductDescription, else the SKU's description.</summary>
        public static string GetShortProductDescription(StoreDisplayData data)
        {
            if (data == null)
            {
                return string.Empty;
            }
            string key = data.InfoText;
            if (string.IsNullOrEmpty(key))
            {
                key = data.ProductDescription;
            }
            // Each key is tried in turn, so an empty InfoText and ProductDescription with no
            // ItemLink gives an empty string instead of a lookup.
            if (string.IsNullOrEmpty(key) && data.ItemLink != null)
            {
                key = data.ItemLink.Description;
            }
            return string.IsNullOrEmpty(key) ? string.Empty : Localization.Get(key);
        }

        /// <summary>
        /// Null until Initialize runs, and also whenever the display data has no ItemLink; the tile
        /// then does not qualify to show.
        /// </summary>
        private StoreSkuData Sku
        {
            get { return StoreDisplayData != null ? StoreDisplayData.ItemLink : null; }
        }

        public bool IsQualifiedToShow
        {
            get { return Sku != null; }
        }

        public void Initialize(StorePanel storePanel, StoreDisplayData storeDisplayData)
        {
            StorePanel = storePanel;
            StoreDisplayData = storeDisplayData;

            UITextUtility.VerifySetText(Title, GetProductName(storeDisplayData));
            if (Description != null)
            {
                Description.text = GetShortProductDescription(storeDisplayData);
            }
            // storeDisplayData must not be null here, since ProductArt is read from it; the art is
            // loaded only once asset bundles are Ready, and otherwise the image keeps its current
            // sprite.
            if (ProductImage != null && !string.IsNullOrEmpty(storeDisplayData.ProductArt) && AssetBundleLoader.Instance.State == AssetBundleLoader.EState.Ready)
            {
                ProductImage.sprite = AssetBundleLoader.Instance.Load<Sprite>(storeDisplayData.ProductArt);
            }
            if (ProductButton != null)
            {
                // The handlers capture this tile, so each click acts on the display data in place
                // when it fires; the product button forwards to the panel with a new pointer event
                // for the current EventSystem.
                ProxyButton.VerifySetButtonClickHandler(ProductButton, () => StorePanel.OnPointerClick(this, new PointerEventData(EventSystem.current)));
            }
            if (BuyGoldButton != null)
            {
                ProxyButton.VerifySetButtonClickHandler(BuyGoldButton, () => Buy(Currency.Gold));
            }
            if (BuyMythrilButton != null)
            {
                ProxyButton.VerifySetButtonClickHandler(BuyMythrilButton, () => Buy(Currency.Mythril));
            }
            if (BuyUsdButton != null)
            {
                ProxyButton.VerifySetButtonClickHandler(BuyUsdButton, () => Buy(Currency.RealMoney));
            }
            // Both toggles snap to 0 without animating, so details and the processing indicator
            // start closed.
            if (DetailsLerpToggle != null)
            {
                DetailsLerpToggle.SnapTo(0f);
            }
            if (ProcessingLerpToggle != null)
            {
                ProcessingLerpToggle.SnapTo(0f);
            }
            refreshPrices();
        }

        public void SetActive(bool active)
        {
            gameObject.SetActive(active);
        }

        private void refreshPrices()
        {
            StoreSkuData sku = Sku;
            // Without a SKU both prices are 0, which hides the gold and mythril price texts and
            // buttons.
            showPrice(GoldPriceText, BuyGoldButton, sku != null ? sku.PriceGold : 0, Currency.Gold);
            showPrice(MythrilPriceText, BuyMythrilButton, sku != null ? sku.PriceMythril : 0, Currency.Mythril);
            // Real money is offered only when the SKU price is above zero.
            bool usd = sku != null && sku.PriceUsd > decimal.Zero;
            if (UsdPriceLabel != null)
            {
                UsdPriceLabel.SetActive(usd);
                if (usd)
                {
                    UsdPriceLabel.Initialize(sku.PriceUsd);
                }
            }
            if (BuyUsdButton != null)
            {
                BuyUsdButton.gameObject.SetActive(usd);
                ProxyButton.VerifySetButtonInteractable(BuyUsdButton, usd && !IsPurchasing);
            }
        }

        private void showPrice(Text text, ProxyButton button, int price, Currency currency)
        {
            // For example, a price of 500 with a balance of 300 shows the text and button but
            // leaves the button disabled; a price of 0 hides both.
            bool offered = price > 0;
            if (text != null)
            {
                text.gameObject.SetActive(offered);
                // N0 formats with group separators and no decimals in the current culture, for
                // example 12500 as "12,500".
                text.text = price.ToString("N0");
            }
            if (button != null)
            {
                button.gameObject.SetActive(offered);
                ProxyButton.VerifySetButtonInteractable(button, offered && !IsPurchasing && balance(currency) >= price);
            }
        }

        private static int balance(Currency currency)
        {
            // With no ClientController or no PlayerData, the balance is 0, so any positive price
            // counts as unaffordable.
            if (!GlobalSingleton<ClientController>.IsInstantiated)
            {
                return 0;
            }
            PlayerData playerData = GlobalSingleton<ClientController>.Instance.PlayerData;
            if (playerData == null)
            {
                return 0;
            }
            switch (currency)
            {
                case Currency.Gold: return playerData.Gold;
                case Currency.Mythril: return playerData.Premium;
                case Currency.Emblem: return playerData.Emblems;
                default: return 0;
            }
        }

        /// <summary>
        /// Real money goes through the payment handler (which never grants an unpaid purchase);
        /// gold and mythril are spent by the server, or by the store rules on this machine when
        /// playing stand-alone.
        /// </summary>
        public void Buy(Currency currency)
        {
            StoreSkuData sku = Sku;
            // This blocks a second purchase while one is running, and a tile without a SKU.
            if (IsPurchasing || !XDebug.Verify(sku != null))
            {
                return;
            }
            ClientController cc = GlobalSingleton<ClientController>.Instance;
            // The flag is set before branching, so every path below must end in onPurchaseResult
            // to clear it and the modal state.
            setPurchasing(true);
            if (currency == Currency.RealMoney)
            {
                if (!XDebug.Verify(cc.PaymentHandler != null))
                {
                    // With no payment handler, the purchase fails at once through the normal
                    // result path, which clears the purchasing state.
                    onPurchaseResult(PurchaseResult.Failed("PaymentDisabledError", false));
                    return;
                }
                // The result arrives later through the onPurchaseResult callback.
                cc.PaymentHandler.PurchaseStoreItem(sku.Guid, onPurchaseResult);
                return;
            }
            if (!cc.IsStandAlone)
            {
                // The server spends the currency and grants the item; the player data is fetched again.
                ulong token = cc.RegisterMessageHandler(this, (reply, ctx) =>
                {
                    // A reply of any other type is reported as a generic failure; player data is
                    // requested again either way.
                    var response = reply as BuyStoreItemPurchaseResponse_FeCl;
                    cc.RetrievePlayerData(false);
                    onPurchaseResult(response != null ? response.Result : PurchaseResult.Failed("PaymentGenericError", false));
                });
                // The token returned by RegisterMessageHandler goes with the request; gold sends
                // the gold request, and any other currency sends the mythril one.
                cc.Send(currency == Currency.Gold ? (NetMessage)new BuyStoreItemWithGold_ClFe(token, sku.Guid) : new BuyStoreItemWithMythril_ClFe(token, sku.Guid));
                return;
            }
            List<NetMessage> updates = null;
            Inventory inventory = cc.PlayerData.Inventory;
            // The quantity of this SKU is counted before the local store rules run, so the count
            // can be restored afterwards.
            int purchasesBefore = inventory != null ? inventory.CountOfTypeGuid(sku.Guid) : 0;
            // The store rules spend the currency on the local PlayerData and append the resulting
            // messages to updates.
            PurchaseResult result = currency == Currency.Gold
                ? SStore.ProcessPurchaseWithGold(ClientController.IServerSettings, cc.PlayerData, sku.Guid, 1, false, cc.StandAloneRewardsController, ref updates)
                : SStore.ProcessPurchaseWithMythril(ClientController.IServerSettings, cc.PlayerData, sku.Guid, 1, false, cc.StandAloneRewardsController, ref updates);
            bool succeeded = result.Resolution == PurchaseResult.ResolutionT.Succeeded;
            if (succeeded && inventory != null)
            {
                // The store panel records the purchase under the SKU (OnPurchaseComplete), as it
                // does for a server's reply; a record the store rules made is not counted twice.
                Item record = inventory.GetByTypeGuid(sku.Guid);
                if (record != null)
                {
                    // For example, if the count was 2 and the rules raised it to 3, it is set back
                    // to 2.
                    record.Quantity = purchasesBefore;
                }
            }
            // The result is reported before the updates are delivered and the local save is
            // written, and the updates and save happen only on success.
            onPurchaseResult(result);
            if (succeeded)
            {
                cc.DeliverLocalUpdates(updates);
                cc.SaveLocal();
            }
        }

        private void onPurchaseResult(PurchaseResult result)
        {
            // Unity's overloaded equality makes a destroyed tile compare equal to null, so a late
            // reply after the tile is gone does nothing.
            if (this == null)
            {
                return;
            }
            setPurchasing(false);
            // Only a failure with a message shows error text; success and silent failures still
            // reach OnPurchaseComplete.
            if (result.Resolution == PurchaseResult.ResolutionT.Failed && !string.IsNullOrEmpty(result.LocalizedMessage) && StorePanel != null)
            {
                StorePanel.DisplayErrorText(result.LocalizedMessage);
            }
            if (StorePanel != null)
            {
                StorePanel.OnPurchaseComplete(this, result);
            }
            refreshPrices();
        }

        private void setPurchasing(bool purchasing)
        {
            IsPurchasing = purchasing;
            if (ProcessingLerpToggle != null)
            {
                ProcessingLerpToggle.IsOn = purchasing;
            }
            if (purchasing)
            {
                // The modal state is set and cleared with this tile as the owner, so each tile
                // clears only its own entry.
                ModalStates.Instance.Set(ModalState.StoreConfirmationProcessing, this);
            }
            else
            {
                ModalStates.Instance.Clear(ModalState.StoreConfirmationProcessing, this);
            }
            refreshPrices();
        }

        public void OnStoreOpening()
        {
            // Balances may have changed while the store was closed, so affordability is checked
            // again.
            refreshPrices();
        }

        public void OnStoreOpened()
        {
        }

        public void OnStoreClosing()
        {
            if (DetailsLerpToggle != null)
            {
                DetailsLerpToggle.IsOn = false;
            }
        }

        public void OnStoreClosed()
        {
        }

        public void OnNotQualifiedToShow()
        {
            if (DetailsLerpToggle != null)
            {
                DetailsLerpToggle.IsOn = false;
            }
            // The tile hides itself and closes its details.
            SetActive(false);
        }

        public void Zoom()
        {
            // Prices are refreshed before the details open, so the zoomed view shows the current
            // affordability.
            refreshPrices();
            if (DetailsLerpToggle != null)
            {
                DetailsLerpToggle.IsOn = true;
            }
            if (StorePanel != null)
            {
                StorePanel.SetInfoText(GetProductName(StoreDisplayData), GetShortProductDescription(StoreDisplayData));
            }
        }

        public void Unzoom()
        {
            if (DetailsLerpToggle != null)
            {
                DetailsLerpToggle.IsOn = false;
            }
        }
    }
}
