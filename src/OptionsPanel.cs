/*
 * The options menu, kept as one shared instance. InstantiateAndShow creates it on first use, from
 * a prefab or, without one, as a bare object. It wires the close button and shows the panel, and
 * later calls just show the existing one. While shown, the panel holds the Options modal state,
 * whose end function hides it. Hiding clears that state and raises Closing.
 */
using System;
using BrisaTec.Util;
using UnityEngine;

namespace BrisaTec.Ccg
{
    public class OptionsPanel : XPanel
    {
        private static OptionsPanel instance;
        public static OptionsPanel Instance { get { return instance; } }

        public ProxyButton CloseButton;

        /// <summary>Raised when the panel starts to hide.</summary>
        public event EventHandler Closing;

        private bool shown;

        public static void InstantiateAndShow(OptionsPanel prefab, Transform parent, bool immediate)
        {
            // The close button is wired only when the panel is created, so repeated calls add no
            // further click handlers.
            if (instance == null)
            {
                if (prefab != null)
                {
                    instance = Instantiate(prefab, parent, false);
                }
                else
                {
                    GameObject go = new GameObject("OptionsPanel", typeof(RectTransform));
                    go.transform.SetParent(parent, false);
                    instance = go.AddComponent<OptionsPanel>();
                }
                if (instance.CloseButton != null)
                {
                    instance.CloseButton.SetButtonClickHandler(() => instance.Hide(false));
                }
            }
            instance.Show(immediate);
        }

        protected override void Awake()
        {
            base.Awake();
            // A panel that is already registered stays the instance, and a second copy does not
            // replace it.
            if (instance == null)
            {
                instance = this;
            }
        }

        protected override void OnDestroy()
        {
            // Only the registered panel clears the static, so destroying another copy leaves the
            // instance in place.
            if (instance == this)
            {
                instance = null;
            }
            base.OnDestroy();
        }

        public override void Show(bool immediate = false)
        {
            base.Show(immediate);
            // It opens on its game page, which sets up its controls as it shows (its buttons answer only then).
            GetComponentInChildren<OptionsGamePanel>(true)?.Show(immediate);
            // shown makes repeated Show calls register the modal state only once. Hide resets the
            // flag, so the next Show registers again.
            if (!shown)
            {
                shown = true;
                ModalStates.Instance.Set(ModalState.Options, this, () => Hide(false));
            }
        }

        public override void Hide(bool immediate = false)
        {
            // Closing is raised only for a panel that was shown. A second Hide, or a Hide before
            // any Show, just hides the view.
            if (shown)
            {
                shown = false;
                // Cleared first, so its end function finds the panel already closing.
                ModalStates.Instance.Clear(ModalState.Options, this);
                EventHandler handler = Closing;
                if (handler != null)
                {
                    handler(this, EventArgs.Empty);
                }
            }
            base.Hide(immediate);
        }
    }
}
