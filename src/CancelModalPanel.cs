/*
 * Shows a single modal panel with a message and a cancel button, and reports through Closed how it
 * went away. InstantiateAndShow builds the panel on first use, from the database prefab or as a
 * bare object, wires the button once, then shows it and registers it as the current modal state
 * with Cancel as its cancel callback. Cancel marks the close as a cancel, pops the panel from the
 * main menu and hides it. HideIfVisible clears the modal state, hides the panel and raises Closed
 * with whether a cancel was requested since the last show.
 */
using System;
using BrisaTec.Util;
using UnityEngine;
using UnityEngine.UI;

namespace BrisaTec.Ccg
{
    /// <summary>
    /// Lives on the panel stack as EPanel.CancelModalPanel. Closed is raised once each time the
    /// panel goes away, with Canceled set when the player canceled.
    /// </summary>
    public class CancelModalPanel : XPanel
    {
        /// <summary>
        /// Set by InstantiateAndShow or by the first panel to wake, and cleared only when that same
        /// panel is destroyed.
        /// </summary>
        private static CancelModalPanel instance;
        public static CancelModalPanel Instance { get { return instance; } }
        public static bool IsInstantiated { get { return instance != null; } }

        public Text MessageText;
        public ProxyButton CancelButton;

        public event EventHandler<CancelModalPanelClosedEventArgs> Closed;

        private string text = string.Empty;
        private bool shown;
        private bool cancelRequested;

        public string Text
        {
            get { return text; }
            set
            {
                // A null text is stored as empty, and MessageText may be unassigned on a panel
                // built without the prefab.
                text = value ?? string.Empty;
                if (MessageText != null)
                {
                    MessageText.text = text;
                }
            }
        }

        public static void InstantiateAndShow(Transform parent, bool pushed, bool immediate)
        {
            if (instance == null)
            {
                CancelModalPanel prefab = GlobalSingleton<GameDatabase>.Instance.prefabs.CancelModalPanel;
                if (prefab != null)
                {
                    instance = Instantiate(prefab, parent, false);
                }
                else
                {
                    // The bare panel has no MessageText or CancelButton, so Text and initialize
                    // skip them.
                    GameObject go = new GameObject("CancelModalPanel", typeof(RectTransform));
                    go.transform.SetParent(parent, false);
                    instance = go.AddComponent<CancelModalPanel>();
                }
                instance.initialize();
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

        private void initialize()
        {
            if (CancelButton != null)
            {
                CancelButton.SetButtonClickHandler(Cancel);
            }
        }

        private void show(bool pushed, bool immediate)
        {
            shown = true;
            // Resetting the flag keeps a cancel from an earlier showing from being reported for
            // this one.
            cancelRequested = false;
            // Pushes the stored text to MessageText, which may have been set before the panel
            // existed.
            Text = text;
            base.Show(immediate);
            ClientController.SetModalStateForPanel(EPanel.CancelModalPanel, ModalState.CancelModalPanel, this, pushed, Cancel);
        }

        /// <summary>The player cancels: the panel leaves the stack, the panel under it shows again and Closed reports Canceled.</summary>
        public void Cancel()
        {
            // Does nothing on a hidden panel, so the button and the modal cancel callback cannot
            // both report a close.
            if (!shown)
            {
                return;
            }
            cancelRequested = true;
            if (SceneSingleton<MainMenu2>.IsInstantiated)
            {
                SceneSingleton<MainMenu2>.Instance.PopPanel(EPanel.CancelModalPanel, showCurrent: true);
            }
            // Checked again because popping the panel may already have hidden it through
            // HideIfVisible.
            if (shown)
            {
                HideIfVisible(true, false);
            }
        }

        public void HideIfVisible(bool popped, bool immediate)
        {
            if (!shown)
            {
                return;
            }
            // Cleared first so any nested call stops at the guard and Closed is raised once per
            // showing.
            shown = false;
            ClientController.ClearOrSuppressModalStateForPanel(ModalState.CancelModalPanel, this, popped);
            base.Hide(immediate);
            // Read and reset before raising Closed: after Cancel the event reports Canceled true,
            // after any other hide false.
            bool canceled = cancelRequested;
            cancelRequested = false;
            EventHandler<CancelModalPanelClosedEventArgs> handler = Closed;
            if (handler != null)
            {
                handler(this, new CancelModalPanelClosedEventArgs(canceled));
            }
        }
    }
}
