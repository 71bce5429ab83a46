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
            base.Show(immediate);
            ClientController.SetModalStateForPanel(EPanel.Welcome, ModalState.WelcomePanel, this, pushed, null);
        }

        /// <summary>
        /// Leaves the welcome: a new player goes straight into the story mission in progress (the
        /// first one), anyone else to the main menu.
        /// </summary>
        public void Continue()
        {
            MainMenu2 menu = SceneSingleton<MainMenu2>.Instance;
            if (!XDebug.Verify(menu != null))
            {
                return;
            }
            menu.PopPanel(EPanel.Welcome);
            MissionData mission = null;
            PlayerData playerData = ClientController.Instance.PlayerData;
            if (menu.ShouldStartWelcomeMissionImmediately && playerData != null)
            {
                mission = ClientController.Instance.GetCurrentStoryMission();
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
