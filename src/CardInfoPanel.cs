/*
 * Shows a deck-editor tooltip panel for one card: its set and rarity, lore, illustrator, faction
 * background and a favorite button, with an optional crafting panel placed directly below it. Init
 * resets the panel, loads the card through SetCard and RefreshText, then calls
 * SetPositionsRelativeToCard. That call sets Enabled and OverlapsTooltips, which Show and
 * FadeInOut read later, so it has to run before those. Show, Hide, FadeInOut and Clear pass their
 * request on to the crafting panel. RepositionCardZoom is separate: it can move a zoomed card
 * horizontally so that the card and this panel fit across the canvas.
 */
using UnityEngine;
using System;
using UnityEngine.UI;
using BrisaTec;
using BrisaTec.Util;
using System.Text;

namespace BrisaTec.Ccg
{
    /// <summary>
    /// this class displays card information of a card for deck editor tooltip
    /// </summary>
    public class CardInfoPanel : XPanel, IRefreshText
    {
        public Text SetAndRarityText;
        public Image SetAndRarityIcon;
        public Text LoreText;
        public Text IllustratorText;

        public LerpToggleBase LerpToggle;
        public CanvasGroup CanvasGroup;

        public Canvas Canvas;
        /// <summary>
        /// Horizontal margin kept from the canvas's low-x edge, and counted on both sides when
        /// RepositionCardZoom checks the fit.
        /// </summary>
        public float Margin;

        public TouchableBorder Glow;

        public Button FavoriteButton;
        public Sprite FavoriteOn;
        public Sprite FavoriteOff;

        public Graphic Background;

        /// <summary>
        /// Rich-text size written around each lore paragraph by formatLoreText;
        /// DefaultLoreParagraphSpacing is the size of the blank spacer line added after each one.
        /// </summary>
        public int DefaultLoreFontSize = 20;
        public int DefaultLoreParagraphSpacing = 10;

        private CraftingPanel craftingPanel;
        public CraftingPanel CraftingPanel
        {
            get { return craftingPanel; }
        }

        private CardData cardData;

        /// <summary>
        /// Both flags are set only by SetPositionsRelativeToCard and copied onto the crafting
        /// panel; Enabled decides whether Show and FadeInOut may fade the panel in.
        /// </summary>
        public bool OverlapsTooltips { get; set; }
        public bool Enabled { get; set; }

        protected override void Start()
        {
            base.Start();
            // Caches the CanvasGroup that Interactable reads and writes, so Interactable can't be
            // used before Start has run.
            XDebug.Verify((CanvasGroup = GetComponent<CanvasGroup>()) != null);
        }

        private string getRarityString(CardRarity rarity)
        {
            return Localization.Get(RarityData.GetStringKey(rarity));
        }

        public void Clear()
        {
            // Puts the panel back to a hidden, fully faded state: any pending lerp-complete
            // callback is dropped, the toggle snaps to 0 and the object is deactivated.
            if (Glow != null)
            {
                Glow.gameObject.SetActive(false);
            }

            if (XDebug.Verify(this.LerpToggle != null))
            {
                this.LerpToggle.ClearOnLerpComplete();
                this.LerpToggle.SnapTo(0.0f);
            }
            this.gameObject.SetActive(false);
            if (this.CraftingPanel != null)
            {
                this.CraftingPanel.Clear();
            }
        }

        public void Init(EditorCard card, bool craftingMode, CraftingPanel craftingPanel, Action<GUID, bool> updateFn,
            ICardCollection collection, IDeck deck = null)
        {
            // Does nothing if the card or its data is null. Otherwise it clears first, so a panel
            // being reused starts from the hidden state before the new card and positions are
            // applied.
            if (!XDebug.Verify(card != null && card.CardData != null))
            {
                return;
            }

            Clear();
            this.craftingPanel = craftingPanel;
            SetCard(card);

            if (craftingPanel != null)
            {
                // The crafting panel gets this panel and the same card, collection and deck; after
                // that the positioning step places it under this panel.
                craftingPanel.Init(this, card, updateFn, collection, deck);
            }

            SetPositionsRelativeToCard(card, craftingMode, craftingPanel);
        }

