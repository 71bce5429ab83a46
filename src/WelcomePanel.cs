using System;
using BrisaTec.Util;
using UnityEngine;

namespace BrisaTec.Ccg
{
    public class WelcomePanel : XPanel
    {
        private static WelcomePanel instance;
        public static WelcomePanel Instance { get { return instance; } }
        public static bool IsInstantiated { get { return instance != null; } }

        public ProxyButton ContinueButton;

        private bool shown;

        /// <summary>Where the welcome is: Init until shown, Begin while it shows, then on through its stages to Close.</summary>
        public WelcomeStage Stage { get; private set; }

        public static void InstantiateAndShow(WelcomePanel prefab, Transform parent, bool pushed, bool immediate)
        {
            if (instance == null)
            {
                if (prefab != null)
                {
                    instance = Instantiate(prefab, parent, false);
                }
                else
                {
                    GameObject go = new GameObject("WelcomePanel", typeof(RectTransform));
                    go.transform.SetParent(parent, false);
                    instance = go.AddComponent<WelcomePanel>();
                }
                if (instance.ContinueButton != null)
                {
                    instance.ContinueButton.SetButtonClickHandler(instance.Continue);
                }
            }
            instance.show(pushed, immediate);
        }

        protected override void Awake()
        {
            base.Awake();
            if (instance == null)
            {
                instance = this;
            }
        }

        protected override void OnDestroy()
        {
            if (instance == this)
            {
                instance = null;
            }
            base.OnDestroy();
        }

        private void show(bool pushed, bool immediate)
        {
            shown = true;
            if (Stage == WelcomeStage.Init)
            {
                Stage = WelcomeStage.Begin;
            }
            base.Show(immediate);
            ClientController.SetModalStateForPanel(EPanel.Welcome, ModalState.WelcomePanel, this, pushed, null);
        }

        /// <summary>
        /// Leaves the welcome through its stages: a new player goes straight into the story
        /// mission in progress (the first one), anyone else to the main menu. After its last stage
        /// the player has a difficulty (Easy, as the Game options' toggle shows it, which changes
        /// it), so the welcome does not show again.
        /// </summary>
        public void Continue()
        {
            MainMenu2 menu = SceneSingleton<MainMenu2>.Instance;
            if (!XDebug.Verify(menu != null))
            {
                return;
            }
            Stage = WelcomeStage.Sapo;
            menu.PopPanel(EPanel.Welcome);
            Stage = WelcomeStage.End;
            MissionData mission = null;
            PlayerData playerData = ClientController.Instance.PlayerData;
            if (menu.ShouldStartWelcomeMissionImmediately && playerData != null)
            {
                mission = ClientController.Instance.GetCurrentStoryMission();
            }
            Stage = WelcomeStage.Close;
            if (ClientController.Instance.Difficulty == GameDifficulty.None)
            {
                ClientController.Instance.SetDifficulty(GameDifficulty.Easy);
            }
            if (mission != null)
            {
                menu.BeginWelcomeMission(mission);
            }
            else
            {
                menu.ShowPlayerProfileAndMainMenu();
            }
        }

        public void Hide(bool removed, bool immediate)
        {
            if (!shown)
            {
                return;
            }
            shown = false;
            ClientController.ClearOrSuppressModalStateForPanel(ModalState.WelcomePanel, this, removed);
            base.Hide(immediate);
        }
    }
}
