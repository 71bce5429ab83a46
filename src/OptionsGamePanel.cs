/*
 * Settings panel that, each time it is shown, copies the current ClientController settings into
 * its toggles and locale dropdown and attaches handlers that write any change straight back to
 * ClientController. Every toggle follows the same sequence: detach its handler, set isOn and
 * interactable, then reattach the handler, so filling in the panel is not taken as a user change.
 * The handlers only assign ClientController properties. SaveUserSettings is called when the panel
 * is disabled, and only if player data exists. The locale dropdown is built by a static method
 * that filters and sorts the locales, then switches the locale asynchronously when a new one is
 * picked. The two reset buttons open confirmation dialogs and stay disabled until the dialog is
 * resolved.
 */
using System;
using System.Collections.Generic;
using BrisaTec;
using BrisaTec.Util;
using UnityEngine;
using UnityEngine.UI;

namespace BrisaTec.Ccg
{
	public class OptionsGamePanel : XPanel
	{
		/// <summary>
		/// Dropdown option that carries the locale code next to its display name, so the change
		/// handler can recover the code from the selected option instead of parsing the shown text.
		/// </summary>
		private class LocaleOptionData : Dropdown.OptionData
		{
			public readonly string Locale;

			public LocaleOptionData(string locale, string displayText)
				: base(displayText)
			{
				Locale = locale;
			}
		}

		public ProxyToggle DifficultyToggle;

		public ProxyToggle QModeToggle;

		public ProxyToggle PrivacyToggle;

		public ProxyToggle VerticalDeckEditorToggle;

		public ProxyToggle DisplayFeaturedDecksToggle;

		public ProxyToggle SmoothScrollToggle;

		public ProxyToggle ScreenShakeToggle;

		public ProxyToggle LeftToRightHandToggle;

		public ProxyToggle AlwaysShowPrestigeTextToggle;

		public ProxyToggle DisableAutoDeckPrestigeUpgradeToggle;

		public ProxyButton ResetGamesButton;

		public ProxyButton ResetWarningsButton;

		public ProxyButton RestoreApplePurchasesButton;

		public ProxyDropdown LocaleDropdown;

		protected override void Awake()
		{
			base.Awake();
		}

