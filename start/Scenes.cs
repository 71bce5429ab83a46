// The start's scenes: one builder per scene name the code loads, creating the scene's root objects with the components and references their code reads.
using System.Collections.Generic;
using System.Linq;
using BrisaTec.Util;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace BrisaTec.Ccg.Start
{
    public static class Scenes
    {
        /// <summary>The scene InitialLoadController loads additively after the download; it holds the global objects.</summary>
        public const string PostDownloadInitialLoad = "PostDownloadInitialLoad";

        public static readonly string[] Names =
        {
            Globals.InitialLoadSceneName,
            PostDownloadInitialLoad,
            Globals.MainMenu2SceneName,
            Globals.CombatSceneName,
            "DeckEditor",
            "CardCollection",
            Globals.DraftSceneName,
            "PackOpening",
            "TutorialMenu",
        };

        public static void RegisterAll()
        {
            EngineLoop.RegisterScene(Globals.InitialLoadSceneName, InitialLoad);
            EngineLoop.RegisterScene(PostDownloadInitialLoad, PostDownload);
            EngineLoop.RegisterScene(Globals.MainMenu2SceneName, MainMenu);
            EngineLoop.RegisterScene(Globals.CombatSceneName, Combat);
            EngineLoop.RegisterScene("DeckEditor", s => Menu(s, typeof(DeckEditorUi)));
            EngineLoop.RegisterScene("CardCollection", s => Menu(s, typeof(CardCollectionUi)));
            EngineLoop.RegisterScene(Globals.DraftSceneName, s => Menu(s, typeof(Draft)));
            EngineLoop.RegisterScene("PackOpening", s => Menu(s, typeof(PackOpeningController)));
            EngineLoop.RegisterScene("TutorialMenu", TutorialMenu);
            RegisterShapes();
            MenuShapes.Register();
            BoardShapes.Register();
            SettingsShapes.Register();
            PlayShapes.Register();
            OnlineShapes.Register();
            DraftShapes.Register();
            SocialShapes.Register();
        }

        /// <summary>
        /// What the saved scenes and prefabs give components beyond their fields: the children and
        /// sibling components their code finds by name or type.
        /// </summary>
        private static void RegisterShapes()
        {
            // Unity's input field: a placeholder and a text label as children.
            SceneKit.Shape<InputField>(field =>
            {
                if (field.placeholder == null)
                    field.placeholder = SceneKit.Child(field.gameObject, "Placeholder").AddComponent<Text>();
                if (field.textComponent == null)
                    field.textComponent = SceneKit.Child(field.gameObject, "Text").AddComponent<Text>();
            });
            // An input field saved with no placeholder text shows none (the empty text is not looked up).
            SceneKit.Shape<ProxyInputField>(field =>
            {
                if (string.IsNullOrEmpty(field.PlaceholderText))
                    field.LocalizePlaceholder = false;
            });
            // An XPanel's alpha and interactivity live in its CanvasGroup.
            SceneKit.Shape<XPanel>(panel =>
            {
                if (panel.GetComponent<CanvasGroup>() == null)
                    panel.gameObject.AddComponent<CanvasGroup>();
            });
            // The game's buttons carry an Animator for their state flags (the main menu's Active).
            SceneKit.Shape<XButton>(button =>
            {
                if (button.GetComponent<Animator>() == null)
                    button.gameObject.AddComponent<Animator>();
            });
            // A proxy button's template holds the text its label shows in.
            SceneKit.Shape<ProxyButton>(proxy =>
            {
                if (proxy.Prefab != null && proxy.Prefab.GetComponentInChildren<Text>(true) == null)
                    SceneKit.Child(proxy.Prefab, "Text").AddComponent<Text>();
            });
            // The sign-up form's birthday month: none, then the twelve months (its saved options).
            SceneKit.Shape<RegisterInGamePanel>(form =>
            {
                if (form.BirthdayMonthDropdown != null)
                    form.BirthdayMonthDropdown.Options = new[] { "" }.Concat(System.Globalization.CultureInfo.InvariantCulture.DateTimeFormat.MonthNames.Take(12))
                        .Select(month => new Dropdown.OptionData(month)).ToList();
                // Its parts in two columns at its middle (clear of its texts there), the birthday's among them.
                OnlineShapes.Column(new Vector3(-100f, 275f), 110f, form.EmailInputField, form.PlayerNameInputField, form.PasswordInputField, form.PasswordConfirmInputField, form.BirthdayDayInputField, form.BirthdayMonthDropdown);
                OnlineShapes.Column(new Vector3(100f, 275f), 110f, form.BirthdayYearInputField, form.TermsOfServicePrivacyPolicyToggle, form.IsSignedUpForEmailMarketing, form.TermsOfServiceButton, form.PrivacyPolicyButton, form.RegisterButton);
            });
            // A buffet's item prefab holds one main-menu tile (AddItem finds its MainMenuProxyButton),
            // which shows the label its code translates as it is.
            // The play menu's tiles stack from its top in the vertical layout, its title and text beside them.
            // The collection menu's likewise.
            SceneKit.Shape<PlayBuffetPanel>(panel => Buffet(panel, panel.InfoTitle, panel.InfoText));
            SceneKit.Shape<CollectionBuffetPanel>(panel => Buffet(panel, panel.InfoTitle, panel.InfoText));
            // A main-menu tile: the button's animator (Active, EnableCue, Locked) and the art and
            // borders under "Anchor".
            SceneKit.TemplateShape<MainMenuProxyButton>(template =>
            {
                if (template.GetComponent<Animator>() == null)
                    template.AddComponent<Animator>();
                GameObject anchor = SceneKit.Child(template, "Anchor");
                foreach (string art in new[] { "ArtDisabled", "Art", "ArtHighlight" })
                    SceneKit.Child(anchor, art).AddComponent<RawImage>();
                foreach (string border in new[] { "BorderGlow", "BorderGlowHover", "Border", "BorderHighlight", "TagIcon" })
                    SceneKit.Child(anchor, border).AddComponent<Image>();
            });
        }

        /// <summary>A buffet menu's tile prefab; its tiles stack from its top, its title and text beside them.</summary>
        private static void Buffet<T>(MainMenuBuffetPanel<T> panel, Component title, Component text) where T : MainMenuBuffetPanel<T>
        {
            panel.ItemPrefab = BuffetItem();
            panel.ItemContainer.gameObject.AddComponent<VerticalLayoutGroup>().spacing = 5f;
            panel.ItemContainer.gameObject.AddComponent<VerticalLayoutPass>();
            panel.ItemContainer.localPosition = new Vector3(0f, 470f, 0f);
            title.transform.localPosition = new Vector3(400f, 100f, 0f);
            text.transform.localPosition = new Vector3(400f, -20f, 0f);
        }

        /// <summary>
        /// The splash: InitialLoadController with its logo, loading text, progress bar and error
        /// dialog (hidden); the scene names it loads next; AudioData beside its MusicController (the
        /// bundled AudioData prefab is a blank placeholder, so the object it would hold is here).
        /// </summary>
        private static void InitialLoad(Scene scene)
        {
            SceneKit.BeginScene();
            SceneKit.MainCamera();
            SceneKit.EventSystem();

            GameObject audio = new GameObject("AudioData");
            SceneKit.Add<MusicController>(audio);
            SceneKit.Add<AudioData>(audio);

            GameObject canvas = SceneKit.Canvas("InitialLoadCanvas");
            InitialLoadController controller = SceneKit.Add<InitialLoadController>(canvas);
            controller.NextScene = Globals.MainMenu2SceneName;
            controller.PostDownloadInitialLoad = PostDownloadInitialLoad;
            controller.SplashImages = new Texture2D[] { new Texture2D(4, 4) };
            if (controller.ErrorDialog != null)
            {
                DialogButtons(controller.ErrorDialog);
                controller.ErrorDialog.gameObject.SetActive(false);
            }
            XDebug.Log("Start: built scene {0}", scene.name);
        }

        /// <summary>A GameDialog's two buttons, as its prefab holds them under the dialog, showing the translated texts they are given.</summary>
        private static void DialogButtons(GameDialog dialog)
        {
            dialog.Buttons = Enumerable.Range(0, 2).Select(i => SceneKit.Add<ProxyButton>(SceneKit.Child(dialog.gameObject, "Button" + i))).ToArray();
            // It lies at the screen's middle, its buttons in a row under its text, on a canvas of its own over the scene's
            // whose raycaster finds them under the pointer.
            dialog.transform.localPosition = BoardShapes.ScreenMiddle;
            MenuShapes.Row(-150f, 240f, dialog.Buttons);
            dialog.gameObject.AddComponent<Canvas>().sortingOrder = 100;
            dialog.gameObject.AddComponent<GraphicRaycaster>();
            foreach (ProxyButton button in dialog.Buttons)
                button.LocalizeText = false;
        }

        /// <summary>
        /// The global objects, kept across scenes (GlobalSingleton.Awake): the ClientController
        /// (its Awake runs Init; its shape adds the Twitch overlay) with its PaymentHandler child, and the GameDatabase holding the
        /// prefabs; its OptionsPanel prefab carries the network options page. The message box (GameDialog) with its text and two buttons is kept too.
        /// </summary>
        private static void PostDownload(Scene scene)
        {
            SceneKit.BeginScene();

            GameObject client = new GameObject("ClientController");
            SceneKit.Add<PaymentHandler>(SceneKit.Child(client, "PaymentHandler"));
            SceneKit.Add<ClientController>(client);

            GameDatabase database = SceneKit.Root<GameDatabase>("GameDatabase");
            OptionsPanel options = database.prefabs != null ? database.prefabs.OptionsPanel : null;
            if (options != null && options.GetComponentInChildren<OptionsNetworkPanel>(true) == null)
                SceneKit.Add<OptionsNetworkPanel>(SceneKit.Child(options.gameObject, "Network"));

            // The message box GameDialog.Show finds among the objects kept across scenes, saved hidden.
            GameDialog dialog = SceneKit.Root<GameDialog>("GameDialog");
            DialogButtons(dialog);
            Object.DontDestroyOnLoad(dialog.gameObject);
            dialog.gameObject.SetActive(false);
            XDebug.Log("Start: built scene {0}", scene.name);
        }

        /// <summary>The main menu: MainMenu2 with its panels, the TopBar, the tooltip manager and the scene fade overlay.</summary>
        private static void MainMenu(Scene scene)
        {
            SceneKit.BeginScene();
            SceneKit.MainCamera();
            SceneKit.EventSystem();
            GameObject canvas = SceneKit.Canvas("MainMenuCanvas");
            canvas.AddComponent<GraphicRaycaster>();
            canvas.AddComponent<ScaledToTheScreen>();
            SceneKit.Add<FullScreenOverlay>(SceneKit.Child(canvas, "FullScreenOverlay"));
            SceneKit.Add<TopBar>(SceneKit.Child(canvas, "TopBar"));
            // The rewards screen of a claim opens on the overlay camera's canvas.
            BoardShapes.Overlay(canvas);
            MainMenu2 menu = SceneKit.Add<MainMenu2>(canvas);
            // The panels it loads lie at the screen's middle; its own buttons in a column at its left edge, the TopBar along its top.
            foreach (Transform parent in new[] { menu.LoadInPanelParent, menu.WelcomeLoadInPanelParent, menu.BandLoadInPanelParent })
                parent.localPosition = BoardShapes.ScreenMiddle;
            // The band's cards (the paths and powers) show their tooltips through the scene's tooltip manager.
            MenuShapes.TooltipManager(menu.BandLoadInPanelParent);
            OnlineShapes.Login(menu);
            // Beside the main menu's buttons, the lessons button: its saved click loads the tutorial lessons menu.
            GameObject lessons = SceneKit.Child(menu.PlayerProfile.gameObject, "Lessons");
            lessons.transform.localPosition = new Vector3(150f, 130f, 0f);
            lessons.AddComponent<Image>();
            MenuShapes.SavedClick.Add(lessons.AddComponent<Button>(), typeof(TutorialMenuController), "LoadSceneAsync");
            // The escape menu is saved closed; Escape (or the TopBar's settings button) opens it.
            if (menu.EscapeMenu != null)
                menu.EscapeMenu.gameObject.SetActive(false);
            // So is the terms dialog: its Start reads the site config, fetched before it first shows.
            if (menu.TermsOfServicePrivacyPolicyDialog != null)
                menu.TermsOfServicePrivacyPolicyDialog.gameObject.SetActive(false);
            XDebug.Log("Start: built scene {0}", scene.name);
        }

        /// <summary>A menu scene: its controller, the TopBar and the fade overlay.</summary>
        private static void Menu(Scene scene, System.Type controller)
        {
            SceneKit.BeginScene();
            SceneKit.MainCamera();
            SceneKit.EventSystem();
            GameObject canvas = SceneKit.Canvas(scene.name + "Canvas");
            canvas.AddComponent<GraphicRaycaster>();
            SceneKit.Add<FullScreenOverlay>(SceneKit.Child(canvas, "FullScreenOverlay"));
            SceneKit.Add<TopBar>(SceneKit.Child(canvas, "TopBar"));
            SceneKit.Add(SceneKit.Child(canvas, controller.Name), controller);
            XDebug.Log("Start: built scene {0}", scene.name);
        }

        /// <summary>
        /// How far in front of the combat scene's camera (at the origin, facing +z) the board lies: beyond the card
        /// wheel and the card tooltips' plane, 10 in front of it; at this depth the screen
        /// spans 30.8 by 17.3 units, a unit 62 pixels high on a 1080-pixel screen.
        /// </summary>
        private const float BoardDepth = 15f;

        /// <summary>Where a zoomed card lies: 6 in front of the camera, at the screen's middle, half the screen's height.</summary>
        private static readonly Vector3 ZoomedCard = new Vector3(0f, 0f, 6f);

        /// <summary>
        /// The board: the scene singletons the combat code reaches through Instance (targeting,
        /// visual history, world plane, tooltips, imposters, tutorial), then GameController.
        /// </summary>
        private static void Combat(Scene scene)
        {
            SceneKit.BeginScene();
            SceneKit.MainCamera();
            SceneKit.EventSystem();
            GameObject canvas = SceneKit.Canvas("CombatCanvas");
            canvas.AddComponent<GraphicRaycaster>();
            BoardShapes.FullScreen(canvas);
            SceneKit.Add<WorldPlane>(SceneKit.Child(canvas, "WorldPlane"));
            SceneKit.Add<TargetingController>(SceneKit.Child(canvas, "TargetingController"));
            // The history strip sits in the screen's safe area, which bounds its tiles and tooltips.
            GameObject safeArea = SceneKit.Child(canvas, "SafeArea");
            SceneKit.Add<SafeAreaFitter>(safeArea);
            SceneKit.Add<VisualHistory>(SceneKit.Child(safeArea, "VisualHistory"));
            MenuShapes.TooltipManager(SceneKit.Add<CardTooltipController>(SceneKit.Child(canvas, "CardTooltipController")));
            // Its cameras stand with the scene's camera (its canvases 10 in front of them): what the above-overlay camera
            // draws (a zoomed card, the card wheel's cards) lies where the main camera's ray finds it.
            canvas.GetComponentInChildren<UITooltipManager>().transform.position = new Vector3(0f, 0f, 10f);
            SceneKit.Add<TooltipTarget>(SceneKit.Child(canvas, "TooltipTarget"));
            // Where a card zoomed as a hint (the tutorial's zoom on a summoned creature) shows with its tips, as a card
            // zoomed onto the board's zoom target does: ZoomedCard in front of the camera.
            ZoomHint zoomHint = SceneKit.Add<ZoomHint>(SceneKit.Child(canvas, "ZoomHint"));
            zoomHint.CardParent.position = ZoomedCard;
            foreach (LerpToggleBase tip in zoomHint.GetComponentsInChildren<LerpToggleBase>(true))
                tip.gameObject.AddComponent<CanvasGroup>();
            SceneKit.Add<ImposterRenderer>(SceneKit.Child(canvas, "ImposterRenderer"));
            BoardShapes.Tutorial(canvas);
            BoardShapes.Overlay(canvas);
            BoardShapes.EscapeMenu(canvas);
            GameObject board = SceneKit.Child(canvas, "GameController");
            List<Player> players = new List<Player>();
            List<Team> teams = new List<Team>();
            // Four seats (a 2v2 game's); a game of two puts the others away. The game gives the user's seat the
            // first place, an enemy's the second and, in a 2v2, his partner's the third.
            for (int i = 0; i < 4; i++)
            {
                players.Add(SceneKit.Add<Player>(SceneKit.Child(board, "Player" + i)));
                // Each seat's parts the pointer reaches have places of their own on its side of the board (the first
                // and third places below the lanes, the others above; the third and fourth further out beside the
                // first and second): the portrait left of the lanes with the power and path beyond it, the library
                // and graveyard right of them with the End Turn button at the screen's edge and the mana bubble and
                // bar beyond them, the hand beyond the lanes and the artifact slots (with their colliders) left of it.
                float side = i % 2 == 0 ? -1f : 1f, outer = i < 2 ? 0f : 1f;
                players[i].portrait.transform.localPosition = new Vector3(-9f - 2.5f * outer, 2f * side, BoardDepth);
                players[i].library.transform.localPosition = new Vector3(9f + 2.5f * outer, 2.75f * side, BoardDepth);
                players[i].graveyard.transform.localPosition = new Vector3(9f + 2.5f * outer, 1.25f * side, BoardDepth);
                players[i].hand.transform.localPosition = new Vector3(9f * outer, (5f + 1.5f * outer) * side, BoardDepth);
                players[i].power.transform.localPosition = new Vector3(-7.5f - 3.5f * outer, 3.5f * side, BoardDepth);
                players[i].path.transform.localPosition = new Vector3(-9f - 3.5f * outer, 3.5f * side, BoardDepth);
                players[i].endTurnButton.transform.localPosition = new Vector3(13.6f, (1f + 1.5f * outer) * side, BoardDepth);
                players[i].manaBubble.transform.localPosition = new Vector3(6.5f + 4.5f * outer, 4f * side, BoardDepth);
                players[i].manaBar.transform.localPosition = new Vector3(8.5f + 4.5f * outer, 4f * side, BoardDepth);
                players[i].playerModifierSlots = new PlayerModifierSlot[Globals.MaxPlayerModifiers];
                for (int s = 0; s < Globals.MaxPlayerModifiers; s++)
                {
                    players[i].playerModifierSlots[s] = SceneKit.Add<PlayerModifierSlot>(SceneKit.Child(players[i].gameObject, "PlayerModifierSlot" + s));
                    players[i].playerModifierSlots[s].transform.localPosition = new Vector3(-7f - 1.2f * s, (5f + 1.5f * outer) * side, BoardDepth);
                    players[i].playerModifierSlots[s].gameObject.AddComponent<BoxCollider>();
                }
            }
            for (int i = 0; i < 2; i++)
                teams.Add(Team(board, i));
            GameController game = SceneKit.Add<GameController>(board);
            game.zoomTarget.MainTarget.position = ZoomedCard;
            // The board's own seats, not the player references the kit made for other components.
            game.players = players;
            game.teams = teams;
            XDebug.Log("Start: built scene {0}", scene.name);
        }

        /// <summary>A side of the board: its 1v1 and 2v2 rows of lanes, each lane with its creature lines.</summary>
        private static Team Team(GameObject board, int index)
        {
            Team team = SceneKit.Add<Team>(SceneKit.Child(board, "Team" + index));
            // Each side's row, and each lane in it, has its own place on the board (where the tutorial's helpers point).
            team.transform.localPosition = new Vector3(0, index == 0 ? -2 : 2, BoardDepth);
            LaneRow(team.lanesZone1v1, Globals.NumLanes, index == 0 ? 1f : -1f);
            LaneRow(team.lanesZone2v2, Globals.NumLanes2v2, index == 0 ? 1f : -1f);
            return team;
        }

        /// <summary>A row of lanes, each a unit wide and two long with its collider, its creature standing in its half toward the board's middle (inward), clear of the lane's own place.</summary>
        private static void LaneRow(GameObject zone, int count, float inward)
        {
            Lanes lanes = SceneKit.Add<Lanes>(SceneKit.Child(zone, "Lanes"));
            for (int l = 0; l < count; l++)
            {
                Lane lane = SceneKit.Add<Lane>(SceneKit.Child(lanes.gameObject, "Lane" + l));
                lane.transform.localPosition = new Vector3(l - count / 2, 0, 0);
                lane.gameObject.AddComponent<BoxCollider>().size = new Vector3(1f, 2f, 0.1f);
                lane.CreaturePositions = new Transform[] { SceneKit.Child(lane.gameObject, "Front").transform, SceneKit.Child(lane.gameObject, "Back").transform };
                foreach (Transform line in lane.CreaturePositions)
                    line.localPosition = new Vector3(0f, 0.7f * inward, 0f);
                lanes.lanes.Add(lane);
            }
        }

        /// <summary>The tutorial list: TutorialMenuController and the fade overlay.</summary>
        private static void TutorialMenu(Scene scene)
        {
            SceneKit.BeginScene();
            SceneKit.MainCamera();
            SceneKit.EventSystem();
            GameObject canvas = SceneKit.Canvas("TutorialMenuCanvas");
            canvas.AddComponent<GraphicRaycaster>();
            SceneKit.Add<FullScreenOverlay>(SceneKit.Child(canvas, "FullScreenOverlay"));
            TutorialMenuController lessons = SceneKit.Add<TutorialMenuController>(canvas);
            // Its Play and Back buttons lie in a row below the screen's middle.
            lessons.transform.Find("Play").localPosition = new Vector3(810f, 240f, 0f);
            lessons.transform.Find("Back").localPosition = new Vector3(1110f, 240f, 0f);
            XDebug.Log("Start: built scene {0}", scene.name);
        }

        /// <summary>The buffets' item prefab: one main-menu tile that shows its label as given.</summary>
        private static GameObject BuffetItem()
        {
            GameObject item = SceneKit.Prefab(typeof(MainMenuProxyButton), 1);
            item.GetComponent<MainMenuProxyButton>().LocalizeText = false;
            return item;
        }
    }
}
