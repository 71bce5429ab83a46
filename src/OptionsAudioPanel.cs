using UnityEngine;
using UnityEngine.UI;
using BrisaTec.Util;
using System.Collections.Generic;

namespace BrisaTec.Ccg
{
    /// <summary>
    /// Binds each audio channel's volume slider and mute toggle directly to SettingsController,
    /// saving when the panel is disabled.
    /// </summary>
    public class OptionsAudioPanel : XPanel
    {
        [System.Serializable]
        public class AudioSetting
        {
            public GameObject SliderObject;
            public ProxyToggle Toggle;
            public SettingsController.EAudio AudioEnum;

            [System.NonSerialized]
            public Slider Slider;
        }

        public List<AudioSetting> Settings = new List<AudioSetting>();

        private bool ignoreChanges = false;

        public Toggle ClosedCaptionToggle;
        public ProxyButton RestoreDefaultsButton;

        protected override void Start()
        {
            init();
        }

        private void init()
        {
            // Iterates backwards so removing a misconfigured entry doesn't skip the next one.
            for (int i = (Settings.Count - 1); i >= 0; --i)
            {
                var setting = Settings[i];

                // verify our settings objects first

                if (!XDebug.Verify(setting != null && setting.SliderObject != null && setting.Toggle != null))
                {
                    // Invalid entries are removed so later code, including restoreVolumeDefaults,
                    // can use Slider and Toggle without null checks.
                    Settings.RemoveAt(i);
                    continue;
                }

                // verify our slider

                setting.Slider = setting.SliderObject.GetComponentInChildrenCreateProxies<Slider>();

                if (!XDebug.Verify(setting.Slider != null))
                {
                    Settings.RemoveAt(i);
                    continue;
                }

                // initialize our slider

                var text = setting.SliderObject.GetComponentInChildren<Text>();
                if (XDebug.Verify(text != null))
                {
                    text.text = Localization.Get(SettingsController.GetAudioSliderName(setting.AudioEnum));
                }

                // sliders have values 0.0f-1.0f whereas we have 0-100 (int)
                // the preference is not changed due to merely moving the slider (BrisaTec.Xplat.Preferences thinks its the same int value when converted from float)
                // thus the SettingsController's volume setting is not changed until the user interacts with the slider - otherwise the preference doesn't get saved becuase it "didn't change"
                // this is rather precarious and feels asinine in usage
                // so we are just going to have slider changes directly modify the SettingsController

                setting.Slider.value = SettingsController.Instance.GetVolume(setting.AudioEnum);
                // A muted channel's slider is locked so its volume can't change while muted.
                setting.Slider.interactable = !SettingsController.Instance.GetMute(setting.AudioEnum);
                // The lambda captures this iteration's setting, so each slider updates its own
                // channel.
                setting.Slider.onValueChanged.AddListener(value => onVolumeSliderChanged(setting, value));

                setting.Toggle.isOn = SettingsController.Instance.GetMute(setting.AudioEnum);
                setting.Toggle.SetValueChanged(value => onMuteToggleChanged(setting, value));
            }

            if (XDebug.Verify(ClosedCaptionToggle != null))
            {
                ClosedCaptionToggle.isOn = SettingsController.Instance.ClosedCaption;
                ClosedCaptionToggle.onValueChanged.AddListener(value => SettingsController.Instance.ClosedCaption = value);
            }

            if (XDebug.Verify(RestoreDefaultsButton != null))
            {
                RestoreDefaultsButton.Events.onSelect.AddListener((eventData) => restoreVolumeDefaults());
            }
        }

        private void restoreVolumeDefaults()
        {
            SettingsController.Instance.RestoreVolumeDefaults();

            // Setting values below fires the listeners; the flag keeps them from writing the
            // just-restored defaults back.
            ignoreChanges = true; // callbacks below shouldn't get called in this case, since we're manually restoring the defaults for them here

            // Restore must run after init, since it relies on Slider being assigned for every
            // remaining entry.
            for (int i = (Settings.Count - 1); i >= 0; --i)
            {
                var setting = Settings[i];

                setting.Slider.value = SettingsController.Instance.GetVolume(setting.AudioEnum);
                setting.Slider.interactable = !SettingsController.Instance.GetMute(setting.AudioEnum);
                setting.Toggle.isOn = SettingsController.Instance.GetMute(setting.AudioEnum);
            }

            ignoreChanges = false;
        }

        protected override void OnDisable()
        {
            base.OnDisable();

            // Settings changed through sliders and toggles are persisted here.
            applySettings();
        }

        private void applySettings()
        {
            SettingsController.Instance.Save();
        }

        private void onVolumeSliderChanged(AudioSetting setting, float value)
        {
            if (ignoreChanges)
            {
                return;
            }

            SettingsController.Instance.SetVolume(setting.AudioEnum, value);
        }

        private void onMuteToggleChanged(AudioSetting setting, bool value)
        {
            if (ignoreChanges)
            {
                return;
            }

            SettingsController.Instance.SetMute(setting.AudioEnum, value);

            // disable the slider

            ignoreChanges = true;

            setting.Slider.interactable = !value;

            ignoreChanges = false;
        }
    }
}