		public override void Show(bool immediate = false)
		{
			base.Show(immediate);
			// True only when the ClientController exists and has player data. It gates whether the
			// difficulty and privacy toggles and the reset-games button can be used, though those
			// toggles are still filled from ClientController either way.
			bool flag = GlobalSingleton<ClientController>.IsInstantiated && GlobalSingleton<ClientController>.Instance.HasPlayerData;
			if (XDebug.Verify((DifficultyToggle != null), default(ParamGuard), "D:\\Program Files (x86)\\Jenkins\\workspace\\CCGGit_branches_v17.3\\CCG\\Assets\\Scripts\\OptionsGamePanel.cs", 38))
			{
				// The handler is removed before isOn is assigned so the assignment does not call
				// onDifficultyChanged and write the value back. Only GameDifficulty.Hard shows as
				// on; Easy or any other value shows as off.
				DifficultyToggle.SetValueChanged(null);
				DifficultyToggle.isOn = ((GlobalSingleton<ClientController>.Instance.Difficulty == GameDifficulty.Hard) ? true : false);
				DifficultyToggle.interactable = flag;
				DifficultyToggle.SetValueChanged(onDifficultyChanged);
			}
			if (XDebug.Verify((QModeToggle != null), default(ParamGuard), "D:\\Program Files (x86)\\Jenkins\\workspace\\CCGGit_branches_v17.3\\CCG\\Assets\\Scripts\\OptionsGamePanel.cs", 45))
			{
				bool qModeAvailable = GlobalSingleton<ClientController>.Instance.QModeAvailable;
				bool qModeEnabled = GlobalSingleton<ClientController>.Instance.QModeEnabled;
				// When Q mode is unavailable the toggle is hidden, and its value and handler are
				// left as they were from the previous Show.
				QModeToggle.gameObject.SetActive(qModeAvailable);
				if (qModeAvailable)
				{
					QModeToggle.SetValueChanged(null);
					QModeToggle.isOn = qModeEnabled;
					QModeToggle.interactable = true;
					QModeToggle.SetValueChanged(onQModeChanged);
				}
			}
			if (XDebug.Verify((PrivacyToggle != null), default(ParamGuard), "D:\\Program Files (x86)\\Jenkins\\workspace\\CCGGit_branches_v17.3\\CCG\\Assets\\Scripts\\OptionsGamePanel.cs", 58))
			{
				PrivacyToggle.SetValueChanged(null);
				PrivacyToggle.interactable = flag;
				// PrivacySetting is an int, and any positive value shows as on. onPrivacyChanged
				// writes back only 1 or 0, so a stored 2 becomes 1 once the toggle is switched off
				// and on again.
				PrivacyToggle.isOn = (GlobalSingleton<ClientController>.Instance.PrivacySetting > 0);
				PrivacyToggle.SetValueChanged(onPrivacyChanged);
			}
			if (XDebug.Verify((LeftToRightHandToggle != null), default(ParamGuard), "D:\\Program Files (x86)\\Jenkins\\workspace\\CCGGit_branches_v17.3\\CCG\\Assets\\Scripts\\OptionsGamePanel.cs", 65))
			{
				LeftToRightHandToggle.SetValueChanged(null);
				LeftToRightHandToggle.isOn = GlobalSingleton<ClientController>.Instance.AutoArrangeHand;
				LeftToRightHandToggle.interactable = true;
				LeftToRightHandToggle.SetValueChanged(onLeftToRightHandChanged);
			}
			if (XDebug.Verify((VerticalDeckEditorToggle != null), default(ParamGuard), "D:\\Program Files (x86)\\Jenkins\\workspace\\CCGGit_branches_v17.3\\CCG\\Assets\\Scripts\\OptionsGamePanel.cs", 73))
			{
				VerticalDeckEditorToggle.SetValueChanged(null);
				VerticalDeckEditorToggle.isOn = GlobalSingleton<ClientController>.Instance.VerticalDeckEditor;
				VerticalDeckEditorToggle.interactable = true;
				VerticalDeckEditorToggle.SetValueChanged(onVerticalDeckEditorChanged);
			}
			if (XDebug.Verify((DisplayFeaturedDecksToggle != null), default(ParamGuard), "D:\\Program Files (x86)\\Jenkins\\workspace\\CCGGit_branches_v17.3\\CCG\\Assets\\Scripts\\OptionsGamePanel.cs", 81))
			{
				DisplayFeaturedDecksToggle.SetValueChanged(null);
				DisplayFeaturedDecksToggle.isOn = GlobalSingleton<ClientController>.Instance.DisplayFeaturedDecks;
				DisplayFeaturedDecksToggle.interactable = true;
				// Unlike the other toggles, this inline handler stores the value passed in rather
				// than re-reading the toggle's isOn.
				DisplayFeaturedDecksToggle.SetValueChanged(delegate(bool value)
				{
					GlobalSingleton<ClientController>.Instance.DisplayFeaturedDecks = value;
				});
			}
			if (XDebug.Verify((SmoothScrollToggle != null), default(ParamGuard), "D:\\Program Files (x86)\\Jenkins\\workspace\\CCGGit_branches_v17.3\\CCG\\Assets\\Scripts\\OptionsGamePanel.cs", 89))
			{
				SmoothScrollToggle.SetValueChanged(null);
				SmoothScrollToggle.isOn = GlobalSingleton<ClientController>.Instance.SmoothScroll;
				SmoothScrollToggle.interactable = true;
				SmoothScrollToggle.SetValueChanged(onSmoothScrollChanged);
			}
			if (XDebug.Verify((ScreenShakeToggle != null), default(ParamGuard), "D:\\Program Files (x86)\\Jenkins\\workspace\\CCGGit_branches_v17.3\\CCG\\Assets\\Scripts\\OptionsGamePanel.cs", 97))
			{
				ScreenShakeToggle.SetValueChanged(null);
				ScreenShakeToggle.isOn = GlobalSingleton<ClientController>.Instance.ScreenShake;
				ScreenShakeToggle.interactable = true;
				ScreenShakeToggle.SetValueChanged(onScreenShakeChanged);
			}
			if (XDebug.Verify((AlwaysShowPrestigeTextToggle != null), default(ParamGuard), "D:\\Program Files (x86)\\Jenkins\\workspace\\CCGGit_branches_v17.3\\CCG\\Assets\\Scripts\\OptionsGamePanel.cs", 105))
			{
				AlwaysShowPrestigeTextToggle.SetValueChanged(null);
				AlwaysShowPrestigeTextToggle.isOn = GlobalSingleton<ClientController>.Instance.AlwaysShowPrestigeText;
				AlwaysShowPrestigeTextToggle.interactable = true;
				AlwaysShowPrestigeTextToggle.SetValueChanged(onAlwaysShowPrestigeTextChanged);
			}
			if (XDebug.Verify((DisableAutoDeckPrestigeUpgradeToggle != null), default(ParamGuard), "D:\\Program Files (x86)\\Jenkins\\workspace\\CCGGit_branches_v17.3\\CCG\\Assets\\Scripts\\OptionsGamePanel.cs", 113))
			{
				DisableAutoDeckPrestigeUpgradeToggle.SetValueChanged(null);
				DisableAutoDeckPrestigeUpgradeToggle.isOn = GlobalSingleton<ClientController>.Instance.DisableAutoDeckPrestigeUpgrade;
				DisableAutoDeckPrestigeUpgradeToggle.interactable = true;
				DisableAutoDeckPrestigeUpgradeToggle.SetValueChanged(onDisableAutoDeckPrestigeUpgradeChanged);
			}
			// Show runs each time the panel opens, so these click handlers are set again on every
			// opening.
			ProxyButton.VerifySetButtonClickHandler(ResetGamesButton, onClickResetGamesButton);
			ProxyButton.VerifySetButtonClickHandler(ResetWarningsButton, resetWarnings);
			if (XDebug.Verify((RestoreApplePurchasesButton != null), default(ParamGuard), "D:\\Program Files (x86)\\Jenkins\\workspace\\CCGGit_branches_v17.3\\CCG\\Assets\\Scripts\\OptionsGamePanel.cs", 126))
			{
				// The restore button is hidden on every Show.
				RestoreApplePurchasesButton?.gameObject?.SetActive(value: false);
			}
			InitializeLocaleDropdown(LocaleDropdown);
			// Resetting games additionally needs a MainMenu2 scene singleton, so the button is
			// disabled in any scene without one even when player data exists.
			ProxyButton.VerifySetButtonInteractable(ResetGamesButton, flag && SceneSingleton<MainMenu2>.IsInstantiated);
		}

