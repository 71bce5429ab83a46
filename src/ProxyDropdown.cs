/*
 * Wraps a Unity Dropdown created from a prefab by ProxyPrefabBase, keeping the option list,
 * caption flags and navigation targets as serialized state on the proxy. On initialization the
 * instance's options are rebuilt from _Options, with each caption localized or uppercased by
 * ProcessText, and its value-changed event is forwarded to the proxy's own events object. Setters
 * for the flags and options call RefreshText to reprocess captions on the live instance.
 * RefreshProxyInstance rebuilds the instance while carrying over its options, selection and event.
 * Callers subscribe through SetValueChanged or the static Verify helpers, which check the proxy
 * first.
 */
using System.Collections.Generic;
using BrisaTec.Util;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace BrisaTec.Ccg
{
    [ExecuteInEditMode]
    public class ProxyDropdown : ProxyPrefabBase<Dropdown>, IRefreshText
    {
        /// <summary>
        /// Listener lists kept on the proxy rather than on the instance; onValueChanged receives
        /// the instance's selection changes once InitializeInstance forwards them.
        /// </summary>
        [System.Serializable]
        public class EventClass
        {
            public Dropdown.DropdownEvent onValueChanged = new Dropdown.DropdownEvent();
            public Dropdown.DropdownEvent onSelected = new Dropdown.DropdownEvent();
        }

        [SerializeField] private EventClass events;

        [SerializeField] private bool _CapitalizeText = false;
        [SerializeField] private bool _LocalizeText = true;
        [SerializeField] public List<Dropdown.OptionData> _Options;

        [SerializeField] public Selectable _NavigationPrevious;
        [SerializeField] public Selectable _NavigationNext;


        public bool interactable
        {
            get => Instance.interactable;
            set => Instance.interactable = value;
        }

        public bool CapitalizeText
        {
            get => _CapitalizeText;
            set
            {
                _CapitalizeText = value;
                RefreshText();
            }
        }

        public bool LocalizeText
        {
            get => _LocalizeText;
            set
            {
                _LocalizeText = value;
                RefreshText();
            }
        }

        public List<Dropdown.OptionData> Options
        {
            get => _Options;
            set
            {
                _Options = value;
                if (IsInstantiated)
                    Instance.options = value;
                RefreshText();
            }
        }

        public int Value
        {
            get => Instance.value;
            set
            {
                Instance.value = value;
            }
        }

        public Selectable NavigationPrevious
        {
            get { return _NavigationPrevious; }
            set
            {
                _NavigationPrevious = value;
                UpdateNavigation();
            }
        }

        public Selectable NavigationNext
        {
            get => _NavigationNext;
            set
            {
                _NavigationNext = value;
                UpdateNavigation();
            }
        }

        public EventClass Events
        {
            get { return events; }
            set { events = value; }
        }

        private void UpdateToggle()
        {
            if (!IsInstantiated)
                return;
        }

        /// <summary>
        /// Copies the image and processed caption from each _Options entry onto the instance option
        /// at the same index, then RefreshShownValue redraws the caption for the current selection.
        /// Nothing is rewritten unless the counts match: with 3 source entries and 3 instance
        /// options all three are updated; with 3 and 4 none are.
        /// </summary>
        public void RefreshText()
        {
            if (IsInstantiated)
            {
                if (XDebug.Verify(_Options.Count == Instance.options.Count))
                {
                    for (var i = 0; i < _Options.Count; i++)
                    {
                        var newOption = _Options[i];
                        var oldOption = Instance.options[i];
                        oldOption.image = newOption.image;
                        oldOption.text = ProcessText(newOption.text);
                    }

                    Instance.RefreshShownValue();
                }
            }
        }

        /// <summary>
        /// Localizes only non-empty text and only when LocalizeText is on, then uppercases when
        /// _CapitalizeText is set; with localization off and capitalization on, "Easy" becomes
        /// "EASY".
        /// </summary>
        string ProcessText(string rawText)
        {
            string newText = LocalizeText && !string.IsNullOrEmpty(rawText) ? Localization.Get(rawText) : rawText;
            if (_CapitalizeText)
                newText = newText.ToUpper();
            return newText;
        }

        void UpdateNavigation()
        {
            Util.ProxySelectable.UpdateNavigation(this, _NavigationNext, _NavigationPrevious);
        }

        /// <summary>
        /// Remembers the single action registered through SetValueChanged so that the next call can
        /// remove it.
        /// </summary>
        internal UnityAction<int> onValueChangedAction;
        internal UnityAction onSelectedAction;

        void updateInstanceFromDefaults()
        {
        }

        /// <summary>
        /// Captures the live instance's options, selected index and onValueChanged event, destroys
        /// and recreates the instance, then writes them back only when an instance existed before
        /// and exists again. Options are restored before the value so the index is applied against
        /// the restored list.
        /// </summary>
        public override void RefreshProxyInstance()
        {
            Dropdown.DropdownEvent valueChanged = null;
            var wasInstance = IsInstantiated;
            List<Dropdown.OptionData> options = null;
            var value = 0;
            if (wasInstance)
            {
                options = Instance.options;
                value = Instance.value;
                valueChanged = Instance.onValueChanged;
            }

            DestroyInstance();
            CreateProxyInstance();

            if (IsInstantiated && wasInstance && valueChanged != null)
            {
                Instance.options = options;
                Instance.value = value;
                Instance.onValueChanged = valueChanged;
            }
        }

        protected override void InitializeInstance(GameObject proxyInstance)
        {
            base.InitializeInstance(proxyInstance);

            if (IsInstantiated)
            {
                // Forwarding to the proxy's events lets listeners added with SetValueChanged hear
                // instance changes without being attached to the instance itself.
                Instance.onValueChanged.AddListener(events.onValueChanged.Invoke);
                // Options are rebuilt as new OptionData objects with processed captions, so the
                // instance does not share entries with _Options after this step.
                Instance.ClearOptions();
                var newOptions = new List<Dropdown.OptionData>();
                foreach (var data in Options)
                {
                    newOptions.Add(new Dropdown.OptionData(ProcessText(data.text), data.image));
                }
                Instance.AddOptions(newOptions);
                updateInstanceFromDefaults();
                RefreshText();
                UpdateNavigation();
            }
        }

        /// <summary>
        /// Replaces the previously registered action, if any, with the new one; passing null only
        /// removes the old action.
        /// </summary>
        public void SetValueChanged(UnityAction<int> action)
        {
            if (onValueChangedAction != null)
            {
                events.onValueChanged.RemoveListener(onValueChangedAction);
                onValueChangedAction = null;
            }

            if (action != null)
            {
                onValueChangedAction = action;
                events.onValueChanged.AddListener(onValueChangedAction);
            }
        }

        /// <summary>
        /// Returns false and does nothing when XDebug.Verify returns false; otherwise sets the
        /// action and returns true.
        /// </summary>
        public static bool VerifySetValueChangedAction(ProxyDropdown dropdown, UnityAction<int> action)
        {
            if (XDebug.Verify(dropdown != null))
            {
                dropdown.SetValueChanged(action);
                return true;
            }

            return false;
        }


        public static bool VerifySetInteractable(ProxyDropdown dropdown, bool value)
        {
            if (XDebug.Verify(dropdown != null))
            {
                dropdown.Instance.interactable = value;
                return true;
            }

            return false;
        }


        /// <summary>
        /// Toggles the proxy's own GameObject, not the instance's.
        /// </summary>
        public static void VerifySetActive(ProxyDropdown dropdown, bool value)
        {
            if (XDebug.Verify(dropdown != null))
            {
                dropdown.gameObject.SetActive(value);
            }
        }
    }
}
