using System;
using System.Collections.Generic;
using BrisaTec.Util;
using UnityEngine;
using UnityEngine.UI;

namespace BrisaTec.Ccg
{
    public class CardTooltipCollection : UITooltip, IRefreshText
    {
        public CanvasGroup CanvasGroup;
        public ScrollRect ScrollRect;
        public GameObject PageBreak;
        public Margin Margins;
        public Graphic Background;

        public CardTooltip TooltipPrefab;
        public CardTooltipCard TooltipCardPrefab;
        public CardTooltipCard TooltipRelicCardPrefab;
        public CardTooltip TooltipCardTextPrefab;
        public CardTooltip TooltipCardTagsPrefab;
        public CardTooltipModifiers TooltipCardModifiersPrefab;

        //============================
        // private members
        //============================
        bool isEditor;
        bool hasGutter;
        bool fullZoom;
        bool computeExtentsOnly;
        CardTooltipPosition positionHint;
        GameObject cardobj;
        GUID cardguid;
        Vector2 margins;
        float anchorY;
        UnityEngine.Coroutine resizeCoroutine;
        List<ICardTooltip> tooltips = new List<ICardTooltip>();

        public float Spacing = 10f;

        public bool IsEditor
        {
            get { return isEditor; }
        }

        public bool IsFullZoom
        {
            get { return fullZoom; }
        }

        public static string Style = "card";

        //---------------------------------------------------------------------------------------
        // Show/Hide/Update Card Tooltips.
        //---------------------------------------------------------------------------------------
        /// <summary>
        /// Show a card tooltip. Returns true if there were tooltips to display. Returns false if there were not.
        /// Callers can pass in a customTooltipFunc that injects additional tooltips into the collection.
        /// </summary>
        public static bool Show(GameObject go, CardData carddata, SAbilities abilities, int energy, int owner, bool isEditor, bool fullZoom = false, bool immediate = false, CardTooltipPosition positionHint = null, Func<CardTooltipCollection, bool> customTooltipFunc = null)
        {
            if (!XDebug.Verify(SceneSingleton<TooltipManager<UITooltip>>.IsInstantiated && GlobalSingleton<GameDatabase>.Instance.prefabs.CardTooltipCollection != null))
                return false;

            if (!HasTooltips(go, carddata, abilities, energy, isEditor, customTooltipFunc))
                return false;

            // Full zoom and immediate requests appear with no delay. Hover requests wait for the
            // configured CardTooltipDelay.
            var delay = (fullZoom || immediate) ? 0f : GameDatabase.UiData.CardTooltipDelay;
            // Clone immediately so our tooltip-generation function doesn't rely on anything later being the same.
            abilities = abilities.Clone();
            TooltipManager<UITooltip>.ShowTooltipEx(
                go,
                Vector2.zero,
                GlobalSingleton<GameDatabase>.Instance.prefabs.CardTooltipCollection,
                Style,
                delay,
                tt => setTooltipValues(go, tt as CardTooltipCollection, carddata, abilities, energy, owner, isEditor, fullZoom, positionHint, customTooltipFunc));
            return true;
        }

        public static bool ComputeExtents(CardData carddata, SAbilities abilities, int energy, int owner, bool isEditor, bool fullZoom, Func<CardTooltipCollection, bool> customTooltipFunc, out Vector2 size, out float anchoredHeight, out float scale, out float spacing)
        {
            size = Vector2.zero;
            scale = 1f;
            anchoredHeight = 0f;
            spacing = 0f;

            if (!XDebug.Verify(SceneSingleton<TooltipManager<UITooltip>>.IsInstantiated))
                return false;

            CardTooltipCollection tooltipCollection = SceneSingleton<TooltipManager<UITooltip>>.Instance.GetOrCreateCardTooltipCollectionTemplate();
            if (!XDebug.Verify(tooltipCollection != null))
                return false;

            return tooltipCollection.computeExtents(carddata, abilities, energy, owner, isEditor, fullZoom, customTooltipFunc, ref size, ref anchoredHeight, ref scale, ref spacing);
        }

        /// <summary>
        /// Update an already-created tooltip.
        /// </summary>
        public static void Update(GameObject go, CardData carddata, SAbilities abilities, int energy, int owner, bool isEditor, bool fullZoom, CardTooltipPosition positionHint = null, Func<CardTooltipCollection, bool> customTooltipFunc = null)
        {
            // isEditor is passed as false here, so the check uses only visible effect flags and
            // revealed abilities, whatever isEditor the caller passes.
            if (!HasTooltips(go, carddata, abilities, energy, false, customTooltipFunc))
                return;

            if (!XDebug.Verify(SceneSingleton<TooltipManager<UITooltip>>.IsInstantiated))
                return;

            // Clone immediately so our tooltip-generation function doesn't rely on anything later being the same.
            abilities = abilities.Clone();
            TooltipManager<UITooltip>.UpdateTooltip(go, Vector2.zero, Style, tt => setTooltipValues(go, tt as CardTooltipCollection, carddata, abilities, energy, owner, isEditor, fullZoom, positionHint, customTooltipFunc));
        }

        static bool setTooltipValues(GameObject go, CardTooltipCollection tooltipCollection, CardData carddata, SAbilities abilities, int energy, int owner, bool isEditor, bool fullZoom, CardTooltipPosition positionHint, Func<CardTooltipCollection, bool> customTooltipFunc)
        {
            if (go == null || tooltipCollection == null)
                return false;

            return tooltipCollection.Init(go, carddata, abilities, energy, owner, isEditor, fullZoom, positionHint, customTooltipFunc);
        }

        public static void Hide(GameObject go)
        {
            TooltipManager<UITooltip>.HideTooltip(go);
        }

        public static void HideAll()
        {
            TooltipManager<UITooltip>.HideAll(Style);
        }

