/*
 * Sets up one deck-list slug for a card and keeps it current. Init runs the base setup, then fills
 * the cost text, rarity bar, burn colour, type emblem, background and border from CardData and the
 * shared UI data. initManaGems builds a column of mana gem images from a pooled list. UpdateCount
 * later shows the number of copies and a grayscale "phantom" look, and it does work only when the
 * count or the phantom flag changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using BrisaTec.Util;
using UnityEngine;
using UnityEngine.UI;

namespace BrisaTec.Ccg
{
    public class CardSlug : BaseCardSlug
    {
        public TextMeshProUGUI CostText; // Resource cost

        public TextMeshProUGUI         CountText; // Number of copies
        public Image                   ManaGem;   // Prefab used for gem images
        public List<Image>             Gems = new List<Image>(); // Gem image instances
        public Image                   BurnColor; // Color of burn
        public Image                   CardType;  // Class/faction for the card
        public Image                   Rarity;    // Card's rarity
        public Image                   Border;

        /// <summary>
        /// Starting at -1 means the first UpdateCount call with any non-negative count differs from
        /// this value, so it always applies the display.
        /// </summary>
        private int                      count = -1; // Should be instantiated to a non-positive whole number.
        public  int                      Count => count;
        public  bool                     Phantom { get; set; }
        public  EditorCard               EditorCard => Card as EditorCard;
        public override float            ArtInverseAspectRatio => GameDatabase.Instance.uiData.SlugArtInverseAspectRatio;
        /// <summary>
        /// The list index is the total gem count, and each entry holds that many y offsets added to
        /// the prefab's anchored position. For two gems the offsets are +0.14 and -0.14, centred on
        /// the prefab; entries stop at four gems.
        /// </summary>
        private static List<List<Vector2>> GemPositions = new List<List<Vector2>>
        {
            new List<Vector2>(),
            new List<Vector2>
            {
                new Vector2(0, 0)
            },
            new List<Vector2>
            {
                new Vector2(0f, 0.14f),
                new Vector2(0, -0.14f),
            },
            new List<Vector2>
            {
                new Vector2(0f, 0.2f),
                new Vector2(0, 0),
                new Vector2(0, -0.2f)
            },
            new List<Vector2>
            {
                new Vector2(0f, 0.28f),
                new Vector2(0, 0.093333f),
                new Vector2(0, -0.093333f),
                new Vector2(0, -0.28f)
            }
        };
        

        /// <summary>
        /// The full-art flag on the card data picks which card variant is made, parented under this
        /// slug.
        /// </summary>
        public override BaseEditorCard InstantiateCard(CardData cardData) => EditorCard.InstantiateEditorCard(cardData.IsFullArt, transform);

        public override void Init(BaseEditorCard baseCard)
        {
            base.Init(baseCard);

            // A variable cost shows a star in place of the converted mana cost.
            if (CostText != null)
                CostText.text = CardData.VariableCost ? "☆" : CardData.ConvertedManaCost.ToString();

            initManaGems();

            if (XDebug.Verify(Rarity != null))
                Rarity.sprite = GameDatabase.Instance.uiData.SlugRarityBar[(int) CardData.rarity];

            if (XDebug.Verify(BurnColor != null))
                BurnColor.color = GameDatabase.Instance.uiData.BurnCircleColor[(int) CardData.burn];

            if (XDebug.Verify(CardType != null))
            {
                Sprite sprite = null;
                // If the type index is past the end of CardEmblems, or the sprite there is null,
                // the emblem object is hidden instead of indexing out of range.
                if ((int) CardData.type < GameDatabase.Instance.uiData.CardEmblems.Length)
                    sprite = GameDatabase.Instance.uiData.CardEmblems[(int) CardData.type];
                
                if (sprite != null)
                {
                    CardType.gameObject.SetActive(true);
                    CardType.sprite = GameDatabase.Instance.uiData.CardEmblems[(int) CardData.type];
                }
                else
                    CardType.gameObject.SetActive(false);
            }

            // IsVanity picks the prestige versions of both the background and the border sprites.
            if (XDebug.Verify(Background != null))
                Background.sprite = CardData.IsVanity ? GameDatabase.UiData.CardSlugPrestigeBackground : GameDatabase.UiData.CardSlugBackground;

            if (XDebug.Verify(Border != null))
                Border.sprite = CardData.IsVanity ? GameDatabase.UiData.CardSlugPrestigeBorder : GameDatabase.UiData.CardSlugBorder;
        }

        void initManaGems()
        {
            if (XDebug.Verify(ManaGem != null && Canvas != null))
            {
                // The prefab only serves as the template for clones, so it stays hidden itself.
                ManaGem.gameObject.SetActive(false); // prefab should not be displayed
                
                int numGems = CardData.TotalGemCost;
                // GemPositions has five entries, so this passes only for 0 to 4 gems; otherwise no
                // gem is placed or hidden.
                if (XDebug.Verify(numGems < GemPositions.Count))
                {
                    List<Vector2> positions = GemPositions[numGems];
                    int count = 0;

                    // If this check fails, count stays 0, and the loop at the end hides every
                    // pooled gem.
                    if (XDebug.Verify(positions != null && positions.Count == numGems))
                    {
                        Vector2 basePosition = Vector2.zero;
                        var gemRectTransform = ManaGem.GetComponent<RectTransform>();
                        if(XDebug.Verify(gemRectTransform != null))
                            basePosition = gemRectTransform.anchoredPosition;
                        
                        // Walks six cost kinds and places GetCost(i) gems of each kind, using
                        // manaSymbols[i]. The running count indexes positions, so the total over
                        // all six kinds has to match numGems. Example: one gem of kind 0 and two
                        // of kind 3 give numGems 3. The kind-0 gem goes at +0.2, and the kind-3
                        // gems go at 0 and -0.2.
                        for (int i = 0; i < 6; ++i)
                        {
                            for (int j = 0; j < CardData.GetCost(i); ++j)
                            {
                                Image gem;
                                // Gems made by earlier Init calls are reused before new clones are
                                // made under the canvas.
                                if (count < Gems.Count)
                                    gem = Gems[count];
                                else
                                {
                                    gem = Instantiate(ManaGem, Canvas.transform, false);
                                    Gems.Add(gem);
                                }

                                RectTransform anchoredPosition = gem.GetComponent<RectTransform>();
                                if (XDebug.Verify(anchoredPosition != null))
                                    anchoredPosition.anchoredPosition = basePosition + positions[count];
                                
                                gem.sprite = GameDatabase.Instance.uiData.manaSymbols[i];

                                gem.gameObject.SetActive(true);
                                
                                ++count;
                            }
                        }
                    }
                    
                    // Hides pooled gems left over from an earlier layout that needed more gems.
                    for (int i = count; i < Gems.Count; ++i)
                        Gems[i].gameObject.SetActive(false);
                }
            }
        }

        /// <summary>
        /// Unity's OnDestroy message is passed on to the base onDestroy cleanup.
        /// </summary>
        void OnDestroy() => onDestroy();

        public override void OnUnzoomed()
        {
            base.OnUnzoomed();

            // remove count text
            if (EditorCard != null)
                EditorCard.HideCount();
        }

        public void UpdateCount(int newCount, bool phantom = false)
        {
            // Nothing changes when both the count and the phantom flag match the current state.
            if (count != newCount || Phantom != phantom)
            {
                count = newCount;
                Phantom = phantom;
                CountText.text = count.ToString();
                // A single copy hides the number and uses the single-copy art mask. Every other
                // count, including 0, shows the number and uses the numbered mask.
                if (count == 1)
                {
                    CountText.gameObject.SetActive(false);
                    if (artMaterialInstance != null)
                        artMaterialInstance.SetTexture("_AlphaTex", GameDatabase.Instance.uiData.SlugArtMaskSingle);
                }
                else
                {
                    CountText.gameObject.SetActive(true);
                    if (artMaterialInstance != null)
                        artMaterialInstance.SetTexture("_AlphaTex", GameDatabase.Instance.uiData.SlugArtMaskNumber);
                }

                // Phantom slugs get a grayscale value of 1 in the art material, and the others get
                // 0.
                if (artMaterialInstance != null)
                    artMaterialInstance.SetFloat("_Grayscale", phantom ? 1 : 0);

                // Turning Art off and on again makes the UI graphic rebuild with the material
                // changes above, and it ends with Art in the enabled state it had before.
                bool enabled = Art.enabled;
                Art.enabled = false;
                Art.enabled = enabled;

                if (XDebug.Verify(Name != null))
                    Name.color = phantom ? GameDatabase.UiData.SlugNameColorPhantom : GameDatabase.UiData.SlugNameColor;

                if (XDebug.Verify(Border != null))
                    Border.color = phantom ? GameDatabase.UiData.SlugBorderColorPhantom : GameDatabase.UiData.SlugBorderColor;
            }
        }

        /// <summary>
        /// The empty override keeps the card size as given and skips any resizing the base class
        /// would do.
        /// </summary>
        protected override void adjustCardSize(ref Vector3 cardSize) { }
    }
}
