using BrisaTec.Ccg.Start;
using UnityEngine;
using UnityEngine.UI;

namespace BrisaTec.Ccg.Tests
{
    /// <summary>
    /// The options pages, built as a scene holds them and driven through their own handlers: a
    /// change is stored in PlayerPrefs and is what the next start reads.
    /// </summary>
    [Collection("Engine")]
    public class SettingsJobTests
    {
        /// <summary>A page of the options panel, filled as the prefab is, under a canvas.</summary>
        private static T Page<T>(string name) where T : Component
        {
            SettingsShapes.Register();
            SceneKit.BeginScene();
            GameObject canvas = SceneKit.Canvas("OptionsCanvas");
            return SceneKit.Add<T>(SceneKit.Child(canvas, name));
        }

        /// <summary>What the next start of the program reads: the engine begins again on the same saved preferences.</summary>
        private static void Restart()
        {
            EngineLoop.Reset();
        }

        [Fact]
        public void GameOptionsTogglesAreStoredAndShownAgain()
        {
            ClientController client = StandAloneClient.Start();
            OptionsGamePanel page = Page<OptionsGamePanel>("Game");
            StandAloneClient.Frame();
            page.Show(true);
            Assert.True(page.SmoothScrollToggle.isOn);
            Assert.True(page.ScreenShakeToggle.isOn);
            Assert.False(page.DifficultyToggle.isOn);
            Assert.True(page.DifficultyToggle.interactable);

            // The player clicks the toggles.
            page.SmoothScrollToggle.isOn = false;
            page.ScreenShakeToggle.isOn = false;
            page.VerticalDeckEditorToggle.isOn = !client.VerticalDeckEditor;
            bool vertical = page.VerticalDeckEditorToggle.isOn;
            page.DifficultyToggle.isOn = true;
            // Closing the page saves the user settings.
            page.gameObject.SetActive(false);
            StandAloneClient.Frame();

            Assert.Equal(0, PlayerPrefs.GetInt("SmoothScroll", 1));
            Assert.Equal(0, PlayerPrefs.GetInt("ScreenShake", 1));
            Assert.Equal(vertical ? 1 : 0, PlayerPrefs.GetInt("VerticalDeckEditor", -1));
            Assert.Equal(GameDifficulty.Hard, client.Difficulty);
            Assert.Equal(GameDifficulty.Hard, StandAloneClient.Saved().Difficulty);

            // Shown again, the page reads back what was stored.
            page.gameObject.SetActive(true);
            page.Show(true);
            Assert.False(page.SmoothScrollToggle.isOn);
            Assert.False(page.ScreenShakeToggle.isOn);
            Assert.Equal(vertical, page.VerticalDeckEditorToggle.isOn);
            Assert.True(page.DifficultyToggle.isOn);
            StandAloneClient.AssertNoErrors();
        }

        [Fact]
        public void AudioVolumesAndMutesAreStoredForTheNextStart()
        {
            StandAloneClient.Start();
            OptionsAudioPanel page = Page<OptionsAudioPanel>("Audio");
            StandAloneClient.Frame();
            OptionsAudioPanel.AudioSetting master = page.Settings.Single(s => s.AudioEnum == SettingsController.EAudio.Master);
            OptionsAudioPanel.AudioSetting music = page.Settings.Single(s => s.AudioEnum == SettingsController.EAudio.Music);
            OptionsAudioPanel.AudioSetting effects = page.Settings.Single(s => s.AudioEnum == SettingsController.EAudio.Effects);
            Assert.Equal(SettingsController.Instance.GetVolume(SettingsController.EAudio.Music), music.Slider.value);

            // The player drags two sliders and mutes the effects.
            master.Slider.value = 0.5f;
            music.Slider.value = 0.25f;
            effects.Toggle.isOn = true;
            Assert.False(effects.Slider.interactable);
            Assert.Equal(0.125f, SettingsController.Instance.GetEffectiveVolume(SettingsController.EAudio.Music), 3);
            Assert.Equal(0f, SettingsController.Instance.GetEffectiveVolume(SettingsController.EAudio.Effects));
            page.gameObject.SetActive(false);

            Restart();
            SettingsController settings = SettingsController.Instance;
            Assert.Equal(0.5f, settings.GetVolume(SettingsController.EAudio.Master), 3);
            Assert.Equal(0.25f, settings.GetVolume(SettingsController.EAudio.Music), 3);
            Assert.True(settings.GetMute(SettingsController.EAudio.Effects));
            Assert.False(settings.GetMute(SettingsController.EAudio.Music));
            StandAloneClient.AssertNoErrors();
        }