        public void SetCard(EditorCard card)
        {
            cardData = card.CardData;

            // The rarity enum's integer value is used directly as an index into the symbol array.
            Sprite rarity = GameDatabase.Instance.uiData.raritySymbols[(int)cardData.rarity];
            if (XDebug.Verify(SetAndRarityIcon != null && rarity != null))
            {
                SetAndRarityIcon.sprite = rarity;
            }

            if (XDebug.Verify(FavoriteButton != null))
            {
                // The favorite button only shows for owned cards. If the card already is the
                // favorite, the button is not interactable and gets no listener; any earlier
                // listener is always removed first, so reusing the panel never stacks handlers.
                FavoriteButton.gameObject.SetActive(card.IsOwned);
                if (card.IsOwned)
                {
                    bool isFavorite = ClientController.Instance.FavoriteCard == card.Guid;
                    setFavoriteIcon(isFavorite);

                    FavoriteButton.onClick.RemoveAllListeners();
                    FavoriteButton.interactable = !isFavorite;
                    if (!isFavorite)
                    {
                        FavoriteButton.onClick.AddListener(() => { onClickFavorite(); });
                    }
                }
            }

            // The faction material is chosen by the integer value of cardData.burn, after a bounds
            // check against the material array.
            if (XDebug.Verify(Background != null && GameDatabase.UiData.FactionTooltipMaterial != null &&
                (int)cardData.burn < GameDatabase.UiData.FactionTooltipMaterial.Length))
            {
                Background.material = GameDatabase.UiData.FactionTooltipMaterial[(int)cardData.burn];
            }

            RefreshText();
        }

        private void setFavoriteIcon(bool isFavorite)
        {
            Image image = FavoriteButton.image;
            if (image != null)
            {
                image.sprite = isFavorite ? FavoriteOn : FavoriteOff;
            }
        }

        private void onClickFavorite()
        {
            // The button is disabled and its listeners removed before the message is sent, so
            // repeated clicks send only one request. The icon turns on only when a "favcard" reply
            // arrives whose value matches the card shown at that time; the guid goes out as Int64
            // and is read back through ulong.
            if (!XDebug.Verify(cardData != null && ClientController.Instance.FavoriteCard != cardData.guid))
            {
                return;
            }

            MonoBehaviour m = this;
            FavoriteButton.interactable = false;
            FavoriteButton.onClick.RemoveAllListeners();
            SetOptionMessage msg = new SetOptionMessage(
                ClientController.Instance.RegisterMessageHandler(m, (umsg, tok) =>
                {
                    SetOptionMessage res = umsg as SetOptionMessage;
                    if (XDebug.Verify(res != null && !string.IsNullOrEmpty(res.Option) && string.Compare(res.Option, "favcard") == 0))
                    {
                        GUID favGuid = new GUID((ulong)res.Value);
                        if (XDebug.Verify(cardData != null) && cardData.guid == favGuid)
                        {
                            setFavoriteIcon(true);
                        }
                    }
                }), "favcard", (Int64)cardData.guid.value);

            ClientController.SendEx(msg);
        }

        public void RefreshText()
        {
            if (cardData != null)
            {
                string setText = CardSetData.GetSetString(cardData.set);
                string rarityText = getRarityString(cardData.rarity);
                // Vanity cards use the prestige format string; both formats receive the set name
                // and the rarity name as arguments 0 and 1.
                if (cardData.IsVanity)
                {
                    string fmt = Localization.Get("CardSetAndRarityPrestigeFormat");
                    UITextUtility.VerifySetText(SetAndRarityText, string.Format(fmt, setText, rarityText));
                }
                else
                {
                    string fmt = Localization.Get("CardSetAndRarityFormat");
                    UITextUtility.VerifySetText(SetAndRarityText, string.Format(fmt, setText, rarityText));
                }

                if (XDebug.Verify(LoreText != null))
                {
                    LoreText.text = formatLoreText(cardData.lore);
                }

                ArtData artData = ArtDatabase.Instance.GetArtDataFromFraming(cardData.art, cardData.name);
                string illustratedBy = Localization.Get("IllustratedBy");
                // If the illustrator text, the art data or the format is missing, or if the
                // artist's localized name is empty, the illustrator text keeps its previous value.
                if (XDebug.Verify(IllustratorText != null && artData != null && !string.IsNullOrEmpty(illustratedBy)))
                {
                    string artist = Localization.Get(artData.artist);
                    if (!string.IsNullOrEmpty(artist))
                    {
                        IllustratorText.text = string.Format(illustratedBy, artist);
                    }
                }
            }
        }

