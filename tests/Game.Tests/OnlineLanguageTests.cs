using BrisaTec.Util;
using UnityEngine;

namespace BrisaTec.Ccg.Tests
{
    /// <summary>
    /// A second language from the start: the stand-in's site config approves it, the options'
    /// language list offers it, and the menus switch to it, online (its table downloaded from the
    /// stand-in with its ETag) and stand-alone (the table in the data).
    /// </summary>
    [Collection("Engine")]
    public class OnlineLanguageTests : OnlineClient
    {
        /// <summary>The TopBar's settings button, the escape menu's Options, the game page's language list: the language picked and its notice (its OK in that language) confirmed.</summary>
        private static void SwitchLanguage(string name)
        {
            Pointer.Click(PlayMenuTests.OnTheScreen(TopBar.Instance.SettingsButton));
            EngineLoop.RunFrame();
            MainMenu2.Instance.EscapeMenu.Options.Instance.Click();
            Assert.True(Engine.RunUntil(() => OptionsPanel.Instance != null && OptionsPanel.Instance.gameObject.activeInHierarchy));
            OptionsGamePanel game = OptionsPanel.Instance.GetComponentInChildren<OptionsGamePanel>(true);
            List<string> offered = game.LocaleDropdown.Instance.options.Select(o => o.text).ToList();
            Assert.Equal(new[] { "English", "Español" }, offered);
            MenuScreenTests.Pick(game.LocaleDropdown.Instance, offered.IndexOf(name));
            Assert.True(Engine.RunUntil(() => GameDialog.CurrentText == "Esta traducción la aporta la comunidad.", 15), "no notice: " + GameDialog.CurrentText);
            // Its OK shows the word the notice gives it, looked up once.
            Assert.Equal("ACEPTAR", UnityEngine.Object.FindObjectOfType<GameDialog>().Buttons[0].Instance.GetComponentInChildren<UnityEngine.UI.Text>().text);
            Assert.True(StandAloneClient.ClickDialog(0));
            OptionsPanel.Instance.CloseButton.Instance.Click();
            EngineLoop.RunFrame();
        }

        /// <summary>The Play menu's title and tiles as they show.</summary>
        private static List<string> PlayMenu()
        {
            PlayMenuTests.ClickWhereItLies(MainMenu2.Instance.PlayerProfile.PlayButton);
            Assert.True(Engine.RunUntil(() => PlayBuffetPanel.IsInstantiated && PlayBuffetPanel.Instance.gameObject.activeInHierarchy));
            EngineLoop.RunFrame();
            var shown = new List<string> { PlayBuffetPanel.Instance.InfoTitle.text };
            shown.AddRange(PlayBuffetPanel.Instance.ItemContainer.GetComponentsInChildren<MainMenuProxyButton>(true).Select(t => t.Text.Split('\n')[0]));
            PlayMenuTests.ClickWhereItLies(MainMenu2.Instance.PlayerProfile.SocialButton);
            return shown;
        }

        [Fact]
        public void TheApprovedSecondLanguageSwitchesTheMenusOnlineAndStandAlone()
        {
            try
            {
                LogIn();
                Assert.Contains("PLAY", PlayMenu());
                SwitchLanguage("Español");
                Assert.Equal("es-ES", Localization.Instance.Locale);
                string meta = File.ReadAllText(Path.Combine(Application.persistentDataPath, "StringTable.es-ES.meta"));
                Assert.Contains("ETag", meta);
                List<string> menu = PlayMenu();
                Assert.Contains("JUGAR", menu);
                Assert.Contains("Informal", menu);
                StandAloneClient.AssertNoErrors();

                // A new start in English, switched to stand-alone: the language the site approved is offered, its table read from the data.
                Localization.Instance.Locale = Localization.English;
                NewProcess();
                StandAloneClient.Welcomed();
                Assert.Equal(0, BrisaTec.Ccg.Start.Program.Run(standAlone: true, maxFrames: 3600));
                Assert.True(ClientController.Instance.IsStandAlone);
                SwitchLanguage("Español");
                Assert.Contains("Historia", PlayMenu());
                StandAloneClient.AssertNoErrors();
            }
            finally
            {
                Localization.Instance.Locale = Localization.English;
                Localization.Instance.LoadStringTable(null, null, Localization.English, false, null, true, false, null);
            }
        }
    }
}