        [Fact]
        public void TheNetworkOptionsStoreTheStandAloneSwitchAndTheServerAddress()
        {
            Engine.Fresh();
            StandAloneClient.Welcomed();
            lock (StandAloneClient.Errors)
                StandAloneClient.Errors.Clear();
            // The start turns stand-alone on through the network page (toggle, Apply).
            Assert.Equal(0, Program.Run(standAlone: true, maxFrames: 3600));
            Assert.True(ClientController.Instance.IsStandAlone);
            Assert.Equal(1, PlayerPrefs.GetInt("IsStandAlone"));

            // The page opened again shows the switch on; the player turns it off and names a server.
            OptionsNetworkPanel page = OpenNetworkOptions();
            Assert.True(page.StandAloneToggle.isOn);
            page.StandAloneToggle.isOn = false;
            Assert.True(page.ServerGroup.gameObject.activeSelf);
            page.ServerField.text = "ws://127.0.0.1:5222/ws/";
            Assert.True(page.ApplyButton.Interactable);
            page.ApplyButton.Instance.Click();
            EngineLoop.RunFrame();

            Assert.False(ClientController.Instance.IsStandAlone);
            Assert.Equal("ws://127.0.0.1:5222/ws/", ClientController.Instance.ServerAddress);
            Assert.Equal(0, PlayerPrefs.GetInt("IsStandAlone", -1));
            Assert.Equal("ws://127.0.0.1:5222/ws/", PlayerPrefs.GetString("ServerAddress"));

            // The next start's Init reads the stored switch: off, so the client starts online.
            Restart();
            Assert.Equal(0, PlayerPrefs.GetInt("IsStandAlone", -1));
            GameObject go = new GameObject("ClientController");
            SceneKit.Add<PaymentHandler>(SceneKit.Child(go, "PaymentHandler"));
            ClientController client = go.AddComponent<ClientController>();
            Assert.False(client.IsStandAlone);
            Assert.NotEqual(ConnectionState.StandAlone, client.ConnectionState);
            StandAloneClient.AssertNoErrors();
        }

        /// <summary>As a user: Escape opens the escape menu (its Resume, clicked where it lies, closes it; Escape opens it again), its Options button, clicked where it lies, the options panel, the network tab its page.</summary>
        private static OptionsNetworkPanel OpenNetworkOptions()
        {
            EscapeMenu escape = MainMenu2.Instance.EscapeMenu;
            void Escape()
            {
                Input.SetKey(KeyCode.Escape, true);
                EngineLoop.RunFrame();
                Input.SetKey(KeyCode.Escape, false);
                EngineLoop.RunUntil(() => escape.Resume.Instance.IsInteractable(), 60);
                Assert.True(escape.gameObject.activeInHierarchy, "the escape menu did not open");
            }
            Escape();
            Pointer.Click(PlayMenuTests.OnTheScreen(escape.Resume.Instance));
            Assert.True(EngineLoop.RunUntil(() => !escape.gameObject.activeInHierarchy, 60), "Resume did not close the escape menu");
            Escape();
            Pointer.Click(PlayMenuTests.OnTheScreen(escape.Options.Instance));
            Assert.True(EngineLoop.RunUntil(() => OptionsPanel.Instance != null, 60));
            OptionsNetworkPanel page = OptionsPanel.Instance.GetComponentInChildren<OptionsNetworkPanel>(true);
            Assert.NotNull(page);
            page.gameObject.SetActive(true);
            page.Show();
            EngineLoop.RunFrame();
            return page;
        }
    }
}