		/// <summary>
		/// Sort comparison for the locale list. Options that are not LocaleOptionData sort before
		/// those that are, and two LocaleOptionData compare by display text using string.CompareTo.
		/// For example, an option shown as "Deutsch" sorts before one shown as "English".
		/// </summary>
		private static int CompareLocaleOptionData(Dropdown.OptionData a, Dropdown.OptionData b)
		{
			LocaleOptionData localeOptionData = a as LocaleOptionData;
			LocaleOptionData localeOptionData2 = b as LocaleOptionData;
			if (localeOptionData == null && localeOptionData2 == null)
			{
				return 0;
			}
			if (localeOptionData != null && localeOptionData2 == null)
			{
				return 1;
			}
			if (localeOptionData == null && localeOptionData2 != null)
			{
				return -1;
			}
			return localeOptionData.text.CompareTo(localeOptionData2.text);
		}

		/// <summary>
		/// Public and static so it can fill any ProxyDropdown, not just this panel's field.
		/// </summary>
		public static void InitializeLocaleDropdown(ProxyDropdown localeDropdown)
		{
			if (!XDebug.Verify((localeDropdown != null), default(ParamGuard), "D:\\Program Files (x86)\\Jenkins\\workspace\\CCGGit_branches_v17.3\\CCG\\Assets\\Scripts\\OptionsGamePanel.cs", 172))
			{
				return;
			}
			// Existing options are cleared first so repeated calls from Show do not pile up
			// duplicates.
			localeDropdown.Instance.ClearOptions();
			HashSet<string> approvedLocales = new HashSet<string>();
			// Splitting with an empty separator array splits on whitespace, so each persisted
			// value is read as a whitespace-separated list of locale codes. The ?. operator yields
			// null when nothing is persisted. Both lists go into one HashSet, so a code present in
			// both appears only once.
			string[] localApprovedLocales = LocalizationInGameController.PersistedLocalApprovedLocales?.Split(Array.Empty<char>());
			string[] siteConfigApprovedLocales = LocalizationInGameController.PersistedSiteConfigApprovedLocales?.Split(Array.Empty<char>());
			XHashSet.AddRange(approvedLocales, localApprovedLocales);
			XHashSet.AddRange(approvedLocales, siteConfigApprovedLocales);
			List<Dropdown.OptionData> list = new List<Dropdown.OptionData>();
			bool isTranslator = GlobalSingleton<ClientController>.Instance.IsTranslator;
			string[] locales = Localization.locales;
			foreach (string text in locales)
			{
				// Translators see every locale in Localization.locales; everyone else sees en-US
				// plus the approved codes. Approved codes missing from Localization.locales never
				// appear. For example, approved "fr-FR de-DE" gives en-US, fr-FR and de-DE,
				// provided all three are known locales.
				if (isTranslator || text == "en-US" || approvedLocales.Contains(text))
				{
					// Names come from the en-US table under "Locale_" + code, so every entry is
					// shown in the same language whatever the current locale is.
					list.Add(new LocaleOptionData(text, Localization.Get("en-US", "Locale_" + text)));
				}
			}
			list.Sort(CompareLocaleOptionData);
			localeDropdown.Options = list;
			// The selection is searched for after sorting, because sorting changes the indices.
			// The cast holds because every entry added above is a LocaleOptionData. If no entry
			// matches the current locale, Value is not set here.
			for (int j = 0; j < list.Count; j++)
			{
				if (((LocaleOptionData)list[j]).Locale == MTSingleton<Localization>.Instance.Locale)
				{
					localeDropdown.Value = j;
					break;
				}
			}
			// This handler is set last, after the options and the initial Value, so setting Value
			// above is not handled by it as a locale change.
			localeDropdown.SetValueChanged(delegate
			{
				OnLocaleDropdownChanged(localeDropdown);
			});
		}

