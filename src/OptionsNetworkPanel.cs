/*
 * Network options panel that switches between stand-alone play with a chosen player profile and
 * connecting to a server address. Show loads the controls from ClientController and PlayerPrefs
 * and rewires their listeners, and each edit sets HasServerSettingChanged, whose setter enables
 * the Apply button. applySettings pushes the choices to ClientController, stores a newly chosen
 * profile name and reloads the main menu.
 */
using BrisaTec;
using BrisaTec.Util;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace BrisaTec.Ccg
{
    public class OptionsNetworkPanel : XPanel
    {
        public ProxyToggle StandAloneToggle;
        public Dropdown StandAloneProfileDropdown;
        /// <summary>
        /// Index of the profile that matches the saved PlayerName, or -1 when none matched, in
        /// which case any selection counts as new.
        /// </summary>
        int currentStandAlonePlayerIndex = -1;
        public ProxyButton ApplyButton;
        public CanvasGroup ServerGroup;
        public InputField ServerField;
        public ProxyToggle SendClientPingsToggle;

        protected override void Awake()
        {
            base.Awake();

            ProxyButton.VerifySetButtonClickHandler( ApplyButton, applySettings );
            // Apply stays disabled until an edit sets HasServerSettingChanged.
            ProxyButton.VerifySetButtonInteractable( ApplyButton, false );
        }

        public override void Show( bool immediate = false )
        {
            base.Show( immediate );

            if (XDebug.Verify(StandAloneToggle != null && ServerField != null))
            {
                StandAloneToggle.SetValueChanged( (val) => { onStandaloneValueChanged( val ); } );
                StandAloneToggle.isOn = ClientController.Instance.IsStandAlone;
                ServerField.text = ClientController.Instance.ServerAddress;
                // Listeners are cleared before adding, so repeated Show calls do not stack them.
                ServerField.onValueChanged.RemoveAllListeners();
                ServerField.onValueChanged.AddListener( (value) => { onServerFieldValueChanged(value); } );
                StandAloneProfileDropdown.onValueChanged.RemoveAllListeners();
                StandAloneProfileDropdown.onValueChanged.AddListener( (value) => { HasServerSettingChanged = true; } );
                
                // Preselects the profile whose text equals the saved PlayerName; an empty or
                // missing name leaves the dropdown as it is.
                string pn = PlayerPrefs.GetString("PlayerName");
                currentStandAlonePlayerIndex = -1;
                if (!string.IsNullOrEmpty(pn))
                {
                    for (int i=0; i<StandAloneProfileDropdown.options.Count; ++i)
                    {
                        if (StandAloneProfileDropdown.options[i].text == pn)
                        {
                            StandAloneProfileDropdown.value = i;
                            currentStandAlonePlayerIndex = i;
                            break;
                        }
                    }
                }
            }

            // Reset last so that changes raised while loading the controls above do not leave
            // Apply enabled.
            HasServerSettingChanged = false;
        }

        public override void Hide( bool immediate = false )
        {
            base.Hide( immediate );
        }

        void applySettings()
        {
            if (!XDebug.Verify(MainMenu2.IsInstantiated))
                return;

            if (HasServerSettingChanged)
            {
                // Any pending connection is cancelled before the mode changes.
                ClientController.Instance.CancelConnectAndLogin();
                ClientController.Instance.SetStandAlone( StandAloneToggle.isOn );
            
                // Never allow empty or null server address.
                if (!StandAloneToggle.isOn && !string.IsNullOrEmpty( ServerField.text ))
                    ClientController.Instance.SetServerAddress( ServerField.text );

                // A profile switch happens only in stand-alone mode with a valid selection that
                // differs from the last applied one; it stores PlayerName, calls onLogin and
                // records the index.
                if (ClientController.Instance.IsStandAlone &&
                    StandAloneProfileDropdown != null &&
                    StandAloneProfileDropdown.options != null &&
                    StandAloneProfileDropdown.value < StandAloneProfileDropdown.options.Count &&
                    StandAloneProfileDropdown.value != currentStandAlonePlayerIndex)
                {
                    Dropdown.OptionData od = StandAloneProfileDropdown.options[StandAloneProfileDropdown.value];
                    PlayerPrefs.SetString("PlayerName", od.text);
                    MainMenu2.Instance.onLogin(false);
                    currentStandAlonePlayerIndex = StandAloneProfileDropdown.value;
                }

                if (HasServerSettingChanged)
                {
                    HasServerSettingChanged = false;
                    // Clears the flag, which also disables Apply, before reloading the main menu.
                    ClientController.Instance.LoadMainMenu();
                }
                else if (ClientController.Instance.IsStandAlone)
                {
                    MainMenu2.Instance.PopPanel(EPanel.Login);
                }
            }
        }

        /// <summary>
        /// Shows the profile dropdown in stand-alone mode and the server group otherwise.
        /// </summary>
        void onStandaloneValueChanged(bool value)
        {
            if (XDebug.Verify(ServerField != null && ServerGroup != null))
            {
                StandAloneProfileDropdown.gameObject.SetActive(value);
                ServerGroup.gameObject.SetActive(!value);
            }

            HasServerSettingChanged = true;
        }

        void onServerFieldValueChanged(string value)
        {
            HasServerSettingChanged = true;
        }

        bool _hasServerSettingChanged = false;
        /// <summary>
        /// Every write goes through this setter, which keeps the Apply button's interactable state
        /// equal to the flag.
        /// </summary>
        public bool HasServerSettingChanged
        {
            get {return _hasServerSettingChanged;}
            set
            {
                _hasServerSettingChanged = value;
                ProxyButton.VerifySetButtonInteractable( ApplyButton, _hasServerSettingChanged );
            }
        }
    }
}
