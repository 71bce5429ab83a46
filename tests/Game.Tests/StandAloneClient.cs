using BrisaTec.Util;
using UnityEngine;

namespace BrisaTec.Ccg.Tests
{
    /// <summary>
    /// A stand-alone client reached the way the program reaches it: the ClientController object
    /// (with its PaymentHandler child) is made and its Awake runs Init, the network options' Apply
    /// switches stand-alone on, and the main menu's login loads the local profile.
    /// </summary>
    public static class StandAloneClient
    {
        public const string Profile = "Player1";

        /// <summary>Errors (failed checks, exceptions) and the start's warnings (a scene it built wrong) logged since Start.</summary>
        public static readonly List<string> Errors = new List<string>();

        static StandAloneClient()
        {
            Application.logMessageReceivedThreaded += (message, stack, type) =>
            {
                if (type == LogType.Error || type == LogType.Exception || type == LogType.Assert || type == LogType.Warning && message.StartsWith("Start: "))
                    lock (Errors)
                        Errors.Add(message.Split('\n')[0]);
            };
        }

        /// <summary>Fails when anything logged an error since Start.</summary>
        public static void AssertNoErrors()
        {
            lock (Errors)
                Assert.True(Errors.Count == 0, "errors logged:\n" + string.Join("\n", Errors));
        }

        /// <summary>A fresh engine and a stand-alone client on a new profile; edit changes the new save first.</summary>
        public static ClientController Start(Action<PlayerSaveData> edit = null)
        {
            Engine.Fresh();
            // The game data loads once per process; its own load checks are not the jobs' concern.
            CardDatabase.Instantiate();
            _ = WorldDatabase.Instance;
            lock (Errors)
                Errors.Clear();
            PlayerPrefs.SetString("PlayerName", Profile);
            if (edit != null)
            {
                // The profile is made from DefaultPlayer as the first load makes it, then changed.
                PlayerSaveData save = PlayerSaveData.LoadLast();
                edit(save);
                save.Save(false);
            }

            ClientController client = Controller();

            // OptionsNetworkPanel's Apply.
            client.CancelConnectAndLogin();
            client.SetStandAlone(true);

            // MainMenu2.onLogin.
            client.ClearLocalPlayerSave();
            client.RetrievePlayerData(true);
            client.GetInventory();
            Assert.True(client.IsStandAlone);
            Assert.True(client.HasPlayerData);
            return client;
        }

        /// <summary>The ClientController object (its Awake runs Init) with its PaymentHandler child, and InitialLoad's AudioData.</summary>
        public static ClientController Controller()
        {
            // InitialLoad's AudioData, beside its MusicController as in its prefab.
            GameObject audio = new GameObject("AudioData");
            audio.AddComponent<MusicController>();
            audio.AddComponent<AudioData>();

            GameObject go = new GameObject("ClientController");
            GameObject payments = new GameObject("PaymentHandler");
            payments.transform.SetParent(go.transform);
            payments.AddComponent<PaymentHandler>();
            return go.AddComponent<ClientController>();
        }

        /// <summary>
        /// The start's new profile as a player already welcomed (chose a difficulty), so the start
        /// leads to the main menu rather than the Welcome panel a new player gets.
        /// </summary>
        public static void Welcomed(Action<PlayerSaveData> edit = null)
        {
            CardDatabase.Instantiate();
            _ = WorldDatabase.Instance;
            PlayerPrefs.SetString("PlayerName", Profile);
            PlayerSaveData save = PlayerSaveData.LoadLast();
            save.Difficulty = GameDifficulty.Easy;
            edit?.Invoke(save);
            save.Save(false);
        }

        /// <summary>The profile as saved in PlayerPrefs, read back through PlayerSaveData.</summary>
        public static PlayerSaveData Saved()
        {
            string key = PlayerSaveData.getSaveKey(Profile);
            Assert.True(PlayerPrefs.HasKey(key), "no saved profile " + key);
            PlayerSaveData save;
            string error;
            Assert.True(Json.Parse(PlayerPrefs.GetString(key), out save, out error, Json.OptionFlags.PerformVersioning), error);
            return save;
        }

        /// <summary>
        /// Clicks the button at index of the message on screen, on the start's GameDialog where it lies, as a user
        /// clicks it; false while the dialog does not show the message or that button.
        /// </summary>
        public static bool ClickDialog(int index)
        {
            GameDialog dialog = UnityEngine.Object.FindObjectOfType<GameDialog>();
            if (dialog == null || GameDialog.CurrentText == null || dialog.Text == null || dialog.Text.text != GameDialog.CurrentText
                || index >= dialog.Buttons.Length || !dialog.Buttons[index].gameObject.activeInHierarchy)
                return false;
            Click(dialog.Buttons[index].Instance);
            return true;
        }

        /// <summary>A click on the part where it lies on screen, which the pointer there reaches.</summary>
        public static void Click(Component part)
        {
            Pointer.Click(PlayMenuTests.OnTheScreen(part));
        }

        /// <summary>Runs a frame so writes the client coalesces to the end of the frame land.</summary>
        public static void Frame()
        {
            EngineLoop.RunFrame();
        }
    }
}
