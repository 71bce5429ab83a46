/*
 * Keeps the on-screen text and the CJK fallback font in step with the active locale. A locale
 * change, or a debug key pressed by a translator, calls RefreshStrings. It loads the string table,
 * from site config bases when an online ClientController exists and locally otherwise. On success,
 * LoadLocalizedFont swaps the fallback font for that locale. InvokeRefreshText then redraws every
 * IRefreshText behaviour and runs the one-shot callbacks queued by SetLocaleAsync.
 * PlayerPrefs-backed static strings persist between sessions, and the hashes string feeds the
 * table load.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BrisaTec;
using BrisaTec.Util;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace BrisaTec.Ccg
{
	/// <summary>
	/// The static methods reach the instance fields below through
	/// GlobalSingleton&lt;LocalizationInGameController&gt;.Instance.
	/// </summary>
	public class LocalizationInGameController : GlobalSingleton<LocalizationInGameController> {
		const string UseBetaTranslationsKey =
			"UseBetaTranslations";
		/// <summary>
		/// F3 and F4 share this field: it holds the locale saved on key-down, which is restored on
		/// key-up.
		/// </summary>
		string localeWhileLookingAtKeys;

		/// <summary>
		/// True only while F5 is held; it makes a translator's refresh load approved strings from
		/// the CDN instead of beta strings.
		/// </summary>
		bool overrideUseApprovedStrings;

		/// <summary>
		/// Created lazily by SetLocaleAsync. TryCallOnLocaleChangedCallbacks takes it and sets it
		/// to null, so each callback runs at most once.
		/// </summary>
		List<Action>
			onLocaleChangedCallbacks;
		/// <summary>
		/// The bundle and font now loaded; LoadLocalizedFont returns early when asked for the same
		/// pair again.
		/// </summary>
		string localFontAssetBundleName;
		string localFontName;
		/// <summary>
		/// This font sits in the fallback table of every font in FontsWithLocalizedFallback until
		/// the next swap removes it.
		/// </summary>
		TMP_FontAsset localizedFont;

		const string persistedLocalApprovedLocalesKey =
			"PersistedLocalApprovedLocales";
		const string persistedSiteConfigApprovedLocalesKey =
			"PersistedSiteConfigApprovedLocales";
		const string persistedLocalStringTableHashesKey =
			"PersistedLocalStringTableHashes";

		public static string PersistedLocalApprovedLocales
		{
			get =>
				PlayerPrefs.GetString(
					persistedLocalApprovedLocalesKey);
			set { PlayerPrefs.SetString(persistedLocalApprovedLocalesKey, value); }
		}


		public static string
			PersistedSiteConfigApprovedLocales
		{
			get =>
				PlayerPrefs.GetString(
					persistedSiteConfigApprovedLocalesKey);
			set =>
				PlayerPrefs.SetString(
					persistedSiteConfigApprovedLocalesKey,
					value);
		}


		/// <summary>
		/// ParsePublishedLocaleHashes parses this string, and the result is passed to
		/// LoadStringTable on the online path.
		/// </summary>
		public static string
			PersistedLocalStringTableHashes
		{
			get =>
				PlayerPrefs.GetString(
					persistedLocalStringTableHashesKey);
			set =>
				PlayerPrefs.SetString(
					persistedLocalStringTableHashesKey,
					value);
		}


		/// <summary>
		/// Subscribes first, then calls the handler directly so the current locale loads at
		/// startup. Disabling the component stops only Update's debug keys, not the event handling.
		/// </summary>
		void
			Start()
		{
			Localization.Instance.LocaleChanged +=
				OnLocaleChanged;
			OnLocaleChanged(
				null,
				EventArgs.Empty);
			enabled =
				ClientController.Instance.IsTranslator;
		}

		public override void OnDestroy()
		{
			Localization.Instance.LocaleChanged -=
				OnLocaleChanged;
			base.OnDestroy();
		}

		/// <summary>
		/// "keys" has no table to load, so only the text refresh runs, with a success result, which
		/// also drains the queued callbacks.
		/// </summary>
		void OnLocaleChanged(
			object sender,
			EventArgs args)
		{
			if (
				Localization.Instance.Locale !=
				"keys")
			{
				RefreshStrings(
					null);
			}
			else
			{
				InvokeRefreshText(
					XResult
						.SuccessInstance,
					null);
			}
		}

		/// <summary>
		/// If the locale already matches, nothing is queued and onComplete is never called.
		/// Otherwise the callback is added before the assignment, so it is already queued when
		/// LocaleChanged leads to the refresh.
		/// </summary>
		public void SetLocaleAsync(
			string locale,
			Action onComplete)
		{
			if (Localization.Instance.Locale != locale)
			{
				XList.GetAndCreateIfNull(
					ref onLocaleChangedCallbacks).Add(
					onComplete);
				Localization.Instance.Locale =
					locale;
			}
		}

		/// <summary>
		/// Stored as 1 or 0; a missing key reads as 0, so the default is false.
		/// </summary>
		public bool UseBetaTranslations
		{
			get =>
				PlayerPrefs.GetInt(
					UseBetaTranslationsKey) != 0;
			set =>
				PlayerPrefs.SetInt(
					UseBetaTranslationsKey,
					value ? 1 : 0);
		}

		/// <summary>
		/// Locales not listed here leave TryGetValue with a LocaleFont whose names are both null.
		/// LoadLocalizedFont takes that as "no localized font" and drops any current one.
		/// </summary>
		readonly static Dictionary<string, LocaleFont> localeFonts =
			new
				Dictionary<string, LocaleFont>(
				){
					{
						"zh-CH",
						new
							LocaleFont(
							"dynamic/zh-ch",
							"LocalizationFonts/zh-ch/NotoSansCJKsc-Regular SDF")
					},
					{
						"zh-TW",
						new
							LocaleFont(
							"dynamic/zh-tw",
							"LocalizationFonts/zh-tw/NotoSansCJKtc-Regular SDF")
					},
					{
						"jp-JP",
						new
							LocaleFont(
							"dynamic/jp-jp",
							"LocalizationFonts/jp-jp/NotoSansCJKjp-Regular SDF")
					},
					{
						"kr-KR",
						new
							LocaleFont(
							"dynamic/kr-kr",
							"LocalizationFonts/kr-kr/NotoSansCJKkr-Regular SDF")
					}
				};


		struct LocaleFont
		{
			public string AssetBundleName;
			public string FontName;

			public LocaleFont(
				string abn,
				string fn)
			{
				AssetBundleName =
					abn;
				FontName =
					fn;
			}
		};

		/// <summary>
		/// Used to shortcut through building and check to see if everything is in a valid language. Eg are they showing string keys.
		/// </summary>
		void
			Update()
		{
			// F2 reloads the strings; on failure it logs the error and shows its localized message
			// in a dialog.
			if (
				Input.GetKeyDown(
					KeyCode.F2))
				RefreshStrings(
					result =>
					{
						if (
							result
								.IsFaulted)
						{
							XDebug.Log(
								$"Failed to refresh strings: {result.Error}");
							GameDialog.ShowOk(
								Localization.Get(
									result
										.Error
										.ErrorMsg));
						}
					});

			// Holding F3 shows raw keys, and releasing it restores the saved locale.
			if (
				Input.GetKeyDown(
					KeyCode.F3) &&
				Localization.Instance.Locale !=
				"keys")
			{
				localeWhileLookingAtKeys =
					Localization.Instance.Locale;
				Localization.Instance.Locale =
					"keys";
			}


			if (
				Input
					.GetKeyUp(
						KeyCode
							.F3))
				Localization.Instance.Locale =
					localeWhileLookingAtKeys;

			// Holding F4 shows en-US in the same way, through the same saved field.
			if (
				Input.GetKeyDown(
					KeyCode.F4) &&
				Localization
					.Instance.Locale !=
				"en-US")
			{
				localeWhileLookingAtKeys =
					Localization.Instance.Locale;
				Localization.Instance.Locale =
					"en-US";
			}


			if (
				Input
					.GetKeyUp(
						KeyCode
							.F4))
				Localization.Instance.Locale =
					localeWhileLookingAtKeys;

			// The strings reload on both press and release of F5, so approved strings are shown
			// only while the key is held.
			if (
				Input.GetKeyDown(
					KeyCode.F5))
			{
				overrideUseApprovedStrings =
					true;
				RefreshStrings(
					null);
			}

			if (
				Input
					.GetKeyUp(
						KeyCode
							.F5))
			{
				overrideUseApprovedStrings =
					false;
				RefreshStrings(
					null);
			}
		}

		public static void RefreshStrings(
			Action<XResult> callback)
		{
			// When loading fails, the font step is skipped, but InvokeRefreshText still drains the
			// callbacks and passes the failure on.
			Action<XResult> refreshTextAndFontFxn =
				result =>
				{
					if (
						!result
							.Success)
					{
						InvokeRefreshText(
							result,
							callback);
						return;
					}

					// A missing locale leaves lf at default with null names; see localeFonts.
					localeFonts
						.TryGetValue(
							Localization
								.Instance
								.Locale,
							out
							LocaleFont
								lf);

					Action<XResult>
						loadLocalizedFontFxn =
							r
								=>
									InvokeRefreshText
									(
										r,
										callback);
					GlobalSingleton<LocalizationInGameController>.Instance.LoadLocalizedFont(
						lf.AssetBundleName,
						lf.FontName,
						loadLocalizedFontFxn);
				};
			//Fetch site config
			if (
				GlobalSingleton<ClientController>
					.IsInstantiated &&
				!GlobalSingleton<ClientController>
					.Instance.IsStandAlone)
				GlobalSingleton
					<ClientController>
					.Instance
					.GetSiteConfig(
						(
							fetchedSiteConfig,
							error)
							=>
							{
								// On a network error only the caller hears of it: no text refresh
								// runs, and the callbacks queued by SetLocaleAsync stay queued.
								if (
									error !=
									null)
								{
									callback
										?.Invoke(
											XResult
												.FromError(
													"NetworkError"));
									return;
								}

								// Translators get beta strings unless F5 sets the override.
								bool
									useBetaTranslations =
										GlobalSingleton
												<ClientController>
												.Instance.IsTranslator &&
										!GlobalSingleton<
											LocalizationInGameController
										>.Instance
											.overrideUseApprovedStrings;
								var
									hashes =
										Localization
											.ParsePublishedLocaleHashes(
												XDebug
													.LogInstance,
												PersistedLocalStringTableHashes);
								// Beta strings come from the website base and approved strings
								// from the CDN base.
								string
									@base =
										useBetaTranslations
											? fetchedSiteConfig
												.WebsiteBase
											: fetchedSiteConfig
												.CdnBase;
								Localization.Instance.LoadStringTable(
									HttpAccessFactory.Get(),
									@base,
									Localization.Instance.Locale,
									useBetaTranslations,
									hashes,
									true,
									true,
									refreshTextAndFontFxn);
							});
			else //Standalone
				Localization.Instance.LoadStringTable(
					null,
					null,
					Localization.Instance.Locale,
					false,
					null,
					true,
					true,
					refreshTextAndFontFxn);
		}

		/// <summary>
		/// Both branches drain the queued locale callbacks and then report to the caller; only a
		/// success also refreshes the text objects.
		/// </summary>
		static void InvokeRefreshText(
			XResult loadResult,
			Action<XResult> callback)
		{
			if (
				loadResult.Success)
			{
				XDebug.Log(
					"Invoking refresh text");
				foreach (
					IRefreshText i
					in
					MonoBehaviourUtil
						.FindObjectsOfType<
							MonoBehaviour>(
							true)
						.OfType<
							IRefreshText>()
				)
					i
						.RefreshText();
				XDebug.Log(
					"Invoke refresh text complete");
				TryCallOnLocaleChangedCallbacks(
				);
				callback
					?.Invoke(
						loadResult);
			}
			else
			{
				TryCallOnLocaleChangedCallbacks(
				);
				callback
					?.Invoke(
						loadResult);
			}
		}

		/// <summary>
		/// A non-null bundle name is loaded by a coroutine before the swap; a null name goes
		/// straight to the swap.
		/// </summary>
		public void LoadLocalizedFont(
			string assetBundleName,
			string fontName,
			Action<XResult>
				resultAction)
		{
			if (
				assetBundleName ==
				localFontAssetBundleName &&
				fontName ==
				localFontName)
			{
				resultAction
					?.Invoke(
						XResult
							.SuccessInstance);
				return;
			}

			Action<XResult> loadFxn =
				result =>
				{
					if (
						result.Success)
						result =
							LoadLocalizedFont(
								assetBundleName,
								fontName);
					resultAction
						?.Invoke(result);
				};
			if (
				assetBundleName !=
				null)
			{
				StartCoroutine(
					GlobalSingleton<
						AssetBundleLoader
					>.Instance
						.LoadDynamicAssetBundleAsync(
							assetBundleName,
							loadFxn));
			}
			else
				loadFxn(
					XResult
						.SuccessInstance);

			return;

			// Order matters here. The old fallback is removed from every font and its bundle
			// unloaded before the new font loads. So a failed load returns FontError with no
			// localized fallback left. A null FontsWithLocalizedFallback returns success and
			// changes nothing.
			XResult LoadLocalizedFont(
				string assetBundleName1,
				string fontName1)
			{
				TMP_FontAsset[] fonts =
					GlobalSingleton<
							GameDatabase
						>
						.Instance.uiData
						.FontsWithLocalizedFallback;
				if (
					fonts ==
					null)
					return
						XResult
							.SuccessInstance;

				if (
					localizedFont !=
					null)
				{
					foreach (
						TMP_FontAsset
						font
						in
						fonts
					)
					{
						font.fallbackFontAssetTable
							.Remove(
								localizedFont);
					}

					localizedFont =
						null;
				}

				if (
					localFontAssetBundleName !=
					null)
				{
					GlobalSingleton
						<AssetBundleLoader>
						.Instance
						.UnloadDynamicAssetBundle(
							localFontAssetBundleName);
					localFontAssetBundleName =
						null;
				}

				if (
					fontName1 !=
					null)
				{
					localizedFont =
						GlobalSingleton
							<
								AssetBundleLoader>
							.Instance
							.Load<
								TMP_FontAsset>(
								fontName1);
					if (
						localizedFont ==
						null)
						return
							XResult
								.FromError(
									"FontError");
					localFontAssetBundleName =
						assetBundleName1;
					localFontName =
						fontName1;
					foreach (
						TMP_FontAsset
						font
						in
						fonts
					)
					{
						// The whole fallback table is replaced by a one-element list, so any other
						// fallbacks on these fonts are discarded.
						font.fallbackFontAssetTable =
							new
								List
									<TMP_FontAsset>(
								)
								{
									localizedFont
								
								};
					}
				}

				return
					XResult.SuccessInstance;
			}
		}

		static void
			TryCallOnLocaleChangedCallbacks()
		{
			if (
				GlobalSingleton<
					LocalizationInGameController
				>
					.IsInstantiated)
			{
				// The field is cleared before the loop, so a callback that calls SetLocaleAsync
				// queues into a fresh list and does not run in this pass.
				List<Action>
					onLocaleChangedCallbacks =
						GlobalSingleton<
								LocalizationInGameController
							>
							.Instance
							.onLocaleChangedCallbacks;
				GlobalSingleton
					<LocalizationInGameController>
					.Instance
					.onLocaleChangedCallbacks =
						null;
				if (
					onLocaleChangedCallbacks !=
					null)
				{
					foreach (
						Action
						callback
						in
						onLocaleChangedCallbacks
					)
					{
						if (
							callback !=
							null)
						{
							try
							{
								callback
									.Invoke();
							}
							catch (
								Exception
								e)
							{
								// A throwing callback is logged as a warning, and the rest still
								// run.
								XDebug
									.LogWarning(
										$"Uncaught exception: {e}");
							}
						}
					}
				}
			}
		}
	}
}
