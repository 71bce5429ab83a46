// The start's shapes for the menus (store, quests, profile, collection, gallery) and the deck editor, collection and pack-opening scenes: the children and sibling components their saved scenes and prefabs give.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BrisaTec.Util;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace BrisaTec.Ccg.Start
{
    public static class MenuShapes
    {
        /// <summary>Tutorial panels the deck editor finds by name under its tutorial roots.</summary>
        private static readonly string[] editorTutorials =
        {
            "TopPanelTutorial", "BottomPanelTutorial", "CardletButtonTutorial", "FilterPanelTutorial",
            "RenameDeckTutorial", "HistogramTutorial", "PageTutorial",
        };

        public static void Register()
        {
            // A scroll view as Unity makes it: a Viewport child holding the Content the items go in.
            SceneKit.Shape<ScrollRect>(scroll =>
            {
                if (scroll.viewport == null)
                    scroll.viewport = (RectTransform)SceneKit.Child(scroll.gameObject, "Viewport").transform;
                if (scroll.content == null)
                    scroll.content = (RectTransform)SceneKit.Child(scroll.viewport.gameObject, "Content").transform;
            });

            // A card pack's prefab holds no art: CardPack.Initialize loads its type's art
            // ("CardPacks/<name>") under ArtParent.
            SceneKit.Shape<CardPack>(pack =>
            {
                if (pack.Art != null && pack.Art.transform.parent == pack.transform)
                    UnityEngine.Object.DestroyImmediate(pack.Art, true);
                pack.Art = null;
                // Its picture takes the pointer.
                pack.gameObject.AddComponent<Image>();
            });
            // The pack opening scene's canvas is drawn by its camera, as the collection's is: the stack of packs on the altar's
            // left, its count below it; the altar in the middle, its six cards in a row of three above it and one below it,
            // Done and Next Pack in a row below them. A card lies on its slot at 80 times its size (200 by 280 pixels), the
            // slot's picture of that size taking the pointer; the above-overlay camera draws the cards but takes no clicks.
            SceneKit.Shape<PackOpeningController>(controller =>
            {
                TooltipManager(controller);
                Canvas canvas = controller.GetComponentInParent<Canvas>();
                canvas.worldCamera = Camera.main;
                DrawnByCamera(canvas);
                UnityEngine.Object.DestroyImmediate(canvas.GetComponentInChildren<UITooltipManager>().AboveOverlayCamera.GetComponent<PhysicsRaycaster>());
                controller.StacksParent.localPosition = new Vector3(-600f, 0f, 0f);
                PackOpenAltar altar = controller.Altar;
                PackOpenCard[] slots = { altar.PackOpenCard0, altar.PackOpenCard1, altar.PackOpenCard2, altar.PackOpenCard3, altar.PackOpenCard4, altar.PackOpenCard5 };
                foreach (PackOpenCard slot in slots)
                {
                    slot.CardParent.localScale = new Vector3(80f, 80f, 80f);
                    ((RectTransform)slot.transform).sizeDelta = new Vector2(200f, 280f);
                    slot.gameObject.AddComponent<Image>();
                }
                Row(320f, slots[0], slots[1], slots[2]);
                Row(-220f, slots[3], slots[4], slots[5]);
                Row(-450f, altar.DoneButton, altar.NextPackButton);
            });
            SceneKit.Shape<PackOpeningStack>(stack => stack.QuantityText.transform.localPosition = new Vector3(0f, -100f, 0f));

            // The altar's Done and Next Pack buttons put the revealed cards away, Next Pack then
            // opening the stack's next pack (their saved click events).
            SceneKit.Shape<PackOpenAltar>(altar =>
            {
                if (altar.DoneButton != null && altar.DoneButton.Events != null)
                    altar.DoneButton.Events.onClick.AddListener(data => altar.OnDonePressed(false));
                if (altar.NextPackButton != null && altar.NextPackButton.Events != null)
                    altar.NextPackButton.Events.onClick.AddListener(data => altar.OnDonePressed(true));
                // Its drop target's saved event trigger: a pack dragged over it threatens to open, dropped there it opens.
                EventTrigger target = SceneKit.Child(altar.gameObject, "DropTarget").AddComponent<EventTrigger>();
                foreach ((EventTriggerType id, Action<PointerEventData> call) in new (EventTriggerType, Action<PointerEventData>)[]
                    { (EventTriggerType.Drop, altar.OnDropTargetDrop), (EventTriggerType.PointerEnter, altar.OnDropTargetPointerEnter), (EventTriggerType.PointerExit, altar.OnDropTargetPointerExit) })
                {
                    EventTrigger.Entry entry = new EventTrigger.Entry { eventID = id };
                    entry.callback.AddListener(data => call((PointerEventData)data));
                    target.triggers.Add(entry);
                }
            });

            // The GameDatabase prefab's art tables are indexed by colour, rarity, card type or
            // burn: each empty table of sprites, textures, materials or colours gets a blank entry
            // for every index those enums reach.
            // The histogram's bars stack one segment prefab per mana type.
            SceneKit.Shape<GameDatabase>(database =>
            {
                FillArtTables(database.uiData, 16);
                // A burned card's face per burn colour (blank gem).
                if (database.uiData.burnedGems == null || database.uiData.burnedGems.Length == 0)
                    database.uiData.burnedGems = Enumerable.Range(0, 16).Select(i => new BurnedFace()).ToArray();
                // A wild card's icon per rarity of the core set.
                if (database.uiData.WildCardIcons == null || database.uiData.WildCardIcons.Length == 0)
                    database.uiData.WildCardIcons = Enumerable.Range(0, (int)CardRarity.Count).Select(r => new GameDatabase.WildCardIcon
                    {
                        Set = CardSet.Core,
                        Rarity = (CardRarity)r,
                        Icon = Sprite.Create(new Texture2D(4, 4), new Rect(0f, 0f, 4f, 4f), new Vector2(0.5f, 0.5f)),
                    }).ToArray();
                GameDatabase.PrefabData prefabs = database.prefabs;
                // The rewards screen's portrait, cardback, flair and emote animators each drive their reward's view.
                RewardsController rewards = prefabs.RewardsController;
                if (rewards != null)
                {
                    RewardView<RewardsControllerPortrait>(rewards.PortraitAnimator);
                    RewardView<RewardsControllerCardback>(rewards.CardbackAnimator);
                    RewardView<RewardsControllerPortraitFlair>(rewards.PortraitFlairAnimator);
                    RewardView<RewardsControllerEmote>(rewards.EmoteAnimator);
                }
                // The placeholder a zoomed hand card leaves in the hand.
                if (prefabs.placeholder != null && prefabs.placeholder.GetComponent<Placeholder>() == null)
                    prefabs.placeholder.AddComponent<Placeholder>();
                if (prefabs.CardHistogramColorSegments == null || prefabs.CardHistogramColorSegments.Length == 0)
                {
                    prefabs.CardHistogramColorSegments = new RectTransform[(int)ManaType.Count];
                    for (int i = 0; i < prefabs.CardHistogramColorSegments.Length; i++)
                    {
                        GameObject segment = EngineLoop.CreatePrefab("HistogramSegment" + (ManaType)i, typeof(RectTransform));
                        segment.AddComponent<Image>();
                        prefabs.CardHistogramColorSegments[i] = (RectTransform)segment.transform;
                    }
                }
            });

            // The deck editor: each layout (horizontal, vertical) holds the collection view, the
            // deck view, the histogram and its toggle; the views' panels are the editor's panels
            // whose canvas groups gate input; the tutorial panels sit under the tutorial roots; the
            // scene shows card tooltips through its tooltip manager.
            SceneKit.Shape<DeckEditorUi>(editor =>
            {
                EditorLayout(editor.HorizontalEditorLayout, false, editor.histogramToggleH, out editor.collectionPanelH, out editor.deckPanelH);
                EditorLayout(editor.VerticalEditorLayout, true, editor.histogramToggleV, out editor.collectionPanelV, out editor.deckPanelV);
                foreach (Transform tutorials in new[] { editor.tutorialsH, editor.tutorialsV })
                {
                    if (tutorials == null)
                        continue;
                    foreach (string name in editorTutorials)
                        if (tutorials.Find(name) == null)
                            SceneKit.Add<LerpToggleCanvasGroup>(SceneKit.Child(tutorials.gameObject, name));
                }
                // Above the vertical layout's collection, its own buttons and its views' page buttons, the filters' buttons
                // and their toggles lie in rows (small, as a toolbar's), clear of the cards.
                DeckEditorCollectionUi cards = editor.VerticalEditorLayout.GetComponentInChildren<DeckEditorCollectionUi>(true);
                DeckEditorDeckUi strip = editor.VerticalEditorLayout.GetComponentInChildren<DeckEditorDeckUi>(true);
                Toolbar(editor.transform, 140f, 360f, editor.NameButton, editor.EditNameButton, editor.ExportButton, editor.ImportButton, editor.ClearButton, editor.SnapshotButton,
                    editor.PurchaseEssenceButton, editor.HelpButton, cards.ScrollPrevButton, cards.ScrollNextButton, strip.ScrollPrevButton, strip.ScrollNextButton);
                FilterRows(editor.transform, cards.Filters);
                WithCanvasGroup(editor.BackPanel);
                // The Back panel (saved closed) holds Save and Exit, Exit without saving and Cancel (their saved clicks)
                // in its middle; the name screen's tabs, name and buttons lie over the filters' buttons.
                if (editor.BackPanel != null && editor.BackPanel.GetComponentInChildren<ProxyButton>(true) == null)
                {
                    LabelledClick(editor.BackPanel, "Editor_SaveAndExit", editor, "OnSettingsSaveAndExitButtonClicked");
                    LabelledClick(editor.BackPanel, "Editor_ExitWithoutSaving", editor, "OnSettingsExitWithoutSavingButtonClicked");
                    LabelledClick(editor.BackPanel, "Cancel", editor, "OnSettingsCancelButtonClicked");
                    Toolbar(editor.transform, 0f, 0f, editor.BackPanel.GetComponentsInChildren<ProxyButton>(true));
                    editor.BackPanel.gameObject.SetActive(false);
                }
                ArtSelectorUi names = editor.ArtSelectorUi;
                Toolbar(editor.transform, 560f, 290f, names.SelectDeckArtButton, names.SelectCardBackButton, names.SelectCardTrimButton, names.NameField, names.OKButton, names.CancelButton);
                // The scene's canvas scales with the screen.
                Canvas canvas = editor.GetComponentInParent<Canvas>();
                if (canvas != null && canvas.GetComponent<ScreenSizeCanvasScaler>() == null)
                    canvas.gameObject.AddComponent<ScreenSizeCanvasScaler>();
                TooltipManager(editor);
                Gallery(editor);
                // The canvas is drawn by the scene's camera (the editor's drops test the views' rects through it).
                if (DrawnByCamera(canvas))
                {
                    // The name screen's carousels step back with it, staying 500 in front of it.
                    foreach (XScrollView carousel in editor.ArtSelectorUi.GetComponentsInChildren<XScrollView>(true))
                        carousel.transform.position += canvas.worldCamera.transform.position;
                    // A zoomed card shows at twice the size of the views' cards.
                    foreach (Transform target in new[] { editor.cardZoomTarget, editor.cardZoomTargetPath })
                        target.localScale = new Vector3(200f, 200f, 200f);
                    // The vertical editor's deck strip is a canvas of its own in front of the collection's cards (whose
                    // grid's last row it hides), the filters' popup and the crafting panel's button's panel in front of
                    // both, the Back panel in front of all.
                    InFront(canvas, strip, 1);
                    foreach (Component part in new Component[] { cards.Filters.popupPanel, editor.CraftingPanel.CraftingTooltipsButtonPanel })
                        InFront(canvas, part, 2);
                    InFront(canvas, editor.BackPanel, 3);
                }
            });
            // The deck stats dialog shows the deck's slug (its name and picture).
            SceneKit.Shape<DeckStatsDialog>(dialog =>
            {
                if (dialog.DeckSlugContainer != null && dialog.DeckSlugContainer.GetComponentInChildren<DeckSlug>(true) == null)
                    SceneKit.Add<DeckSlug>(SceneKit.Child(dialog.DeckSlugContainer, "DeckSlug"));
            });
            // The collection scene shows card tooltips through its tooltip manager and full-size art
            // through its gallery, its canvas drawn by the scene's camera (as the deck editor's are).
            SceneKit.Shape<CardCollectionUi>(ui =>
            {
                TooltipManager(ui);
                Gallery(ui);
                Canvas canvas = ui.GetComponentInParent<Canvas>();
                bool drawn = DrawnByCamera(canvas);
                // The view fills the canvas and its card list's scroll view fills the view; a zoomed
                // card shows at twice the size of the list's cards.
                FillsItsParent((RectTransform)ui.transform);
                FillsItsView(ui.ScrollRect);
                // Its buttons and card count, its filters' buttons and their toggles lie in rows above the list, as the deck editor's do.
                ((RectTransform)ui.ScrollRect.transform).offsetMax = new Vector2(0f, -360f);
                Toolbar(canvas.transform, 140f, 360f, ui.ScrollUpButton, ui.ScrollDownButton, ui.AutoUnmakeButton, ui.cardCount);
                FilterRows(canvas.transform, ui.filters);
                // The filters' popup and the crafting panel's button's panel lie in front of the cards.
                if (drawn)
                    foreach (Component part in new Component[] { ui.filters.popupPanel, ui.CraftingPanel.CraftingTooltipsButtonPanel })
                        InFront(canvas, part, 2);
                ui.zoomTarget.localScale = new Vector3(200f, 200f, 200f);
                // The auto-unmake panel, over the cards' middle, is saved hidden (its button shows it).
                ui.AutoUnmakePanel.gameObject.SetActive(false);
                // The art gallery shares the scene (shown in its art mode).
                if (ui.transform.parent != null && ui.transform.parent.GetComponentInChildren<ArtCollectionUi>(true) == null)
                    SceneKit.Add<ArtCollectionUi>(SceneKit.Child(ui.transform.parent.gameObject, "ArtCollectionUi"));
            });
            // The gallery's art fades through a lerp toggle; its overlay camera stands back from the cards; its
            // title and artist's name leave the pointer to what lies under them.
            SceneKit.Shape<GalleryController>(gallery =>
            {
                gallery.Title.raycastTarget = gallery.ArtistName.raycastTarget = false;
                if (gallery.GalleryArt != null && gallery.GalleryArt.GetComponent<LerpToggle>() == null)
                    SceneKit.Add<LerpToggle>(gallery.GalleryArt.gameObject);
                if (gallery.overlayCamera != null)
                    gallery.overlayCamera.transform.position = new Vector3(0f, 0f, -10f);
            });
            // A card's gallery button opens its art in the gallery (its saved click); its rules text
            // fits its box as a board card's does; its collider is the card's size and thickness (its CardSize:
            // 2.5 by 3.5, a path or power card, built in units of its height, 0.714 by 1), as is its touchable,
            // the one of its graphics that takes the pointer.
            SceneKit.Shape<BaseEditorCard>(card =>
            {
                if (card.GalleryButton != null)
                {
                    SavedClick.Add(card.GalleryButton, card, "OnGalleryButtonClicked");
                    // It lies at the card's lower right corner in front of its face, its own collider taking the pointer there.
                    card.GalleryButton.transform.localPosition = new Vector3(card.CardSize.x * 0.35f, -card.CardSize.y * 0.4f, -card.CardSize.z);
                    card.GalleryButton.gameObject.AddComponent<BoxCollider>().size = card.CardSize * 0.2f;
                }
                BoardShapes.FitsItsBox(card.cardText);
                if (card.Collider != null)
                    card.Collider.size = card.CardSize;
                foreach (Graphic part in card.GetComponentsInChildren<Graphic>(true))
                    part.raycastTarget = part == card.Touchable;
                if (card.Touchable != null)
                    card.Touchable.rectTransform.sizeDelta = card.CardSize;
            });
            // The tooltip canvases are drawn by their cameras as a screen-space canvas is: a canvas
            // unit is a hundredth of a world unit, the content is as large as the screen in canvas
            // units, the cameras stand back from the cards they frame. The above-overlay camera alone
            // draws its layer, after the scene's camera, and its raycaster finds what it draws in front.
            SceneKit.Shape<UITooltipManager>(manager =>
            {
                if (manager.AboveOverlayCamera != null)
                {
                    manager.AboveOverlayCamera.depth = 1f;
                    manager.AboveOverlayCamera.cullingMask = 1 << Layers.AboveOverlay;
                    manager.AboveOverlayCamera.gameObject.AddComponent<PhysicsRaycaster>();
                    Camera.main.cullingMask &= ~(1 << Layers.AboveOverlay);
                }
                foreach (Camera camera in new[] { manager.DefaultCamera, manager.AboveOverlayCamera })
                    if (camera != null)
                        camera.transform.position = new Vector3(0f, 0f, -10f);
                foreach (RectTransform content in new[] { manager.DefaultCanvasContent, manager.AboveOverlayCanvasContent })
                    if (content != null)
                    {
                        content.localScale = new Vector3(0.01f, 0.01f, 0.01f);
                        content.sizeDelta = new Vector2(Screen.width, Screen.height);
                    }
            });
            // The card info panel places itself on the scene's canvas, drawn by the scene's camera;
            // 720 wide, it leaves a zoomed card no room for its tooltips beside it, so the card moves
            // aside for it (and a card with tooltips shows Show Crafting below it); its favourite
            // button shows its icon in the button's image. Saved hidden, it shows for a zoomed card.
            // Its background and glow fill it, behind its parts: the set and rarity (icon, text) along
            // its top, the lore below, the illustrator along its bottom, the favourite button at its
            // right end; the button alone takes the pointer on its background.
            SceneKit.Shape<CardInfoPanel>(panel =>
            {
                panel.Canvas = panel.GetComponentInParent<Canvas>();
                panel.gameObject.SetActive(false);
                panel.Width = 720f;
                panel.Background.transform.SetAsFirstSibling();
                if (panel.Canvas != null && panel.Canvas.worldCamera == null)
                    panel.Canvas.worldCamera = Camera.main;
                if (panel.FavoriteButton != null && panel.FavoriteButton.image == null)
                    panel.FavoriteButton.image = panel.FavoriteButton.gameObject.AddComponent<Image>();
                FillsItsParent(panel.Background.rectTransform);
                FillsItsParent((RectTransform)panel.Glow.transform);
                Graphic[] lines = { panel.SetAndRarityText, panel.LoreText, panel.IllustratorText };
                for (int i = 0; i < lines.Length; i++)
                {
                    lines[i].rectTransform.sizeDelta = new Vector2(560f, 30f);
                    lines[i].transform.localPosition = new Vector3(0f, 30f - 30f * i, 0f);
                }
                panel.SetAndRarityIcon.rectTransform.sizeDelta = new Vector2(30f, 30f);
                panel.SetAndRarityIcon.transform.localPosition = new Vector3(-310f, 30f, 0f);
                panel.FavoriteButton.image.rectTransform.sizeDelta = new Vector2(60f, 60f);
                panel.FavoriteButton.transform.localPosition = new Vector3(310f, 0f, 0f);
                foreach (Graphic part in panel.GetComponentsInChildren<Graphic>(true))
                    part.raycastTarget = part == panel.Background || part == panel.FavoriteButton.image;
            });
            // The crafting panel's ways to make a card each sit in their panel (essence, wild card,
            // mythril), which shows only for the cards it can make. The make, prestige and unmake
            // buttons show the labels their code translates as they are. Its tooltips/crafting
            // toggle button sits in its button panel beside it, which shows while the panel hides.
            SceneKit.Shape<CraftingPanel>(panel =>
            {
                // Saved hidden (as is its button panel), it shows for a zoomed card. Its background lies behind its
                // buttons; its ways to make a card, then Unmake, lie in a row, the variant arrows above it; the costs
                // and icons on the buttons leave the pointer to them.
                panel.gameObject.SetActive(false);
                panel.Background.transform.SetAsFirstSibling();
                Component[] row = { panel.MakeEssencePanel.transform, panel.WildPanel.transform, panel.MythrilPanel.transform, panel.UnmakeButton };
                Row(0f, 110f, row);
                panel.VariantLeft.transform.localPosition = new Vector3(-110f, 110f, 0f);
                panel.VariantRight.transform.localPosition = new Vector3(110f, 110f, 0f);
                foreach (Graphic cost in new Graphic[] { panel.EssenceIcon, panel.WildIcon, panel.WildCostIcon, panel.MythrilIcon, panel.MakeCost, panel.UnmakeCost, panel.PrestigeCost, panel.WildCost })
                    if (cost != null)
                        cost.raycastTarget = false;
                InPanel(panel.MakeEssencePanel, panel.MakeEssenceButton, panel.MakeCost, panel.MakeCostAdjustedMouseOver);
                InPanel(panel.WildPanel, panel.MakeWildButton, panel.WildCost, panel.WildCostIcon);
                InPanel(panel.MythrilPanel, panel.PrestigeButton, panel.PrestigeCost);
                if (panel.CraftingTooltipsButtonPanel != null && panel.transform.parent != null)
                {
                    InPanel(panel.CraftingTooltipsButtonPanel.gameObject, panel.CraftingTooltipsToggleButton);
                    InPanel(panel.transform.parent.gameObject, panel.CraftingTooltipsButtonPanel);
                    panel.CraftingTooltipsButtonPanel.gameObject.SetActive(false);
                }
                foreach (ProxyButton button in new[] { panel.MakeEssenceButton, panel.MakeWildButton, panel.PrestigeButton, panel.UnmakeButton })
                    if (button != null)
                        button.LocalizeText = false;
            });
            // A scroll view's page up and down buttons sit in their fading toggles.
            SceneKit.Shape<BaseScrollView>(view =>
            {
                foreach (LerpToggleBase toggle in new[] { view.ScrollUpButtonLerpToggle, view.ScrollDownButtonLerpToggle })
                    if (toggle != null && toggle.GetComponentInChildren<Button>(true) == null)
                        SceneKit.Child(toggle.gameObject, "Button").AddComponent<Button>();
            });
            // The paths and powers lists scroll in the ScrollRect on their own object, its viewport
            // stretched over it.
            SceneKit.Shape<RelicSelectionScroll>(scroll => FillsItsParent(SceneKit.Add<ScrollRect>(scroll.gameObject).viewport));
            // The deck editor's paths list stands on the screen's left, its powers list on its right,
            // sized by the panel's layout; a cell is the path card graphic's size (100 by 100, its
            // card one graphic high).
            SceneKit.Shape<RelicSelectionPanel>(panel =>
            {
                panel.DefaultCardCell = new Vector2(100f, 100f);
                SceneKit.Add<RelicListsLayout>(panel.gameObject);
                ((RectTransform)panel.PathsScroll.transform).anchoredPosition = new Vector2(-Screen.width / 4f, 0f);
                ((RectTransform)panel.PowersScroll.transform).anchoredPosition = new Vector2(Screen.width / 4f, 0f);
                // Its OK and Cancel lie where the editor's Back panel's buttons do, clear of the cards.
                Toolbar(panel.transform, 700f, 360f, panel.OkButton, panel.CancelButton);
            });

            // The card views' page buttons fade through a lerp toggle on the button.
            SceneKit.Shape<DeckEditorCollectionUi>(view =>
            {
                WithCanvasGroup(view.Panel);
                FillsItsView(view.scrollrect);
                PageButton(view.ScrollPrevButton);
                PageButton(view.ScrollNextButton);
            });
            SceneKit.Shape<DeckEditorDeckUi>(view =>
            {
                WithCanvasGroup(view.Panel);
                FillsItsView(view.scrollrect);
                PageButton(view.ScrollPrevButton);
                PageButton(view.ScrollNextButton);
                // The deck count's tooltip hangs on an event trigger.
                if (view.DeckCount != null && view.DeckCount.GetComponent<EventTrigger>() == null)
                    view.DeckCount.gameObject.AddComponent<EventTrigger>();
            });

            // An editor card's cost gem sits in a holder of its own: the card clones it per coloured
            // cost beside it and clears the holder's other children. The card is a 3D one: its collider
            // alone takes the pointer, it has no touchable graphic.
            SceneKit.Shape<EditorCard>(card =>
            {
                UnityEngine.Object.DestroyImmediate(card.Touchable.gameObject, true);
                if (card.manaCostSprite != null && card.manaCostSprite.transform.parent == card.transform)
                {
                    GameObject holder = SceneKit.Child(card.gameObject, "ManaCost");
                    card.manaCostSprite.transform.SetParent(holder.transform, false);
                }
            });

            // The filter bar: six gem, six cost, four type and four rarity toggles (on); each group's
            // animator holds a "GroupSizer" (its animated width) around a row of buttons; each
            // group button carries its label.
            SceneKit.Shape<CardFilters>(filters =>
            {
                filters.GemButtons = Toggles(filters, "Gem", filters.GemButtons, 6);
                filters.CostButtons = Toggles(filters, "Cost", filters.CostButtons, 6);
                filters.TypeButtons = Toggles(filters, "Type", filters.TypeButtons, 4);
                filters.RarityButtons = Toggles(filters, "Rarity", filters.RarityButtons, 4);
                foreach (Animator group in new[] { filters.MiscGroupAnimator, filters.GemGroupAnimator, filters.CostGroupAnimator, filters.TypeGroupAnimator, filters.RarityGroupAnimator })
                {
                    if (group == null || group.transform.Find("GroupSizer") != null)
                        continue;
                    GameObject sizer = SceneKit.Child(group.gameObject, "GroupSizer");
                    SceneKit.Add<AnimateRectSize>(sizer).Target = (RectTransform)sizer.transform;
                    SceneKit.Child(sizer, "Buttons").AddComponent<HorizontalLayoutGroup>();
                }
                foreach (XButton button in new[] { filters.MiscGroupButton, filters.GemGroupButton, filters.CostGroupButton, filters.TypeGroupButton, filters.RarityGroupButton })
                    if (button != null && button.GetComponentInChildren<TextMeshProUGUI>(true) == null)
                        SceneKit.Child(button.gameObject, "Label").AddComponent<TextMeshProUGUI>();
                // Its popup (card sets, wild/prestige/regular) lists toggle items, placed over the
                // button clicked through the canvas's camera.
                if (filters.popupPanel != null && filters.popupPanel.GetComponentInChildren<XScrollList>(true) == null)
                    SceneKit.Add<XScrollList>(SceneKit.Child(filters.popupPanel.gameObject, "ScrollList")).ListItemPrefab = SceneKit.Prefab(typeof(XScrollListToggleItem), 1).GetComponent<XScrollListToggleItem>();
                // Its title lies in it, showing and hiding with it, and leaves the pointer to its list.
                InPanel(filters.popupPanel?.gameObject, filters.popupPanelTitle);
                filters.popupPanelTitle.raycastTarget = false;
                // Behind its list, a clear area over the screen takes a click outside the list and hides the popup.
                if (filters.popupPanel != null && filters.popupPanel.GetComponentInChildren<XUIEventHandler>(true) == null)
                {
                    GameObject away = SceneKit.Child(filters.popupPanel.gameObject, "ClickAway");
                    away.transform.SetAsFirstSibling();
                    RectTransform area = (RectTransform)away.transform;
                    area.anchorMin = Vector2.zero;
                    area.anchorMax = Vector2.one;
                    area.sizeDelta = new Vector2(Screen.width, Screen.height) * 2f;
                    away.AddComponent<Image>().color = Color.clear;
                    SceneKit.Add<XUIEventHandler>(away).OnPointerClickHandler.AddListener(filters.OnClickAway);
                }
                Canvas canvas = filters.GetComponentInParent<Canvas>();
                if (canvas != null && canvas.worldCamera == null)
                    canvas.worldCamera = Camera.main;
            });

            // The store's tiles stand in a row at its middle (its content's saved layout group), its info and error texts in a
            // row below them; a tile's parts lie in a column on it, its title above its product art, its buy buttons below with
            // their prices beside them; the redemption tile's code field lies above its Submit.
            SceneKit.Shape<StorePanel>(panel =>
            {
                SceneKit.Add<Line>(panel.ScrollRect.content.gameObject).Step = new Vector3(350f, 0f, 0f);
                Row(-350f, panel.InfoTitle, panel.InfoText, panel.ErrorText);
            });
            SceneKit.Shape<StoreTile>(tile =>
            {
                tile.ProductImage.transform.localPosition = Column(0f, tile.Title, tile.ProductButton, tile.Description, tile.BuyGoldButton, tile.BuyMythrilButton, tile.BuyUsdButton)[1];
                tile.GoldPriceText.transform.localPosition = tile.BuyGoldButton.transform.localPosition + new Vector3(150f, 0f, 0f);
                tile.MythrilPriceText.transform.localPosition = tile.BuyMythrilButton.transform.localPosition + new Vector3(150f, 0f, 0f);
                tile.UsdPriceLabel.transform.localPosition = tile.BuyUsdButton.transform.localPosition + new Vector3(150f, 0f, 0f);
            });
            SceneKit.Shape<RedemptionCodeTile>(tile => Column(0f, tile.Title, tile.ProductButton, tile.ProxyCodeInputField, tile.ProxySubmitButton));

            // The quests band holds the progression panel; each of its tabs' panels holds its page.
            SceneKit.Shape<PlayerProgressionBandPanel>(band =>
            {
                if (band.GetComponentInChildren<PlayerProgressionPanel>(true) == null)
                    SceneKit.Add<PlayerProgressionPanel>(SceneKit.Child(band.gameObject, "PlayerProgressionPanel"));
            });
            SceneKit.Shape<PlayerProgressionPanel>(panel =>
            {
                Page<DailyMissionsPanel>(panel.MissionsPanel);
                Page<FactionMissionsPanel>(panel.FactionsPanel);
                Page<PlayerAchievementsPanel>(panel.AchievementsPanel);
                Page<PlayerLevelsPanel>(panel.LevelsPanel);
                Page<PlayerMaatPanel>(panel.MaatPanel);
                // Each tab button carries its label; the tabs lie in a row below the pages.
                foreach (XToggle tab in new[] { panel.MissionsButton, panel.FactionsButton, panel.AchievementsButton, panel.LevelsButton, panel.MaatButton })
                    if (tab != null && tab.GetComponentInChildren<TextMeshProUGUI>(true) == null)
                        SceneKit.Child(tab.gameObject, "Label").AddComponent<TextMeshProUGUI>();
                Row(-400f, panel.MissionsButton, panel.FactionsButton, panel.AchievementsButton, panel.LevelsButton, panel.MaatButton);
            });
            // The missions page's tiles stand in a row at its middle, the weekly chest above them; the achievements in a column.
            SceneKit.Shape<DailyMissionsPanel>(panel =>
            {
                SceneKit.Add<Line>(panel.DailyMissionParent.gameObject).Step = new Vector3(350f, 0f, 0f);
                panel.WeeklyChestMission.transform.localPosition = new Vector3(0f, 300f, 0f);
            });
            // One faction mission slot per faction, side by side, its background filling it; the page's
            // canvas raycaster finds the slot under the pointer. The reward lists' paddings (saved as Unity saves a RectOffset).
            SceneKit.Shape<FactionMissionsPanel>(panel =>
            {
                if (panel.FactionMissions.Length == 0)
                    panel.FactionMissions = Enumerable.Range(0, 6).Select(i => SceneKit.Add<DailyMission>(SceneKit.Child(panel.gameObject, "Faction" + i))).ToArray();
                for (int i = 0; i < panel.FactionMissions.Length; i++)
                {
                    var slot = (RectTransform)panel.FactionMissions[i].transform;
                    slot.sizeDelta = new Vector2(180f, 300f);
                    slot.anchoredPosition = new Vector2((i - 2.5f) * 200f, 0f);
                    if (panel.FactionMissions[i].BackgroundImage != null)
                    {
                        FillsItsParent(panel.FactionMissions[i].BackgroundImage.rectTransform);
                    }
                }
                if (panel.GetComponent<GraphicRaycaster>() == null)
                {
                    panel.gameObject.AddComponent<Canvas>();
                    panel.gameObject.AddComponent<GraphicRaycaster>();
                }
            });
            SceneKit.Shape<PlayerAchievementsPanel>(panel => SceneKit.Add<Line>(panel.AchievementsScroll.content.gameObject).Step = new Vector3(0f, -120f, 0f));
            SceneKit.Shape<PlayerLevelsPanel>(panel => panel.PlayerLevelPadding = panel.PlayerLevelPadding ?? new RectOffset());
            SceneKit.Shape<PlayerMaatPanel>(panel => panel.MaatRewardPadding = panel.MaatRewardPadding ?? new RectOffset());
            // A reward row's sockets, one per reward a level or Maat step gives.
            SceneKit.Shape<BaseRewardSlug>(slug =>
            {
                if (slug.Rewards.Length == 0)
                    slug.Rewards = Enumerable.Range(0, 4).Select(i => SceneKit.Add<PlayerLevelSlugReward>(SceneKit.Child(slug.RewardsPanel, "Reward" + i))).ToArray();
                // The Claim button shows with its panel, labelled, right of the row's rewards.
                if (slug.ClaimButton != null && slug.ClaimPanel != null)
                    slug.ClaimButton.transform.SetParent(slug.ClaimPanel.transform, false);
                slug.ClaimPanel.transform.localPosition = new Vector3(300f, 0f, 0f);
                if (slug.ClaimButton != null)
                    slug.ClaimButton.Text = "Claim";
            });
            // An achievement slug's Claim button calls the slug (its saved click event) and carries its label; it lies right of the slug's texts.
            SceneKit.Shape<AchievementSlug>(slug =>
            {
                SavedClick.Add(slug.ClaimButton, slug, "ClaimReward");
                slug.ClaimButton.transform.localPosition = new Vector3(300f, 0f, 0f);
                if (slug.ClaimButton != null)
                    slug.ClaimButton.Text = "Claim";
            });
            // A mission tile's Claim and Reroll buttons call the tile (their saved click events), carry their labels
            // and lie below its texts; its animator's Out clip ends in OnAnimatedOut, which the rewards panel waits for.
            SceneKit.Shape<DailyMission>(mission =>
            {
                mission.ClaimButton.transform.localPosition = new Vector3(0f, -150f, 0f);
                mission.RerollButton.transform.localPosition = new Vector3(0f, -250f, 0f);
                SavedClick.Add(mission.ClaimButton, mission, "Claim");
                SavedClick.Add(mission.RerollButton, mission, "Reroll");
                if (mission.ClaimButton != null)
                    mission.ClaimButton.Text = "Claim";
                if (mission.RerollButton != null && mission.RerollButton.GetComponentInChildren<Text>(true) == null)
                {
                    GameObject label = SceneKit.Child(mission.RerollButton.gameObject, "Text");
                    label.AddComponent<Text>().text = "DailyMissionReroll";
                    label.AddComponent<LocalizeText>();
                }
                if (mission.Animator != null && mission.Animator.runtimeAnimatorController == null)
                {
                    // The animator sits on the tile itself, so the clip's event reaches the tile.
                    if (mission.Animator.gameObject != mission.gameObject)
                    {
                        UnityEngine.Object.DestroyImmediate(mission.Animator.gameObject, true);
                        mission.Animator = mission.GetComponent<Animator>() ?? mission.gameObject.AddComponent<Animator>();
                    }
                    mission.Animator.runtimeAnimatorController = EngineLoop.CreateAnimatorController("DailyMission", new Dictionary<string, float> { { "Out", 0.5f } });
                    mission.Animator.runtimeAnimatorController.animationClips[0].AddEvent(new AnimationEvent { functionName = "OnAnimatedOut", time = 0.5f });
                }
            });
            // The reroll confirmation's button rerolls (its saved click event).
            SceneKit.Shape<DailyMissionRerollConfirmation>(confirmation => LabelledClick(confirmation, "DailyMissionReroll", confirmation, "OnRerollClicked"));
            // The coin limit warning's OK and Cancel lie in a row under its text.
            SceneKit.Shape<CoinLimitWarning>(warning => Row(-150f, 240f, warning.OkayButton, warning.CancelButton));
            // The text input dialog's row of buttons (OK, Cancel and a third), given translated text, below its input field.
            // Made at the scene's root, it is a canvas of its own at the screen's middle, sorted over the others, whose raycaster
            // finds its parts.
            SceneKit.Shape<TextInputDialog>(dialog =>
            {
                dialog.gameObject.AddComponent<Canvas>().sortingOrder = 2;
                dialog.gameObject.AddComponent<GraphicRaycaster>();
                dialog.transform.localPosition = BoardShapes.ScreenMiddle;
                if (dialog.Buttons.Length == 0)
                    dialog.Buttons = Enumerable.Range(0, 3).Select(i => SceneKit.Add<ProxyButton>(SceneKit.Child(dialog.gameObject, "Button" + i))).ToArray();
                foreach (ProxyButton button in dialog.Buttons)
                    button.LocalizeText = false;
                Row(-150f, dialog.Buttons);
            });
            // The profile's middle pages (checked by name) with a tab each in a row above them, its match history's padding;
            // its Edit Name button carries its label; its Back button lies below its middle, clear of its other parts, its own
            // buttons in a column left of them, the ones for another player's or the account's links in a column right of them.
            SceneKit.Shape<PlayerProfileDetailsPanel>(panel =>
            {
                panel.EditNameButton.Text = "EditName";
                panel.BackButton.transform.localPosition = new Vector3(0f, -240f, 0f);
                Column(-600f, panel.EditNameButton, panel.PortraitButton, panel.LogoutButton, panel.NotificationsButton);
                Column(600f, panel.LinkToGoogleButton, panel.LinkToFacebookButton, panel.LinkToObvaBexButton, panel.FollowButton, panel.BlockButton);
                panel.TabContainer.localPosition = new Vector3(0f, 350f, 0f);
                if (panel.MiddlePanels.Length == 0 && panel.MiddlePanelScroll != null)
                {
                    panel.MiddlePanels = new[] { "CollectionPanel", "MatchHistoryPanel", "EmotesPanel", "LorePanel", "PrivacyPanel" }
                        .Select(name => (RectTransform)SceneKit.Child(panel.MiddlePanelScroll.content.gameObject, name).transform).ToArray();
                    panel.TabContainer.gameObject.AddComponent<ToggleGroup>();
                    panel.MiddleTabs = panel.MiddlePanels.Select(page => SceneKit.Add<XToggle>(SceneKit.Child(panel.TabContainer.gameObject, page.name + "Tab"))).ToArray();
                    foreach (XToggle tab in panel.MiddleTabs)
                        SceneKit.Child(tab.gameObject, "Label").AddComponent<TextMeshProUGUI>();
                    Row(0f, panel.MiddleTabs);
                }
                // The match history's context menu blocks the panel while it shows.
                if (panel.ContextMenu != null)
                {
                    WithCanvasGroup(panel);
                    panel.ContextMenu.ParentPanel = panel.gameObject;
                }
                panel.MatchHistoryPadding = panel.MatchHistoryPadding ?? new RectOffset();
            });
            // A match history row's player names are texts that take the pointer (their context menu) inside the list's scroll.
            SceneKit.Shape<MatchHistoryEntry>(entry =>
            {
                entry.Player = NameText(entry.Player);
                entry.PlayerP = NameText(entry.PlayerP);
                entry.PlayerE1 = NameText(entry.PlayerE1);
                entry.PlayerE2 = NameText(entry.PlayerE2);
            });
            // An emote slot's item list is the game's own dropdown; both lists show the names its code translates as they are.
            SceneKit.Shape<EmoteSlot>(slot =>
            {
                if (slot.ItemDropdown != null)
                    slot.ItemDropdown.Prefab = SceneKit.Prefab(typeof(XDropdown), 1);
                slot.CategoryDropdown.LocalizeText = slot.ItemDropdown.LocalizeText = false;
            });
            // The Welcome panel's Continue, the portrait picker's OK (both below the panel's middle) and the deck list's Practice and Sort carry
            // their labels; the picker's frames show the names its code translates as they are.
            SceneKit.Shape<WelcomePanel>(panel =>
            {
                panel.ContinueButton.Text = "Continue";
                panel.ContinueButton.transform.localPosition = PlayShapes.Below;
            });
            SceneKit.Shape<PortraitSelectionUi>(panel =>
            {
                panel.OKButton.Text = "OK";
                panel.OKButton.transform.localPosition = PlayShapes.Below;
                panel.PortraitFrameDropdown.LocalizeText = false;
            });
            SceneKit.Shape<DeckManager>(manager =>
            {
                manager.PracticeButton.Text = "DeckManager_Practice";
                // Its buttons lie in a row below its deck carousel.
                Toolbar(manager.transform, 140f, -400f, manager.SelectButton, manager.NewButton, manager.CopyButton, manager.EditButton, manager.DeleteButton, manager.PracticeButton, manager.SortButton, manager.DeckStatsButton);
                if (manager.SortButton != null && manager.SortButton.GetComponentInChildren<TextMeshProUGUI>(true) == null)
                    SceneKit.Child(manager.SortButton.gameObject, "Label").AddComponent<TextMeshProUGUI>();
            });
            // A progress bar's filled part is an image.
            SceneKit.Shape<ProgressBar>(bar =>
            {
                if (bar.Filled != null && bar.Filled.GetComponent<Graphic>() == null)
                    bar.Filled.gameObject.AddComponent<Image>();
            });
            // The slug carousels (the portrait, cardback, deck art, deck and story pickers) and their slugs.
            SceneKit.Shape<PortraitScrollView>(Carousel);
            SceneKit.Shape<CardbackScrollView>(Carousel);
            SceneKit.Shape<DeckManagerScrollView>(Carousel);
            SceneKit.Shape<DeckScrollView>(Carousel);
            SceneKit.Shape<StorySlugScrollView>(view =>
            {
                Carousel(view);
                // Its slugs lie along its content from the content's left edge (SlugScrollView.getPosition), the current one at the view's middle.
                view.Content.pivot = new Vector2(0f, 0.5f);
                // A story slug's art button takes its clicks (StoryPanel.OnClickSlug), found by its canvas's raycaster.
                if (view.GetComponent<GraphicRaycaster>() == null)
                    view.gameObject.AddComponent<GraphicRaycaster>();
            });
            SceneKit.Shape<PortraitSlug>(SlugBox);
            SceneKit.Shape<CardbackSlug>(SlugBox);
            SceneKit.Shape<DeckSlug>(SlugBox);
            // A story slug's art is a unit square under the slug's scale, its check mark over it leaving it the pointer.
            SceneKit.Shape<StorySlug>(slug =>
            {
                slug.ArtButton.transform.localScale = new Vector3(0.01f, 0.01f, 0.01f);
                slug.Check.raycastTarget = false;
            });
            // A card list's slug is 240 by 48, within its list's cell (300 by 48), its parts (background, art,
            // border, name, gems) lying on it; its focus highlight is off until it is focused.
            SceneKit.Shape<BaseCardSlug>(slug =>
            {
                ((RectTransform)slug.transform).sizeDelta = new Vector2(240f, 48f);
                foreach (RectTransform part in slug.transform)
                    FillsItsParent(part);
                slug.FocusHighlight.SetActive(false);
            });
        }

        /// <summary>
        /// A slug carousel is a world-space canvas that the main camera draws and takes its clicks
        /// through (its click finds the slug by the camera's ray, which reaches 1000), 500 in front
        /// of the camera.
        /// </summary>
        private static void Carousel(XScrollView view)
        {
            if (view.GetComponent<Canvas>() != null)
                return;
            view.gameObject.AddComponent<Canvas>().renderMode = RenderMode.WorldSpace;
            view.transform.localPosition = new Vector3(view.transform.localPosition.x, view.transform.localPosition.y, 500f);
            view.gameObject.AddComponent<InFrontOfTheCamera>();
        }

        /// <summary>Puts a carousel, at its start, where its place in its panel lies in front of the camera, wherever the panel lies on the screen.</summary>
        public class InFrontOfTheCamera : MonoBehaviour
        {
            private void Start() => transform.position = transform.localPosition;
        }

        /// <summary>A slug's box, a card's shape a unit high (the carousel scales a slug to its height), which its carousel's click finds.</summary>
        private static void SlugBox(MonoBehaviour slug)
        {
            if (slug.GetComponent<BoxCollider>() == null)
                slug.gameObject.AddComponent<BoxCollider>().size = new Vector3(0.6f, 1f, 0.05f);
        }

        /// <summary>
        /// A saved click event: the button's click calls the method on the target (a static method
        /// on its class, when given the class). A copy of its object calls the copy of its target.
        /// </summary>
        public class SavedClick : MonoBehaviour
        {
            public Component Button;
            public MonoBehaviour Target;
            public Type TargetType;
            public string Method;

            public static void Add(Component button, MonoBehaviour target, string method)
            {
                if (button == null)
                    return;
                SavedClick click = button.gameObject.AddComponent<SavedClick>();
                click.Button = button;
                click.Target = target;
                click.Method = method;
            }

            public static void Add(Component button, Type type, string method)
            {
                Add(button, (MonoBehaviour)null, method);
                button.GetComponent<SavedClick>().TargetType = type;
            }

            private void Start()
            {
                if (Button is ProxyButton proxy)
                    proxy.Events.onClick.AddListener(data => Call());
                else if (Button is ButtonSprite sprite)
                    sprite.OnClick = Call;
                else if (Button is Button button)
                    button.onClick.AddListener(Call);
            }

            private void Call()
            {
                (TargetType ?? Target.GetType()).GetMethod(Method).Invoke(Target, null);
            }
        }

        /// <summary>
        /// Unity's layout pass over the path and power panel's layout group, which sizes its lists at
        /// the end of the frame they start in (so their OnRectTransformDimensionsChange scales their
        /// cards to the size they get): each list a card cell wide and the screen high.
        /// </summary>
        public class RelicListsLayout : MonoBehaviour
        {
            private void LateUpdate()
            {
                RelicSelectionPanel panel = GetComponent<RelicSelectionPanel>();
                Vector2 size = new Vector2(panel.DefaultCardCell.x, Screen.height);
                foreach (RelicSelectionScroll list in new[] { panel.PathsScroll, panel.PowersScroll })
                    if (((RectTransform)list.transform).sizeDelta != size)
                        ((RectTransform)list.transform).sizeDelta = size;
            }
        }

        /// <summary>Unity's layout pass over a row or column of tiles (a horizontal or vertical layout group): the shown tiles a step apart, the line at its middle.</summary>
        public class Line : MonoBehaviour
        {
            public Vector3 Step;

            private void LateUpdate()
            {
                List<Transform> shown = transform.Cast<Transform>().Where(tile => tile.gameObject.activeSelf).ToList();
                for (int i = 0; i < shown.Count; i++)
                    shown[i].localPosition = Step * (i - (shown.Count - 1) / 2f);
            }
        }

        /// <summary>The parts in a column at x on their parent, 100 apart from the top down, the column at its middle height; their places.</summary>
        internal static Vector3[] Column(float x, params Component[] parts)
        {
            OnlineShapes.Column(new Vector3(x, 50f * (parts.Length - 1)), 100f, parts);
            return parts.Select(part => part.transform.localPosition).ToArray();
        }

        /// <summary>The parts in a row at the height y on their parent, 300 apart, the row at its middle.</summary>
        internal static void Row(float y, params Component[] parts) => Row(y, 300f, parts);

        /// <summary>The parts in a row at the height y on their parent, step apart, the row at its middle.</summary>
        internal static void Row(float y, float step, params Component[] parts)
        {
            for (int i = 0; i < parts.Length; i++)
                parts[i].transform.localPosition = new Vector3(step * (i - (parts.Length - 1) / 2f), y, 0f);
        }

        /// <summary>Puts the parts under the panel that shows and hides them.</summary>
        internal static void InPanel(GameObject panel, params Component[] parts)
        {
            if (panel == null)
                return;
            foreach (Component part in parts)
                if (part != null)
                    part.transform.SetParent(panel.transform, false);
        }

        /// <summary>A player name's text, as a NestedScrollText in its place.</summary>
        private static Text NameText(Text text)
        {
            if (text == null || text is NestedScrollText)
                return text;
            GameObject go = text.gameObject;
            UnityEngine.Object.DestroyImmediate(text, true);
            return go.AddComponent<NestedScrollText>();
        }

        /// <summary>
        /// The scene's canvas drawn by its camera, as large as the screen, the camera standing back
        /// from its middle so that a canvas unit is a pixel; the tooltip cameras see what it sees,
        /// and their contents lie on the canvas. False for a canvas drawn otherwise.
        /// </summary>
        internal static bool DrawnByCamera(Canvas canvas)
        {
            if (canvas == null || canvas.renderMode != RenderMode.ScreenSpaceOverlay || canvas.worldCamera == null)
                return false;
            canvas.renderMode = RenderMode.ScreenSpaceCamera;
            canvas.planeDistance = Screen.height / 2f / Mathf.Tan(canvas.worldCamera.fieldOfView / 2f * Mathf.Deg2Rad);
            ((RectTransform)canvas.transform).sizeDelta = new Vector2(Screen.width, Screen.height);
            canvas.worldCamera.transform.position = new Vector3(0f, 0f, -canvas.planeDistance);
            UITooltipManager tooltips = canvas.GetComponentInChildren<UITooltipManager>(true);
            foreach (Camera camera in new[] { tooltips.DefaultCamera, tooltips.AboveOverlayCamera })
                camera.transform.position = canvas.worldCamera.transform.position;
            foreach (RectTransform content in new[] { tooltips.DefaultCanvasContent, tooltips.AboveOverlayCanvasContent })
                content.localScale = Vector3.one;
            // The TopBar, placed from the screen's lower left corner as on an overlay canvas, keeps its place on the screen.
            canvas.GetComponentInChildren<TopBar>(true).transform.localPosition = new Vector3(-Screen.width / 2f, -Screen.height / 2f, 0f);
            return true;
        }

        /// <summary>The scene's tooltip manager, beside the view whose cards show tooltips.</summary>
        internal static void TooltipManager(Component view)
        {
            if (view.transform.parent != null && view.transform.parent.GetComponentInChildren<UITooltipManager>(true) == null)
                SceneKit.Add<UITooltipManager>(SceneKit.Child(view.transform.parent.gameObject, "UITooltipManager"));
        }

        /// <summary>A labelled button under parent whose saved click calls the method on the target.</summary>
        private static void LabelledClick(Component parent, string label, MonoBehaviour target, string method)
        {
            ProxyButton button = SceneKit.Add<ProxyButton>(SceneKit.Child(parent.gameObject, method));
            button.Text = label;
            SavedClick.Add(button, target, method);
        }

        /// <summary>The scene's gallery, beside the view that opens cards' art in it.</summary>
        private static void Gallery(Component view)
        {
            if (view.transform.parent != null && view.transform.parent.GetComponentInChildren<GalleryController>(true) == null)
                SceneKit.Add<GalleryController>(SceneKit.Child(view.transform.parent.gameObject, "GalleryController"));
        }

        private static void RewardView<T>(Animator animator) where T : Component
        {
            if (animator != null && animator.GetComponent<T>() == null)
                SceneKit.Add<T>(animator.gameObject);
        }

        private static void Page<T>(Component tab) where T : Component
        {
            if (tab != null && tab.GetComponentInChildren<T>(true) == null)
                SceneKit.Add<T>(tab.gameObject);
        }

        private static void EditorLayout(GameObject layout, bool vertical, DraftPicksContainerResizer histogramToggle, out GameObject collectionPanel, out GameObject deckPanel)
        {
            collectionPanel = null;
            deckPanel = null;
            if (layout == null)
                return;
            DeckEditorCollectionUi collection = layout.GetComponentInChildren<DeckEditorCollectionUi>(true);
            if (collection == null)
                collection = SceneKit.Add<DeckEditorCollectionUi>(SceneKit.Child(layout, "Collection"));
            DeckEditorDeckUi deck = layout.GetComponentInChildren<DeckEditorDeckUi>(true);
            if (deck == null)
                deck = SceneKit.Add<DeckEditorDeckUi>(SceneKit.Child(layout, "Deck"));
            if (layout.GetComponentInChildren<CardHistogram>(true) == null)
                Histogram(SceneKit.Child(layout, "Histogram"));
            if (histogramToggle != null)
                histogramToggle.transform.SetParent(layout.transform, false);
            float w = Screen.width, h = Screen.height;
            // The views' places on the screen (from its middle): the collection above the deck's
            // strip in the vertical layout (below the rows of its buttons and filters), left of the deck's list in the horizontal one.
            ((RectTransform)collection.transform).anchoredPosition = vertical ? new Vector2(0f, -h / 24f) : new Vector2(-w / 8f, 0f);
            ((RectTransform)collection.transform).sizeDelta = vertical ? new Vector2(w * 2f / 3f, h * 5f / 12f) : new Vector2(w * 3f / 4f, h);
            ((RectTransform)deck.transform).anchoredPosition = vertical ? new Vector2(0f, -h * 3f / 8f) : new Vector2(w * 3f / 8f, 0f);
            ((RectTransform)deck.transform).sizeDelta = vertical ? new Vector2(w, h / 4f) : new Vector2(w / 4f, h);
            // The vertical layout's collection shows two rows of eight cards (each 145 by 203).
            if (vertical)
                collection.CardScale = 58f;
            collectionPanel = collection.Panel;
            deckPanel = deck.Panel;
        }

        /// <summary>
        /// The histogram with its bars: seven cost bars (the last "7+"), one per card type and the
        /// totals; each bar points back at its histogram.
        /// </summary>
        internal static CardHistogram Histogram(GameObject go)
        {
            CardHistogram histogram = go.AddComponent<CardHistogram>();
            histogram.ManaBars = new CardHistogramBar[7];
            for (int i = 0; i < histogram.ManaBars.Length; i++)
                histogram.ManaBars[i] = HistogramBar(histogram, "Cost" + (i + 1));
            histogram.CreatureBar = HistogramBar(histogram, "Creatures");
            histogram.SpellBar = HistogramBar(histogram, "Spells");
            histogram.EnchantmentBar = HistogramBar(histogram, "Enchantments");
            histogram.ArtifactBar = HistogramBar(histogram, "Artifacts");
            histogram.TotalsBar = HistogramBar(histogram, "Totals");
            histogram.RectTransform = (RectTransform)go.transform;
            SceneKit.Fill(histogram, go, 1);
            return histogram;
        }

        private static CardHistogramBar HistogramBar(CardHistogram histogram, string name)
        {
            GameObject go = SceneKit.Child(histogram.gameObject, name);
            CardHistogramBar bar = go.AddComponent<CardHistogramBar>();
            bar.CardHistogram = histogram;
            SceneKit.Fill(bar, go, 2);
            return bar;
        }

        /// <summary>
        /// A card list's scroll view fills its view, the viewport filling the scroll view from its
        /// top left (as Unity makes a scroll view); the page buttons read the content's place from
        /// its bottom-left corner.
        /// </summary>
        private static void FillsItsView(ScrollRect scrollrect)
        {
            foreach (RectTransform rect in new[] { (RectTransform)scrollrect.transform, scrollrect.viewport })
                FillsItsParent(rect);
            scrollrect.viewport.pivot = new Vector2(0f, 1f);
            scrollrect.content.pivot = Vector2.zero;
        }

        /// <summary>
        /// Parts in a row (each 60 wide, 70 apart) about (x, y) from the middle of the screen or panel the transform
        /// is; a part with no graphic gets the image a prefab gives it, which takes the pointer.
        /// </summary>
        private static void Toolbar(Transform screen, float x, float y, params Component[] parts)
        {
            for (int i = 0; i < parts.Length; i++)
            {
                parts[i].transform.position = screen.TransformPoint(new Vector3(x + (i - (parts.Length - 1) / 2f) * 70f, y, 0f));
                parts[i].transform.localScale = Vector3.one * 0.6f;
                if (parts[i].GetComponentInChildren<Graphic>(true) == null)
                    parts[i].gameObject.AddComponent<Image>();
            }
        }

        /// <summary>The part a canvas of its own (or its own canvas), drawn as the scene's canvas is and sorted in front of it by order, whose raycaster finds its graphics.</summary>
        private static void InFront(Canvas canvas, Component part, int order)
        {
            Canvas own = part.GetComponent<Canvas>();
            if (own == null)
                own = part.gameObject.AddComponent<Canvas>();
            own.renderMode = canvas.renderMode;
            own.worldCamera = canvas.worldCamera;
            own.overrideSorting = true;
            own.sortingOrder = order;
            part.gameObject.AddComponent<GraphicRaycaster>();
        }

        /// <summary>The filters' buttons and their count in a row, their toggles in a row below it, above the cards.</summary>
        private static void FilterRows(Transform screen, CardFilters filters)
        {
            Toolbar(screen, 140f, 290f, filters.MiscGroupButton, filters.GemGroupButton, filters.CostGroupButton, filters.TypeGroupButton, filters.RarityGroupButton, filters.toggleCompact,
                filters.filterUnownedCards, filters.filterZero, filters.filterCrafting, filters.filterViews, filters.filterPrestigeWild, filters.filterSet, filters.SearchFilter, filters.filterCount);
            Toolbar(screen, 140f, 220f, filters.GemButtons.Concat(filters.CostButtons).Concat(filters.TypeButtons).Concat(filters.RarityButtons).ToArray());
        }

        /// <summary>A rect stretched over its parent.</summary>
        internal static void FillsItsParent(RectTransform rect)
        {
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.sizeDelta = Vector2.zero;
        }

        private static void WithCanvasGroup(Component c)
        {
            if (c != null)
                WithCanvasGroup(c.gameObject);
        }

        private static void WithCanvasGroup(GameObject go)
        {
            if (go != null && go.GetComponent<CanvasGroup>() == null)
                go.AddComponent<CanvasGroup>();
        }

        private static void PageButton(Button button)
        {
            if (button != null && button.GetComponent<LerpToggleBase>() == null)
                SceneKit.Add<LerpToggleCanvasGroup>(button.gameObject);
        }

        private static XToggle[] Toggles(Component owner, string name, XToggle[] toggles, int count)
        {
            if (toggles != null && toggles.Length > 0)
                return toggles;
            toggles = new XToggle[count];
            // Saved on: every value shown.
            for (int i = 0; i < count; i++)
            {
                toggles[i] = SceneKit.Add<XToggle>(SceneKit.Child(owner.gameObject, name + i));
                toggles[i].isOn = true;
            }
            return toggles;
        }

        /// <summary>Gives each empty table of art or colours in the UI data count blank entries.</summary>
        private static void FillArtTables(object uiData, int count)
        {
            foreach (FieldInfo f in uiData.GetType().GetFields())
            {
                Type element = f.FieldType.IsArray ? f.FieldType.GetElementType() : null;
                Array table = f.GetValue(uiData) as Array;
                if (element == null || (table != null && table.Length > 0))
                    continue;
                if (element != typeof(Sprite) && element != typeof(Texture) && element != typeof(Texture2D)
                    && element != typeof(Material) && element != typeof(Color))
                    continue;
                table = Array.CreateInstance(element, count);
                for (int i = 0; i < count; i++)
                {
                    if (element == typeof(Color))
                        table.SetValue(Color.white, i);
                    else if (element == typeof(Sprite))
                        table.SetValue(Sprite.Create(new Texture2D(4, 4), new Rect(0f, 0f, 4f, 4f), new Vector2(0.5f, 0.5f)), i);
                    else if (element == typeof(Material))
                        table.SetValue(new Material(Shader.Find("Standard")), i);
                    else
                        table.SetValue(new Texture2D(4, 4), i);
                }
                f.SetValue(uiData, table);
            }
        }
    }
}