        public static bool IsTooltipVisible(GameObject go)
        {
            return TooltipManager<UITooltip>.IsTooltipVisible(go, Style);
        }

        //============================
        // private methods
        //============================

        /// <summary>
        /// Checks if we would show any tooltips for the provided parameters.
        /// </summary>
        public static bool HasTooltips(GameObject go, CardData carddata, SAbilities abilities, int energy, bool isEditor, Func<CardTooltipCollection, bool> customTooltipFunc = null)
        {
            // customTooltipFunc is called with null here to ask whether it would add panels. It
            // must handle a null collection and must not build anything in that case.
            if (customTooltipFunc != null && customTooltipFunc(null))
                return true;

            if (carddata.type == CardType.Wild)
                return true;

            if (carddata.type == CardType.Event)
            {
                if (carddata.HasTag("Boost") || carddata.HasTag("Cull"))
                    return true;
            }

            if (carddata.HasEnergy)
            {
                if (energy >= 0 && isRevealedToLocalPlayer(go))
                {
                    CardAbilityData data = MTSingleton<CardAbilityDatabase>.Instance.Energy;
                    if (XDebug.Verify(data != null))
                    {
                        if (!string.IsNullOrEmpty(data.tooltip))
                            if (GlobalSingleton<ClientController>.Instance.GetShowAbilityTooltip(data.guid))
                                return true;
                    }
                }
            }

            // Created lazily and shared across both loops and the recursion, so that an ability
            // reached twice is checked only once. This matches the duplicate handling in
            // createTooltips.
            HashSet<GUID> createdGuids = null;

            CardEffectFlagSet visibleEffectFlags = getVisibleEffectFlags(carddata, abilities, isEditor);
            foreach (CardEffect.KeywordData keywordData in CardEffect.KeywordList)
            {
                int cachedValue = 0;
                if (GlobalSingleton<ClientController>.Instance.GetShowAbilityTooltip(keywordData.data.guid) && hasKeyword(keywordData, carddata, abilities, visibleEffectFlags, out cachedValue))
                {
                    string[] values = null;
                    if (cachedValue != 0)
                        values = new string[] { cachedValue.ToString() };

                    // hasTooltip returns true as soon as any panel would appear. The remaining
                    // keywords are then not examined.
                    if (hasTooltip(
                            ref createdGuids,
                            CreateDummyAbility(keywordData.data, values)))
                    {
                        return true;
                    }
                }
            }

            foreach (SCardAbility ability in abilities.GetAbilities(carddata))
            {
                if (!ability.ShouldShowAbilityTooltip)
                    continue;

                if (!isEditor && !Player.IsAbilityRevealedToLocalPlayer(ability))
                    continue;

                if (!GlobalSingleton<ClientController>.Instance.GetShowAbilityTooltip(ability.Data.guid))
                    continue;

                // A related-card reference is enough for a panel even when the ability has no
                // tooltip text of its own.
                if (ability.Data.CardTooltipGuid != GUID.Invalid)
                    return true;

                if (hasTooltip(ref createdGuids, ability))
                    return true;
            }

            return false;
        }


        public bool Init(GameObject cardobj, CardData carddata, SAbilities abilities, int energy, int owner, bool isEditor, bool fullZoom, CardTooltipPosition positionHint, Func<CardTooltipCollection, bool> customTooltipFunc)
        {
            if (!XDebug.Verify(carddata != null && ScrollRect != null))
                return false;

            clear();

            // Cache the values used by positionTooltips.
            this.cardobj = cardobj;
            // These fields are read later, when the manager positions the tooltip through SetBias,
            // and not only during this call.
            cardguid = carddata.guid;
            this.isEditor = isEditor;
            // hasGutter has to be set before createTooltips, because every panel's Init receives
            // it.
            hasGutter = hasIcon(carddata, abilities, energy);
            this.fullZoom = fullZoom;
            this.positionHint = positionHint;

            computeExtentsOnly = false;

            // The faction material is chosen by the card's burn value, and the index is checked
            // against the material array first.
            if (XDebug.Verify(Background != null && GameDatabase.UiData.FactionTooltipMaterial != null && (int)carddata.burn < GameDatabase.UiData.FactionTooltipMaterial.Length))
                Background.material = GameDatabase.UiData.FactionTooltipMaterial[(int)carddata.burn];

            // Tooltip creation can be somewhat slow, but we should only need to do it once per card hover.
            createTooltips(carddata, owner, isEditor, abilities, energy, customTooltipFunc);

            // Positioning has to happen after we know what kind of tooltips is in there and how tall.
            positionTooltips();

            if (CanvasGroup != null)
            {
                // Only a full-zoom stack takes input, so it can be scrolled. A hover stack lets
                // raycasts pass through to the card underneath.
                CanvasGroup.interactable = fullZoom;
                CanvasGroup.blocksRaycasts = fullZoom;
            }

            // The stack counts as shown only when at least one panel was created, including panels
            // added by customTooltipFunc.
            return tooltips != null && tooltips.Count > 0;
        }

        /// <summary>
        /// Measures a stack without showing it by building it on a shared template instance.
        /// cardobj is cleared, so hasIcon and isRevealedToLocalPlayer treat the card as revealed.
        /// computeExtentsOnly prevents related-card panels from being filled in.
        /// </summary>
        private bool computeExtents(CardData carddata, SAbilities abilities, int energy, int owner, bool isEditor, bool fullZoom, Func<CardTooltipCollection, bool> customTooltipFunc, ref Vector2 tooltipSize, ref float anchoredHeight, ref float tooltipScaling, ref float tooltipSpacing)
        {
            // Clear previous values.
            clear();
            cardobj = null;

            // Cache the values used by positionTooltips.
            cardguid = carddata.guid;
            this.isEditor = isEditor;
            hasGutter = hasIcon(carddata, abilities, energy);
            this.fullZoom = fullZoom;

            // Force it to only computed extents.
            computeExtentsOnly = true;

            // Create tooltips for computing sizes and positions.
            createTooltips(carddata, owner, isEditor, abilities, energy, customTooltipFunc);
            positionTooltips();

            // We can't access rect.size if the tooltip hasn't been placed.
            computeTooltipSizeAndScaling(ref tooltipSize, ref anchoredHeight, ref tooltipScaling, ref tooltipSpacing);

            return true;
        }

