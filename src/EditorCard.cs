/*
 * Renders a card in the deck editor, either in the gallery or while it is being dragged, on top of
 * BaseEditorCard. Setup fills in the rarity symbol, the attack and health emblems, the mana cost
 * and the burn colours, then redraws the count plate. The plate has two modes: a numeric count, or
 * pips that are full, empty, highlighted or phantom up to the rarity's deck limit. ShowCount and
 * ShowPipCount choose the mode, and SetupCount and SetupPipCount store the counts. Every redraw
 * goes through SetupCountPlate. It returns early while the card is inactive, and OnEnable replays
 * it. BeginDrag and EndDrag switch the state and turn the collider off and back on.
 */
using BrisaTec.Util;
using System.Collections.Generic;
using System.Text;
using static BrisaTec.Util.MonoBehaviourUtil;
using TMPro;
using UnityEngine;

namespace BrisaTec.Ccg
{
    /// <summary>
    /// Represents a card that is shown in the deck editor. Either within the card gallery or dragging card into the card view for counting.
    /// </summary>
    public class EditorCard : BaseEditorCard
    {
        public SpriteRenderer manaGemBackground;
        public SpriteRenderer manaCostSprite;
        public SpriteRenderer raritySprite;
        public TextMeshPro manaText;
        public SpriteRenderer powerEmblem;
        public SpriteRenderer lifeEmblem;
        public TypogenicText powerText;
        public TypogenicText lifeText;
        public SpriteRenderer factionStripe;
        public SpriteRenderer burnRing;
        public GameObject countPanel;
        public SpriteRenderer countPlate;
        public SpriteRenderer[] countPips;
        public SpriteRenderer[] countPipsGlow;
        public Color countPipGlowInDeck = Color.green;
        public Color countPipGlowPhantomInDeck = Color.red;
        public SpriteRenderer countPipPlus;
        public TextMeshPro countText;

        private SpriteRenderer[] manaCostSprites;
        private uint _CountHighlighted;
        private uint _CountPhantomHighlighted;
        private bool _ShowNumericCount;

        public override Vector3 CardSize => GameDatabase.UiData.CardSize;
        /// <summary>
        /// Full-art cards use a different art aspect ratio from framed cards.
        /// </summary>
        public override float ArtInverseAspectRatio => IsFullArt
            ? GameDatabase.UiData.CardFullArtInverseAspectRatio
            : GameDatabase.UiData.CardArtInverseAspectRatio;

        protected override IBuildCardTextData getBuildCardTextData()
        {
            return new BuildCardTextDataEditorCard(this);
        }

        /// <summary>
        /// Stored on info, not on this component.
        /// </summary>
        public uint Count
        {
            get => info.Count;
            set => info.Count = value;
        }

        public uint CountHighlighted
        {
            get => _CountHighlighted;
            private set => _CountHighlighted = value;
        }

        public uint CountPhantomHighlighted
        {
            get => _CountPhantomHighlighted;
            private set => _CountPhantomHighlighted = value;
        }

        public bool ShowNumericCount
        {
            // Wild cards always use the numeric count, whatever the flag says.
            get => (CardData?.type == CardType.Wild || _ShowNumericCount);
            set
            {
                _ShowNumericCount = value;
                SetupCountPlate();
            }
        }

        public bool ShowCountPlate { get; private set; }

        public override float Alpha
        {
            get => base.Alpha;
            set
            {
                // The base setter is skipped when the value has not changed.
                if (alpha != value)
                {
                    base.Alpha = value;
                }
            }
        }

        public void Awake()
        {
            awake();
            if (XDebug.Verify(countPanel != null))
            {
                // The count panel stays hidden until a ShowCount or ShowPipCount call turns the
                // plate on.
                countPanel.SetActive(false);
            }
        }

        protected override void OnEnable()
        {
            base.OnEnable();
            SetupCountPlate();
        }

