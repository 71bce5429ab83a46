// The start's shapes for the combat scene: the children and sibling components the board's saved scene and prefabs give its parts.
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace BrisaTec.Ccg.Start
{
    public static class BoardShapes
    {
        public static void Register()
        {
            // A saved renderer has its material.
            SceneKit.Shape<Renderer>(renderer =>
            {
                if (renderer.sharedMaterial == null)
                    renderer.sharedMaterial = new Material(Shader.Find("Standard"));
            });

            // The end-of-game screen shows or hides the hide and good-game buttons through the
            // rows they sit in, not through the screen's own object.
            SceneKit.Shape<WinLoseController>(winLose =>
            {
                InRow(winLose.gameObject, "HideRow", winLose.HideButton);
                InRow(winLose.gameObject, "GoodGameRow", winLose.GoodGameButton, winLose.GoodGameHint);
                // It lies at the screen's middle, scaled with the screen as its canvas's scaler scales it, saved hidden (WinLose
                // shows it): its three buttons in a row below the middle, the good-game row above them, the hide row at the top right.
                winLose.transform.localPosition = ScreenMiddle;
                winLose.transform.localScale = Vector3.one * ScreenScale;
                foreach ((Component part, float x, float y) in new (Component, float, float)[] { (winLose.ButtonLeft, -200f, -240f), (winLose.ButtonCenter, 0f, -240f),
                    (winLose.ButtonRight, 200f, -240f), (winLose.GoodGameButton.transform.parent, 0f, -120f), (winLose.HideButton.transform.parent, 860f, 460f) })
                    part.transform.localPosition = new Vector3(x, y, 0f);
                winLose.gameObject.SetActive(false);
                // Its animator plays the banner; leaving times itself by the click-off clips.
                if (winLose.Animator != null && winLose.Animator.runtimeAnimatorController == null)
                    winLose.Animator.runtimeAnimatorController = EngineLoop.CreateAnimatorController("WinLose",
                        new Dictionary<string, float> { { "ClickOff", 0.5f }, { "ClickOffLose", 0.5f } });
            });

            // The panels the game loads in (a player's profile) lie at the screen's middle on the scene's canvas, over the
            // board and its overlay, scaled with the screen as its canvas's scaler scales them; the social pop-up at its top middle.
            SceneKit.Shape<GameController>(game =>
            {
                game.LoadInPanelParent.localPosition = ScreenMiddle;
                game.socialNotification.transform.localPosition = new Vector3(Screen.width / 2f, Screen.height - 60f, 0f);
                game.LoadInPanelParent.localScale = Vector3.one * ScreenScale;
            });

            // The wheel's scroll works for the wheel it sits in, and the wheel for the seat that
            // opens it (set when it shows): neither holds a wheel or a seat of its own. It lies behind
            // the overlay's canvas (12 in front of the camera), which lies over it, taking the clicks at
            // its cards, once a card's zoom moves it to the main camera. Its canvas, holding its scroll,
            // is drawn by the wheel's own camera, which sees what the main camera sees from 14 behind
            // the wheel and whose view the wheel sizes the canvas to, a canvas unit
            // a pixel of the screen (as Unity scales a canvas a camera draws; its cards' interval is
            // in such units), the scroll and its view across it: the main camera's ray through the
            // pointer finds its cards, side by side. Its OK, Cancel and first custom button are given
            // translated text.
            SceneKit.Shape<CardWheel>(wheel =>
            {
                // The wheels the kit makes for the scroll's field (the last one, made at the kit's
                // depth, without buttons) are thrown away by the wheel the scroll sits in.
                if (wheel.GetComponentInParent<CardWheelScroll>(true) != null)
                    return;
                wheel.OkayButton.LocalizeText = wheel.CancelButton.LocalizeText = wheel.Custom0Button.LocalizeText = false;
                if (wheel.Canvas != null && wheel.Canvas.worldCamera == null)
                {
                    wheel.transform.localPosition = new Vector3(0f, 0f, 14f);
                    wheel.Canvas.worldCamera = SceneKit.Child(wheel.gameObject, "Camera").AddComponent<Camera>();
                    wheel.Canvas.worldCamera.transform.localPosition = new Vector3(0f, 0f, -14f);
                    wheel.Canvas.renderMode = RenderMode.ScreenSpaceCamera;
                    wheel.Canvas.transform.localScale = Vector3.one * PixelSize(wheel.Canvas.worldCamera, 14f);
                    if (wheel.CardScroll != null)
                    {
                        wheel.CardScroll.transform.SetParent(wheel.Canvas.transform, false);
                        MenuShapes.FillsItsParent((RectTransform)wheel.CardScroll.transform);
                        MenuShapes.FillsItsParent(wheel.CardScroll.viewport);
                    }
                }
                if (wheel.CardScroll != null && wheel.CardScroll.CardWheel != wheel)
                {
                    if (wheel.CardScroll.CardWheel != null)
                        Object.DestroyImmediate(wheel.CardScroll.CardWheel.gameObject);
                    wheel.CardScroll.CardWheel = wheel;
                }
                if (wheel.ControllingPlayer != null)
                {
                    Object.DestroyImmediate(wheel.ControllingPlayer.gameObject);
                    wheel.ControllingPlayer = null;
                }
            });

            // The history's turn marker is a tile of its own that shows the turn's number, no card art.
            SceneKit.Shape<VisualHistory>(history =>
            {
                if (history.TileTurnPrefab == null || history.TileTurnPrefab != history.TilePrefab)
                    return;
                VisualHistoryTile turn = SceneKit.Add<VisualHistoryTile>(EngineLoop.CreatePrefab("TileTurn", typeof(RectTransform)));
                if (turn.Art != null)
                    Object.DestroyImmediate(turn.Art.gameObject);
                turn.Art = null;
                history.TileTurnPrefab = turn;
            });

            // The tracker's scroll buttons are the buttons under its scroll toggles; its side button shows its arrow image.
            // It lies just past the screen's right edge, on a canvas of its own drawn by the camera (where the tutorial's
            // hint at its side button finds it), and slides in by its width; the side button stands out left of it.
            SceneKit.Shape<CardTracker>(tracker =>
            {
                foreach (LerpToggleBase toggle in new[] { tracker.ScrollUpButtonLerpToggle, tracker.ScrollDownButtonLerpToggle })
                    if (toggle != null && toggle.GetComponentInChildren<Button>(true) == null)
                        SceneKit.Child(toggle.gameObject, "Button").AddComponent<Button>();
                if (tracker.SideButton != null && tracker.SideButton.GetComponent<Image>() == null)
                    tracker.SideButton.image = tracker.SideButton.gameObject.AddComponent<Image>();
                GameObject screen = SceneKit.Child(tracker.transform.parent.gameObject, "CardTrackerCanvas");
                DrawnByTheCamera(screen.AddComponent<Canvas>());
                screen.AddComponent<GraphicRaycaster>();
                tracker.transform.SetParent(screen.transform, false);
                tracker.RectTransform.anchorMin = tracker.RectTransform.anchorMax = new Vector2(1f, 0.5f);
                tracker.RectTransform.pivot = new Vector2(0f, 0.5f);
                RectTransform side = (RectTransform)tracker.SideButton.transform;
                side.anchorMin = side.anchorMax = new Vector2(0f, 0.5f);
                side.pivot = new Vector2(1f, 0.5f);
            });

            // A seat's end turn button ends its turn (its saved click event); the pointer hits its collider, two units by one.
            SceneKit.Shape<Player>(player =>
            {
                if (player.endTurnButton != null)
                {
                    player.endTurnButton.onClick.AddListener(player.ClickEndTurn);
                    player.endTurnButton.gameObject.AddComponent<BoxCollider>().size = new Vector3(2f, 1f, 0.1f);
                }
            });

            // The puzzle list's items are puzzle slugs; its OK button carries its label.
            SceneKit.Shape<PuzzlePanel>(panel =>
            {
                panel.OKButton.Text = "OK";
                panel.OKButton.transform.localPosition = PlayShapes.Below;
                panel.ImportButton.transform.localPosition = PlayShapes.Below + new Vector3(300f, 0f, 0f);
                if (panel.ScrollList != null)
                    panel.ScrollList.ListItemPrefab = SceneKit.Prefab(typeof(PuzzleSlug), 1).GetComponent<PuzzleSlug>();
            });

            // The gauntlet's and arena's stage lists hold gauntlet nodes.
            SceneKit.Shape<GauntletPanel>(panel =>
            {
                if (panel.StagesScrollList != null)
                    panel.StagesScrollList.ListItemPrefab = SceneKit.Prefab(typeof(GauntletNode), 1).GetComponent<GauntletNode>();
                // The unknown opponents' pictures are blank placeholders; the lives panel holds its pips Pip0..Pip2.
                for (int i = 0; i < panel.UnknownAntagonistImage.Length; i++)
                    panel.UnknownAntagonistImage[i] = panel.UnknownAntagonistImage[i] ?? new Texture2D(1, 1);
                for (int i = 0; panel.PipsPanel != null && i < 3; i++)
                    if (panel.PipsPanel.transform.Find("Pip" + i) == null)
                        SceneKit.Child(panel.PipsPanel, "Pip" + i).AddComponent<Image>();
                // Its Enter and Next Battle buttons are given translated text; its buttons lie in a row below its middle.
                panel.ButtonA.LocalizeText = panel.ButtonB.LocalizeText = false;
                DraftShapes.RunButtons(panel.ButtonB, panel.ButtonA, panel.RewardsButton, panel.BackButton);
            });
            SceneKit.Shape<ArenaPanel>(panel =>
            {
                if (panel.StagesScrollList != null)
                    panel.StagesScrollList.ListItemPrefab = SceneKit.Prefab(typeof(GauntletNode), 1).GetComponent<GauntletNode>();
                for (int i = 0; i < panel.UnknownAntagonistImage.Length; i++)
                    panel.UnknownAntagonistImage[i] = panel.UnknownAntagonistImage[i] ?? new Texture2D(1, 1);
                panel.ButtonA.LocalizeText = panel.ButtonB.LocalizeText = false;
                // Its match panel's buttons (the bout's Play, Cancel) lie in a row below its own.
                DraftShapes.RunButtons(panel.ButtonB, panel.ButtonA, panel.RewardsButton, panel.BackButton);
                MenuShapes.Row(-420f, 250f, panel.MatchPanelInstance.Button0, panel.MatchPanelInstance.Button1);
            });

            // The casting choice panel starts hidden, as the board's saved scene has it, at the screen's
            // middle; its buttons stack in the vertical layout its height is reckoned from (laid out as
            // Unity's layout pass does), and its icons are the left and right arrows.
            SceneKit.Shape<CastingChoicePanel>(panel =>
            {
                if (panel.ButtonsPanel != null && panel.ButtonsPanel.GetComponent<VerticalLayoutGroup>() == null)
                {
                    panel.ButtonsPanel.gameObject.AddComponent<VerticalLayoutGroup>();
                    panel.ButtonsPanel.gameObject.AddComponent<VerticalLayoutPass>();
                }
                panel.transform.localPosition = ScreenMiddle;
                if (panel.Sprites.Length == 0)
                {
                    panel.Sprites = new[] { Sprite.Create(new Texture2D(4, 4), new Rect(0f, 0f, 4f, 4f), new Vector2(0.5f, 0.5f)), Sprite.Create(new Texture2D(4, 4), new Rect(0f, 0f, 4f, 4f), new Vector2(0.5f, 0.5f)) };
                    panel.Sprites[0].name = "option_left";
                    panel.Sprites[1].name = "option_right";
                }
                panel.Awaken();
            });

            // A casting choice button's icon takes no clicks: they reach the button under it.
            SceneKit.Shape<CastingChoiceButton>(button => button.Icon.raycastTarget = false);

            // A text label shows its text through the Text beside it.
            SceneKit.Shape<BrisaTec.Util.XTextLabel>(label =>
            {
                if (label.GetComponent<Text>() == null && label.GetComponent<TypogenicText>() == null)
                    label.gameObject.AddComponent<Text>();
            });

            // A card's highlights are switched through the selector beside it.
            SceneKit.Shape<BaseCard>(card =>
            {
                if (card.GetComponent<HighlightSelector>() == null)
                    card.gameObject.AddComponent<HighlightSelector>();
                FitsItsBox(card.cardText);
                // Its face's parts (art, texts, stats, cost, stripe) sit under its Face, which a hidden
                // card turns off and its imposter draws alone.
                Card board = card as Card;
                foreach (Component part in new Component[] { card.Blank, card.artMesh, card.nameText, card.cardText, card.typeText, card.overflowEllipses,
                    board?.factionStripe, board?.burnRing, board?.manaCostSprite, board?.manaGemBackground, board?.attackText, board?.healthText, board?.manaText, board?.durabilityText })
                    if (part != null && card.Face != null && part.transform.parent == card.transform)
                        part.transform.SetParent(card.Face.transform, false);
                // Its texts are drawn in the world (not a canvas's, as Unity's TextMeshPro): no raycaster finds them.
                foreach (TextMeshPro text in card.GetComponentsInChildren<TextMeshPro>(true))
                    text.raycastTarget = false;
                // Its lerp toggle works for the card it sits on, not for a card of its own.
                if (card.LerpToggleCard != null && card.LerpToggleCard.Card != card)
                {
                    if (card.LerpToggleCard.Card != null)
                        Object.DestroyImmediate(card.LerpToggleCard.Card.gameObject);
                    card.LerpToggleCard.Card = card;
                }
            });

            // An artifact piece: highlighted when targetable, with the child its combat preview shows under and
            // the collider the pointer hits, just before its slot's.
            SceneKit.Shape<PlayerModifier>(piece =>
            {
                if (piece.GetComponent<HighlightSelector>() == null)
                    piece.gameObject.AddComponent<HighlightSelector>();
                if (piece.GetComponent<BoxCollider>() == null)
                    piece.gameObject.AddComponent<BoxCollider>().center = new Vector3(0f, 0f, -0.1f);
                if (piece.transform.Find("CombatPreviewTarget") == null)
                    SceneKit.Child(piece.gameObject, "CombatPreviewTarget");
            });

            // A creature in play is drawn by its token, a quad a lane wide with blank placeholder art, that
            // its attacks move (under its animation root) and the pointer hits (its box collider, the stand-in's
            // physics having no mesh collider), and by its attack and
            // health texts at the token's lower left and right (the anchors the tutorial's hints point
            // at); its highlights are switched through the selector beside it.
            SceneKit.Shape<Creature>(creature =>
            {
                if (creature.GetComponent<HighlightSelector>() != null)
                    return;
                creature.gameObject.AddComponent<HighlightSelector>();
                GameObject token = GameObject.CreatePrimitive(PrimitiveType.Quad);
                token.transform.SetParent(creature.AnimationRoot, false);
                token.GetComponent<Renderer>().sharedMaterial = new Material(Shader.Find("Standard")) { mainTexture = new Texture2D(4, 4) };
                token.AddComponent<BoxCollider>();
                foreach ((Transform anchor, TextMeshPro text, float x) in new[] { (creature.PowerTextAnchor, creature.attackText, -0.4f), (creature.HealthTextAnchor, creature.healthText, 0.4f) })
                {
                    anchor.SetParent(creature.AnimationRoot, false);
                    anchor.localPosition = new Vector3(x, -0.4f, 0f);
                    text.transform.SetParent(anchor, false);
                }
            });

            // The creature action menu, placed at its creature with its icons about it in the board's units, is a
            // canvas in the world drawn by the scene's camera, whose ray its raycaster casts, sorted over the overlay
            // that the menu's modal state makes take the clicks elsewhere; an icon is a unit square.
            SceneKit.Shape<CreatureActionMenu>(menu =>
            {
                Canvas canvas = menu.gameObject.AddComponent<Canvas>();
                canvas.renderMode = RenderMode.WorldSpace;
                canvas.worldCamera = Camera.main;
                canvas.overrideSorting = true;
                canvas.sortingOrder = 1;
                menu.gameObject.AddComponent<GraphicRaycaster>();
            });
            SceneKit.Shape<ActionMenuTarget>(target => target.Icon.rectTransform.sizeDelta = target.Background.rectTransform.sizeDelta = Vector2.one);

            // A seat's mana bar drop zone lies on a canvas drawn through the scene's camera, at its bar, as
            // large; the bar's tooltip zone and its bubble have the colliders the pointer hits.
            SceneKit.Shape<ManaBarDropZone>(zone =>
            {
                Canvas canvas = zone.GetComponent<Canvas>() ?? zone.gameObject.AddComponent<Canvas>();
                canvas.renderMode = RenderMode.ScreenSpaceCamera;
                canvas.worldCamera = Camera.main;
                ((RectTransform)zone.transform).sizeDelta = new Vector2(2f, 1f);
            });
            SceneKit.Shape<ManaBarTooltip>(zone => zone.gameObject.AddComponent<BoxCollider>().size = new Vector3(2f, 1f, 0.1f));
            SceneKit.Shape<ManaBubble>(bubble => bubble.gameObject.AddComponent<BoxCollider>().size = new Vector3(1f, 1f, 0.1f));

            // The library: a targetable pile whose model wears the deck's cardback.
            SceneKit.Shape<Library>(library =>
            {
                Targetable(library.gameObject);
                if (library.Model == null)
                    library.Model = SceneKit.Child(library.gameObject, "Model");
                if (library.Model.GetComponent<Renderer>() == null)
                    SceneKit.Add<MeshRenderer>(library.Model);
            });

            // The graveyard: a targetable pile whose stack has a collider a card thick.
            SceneKit.Shape<Graveyard>(graveyard =>
            {
                Targetable(graveyard.gameObject);
                if (graveyard.GetComponentInChildren<BoxCollider>(true) == null)
                    graveyard.Stack.gameObject.AddComponent<BoxCollider>();
            });

            // The path icon shows its sprite in an image below it.
            SceneKit.Shape<PathIcon>(icon =>
            {
                if (icon.GetComponentInChildren<Image>(true) == null)
                    SceneKit.Child(icon.gameObject, "Icon").AddComponent<Image>();
            });

            // The power's cost badge shows its number in a text below it; the pointer hits its collider.
            SceneKit.Shape<PowerObject>(power =>
            {
                if (power.Cost != null && power.Cost.GetComponentInChildren<Text>(true) == null)
                    SceneKit.Child(power.Cost.gameObject, "Text").AddComponent<Text>();
                power.gameObject.AddComponent<BoxCollider>().size = new Vector3(1f, 1f, 0.1f);
            });

            // The portrait: its health display under the health object, the disconnected
            // countdown text under the static object, its animator, the targetable whose
            // state its Init shows and the collider the pointer hits.
            SceneKit.Shape<Portrait>(portrait =>
            {
                // A portrait made past the kit's depth has no children to shape.
                if (portrait.healthObject == null || portrait.staticObject == null)
                    return;
                if (portrait.healthObject.GetComponentInChildren<PortraitHealth>(true) == null)
                    SceneKit.Add<PortraitHealth>(SceneKit.Child(portrait.healthObject, "Health"));
                if (portrait.staticObject.GetComponentInChildren<TextMeshPro>(true) == null)
                    SceneKit.Child(portrait.staticObject, "TimeRemaining").AddComponent<TextMeshPro>();
                if (portrait.GetComponent<Animator>() == null)
                    portrait.gameObject.AddComponent<Animator>();
                if (portrait.GetComponent<TargetableObject>() == null)
                    SceneKit.Add<TargetableObject>(portrait.gameObject);
                if (portrait.GetComponent<BoxCollider>() == null)
                    portrait.gameObject.AddComponent<BoxCollider>();
                // Its context menu opens right of it.
                portrait.ContextMenuTarget.localPosition = new Vector3(1.5f, 0f, 0f);
            });

            // The story's texts show on a canvas of their own, drawn through the main camera over the
            // board: its text spans the canvas (an entry's anchor aligns it) and is saved hidden.
            SceneKit.Shape<StoryController>(story =>
            {
                DrawnByTheCamera(story.GetComponent<Canvas>() ?? story.gameObject.AddComponent<Canvas>());
                MenuShapes.FillsItsParent(story.StoryText.rectTransform);
                story.StoryText.gameObject.SetActive(false);
            });

            // The portrait's context menu items (emotes, profile, follow) show their labels in a text under the button.
            // The menu, opened at its portrait's target in the board's units, is a canvas in the world drawn by the scene's
            // camera (its raycaster casting that camera's ray), sorted over the overlay that its modal state makes take the
            // clicks elsewhere, a canvas unit 0.006 of the board's (an item 0.6 high); its items stack down its content.
            SceneKit.Shape<PortraitContextMenu>(menu =>
            {
                if (menu.ItemPrefab != null && menu.ItemPrefab.GetComponentInChildren<Text>(true) == null)
                    SceneKit.Child(menu.ItemPrefab.gameObject, "Text").AddComponent<Text>();
                Canvas canvas = menu.gameObject.AddComponent<Canvas>();
                canvas.renderMode = RenderMode.WorldSpace;
                canvas.overrideSorting = true;
                canvas.sortingOrder = 1;
                menu.gameObject.AddComponent<GraphicRaycaster>();
                menu.transform.localScale = Vector3.one * 0.006f;
                menu.Content.gameObject.AddComponent<VerticalLayoutGroup>();
                menu.Content.gameObject.AddComponent<VerticalLayoutPass>();
            });
        }

        /// <summary>
        /// The escape menu (concede, suspend, quit), saved closed with its Suspend label (placed as every escape menu is,
        /// see SettingsShapes), and the board's menu button at the screen's top left corner, whose saved click event opens it.
        /// </summary>
        public static EscapeMenu EscapeMenu(GameObject parent)
        {
            EscapeMenu menu = SceneKit.Add<EscapeMenu>(SceneKit.Child(parent, "EscapeMenu"));
            menu.gameObject.SetActive(false);
            menu.Suspend.Text = "Menu_Suspend";
            ProxyButton button = SceneKit.Add<ProxyButton>(SceneKit.Child(parent, "MenuButton"));
            button.transform.localPosition = new Vector3(60f, Screen.height - 60f, 0f);
            if (button.Events != null)
                button.Events.onClick.AddListener(data => menu.ToggleEscapeMenu());
            return menu;
        }

        /// <summary>
        /// The camera drawing over the board, with the canvas the rewards screen opens in: sorted over the scene's, as
        /// large as the screen, its middle at the screen's (as Unity places an overlay canvas), its raycaster finding
        /// the screen under the pointer.
        /// </summary>
        public static OverlayCamera Overlay(GameObject parent)
        {
            OverlayCamera overlay = SceneKit.Add<OverlayCamera>(SceneKit.Child(parent, "OverlayCamera"));
            if (overlay.Canvas == null)
                overlay.Canvas = SceneKit.Child(overlay.gameObject, "Canvas").AddComponent<Canvas>();
            overlay.Canvas.overrideSorting = true;
            overlay.Canvas.sortingOrder = 1;
            overlay.Canvas.transform.position = ScreenMiddle;
            ((RectTransform)overlay.Canvas.transform).sizeDelta = new Vector2(Screen.width, Screen.height);
            overlay.Canvas.gameObject.AddComponent<GraphicRaycaster>();
            return overlay;
        }

        /// <summary>
        /// The overlay taking the clicks while a modal state is up, its fade and darkening across the screen, on a
        /// canvas of its own drawn by the main camera 12 in front of it: over the board, under the tutorial's canvas
        /// and the scene's (the casting choice, the end screen).
        /// </summary>
        public static FullScreenOverlay FullScreen(GameObject parent)
        {
            GameObject go = SceneKit.Child(parent, "FullScreenOverlay");
            DrawnByTheCamera(go.AddComponent<Canvas>(), 12f);
            go.AddComponent<GraphicRaycaster>();
            FullScreenOverlay overlay = SceneKit.Add<FullScreenOverlay>(go);
            foreach (Graphic graphic in new[] { overlay.FadeGraphic, overlay.DarkenGraphic })
                MenuShapes.FillsItsParent(graphic.rectTransform);
            return overlay;
        }

        private static LerpToggleCanvasGroup tutorialPopup, tutorialHint;

        /// <summary>
        /// The tutorial's controller on its own canvas, drawn through the main camera (its hints are
        /// placed through the canvas's camera) and found under the pointer by its raycaster, its
        /// dialog shown at the screen's top, middle or bottom, with the prefabs its steps
        /// instantiate: the character dialog (its animator's clips tell it when its text changes and
        /// when it has hidden; its clickable area's button clicks it, its portrait and text taking no
        /// clicks), the popup (a text and an OK button), the hint (a text and the arrows under its
        /// Layout, taking no clicks from what it points at) and the helpers (their animator's Trigger
        /// clip plays the ghost card or arrow, and their card's target children).
        /// </summary>
        public static TutorialController Tutorial(GameObject parent)
        {
            SceneKit.Shape<CharacterDialog>(dialog =>
            {
                if (dialog.DialogAnimator != null && dialog.DialogAnimator.gameObject != dialog.gameObject)
                {
                    Object.DestroyImmediate(dialog.DialogAnimator.gameObject, true);
                    dialog.DialogAnimator = dialog.gameObject.AddComponent<Animator>();
                    dialog.DialogAnimator.runtimeAnimatorController = EngineLoop.CreateAnimatorController("CharacterDialog",
                        new Dictionary<string, float> { { "Change Text", 0.3f }, { "Hide", 0.3f } });
                    dialog.DialogAnimator.runtimeAnimatorController.animationClips[0].AddEvent(new AnimationEvent { functionName = "OnChangeTextTrigger", time = 0.15f });
                    dialog.DialogAnimator.runtimeAnimatorController.animationClips[1].AddEvent(new AnimationEvent { functionName = "OnHideTrigger", time = 0.3f });
                    dialog.gameObject.AddComponent<HideOnShowOff>();
                }
                if (dialog.ClickableArea != null && dialog.ClickableArea.GetComponent<Button>() == null)
                {
                    dialog.DialogPortrait.raycastTarget = dialog.DialogText.raycastTarget = false;
                    dialog.ClickableArea.AddComponent<BrisaTec.Util.TouchableGraphic>();
                    MenuShapes.SavedClick.Add(dialog.ClickableArea.AddComponent<Button>(), dialog, "Click");
                }
            });
            SceneKit.Shape<TutorialHelperBase>(helper =>
            {
                if (helper.GetComponent<Animator>() != null)
                    return;
                RuntimeAnimatorController controller = EngineLoop.CreateAnimatorController(helper.GetType().Name, new Dictionary<string, float> { { "Trigger", 2f } });
                string[] events = helper is TutorialHelperAttack ? new[] { "ShowArrow", "HideArrow" }
                    : helper is TutorialHelperAttackArrows ? new string[0]
                    : helper is TutorialHelperBurn ? new[] { "OnAnimationStart", "ShowCard", "BurnThreaten", "Burn", "HideCard" }
                    : new[] { "OnAnimationStart", "ShowCard", "HideCard" };
                for (int i = 0; i < events.Length; i++)
                    controller.animationClips[0].AddEvent(new AnimationEvent { functionName = events[i], time = 2f * (i + 1) / (events.Length + 1) });
                helper.gameObject.AddComponent<Animator>().runtimeAnimatorController = controller;
                if (helper is TutorialHelperBurn burn && burn.lerpToggleTransform != null)
                    SceneKit.Child(burn.lerpToggleTransform.gameObject, "BurnCardTarget");
                if (helper is TutorialHelperCastCard cast && cast.lerpToggleTransform != null)
                    SceneKit.Child(cast.lerpToggleTransform.gameObject, "CastCardTarget");
            });

            GameObject go = SceneKit.Child(parent, "TutorialController");
            DrawnByTheCamera(go.AddComponent<Canvas>());
            go.AddComponent<GraphicRaycaster>();
            TutorialController tutorial = SceneKit.Add<TutorialController>(go);
            tutorial.TopDialog.anchoredPosition = new Vector2(0f, 440f);
            tutorial.BottomDialog.anchoredPosition = new Vector2(0f, -440f);

            if (tutorialPopup == null)
            {
                tutorialPopup = SceneKit.Add<LerpToggleCanvasGroup>(EngineLoop.CreatePrefab("TutorialPopup", typeof(RectTransform), typeof(CanvasGroup)));
                SceneKit.Child(tutorialPopup.gameObject, "Text").AddComponent<Text>();
                SceneKit.Add<ProxyButton>(SceneKit.Child(tutorialPopup.gameObject, "OK")).Text = "OK";
            }
            if (tutorialHint == null)
            {
                tutorialHint = SceneKit.Add<LerpToggleCanvasGroup>(EngineLoop.CreatePrefab("TutorialInfoHint", typeof(RectTransform), typeof(CanvasGroup), typeof(TutorialInfoBox)));
                GameObject layout = SceneKit.Child(tutorialHint.gameObject, "Layout");
                SceneKit.Child(layout, "Text").AddComponent<Text>();
                foreach (string arrow in new[] { "ArrowUp", "ArrowDown", "ArrowLeft", "ArrowRight" })
                    SceneKit.Child(layout, arrow).AddComponent<Image>();
                foreach (Graphic graphic in tutorialHint.GetComponentsInChildren<Graphic>(true))
                    graphic.raycastTarget = false;
            }
            tutorial.TutorialPopupPrefab = tutorialPopup;
            tutorial.TutorialInfoHintPrefab = tutorialHint;
            return tutorial;
        }

        /// <summary>
        /// A canvas drawn by the main camera where Unity places such a canvas: its plane distance (10 unless given,
        /// in front of the board) in front of the camera, facing it, as large as the screen; scaled with the screen's size as
        /// the scene's canvas scaler does, a canvas unit a pixel of a 1080-pixel-high screen.
        /// </summary>
        private static void DrawnByTheCamera(Canvas canvas, float planeDistance = 10f)
        {
            Transform camera = Camera.main.transform;
            canvas.renderMode = RenderMode.ScreenSpaceCamera;
            canvas.worldCamera = Camera.main;
            canvas.planeDistance = planeDistance;
            canvas.transform.SetPositionAndRotation(camera.position + camera.forward * canvas.planeDistance, camera.rotation);
            canvas.transform.localScale = Vector3.one * PixelSize(Camera.main, canvas.planeDistance) * ScreenScale;
            ((RectTransform)canvas.transform).sizeDelta = new Vector2(Screen.width, Screen.height) / ScreenScale;
        }

        /// <summary>How much the scenes' canvas scalers scale their canvases: the screen's height to the 1080 pixels the scenes are laid out for.</summary>
        private static float ScreenScale => Screen.height / 1080f;

        /// <summary>The screen's middle, in pixels, where a part that lies there is placed on its overlay canvas.</summary>
        internal static Vector3 ScreenMiddle => new Vector3(Screen.width / 2f, Screen.height / 2f, 0f);

        /// <summary>How high a pixel of the screen is at the distance in front of the camera, in world units.</summary>
        private static float PixelSize(Camera camera, float distance)
        {
            return 2f * distance * Mathf.Tan(camera.fieldOfView / 2f * Mathf.Deg2Rad) / Screen.height;
        }

        /// <summary>The character dialog's animator controller: Show turned off plays its Hide clip.</summary>
        public class HideOnShowOff : MonoBehaviour
        {
            private static readonly int show = Animator.StringToHash("Show");
            private bool hiding;

            private void OnEnable()
            {
                hiding = false;
            }

            private void Update()
            {
                Animator animator = GetComponent<Animator>();
                if (!hiding && !animator.GetBool(show))
                {
                    hiding = true;
                    animator.Play("Hide");
                }
            }
        }

        /// <summary>A row object under parent holding the given parts.</summary>
        private static void InRow(GameObject parent, string name, params Component[] parts)
        {
            GameObject row = SceneKit.Child(parent, name);
            foreach (Component part in parts)
                if (part != null)
                    part.transform.SetParent(row.transform, false);
        }

        /// <summary>A card's rules text shrinks to fit its box, as a card prefab's text does.</summary>
        internal static void FitsItsBox(TextMeshPro text)
        {
            if (text != null)
            {
                text.enableAutoSizing = true;
                text.fontSizeMin = 10f;
            }
        }

        /// <summary>A board object the targeting finds: its TargetableObject and the collider the pointer hits.</summary>
        private static void Targetable(GameObject go)
        {
            if (go.GetComponent<TargetableObject>() == null)
                SceneKit.Add<TargetableObject>(go);
            if (go.GetComponent<BoxCollider>() == null)
                go.AddComponent<BoxCollider>();
        }
    }
}
