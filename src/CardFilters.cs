/*
 * Runs the card filter bar of a collection or deck editor and applies its filter to cards.
 * InitButtons wires the toggles, popup buttons and search field to a caller-supplied refresh
 * callback, and user changes end by invoking that callback. GetFilterInfo snapshots the UI state
 * as flag bits, a copied card-set set and parsed search text. The static ApplyFilter consumes that
 * snapshot one card at a time, adding matches and completion totals to a CardFilterResult that
 * UpdateCounts summarizes. Five collapsible groups share one horizontal layout, and a polling
 * coroutine collapses the least recently used groups when space runs short and re-expands recent
 * ones when it frees up.
 */
#pragma warning disable 618   // Get rid of depracated warning since we can't fix yet without separate branch for Unity versions
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using BrisaTec.Util;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace BrisaTec.Ccg
{
    /*============================================================================*/
    /*                                                                            */
    /*  CARDFILTER                                                                */
    /*                                                                            */
    /* An abstraction for the large block of filter checkboxes                    */
    /*                                                                            */
    /*============================================================================*/

    public class CardFilters : MonoBehaviour
    {
        /// <summary>
        /// Hashed once so the frequent GetBool and SetBool calls avoid string lookups. The same
        /// parameter serves as a group's requested state and as the value IsCollapsing and
        /// IsExpanding compare against the animation's progress.
        /// </summary>
        private static readonly int AnimatorParamExpanded = Animator.StringToHash("Expanded");

        /// <summary>
        /// Keys for the five collapsible sections. Their priority comes from orderedGroups, not
        /// from the order of the enum values.
        /// </summary>
        private enum GroupType { Misc, Gem, Cost, Type, Rarity }
        /// <summary>
        /// Bundles the components of one group. Because this is a struct, TryGetValue hands out
        /// copies, but every member is a reference, so SetBool through a copy still changes the
        /// scene's animator.
        /// </summary>
        private struct GroupInfo
        {
            public Animator GroupAnimator { get; set; }
            public BrisaTec.Util.XButton GroupButton { get; set; }
            public RectTransform GroupSizer { get; set; }
            public AnimateRectSize GroupAnimateSize { get; set; }
            /// <summary>
            /// True while the animator has been told to collapse but the animated value has not yet
            /// come down to 0, which means the shrink is still in progress.
            /// </summary>
            public bool IsCollapsing => !GroupAnimator.GetBool(AnimatorParamExpanded) && GroupAnimateSize.Value > 0f;
            /// <summary>
            /// True while the animator has been told to expand but the animated value is still
            /// below 1, which means the growth is still in progress.
            /// </summary>
            public bool IsExpanding => GroupAnimator.GetBool(AnimatorParamExpanded) && GroupAnimateSize.Value < 1f;
        }
        /// <summary>
        /// Filled by initGroupSizer and only for groups whose references all exist. The layout
        /// loops use TryGetValue, but onClickExpandGroupButton, keyToggleButton and updateGroupName
        /// index directly, so they require the group to be registered.
        /// </summary>
        private Dictionary<GroupType, GroupInfo> groupInfos = new Dictionary<GroupType, GroupInfo>();
        /// <summary>
        /// Least recently used group first, most recently used last. Clicking a group header or
        /// toggling one of its filters moves that group to the end. The collapse pass walks from
        /// the front and the expand pass walks from the back.
        /// </summary>
        private List<GroupType> orderedGroups = new List<GroupType>();

        public RectTransform SafeArea;

        public Animator MiscGroupAnimator;
        public Animator GemGroupAnimator;
        public Animator CostGroupAnimator;
        public Animator TypeGroupAnimator;
        public Animator RarityGroupAnimator;

        public BrisaTec.Util.XButton MiscGroupButton;
        public BrisaTec.Util.XButton GemGroupButton;
        public BrisaTec.Util.XButton CostGroupButton;
        public BrisaTec.Util.XButton TypeGroupButton;
        public BrisaTec.Util.XButton RarityGroupButton;

        /// <summary>
        /// Hidden by InitButtons on every call and shown only by InitButtonCompact.
        /// </summary>
        public Toggle toggleCompact;

        public Toggle filterUnownedCards;
        public Toggle filterZero;
        public Toggle filterCrafting;

        /// <summary>
        /// Positions matter. getFlags maps index 0..5 to ShowMana0..5, SetGemFilter indexes this
        /// array by the ManaType value, and the single-letter shortcuts in Update toggle fixed
        /// indices.
        /// </summary>
        public BrisaTec.Util.XToggle[] GemButtons;
        public BrisaTec.Util.XToggle[] CostButtons;
        public BrisaTec.Util.XToggle[] TypeButtons;
        public BrisaTec.Util.XToggle[] RarityButtons;

        /// <summary>
        /// updateGroupName applies these two colors as the group header button's normal color,
        /// depending on whether the group currently filters anything out.
        /// </summary>
        public Color GroupNameColorUnfiltered = Color.white;
        public Color GroupNameColorFiltered = Color.grey;

        public HorizontalLayoutGroup SectionsLayout;
        private RectTransform sectionsLayoutRectTransform;

        public BrisaTec.Util.XButton filterViews;
        public BrisaTec.Util.XButton filterPrestigeWild;
        public BrisaTec.Util.XButton filterSet;

        public BrisaTec.Util.XPanel popupPanel;
        public Text popupPanelTitle;

        public ProxyInputField SearchFilter;

        /// <summary>
        /// Only cards whose set is in here pass ApplyFilter. The first InitButtons fills it with
        /// the currently active sets, and the card-set popup adds or removes entries. GetFilterInfo
        /// copies it, so a snapshot does not change when the popup is used later.
        /// </summary>
        public HashSet<CardSet> FilterSet = new HashSet<CardSet>();
        /// <summary>
        /// These are not serialized, so the field initializers hold at startup: wild, regular and
        /// prestige cards are shown and unowned cards are not. The prestige/wild popup and the
        /// unowned toggle change them later.
        /// </summary>
        [System.NonSerialized] public bool FilterWildCards = true;
        [System.NonSerialized] public bool FilterRegularCards = true;
        [System.NonSerialized] public bool FilterPrestigeCards = true;
        [System.NonSerialized] public bool FilterUnownedCards = false;
        /// <summary>
        /// Starts at the enum's default value and changes only through SetFilterView.
        /// </summary>
        [System.NonSerialized] public SettingsController.FilterView FilterView;

        public Text filterCount;

        /// <summary>
        /// A nesting counter. While it is above zero, every value-changed handler here returns
        /// early, so programmatic isOn or text changes do not trigger refreshes. setAll raises it
        /// around its bulk changes, and outside code can do the same.
        /// </summary>
        public int IgnoreToggle
        {
            get { return ignoreToggle; }
            set { ignoreToggle = value; }
        }

        /// <summary>
        /// True from the moment a debounced search refresh is scheduled until doRefreshData runs
        /// it.
        /// </summary>
        public bool HasPendingFilterOperation { get; private set; }
        public bool IsSearchFieldFocused => (SearchFilter != null) && (SearchFilter.Instance.isFocused);

        private int ignoreToggle = 0;
        /// <summary>
        /// Set at the end of the first InitButtons. Later calls then only reset values and
        /// visibility instead of adding listeners a second time. OnEnable and InitButtonCompact
        /// also check it.
        /// </summary>
        private bool initialized = false;
        /// <summary>
        /// Chooses the visible toggles: filterZero in draft mode, filterUnownedCards and
        /// filterCrafting otherwise.
        /// </summary>
        private bool draftFilter;
        /// <summary>
        /// One list instance is shared by the set, views and misc popups, and each init rebuilds
        /// its items. SetFilterView therefore relies on the list still holding the view items when
        /// a view entry is clicked.
        /// </summary>
        private BrisaTec.Util.XScrollList popupPanelScrollList;

        public delegate void ToggleFilterFunc();
        /// <summary>
        /// The same delegate that InitButtons hands to every listener as del. Apply and the popup
        /// handlers invoke it through this field.
        /// </summary>
        private ToggleFilterFunc toggleFunc;

        // holds cached TMProEscapedText that we can reuse as we're generating filter TMProEscapedText
        internal static Dictionary<BrisaTec.GUID, string> cachedCardText = new Dictionary<BrisaTec.GUID, string>();

        /// <summary>
        /// Double-click detection for onGroupToggle. onSingleToggle also records these, so a click
        /// on a single toggle followed by a group click never counts as a double click, because the
        /// toggles differ.
        /// </summary>
        private float lastClick;
        private Toggle lastClickedToggle;

        /// <summary>
        /// Handle of the polling coroutine. InitButtons and OnEnable pass it by ref when starting
        /// the loop, so both go through the same handle.
        /// </summary>
        private Coroutine updateExpandedGroupsCoroutine;

        /// <summary>
        /// Hides the shared popup right away so it is not visible before one of the popup buttons
        /// is clicked.
        /// </summary>
        void Awake()
        {
            if (BrisaTec.XDebug.Verify(popupPanel != null))
            {
                popupPanel.Hide(true);
            }
        }

        /// <summary>
        /// Sets visibility and attaches the listener only on the first init, then sets isOn.
        /// Because the listener is already attached when isOn is set, a value that actually changes
        /// here runs the handler, and with it the refresh callback, unless IgnoreToggle is raised.
        /// </summary>
        void initButton(Toggle toggle, bool active, bool on, UnityAction<bool> listener)
        {
            if (toggle != null)
            {
                toggle.SetGameObjectActive(active);

                if (!this.initialized)
                {
                    toggle.onValueChanged.AddListener(listener);
                }
                toggle.isOn = on;
            }
        }

        /// <summary>
        /// Kept so that InitButtonCompact can remove its previous listener before adding a new one.
        /// Without it, repeated calls would stack handlers and call every earlier onCompactClicked.
        /// </summary>
        UnityAction<bool> toggleCompactStoredOnValueChanged;

        /// <summary>
        /// Measures a group's expanded width and sets up its collapse animation. The expanded width
        /// is the sum of the active children's widths, plus the spacing between them, plus the
        /// horizontal padding. The animation then runs between the header button's width when
        /// collapsed and that measured width when expanded. A repeat call re-measures, which
        /// matters once hidden children become visible.
        /// </summary>
        private void initGroupSizer(GroupType groupType, BrisaTec.Util.XButton groupButton, Animator groupAnimator)
        {
            if(!BrisaTec.XDebug.Verify(groupButton != null))
            {
                return;
            }

            if(!BrisaTec.XDebug.Verify(groupAnimator != null))
            {
                return;
            }

            // Transform.Find with a plain name searches only the direct children of the animator's
            // object.
            var groupSizer = groupAnimator.transform.Find("GroupSizer");
            if (!BrisaTec.XDebug.Verify(groupSizer != null))
            {
                return;
            }

            var hLayout = groupSizer.gameObject.GetComponentInChildren<HorizontalLayoutGroup>();
            if (BrisaTec.XDebug.Verify(hLayout != null))
            {
                var activeChildCount = 0;
                var childrenWidth = 0f;
                foreach (Transform child in hLayout.transform)
                {
                    // Only children that are active count, so a hidden control such as the compact
                    // toggle reserves no space. That is why InitButtonCompact re-measures the Misc
                    // group after it shows the toggle.
                    if (child.gameObject.activeSelf)
                    {
                        activeChildCount++;
                        childrenWidth += ((RectTransform)child).rect.width;
                    }
                }

                // Spacing falls only between children, so n children have n-1 gaps. For example,
                // three active children 40, 40 and 60 wide with spacing 5 and padding 10 give 140
                // + 10 + 10 = 160. With no active children the width is just the padding.
                var sizeDelta = childrenWidth + (activeChildCount > 0 ? ((activeChildCount - 1) * hLayout.spacing) : 0) + hLayout.padding.horizontal;
                ((RectTransform)groupSizer.transform).SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, sizeDelta);
            }

            var groupSizerRectTransform = groupSizer.GetComponent<RectTransform>();
            var groupButtonSizeDelta = groupButton.transform.GetComponent<RectTransform>().sizeDelta;
            // Read after the resize above, so WidthEnd picks up the newly set width.
            var groupSizerSizeDelta = groupSizerRectTransform.sizeDelta;
            var groupAnimate = groupSizer.gameObject.GetComponent<AnimateRectSize>();
            if (!BrisaTec.XDebug.Verify(groupAnimate != null))
            {
                return;
            }

            groupAnimate.AnimateWidth = true;
            // Collapsed, a group shrinks to the width of its header button. WidthEnd - WidthStart
            // is therefore the space a group frees by collapsing, or needs in order to expand.
            groupAnimate.WidthStart = groupButtonSizeDelta.x;
            groupAnimate.WidthEnd = groupSizerSizeDelta.x;

            // The guard keeps repeated calls from adding a duplicate key, which Dictionary.Add
            // rejects by throwing, and from attaching the click action again. The animation widths
            // set above are still refreshed on every call.
            if (!groupInfos.ContainsKey(groupType))
            {
                groupInfos.Add(groupType, new GroupInfo {
                    GroupAnimator = groupAnimator, GroupButton = groupButton,
                    GroupSizer = groupSizerRectTransform, GroupAnimateSize = groupAnimate
                });
                groupButton.SetClickAction(() => onClickExpandGroupButton(groupType));

                // New groups start styled as unfiltered, which matches InitButtons turning every
                // group toggle on.
                updateGroupName(groupType, filtered: false);
            }
        }

        /// <summary>
        /// Can run more than once. Each call resets the toggles, the crafting toggle, the search
        /// text and the group priority. Listeners and the initial card-set selection are set up
        /// only on the first call, under the initialized guard.
        /// </summary>
        public void InitButtons(ToggleFilterFunc del, ICardCollection collection, Deck deck = null, bool draftFilter = false)
        {
            this.draftFilter = draftFilter;
            // Type starts at the front, so it is the first group to collapse when space runs
            // short. Misc starts at the back, so it is the first to expand and is never collapsed
            // by the space check.
            orderedGroups = new List<GroupType> { GroupType.Type, GroupType.Rarity, GroupType.Cost, GroupType.Gem, GroupType.Misc };

            toggleFunc = del;
            toggleCompact.SetGameObjectActive(false);

            // Reads FilterUnownedCards back into the toggle, so the user's choice survives a
            // re-init. In draft mode the toggle is hidden.
            initButton(filterUnownedCards, !this.draftFilter, FilterUnownedCards,
                (value) =>
                {
                    FilterUnownedCards = value;
                    onSingleToggle(filterUnownedCards, del);
                });

            // Visible only in draft mode, where it starts on. getFlags ignores it while it is
            // hidden.
            initButton(filterZero, this.draftFilter, true, (a) => onSingleToggle(filterZero, del));

            // The foreach variable is a fresh variable on each iteration, so each lambda captures
            // its own toggle. Every group is reset to all-on, which means unfiltered.
            foreach (var toggle in GemButtons) initButton(toggle, true, true, (a) => onGroupToggle(GroupType.Gem, toggle, del, GemButtons));
            foreach (var toggle in CostButtons) initButton(toggle, true, true, (a) => onGroupToggle(GroupType.Cost, toggle, del, CostButtons));
            foreach (var toggle in TypeButtons) initButton(toggle, true, true, (a) => onGroupToggle(GroupType.Type, toggle, del, TypeButtons));
            foreach (var toggle in RarityButtons) initButton(toggle, true, true, (a) => onGroupToggle(GroupType.Rarity, toggle, del, RarityButtons));

            if (filterViews != null)
            {
                if (!this.initialized)
                {
                    // Hidden on the first init. Nothing in this class shows it again.
                    filterViews.SetGameObjectActive(false);
                    filterViews.SetClickAction(onClickViewsButton);
                }
            }

            if (filterPrestigeWild != null)
            {
                if (!this.initialized)
                {
                    filterPrestigeWild.SetClickAction(onClickPrestigeWildButton);
                }
            }

            if (filterSet != null)
            {
                if (!this.initialized)
                {
                    filterSet.SetClickAction(onClickSetButton);
                    // A set counts as current when the time lies strictly between its NotBefore
                    // and NotAfter. This runs only on the first init, so later re-inits keep the
                    // user's set choices. If no set is current, FilterSet stays empty and
                    // ApplyFilter rejects every card on the set check.
                    DateTime currentTime = DateTime.UtcNow;

                    foreach (CardSetData data in ClientController.Instance.GameSettings.CurrentCardSetData)
                    {
                        if (data.NotBefore < currentTime && currentTime < data.NotAfter)
                        {
                            FilterSet.Add(data.CardSet);
                        }
                    }
                }
            }

            if (filterCrafting != null)
            {
                filterCrafting.SetGameObjectActive(!this.draftFilter);

                if (!this.initialized)
                {
                    // Behaves like onSingleToggle, except that it does not record lastClick or
                    // lastClickedToggle.
                    filterCrafting.onValueChanged.AddListener((value) =>
                        {
                            if (ignoreToggle > 0) return;
                            if (EventSystem.current.currentSelectedGameObject == filterCrafting.gameObject) EventSystem.current.SetSelectedGameObject(null);
                            del();
                        });
                }

                // Reset to off on every init. If it was on, the listener fires and runs del.
                filterCrafting.isOn = false;
            }

            if (SearchFilter != null)
            {
                SearchFilter.Instance.text = "";
                if (!this.initialized)
                {
                    // Both handlers go through refreshTextFilter. End-edit refreshes at once,
                    // while value-changed is debounced.
                    ProxyInputField.VerifySetEndEditHandler(SearchFilter, (value) => onFilterTextEndEdit(del));
                    ProxyInputField.VerifySetValueChangedHandler(SearchFilter, (value) => onFilterTextValueChanged(del));
                }
            }

            initGroupSizer(GroupType.Misc, MiscGroupButton, MiscGroupAnimator);
            initGroupSizer(GroupType.Gem, GemGroupButton, GemGroupAnimator);
            initGroupSizer(GroupType.Cost, CostGroupButton, CostGroupAnimator);
            initGroupSizer(GroupType.Type, TypeGroupButton, TypeGroupAnimator);
            initGroupSizer(GroupType.Rarity, RarityGroupButton, RarityGroupAnimator);

            // A coroutine can start only on an active and enabled behaviour. If this one is not,
            // OnEnable starts the loop later, because initialized is set just below.
            if (this.isActiveAndEnabled)
            {
                this.SafeStartSingleCoroutine(ref updateExpandedGroupsCoroutine, runUpdateExpandedGroups());
            }

            initialized = true;
        }

        /// <summary>
        /// Deactivating a GameObject stops its coroutines, so the polling loop is restarted here.
        /// It restarts only after InitButtons has registered the groups.
        /// </summary>
        private void OnEnable()
        {
            if (this.initialized)
            {
                this.SafeStartSingleCoroutine(ref updateExpandedGroupsCoroutine, runUpdateExpandedGroups());
            }
        }

        /// <summary>
        /// Expands the clicked group and moves it to the most recently used end before rebalancing.
        /// Because the collapse pass never touches the last entry, the clicked group stays expanded
        /// and older groups collapse to make room for it.
        /// </summary>
        void onClickExpandGroupButton(GroupType groupType)
        {
            groupInfos[groupType].GroupAnimator.SetBool(AnimatorParamExpanded, true);

            orderedGroups.Remove(groupType);
            orderedGroups.Add(groupType);
            updateExpandedGroups(allowExpand: true);
        }

        /// <summary>
        /// Polls every 0.1 s for as long as the coroutine runs. It catches width changes that come
        /// from in-flight animations and from content changes, which raise no event here.
        /// </summary>
        IEnumerator runUpdateExpandedGroups()
        {
            var delay = new WaitForSeconds(0.1f);
            while (true)
            {
                updateExpandedGroups(allowExpand: true);
                yield return delay;
            }
        }

        /// <summary>
        /// Projects the total width the sections will have once all running animations finish. It
        /// collapses the oldest expanded groups while that total exceeds the available width and
        /// then, if allowed, expands groups from newest to oldest while each fits. Example:
        /// available 800, minWidth 760, and one group expanding at 100 of 180 projects to 840,
        /// leaving -40. Collapsing an older group that frees 120 leaves 80. A collapsed group
        /// needing 60 then expands and leaves 20, while the one just collapsed needs 120 and stays
        /// collapsed.
        /// </summary>
        void updateExpandedGroups(bool allowExpand)
        {
            if (!BrisaTec.XDebug.Verify(SectionsLayout != null))
            {
                return;
            }

            if (sectionsLayoutRectTransform == null)
            {
                sectionsLayoutRectTransform = SectionsLayout.GetComponent<RectTransform>();
            }

            if (!BrisaTec.XDebug.Verify(sectionsLayoutRectTransform != null))
            {
                return;
            }

            // Forces the layout to recompute now, so that minWidth and the rect width reflect the
            // current child sizes rather than the previous layout pass.
            LayoutRebuilder.ForceRebuildLayoutImmediate((RectTransform)SectionsLayout.transform);

            var width = sectionsLayoutRectTransform.rect.width;

            // minWidth already includes the current, mid-animation widths, so the loop below only
            // adds or subtracts the part each animation has yet to cover.
            var groupWidth = SectionsLayout.minWidth;
            for (var i = 0; i < orderedGroups.Count; i++)
            {
                if (groupInfos.TryGetValue(orderedGroups[i], out GroupInfo groupInfo))
                {
                    // Only an unfinished shrink is subtracted. A group already at its collapsed
                    // width contributes nothing further.
                    if (groupInfo.IsCollapsing && groupInfo.GroupAnimateSize.Target.sizeDelta.x > groupInfo.GroupAnimateSize.WidthStart)
                    {
                        groupWidth -= groupInfo.GroupAnimateSize.Target.sizeDelta.x - groupInfo.GroupAnimateSize.WidthStart;
                    }
                    else if (groupInfo.IsExpanding && groupInfo.GroupAnimateSize.Target.sizeDelta.x < groupInfo.GroupAnimateSize.WidthEnd)
                    {
                        groupWidth += groupInfo.GroupAnimateSize.WidthEnd - groupInfo.GroupAnimateSize.Target.sizeDelta.x;
                    }
                }
            }

            var widthRemaining = width - groupWidth;
            if (widthRemaining < 0f)
            {
                // Index Count-1 is the most recently used group, and the loop bound excludes it,
                // so that group is never collapsed here.
                for (var i = 0; i < orderedGroups.Count - 1; i++) // always preserve the first slot
                {
                    if (groupInfos.TryGetValue(orderedGroups[i], out GroupInfo groupInfo))
                    {
                        var groupSizerWidth = groupInfo.GroupAnimateSize.WidthEnd - groupInfo.GroupAnimateSize.WidthStart;
                        // The widthRemaining check stops collapsing once the deficit is covered.
                        // SetBool only starts the animation, which is why later ticks treat the
                        // group as IsCollapsing until it reaches its button width.
                        if (groupInfo.GroupAnimator.GetBool(AnimatorParamExpanded) && widthRemaining < 0f)
                        {
                            groupInfo.GroupAnimator.SetBool(AnimatorParamExpanded, false);
                            widthRemaining += groupSizerWidth;
                        }
                    }
                }
            }

            if (allowExpand && widthRemaining > 0f)
            {
                for (var i = orderedGroups.Count - 1; i >= 0; i--)
                {
                    if (groupInfos.TryGetValue(orderedGroups[i], out GroupInfo groupInfo))
                    {
                        var groupSizerWidth = groupInfo.GroupAnimateSize.WidthEnd - groupInfo.GroupAnimateSize.WidthStart;
                        // The strict comparison means an exact fit does not expand. Walking from
                        // the end gives the most recently used groups first claim on free space.
                        if (!groupInfo.GroupAnimator.GetBool(AnimatorParamExpanded) && widthRemaining > groupSizerWidth)
                        {
                            groupInfo.GroupAnimator.SetBool(AnimatorParamExpanded, true);
                            widthRemaining -= groupSizerWidth;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Unity calls this when this object's RectTransform changes size, for example on a
        /// resolution change. The groups are rebalanced at once instead of waiting for the next
        /// tick.
        /// </summary>
        private void OnRectTransformDimensionsChange()
        {
            updateExpandedGroups(allowExpand: true);
        }

        /// <summary>
        /// Requires InitButtons to have run first. It swaps in a new compact listener, then sets
        /// the initial value, which fires the new listener if the value changes. Finally it
        /// re-measures the Misc group, because the now-visible toggle adds width.
        /// </summary>
        public void InitButtonCompact(Action<bool> onCompactClicked, bool initialValue)
        {
            if(!BrisaTec.XDebug.Verify(initialized))
            {
                return;
            }

            toggleCompact.SetGameObjectActive(true);

            if (toggleCompactStoredOnValueChanged != null)
            {
                toggleCompact.onValueChanged.RemoveListener(toggleCompactStoredOnValueChanged);
            }
            toggleCompactStoredOnValueChanged = (value) =>
            {
                if (EventSystem.current.currentSelectedGameObject == toggleCompact.gameObject)
                {
                    EventSystem.current.SetSelectedGameObject(null);
                }
                onCompactClicked?.Invoke(value);
            };
            toggleCompact.onValueChanged.AddListener(toggleCompactStoredOnValueChanged);
            toggleCompact.isOn = initialValue;
            initGroupSizer(GroupType.Misc, MiscGroupButton, MiscGroupAnimator);
        }

        /// <summary>
        /// The ManaType value is the array index. Setting isOn fires onGroupToggle, so the change
        /// goes through the same all-on and all-off rules as a click and calls the refresh
        /// callback, unless IgnoreToggle is raised.
        /// </summary>
        public void SetGemFilter(ManaType manaType, bool value)
        {
            int index = (int)manaType;

            if (BrisaTec.XDebug.Verify(index >= 0 && index < GemButtons.Length && GemButtons[index] != null))
            {
                GemButtons[index].isOn = value;
            }
        }

        /// <summary>
        /// Flips the filter through its isOn setter, so the group rules and the refresh run. It
        /// then clicks the group header so the group expands and moves to the most recently used
        /// end, as long as the header is interactable.
        /// </summary>
        void keyToggleButton(GroupType groupType, Toggle[] buttons, int index)
        {
            if (BrisaTec.XDebug.Verify(index < buttons.Length && buttons[index] != null))
            {
                buttons[index].isOn = !buttons[index].isOn;
            }

            var groupButton = groupInfos[groupType].GroupButton;
            if (groupButton.interactable)
            {
                groupButton.Click();
            }
        }

        /// <summary>
        /// A missing or out-of-range toggle counts as off, so its flag stays clear and ApplyFilter
        /// hides that category.
        /// </summary>
        bool isToggleButtonOn(Toggle[] buttons, int index)
        {
            return BrisaTec.XDebug.Verify(index < buttons.Length && buttons[index] != null) && buttons[index].isOn;
        }

        /// <summary>
        /// Keyboard shortcuts for the filters. While the card zoom modal is open, only the search
        /// field's interactivity is switched off and no shortcuts are read. Otherwise the search
        /// field is made interactable again and shortcuts apply, except the filter letters while
        /// the search field has focus.
        /// </summary>
        public void Update()
        {
            // no input while card zoom is active
            if (ModalStates.Instance.IsActive(ModalState.CardZoom))
            {
                if (SearchFilter != null)
                {
                    if (SearchFilter.Instance.Interactable)
                    {
                        SearchFilter.Instance.Interactable = false;
                    }
                }
            }
            else
            {
                var searchFilterFocused = false;
                if (SearchFilter != null)
                {
                    // Turn on the search field with any key pressed... unless it's focused already (don't upset cursor)
                    searchFilterFocused = SearchFilter.Instance.isFocused;
                    if (!SearchFilter.Instance.Interactable)
                    {
                        SearchFilter.Instance.Interactable = true;
                    }
                }

                // Requiring no modifier keeps Shift+R and Shift+M from also firing the plain R gem
                // and M type toggles.
                if (!InputController.IsAnyModifier && !searchFilterFocused)
                {
                    if (Input.GetKeyDown(KeyCode.B)) keyToggleButton(GroupType.Gem, GemButtons, 0);
                    if (Input.GetKeyDown(KeyCode.Y)) keyToggleButton(GroupType.Gem, GemButtons, 1);
                    if (Input.GetKeyDown(KeyCode.R)) keyToggleButton(GroupType.Gem, GemButtons, 2);
                    if (Input.GetKeyDown(KeyCode.G)) keyToggleButton(GroupType.Gem, GemButtons, 3);
                    if (Input.GetKeyDown(KeyCode.O)) keyToggleButton(GroupType.Gem, GemButtons, 4);
                    if (Input.GetKeyDown(KeyCode.P)) keyToggleButton(GroupType.Gem, GemButtons, 5);
                    if (Input.GetKeyDown(KeyCode.Keypad1) || Input.GetKeyDown(KeyCode.Alpha1)) keyToggleButton(GroupType.Cost, CostButtons, 0);
                    if (Input.GetKeyDown(KeyCode.Keypad2) || Input.GetKeyDown(KeyCode.Alpha2)) keyToggleButton(GroupType.Cost, CostButtons, 1);
                    if (Input.GetKeyDown(KeyCode.Keypad3) || Input.GetKeyDown(KeyCode.Alpha3)) keyToggleButton(GroupType.Cost, CostButtons, 2);
                    if (Input.GetKeyDown(KeyCode.Keypad4) || Input.GetKeyDown(KeyCode.Alpha4)) keyToggleButton(GroupType.Cost, CostButtons, 3);
                    if (Input.GetKeyDown(KeyCode.Keypad5) || Input.GetKeyDown(KeyCode.Alpha5)) keyToggleButton(GroupType.Cost, CostButtons, 4);
                    if (Input.GetKeyDown(KeyCode.Keypad6) || Input.GetKeyDown(KeyCode.Alpha6)) keyToggleButton(GroupType.Cost, CostButtons, 5);
                    if (Input.GetKeyDown(KeyCode.M)) keyToggleButton(GroupType.Type, TypeButtons, 0);
                    if (Input.GetKeyDown(KeyCode.S)) keyToggleButton(GroupType.Type, TypeButtons, 1);
                    if (Input.GetKeyDown(KeyCode.E)) keyToggleButton(GroupType.Type, TypeButtons, 2);
                    if (Input.GetKeyDown(KeyCode.A)) keyToggleButton(GroupType.Type, TypeButtons, 3);
                    if (Input.GetKeyDown(KeyCode.C)) keyToggleButton(GroupType.Rarity, RarityButtons, 0);
                    if (Input.GetKeyDown(KeyCode.U)) keyToggleButton(GroupType.Rarity, RarityButtons, 1);
                    // L and 0 act only when their toggle is visible, so L works outside draft mode
                    // and 0 works in draft mode, matching initButton's visibility.
                    if (Input.GetKeyDown(KeyCode.L) && filterUnownedCards != null && filterUnownedCards.gameObject.activeSelf)
                    {
                        filterUnownedCards.isOn = !filterUnownedCards.isOn;
                    }
                    if (Input.GetKeyDown(KeyCode.Keypad0) || Input.GetKeyDown(KeyCode.Alpha0))
                    {
                        if (filterZero != null && filterZero.gameObject.activeSelf)
                        {
                            filterZero.isOn = !filterZero.isOn;
                        }
                    }
                }
                // Shift must be the only modifier. These shortcuts reach rarity indices 2 and 3
                // and the crafting toggle.
                if (InputController.IsShiftModifier && !InputController.IsControlModifier && !InputController.IsAltModifier && !searchFilterFocused)
                {
                    if (Input.GetKeyDown(KeyCode.R)) keyToggleButton(GroupType.Rarity, RarityButtons, 2);
                    if (Input.GetKeyDown(KeyCode.M)) keyToggleButton(GroupType.Rarity, RarityButtons, 3);

                    if (Input.GetKeyDown(KeyCode.C) && filterCrafting != null)
                    {
                        filterCrafting.isOn = !filterCrafting.isOn;
                    }
                }
                // Select plus ActivateInputField puts the caret into the search field so typing
                // starts at once. This shortcut also fires while the field is already focused.
                if ((InputController.IsControlModifier) && Input.GetKeyDown(KeyCode.F) && SearchFilter != null)
                {
                    SearchFilter.Instance.Select();
                    SearchFilter.Instance.ActivateInputField();
                }
            }
        }

        /// <summary>
        /// The cache is static, so destroying any instance clears it for all of them. The lock is
        /// on the dictionary itself and excludes any other code that locks it.
        /// </summary>
        public void OnDestroy()
        {
            // free our cached card TMProEscapedText
            lock (cachedCardText)
                cachedCardText.Clear();
        }

        // do ancillary Game handling of escapes
        public bool TryEscape()
        {
            // note if the search filter has been escaped
            if (!ModalStates.Instance.IsSelectionDisabled())
            {
                // Stays false when there is no search field, so Escape is reported as not handled
                // here and is left to the caller.
                bool filterCanceled = false;

                if (SearchFilter != null)
                {
                    filterCanceled = SearchFilter.Instance.wasCanceled;
                }

                if (filterCanceled)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Skips the given toggle and null entries. An empty list, or one that holds only the given
        /// toggle, counts as all on for either state.
        /// </summary>
        private bool isAllOn(Toggle toggle, Toggle[] toggleList, bool state)
        {
            foreach (Toggle each in toggleList)
            {
                if (each != null && each != toggle && each.isOn != state)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Raising ignoreToggle keeps these isOn changes from re-entering onGroupToggle for every
        /// member. The finally block restores the counter even if a setter throws, and because it
        /// is a counter, nested calls unwind correctly.
        /// </summary>
        private void setAll(Toggle toggle, bool toggleState, Toggle[] toggleList, bool otherState)
        {
            try
            {
                ignoreToggle++;

                toggle.isOn = toggleState;

                foreach (Toggle each in toggleList)
                {
                    if (each != null && each != toggle)
                    {
                        each.isOn = otherState;
                    }
                }
            }
            finally
            {
                ignoreToggle--;
            }
        }

        /// <summary>
        /// Records the click so that the double-click test in onGroupToggle compares against the
        /// latest toggle clicked.
        /// </summary>
        private void onSingleToggle(Toggle toggle, ToggleFilterFunc del)
        {
            if (ignoreToggle > 0) return;
            if (EventSystem.current.currentSelectedGameObject == toggle.gameObject) EventSystem.current.SetSelectedGameObject(null);

            lastClick = Time.time;
            lastClickedToggle = toggle;

            del();
        }

        /// <summary>
        /// The text the most recent refresh used. Null forces the next refresh even when the text
        /// is unchanged.
        /// </summary>
        string lastFilterText;

        /// <summary>
        /// Clears the pending flag and records the text before invoking del, so a refresh that del
        /// triggers sees the new state. A null del only updates that state.
        /// </summary>
        void doRefreshData(string filterText, ToggleFilterFunc del)
        {
            HasPendingFilterOperation = false;
            lastFilterText = filterText;

            if (del != null)
            {
                del();
            }
        }

        /// <summary>
        /// Handle for the debounce coroutine. It is stopped before each new one starts, so at most
        /// one is pending.
        /// </summary>
        Coroutine delayedRequestResults = null;

        /// <summary>
        /// A 0.4 s debounce between the last keystroke and the search.
        /// </summary>
        IEnumerator delayedRefreshTextFilter(string filterText, ToggleFilterFunc del)
        {
            yield return new WaitForSeconds(0.4f);
            doRefreshData(filterText, del);
        }

        /// <summary>
        /// An immediate request cancels any pending timer and refreshes now, while a non-immediate
        /// one restarts the 0.4 s timer. Typing "abc" quickly gives one refresh 0.4 s after the c.
        /// A following end-edit with the same text returns early. If end-edit arrives before the
        /// timer fires, lastFilterText is still the older text, so the timer is cancelled and the
        /// refresh happens at once.
        /// </summary>
        private void refreshTextFilter(bool forceRefresh, bool immediate, ToggleFilterFunc del)
        {
            // if the text is unchanged, avoid the search to prevent an infinite feedback loop
            if (forceRefresh) lastFilterText = null;

            string filterText = SearchFilter.Text;
            if (lastFilterText != null && lastFilterText.Equals(filterText)) return;

            this.SafeStopCoroutine(ref delayedRequestResults);

            if (!immediate)
            {
                HasPendingFilterOperation = true;
                this.SafeStartSingleCoroutine(ref delayedRequestResults, delayedRefreshTextFilter(filterText, del));
            }
            else
            {
                doRefreshData(filterText, del);
            }
        }

        /// <summary>
        /// End-edit refreshes without the debounce delay.
        /// </summary>
        private void onFilterTextEndEdit(ToggleFilterFunc del)
        {
            // avoid the trigger of "end edit" before card zoom got opened
            if (ignoreToggle > 0 || ModalStates.Instance.IsActive(ModalState.CardZoom)) return;
            refreshTextFilter(false, true, del);
        }

        /// <summary>
        /// Keystrokes only restart the debounce timer.
        /// </summary>
        private void onFilterTextValueChanged(ToggleFilterFunc del)
        {
            // avoid the trigger of "value changed" before card zoom got opened
            if (ignoreToggle > 0 || ModalStates.Instance.IsActive(ModalState.CardZoom)) return;
            refreshTextFilter(false, false, del);
        }

        /// <summary>
        /// Applies the group click rules. A second click on the same toggle within the double-press
        /// window leaves only that toggle on. Otherwise, turning one off while all others are on
        /// isolates it, and turning off the last one that was on switches all back on. Example:
        /// with four types on, clicking Spells leaves only Spells, and clicking it again restores
        /// all four. The double-click branch does not refresh lastClick, so further quick clicks
        /// keep isolating.
        /// </summary>
        private void onGroupToggle(GroupType groupType, Toggle toggle, ToggleFilterFunc del, params Toggle[] toggleList)
        {
            if (ignoreToggle > 0) return;
            if (EventSystem.current.currentSelectedGameObject == toggle.gameObject) EventSystem.current.SetSelectedGameObject(null);

            orderedGroups.Remove(groupType);
            orderedGroups.Add(groupType);

            if (lastClickedToggle == toggle && (Time.time - lastClick) < InputNormalizer.DoublePressTimeSensitivity)
            {
                setAll(toggle, true, toggleList, false);
            }
            else
            {
                lastClick = Time.time;
                lastClickedToggle = toggle;

                if (!toggle.isOn && isAllOn(toggle, toggleList, true))
                {
                    setAll(toggle, true, toggleList, false);
                }
                else if (!toggle.isOn && isAllOn(toggle, toggleList, false))
                {
                    setAll(toggle, true, toggleList, true);
                }
            }

            // The clicked toggle is excluded here, but the rules above leave it off only when the
            // others are mixed. Testing the others is therefore enough: the group is marked
            // filtered unless all of them are on.
            updateGroupName(groupType, !isAllOn(toggle, toggleList, true));
            del();
        }

        /// <summary>
        /// Marks a filtered group by switching its header's normal color and underlining its label.
        /// ColorBlock is a struct, so it is copied, edited and assigned back, because editing it in
        /// place would not reach the button.
        /// </summary>
        private void updateGroupName(GroupType groupType, bool filtered)
        {
            var groupInfo = groupInfos[groupType];
            var groupColors = groupInfo.GroupButton.colors;
            groupColors.normalColor = filtered ? GroupNameColorFiltered : GroupNameColorUnfiltered;
            groupInfo.GroupButton.colors = groupColors;
            var text = groupInfo.GroupButton.GetComponentInChildren<TextMeshProUGUI>();
            if (BrisaTec.XDebug.Verify(text != null))
            {
                if (filtered)
                {
                    text.fontStyle |= FontStyles.Underline;
                }
                else
                {
                    text.fontStyle &= ~FontStyles.Underline;
                }
            }
        }

        /// <summary>
        /// Does nothing until InitButtons has stored the callback.
        /// </summary>
        public void Apply()
        {
            toggleFunc?.Invoke();
        }

        /// <summary>
        /// Translates the UI state into flag bits, one per toggle position. HideZero is set only
        /// while filterZero is visible, which is only in draft mode. This method sets neither
        /// ShowPathsAndPowers nor ShowCraftingUnmake, so with flags built here ApplyFilter rejects
        /// Path and Power cards and skips the unmake branch.
        /// </summary>
        private EditorFilterFlags getFlags()
        {
            var flags = (EditorFilterFlags)0;
            if(filterZero != null && filterZero.gameObject.activeSelf && filterZero.isOn) flags |= EditorFilterFlags.HideZero;
            if(isToggleButtonOn(GemButtons, 0)) flags |= EditorFilterFlags.ShowMana0;
            if(isToggleButtonOn(GemButtons, 1)) flags |= EditorFilterFlags.ShowMana1;
            if(isToggleButtonOn(GemButtons, 2)) flags |= EditorFilterFlags.ShowMana2;
            if(isToggleButtonOn(GemButtons, 3)) flags |= EditorFilterFlags.ShowMana3;
            if(isToggleButtonOn(GemButtons, 4)) flags |= EditorFilterFlags.ShowMana4;
            if(isToggleButtonOn(GemButtons, 5)) flags |= EditorFilterFlags.ShowMana5;
            if(isToggleButtonOn(TypeButtons, 0)) flags |= EditorFilterFlags.ShowCreatures;
            if(isToggleButtonOn(TypeButtons, 1)) flags |= EditorFilterFlags.ShowSpells;
            if(isToggleButtonOn(TypeButtons, 2)) flags |= EditorFilterFlags.ShowLaneEnchantments;
            if(isToggleButtonOn(TypeButtons, 3)) flags |= EditorFilterFlags.ShowArtifacts;
            if(isToggleButtonOn(RarityButtons, 0)) flags |= EditorFilterFlags.ShowCommons;
            if(isToggleButtonOn(RarityButtons, 1)) flags |= EditorFilterFlags.ShowUncommons;
            if(isToggleButtonOn(RarityButtons, 2)) flags |= EditorFilterFlags.ShowRares;
            if(isToggleButtonOn(RarityButtons, 3)) flags |= EditorFilterFlags.ShowMythics;
            if(isToggleButtonOn(CostButtons, 0)) flags |= EditorFilterFlags.ShowCost1;
            if(isToggleButtonOn(CostButtons, 1)) flags |= EditorFilterFlags.ShowCost2;
            if(isToggleButtonOn(CostButtons, 2)) flags |= EditorFilterFlags.ShowCost3;
            if(isToggleButtonOn(CostButtons, 3)) flags |= EditorFilterFlags.ShowCost4;
            if(isToggleButtonOn(CostButtons, 4)) flags |= EditorFilterFlags.ShowCost5;
            if(isToggleButtonOn(CostButtons, 5)) flags |= EditorFilterFlags.ShowCost6Plus;
            if(filterCrafting != null && filterCrafting.isOn) flags |= EditorFilterFlags.ShowCraftingMake;
            if(FilterWildCards) flags |= EditorFilterFlags.ShowWild;
            if(FilterRegularCards) flags |= EditorFilterFlags.ShowRegular;
            if (FilterPrestigeCards) flags |= EditorFilterFlags.ShowPrestige;
            if (FilterUnownedCards) flags |= EditorFilterFlags.ShowUnowned;

            return flags;
        }

        /// <summary>
        /// SearchFilter is dereferenced here, so it must be assigned. The card-set set is copied,
        /// the search text is parsed, and the raw text is kept alongside the parsed form.
        /// </summary>
        public FilterInfo GetFilterInfo()
        {
            return new FilterInfo
            {
                FilterFlags = getFlags(),
                FilterSet = new HashSet<CardSet>(FilterSet),
                SearchString = FilterInfo.Parse(SearchFilter.Instance.text),
                dbgSearchString = SearchFilter.Instance.text,
                Essence = ClientController.Instance.Essence
            };
        }

        // Strip the card text to a form for searching / filtering
        internal static string formSearchableString(StringBuilder strb)
        {
            // The three compound sequences are swapped for single symbols first. The generic
            // stripping below would otherwise delete their marker parts and leave the inner
            // control character behind. The caller's StringBuilder is changed in place.
            strb.Replace("\\2\u001A\\0", "#");
            strb.Replace("\\2\u0001\\0", "@");
            strb.Replace("\\2\u000F\\0", "$");

            strb.Replace("\\0", "");
            strb.Replace("\\1", "");
            strb.Replace("\\2", "");
            // Newlines and non-breaking spaces become plain spaces, so words they separate still
            // match a space typed in a search.
            strb.Replace("\n", " ");
            strb.Replace("\xa0", " ");
            return strb.ToString();
        }

        /// <summary>
        /// Tests one card against a filter snapshot and records it in result when it passes. Null
        /// info or result and hidden cards are skipped. Each rule can only clear pass and none sets
        /// it again, until the search text decides last. In crafting mode, a non-wild card already
        /// held at the deck maximum fails. In unmake mode, one held at or below the maximum fails.
        /// Example: with a maximum of 3 and a count of 2, crafting passes and unmake fails.
        /// </summary>
        public static void ApplyFilter(EditorCardInfo info, FilterInfo filter, CardFilterResult result)
        {
            if (info == null || result == null) return;

            CardData cardData = CardDatabase.Instance.GetCardData(info.cardguid);
            if (cardData.Hide)
            {
                return;
            }

            bool pass = true;
            bool wild = cardData.type == CardType.Wild;
            var prestige = cardData.IsVanity;
            bool wantUnowned = (filter.FilterFlags & EditorFilterFlags.ShowUnowned) != 0;
            bool wantCrafting = (filter.FilterFlags & EditorFilterFlags.ShowCraftingMake) != 0;
            if (wantCrafting)
            {
                if (!wild && info.Count >= GameDatabase.GetMaxCountInDeckByRarity(cardData.rarity)) pass = false;
            }
            else if ((filter.FilterFlags & EditorFilterFlags.ShowCraftingUnmake) != 0)
            {
                if (!wild && info.Count <= GameDatabase.GetMaxCountInDeckByRarity(cardData.rarity)) pass = false;
            }
            // A wild card needs ShowWild and at least one copy in the inventory. A non-wild card
            // is checked against ShowRegular or ShowPrestige, depending on whether it is a vanity
            // card.
            if (wild)
            {
                if((filter.FilterFlags & EditorFilterFlags.ShowWild) == 0)
                {
                    pass = false;
                }
                else if (info.Count <= 0) // for wilds only count things in player's inventory as valid
                {
                    pass = false;
                }
            }
            else
            {
                if(!prestige && (filter.FilterFlags & EditorFilterFlags.ShowRegular) == 0)
                {
                    pass = false;
                }
                if(prestige && (filter.FilterFlags & EditorFilterFlags.ShowPrestige) == 0)
                {
                    pass = false;
                }
            }
            // A null set means no set restriction. An empty but non-null set rejects every card.
            if(filter.FilterSet != null && !filter.FilterSet.Contains(cardData.set))
            {
                pass = false;
            }
            // A card uses a gem when it costs that gem or burns it. With exactly one gem flag set,
            // the card must use that gem. With none or several, it fails if it uses any gem whose
            // flag is clear. Example: with Red and Green on, a red-green card passes, a red-blue
            // card fails and a card using no gem passes. With only Red on, that gemless card
            // fails.
            if (BrisaTec.Util.BitMath.CountSetBits((uint)filter.FilterFlags & (uint)(EditorFilterFlags.ShowMana0 | EditorFilterFlags.ShowMana1 | EditorFilterFlags.ShowMana2 | EditorFilterFlags.ShowMana3 | EditorFilterFlags.ShowMana4 | EditorFilterFlags.ShowMana5)) == 1)
            {
                // initial mode is 'all colors shown'; any gems enabled means 'cards WITHOUT the gem are not shown'
                // If we only have ONE mana of the set filtering, we don't ALSO want to show "mana 0" because that might
                // include something like a perfect pillager, but that should only show itself when all gems or none are filtered
                if ((filter.FilterFlags & EditorFilterFlags.ShowMana0) != 0 && cardData.GetCost(ManaType.Blue) <= 0 && cardData.burn != ManaType.Blue)
                {
                    pass = false;
                }
                else if ((filter.FilterFlags & EditorFilterFlags.ShowMana1) != 0 && cardData.GetCost(ManaType.Yellow) <= 0 && cardData.burn != ManaType.Yellow)
                {
                    pass = false;
                }
                else if ((filter.FilterFlags & EditorFilterFlags.ShowMana2) != 0 && cardData.GetCost(ManaType.Red) <= 0 && cardData.burn != ManaType.Red)
                {
                    pass = false;
                }
                else if ((filter.FilterFlags & EditorFilterFlags.ShowMana3) != 0 && cardData.GetCost(ManaType.Green) <= 0 && cardData.burn != ManaType.Green)
                {
                    pass = false;
                }
                else if ((filter.FilterFlags & EditorFilterFlags.ShowMana4) != 0 && cardData.GetCost(ManaType.Orange) <= 0 && cardData.burn != ManaType.Orange)
                {
                    pass = false;
                }
                else if ((filter.FilterFlags & EditorFilterFlags.ShowMana5) != 0 && cardData.GetCost(ManaType.Purple) <= 0 && cardData.burn != ManaType.Purple)
                {
                    pass = false;
                }
            }
            else
            {
                if ((cardData.GetCost(ManaType.Blue) > 0 || cardData.burn == ManaType.Blue) && (filter.FilterFlags & EditorFilterFlags.ShowMana0) == 0) pass = false;
                if ((cardData.GetCost(ManaType.Yellow) > 0 || cardData.burn == ManaType.Yellow) && (filter.FilterFlags & EditorFilterFlags.ShowMana1) == 0) pass = false;
                if ((cardData.GetCost(ManaType.Red) > 0 || cardData.burn == ManaType.Red) && (filter.FilterFlags & EditorFilterFlags.ShowMana2) == 0) pass = false;
                if ((cardData.GetCost(ManaType.Green) > 0 || cardData.burn == ManaType.Green) && (filter.FilterFlags & EditorFilterFlags.ShowMana3) == 0) pass = false;
                if ((cardData.GetCost(ManaType.Orange) > 0 || cardData.burn == ManaType.Orange) && (filter.FilterFlags & EditorFilterFlags.ShowMana4) == 0) pass = false;
                if ((cardData.GetCost(ManaType.Purple) > 0 || cardData.burn == ManaType.Purple) && (filter.FilterFlags & EditorFilterFlags.ShowMana5) == 0) pass = false;
            }
            // Path and Power cards need ShowPathsAndPowers. Card types with no check below, such
            // as Wild, skip the type filter.
            if (cardData.type == CardType.Path || cardData.type == CardType.Power)
            {
                if ((filter.FilterFlags & EditorFilterFlags.ShowPathsAndPowers) == 0)
                    pass = false;
            }
            if (cardData.type == CardType.Creature && (filter.FilterFlags & EditorFilterFlags.ShowCreatures) == 0) pass = false;
            if (cardData.type == CardType.Spell && (filter.FilterFlags & EditorFilterFlags.ShowSpells) == 0) pass = false;
            if (cardData.type == CardType.LaneEnchantment && (filter.FilterFlags & EditorFilterFlags.ShowLaneEnchantments) == 0) pass = false;
            if (cardData.type == CardType.Artifact && (filter.FilterFlags & EditorFilterFlags.ShowArtifacts) == 0) pass = false;

            // HideZero rejects a card when every owned copy is already in the deck, for example 2
            // in the collection and 2 in the deck. From here on each check runs only while the
            // card still passes.
            if (pass && ((filter.FilterFlags & EditorFilterFlags.HideZero) != 0) && (info.CountInCollection <= info.CountInDeck))
                pass = false;
            if (pass && (filter.FilterFlags & EditorFilterFlags.ShowCommons) == 0 && cardData.rarity == CardRarity.Common) pass = false;
            if (pass && (filter.FilterFlags & EditorFilterFlags.ShowUncommons) == 0 && cardData.rarity == CardRarity.Uncommon) pass = false;
            if (pass && (filter.FilterFlags & EditorFilterFlags.ShowRares) == 0 && cardData.rarity == CardRarity.Rare) pass = false;
            // The Mythics toggle maps to CardRarity.Epic.
            if (pass && (filter.FilterFlags & EditorFilterFlags.ShowMythics) == 0 && cardData.rarity == CardRarity.Epic) pass = false;
            // There is no cost bucket for 0, so cost-0 cards are never rejected here. Every cost
            // of 6 or more falls under ShowCost6Plus, so a cost of 9 is hidden only when that flag
            // is clear.
            var cost = cardData.ConvertedManaCost;
            if (pass && ((filter.FilterFlags & EditorFilterFlags.ShowCost1) == 0 && cost == 1)) pass = false;
            if (pass && ((filter.FilterFlags & EditorFilterFlags.ShowCost2) == 0 && cost == 2)) pass = false;
            if (pass && ((filter.FilterFlags & EditorFilterFlags.ShowCost3) == 0 && cost == 3)) pass = false;
            if (pass && ((filter.FilterFlags & EditorFilterFlags.ShowCost4) == 0 && cost == 4)) pass = false;
            if (pass && ((filter.FilterFlags & EditorFilterFlags.ShowCost5) == 0 && cost == 5)) pass = false;
            if (pass && ((filter.FilterFlags & EditorFilterFlags.ShowCost6Plus) == 0 && cost >= 6)) pass = false;

            // Evaluated last and only for cards that still pass, so the more costly text match
            // runs on fewer cards. Its result replaces pass.
            if (pass && filter.SearchString != null)
            {
                pass = filter.Eval(info);
            }

            // add it to the result if it passes filtering!
            if (pass)
            {
                // MatchingCards takes only owned cards, unless unowned or crafting mode is on.
                // Completion counts every passing non-wild card, even one that is not listed.
                // Example: with a maximum of 3, a count of 5 adds 3 owned and 3 total, and a count
                // of 0 adds 0 owned and 3 total.
                var maxByRarity = GameDatabase.GetMaxCountInDeckByRarity(info.Data.rarity);
                if (info.isOwned || wantUnowned || wantCrafting)
                {
                    result.MatchingCards.Add(info);
                }
                if(info.Data.type != CardType.Wild) // wild cards can not bleed over into completion %, even when unowned
                {
                    result.ForCompletionOwned += Math.Min(info.Count, maxByRarity);
                    result.ForCompletionTotal += maxByRarity;
                }
            }
        }

        /// <summary>
        /// Shows owned over total. The owned figure sums each listed non-wild card's count capped
        /// at the deck maximum. The total comes from ApplyFilter, which also counts passing cards
        /// that were not listed. Entries that getCardInfo cannot resolve are skipped.
        /// </summary>
        public void UpdateCounts(CardFilterResult results, Func<BrisaTec.GUID, EditorCardInfo> getCardInfo)
        {
            if (results == null || getCardInfo == null) return;

            uint countUnique = 0;
            // filter to show deck card counts, number of unique cards in deck
            foreach (var item in results.MatchingCards)
            {
                EditorCardInfo itemInfo = getCardInfo(item.cardguid);
                if (itemInfo != null && itemInfo.Data.type != CardType.Wild)
                {
                    countUnique += Math.Min(itemInfo.Count, GameDatabase.GetMaxCountInDeckByRarity(item.Data.rarity));
                }
            }

            if (results != null && filterCount != null)
            {
                filterCount.text = string.Format("{0}/{1}", countUnique, results.ForCompletionTotal);
            }
        }

        /// <summary>
        /// Rebuilds the shared list on every open from all CardSet values except Test, checking
        /// each one that is in FilterSet. Each item's value is the set cast to int. The layout is
        /// rebuilt so the panel has its final size before it is positioned. Returns whether both
        /// the panel and the list exist.
        /// </summary>
        private bool initCardSetPopupPanel()
        {
            if (BrisaTec.XDebug.Verify(popupPanel != null))
            {
                popupPanelScrollList = popupPanel.GetComponentInChildren<BrisaTec.Util.XScrollList>(true);

                if (BrisaTec.XDebug.Verify(popupPanelScrollList != null))
                {
                    popupPanelScrollList.ClearItems();

                    foreach (var set in BrisaTec.Util.EnumUtil.GetValues<CardSet>())
                    {
                        if (set != CardSet.Test)
                        {
                            var item = popupPanelScrollList.AddItem(CardSetData.GetSetStringKey(set), (int)set, multiselect: true) as BrisaTec.Util.XScrollListToggleItem;
                            if (BrisaTec.XDebug.Verify(item != null))
                            {
                                item.Toggled = FilterSet.Contains(set);
                            }
                        }
                    }

                    popupPanelScrollList.OnClick = onClickCardSetItem;

                    InputNormalizer.Normalize(popupPanelScrollList.ScrollRect, 1f);
                }

                LayoutRebuilder.ForceRebuildLayoutImmediate(popupPanel.RectTransform);

                popupPanelTitle.VerifySetText(Localization.Get("Filter_PopupCardSets"));
            }

            return BrisaTec.XDebug.Verify(popupPanel != null && popupPanelScrollList != null);
        }

        /// <summary>
        /// Fills the popup with card sets and moves it horizontally so it lines up with the button
        /// that opened it.
        /// </summary>
        private void onClickSetButton(UnityEngine.EventSystems.PointerEventData pointerEventData)
        {
            if (initCardSetPopupPanel())
            {
                var popupOffsetX = getPopupOffsetX(filterSet.transform);

                popupPanel.AnchoredPosition = new Vector2(popupOffsetX, popupPanel.AnchoredPosition.y);
                popupPanel.Show(immediate: true);
            }
        }

        /// <summary>
        /// The state that Toggle() returns after flipping the item becomes the new enabled state
        /// for that set.
        /// </summary>
        private void onClickCardSetItem(BrisaTec.Util.XScrollListItem item)
        {
            var toggleItem = item as BrisaTec.Util.XScrollListToggleItem;

            if (BrisaTec.XDebug.Verify(toggleItem != null))
            {
                FilterCardSet((CardSet)toggleItem.Value, enable: toggleItem.Toggle());
            }
        }

        /// <summary>
        /// Calls Apply only when membership actually changes, so re-clicking into the same state
        /// triggers no refresh.
        /// </summary>
        private void FilterCardSet(CardSet cardSet, bool enable)
        {
            if (enable)
            {
                if (!FilterSet.Contains(cardSet))
                {
                    FilterSet.Add(cardSet);
                    Apply();
                }
            }
            else
            {
                if (FilterSet.Contains(cardSet))
                {
                    FilterSet.Remove(cardSet);
                    Apply();
                }
            }
        }

        /// <summary>
        /// Lists the two views. The items allow multiselect, but SetFilterView keeps exactly one
        /// checked.
        /// </summary>
        private bool initViewsPopupPanel()
        {
            if (BrisaTec.XDebug.Verify(popupPanel != null))
            {
                popupPanelScrollList = popupPanel.GetComponentInChildren<BrisaTec.Util.XScrollList>(true);

                if (BrisaTec.XDebug.Verify(popupPanelScrollList != null))
                {
                    popupPanelScrollList.ClearItems();

                    var item = popupPanelScrollList.AddItem("Filter_ViewDefault", (int)SettingsController.FilterView.Default, multiselect: true) as BrisaTec.Util.XScrollListToggleItem;
                    if (BrisaTec.XDebug.Verify(item != null))
                    {
                        item.Toggled = (FilterView == SettingsController.FilterView.Default);
                    }

                    var item2 = popupPanelScrollList.AddItem("Filter_ViewCombined", (int)SettingsController.FilterView.Combined, multiselect: true) as BrisaTec.Util.XScrollListToggleItem;
                    if (BrisaTec.XDebug.Verify(item2 != null))
                    {
                        item2.Toggled = (FilterView == SettingsController.FilterView.Combined);
                    }

                    popupPanelScrollList.OnClick = onClickViewItem;

                    InputNormalizer.Normalize(popupPanelScrollList.ScrollRect, 1f);

                    popupPanelTitle.VerifySetText(Localization.Get("Filter_PopupViews"));
                }
            }

            return BrisaTec.XDebug.Verify(popupPanel != null && popupPanelScrollList != null);
        }

        /// <summary>
        /// Offers the wild, prestige and regular options, each checked from its current field. The
        /// Unowned value has no item here.
        /// </summary>
        private bool initPrestigeWildPopupPanel()
        {
            if (BrisaTec.XDebug.Verify(popupPanel != null))
            {
                popupPanelScrollList = popupPanel.GetComponentInChildren<BrisaTec.Util.XScrollList>(true);

                if (BrisaTec.XDebug.Verify(popupPanelScrollList != null))
                {
                    popupPanelScrollList.ClearItems();

                    var item = popupPanelScrollList.AddItem("Filter_OptionWild", (int)MiscPopupOptions.Wild, multiselect: true) as BrisaTec.Util.XScrollListToggleItem;
                    if (BrisaTec.XDebug.Verify(item != null))
                    {
                        item.Toggled = FilterWildCards;
                    }

                    item = popupPanelScrollList.AddItem("Filter_OptionPrestige", (int)MiscPopupOptions.Prestige, multiselect: true) as BrisaTec.Util.XScrollListToggleItem;
                    if (BrisaTec.XDebug.Verify(item != null))
                    {
                        item.Toggled = FilterPrestigeCards;
                    }

                    item = popupPanelScrollList.AddItem("Filter_OptionRegular", (int)MiscPopupOptions.Regular, multiselect: true) as BrisaTec.Util.XScrollListToggleItem;
                    if (BrisaTec.XDebug.Verify(item != null))
                    {
                        item.Toggled = FilterRegularCards;
                    }

                    popupPanelScrollList.OnClick = onClickPrestigeWildItem;

                    InputNormalizer.Normalize(popupPanelScrollList.ScrollRect, 1f);

                    popupPanelTitle.VerifySetText(Localization.Get("Filter_PopupCardMisc"));
                }
            }

            return BrisaTec.XDebug.Verify(popupPanel != null && popupPanelScrollList != null);
        }

        private void onClickViewsButton(UnityEngine.EventSystems.PointerEventData pointerEventData)
        {
            if (initViewsPopupPanel())
            {
                var popupOffsetX = getPopupOffsetX(filterViews.transform);

                popupPanel.AnchoredPosition = new Vector2(popupOffsetX, popupPanel.AnchoredPosition.y);
                popupPanel.Show(immediate: true);
            }
        }

        private void onClickPrestigeWildButton(UnityEngine.EventSystems.PointerEventData pointerEventData)
        {
            if (initPrestigeWildPopupPanel())
            {
                var popupOffsetX = getPopupOffsetX(filterPrestigeWild.transform);

                popupPanel.AnchoredPosition = new Vector2(popupOffsetX, popupPanel.AnchoredPosition.y);
                popupPanel.Show(immediate: true);
            }
        }

        private void onClickViewItem(BrisaTec.Util.XScrollListItem item)
        {
            var toggleItem = item as BrisaTec.Util.XScrollListToggleItem;

            if (BrisaTec.XDebug.Verify(toggleItem != null))
            {
                SetFilterView((SettingsController.FilterView)toggleItem.Value);
            }
        }

        /// <summary>
        /// Acts like a radio group, checking only the chosen item. It requires the shared list to
        /// hold the view items and requires InitButtons to have set toggleFunc, which is invoked
        /// without a null check.
        /// </summary>
        private void SetFilterView(SettingsController.FilterView filterView)
        {
            foreach (BrisaTec.Util.XScrollListItem item in popupPanelScrollList.Items)
            {
                var toggleItem = item as BrisaTec.Util.XScrollListToggleItem;
                toggleItem.Toggled = (toggleItem.Value == (int)filterView);
            }

            FilterView = filterView;
            toggleFunc();
        }

        private void onClickPrestigeWildItem(BrisaTec.Util.XScrollListItem item)
        {
            var toggleItem = item as BrisaTec.Util.XScrollListToggleItem;

            if (BrisaTec.XDebug.Verify(toggleItem != null))
            {
                FilterPrestigeWild((MiscPopupOptions)toggleItem.Value, toggleItem.Toggle());
            }
        }

        /// <summary>
        /// The int values of these members are stored in the popup items and cast back when an item
        /// is clicked.
        /// </summary>
        enum MiscPopupOptions { Wild, Regular, Prestige, Unowned }
        /// <summary>
        /// Stores the option's new state and then refreshes, whether or not the value changed.
        /// </summary>
        private void FilterPrestigeWild(MiscPopupOptions option, bool value)
        {
            switch(option)
            {
                case MiscPopupOptions.Wild: FilterWildCards = value; break;
                case MiscPopupOptions.Regular: FilterRegularCards = value; break;
                case MiscPopupOptions.Prestige: FilterPrestigeCards = value; break;
                case MiscPopupOptions.Unowned: FilterUnownedCards = value; break;
            }
            toggleFunc();
        }

        /// <summary>
        /// Converts the button's world position to a screen point through the canvas's world
        /// camera, then into the local space of the popup's parent. Adding half that rect's width
        /// turns a centre-relative x into an offset from the left edge. Example: a width of 1000
        /// and a local x of -200 give 300. The camera is dereferenced, so the canvas needs a
        /// worldCamera.
        /// </summary>
        private float getPopupOffsetX(Transform transform)
        {
            var popupRect = popupPanel.transform.parent.GetComponent<RectTransform>();
            Camera cam = null;
            Canvas canvas = GetComponentInParent<Canvas>();
            if (BrisaTec.XDebug.Verify(canvas != null))
            {
                cam = canvas.worldCamera;
            }
            var buttonScreenPosition = cam.WorldToScreenPoint(transform.position);
            Vector2 buttonLocalPoint;
            RectTransformUtility.ScreenPointToLocalPointInRectangle(popupRect, buttonScreenPosition, cam, out buttonLocalPoint);

            var popupOffsetX = popupRect.rect.width / 2 + buttonLocalPoint.x;
            return popupOffsetX;
        }

        /// <summary>
        /// Hides the shared popup at once whenever a click lands outside it. It is public so that a
        /// click-away handler can be wired to it.
        /// </summary>
        public void OnClickAway(PointerEventData eventData)
        {
            if (BrisaTec.XDebug.Verify(popupPanel != null))
            {
                popupPanel.Hide(immediate: true);
            }
        }
    }
}
