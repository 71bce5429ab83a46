/*
 * Runs the deck editor scene: the player moves cards between a collection panel and a deck panel
 * by clicking, dragging, keyboard or controller, and the deck, the histogram and every count
 * display are kept in step. Settings sit in a static field that ShowDeckEditor fills before the
 * scene loads, and OnDestroy clears them. Start calls Show, which calls setupLayout to resolve
 * CollectionUi and DeckUi before anything else uses them. Right-click adds and removes fly an
 * animated duplicate card. Until an add animation ends, its duplicate sits in inFlightToDeck, and
 * the limit checks count it as if it were already in the deck. Back, rename, export and import
 * first cancel these animations through finishInFlightCards.
 */
using BrisaTec.Ccg;
using BrisaTec.Util;
using Moona;
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace BrisaTec.Ccg
{
    /// <summary>
    /// Scene-scoped singleton that owns selection, zoom, drag and in-flight animation state for the
    /// two card panels, and routes every pointer, key and controller event to them.
    /// </summary>
    public class DeckEditorUi : SceneSingleton<DeckEditorUi>
    {
        // Layout
        public GameObject HorizontalEditorLayout;
        /// <summary>
        /// setupLayout swaps the roles of the two layout roots when IsVerticalDeckEditor is true,
        /// so the layout in use is activated and the other one is deactivated.
        /// </summary>
        public GameObject VerticalEditorLayout;
        /// <summary>
        /// Which panel object becomes CollectionPanel depends on CollectionUi.IsVertical, not on
        /// which layout root is active.
        /// </summary>
        public GameObject collectionPanelH, collectionPanelV;
        public GameObject deckPanelH, deckPanelV;
        public DraftPicksContainerResizer histogramToggleH, histogramToggleV;
        /// <summary>
        /// Chosen by DeckUi.IsVertical in setupLayout; each root holds the named tutorial children
        /// that findTutorial looks up.
        /// </summary>
        public Transform tutorialsH, tutorialsV;
        public GameObject TopBarOverlay;

        /// <summary>
        /// Zoom sends path cards to cardZoomTargetPath and all other cards to cardZoomTarget.
        /// </summary>
        public Transform cardZoomTarget, cardZoomTargetPath, tooltipTarget, tooltipTransform;
        /// <summary>
        /// Confirmation panel that displayBackPanel shows when the deck has unsaved changes; Start
        /// caches its CanvasGroup, and saveAndExit makes that group non-interactable.
        /// </summary>
        public Canvas BackPanel;
        public Transform LoadInParent;
        public RelicSelectionPanel RelicSelectionPanelPrefab;
        /// <summary>
        /// Created by showRelicSelectionPanel on first use and reused afterwards.
        /// </summary>
        public RelicSelectionPanel RelicSelectionPanel { get; private set; }
        public XButton NameButton;
        public GameObject EditNameButtonObject;
        public ProxyButton EditNameButton;
        public GameObject ExportButtonObject;
        public ProxyButton ExportButton;
        public GameObject ImportButtonObject;
        public ProxyButton ImportButton;
        public GameObject ClearButtonObject;
        public ProxyButton ClearButton;
        public GameObject SnapshotButtonObject;
        public ProxyButton SnapshotButton;
        public GameObject PurchaseEssenceObject;
        public ProxyButton PurchaseEssenceButton;

        public Transform[] DragGuides;
        public ArtSelectorUi ArtSelectorUi;
        public CardInfoPanel CardInfoPanel;
        public CraftingPanel CraftingPanel;
        /// <summary>
        /// Only one message is tracked at a time, through LastMarqueeMessage; each new message
        /// cancels the one before it.
        /// </summary>
        public Marquee Marquee;
        public XButton HelpButton;
        public Camera RenderToTextureCamera;

        Canvas canvas;
        /// <summary>
        /// Set by SetModified and cleared in Start and exit; it decides between showing the back
        /// panel and exiting at once, and sets the back button tooltip when the top bar is built.
        /// </summary>
        bool hasBeenModified = false;
        /// <summary>
        /// Change this only through Select, so that the owning container's highlight stays in step
        /// with it.
        /// </summary>
        BaseEditorCard selectedCard = null;
        /// <summary>
        /// Set by Zoom and cleared by OnUnzoomed; while set, the scroll wheel and Return unzoom
        /// instead of zooming again.
        /// </summary>
        BaseEditorCard zoomedCard = null;
        /// <summary>
        /// The duplicate that follows the pointer during a drag; its container is null and its
        /// SourceContainer records the panel it came from.
        /// </summary>
        EditorCard draggingCard = null;
        /// <summary>
        /// Set by arrow-key and controller navigation and cleared as soon as the mouse moves; while
        /// it is set, hovering neither selects nor deselects cards.
        /// </summary>
        bool keyboardActivated = false;
        bool touchActivated = false;
        /// <summary>
        /// Panel that keyboard and controller navigation move through; Show sets it to
        /// CollectionUi, and Select follows whichever panel holds the selected card.
        /// </summary>
        CardScrollUi activePanel = null;
        /// <summary>
        /// At most one exists at a time; beginDragging creates it and EndDrag destroys it.
        /// </summary>
        Dangly dangly = null;
        float lastClickTime;
        /// <summary>
        /// lastClickTime and lastClickCard together detect a second left click on the same card
        /// within InputNormalizer.DoublePressTimeSensitivity.
        /// </summary>
        BaseEditorCard lastClickCard = null;
        /// <summary>
        /// Pending single-click action; a double click stops it, so a double click does not also
        /// scroll or open the relic panel.
        /// </summary>
        Coroutine DelayedCardSingleClickCoroutine = null;
        int LastMarqueeMessage;

        public BaseEditorCard SelectedCard { get { return selectedCard; } }
        public bool KeyboardActive { get { return keyboardActivated; } }
        public bool TouchActive { get { return touchActivated; } }
        public bool IsDragging { get { return draggingCard != null; } }
        public bool IsZooming { get { return zoomedCard != null; } }
        /// <summary>
        /// Unlike the other flag properties, this one tolerates null settings.
        /// </summary>
        public bool IsDraft { get { return s_settings != null && (s_settings.Flags & EditorSettings.EFlags.DraftFilter) != 0; } }
        /// <summary>
        /// Return key-down stores the selected card here; key-up zooms only if that same card is
        /// still selected, so a press that began on another card does nothing.
        /// </summary>
        public BaseEditorCard PendingKeyboardZoomCard { get; set; }

        /// <summary>
        /// Static so that it survives the scene load; ShowDeckEditor assigns it, Start builds
        /// defaults when it is null, and OnDestroy clears it.
        /// </summary>
        static EditorSettings s_settings;

        public static EditorSettings Settings { get { return s_settings; } set { s_settings = value; } }
        /// <summary>
        /// These pass-through properties read s_settings without a null check, so they may only be
        /// used once Start has made sure that settings exist.
        /// </summary>
        public System.Collections.Generic.HashSet<GUID> Relics { get { return s_settings.Relics; } }
        public ICardCollection Collection { get { return s_settings.Collection; } }
        public Deck Deck { get { return s_settings.Deck; } }
        public GameObject CollectionPanel { get; private set; }
        public DeckEditorCollectionUi CollectionUi { get; private set; }
        public GameObject DeckPanel { get; private set; }
        public DeckEditorDeckUi DeckUi { get; private set; }
        public CardHistogram Histogram { get; private set; }
        public DraftPicksContainerResizer HistogramToggle { get; private set; }
        public Transform Tutorials { get; private set; }
        public LerpToggleCanvasGroup TopPanelTutorial { get; private set; }
        public LerpToggleCanvasGroup BottomPanelTutorial { get; private set; }
        public LerpToggleCanvasGroup CardletButtonTutorial { get; private set; }
        public LerpToggleCanvasGroup FilterButtonTutorial { get; private set; }
        public LerpToggleCanvasGroup RenameDeckTutorial { get; private set; }
        public LerpToggleCanvasGroup HistogramTutorial { get; private set; }
        public LerpToggleCanvasGroup PageTutorial { get; private set; }
        public string Title { get { return s_settings.Title; } }
        public uint MinDeckSize { get { return s_settings.MinDeckSize; } }
        /// <summary>
        /// Readonly also blocks naming, relic selection and import, while export is blocked only by
        /// its own DisallowExport flag.
        /// </summary>
        public bool AllowDeckNaming { get { return (s_settings.Flags & (EditorSettings.EFlags.DisallowDeckNaming | EditorSettings.EFlags.Readonly)) == 0; } }
        public bool AllowRelicSelection { get { return (s_settings.Flags & (EditorSettings.EFlags.DisallowRelicSelection | EditorSettings.EFlags.Readonly)) == 0; } }
        public bool AllowDeckEditing { get { return (s_settings.Flags & EditorSettings.EFlags.Readonly) == 0; } }
        public bool AllowDeckImport { get { return (s_settings.Flags & (EditorSettings.EFlags.DisallowImport | EditorSettings.EFlags.Readonly)) == 0; } }
        public bool AllowDeckExport { get { return (s_settings.Flags & EditorSettings.EFlags.DisallowExport) == 0; } }
        public bool DraftFilter { get { return (s_settings.Flags & EditorSettings.EFlags.DraftFilter) != 0; } }

        /// <summary>
        /// True only when DisallowOverInclude is clear and the collection filter's unowned-cards
        /// toggle is on; adds are then no longer capped at the owned count, and extra copies become
        /// phantom.
        /// </summary>
        public bool AllowOverInclude
        {
            get
            {
                if ((s_settings.Flags & EditorSettings.EFlags.DisallowOverInclude) == 0)
                {
                    if (XDebug.Verify(CollectionUi != null && CollectionUi.Filters != null && CollectionUi.Filters.filterUnownedCards != null))
                        return CollectionUi.Filters.filterUnownedCards.isOn;
                }

                return false;
            }
        }

        /// <summary>
        /// isMob alone is enough to skip validation, whatever the flags say.
        /// </summary>
        public bool SkipDeckValidation { get { return isMob || (s_settings.Flags & EditorSettings.EFlags.SkipDeckValidation) != 0; } }
        public bool HasBackAction { get { return s_settings.BackAction != null; } }
        /// <summary>
        /// Runs the caller-supplied action with this editor; OnBackButtonPressed uses it in place
        /// of the back panel whenever one is set.
        /// </summary>
        public void BackAction() { if (s_settings.BackAction != null) s_settings.BackAction(this); }
        public bool IsPlayerCollection { get { return (s_settings.Flags & EditorSettings.EFlags.PlayerCollection) != 0; } }

        /// <summary>
        /// Animated duplicates that are still flying toward the deck; their counts are not in Deck
        /// yet, so the pending-count helpers add them in. rightClickAddCardToDeckFinish removes
        /// each entry when its flight ends.
        /// </summary>
        List<EditorCard> inFlightToDeck = new List<EditorCard>();
        /// <summary>
        /// Duplicates flying back to the collection; their deck removal has already happened, and
        /// the collection count refreshes when each flight ends.
        /// </summary>
        List<EditorCard> inFlightToCollection = new List<EditorCard>();

        /// <summary>
        /// The settings must be assigned before the scene loads, because Start reads them and only
        /// falls back to defaults when none are set.
        /// </summary>
        public static void ShowDeckEditor(EditorSettings settings)
        {
            Settings = settings;
            ClientController.Instance.LoadScene("DeckEditor");
        }

        /// <summary>
        /// Order matters here: the back panel group is cached and the art selector hidden before
        /// Show builds the layout, and ResetFilter runs after Show has resolved CollectionUi.
        /// </summary>
        void Start()
        {
            ClientController.ApplicationInitialize();

            canvas = GetComponentInParent<Canvas>();

             if (XDebug.Verify(BackPanel != null))
                backPanelCanvasGroup = BackPanel.GetComponent<CanvasGroup>();

            if (XDebug.Verify(ArtSelectorUi != null))
                ArtSelectorUi.Hide();

            hasBeenModified = false;

            // With no settings, for example when the scene is opened directly, defaults are used,
            // and the deck is a clone of the equipped deck under the same Dbid.
            if (s_settings == null)
            {
                s_settings = new EditorSettings();
                s_settings.ResetToDefault();

                if (ClientController.Instance.EquippedDigest != null)
                {
                    var d = ClientController.Instance.GetDeck(ClientController.Instance.EquippedDigest.Dbid);
                    if (XDebug.Verify(d != null))
                        s_settings.Deck = d.Clone(d.Dbid);
                }
            }

            Show();
            CollectionUi.ResetFilter();
            SceneSingleton<FullScreenOverlay>.Instance.FadeInScene();

            if (XDebug.Verify(HelpButton != null))
                HelpButton.SetClickAction(OnHelpClicked);

            // The safe-area coroutine waits one frame and then pushes the canvas safe-area offsets
            // to the histogram.
            this.SafeStartSingleCoroutine(ref updateSafeAreaCoroutine, updateSafeArea());
        }

        /// <summary>
        /// h ends up as the layout to use and v as the one to disable; every panel reference is
        /// then taken from the children of h, inactive ones included.
        /// </summary>
        void setupLayout()
        {
            var h = HorizontalEditorLayout;
            var v = VerticalEditorLayout;
            
            if (IsVerticalDeckEditor) { h = VerticalEditorLayout; v = HorizontalEditorLayout; }

            if (XDebug.Verify(h != null && v != null))
            {
                h.SetActive(true);
                v.SetActive(false);

                Histogram = h.GetComponentInChildren<CardHistogram>(true);
                XDebug.Verify(Histogram != null);

                CollectionUi = h.GetComponentInChildren<DeckEditorCollectionUi>(true);
                if (XDebug.Verify(CollectionUi != null))
                    CollectionPanel = (CollectionUi.IsVertical ? collectionPanelV : collectionPanelH);

                DeckUi = h.GetComponentInChildren<DeckEditorDeckUi>(true);
                if (XDebug.Verify(DeckUi != null))
                    DeckPanel = (DeckUi.IsVertical ? deckPanelV : deckPanelH);
                DeckUi.DeckEditor = this;

                HistogramToggle = h.GetComponentInChildren<DraftPicksContainerResizer>(true);
                XDebug.Verify(HistogramToggle != null);

                Tutorials = (DeckUi.IsVertical ? tutorialsV : tutorialsH);

                if (XDebug.Verify(Tutorials != null))
                {
                    TopPanelTutorial        = findTutorial<LerpToggleCanvasGroup>(Tutorials, "TopPanelTutorial");
                    BottomPanelTutorial     = findTutorial<LerpToggleCanvasGroup>(Tutorials, "BottomPanelTutorial");
                    // Passing false marks this tutorial as optional, so a layout without it raises
                    // no verification failure.
                    CardletButtonTutorial   = findTutorial<LerpToggleCanvasGroup>(Tutorials, "CardletButtonTutorial", false);
                    FilterButtonTutorial    = findTutorial<LerpToggleCanvasGroup>(Tutorials, "FilterPanelTutorial");
                    RenameDeckTutorial      = findTutorial<LerpToggleCanvasGroup>(Tutorials, "RenameDeckTutorial");
                    HistogramTutorial       = findTutorial<LerpToggleCanvasGroup>(Tutorials, "HistogramTutorial");
                    PageTutorial            = findTutorial<LerpToggleCanvasGroup>(Tutorials, "PageTutorial");
                }
            }
        }

        /// <summary>
        /// Returns null when the parent is null or the child is missing, and reports a missing
        /// child only when it is required; a child found without component T is always reported.
        /// </summary>
        T findTutorial<T>(Transform tutorialsParent, string name, bool required = true) where T : LerpToggleBase
        {
            if (tutorialsParent == null) return null;

            var trans = tutorialsParent.Find(name);

            if (trans == null)
            {
                // It's okay for some deck editors to not define all the tutorial objects they can use
                XDebug.Verify(required == false);
                return null;
            }

            var comp = trans.GetComponent<T>();
            // These are require tutorial objects for consistency between all deck editors.
            XDebug.Verify(comp != null);

            return comp;
        }

        /// <summary>
        /// Builds the layout, enables the panels and top bar, then sets up each optional button
        /// from the permission flags, wiring a click handler only to buttons that end up active.
        /// </summary>
        public void Show()
        {
            setupLayout();
            show(true);

            // Any in-flight entries left from an earlier showing would inflate the pending counts
            // that the limit checks use.
            inFlightToDeck.Clear();
            inFlightToCollection.Clear();

            CollectionUi.Show();
            DeckUi.Show();

            EnableStats(SettingsController.GetOrCreateInstance().HistogramVisible);

            // Keyboard navigation always starts in the collection panel.
            activePanel = CollectionUi;

            if (XDebug.Verify(NameButton != null))
            {
                NameButton.gameObject.SetActive(true);
                NameButton.interactable = AllowDeckNaming;
            }

            if (XDebug.Verify(EditNameButton != null && EditNameButtonObject != null))
            {
                EditNameButtonObject.SetActive(AllowDeckNaming);

                if (AllowDeckNaming)
                {
                    ProxyButton.VerifySetButtonClickHandler(EditNameButton, OnSettingsNameButtonClicked);
                }
            }

            if (XDebug.Verify(ExportButton != null && ExportButtonObject != null))
            {
                bool enable = AllowDeckExport;
                ExportButtonObject.SetActive(enable);

                if (enable)
                    ProxyButton.VerifySetButtonClickHandler(ExportButton, OnExportButtonClicked);
            }

            if (XDebug.Verify(ImportButton != null && ImportButtonObject != null))
            {
                bool enable = AllowDeckImport;
                ImportButtonObject.SetActive(enable);

                if (enable)
                    ProxyButton.VerifySetButtonClickHandler(ImportButton, OnImportButtonClicked);
            }

            if (XDebug.Verify(ClearButton != null && ClearButtonObject != null))
            {
                bool enable = AllowDeckEditing;
                ClearButtonObject.SetActive(enable);

                if (enable)
                    ProxyButton.VerifySetButtonClickHandler(ClearButton, OnClearButtonClicked);
            }

            if (XDebug.Verify(SnapshotButton != null && SnapshotButtonObject != null))
            {
                bool enable = false;
                SnapshotButtonObject.SetActive(enable);

                if (enable)
                    ProxyButton.VerifySetButtonClickHandler(SnapshotButton, OnSnapshotButtonClicked);
            }

            if (XDebug.Verify(PurchaseEssenceButton != null && PurchaseEssenceObject != null))
            {
                PurchaseEssenceObject.SetActive(false);
            }

            initHistogram();

            // The tutorial starts by itself only the first time, while the DeckEditor hint is
            // still zero, hints are enabled and isMob is false.
            if (ClientController.Instance.SHints.Get(Hint.DeckEditor) == 0 && ClientController.Instance.IsHintsEnabled && !isMob)
                OnHelpClicked();

            // The vertical editor always opens its deck panel in slug mode.
            if (IsVerticalDeckEditor) DeckUi.ShowSlugs(true, true); // this makes the deck editor start in slug mode
        }

        /// <summary>
        /// The vertical editor toggles slug mode on the collection panel and the horizontal editor
        /// on the deck panel, and each choice is saved in its own settings field.
        /// </summary>
        public void ShowSlugs(bool value)
        {
            if (IsVerticalDeckEditor)
            {
                SettingsController.GetOrCreateInstance().EditorCollectionSlugMode = value;
                CollectionUi.ShowSlugs(value);
            }
            else
            {
                SettingsController.GetOrCreateInstance().EditorSlugMode = value;
                DeckUi.ShowSlugs(value);
            }
        }

        /// <summary>
        /// Replaces the deck being edited, then rebuilds the whole view and resets the collection
        /// filter as Start does.
        /// </summary>
        public void Show(Deck deck)
        {
            s_settings.Deck = deck;
            Show();
            CollectionUi.ResetFilter();
        }

        public void Hide()
        {
            show(false);
        }

        /// <summary>
        /// Steps through the tutorial panels using DeckEditorHelpStage, which post-increments on
        /// each pass. A stage whose panel is missing makes showTutorialPanel return false, so the
        /// loop moves on. For example, with no CardletButtonTutorial, stage 2 hides
        /// BottomPanelTutorial and stage 3 shows FilterButtonTutorial right away. Stage 4 opens the
        /// histogram and stage 5 closes it again. Returns true while a panel is showing and false
        /// once the last one is hidden and the hint has been recorded.
        /// </summary>
        bool DoShowTutorial()
        {
            while (true)
            {
                switch (DeckEditorHelpStage++)
                {
                case 0: if (showTutorialPanel(null, TopPanelTutorial)) return true; break;
                case 1: if (showTutorialPanel(TopPanelTutorial, BottomPanelTutorial)) return true; break;
                case 2: if (showTutorialPanel(BottomPanelTutorial, CardletButtonTutorial)) return true; break;
                case 3: if (showTutorialPanel(CardletButtonTutorial, FilterButtonTutorial)) return true; break;
                // If the histogram toggle cannot be verified, the switch breaks and the loop moves
                // on to the next stage instead of returning.
                case 4: if (showTutorialPanel(FilterButtonTutorial, HistogramTutorial)) { if (XDebug.Verify(Histogram != null && Histogram.Toggle != null)) { Histogram.Toggle.IsOn = true;  return true; } } break;
                case 5: if (showTutorialPanel(HistogramTutorial, RenameDeckTutorial)) { if (XDebug.Verify(Histogram != null && Histogram.Toggle != null)) { Histogram.Toggle.IsOn = false; return true; } } break;

                default:
                    showTutorialPanel(RenameDeckTutorial, null, true);

                    if (ClientController.Instance.SHints.Get(Hint.DeckEditor) == 0)
                        ClientController.Instance.SetHint(Hint.DeckEditor);

                    return false;
                }
            }
        }

        /// <summary>
        /// Hides prev and shows cur, returning false when there is no cur. On the last step the
        /// Tutorials root is deactivated only after prev finishes fading. Any earlier handlers are
        /// cleared first, and the new handler clears itself, so handlers cannot stack up across
        /// runs.
        /// </summary>
        bool showTutorialPanel(LerpToggleBase prev, LerpToggleBase cur, bool last = false)
        {
            if (prev != null)
            {
                if (last)
                {
                    prev.ClearOnLerpComplete();
                    prev.OnLerpComplete += (o, s) => { prev.ClearOnLerpComplete(); Tutorials.gameObject.SetActive(false); };
                }

                prev.IsOn = false;
            }
            
            if (cur == null)
                return false;

            cur.gameObject.SetActive(true);
            cur.IsOn = true;

            // Forces each ContentSizeFitter to lay out horizontally right away, so the newly shown
            // panel has its size on its first visible frame.
            var csf = cur.GetComponentsInChildren<ContentSizeFitter>();
            foreach (var child in csf)
                child.SetLayoutHorizontal();

            return true;
        }

        /// <summary>
        /// Restarts the tutorial from stage 0 under the DeckEditorTutorial modal state; each modal
        /// click calls DoShowTutorial to move on one stage.
        /// </summary>
        void OnHelpClicked()
        {
            if (Tutorials != null)
            {
                Tutorials.gameObject.SetActive(true);
                DeckEditorHelpStage = 0;
                ModalStates.Instance.Set(ModalState.DeckEditorTutorial, null, null);
                ModalStates.Instance.SetClickAction(ModalState.DeckEditorTutorial, DoShowTutorial);
                DoShowTutorial();
            }
        }

        /// <summary>
        /// Writes the saved HistogramVisible setting only when it differs from the value asked for.
        /// </summary>
        public void EnableStats(bool enabled)
        {
            if (XDebug.Verify(HistogramToggle != null))
            {
                HistogramToggle.IsOn = enabled;

                if (SettingsController.GetOrCreateInstance().HistogramVisible != enabled)
                    SettingsController.GetOrCreateInstance().HistogramVisible = enabled;
            }
        }

        /// <summary>
        /// Rebuilds the histogram from the deck's card-to-count pairs; nothing happens when no deck
        /// is set.
        /// </summary>
        void initHistogram()
        {
            var hist = Histogram;
            if (Deck != null)
            {
                if (XDebug.Verify(hist != null))
                {
                    hist.Init(HistogramToggle, IsVerticalDeckEditor, EnableStats, SettingsController.GetOrCreateInstance().HistogramVisible);
                    hist.Clear();

                    foreach (var cg in Deck)
                        hist.Add(MTSingleton<CardDatabase>.Instance.GetCardData(cg.Key), cg.Value);
                }
            }
        }

        /// <summary>
        /// Stops both panels' scrolling first in either direction. On show it resets every modal
        /// state and rebuilds the top bar with back and escape handlers. On hide it hides the
        /// panels before deactivating the layout. Tooltips are cleared and the panels' enabled
        /// state is applied last.
        /// </summary>
        void show(bool value)
        {
            stopMovement();

            if (value)
            {
                showDeckEditorLayout(true);
                enabled = true;
                ModalStates.Instance.HardReset();
                
                InputNormalizer.Normalize();
                TopBar.Init(Title, false, NavButtonType.Back, () => OnBackButtonPressed(), EscapeKeyHandler);

                if (XDebug.Verify(TopBar.IsInstantiated && TopBar.Instance.BackButton != null))
                {
                    // The tooltip follows hasBeenModified as it stands at this moment; after that,
                    // SetModified updates it.
                    TopBar.Instance.BackButton.Tooltip = hasBeenModified ? "SaveOrCancelTooltip" : "Cancel";
                }

                if (XDebug.Verify(TopBarOverlay != null)) TopBarOverlay.SetActive(true);
            }
            else
            {
                enabled = false;

                CollectionUi.Hide();
                DeckUi.Hide();

                if (XDebug.Verify(TopBarOverlay != null)) TopBarOverlay.SetActive(false);

                showDeckEditorLayout(false);
            }

            TooltipManager<UITooltip>.Clear();
            Enable(value);
        }

        public void Enable(bool value)
        {
            CollectionUi.Enable(value);
            DeckUi.Enable(value);
        }

        /// <summary>
        /// If both force flags are set, ForceVerticalEditor wins; with neither set, the client's
        /// VerticalDeckEditor preference decides.
        /// </summary>
        public bool IsVerticalDeckEditor
        {
            get
            {
                if (XDebug.Verify(s_settings != null))
                {
                    if ((s_settings.Flags & EditorSettings.EFlags.ForceVerticalEditor) != 0)
                        return true;

                    if ((s_settings.Flags & EditorSettings.EFlags.ForceHorizontalEditor) != 0)
                        return false;
                }

                return ClientController.Instance.VerticalDeckEditor;
            }
        }

        /// <summary>
        /// True only when both panels' CanvasGroups are interactable; Update handles no input
        /// otherwise, for example while a dialog has disabled them.
        /// </summary>
        bool isEnabled
        {
            get
            {
                GameObject collectionPanel = CollectionPanel, deckPanel = DeckPanel;
                if (!XDebug.Verify(collectionPanel != null && deckPanel != null))
                    return false;

                CanvasGroup comp = collectionPanel.GetComponent<CanvasGroup>();
                if (!XDebug.Verify(comp != null) || !comp.interactable)
                    return false;

                comp = deckPanel.GetComponent<CanvasGroup>();
                if (!XDebug.Verify(comp != null) || !comp.interactable)
                    return false;

                return true;
            }
        }

        /// <summary>
        /// The tooltip switches to the save-or-cancel text only when no custom BackAction is set,
        /// since a BackAction replaces the back panel.
        /// </summary>
        public void SetModified()
        {
            hasBeenModified = true;
            if (XDebug.Verify(TopBar.IsInstantiated && TopBar.Instance.BackButton != null)
                && s_settings.BackAction == null)
            {
                TopBar.Instance.BackButton.Tooltip = "SaveOrCancelTooltip";
            }
        }

        /// <summary>
        /// Applies each modifier to the deck, then refreshes the deck view and its card count, and
        /// marks the deck as modified.
        /// </summary>
        public void SetPlayerModifiers(List<GUID> cardguids)
        {
            foreach (var g in cardguids) Deck.SetPlayerModifier(g);

            DeckUi.UpdateCardCount();
            DeckUi.RefreshCards();
            SetModified();
        }

        /// <summary>
        /// Falls back to 1 when no parent canvas was found in Start.
        /// </summary>
        public float GetCanvasScaleFactor()
        {
            return canvas != null ? canvas.scaleFactor : 1;
        }

        /// <summary>
        /// Polls mouse input, then keyboard input, each frame while the window has focus and both
        /// panels are interactable; any touch latches touch mode.
        /// </summary>
        void Update()
        {
            if (Application.isFocused && isEnabled)
            {
                handleMouseInput();
                handleKeyboardInput();

                if (Input.touchCount > 0)
                    touchActivated = true;
            }
        }

        /// <summary>
        /// The card's current panel picks the action: a collection card is added and a deck card
        /// removed, with multiAdd moving the full allowed stack. The deck is marked modified only
        /// when the action starts; read-only settings and non-EditorCard cards are ignored.
        /// </summary>
        void doAddOrRemoveCard(BaseEditorCard baseCard, bool multiAdd = false)
        {
            if (!AllowDeckEditing) return;

            var card = baseCard as EditorCard;
            if (card != null)
            {
                card.DisableInteractableHighlight();
                var ui = getScrollUi(card);
                if (!XDebug.Verify(ui != null))
                    return;

                if (ui == CollectionUi)
                {
                    if (rightClickAddCardToDeck(card, multiAdd))
                        SetModified();
                }
                else if (ui == DeckUi && rightClickRemoveCardFromDeck(card, multiAdd))
                {
                    SetModified();
                }
            }
        }

        /// <summary>
        /// Finds the card with the same Guid in the other panel and scrolls there only when that
        /// card is not already fully visible.
        /// </summary>
        void showCardInOtherView(BaseEditorCard baseCard)
        {
            var card = (baseCard as EditorCard);
            if (card == null) return;

            var ui = (getScrollUi(card) != CollectionUi) ? CollectionUi : (CardScrollUi)DeckUi;
            var foundCard = ui.FindCard(card.Guid);
            if (foundCard != null && !ui.IsFullyInView(foundCard))
                ui.ScrollToTarget(foundCard);
        }

        /// <summary>
        /// A wheel-down while zoomed unzooms, unless the gallery is open. Otherwise, with selection
        /// enabled, any mouse movement leaves keyboard and touch mode. A vertical panel scrolls one
        /// cell per wheel step, and in a horizontal panel wheel-up zooms the selected idle card.
        /// </summary>
        void handleMouseInput()
        {
            float mouseScrollWheel = Input.GetAxis("Mouse ScrollWheel");
            if (mouseScrollWheel < 0 && zoomedCard != null && !ModalStates.Instance.IsActive(ModalState.Gallery))
            {
                Unzoom();
            }
            else if (IsSelectionEnabled())
            {
                if (Input.GetAxis("Mouse X") != 0 || Input.GetAxis("Mouse Y") != 0)
                {
                    keyboardActivated = false;
                    touchActivated = false;
                }

                if (activePanel.IsVertical)
                {
                    if (activePanel.DenormalizedHeight > 0)
                    {
                        if (mouseScrollWheel < 0)
                        {
                            // Converts to pixels, moves one cell and converts back; for example,
                            // position 0.5, height 1000 and cell 200 give 300, so 0.3, clamped so
                            // it never goes below 0.
                            float pos = (activePanel.VerticalNormalizedPosition * activePanel.DenormalizedHeight) - activePanel.CellHeight;
                            activePanel.ScrollToTarget(XMath.Max(0, pos / activePanel.DenormalizedHeight));
                        }
                        else if (mouseScrollWheel > 0)
                        {
                            float pos = (activePanel.VerticalNormalizedPosition * activePanel.DenormalizedHeight) + activePanel.CellHeight;
                            activePanel.ScrollToTarget(XMath.Min(1, pos / activePanel.DenormalizedHeight));
                        }
                    }
                }
                else if (mouseScrollWheel > 0 && selectedCard != null && selectedCard.IsIdle && zoomedCard == null)
                {
                    Zoom(selectedCard);
                }
            }
        }

        /// <summary>
        /// Marks keyboard mode, selects the card and scrolls its container until the card is fully
        /// visible; a null card only sets keyboard mode.
        /// </summary>
        void directionArrowHelper(BaseEditorCard card)
        {
            keyboardActivated = true;

            if (card != null)
            {
                Select(card);

                if (card.container != null && !card.container.IsFullyInView(card))
                    card.container.ScrollToTarget(card);
            }
        }

        /// <summary>
        /// Moves |dir| steps from the panel's last selected card, stopping early at an edge where
        /// the next card is null, so dir -3 calls GetPrevCard up to three times. If nothing is
        /// selected, it only reselects the panel's last card without moving.
        /// </summary>
        void selectInDirection(int dir, bool row, bool wrap = true)
        {
            if (!IsSelectionEnabled())
                return;

            if (activePanel != null)
            {
                var card = activePanel.LastSelectedCard;

                if (selectedCard != null)
                {
                    for (int i = 0; i < XMath.Abs(dir) && card != null; ++i)
                    {
                        var c = (dir < 0 ? activePanel.GetPrevCard(card, row, wrap) : activePanel.GetNextCard(card, row, wrap));
                        if (c == null)
                            break;

                        card = c;
                    }
                }

                directionArrowHelper(card);
            }
        }

        void handleKeyboardInput()
        {
            // Keys are ignored while the search field has focus or a filter operation is still
            // pending, so typing and filter clicks do not move the selection.
            if ((CollectionUi != null && CollectionUi.filters != null && CollectionUi.filters.IsSearchFieldFocused) || // Don't handle while searching
                (CollectionUi != null && CollectionUi.HasPendingFilterOperation))                   // Only if there isn't a pending filter wait (when touching UI in-between clicks)
                return;

            if (ModalStates.Instance.IsActive(ModalState.SettingsMenu))     // Don't handle while settings menu is active
                return;

            if (Input.GetKeyDown(KeyCode.Return))
                PendingKeyboardZoomCard = selectedCard;

            // Zooms on release when nothing is zoomed and the card is idle, and unzooms if this
            // card is zoomed or still zooming.
            if (Input.GetKeyUp(KeyCode.Return) && selectedCard != null && selectedCard == PendingKeyboardZoomCard)
            {
                if (!ModalStates.Instance.IsActive(ModalState.CardZoom) && zoomedCard == null && selectedCard.IsIdle)
                {
                    Zoom(selectedCard);
                }
                else if (selectedCard.Zoomed || selectedCard.Zooming)
                {
                    Unzoom();
                }
            }

            // Paging moves PageWidth - 1 cards, but at least 2, and does not wrap; PageWidth 5
            // moves 4 cards, and PageWidth 1 moves 2.
            if (Input.GetKeyUp(KeyCode.PageUp) && activePanel != null)
                selectInDirection(-XMath.Max(2, activePanel.PageWidth - 1), false, false);

            if (Input.GetKeyUp(KeyCode.PageDown))
                selectInDirection(XMath.Max(2, activePanel.PageWidth - 1), false, false);

            // In the vertical editor, arrows move only within the collection panel, with up and
            // down moving by row and wrapping. In the horizontal editor, left and right move
            // within the active panel, and up or down switch panels. A switch clears the selection
            // and restores that panel's last selected card.
            if (IsVerticalDeckEditor)
            {
                if (activePanel == CollectionUi)
                {
                    if (Input.GetKeyUp(KeyCode.UpArrow))
                        selectInDirection(-1, true, true);

                    if (Input.GetKeyUp(KeyCode.DownArrow))
                        selectInDirection(1, true, true);

                    if (Input.GetKeyUp(KeyCode.LeftArrow))
                        selectInDirection(-1, false, true);

                    if (Input.GetKeyUp(KeyCode.RightArrow))
                        selectInDirection(1, false, true);
                }
            }
            else
            {
                if (Input.GetKeyUp(KeyCode.LeftArrow))
                    selectInDirection(-1, false);

                if (Input.GetKeyUp(KeyCode.RightArrow))
                    selectInDirection(1, false);

                if (Input.GetKeyUp(KeyCode.UpArrow) && activePanel == DeckUi)
                {
                    Select(null);
                    activePanel = CollectionUi;
                    directionArrowHelper(activePanel.LastSelectedCard);
                }

                if (Input.GetKeyUp(KeyCode.DownArrow) && activePanel == CollectionUi)
                {
                    Select(null);
                    activePanel = DeckUi;
                    directionArrowHelper(activePanel.LastSelectedCard);
                }
            }

            // Space adds or removes one copy of the selected card, the same action as a right
            // click without Shift.
            if (Input.GetKeyUp(KeyCode.Space) && selectedCard != null)
                doAddOrRemoveCard(selectedCard);

            // Ctrl+C exports and Ctrl+V imports when the letter key is released.
            bool cv = Input.GetKey(KeyCode.RightControl) || Input.GetKey(KeyCode.LeftControl);
            if (Input.GetKeyUp(KeyCode.C) & cv) exportDeck();
            if (Input.GetKeyUp(KeyCode.V) & cv) importDeck();
        }

        /// <summary>
        /// register is a repeat accumulator, and 0 means a fresh push. A fresh push sets it to ±100
        /// and steps once. After that, each frame adds delta * sensitivity, and each time it
        /// reaches 100 it steps and subtracts 100, never falling below a magnitude of 1. For
        /// example, delta 0.5 and sensitivity 80 go 100, step, 1, 41, 81, 121, step, 21. Only an
        /// exact zero reading resets it.
        /// </summary>
        void handleJoystickDirection(string name, bool row, float delta, ref float register, float deadzone, float sensitivity)
        {
            if (!IsSelectionEnabled())
                return;

            if (delta < -deadzone)
            {
                register = (register == 0 ? -100 : register + (delta * sensitivity));
                if (register <= -100)
                {
                    selectInDirection(-1, row, false);
                    register = XMath.Min(-1, register + 100);
                }
            }
            else if (delta > deadzone)
            {
                register = (register == 0 ? 100 : register + (delta * sensitivity));
                if (register >= 100)
                {
                    selectInDirection(1, row, false);
                    register = XMath.Max(1, register - 100);
                }
            }
            else if (delta == 0 && register != 0)
            {
                register = 0;
            }
        }

        /// <summary>
        /// controllerLRTrigger latches the first deflection past the sensitivity and releases only
        /// when the axis reads exactly 0, so one pull acts once. A negative pull toggles zoom on
        /// the selected card, and a positive pull only unzooms.
        /// </summary>
        void handleLeftRightTriggerZoom()
        {
            float value = Input.GetAxis("LRTrigger");

            if (value == 0)
            {
                controllerLRTrigger = 0;
            }
            else
            {
                if (value < -GameDatabase.Instance.uiData.LRTriggerSensitivity && controllerLRTrigger == 0)
                {
                    controllerLRTrigger = value;

                    if (selectedCard != null)
                    {
                        if (selectedCard.IsIdle)
                            Zoom(selectedCard);
                        else if (selectedCard.Zoomed || selectedCard.Zooming)
                            Unzoom();
                    }
                }
                else if (value > GameDatabase.Instance.uiData.LRTriggerSensitivity && controllerLRTrigger == 0)
                {
                    controllerLRTrigger = value;

                    if (selectedCard != null)
                    {
                        if (selectedCard.Zoomed || selectedCard.Zooming)
                            Unzoom();
                    }
                }
            }
        }

        /// <summary>
        /// Switches panels once per push: register stores the last delta beyond the deadzone, so
        /// holding the stick does not switch again until it returns inside the deadzone and
        /// register resets.
        /// </summary>
        void handleJoystickSwitchPanel(string name, float delta, ref float register, float deadzone)
        {
            if (!IsSelectionEnabled())
                return;

            if (delta < -deadzone)
            {
                if (register == 0 && activePanel == DeckUi)
                {
                    Select(null);
                    activePanel = CollectionUi;
                    directionArrowHelper(activePanel.LastSelectedCard);
                }

                register = delta;
            }
            else if (delta > deadzone)
            {
                if (register == 0 && activePanel == CollectionUi)
                {
                    Select(null);
                    activePanel = DeckUi;
                    directionArrowHelper(activePanel.LastSelectedCard);
                }

                register = delta;
            }

            else
            {
                register = 0;
            }
        }

        /// <summary>
        /// DpadY is negated before use, so a positive DpadY reading switches toward CollectionUi,
        /// while a positive LeftStickY reading switches toward DeckUi.
        /// </summary>
        void handleJoystickInput()
        {
            handleJoystickDirection("DpadX", false, Input.GetAxis("DpadX"), ref controllerDpadX, 0, GameDatabase.Instance.uiData.DPadSensitivityX);
            handleJoystickSwitchPanel("DpadY", -Input.GetAxis("DpadY"), ref controllerDpadY, 0);
            handleJoystickDirection("LeftStickX", false, Input.GetAxis("LeftStickX"), ref controllerLeftStickX, GameDatabase.Instance.uiData.LeftStickDeadZone, GameDatabase.Instance.uiData.LeftStickSensitivityX);
            handleJoystickSwitchPanel("LeftStickY", Input.GetAxis("LeftStickY"), ref controllerLeftStickY, GameDatabase.Instance.uiData.DeckEditorLeftStickDeadZoneY);
            handleLeftRightTriggerZoom();

            // Fire1 adds or removes one copy of the selected card.
            if (Input.GetButtonDown("Fire1") && selectedCard != null)
                doAddOrRemoveCard(selectedCard);
        }

        /// <summary>
        /// Assumes every card container is a CardScrollUi; getSourceUi reads the SourceContainer
        /// that duplicateCard set.
        /// </summary>
        CardScrollUi getScrollUi(BaseEditorCard card)
        {
            return (CardScrollUi)card.container;
        }

        CardScrollUi getSourceUi(BaseEditorCard card)
        {
            return (CardScrollUi)card.SourceContainer;
        }

        /// <summary>
        /// A null card or container fails verification and gives false; isInDeckUi below follows
        /// the same rule.
        /// </summary>
        bool isInCollectionUi(BaseEditorCard card)
        {
            if (!XDebug.Verify(card != null && card.container != null))
                return false;

            return (card.container == CollectionUi);
        }

        bool isInDeckUi(BaseEditorCard card)
        {
            if (!XDebug.Verify(card != null && card.container != null))
                return false;

            return (card.container == DeckUi);
        }

        public void SetActivePanel(CardScrollUi panel)
        {
            activePanel = panel;
        }

        /// <summary>
        /// Leaves activePanel unchanged for a card that is in neither panel.
        /// </summary>
        void setActivePanelFromCard(BaseEditorCard card)
        {
            if (card != null)
            {
                if (card.container != null)
                {
                    if (isInDeckUi(card))
                    {
                        activePanel = DeckUi;
                    }
                    else if (isInCollectionUi(card))
                    {
                        activePanel = CollectionUi;
                    }
                }
            }
        }

        /// <summary>
        /// Stops only the panel that holds the card.
        /// </summary>
        void stopCardContainerMovement(EditorCard card)
        {
            if (card != null)
            {
                if (card.container != null)
                {
                    if (isInDeckUi(card))
                    {
                        DeckUi.StopMovement();
                    }
                    else if (isInCollectionUi(card))
                    {
                        CollectionUi.StopMovement();
                    }
                }
            }
        }

        /// <summary>
        /// False while a modal disables selection, while a card is being dragged, or while either
        /// panel is being drag-scrolled.
        /// </summary>
        public bool IsSelectionEnabled()
        {
            if ((ModalStates.Instance != null && ModalStates.Instance.IsSelectionDisabled()) || IsDragging)
                return false;

            if (DeckUi.IsDragging || CollectionUi.IsDragging)
                return false;

            return true;
        }

        /// <summary>
        /// Selecting the current card again does nothing. While the previous card is still
        /// unzooming, the whole call is ignored. Otherwise the previous card is deselected first,
        /// so if the target panel is drag-scrolling or still moving, the call ends with no card
        /// selected. The highlight goes through the container when there is one.
        /// </summary>
        public void Select(BaseEditorCard card)
        {
            if (selectedCard == card)
                return;

            if (selectedCard != null)
            {
                if (selectedCard.Unzooming)
                    return;

                var prvCard = selectedCard;
                selectedCard = null;

                if (prvCard.container != null)
                    prvCard.container.Select(null);
                else
                    prvCard.Unselect();
            }

            if (card != null && card.container != null)
            {
                if (isInCollectionUi(card))
                {
                    if (CollectionUi.IsDragging || CollectionUi.HasVelocity)
                        return;
                }
                else if (isInDeckUi(card))
                {
                    if (DeckUi.IsDragging || DeckUi.HasVelocity)
                        return;
                }
            }

            selectedCard = card;
            if (card != null)
            {
                setActivePanelFromCard(card);

                if (XDebug.Verify(card.container != null))
                    card.container.Select(selectedCard);
                else
                    selectedCard.Select();
            }
        }

        /// <summary>
        /// Hover selects only in mouse mode, with the cursor visible, no drag under way and the
        /// card idle.
        /// </summary>
        public void OnPointerEnter(PointerEventData eventData, BaseEditorCard card)
        {
            if (!IsSelectionEnabled())
                return;

            if (DeckUi.IsDragging || !Cursor.visible)
                return;

            if (CollectionUi.IsDragging)
                return;

            if (!KeyboardActive && !TouchActive && !IsDragging && card.IsIdle)
            {
                Select(card);
            }
        }

        /// <summary>
        /// The selection is kept when the deck is in slug mode and this card is the zoomed one;
        /// there the pointer can leave the slug while its zoom is shown.
        /// </summary>
        public void OnPointerExit(PointerEventData eventData, BaseEditorCard card)
        {
            if (selectedCard == card && card.IsIdle && !KeyboardActive)
            {
                if (!(DeckUi.SlugMode && zoomedCard == card))
                    Select(null);
            }
        }

        /// <summary>
        /// Selects the card on press; the alternate mouse button also scrolls the other panel to
        /// the matching card.
        /// </summary>
        public void OnPointerDown(PointerEventData eventData, BaseEditorCard card)
        {
            if (!IsSelectionEnabled())
                return;

            if (selectedCard != card)
            {
                Select(card);
            }

            if (InputNormalizer.IsAltMouseButtonClicked(eventData, false))
            {
                showCardInOtherView(card);
            }
        }

        public void OnPointerUp(PointerEventData eventData, BaseEditorCard card)
        {
            // keeping this prototype in case we need to use the function later
        }

        /// <summary>
        /// A left click on the same card within the double-press window zooms it, cancels the
        /// pending single-click action and clears the marquee. Any other left click restarts the
        /// delayed single-click action. The alternate button either opens the relic panel for path
        /// cards or adds/removes the card, moving the whole stack with Shift.
        /// </summary>
        public void OnPointerClick(PointerEventData eventData, BaseEditorCard card)
        {
            if (!XDebug.Verify(eventData != null && card != null))
                return;

            if (!IsSelectionEnabled())
                return;

            if (eventData.button == PointerEventData.InputButton.Left)
            {
                // In slug mode a deck card's own GameObject can be inactive, so slug clicks on the
                // deck are let through as well.
                if ((DeckUi.SlugMode && isInDeckUi(card)) || card.gameObject.activeSelf)
                {
                    if (!ModalStates.Instance.IsActive(ModalState.CardZoom) &&
                        zoomedCard == null && Time.time < lastClickTime + InputNormalizer.DoublePressTimeSensitivity && lastClickCard == card)
                    {
                        Zoom(card);
                        ClearDoubleClick();
                        this.SafeStopCoroutine(ref DelayedCardSingleClickCoroutine);
                        Marquee.TryCancel(ref LastMarqueeMessage);
                    }
                    else
                    {
                        this.SafeStartSingleCoroutine(ref DelayedCardSingleClickCoroutine, DelayedSingleClick(card));
                    }

                    lastClickTime = Time.time;
                    lastClickCard = card;

                    return;
                }
            }
            else if (InputNormalizer.IsAltMouseButtonClicked(eventData, true))
            {
                if (card.CardData.UsePathCard)
                {
                    if (AllowRelicSelection) showRelicSelectionPanel();
                }
                else
                {
                    doAddOrRemoveCard(card, InputController.IsShiftModifier);
                }
            }
        }

        /// <summary>
        /// Runs only if no second click arrives within the double-press window. A path card opens
        /// relic selection, and a deck card scrolls the collection to its match.
        /// </summary>
        IEnumerator DelayedSingleClick(BaseEditorCard card)
        {
            yield return new WaitForSeconds(InputNormalizer.DoublePressTimeSensitivity);

            if (card.CardData.UsePathCard)
            {
                if (AllowRelicSelection) showRelicSelectionPanel();
            }
            else
            {
                if (isInDeckUi(card))
                {
                    var foundCard = CollectionUi.FindCard(card.Guid);
                    if (foundCard != null)
                        CollectionUi.ScrollToTarget(foundCard);
                }
            }

            DelayedCardSingleClickCoroutine = null;
        }

        /// <summary>
        /// Fades the message in and out, replacing any message still shown.
        /// </summary>
        void displayMarqueeMessage(string localizedMessage, TextAnchor anchor, Color color, float duration)
        {
            Marquee.TryCancel(ref LastMarqueeMessage);
            LastMarqueeMessage = Marquee.Display(localizedMessage, anchor, color, duration, false, -1, Marquee.EntryBehavior.FadeIn, Marquee.ExitBehavior.FadeOut);
        }
        
        /// <summary>
        /// Empty messages are skipped; otherwise the message pops in and the gameplay error sound
        /// plays.
        /// </summary>
        void displayMarqueeError(string localizedMessage, TextAnchor anchor, Color color, float duration)
        {
            if (!string.IsNullOrEmpty(localizedMessage))
            {
                Marquee.TryCancel(ref LastMarqueeMessage);
                LastMarqueeMessage = Marquee.Display(localizedMessage, anchor, color, duration, false, -1, Marquee.EntryBehavior.PopIn, Marquee.ExitBehavior.FadeOut);
                GlobalSingleton<AudioData>.Instance.GameplayError?.Play2D();
            }
        }

        /// <summary>
        /// A negative-infinity time makes the next click's Time.time &lt; lastClickTime + window
        /// test false, so that click cannot count as a double click.
        /// </summary>
        void ClearDoubleClick()
        {
            lastClickTime = float.NegativeInfinity;
            lastClickCard = null;
        }

        void stopMovement()
        {
            DeckUi.StopMovement();
            CollectionUi.StopMovement();
        }

        /// <summary>
        /// Called once the unzoom finishes: it restores the pip display that Zoom hid, then
        /// reselects whatever card is now under the pointer.
        /// </summary>
        public void OnUnzoomed(BaseEditorCard card)
        {
            zoomedCard = null;

            var editorCard = (card as EditorCard);
            if (editorCard != null)
                editorCard.ShowPipCount(editorCard.Count, editorCard.CountHighlighted, editorCard.CountPhantomHighlighted);

            refreshCardUnderPointer();
        }

        /// <summary>
        /// The deck panel is checked before the collection; a null result clears the selection.
        /// </summary>
        void refreshCardUnderPointer()
        {
            var card = DeckUi.GetCardUnderPointer();
            if (card == null) card = CollectionUi.GetCardUnderPointer();
            Select(card);
        }

        /// <summary>
        /// The card is flagged as over the limit when the deck holds more copies than the
        /// collection.
        /// </summary>
        void updateCountInDeckViewAfterUnzoom(GUID cardGuid)
        {
            uint collectionCount = getCollectionCount(cardGuid);
            uint deckCount = Deck.GetCardCount(cardGuid);
            DeckUi.UpdateCount(cardGuid, collectionCount, deckCount, deckCount > collectionCount);
        }

        void updateCountInCollectionViewAfterCraft(GUID cardGuid)
        {
            updateCollectionCardCount(cardGuid, false);
        }

        void updateCountInDeckViewAfterCraft(GUID cardGuid)
        {
            DeckUi.UpdateCountAfterCraft(cardGuid, getCollectionCount(cardGuid));
        }

        /// <summary>
        /// Copies the client's owned count into the editor's collection, then refreshes the card in
        /// both panels and the collection total.
        /// </summary>
        public void UpdateCard(GUID cardGuid)
        {
            uint count = ClientController.Instance.Collection.GetCardCount(cardGuid);
            Collection.SetCardCount(cardGuid, count);

            updateCountInCollectionViewAfterCraft(cardGuid);
            CollectionUi.UpdateCardCount();
            updateCountInDeckViewAfterCraft(cardGuid);
        }

        /// <summary>
        /// Callback from the crafting panel. Both views are refreshed after any craft or unmake.
        /// When a vanity card is crafted while the deck holds its base card, one base copy is
        /// swapped for it: two base copies become one base copy and one vanity copy. The add runs
        /// only if the removal succeeded.
        /// </summary>
        void craftingUpdate(GUID cardGuid, bool unmake)
        {
            if (XDebug.Verify(Collection != null))
            {
                UpdateCard(cardGuid);

                CardData cardData = MTSingleton<CardDatabase>.Instance.GetCardData(cardGuid);
                
                if (!unmake && cardData != null && cardData.IsVanity && AllowDeckEditing && !ClientController.Instance.DisableAutoDeckPrestigeUpgrade)
                {
                    var baseGuid = MTSingleton<CardDatabase>.Instance.GetBaseCard(cardGuid);
                    if (Deck.GetCardCount(baseGuid) > 0)
                    {
                        if (XDebug.Verify(removeCardFromDeck(baseGuid, 1)))
                            XDebug.Verify(addCardToDeck(cardGuid, 1));

                        UpdateCard(baseGuid);
                        UpdateCard(cardGuid);
                    }
                }
            }

            DeckUi.UpdateCardCount();
        }

        /// <summary>
        /// Registers the CardZoom modal state with unzoom as its callback, hides the card's count
        /// and asks its container to zoom it to the matching target. For a player collection, the
        /// completion callback shows the owned count and opens CardInfoPanel, with crafting allowed
        /// only when the crafting filter is on.
        /// </summary>
        void Zoom(BaseEditorCard baseCard)
        {
            EditorCard card = (baseCard as EditorCard);
            zoomedCard = baseCard;
            Transform target = baseCard.IsPathCard ? cardZoomTargetPath : cardZoomTarget;
            ModalStates.Instance.Set(ModalState.CardZoom, baseCard, () => unzoom(baseCard));
            var container = baseCard != null ? baseCard.container as CardScrollUi : null;
            if (container != null)
            {
                if (card != null)
                    card.HideCount();

                container.Zoom(baseCard, target, CardInfoPanel, (z, b) =>
                {
                    EditorCard editorCard = z as EditorCard;
                    if (editorCard != null && Settings.IsPlayerCollection)
                    {
                        if (XDebug.Verify(CardInfoPanel != null && CraftingPanel != null))
                        {
                            editorCard.ShowCount(getCollectionCount(card.Guid));

                            bool isCraftingUnlocked = CollectionUi.filters != null && CollectionUi.filters.filterCrafting.isOn;
                            CardInfoPanel.Init(editorCard, isCraftingUnlocked, CraftingPanel, craftingUpdate, Collection, Deck);
                            CardInfoPanel.Show();
                        }
                    }
                });
            }
        }

        /// <summary>
        /// Callback of the CardZoom modal state: it reverses Zoom, restores the deck view's counts
        /// and closes the info and crafting panels for a player collection.
        /// </summary>
        void unzoom(BaseEditorCard baseCard)
        {
            if (baseCard == null) return;
            CardScrollUi container = baseCard.container as CardScrollUi;
            if (container != null)
            {
                container.Unzoom(baseCard);

                if (Settings.IsPlayerCollection)
                {
                    updateCountInDeckViewAfterUnzoom(baseCard.Guid);
                    if (XDebug.Verify(CardInfoPanel != null))
                    {
                        CardInfoPanel.Hide();

                        if (XDebug.Verify(CraftingPanel != null))
                            CraftingPanel.ClearCard();
                    }
                }

                EditorCard card = (baseCard as EditorCard);
                if (card != null)
                    card.HideCount();
            }
        }

        /// <summary>
        /// Clears the CardZoom modal state that Zoom registered with unzoom as its callback,
        /// instead of calling unzoom directly.
        /// </summary>
        void Unzoom()
        {
            ModalStates.Instance.Clear(ModalState.CardZoom);
        }

        /// <summary>
        /// Hides the selected card's tooltip in both panels.
        /// </summary>
        void hideCardTooltips()
        {
            if (SelectedCard == null)
                return;

            CollectionUi.HideTooltipCard(SelectedCard.Guid);
            DeckUi.HideTooltipCard(SelectedCard.Guid);
        }

        /// <summary>
        /// Returns false for read-only settings, non-EditorCard cards and gestures that
        /// isScrollDrag classes as scrolling; otherwise it begins a card drag and returns true. It
        /// also returns true when selection is disabled.
        /// </summary>
        public bool OnBeginDrag(PointerEventData eventData, BaseEditorCard baseCard)
        {
            if (!IsSelectionEnabled())
                return true;

            if (!AllowDeckEditing)
                return false;

            if (baseCard as EditorCard == null)
                return false;

            if (isScrollDrag(eventData, baseCard))
                return false;

            BeginDrag(baseCard);

            return true;
        }

        /// <summary>
        /// Treats the gesture as a scroll when the drag direction is more than 90 -
        /// DragScrollViewAngle degrees away from the pull-out direction. With DragScrollViewAngle
        /// 30, a drag 70 degrees off that direction scrolls, and one 50 degrees off pulls the card
        /// out.
        /// </summary>
        bool isScrollDrag(PointerEventData eventData, BaseEditorCard card)
        {
            var direction = (eventData.position - eventData.pressPosition);

            var scrollUi = getScrollUi(card);
            if (scrollUi != null)
            {
                bool isCollection = isInCollectionUi(card);
                bool isVertical = scrollUi.IsVertical;

                Vector2 forward =
                    (isCollection && isVertical) ? new Vector2(1, 0) :  // Collection grid, up to scroll
                    (!isCollection && isVertical) ? new Vector2(-1, 0) :  // Deck list, up to scroll
                    (isCollection && !isVertical) ? new Vector2(0, -1) :  // Collection list, down to scroll
                                                    new Vector2(0, 1) ;   // Deck grid, down to scroll

                float epislon = 90 - GameDatabase.Instance.uiData.DragScrollViewAngle;

                if (Vector2.Angle(direction, forward) > epislon)
                    return true;
            }

            return false;
        }

        public void OnEndDrag(PointerEventData eventData, BaseEditorCard card)
        {
            EndDrag(draggingCard);
        }

        public void OnDrag(PointerEventData eventData, BaseEditorCard card)
        {
            updateDraggingCardPosition();
        }

        void updateDraggingCardPosition()
        {
            if (draggingCard != null)
            {
                // Get the mouse position on Screen
                Vector3 curScreenPoint = Input.mousePosition;
                // Set the objects depth to always stay on top.
                curScreenPoint.z = canvas.planeDistance - 1;
                // Convert screenPosition to world point and update visuals
                draggingCard.transform.position = Camera.main.ScreenToWorldPoint(curScreenPoint);
            }
        }

        /// <summary>
        /// The copy is created with no parent, so the source's lossyScale becomes its local scale
        /// and it keeps the same on-screen size. Its info holds a count of 1, and its container
        /// stays null while SourceContainer records where it came from.
        /// </summary>
        EditorCard duplicateCard(EditorCard card)
        {

            GameObject copy = Instantiate(card.gameObject);
            copy.transform.position = card.transform.position;
            copy.transform.rotation = card.transform.rotation;
            copy.transform.localScale = card.transform.lossyScale;
            copy.SetActive(true);

            EditorCard cardCopy = copy.GetComponent<EditorCard>();
            cardCopy.info = new EditorCardInfo(card.Guid, 1, card.IsOwned, card.AllowGallery, false);
            cardCopy.Phantom = card.Phantom;
            cardCopy.Setup();
            cardCopy.SetActive(true);

            cardCopy.SourceContainer = card.container;

            return cardCopy;
        }

        /// <summary>
        /// Clears the selection unless the selected card is the one being dragged, then starts the
        /// drag that matches the card's panel.
        /// </summary>
        void BeginDrag(BaseEditorCard baseCard)
        {
            draggingCard = null;
            EditorCard card = (baseCard as EditorCard);
            if (card == null)
                return;

            if (selectedCard != card) Select(null);

            card.DisableInteractableHighlight();
            CardScrollUi container = getScrollUi(card);
            if (container == CollectionUi)
            {
                beginDragFromCollection(card);
            }
            else if (container == DeckUi)
            {
                beginDragFromDeck(card);
            }

            GlobalSingleton<AudioData>.Instance.GameplayCardUnsnap?.Play2D();
        }

        /// <summary>
        /// Drag nothing when canAddCardToDeck gives an error or a zero limit; Shift carries the
        /// whole limit. The copy is phantom when the pending deck count plus the dragged count
        /// exceeds the owned count.
        /// </summary>
        void beginDragFromCollection(EditorCard card)
        {
            uint limit;
            if (canAddCardToDeck(card, out limit) != null || limit == 0)
                return;

            uint count = (uint)(InputController.IsShiftModifier ? limit : 1);
            
            draggingCard = duplicateCard(card);

            uint availableCountInCollection = getCollectionCount(card.Guid);
            bool exceededCollectionLimit = getPendingDeckCount(card.Guid, inFlightToDeck) + count > availableCountInCollection;
            beginDragging(draggingCard, exceededCollectionLimit, count);
        }

        /// <summary>
        /// The deck view shows the remainder right away, although Deck changes only on drop. With 3
        /// in the deck, a plain drag carries 1 and leaves 2, and a Shift drag carries 3 and leaves
        /// 0. The copy is resized to collection card scale.
        /// </summary>
        void beginDragFromDeck(EditorCard card)
        {
            if (card.Count == 0)
                return;

            uint count = (uint)(InputController.IsShiftModifier ? card.Count : 1);
            uint remainder = card.Count - count;
            
            draggingCard = duplicateCard(card);
            draggingCard.transform.localScale = CollectionUi.GetCardScale();

            beginDragging(draggingCard, card.Phantom, count);

            uint availableCount = getCollectionCount(card.Guid);
            bool exceededCollectionLimit = availableCount < remainder;
            DeckUi.UpdateCount(card.Guid, availableCount, remainder, exceededCollectionLimit);
        }

        /// <summary>
        /// Any leftover dangly is destroyed first so that only one exists. The copy moves to the
        /// AboveOverlay layer. A single card hides its count badge, and a stack shows its count.
        /// </summary>
        void beginDragging(EditorCard draggingCard, bool phantom, uint count)
        {
            if (!XDebug.Verify(draggingCard != null)) return;

            hideCardTooltips();
            draggingCard.ShowTooltipCollection(false, false);

            draggingCard.Phantom = phantom;
            if (!XDebug.Verify(dangly == null))
                Destroy(dangly.gameObject);

            draggingCard.SetLayer(Layers.AboveOverlay);
            draggingCard.BeginDrag();

            if (count == 1)
            {
                draggingCard.SetupCount(count);
                draggingCard.HideCount();
            }
            else
            {
                draggingCard.ShowCount(count);
            }

            updateDraggingCardPosition();

            dangly = Instantiate(GlobalSingleton<GameDatabase>.Instance.prefabs.Dangly, null, false);
            dangly.transform.rotation = Quaternion.LookRotation(Vector3.up, new Vector3(0, 0, -1));
            dangly.Init(draggingCard.transform, GlobalSingleton<GameDatabase>.Instance.uiData.EditorDanglyScaler);
        }

        /// <summary>
        /// Acts only on the current drag copy. Where it is dropped decides the result by the
        /// pointer's screen position: a collection card dropped on the deck is added, and a deck
        /// card dropped on the collection is removed. Any other drop restores the source view and
        /// plays the snap sound, and the copy is always destroyed.
        /// </summary>
        void EndDrag(BaseEditorCard baseCard)
        {
            if (draggingCard == null)
                return;

            EditorCard card = (baseCard as EditorCard);
            if (!XDebug.Verify(card != null && card == draggingCard &&
                               card.container == null && card.SourceContainer != null))
            {
                return;
            }
            card.EndDrag();

            MonoBehaviourUtil.SafeDestroyGameObject(ref dangly);

            CardScrollUi sourceUi = getSourceUi(card);

            bool isCollectionCard = (CollectionUi == sourceUi);
            bool isDeckCard = (DeckUi == sourceUi);

            bool isOverCollectionUi = checkIntersection(CollectionUi, Input.mousePosition);
            bool isOverDeckUi = checkIntersection(DeckUi, Input.mousePosition);

            bool wasAdded = false;

            if (isCollectionCard)
            {
                if (isOverDeckUi)
                {
                    wasAdded = dragFromCollectionToDeck(card);
                }
            }
            else if (isDeckCard)
            {
                if (isOverCollectionUi)
                {
                    wasAdded = dragFromDeckToCollection(card);
                }
            }

            if (!wasAdded)
            {
                if (isCollectionCard)
                    dragFromCollectionFailed(card);
                else if (isDeckCard)
                    dragFromDeckFailed(card);

                GlobalSingleton<AudioData>.Instance.GameplayCardSnap?.Play2D();
            }

            Destroy(card.gameObject);
        }

        /// <summary>
        /// Limits are checked again at drop time, since the deck or in-flight cards may have
        /// changed while dragging; the reason for a refusal is shown as a marquee error.
        /// </summary>
        bool dragFromCollectionToDeck(EditorCard card)
        {
            if (XDebug.Verify(card != null && getSourceUi(card) == CollectionUi))
            {
                uint limit;
                string errMsg = canAddCardToDeck(card, out limit);
                if (errMsg == null && limit > 0)
                {
                    addCardToDeck(card);
                    return true;
                }

                if (errMsg != null)
                    displayMarqueeError(Localization.Get(errMsg), TextAnchor.MiddleCenter, Color.white, 2);
            }

            return false;
        }

        /// <summary>
        /// Removes the dragged count from the deck, then refreshes the collection card and scrolls
        /// to it.
        /// </summary>
        bool dragFromDeckToCollection(EditorCard card)
        {
            if (XDebug.Verify(card != null && getSourceUi(card) == DeckUi))
            {
                removeCardFromDeckFinalize(card);
                updateCollectionCardCount(card.Guid, true);
                return true;
            }

            return false;
        }

        void dragFromCollectionFailed(EditorCard card)
        {
            if (!XDebug.Verify(card != null && getSourceUi(card) == CollectionUi, "dragFromCollectionFailed() - null card or unexpected source"))
                return;
        }

        /// <summary>
        /// Puts back the count that beginDragFromDeck hid. With 3 in the deck and 1 dragged, the
        /// remainder of 2 plus 1 gives 3. The result is capped by the rarity maximum (200 under
        /// isMob), and also by the owned count unless over-including is allowed. In that case it is
        /// flagged as over the limit instead.
        /// </summary>
        void dragFromDeckFailed(EditorCard card)
        {
            if (!XDebug.Verify(card != null && getSourceUi(card) == DeckUi, "dragFromDeckFailed() - null card or unexpected source"))
                return;

            var sourceCard = DeckUi.FindCard(card.Guid) as EditorCard;

            if (sourceCard == null)
            {
                XDebug.Log("dragFromDeckFailed() - failed to find source card");
                return;
            }

            uint max = isMob ? 200u : GameDatabase.GetMaxCountInDeckByRarity(card.CardData.rarity);
            uint count = sourceCard.Count + card.Count;
           
            count = XMath.Min(count, max);

            var availableCount = getCollectionCount(sourceCard.Guid);

            bool isOverLimit = false;
            if (!AllowOverInclude)
            {
                count = XMath.Min(count, availableCount);
            }
            else
            {
                isOverLimit = (count > availableCount);
            }

            DeckUi.UpdateCount(card.Guid, availableCount, count, isOverLimit);
        }

        /// <summary>
        /// Tests the pointer against the panel's RectTransform as seen from the main camera.
        /// </summary>
        bool checkIntersection(CardScrollUi scrollview, Vector3 screenpos)
        {
            if (RectTransformUtility.RectangleContainsScreenPoint(scrollview.GetComponent<RectTransform>(), screenpos, Camera.main))
                return true;

            return false;
        }

        /// <summary>
        /// Returns 0 when no collection is set, so every card then counts as unowned.
        /// </summary>
        public uint getCollectionCount(GUID cardGuid)
        {
            return Collection == null ? 0 : Collection.GetCardCount(cardGuid);
        }

        /// <summary>
        /// Deck copies grouped under the same base card, plus in-flight copies whose base card
        /// matches.
        /// </summary>
        uint getPendingDeckBaseCardCount(GUID cardGuid, List<EditorCard> inFlightList)
        {
            var cur = Deck.GetBaseCardCount(cardGuid);

            if (inFlightList != null)
            {
                var baseCard = MTSingleton<CardDatabase>.Instance.GetBaseCard(cardGuid);

                foreach (var inFlight in inFlightList)
                {
                    if (MTSingleton<CardDatabase>.Instance.GetBaseCard(inFlight.Guid) == baseCard)
                        cur += inFlight.Count;
                }
            }

            return cur;
        }

        /// <summary>
        /// Deck copies of exactly this Guid plus in-flight copies with the same Guid.
        /// </summary>
        uint getPendingDeckCount(GUID cardGuid, List<EditorCard> inFlightList)
        {
            var cur = Deck.GetCardCount(cardGuid);

            if (inFlightList != null)
            {
                foreach (var inFlight in inFlightList)
                {
                    if (inFlight.Guid == cardGuid)
                        cur += inFlight.Count;
                }
            }

            return cur;
        }

        /// <summary>
        /// Total deck size plus every in-flight copy; canAddCardToDeck compares it with the
        /// 200-card cap.
        /// </summary>
        uint getPendingDeckCount(List<EditorCard> inFlightLookup)
        {
            var cur = Deck.Count;

            if (XDebug.Verify(inFlightLookup != null))
            {
                foreach (var inFlight in inFlightLookup)
                    cur += inFlight.Count;
            }

            return cur;
        }

        void finishInFlightCards()
        {
            finishInFlightCards(inFlightToCollection);
            finishInFlightCards(inFlightToDeck);
        }

        /// <summary>
        /// Iterates over a copy, so that the list can change while each animation is cancelled.
        /// </summary>
        void finishInFlightCards(List<EditorCard> inFlightList)
        {
            if (XDebug.Verify(inFlightList != null))
            {
                var list = new List<EditorCard>(inFlightList);
                foreach (var d in list)
                    AnimPath.Cancel(d.gameObject, true);
            }
        }

        /// <summary>
        /// A card missing from the list fails verification.
        /// </summary>
        void removeInFlightCard(List<EditorCard> inFlightList, EditorCard card)
        {
            if (!XDebug.Verify(inFlightList != null && card != null)) return;

            XDebug.Verify(inFlightList.Remove(card));
        }

        /// <summary>
        /// Checks ownership, then limits, then starts a flight from the collection card to its deck
        /// slot. The deck is updated only when the flight ends, and until then the copy is counted
        /// through inFlightToDeck. The subtraction is unsigned and then cast, so owning 2 with 3
        /// pending gives -1, which the &lt;= 0 check catches.
        /// </summary>
        bool rightClickAddCardToDeck(EditorCard card, bool stack = false)
        {
          if (!XDebug.Verify(card != null && getScrollUi(card) == CollectionUi))
                return false;

            if (!card.IsValidInDeck)
                return false;

            uint pendingDeckCount = getPendingDeckCount(card.Guid, inFlightToDeck);
            uint collectionCount = getCollectionCount(card.Guid);
            int availableCount = (int)(collectionCount - pendingDeckCount);

            if (!AllowOverInclude && availableCount <= 0)
            {
                GlobalSingleton<AudioData>.Instance.GameplayError?.Play2D();
                displayMarqueeMessage(Localization.Get("AllCopiesAdded"), TextAnchor.MiddleCenter, Color.white, 2);
                return false;
            }

            uint limit;
            string errMsg = canAddCardToDeck(card, out limit);

            if (errMsg != null || limit <= 0)
            {
                if (errMsg != null)
                    displayMarqueeMessage(Localization.Get(errMsg), TextAnchor.MiddleCenter, Color.white, 2);

                GlobalSingleton<AudioData>.Instance.GameplayError?.Play2D();
                return false;
            }

            // With stack set, the whole limit is sent in one flight.
            uint count = (uint)((stack ? limit : 1));
            if (count <= 0)
            {
                GlobalSingleton<AudioData>.Instance.GameplayError?.Play2D();
                return false;
            }

            hideCardTooltips();
            stopMovement();

            EditorCard animatedCard = duplicateCard(card);

            // The flying copy is phantom when its copies would go past the owned count.
            animatedCard.Phantom = pendingDeckCount + count > collectionCount;
            animatedCard.SetupCount(count);
            animatedCard.HideCount();
            animatedCard.BeginDrag();

            Vector3 start = CollectionUi.GetCardOrSlugPosition(card) + new Vector3(0, 0, GameDatabase.Instance.uiData.DeckEditorAddRemoveCardPopupZ);
            Vector3 end = DeckUi.GetCardDestination(card);

            AnimPath.Animate(animatedCard.gameObject, new[]
                {
                    new AnimPath.Node(start,            card.transform.rotation, animatedCard.transform.localScale, GameDatabase.Instance.uiData.DeckEditorAddRemoveCardAnim0),
                    new AnimPath.Node(end,              card.transform.rotation, animatedCard.transform.localScale, GameDatabase.Instance.uiData.DeckEditorAddRemoveCardAnim1),
                        },
                () => rightClickAddCardToDeckFinish(animatedCard));

            inFlightToDeck.Add(animatedCard);
            return true;
        }

        /// <summary>
        /// Unlike the add path, the deck loses the copies before the flight starts, and only the
        /// collection's count waits for the flight to end. It refuses when the card's displayed
        /// count disagrees with the deck's count.
        /// </summary>
        bool rightClickRemoveCardFromDeck(EditorCard card, bool stack = false)
        {
            if (!XDebug.Verify(card != null && getScrollUi(card) == DeckUi))
                return false;

            if (card.Count == 0)
                return false;

            if (!XDebug.Verify(Deck.GetCardCount(card.Guid) == card.Count))
                return false;

            hideCardTooltips();
            stopMovement();

            uint count = (uint)(stack ? card.Count : 1);
            // For example, 3 in the deck with stack set moves 3 and leaves 0; without stack it
            // moves 1 and leaves 2.
            uint remainder = card.Count >= count ? card.Count - count : 0;

            Vector3 start = DeckUi.GetCardOrSlugPosition(card);

            EditorCard animatedCard = duplicateCard(card);

            animatedCard.SetupCount(count);
            animatedCard.HideCount();
            animatedCard.transform.position = start;
            animatedCard.transform.localScale = CollectionUi.GetCardScale();

            uint availableCount = getCollectionCount(card.Guid);
            bool exceededCollectionLimit = remainder > availableCount;
            DeckUi.UpdateCount(card.Guid, availableCount, remainder, exceededCollectionLimit);

            // Removing the copies before the flight makes the deck view shrink at once, and
            // OnScroll(Vector2.zero) refreshes the deck's scroll view.
            removeCardFromDeckFinalize(animatedCard);
            DeckUi.OnScroll(Vector2.zero);

            animatedCard.BeginDrag();

            Vector3 end = CollectionUi.GetCardDestination(card);

            Vector3 addZ = new Vector3(0, 0, GameDatabase.Instance.uiData.DeckEditorAddRemoveCardPopupZ);

            AnimPath.Animate(animatedCard.gameObject, new[]
                {
                    new AnimPath.Node(start + addZ, card.transform.rotation, animatedCard.transform.localScale, GameDatabase.Instance.uiData.DeckEditorAddRemoveCardAnim0),
                    new AnimPath.Node(end,          card.transform.rotation, animatedCard.transform.localScale, GameDatabase.Instance.uiData.DeckEditorAddRemoveCardAnim1),
                        },
                        () => rightClickRemoveCardFromDeckFinish(animatedCard));

            inFlightToCollection.Add(animatedCard);
            return true;
        }

        /// <summary>
        /// Flight callback: it leaves the in-flight list before addCardToDeck, so the pending
        /// counts used during the add do not count it twice.
        /// </summary>
        void rightClickAddCardToDeckFinish(EditorCard card)
        {
            if (!XDebug.Verify(card != null && card.container == null && getSourceUi(card) == CollectionUi))
                return;

            removeInFlightCard(inFlightToDeck, card);
            addCardToDeck(card);
            Destroy(card.gameObject);
        }

        /// <summary>
        /// Flight callback: the deck was changed when the flight began, so only the collection
        /// display and scroll position are updated here.
        /// </summary>
        void rightClickRemoveCardFromDeckFinish(EditorCard card)
        {
            if (!XDebug.Verify(card != null && card.container == null && getSourceUi(card) == DeckUi))
                return;

            removeInFlightCard(inFlightToCollection, card);
            updateCollectionCardCount(card.Guid, true);

            Destroy(card.gameObject);
        }

        /// <summary>
        /// Adds the copy's whole count, playing the add sound on success and logging on failure.
        /// </summary>
        void addCardToDeck(EditorCard card)
        {
            if (!XDebug.Verify(card != null && card.CardData != null))
                return;

            if (card.Count <= 0)
                return;

            if (addCardToDeck(card.Guid, card.Count))
            {
                GlobalSingleton<AudioData>.Instance.DeckEditorAddCard?.Play2D();
            }
            else
            {
                XDebug.Log("addCardToDeck - fail:{0}; added={1};", card);
            }
        }

        /// <summary>
        /// Clamps the request to the rarity maximum minus the copies already in the deck, and to
        /// the owned count unless over-including. With a maximum of 3, 1 already in the deck and 1
        /// owned, a request for 2 adds 1. A null collection is passed when over-including. The deck
        /// view then shows the count actually added, and the histogram receives the clamped
        /// request.
        /// </summary>
        bool addCardToDeck(GUID cardGuid, uint count)
        {
            CardData cardData;
            if (!XDebug.Verify(MTSingleton<CardDatabase>.Instance.GetCardData(cardGuid, out cardData)))
                return false;

            uint curCount = Deck.GetBaseCardCount(cardGuid);
            uint max = isMob ? 200u : GameDatabase.GetMaxCountInDeckByRarity(cardData.rarity);
            uint availableCount = getCollectionCount(cardGuid);

            uint availableAfterCrafting = max > curCount ? max - curCount : 0;

            if (!AllowOverInclude)
                availableAfterCrafting = XMath.Min(availableAfterCrafting, availableCount);

            count = XMath.Min(availableAfterCrafting, count);

            if (count <= 0)
                return false;

            ICardCollection c = AllowOverInclude ? null : Collection;

            uint added;
            if (!Deck.AddCardFromCollection(c, cardGuid, count, out added, isMob))
                return false;

            SetModified();

            bool overCount = availableCount < added;
            bool isOwned = availableCount != 0;
            bool playerOwned = isOwned;
            DeckUi.SetCardCount(cardGuid, added, isOwned, playerOwned, overCount, true);
            DeckUi.UpdateCount(cardGuid, availableCount, added, overCount);
            DeckUi.UpdateCardCount();
            DeckUi.OnScroll(Vector2.zero);

            CardHistogram hist = Histogram;
            if (XDebug.Verify(hist != null))
                hist.Add(cardData, count);

            updateCollectionCardCount(cardGuid, false);
            return true;
        }

        /// <summary>
        /// The deck card is taken out of the view only when no copies of this Guid remain in the
        /// deck or in flight toward it.
        /// </summary>
        bool removeCardFromDeck(GUID cardGuid, uint count)
        {
            CardData cardData;
            if (!XDebug.Verify(MTSingleton<CardDatabase>.Instance.GetCardData(cardGuid, out cardData)))
                return false;

            if (!Deck.RemoveCard(cardGuid, count))
                return false;

            SetModified();

            // In progress rightClickRemove() will checking validity while card is not in ui - can't verify count against deck and empty ok
            if (getPendingDeckCount(cardGuid, inFlightToDeck) == 0)
            {
                var card = DeckUi.FindCard(cardGuid);

                // Cancel selection if the parent card has gone away.
                if (SelectedCard == card)
                    Select(null);

                var currPos = DeckUi.HorizontalNormalizedPosition;
                DeckUi.RemoveCard(card as EditorCard);

                // Hack! UWR COMPLETE resets scroll though input is still a tick away from restoring - RemoveCard() above takes
                // DeckUi out of view, thus throwing our scroll position off. We can force a refresh that acts on "our" position.
                // It's less dramatic in this phase, but still overrides the scrollrect change induced during collection refresh
                DeckUi.HorizontalNormalizedPosition = currPos;
            }

            DeckUi.UpdateCardCount();

            var hist = Histogram;
            if (XDebug.Verify(hist != null))
                hist.Remove(cardData, count);

            return true;
        }

        /// <summary>
        /// Removes the copy's whole count and plays the remove sound.
        /// </summary>
        void removeCardFromDeckFinalize(EditorCard card)
        {
            if (!XDebug.Verify(card != null))
                return;

            removeCardFromDeck(card.Guid, card.Count);

            GlobalSingleton<AudioData>.Instance.DeckEditorRemoveCard?.Play2D();
        }

        /// <summary>
        /// Returns a localization key that explains the refusal, or null with limit set to the most
        /// copies that may be added now. The limits are the 200-card deck total, up to 4 per add
        /// under isMob, and otherwise the rarity maximum per base card. Without over-including, the
        /// owned count also applies. With a maximum of 3, 1 pending base copy, 40 cards in the
        /// deck, 3 owned and 2 pending, the limit is min(160, 2) and then min(2, 1) = 1.
        /// </summary>
        string canAddCardToDeck(EditorCard card, out uint limit)
        {
            if (!XDebug.Verify(card != null))
            {
                limit = 0;
                return "InternalError";
            }
            else if (!card.IsValidInDeck)
            {
                limit = 0;
                return "NotValidInDeck";
            }

            uint pendingDeckCount = getPendingDeckCount(inFlightToDeck);
            if (pendingDeckCount >= 200u)
            {
                limit = 0;
                return "DeckMaxReached";
            }

            if (isMob)
            {
                limit = XMath.Min(4u, 200u - pendingDeckCount);
                return null;
            }
            else
            {
                uint pendingBaseCardCount = getPendingDeckBaseCardCount(card.Guid, inFlightToDeck);
                uint maxCardsPerRarity = GameDatabase.GetMaxCountInDeckByRarity(card.CardData.rarity);
                if (pendingBaseCardCount >= maxCardsPerRarity)
                {
                    limit = 0;
                    return getLimitByRarityErrorString(card.Rarity);
                }

                limit = XMath.Min(200u - pendingDeckCount, maxCardsPerRarity - pendingBaseCardCount);
            }

            if (!AllowOverInclude)
            {
                uint pendingCount = getPendingDeckCount(card.Guid, inFlightToDeck);
                uint availableCount = getCollectionCount(card.Guid);

                // The unsigned subtraction below wraps when the owned count is at or under the
                // pending count; setting limit to 0 first keeps the Min at 0.
                if (availableCount <= pendingCount)
                    limit = 0;

                limit = XMath.Min(limit, availableCount - pendingCount);
            }

            return null;
        }

        /// <summary>
        /// Maps each handled rarity to its deck-limit message key; any other rarity logs a warning
        /// and gives the generic error key.
        /// </summary>
        string getLimitByRarityErrorString(CardRarity rarity)
        {
            switch (rarity)
            {
                case CardRarity.Common:
                    return "DeckMaxCommon";

                case CardRarity.Uncommon:
                    return "DeckMaxUncommon";

                case CardRarity.Rare:
                    return "DeckMaxRare";

                case CardRarity.Epic:
                    return "DeckMaxEpic";

                default:
                    XDebug.LogWarning("Unhandled card rarity: {0}", rarity);
                    return "InternalError";
            }
        }

        /// <summary>
        /// Updates the collection card's count, owned flags and over-count flag. Its pips get
        /// owned, in-deck and excess counts, where excess is the in-deck count minus the owned
        /// count, floored at 0: owning 2 with 3 in the deck gives 1.
        /// </summary>
        void updateCollectionCardCount(GUID cardguid, bool scrollTo)
        {
            uint collectionCount = getCollectionCount(cardguid);
            uint deckCount = Deck.GetCardCount(cardguid);
            bool isOwned = collectionCount != 0;
            bool playerOwned = isOwned;
            bool overCount = (deckCount > collectionCount);

            if (!XDebug.Verify(MTSingleton<CardDatabase>.Instance.GetCardData(cardguid) != null))
                return;

            CollectionUi.SetCardCount(cardguid, collectionCount, isOwned, playerOwned, overCount, scrollTo);

            var card = CollectionUi.FindCard(cardguid) as EditorCard;
            if (card != null)
                card.SetupPipCount(collectionCount, deckCount, (uint)Math.Max(0, (int)(deckCount - collectionCount)));
        }

        /// <summary>
        /// Pushes this scene so that the collection screen can return to the deck editor.
        /// </summary>
        public void OnCollectionButtonClicked()
        {
            ClientController.Instance.PushScene("DeckEditor", null);
            ClientController.Instance.ShowCardCollection();
        }

        /// <summary>
        /// Drops the modified flag and every modal state, then returns to the previous scene
        /// without saving.
        /// </summary>
        public void exit()
        {
            hasBeenModified = false;
            ModalStates.Instance.Clear(ModalState.SettingsMenu);
            ModalStates.Instance.HardReset();
            ClientController.Instance.LoadLastScene();
        }

        /// <summary>
        /// Cancels in-flight card animations before leaving. A custom BackAction replaces the
        /// save-or-discard panel.
        /// </summary>
        public void OnBackButtonPressed()
        {
            finishInFlightCards();

            ModalStates.Instance.Clear(ModalState.SettingsMenu);

            if (HasBackAction)
            {
                BackAction();
            }
            else
            {
                displayBackPanel();
            }
        }

        /// <summary>
        /// Escape closes the topmost modal first, then any open collection filter, and only then
        /// acts as the back button.
        /// </summary>
        public void EscapeKeyHandler()
        {
            if (Application.isFocused)
            {
                if (ModalStates.TryEscape()) return;
                if (CollectionUi != null && CollectionUi.Filters != null && CollectionUi.Filters.TryEscape()) return;
                OnBackButtonPressed();
            }
        }

        /// <summary>
        /// Not allowed in draft mode. With unsaved changes, the back panel opens as a SettingsMenu
        /// modal whose close action hides it; otherwise the editor exits at once.
        /// </summary>
        void displayBackPanel()
        {
            if (!XDebug.Verify(!DraftFilter))
                return;

            if (hasBeenModified)
            {
                BackPanel.gameObject.SetActive(true);
                ModalStates.Instance.Set(ModalState.SettingsMenu, null, () => BackPanel.gameObject.SetActive(false));
                GlobalSingleton<AudioData>.Instance.UiNotificationLow?.Play2D();
            }
            else
            {
                exit();
            }
        }

        /// <summary>
        /// Shows a prompt when the deck's path or power is missing or is the default, while the
        /// player owns a non-default relic of that type. OK runs continueAction, and false tells
        /// the caller to stop. For example, with a non-default path and the default power, owning
        /// any Power relic brings up the prompt.
        /// </summary>
        public bool CheckPathAndPowerEquipped(Action continueAction)
        {
            if (XDebug.Verify(Deck != null && continueAction != null))
            {

                var playerPathGuid = Deck.PathPlayerModifier; var playerPowerGuid = Deck.PowerPlayerModifier;
                var defaultPathGuid = MTSingleton<CardDatabase>.Instance.Relics.DefaultPath != null ? MTSingleton<CardDatabase>.Instance.Relics.DefaultPath.guid : GUID.Invalid;
                var defaultPowerGuid = MTSingleton<CardDatabase>.Instance.Relics.DefaultPower != null ? MTSingleton<CardDatabase>.Instance.Relics.DefaultPower.guid : GUID.Invalid;
                bool playerPathEquipped = playerPathGuid != GUID.Invalid && playerPathGuid != defaultPathGuid;
                bool playerPowerEquipped = playerPowerGuid != GUID.Invalid && playerPowerGuid != defaultPowerGuid;

                if (!playerPathEquipped || !playerPowerEquipped)
                {
                    bool playerHasPower = false, playerHasPath = false;

                    foreach (GUID relicGuid in Relics)
                    {
                        if (relicGuid != defaultPathGuid && relicGuid != defaultPowerGuid)
                        {

                            CardData cardData = MTSingleton<CardDatabase>.Instance.GetCardData(relicGuid);

                            if (cardData != null)
                            {
                                if (cardData.type == CardType.Power)
                                    playerHasPower = true;

                                else if (cardData.type == CardType.Path)
                                    playerHasPath = true;
                            }
                        }
                    }

                    if ((!playerPowerEquipped && playerHasPower) || (!playerPathEquipped && playerHasPath))
                    {
                        GameDialog.Show(
                            Localization.GetFormatted("SetPathAndPowerPrompt"),
                            Localization.Get("OK"), (tok) =>
                            {
                                GameDialog.Hide(tok);
                                continueAction();
                            },
                            Localization.Get("BACK"), GameDialog.Hide);
                        return false;
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// When validation is not skipped, an invalid deck that is selected for a match cannot be
        /// saved. Any other invalid deck asks for confirmation and can be saved anyway. A valid
        /// deck still passes the path-and-power check before saving.
        /// </summary>
        public void OnSettingsSaveAndExitButtonClicked()
        {
            ModalStates.Instance.Clear(ModalState.SettingsMenu);

            if (!SkipDeckValidation)
            {
                Deck.Validate(XDebug.LogInstance, ClientController.Instance.AccountId, ClientController.IPlayerData, Collection, Relics, true, ClientController.Instance.IsMob, ClientController.Instance.GameSettings);

                if (!Deck.IsEquippable)
                {
                    if (ClientController.Instance.MatchSelectedDeckId.IsValid && Deck.Dbid == ClientController.Instance.MatchSelectedDeckId)
                    {
                        GameDialog.Show(Localization.Get("Match_DeckInUse"), Localization.Get("OK"), (tok) => GameDialog.Hide(tok));
                        return;
                    }

                    GameDialog.Show(
                        Localization.GetFormatted(Deck.IsPhantom ? "InvalidDeckPrompt_Phantom" : "InvalidDeckPrompt", MinDeckSize),
                        Localization.Get("OK"), (tok) =>
                        {
                            GameDialog.Hide(tok);
                            saveAndExit();
                        },
                        Localization.Get("BACK"), GameDialog.Hide);
                    return;
                }
                
                if (!CheckPathAndPowerEquipped(saveAndExit)) return;
            }

            saveAndExit();
        }

        public void OnSettingsExitWithoutSavingButtonClicked()
        {
            if (XDebug.Verify(!DraftFilter))
            {
                exit();
            }
        }

        public void OnSettingsCancelButtonClicked()
        {
            ModalStates.Instance.Clear(ModalState.SettingsMenu);
        }

        /// <summary>
        /// Not allowed in draft mode. The back panel is made non-interactable so it cannot be
        /// clicked again. exit runs only in the SaveDeck callback, while equipping happens right
        /// after the call for a deck with a valid Dbid that is equippable.
        /// </summary>
        void saveAndExit()
        {
            if (!XDebug.Verify(!DraftFilter))
                return;

            if (XDebug.Verify(backPanelCanvasGroup != null))
                backPanelCanvasGroup.interactable = false;

            ClientController.Instance.SaveDeck(Deck, () => exit());

            if (Deck.Dbid != DBID.Invalid && Deck.IsEquippable)
                ClientController.Instance.SetEquippedDeck(Deck.Dbid);
        }

        /// <summary>
        /// Picks the layout from IsVerticalDeckEditor, as setupLayout does.
        /// </summary>
        void showDeckEditorLayout(bool value)
        {
            GameObject o = IsVerticalDeckEditor ? VerticalEditorLayout : HorizontalEditorLayout;
            if (XDebug.Verify(o != null))
                o.SetActive(value);
        }

        /// <summary>
        /// Renaming goes through ArtSelectorUi, which receives the deck.
        /// </summary>
        public void OnSettingsNameButtonClicked()
        {
            finishInFlightCards();
            ModalStates.Instance.Clear(ModalState.SettingsMenu);

            if (XDebug.Verify(ArtSelectorUi != null))
                ArtSelectorUi.Show(Deck);
        }

        public void OnExportButtonClicked()
        {
            finishInFlightCards();
            ModalStates.Instance.Clear(ModalState.SettingsMenu);
            exportDeck();
        }
        /// <summary>
        /// Copies the deck's text form to the system clipboard; nothing happens when the export is
        /// empty.
        /// </summary>
        void exportDeck()
        {
            string decoded = Deck.ExportHumanReadable();
            if (!string.IsNullOrEmpty(decoded))
            {
                GUIUtility.systemCopyBuffer = decoded;
                GameDialog.ShowOk(Localization.Get("DeckExported"));
            }
        }

        public void OnImportButtonClicked()
        {
            ModalStates.Instance.Clear(ModalState.SettingsMenu);
            importDeck();
        }

        /// <summary>
        /// Reads the clipboard once, when this is called; a deck that already has cards asks before
        /// it is replaced.
        /// </summary>
        void importDeck()
        {
            finishInFlightCards();

            string import = GUIUtility.systemCopyBuffer;

            if (string.IsNullOrEmpty(import)) {
                GameDialog.ShowOk(Localization.Get("DeckImportEmptyClipboard"));
                return;
            }
            
            if (Deck != null && Deck.Count > 0)
                GameDialog.Show(Localization.Get("DeckImportConfirm"), Localization.Get("OK"), (tok) => { importDeck(import); GameDialog.Hide(tok); },
                    Localization.Get("Cancel"), (tok) => GameDialog.Hide(tok));
            else
                importDeck(import);
        }

        /// <summary>
        /// One error dialog covers every failure: a parse result that is null or empty, or an
        /// importDeck(Deck) that returns false.
        /// </summary>
        void importDeck(string import)
        {
            Deck d = Ccg.Deck.Import(import, XDebug.LogInstance);
            if (d != null && d.Count > 0)
            {
                if (importDeck(d))
                    return;
            }

            GameDialog.ShowOk(Localization.Get("DeckImportError"));
        }

        /// <summary>
        /// Replaces the current deck's contents in place, so its Dbid is kept. The name is copied
        /// only when non-empty, the art always, and the player modifiers are reset and copied over.
        /// Cards are imported against the collection, then the histogram and both panels are
        /// rebuilt and the deck is marked modified.
        /// </summary>
        bool importDeck(Deck deck)
        {
            if (!XDebug.Verify(DeckUi != null))
                return false;

            if (!XDebug.Verify(deck != null && deck.Cards != null))
                return false;

            stopMovement();

            if (!string.IsNullOrEmpty(deck.Name))
                Deck.Name = deck.Name;

            Deck.Art = deck.Art;
            Deck.ClearPlayerModifiers();
            if (deck.PlayerModifiers != null)
                foreach (var gm in deck.PlayerModifiers)
                    Deck.SetPlayerModifier(gm);

            Deck.Import(deck.Cards, Collection);

            var hist = Histogram;
            if (XDebug.Verify(hist != null))
            {
                hist.Clear();
                foreach (var cg in Deck)
                    hist.Add(MTSingleton<CardDatabase>.Instance.GetCardData(cg.Key), cg.Value);
            }

            SetModified();
            DeckUi.RefreshCards();
            DeckUi.UpdateDeckName();
            DeckUi.UpdateCardCount();
            CollectionUi.RefreshCards();

            return true;
        }

        public void OnClearButtonClicked()
        {
            this.SafeStartSingleCoroutine(ref clearAllCoroutine, clearAll());
        }

        /// <summary>
        /// Takes a snapshot of the non-path deck cards first, because each removal changes
        /// DeckUi.Cards. Each full stack is removed 0.05 seconds apart, last card first because of
        /// the stack. The player modifiers are then reset to the default path and power.
        /// </summary>
        IEnumerator clearAll()
        {
            var cards = new Stack<BaseEditorCard>(DeckUi.Cards.Count);
            foreach (var card in DeckUi.Cards)
            {
                if (!card.IsPathCard)
                {
                    XDebug.Log("push: " + card.Name);
                    cards.Push(card);
                }
            }

            while (cards.Count > 0)
            {
                var card = cards.Pop();
                doAddOrRemoveCard(card, true);
                yield return new WaitForSeconds(0.05f);
            }

            var playerModifiers = new List<GUID>();

            if (XDebug.Verify(MTSingleton<CardDatabase>.Instance.Relics.DefaultPath != null))
                playerModifiers.Add(MTSingleton<CardDatabase>.Instance.Relics.DefaultPath.guid);

            if (XDebug.Verify(MTSingleton<CardDatabase>.Instance.Relics.DefaultPower != null))
                playerModifiers.Add(MTSingleton<CardDatabase>.Instance.Relics.DefaultPower.guid);

            SetPlayerModifiers(playerModifiers);
        }

        public void OnSnapshotButtonClicked()
        {
            ModalStates.Instance.Clear(ModalState.SettingsMenu);
            snapshotDeck();
        }
        protected IEnumerator snapshotDeck()
        {
            if (!XDebug.Verify(RenderToTextureCamera != null))
                yield return null;

            yield return TempObject.WaitForFixedUpdate;
        }

        /// <summary>
        /// Creates the panel on first use. If the RelicSelection modal is already active it only
        /// checks that the panel is showing; otherwise it reopens the panel under that modal, which
        /// hides it when cleared.
        /// </summary>
        protected void showRelicSelectionPanel()
        {
            if (RelicSelectionPanel == null)
            {
                if (!XDebug.Verify(RelicSelectionPanelPrefab != null && LoadInParent != null))
                    return;

                RelicSelectionPanel = RelicSelectionPanel.InstantiateAndShow(this);
            }
            else if (ModalStates.Instance.IsActive(ModalState.RelicSelection))
            {
                XDebug.Verify(RelicSelectionPanel.IsActive());
            }
            else
            {
                ModalStates.Instance.Set(ModalState.RelicSelection, RelicSelectionPanel, () => RelicSelectionPanel.Hide());
                RelicSelectionPanel.Show();
            }
        }

        bool isMob { get { return ClientController.Instance.IsMob; } }

        /// <summary>
        /// Localizes the message unless told not to, then shows it with an OK button; fatalError's
        /// OK loads the main menu.
        /// </summary>
        void errorDialog(string message, bool localize = true)
        {
            if (localize)
                message = Localization.Get(message);
            GameDialog.Show(message, Localization.Get("OK"), null);
        }
        void fatalError(string message, bool localize = true)
        {
            if (localize)
                message = Localization.Get(message);
            GameDialog.Show(message, Localization.Get("OK"), tok => ClientController.Instance.LoadMainMenu());
        }

        /// <summary>
        /// Clearing the static settings means the next opening uses only settings assigned again by
        /// ShowDeckEditor, or defaults built in Start.
        /// </summary>
        public override void OnDestroy()
        {
            s_settings = null;
            base.OnDestroy();
        }

        /// <summary>
        /// Restarts the safe-area update whenever the canvas size changes.
        /// </summary>
        protected void OnRectTransformDimensionsChange()
        {
            this.SafeStartSingleCoroutine(ref updateSafeAreaCoroutine, updateSafeArea());
        }
        private IEnumerator updateSafeArea()
        {
            yield return null;
            if (XDebug.Verify(Histogram != null))
            {
                Margin offsets = SafeAreaFitter.GetOffsetsInCanvasCoordinates(transform.GetComponent<Canvas>());
                Histogram.UpdateSafeArea(offsets);
            }
        }

        Coroutine updateSafeAreaCoroutine = null;
        Coroutine clearAllCoroutine = null;
        CanvasGroup backPanelCanvasGroup = null;

        /// <summary>
        /// Next tutorial stage; OnHelpClicked resets it to 0 and DoShowTutorial post-increments it.
        /// </summary>
        int DeckEditorHelpStage = 0;

        // Controller "register"
        float controllerDpadX = 0;
        /// <summary>
        /// Per-axis state for handleJoystickDirection and handleJoystickSwitchPanel, where 0 means
        /// the axis is at rest.
        /// </summary>
        float controllerDpadY = 0;
        float controllerLeftStickX = 0;
        float controllerLeftStickY = 0;
        /// <summary>
        /// Latched trigger value; it stays non-zero until the trigger axis reads exactly 0.
        /// </summary>
        float controllerLRTrigger = 0;
    }
}
