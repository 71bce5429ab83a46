/*
 * Shows one card as a row in the card tracker. The row holds the card's name, mana cost and gem
 * icons, rarity bar, burn colour and cropped art, and shows availability through text colour,
 * grayscale art and a row of status pips or a number. The owning CardTracker calls Init once to
 * register itself, then calls UpdateData whenever the card or its counts change. Card-specific
 * visuals are rebuilt only when the card itself changes, while availability is refreshed on every
 * call. Pointer enter, exit and click events go back to the tracker with this slug as the
 * argument.
 */
using BrisaTec.Util;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using UnityEngine.Serialization;

namespace BrisaTec.Ccg
{
    public class CardTrackerCardSlug : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler, IPointerClickHandler
    {
        /// <summary>
        /// Set only by UpdateData; comparing it with the incoming card decides whether the
        /// card-specific visuals are rebuilt.
        /// </summary>
        public CardData CardData { get; private set; }
        /// <summary>
        /// Read from shared UI data on each access and passed to CardUtil.GetSlugTexture to choose
        /// the art crop.
        /// </summary>
        public float ArtInverseAspectRatio { get { return GlobalSingleton<GameDatabase>.Instance.uiData.SlugArtInverseAspectRatio; } }

        public RawImage Art;
        public Image BurnColor;
        public Image ManaGem;
        public Image Border;
        public Image Rarity;
        public Text ManaCost;
        public Text Name;
        public Text CardCount;
        /// <summary>
        /// Each pip stands for one copy of the card; the list's count is also the threshold above
        /// which the numeric CardCount replaces the pips.
        /// </summary>
        public List<Graphic> StatusPips = new List<Graphic>();
        public Color PipColorAvailable = Color.white;
        public Color PipColorBurnt = Color.white;
        public Color PipColorUnavailable = Color.white;
        public Color PipColorHidden = Color.white;
        public Color TextColorAvailable = Color.white;
        public Color TextColorUnavailable = Color.white;

        CardTracker cardTracker;
        /// <summary>
        /// Gem images shown for the cost, with the ManaGem template as element zero; the list grows
        /// by cloning and never shrinks, and surplus entries are deactivated.
        /// </summary>
        List<Image> manaGems;
        /// <summary>
        /// Per-slug copy of the art material, so setting grayscale and texture offset or scale on
        /// one slug leaves others sharing the original unchanged.
        /// </summary>
        Material artMaterialInstance;

        void OnDestroy()
        {
            GameObjectUtil.SafeDestroyMaterial(ref artMaterialInstance);
        }

        /// <summary>
        /// Must run before pointer events arrive; the handlers below check the tracker reference
        /// and do nothing without it.
        /// </summary>
        public void Init(CardTracker cardTracker)
        {
            this.cardTracker = cardTracker;
        }

