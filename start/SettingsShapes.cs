// The start's shapes for the options, guide, credits, tips, ranked, tutorial and social screens: the children, sibling components and prefabs their saved scenes give.
using System.Collections.Generic;
using BrisaTec.Util;
using UnityEngine;
using UnityEngine.UI;

namespace BrisaTec.Ccg.Start
{
    public static class SettingsShapes
    {
        /// <summary>The local profiles the network page's dropdown lists.</summary>
        public static readonly string[] Profiles = { "Player1", "Player2", "Player3", "Player4" };

        public static void Register()
        {
            // The options panel holds its pages: game, graphics, audio, streaming and network, each
            // with its labelled tab in a toggle group; the pages other than the game page are saved
            // hidden until their tab is picked. The streaming page's Link button carries its label.
            SceneKit.Shape<OptionsPanel>(options =>
            {
                GameObject tabs = SceneKit.Child(options.gameObject, "Tabs");
                ToggleGroup group = tabs.AddComponent<ToggleGroup>();
                OptionsTab.Add<OptionsGamePanel>(options, group, "Game");
                OptionsTab.Add<OptionsGraphicsPanel>(options, group, "Graphics");
                OptionsTab.Add<OptionsAudioPanel>(options, group, "Audio");
                OptionsTab.Add<OptionsStreamingPanel>(options, group, "Streaming").LinkAccountButton.Text = "Options_StreamingLink";
                OptionsTab.Add<OptionsNetworkPanel>(options, group, "Network");
            });
            // The locale names are shown as they come (looked up in en-US by the code).
            SceneKit.Shape<OptionsGamePanel>(game => game.LocaleDropdown.LocalizeText = false);
            SceneKit.Shape<LoginLocalePanel>(login => login.LocaleDropdownProxy.LocalizeText = false);
            // Resolutions are formatted by the code; the cursor modes list in MouseCursorMode's order.
            SceneKit.Shape<OptionsGraphicsPanel>(graphics =>
            {
                graphics.ResolutionDropdown.LocalizeText = false;
                graphics.CursorDropdown._Options = new List<Dropdown.OptionData>
                {
                    new Dropdown.OptionData("Settings_CursorGame"), new Dropdown.OptionData("Settings_CursorSystem"),
                };
            });
            // One row per audio channel: its labelled slider and its mute toggle.
            SceneKit.Shape<OptionsAudioPanel>(audio =>
            {
                for (SettingsController.EAudio channel = 0; channel < SettingsController.EAudio.Count; channel++)
                {
                    GameObject row = SceneKit.Child(audio.gameObject, channel.ToString());
                    OptionsAudioPanel.AudioSetting setting = new OptionsAudioPanel.AudioSetting();
                    setting.AudioEnum = channel;
                    setting.SliderObject = SceneKit.Child(row, "Slider");
                    SceneKit.Child(setting.SliderObject, "Slider").AddComponent<Slider>();
                    SceneKit.Child(setting.SliderObject, "Label").AddComponent<Text>();
                    setting.Toggle = SceneKit.Add<ProxyToggle>(SceneKit.Child(row, "Mute"));
                    audio.Settings.Add(setting);
                }
            });
            // The stand-alone profiles the network page offers: the start's four and each other local profile saved.
            SceneKit.Shape<OptionsNetworkPanel>(network => network.StandAloneProfileDropdown.gameObject.AddComponent<LocalProfiles>());
            // The escape menu's Options, Missions (the quick launch's label for the daily missions it opens), Guide and
            // Resume buttons carry their labels (the code sets the others'). The menu (the board's and the main menu's) lies at
            // the screen's middle with its buttons in a column; they and its match id lie in its faded group, which takes the
            // pointer no more while a submenu shows over it.
            SceneKit.Shape<EscapeMenu>(menu =>
            {
                menu.transform.localPosition = BoardShapes.ScreenMiddle;
                OnlineShapes.Column(new Vector3(0f, 275f), 110f, menu.Resume, menu.Options, menu.Missions, menu.Guide, menu.Concede, menu.Suspend);
                foreach (Component part in new Component[] { menu.MatchId, menu.Resume, menu.Options, menu.Missions, menu.Guide, menu.Concede, menu.Suspend })
                    part.transform.SetParent(menu.LerpToggleCanvasGroup.transform, false);
                menu.Options.Text = "Menu_Options";
                menu.Missions.Text = "QuickLaunch_DailyMissionsButton";
                menu.Guide.Text = "Menu_Guide";
                menu.Resume.Text = "Menu_Resume";
            });
            // The ClientController's prefab holds the quality settings (applied at the start) and the Twitch overlay.
            SceneKit.Shape<ClientController>(client =>
            {
                SceneKit.Add<QualitySettingsManager>(SceneKit.Child(client.gameObject, "QualitySettingsManager"));
                SceneKit.Add<TwitchOverlayController>(SceneKit.Child(client.gameObject, "TwitchOverlayController"));
            });
            // The guide: tab toggles (with their label) in a toggle group; the glossary's scroll
            // view holds two columns, the rules' scroll view its entries; the guide and its pages fade (the guide's hide
            // fade, at its end, closes it); its Close lies below its pages.
            SceneKit.Shape<GuidePanel>(guide =>
            {
                guide.TabContainer.gameObject.AddComponent<ToggleGroup>();
                GameObject tab = EngineLoop.CreatePrefab("GuideTab", typeof(RectTransform));
                guide.TabPrefab = tab.AddComponent<Toggle>();
                SceneKit.Child(tab, "Label").AddComponent<TMPro.TextMeshProUGUI>();
                ScrollRect glossary = SceneKit.Add<ScrollRect>(SceneKit.Child(guide.Glossary.gameObject, "Scroll"));
                for (int column = 0; column < 2; column++)
                    SceneKit.Child(glossary.content.gameObject, "Column" + column).AddComponent<VerticalLayoutGroup>();
                SceneKit.Add<ScrollRect>(SceneKit.Child(guide.Rules.gameObject, "Scroll"));
                foreach (XPanel page in new[] { guide, guide.Glossary, guide.Rules, guide.Factions, guide.CardGuide })
                    page.gameObject.AddComponent<XPanelFade>();
                guide.CloseButton.transform.localPosition = new Vector3(0f, -440f, 0f);
            });
            // The main menu renders cards to textures (the guide's example card) through its imposter
            // renderer and, like the board, holds the overlay camera the rewards screen opens in;
            // its profile's portrait and deck tiles and its message box's button show the names and the
            // translated text they are given as they are, and the profile holds the social pop-up.
            // The login panels' Login and Quit buttons and the terms dialog's buttons carry their labels. The escape menu is a
            // canvas of its own whose raycaster finds its buttons under the pointer.
            SceneKit.Shape<MainMenu2>(menu =>
            {
                menu.EscapeMenu.gameObject.AddComponent<Canvas>();
                menu.EscapeMenu.gameObject.AddComponent<GraphicRaycaster>();
                menu.PlayerProfile.PortraitButton.LocalizeText = menu.PlayerProfile.DeckButton.LocalizeText = menu.MessageBox.Button0.LocalizeText = false;
                menu.LoginPanel.LoginButton.Text = menu.LoginKnownUser.LoginButton.Text = menu.LoginOrContinueAsGuestPanel.LoginButton.Text = "MainMenu_Login";
                menu.LoginPanel.QuitButton.Text = "Menu_Quit";
                TermsOfServicePrivacyPolicyDialog terms = menu.TermsOfServicePrivacyPolicyDialog;
                terms.TermsOfService.Text = "TermsOfService";
                terms.PrivacyPolicy.Text = "PrivacyPolicy";
                terms.BackButton.Text = "BACK";
                terms.AgreeButton.Text = "Agree";
                SceneKit.Add<SocialNotification>(SceneKit.Child(menu.PlayerProfile.gameObject, "SocialNotification"));
                SceneKit.Add<ImposterRenderer>(SceneKit.Child(menu.gameObject, "ImposterRenderer"));
                if (menu.GetComponentInChildren<OverlayCamera>(true) == null)
                    BoardShapes.Overlay(menu.gameObject);
            });
            // The credits fade their pages through the panel's XPanelFade (which keeps it active between pages) and show up to three names a page.
            SceneKit.Shape<Credits>(credits =>
            {
                if (credits.GetComponent<XPanelFade>() == null)
                    credits.gameObject.AddComponent<XPanelFade>().DisableOnFadeOut = false;
                credits.Names = new Text[3];
                for (int i = 0; i < credits.Names.Length; i++)
                    credits.Names[i] = SceneKit.Child(credits.gameObject, "Name" + i).AddComponent<Text>();
            });
            // The tutorial lessons: one carousel of previews per lesson, one completion mark per
            // lesson (hidden until passed), the Play button (its saved click starts the next lesson) and
            // the Back button (its saved click returns to the main menu).
            SceneKit.Shape<TutorialMenuController>(menu =>
            {
                menu.CarouselSeconds = 3f;
                for (TutorialLevel lesson = TutorialLevel.Attack; lesson <= TutorialLevel.CombinationBattle; lesson++)
                {
                    GameObject carousel = SceneKit.Child(menu.gameObject, "Lesson" + (int)lesson);
                    for (int i = 0; i < 2; i++)
                        SceneKit.Add<LerpToggle>(SceneKit.Child(carousel, "Preview" + i));
                    menu.LessonCarousels.Add(carousel);
                    GameObject mark = SceneKit.Child(menu.gameObject, "Passed" + (int)lesson);
                    mark.SetActive(false);
                    menu.CompletionMarks.Add(mark);
                }
                SceneKit.Add<XButton>(SceneKit.Child(menu.gameObject, "Play")).SetClickAction(menu.OnPlayClicked);
                SceneKit.Add<XButton>(SceneKit.Child(menu.gameObject, "Back")).SetClickAction(menu.OnBackClicked);
            });
            // The social panels (the community panel and the find-player dialog: see SocialShapes): each of the organizer's slot
            // containers holds a player slot, those of slots 3 and 4 inside its 2v2 container, saved hidden (its tabs show and hide it).
            // The organizer's button shows the text the code gives.
            // A social pop-up fades in and out, staying active (its Update registers it and times its entries).
            SceneKit.Shape<SocialNotification>(popup => popup.gameObject.AddComponent<XPanelFade>().DisableOnFadeOut = false);
            SceneKit.Shape<TournamentOrganizerPanel>(panel =>
            {
                panel.ButtonA.LocalizeText = false;
                foreach (GameObject container in new[] { panel.CommentatorSlotContainer, panel.PlayerSlotContainer0, panel.PlayerSlotContainer1, panel.PlayerSlotContainer2, panel.PlayerSlotContainer3 })
                    SceneKit.Add<TourneyPlayerSlot>(SceneKit.Child(container, "Slot"));
                panel.PlayerSlotContainer2.transform.SetParent(panel.PlayerSlot2v2Container, false);
                panel.PlayerSlotContainer3.transform.SetParent(panel.PlayerSlot2v2Container, false);
                panel.PlayerSlot2v2Container.gameObject.SetActive(false);
            });
            // The quick-launch panel docks into the dock beside it; its Go button carries its label.
            SceneKit.Shape<QuickLaunchPanel>(panel =>
            {
                panel.GoButton.Text = "QuickLaunch_GoButton";
                // It lies, centred and docked alike, at the screen's lower right, its Go button under its labels.
                panel.transform.localPosition = panel.DockTarget.transform.localPosition = new Vector3(1650f, 300f, 0f);
                panel.GoButton.transform.localPosition = new Vector3(0f, -110f, 0f);
                if (panel.DockTarget != null && panel.transform.parent != null)
                    panel.DockTarget.transform.SetParent(panel.transform.parent, false);
            });
        }