		/// <summary>
		/// Looks up the selected option by index, checking that the index is valid and that the
		/// option carries a locale code. Once SetLocaleAsync completes, the callback calls
		/// SendLocale and, for any locale other than en-US, shows a dialog with the
		/// "LocaleCommunityProvided" text, which is looked up after the switch.
		/// </summary>
		private static void OnLocaleDropdownChanged(ProxyDropdown localeDropdown)
		{
			if (XDebug.Verify((localeDropdown != null), default(ParamGuard), "D:\\Program Files (x86)\\Jenkins\\workspace\\CCGGit_branches_v17.3\\CCG\\Assets\\Scripts\\OptionsGamePanel.cs", 206) && XDebug.Verify((localeDropdown.Instance.options.IsValidIdx(localeDropdown.Instance.value)), default(ParamGuard), "D:\\Program Files (x86)\\Jenkins\\workspace\\CCGGit_branches_v17.3\\CCG\\Assets\\Scripts\\OptionsGamePanel.cs", 207))
			{
				Dropdown.OptionData optionData = localeDropdown.Instance.options[localeDropdown.Instance.value];
				if (XDebug.Verify((optionData is LocaleOptionData), default(ParamGuard), "D:\\Program Files (x86)\\Jenkins\\workspace\\CCGGit_branches_v17.3\\CCG\\Assets\\Scripts\\OptionsGamePanel.cs", 211) && optionData is LocaleOptionData localeOptionData)
				{
					GlobalSingleton<LocalizationInGameController>.Instance.SetLocaleAsync(localeOptionData.Locale, delegate
					{
						GlobalSingleton<ClientController>.Instance.SendLocale();
						if (localeOptionData.Locale != "en-US")
						{
							GameDialog.ShowOk(Localization.Get("LocaleCommunityProvided"));
						}
					});
				}
			}
		}

		/// <summary>
		/// This is where settings are saved. The toggle handlers only assign ClientController
		/// properties, and applySettings calls SaveUserSettings when the panel is disabled.
		/// </summary>
		protected override void OnDisable()
		{
			base.OnDisable();
			applySettings();
		}