        /// <summary>
        /// Wraps each newline-separated line of the localized lore in a size tag and adds a
        /// small-size blank line after it; an empty line adds only the spacer. For example, with
        /// sizes 20 and 10, "A\n\nB" becomes "&lt;size=20&gt;A&lt;/size&gt;\n&lt;size=10&gt;
        /// &lt;/size&gt;\n&lt;size=10&gt; &lt;/size&gt;\n&lt;size=20&gt;B&lt;/size&gt;". An empty
        /// key or empty text gives "".
        /// </summary>
        private string formatLoreText(string key)
        {
            if (string.IsNullOrEmpty(key))
            {
                return "";
            }

            string lore = Localization.Get(key);
            if (string.IsNullOrEmpty(lore))
            {
                return "";
            }

            StringBuilder sb = new StringBuilder();

            int start = 0;
            while (start < lore.Length)
            {
                int end = lore.IndexOf("\n", start);
                if (end < 0)
                {
                    break;
                }

                if (end > start)
                {
                    sb.AppendFormat("<size={0}>", DefaultLoreFontSize);
                    sb.Append(lore.Substring(start, end - start));
                    sb.AppendFormat("</size>\n<size={0}> </size>\n", DefaultLoreParagraphSpacing);
                }
                else
                {
                    sb.AppendFormat("<size={0}> </size>\n", DefaultLoreParagraphSpacing);
                }

                start = end + 1;
            }

            // Text after the last newline is wrapped without a trailing spacer; lore that ends in
            // a newline adds nothing here.
            if (start < lore.Length)
            {
                sb.AppendFormat("<size={0}>", DefaultLoreFontSize);
                sb.Append(lore.Substring(start, (lore.Length - start)));
                sb.Append("</size>");
            }

            return sb.ToString();
        }

        public override void Show(bool immediate = false)
        {
            // When Enabled, the panel is activated and lerped in. Otherwise it lerps out and
            // deactivates only when the lerp completes. The crafting panel is shown in both cases.
            if (this.Enabled)
            {
                gameObject.SetActive(true);
                this.LerpToggle.ClearOnLerpComplete();
                this.LerpToggle.IsOn = true;
                if (Glow != null)
                {
                    Glow.gameObject.SetActive(true);
                }
            }
            else
            {
                this.LerpToggle.ClearOnLerpComplete();
                this.LerpToggle.SetIsOnWithComplete(false, (object s, LerpCompleteArgs a) =>
                {
                    gameObject.SetActive(false);
                });
                if (Glow != null)
                {
                    Glow.gameObject.SetActive(false);
                }
            }

            if (this.CraftingPanel != null)
            {
                this.CraftingPanel.Show(immediate);
            }
        }

        public void FadeInOut(bool fadeIn)
        {
            // Fading out is always allowed, but fading in is allowed only when Enabled. Unlike
            // Hide, this only drives the toggle and glow and never deactivates the object.
            if (this.Enabled || !fadeIn)
            {
                if (Glow != null)
                {
                    Glow.gameObject.SetActive(fadeIn);
                }

                if (XDebug.Verify(this.LerpToggle != null))
                {
                    this.LerpToggle.IsOn = fadeIn;
                }
            }

            if (this.CraftingPanel != null)
            {
                this.CraftingPanel.FadeInOut(fadeIn);
            }
        }

        public override void Hide(bool immediate = false)
        {
            if (Glow != null)
            {
                Glow.gameObject.SetActive(false);
            }

            if (XDebug.Verify(this.LerpToggle != null))
            {
                this.LerpToggle.ClearOnLerpComplete();
                // An immediate hide snaps and deactivates right away. Otherwise deactivation waits
                // for the lerp-complete callback, which ClearOnLerpComplete in Clear or Show can
                // remove.
                if (immediate)
                {
                    this.LerpToggle.SnapTo(0.0f);
                    gameObject.SetActive(false);
                }
                else {
                    this.LerpToggle.SetIsOnWithComplete(false, (object s, LerpCompleteArgs a) =>
                    {
                        gameObject.SetActive(false);
                    });
                }
            }

            if (this.CraftingPanel != null)
            {
                this.CraftingPanel.Hide(immediate);
            }
        }

        public override bool Interactable
        {
            get { return CanvasGroup.interactable; }
            set { CanvasGroup.interactable = value; }
        }