        public override bool Setup(bool force = false, bool unselect = true)
        {
            // Returns false without calling base Setup when there is no info or no valid card id.
            if (!XDebug.Verify(info != null && Guid.IsValid))
            {
                return false;
            }
            var setup = base.Setup(force, unselect);
            if (setup)
            {
                var carddata = CardData;
                if (carddata != null)
                {
                    setupRarity(carddata);
                    setupAttackDefense(carddata);
                    setupManaCost(carddata);
                    CardUtil.SetupBurnColor(CardData, factionStripe, burnRing, Blank, nameText,
                        manaText, CardData.IsBurnable, BurnState.Available, IsFullArt, false, false);
                }
            }
            // The gallery button and the count plate are refreshed even when base Setup returns
            // false.
            SetupGalleryButton();
            SetupCountPlate();
            return setup;
        }

        private class BuildCardTextDataEditorCard : BuildCardTextDataBaseEditorCard
        {
            private readonly EditorCard Card;

            public BuildCardTextDataEditorCard(EditorCard card)
            {
                Card = card;
            }
        } // !BuildCardTextDataEditorCard
        
        public void ShowCount(uint count)
        {
            // The ShowNumericCount setter redraws before ShowCountPlate is set, so the final
            // redraw comes from SetupCount, once both flags are in place.
            ShowNumericCount = true;
            ShowCountPlate = true;
            SetupCount(count);
        }

        public void SetupCount(uint count)
        {
            Count = count;
            SetupCountPlate();
        }

        public void ShowPipCount(uint count, uint countHighlighted, uint countPhantomHighlighted)
        {
            ShowCountPlate = true;
            // This setter redraws at once, and SetupPipCount then redraws again with the new
            // counts. For Wild cards the plate stays numeric.
            ShowNumericCount = false;
            SetupPipCount(count, countHighlighted, countPhantomHighlighted);
        }

        public void SetupPipCount(uint count, uint countHighlighted, uint countPhantomHighlighted)
        {
            Count = count;
            CountHighlighted = countHighlighted;
            CountPhantomHighlighted = countPhantomHighlighted;
            SetupCountPlate();
        }

        public void SetupCardback(DeckCardback cardback)
        {
            CardUtil.SetupCardback(cardback, backMesh);
        }

        private void setupRarity(CardData carddata)
        {
            if (XDebug.Verify(raritySprite != null))
            {
                // Wild cards have no rarity symbol. For all other cards, the rarity enum value is
                // used as an index into raritySymbols.
                if (carddata.type == CardType.Wild)
                {
                    raritySprite.SetGameObjectActive(false);
                    return;
                }
                raritySprite.SetGameObjectActive(true);
                var sprite = GameDatabase.UiData.raritySymbols[(int) carddata.rarity];
                raritySprite.sprite = sprite;
            }
        }

        protected override void setupType(CardData carddata)
        {
            if (!XDebug.Verify(carddata != null && typeText != null))
            {
                return;
            }
            var sb = new StringBuilder();
            if (carddata.tags != null)
            {
                // Works on a copy of the tags, so reordering them for display does not change the
                // card data.
                var tags = new List<string>(carddata.tags);
                WorldDatabase.ReorderDisplayTags(tags);
                for (var i = 0; i < tags.Count; i++)
                {
                    // Null or empty tags are skipped, and so are tags whose localized text is
                    // empty. The separator goes only between entries that are written. For
                    // example, tags A, empty, B become A, separator, B.
                    if (tags[i] != null && tags[i] != "")
                    {
                        var s = Localization.Get(tags[i]);
                        if (s != null && s != "")
                        {
                            if (sb.Length > 0)
                            {
                                sb.Append(Localization.Get("TypeSeparator"));
                            }
                            sb.Append(s);
                        }
                    }
                }
            }
            typeText.text = sb.ToString();
        }

