/*
 * Runs the main menu scene as a scene-wide singleton. It starts a login by one of several routes:
 * a saved token, a password, a guest account, or an OAuth login finished in the browser and found
 * by polling the website. Once player data and inventory arrive, it fills in the menu. Panels open
 * and close through a table of PanelBehavior entries keyed by EPanel. Each entry holds show and
 * hide callbacks plus companion, cohabitable and prior sets, and
 * ClientController.Instance.PanelStack records which panels are open and which is current. Start
 * must build that table with initPanelBehaviors before ShowPanel or PopPanel run, because both
 * read it. The nested CPanel classes wrap canvas-group panels with fades, a darkening overlay and
 * a focus stack kept on the singleton; the remaining members compute quick-launch suggestions,
 * menu cue flags and per-mode validation tooltips.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using BrisaTec;
using BrisaTec.Util;
using Moona;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Networking;
using UnityEngine.UI;
using Debug = UnityEngine.Debug;
using Color = UnityEngine.Color;
using Object = UnityEngine.Object;
using Button = UnityEngine.UI.Button;
using BrisaTec.Ccg;

namespace BrisaTec.Ccg
{
    /// <summary>
    /// The sub-panels below are public serialized fields so their scene references come from the
    /// inspector; Start then wires their handlers and sets their starting visibility.
    /// </summary>
    [Serializable]
	public class MainMenu2 : SceneSingleton<MainMenu2>
	{
		/// <summary>
		/// Fade time in seconds that the outer class passes to several hides; CPanel's own defaults
		/// use the literal 0.25f, the same value.
		/// </summary>
		private const float PanelFadeInTime = 0.25f;
		/// <summary>
		/// Alpha that a darkened panel's black overlay fades to, so the panel behind stays faintly
		/// visible at 5% through the overlay.
		/// </summary>
		private const float DarkenPanelAlpha = 0.95f;
		/// <summary>
		/// Seconds between steps of the cancel-modal dot animation: base, one dot, two dots, three
		/// dots, then back to base, so one full cycle of four states lasts one second.
		/// </summary>
		private const float TextUpdateInterval = 0.25f;

		#region XPanel Helpers

		/// <summary>
		/// Wraps one CanvasGroup panel. Visibility is the active state of the group's GameObject,
		/// fades run as coroutines started on the MainMenu2 instance, and focus is tracked in the
		/// instance's focusedPanelStack. The panel that becomes top gets OnFocused and the one it
		/// displaces gets OnUnfocused.
		/// </summary>
		[Serializable]
		public class CPanel
		{
			/// <summary>
			/// Required: most members dereference it directly; only IsActive and the Verify checks
			/// tolerate a null group.
			/// </summary>
			public CanvasGroup CanvasGroup;
			/// <summary>
			/// Optional black Image laid over the panel; its colour alpha is what darkenPanel
			/// animates, and callers check it for null before touching it.
			/// </summary>
			public Image DarkenOverlay;

			/// <summary>
			/// Raised by Hide(float) only while the panel is active, before interactivity and focus
			/// are removed.
			/// </summary>
			public EventHandler OnHideBegin;

			/// <summary>
			/// Handle of the fade or darken coroutine now running; fadePanel and darkenPanel both
			/// store into this one slot, and each coroutine sets it to null when it finishes.
			/// </summary>
			private Coroutine fader;

			/// <summary>
			/// Uses activeSelf, so a panel whose own object is active counts as active even if a
			/// parent is switched off; a null CanvasGroup counts as inactive.
			/// </summary>
			public bool IsActive
			{
			    get { return CanvasGroup != null ? CanvasGroup.gameObject.activeSelf : false; }
			}

			/// <summary>
			/// Switches the GameObject directly, with no fade, focus change or overlay handling.
			/// </summary>
			public void SetActive(bool value)
			{
			    CanvasGroup.gameObject.SetActive(value);
			}

			/// <summary>
			/// Sets the starting visibility without any fade, and always switches any overlay off
			/// so no panel starts dimmed.
			/// </summary>
			public void Start(bool enabled)
			{
                if (XDebug.Verify(CanvasGroup != null))
				{
				    CanvasGroup.gameObject.SetActive(enabled);
				}

			    if (DarkenOverlay != null)
			    {
			        DarkenOverlay.gameObject.SetActive(false);
			    }
			}

			/// <summary>
			/// Same as Show(false): a 0.25 s fade-in. Being virtual, it reaches subclass overrides
			/// of Show(bool) as well.
			/// </summary>
			public virtual void Show()
            {
                Show(false);
            }

			/// <summary>
			/// Makes the panel interactable and pushes it on the focus stack before fading, so a
			/// panel that is still fading in already receives input.
			/// </summary>
			public virtual void Show(bool immediate)
			{
				CanvasGroup.interactable = true;
                Focus();

				// Inactive panel: the fade starts at alpha 0.1 and goes to 1 over 0.25 s, a rate
				// of (1 − 0.1) / 0.25 = 3.6 per second. With immediate the time is 0, which makes
				// fadePanel set alpha to 1 at once.
				if (!IsActive)
				{
					// An overlay left on by an earlier Darken is switched off so the panel does
					// not come back dimmed.
					if (DarkenOverlay != null && DarkenOverlay.gameObject.activeSelf)
						DarkenOverlay.gameObject.SetActive(false);
					fadePanel(0.1f, 1f, immediate ? 0f : 0.25f, 0f);
				}
				else
				{
                    // If we were hide()n with fade = 0, it already has alpha 0, but expects opposite direction
				    fadePanel(CanvasGroup.alpha, 1f, 0f, 0f);

                    // A panel that was Darken()ed gets its overlay faded from 0.95 back to 0,
                    // which also switches the overlay off when it reaches 0.
                    if (DarkenOverlay != null && DarkenOverlay.gameObject.activeSelf)
                        darkenPanel(DarkenPanelAlpha, 0f, immediate ? 0f : 0.25f, 0f);
				}
			}

			/// <summary>
			/// Target alpha of the fade now running, or -1 when none is running. fadePanel compares
			/// against it to ignore a repeated request for the same target.
			/// </summary>
			private float destAlpha = -1f;

			/// <summary>
			/// Does nothing when the GameObject is already inactive. During a fade-out the object
			/// stays active until alpha reaches 0, so a second Hide in that time runs again.
			/// </summary>
			public virtual void Hide (float duration = 0.25f)
			{
				if (IsActive)
				{
                    OnHideBegin?.Invoke(this, EventArgs.Empty);

					CanvasGroup.interactable = false;
				    Unfocus();

					// Fades from the current alpha so a half-visible panel does not jump; the
					// coroutine deactivates the object when alpha reaches 0.
					if (duration > 0f)
					{
					    fadePanel(CanvasGroup.alpha, 0f, duration, 0f);
						// The overlay is switched off after the same delay as the fade rather than
						// being faded itself.
						if (DarkenOverlay != null && DarkenOverlay.gameObject.activeSelf)
						{
                            SceneSingleton<MainMenu2>.Instance.DoAfterDelay(duration, () =>
						    {
								DarkenOverlay.gameObject.SetActive(false);
							});
						}
                    }
					else
					{
						// Zero or negative duration deactivates the object at once and leaves its
						// alpha unchanged.
						CanvasGroup.gameObject.SetActive(false);
						if (DarkenOverlay != null && DarkenOverlay.gameObject.activeSelf)
							DarkenOverlay.gameObject.SetActive(false);
					}
				}
			}

			/// <summary>
			/// Maps immediate to a zero duration and otherwise to the standard 0.25 s fade.
			/// </summary>
			public virtual void Hide(bool immediate)
			{
                if (immediate)
			    {
			        Hide(0);
			    }
			    else
			    {
					Hide(0.25f);
                }
			}

			/// <summary>
			/// Only an active panel that still takes input is dimmed. The panel loses interactivity
			/// here, so a second Darken does nothing until Show makes it interactable again.
			/// </summary>
			public void Darken()
			{
				if (IsActive && CanvasGroup.interactable)
				{
					if (XDebug.Verify(DarkenOverlay != null))
					{
					    CanvasGroup.interactable = false;
						// Overlay alpha goes from 0 to 0.95 over 0.25 s, which is 3.8 per second.
						darkenPanel(0f, DarkenPanelAlpha, 0.25f);
					}
				}
			}

			/// <summary>
			/// Moves this panel to the top of the shared focus list: the previous top gets
			/// OnUnfocused, then this one gets OnFocused. A panel already on top returns early, so
			/// repeated Show calls do not fire the callbacks again.
			/// </summary>
			public void Focus()
			{
			    if (SceneSingleton<MainMenu2>.Instance.focusedPanelStack.Count > 0 && SceneSingleton<MainMenu2>.Instance.focusedPanelStack[SceneSingleton<MainMenu2>.Instance.focusedPanelStack.Count - 1] == this)
			        return;

			    // Removing first keeps each panel in the list at most once, even if it was lower
			    // down before.
			    SceneSingleton<MainMenu2>.Instance.focusedPanelStack.Remove(this);
			    if (SceneSingleton<MainMenu2>.Instance.focusedPanelStack.Count > 0)
			        SceneSingleton<MainMenu2>.Instance.focusedPanelStack[SceneSingleton<MainMenu2>.Instance.focusedPanelStack.Count - 1].OnUnfocused();

			    SceneSingleton<MainMenu2>.Instance.focusedPanelStack.Add(this);
			    OnFocused();
			}

			/// <summary>
			/// OnUnfocused runs only if this panel was on top. Whatever is on top after the removal
			/// gets OnFocused in either case.
			/// </summary>
			public void Unfocus()
			{
			    if (SceneSingleton<MainMenu2>.Instance.focusedPanelStack.Count > 0 && SceneSingleton<MainMenu2>.Instance.focusedPanelStack[SceneSingleton<MainMenu2>.Instance.focusedPanelStack.Count - 1] == this)
			        OnUnfocused();

			    SceneSingleton<MainMenu2>.Instance.focusedPanelStack.Remove(this);
                if (SceneSingleton<MainMenu2>.Instance.focusedPanelStack.Count > 0)
			        SceneSingleton<MainMenu2>.Instance.focusedPanelStack[SceneSingleton<MainMenu2>.Instance.focusedPanelStack.Count - 1].OnFocused();
			}

			/// <summary>
			/// Turns particle emission on for the TouchableBorder components in the panel's active
			/// hierarchy; inactive children are not found by GetComponentsInChildren without its
			/// includeInactive argument.
			/// </summary>
			protected virtual void OnFocused()
			{
			    foreach (var borders in CanvasGroup.gameObject.GetComponentsInChildren<TouchableBorder>())
			    {
			        borders.EmitParticles = true;
			    }
			}

			/// <summary>
			/// Counterpart of OnFocused: switches the same borders' emission off.
			/// </summary>
			protected virtual void OnUnfocused()
			{
			    foreach (var borders in CanvasGroup.gameObject.GetComponentsInChildren<TouchableBorder>())
			    {
			        borders.EmitParticles = false;
			    }
			}

			/// <summary>
			/// Writes only the first Text found among parent's active children.
			/// </summary>
			protected static void setChildText(MonoBehaviour parent, string text)
			{
				Text child = parent.GetComponentInChildren<Text>();
                if (XDebug.Verify(child != null))
				    child.text = text;
			}

			/// <summary>
			/// Writes the same text to every Text among parent's active children; with none found
			/// the loop simply has nothing to do.
			/// </summary>
			protected static void setAllChildrenText(MonoBehaviour parent, string text)
			{
				Text[] children = parent.GetComponentsInChildren<Text>();
				if (XDebug.Verify(children != null))
				{
				    foreach (var child in children)
				    {
				        child.text = text;
				    }
				}
			}

		    /// <summary>
		    /// Snaps or starts a fade of the CanvasGroup alpha. The snap path is taken when time is
		    /// zero or less or start equals target: any running fader is stopped, alpha is set, and
		    /// the object stays active only for a non-zero target.
		    /// </summary>
		    protected void fadePanel(float startAlpha, float destAlpha, float time, float initialDelay = 0f)
		    {
		        if (XDebug.Verify(CanvasGroup != null))
		        {
		            if (time <= 0f || destAlpha == startAlpha)
		            {
		                SceneSingleton<MainMenu2>.Instance.SafeStopCoroutine(ref fader);
		                CanvasGroup.alpha = destAlpha;
		                CanvasGroup.gameObject.SetActive(destAlpha != 0f);
                        this.destAlpha = -1f;
		                return;
		            }

		            // A fade toward the same target that is still running is left alone, so two
		            // Show calls in a row do not restart it from startAlpha.
		            if (fader != null && CanvasGroup.gameObject.activeSelf && this.destAlpha == destAlpha)
		                return;

		            CanvasGroup.gameObject.SetActive(true);
		            CanvasGroup.alpha = startAlpha;
		            this.destAlpha = destAlpha;
		            // Signed rate in alpha per second. Hiding from 1 to 0 over 0.25 s gives −4,
		            // and showing from 0.1 to 1 gives 3.6.
		            float speed = 1f / time * (destAlpha - startAlpha);
		            SceneSingleton<MainMenu2>.Instance.SafeStartSingleCoroutine(ref fader, fadePanelCoroutine(startAlpha, destAlpha, speed, initialDelay));
		        }
		    }

		    /// <summary>
		    /// Steps alpha by speed times the frame time and clamps the result into the range
		    /// between start and target. On the last step alpha therefore lands exactly on the
		    /// target, which ends the exact-equality loop.
		    /// </summary>
		    private IEnumerator fadePanelCoroutine(float startAlpha, float destAlpha, float speed, float initialDelay)
		    {
		        if (initialDelay > 0)
		            yield return new WaitForSeconds(initialDelay);

		        float clampMin = XMath.Min(startAlpha, destAlpha);
		        float clampMax = XMath.Max(startAlpha, destAlpha);
		        while (CanvasGroup.alpha != destAlpha)
		        {
		            CanvasGroup.alpha = XMath.Clamp(CanvasGroup.alpha + speed * Time.deltaTime, clampMin, clampMax);
		            yield return null;
		        }

		        // Only fade-outs deactivate the object, so after a faded Hide, IsActive turns
		        // false here and not when Hide returns.
		        if (destAlpha == 0f)
		        {
		            CanvasGroup.gameObject.SetActive(false);
		        }

                destAlpha = -1f;
		        // Clearing the handle tells fadePanel that nothing is running, so its same-target
		        // check no longer skips a new request.
		        fader = null;
		    }

		    /// <summary>
		    /// Works like fadePanel but on the overlay colour, which is kept pure black with only
		    /// its alpha changing. The overlay is activated first so the change is visible while it
		    /// runs.
		    /// </summary>
		    protected void darkenPanel(float startValue, float destValue, float time, float initialDelay = 0f)
			{
				if (XDebug.Verify(DarkenOverlay != null))
				{
					DarkenOverlay.gameObject.SetActive(true);
					// Instant path: set the final alpha and keep the overlay active only if that
					// alpha is non-zero.
					if (time <= 0f || destValue == startValue)
					{
						DarkenOverlay.color = new Color(0f,0f,0f,destValue);
						DarkenOverlay.gameObject.SetActive(destValue != 0f);
					}
					else
					{
						DarkenOverlay.color = new Color(0f,0f,0f,startValue);
						// Same signed-rate formula as fadePanel: 0 to 0.95 over 0.25 s gives 3.8
						// per second.
						float speed = 1f / time * (destValue - startValue);
                        // Uses the same fader slot as the panel fade, so the two share one
                        // coroutine handle.
                        SceneSingleton<MainMenu2>.Instance.SafeStartSingleCoroutine(ref fader, darkenPanelCoroutine(startValue, destValue, speed, initialDelay));
					}
				}
			}

			/// <summary>
			/// Compares the whole colour with black at destValue. Since RGB stays 0 and the clamp
			/// stops at destValue, the loop ends once the alpha reaches the target.
			/// </summary>
			private IEnumerator darkenPanelCoroutine(float startValue, float destValue, float speed, float initialDelay)
			{
				if (initialDelay > 0)
					yield return new WaitForSeconds(initialDelay);

			    float clampMin = XMath.Min(startValue, destValue);
			    float clampMax = XMath.Max(startValue, destValue);
                while (DarkenOverlay.color != new Color(0f, 0f, 0f, destValue))
				{
				    float val = XMath.Clamp(DarkenOverlay.color.a + speed * Time.deltaTime, clampMin, clampMax);

					DarkenOverlay.color = new Color(0f, 0f, 0f, val);
					yield return null;
				}

				// Undarkening all the way to 0 switches the overlay off.
				if (destValue == 0f)
					DarkenOverlay.gameObject.SetActive(false);

				fader = null;
			}

			/// <summary>
			/// Delegates to XButton.VerifySetClickAction and reports only whether the button
			/// reference was non-null.
			/// </summary>
			protected static bool VerifySetButtonClickHandler(BrisaTec.Util.XButton button, UnityAction clickHandler)
			{
			    XButton.VerifySetClickAction(button, clickHandler);
			    return button != null;
			}

			/// <summary>
			/// Replaces rather than adds: earlier listeners are removed so that wiring the same
			/// button again does not make one click run the handler twice.
			/// </summary>
			protected static bool VerifySetButtonClickHandler(Button button, UnityAction clickHandler)
			{
				if (XDebug.Verify(button != null))
				{
					button.onClick.RemoveAllListeners();
					button.onClick.AddListener(clickHandler);
					return true;
				}

				return false;
			}

			/// <summary>
			/// Forwards to ProxyButton's own helper and returns its result.
			/// </summary>
			protected static bool VerifySetButtonClickHandler(ProxyButton button, UnityAction clickHandler)
			{
			    return ProxyButton.VerifySetButtonClickHandler(button, clickHandler);
			}

		#endregion //XPanel Helpers


		}

        /// <summary>
        /// Email and password login form. Start wires the fields and pulls the saved email; Show
        /// picks which control has focus and whether Login is enabled; Hide also ends the login
        /// alert's subscription.
        /// </summary>
        [Serializable]
        public class CLoginPanel : CPanel
		{
			public ProxyInputField EmailField;
			public ProxyInputField PasswordField;
			public ProxyToggle RememberMeToggle;
			public ProxyButton BackButton;
			public ProxyButton LoginButton;

			public XButton ResetPasswordButton;

			public XButton RegisterAccountButton;
            public ProxyButton LoginWithGoogleButton;
		    public ProxyButton LoginWithFacebookButton;
            public ProxyButton QuitButton;
		    public LerpToggleBase QuitButtonLerpToggle;

			/// <summary>
			/// Starts hidden. The quit button's lerp toggle is activated and snapped to 0 here, and
			/// Show later sets IsOn to true.
			/// </summary>
			public void Start()
			{
			    Start(false);

				if (XDebug.Verify(QuitButtonLerpToggle != null))
				{
					if (XDebug.Verify(QuitButton != null))
					{
						QuitButtonLerpToggle.gameObject.SetActive(true);
						QuitButtonLerpToggle.SnapTo(0);
						VerifySetButtonClickHandler(QuitButton, onQuitButtonClicked);
					}
				}

				if (XDebug.Verify(EmailField != null && PasswordField != null && RememberMeToggle != null))
				{
					// Only the email is prefilled from the persisted login info; the password
					// field is left as it is.
					if (XDebug.Verify(ClientController.Instance.LoginInfo != null))
					{
						EmailField.Instance.text = ClientController.Instance.LoginInfo.Email;
					}
					ProxyInputField.VerifySetValueChangedHandler(EmailField, onEmailValueChanged);
					ProxyInputField.VerifySetValueChangedHandler(PasswordField, onPasswordValueChanged);
					ProxyInputField.VerifySetEndEditHandler(PasswordField, onPasswordEndEdit);
					RememberMeToggle.SetValueChanged(onRememberMeValueChanged);

					// Runs the change handler once by hand so the Login button's state matches the
					// prefilled email before the user types.
					onEmailValueChanged(EmailField.Instance.text);
				}

                // Asks for maintenance status and site config with no callback, passing 3 and 10
                // as the retry arguments; nothing here waits for the results.
                ClientController.Instance.GetMaintenanceModeStatusRetry(null, 3);

			    ClientController.Instance.GetSiteConfigRetry(null, 10);

			    VerifySetButtonClickHandler(ResetPasswordButton, () => { SceneSingleton<MainMenu2>.Instance.ShowPanel(EPanel.ResetPasswordPanel); });

				VerifySetButtonClickHandler(RegisterAccountButton, () => { SceneSingleton<MainMenu2>.Instance.ShowPanel(EPanel.RegisterInGamePanel); });
                // Each OAuth button gets a function that returns the URL to open. Every call of
                // that function also persists a pending login and starts the polling coroutine
                // (see loginWithOAuthProvider).
                ProxyButton.VerifySetOpenUrl(LoginWithGoogleButton, () =>
                {
					return SceneSingleton<MainMenu2>.Instance.loginWithOAuthProvider(OAuthProvider.Google);
                });
			    ProxyButton.VerifySetOpenUrl(LoginWithFacebookButton, () =>
			    {
				    return SceneSingleton<MainMenu2>.Instance.loginWithOAuthProvider(OAuthProvider.Facebook);
			    });

				if (XDebug.Verify(BackButton != null && LoginButton != null))
				{
					VerifySetButtonClickHandler(BackButton, onBackButtonClicked);
					VerifySetButtonClickHandler(LoginButton, onLoginButtonClicked);
				}
			}

			/// <summary>
			/// Back is shown only when a panel it can return to, LoginOrContinueAsGuest or
			/// LoginKnownUser, is on the panel stack.
			/// </summary>
			public override void Show()
			{
				base.Show();

				BackButton.gameObject.SetActive(ClientController.Instance.PanelStack.Contains(EPanel.LoginOrContinueAsGuest) || ClientController.Instance.PanelStack.Contains(EPanel.LoginKnownUser));

				if (XDebug.Verify(EmailField != null && PasswordField != null && RememberMeToggle != null))
				{
					RememberMeToggle.isOn = ClientController.Instance.RememberMe;

					// Focus goes to the first field still empty. With no email the button is just
					// disabled; with no password focus moves to the password field; with both
					// filled, focus moves to Login and it is enabled.
					if (string.IsNullOrEmpty(EmailField.Instance.text))
						LoginButton.Instance.interactable = false;
					else if (string.IsNullOrEmpty(PasswordField.Instance.text))
					{
					    UiNavigation.SetCurrent(PasswordField.Instance);
						LoginButton.Instance.interactable = false;
					}
					else
					{
					    UiNavigation.SetCurrent(LoginButton.Instance);
						LoginButton.Instance.interactable = true;
					}
				}

                // The login alert listens for maintenance status changes only while this form is
                // shown; Hide calls Activate(false).
                SceneSingleton<MainMenu2>.Instance.LoginAlertPanel.Activate(true);

				if (XDebug.Verify(QuitButtonLerpToggle != null))
				{
					QuitButtonLerpToggle.IsOn = true;
				}
			}

			public override void Hide(float duration = 0.25f)
			{
				base.Hide();

                SceneSingleton<MainMenu2>.Instance.LoginAlertPanel.Activate(false);

				if (XDebug.Verify(QuitButtonLerpToggle != null))
				{
					QuitButtonLerpToggle.IsOn = false;
				}
			}

			/// <summary>
			/// The choice is stored on ClientController right away; QuitMenuClick reads it to
			/// decide whether to keep the saved login.
			/// </summary>
			private void onRememberMeValueChanged(bool value)
			{
				ClientController.Instance.RememberMe = value;
			}

			private void onEmailValueChanged(string value)
			{
				updateLoginInteractable();
			}

			private void onPasswordValueChanged(string value)
			{
				updateLoginInteractable();
			}

			/// <summary>
			/// End-edit also fires when the field just loses focus, so a login is sent only if
			/// Return or the Submit button went down in this frame.
			/// </summary>
			private void onPasswordEndEdit(string value)
			{
				updateLoginInteractable();

			    if (Input.GetKeyDown(KeyCode.Return) || Input.GetButtonDown("Submit"))
			        onLoginButtonClicked();
			}

			/// <summary>
			/// Login needs both fields non-empty; no format check is made here.
			/// </summary>
			private void updateLoginInteractable()
			{
				LoginButton.Instance.interactable = !string.IsNullOrEmpty(EmailField.Text) && !string.IsNullOrEmpty(PasswordField.Text);
			}

			private void onBackButtonClicked()
			{
				SceneSingleton<MainMenu2>.Instance.PopPanel(EPanel.Login, true);
			}

			/// <summary>
			/// Hides the form, then sends the password text as UTF-8 bytes; loginWithPassword
			/// clears the panel stack and shows the connecting modal.
			/// </summary>
			private void onLoginButtonClicked()
			{
				Hide();
			    SceneSingleton<MainMenu2>.Instance.loginWithPassword(EmailField.Instance.text, Encoding.UTF8.GetBytes(PasswordField.Instance.text));
			}

            private void onQuitButtonClicked()
            {
                SceneSingleton<MainMenu2>.Instance.QuitMenuClick();
            }
        }

		/// <summary>
		/// One-click login for a user with saved login info: Show fills name and portrait from it,
		/// Login uses the saved token, and Switch User opens the full login form.
		/// </summary>
		[Serializable]
		public class CLoginKnownUser : CPanel
		{
			public XRawImage Portrait;
			public Text PlayerName;
			public ProxyButton LoginButton;
			public ProxyButton SwitchUserButton;

			public void Start()
			{
				Start(false);

				VerifySetButtonClickHandler(LoginButton, OnLoginButtonClicked);
				VerifySetButtonClickHandler(SwitchUserButton, OnSwitchUserButtonClicked);
			}

			public override void Show(bool immediate)
			{
				base.Show(immediate);

				if (XDebug.Verify(ClientController.Instance.LoginInfo != null))
				{
					PlayerName.text = ClientController.Instance.LoginInfo.PlayerName;
					// A ratio of 1 asks for a square crop of the portrait art.
					InitializePortrait(Portrait, ClientController.Instance.LoginInfo.Portrait, 1f);
				}
			}

			private void OnLoginButtonClicked()
			{
				SceneSingleton<MainMenu2>.Instance.loginWithToken();
			}

			private void OnSwitchUserButtonClicked()
			{
			    SceneSingleton<MainMenu2>.Instance.ShowPanel(EPanel.Login);
			}
		}

		/// <summary>
		/// Shows the server's login alert text. Activate(true) subscribes to
		/// MaintenanceModeStatus.InstanceChanged and reads the current value at once;
		/// Activate(false) and Dispose unsubscribe and hide, so the static event stops reaching a
		/// destroyed menu.
		/// </summary>
		[Serializable]
		public class CLoginAlertPanel : CPanel, IDisposable
		{
			public Text AlertText;

			public void Activate(bool activate)
			{
			    if (activate)
			    {
			        MaintenanceModeStatus.InstanceChanged += OnLoginAlertChanged;
			        UpdateFromText();
			    }
			    else
			    {
			        MaintenanceModeStatus.InstanceChanged -= OnLoginAlertChanged;
			        Hide();
			    }
			}

            public void Dispose()
            {
                Activate(false);
            }

            private void OnLoginAlertChanged(object sender, System.ComponentModel.PropertyChangedEventArgs args)
			{
				UpdateFromText();
			}

			/// <summary>
			/// Visible exactly when the last server status has a non-empty LoginAlert; a null
			/// status counts as empty.
			/// </summary>
			void UpdateFromText()
			{
				if (!string.IsNullOrEmpty(MaintenanceModeStatus.LastServerInstance?.LoginAlert))
				{
					Show();
				}
				else
				{
					Hide();
				}
			}

			/// <summary>
			/// The alert is localized only when the status marks it as a key; with no status the
			/// previous text is kept.
			/// </summary>
			public override void Show()
            {
				MaintenanceModeStatus status = MaintenanceModeStatus.LastServerInstance;
				if (status != null)
				{
					string alert = status.LoginAlert;
					if (status.IsLoginAlertLocalized)
						alert = Localization.TryLocalize(alert);
					AlertText.text = alert;
				}
				
				base.Show();
            }
        }

        /// <summary>
        /// Announcement box whose title and text come from
        /// ClientController.Instance.ServerAnnouncement; TryShow decides whether it appears.
        /// </summary>
        [Serializable]
		public class CServerAnnouncementPanel : CPanel
		{
			public RectTransform RectTransform;
			public Text Title;
			public Text Text;
			public ProxyButton CloseButton;

			/// <summary>
			/// Static, so once the user dismisses the box it stays dismissed for the rest of the
			/// process, even when the menu scene is loaded again.
			/// </summary>
			public static bool Closed;

            public void Start()
		    {
		        Start(false);

				VerifySetButtonClickHandler(CloseButton, OnCloseButtonClicked);

                if (Text != null && string.IsNullOrEmpty(Text.text))
				    Hide();
			}

			public override void Hide(float duration = 0.25f)
			{
				base.Hide(duration);
			}

			private void OnCloseButtonClicked()
			{
				Closed = true;
				Hide();
			}

			/// <summary>
			/// Copies title and text from the controller each time it is shown, so a new
			/// announcement replaces the old one.
			/// </summary>
			public override void Show()
            {
                Title.text = ClientController.Instance.ServerAnnouncement.Title;
                Text.text = ClientController.Instance.ServerAnnouncement.Text;

                base.Show();
            }

			/// <summary>
			/// Shows only if not dismissed and the announcement text is non-empty; returns whether
			/// it did.
			/// </summary>
			public bool TryShow()
			{
				if (!Closed && !string.IsNullOrEmpty(ClientController.Instance.ServerAnnouncement.Text))
				{
                    Show();
					return true;
                }

                return false;
			}
        }

		/// <summary>
		/// Register prompt for guests. Show(bool) shows it only for a guest account that is not
		/// awaiting verification and has at least one win, and hides it otherwise, so the panel
		/// behavior can call it without checking.
		/// </summary>
		[Serializable]
		public class CRegisterPanel: CPanel
		{
			public ProxyButton RegisterButton;

			public override void Show(bool immediate)
			{
				var plrDta = ClientController.Instance.PlayerData;

			    if (plrDta != null && 
					plrDta.IsGuestAccount &&
					!plrDta.IsAccountPendingVerification &&
			        plrDta.PlayStats.Wins > 0)
				{
					base.Show(immediate);
				}
				else
				{
					Hide(immediate);
				}
            }

			public void Start()
			{
				Start(false);
				// The button opens RegisterWarningPanel rather than registering directly.
				VerifySetButtonClickHandler(RegisterButton, RegisterWarningPanel.ShowPanel);
            }
        }

		/// <summary>
		/// Prompt for a guest account whose registration awaits email verification. Its condition
		/// is the opposite of CRegisterPanel's on IsAccountPendingVerification, so at most one of
		/// the two shows.
		/// </summary>
		[Serializable]
		public class CAccountUnverifiedPanel : CPanel
		{
			public ProxyButton ResendEmailButton;

			public void Start()
			{
				Start(false);
				VerifySetButtonClickHandler(ResendEmailButton, OnResendEmailButtonClicked);
			}

			public override void Show(bool immediate)
			{
				var plrDta = ClientController.Instance.PlayerData;

				if (plrDta != null && 
					plrDta.IsGuestAccount &&
					plrDta.IsAccountPendingVerification)
				{
					base.Show(immediate);
				}
				else
				{
					Hide(immediate);
				}
			}

			/// <summary>
			/// Resending goes through the change-email flow, where the address can be submitted
			/// again.
			/// </summary>
			private void OnResendEmailButtonClicked()
			{
				SceneSingleton<MainMenu2>.Instance.ChangeEmailPanel.Show();
			}
		}

		/// <summary>
		/// Two-factor code entry, shown after onTFARequest's delay. Back cancels and returns to the
		/// login form; Submit sends the code as an integer.
		/// </summary>
		[Serializable]
		public class CTFAPanel : CPanel
		{
			public InputField PasscodeField;
			public ProxyButton BackButton;
			public ProxyButton SubmitButton;

			public void Start()
			{
                if (XDebug.Verify(PasscodeField != null))
				{
				    setChildText(PasscodeField, Localization.Get("MainMenu_Passcode"));
					// AddListener adds to the field's existing listeners, so running Start a
					// second time would add a second listener.
					PasscodeField.onValueChanged.AddListener((string value) => { onPasscodeValueChanged(value); });
					// Clearing the field and running the handler by hand leaves Submit disabled at
					// the start.
					PasscodeField.text = "";
					onPasscodeValueChanged(PasscodeField.text);
				}

				// Hidden after the field's label is written: a hidden panel's texts are not found.
				Start(false);

				if (XDebug.Verify(BackButton != null && SubmitButton != null))
				{
					VerifySetButtonClickHandler(BackButton, onBackButtonClicked);
					VerifySetButtonClickHandler(SubmitButton, onSubmitButtonClicked);
				}
			}

			/// <summary>
			/// Hides itself and drops the cancel modal, then shows the login form again if it is
			/// still active.
			/// </summary>
			private void onBackButtonClicked()
			{
				Hide();
				SceneSingleton<MainMenu2>.Instance.PopPanel(EPanel.CancelModalPanel);
				if (SceneSingleton<MainMenu2>.Instance.LoginPanel.IsActive)
					SceneSingleton<MainMenu2>.Instance.LoginPanel.Show();
			}

			private void onSubmitButtonClicked()
			{
			    // Convert.ToInt32 accepts only text that reads as a decimal integer; other input
			    // throws FormatException and no code is sent.
			    ClientController.Instance.SendTwoFactorCode(Convert.ToInt32(PasscodeField.text));
			}

			private void onPasscodeValueChanged(string value)
			{
				// Both tests look at the same text, so Submit is enabled for any non-empty input,
				// whatever its length.
				if (string.IsNullOrEmpty(value) || string.IsNullOrEmpty(PasscodeField.text))
					SubmitButton.Instance.interactable = false;
				else
					SubmitButton.Instance.interactable = true;
			}
		}

		/// <summary>
		/// Single-button message box. Only the Show overloads that take text are supported: the
		/// parameterless Show stops at a failed Verify. The button hides the box and then runs the
		/// callback given with the message.
		/// </summary>
		[Serializable]
		public class CMessageBox : CPanel
		{
            public Text TextField;
            public ProxyButton Button0;
            /// <summary>
            /// Callback for the message now shown. Each show replaces it, so a second message shown
            /// before the first is dismissed drops the first callback.
            /// </summary>
            private System.Action button0action;

			public void Start()
			{
				Start(false);

                if (XDebug.Verify(Button0 != null))
				{
					Button0.Text = Localization.Get("OK");
                    VerifySetButtonClickHandler(Button0, onButton0Click);
				}
			}

            /// <summary>
            /// Reads and writes the TextField directly, with no localization.
            /// </summary>
            public string Text
            {
                get { return TextField.text;  }
                set { TextField.text = value; }
            }

            public override void Show()
            {
                XDebug.Verify(false);  // show() with no arg is not supported, call Show(text, ...) instead
            }

            public void Show(string text, System.Action action0, float hideAfterDelay = 0f, System.Action onHideAction = null)
            {
                show(text, Localization.Get("OK"), action0, hideAfterDelay, onHideAction);
            }

            public void Show(string text, string button0text, System.Action action0, float hideAfterDelay = 0f, System.Action onHideAction = null)
            {
                show(text, button0text, action0, hideAfterDelay, onHideAction);
            }

            /// <summary>
            /// Does nothing when TextField is not in the scene, so neither the message nor its
            /// callbacks are kept.
            /// </summary>
            private void show(string text, string button0text, System.Action action0, float hideAfterDelay = 0f, System.Action onHideAction = null)
            {
                if (TextField.ExistsInScene())
                {
                    // Shown first: a button's label is written to its text only while the text is active.
                    base.Show();

                    Text = text;

                    Button0.Text = button0text;
                    button0action = action0;

                    // With a delay the box hides itself after that many seconds and then runs
                    // onHideAction; button0action does not run on this path.
                    if (hideAfterDelay > 0f)
				    {
					    SceneSingleton<MainMenu2>.Instance.DoAfterDelay(hideAfterDelay, () => {
						    Hide();
						    if (onHideAction != null)
						        onHideAction();
						});
				    }
                }
            }

            /// <summary>
            /// Hides before calling the action so the action can show a further message, as
            /// DisplayNextLoginErrorMessage does after a fade's delay.
            /// </summary>
            private void onButton0Click()
			{
			    Hide();

				if (button0action != null) button0action();
			}
        }

		/// <summary>
		/// First choice for a client without a registered login: open the login form or play as a
		/// guest. The panel behavior calls the parameterless Show, which reaches this Show(bool)
		/// override through the virtual Show(false).
		/// </summary>
		[Serializable]
		public class CLoginOrContinueAsGuestPanel : CPanel
		{
			public ProxyButton LoginButton;
			public ProxyButton PlayAsGuestButton;

			public void Start()
			{
			    Start(false);

				VerifySetButtonClickHandler(LoginButton, OnLoginButtonClicked);
				VerifySetButtonClickHandler(PlayAsGuestButton, OnPlayAsGuestButtonClicked);
			}

			public override void Show(bool immediate)
			{
				base.Show(immediate);

				if (XDebug.Verify(PlayAsGuestButton != null))
				{
				    // Sets one of two label keys depending on
				    // ClientController.Instance.IsGuestModeAvailable; the key string itself is
				    // assigned.
				    if (ClientController.Instance.IsGuestModeAvailable)
				    {
				        PlayAsGuestButton.Text = "MainMenu_ContinueAsGuest";
				    }
				    else
						PlayAsGuestButton.Text = "MainMenu_PlayAsGuest";
				}
			}

			public override void Hide(float duration = 0.25f)
			{
				base.Hide(duration);
			}

			private void OnLoginButtonClicked()
			{
				Hide();
                SceneSingleton<MainMenu2>.Instance.showLoginPanel();
			}

			private void OnPlayAsGuestButtonClicked()
			{
				Hide();
				SceneSingleton<MainMenu2>.Instance.createOrLoginAsGuest();
			}
        }

		/// <summary>
		/// Email change form driven by both the modal-state system and the panel stack. Show sets
		/// the ChangeEmail modal state and pushes the panel; the push callback clears and shows the
		/// form; OnModalEnd pops it.
		/// </summary>
		[Serializable]
		public class CChangeEmailPanel : CPanel
		{
			public ProxyInputField EmailField;
			public ProxyButton SubmitButton;

			public void Start()
			{
				Start(false);

				VerifySetButtonClickHandler(SubmitButton, OnSubmitButtonClicked);
			}

			public override void Show()
			{
			    // OnModalEnd is handed to the modal state as its end callback; it pops this panel
			    // and reshows the current menu.
			    ModalStates.Instance.Set(ModalState.ChangeEmail, null, OnModalEnd);

				SceneSingleton<MainMenu2>.Instance.ShowPanel(EPanel.ChangeEmail);
			}

			private void OnModalEnd()
			{
			    SceneSingleton<MainMenu2>.Instance.PopPanel(EPanel.ChangeEmail, true);
			}

			public void OnPanelPushed()
			{
				EmailField.Text = string.Empty;
				// Calls base.Show, because this class's own Show pushes the panel and would come
				// back here without end.
				base.Show();
			}

			public void OnPanelPopped(bool immediate)
			{
				base.Hide(immediate);
			}

			/// <summary>
			/// Submit stays disabled until the server's answer arrives, so only one request is in
			/// flight at a time.
			/// </summary>
			private void OnSubmitButtonClicked()
			{
				if (!string.IsNullOrEmpty(EmailField.Text))
				{
					SubmitButton.Instance.interactable = false;
					ClientController.Instance.ChangeEmail(EmailField.Text, OnEmailChanged);
				}
			}

			/// <summary>
			/// A null error means success. Submit is re-enabled and the modal state cleared in both
			/// cases before either message is shown.
			/// </summary>
			private void OnEmailChanged(string error)
			{
				SubmitButton.Instance.interactable = true;

			    ModalStates.Instance.Clear(ModalState.ChangeEmail);

				if (error == null)
				{
				    // On success the pending-registration button is told the address changed, then
				    // the message names the new address.
				    if (SceneSingleton<MainMenu2>.Instance.GuestAccountRegisterPendingButton != null)
				        SceneSingleton<MainMenu2>.Instance.GuestAccountRegisterPendingButton.OnEmailUpdated();
				    SceneSingleton<MainMenu2>.Instance.MessageBox.Show(Localization.GetFormatted("MainMenu_UnverifiedDesc", EmailField.Text), () => { SceneSingleton<MainMenu2>.Instance.MessageBox.Hide(); });
				}
				else
				{
				    SceneSingleton<MainMenu2>.Instance.MessageBox.Show(Localization.Get(error), () => { SceneSingleton<MainMenu2>.Instance.MessageBox.Hide(); });
				}
            }
        }

        /// <summary>
        /// Login gate that first fetches site config, then drops the cancel modal and moves on to
        /// the token or password login panel.
        /// </summary>
        [Serializable]
        public class CWebGLLoginPanel : CPanel
        {
			public Button LoginButton;

			public void Start()
			{
				Start(false);
				VerifySetButtonClickHandler(LoginButton, OnLoginButtonClicked);
			}

			public override void Show(bool immediate)
			{
				base.Show(immediate);
			}

			public override void Hide(float duration = 0.25f)
			{
				base.Hide(duration);
			}

			private void OnLoginButtonClicked()
			{
				ClientController.Instance.GetSiteConfigRetry(OnSiteConfigRetrieved, 10);
			}

			/// <summary>
			/// A non-null errorKey means the fetch failed: its localized text is shown and the user
			/// stays on this panel.
			/// </summary>
			private void OnSiteConfigRetrieved(SiteConfig siteConfig, string errorKey)
			{
				if (errorKey != null)
				{
					GameDialog.ShowOk(Localization.Get(errorKey));
					return;
				}

                SceneSingleton<MainMenu2>.Instance.PopPanel(EPanel.CancelModalPanel);
                SceneSingleton<MainMenu2>.Instance.showLoginKnownUserOrLoginPanel();
			}
		}

		/// <summary>
		/// Plain pair of integers compared by TestCompare.
		/// </summary>
		private class Test
		{
			public int value;
			public int order;

			public Test(int v, int o)
			{
				value = v;
				order = o;
			}
		}

		/// <summary>
		/// Orders by value alone; two entries with equal value compare as equal whatever their
		/// order fields hold.
		/// </summary>
		private class TestCompare : Comparer<Test>
		{
			public override int Compare(Test a, Test b)
			{
				return Comparer<int>.Default.Compare(a.value, b.value);
			}
		}

		/// <summary>
		/// Record of an OAuth login begun in the browser: provider, token and start time. It is
		/// kept in PlayerPrefs so that startLogin can resume polling after a restart, within one
		/// hour of TimeInitiated.
		/// </summary>
		private class PendingOAuthLoginData
		{
			public OAuthProvider OAuthProvider;
			public string RhinoAuthToken;
			public DateTime TimeInitiated;

			private const string PlayerPrefsKey = "PendingOAuthLoginData";

			private PendingOAuthLoginData()
			{
			}

			public PendingOAuthLoginData(OAuthProvider oauthProvider, string rhinoAuthToken, DateTime timeInitiated)
			{
				OAuthProvider = oauthProvider;
				RhinoAuthToken = rhinoAuthToken;
				TimeInitiated = timeInitiated;
			}

			/// <summary>
			/// Reads or writes the record as JSON under one PlayerPrefs key. An absent or empty
			/// entry reads as null, and assigning null deletes the key.
			/// </summary>
			public static PendingOAuthLoginData PersistedData
			{
				get
				{
					string json = PlayerPrefs.GetString(PlayerPrefsKey);
					if (string.IsNullOrEmpty(json))
						return null;

					PendingOAuthLoginData data;
					string error;
					// A parse failure is only logged; data is returned in whatever state the
					// parser left it.
					if (!Json.Parse<PendingOAuthLoginData>(json, out data, out error, Json.OptionFlags.PerformVersioning))
						XDebug.Log("Failed to parse existing PendingOAuthLoginData: " + error);

					return data;
				}
				set
				{
					if (value != null)
					{
						string json = Json.Write<PendingOAuthLoginData>(value, Json.OptionFlags.WriteEnumsAsStrings | Json.OptionFlags.DoNotMask | Json.OptionFlags.WriteVersion | Json.OptionFlags.Persistence, int.MaxValue);
						PlayerPrefs.SetString(PlayerPrefsKey, json);
					}
					else
					{
						PlayerPrefs.DeleteKey(PlayerPrefsKey);
					}
				}
			}
		}

		/// <summary>
		/// JSON shape of a successful account-id lookup; only AccountId is read.
		/// </summary>
		private class ExternalLoginAccountIdResponse
		{
			public DBID AccountId;
		}

		/// <summary>
		/// Wraps one HTTP lookup as an IEnumerator so a coroutine can yield it and then read
		/// AccountId. AccountId is set only when the site answers 200 with JSON that parses.
		/// </summary>
		private class DoGetExternalLoginAccountId : IEnumerator
		{
			private readonly string RhinoAuthToken;
			private readonly IEnumerator InternalExecuteEnumerator;

			public DBID AccountId { get; private set; }

			public DoGetExternalLoginAccountId(string rhinoAuthToken)
			{
				RhinoAuthToken = rhinoAuthToken;
				InternalExecuteEnumerator = InternalExecute();
			}

			public object Current
			{
				get { return InternalExecuteEnumerator.Current; }
			}

			/// <summary>
			/// Forwarding members let Unity run InternalExecute as a nested coroutine when this
			/// object is yielded.
			/// </summary>
			public bool MoveNext()
			{
				return InternalExecuteEnumerator.MoveNext();
			}

			public void Reset()
			{
				InternalExecuteEnumerator.Reset();
			}

			/// <summary>
			/// Queries the site's ExternalLoginAccountId endpoint with the token as the
			/// rhinoAuthToken value. Network errors end quietly, 404 leaves AccountId unset so the
			/// caller polls again, 200 is parsed, and any other status is logged with its headers
			/// and body.
			/// </summary>
			private IEnumerator InternalExecute()
			{
				StringBuilder query = new StringBuilder();
				HttpUtil.AppendUrlKeyValue(query, "rhinoAuthToken", RhinoAuthToken);
				string url = SiteConfig.Instance.GetWebsiteUrl("/Account/ExternalLoginAccountId?");
				// The site URL may lack a scheme, so the HTTP or HTTPS prefix is added when
				// missing.
				url = HttpUtil.PrefixWithHttpOrHttpsIfMissing(url);

				using (UnityWebRequest webRequest = UnityWebRequest.Get(url + query.ToString()))
				{
					yield return webRequest.SendWebRequest();

					// A transport failure ends the lookup with AccountId unset; the caller treats
					// that like any other miss.
					if (webRequest.isNetworkError)
						yield break;

					switch ((System.Net.HttpStatusCode)webRequest.responseCode)
					{
						case System.Net.HttpStatusCode.NotFound:
							break;
						case System.Net.HttpStatusCode.OK:
							ExternalLoginAccountIdResponse response;
							string error;
							if (Json.Parse<ExternalLoginAccountIdResponse>(webRequest.downloadHandler.text, out response, out error, Json.OptionFlags.None))
								AccountId = response.AccountId;
							break;
						default:
							Dictionary<string, string> responseHeaders = webRequest.GetResponseHeaders();
							StringBuilder headers = new StringBuilder();
							if (responseHeaders != null)
							{
								foreach (KeyValuePair<string, string> header in responseHeaders)
								{
									headers.AppendFormat("{0}: {1}\n", header.Key, header.Value);
								}
							}

							DownloadHandler downloadHandler = webRequest.downloadHandler;
							string body = string.Empty;
							if (downloadHandler != null)
								body = downloadHandler.text;

							XDebug.LogWarning("Unhandled http status code: {0}, headers: {1}, body:\n{2}", webRequest.responseCode, headers, body);
							break;
					}
				}
			}
		}

		/// <summary>
		/// Found under PlayerProfile in Start; proxies are created for it there.
		/// </summary>
		public SocialNotification SocialNotification { get; private set; }

		//
		// these values are arranged in groups so that like panels can show eachother.
		//
		static HashSet<EPanel> Panels(params object[] args)
		{
			// Flattens a mix of EPanel values and EPanel collections into one set; any other
			// argument type throws InvalidCastException at the cast. Example:
			// Panels(PlayMenuSubPanels, EPanel.PathsPowers) yields the 11 sub-panels plus
			// PathsPowers, 12 entries.
			HashSet<EPanel> result = new HashSet<EPanel>();

			foreach (object arg in args)
			{
				if (arg is IEnumerable<EPanel> e)
				{
					foreach (EPanel p in e)
					{
						result.Add(p);
					}
				}
				else
				{
					EPanel p = (EPanel)arg;
					result.Add(p);
				}
			}

			return result;
		}

		/// <summary>
		/// TopBar and PlayerProfile; nearly every panel lists these as cohabitable so they stay up
		/// while it shows.
		/// </summary>
		public static HashSet<EPanel> basicPanels = Panels(EPanel.TopBar, EPanel.PlayerProfile);
		public static HashSet<EPanel> floatingPanels = Panels(EPanel.QuickLaunch, EPanel.Announcements, EPanel.RegisterPanel, EPanel.AccountUnverifiedPanel);
		/// <summary>
		/// Full-size panels in the middle of the screen; TopBar and PlayerProfile list them as
		/// cohabitable.
		/// </summary>
		public static HashSet<EPanel> centerPanels = Panels(EPanel.PlayMenu, EPanel.CollectionMenu, EPanel.Story, EPanel.Brawl, EPanel.Trials, EPanel.Puzzle, EPanel.Gauntlet, EPanel.Arena, EPanel.Casual1v1, EPanel.Casual2v2, EPanel.Ranked, EPanel.Store, EPanel.PlayerProfileMenu, EPanel.PlayerProgression, EPanel.DeckSelect, EPanel.PathsPowers);
		public static HashSet<EPanel> smallCenterPanels = Panels(EPanel.LoginNotification, EPanel.ChangeEmail);
		public static HashSet<EPanel> childPanels = Panels(EPanel.PortraitSelect, EPanel.PlayerProfileDetails);
		public static HashSet<EPanel> PlayMenuSubPanels = Panels(EPanel.Story, EPanel.Brawl, EPanel.Trials, EPanel.Puzzle, EPanel.Gauntlet, EPanel.Arena, EPanel.Casual1v1, EPanel.Casual2v2, EPanel.Ranked, EPanel.TourneySchedule, EPanel.TourneyOrganizer);
		/// <summary>
		/// Built from another set: the 11 play sub-panels plus PathsPowers, PortraitSelect and
		/// PlayerProfileDetails, 14 in all.
		/// </summary>
		public static HashSet<EPanel> BandSubPanels = Panels(PlayMenuSubPanels, EPanel.PathsPowers, EPanel.PortraitSelect, EPanel.PlayerProfileDetails);
		/// <summary>
		/// Seven top-level band panels plus BandSubPanels, 21 in all. The band container is on
		/// while the current panel is one of these, and popAllBandPanels pops exactly these.
		/// </summary>
		public static HashSet<EPanel> BandPanels = Panels(EPanel.PlayerProfileMenu, EPanel.DeckSelect, EPanel.CollectionMenu, EPanel.PlayMenu, EPanel.Store, EPanel.PlayerProgression, EPanel.Community, BandSubPanels);

		/// <summary>
		/// Start indexes this with the integer value of the daily mission faction; an index past
		/// the end falls back to the saved or default background.
		/// </summary>
		public readonly static string[] Backgrounds = new string[] { "Menu/LivingMountain", "Menu/XelhuaTheBuilder", "Menu/Melenoie", "Menu/Bella", "Menu/Behemoth", "Menu/MasterShadowsMenu" };
		/// <summary>
		/// Static, so only the first menu Start in the process sees true. It is passed to onLogin
		/// and gates the one-time load sound.
		/// </summary>
		static bool firstLoad = true;

		public QuickLaunchPanel QuickLaunchPanel;

		/// <summary>
		/// Null until initPanelBehaviors runs in Start; ShowPanel checks for that and returns.
		/// </summary>
		private Dictionary<EPanel, PanelBehavior> panelBehaviors = null;

		/// <summary>
		/// Maps each EPanel name to its value so a subscene string can choose a panel.
		/// </summary>
		private Dictionary<string, EPanel> panelLookup = null;

		/// <summary>
		/// Token of the delayed ResetConnectionDialogs now pending, 0 when none is. A newer failure
		/// overwrites it, so the older delayed call finds a different token and does nothing.
		/// </summary>
		private int resetConnectionDialogToken;
		private GameObject backgroundObject;
		private Coroutine DoShowCancelModalPanelAppendDotsCoroutine;
		private Coroutine loginWithOAuthPollCoroutine;
		private bool displayingLogingErrors;

		/// <summary>
		/// Shared by every CPanel through the singleton; the last element is the focused panel.
		/// </summary>
		private readonly List<CPanel> focusedPanelStack = new List<CPanel>();

		/// <summary>
		/// Hides a panel only if it was on the stack, passing popped = true to its hide callback.
		/// With showCurrent the new top is shown again even if nothing was removed.
		/// </summary>
		public void PopPanel(EPanel panel, bool showCurrent = false, bool immediate = false)
		{
		    if (ClientController.Instance.PanelStack.Remove(panel))
		    {
		        PanelBehavior behavior;
                if (XDebug.Verify(panelBehaviors.TryGetValue(panel, out behavior)) && behavior.Hide != null)
		            behavior.Hide(true, immediate);
		        refreshBandPanelContainer();
		    }

			if (showCurrent)
				showCurrentMenu();
		}

        /// <summary>
        /// Adds a panel without replacing what is on screen when it can. It looks for the
        /// bottommost stack entry that lists neither itself as companion nor as cohabitable; Main
        /// qualifies, while TopBar, PlayerProfile and the floating panels list themselves. If one
        /// is found, the panel is inserted before that entry without running any show callback.
        /// Otherwise it is shown normally.
        /// </summary>
        public void ShowPanelSuppressed(EPanel panel, bool immediate = false, object param = null)
		{
		    EPanel replaceBelow = ClientController.Instance.PanelStack.GetBottommost(pp =>
		    {
		        PanelBehavior behavior;
		        if (!XDebug.Verify(panelBehaviors.TryGetValue(pp, out behavior)))
                    return false;
		        return !behavior.Companions.Contains(pp) && !behavior.Cohabitable.Contains(pp);
		    });
		    if (replaceBelow != EPanel.None)
		    {
		        ClientController.Instance.PanelStack.InsertBefore(replaceBelow, panel, param);
		    }
		    else
		    {
		        ShowPanel(panel, immediate, param);
		    }
		}

        public void ShowPanel(EPanel panel, bool immediate = false, object param = null)
		{
            // ShowPanel before initPanelBehaviors has run stops here.
            if (!XDebug.Verify(panelBehaviors != null))
                return;

		    PanelBehavior behavior;
            if (!XDebug.Verify(panelBehaviors.TryGetValue(panel, out behavior), "Failed get panel behavior for: {0}", panel))
                return;

			// Visits every EPanel from TopBar up to Last, so enum order defines the range. Each
			// other panel is shown as a companion, reshown with its stored param if cohabitable
			// and already open, or hidden. Hiding here passes popped = false and leaves the panel
			// on the stack.
			for (EPanel p = EPanel.TopBar; p < EPanel.Last; ++p)
			{
				if (p != panel)
				{
				    if (XDebug.Verify(panelBehaviors.TryGetValue(p, out PanelBehavior b)))
				    {
				        if (behavior.Companions.Contains(p))
				        {
				            if (!ClientController.Instance.PanelStack.Contains(p))
				            {
				                ClientController.Instance.PanelStack.Add(p);
				                // A companion that is not yet open is added to the stack and shown
				                // with pushed = true; one already open is shown again with pushed
				                // = false.
				                b.Show(true, false, null);
				            }
				            else
				            {
				                b.Show(false, false, null);
				            }
				        }
				        else if (behavior.Cohabitable.Contains(p) && ClientController.Instance.PanelStack.Contains(p))
				        {
				            // Cohabitable panels are reshown only if already open; a cohabitable
				            // panel that is not open falls through to the hide branch.
				            b.Show(false, false, ClientController.Instance.PanelStack.GetValue(p));
				            continue;
				        }
				        else
				        {
				            b.Hide(false, false);
				        }
				    }
				}
			}

		    // Each prior panel is moved to the top with its old param, before the requested panel
		    // is added above it. Example: showing Story with PlayMenu as a prior leaves PlayMenu
		    // just under Story, so popping Story returns to PlayMenu. A prior not yet on the stack
		    // is added as well.
		    foreach(EPanel priorPanel in behavior.Priors)
		    {
                object oldParam = ClientController.Instance.PanelStack.GetValue(priorPanel);
                ClientController.Instance.PanelStack.Remove(priorPanel);
                ClientController.Instance.PanelStack.Add(priorPanel, oldParam);
            }

		    // pushed is true only for a panel that was not already open, so the show callback can
		    // tell a first show from a refresh.
		    bool alreadyActive = ClientController.Instance.PanelStack.Contains(panel);
		    behavior.Show(!alreadyActive, immediate, param);	// refresh the panel.
		    ClientController.Instance.PanelStack.Remove(panel);  // this is within the above calls, can't be when we call show().
		    ClientController.Instance.PanelStack.Add(panel, param);
		    refreshBandPanelContainer();
		}

        /// <summary>
        /// Pops band panels from the top until none remain. The 100-pass limit stops the loop if an
        /// entry cannot be removed; in that case the whole stack is cleared and the current menu
        /// rebuilt.
        /// </summary>
        private void popAllBandPanels()
        {
            int tries = 100;
            while (tries-- > 0)
            {
                EPanel p = ClientController.Instance.PanelStack.GetTopmost(ii => BandPanels.Contains(ii));
                if (p == EPanel.None)
                    break;
                PopPanel(p);
            }

            if (!XDebug.Verify(tries > 0))
            {
                ClearPanelStack();
                showCurrentMenu();
            }
        }

        /// <summary>
        /// Runs only while the menu is in the scene. It switches the band container on for a band
        /// panel on top and refreshes the profile's menu buttons.
        /// </summary>
        private void refreshBandPanelContainer()
		{
            if (this.ExistsInScene())
            {
			    bool isBandPanel = BandPanels.Contains(ClientController.Instance.CurrentPanel);
                if (XDebug.Verify(BandPanelContainer != null))
			        BandPanelContainer.IsOn = isBandPanel;
			    if (PlayerProfile != null)
				    PlayerProfile.RefreshMenuButtons();
            }
		}

        /// <summary>
        /// An empty stack is seeded with Main when standalone or logged in; otherwise the login
        /// panels are shown. The current panel is then shown again with its stored param, which
        /// reapplies the companion and cohabitable rules to everything else.
        /// </summary>
        private void showCurrentMenu()
        {
            if (ClientController.Instance.PanelStack.Empty)
	        {
	            if (ClientController.Instance.IsStandAlone || ClientController.Instance.IsLoggedIn)
	            {
	                ClientController.Instance.PanelStack.Add(EPanel.Main);
	            }
	            else
	            {
	                showPressToStartOrLoginPanel();
	            }
	        }

            if (this.ExistsInScene())
            {
                EPanel current = ClientController.Instance.CurrentPanel;
                object param = ClientController.Instance.PanelStack.GetValue(current);
                ShowPanel(current, false, param);
            }
        }

        /// <summary>
        /// Recomputes the suggestion only while the quick-launch panel is showing; Start registers
        /// it for changes of the match-queue activity flags.
        /// </summary>
        public void RefreshQuickLaunchPanel()
        {
            if (QuickLaunchPanel.IsActive())
				showQuickLaunchPanel(false);
        }

        /// <summary>
        /// After the current menu is shown, a subscene name stored on the current scene is looked
        /// up by EPanel name and shown with scene.Value as its param; names that match no panel are
        /// ignored.
        /// </summary>
        private void setCurrentMenuFromSubscene()
        {
            showCurrentMenu();

            var scene = ClientController.Instance.CurrentScene;
            if (scene != null && !string.IsNullOrEmpty(scene.SubScene))
            {
                if (panelLookup.TryGetValue(scene.SubScene, out var panel))
                {
                    ShowPanel(panel, false, scene.Value);
                }
            }
        }

        /// <summary>
        /// Order matters here: initPanelBehaviors runs before the sub-panel Starts and before any
        /// ShowPanel, and the login choice comes last, once every panel is wired.
        /// </summary>
        void Start()
		{
            ClientController.ApplicationInitialize();
		    ClientController.UpdateTimeScale();
			ClientController.Instance.PushScene("MainMenu2");
			// Removing before adding keeps a single subscription even if this handler was
			// registered by an earlier Start.
			ClientController.Instance.OnMatchQueueActvityFlagsChanged -= RefreshQuickLaunchPanel;
			ClientController.Instance.OnMatchQueueActvityFlagsChanged += RefreshQuickLaunchPanel;
			// All three data messages go to onGetPlayerData, which waits until both player data
			// and inventory are present.
			ClientController.Instance.MessageHandler.Register(EMessage.GetPlayerData, onGetPlayerData);
			ClientController.Instance.MessageHandler.Register(EMessage.GetInventory, onGetPlayerData);
			ClientController.Instance.MessageHandler.Register(EMessage.GetDeck, onGetPlayerData);


            TopBar.Init(null, false, NavButtonType.Settings, OnBackButtonPressed, EscapeKeyHandler);
            // Dropdowns and scroll rects are looked up with includeInactive true, so controls in
            // hidden panels are normalized too.
            foreach (var dropdown in GetComponentsInChildren<Dropdown>(true))
                InputNormalizer.Normalize(dropdown);
            foreach (var scrollrect in GetComponentsInChildren<ScrollRect>(true))
                InputNormalizer.Normalize(scrollrect);

            FullScreenOverlay.Instance.FadeInScene();

            initPanelBehaviors();

			// Every wrapped panel's Start runs except LoginAlertPanel's; that panel is shown and
			// hidden through Activate from the login form.
			LoginPanel.Start();
			LoginKnownUser.Start();
			ServerAnnouncements.Start();
			TFAPanel.Start();
			MessageBox.Start();
			LoginOrContinueAsGuestPanel.Start();
            RegisterPanel.Start();
			AccountUnverifiedPanel.Start();
			ChangeEmailPanel.Start();
            WebGLLoginPanel.Start();

            TermsOfServicePrivacyPolicyDialog.Hide(true);

            if (XDebug.Verify(TopBar.IsInstantiated))
				TopBar.Instance.Hide(true);

			if (XDebug.Verify(PlayerProfile != null))
			{
                PlayerProfile.Hide(true);
			    SocialNotification = PlayerProfile.gameObject.GetComponentInChildrenCreateProxies<SocialNotification>();
            }

            if (XDebug.Verify(QuickLaunchPanel != null))
            {
                 QuickLaunchPanel.Hide(true);
            }

            if (XDebug.Verify(CreditsPanel != null))
		    {
		        CreditsPanel.Hide(true);
		        // The credits panel is hidden at once and then shown again with a fade, so it
		        // always fades in when the menu opens.
		        CreditsPanel.Show(false);
		    }

            if (XDebug.Verify(VersionText != null))
		    {
		        VersionText.text = string.Format("v.{0}", "0.17.3.16");
		    }

            bool hasBackground = false;
			// A faction background is used when player data and daily missions exist and the
			// faction value indexes a non-empty entry; otherwise the last saved background, and
			// failing that the default.
			if (ClientController.Instance.HasPlayerData && ClientController.Instance.HasDailyMissionCollection)
			{
				var faction = ClientController.Instance.DailyMissionCollection.Faction;
				if ((int)faction < Backgrounds.Length && !string.IsNullOrEmpty(Backgrounds[(int)faction]))
                {
					SetMenuBackground(Backgrounds[(int)faction]);
					hasBackground = true;
                }
            }
			if (!hasBackground)
			{
				string background = PlayerPrefs.GetString("MenuBackground");
				if (!string.IsNullOrEmpty(background))
                {
                    SetMenuBackground(background);
				}
				else
                {
                    SetMenuBackground("Menu/LivingMountain");
                }
			}

			AudioData.Instance.MusicController.PlayMenu();
			AudioData.Instance.UiHomeScreenAmbient.Play2D();

			// A client already logged in, or running standalone, goes straight to onLogin with
			// firstLoad; any other client starts the login route choice.
			if (ClientController.Instance.IsStandAlone || ClientController.Instance.IsLoggedIn)
			{
                onLogin(firstLoad);
			}
			else
			{
			    startLogin();
			}

		    if (firstLoad)
			{
				firstLoad = false;
				AudioData.Instance.UiHomeScreenLoad?.Play2D();
			}
		}

        /// <summary>
        /// Instantiated under PlayerProfile for guest accounts by ShowPlayerProfileAndMainMenu, and
        /// destroyed once the account stops being a guest.
        /// </summary>
        public GuestAccountRegisterPendingButton GuestAccountRegisterPendingButtonPrefab;
        private GuestAccountRegisterPendingButton GuestAccountRegisterPendingButton;
        /// <summary>
        /// The background name is saved to PlayerPrefs only after a load succeeds. A failed load
        /// still destroys the old object and logs a warning.
        /// </summary>
        public void SetMenuBackground(string backgroundName)
        {
            // Don't muck with the background if it's the same already
            string lastKey = PlayerPrefs.GetString("MenuBackground");
            if (backgroundObject != null && lastKey == backgroundName)
                return;

            // The old background is destroyed before loading, so each call leaves at most one
            // instance.
            MonoBehaviourUtil.SafeDestroyObject(ref backgroundObject);

            Object obj = AssetBundleLoader.Instance.Load<Object>(backgroundName);

			if (obj != null)
			{
			    PlayerPrefs.SetString("MenuBackground", backgroundName);
				GameObject go = obj as GameObject;
				backgroundObject = Instantiate(go);
			}
			else
            {
                XDebug.LogWarning($"Failed to load menu background {backgroundName}.");
			}
		}

		private void Update()
		{
            // Drives menu navigation once per frame while this scene runs.
            UiNavigation.StaticUpdate();
		}
        /// <summary>
        /// Chooses the first login route. A pending OAuth login less than an hour old resumes
        /// polling for 30 s. Otherwise a registered user logs in by token when auto-connect is
        /// allowed, or sees LoginKnownUser. Without a usable token, or for anyone else, the Google
        /// client is logged out first and then the login or guest choice is shown.
        /// </summary>
        private void startLogin()
        {
            if (!XDebug.Verify(!ClientController.Instance.IsStandAlone && !ClientController.Instance.IsLoggedIn))
                return;

            // Check if we're currently logging in with external service
            var pendingOAuthLoginData = PendingOAuthLoginData.PersistedData;
			// The one-hour limit equals the timeout used when the OAuth login was first started.
			if (pendingOAuthLoginData != null && pendingOAuthLoginData.OAuthProvider != OAuthProvider.None && !string.IsNullOrEmpty(pendingOAuthLoginData.RhinoAuthToken) && DateTime.UtcNow < pendingOAuthLoginData.TimeInitiated + TimeSpan.FromHours(1))
            {
                // The cancel lambda captures the variable, not its value at creation, so it hides
                // the dialog whose token Show returns.
                int dialogToken = 0;
                dialogToken = GameDialog.Show(Localization.Get("MainMenu_Connecting"), Localization.Get("Cancel"), _dialogToken =>
				{
                    this.SafeStopCoroutine(ref loginWithOAuthPollCoroutine);
					GameDialog.Hide(dialogToken);

                    ClientController.Instance.CancelConnectAndLogin();    // this should get rid of whatever weird state we were in
					ResetConnectionDialogs();  // in this state, the "OnConnectFail" isn't called.
				});

                string rhinoAuthToken = pendingOAuthLoginData.RhinoAuthToken;
                // The persisted record is cleared before polling, so a further restart does not
                // resume it again; the token is kept in a local for the login call.
                PendingOAuthLoginData.PersistedData = null;
				this.SafeStartSingleCoroutine(ref loginWithOAuthPollCoroutine, loginWithOAuthProvider(pendingOAuthLoginData.RhinoAuthToken, dialogToken, TimeSpan.FromSeconds(30), result =>
				{
					GameDialog.Hide(dialogToken);

					if (result.Success)
                    {
                        var loginParams = ClientController.LoginParameters.LoginWithAccountIdAndToken(result.Result,
                            rhinoAuthToken,
                            phaseUpdate, onConnectSucces, onConnectFail);
                        ClientController.Instance.ConnectAndLogin(loginParams);
                    }
				    else
                    {
						ResetConnectionDialogs();
                    }
				}));
				return;
			}

			if (ClientController.Instance.HasRegisteredLoggedIn)
			{
				if (ClientController.Instance.CanLoginWithToken)
				{
					if (ClientController.Instance.AllowAutoConnect)
						loginWithToken();
					else
				        ShowPanel(EPanel.LoginKnownUser);
                }
				else
				{
				    // The known-user-or-login choice runs as the logout's callback, after the
				    // Google client logout completes.
				    LoginWithGoogleClientTrusted.Logout(showPressToStartOrLoginPanel);
				}
			}
			else
			{
				LoginWithGoogleClientTrusted.Logout(() =>
				{
                    ShowPanel(EPanel.LoginOrContinueAsGuest);
                });
			}
        }

        private void cancelConnectAndLogin()
        {
            ClientController.Instance.CancelConnectAndLogin();
            ResetConnectionDialogs();
        }

        /// <summary>
        /// Opens the full email and password form.
        /// </summary>
        private void showLoginPanel()
        {
            SceneSingleton<MainMenu2>.Instance.ShowPanel(EPanel.Login);
        }

        /// <summary>
        /// The password is sent as bytes. Of the login routes here, only this one passes
        /// onTFARequest, so only a password login can ask for a two-factor code.
        /// </summary>
        private void loginWithPassword(string email, byte[] password)
        {
            beginLogin();
            ClientController.Instance.ConnectAndLogin(ClientController.LoginParameters.LoginWithPassword(email, password, phaseUpdate, onConnectSucces, onConnectFail, onTFARequest));
        }

        /// <summary>
        /// Missing login info or an unusable token ends in onConnectFail with InternalError. That
        /// shows the error but sets up no delayed dialog reset.
        /// </summary>
        public void loginWithToken()
        {
            beginLogin();

            PersistedLoginInfo loginInfo = ClientController.Instance.LoginInfo;
            if (XDebug.Verify(loginInfo != null))
            {
                if (XDebug.Verify(ClientController.Instance.CanLoginWithToken))
                {
                    var loginParams = ClientController.LoginParameters.LoginWithToken(loginInfo.AccountId, loginInfo.Token, phaseUpdate, onConnectSucces, onConnectFail);
                    ClientController.Instance.ConnectAndLogin(loginParams);
                    return;
                }
            }

            onConnectFail(null, "InternalError");
        }

        /// <summary>
        /// Reuses a guest account id and password stored in PlayerPrefs when the id parses and is
        /// valid. Otherwise it shows the connecting modal, fetches site config with 10 as the retry
        /// argument, and then shows the terms panel.
        /// </summary>
        private void createOrLoginAsGuest()
        {
            DBID guestAccountId;
            if (DBID.TryParse(PlayerPrefs.GetString("GuestAccountId"), out guestAccountId) && guestAccountId != DBID.Invalid)
            {
                string guestPassword = PlayerPrefs.GetString("GuestAccountPassword");
                loginAsGuest(guestAccountId, guestPassword);
                return;
            }

            ShowCancelModalPanelAndCancelConnectFailed(Localization.Get("MainMenu_Connecting"), true);
            ClientController.Instance.GetSiteConfigRetry(showTermsOfServicePrivacyPolicyAfterSiteConfig, 10);
        }

        /// <summary>
        /// Sets the modal text and, when appendDots is true, restarts the dot animation, which
        /// takes the text set here as its base.
        /// </summary>
        private void UpdateCancelModalText(string text, bool appendDots)
        {
            if (CancelModalPanel.IsInstantiated)
            {
                CancelModalPanel.Instance.Text = text;
                if (appendDots)
                    this.SafeStartSingleCoroutine(ref DoShowCancelModalPanelAppendDotsCoroutine, DoShowCancelModalPanelAppendDots());
            }
        }

        /// <summary>
        /// The panel is shown before its text is set, so UpdateCancelModalText finds the panel
        /// instantiated.
        /// </summary>
        public void ShowCancelModalPanel(string text, bool appendDots)
        {
            ShowPanel(EPanel.CancelModalPanel);
            UpdateCancelModalText(text, appendDots);
        }

        /// <summary>
        /// The handler removes itself on the first Closed event, and only a close flagged as
        /// canceled aborts the connection.
        /// </summary>
        public void ShowCancelModalPanelAndCancelConnectFailed(string text, bool appendDots)
        {
            ShowCancelModalPanel(text, appendDots);

            EventHandler<CancelModalPanelClosedEventArgs> onCanceled = null;
            onCanceled = (sender, args) =>
            {
                CancelModalPanel.Instance.Closed -= onCanceled;
                if (args.Canceled)
                    cancelConnectAndLogin();
            };
            CancelModalPanel.Instance.Closed += onCanceled;
        }

        /// <summary>
        /// Adds one dot every 0.25 s up to three, then goes back to the base text: X, X., X..,
        /// X..., X, and so on. It runs while CancelModalPanel is on the stack and clears its own
        /// handle at the end.
        /// </summary>
        private IEnumerator DoShowCancelModalPanelAppendDots()
        {
            if (CancelModalPanel.IsInstantiated)
            {
                string baseString = CancelModalPanel.Instance.Text;
                while (ClientController.Instance.PanelStack.Contains(EPanel.CancelModalPanel))
                {
                    if (CancelModalPanel.IsInstantiated)
                    {
                        string text = CancelModalPanel.Instance.Text;
                        if (text.Length - baseString.Length < 3)
                            text += ".";
                        else
                            text = baseString;
                        CancelModalPanel.Instance.Text = text;
                    }

                    yield return new WaitForSeconds(TextUpdateInterval);
                }
            }

            DoShowCancelModalPanelAppendDotsCoroutine = null;
        }

        /// <summary>
        /// Always drops the connecting modal first. A failed fetch shows a connect-failed dialog
        /// instead of the terms panel.
        /// </summary>
        private void showTermsOfServicePrivacyPolicyAfterSiteConfig(SiteConfig siteConfig, string error)
        {
            PopPanel(EPanel.CancelModalPanel, true);

            if (error != null)
            {
                GameDialog.ShowOk(Localization.Get("MainMenu_ConnectFailed"));
                return;
            }

            ShowPanel(EPanel.TermsOfServicePrivacyPolicy);
        }

        /// <summary>
        /// Creates a new guest account and logs into it in one connect request.
        /// </summary>
        public void CreateAndLoginToGuestAccount()
        {
            XDebug.Log("Attempting to create guest account");
            beginLogin();
            ClientController.Instance.ConnectAndLogin(ClientController.LoginParameters.CreateGuestAccount(phaseUpdate, onConnectSucces, onConnectFail));
        }

        private void loginAsGuest(DBID accountId, string password)
        {
            XDebug.Log("Attempting to login as guest account id {0}", accountId);
            beginLogin();
            ClientController.Instance.ConnectAndLogin(ClientController.LoginParameters.LoginAsGuest(accountId, password, phaseUpdate, onConnectSucces, onConnectFail));
        }

        private void loginWithGoogle()
        {
            beginLogin();
            loginWithOAuthProvider(OAuthProvider.Google);
        }

        private void loginWithFacebook()
        {
            beginLogin();
            loginWithOAuthProvider(OAuthProvider.Facebook);
        }

        /// <summary>
        /// Shows a cancel dialog and creates a 48-character token. It persists the token with the
        /// provider and time, then starts a one-hour poll for the account id the site returns for
        /// that token. The return value is the ExternalLogin URL, with provider and token as query
        /// values, for the browser to open.
        /// </summary>
        private string loginWithOAuthProvider(OAuthProvider oauthProvider)
        {
            PopPanel(EPanel.CancelModalPanel);

            int dialogToken = 0;
            // Canceling stops the poll, forgets the persisted login and cancels any connect in
            // progress, then returns to the login entry panels.
            dialogToken = GameDialog.Show(Localization.Get("OAuthLoginWithBrowser"), Localization.Get("Cancel"), _dialogToken =>
            {
                this.SafeStopCoroutine(ref loginWithOAuthPollCoroutine);
                GameDialog.Hide(dialogToken);
                PendingOAuthLoginData.PersistedData = null;
                ClientController.Instance.CancelConnectAndLogin();
                ResetConnectionDialogs();
            });

            string rhinoAuthToken = generateAuthToken("ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789+/", 48);
            PendingOAuthLoginData.PersistedData = new PendingOAuthLoginData(oauthProvider, rhinoAuthToken, DateTime.UtcNow);

            // On success the account id and the same token log the client in. A timeout shows a
            // try-again dialog, forgets the persisted login and resets the dialogs.
            this.SafeStartSingleCoroutine(ref loginWithOAuthPollCoroutine, loginWithOAuthProvider(rhinoAuthToken, dialogToken, TimeSpan.FromHours(1), result =>
            {
                GameDialog.Hide(dialogToken);

                if (result.Success)
                {
                    var loginParams = ClientController.LoginParameters.LoginWithAccountIdAndToken(result.Result,
                        rhinoAuthToken,
                        phaseUpdate, onConnectSucces, onConnectFail);
                    ClientController.Instance.ConnectAndLogin(loginParams);
                    return;
                }

                GameDialog.ShowOk(Localization.Get("MainMenu_TryAgainLater"));
                PendingOAuthLoginData.PersistedData = null;
                ResetConnectionDialogs();
            }));

            // Without a loaded SiteConfig, a default-constructed one builds the URL.
            SiteConfig siteConfig = SiteConfig.Instance;
            if (siteConfig == null)
                siteConfig = new SiteConfig();

            StringBuilder query = new StringBuilder();
            HttpUtil.AppendUrlKeyValue(query, "OAuthProvider", EnumUtil.GetName<OAuthProvider>(oauthProvider));
            HttpUtil.AppendUrlKeyValue(query, "RhinoAuthToken", rhinoAuthToken);
            return HttpUtil.PrefixWithHttpOrHttpsIfMissing(siteConfig.GetWebsiteUrl("/Account/ExternalLogin?")) + query.ToString();
        }

        /// <summary>
        /// Draws one random byte per character and maps it with b % alphabet.Length. With the
        /// 64-symbol alphabet used here, 256 divides evenly, so each symbol is equally likely.
        /// Example: byte 200 gives 200 % 64 = 8, the ninth symbol, 'I'. An alphabet whose length
        /// does not divide 256 would favour its first symbols.
        /// </summary>
        private static string generateAuthToken(string alphabet, int length)
        {
            byte[] randomBytes = new byte[length];
            using (var rng = new System.Security.Cryptography.RNGCryptoServiceProvider())
            {
                rng.GetBytes(randomBytes);
            }

            StringBuilder result = new StringBuilder(length);
            foreach (byte b in randomBytes)
                result.Append(alphabet[b % alphabet.Length]);
            return result.ToString();
        }

        /// <summary>
        /// Opens the same login URL in an in-app browser view, when one was produced.
        /// </summary>
        private void loginWithOAuthProvideriOS(OAuthProvider oauthProvider)
        {
            string url = loginWithOAuthProvider(oauthProvider);
            if (url != null)
                SafariViewController.Instance.LaunchUrl(url, null);
        }

        /// <summary>
        /// Each pass fetches site config, then asks for the token's account id. A miss waits 3 s
        /// and tries again until the timeout, measured from the start, has passed; with fast
        /// requests a 30 s timeout allows about ten tries. The handle is cleared before the
        /// callback runs.
        /// </summary>
        private IEnumerator loginWithOAuthProvider(string rhinoAuthToken, int dialogToken, TimeSpan timeout, Action<XResult<DBID>> callback)
        {
            DateTime startTime = DateTime.UtcNow;
            DoGetExternalLoginAccountId doGetExternalLoginAccountId = null;
            while (doGetExternalLoginAccountId == null && DateTime.UtcNow < startTime + timeout)
            {
                yield return DoFetchSiteConfig();

                // With no site config loaded the pass ends without a lookup and without the 3 s
                // wait.
                if (SiteConfig.Instance != null)
                {
                    doGetExternalLoginAccountId = new DoGetExternalLoginAccountId(rhinoAuthToken);
                    yield return doGetExternalLoginAccountId;

                    if (!doGetExternalLoginAccountId.AccountId.IsValid)
                    {
                        yield return new WaitForSeconds(3f);
                        doGetExternalLoginAccountId = null;
                    }
                }
            }

            loginWithOAuthPollCoroutine = null;

            if (doGetExternalLoginAccountId != null)
                callback?.Invoke(XResult.FromResult<DBID>(doGetExternalLoginAccountId.AccountId));
            else
                callback?.Invoke(XResult<DBID>.FromError("ErrorTimeout"));
        }

        /// <summary>
        /// Turns the callback into something to yield: the coroutine waits until the callback
        /// clears keepWaiting, whether the fetch succeeded or not. Zero is passed as the retry
        /// argument.
        /// </summary>
        private IEnumerator DoFetchSiteConfig()
        {
            YieldInstructionBasic getSiteConfigYieldInstruction = new YieldInstructionBasic(true);
            ClientController.Instance.GetSiteConfigRetry((siteConfig, error) =>
            {
                getSiteConfigYieldInstruction.keepWaiting = false;
            }, 0);
            yield return getSiteConfigYieldInstruction;
        }

        /// <summary>
        /// Clears every panel and shows the connecting modal, which a cancel can close to abort the
        /// connection.
        /// </summary>
        private void beginLogin()
        {
            ClearPanelStack();
            ShowCancelModalPanelAndCancelConnectFailed(Localization.Get("MainMenu_Connecting"), true);
        }

        /// <summary>
        /// Maps each login phase to the modal's text; only Connected passes false for the dots.
        /// </summary>
        private void phaseUpdate(ClientController.LoginParameters.ELoginPhase phase)
        {
            // Login callbacks can arrive after the menu scene is gone, so nothing is touched then.
            if (!SceneSingleton<MainMenu2>.ExistsInScene)
                return;

            switch (phase)
            {
                case ClientController.LoginParameters.ELoginPhase.FetchingSiteConfig:
                    UpdateCancelModalText(Localization.Get("MainMenu_Connecting"), true);
                    break;
                case ClientController.LoginParameters.ELoginPhase.Connecting:
                    UpdateCancelModalText(Localization.Get("MainMenu_Connecting"), true);
                    break;
                case ClientController.LoginParameters.ELoginPhase.Connected:
                    UpdateCancelModalText(Localization.Get("MainMenu_Connected"), false);
                    break;
                case ClientController.LoginParameters.ELoginPhase.Authenticating:
                    UpdateCancelModalText(Localization.Get("MainMenu_Authenticating"), true);
                    break;
                case ClientController.LoginParameters.ELoginPhase.AwaitingTFA:
                    UpdateCancelModalText(Localization.Get("MainMenu_SendingTFA"), true);
                    break;
                case ClientController.LoginParameters.ELoginPhase.VersionCheck:
                default:
                    break;
            }
        }

        /// <summary>
        /// A successful connection runs the same path as opening the menu while already logged in.
        /// </summary>
        private void onConnectSucces()
        {
            if (!SceneSingleton<MainMenu2>.ExistsInScene)
                return;

            onLogin(true);
        }

        /// <summary>
        /// Builds the failure dialog. Maintenance mode takes precedence, with a countdown when the
        /// end time is still ahead. Version, login and internal errors skip the delayed reset so
        /// the user stays on the current form. Closed-beta access shows its own panel instead of a
        /// dialog.
        /// </summary>
        private void onConnectFail(ClientController.LoginParameters loginParams, string error)
        {
            if (!SceneSingleton<MainMenu2>.ExistsInScene)
                return;

            PopPanel(EPanel.CancelModalPanel, true);

            string message = error;
            bool resetDialogs = true;
            bool showDialog = true;
            bool localizeMessage = true;

            MaintenanceModeStatus maintenanceStatus = loginParams != null ? loginParams.MaintenanceModeStatus : null;
            if (maintenanceStatus != null && !maintenanceStatus.IsGameAvailable)
            {
                string status = maintenanceStatus.Status;
                if (maintenanceStatus.IsStatusLocalizedKey)
                    status = Localization.TryLocalize(status);

                if (!string.IsNullOrEmpty(status))
                {
                    // Example: with the end time 90 minutes ahead, the remaining 1:30 is formatted
                    // by GetCountdownTimer and placed into the status message.
                    TimeSpan remaining = maintenanceStatus.EndTime - DateTime.UtcNow;
                    if (remaining > TimeSpan.Zero)
                    {
                        string timer = Localization.GetCountdownTimer("MainMenu_MaintenanceModeTimer", remaining);
                        message = Localization.GetFormatted("MainMenu_MaintenanceModeStatusTimer", status, timer);
                    }
                    else
                    {
                        message = status;
                    }
                    localizeMessage = false;
                }
                else
                {
                    message = "Maintenance mode";
                }
            }
            else if (error == "InvalidClientVersion" || error == Localization.TryLocalize("InvalidClientVersion"))
            {
                // Errors may arrive either as keys or as already-localized text, so both forms are
                // compared.
                resetDialogs = false;
            }
            else if (error == "InvalidLogin" || error == Localization.TryLocalize("InvalidLogin"))
            {
                // A rejected login clears the typed password and the saved token, so the next
                // start does not retry the same token.
                LoginPanel.PasswordField.Instance.text = string.Empty;
                ClientController.Instance.LoginInfo.Token = null;
                resetDialogs = false;
            }
            else if (error == "InternalError" || error == Localization.TryLocalize("InternalError"))
            {
                resetDialogs = false;
            }
            else if (error == "ErrorClosedBetaAccessRequired")
            {
                resetDialogs = false;
                showDialog = false;
                ShowPanel(EPanel.ClosedBetaAccessRequiredPanel);
            }

            if (showDialog)
            {
                string text = message;
                // Only known keys are localized; other text is shown as it came.
                if (localizeMessage && Localization.HasKey(message))
                    text = Localization.TryLocalize(message);
                GameDialog.ShowOk(text);
            }

            if (resetDialogs)
            {
                // For a non-negative millisecond count the token lies between 1 and 100000, which
                // keeps it away from 0, the value meaning no token. Example: 1234567 ms gives
                // 34567 + 1 = 34568.
                int tok = resetConnectionDialogToken = (int)XTime.Milliseconds % 100000 + 1;
                this.DoAfterDelay(1f, () => { ResetConnectionDialogs(tok); });
            }
        }

        /// <summary>
        /// The code panel appears after a 1 s delay.
        /// </summary>
        private void onTFARequest()
        {
            if (!SceneSingleton<MainMenu2>.ExistsInScene)
                return;

            SceneSingleton<MainMenu2>.Instance.DoAfterDelay(1f, () => { TFAPanel.Show(); });
        }

        /// <summary>
        /// A zero tok resets unconditionally; a non-zero tok resets only if no later failure
        /// replaced it. The reset clears everything and shows the known-user or login panel for a
        /// registered user, or LoginOrContinueAsGuest otherwise.
        /// </summary>
        private void ResetConnectionDialogs(int tok = 0)
        {
            if (tok != 0 && resetConnectionDialogToken != tok)
                return;

            resetConnectionDialogToken = 0;
            PopPanel(EPanel.CancelModalPanel);
            ClearPanelStack();

            if (ClientController.Instance.HasRegisteredLoggedIn)
            {
                showPressToStartOrLoginPanel();
                return;
            }

            ShowPanel(EPanel.LoginOrContinueAsGuest);
        }

        /// <summary>
        /// Pops from the top until the stack is empty, running each panel's hide; it relies on
        /// PopPanel removing the top entry on every pass.
        /// </summary>
        private void ClearPanelStack()
        {
            while (!ClientController.Instance.PanelStack.Empty)
            {
                SceneSingleton<MainMenu2>.Instance.PopPanel(ClientController.Instance.PanelStack.Top);
            }
        }

        /// <summary>
        /// A usable saved token leads to the one-click panel; otherwise the full login form is
        /// shown.
        /// </summary>
        private void showLoginKnownUserOrLoginPanel()
        {
            if (ClientController.Instance.CanLoginWithToken)
            {
                ShowPanel(EPanel.LoginKnownUser);
                return;
            }

            showLoginPanel();
        }

        public LoginWithGoogleClientTrusted LoginWithGoogleClientTrusted;

		public PlayerProfilePanel PlayerProfile;

		public Transform LoadInPanelParent;

        public Transform WelcomeLoadInPanelParent, BandLoadInPanelParent;
        /// <summary>
        /// Switched on by refreshBandPanelContainer while a band panel is current.
        /// </summary>
        public LerpToggleCanvasGroup BandPanelContainer;
        public WelcomePanel WelcomePanelPrefab;
		public PlayBuffetPanel PlayBuffetPanelPrefab;
		public CollectionBuffetPanel CollectionBuffetPanelPrefab;
        public StoryPanel StoryPanelPrefab;
		public BrawlPanel BrawlPanelPrefab;
		public PuzzlePanel PuzzlePanelPrefab;
		public Casual1v1Panel Casual1v1PanelPrefab;
		public Casual2v2Panel Casual2v2PanelPrefab;
		public GauntletPanel GauntletPanelPrefab;
		public ArenaPanel ArenaPanelPrefab;
		public TournamentSchedulePanel TourneySchedulePanelPrefab;
		public TournamentOrganizerPanel TourneyOrganizerPanelPrefab;
	    public PortraitSelectionUi PortraitSelectionUiPrefab;
        public PlayerProfileDetailsPanel PlayerProfileDetailsPanelPrefab;
		public DeckManager DeckManagerPrefab;
        public PlayerProgressionBandPanel PlayerProgressionPanelPrefab;
        public StoreBandPanel StoreBandPanelPrefab;
		public RankedPanel RankedPanelPrefab;
		public CommunityBandPanel CommunityPanelPrefab;
        public PathsPowersBandPanel PathsPowersPanelPrefab;

        public RectTransform SafeArea;
        public Text VersionText;
        public EscapeMenu EscapeMenu;
        public Text MainMenuTooltip;
        public Text MainMenuTooltip2;
		public Credits CreditsPanel;

        /// <summary>
        /// Created in place so the wrappers exist before Start; their inspector references fill the
        /// serialized fields inside them.
        /// </summary>
        public CLoginPanel LoginPanel = new CLoginPanel();
		public CLoginKnownUser LoginKnownUser = new CLoginKnownUser();
		public CLoginAlertPanel LoginAlertPanel = new CLoginAlertPanel();
		public CServerAnnouncementPanel ServerAnnouncements = new CServerAnnouncementPanel();
		public CRegisterPanel RegisterPanel = new CRegisterPanel();
		public CAccountUnverifiedPanel AccountUnverifiedPanel = new CAccountUnverifiedPanel();
		public CTFAPanel TFAPanel = new CTFAPanel();
		public CMessageBox MessageBox = new CMessageBox();
		public CLoginOrContinueAsGuestPanel LoginOrContinueAsGuestPanel = new CLoginOrContinueAsGuestPanel();
		public CChangeEmailPanel ChangeEmailPanel = new CChangeEmailPanel();
        public CWebGLLoginPanel WebGLLoginPanel = new CWebGLLoginPanel();

	    public TermsOfServicePrivacyPolicyDialog TermsOfServicePrivacyPolicyDialog;

	    public LoginLocalePanel LoginLocalePanel;

	    /// <summary>
	    /// Colours for the second tooltip line: default when valid, invalid for level or deck
	    /// problems, disabled when the match type is switched off.
	    /// </summary>
	    public Color MainMenuTooltip2DefaultColor = new Color32(181, 185, 160, 255);
		public Color MainMenuTooltip2InvalidColor = Color.red;
		public Color MainMenuTooltip2DisabledColor = Color.gray;

		public MainMenu2() : base()
		{
		}

		/// <summary>
		/// Builds both lookup tables once. Companions are forced on with a panel, cohabitable
		/// panels are left as they are if open, and priors are kept just below it. Example: Login
		/// lists TopBar and LoginLocalePanel as companions, so showing Login pushes and shows those
		/// two and hides every other panel.
		/// </summary>
		private void initPanelBehaviors()
		{
			if (panelLookup == null)
			{
				panelLookup = new Dictionary<string, EPanel>();
				foreach (EPanel p in Enum.GetValues(typeof(EPanel)))
				{
					// Dictionary.Add throws on a repeated key; each enum name occurs once, so
					// every value gets one entry.
					panelLookup.Add(Enum.GetName(typeof(EPanel), p), p);
				}
			}

			if (panelBehaviors == null)
			{
				panelBehaviors = new Dictionary<EPanel, PanelBehavior>();
				addPanelBehavior(EPanel.Welcome, showWelcomePanel, hideWelcomePanel, Panels(EPanel.TopBar));
				addPanelBehavior(EPanel.LoginOrContinueAsGuest, (p,i,o) => { LoginOrContinueAsGuestPanel.Show(); }, (p, i) => { LoginOrContinueAsGuestPanel.Hide(PanelFadeInTime); }, Panels(EPanel.TopBar, EPanel.LoginLocalePanel));
				addPanelBehavior(EPanel.TermsOfServicePrivacyPolicy, (p,i,o) => { TermsOfServicePrivacyPolicyDialog.Show(i); }, (p, i) => { TermsOfServicePrivacyPolicyDialog.Hide(i); }, Panels(EPanel.TopBar, EPanel.LoginLocalePanel));
				addPanelBehavior(EPanel.Login, (p, i, o) => { LoginPanel.Show(); }, (p, i) => { LoginPanel.Hide(i); }, Panels(EPanel.TopBar, EPanel.LoginLocalePanel));
				addPanelBehavior(EPanel.LoginKnownUser, (p, i, o) => { LoginKnownUser.Show(i); }, (p, i) => { LoginKnownUser.Hide(i); }, Panels(EPanel.TopBar, EPanel.LoginLocalePanel));
				addPanelBehavior(EPanel.LoginLocalePanel, (p, i, o) => { LoginLocalePanel.Show(i); }, (p, i) => { LoginLocalePanel.Hide(i); }, Panels(EPanel.TopBar));
                // TopBar and PlayerProfile tolerate almost every group, so they stay up under both
                // center and floating panels.
                addPanelBehavior(EPanel.TopBar, (p, i, o) => { showTopBar(); }, (p, i) => { hideTopBar(); }, cohabitablePanels: Panels(basicPanels, EPanel.Credits, floatingPanels, centerPanels, smallCenterPanels, childPanels));
                addPanelBehavior(EPanel.PlayerProfile, showPlayerProfile, hidePlayerProfile, cohabitablePanels: Panels(basicPanels, EPanel.Credits, floatingPanels, centerPanels, smallCenterPanels, childPanels));
				addPanelBehavior(EPanel.Credits, (p, i, o) => { CreditsPanel.Show(i); }, (p, i) => { CreditsPanel.Hide(i); }, cohabitablePanels: Panels(basicPanels, floatingPanels, smallCenterPanels));
				// This list is passed as Main's companion set: showing Main pushes and shows
				// TopBar, PlayerProfile, Credits, QuickLaunch and Announcements.
				List<EPanel> clearOnHidePanels = new List<EPanel> { EPanel.TopBar, EPanel.PlayerProfile, EPanel.Credits, EPanel.QuickLaunch, EPanel.Announcements};
				addPanelBehavior(EPanel.Main, (p, i, o) => {}, (p, i) => {}, clearOnHidePanels, Panels(basicPanels, EPanel.Credits, floatingPanels));
				addPanelBehavior(EPanel.QuickLaunch, (p, i, o) => { showQuickLaunchPanel(p, i); }, hideQuickLaunchPanel, cohabitablePanels: Panels(basicPanels, EPanel.Credits, floatingPanels));
				addPanelBehavior(EPanel.Announcements, (p, i, o) => { showAnnouncementsPanel(i); }, (p, i) => { hideAnnouncementsPanel(i); }, cohabitablePanels: Panels(basicPanels, EPanel.Credits, floatingPanels));
				addPanelBehavior(EPanel.RegisterPanel, (p, i, o) => { RegisterPanel.Show(i); }, (p, i) => { RegisterPanel.Hide(i); }, cohabitablePanels: Panels(basicPanels, EPanel.Credits, floatingPanels));
				addPanelBehavior(EPanel.AccountUnverifiedPanel, (p, i, o) => { AccountUnverifiedPanel.Show(i); }, (p, i) => { AccountUnverifiedPanel.Hide(i); }, cohabitablePanels: Panels(basicPanels, EPanel.Credits, floatingPanels));
				addPanelBehavior(EPanel.ChangeEmail, (p, i, o) => { ChangeEmailPanel.OnPanelPushed(); }, (p, i) => { ChangeEmailPanel.OnPanelPopped(i); }, cohabitablePanels: Panels(basicPanels, EPanel.Credits));
				addPanelBehavior(EPanel.ResetPasswordPanel, (p, i, o) => { showResetPasswordPanel(p, i); }, hideResetPasswordPanel, cohabitablePanels: Panels(basicPanels, EPanel.Credits));
				// Only basic panels and Credits may stay up beside the modal, so showing it hides
				// the login form and similar panels while leaving them on the stack.
				addPanelBehavior(EPanel.CancelModalPanel, (p, i, o) => { CancelModalPanel.InstantiateAndShow(LoadInPanelParent, p, i); }, (p, i) => { if (CancelModalPanel.IsInstantiated) CancelModalPanel.Instance.HideIfVisible(p, i); }, cohabitablePanels: Panels(basicPanels, EPanel.Credits));
                addPanelBehavior(EPanel.LinkRegisterRhinoAccountPanel, (p, i, o) => { LinkRegisterRhinoAccount.InstantiateAndShow(LoadInPanelParent, p, i); }, (p, i) => { if (LinkRegisterRhinoAccount.IsInstantiated) LinkRegisterRhinoAccount.Instance.HideIfVisible(p, i); }, cohabitablePanels: Panels(basicPanels, EPanel.Credits));
				addPanelBehavior(EPanel.PlayerProfileMenu, showPlayerProfileMenu, hidePlayerProfileMenu, cohabitablePanels: Panels(basicPanels));
				addPanelBehavior(EPanel.PlayerProgression, (p, i, o) => { showPlayerProgressionPanel(p, i, o); }, hidePlayerProgressionPanel, cohabitablePanels: Panels(basicPanels));
				addPanelBehavior(EPanel.DeckSelect, (p, i, o) => { showDeckSelect(p, i); }, hideDeckSelect, cohabitablePanels: Panels(basicPanels));
				addPanelBehavior(EPanel.RegisterInGamePanel, (p, i, o) => { showRegisterInGamePanel(p, i); }, hideRegisterInGamePanel, cohabitablePanels: Panels(basicPanels));
				addPanelBehavior(EPanel.Community, showCommunity, hideCommunity, cohabitablePanels: Panels(basicPanels));
				// With CollectionMenu as a prior, closing PathsPowers returns to the collection
				// menu.
				addPanelBehavior(EPanel.PathsPowers, (p, i, o) => { showPathsPowers(p, i); }, hidePathsPowers, cohabitablePanels: Panels(basicPanels), priorPanels: Panels(EPanel.CollectionMenu));
				addPanelBehavior(EPanel.LoginNotification, LoginNotificationPanel.PanelStackShow, LoginNotificationPanel.PanelStackHide, cohabitablePanels: Panels(basicPanels, EPanel.Credits));
				addPanelBehavior(EPanel.ClosedBetaAccessRequiredPanel, ClosedBetaAccessRequiredPanel.PanelStackShow, ClosedBetaAccessRequiredPanel.PanelStackHide, cohabitablePanels: Panels(basicPanels, EPanel.Credits));
				addPanelBehavior(EPanel.PlayMenu, (p, i, o) => { showPlayMenu(p, i); }, hidePlayMenu, cohabitablePanels: Panels(basicPanels));
				addPanelBehavior(EPanel.CollectionMenu, (p, i, o) => { showCollectionMenu(p, i); }, hideCollectionMenu, cohabitablePanels: Panels(basicPanels));
				addPanelBehavior(EPanel.Store, (p, i, o) => { showStorePanel(p, i, o); }, hideStorePanel, cohabitablePanels: Panels(basicPanels));
				// These play-mode panels name PlayMenu as their prior, so backing out of any of
				// them lands on the play menu.
				addPanelBehavior(EPanel.Story, (p, i, o) => { showStoryPanel(p, i); }, hideStoryPanel, cohabitablePanels: Panels(basicPanels), priorPanels: Panels(EPanel.PlayMenu));
				addPanelBehavior(EPanel.Casual1v1, showCasual1v1Panel, hideCasual1v1Panel, cohabitablePanels: Panels(basicPanels), priorPanels: Panels(EPanel.PlayMenu));
				addPanelBehavior(EPanel.Casual2v2, showCasual2v2Panel, hideCasual2v2Panel, cohabitablePanels: Panels(basicPanels), priorPanels: Panels(EPanel.PlayMenu));
				addPanelBehavior(EPanel.Brawl, (p, i, o) => { showBrawlPanel(p, i); }, hideBrawlPanel, cohabitablePanels: Panels(basicPanels), priorPanels: Panels(EPanel.PlayMenu));
				addPanelBehavior(EPanel.Trials, (p, i, o) => { showTrialsPanel(p, i); }, hideTrialsPanel, cohabitablePanels: Panels(basicPanels), priorPanels: Panels(EPanel.PlayMenu));
				addPanelBehavior(EPanel.TourneySchedule, (p, i, o) => { showTourneySchedulePanel(p, i); }, hideTourneySchedulePanel, cohabitablePanels: Panels(basicPanels), priorPanels: Panels(EPanel.PlayMenu));
				addPanelBehavior(EPanel.TourneyOrganizer, (p, i, o) => { showTourneyOrganizerPanel(p, i); }, hideTourneyOrganizerPanel, cohabitablePanels: Panels(basicPanels), priorPanels: Panels(EPanel.PlayMenu));
				addPanelBehavior(EPanel.Puzzle, (p, i, o) => { showPuzzlePanel(p, i, o); }, hidePuzzlePanel, cohabitablePanels: Panels(basicPanels), priorPanels: Panels(EPanel.PlayMenu));
				addPanelBehavior(EPanel.Gauntlet, (p, i, o) => { showGauntletPanel(p, i); }, hideGauntletPanel, cohabitablePanels: Panels(basicPanels), priorPanels: Panels(EPanel.PlayMenu));
				addPanelBehavior(EPanel.Arena, (p, i, o) => { showArenaPanel(p, i); }, hideArenaPanel, cohabitablePanels: Panels(basicPanels), priorPanels: Panels(EPanel.PlayMenu));
				addPanelBehavior(EPanel.Ranked, showRankedPanel, hideRankedPanel, cohabitablePanels: Panels(basicPanels), priorPanels: Panels(EPanel.PlayMenu));
				addPanelBehavior(EPanel.PlayerProfileDetails, showPlayerProfileDetails, hidePlayerProfileDetails, cohabitablePanels: Panels(basicPanels));
				addPanelBehavior(EPanel.PortraitSelect, (p, i, o) => { showPortraitSelect(p, i); }, (p, i) => { hidePortraitSelect(i); }, cohabitablePanels: Panels(basicPanels));
			}
		}

		/// <summary>
		/// Registering the same panel twice fails the Verify and is ignored, so the first callbacks
		/// win; null sets leave the behavior's lists empty.
		/// </summary>
		private void addPanelBehavior(EPanel panel, Action<bool, bool, object> showFn, Action<bool, bool> hideFn, IEnumerable<EPanel> companionPanels = null, IEnumerable<EPanel> cohabitablePanels = null, IEnumerable<EPanel> priorPanels = null)
		{
			if (XDebug.Verify(!panelBehaviors.ContainsKey(panel)))
			{
				PanelBehavior b = new PanelBehavior(panel);
				b.Show = showFn;
				b.Hide = hideFn;
				if (companionPanels != null)
				{
					foreach (EPanel p in companionPanels)
					{
						b.Companions.Add(p);
					}
				}

				if (cohabitablePanels != null)
				{
					foreach (EPanel p in cohabitablePanels)
					{
						b.Cohabitable.Add(p);
					}
				}

				if (priorPanels != null)
				{
					foreach (EPanel p in priorPanels)
					{
						b.Priors.Add(p);
					}
				}

				panelBehaviors.Add(panel, b);
			}
		}

        /// <summary>
        /// True when the current panel's behavior does not list the given panel as cohabitable. A
        /// missing behavior fails the Verify and gives false.
        /// </summary>
        public bool IsBlocked(EPanel panel)
        {
            var behavior = ClientController.Instance.CurrentPanel;
            PanelBehavior b;
            return (XDebug.Verify(panelBehaviors.TryGetValue(behavior, out b) && b.Cohabitable != null) && !b.Cohabitable.Contains(panel));
        }

        /// <summary>
        /// Clears the saved login except the email and turns off Remember Me. After the Google
        /// client logout completes, it disconnects and reloads the main menu.
        /// </summary>
        private void LogOut()
        {
            ShowCancelModalPanel(Localization.Get("Menu_LoggingOut"), true);

            ClientController.Instance.ClearLoginInfoExceptEmail();
            ClientController.Instance.RememberMe = false;

            LoginWithGoogleClientTrusted.Logout(() =>
            {
                Disconnect();
			});
        }

        /// <summary>
        /// Setting AllowAutoConnect to false keeps the reloaded menu from logging straight back in
        /// with the token, since startLogin checks it.
        /// </summary>
        private void Disconnect()
        {
            ClientController.Instance.Disconnect();
			ClientController.Instance.AllowAutoConnect = false;

			UnregisterLoggedInMessageHandlers();

            ClientController.Instance.LoadMainMenu();
        }

		/// <summary>
		/// Detaches what Start and the login path registered on ClientController, whose delegates
		/// would otherwise keep pointing at this destroyed menu; the IsInstantiated check covers
		/// the controller being gone first.
		/// </summary>
		public override void OnDestroy()
		{
            UnregisterLoggedInMessageHandlers();

			if (ClientController.IsInstantiated)
			{
				ClientController.Instance.MessageHandler.Unregister(EMessage.GetPlayerData, onGetPlayerData);
				ClientController.Instance.MessageHandler.Unregister(EMessage.GetInventory, onGetPlayerData);
				ClientController.Instance.MessageHandler.Unregister(EMessage.GetDeck, onGetPlayerData);
                ClientController.Instance.GuestAccountRegistrationStatusChanged -= OnGuestAccountRegistrationStatusChanged;
				ClientController.Instance.OnMatchQueueActvityFlagsChanged -= RefreshQuickLaunchPanel;
			}

			LoginAlertPanel.Dispose();

			base.OnDestroy();
		}

        /// <summary>
        /// The three callbacks are assigned, not added, so they replace whatever was set before;
        /// UnregisterLoggedInMessageHandlers sets them back to null.
        /// </summary>
        private void RegisterLoggedInMessageHandlers()
        {
            ClientController.Instance.OnDisconnect = onLoggedInDisconnect;
            ClientController.Instance.OnReconnectSuccess = onReconnectSuccess;
            ClientController.Instance.OnReconnectFailed = onReconnectFailed;

			ClientController.Instance.DefaultMessageHandler.Register(EMessage.Error, onErrorMessage);
		}

		private void UnregisterLoggedInMessageHandlers()
        {
            if (ClientController.IsInstantiated)
            {
                ClientController.Instance.OnDisconnect = null;
                ClientController.Instance.OnReconnectSuccess = null;
                ClientController.Instance.OnReconnectFailed = null;

				ClientController.Instance.DefaultMessageHandler.Unregister(EMessage.Error, onErrorMessage);
			}
		}

		/// <summary>
		/// Shared entry after any login, and when the scene opens already logged in. It drops the
		/// modal and code panel, forgets a pending OAuth login and rebuilds the stack, then
		/// requests fresh data; onGetPlayerData finishes the menu when that data arrives.
		/// </summary>
		internal void onLogin(bool isLogin)
		{
            PopPanel(EPanel.CancelModalPanel);

            TFAPanel.Hide(PanelFadeInTime);
		    PendingOAuthLoginData.PersistedData = null;
            ClearPanelStack();
			setCurrentMenuFromSubscene();
			if (ClientController.Instance.IsLoggedIn)
				RegisterLoggedInMessageHandlers();
		    ClientController.Instance.SendTimeZone();
		    ClientController.Instance.ClearLocalPlayerSave();
		    ClientController.Instance.RetrievePlayerData(true);
            ClientController.Instance.GetInventory();
			ServerAnnouncements.TryShow();
            // A reconnect already under way starts the delayed lost-connection dialog, as a new
            // disconnect would.
            if (ClientController.Instance.IsReconnecting)
            {
                onLoggedInDisconnect();
            }
        }

		/// <summary>
		/// Login error texts waiting to be shown one after another in the message box.
		/// </summary>
		private readonly Queue<string> loginErrorMessages = new Queue<string>();

		/// <summary>
		/// Starts the display chain only when none is running; each dismissal shows the next
		/// message after the fade time.
		/// </summary>
		private void EnqueueLoginError(string message)
		{
			loginErrorMessages.Enqueue(message);
			if (!displayingLogingErrors)
			{
				displayingLogingErrors = true;
				DisplayNextLoginErrorMessage();
			}
		}

		private void DisplayNextLoginErrorMessage()
		{
			if (loginErrorMessages.Count > 0)
			{
				string message = loginErrorMessages.Dequeue();
				MessageBox.Show(message, () =>
				{
                    this.DoAfterDelay(PanelFadeInTime, () => { DisplayNextLoginErrorMessage(); });
				});
			}
			else if (TFAPanel.IsActive)
			{
				TFAPanel.Show();
			}
			else
			{
				ResetConnectionDialogs();
			}
			displayingLogingErrors = false;
		}

		/// <summary>
		/// Sets the menu-dialog modal state, then shows the lost-connection box whose Cancel clears
		/// that state and disconnects.
		/// </summary>
		private void showReconnectStatus()
		{
            ModalStates.Instance.Set(ModalState.MenuDialog);

			MessageBox.Show(Localization.Get("MainMenu_ConnectionLost"), Localization.Get("Cancel"), () =>
			{
			    ModalStates.Instance.Clear(ModalState.MenuDialog);

				Disconnect();
			});
		}

		/// <summary>
		/// Hides the lost-connection box only if its modal state is active, and cancels a dialog
		/// still waiting for its delay.
		/// </summary>
		private void hideDisconnectDialog()
		{
			if (ModalStates.Instance.IsActive(ModalState.MenuDialog))
			{
				ModalStates.Instance.Clear(ModalState.MenuDialog);

				MessageBox.Hide(PanelFadeInTime);
			}

			this.SafeStopCoroutine(ref disconnectDialogCoroutine);
		}

		private Coroutine disconnectDialogCoroutine;
		/// <summary>
		/// A disconnect shows its dialog only after 3 s, so a reconnect within that time cancels it
		/// before anything appears.
		/// </summary>
		private const float reconnectDialogDelay = 3.0f;

		private void onLoggedInDisconnect()
		{
			hideDisconnectDialog();
			disconnectDialogCoroutine = this.DoAfterDelay(reconnectDialogDelay, () => showReconnectStatus());
		}

		private void onReconnectSuccess(ReconnectResponseMessage message)
		{
			hideDisconnectDialog();
		}

		/// <summary>
		/// A failed reconnect clears every panel and shows a box whose OK disconnects and reloads
		/// the menu.
		/// </summary>
		private void onReconnectFailed(string error)
		{
			hideDisconnectDialog();

			ClearPanelStack();

			ModalStates.Instance.Set(ModalState.MenuDialog);

			MessageBox.Show(Localization.Get("MainMenu_FailedToReconnect"), () =>
			{
				ModalStates.Instance.Clear(ModalState.MenuDialog);

				Disconnect();
			});
		}

		public void showTopBar()
        {
            if (TopBar.IsInstantiated)
                TopBar.Instance.Show(false);
        }

        public void hideTopBar()
        {
            if (TopBar.IsInstantiated)
                TopBar.Instance.Hide(false);
        }

        /// <summary>
        /// Picks the account prompt: pending verification gets the unverified panel, a guest gets
        /// the register panel, and a registered account has both popped. Prompts go through
        /// ShowPanelSuppressed so they do not replace what is on screen. Registration change events
        /// are followed only while the account is a guest.
        /// </summary>
        public void ShowPlayerProfileAndMainMenu()
		{
			if (XDebug.Verify(ClientController.Instance.HasPlayerData))
			{
				PlayerData pd = ClientController.Instance.PlayerData;
                if (pd.IsAccountPendingVerification)
                {
					ShowPanelSuppressed(EPanel.AccountUnverifiedPanel);
                }
				else if (pd.IsGuestAccount)
				{
					ShowPanelSuppressed(EPanel.RegisterPanel);
				}
				else
				{
					PopPanel(EPanel.RegisterPanel);
					PopPanel(EPanel.AccountUnverifiedPanel);
				}
			}

            if (ClientController.Instance.PlayerData.IsGuestAccount)
			{
                ClientController.Instance.GuestAccountRegistrationStatusChanged += OnGuestAccountRegistrationStatusChanged;
			}
            else
            {
                ClientController.Instance.GuestAccountRegistrationStatusChanged -= OnGuestAccountRegistrationStatusChanged;
			}

            // A guest's profile band carries the registration-pending notice with its resend button.
            if (GuestAccountRegisterPendingButton == null && ClientController.Instance.PlayerData.IsGuestAccount && GuestAccountRegisterPendingButtonPrefab != null)
                GuestAccountRegisterPendingButton = Instantiate(GuestAccountRegisterPendingButtonPrefab, PlayerProfile.transform, false);
            // An existing pending-registration button is refreshed even when it was just created.
            if (GuestAccountRegisterPendingButton != null)
			{
				GuestAccountRegisterPendingButton.OnEmailUpdated();
			}

			RefreshQuickLaunchPanel();
            showCurrentMenu();
		}

		/// <summary>
		/// Handles all three data messages and waits until both player data and inventory exist. A
		/// pending 2v2 challenge or a queued match opens its panel only from Main; a new player
		/// gets Welcome; everyone else gets the normal menu and any login notification.
		/// </summary>
		private void onGetPlayerData(NetMessage untypedMessage)
        {
            if (!this.ExistsInScene() || !isActiveAndEnabled)
                return;

            if (!ClientController.Instance.HasPlayerData || !ClientController.Instance.HasInventory)
				return;

			TopBar.Instance.ShowCurrencyPanel(true);

            // A non-mob player with no difficulty is treated as new.
            bool startNewPlayer = !ClientController.Instance.IsMob && ClientController.Instance.Difficulty == GameDifficulty.None;
			if (startNewPlayer)
			{
				// existing players might be preserved
				if (ClientController.Instance.HasMissionState && !ClientController.Instance.MissionState.HasCombatMission)
				{
					// Mission state without a combat mission marks an existing player: difficulty
					// is set to Hard and the welcome flow is skipped.
					startNewPlayer = false;
					ClientController.Instance.SetDifficulty(GameDifficulty.Hard);
				}
			}

			if (ClientController.GetActiveChallengeState(out Challenge challenge, out Challenger challenger, MatchType.TwoHG))
			{
                if (ClientController.Instance.CurrentPanel == EPanel.Main)
				{
					ShowPanel(EPanel.Casual2v2);
				}
				// else waiting for user to back out of some menu, then we will auto pop this
			}
			else if (ClientController.Instance.IsMatchOnDeck)
			{
				if (ClientController.Instance.CurrentPanel == EPanel.Main)
				{
					ShowMatchQueuePanel();
				}
				// else waiting for user to back out of some menu, then we will auto pop this
			}
			else if (startNewPlayer)
			{
				ShowPanel(EPanel.Welcome);
			}
			else
			{
				ShowPlayerProfileAndMainMenu();
                LoginNotificationPanel.TryShow();
			}
        }
		
		/// <summary>
		/// True only for a non-mob player who has completed neither the tutorial nor the first
		/// story mission, has not had it auto-started this login, and has no story, brawl or puzzle
		/// game in progress.
		/// </summary>
		public bool ShouldStartWelcomeMissionImmediately
		{
			get
			{
				PlayerData pd = ClientController.Instance.PlayerData;
				if (pd != null)
				{
					return !ClientController.Instance.IsMob && 
						   !pd.Missions.IsComplete(MissionDatabase.Tutorial001Guid) &&
						   !pd.Missions.IsComplete(MissionDatabase.Story001Guid) &&
						   !ClientController.Instance.HasStartedWelcomeMissionImmediatelyOnLogin &&
						   !ClientController.Instance.StoryGameInProgress &&
						   !ClientController.Instance.BrawlGameInProgress && 
						   !ClientController.Instance.PuzzleGameInProgress;
				}

				return false;
			}
		}

		/// <summary>
		/// Clears the band panels first, then opens the panel for the queued match type; other
		/// types only log a warning.
		/// </summary>
		public void ShowMatchQueuePanel()
		{
			if (!XDebug.Verify(ClientController.Instance.InMatchQueue))
				return;

		    popAllBandPanels();
			switch (ClientController.Instance.MatchQueueMatchType)
			{
				case MatchType.Arena:
					ShowPanel(EPanel.Arena);
					break;
				case MatchType.TwoHG:
					ShowPanel(EPanel.Casual2v2);
					break;
				case MatchType.Ranked:
					ShowPanel(EPanel.Ranked);
					break;
				case MatchType.Versus:
					ShowPanel(EPanel.Casual1v1);
					break;
                default:
                    XDebug.LogWarning($"Unhandled match type {ClientController.Instance.MatchQueueMatchType}.");
                    break;
			}
		}

		/// <summary>
		/// Marks the auto-start as done before beginning, so ShouldStartWelcomeMissionImmediately
		/// turns false for this login.
		/// </summary>
		public void BeginWelcomeMission(MissionData missionData)
		{
			ClientController.Instance.HasStartedWelcomeMissionImmediatelyOnLogin = true;
		    ClientController.Instance.BeginStoryMission(missionData);
		}

		/// <summary>
		/// Swaps the account prompts as the registration status changes, popping the old one with
		/// showCurrent so the menu is shown again. The pending-registration button is refreshed for
		/// a guest and destroyed otherwise.
		/// </summary>
		void OnGuestAccountRegistrationStatusChanged(object sender, EventArgs args)
		{
			PlayerData pd = ClientController.Instance.PlayerData;
			if (pd != null)
			{
				if (pd.IsAccountPendingVerification)
				{
					PopPanel(EPanel.RegisterPanel, true);
					ShowPanelSuppressed(EPanel.AccountUnverifiedPanel);
				}
				else if (pd.IsGuestAccount)
				{
					PopPanel(EPanel.AccountUnverifiedPanel, true);
					ShowPanelSuppressed(EPanel.RegisterPanel);
				}
				else
				{
					PopPanel(EPanel.RegisterPanel);
					PopPanel(EPanel.AccountUnverifiedPanel, true);
				}
			}

            if (ClientController.Instance.PlayerData.IsGuestAccount)
			{
				if (GuestAccountRegisterPendingButton != null)
				{
					GuestAccountRegisterPendingButton.OnEmailUpdated();
				}
			}
			else
			{
				GameObjectUtil.SafeDestroy(ref GuestAccountRegisterPendingButton);
			}
		}

		public void OnBackButtonPressed()
		{
			EscapeMenu.ToggleEscapeMenu();
		}

		/// <summary>
		/// Only band panels are popped here. On the 2v2 screen, TryEscape may handle the key first,
		/// which lets that screen leave its queue instead of being popped.
		/// </summary>
		public bool TryPopBandPanel()
		{
		    if (BandPanels.Contains(ClientController.Instance.CurrentPanel))
		    {
                // Casual2 queue screen needs to back out of queue instead of generically popping panel
		        if (ClientController.Instance.CurrentPanel == EPanel.Casual2v2 && Casual2v2Panel.IsInstantiated && Casual2v2Panel.Instance.TryEscape())
		            return true;

                PopPanel(ClientController.Instance.CurrentPanel, true);
                return true;
		    }

            return false;
        }

        /// <summary>
        /// Escape is handled in this order: ignored without application focus, then modal states,
        /// then the top band panel, then the escape menu.
        /// </summary>
        public void EscapeKeyHandler()
		{
            if (!Application.isFocused)
                return;

            if (ModalStates.TryEscape())
			    return;

            if (TryPopBandPanel())
                return;

            EscapeMenu.ToggleEscapeMenu();
        }

		/// <summary>
		/// Localizes the server's error when it is a known key and reshows the current menu after
		/// the dialog is dismissed.
		/// </summary>
		private void onErrorMessage(NetMessage untypedMessage)
		{
			var message = untypedMessage as ErrorMessage;
			if (!XDebug.Verify(message != null))
				return;

		    string errorMessageText = message.Error;
		    if (Localization.HasKey(errorMessageText))
		        errorMessageText = Localization.Get(errorMessageText);

		    GameDialog.Show(errorMessageText, Localization.Get("OK"), tok => { GameDialog.Hide(tok); showCurrentMenu(); });
		}

		/// <remarks>
		/// Called by XButton ClickAction.
		/// </remarks>
		public void OnClickLogoutButton()
		{
			GameDialog.Show(Localization.Get("MainMenu_LogoutConfirmation"), Localization.Get("MainMenu_Logout"), LogoutConfirmClicked, Localization.Get("Cancel"), tok => GameDialog.Hide(tok));
		}

		/// <summary>
		/// Hides the confirmation dialog, then starts the logout.
		/// </summary>
		private void LogoutConfirmClicked(int dialogToken)
		{
			GameDialog.Hide(dialogToken);
			LogOut();
		}

		/// <summary>
		/// Null tooltips become empty strings; the colour applies only to the second line.
		/// </summary>
		private void setTooltip(string tooltip, string tooltip2, Color color)
		{	
            if (XDebug.Verify(MainMenuTooltip != null))
				MainMenuTooltip.text = tooltip == null ? "" : tooltip;

            if (XDebug.Verify(MainMenuTooltip2 != null))
			{
				MainMenuTooltip2.text = tooltip2 == null ? "" : tooltip2;
			    MainMenuTooltip2.color = color;
			}
        }

		/// <summary>
		/// Same as showLoginKnownUserOrLoginPanel.
		/// </summary>
		private void showPressToStartOrLoginPanel()
		{
            showLoginKnownUserOrLoginPanel();
		}

		/// <summary>
		/// The Welcome panel is created under its own parent, not the band parent.
		/// </summary>
		private void showWelcomePanel(bool pushed, bool immediate, object param = null)
		{
			WelcomePanel.InstantiateAndShow(WelcomePanelPrefab, WelcomeLoadInPanelParent, pushed, immediate);
		}

		private void hideWelcomePanel(bool removed, bool immediate)
		{
			if (WelcomePanel.IsInstantiated && WelcomePanel.Instance.IsActive())
				WelcomePanel.Instance.Hide(removed, immediate);
		}

		public bool ProfileHasCue() { return false; }
		public bool DecksHasCue() { return false; }
		public bool CollectionsHasCue() { return CardsHasCue() || PacksHasCue(); }
		public bool CardsHasCue() { return ClientController.Instance.HasNewCards(); }
		/// <summary>
		/// A cue shows when packs exist and DisplayCueValuePacks is 0. PacksMenuClick stores the
		/// pack count at each visit and this method lowers it when packs are used. Example: a visit
		/// with 3 packs stores 3, with no cue; opening all 3 lowers it to 0; gaining 1 pack then
		/// gives 0 stored and 1 owned, so the cue shows.
		/// </summary>
		public bool PacksHasCue()
		{
			if (!ClientController.Instance.HasInventory)
				return false;

			int volume = GetPackCount();

            // Reset cue if we sold/redeemed a pack
            if (ClientController.Instance.DisplayCueValuePacks > volume)
				ClientController.Instance.DisplayCueValuePacks = volume;

			return ClientController.Instance.DisplayCueValuePacks == 0 && volume > 0;
		}
		public bool PortraitsHasCue() { return false; }
        public bool PathsPowersHasCue() { return false; }

		public bool GalleryHasCue() { return false; }
		/// <summary>
		/// Play is cued when story, gauntlet or arena is.
		/// </summary>
		public bool PlayHasCue() { return StoryHasCue() || GauntletHasCue() || ArenaHasCue(); }
		/// <summary>
		/// A story cue requires Story to pass MenuValidate as well as a combat mission in the
		/// mission state.
		/// </summary>
		public bool StoryHasCue()
		{
			return MenuValidate(EPanel.Story) &&
			       ClientController.Instance.HasMissionState &&
			       ClientController.Instance.MissionState.HasCombatMission;
		}
		public bool GauntletHasCue() { return ClientController.Instance.GauntletInProgress; }
		public bool ArenaHasCue() { return ClientController.Instance.ArenaInProgress; }
		public bool BrawlHasCue() { return ClientController.Instance.BrawlGameInProgress; }
		public bool PuzzleHasCue() { return Puzzle.PuzzleHasCue(ClientController.Instance.PuzzleProgress, ClientController.Instance.PlayerLevel);}
		public bool TourneyHasCue() { return false; }
		public bool Casual1v1HasCue() { return false; }
		public bool Casual2v2HasCue() { return false; }
		public bool RankedHasCue() { return false; }

		/// <summary>
		/// Cues when gold first reaches a core pack's price since the last store visit. Example:
		/// price 100 and a visit with 80 gold stores 80; earning up to 120 gives 80 &lt; 100 and
		/// 120 ≥ 100, so the cue shows. Spending down to 50 lowers the stored value to 50, so the
		/// cue can return later.
		/// </summary>
		public bool StoreHasCue()
		{
		    if (ClientController.Instance.IsMob)
		        return false;

		    if (!ClientController.Instance.HasPlayerData)
		        return false;

		    int costOfNextPack = getCorePackPrice();

            // Reset cue if we spent gold
		    if (ClientController.Instance.DisplayCueValueGold > ClientController.Instance.Gold)
		        ClientController.Instance.DisplayCueValueGold = ClientController.Instance.Gold;

		    return ClientController.Instance.DisplayCueValueGold < costOfNextPack && ClientController.Instance.Gold >= costOfNextPack;
		}

		/// <summary>
		/// A null result from the weekly chest's CanOpen counts as the chest being openable, which
		/// alone cues quests for non-mob players.
		/// </summary>
		public bool QuestsHasCue()
		{
			if (!ClientController.Instance.IsMob && ClientController.Instance.SStoreWeeklyChest.CanOpen() == null)
				return true;

			return DailyMissionsHasCue() || FactionMissionsHasCue() || AchievementsHasCue() || LevelUpRewardsHasCue() || MaatRewardsHasCue();
		}

		public bool DailyMissionsHasCue()
		{
			return ClientController.IsInstantiated && ClientController.Instance.CueDailyMissions;
		}

		public bool FactionMissionsHasCue()
        {
            return ClientController.IsInstantiated && ClientController.Instance.HasDailyMissionCollection && ClientController.Instance.CueFactionMissions;
		}

		public bool AchievementsHasCue()
		{
			return HasAchievementsToCollect();
		}

		public bool LevelUpRewardsHasCue()
		{
			return ClientController.IsInstantiated && ClientController.Instance.HasLevelUpRewardsToCollect();
		}

		public bool MaatRewardsHasCue()
		{
			return ClientController.IsInstantiated && ClientController.Instance.HasMaatRewardsToCollect();
		}

		public bool SocialHasCue() { return false; }

		/// <summary>
		/// True when any challenger in the social data has not accepted yet.
		/// </summary>
		public bool SocialHasChallengeCue()
		{
            if (ClientController.IsInstantiated)
            {
                ClientSocial social = ClientController.Instance.Social;
                if (social != null && social.Challengers != null && social.Challengers.Count > 0)
                {
                    foreach (var challenger in social.Challengers.Values)
                    {
                        if (!challenger.Accepted)
                            return true;
                    }
                }
            }
            return false;
        }
		
		/// <summary>
		/// In standalone play the profile's override is cleared before the refresh.
		/// </summary>
		private void showPlayerProfile(bool pushed, bool immediate, object param = null)
		{
            if (XDebug.Verify(PlayerProfile != null))
            {
				if (ClientController.Instance.IsStandAlone)
				{
					PlayerProfile.SetOverride(null);
				}
                PlayerProfile.Refresh();
                PlayerProfile.Show(immediate);
            }
		}

        private void hidePlayerProfile(bool popped, bool immediate)
        {
            PlayerProfile.Hide(immediate);
        }

		/// <summary>
		/// Returns 0 when the store entry or its item link is missing. StoreHasCue then compares
		/// the stored gold with 0, which is false for any non-negative amount, so no store cue
		/// shows.
		/// </summary>
		private int getCorePackPrice()
		{
			StoreDisplayData storeDisplay = StoreDisplayDatabase.Instance.GetByName("CardPackCore");
			if (!XDebug.Verify(storeDisplay != null && storeDisplay.ItemLink != null))
				return 0;

			return storeDisplay.ItemLink.GetPrice(Currency.Gold);
		}

		/// <summary>
		/// Online, the flag alone decides. Standalone, a saved brawl game must also exist;
		/// otherwise the flag is cleared and false is returned, so the flag is corrected on its
		/// first check.
		/// </summary>
		private bool hasBrawlGameInProgress()
		{
			if (!ClientController.Instance.BrawlGameInProgress)
				return false;

			if (ClientController.Instance.IsStandAlone)
			{
				if (ClientController.Instance.SavedGameState == null)
				{
					ClientController.Instance.BrawlGameInProgress = false;
					return false;
				}

                GameSetup gameSetup = ClientController.Instance.SavedGameState.GameSetup;
                if (!XDebug.Verify(gameSetup != null))
				{
					ClientController.Instance.BrawlGameInProgress = false;
					return false;
				}

                if (!XDebug.Verify(gameSetup.MatchType == MatchType.Brawl))
				{
					ClientController.Instance.BrawlGameInProgress = false;
					return false;
				}
			}

			return true;
		}

		/// <summary>
		/// Same checks as the brawl version, applied to the saved puzzle state and the Puzzle match
		/// type.
		/// </summary>
		private bool hasPuzzleGameInProgress()
		{
			if (!ClientController.Instance.PuzzleGameInProgress)
				return false;

			if (ClientController.Instance.IsStandAlone)
			{
				if (ClientController.Instance.SavedPuzzleState == null)
				{
					ClientController.Instance.PuzzleGameInProgress = false;
					return false;
				}

                GameSetup gameSetup = ClientController.Instance.SavedPuzzleState.GameSetup;
                if (!XDebug.Verify(gameSetup != null))
				{
					ClientController.Instance.PuzzleGameInProgress = false;
					return false;
				}

                if (!XDebug.Verify(gameSetup.MatchType == MatchType.Puzzle))
				{
					ClientController.Instance.PuzzleGameInProgress = false;
					return false;
				}
			}

			return true;
		}

		/// <summary>
		/// The quick-launch panel is refreshed once the saved game has been continued.
		/// </summary>
		private void quicklaunchContinueGame()
		{
			ClientController.Instance.ContinueSavedGame(() => {
				RefreshQuickLaunchPanel();
			});
		}

		private void quicklaunchContinuePuzzle()
		{
			ClientController.Instance.ContinueSavedPuzzle(() => {
				RefreshQuickLaunchPanel();
			});
		}
		/// <summary>
		/// Data for one quick-launch suggestion. Title, Name, Background and ButtonAction are what
		/// showQuickLaunchPanel passes on to QuickLaunchPanel.Show.
		/// </summary>
		public class QuickLaunchInfo
		{
			public string Title;
			public string Name;
			public string Button;
			public GUID Background;
			public Action ButtonAction;

			public QuickLaunchInfo(string title, string name, string button, GUID background, Action action)
			{
				Title = title;
				Name = name;
				Button = button;
				Background = background;
				ButtonAction = action;
			}
		}

        /// <summary>
        /// Returns the first suggestion that applies, in this order: story in progress, faction
        /// pick, special event, faction claims, level rewards, Maat rewards, daily missions to
        /// collect, achievements, weekly chest, queue activity, brawl, puzzle game, unviewed daily
        /// missions, gauntlet, trials, next story mission, puzzle cue, unusable deck, store, packs.
        /// Mob clients, clients without player data and clients where none applies get null.
        /// </summary>
        public QuickLaunchInfo GetQuickLaunchToDisplay()
		{
			if (ClientController.Instance.IsMob)
				return null;

			if (!ClientController.Instance.HasPlayerData)
				return null;

            MissionData inProgressMission = ClientController.Instance.GetStoryGameInProgress();
            if (inProgressMission != null)
            {
                return new QuickLaunchInfo("ResumeStory", inProgressMission.Name, "Continue", inProgressMission.QuicklaunchFraming, quicklaunchContinueGame);
            }

			// pick faction
            if (ClientController.Instance.HasDailyMissionCollection && !ClientController.Instance.HasFactionSelected)
            {
                // The string param tells the progression panel which tab to open.
                return new QuickLaunchInfo("QuickLaunch_PickFactionTitle", "QuickLaunch_PickFaction", "QuickLaunch_PickFactionButton", ArtDatabase.Instance.FactionBackgroundFraming, () => { ShowPanel(EPanel.PlayerProgression, false, "faction"); });
            }

			// events
			if (getCurrentSpecialEvent(out EPanel specialEventPanel) is SpecialEventsData.MatchInfo specialEventMatchInfo)
			{
				// 2v2 events require level 4, the same threshold that Casual2v2MenuValidate uses.
				if (!(specialEventPanel == EPanel.Casual2v2 && ClientController.Instance.PlayerLevel < 4))
				{
					return new QuickLaunchInfo("QuickLaunch_Event", specialEventMatchInfo.QuickLaunchText, "Play", specialEventMatchInfo.QuickLaunchFraming, () => { ShowPanel(specialEventPanel); });
				}
			}

            if (ClientController.Instance.HasFactionMissionsToClaim)
            {
                return new QuickLaunchInfo("QuickLaunch_ClaimFactionTitle", "QuickLaunch_ClaimFaction", "QuickLaunch_ClaimFactionButton", ArtDatabase.Instance.FactionBackgroundFraming, () => { ShowPanel(EPanel.PlayerProgression, false, "faction"); });
            }

            // check for level up
            if (ClientController.Instance.HasLevelUpRewardsToCollect())
            {
                return new QuickLaunchInfo("QuickLaunch_LevelRewardsTitle", "QuickLaunch_LevelRewards", "QuickLaunch_LevelRewardsButton", ArtDatabase.Instance.LevelRewardsBackgroundFraming, () => { ShowPanel(EPanel.PlayerProgression, false, "levels"); });
            }

			// Maat rewards
			if (ClientController.Instance.HasMaatRewardsToCollect())
			{
				return new QuickLaunchInfo("QuickLaunch_MaatRewardsTitle", "QuickLaunch_MaatRewards", "QuickLaunch_LevelRewardsButton", ArtDatabase.Instance.LevelRewardsBackgroundFraming, () => { ShowPanel(EPanel.PlayerProgression, false, "maat"); });
			}

			// check for daily mission completed
			if (ClientController.Instance.HasDailyMissionsToCollect())
            {
                return new QuickLaunchInfo("QuickLaunch_DailyMissionsTitle", "QuickLaunch_DailyMissions2", "QuickLaunch_DailyMissionsButton", ArtDatabase.Instance.DailyMissionsBackgroundFraming, () => { ShowPanel(EPanel.PlayerProgression, false, "daily"); });
            }

            // check for achievements completed
            if (HasAchievementsToCollect())
            {
                return new QuickLaunchInfo("QuickLaunch_AchievementsTitle", "QuickLaunch_Achievements", "QuickLaunch_AchievementsButton", ArtDatabase.Instance.AchievementsBackgroundFraming, () => { ShowPanel(EPanel.PlayerProgression, false, "achievements"); });
            }

			// check for chest
			if (ClientController.Instance.SStoreWeeklyChest.CanOpen() == null)
			{
				return new QuickLaunchInfo("QuickLaunch_ChestTitle", "QuickLaunch_Chest", "QuickLaunch_ChestButton", ArtDatabase.Instance.ChestBackgroundFraming, () => { ShowPanel(EPanel.PlayerProgression); });
			}

			// check for activity pending
            if (ClientController.Instance.HasMissionState && ClientController.Instance.GetCurrentStoryMission() == null && ClientController.Instance.MatchQueueActivityFlags != 0 && Time.time - ClientController.Instance.LookingForMatchTime > 2.0f)
			{
                // Queue activity is suggested only without a current story mission, with non-zero
                // activity flags, and more than 2 s after LookingForMatchTime. When several flags
                // are set, 2v2 is chosen over 1v1, and 1v1 over Arena.
                string title = null;
                Action buttonAction = null;
                if (MatchQueueActivityUpdate_FeCl.HasFlag(ClientController.Instance.MatchQueueActivityFlags, MatchQueueType.TwoHG))
                {
                    title = "QuickLaunch_PvpTitle2v2";
                    buttonAction = () => { ShowPanel(EPanel.Casual2v2); };
                }
                else if (MatchQueueActivityUpdate_FeCl.HasFlag(ClientController.Instance.MatchQueueActivityFlags, MatchQueueType.OneV1))
                {
                    title = "QuickLaunch_PvpTitleVersus";
                    buttonAction = () => { ShowPanel(EPanel.Casual1v1); };
                }
                else if (MatchQueueActivityUpdate_FeCl.HasFlag(ClientController.Instance.MatchQueueActivityFlags, MatchQueueType.Arena))
                {
                    title = "QuickLaunch_PvpTitleArena";
                    buttonAction = () => { ShowPanel(EPanel.Arena); };
                }

                if (title != null) 
                {
                    return new QuickLaunchInfo(title, "QuickLaunch_Pvp", "QuickLaunch_PvpButton", ArtDatabase.Instance.PvpBackgroundFraming, buttonAction);
                }
			}

            // continue brawl
            if (hasBrawlGameInProgress())
            {
                return new QuickLaunchInfo("ResumeBrawl", "", "Continue", ArtDatabase.Instance.BrawlBackgroundFraming, quicklaunchContinueGame);
            }

            // continue puzzle
            if (hasPuzzleGameInProgress())
            {
                return new QuickLaunchInfo("ResumePuzzle", "", "Continue", ArtDatabase.Instance.PuzzleBackgroundFraming, quicklaunchContinuePuzzle);
            }

			// check for pending daily mission
			if (ClientController.Instance.HasDailyMissionsInProgress() &&
				ClientController.Instance.CurrentDailyMissionsChecksum != ClientController.Instance.LastViewedDailyMissions &&
			    ClientController.Instance.PlayerData.PlayStats.Wins > 0)
			{
				// Shown only when the daily missions changed since the progression panel was last
				// opened and the player has at least one win.
				return new QuickLaunchInfo("QuickLaunch_DailyMissionsTitle", "QuickLaunch_DailyMissions1", "QuickLaunch_DailyMissionsButton", ArtDatabase.Instance.DailyMissionsBackgroundFraming, () => { ShowPanel(EPanel.PlayerProgression); });
			}

            if (ClientController.Instance.GauntletInProgress)
            {
				return new QuickLaunchInfo("NextActivity", "Activity_Gauntlet", "NextMissionButton", ArtDatabase.Instance.GauntletBackgroundFraming, () => { MenuClick(EPanel.Gauntlet); });
			}

            if (ClientController.Instance.TrialsInProgress)
            {
				return new QuickLaunchInfo("NextActivity", "Activity_Trials", "NextMissionButton", ArtDatabase.Instance.TrialsBackgroundFraming, () => { MenuClick(EPanel.Trials); });
			}

			if (ClientController.Instance.HasMissionState)
            {
				MissionData mission = ClientController.Instance.GetCurrentStoryMission();
				if (mission != null)
				{
					// Mission index 0 begins the story; later indexes continue it.
					string title = mission.Index == 0 ? "BeginStory" : "NextEpisode";
					string button = mission.Index == 0 ? "BeginStoryButton" : "NextMissionButton";
					return new QuickLaunchInfo(title, mission.Name, button, mission.QuicklaunchFraming, () => { quicklaunchNextMission(); });
				}
			}

			if (PuzzleHasCue())
            {
				return new QuickLaunchInfo("QuickLaunch_PuzzleTitle", "QuickLaunch_Puzzle", "NextMissionButton", ArtDatabase.Instance.PuzzleBackgroundFraming, () => { MenuClick(EPanel.Puzzle); });
			}

			if (!ClientController.Instance.IsEquippedDeckUsable)
            {
				return new QuickLaunchInfo("QuickLaunchDeckManager", "Activity_DeckManager", "DeckManagerButton", ArtDatabase.Instance.DeckManagerBackgroundFraming, DeckClick);
            }

			if (StoreHasCue())
			{
				return new QuickLaunchInfo("Quicklaunch_Store", "Quicklaunch_BuyPacks", "DeckManagerButton", ArtDatabase.Instance.StoreBackgroundFraming, StoreMenuClick);
            }

			if (PacksHasCue())
			{
				return new QuickLaunchInfo("QuickLaunch_OpenPacksTitle", "QuickLaunch_OpenPacks", "QuickLaunch_OpenPacksButton", ArtDatabase.Instance.PacksBackgroundFraming, PacksMenuClick);
			}

		    return null;
        }

		/// <summary>
		/// Match types a special event may promote, each with the panel to open;
		/// getCurrentSpecialEvent tries them in this order.
		/// </summary>
		static List<STuple<MatchType, EPanel>> specialEventMatchTypes =
			new List<STuple<MatchType, EPanel>>()
			{
				new STuple<MatchType, EPanel>(MatchType.Versus, EPanel.Casual1v1) ,
				new STuple<MatchType, EPanel>(MatchType.TwoHG, EPanel.Casual2v2)
			};

		/// <summary>
		/// Returns the first match info that has quick-launch art and whose context matches Versus
		/// or TwoHG, with its panel. With none, panel is Last and the result is null.
		/// </summary>
		private SpecialEventsData.MatchInfo getCurrentSpecialEvent(out EPanel panel)
		{
			SpecialEventsData currentSpecialEvent = WorldDatabase.GetSpecialEvent(DateTime.UtcNow, ClientController.Instance.GameSettings);
			if (currentSpecialEvent != null && currentSpecialEvent.MatchInfos != null)
			{
				foreach (SpecialEventsData.MatchInfo mi in currentSpecialEvent.MatchInfos)
				{
					if (mi.QuickLaunchFraming != GUID.Invalid)
					{
						foreach (var specialEventMatchType in specialEventMatchTypes)
						{
							if (mi.MatchContext.Match(specialEventMatchType.Item1))
							{
								panel = specialEventMatchType.Item2;
								return mi;
							}
						}
					}
				}
			}

			panel = EPanel.Last;
			return null;
		}

		/// <summary>
		/// With no suggestion the panel is left as it was, neither shown nor hidden.
		/// </summary>
		private void showQuickLaunchPanel(bool pushed, bool immediate = false)
		{
			QuickLaunchInfo launchInfo = GetQuickLaunchToDisplay();
			if (launchInfo == null)
				return;

			QuickLaunchPanel.Show(launchInfo.Title, launchInfo.Name, launchInfo.Background, launchInfo.ButtonAction, immediate);
		}

		private void quicklaunchNextMission()
		{			
			ClientController.Instance.BeginStoryMission(0);
		}

		private void hideQuickLaunchPanel(bool popped, bool immediate = false)
		{
			QuickLaunchPanel.Hide(immediate);
		}

		private void showAnnouncementsPanel(bool immediate = false)
		{
		    ServerAnnouncements?.TryShow();
		}

		private void hideAnnouncementsPanel(bool immediate)
		{
			ServerAnnouncements.Hide(immediate);
		}

		/// <summary>
		/// Sums the quantities of booster items; 0 with no inventory or on a mob client.
		/// </summary>
		public int GetPackCount()
		{
			Inventory inventory = ClientController.Instance.Inventory;
			if (inventory == null || ClientController.Instance.IsMob)
				return 0;

            int volume = 0;
            foreach (Item item in inventory.Items)
            {
                if (Item.IsBooster(item.ItemTypeGuid))
                    volume += item.Quantity;
            }

            return volume;
		}

		/// <summary>
		/// Story is available to non-mob clients with mission state; the second tooltip line stays
		/// empty and white.
		/// </summary>
		public bool StoryMenuValidate(out string tooltip, out string tooltip2, out Color tooltip2Color)
		{
			tooltip = Localization.Get("MenuTooltip_Story");
			tooltip2 = string.Empty;
            tooltip2Color = Color.white;

            return !ClientController.Instance.IsMob && ClientController.Instance.HasMissionState;
		}

		private void showPlayMenu(bool pushed, bool immediate)
		{
			PlayBuffetPanel.InstantiateAndShow(EPanel.PlayMenu, PlayBuffetPanelPrefab, BandLoadInPanelParent, pushed, immediate);
		}

        private void hidePlayMenu(bool popped, bool immediate)
        {
            PlayBuffetPanel.HideIfVisible(popped);
        }

        /// <summary>
        /// Band entry clicks pop all band panels before opening the new one. Clicking the entry
        /// that is already current does nothing.
        /// </summary>
        public void PlayMenuClick()
        {
            if (ClientController.Instance.CurrentPanel != EPanel.PlayMenu)
            {
				popAllBandPanels();
                ShowPanel(EPanel.PlayMenu);
            }
		}

		private void showCollectionMenu(bool pushed, bool immediate)
		{
			CollectionBuffetPanel.InstantiateAndShow(EPanel.CollectionMenu, CollectionBuffetPanelPrefab, BandLoadInPanelParent, pushed, immediate);
		}

        private void hideCollectionMenu(bool popped, bool immediate)
        {
            CollectionBuffetPanel.HideIfVisible(popped);
        }

        public void CollectionMenuClick()
        {
            if (ClientController.Instance.CurrentPanel != EPanel.CollectionMenu)
            {
				popAllBandPanels();
                ShowPanel(EPanel.CollectionMenu);
            }
		}

		/// <summary>
		/// An active story panel is left alone instead of being shown again; without mission state
		/// nothing opens.
		/// </summary>
		private void showStoryPanel(bool pushed, bool immediate)
		{
			if (StoryPanel.IsInstantiated && StoryPanel.Instance.IsActive())
				return;

            if (!XDebug.Verify(ClientController.Instance.HasMissionState))
                return;

            StoryPanel.InstantiateAndShow(EPanel.Story, StoryPanelPrefab, BandLoadInPanelParent, pushed, immediate);
		}

        private void hideStoryPanel(bool popped, bool immediate)
        {
			if (StoryPanel.IsInstantiated && StoryPanel.Instance.IsActive())
                StoryPanel.Instance.Hide(popped, immediate);
        }

        /// <summary>
        /// Checks in order: level below 1, match type disabled, equipped deck unusable. The first
        /// failure sets the second line and its colour; passing all three clears it.
        /// </summary>
        private bool BrawlMenuValidate(out string tooltip, out string tooltip2, out Color tooltip2Color)
		{
			bool retVal = true;  // default valid to true

			tooltip = Localization.Get("MenuTooltip_Brawl");
			if (ClientController.Instance.PlayerLevel < 1)
			{
                tooltip2 = Localization.GetFormatted("EnabledAt", 1);
				tooltip2Color = MainMenuTooltip2InvalidColor;
				retVal = false;
			}			
			else if (ClientController.Instance.DisabledMatchTypes != null && ClientController.Instance.DisabledMatchTypes.Contains(MatchType.Brawl))
			{
				tooltip2 = Localization.Get("ErrorDisabled");
				tooltip2Color = MainMenuTooltip2DisabledColor;
				retVal = false;
			}
			else if (!ClientController.Instance.IsEquippedDeckUsable)
			{
                tooltip2 = Localization.GetFormatted("MenuTooltip_InvalidDeck");
				tooltip2Color = MainMenuTooltip2InvalidColor;
				retVal = false;
			}
			else
			{
				tooltip2 = "";
				tooltip2Color = MainMenuTooltip2DefaultColor;
			}

			return retVal;
		}

		private void showBrawlPanel(bool pushed, bool immediate)
		{
			BrawlPanel.InstantiateAndShow(EPanel.Brawl, BrawlPanelPrefab, BandLoadInPanelParent, pushed, immediate);
		}

        private void hideBrawlPanel(bool popped, bool immediate)
        {
            if (BrawlPanel.IsInstantiated && BrawlPanel.Instance.IsActive())
                BrawlPanel.Instance.Hide(immediate);
        }

		private bool TrialsMenuValidate(out string tooltip, out string tooltip2, out Color tooltip2Color)
		{
			bool retVal = true;  // default valid to true

			tooltip = Localization.Get("MenuTooltip_Trials");
			if (ClientController.Instance.PlayerLevel < 7)  // 7 = trial, HS, 8 = tourney.
			{
				tooltip2 = Localization.GetFormatted("EnabledAt", 7);
				tooltip2Color = MainMenuTooltip2InvalidColor;
				retVal = false;
			}			
			else if (ClientController.Instance.DisabledMatchTypes != null && ClientController.Instance.DisabledMatchTypes.Contains(MatchType.Trials))
			{
				tooltip2 = Localization.Get("ErrorDisabled");
				tooltip2Color = MainMenuTooltip2DisabledColor;
				retVal = false;
			}
			else if (!ClientController.Instance.IsEquippedDeckUsable)
			{
				tooltip2 = Localization.GetFormatted("MenuTooltip_InvalidDeck");
				tooltip2Color = MainMenuTooltip2InvalidColor;
				retVal = false;
			}
			else
			{
				tooltip2 = "";
				tooltip2Color = MainMenuTooltip2DefaultColor;
			}

			return retVal;
		}

		/// <summary>
		/// Trials reuses the Brawl panel type and prefab, told apart by the EPanel passed in.
		/// </summary>
		private void showTrialsPanel(bool pushed, bool immediate)
		{
			BrawlPanel.InstantiateAndShow(EPanel.Trials, BrawlPanelPrefab, BandLoadInPanelParent, pushed, immediate);
		}

        private void hideTrialsPanel(bool popped, bool immediate)
        {
            if (BrawlPanel.IsInstantiated && BrawlPanel.Instance.IsActive())
                BrawlPanel.Instance.Hide(immediate);
        }

		/// <summary>
		/// Starts from false on mob clients. Then a level of 8 or more with the mode enabled clears
		/// the tooltip but leaves the result false.
		/// </summary>
		private bool TourneyScheduleMenuValidate(out string tooltip, out string tooltip2, out Color tooltip2Color)
		{
			bool retVal = !ClientController.Instance.IsMob;

			tooltip = Localization.Get("MenuTooltip_Tourney");
			if (ClientController.Instance.PlayerLevel < 8)  // 7 = trial, HS, 8 = tourney.
			{
				tooltip2 = Localization.GetFormatted("EnabledAt", 8);
				tooltip2Color = MainMenuTooltip2InvalidColor;
				retVal = false;
			}			
			else if (ClientController.Instance.DisabledMatchTypes != null && ClientController.Instance.DisabledMatchTypes.Contains(MatchType.Tourney))
			{
				tooltip2 = Localization.Get("ErrorDisabled");
				tooltip2Color = MainMenuTooltip2DisabledColor;
				retVal = false;
			}
			else
			{
				tooltip2 = "";
				tooltip2Color = MainMenuTooltip2DefaultColor;
			}

			return retVal;
		}

		private void showTourneySchedulePanel(bool pushed, bool immediate)
		{
			TournamentSchedulePanel.InstantiateAndShow(EPanel.TourneySchedule, TourneySchedulePanelPrefab, BandLoadInPanelParent, pushed, immediate);
		}

        private void hideTourneySchedulePanel(bool popped, bool immediate)
        {
			if (TournamentSchedulePanel.IsInstantiated && TournamentSchedulePanel.Instance.IsActive())
                TournamentSchedulePanel.Instance.Hide(immediate);
		}

		private void showTourneyOrganizerPanel(bool pushed, bool immediate)
		{
			TournamentOrganizerPanel.InstantiateAndShow(EPanel.TourneyOrganizer, TourneyOrganizerPanelPrefab, BandLoadInPanelParent, pushed, immediate);
		}

        private void hideTourneyOrganizerPanel(bool popped, bool immediate)
        {
			if (TournamentOrganizerPanel.IsInstantiated && TournamentOrganizerPanel.Instance.IsActive())
                TournamentOrganizerPanel.Instance.Hide(immediate);
		}

		/// <summary>
		/// Level 3 gate and disabled check only; puzzles need no usable deck.
		/// </summary>
		private bool PuzzleMenuValidate(out string tooltip, out string tooltip2, out Color tooltip2Color)
		{
			bool retVal = true;  // default valid to true

			tooltip = Localization.Get("MenuTooltip_Puzzle");
			if (ClientController.Instance.PlayerLevel < 3)
            {
                tooltip2 = Localization.GetFormatted("EnabledAt", 3);				
				tooltip2Color = MainMenuTooltip2InvalidColor;
				retVal = false;
			}
            else if (ClientController.Instance.DisabledMatchTypes != null && ClientController.Instance.DisabledMatchTypes.Contains(MatchType.Puzzle))
			{
				tooltip2 = Localization.Get("ErrorDisabled");
				tooltip2Color = MainMenuTooltip2DisabledColor;
				retVal = false;
			}
			else
			{
				tooltip2 = "";
				tooltip2Color = MainMenuTooltip2DefaultColor;
			}

			return retVal;
		}

        private void showPuzzlePanel(bool pushed, bool immediate, object param)
		{
            PuzzlePanel.InstantiateAndShow(EPanel.Puzzle, PuzzlePanelPrefab, BandLoadInPanelParent, pushed, immediate, param);
		}

        private void hidePuzzlePanel(bool popped, bool immediate)
        {
            if (PuzzlePanel.IsInstantiated && PuzzlePanel.Instance.IsActive())
                PuzzlePanel.Instance.Hide(immediate);
        }
		
		/// <summary>
		/// Like the tourney check, it starts from false on mob clients and only ever lowers the
		/// result.
		/// </summary>
		private bool GauntletMenuValidate(out string tooltip, out string tooltip2, out Color tooltip2Color)
		{
			bool retVal = !ClientController.Instance.IsMob;

			tooltip = Localization.Get("MenuTooltip_Gauntlet");
			if (ClientController.Instance.PlayerLevel < 3)
			{
                tooltip2 = Localization.GetFormatted("EnabledAt", 3);				
				tooltip2Color = MainMenuTooltip2InvalidColor;
				retVal = false;
			}
			else if (ClientController.Instance.DisabledMatchTypes != null && ClientController.Instance.DisabledMatchTypes.Contains(MatchType.Gauntlet))
			{
				tooltip2 = Localization.Get("ErrorDisabled");
				tooltip2Color = MainMenuTooltip2DisabledColor;
				retVal = false;
			}
			else
			{
				tooltip2 = "";
				tooltip2Color = MainMenuTooltip2DefaultColor;
			}

			return retVal;
		}

		private void showGauntletPanel(bool pushed, bool immediate)
		{
			GauntletPanel.InstantiateAndShow(EPanel.Gauntlet, GauntletPanelPrefab, BandLoadInPanelParent, pushed, immediate);
		}

        private void hideGauntletPanel(bool popped, bool immediate)
        {
            GauntletPanel.HideIfVisible(popped);
        }

		/// <summary>
		/// Level 6 gate, otherwise the same structure as the gauntlet check.
		/// </summary>
		private bool ArenaMenuValidate(out string tooltip, out string tooltip2, out Color tooltip2Color)
		{
			bool retVal = !ClientController.Instance.IsMob;

			tooltip = Localization.Get("MenuTooltip_Arena");
			if (ClientController.Instance.PlayerLevel < 6)
			{
				tooltip2 = Localization.GetFormatted("EnabledAt", 6);
				tooltip2Color = MainMenuTooltip2InvalidColor;
				retVal = false;
			}
			else if (ClientController.Instance.DisabledMatchTypes != null && ClientController.Instance.DisabledMatchTypes.Contains(MatchType.Arena))
			{
				tooltip2 = Localization.Get("ErrorDisabled");
				tooltip2Color = MainMenuTooltip2DisabledColor;
				retVal = false;
			}
			else
			{
				tooltip2 = "";
				tooltip2Color = MainMenuTooltip2DefaultColor;
			}

			return retVal;
		}

		private void showArenaPanel(bool pushed, bool immediate)
		{
			ArenaPanel.InstantiateAndShow(EPanel.Arena, ArenaPanelPrefab, BandLoadInPanelParent, pushed, immediate);
		}

        private void hideArenaPanel(bool popped, bool immediate)
        {
            ArenaPanel.HideIfVisible(popped);
        }

		public void ProfileClick()
		{
			if (ClientController.Instance.CurrentPanel != EPanel.PlayerProfileMenu)
			{
				popAllBandPanels();
				ShowPanel(EPanel.PlayerProfileMenu);
			}
        }

		/// <summary>
		/// A null param shows the local account and clears history; ShowPlayerProfileParams
		/// restores page, scroll position and profile data. Any other param type shows nothing.
		/// </summary>
		private void showPlayerProfileMenu(bool pushed, bool immediate, object param)
		{
			if (param == null)
			{
				showPlayerProfile(EPanel.PlayerProfileMenu, ClientController.Instance.AccountId, true, pushed, immediate);
			}
			else if (param is ShowPlayerProfileParams p)
			{
				showPlayerProfile(EPanel.PlayerProfileMenu, p.AccountId, p.ClearHistory, pushed, immediate, p.Page, p.ScrollPos, p.Profile);
            }
        }

		/// <summary>
		/// Hides the shared details panel only while it is serving this menu entry, since
		/// PlayerProfileDetails uses the same panel.
		/// </summary>
		private void hidePlayerProfileMenu(bool popped, bool immediate = false)
		{
			if (PlayerProfileDetailsPanel.IsInstantiated && PlayerProfileDetailsPanel.Instance.Panel == EPanel.PlayerProfileMenu)
				PlayerProfileDetailsPanel.HideIfVisible(popped);
        }

		private void showPlayerProfileDetails(bool pushed, bool immediate, object param)
		{
			if (param == null)
			{
				showPlayerProfile(EPanel.PlayerProfileDetails, ClientController.Instance.AccountId, true, pushed, immediate);
			}
			else if (param is ShowPlayerProfileParams p)
			{
				showPlayerProfile(EPanel.PlayerProfileDetails, p.AccountId, p.ClearHistory, pushed, immediate, p.Page, p.ScrollPos, p.Profile);
            }
        }

        private void showPlayerProfile(EPanel panel, DBID accountId, bool clearHistory, bool pushed, bool immediate, string page = null, float scrollPos = 1, PlayerProfileData profileData = null)
		{
			ClientController.Instance.ShowPlayerProfile(PlayerProfileDetailsPanelPrefab, this, BandLoadInPanelParent, accountId, panel, ModalState.MainMenuLoadInPanel, clearHistory, pushed, immediate, page, scrollPos, profileData);
        }

		private void hidePlayerProfileDetails(bool popped, bool immediate = false)
		{
			if (PlayerProfileDetailsPanel.IsInstantiated && PlayerProfileDetailsPanel.Instance.Panel == EPanel.PlayerProfileDetails)
				PlayerProfileDetailsPanel.HideIfVisible(popped);
        }

	    private void showPortraitSelect(bool pushed, bool immediate = false)
	    {
			PortraitSelectionUi.InstantiateAndShow(EPanel.PortraitSelect, PortraitSelectionUiPrefab, BandLoadInPanelParent, pushed, immediate);
	    }

    	private void hidePortraitSelect(bool immediate = false)
		{
            PortraitSelectionUi.HideIfVisible(true);
    	}

		/// <summary>
		/// A texture that fails to load leaves the image unchanged; the UV rect crops the art to
		/// the given aspect ratio.
		/// </summary>
		public static void InitializePortrait(RawImage portraitImage, GUID portraitGuid, float portraitAspectRatio)
		{
			if (XDebug.Verify(portraitImage != null))
			{
				Texture2D portraitTexture = CardUtil.LoadTexture(portraitGuid, ArtTextureQuality.Default);
				if (portraitTexture != null)
				{
					portraitImage.texture = portraitTexture;
					portraitImage.uvRect = ArtDatabase.Instance.GetUVRect(portraitGuid, portraitTexture, portraitAspectRatio, false);
				}
			}
		}

        /// <summary>
        /// Opens the deck manager only when a deck list exists and it is not already current.
        /// </summary>
        public void DeckClick()
		{
			if (XDebug.Verify(ClientController.Instance.HasDecklist) && ClientController.Instance.CurrentPanel != EPanel.DeckSelect)
			{
				popAllBandPanels();
				ShowPanel(EPanel.DeckSelect);
			}
        }

		private void showDeckSelect(bool pushed, bool immediate = false)
		{
			DeckManager.InstantiateAndShow(EPanel.DeckSelect, DeckManagerPrefab, BandLoadInPanelParent, pushed, immediate);
		}


		private void hideDeckSelect(bool popped, bool immediate = false)
		{
            DeckManager.HideIfVisible(popped);
		}

		public void CommunityMenuClick()
		{
			if (ClientController.Instance.CurrentPanel != EPanel.Community)
			{
				popAllBandPanels();
				ShowPanel(EPanel.Community);
			}
        }

		private void showCommunity(bool pushed, bool immediate, object panelParams)
		{
			CommunityBandPanel.InstantiateAndShow(CommunityPanelPrefab, BandLoadInPanelParent, panelParams, pushed, immediate);
		}

		private void hideCommunity(bool popped, bool immediate = false)
		{
			CommunityBandPanel.HideIfVisible(popped);
        }

		private void showRegisterInGamePanel(bool pushed, bool immediate = false)
		{
			RegisterInGamePanel.InstantiateAndShow(LoadInPanelParent, pushed, immediate);
		}

		private void hideRegisterInGamePanel(bool popped, bool immediate = false)
		{
			if (RegisterInGamePanel.IsInstantiated)
				RegisterInGamePanel.Instance.HideIfVisible(popped);
        }

		private void showResetPasswordPanel(bool pushed, bool immediate = false)
		{
			ResetPasswordPanel.InstantiateAndShow(LoadInPanelParent, pushed, immediate);
		}

		private void hideResetPasswordPanel(bool popped, bool immediate = false)
		{
			if (ResetPasswordPanel.IsInstantiated)
				ResetPasswordPanel.Instance.HideIfVisible(popped);
		}

		/// <summary>
		/// Dispatches to the per-mode checks. TourneyOrganizer is always valid, and any panel
		/// without a check is invalid with empty tooltips.
		/// </summary>
		public bool MenuValidate(EPanel panel, out string tooltip, out string tooltip2, out Color tooltip2Color)
		{
			switch (panel)
			{
				case EPanel.Story: return StoryMenuValidate(out tooltip, out tooltip2, out tooltip2Color);
				case EPanel.Gauntlet: return GauntletMenuValidate(out tooltip, out tooltip2, out tooltip2Color);
				case EPanel.Arena: return ArenaMenuValidate(out tooltip, out tooltip2, out tooltip2Color);
				case EPanel.Brawl: return BrawlMenuValidate(out tooltip, out tooltip2, out tooltip2Color);
				case EPanel.Trials: return TrialsMenuValidate(out tooltip, out tooltip2, out tooltip2Color);
				case EPanel.Puzzle: return PuzzleMenuValidate(out tooltip, out tooltip2, out tooltip2Color);
				case EPanel.Casual1v1: return Casual1v1MenuValidate(out tooltip, out tooltip2, out tooltip2Color);
				case EPanel.Casual2v2: return Casual2v2MenuValidate(out tooltip, out tooltip2, out tooltip2Color);
				case EPanel.Ranked: return RankedMenuValidate(out tooltip, out tooltip2, out tooltip2Color);
				case EPanel.TourneySchedule: return TourneyScheduleMenuValidate(out tooltip, out tooltip2, out tooltip2Color);
				case EPanel.TourneyOrganizer: tooltip = ""; tooltip2 = ""; tooltip2Color = Color.white; return true;
				default: tooltip = ""; tooltip2 = ""; tooltip2Color = Color.white; return false;
			}
		}

        public bool MenuValidate(EPanel panel)
        {
            string tooltip, tooltip2;
            Color c;
			return MenuValidate(panel, out tooltip, out tooltip2, out c);
        }

		/// <summary>
		/// An invalid entry plays the error sound instead of opening.
		/// </summary>
		public void MenuClick(EPanel panel, bool immediate = false, object param = null)
		{
			if (MenuValidate(panel))
			{
				ShowPanel(panel, immediate, param);
			}
			else
			{
				AudioData.Instance.GameplayError?.Play2D();
			}
		}

		/// <summary>
		/// Adds a not-logged-in check ahead of the level 1 gate, the disabled check and the deck
		/// check.
		/// </summary>
		public bool Casual1v1MenuValidate(out string tooltip, out string tooltip2, out Color tooltip2Color)
		{
			tooltip = Localization.Get("MenuTooltip_Casual");
			bool retVal = true;  // default valid to true			
			
            if (!ClientController.Instance.IsStandAlone && !ClientController.Instance.IsLoggedIn)
            {
                tooltip2 = Localization.Get("MenuTooltip_NotLoggedIn");
				tooltip2Color = MainMenuTooltip2InvalidColor;
				retVal = false;
			}
			else if (ClientController.Instance.PlayerLevel < 1)
			{
				tooltip2 = Localization.GetFormatted("EnabledAt", 1);
				tooltip2Color = MainMenuTooltip2InvalidColor;
				retVal = false;
			}
			else if (ClientController.Instance.DisabledMatchTypes != null && ClientController.Instance.DisabledMatchTypes.Contains(MatchType.Versus))
			{
				tooltip2 = Localization.Get("ErrorDisabled");
				tooltip2Color = MainMenuTooltip2DisabledColor;
				retVal = false;
			}
			else if (!ClientController.Instance.IsEquippedDeckUsable)
			{
				tooltip2 = Localization.Get("MenuTooltip_InvalidDeck");
				tooltip2Color = MainMenuTooltip2InvalidColor;
				retVal = false;
			}
			else
			{
				tooltip2 = "";
				tooltip2Color = MainMenuTooltip2DefaultColor;
			}

			return retVal;
		}

		private void showCasual1v1Panel(bool pushed, bool immediate, object param)
		{
			Casual1v1Panel.InstantiateAndShow(EPanel.Casual1v1, Casual1v1PanelPrefab, BandLoadInPanelParent, pushed, immediate, param);
		}

        private void hideCasual1v1Panel(bool popped, bool immediate)
        {
            Casual1v1Panel.HideIfVisible(popped);
        }

		/// <summary>
		/// A current 2v2 special event with a PlayBuffet subtitle replaces the first tooltip line;
		/// the gates then follow, with level 4 as the minimum.
		/// </summary>
		public bool Casual2v2MenuValidate(out string tooltip, out string tooltip2, out Color tooltip2Color)
		{
			tooltip = Localization.Get("MenuTooltip_Casual2v2");
            bool retVal = true;  // default valid to true

            SpecialEventsData.MatchInfo specialEvent = WorldDatabase.Instance.GetSpecialEvent(MatchType.TwoHG, DateTime.UtcNow, ClientController.Instance.GameSettings);
            if (specialEvent != null && !string.IsNullOrEmpty(specialEvent.PlayBuffetSubtitle))
				tooltip = Localization.Get(specialEvent.PlayBuffetSubtitle);

            if (!ClientController.Instance.IsStandAlone && !ClientController.Instance.IsLoggedIn)
			{
                tooltip2 = Localization.Get("MenuTooltip_NotLoggedIn");
				tooltip2Color = MainMenuTooltip2InvalidColor;
				retVal = false;
			}
			else if (ClientController.Instance.PlayerLevel < 4)
			{
				tooltip2 = Localization.GetFormatted("EnabledAt", 4);
				tooltip2Color = MainMenuTooltip2InvalidColor;
				retVal = false;
			}
			else if (ClientController.Instance.DisabledMatchTypes != null && ClientController.Instance.DisabledMatchTypes.Contains(MatchType.TwoHG))
			{
				tooltip2 = Localization.Get("ErrorDisabled");
				tooltip2Color = MainMenuTooltip2DisabledColor;
				retVal = false;
			}
			else if (!ClientController.Instance.IsEquippedDeckUsable)
			{
				tooltip2 = Localization.Get("MenuTooltip_InvalidDeck");
				tooltip2Color = MainMenuTooltip2InvalidColor;
				retVal = false;
			}
			else
			{
				tooltip2 = "";
				tooltip2Color = MainMenuTooltip2DefaultColor;
			}

			return retVal;
		}

		private void showCasual2v2Panel(bool pushed, bool immediate, object param)
		{
			Casual2v2Panel.InstantiateAndShow(EPanel.Casual2v2, Casual2v2PanelPrefab, BandLoadInPanelParent, pushed, immediate, param);
		}

        private void hideCasual2v2Panel(bool popped, bool immediate)
        {
            Casual2v2Panel.HideIfVisible(popped);
        }

		private void showRankedPanel(bool pushed, bool immediate, object rankedParams)
		{
			RankedPanel.InstantiateAndShow(RankedPanelPrefab, BandLoadInPanelParent, rankedParams, pushed, immediate);
		}

		private void hideRankedPanel(bool popped, bool immediate)
		{
			RankedPanel.HideIfVisible(popped);
		}

		/// <summary>
		/// Only the disabled check applies; no level or deck requirement is made here.
		/// </summary>
		public bool RankedMenuValidate(out string tooltip, out string tooltip2, out Color tooltip2Color)
		{
            tooltip = Localization.Get("MenuTooltip_Ranked");
            bool retVal = true;  // default valid to true

			if (ClientController.Instance.DisabledMatchTypes != null && ClientController.Instance.DisabledMatchTypes.Contains(MatchType.Ranked))
			{
				tooltip2 = Localization.Get("ErrorDisabled");
				tooltip2Color = MainMenuTooltip2DisabledColor;
				retVal = false;
			}
			else
			{
				tooltip2 = "";
				tooltip2Color = MainMenuTooltip2DefaultColor;
			}

			return retVal;
		}

		/// <summary>
		/// Always disables the item and its icon and fills both tooltip lines; the value 8 is
		/// passed to both formats.
		/// </summary>
		public void TourneyMenuValidate(XMenuItem menuItem)
		{
			menuItem.Tooltip = Localization.GetFormatted("MenuTooltip_Tourney", 8);
			menuItem.Tooltip2 = Localization.GetFormatted("MenuTooltip_NYI", 8);
			menuItem.Tooltip2Color = MainMenuTooltip2InvalidColor;
			menuItem.Enable(false);
			menuItem.EnableIcon(false);
		}

		public bool CollectionMenuValidateEnabled()
		{
			return (ClientController.Instance.IsStandAlone || ClientController.Instance.IsLoggedIn) 
                && !ClientController.Instance.IsMob;
        }

		public static bool CardsMenuValidateEnabled()
		{
			return (ClientController.Instance.IsStandAlone || ClientController.Instance.IsLoggedIn)
			    && !ClientController.Instance.IsMob;
		}

        public void CardsMenuClick()
        {
            ClientController.Instance.ShowCardCollection();
        }

        /// <summary>
        /// Storing the current count clears the packs cue until the count changes, then the
        /// pack-opening scene is loaded.
        /// </summary>
        public void PacksMenuClick()
        {
            ClientController.Instance.DisplayCueValuePacks = GetPackCount();
            ClientController.Instance.LoadScene("PackOpening");
		}

		public static bool PacksMenuValidateEnabled()
		{
			return (ClientController.Instance.IsStandAlone || ClientController.Instance.IsLoggedIn)
			    && !ClientController.Instance.IsMob;
		}

		public void PathsPowersClick()
		{
			if (ClientController.Instance.CurrentPanel != EPanel.PathsPowers)
			{
				popAllBandPanels();
				ShowPanel(EPanel.PathsPowers);
			}
		}

		private void showPathsPowers(bool pushed, bool immediate = false)
		{
			PathsPowersBandPanel.InstantiateAndShow(EPanel.PathsPowers, PathsPowersPanelPrefab, BandLoadInPanelParent, pushed, immediate);
		}

		private void hidePathsPowers(bool popped, bool immediate = false)
		{
			PathsPowersBandPanel.HideIfVisible(popped);
		}

		public void GalleryMenuClick()
		{
			ArtCollectionUi.ShowArtCollection();
		}

		public static bool StoreMenuValidateEnabled()
		{
			return (ClientController.Instance.IsStandAlone || ClientController.Instance.IsLoggedIn)
			    && !ClientController.Instance.IsMob;
		}

		private void showStorePanel(bool pushed, bool immediate, object param)
		{
			StoreBandPanel.InstantiateAndShow(EPanel.Store, StoreBandPanelPrefab, BandLoadInPanelParent, pushed, immediate, param);
		}

		private void hideStorePanel(bool popped, bool immediate)
		{
            StoreBandPanel.HideIfVisible(popped);
		}

		/// <summary>
		/// Storing the current gold clears the store cue. When the store is already current, the
		/// click goes to the store's background handler instead.
		/// </summary>
		public void StoreMenuClick()
        {
            ClientController.Instance.DisplayCueValueGold = ClientController.Instance.Gold;
		    if (ClientController.Instance.CurrentPanel != EPanel.Store)
		    {
				popAllBandPanels();
		        ShowPanel(EPanel.Store);
		    }
		    else if (StorePanel.IsInstantiated)
		    {
		        StorePanel.Instance.OnPointerClickBackground();
		    }
		}

		/// <summary>
		/// Standalone clients need not be mob; online clients need only be logged in.
		/// </summary>
		public bool QuestsMenuValidateEnabled()
		{
			return (ClientController.Instance.IsStandAlone && !ClientController.Instance.IsMob)
					|| (!ClientController.Instance.IsStandAlone && ClientController.Instance.IsLoggedIn);
		}

		public void QuestsMenuClick()
		{
			if (ClientController.Instance.CurrentPanel != EPanel.PlayerProgression)
			{
				popAllBandPanels();
				ShowPanel(EPanel.PlayerProgression);
			}
        }

        /// <summary>
        /// Hides the quick-launch panel only when it sits in the centre of the screen.
        /// </summary>
        private void hideQuickLaunchUnlessDocked()
        {
            if (XDebug.Verify(QuickLaunchPanel != null))
            {
                if (QuickLaunchPanel.IsCentered)
                {
                    hideQuickLaunchPanel(false);
                }
            }
        }

		/// <summary>
		/// Marks the current daily missions as viewed, which removes the unviewed-daily-missions
		/// suggestion from quick launch.
		/// </summary>
		private void showPlayerProgressionPanel(bool pushed, bool immediate = false, object param = null)
		{
			ClientController.Instance.LastViewedDailyMissions = ClientController.Instance.CurrentDailyMissionsChecksum;
			PlayerProgressionBandPanel.InstantiateAndShow(EPanel.PlayerProgression, PlayerProgressionPanelPrefab, BandLoadInPanelParent, pushed, immediate, param);

		    hideQuickLaunchUnlessDocked();
		}

		private void hidePlayerProgressionPanel(bool popped, bool immediate = false)
		{
			PlayerProgressionBandPanel.HideIfVisible(popped);
		}

	    /// <summary>
	    /// True when a logged-in client has an unclaimed achievement that exists in the database
	    /// and is enabled.
	    /// </summary>
	    public bool HasAchievementsToCollect()
	    {
			if (ClientController.Instance.IsLoggedIn && ClientController.Instance.AchievementCollection != null)
			{
				foreach (var state in ClientController.Instance.AchievementCollection.Achievements)
                {
					if (!state.Claimed)
                    {
						var achievement = AchievementDatabase.Instance.Get(state.Guid);
						if (achievement != null && achievement.Enabled)
							return true;
                    }
                }
            }

			return false;
        }

		/// <summary>
		/// Without Remember Me the saved login, apart from the email, is cleared before
		/// disconnecting and quitting.
		/// </summary>
		public void QuitMenuClick()
		{
            if (!ClientController.Instance.RememberMe)
                ClientController.Instance.ClearLoginInfoExceptEmail();
            ClientController.Instance.Disconnect();
			Application.Quit();
		}

        /// <summary>
        /// Opens the faction tab at most once per ClientController, tracked by
        /// HasShownFactionPanel, and only after the panel table has been built.
        /// </summary>
        public void ShowFactionSelectionPanelIfNoFactionSelected()
        {
            if (ClientController.Instance.HasDailyMissionCollection && !ClientController.Instance.HasFactionSelected && !ClientController.Instance.HasShownFactionPanel && panelBehaviors != null)
            {
                ClientController.Instance.HasShownFactionPanel = true;
                ShowPanel(EPanel.PlayerProgression, false, "faction");
            }
		}
	}
}
