/*
 * Drives an in-game account registration form as a single lazily created panel instance.
 * InstantiateAndShow builds it from a prefab once, and Show hooks it into the client's modal-state
 * stack. While the password field has focus, Update shows a strength panel fed by
 * OnPasswordValueChanged. Register starts the DoRegister coroutine. It waits on site config and an
 * advertising identifier, posts the form as JSON, and hands the reply to HandleRegisterResponse.
 * That method either logs in with the returned token or spreads per-field validation errors across
 * the form's error labels. A shared cancel flag lets the user abort at any wait.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.Networking;
using UnityEngine.UI;
using BrisaTec;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
	public class RegisterInGamePanel : XPanel
	{
		private bool initialized = false;

		/// <summary>
		/// Set on first InstantiateAndShow and reused afterwards, so the prefab is instantiated
		/// only once per lifetime of this object.
		/// </summary>
		private static RegisterInGamePanel instance;
		public static RegisterInGamePanel Instance => instance;
		public static bool IsInstantiated => instance != null;

		public ProxyInputField EmailInputField;

		public ProxyInputField PlayerNameInputField;

		public ProxyInputField PasswordInputField;

		public ProxyInputField PasswordConfirmInputField;

		public GameObject BirthdayGroup;

		public ProxyDropdown BirthdayMonthDropdown;

		public ProxyInputField BirthdayDayInputField;

		public ProxyInputField BirthdayYearInputField;

		public ProxyToggle TermsOfServicePrivacyPolicyToggle;

		public ProxyToggle IsSignedUpForEmailMarketing;

		public ProxyButton RegisterButton;

		public ProxyButton TermsOfServiceButton;

		public ProxyButton PrivacyPolicyButton;

		public ProxyProgressBar PasswordStrengthProgressBar;

		public ProgressBarAnimatorDampenSpring ProgressBarAnimator;

		public Text PasswordStrengthText;

		public Text PasswordStrengthErrorText;

		public XPanel PasswordStrengthPanel;

		public Text OverallErrors;

		public Text EmailErrors;

		public Text PlayerNameErrors;

		public Text PasswordErrors;

		public Text PasswordConfirmErrors;

		public Text BirthdayErrors;

		public Text TermsOfServicePrivacyPolicyErrors;

		/// <summary>
		/// Key under which birthday sub-field errors are merged by aggregateDobErrors before
		/// display.
		/// </summary>
		private const string DobErrors = "dobErrors";

		/// <summary>
		/// Tracks the strength panel's visibility so Update only calls Show or Hide on a change,
		/// not every frame.
		/// </summary>
		private bool isPasswordStrengthPanelShown = false;

		/// <summary>
		/// Handle for the running registration coroutine, passed by ref so the start helper can
		/// track it.
		/// </summary>
		private Coroutine DoRegisterCoroutine;

		/// <summary>
		/// Always returns true; later calls skip instantiation and only show the existing instance.
		/// </summary>
		public static bool InstantiateAndShow(Transform parent, bool pushed, bool immediate)
		{
			if (!IsInstantiated)
			{
				instance = Instantiate(GlobalSingleton<GameDatabase>.Instance.prefabs.RegisterInGamePanel, parent, false);
				instance.Initialize();
			}
			Instance.Show(immediate, pushed);
			return true;
		}

		/// <summary>
		/// Guarded by the initialized flag, so handlers are wired once even if called again.
		/// </summary>
		private void Initialize()
		{
			if (initialized)
			{
				return;
			}
			ProxyButton.VerifySetButtonClickHandler(RegisterButton, OnRegisterClicked);
			// The URL delegates run on click, so a site config loaded after initialization is
			// still picked up.
			ProxyButton.VerifySetOpenUrl(TermsOfServiceButton, delegate
			{
				return WebsiteUrlOrNetworkErrorDialog("/Legal/TermsOfService");
			});
			ProxyButton.VerifySetOpenUrl(PrivacyPolicyButton, delegate
			{
				return WebsiteUrlOrNetworkErrorDialog("/Legal/PrivacyPolicy");
			});
			if (XDebug.Verify(PasswordStrengthPanel != null, default(ParamGuard), "D:\\Program Files (x86)\\Jenkins\\workspace\\CCGGit_branches_v17.3\\CCG\\Assets\\Scripts\\RegisterInGamePanel.cs", 78))
			{
				PasswordStrengthPanel.Hide(immediate: true);
				isPasswordStrengthPanelShown = false;
			}
			if (XDebug.Verify(PasswordStrengthProgressBar != null && PasswordStrengthProgressBar.Instance != null, default(ParamGuard), "D:\\Program Files (x86)\\Jenkins\\workspace\\CCGGit_branches_v17.3\\CCG\\Assets\\Scripts\\RegisterInGamePanel.cs", 83))
			{
				// Matches the top zxcvbn score of 4 used in OnPasswordValueChanged, so a score of
				// 4 fills the bar.
				PasswordStrengthProgressBar.Instance.MaximumValue = 4f;
				PasswordStrengthProgressBar.Instance.ShowTextValues = false;
			}
			initialized = true;
		}

		/// <summary>
		/// Returns null after showing a connection-failed dialog when no server site config is
		/// loaded yet.
		/// </summary>
		private string WebsiteUrlOrNetworkErrorDialog(string path)
		{
			if (SiteConfig.ServerInstance != null)
			{
				return SiteConfig.Instance.GetWebsiteUrl(path);
			}
			GameDialog.ShowOk(Localization.Get("MainMenu_ConnectFailed"));
			return null;
		}

		/// <summary>
		/// Left as a no-op; the panel is shown through Show(immediate, pushed), which calls
		/// base.Show itself.
		/// </summary>
		public override void Show(bool immediate = false)
		{
		}

		public void Show(bool immediate, bool pushed)
		{
			base.Show(immediate);
			SetActive(active: true);
			// Registers the panel with the modal-state system. The callback hides it as a pop,
			// with the close sound, when that state is dismissed.
			ClientController.SetModalStateForPanel(EPanel.RegisterInGamePanel, ModalState.RegisterInGamePanel, instance, pushed, delegate
			{
				HideIfVisible(true);
			});
		}

		public void HideIfVisible(bool popped)
		{
			// The UnityEngine.Object cast uses Unity's overloaded equality, so a destroyed
			// instance also counts as absent.
			if ((UnityEngine.Object)instance != (UnityEngine.Object)null && instance.IsActive())
			{
				instance.hide(popped);
			}
		}

		private void hide(bool popped)
		{
			// Modal state is cleared before hiding. The close sound plays only when the panel is
			// popped, not hidden otherwise.
			ClientController.ClearOrSuppressModalStateForPanel(ModalState.RegisterInGamePanel, instance, popped);
			if (popped)
			{
				Moona.MSound uiOptionsClose = GlobalSingleton<AudioData>.Instance.UiOptionsClose;
				if (uiOptionsClose != null)
				{
					MObjectExtension.Play2D((MObject)uiOptionsClose, 0f, -1f, 1f, 0f);
				}
			}
			base.Hide(false);
		}

		/// <summary>
		/// Polls the EventSystem selection each frame instead of using focus events, so the
		/// strength panel follows keyboard and mouse focus alike.
		/// </summary>
		private void Update()
		{
			if (XDebug.Verify(PasswordInputField != null, default(ParamGuard), "D:\\Program Files (x86)\\Jenkins\\workspace\\CCGGit_branches_v17.3\\CCG\\Assets\\Scripts\\RegisterInGamePanel.cs", 144) && XDebug.Verify(PasswordInputField.Instance != null, default(ParamGuard), "D:\\Program Files (x86)\\Jenkins\\workspace\\CCGGit_branches_v17.3\\CCG\\Assets\\Scripts\\RegisterInGamePanel.cs", 145) && XDebug.Verify(PasswordInputField.Instance.InputField != null, default(ParamGuard), "D:\\Program Files (x86)\\Jenkins\\workspace\\CCGGit_branches_v17.3\\CCG\\Assets\\Scripts\\RegisterInGamePanel.cs", 146))
			{
				GameObject currentSelectedGameObject = EventSystem.current.currentSelectedGameObject;
				// The selection may be the wrapper, its inner instance or the underlying
				// InputField, so all three count as the password field being focused.
				bool isPasswordSelected = currentSelectedGameObject == PasswordInputField.gameObject || currentSelectedGameObject == PasswordInputField.Instance.gameObject || currentSelectedGameObject == PasswordInputField.Instance.InputField.gameObject;
				if (!isPasswordStrengthPanelShown && isPasswordSelected)
				{
					PasswordStrengthPanel.Show(immediate: false);
					isPasswordStrengthPanelShown = true;
					// Recomputes strength on show so the panel reflects text typed before it
					// appeared.
					OnPasswordValueChanged();
				}
				else if (isPasswordStrengthPanelShown && !isPasswordSelected)
				{
					PasswordStrengthPanel.Hide(immediate: false);
					isPasswordStrengthPanelShown = false;
				}
			}
		}

		private void OnRegisterClicked()
		{
			// The coroutine runs on the ClientController object, with DoRegisterCoroutine holding
			// its handle.
			MonoBehaviourUtil.SafeStartSingleCoroutine(GlobalSingleton<ClientController>.Instance, ref DoRegisterCoroutine, DoRegister());
		}

		private System.Collections.IEnumerator DoRegister()
		{
			SceneSingleton<MainMenu2>.Instance.ShowCancelModalPanel(Localization.Get("MainMenu_Registering"), true);
			// keepWaiting stays true until the cancel modal closes, so true means not cancelled.
			// It is raced against every later wait.
			YieldInstructionBasic cancelYieldInstruction = new YieldInstructionBasic(true);
			EventHandler<CancelModalPanelClosedEventArgs> onClosed = null;
			onClosed = delegate
			{
				// The handler unsubscribes itself, so it fires at most once per registration
				// attempt.
				CancelModalPanel.Instance.Closed -= onClosed;
				cancelYieldInstruction.keepWaiting = false;
			};
			CancelModalPanel.Instance.Closed += onClosed;
			YieldInstructionBasic getSiteConfigYieldInstruction = new YieldInstructionBasic(true);
			string siteConfigError = null;
			GlobalSingleton<ClientController>.Instance.GetSiteConfig(delegate(SiteConfig siteConfig, string error)
			{
				siteConfigError = error;
				getSiteConfigYieldInstruction.keepWaiting = false;
			});
			// Resumes when the config callback fires or the user cancels, whichever comes first.
			yield return new AnyYieldInstruction(getSiteConfigYieldInstruction, cancelYieldInstruction);
			if (SiteConfig.ServerInstance == null)
			{
				ModalStates.Instance.Clear(ModalState.CancelModalPanel);
				// An error dialog only appears when the user did not cancel; a cancel ends
				// silently.
				if (cancelYieldInstruction.keepWaiting)
				{
					GameDialog.ShowOk(Localization.TryLocalize(siteConfigError));
				}
				yield break;
			}
			YieldInstructionBasic advertisingIdentifierYieldInstruction = new YieldInstructionBasic(true);
			string advertisingIdentifier = null;
			// A failed lookup still releases the wait; the identifier simply stays null and is
			// left out of the request.
			GlobalSingleton<UnityAttributionController>.GetOrCreateInstance().GetAdvertisingIdentifierAsync(delegate(XResult<AdvertisingIdentifier> result)
			{
				if (result.Success)
				{
					advertisingIdentifier = result.Result.Identifier;
				}
				advertisingIdentifierYieldInstruction.keepWaiting = false;
			});
			yield return new AnyYieldInstruction(advertisingIdentifierYieldInstruction, cancelYieldInstruction);
			if (!cancelYieldInstruction.keepWaiting)
			{
				yield break;
			}
			string uri = SiteConfig.Instance.GetWebsiteUrl("/Account/RegisterJsonGame");
			// The using block disposes the request when the coroutine finishes or is stopped.
			using (UnityWebRequest webRequest = new UnityWebRequest(uri))
			{
				Dictionary<string, object> dictionary = new Dictionary<string, object>();
				dictionary["email"] = EmailInputField.Text;
				dictionary["userName"] = PlayerNameInputField.Text;
				dictionary["password"] = PasswordInputField.Text;
				dictionary["passwordConfirm"] = PasswordConfirmInputField.Text;
				// Day and year go through FormatBirthdayRequestField, so blank entries are omitted
				// and non-numeric text is passed through for the server to reject.
				FormatBirthdayRequestField(dictionary, "dobYear", BirthdayYearInputField.Text);
				FormatBirthdayRequestField(dictionary, "dobDay", BirthdayDayInputField.Text);
				// A month value of 0 sends no dobMonth; values above 0 are sent as the number.
				if (BirthdayMonthDropdown.Value > 0)
				{
					dictionary["dobMonth"] = BirthdayMonthDropdown.Value;
				}
				dictionary["agreeTosEula"] = TermsOfServicePrivacyPolicyToggle.isOn;
				dictionary["isSignedUpForEmailMarketing"] = IsSignedUpForEmailMarketing.isOn;
				if (advertisingIdentifier != null)
				{
					dictionary["advertisingIdentifier"] = advertisingIdentifier;
				}
				string persistedReferrer = GlobalSingleton<UnityAttributionController>.Instance.GetPersistedReferrer();
				if (persistedReferrer != null)
				{
					dictionary["referrer"] = persistedReferrer;
				}
				string uploadData = Json.Write(dictionary);
				webRequest.uploadHandler = new UploadHandlerRaw(Encoding.UTF8.GetBytes(uploadData))
				{
					contentType = "application/json"
				};
				webRequest.downloadHandler = new DownloadHandlerBuffer();
				webRequest.method = "POST";
				UnityWebRequestAsyncOperation sendOperation = webRequest.SendWebRequest();
				// Cancel can resume this wait before the request ends. The final isDone branch
				// handles only a finished request.
				yield return new AnyYieldInstruction(YieldInstructionAdapter.Create(sendOperation), cancelYieldInstruction);
				if (webRequest.isNetworkError)
				{
					SceneSingleton<MainMenu2>.Instance.PopPanel(EPanel.CancelModalPanel, showCurrent: true);
					GameDialog.ShowOk(Localization.Get("MainMenu_ConnectFailed"));
				}
				else if (webRequest.isHttpError)
				{
					SceneSingleton<MainMenu2>.Instance.PopPanel(EPanel.CancelModalPanel, showCurrent: true);
					// A 400 carries validation errors in its body, so it goes to the same parser
					// as success. 404 and other codes get generic dialogs.
					if (webRequest.responseCode == 404L)
					{
						GameDialog.ShowOk(Localization.Get("MainMenu_TryAgainLater"));
					}
					else if (webRequest.responseCode == 400L)
					{
						HandleRegisterResponse(webRequest.downloadHandler.text);
					}
					else
					{
						GameDialog.ShowOk(Localization.Get("InternalError"));
					}
				}
				else if (webRequest.isDone)
				{
					HandleRegisterResponse(webRequest.downloadHandler.text);
				}
			}
		}

		/// <summary>
		/// Example: "12" stores the int 12, "1x" stores the string "1x", and null or "" adds no key
		/// at all.
		/// </summary>
		private static void FormatBirthdayRequestField(Dictionary<string, object> requestData, string fieldName, string valueStr)
		{
			if (int.TryParse(valueStr, out var result))
			{
				requestData[fieldName] = result;
			}
			else if (!string.IsNullOrEmpty(valueStr))
			{
				requestData[fieldName] = valueStr;
			}
		}

		/// <summary>
		/// A parsed object is either a success with userDataBasic or a failure with an errors map.
		/// Anything else, or a parse failure, logs a warning and shows an internal-error dialog.
		/// </summary>
		private void HandleRegisterResponse(string responseBody)
		{
			if (Json.Parse<Dictionary<string, object>>(responseBody, out var result, out var error))
			{
				if (Json.TryGetValue<Dictionary<string, object>>(result, "userDataBasic", out var newUserData, out error))
				{
					// All three must succeed: id and gameLoginToken present as strings, and id
					// parsed as a DBID. Otherwise the last error is logged.
					if (Json.TryGetValue<string>(newUserData, "id", out var newUserId, out error) &&
						Json.TryGetValue<string>(newUserData, "gameLoginToken", out var gameLoginToken, out error) &&
						DBID.TryParse(newUserId, out DBID userId))
					{
						// The panels are popped before login so neither stays on the stack under
						// the logged-in state.
						SceneSingleton<MainMenu2>.Instance.PopPanel(EPanel.CancelModalPanel, showCurrent: false);
						SceneSingleton<MainMenu2>.Instance.PopPanel(EPanel.RegisterInGamePanel, showCurrent: false);
						// Account id and token are stored before loginWithToken, which reads the
						// login with them.
						GlobalSingleton<ClientController>.Instance.RememberMe = true;
						GlobalSingleton<ClientController>.Instance.LoginInfo.AccountId = userId;
						GlobalSingleton<ClientController>.Instance.LoginInfo.Token = gameLoginToken;
						SceneSingleton<MainMenu2>.Instance.loginWithToken();
					}
					else
					{
						XDebug.LogWarning<string>("Register response failed to parse user data: {0}", error);
						GameDialog.ShowOk(Localization.Get("InternalError"));
					}
				}
				else if (Json.TryGetValue<Dictionary<string, object>>(result, "errors", out var errors, out error))
				{
					XDebug.Log<string>("Register response: {0}", responseBody);
					// Must run before the dobErrors update below, since it builds the merged list
					// that the birthday label displays.
					aggregateDobErrors(errors, "dobYear");
					aggregateDobErrors(errors, "dobMonth");
					aggregateDobErrors(errors, "dobDay");
					// The empty-string key holds errors not tied to a field and shows them in the
					// overall label.
					UpdateFieldErrors(errors, string.Empty, OverallErrors);
					UpdateFieldErrors(errors, "email", EmailErrors);
					UpdateFieldErrors(errors, "userName", PlayerNameErrors);
					UpdateFieldErrors(errors, "password", PasswordErrors);
					UpdateFieldErrors(errors, "passwordConfirm", PasswordConfirmErrors);
					UpdateFieldErrors(errors, "dobErrors", BirthdayErrors);
					UpdateFieldErrors(errors, "agreeTosEula", TermsOfServicePrivacyPolicyErrors);
				}
				else
				{
					XDebug.LogWarning<string, string>("Register response not user data or validation errors: {0}, response body: {1}", error, responseBody);
					GameDialog.ShowOk(Localization.Get("InternalError"));
				}
			}
			else
			{
				XDebug.LogWarning<string>("Register response json parser error: {0}", error);
				GameDialog.ShowOk(Localization.Get("InternalError"));
			}
		}

		/// <summary>
		/// Each call overwrites the label, so errors left from a previous attempt are cleared for
		/// fields the new response omits.
		/// </summary>
		private static void UpdateFieldErrors(Dictionary<string, object> fieldToErrorLists, string fieldName, Text errorText)
		{
			if (XDebug.Verify(errorText != null, default(ParamGuard), "D:\\Program Files (x86)\\Jenkins\\workspace\\CCGGit_branches_v17.3\\CCG\\Assets\\Scripts\\RegisterInGamePanel.cs", 385))
			{
				if (Json.TryGetValue<List<object>>(fieldToErrorLists, fieldName, out var result, out var error))
				{
					// Multiple messages for one field are shown one per line, for example ["Too
					// short", "Taken"] becomes two lines.
					errorText.text = string.Join(Environment.NewLine, (from e in result
						select e.ToString()).ToArray());
				}
				else
				{
					errorText.text = string.Empty;
				}
				// The label is hidden when it has no text, so empty error rows take no space.
				errorText.gameObject.SetActive(!string.IsNullOrEmpty(errorText.text));
			}
		}

		/// <summary>
		/// Example: dobYear ["bad year"] and dobDay ["bad day"] yield dobErrors ["bad year", "bad
		/// day"]. An existing dobErrors list from the server is appended to, not replaced.
		/// </summary>
		private static void aggregateDobErrors(Dictionary<string, object> fieldToErrorLists, string errorKey)
		{
			if (Json.TryGetValue<List<object>>(fieldToErrorLists, errorKey, out var fieldErrors, out var error))
			{
				if (!Json.TryGetValue<List<object>>(fieldToErrorLists, "dobErrors", out var dobErrors, out error))
				{
					// The new list is stored in the map so the next aggregate call and
					// UpdateFieldErrors see the same instance.
					dobErrors = new List<object>();
					fieldToErrorLists["dobErrors"] = dobErrors;
				}
				dobErrors.AddRange(fieldErrors);
			}
		}

		/// <summary>
		/// An empty password leaves score 0 and the generic strength label, with no warning.
		/// </summary>
		public void OnPasswordValueChanged()
		{
			if (!XDebug.Verify(PasswordInputField != null, default(ParamGuard), "D:\\Program Files (x86)\\Jenkins\\workspace\\CCGGit_branches_v17.3\\CCG\\Assets\\Scripts\\RegisterInGamePanel.cs", 421))
			{
				return;
			}
			
			int score = 0;
			string strengthKey = "MainMenu_PasswordStrength";
			string warning = string.Empty;
			
			if (!string.IsNullOrEmpty(PasswordInputField.Text))
			{
				// zxcvbn scores run 0 to 4, which the switch below maps to localized strength
				// labels.
				ZxcvbnResult zxcvbnResult = Zxcvbn.zxcvbn(PasswordInputField.Text);
				if (zxcvbnResult != null)
				{
					if (XDebug.Verify(PasswordStrengthProgressBar != null, default(ParamGuard), "D:\\Program Files (x86)\\Jenkins\\workspace\\CCGGit_branches_v17.3\\CCG\\Assets\\Scripts\\RegisterInGamePanel.cs", 431))
					{
						// The bar target only takes the real score when the progress bar is
						// present; otherwise the animator target stays 0.
						score = zxcvbnResult.score;
					}
					
					if (XDebug.Verify(PasswordStrengthText != null, default(ParamGuard), "D:\\Program Files (x86)\\Jenkins\\workspace\\CCGGit_branches_v17.3\\CCG\\Assets\\Scripts\\RegisterInGamePanel.cs", 435))
					{
						switch (zxcvbnResult.score)
						{
						case 0:
							strengthKey = "MainMenu_PasswordStrengthVeryWeak";
							break;
						case 1:
							strengthKey = "MainMenu_PasswordStrengthWeak";
							break;
						case 2:
							strengthKey = "MainMenu_PasswordStrengthOkay";
							break;
						case 3:
							strengthKey = "MainMenu_PasswordStrengthStrong";
							break;
						case 4:
							strengthKey = "MainMenu_PasswordStrengthVeryStrong";
							break;
						default:
							XDebug.LogWarning(string.Format("Unhandled zxcvbn score: {0}", zxcvbnResult.score), default(ParamGuard), "D:\\Program Files (x86)\\Jenkins\\workspace\\CCGGit_branches_v17.3\\CCG\\Assets\\Scripts\\RegisterInGamePanel.cs", 455);
							break;
						}
					}
					
					// The feedback warning text is used as a localization key; a null or empty
					// warning clears the error label.
					warning = zxcvbnResult.feedback?.warning;
				}
			}
			
			// The animator eases the bar toward the score, whose maximum is 4 as set in
			// Initialize.
			ProgressBarAnimator.Target = score;
			
			PasswordStrengthText.text = Localization.Get(strengthKey);
			
			PasswordStrengthErrorText.text = string.IsNullOrEmpty(warning) ? string.Empty : Localization.Get(warning);
		}

		public void SetActive(bool active)
		{
			gameObject.SetActive(active);
		}
	}
}