        private void setupAttackDefense(CardData carddata)
        {
            Sprite sprite = null;
            // The emblem sprite is indexed by the card type's enum value. Vanity cards take the
            // sprite at the same index in PrestigeCardEmblems. An out-of-range type leaves the
            // sprite null, and the emblem is hidden.
            if ((int)carddata.type < GameDatabase.UiData.CardEmblems.Length)
            {
                sprite = (carddata.IsVanity)
                    ? GameDatabase.UiData.PrestigeCardEmblems[(int) carddata.type]
                    : GameDatabase.UiData.CardEmblems[(int) carddata.type];
            }
            if (XDebug.Verify(powerEmblem != null))
            {
                if (sprite != null)
                {
                    powerEmblem.SetGameObjectActive(true);
                    powerEmblem.sprite = sprite;
                }
                else
                {
                    powerEmblem.SetGameObjectActive(false);
                }
            }

            // Creatures show attack in the power slot and health in the life slot. A variable
            // value is shown as "*".
            if (carddata.type == CardType.Creature)
            {
                lifeEmblem.SetGameObjectActive(true);
                powerText.SetGameObjectActive(true);
                lifeText.SetGameObjectActive(true);
                powerText.Text = (carddata.VariableAttack) ? "*"
                    : carddata.attack.ToString();
                lifeText.Text = (carddata.VariableHealth) ? "*"
                    : carddata.health.ToString();
            }
            else if (carddata.HasDurability)
            {
                powerText.SetGameObjectActive(true);
                powerText.Text = (carddata.VariableHealth) ? "*"
                    : carddata.health.ToString();
                lifeEmblem.SetGameObjectActive(false);
                lifeText.SetGameObjectActive(false);
            }
            else
            {
                lifeEmblem.SetGameObjectActive(false);
                powerText.SetGameObjectActive(false);
                lifeText.SetGameObjectActive(false);
            }
        }

        private void setupManaCost(CardData carddata)
        {
            if (manaText != null)
            {
                // Wild and Event cards show no mana number. A variable cost shows a star instead
                // of ClearCost.
                if (carddata.type != CardType.Wild && carddata.type != CardType.Event)
                {
                    manaText.SetGameObjectActive(true);
                    manaText.text = carddata.VariableCost ? "☆" : carddata.ClearCost.ToString();
                }
                else
                {
                    manaText.SetGameObjectActive(false);
                }
            }

            CardUtil.SetupColoredCostGems(carddata, new SAbilities(), manaCostSprite, manaGemBackground, GalleryButton?.transform);

            // Collects every SpriteRenderer among the direct children of the mana gem's parent,
            // which includes manaCostSprite itself, after CardUtil has set up the gems.
            var list = new List<SpriteRenderer>();
            foreach (Transform t in manaCostSprite.transform.parent)
            {
                var t2 = t.gameObject.GetComponent<SpriteRenderer>();
                if (t2 != null)
                {
                    list.Add(t2);
                }
            }
            manaCostSprites = list.ToArray();
        }

