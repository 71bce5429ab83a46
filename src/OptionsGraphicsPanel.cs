/*
 * Drives the graphics options panel: it builds a largest-first list of screen resolutions for a
 * dropdown, tracks whether the chosen size or windowed flag differs from the live screen, and
 * applies a change through two confirmation dialogs, reverting if the second is declined. The
 * other toggles and the cursor dropdown are loaded in init from QualitySettingsManager,
 * PerformanceTracker and SettingsController, and their handlers write straight back. resolutions,
 * resolutionChanged and windowedChanged are shared by populateResolutions, the change listeners
 * and the apply path, and the dropdown's Value indexes resolutions. Accepted sizes go to
 * PlayerPrefs, and SaveResolutionOnQuit stores a windowed size.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using BrisaTec;
using BrisaTec.Util;
using UnityEngine;
using UnityEngine.UI;

namespace BrisaTec.Ccg
{
    public partial class OptionsGraphicsPanel : XPanel
    {
        public RectTransform ResolutionPanel;
        public ProxyDropdown ResolutionDropdown;
        public ProxyButton ResolutionApplyButton;
        public ProxyToggle WindowedToggle;

        public RectTransform CursorPanel;
        public ProxyDropdown CursorDropdown;

        // Graphics options
        public ProxyToggle AntiAliasingToggle;
        public ProxyToggle AnisotropicToggle;
        public ProxyToggle ShadowsEnabledToggle;
        public ProxyToggle ShadowQualityToggle;
        public ProxyToggle SoftParticlesToggle;
        public ProxyToggle HighDefinitionToggle;
        public ProxyToggle ShowFPSToggle;
        public ProxyToggle ThrottleFramerateToggle;

        // Embedded scrollbar
        public ScrollRect OptionsScroll;

        /// <summary>
        /// Candidate sizes in the same order as the dropdown options, so the dropdown's Value
        /// indexes this list; rebuilt by populateResolutions.
        /// </summary>
        List<XResolution> resolutions = new List<XResolution>();
        /// <summary>
        /// Set by any dropdown change and cleared on each repopulate; with windowedChanged it
        /// decides whether Apply is interactable.
        /// </summary>
        bool resolutionChanged;
        /// <summary>
        /// True only while the toggle differs from the live Screen.fullScreen state, so switching
        /// the toggle back disables Apply again.
        /// </summary>
        bool windowedChanged;

        /// <summary>
        /// Runs setup once; Show repopulates later so the list reflects the screen each time the
        /// panel opens.
        /// </summary>
        protected override void Start()
        {
            init();
        }

        public override void Show( bool immediate = false )
        {
            base.Show( immediate );

            // Rebuilding on every Show also clears both change flags, so unapplied picks are
            // dropped.
            populateResolutions();
        }

        /// <summary>
        /// Keeps the windowed toggle consistent with the selected entry and enables Apply only when
        /// something changed. An entry with AllowFullScreen false, which populateResolutions
        /// creates only for the current window size while windowed, forces the toggle on and locks
        /// it.
        /// </summary>
        void updateResolutionApplyButton()
        {
            // Guards against a dropdown index past the end of the list.
            if (ResolutionDropdown != null && ResolutionDropdown.Value < resolutions.Count)
            {
                if (!resolutions[ResolutionDropdown.Value].AllowFullScreen)
                {
                    WindowedToggle.isOn = true;
                    WindowedToggle.interactable = false;
                }
                else
                {
                    WindowedToggle.interactable = true;
                }
            }

            ProxyButton.VerifySetButtonInteractable( ResolutionApplyButton,  resolutionChanged || windowedChanged );
        }


        /// <summary>
        /// Rebuilds the list from Screen.resolutions, drops narrow sizes, adds the current window
        /// size, then refreshes the dropdown text and selection and the windowed toggle.
        /// </summary>
        void populateResolutions()
        {
            resolutionChanged = false;
            windowedChanged = false;

            if (!XDebug.Verify(ResolutionDropdown != null && WindowedToggle != null))
                return;

            resolutions.Clear();

            // Sort available resolutions from largest to smallest.
            foreach (Resolution rez in Screen.resolutions)
            {
                // i ends as the insertion point that keeps descending width then height order, or
                // -1 for a duplicate. E.g. list [1920x1080, 1280x720] and 1600x900: 1920 is not <=
                // 1600, then 1280 < 1600 breaks at i=1, giving [1920x1080, 1600x900, 1280x720].
                int i = 0;
                for (i = 0; i < resolutions.Count; ++i)
                {
                    if (resolutions[i].Width <= rez.width)
                    {
                        if (resolutions[i].Width < rez.width) break;
                        // Equal widths compare heights: a smaller height keeps scanning, a larger
                        // one stops, so 1920x1200 goes before 1920x1080.
                        if (resolutions[i].Height <= rez.height)
                        {
                            if (resolutions[i].Height < rez.height) break;
                            // The exact size is already listed; -1 marks it to be skipped.
                            i = -1;
                            break;
                        }
                    }
                }

                // When the loop runs to the end without breaking, i equals Count and the size is
                // appended as the smallest.
                if (i >= 0)
                    resolutions.Insert( i, new XResolution( rez.width, rez.height, true ) );
            }

            // Clean out anything smaller than 640 unless it's what we're currently doing.
            for (int i = resolutions.Count - 1; i > 0; --i)
            {
                // The loop stops at 1, so index 0, the largest entry, is kept even if narrower
                // than 640.
                if (resolutions[i].Width < 640)
                {
                    // A narrow size survives only if it exactly matches the current screen size.
                    if (resolutions[i].Width != Screen.width || resolutions[i].Height != Screen.height)
                        resolutions.RemoveAt( i );
                }
            }

            // w and h become the size shown for the current window, including borders when
            // windowed.
            int w = Screen.width, h = Screen.height;
            bool windowed = !Screen.fullScreen;
            if (windowed)
            {
                int bw, bh;
                // bw and bh receive the window border sizes that are added below.
                GetWindowBorders( out bw, out bh );

                // Because Unity gives us the drawable area, increase the size of the window client area so it can
                // use the whole screen.
                if (w < Screen.currentResolution.width) w += bw;
                // Each axis is checked on its own: on a 1920x1080 display a 1280x720 window grows
                // by both bw and bh, while a dimension already equal to the display is left
                // unchanged.
                if (h < Screen.currentResolution.height) h += bh;
            }

            // Insert current window resolution, if it doesn't already exist.
            bool inserted = false;
            // Matches on size only, so an existing entry keeps its own AllowFullScreen value.
            foreach (XResolution rez in resolutions)
            {
                if (rez.Width == w && rez.Height == h)
                {
                    inserted = true;
                    break;
                }
            }

            // The current window size goes first, ahead of the largest size; while windowed its
            // AllowFullScreen is false, which locks the windowed toggle when it is selected.
            if (!inserted)
                resolutions.Insert( 0, new XResolution( w, h, !windowed ) );

            ResolutionDropdown.Options = new List<Dropdown.OptionData>();
            List<Dropdown.OptionData> options = new List<Dropdown.OptionData>();
            for (int i = 0; i < resolutions.Count; ++i)
            {
                // Option i is the localized ResolutionFmt text for resolutions[i].
                DropdownExtensions.AddOption( options, Localization.GetFormatted( "ResolutionFmt", resolutions[i].Width, resolutions[i].Height ) );
            }

            ResolutionDropdown.Options = options;

            // Selects by matching option text, formatted from Screen.width and Screen.height
            // rather than the border-adjusted w and h.
            DropdownExtensions.SetValue( ResolutionDropdown.Instance, Localization.GetFormatted( "ResolutionFmt", Screen.width, Screen.height ) );

            WindowedToggle.isOn = !Screen.fullScreen;

            updateResolutionApplyButton();
        }

        /// <summary>
        /// Switches resolution at once, then asks the user to keep it. Yes stores the size and
        /// fullscreen flag in PlayerPrefs, No restores the values captured here; either answer
        /// reopens the panel, which stays hidden meanwhile.
        /// </summary>
        void applyResolutionChange( int width, int height, bool fullscreen )
        {
            // Remember the current resolution so we can switch back in case the new resoulution doesn't work.
            int prevWidth = Screen.width, prevHeight = Screen.height;
            bool prevFullscreen = Screen.fullScreen;

            if (!fullscreen)
            {
                int bw, bh;
                // A windowed entry that fills the display on an axis is reduced by that axis's
                // border, e.g. 1920x1080 on a 1920x1080 display becomes (1920-bw)x(1080-bh);
                // smaller entries pass unchanged.
                GetWindowBorders( out bw, out bh );

                // Because Unity gives us the drawable area, we reduce the size of the window client area from what
                // is presented in the dialog because it means our select resolution will actually fit on the screen.
                if (width >= Screen.currentResolution.width) width -= bw;
                if (height >= Screen.currentResolution.height) height -= bh;
            }

            // Set before switching and cleared by either answer, so it stays set if the prompt is
            // never answered.
            PlayerPrefs.SetInt( "ResolutionPending", 1 );

            Screen.SetResolution( width, height, fullscreen );

            // Shows after a 10 second delay and stays until answered.
            GameDialog.Show( Localization.Get( "AcceptResolutionPrompt" ),
                Localization.Get( "Yes" ), (tok) =>
                {
                    // width and height here are the possibly border-reduced values that were
                    // passed to SetResolution.
                    PlayerPrefs.SetString( "Resolution", string.Format( "{0},{1}", width, height ) );
                    PlayerPrefs.SetInt( "FullScreen", fullscreen ? 1 : 0 );
                    PlayerPrefs.DeleteKey( "ResolutionPending" );
                    GameDialog.Hide( tok );

                    // Show repopulates the list for the new screen size.
                    Show();
                },
                Localization.Get( "No" ), (tok) =>
                {
                    // Restores the size and mode captured before the switch.
                    Screen.SetResolution( prevWidth, prevHeight, prevFullscreen );
                    PlayerPrefs.DeleteKey( "ResolutionPending" );
                    GameDialog.Hide( tok );

                    Show();
                },
                -1f, 10f
            );

            // The panel stays hidden while the prompt is up; both answers call Show.
            Hide();
        }

        /// <summary>
        /// Compares the selection with the live screen state and, if the size or windowed mode
        /// differs, asks for confirmation before applyResolutionChange runs; if nothing differs it
        /// does nothing and the panel stays open.
        /// </summary>
        void onApplyResolutionChange()
        {
            if (!resolutionChanged && !windowedChanged) return;

            bool changed = false;
            // Only width and height are used, to carry the chosen size into the Yes handler.
            Resolution newResolution = new Resolution();
            if (resolutions != null && ResolutionDropdown.Value >= 0 && ResolutionDropdown.Value < resolutions.Count)
            {
                XResolution res = resolutions[ResolutionDropdown.Value];
                // Toggle on means windowed, so a mismatch with !Screen.fullScreen counts as a
                // change even when the size matches.
                if (res.Width != Screen.width || res.Height != Screen.height || (WindowedToggle.isOn != !Screen.fullScreen))
                {
                    newResolution.width = res.Width;
                    newResolution.height = res.Height;
                    changed = true;
                }
            }

            if (changed)
            {
                GameDialog.Show( Localization.Get( "ChangeResolutionPrompt" ),
                    Localization.Get( "Yes" ), (tok) =>
                    {
                        GameDialog.Hide( tok );
                        // The fullscreen flag is read from the toggle when Yes is pressed.
                        applyResolutionChange( newResolution.width, newResolution.height, !WindowedToggle.isOn );
                    },
                    Localization.Get( "No" ), (tok) =>
                    {
                        GameDialog.Hide( tok );

                        Show();
                    },
                    -1f, 0f
                );

                Hide();
            }
        }

        [DllImport("UxTheme.dll")]
        static extern int GetThemeSysSize( IntPtr htheme, int iSizeId );

        /// <summary>
        /// A size plus whether it may be used fullscreen; every entry taken from Screen.resolutions
        /// allows it.
        /// </summary>
        struct XResolution
        {
            public int Width;
            public int Height;
            public bool AllowFullScreen;

            public XResolution( int width, int height, bool allowFullScreen )
            {
                this.Width = width;
                this.Height = height;
                this.AllowFullScreen = allowFullScreen;
            }
        }

        /// <summary>
        /// Fills the resolution list, wires the change listeners and Apply, then loads each
        /// graphics toggle from its current setting. Each control is checked through XDebug.Verify
        /// and skipped when missing.
        /// </summary>
        void init()
        {
            populateResolutions();

            if (XDebug.Verify(ResolutionDropdown != null))
                ResolutionDropdown.SetValueChanged( (val) =>
                {
                    resolutionChanged = true;
                    updateResolutionApplyButton();
                } );

            if (XDebug.Verify(WindowedToggle != null))
                WindowedToggle.SetValueChanged( (val) =>
                {
                    // Stored as a comparison rather than a flip, so returning the toggle to the
                    // live mode clears the flag.
                    windowedChanged = WindowedToggle.isOn != ! Screen.fullScreen;
                    updateResolutionApplyButton();
                } );

            ProxyButton.VerifySetButtonClickHandler( ResolutionApplyButton, onApplyResolutionChange );

            if (XDebug.Verify(AntiAliasingToggle != null))
            {
                // Hidden on low-memory devices; on means MSAAx4, off means Disabled.
                MonoBehaviourUtil.SetGameObjectActive( AntiAliasingToggle,
                    !QualitySettingsManager.Instance.LowMemoryDevice);

                AntiAliasingToggle.SetValueChanged( (value) => { onGraphicsAntiAliasingChanged( value ); } );
                AntiAliasingToggle.isOn = QualitySettingsManager.Instance.AntiAliasLevel == AntiAliasLevelT.MSAAx4;
                AntiAliasingToggle.interactable = true;
            }

            if (XDebug.Verify(AnisotropicToggle != null))
            {
                AnisotropicToggle.SetValueChanged( (value) => { onGraphicsAnisotropicChanged( value ); } );
                AnisotropicToggle.isOn = QualitySettingsManager.Instance.AnisoLevel == AnisoLevelT.ForceOn;
                AnisotropicToggle.interactable = true;
            }

            if (XDebug.Verify(ShadowsEnabledToggle != null))
            {
                ShadowsEnabledToggle.isOn = QualitySettingsManager.Instance.ShadowQuality != ShadowQualityT.Disabled;
                ShadowsEnabledToggle.interactable = true;
                ShadowsEnabledToggle.SetValueChanged( (value) => { onGraphicsShadowEnabledChanged( value ); } );
            }

            if (XDebug.Verify(ShadowQualityToggle != null))
            {
                ShadowQualityToggle.isOn = QualitySettingsManager.Instance.ShadowQuality == ShadowQualityT.High;
                // Quality can only be changed while shadows are enabled.
                ShadowQualityToggle.interactable = QualitySettingsManager.Instance.ShadowQuality != ShadowQualityT.Disabled;
                ShadowQualityToggle.SetValueChanged( (value) => { onGraphicsShadowQualityChanged( value ); } );
            }

            if (XDebug.Verify(SoftParticlesToggle != null))
            {
                SoftParticlesToggle.SetValueChanged( (value) => { onGraphicsSoftParticlesChanged( value ); } );
                SoftParticlesToggle.isOn = QualitySettingsManager.Instance.SoftParticles;
                SoftParticlesToggle.interactable = true;
            }

            if (XDebug.Verify(HighDefinitionToggle != null))
            {
                HighDefinitionToggle.SetValueChanged( (value) => { onGraphicsHighDefinitionChanged( value ); } );
                HighDefinitionToggle.isOn = QualitySettingsManager.Instance.DpiLevel == DpiLevelT.High;

                // Hidden and disabled when the native resolution already runs at standard DPI.
                bool visible = !QualitySettingsManager.IsNativeResolutionAtStandardDpi();

                 HighDefinitionToggle.interactable = visible;

                HighDefinitionToggle.gameObject.SetActive( visible );
            }

            if (XDebug.Verify(ShowFPSToggle != null))
            {
                ShowFPSToggle.SetValueChanged( (value) => { onGraphicsShowFPSChanged( value ); } );
                // Starts off when no PerformanceTracker exists.
                ShowFPSToggle.isOn = PerformanceTracker.IsInstantiated ? PerformanceTracker.Instance.IsVisible() : false;
                ShowFPSToggle.interactable = true;
                ShowFPSToggle.gameObject.SetActive( true );
            }

            if (XDebug.Verify(ThrottleFramerateToggle != null))
            {
                // Shown only where battery status is known and the battery level is not negative.
                if (SystemInfo.batteryStatus != BatteryStatus.Unknown && SystemInfo.batteryLevel >= 0)
                {
                    ThrottleFramerateToggle.SetValueChanged( (value) => { onGraphicsThrottleFramerateChanged( value ); } );
                    ThrottleFramerateToggle.isOn = QualitySettingsManager.Instance.ThrottleFramerate;
                    ThrottleFramerateToggle.interactable = true;
                    ThrottleFramerateToggle.gameObject.SetActive( true );
                }
                else
                {
                    ThrottleFramerateToggle.gameObject.SetActive( false );
                }
            }

            if (XDebug.Verify(CursorDropdown != null))
            {
                MonoBehaviourUtil.SetGameObjectActive( CursorPanel, true );
                // The dropdown index is the MouseCursorMode value, which onCursorModeChanged casts
                // back.
                CursorDropdown.Value = (int)SettingsController.Instance.GetMouseCursorMode();
                ProxyDropdown.VerifySetValueChangedAction( CursorDropdown, onCursorModeChanged );
            }
        }

        void onCursorModeChanged(int value)
        {
            SettingsController.Instance.SetMouseCursorMode((SettingsController.MouseCursorMode)value);
        }

        void onGraphicsAntiAliasingChanged( bool value )
        {
            QualitySettingsManager.Instance.AntiAliasLevel = value ? AntiAliasLevelT.MSAAx4 : AntiAliasLevelT.Disabled;
        }

        void onGraphicsAnisotropicChanged( bool value )
        {
            QualitySettingsManager.Instance.AnisoLevel = value ? AnisoLevelT.ForceOn : AnisoLevelT.Disabled;
        }

        void onGraphicsShadowEnabledChanged( bool value )
        {
            // Unchecking quality comes first, so any quality handler it triggers runs before the
            // Disabled assignment below, which is the value that remains. Enabling starts at Low,
            // and High needs the quality toggle.
            if (ShadowQualityToggle.isOn && !value)
                ShadowQualityToggle.isOn = false;

            ShadowQualityToggle.interactable = value;

            QualitySettingsManager.Instance.ShadowQuality = value ? ShadowQualityT.Low : ShadowQualityT.Disabled;

            // GameController is notified only if an instance exists.
            if (GameController.IsInstantiated)
                GameController.Instance.ChangedShadowQuality();
        }

        void onGraphicsShadowQualityChanged( bool value )
        {
            QualitySettingsManager.Instance.ShadowQuality = value ? ShadowQualityT.High : ShadowQualityT.Low;

            if (GameController.IsInstantiated)
                GameController.Instance.ChangedShadowQuality();
        }

        void onGraphicsSoftParticlesChanged( bool value )
        {
            QualitySettingsManager.Instance.SoftParticles = value;
        }

        void onGraphicsHighDefinitionChanged( bool value )
        {
            if (XDebug.Verify(HighDefinitionToggle != null))
                QualitySettingsManager.Instance.DpiLevel = HighDefinitionToggle.isOn ? DpiLevelT.High : DpiLevelT.Standard;
        }

        void onGraphicsShowFPSChanged( bool value )
        {
            if (XDebug.Verify(ShowFPSToggle != null) && PerformanceTracker.IsInstantiated)
                PerformanceTracker.Instance.SetVisible( value );
        }

        void onGraphicsThrottleFramerateChanged( bool value )
        {
            if (XDebug.Verify(ThrottleFramerateToggle != null))
                QualitySettingsManager.Instance.ThrottleFramerate = ThrottleFramerateToggle.isOn;
        }

        public static void SaveResolutionOnQuit()
        {
            // Saves the live window size only while windowed and when the stored FullScreen flag
            // is 0, which GetInt also returns when the key is absent; fullscreen choices are saved
            // only by the accept dialog.
            if (!Screen.fullScreen && PlayerPrefs.GetInt("FullScreen") == 0)
            {
                PlayerPrefs.SetString( "Resolution", string.Format( "{0},{1}", Screen.width, Screen.height ) );
            }
        }
    }
}