        /// <summary>
        /// An options tab (its saved value-changed event): picked, it shows its page as the page's
        /// Show expects; another tab picked, it hides it. The panel opens on its game page, so
        /// each time it opens that page's tab is picked again and the other pages are hidden.
        /// </summary>
        public class OptionsTab : MonoBehaviour
        {
            public Toggle Tab;
            public XPanel Page;

            /// <summary>The page named name under the panel, its tab (labelled Options_Tab + name) in the group.</summary>
            public static T Add<T>(OptionsPanel options, ToggleGroup group, string name) where T : XPanel
            {
                T page = SceneKit.Add<T>(SceneKit.Child(options.gameObject, name));
                page.gameObject.SetActive(page is OptionsGamePanel);
                XToggle toggle = SceneKit.Add<XToggle>(SceneKit.Child(group.gameObject, name + "Tab"));
                OptionsTab tab = toggle.gameObject.AddComponent<OptionsTab>();
                tab.Tab = toggle;
                tab.Tab.group = group;
                tab.Tab.isOn = page is OptionsGamePanel;
                GameObject label = SceneKit.Child(tab.gameObject, "Label");
                label.AddComponent<TMPro.TextMeshProUGUI>().text = "Options_Tab" + name;
                label.AddComponent<LocalizeText>();
                tab.Page = page;
                return page;
            }