        private void positionTooltips()
        {
            if (!XDebug.Verify(ScrollRect != null && ScrollRect.viewport != null && ScrollRect.content != null))
                return;


            // Calculate difference between rect and viewport.
            // inRect any padding between content and rect edge,
            // plus width of scrollbar.
            // We'll shift the position of the tooltip
            // A) Leftwards, by half the amount that the rect extends beyond the viewport, and
            // B) Downwards, by half the amount that the rect extends below the viewport.
            margins = Vector2.zero;
            RectTransform rect =  GetComponent<RectTransform>();
            Rect viewport = ScrollRect.viewport.rect;
            Rect content = ScrollRect.content.rect;
            float contentWidth = ScrollRect.content.rect.width;

            if (rect != null)
            {
                // Height and width difference between rect and content.
                margins = new Vector2(XMath.Max(rect.rect.width - contentWidth, 0f), XMath.Max(rect.rect.height - viewport.height, 0f));
            }

            // Update the size of the tooltips so the ScrollRect can compute the correct content size.
            bool first = true;
            // The tooltips are stacked top to bottom in list order, with Spacing only between
            // neighbours. For example, heights of 40 and 60 with a spacing of 10 give offsets of 0
            // and 50 and a total of 110.
            float rectHeight = 0;
            foreach(var tooltip in tooltips)
            {
                if (tooltip == null)
                
                    continue;
            
                float tooltipHeight = tooltip.CalculateHeight(contentWidth);
                
                if(!first)
                    rectHeight = rectHeight + Spacing;
            
                tooltip.SetPositionAndHeight(rectHeight, tooltipHeight);
                rectHeight = rectHeight + tooltipHeight;
                first = false;
            }

            // Size the viewport component to be the sum of its subcomponent heights.
            ScrollRect.content.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, rectHeight);

            // Set the height to fit our contents plus the margins.
            if (rect != null)
                rect.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, rectHeight + margins.y);