        public void SetPositionsRelativeToCard(EditorCard card, bool craftingMode, CraftingPanel craftingPanel)
        {
            if (!XDebug.Verify(card != null))
            {
                return;
            }

            if (!XDebug.Verify(Canvas != null))
            {
                return;
            }

            RectTransform canvasRT = Canvas.GetComponent<RectTransform>();
            if (!XDebug.Verify(canvasRT != null))
            {
                return;
            }

            // TooltipCardCorner is scaled by the card's world scale. With its x negated it gives
            // the corner used for placing the panel on the low-x side; without that, it gives the
            // opposite corner for the high-x side.
            Vector3 corner = GameDatabase.Instance.uiData.TooltipCardCorner;
            float cardSpacing = GameDatabase.Instance.uiData.CardTooltipSpacingFullZoom;

            corner.Scale(card.transform.lossyScale);

            // Canvas position of that corner, moved out by the spacing, taken as the panel's
            // top-right corner; the checks below use coordinates centred on the canvas origin, so
            // the canvas edges are at half its width and height.
            Vector2 pos = WorldToCanvasPosition(card.transform.position + card.transform.rotation * new Vector3(-corner.x, corner.y, corner.z), Canvas) +
                new Vector2(-cardSpacing, 0.0f);

            // Extra height taken by the crafting panel below this one: its spacing plus its
            // height, or 0 when there is none.
            float craftingExtent = craftingPanel != null ? craftingPanel.Spacing + craftingPanel.Height : 0.0f;

            float overlapLeftDelta = pos.x - this.Width;
            float maxLeft = -canvasRT.rect.width / 2.0f + this.Margin;

            float overlapBottomDelta = pos.y - (this.Height + craftingExtent);
            float minBottom = -canvasRT.rect.height / 2.0f;

            // If the panel's left edge stays inside the canvas margin, the corner is turned into
            // the panel's centre by moving half a width left and half a height down. Otherwise the
            // panel goes on the other side of the card, and it is only enabled when it won't
            // overlap the card's tooltips or when crafting mode is on.
            if (overlapLeftDelta >= maxLeft)
            {
                pos += new Vector2(-this.Width / 2.0f, -this.Height / 2.0f);

                this.OverlapsTooltips = false;
                this.Enabled = true;
            }
            else {
                pos = WorldToCanvasPosition(card.transform.position + card.transform.rotation * corner, Canvas) +
                    new Vector2(cardSpacing, 0.0f);
                pos += new Vector2(this.Width / 2.0f, -this.Height / 2.0f);

                this.OverlapsTooltips = card.HasTooltipCollection;
                this.Enabled = !this.OverlapsTooltips || craftingMode;
            }

            // If the panel and the crafting panel together would go below the canvas, the stack is
            // centred vertically instead. For example, with a panel height of 300, spacing 10 and
            // crafting height 200, the extent is 210 and y is 105; the stack then runs from 255
            // down to -255.
            if (overlapBottomDelta < minBottom)
            {
                pos = new Vector2(pos.x, craftingExtent / 2.0f);
            }

            AnchoredPosition = pos;

            if (craftingPanel != null)
            {
                craftingPanel.OverlapsTooltips = this.OverlapsTooltips;
                craftingPanel.Enabled = this.Enabled;
                // Centres the crafting panel below this one: half this panel's height, then the
                // spacing, then half its own height.
                craftingPanel.AnchoredPosition = pos + new Vector2(0.0f,
                    -this.Height / 2.0f - craftingPanel.Spacing - craftingPanel.Height / 2.0f);
            }
        }

        public bool RepositionCardZoom(ref Vector3 position, Quaternion rotation, Vector3 lossyScale)
        {
            if (!XDebug.Verify(Canvas != null))
            {
                return false;
            }

            RectTransform canvasRT = Canvas.GetComponent<RectTransform>();
            if (!XDebug.Verify(canvasRT != null))
            {
                return false;
            }

            Camera canvasCamera = Canvas.worldCamera;
            if (!XDebug.Verify(canvasCamera != null))
            {
                return false;
            }

            float cardSpacing = GameDatabase.Instance.uiData.CardTooltipSpacingFullZoom;

            Vector3 corner = GameDatabase.Instance.uiData.TooltipCardCorner;
            corner.Scale(lossyScale);

            Vector3 topBorder = position + rotation * corner;
            Vector3 topRightBorder = position + rotation * new Vector3(-corner.x, corner.y, corner.z);
            Vector2 topBorderPosition = WorldToCanvasPosition(topBorder, Canvas);
            Vector2 topRightBorderPosition = WorldToCanvasPosition(topRightBorder, Canvas);
            // Horizontal canvas distance between the card's two top corners, which is the card's
            // width on the canvas.
            float overlapLeftDelta = topBorderPosition.x - topRightBorderPosition.x;

            // No move is needed, and false is returned, when the card plus spacing, panel width
            // and margin on both sides fit in the canvas width.
            if (overlapLeftDelta + (cardSpacing + this.Width + this.Margin) * 2.0f <= canvasRT.rect.width)
            {
                return false;
            }

            float spaceNeeded = overlapLeftDelta + cardSpacing + this.Width;

            Vector2 canvasCardPos = WorldToCanvasPosition(position, Canvas);
            // Places the card so that card, spacing and panel span a range centred on the canvas
            // origin, with the card at the low-x end. For example, with card width 200, spacing 20
            // and panel width 300, spaceNeeded is 520 and x is -160, so the card spans -260 to -60
            // and the panel ends at 260.
            canvasCardPos.x = -spaceNeeded / 2.0f + overlapLeftDelta / 2.0f;
            float rayDistance = (canvasCamera.transform.position - position).magnitude;
            // Converted back to world space at the card's current distance from the canvas camera,
            // so only its canvas x changes; true means position was rewritten.
            position = CanvasToWorldPoint(canvasCardPos, Canvas, rayDistance);
            return true;
        }
    }
}
