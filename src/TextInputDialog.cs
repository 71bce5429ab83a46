/*
 * Shows one shared modal prompt with a text field and up to Buttons.Length buttons, built from a
 * TextInputDialogConfig. When no instance is in the scene, Show instantiates the prefab from
 * GameDatabase. It then fills the prompt, input and buttons, claims the GameDialog modal state and
 * returns a new token. Buttons without their own OnClick, and the one added by AddCancelButton,
 * close the dialog through Hide. Ending an edit with Return or Submit clicks the first button.
 */
using BrisaTec.Util;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace BrisaTec.Ccg
{
    public class TextInputDialogConfig
    {
        /// <summary>
        /// Default for IsInputSelectedInitially; when true, Show moves UI navigation focus to the
        /// input field.
        /// </summary>
        public const bool IsInputSelectedInitiallyDefault = true;

        public string Prompt;
        public string InputInitialValue;
        public int InputCharacterLimit;
        public InputField.OnValidateInput InputCharValidate;
        public List<ButtonConfig> ButtonConfigs = new List<ButtonConfig>();
        public bool IsInputSelectedInitially = IsInputSelectedInitiallyDefault;

        /// <summary>
        /// Written by Show. The cancel handler reads this field when it is clicked, not when it is
        /// added, so AddCancelButton may be called before Show.
        /// </summary>
        public int Token;

        public void AddCancelButton()
        {
            ButtonConfigs.Add(new ButtonConfig
            {
                ButtonText = Localization.Get("Cancel"),
                OnClick = () => TextInputDialog.Hide(Token),
            });
        }
    }
    public class ButtonConfig
    {
        public string ButtonText;
        /// <summary>
        /// When null, Show wires a handler that only hides the dialog.
        /// </summary>
        public Action OnClick;
    }
    
    public class TextInputDialog:MonoBehaviour
    {
        #region interface

        public XPanel Panel;
        public Text Text;
        public ProxyInputField Input;
        public ProxyButton[] Buttons;
        public static TextInputDialog Instance
        {
            get { return instance; }
        }
        /// <summary>
        /// An instance that no longer exists in the scene is replaced by a new copy of the prefab.
        /// Returns false only when the prefab is missing or instantiation fails.
        /// </summary>
        static bool tryCreateInstance()
        {
            if (!instance.ExistsInScene())
            {
                var instPrefab = GameDatabase.Instance.prefabs.TextInputDialog;
                if (!XDebug.Verify(instPrefab != null))
                    return false;

                instance = Instantiate(instPrefab);
                if(!XDebug.Verify(instance != null))
                    return false;
            }
            return true;
        }
        /// <summary>
        /// Returns -1 when no dialog could be created; otherwise tokens count up from 1 for each
        /// instance.
        /// </summary>
        public static int Show(TextInputDialogConfig config)
        {
            if(!tryCreateInstance())
                return -1;

            return instance.show(config);
        }
        int show(TextInputDialogConfig config)
        {
            // Each Show gets a new token, which is also stored in the config for its cancel
            // button.
            config.Token=++token;

            gameObject.SetActive(true);

            // The modal state is claimed only when it is not already active, so a second Show
            // while the dialog is open does not register another end callback.
            if (!ModalStates.Instance.IsActive(ModalState.GameDialog))
            {
                ModalStates.Instance.Set(ModalState.GameDialog, null, onModalEnd);
            }

            if (XDebug.Verify(Text != null))
            {
                Text.text = config.Prompt;
            }
            UnityAction<string> inputValueChangedCb = null;
            if (XDebug.Verify(Input != null))
            {
                Input.Instance.text = config.InputInitialValue;
                Input.Instance.characterLimit = config.InputCharacterLimit;
                Input.Instance.onValidateInput = config.InputCharValidate;
                inputValueChangedCb = (value) =>
                {
                    // onEndEdit also fires when focus is simply lost; the key check clicks the
                    // first button only when Return or Submit was pressed this frame.
                    if (UnityEngine.Input.GetKeyDown(KeyCode.Return) || UnityEngine.Input.GetButtonDown("Submit"))
                    {
                        var evd = new PointerEventData(EventSystem.current);
                        Buttons[0].Instance.OnPointerClick(evd);
                    }
                };
                // Clearing first stops callbacks from earlier Show calls from firing as well.
                Input.Instance.onEndEdit.RemoveAllListeners();
                Input.Instance.onEndEdit.AddListener(inputValueChangedCb);
                if (config.IsInputSelectedInitially)
                {
                    UiNavigation.SetCurrent(Input.Instance);
                }
            }

            // Buttons[i] is indexed directly below, so the number of configs must not exceed
            // Buttons.Length.
            XDebug.Verify(config.ButtonConfigs == null || config.ButtonConfigs.Count <=
                                               Buttons.Length);
            if (config.ButtonConfigs != null)
            {
                for (var i = 0; i < config.ButtonConfigs.Count; i++)
                {
                    if (XDebug.Verify(Buttons[i] != null))
                    {
                        Buttons[i].gameObject.SetActive(true);
                        Buttons[i].Text = config.ButtonConfigs[i].ButtonText;
                        if (config.ButtonConfigs[i].OnClick != null)
                        {
                            var cb = config.ButtonConfigs[i].OnClick;
                            ProxyButton.VerifySetButtonClickHandler(Buttons[i], cb.Invoke);
                        }
                        else
                        {
                            // Copies the token for this call, so the closure keeps this dialog's
                            // token after later Show calls raise the field.
                            var tok = token;
                            ProxyButton.VerifySetButtonClickHandler(Buttons[i], delegate
                            {
                                defaultButtonClick(tok);
                            });
                        }
                    }
                }
            }

            // Hides and unwires the buttons past the configured ones: with 2 configs and 4
            // buttons, indices 2 and 3 are hidden.
            for (int i = config.ButtonConfigs == null ? 0 : config.ButtonConfigs.Count;
                i < Buttons.Length; i++)
            {
                if (XDebug.Verify(Buttons[i] != null))
                {
                    Buttons[i].gameObject.SetActive(false);
                    ProxyButton.VerifySetButtonClickHandler(Buttons[i], null);
                }
            }

            if (XDebug.Verify(Panel != null))
            {
                Panel.Show(false);
            }

            return token;
        }
        public static void Hide(int token)
        {
            if (instance != null)
                instance.hide(token);
        }
        void hide(int token)
        {
            // Hides the panel and releases the GameDialog modal state claimed in show.
            if (XDebug.Verify(Panel != null))
            {
                Panel.Hide(false);
            }

            ModalStates.Instance.Clear(ModalState.GameDialog, null);
        }
        #endregion

        #region local

        /// <summary>
        /// Last token handed out; it starts at 0, so the first Show returns 1.
        /// </summary>
        int token;
        static TextInputDialog instance;

        void defaultButtonClick(int tok)
        {
            Hide(tok);
        }
        /// <summary>
        /// Passed to ModalStates as the end callback in show; deactivating here undoes the
        /// SetActive(true) done there.
        /// </summary>
        void onModalEnd()
        {
            gameObject.SetActive(false);
        }
        #endregion

    }
}