		/// <summary>
		/// Reads the toggle's isOn rather than the value argument: on maps to Hard and off maps to
		/// Easy.
		/// </summary>
		private void onDifficultyChanged(bool value)
		{
			if (XDebug.Verify((DifficultyToggle != null), default(ParamGuard), "D:\\Program Files (x86)\\Jenkins\\workspace\\CCGGit_branches_v17.3\\CCG\\Assets\\Scripts\\OptionsGamePanel.cs", 235))
			{
				GlobalSingleton<ClientController>.Instance.SetDifficulty(DifficultyToggle.isOn ? GameDifficulty.Hard : GameDifficulty.Easy);
			}
		}

		private void onQModeChanged(bool value)
		{
			if (XDebug.Verify((QModeToggle != null), default(ParamGuard), "D:\\Program Files (x86)\\Jenkins\\workspace\\CCGGit_branches_v17.3\\CCG\\Assets\\Scripts\\OptionsGamePanel.cs", 244))
			{
				GlobalSingleton<ClientController>.Instance.QModeEnabled = QModeToggle.isOn;
			}
		}

		private void onPrivacyChanged(bool value)
		{
			if (XDebug.Verify((PrivacyToggle != null), default(ParamGuard), "D:\\Program Files (x86)\\Jenkins\\workspace\\CCGGit_branches_v17.3\\CCG\\Assets\\Scripts\\OptionsGamePanel.cs", 253))
			{
				GlobalSingleton<ClientController>.Instance.PrivacySetting = (PrivacyToggle.isOn ? 1 : 0);
			}
		}

		/// <summary>
		/// After storing AutoArrangeHand, if a GameController exists the front player's hand is
		/// laid out again straight away, so the new arrangement shows during a match. Outside a
		/// match only the setting is stored.
		/// </summary>
		private void onLeftToRightHandChanged(bool value)
		{
			if (!XDebug.Verify((LeftToRightHandToggle != null), default(ParamGuard), "D:\\Program Files (x86)\\Jenkins\\workspace\\CCGGit_branches_v17.3\\CCG\\Assets\\Scripts\\OptionsGamePanel.cs", 262))
			{
				return;
			}
			GlobalSingleton<ClientController>.Instance.AutoArrangeHand = LeftToRightHandToggle.isOn;
			if (!SceneSingleton<GameController>.IsInstantiated)
			{
				return;
			}
			Player frontPlayer = SceneSingleton<GameController>.Instance.FrontPlayer;
			if (XDebug.Verify((frontPlayer != null), default(ParamGuard), "D:\\Program Files (x86)\\Jenkins\\workspace\\CCGGit_branches_v17.3\\CCG\\Assets\\Scripts\\OptionsGamePanel.cs", 268))
			{
				BaseHand hand = frontPlayer.Hand;
				if (XDebug.Verify((hand != null), default(ParamGuard), "D:\\Program Files (x86)\\Jenkins\\workspace\\CCGGit_branches_v17.3\\CCG\\Assets\\Scripts\\OptionsGamePanel.cs", 271))
				{
					hand.AdjustCardPositions(startDrag: false);
				}
			}
		}

		private void onVerticalDeckEditorChanged(bool value)
		{
			if (XDebug.Verify((VerticalDeckEditorToggle != null), default(ParamGuard), "D:\\Program Files (x86)\\Jenkins\\workspace\\CCGGit_branches_v17.3\\CCG\\Assets\\Scripts\\OptionsGamePanel.cs", 283))
			{
				GlobalSingleton<ClientController>.Instance.VerticalDeckEditor = VerticalDeckEditorToggle.isOn;
			}
		}

		private void onSmoothScrollChanged(bool value)
		{
			if (XDebug.Verify((SmoothScrollToggle != null), default(ParamGuard), "D:\\Program Files (x86)\\Jenkins\\workspace\\CCGGit_branches_v17.3\\CCG\\Assets\\Scripts\\OptionsGamePanel.cs", 292))
			{
				GlobalSingleton<ClientController>.Instance.SmoothScroll = SmoothScrollToggle.isOn;
			}
		}

		private void onScreenShakeChanged(bool value)
		{
			if (XDebug.Verify((ScreenShakeToggle != null), default(ParamGuard), "D:\\Program Files (x86)\\Jenkins\\workspace\\CCGGit_branches_v17.3\\CCG\\Assets\\Scripts\\OptionsGamePanel.cs", 301))
			{
				GlobalSingleton<ClientController>.Instance.ScreenShake = ScreenShakeToggle.isOn;
			}
		}