            private void Awake()
            {
                Tab.onValueChanged.AddListener(on =>
                {
                    if (on)
                        Page.Show();
                    else
                        Page.Hide(true);
                });
            }

            private void OnEnable()
            {
                if (!(Page is OptionsGamePanel) || Tab.isOn)
                    return;
                foreach (OptionsTab tab in transform.parent.GetComponentsInChildren<OptionsTab>(true))
                {
                    tab.Tab.SetIsOnWithoutNotify(tab == this);
                    if (tab != this)
                        tab.Page.Hide(true);
                }
            }
        }

        /// <summary>
        /// Lists in the profile dropdown, each time it shows, the start's profiles and every other
        /// local profile with a save: the last player (renamed, say) and the PlayerSlots names.
        /// </summary>
        public class LocalProfiles : MonoBehaviour
        {
            private void OnEnable()
            {
                List<string> names = new List<string>(Profiles);
                List<string> saved = new List<string>(PlayerPrefs.GetString(Globals.PlayerSlotsKey).Split(','));
                saved.Insert(0, PlayerSaveData.PlayerPrefsName);
                foreach (string slot in saved)
                    if (!names.Contains(slot.Trim()) && PlayerPrefs.HasKey(PlayerSaveData.getSaveKey(slot.Trim())))
                        names.Add(slot.Trim());
                GetComponent<Dropdown>().options = names.ConvertAll(name => new Dropdown.OptionData(name));
            }
        }
    }
}