            return;
        }
        
        public void Resize()
        {
            MonoBehaviourUtil.SafeStartSingleCoroutine(this, ref resizeCoroutine, resize());
        }

        /// <summary>
        /// Runs at the end of the frame, so the content rect reflects the layout of the current
        /// frame. Resize() keeps only one such coroutine running at a time.
        /// </summary>
        System.Collections.IEnumerator resize()
        {
            yield return new WaitForEndOfFrame();

            RectTransform rt = GetComponent<RectTransform>();

            Rect content = ScrollRect.content.rect;
            Rect old = rt.rect; // size
            Vector3 lp = rt.localPosition; // translation
            float s = rt.localScale.x; // zoom
            // Does nothing when the content plus the vertical margin already matches the current
            // height.
            if (XMath.Approximately(content.height + margins.y, rt.rect.height))
            {
                // no need to resize, return
                yield break;
            }

            float height = content.height + margins.y;
            if (height <= rt.rect.height)
            {
                // shrink to desired size
                rt.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, height);
                // Shrinking keeps the top edge at anchorY. Half of the scaled height is subtracted
                // to get the centre.
                rt.localPosition = new Vector2(lp.x, anchorY - height * s / 2);
            }
            else
            {
                Vector2 tooltipMin, tooltipMax;
                float canvasWidth, canvasHeight;
                // Growing is skipped while the scale is below 1, because the measured heights are
                // then not reliable. In that case the rect keeps its current height.
                if (rt.localScale.x >= 1f // the tooltip isn't zoomed in by fading, which messes height calculation
                    && SceneSingleton<TooltipManager<UITooltip>>.Instance.GetCanvasCoordinates(out tooltipMin, out tooltipMax, out canvasWidth, out canvasHeight))
                {
                    // try to fit content as well as possible
                    float halfParentHeight = old.height / 2;
                    float cardMarker = tooltipMax.y;
                    // Growth is limited to the room between the current top edge and tooltipMax.y,
                    // converted back into unscaled units by dividing by the scale.
                    float availablSpace = (lp.y + halfParentHeight - cardMarker) / s;
                    height = height < availablSpace ? height : availablSpace;
                    rt.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, height);
                    rt.localPosition = new Vector2(lp.x, anchorY - height * s / 2);
                }
            }
        }

        // Populate the cardtooltip collection with tooltips applicable to the card.
        private void createTooltips(CardData carddata, int owner, bool isEditor, SAbilities abilities, int energy, Func<CardTooltipCollection, bool> customTooltipFunc)
        {
            // Custom panels are created first, so they appear at the top of the stack.
            if (customTooltipFunc != null)
                customTooltipFunc(this);

            var uiData = GlobalSingleton<GameDatabase>.Instance.uiData;

            // Card tooltips.
            List<GUID> cardTooltips = null;

            // Wild tooltip (optionally shown for wild card).
            if (carddata.type == CardType.Wild)
            {
                // The title key joins the set, burn and rarity keys with no separators, and the
                // set key comes first.
                string titleKey = string.Format("WildCard{0}{1}{2}",
                    CardSetData.GetSetStringKey(carddata.set),
                    ManaTypeExtensions.GetStringKey(carddata.burn),
                    RarityData.GetStringKey(carddata.rarity));
                CreateTooltip(Localization.Get(titleKey), Localization.Get("WildCardTooltip"));
            }

            if (carddata.type == CardType.Event)
            {
                if (carddata.HasTag("Boost"))
                {
                    // Boost takes priority over Cull. A card with both tags gets only the Boost
                    // panel, and both use the text key "<name>Text".
                    string key = carddata.name + "Text";
                    CreateTooltip(Localization.Get("Boost"), Localization.Get(key));
                }
                else if (carddata.HasTag("Cull"))
                {
                    string key = carddata.name + "Text";
                    CreateTooltip(Localization.Get("Cull"), Localization.Get(key));
                }
            }

            // Energy tooltip.
            if (carddata.HasEnergy)
            {
                if (energy >= 0 && isRevealedToLocalPlayer(cardobj))
                {
                    if (XDebug.Verify(TooltipPrefab != null && ScrollRect != null && ScrollRect.content != null))
                    {
                        CardAbilityData data = MTSingleton<CardAbilityDatabase>.Instance.Energy;
                        if (XDebug.Verify(data != null))
                        {
                            if (!string.IsNullOrEmpty(data.tooltip) && GlobalSingleton<ClientController>.Instance.GetShowAbilityTooltip(data.guid))
                                CreateTooltip(Localization.Get("Energy"),
                                    Localization.GetFormatted("EnergyTooltip", energy),
                                    uiData.CreatureEnergyIcon);
                        }
                    }
                }
            }

            // Keyword tooltips.
            CardEffectFlagSet visibleEffectFlags = getVisibleEffectFlags(carddata, abilities, isEditor);

            // A guid is shown at most once across keywords, abilities, Awaken and addition panels.
            // Whichever source reaches a guid first decides its values and its position in the
            // stack.
            HashSet<GUID> createdGuids = new HashSet<GUID>();
            foreach (CardEffect.KeywordData keywordData in CardEffect.KeywordList)
            {
                if (GlobalSingleton<ClientController>.Instance.GetShowAbilityTooltip(keywordData.data.guid) == false)
                    continue;

                int cachedValue = 0;
                if (!hasKeyword(keywordData, carddata, abilities, visibleEffectFlags, out cachedValue))
                    continue;

                string[] values = null;
                if (cachedValue != 0)
                    values = new string[] { cachedValue.ToString() };

                createTooltip(createdGuids, CreateDummyAbility(keywordData.data, values));
            }

            foreach (SCardAbility ability in abilities.GetAbilities(carddata))
            {
                if (!ability.ShouldShowAbilityTooltip)
                    continue;

                if (!isEditor && !Player.IsAbilityRevealedToLocalPlayer(ability))
                    continue;

                if (!GlobalSingleton<ClientController>.Instance.GetShowAbilityTooltip(ability.Data.guid))
                    continue;

                // Related cards are collected without duplicates and added after all ability
                // panels, so they always appear at the bottom.
                if (ability.Data.CardTooltipGuid != GUID.Invalid)
                    XList.AddIfNotContains(XList.GetAndCreateIfNull(ref cardTooltips), ability.Data.CardTooltipGuid);

                createTooltip(createdGuids, ability);
            }

            if (cardTooltips != null)
            {
                // Note: We may want to have these use UITooltip instead.
                foreach (GUID guid in cardTooltips)
                    createTooltipCard(guid, carddata.set, carddata.IsVanity, owner, isEditor);
            }
        }

        /// <summary>
        /// This is the query-only counterpart of createTooltip(HashSet, SCardAbility). It marks
        /// guids in the same order, so answers match what would be built.
        /// </summary>
        private static bool hasTooltip(ref HashSet<GUID> createdGuids, SCardAbility ability)
        {
            // Abilities themselves.
            if (XHashSet.NotNullAndContains(ref createdGuids, ability.Data.guid))
                return false;

            XHashSet.GetOrCreate(ref createdGuids).Add(ability.Data.guid);

            if (!string.IsNullOrEmpty(ability.Data.tooltip))
                return true;

            // Abilities enhanced by the Awaken ability.
            if (ability.Data.IsAwaken)
            {
                CardAbilityData data = MTSingleton<CardAbilityDatabase>.Instance.Awaken;
                if (XDebug.Verify(data != null))
                {
                    if (!XHashSet.NotNullAndContains(ref createdGuids, data.guid))
                    {
                        XHashSet.GetOrCreate(ref createdGuids).Add(data.guid);

                        if (GlobalSingleton<ClientController>.Instance.GetShowAbilityTooltip(data.guid) && !string.IsNullOrEmpty(data.tooltip))
                            return true;
                    }
                }
            }

            // Extra tooltips referenced by values
            if (ability.Data.tooltipAdditionGuids != null)
            {
                foreach (CardAbilityData.TooltipAdditionGuid extraTooltipGuid in ability.Data.tooltipAdditionGuids)
                {
                    if (XHashSet.NotNullAndContains(ref createdGuids, extraTooltipGuid.Guid))
                        continue;

                    if (!GlobalSingleton<ClientController>.Instance.GetShowAbilityTooltip(extraTooltipGuid.Guid))
                        continue;

                    CardAbilityData abilityData;
                    if (MTSingleton<CardAbilityDatabase>.Instance.byguid.TryGetValue(extraTooltipGuid.Guid, out abilityData))
                    {
                        // Addition abilities are checked recursively, so their own additions count
                        // as well. The shared set stops any cycle from repeating.
                        if (hasTooltip(ref createdGuids, CreateDummyAbility(abilityData, extraTooltipGuid.Values)))
                            return true;
                    }
                    else
                        XDebug.LogWarning("In {0} [{1}], failed to find tooltipAddition guid {2}", ability.Data.name, ability.Data.guid, extraTooltipGuid.Guid);
                }
            }

            return false;
        }

        // Create a tooltip with a title, text and optional icon.
        public void CreateTooltip(string title, string text, Sprite icon = null)
        {
            CardTooltip tooltip = Instantiate(TooltipPrefab, ScrollRect.content, false);
            if (XDebug.Verify(tooltip != null))
            {
                tooltip.Init(title, text, icon, hasGutter);
                tooltips.Add(tooltip);
            }
        }

        public void CreateCardTextTooltip(string title, string text, Sprite icon = null)
        {
            CardTooltip tooltip = Instantiate(TooltipCardTextPrefab, ScrollRect.content, false);
            if (XDebug.Verify(tooltip != null))
            {
                tooltip.Init(title, text, icon, hasGutter);
                tooltips.Add(tooltip);
            }
        }

        // tags
        public void CreateCardTagsTooltip(string title, string text, Sprite icon = null)
        {
            CardTooltip tooltip = Instantiate(TooltipCardTagsPrefab, ScrollRect.content, false);
            if (XDebug.Verify(tooltip != null))
            {
                tooltip.Init(title, text, icon, hasGutter);
                tooltips.Add(tooltip);
            }
        }

        public void CreateModifiersTooltip(string title, List<STuple<string, GUID>> modifiers, int owner)
        {
            CardTooltipModifiers tooltip = Instantiate(TooltipCardModifiersPrefab, ScrollRect.content, false);
            if (XDebug.Verify(tooltip != null))
            {
                tooltip.Init(this, title, modifiers, owner);
                tooltips.Add(tooltip);
            }
        }

        private void createTooltip(HashSet<GUID> createdGuids, SCardAbility ability)
        {
            if (!createdGuids.Contains(ability.Data.guid))
            {
                createdGuids.Add(ability.Data.guid);
                createTooltip(ability);

                // A lot of abilities can be enhanced by the Awaken ability (e.g. Stun), so give that ability a tooltip if it has one.
                //
                // Note: This is completely ad-hoc - the right way, given our data model, would be to have the "Awaken" ability data
                // indicate which abilities it's meant to 'enhance', but that won't be the fastest approach to solving this.
                // Without this, cards that had tooltips for abilities that were enhanced by Awaken would just not display that
                // they are enhanced by Awaken, which means it would appear to not work.
                if (ability.Data.IsAwaken)
                {
                    CardAbilityData data = MTSingleton<CardAbilityDatabase>.Instance.Awaken;
                    if (XDebug.Verify(data != null))
                    {
                        // Awaken is marked as created even when it is hidden, so later abilities
                        // don't try to add it again.
                        createdGuids.Add(data.guid);
                        if (GlobalSingleton<ClientController>.Instance.GetShowAbilityTooltip(data.guid))
                            createTooltip(CreateDummyAbility(data, null));
                    }
                }

                // Extra tooltips referenced by values
                if (ability.Data.tooltipAdditionGuids != null)
                {
                    foreach (CardAbilityData.TooltipAdditionGuid extraTooltipGuid in ability.Data.tooltipAdditionGuids)
                    {
                        if (createdGuids.Contains(extraTooltipGuid.Guid))
                            continue;

                        // The guid is marked before the visibility check, so a hidden addition is
                        // skipped for the rest of this stack. Additions are not followed
                        // recursively here, unlike hasTooltip.
                        createdGuids.Add(extraTooltipGuid.Guid);

                        if (!GlobalSingleton<ClientController>.Instance.GetShowAbilityTooltip(extraTooltipGuid.Guid))
                            continue;

                        CardAbilityData abilityData;
                        if (MTSingleton<CardAbilityDatabase>.Instance.byguid.TryGetValue(extraTooltipGuid.Guid, out abilityData))
                            createTooltip(CreateDummyAbility(abilityData, extraTooltipGuid.Values));
                        else
                            XDebug.LogWarning("In {0} [{1}], failed to find tooltipAddition guid {2}", ability.Data.name, ability.Data.guid, extraTooltipGuid.Guid);
                    }
                }
            }
        }

        private void createTooltip(SCardAbility ability)
        {
            // Abilities with empty tooltip text produce no panel, even though their guid is still
            // marked as created.
            if (!string.IsNullOrEmpty(ability.Data.tooltip))
            {
                if (XDebug.Verify(TooltipPrefab != null && ScrollRect != null && ScrollRect.content != null))
                {
                    CardTooltip tooltip = Instantiate(TooltipPrefab, ScrollRect.content, false);
                    if (XDebug.Verify(tooltip != null))
                    {
                        tooltip.Init(ability, hasGutter);
                        tooltips.Add(tooltip);
                    }
                }
            }
        }

        private void createTooltipCard(GUID cardguid, CardSet cardSet, bool isVanity, int owner, bool isEditor)
        {
            if (!XDebug.Verify(TooltipCardPrefab != null && ScrollRect != null && ScrollRect.content != null))
                return;

            // Uses the variant of the related card that matches the hovered card's set and vanity
            // flag.
            cardguid = MTSingleton<CardDatabase>.Instance.GetCardDataVariant(cardguid, cardSet, isVanity);
            CardData carddata = MTSingleton<CardDatabase>.Instance.GetCardData(cardguid);
            if (!XDebug.Verify(carddata != null))
                return;

            CardTooltipCard tooltip = Instantiate(TooltipCardPrefab, ScrollRect.content, false);
            if (XDebug.Verify(tooltip != null))
            {
                // While only measuring, the panel keeps its prefab contents. Its measured height
                // therefore comes from the prefab, not from the card's data.
                if (!computeExtentsOnly)
                    tooltip.Init(carddata, owner, isEditor);

                tooltips.Add(tooltip);
            }
        }

        private static bool isRevealedToLocalPlayer(GameObject go)
        {
            // With no object, or no Card component, the card counts as revealed.
            bool isRevealedToLocalPlayer = true;
            if (go != null)
            {
                Card card = go.GetComponent<Card>();
                if (card != null)
                    isRevealedToLocalPlayer = Player.IsRevealedToLocalPlayer(card.RevealedStealthFlags);
            }

            return isRevealedToLocalPlayer;
        }

        /// <summary>
        /// Reports whether any shown panel carries an icon, which decides whether panels reserve a
        /// gutter. Its keyword and ability filters follow createTooltips, but it checks addition
        /// icons even for hidden additions.
        /// </summary>
        private bool hasIcon(CardData carddata, SAbilities abilities, int energy)
        {
            if (carddata.HasEnergy)
            {
                if (energy >= 0 && isRevealedToLocalPlayer(cardobj))
                {
                    CardAbilityData data = MTSingleton<CardAbilityDatabase>.Instance.Energy;
                    if (XDebug.Verify(data != null))
                    {
                        if (!string.IsNullOrEmpty(data.tooltip)
                            && CardAbilities.GetAbilityIcon(data, tooltip: true) != null
                            && GlobalSingleton<ClientController>.Instance.GetShowAbilityTooltip(data.guid))
                            return true;
                    }
                }
            }

            CardEffectFlagSet visibleEffectFlags = getVisibleEffectFlags(carddata, abilities, isEditor);

            foreach (CardEffect.KeywordData keywordData in CardEffect.KeywordList)
            {
                if (GlobalSingleton<ClientController>.Instance.GetShowAbilityTooltip(keywordData.data.guid) == false)
                    continue;

                int cachedValue = 0;
                if (!hasKeyword(keywordData, carddata, abilities, visibleEffectFlags, out cachedValue))
                    continue;

                if (CardAbilities.GetAbilityIcon(keywordData.data, tooltip: true) != null)
                    return true;
            }

            foreach (SCardAbility ability in abilities.GetAbilities(carddata))
            {
                if (!ability.ShouldShowAbilityTooltip)
                    continue;

                if (!isEditor && !Player.IsAbilityRevealedToLocalPlayer(ability))
                    continue;

                if (CardAbilities.GetAbilityIcon(ability.Data, tooltip: true) != null)
                    return true;

                if (ability.Data.tooltipAdditionGuids != null)
                {
                    foreach (CardAbilityData.TooltipAdditionGuid extraTooltipGuid in ability.Data.tooltipAdditionGuids)
                    {
                        CardAbilityData data;
                        if (MTSingleton<CardAbilityDatabase>.Instance.byguid.TryGetValue(extraTooltipGuid.Guid, out data)
                            && CardAbilities.GetAbilityIcon(data, tooltip: true) != null)
                            return true;
                    }
                }
            }

            return false;
        }

        private static CardEffectFlagSet getVisibleEffectFlags(CardData carddata, SAbilities abilities, bool isEditor)
        {
            if (isEditor)
                return abilities.GetEffectFlags(carddata);
            else
                return CardAbilities.VisibleCardEffectFlags(abilities, carddata);
        }

        private static bool hasKeyword(CardEffect.KeywordData keywordData, CardData carddata, SAbilities abilities, CardEffectFlagSet visibleEffectFlags, out int cachedValue)
        {
            // Only the first effect of a keyword ability is read, so keyword data must have at
            // least one effect. A keyword with neither flags nor a cache index never matches.
            CardEffectFlagSet effectFlags = keywordData.data.effects[0].Effect.Flags;
            CardEffect.EffectCache cacheIndex = keywordData.data.effects[0].Effect.CacheIndex;
            if (effectFlags == CardEffectFlagSet.None && cacheIndex == CardEffect.EffectCache.None)
            {
                cachedValue = 0;
                return false;
            }

            bool hasEffectFlags = (visibleEffectFlags & effectFlags).HasAnyFlags;
            cachedValue = 0;
            // A non-zero cached count matches even without visible flags, and the number is passed
            // on as the panel's first value. A count of 0 falls back to the flag test.
            if (cacheIndex != CardEffect.EffectCache.None)
            {
                cachedValue = abilities.GetCachedValue(carddata, cacheIndex);
                if (cachedValue != 0)
                    return true;
            }
            return hasEffectFlags;
        }

        /// <summary>
        /// Wraps plain ability data so it can be shown as a panel. Each string becomes one
        /// AbilityValue, and null gives an empty array.
        /// </summary>
        public static SCardAbility CreateDummyAbility(CardAbilityData abilityData, string[] inputValues)
        {
            AbilityValue[] values;
            if (inputValues != null)
            {
                values = new AbilityValue[inputValues.Length];
                for (int t = 0; t < inputValues.Length; t++)
                    values[t] = new AbilityValue(inputValues[t]);
            }
            else
            {
                values = new AbilityValue[0];
            }

            return new SCardAbility(
                abilityData,
                GUID.Invalid,
                null, // no cost
                SCardAbility.Flags.None, // no flags
                values,
                UInt32.MaxValue); // to ensure tooltips in descending order of rank, place tooltips with the largest (i.e. lowest priority) rank at the bottom.
        }

        /// <summary>
        /// The passed-in bias is ignored. The offset is always derived from the card position, or
        /// from positionHint when one was given.
        /// </summary>
        public override void SetBias(Vector3 bias)
        {
            Bias = getPositionRelativeToCard();
        }

        //
        // Position (offset) our tooltip relative to the cardobj, with frankly questionable math involved.
        //
        private Vector3 getPositionRelativeToCard()
        {
            if (!XDebug.Verify(SceneSingleton<TooltipManager<UITooltip>>.IsInstantiated && cardobj != null && transform != null))
                return Vector3.zero;

            RectTransform rt = GetComponent<RectTransform>();
            if(!XDebug.Verify(rt != null))
                return Vector3.zero;

            //
            // Special case positioning for the Wild Card, where we can compute scale up front by combining:
            // 1) GameDatabase.UiData.CardTooltipScalingFullZoom
            // 2) The intended vertical height of the tooltip.
            //
            // See CardTooltipPosition for more.
            //
            if (positionHint != null)
            {
                // Only use the anchored height if we specifically want to override it, which we only do for the card tooltip.
                if (positionHint.anchoredHeight > 0)
                {
                    rt.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, positionHint.anchoredHeight);

                    // We don't show the page break in the card editor.
                    if (PageBreak != null && !fullZoom)
                        PageBreak.SetGameObjectActive(true);
                }

                rt.localScale = new Vector3(positionHint.tooltipScale, positionHint.tooltipScale, positionHint.tooltipScale);
                rt.localPosition = positionHint.tooltipPos;
                // anchorY is the top edge of the hinted placement, so resize() grows or shrinks
                // the stack downward from it. For example, a y of 100 with an anchored height of
                // 400 at scale 0.5 gives 200.
                anchorY = positionHint.tooltipPos.y + (positionHint.anchoredHeight * positionHint.tooltipScale) / 2;
                return positionHint.tooltipPos;
            }

            // Get the world coordinate values of the tooltip canvas.
            Vector2 boundsMin, boundsMax;
            float canvasWidth, canvasHeight;
            if (!SceneSingleton<TooltipManager<UITooltip>>.Instance.GetCanvasCoordinates(out boundsMin, out boundsMax, out canvasWidth, out canvasHeight))
                return Vector3.zero;

            CardData data = MTSingleton<CardDatabase>.Instance.GetCardData(cardguid);
            Transform parent = null;
            if (XDebug.Verify(cardobj != null && data != null && (parent = cardobj.transform) != null))
            {

                Vector3 cardMin, cardMax;
                CardPositioning.GetCardCorners(data, parent.position, parent.rotation, parent.lossyScale, out cardMin, out cardMax);

                // Move the tooltip to the canvas matching the card's layer, then convert the card corners into its local space.
                if (cardobj.layer == Layers.AboveOverlay)
                {
                    transform.SetParent(SceneSingleton<TooltipManager<UITooltip>>.Instance.AboveOverlayCanvasContent);
                    SetLayerRecursively(Layers.AboveOverlay);
                    cardMax = worldToLocal(SceneSingleton<TooltipManager<UITooltip>>.Instance.AboveOverlayCamera, cardMax);
                    cardMin = worldToLocal(SceneSingleton<TooltipManager<UITooltip>>.Instance.AboveOverlayCamera, cardMin);
                }
                else
                {
                    transform.SetParent(SceneSingleton<TooltipManager<UITooltip>>.Instance.DefaultCanvasContent);
                    SetLayerRecursively(Layers.Default);
                    cardMax = worldToLocal(SceneSingleton<TooltipManager<UITooltip>>.Instance.DefaultCamera, cardMax);
                    cardMin = worldToLocal(SceneSingleton<TooltipManager<UITooltip>>.Instance.DefaultCamera, cardMin);
                }

                float cardWidth = XMath.Max(cardMax.x - cardMin.x, 0f);
                float cardHeight = XMath.Max(cardMax.y - cardMin.y, 0f);
                // Corners under 10 units apart count as a failed conversion, since worldToLocal
                // returns zero on failure. The tooltip then stays at the origin.
                if (!XDebug.Verify(cardWidth > 10f && cardHeight > 10f))
                    return Vector3.zero;


                // Vertical scaling - combine any card tooltip scaling with the zoom value to compute the height of our tooltips.
                // If the tooltips will be taller than the available height, zoom the tooltips out.
                float scale = (fullZoom) ? GameDatabase.UiData.CardTooltipScalingFullZoom : 1f;
                float width = rt.rect.width * scale;
                float height = rt.rect.height * scale;

                Vector3 pos = Vector3.zero;
                if (height > canvasHeight)
                {
                    scale *= canvasHeight / height;

                    // We had to cap the zoom on the card tooltip to prevent odd readability issues.
                    // (It would get too small compared to the Wild Card tooltip, for instance.)
                    // Resize the tooltip instead.
                    float minScale = (fullZoom) ? 1f : GameDatabase.UiData.CardTooltipMinScaling;
                    // Below the minimum scale, the scale stops shrinking and the rect is cut to
                    // canvasHeight / minScale instead, so the stack fits at minScale and the rest
                    // scrolls. In full zoom the minimum is 1, so any overflow is always handled by
                    // scrolling rather than shrinking.
                    if (scale < minScale)
                    {
                        rt.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, canvasHeight / minScale);

                        // We don't show the page break in the card editor.
                        if (PageBreak != null && !fullZoom)
                            PageBreak.SetGameObjectActive(true);

                        scale = minScale;
                    }

                    // The width and height are recomputed from the possibly shortened rect and the
                    // new scale, because the placement below uses them.
                    width = rt.rect.width * scale;
                    height = rt.rect.height * scale;
                }

                rt.localScale = new Vector3(scale, scale, scale);

                // Y-position is the same as cardobj unless the tooltips go off the screen top or bottom.
                // In those cases we make sure they are as close as possible to the card, and stay on-screen.
                if (cardMax.y - height < boundsMax.y)
                {
                    pos.y = boundsMax.y + height / 2;
                }
                else if (cardMax.y > boundsMin.y)
                {
                    pos.y = boundsMin.y - height / 2;
                }
                else
                {
                    pos.y = cardMax.y - height / 2;
                }

                // Try to position our tooltip to either side of the card.
                // If we hit the canvas boundary, try to resize the tooltip, and position it as desired.
                float maxSpacing = (fullZoom) ? GameDatabase.UiData.CardTooltipSpacingFullZoom : GameDatabase.UiData.CardTooltipSpacing;
                // This first tries a full-size fit to one side of the card, then the other. The
                // fallback then shrinks the stack into the larger of the two side gaps.
                if (cardMax.x + maxSpacing + width <= boundsMin.x)
                {
                    pos.x = cardMax.x + maxSpacing + width / 2;
                }
                else if (cardMin.x - maxSpacing - width >= boundsMax.x)
                {
                    pos.x = cardMin.x - maxSpacing - width / 2;
                }
                else
                {
                    // Compute space on either side of the card, pick the side with most space.
                    float availableSpaceLeft = boundsMin.x - cardMax.x - maxSpacing;
                    float availableSpaceRight = cardMin.x - boundsMax.x - maxSpacing;

                    // Divide available space to get how much to shrink the tooltip to fit in it.
                    scale = XMath.Max(availableSpaceLeft, availableSpaceRight) / rt.rect.width;
                    scale = XMath.Max(scale, 0.5f);

                    // This branch replaces the scale chosen by the vertical pass, so the vertical
                    // placement has to be recomputed with the new height.
                    width = rt.rect.width * scale;
                    height = rt.rect.height * scale;
                    rt.localScale = new Vector3(scale, scale, scale);

                    // Recompute the top and bottom edges of the tooltip.
                    if (cardMax.y - height < boundsMax.y)
                    {
                        pos.y = boundsMax.y + height / 2;
                    }
                    else if (cardMax.y > boundsMin.y)
                    {
                        pos.y = boundsMin.y - height / 2;
                    }
                    else
                    {
                        pos.y = cardMax.y - height / 2;
                    }

                    // On a tie, the stack goes on the cardMax.x side.
                    if (availableSpaceLeft >= availableSpaceRight)
                    {
                        pos.x = cardMax.x + maxSpacing + width / 2;
                    }
                    else
                    {
                        pos.x = cardMin.x - maxSpacing - width / 2;
                    }
                }
                
                rt.localPosition = pos;

                // anchorY records the top edge (centre plus half the scaled height). resize()
                // keeps this edge fixed when it changes the height.
                anchorY = pos.y + height / 2;

                return pos;
            }

            return Vector2.zero;
        }

        /// <summary>
        /// Mirrors the sizing part of getPositionRelativeToCard without placing anything, so that
        /// measurements match what Show would produce. Both copies have to be changed together.
        /// </summary>
        private void computeTooltipSizeAndScaling(ref Vector2 tooltipSize, ref float anchoredHeight, ref float scalingFactor, ref float spacing)
        {
            Vector2 boundsMin, boundsMax;
            float canvasWidth = 0f, canvasHeight = 0f;
            if (!XDebug.Verify(SceneSingleton<TooltipManager<UITooltip>>.IsInstantiated && SceneSingleton<TooltipManager<UITooltip>>.Instance.GetCanvasCoordinates(out boundsMin, out boundsMax, out canvasWidth, out canvasHeight)))
                return;

            RectTransform rt = GetComponent<RectTransform>();
            if (!XDebug.Verify(rt != null))
                return;

            anchoredHeight = 0f;

            // The outputs stay as ComputeExtents initialised them if the canvas or rect check
            // fails, although computeExtents still reports success.
            scalingFactor = fullZoom ? GameDatabase.UiData.CardTooltipScalingFullZoom : 1f;
            tooltipSize.x = rt.rect.width * scalingFactor;
            tooltipSize.y = rt.rect.height * scalingFactor;

            // For vertical - if our tooltips are too big even on their own, we'll have to start shrinking them down.
            if (tooltipSize.y > canvasHeight)
            {
                scalingFactor = scalingFactor * (canvasHeight / tooltipSize.y);

                float minScalingFactor = (fullZoom) ? 1f : GameDatabase.UiData.CardTooltipMinScaling;
                if (scalingFactor < minScalingFactor)
                {
                    // A non-zero anchoredHeight is returned only when the rect had to be shortened
                    // to the minimum scale. Callers can pass it back through
                    // positionHint.anchoredHeight.
                    anchoredHeight = canvasHeight / minScalingFactor;
                    rt.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, anchoredHeight);
                    scalingFactor = minScalingFactor;
                }

                tooltipSize.x = rt.rect.width * scalingFactor;
                tooltipSize.y = rt.rect.height * scalingFactor;
            }

            spacing = fullZoom ? GameDatabase.UiData.CardTooltipSpacingFullZoom : GameDatabase.UiData.CardTooltipSpacing;
        }

        // Convert a world coordinate to a position in the local coordinate system, using positioning data from the provided camera.
        // Returns Vector2.zero if unsuccessful.
        private Vector2 worldToLocal(Camera camera, Vector3 world)
        {
            if (!XDebug.Verify(camera != null && transform != null && transform.parent != null))
                return Vector3.zero;

            // If you convert RectTransforms to world coordinates, you'll get the transformed rect corners.
            // We don't want the transformed rect corners, we want the coordinates of the untransformed rect.
            // For that we need (rather a lot) of matrix math - which is what these two function calls do.
            RectTransform rt = transform.parent.GetComponent<RectTransform>();
            if (!XDebug.Verify(rt != null))
                return Vector3.zero;

            Vector3 sp = camera.WorldToScreenPoint(world);
            Vector2 lp;
            RectTransformUtility.ScreenPointToLocalPointInRectangle(rt, sp, camera, out lp);
            return lp;
        }

        //---------------------------------------------------------------------------------------
        // Reset the instance.
        //---------------------------------------------------------------------------------------
        private void clear()
        {
            isEditor = false;
            hasGutter = false;

            // internals
            foreach (var tooltip in tooltips)
                tooltip.Destroy();

            tooltips.Clear();

            if (PageBreak != null)
                PageBreak.SetGameObjectActive(false);
        }

        public void RefreshText()
        {}

        public void SetLayerRecursively(int layer)
        {
            CcgUtil.SetLayerRecursively(gameObject, layer);
        }
    }
}