        /// <summary>
        /// gray marks the card as unavailable; count is the copies held, burnedCount how many of
        /// those are burnt, and totalCount the copies in all.
        /// </summary>
        public void UpdateData(CardData data, bool gray, uint count, uint burnedCount, uint totalCount)
        {
            // For the same card only availability needs refreshing, so the name, cost, rarity and
            // art work is skipped.
            if (CardData != data)
            {
                CardData = data;

                if (XDebug.Verify(Name != null))
                {
                    Name.text = Localization.Get(CardData.name).ToUpper();
                }

                if (XDebug.Verify(ManaCost != null))
                {
                    ManaCost.text = CardData.ConvertedManaCost.ToString();
                }

                if (XDebug.Verify(ManaGem != null))
                {
                    // First use seeds the list with the template gem itself, so the template is
                    // reused rather than duplicated.
                    if (manaGems == null)
                    {
                        manaGems = new List<Image>();
                        manaGems.Add(ManaGem);
                    }

                    // A zero or negative total hides every gem, the template included.
                    int manaGemCount = CardData.TotalGemCost;
                    if (manaGemCount <= 0)
                    {
                        foreach (Image manaGem in manaGems)
                        {
                            manaGem.gameObject.SetActive(false);
                        }
                    }
                    else
                    {
                        // Clones go under the template's parent, so the layout places them beside
                        // it.
                        while (manaGems.Count < manaGemCount)
                        {
                            manaGems.Add(Instantiate<Image>(ManaGem, ManaGem.transform.parent, false));
                        }

                        // Gems are filled in mana type order over the six types. Example: two of
                        // type 0 and one of type 3 give gems 0 and 1 the type 0 symbol and gem 2
                        // the type 3 symbol. The loop indexes the list in order, so the per-type
                        // costs must add up to no more than TotalGemCost, the size the list was
                        // grown to.
                        int manaGemIndex = 0;
                        for (int manaType = 0; manaType < 6; ++manaType)
                        {
                            int gemCount = CardData.GetCost(manaType);
                            for (int gemIndex = 0; gemIndex < gemCount; ++gemIndex)
                            {
                                Image manaGem = manaGems[manaGemIndex++];
                                manaGem.sprite = GlobalSingleton<GameDatabase>.Instance.uiData.manaSymbols[manaType];
                                manaGem.gameObject.SetActive(true);
                            }
                        }

                        // Hides gems left over from an earlier card with a larger cost.
                        for (int inactiveManaGemIndex = manaGemIndex; inactiveManaGemIndex < manaGems.Count; ++inactiveManaGemIndex)
                        {
                            manaGems[inactiveManaGemIndex].gameObject.SetActive(false);
                        }
                    }
                }

                if (XDebug.Verify(Rarity != null))
                {
                    // Rarity and burn are enums cast to int and used as indexes into UI data
                    // arrays.
                    Rarity.sprite = GlobalSingleton<GameDatabase>.Instance.uiData.SlugRarityBar[(int)CardData.rarity];
                }

                BurnColor.color = GlobalSingleton<GameDatabase>.Instance.uiData.BurnCircleColor[(int)CardData.burn];

                // Created lazily for the first card, then kept and reused for later cards;
                // OnDestroy releases it.
                if (artMaterialInstance == null)
                {
                    artMaterialInstance = Instantiate(Art.material);
                    Art.material = artMaterialInstance;
                }

                // Without valid slug art, the texture and its offset and scale keep their earlier
                // values.
                if (CardData.slug.IsValid)
                {
                    Texture2D texture;
                    Vector2 offset, scale;
                    CardUtil.GetSlugTexture(CardData, ArtInverseAspectRatio, out texture, out offset, out scale);
                    Art.texture = texture;
                    Art.material.mainTextureOffset = offset;
                    Art.material.mainTextureScale = scale;
                }
            }

            if (XDebug.Verify(Name != null))
            {
                Name.color = gray ? TextColorUnavailable : TextColorAvailable;
            }

            long statusPipCount = StatusPips != null ? StatusPips.Count : 0;
            if (XDebug.Verify(CardCount != null))
            {
                // Example with four pips: a count of 5 shows the text "5" and hides all pips,
                // while a count of 3 hides the text and uses the pips.
                CardCount.gameObject.SetActive(count > statusPipCount);
                CardCount.text = count.ToString();
            }

            if (artMaterialInstance != null)
            {
                // Grayscale is a float shader property: 1 for unavailable, 0 otherwise.
                artMaterialInstance.SetFloat("_Grayscale", gray ? 1 : 0);
            }

            // Toggle the art component so the graphic is rerendered with the changed material.
            bool artEnabled = Art.enabled;
            Art.enabled = false;
            Art.enabled = artEnabled;

            if (XDebug.Verify(Border != null))
            {
                Border.color = gray ? Color.gray : Color.white;
            }


            // Pip colours run from the left: available copies, then burnt copies, then copies not
            // held up to totalCount, then hidden. Example with four pips, count 3, burnedCount 1
            // and totalCount 4: pips 0 and 1 are available, pip 2 is burnt and pip 3 is
            // unavailable.
            for (int i = 0; i < StatusPips.Count; ++i)
            {
                Graphic statusPip = StatusPips[i];
                if (XDebug.Verify(statusPip != null))
                {
                    if (count > statusPipCount)
                    {
                        statusPip.gameObject.SetActive(false);
                    }
                    else if (i < count - burnedCount)
                    {
                        statusPip.gameObject.SetActive(true);
                        statusPip.color = PipColorAvailable;
                    }
                    else if (i < count)
                    {
                        statusPip.gameObject.SetActive(true);
                        statusPip.color = PipColorBurnt;
                    }
                    else if (i < totalCount)
                    {
                        statusPip.gameObject.SetActive(true);
                        statusPip.color = PipColorUnavailable;
                    }
                    else
                    {
                        statusPip.gameObject.SetActive(false);
                    }
                }
            }
        }

        public void OnPointerEnter(PointerEventData eventData)
        {
            if (XDebug.Verify(cardTracker != null))
            {
                // Passes this slug so the tracker knows which card is hovered.
                cardTracker.OnPointerEnter(this);
            }
        }

        public void OnPointerExit(PointerEventData eventData)
        {
            // Returning early keeps exit events from reaching the tracker once the game controller
            // is no longer valid.
            if (!GameController.IsGameValid)
            {
                // Game is being torn down.
                return;
            }

            if (XDebug.Verify(cardTracker != null))
            {
                cardTracker.OnPointerExit(this);
            }
        }

        public void OnPointerClick(PointerEventData eventData)
        {
            if (XDebug.Verify(cardTracker != null))
            {
                cardTracker.OnPointerClick(this);
            }
        }
    }
}