        public void SetupCountPlate()
        {
            // Nothing is drawn while the card is inactive. OnEnable calls this again, so the
            // latest counts appear once the card is enabled.
            if (!isActiveAndEnabled)
            {
                return;
            }

            // Unowned cards show the lock, and phantom cards get the phantom name colour.
            lockSprite.SetGameObjectActive(!IsOwned);
            if (nameText != null)
            {
                nameText.color = Phantom ? GameDatabase.UiData.CardNameColorPhantom : GameDatabase.UiData.CardNameColor;
            }

            // With no valid card, the whole count panel is hidden, whatever ShowCountPlate says.
            if (!Guid.IsValid || CardData == null)
            {
                countPanel.SetActive(false);
                return;
            }

            if (CardData != null)
            {
                setupArt(CardData);
            }
            var maxCount = GameDatabase.GetMaxCountInDeckByRarity(CardData.rarity);
            var numericCount = ShowNumericCount;

            countPanel.SetActive(ShowCountPlate);

            // In pip mode, only slots below the rarity limit are shown, and countPipsGlow must be
            // at least as long as countPips. Pips in the range from CountHighlighted minus
            // CountPhantomHighlighted up to CountHighlighted are phantom, with a red glow. Lower
            // highlighted pips are full with a green glow, other pips below Count are full with no
            // glow, and the rest are empty. For example, with limit 3, Count 3, highlighted 2 and
            // phantom 1, pip 0 is green, pip 1 is phantom and pip 2 is full. If the phantom count
            // is larger than the highlighted count, the uint subtraction wraps, and no pip is
            // phantom.
            for (var i = 0; i < countPips.Length; ++i)
            {
                var pip = countPips[i];
                var glow = countPipsGlow[i];
                if (XDebug.Verify(pip != null && glow != null))
                {
                    if (!numericCount && i < maxCount)
                    {
                        pip.SetGameObjectActive(true);
                        if (i < CountHighlighted && i >= (CountHighlighted - CountPhantomHighlighted))
                        {
                            pip.sprite = GameDatabase.UiData.cardCountPhantomInDeckPip;
                            glow.SetGameObjectActive(true);
                            glow.color = countPipGlowPhantomInDeck;
                        }
                        else if (i < CountHighlighted)
                        {
                            pip.sprite = GameDatabase.UiData.rarityCountFullPip[(int) CardData.rarity];
                            glow.SetGameObjectActive(true);
                            glow.color = countPipGlowInDeck;
                        }
                        else if (i < Count)
                        {
                            pip.sprite = GameDatabase.UiData.rarityCountFullPip[(int) CardData.rarity];
                            glow.SetGameObjectActive(false);
                        }
                        else
                        {
                            pip.sprite = GameDatabase.UiData.rarityCountEmptyPip[(int) CardData.rarity];
                            glow.SetGameObjectActive(false);
                        }
                    }
                    else
                    {
                        pip.SetGameObjectActive(false);
                    }
                }
            }

            if (XDebug.Verify(countPipPlus != null))
            {
                // The plus sign shows in pip mode when Count is over the limit. For example, 4
                // copies with a limit of 3 show three full pips and a plus.
                countPipPlus.SetGameObjectActive(!numericCount && Count > maxCount);
            }

            if (XDebug.Verify(countText != null))
            {
                countText.SetGameObjectActive(numericCount);
                // The text is updated even when it is hidden, so switching to numeric mode shows
                // the current count.
                countText.text = Count.ToString();
            }

            if (XDebug.Verify(countPlate != null))
            {
                Sprite platesprite;
                // Numeric mode uses the smaller plate sprite for the rarity.
                if (numericCount)
                {
                    platesprite = GameDatabase.UiData.rarityCountPlatesSmall[(int) CardData.rarity];
                }
                else
                {
                    platesprite = GameDatabase.UiData.rarityCountPlates[(int) CardData.rarity];
                }
                countPlate.sprite = platesprite;
            }
        }

        public void HideCount()
        {
            // Redraws only when the plate was showing, so repeated calls cost nothing.
            if (ShowCountPlate)
            {
                ShowCountPlate = false;
                SetupCountPlate();
            }
        }

        public void BeginDrag()
        {
            // Unselects the card and applies the selected-highlight colour, then turns off its
            // collider for the whole drag. EndDrag turns the collider back on and returns to Idle.
            SetState(State.Dragging);
            Unselect();
            EnableInteractableHighlight(GameDatabase.UiData.SelectedHighlightColor);
            enableCollider(false);
        }

        public void EndDrag()
        {
            SetState(State.Idle);
            enableCollider(true);
        }

        public override string ToString()
        {
            return $"EditorCard({Name})";
        }

        public static EditorCard InstantiateEditorCard(bool fullArt, Transform parent)
        {
            // Full-art cards come from the EditorCardEx prefab, and others from EditorCard. The
            // method returns null when the needed prefab is missing.
            if (fullArt)
            {
                return XDebug.Verify(GameDatabase.Prefabs.EditorCardEx != null)
                    ? Instantiate(GameDatabase.Prefabs.EditorCardEx, parent)
                    : null;
            }
            return XDebug.Verify(GameDatabase.Prefabs.EditorCard != null)
                ? Instantiate(GameDatabase.Prefabs.EditorCard, parent)
                : null;
        }
    } // !EditorCard
} // !BrisaTec.Ccg