		private void onAlwaysShowPrestigeTextChanged(bool value)
		{
			if (XDebug.Verify((AlwaysShowPrestigeTextToggle != null), default(ParamGuard), "D:\\Program Files (x86)\\Jenkins\\workspace\\CCGGit_branches_v17.3\\CCG\\Assets\\Scripts\\OptionsGamePanel.cs", 310))
			{
				GlobalSingleton<ClientController>.Instance.AlwaysShowPrestigeText = AlwaysShowPrestigeTextToggle.isOn;
			}
		}

		private void onDisableAutoDeckPrestigeUpgradeChanged(bool value)
		{
			if (XDebug.Verify((DisableAutoDeckPrestigeUpgradeToggle != null), default(ParamGuard), "D:\\Program Files (x86)\\Jenkins\\workspace\\CCGGit_branches_v17.3\\CCG\\Assets\\Scripts\\OptionsGamePanel.cs", 319))
			{
				GlobalSingleton<ClientController>.Instance.DisableAutoDeckPrestigeUpgrade = DisableAutoDeckPrestigeUpgradeToggle.isOn;
			}
		}

		/// <summary>
		/// The button is disabled while the dialog is open so repeated clicks do not stack dialogs.
		/// Both OK and Cancel re-enable it, and each receives the dialog's token so the right
		/// dialog is hidden.
		/// </summary>
		private void onClickResetGamesButton()
		{
			ResetGamesButton.Instance.interactable = false;
			GameDialog.Show(Localization.Get("ResetGamesDialogMessage"), Localization.Get("OK"), delegate(int tok)
			{
				onClickResetGamesOk(tok);
			}, Localization.Get("Cancel"), delegate(int tok)
			{
				onClickResetGamesCancel(tok);
			}, -1f, 0f);
		}

		/// <summary>
		/// The confirmation dialog stays open until ResetInProgressGames calls back. Then a
		/// "Success" dialog is shown, the confirmation is hidden and the button is re-enabled.
		/// </summary>
		private void onClickResetGamesOk(int token)
		{
			GlobalSingleton<ClientController>.Instance.ResetInProgressGames(this, delegate
			{
				GameDialog.Show(Localization.Get("Success"), 1f);
				GameDialog.Hide(token);
				ResetGamesButton.Instance.interactable = true;
			});
		}

		private void onClickResetGamesCancel(int token)
		{
			GameDialog.Hide(token);
			ResetGamesButton.Instance.interactable = true;
		}

		/// <summary>
		/// Single-button dialog: CoinLimitWarning preferences are cleared only when OK is pressed,
		/// and the button stays disabled until then.
		/// </summary>
		private void resetWarnings()
		{
			ResetWarningsButton.Instance.interactable = false;
			GameDialog.Show(Localization.Get("Reset"), Localization.Get("OK"), delegate(int tok)
			{
				GameDialog.Hide(tok);
				CoinLimitWarning.ClearPreferences();
				ResetWarningsButton.Instance.interactable = true;
			}, 0f);
		}

		private void restoreApplePurchases()
		{
			PaymentHandler paymentHandler = GlobalSingleton<ClientController>.Instance?.PaymentHandler;
			if (paymentHandler != null)
			{
				ProxyButton.VerifySetButtonInteractable(RestoreApplePurchasesButton, value: false);
				paymentHandler.TryRestoreApplePurchases(onRestoredApplePurchases);
			}
			else
			{
				onRestoredApplePurchases("Settings_RestoreApplePurchasesRetry");
			}
		}

		private void onRestoredApplePurchases(string errorUnlocalized)
		{
			GameDialog.Show(Localization.Get(errorUnlocalized), Localization.Get("OK"), delegate(int tok)
			{
				GameDialog.Hide(tok);
				ProxyButton.VerifySetButtonInteractable(RestoreApplePurchasesButton, value: true);
			}, 0f);
		}

		/// <summary>
		/// Uses the same condition as the flag in Show, so nothing is saved before player data
		/// exists.
		/// </summary>
		private void applySettings()
		{
			if (GlobalSingleton<ClientController>.IsInstantiated && GlobalSingleton<ClientController>.Instance.HasPlayerData)
			{
				GlobalSingleton<ClientController>.Instance.SaveUserSettings();
			}
		}
	}
}
