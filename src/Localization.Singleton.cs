/*
 * Loads per-locale string tables, looks up localized text along each table's fallback chain, and
 * formats it for display. LoadStringTable drives an asynchronous chain. Each requested locale is
 * read from bundled resources, then optionally replaced by an HTTP copy that is cached on disk
 * with ETag and max-age metadata. The finished dictionary is swapped into stringTables in a single
 * assignment. The static lookup methods all go through the singleton Instance and read
 * stringTables, the weighted table and the persisted Locale. On top of lookup sit plural and
 * gender choice tokens, countdown and number formatting, and conversion of markup into icon glyphs
 * and rich-text color tags.
 */
using UnityEngine;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using BrisaTec;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
    public class Localization : BrisaTec.Util.MTSingleton<Localization>, BrisaTec.Util.ISingleton
    {
        /// <summary>
        /// Builds a separate instance rather than configuring this one, loads the weighted table
        /// first, then loads the bundled table chain for the persisted locale. With no IHttpAccess
        /// the chain never leaves LoadStringTableLocal, which answers synchronously, so
        /// stringTables is already assigned when Init returns and lookups work at once. Load errors
        /// are not reported anywhere because the callback passed is null.
        /// </summary>
        public BrisaTec.Util.ISingleton Init()
        {
            Localization loc = new Localization();
            loc.LoadWeightedStringTable();
            loc.LoadStringTable(null, null, loc.Locale, false, null, true, false, null);
            return loc;
        }

        /// <summary>
        /// Fires when the player changes the locale of the game during gameplay.
        /// 
        /// If you don't properly dispose of any subscriptions to this event, memory leaks will occur!
        /// </summary>
        public event EventHandler LocaleChanged;

        /// <summary>
        /// Used both as the PlayerPrefs key for the saved locale and, in getRemoteUrl, as the query
        /// key that names the locale for beta string requests.
        /// </summary>
        public const string LocalePlayerPrefsKey = "Locale";
        /// <summary>
        /// Prefix of every string table name: bundled resources are "StringTable.&lt;locale&gt;",
        /// cache files "StringTable.&lt;locale&gt;.json" and ".meta", and published remote files
        /// "StringTable.&lt;locale&gt;.&lt;hash&gt;.json".
        /// </summary>
        public const string StringTableNameBase = "StringTable";
        /// <summary>
        /// Loaded once by Init; the lookup helpers consult this table when a key is not found
        /// directly.
        /// </summary>
        private const string WeightedStringTableResourceName = "StringTableWeighted";

        public const string English = "en-US";
        public const string German = "de-DE";

        /// <summary>
        /// Pseudo-locale: TryGet returns the key itself for it without touching any table, so keys
        /// can be shown in place of text.
        /// </summary>
        public const string LocaleKeys = "keys";

        /// <summary>
        /// Null means not yet read; the Locale getter fills it from PlayerPrefs on first use.
        /// </summary>
        private string cachedLocale;

        /// <summary>
        /// Maps each locale to its loaded table, including every fallback table pulled in while
        /// loading. LoadStringTable replaces the whole dictionary at the end of each load, so
        /// tables from an earlier call are dropped unless the new call loads them again.
        /// </summary>
        private Dictionary<string, StringTable> stringTables;

        /// <summary>
        /// Set once in Init; LoadStringTable never reloads it.
        /// </summary>
        private WeightedStringTable WeightedStringTable;

        /// <summary>
        /// The supported locale list that HasLocale checks. It is separate from stringTables: a
        /// locale listed here need not be loaded, which IsValidLocale tests instead.
        /// </summary>
        public static string[] locales = new string[]
        {
            "en-US",
            "bg-BG",
            "cs-CZ",
            "da-DK",
            "de-DE",
            "el-GR",
            "fi-FI",
            "fr-FR",
            "es-ES",
            "es-MX",
            "hu-HU",
            "it-IT",
            "jp-JP",
            "kr-KR",
            "nb-NO",
            "nl-NL",
            "pl-PL",
            "pt-BR",
            "ro-RO",
            "ru-RU",
            "sv-SE",
            "th-TH",
            "tr-TR",
            "uk-UA",
            "zh-CH",
            "zh-TW",
        };

        /// <summary>
        /// The currently selected locale (language) key.
        /// Defaults to <see cref="English"/> if the value is empty.
        /// </summary>
        public string Locale
        {
            get
            {
                // The saved value is read from PlayerPrefs only once; later gets return the cached
                // copy, and an empty saved value becomes English.
                if (this.cachedLocale == null)
                {
                    this.cachedLocale = PlayerPrefs.GetString(Localization.LocalePlayerPrefsKey);
                    if (string.IsNullOrEmpty(this.cachedLocale))
                        this.cachedLocale = English;
                }
                return this.cachedLocale;
            }

            set
            {
                // Setting the same value does nothing, so LocaleChanged fires only on a real
                // change. The setter only saves and announces the value; it loads no string table,
                // so lookups in a locale that was never loaded report "uninitialized string
                // table".
                if (this.cachedLocale != value)
                {
                    this.cachedLocale = value;
                    // PlayerPrefs is written before LocaleChanged fires, so handlers that read
                    // Locale or PlayerPrefs see the new value.
                    PlayerPrefs.SetString(Localization.LocalePlayerPrefsKey, value);
                    LocaleChanged?.Invoke(this, EventArgs.Empty);
                }
            }
        }

        private static string GetResourceFilename(string locale)
        {
            // For example "fr-FR" gives the resource name "StringTable.fr-FR".
            string s = StringTableNameBase + "." + locale;

            return s;
        }

        /// <summary>
        /// Turns authored text into the escaped form read by
        /// ConvertTypogenicMarkupToTextMeshProMarkup. Underscores become non-breaking spaces and
        /// single brackets become color markers. %0 to %3 become string.Format placeholders and
        /// icon tokens become marker sequences. A literal backslash-n becomes a newline. Null or
        /// empty input is returned unchanged.
        /// </summary>
        private static string FormatForTypogenic(string value)
        {
            if (string.IsNullOrEmpty(value))
                return value;

            // White space.
            value = value.Replace('_', '\xA0');

            // Doubled brackets are parked as "|{" and "}|" so the single-bracket replacements skip
            // them, then restored as literal brackets. For example "[[x]]" ends as "[x]", while
            // "[x]" ends as backslash-1, x, backslash-0, which the color pass turns into x wrapped
            // in the color at index 1.
            value = value.Replace("[[", "|{");
            value = value.Replace("]]", "}|");
            value = value.Replace("[", "\\1");
            value = value.Replace("]", "\\0");
            value = value.Replace("|{", "[");
            value = value.Replace("}|", "]");

            // Replace our tokens with formatting tokens.
            value = value.Replace("%0", "{0}");
            // Only %0 through %3 are translated, so a fifth argument needs {4} written directly in
            // the text.
            value = value.Replace("%1", "{1}");
            value = value.Replace("%2", "{2}");
            value = value.Replace("%3", "{3}");

            // Some special characters
            value = FormatSpecialCharacters(value);

            // Replace \n with newline.
            value = value.Replace("\\n", "\n");

            return value;
        }

        /// <summary>
        /// Replaces icon tokens with a marker of the form backslash-2, one character, backslash-0.
        /// The color pass then wraps that character in the color at index 2, and the glyph pass in
        /// ConvertTypogenicMarkupToTextMeshProMarkup swaps the character for an icon.
        /// </summary>
        public static string FormatSpecialCharacters(string value)
        {
            // Resource Icons.
            value = value.Replace("%EnergyAction", "\\2\x1A\\0");
            // %EnergyAction is replaced before %Action and %Energy; in the other order %Energy
            // would match the front of %EnergyAction and leave a stray "Action" behind.
            value = value.Replace("%Action", "\\2\x01\\0");
            value = value.Replace("%Energy", "\\2\x0F\\0");
            value = value.Replace("%Star", string.Format("\\2{0}\\0", '★'));

            // Mana Out of Context Icons
            value = value.Replace("%Mana0", "\\2\x10\\0");
            // %Mana0 through %Mana9 map in order to the consecutive characters \x10 to \x19, which
            // ConvertTypogenicMarkupToTextMeshProMarkup later turns into circled digits.
            value = value.Replace("%Mana1", "\\2\x11\\0");
            value = value.Replace("%Mana2", "\\2\x12\\0");
            value = value.Replace("%Mana3", "\\2\x13\\0");
            value = value.Replace("%Mana4", "\\2\x14\\0");
            value = value.Replace("%Mana5", "\\2\x15\\0");
            value = value.Replace("%Mana6", "\\2\x16\\0");
            value = value.Replace("%Mana7", "\\2\x17\\0");
            value = value.Replace("%Mana8", "\\2\x18\\0");
            value = value.Replace("%Mana9", "\\2\x19\\0");
            value = value.Replace("%Gold", "\\2\xE000\\0");
            value = value.Replace("%Mythril", "\\2\xE001\\0");

            // %Space becomes an ordinary space, unlike underscores, which FormatForTypogenic turns
            // into non-breaking spaces.
            value = value.Replace("%Space", " ");

            // Mana Icons
            for (int i = 0; i < 6; ++i)
            {
                // Only the first six entries of ManaTypeExtensions.ManaTypeToTextEntry are
                // applied; each replaces its LocalizationMatch text with its FormattedCharCode.
                ManaTypeTextMappingEntry entry = ManaTypeExtensions.ManaTypeToTextEntry[i];
                value = value.Replace(entry.LocalizationMatch, entry.FormattedCharCode);

            }

            return value;
        }

        /// <summary>
        /// Should only be used when formatting items that exist locally and do not require the use of extended glyphs, etc.
        /// </summary>
        public static CultureInfo CultureInfo
        {
            // Always the thread's current culture, regardless of Locale.
            get { return CultureInfo.CurrentCulture; }
        }

        private static void Append(StringTable dest, StringTable src)
        {
            // Merges only tables of the same locale; if the check fails nothing is copied. Keys
            // already in dest are kept and the src value is skipped with a warning, so dest wins
            // on duplicates.
            if (!XDebug.Verify(dest != null && src != null && src.locale == dest.locale))
                return;

            foreach (var kvp in src.items)
            {
                if (dest.items.ContainsKey(kvp.Key))
                {
                    XDebug.LogWarning("Key [{0}] already exists in the string table.", kvp.Key);
                }
                else
                {
                    dest.items.Add(kvp.Key, kvp.Value);
                }
            }
        }

        private void LoadWeightedStringTable()
        {
            // Whatever this returns is the table that every weighted lookup below uses.
            this.WeightedStringTable = Json.FromJsonResouceFile<WeightedStringTable>(Localization.WeightedStringTableResourceName);
        }

        public void LoadStringTable(IHttpAccess httpAccess, string urlBase, string locale, bool useBetaStrings, Dictionary<string, string> localeToHash, bool tryLoadFromCache, bool saveToCache, Action<XResult> callback)
        {
            // Wraps a single locale into the multi-locale overload; passing null for httpAccess
            // limits the load to bundled resources.
            LoadStringTable(httpAccess, urlBase, new string[] { locale }, useBetaStrings, localeToHash, tryLoadFromCache, saveToCache, callback);
        }

        /// <summary>
        /// Loads the locales one after another through a continuation instead of a loop, because
        /// each load may complete later inside an HTTP callback. A failure in one locale is
        /// recorded and the next locale still loads. The callback, if given, runs once at the end
        /// with either success or an aggregate of all errors.
        /// </summary>
        public void LoadStringTable(IHttpAccess httpAccess, string urlBase, IEnumerable<string> locales, bool useBetaStrings, Dictionary<string, string> localeToHash, bool tryLoadFromCache, bool saveToCache, Action<XResult> callback)
        {
            // Collects into a fresh dictionary so lookups keep using the old tables until the
            // whole load finishes.
            Dictionary<string, StringTable> loadingStringTables = new Dictionary<string, StringTable>();
            string[] localeArray = locales.ToArray();
            int localeIndex = 0;

            List<XResultError> errors = new List<XResultError>();

            Action<XResult> tryLoadNextLocaleOrCallback = null;
            // Called once to start and then as the completion callback of every locale load;
            // localeIndex, loadingStringTables and errors are shared across those calls through
            // the closure.
            tryLoadNextLocaleOrCallback = (XResult xresult) =>
            {
                if (xresult.IsFaulted)
                {
                    errors.Add(xresult.Error);
                }

                string locale = null;
                while (localeIndex < localeArray.Length)
                {
                    locale = localeArray[localeIndex];
                    ++localeIndex;

                    // If we've already loaded it through fallback just skip it.
                    if (loadingStringTables.ContainsKey(locale))
                    {
                        locale = null;
                        continue;
                    }

                    break;

                }

                if (locale != null)
                {
                    // Returns at once; this same closure runs again when that locale and its
                    // fallbacks finish.
                    LoadLocalAndHttpStringTable(httpAccess, urlBase, locale, loadingStringTables, useBetaStrings, localeToHash, tryLoadFromCache, saveToCache, tryLoadNextLocaleOrCallback);
                    return;
                }

                // Assigned even when errors occurred, so the tables that did load are used and
                // earlier tables that were not reloaded are gone.
                this.stringTables = loadingStringTables;

                if (errors.Count > 0)
                {
                    callback?.Invoke(XResult.FromError(new XResultErrorAggregate(errors)));
                    return;
                }

                callback?.Invoke(XResult.SuccessInstance);
            };

            // The first call passes success, so it records no error and only starts the first
            // locale.
            tryLoadNextLocaleOrCallback(XResult.SuccessInstance);
        }

        void LoadLocalAndHttpStringTable(IHttpAccess httpAccess, string urlBase, string locale, Dictionary<string, StringTable> loadingStringTables, bool useBetaStrings, Dictionary<string, string> localeToHash, bool tryLoadFromCache, bool saveToCache, Action<XResult> callback)
        {
            // Loads the bundled table and its fallback chain first. HTTP is considered only after
            // that succeeds, so a locale whose bundled table fails is never fetched over HTTP.
            LoadStringTableAndFallbacks(locale, loadingStringTables, new List<string>(), LoadStringTableLocal, (XResult localLoadResult) =>
            {
                if (localLoadResult.Success)
                {
                    // Now make sure we don't blow resources and go attempt an http load.
                    if (httpAccess != null && 
                        (useBetaStrings || 
                         localeToHash.ContainsKey(locale)))
                    {
                        // HTTP is used only with an IHttpAccess and either beta strings or a
                        // published hash for this locale. The HTTP chain writes into the same
                        // dictionary, replacing each bundled table it fetches, while a table it
                        // fails to fetch keeps its bundled copy. Fallbacks on this chain are
                        // requested whether or not they have a hash, and tryGetHash logs a warning
                        // for those without one.
                        LoadStringTableAndFallbacks(locale, loadingStringTables, new List<string>(), (string currentLocale, Action<XResult<StringTable>> onHttpLoaded) =>
                        {
                            LoadStringTableHttp(httpAccess, urlBase, currentLocale, useBetaStrings, localeToHash, tryLoadFromCache, saveToCache, onHttpLoaded);
                        }, callback);
                        return;
                    }

                    // Neither condition holds, so the bundled tables are the final result for this
                    // locale.
                    callback(localLoadResult);
                    return;
                }

                // The bundled chain failed; the error is rewrapped for
                // tryLoadNextLocaleOrCallback, which records it and moves on to the next locale.
                callback(XResult.FromError(localLoadResult.Error));
            });
        }

        /// <summary>
        /// Loads one locale with doLoad, stores the table under that locale, then follows
        /// fallbackLocale links recursively until a table has none. doLoad is either the bundled
        /// loader or the HTTP loader, so the same chain logic serves both. A fallback that fails
        /// ends the chain with its error, but tables stored before it stay in the dictionary.
        /// </summary>
        void LoadStringTableAndFallbacks(string locale, Dictionary<string, StringTable> loadingStringTables, List<string> seenFallbackLocales, Action<string, Action<XResult<StringTable>>> doLoad, Action<XResult> callback)
        {
            doLoad(locale, (XResult<StringTable> loadResult) =>
            {
                if (loadResult.Success && loadResult.Result != null)
                {
                    StringTable stringTable = loadResult.Result;

                    StringTable dup;
                    // Overwrites rather than adds, since the HTTP pass reloads locales the bundled
                    // pass has already stored.
                    if (loadingStringTables.TryGetValue(locale, out dup))
                        loadingStringTables[locale] = stringTable;
                    else
                        loadingStringTables.Add(locale, stringTable);

                    if (stringTable.fallbackLocale != null)
                    {
                        // seenFallbackLocales starts empty and holds only fallback names, never
                        // the starting locale, so a loop is caught one step late. With A falling
                        // back to B and B to A: A loads, B is recorded and loads, A is recorded
                        // and loads again, then B is already seen and the chain ends with
                        // InternalError.
                        if (!seenFallbackLocales.Contains(stringTable.fallbackLocale))
                        {
                            seenFallbackLocales.Add(stringTable.fallbackLocale);

                            LoadStringTableAndFallbacks(stringTable.fallbackLocale, loadingStringTables, seenFallbackLocales, doLoad, callback);
                            return;
                        }

                        // The warning lists the fallback names in the order they were followed.
                        string fallbacks = string.Join("<-", seenFallbackLocales);
                        XDebug.LogWarning("Fallback locale loop detected: " + fallbacks);
                        callback?.Invoke(XResult.FromError("InternalError"));
                        return;
                    }

                    callback?.Invoke(XResult.SuccessInstance);
                    return;
                }

                callback?.Invoke(XResult.FromError(loadResult.Error));
            });
        }

        void LoadStringTableLocal(string locale, Action<XResult<StringTable>> callback)
        {
            // Synchronous: the callback runs before this method returns, which is what lets Init
            // finish its load in one call.
            string resourcePath = GetResourceFilename(locale);
            StringTable stringTable = Json.FromJsonResouceFile<StringTable>(resourcePath);
            if (stringTable != null)
            {
                callback?.Invoke(XResult.FromResult(stringTable));
            }
            else
            {
                callback?.Invoke(XResult<StringTable>.FromError("Failed to load string table from " + resourcePath));
            }
        }

        /// <summary>
        /// Fetches one locale's table over HTTP, with an on-disk cache. A cached copy still inside
        /// its max-age is used without a request. An expired one with an ETag turns the request
        /// into a conditional GET; otherwise a plain GET is sent. All three paths end in
        /// OnLoadStringTableHttpResponse.
        /// </summary>
        void LoadStringTableHttp(IHttpAccess httpAccess, string urlBase, string locale, bool useBetaStrings, Dictionary<string, string> localeToHash, bool tryLoadFromCache, bool saveToCache, Action<XResult<StringTable>> onLoaded)
        {
            if (XDebug.Verify(httpAccess != null))
            if (XDebug.Verify(locale != null))
            if (XDebug.Verify(urlBase != null))
            {
                // Beta requests are not keyed by a hash; for published tables a locale without a
                // hash leaves hash null after a logged warning.
                string hash = useBetaStrings ? null : tryGetHash(localeToHash, locale);
                string url = getRemoteUrl(urlBase, locale, useBetaStrings, hash);
                byte[] responseBytes = null;
                Dictionary<string, IEnumerable<string>> headersToAdd = null;
                bool resultFromCache = false;

                string etag = null;
                if (tryLoadFromCache)
                {
                    CachedLocaleMeta metadata = tryLoadLocaleMeta(locale, useBetaStrings);
                    if (metadata != null)
                    {
                        // Fresh means a positive max-age and the current UTC time still before
                        // CachedAt plus that many seconds; a max-age of 600 keeps the copy fresh
                        // for ten minutes after it was saved. A max-age of 0, which is stored when
                        // the reply had none, is never fresh, so such entries always revalidate.
                        if (metadata.CacheControlMaxAge > 0 && DateTime.UtcNow < (metadata.CachedAt + TimeSpan.FromSeconds(metadata.CacheControlMaxAge)))
                        {
                            string cacheFilename = getLocaleCachedFilePath(locale, useBetaStrings);
                            responseBytes = FileSystem.ReadAllBytes(cacheFilename);
                            // An empty or unreadable cache file falls through to a plain GET with
                            // no If-None-Match header. A usable one is wrapped in a synthetic 200
                            // response with empty headers, so it goes through the same parsing as
                            // a network reply.
                            if (responseBytes != null && responseBytes.Length > 0)
                            {
                                resultFromCache = true;
                                HttpResponseMessageBasic resultFromFields = new HttpResponseMessageBasic(HttpStatusCode.OK, new Dictionary<string, IEnumerable<string>>(), responseBytes);
                                OnLoadStringTableHttpResponse(httpAccess, urlBase, locale, useBetaStrings, localeToHash, tryLoadFromCache, saveToCache, true, metadata.ETag, XResult.FromResult((IHttpResponse)resultFromFields), onLoaded);
                            }
                        }
                        else if (!string.IsNullOrEmpty(metadata.ETag))
                        {
                            // The stored ETag is sent as If-None-Match so the server can answer
                            // 304. It is also kept in etag so the response handler knows a 304 is
                            // acceptable and that the body must come from the cache file.
                            DictionaryExtensions.GetOrCreate(ref headersToAdd).Add("If-None-Match", new string[] { metadata.ETag });
                            etag = metadata.ETag;
                        }
                    }
                }

                // resultFromCache is true only when the fresh cached copy was already handed over,
                // in which case no request is made.
                if (!resultFromCache)
                {
                    string httpMethod = "GET";
                    XDebug.Log("Requesting " + httpMethod + " " + url);
                    httpAccess.Request(httpMethod, url, headersToAdd, null, (XResult<IHttpResponse> xresult) =>
                    {
                        OnLoadStringTableHttpResponse(httpAccess, urlBase, locale, useBetaStrings, localeToHash, tryLoadFromCache, saveToCache, false, etag, xresult, onLoaded);
                    });
                }
            }
        }

        void OnLoadStringTableHttpResponse(IHttpAccess httpAccess, string urlBase, string locale, bool useBetaStrings, Dictionary<string, string> localeToHash, bool tryLoadFromCache, bool saveToCache, bool resultFromCache, string cachedETag, XResult<IHttpResponse> xresult, Action<XResult<StringTable>> onLoaded)
        {
            // Wraps onLoaded with a single retry. If a load that used the cache or a conditional
            // request fails, the locale is fetched again with caching turned off. That retry has
            // resultFromCache false and no ETag, so its own failure goes straight to onLoaded and
            // cannot repeat.
            Action<XResult<StringTable>> tryRefresh = (XResult<StringTable> internalLoadResult) =>
            {
                if (internalLoadResult.Success)
                {
                    onLoaded(internalLoadResult);
                    return;
                }

                if (resultFromCache || cachedETag != null)
                {
                    LoadStringTableHttp(httpAccess, urlBase, locale, useBetaStrings, localeToHash, false, saveToCache, onLoaded);
                    return;
                }

                onLoaded(internalLoadResult);
            };

            if (xresult.Success)
            {
                string hash = useBetaStrings ? null : tryGetHash(localeToHash, locale);
                string url = getRemoteUrl(urlBase, locale, useBetaStrings, hash);

                // Accepts any 2xx, a 304 only when an ETag was sent, and 404. A 404 passes here
                // only so that it is logged below before it is reported as ErrorNotFound. Anything
                // else, such as a 500, fails as NetworkErrorHttp.
                if ((xresult.Result.StatusCode < HttpStatusCode.OK || xresult.Result.StatusCode >= HttpStatusCode.MultipleChoices)
                    && !(cachedETag != null && xresult.Result.StatusCode == HttpStatusCode.NotModified)
                    && xresult.Result.StatusCode != HttpStatusCode.NotFound)
                {
                    tryRefresh?.Invoke(XResult<StringTable>.FromError("NetworkErrorHttp"));
                    return;
                }

                string stringTableText = null;
                bool usingCachedFile = false;

                // Not Modified
                if (cachedETag != null && xresult.Result.StatusCode == HttpStatusCode.NotModified)
                {
                    // A 304 carries no body, so the previously saved file supplies the table text;
                    // usingCachedFile later keeps that file from being rewritten.
                    stringTableText = FileSystem.ReadAllText(getLocaleCachedFilePath(locale, useBetaStrings));
                    usingCachedFile = true;
                }
                else
                {
                    try
                    {
                        // A decoding failure becomes InternalError through tryRefresh, which still
                        // allows the uncached retry when this load used the cache or an ETag.
                        stringTableText = System.Text.Encoding.UTF8.GetString(xresult.Result.Content);
                    }
                    catch (ArgumentException ex)
                    {
                        XDebug.LogWarning($"Failed to parse response from {url} as utf8: {ex}");
                        tryRefresh?.Invoke(XResult<StringTable>.FromError("InternalError"));
                        return;
                    }
                }

                // Header lines are joined only for the log message below.
                StringBuilder responseHeaders = null;
                if (xresult.Result.Headers != null)
                {
                    responseHeaders = new StringBuilder();
                    foreach (KeyValuePair<string, IEnumerable<string>> header in xresult.Result.Headers)
                    {
                        responseHeaders.Append(header.Key + ": " + string.Join(";", header.Value) + "\n");
                    }
                }

                string responseLogString = null;
                if (xresult.Result.Content != null && stringTableText != null)
                {
                    responseLogString = stringTableText;
                    // The logged body is cut to 200 characters; a 1,250-character body logs its
                    // first 200 followed by " <and 1050 more characters>".
                    if (stringTableText.Length > 200)
                    {
                        responseLogString = stringTableText.Substring(0, 200);
                        responseLogString += string.Format(" <and {0} more characters>", stringTableText.Length - 200);
                    }
                }
                XDebug.Log($"Received response from {url} cached: {resultFromCache} code: {xresult.Result.StatusCode} cachedETag: {cachedETag} responseHeader: {responseHeaders} body: {responseLogString}");

                // Either path can leave the text null, and that fails as InternalError before any
                // JSON parsing.
                if (stringTableText == null)
                {
                    XDebug.LogWarning("Response from " + url + " is null");
                    tryRefresh?.Invoke(XResult<StringTable>.FromError("InternalError"));
                    return;
                }

                // Checked only after the body has been read and logged, so a 404 still shows up in
                // the log with its body.
                if (xresult.Result.StatusCode == HttpStatusCode.NotFound)
                {
                    tryRefresh?.Invoke(XResult<StringTable>.FromError("ErrorNotFound"));
                    return;
                }

                StringTable stringTable;
                string error;
                if (!Json.Parse(stringTableText, out stringTable, out error))
                {
                    XDebug.LogWarning("Failed to parse response as json from url: " + url + " error: " + error);
                    tryRefresh?.Invoke(XResult<StringTable>.FromError("InternalError"));
                    return;
                }

                // Parsing can report success yet yield no table, so that case fails separately.
                if (stringTable == null)
                {
                    XDebug.LogWarning("Failed to parse response as json from url: " + url + " null json response");
                    tryRefresh?.Invoke(XResult<StringTable>.FromError("InternalError"));
                    return;
                }

                DateTime lastModified = DateTime.MinValue;
                DateTime dateParsed;
                IEnumerable<string> lastModifiedHeaders;
                // Uses the first last-modified value that HttpUtil.TryParseLastModified accepts;
                // with no header or no parseable value, lastModified stays DateTime.MinValue.
                if (xresult.Result.Headers.TryGetValue("last-modified", out lastModifiedHeaders))
                {
                    foreach (string lastModifiedHeader in lastModifiedHeaders)
                    {
                        if (HttpUtil.TryParseLastModified(lastModifiedHeader, out dateParsed))
                        {
                            lastModified = XTime.Max(lastModified, dateParsed);
                            break;
                        }
                    }
                }
                
                // Only network replies are written back; a fresh cache hit is not rewritten, so
                // its CachedAt and max-age window stay as they were.
                if (!resultFromCache && saveToCache)
                {
                    FileSystem.VerifyDirectoryExists(FileSystem.PersistentDataPath);
                    // After a 304 the body file already holds the content and the reply body is
                    // empty, so only the metadata is rewritten, which resets CachedAt and starts a
                    // new max-age window.
                    if (!usingCachedFile)
                    {
                        // OpenOrCreate does not truncate, so SetLength(0) clears an older, longer
                        // file before the new bytes are written.
                        using (FileStream file = new FileStream(getLocaleCachedFilePath(locale, useBetaStrings), FileMode.OpenOrCreate, FileAccess.Write))
                        {
                            file.SetLength(0);
                            file.Write(xresult.Result.Content, 0, xresult.Result.Content.Length);
                        }
                    }

                    using (FileStream file2 = new FileStream(getLocaleMetaPath(locale, useBetaStrings), FileMode.OpenOrCreate, FileAccess.Write))
                    using (StreamWriter sw = new StreamWriter(file2))
                    {
                        string etag = null;
                        int cacheControlMaxAge = 0;
                        IEnumerable<string> headerValues;
                        // Each header value is checked on its own, and only one that begins with
                        // max-age= is read, so "max-age=600" gives 600. With no such value, or one
                        // that fails to parse, the max age stays 0 and the next load revalidates
                        // with the ETag instead of trusting the cache.
                        if (xresult.Result.Headers.TryGetValue("cache-control", out headerValues))
                        {
                            foreach (string headerValue in headerValues)
                            {
                                const string key = "max-age=";
                                string value = headerValue.Trim().ToLower();
                                if (value.StartsWith(key))
                                {
                                    Int32.TryParse(value.Substring(key.Length).Trim(), out cacheControlMaxAge);
                                }
                            }
                        }

                        // After a 304 the ETag that was sent is kept; otherwise the first etag
                        // value of the new reply is stored, or null if there is none.
                        if (usingCachedFile)
                        {
                            etag = cachedETag;
                        }
                        else if (xresult.Result.Headers.TryGetValue("etag", out headerValues))
                        {
                            etag = headerValues.FirstOrDefault();
                        }
                        CachedLocaleMeta meta = new CachedLocaleMeta(etag, cacheControlMaxAge, lastModified, DateTime.UtcNow);

                        string metaJson = Json.Write<CachedLocaleMeta>(meta, Json.OptionFlags.WriteEnumsAsStrings | Json.OptionFlags.DoNotMask | Json.OptionFlags.WriteVersion | Json.OptionFlags.Persistence);
                        // The writer is moved to the start and the file truncated before writing,
                        // so nothing from a longer previous metadata file can remain.
                        sw.BaseStream.Seek(0, SeekOrigin.Begin);
                        file2.SetLength(0);
                        sw.Write(metaJson);
                    }
                }

                // Success passes through tryRefresh unchanged, straight to onLoaded.
                tryRefresh?.Invoke(XResult.FromResult(stringTable));
                return;
            }

            // The request itself failed; routing the error through tryRefresh means a failed
            // conditional request is retried as a plain GET.
            tryRefresh?.Invoke(XResult<StringTable>.FromError(xresult.Error));
        }

        /// <summary>
        /// Beta strings come from a query endpoint under urlBase that carries the locale under the
        /// "Locale" key and UseBetaStrings set to "true". Published strings come from a static file
        /// whose name includes the hash, for example
        /// "static/gamedata/StringTable.de-DE.&lt;hash&gt;.json", so a new hash for a locale yields
        /// a new URL. A null urlBase gives null.
        /// </summary>
        string getRemoteUrl(string urlBase, string locale, bool useBetaStrings, string hash)
        {
            if (urlBase == null)
                return null;

            if (useBetaStrings)
            {
                StringBuilder stringTableUrlParams = new StringBuilder();
                HttpUtil.AppendUrlKeyValue(stringTableUrlParams, LocalePlayerPrefsKey, locale);
                HttpUtil.AppendUrlKeyValue(stringTableUrlParams, "UseBetaStrings", "true");
                return HttpUtil.JoinPath(urlBase, "Localization/StringTable?") + stringTableUrlParams.ToString();
            }

            return HttpUtil.JoinPath(urlBase, "static/gamedata/StringTable." + locale + "." + hash + ".json");
        }

        /// <summary>
        /// Returns null and logs the known locales when the locale has no entry; callers still
        /// build a URL with that null hash.
        /// </summary>
        static string tryGetHash(Dictionary<string, string> localeToHash, string locale)
        {
            string hash;
            if (!localeToHash.TryGetValue(locale, out hash))
            {
                string knownLocales = string.Join(", ", localeToHash.Keys);
                XDebug.LogWarning("Failed to find hash for " + locale + ". Locales: " + knownLocales);
            }
            return hash;
        }

        /// <summary>
        /// Cache files live in the persistent data path, with beta and published tables under
        /// different names so neither overwrites the other. The name does not include the hash.
        /// </summary>
        string getLocaleCachedFilePath(string locale, bool useBetaStrings)
        {
            if (useBetaStrings)
                return FileSystem.PathCombine(FileSystem.PersistentDataPath, "StringTableBeta." + locale + ".json");

            return FileSystem.PathCombine(FileSystem.PersistentDataPath, StringTableNameBase + "." + locale + ".json");
        }

        string getLocaleMetaPath(string locale, bool useBetaStrings)
        {
            if (useBetaStrings)
                return FileSystem.PathCombine(FileSystem.PersistentDataPath, "StringTableBeta." + locale + ".meta");

            return FileSystem.PathCombine(FileSystem.PersistentDataPath, StringTableNameBase + "." + locale + ".meta");
        }

        /// <summary>
        /// Saved as JSON next to a cached table. CacheControlMaxAge is in seconds counted from
        /// CachedAt, which is stored in UTC. ETag is replayed as If-None-Match, and LastModified is
        /// DateTime.MinValue when the reply had no parseable last-modified header.
        /// </summary>
        public class CachedLocaleMeta
        {
            public string ETag;
            public int CacheControlMaxAge;
            public DateTime LastModified;
            public DateTime CachedAt;

            private CachedLocaleMeta() { }

            public CachedLocaleMeta(string etag, int cacheControlMaxAge, DateTime lastModified, DateTime cachedAt)
            {
                this.ETag = etag;
                this.CacheControlMaxAge = cacheControlMaxAge;
                this.LastModified = lastModified;
                this.CachedAt = cachedAt;
            }
        }

        CachedLocaleMeta tryLoadLocaleMeta(string locale, bool useBetaStrings)
        {
            return tryLoadLocaleMeta(getLocaleMetaPath(locale, useBetaStrings));
        }

        /// <summary>
        /// Returns null when the file cannot be read or its JSON does not parse, and logs the parse
        /// failure; LoadStringTableHttp treats null as no cache.
        /// </summary>
        CachedLocaleMeta tryLoadLocaleMeta(string filename)
        {
            string path = FileSystem.PathCombine(FileSystem.PersistentDataPath, filename);
            string contents = FileSystem.ReadAllText(path);
            if (contents != null)
            {
                CachedLocaleMeta data;
                string error;
                if (Json.Parse(contents, out data, out error))
                    return data;
                XDebug.LogWarning("Failed to parse " + path + ": " + error);
            }
            return null;
        }

        /// <summary>
        /// Reads "&lt;lang&gt;&lt;suffix&gt;.json" from the persistent data path. When stringTable
        /// is null the parsed table is taken as it is; otherwise its entries are merged in through
        /// Append, which keeps existing keys and requires both tables to share a locale. Returns
        /// false and logs when parsing fails.
        /// </summary>
        bool tryLoadCachedStringTable(string lang, string suffix, ref StringTable stringTable)
        {
            // Load the cached json.
            string path = FileSystem.PathCombine(FileSystem.PersistentDataPath, lang + suffix + ".json");
            string error;
            StringTable cachedStringTable;
            if (Json.Parse(FileSystem.ReadAllText(path), out cachedStringTable, out error))
            {
                if (stringTable == null)
                    stringTable = cachedStringTable;
                else
                    Append(stringTable, cachedStringTable);

                return true;
            }

            XDebug.LogWarning("Failed to parse cached table: " + path + " error: " + error);
            return false;
        }

        /// <summary>
        /// Looks key up in the current Locale along its fallback chain; the three-argument overload
        /// describes the failure texts.
        /// </summary>
        public static bool TryGet(string key, out string text)
        {
            return TryGet(Localization.Instance.Locale, key, out text);
        }

        /// <summary>
        /// Unlike Get, returns null on a miss instead of the diagnostic text.
        /// </summary>
        public static string TryGet(string key)
        {
            string text;
            if (!TryGet(Localization.Instance.Locale ?? English, key, out text))
                return null;
            return text;
        }

        /// <summary>
        /// Walks the table for locale and then its fallbacks, at most ten tables. On failure it
        /// returns false but still sets result to a short diagnostic text. The texts are "null
        /// key", "uninitialized string table" when a table in the chain is not loaded, "missing
        /// string[key]" at the end of the chain, and "language recursion exceeded" after ten
        /// tables. Get returns that text as the string.
        /// </summary>
        public static bool TryGet(string locale, string key, out string result)
        {
            result = null;

            if (!XDebug.Verify(key != null))
            {
                result = "null key";
                return false;
            }

            if (locale == LocaleKeys)
            {
                result = key;
                return true;
            }
            else
            {
                // The weighted table is tried once per call, on the first table that misses.
                bool seenWeighted = false;

                // Search around in the fallback chain for a hit.
                string currentLocale = locale;
                for (int i = 0; i < 10; ++i)
                {
                    StringTable stringTable;
                    if (!Instance.stringTables.TryGetValue(currentLocale, out stringTable))
                    {
                        string avaliableLocales = string.Join(", ", Instance.stringTables.Keys);
                        XDebug.LogWarning("Attempting to load " + key + " in " + locale + ", but only " + avaliableLocales + " are loaded");

                        result = "uninitialized string table";
                        return false;
                    }

                    result = stringTable.TryGetValue(key);
                    if (result != null)
                        return true;

                    // It might be weighted.
                    if (!seenWeighted)
                    {
                        seenWeighted = true;

                        // A hit replaces key for the rest of the search, so later fallback tables
                        // and the missing-string text use the weighted key instead of the one
                        // passed in.
                        string weightedKey = Instance.WeightedStringTable.TryGet(key);
                        if (weightedKey != null)
                        {
                            key = weightedKey;
                            result = stringTable.TryGetValue(key);
                            if (result != null)
                                return true;
                        }
                    }

                    if (stringTable.fallbackLocale != null)
                    {
                        currentLocale = stringTable.fallbackLocale;
                        continue;
                    }

                    result = "missing string[" + key + "]";
                    return false;
                }

                // Reached only after ten tables without a hit or a chain end, meaning a loop or a
                // very long chain. This second walk only builds the log message and stops one step
                // after a repeat: with A falling back to B and B to A, it logs "A->B->A".
                List<string> locales = new List<string>();
                string tryingLocale = locale;
                bool streamContainsLoop = false;
                for (int i = 0; i < 10 && !streamContainsLoop; ++i)
                {
                    streamContainsLoop = locales.Contains(tryingLocale);
                    locales.Add(tryingLocale);

                    StringTable stringTable;
                    if (!XDebug.Verify(Instance.stringTables.TryGetValue(tryingLocale, out stringTable)))
                    {
                        result = "uninitialized string table";
                        return false;
                    }

                    tryingLocale = stringTable.fallbackLocale;
                }

                string tryingLocales = string.Join("->", locales);
                XDebug.LogWarning("locale fallback dept exceeded. " + tryingLocales);

                result = "language recursion exceeded";
                return false;
            }
        }

        public StringTable TryGetStringTable(string locale)
        {
            // Reads only the loaded tables; a null or unloaded locale gives null and no fallback
            // is tried.
            if (locale == null)
                return null;

            StringTable r;
            stringTables.TryGetValue(locale, out r);
            return r;
        }

        /// <summary>
        /// Returns whatever TryGet puts in result, which on a miss is diagnostic text such as
        /// "missing string[key]", not null.
        /// </summary>
        public static string Get(string key)
        {
            return Get(Localization.Instance.Locale ?? English, key);
        }

        public static string Get(string language, string key)
        {
            string result = null;
            TryGet(language, key, out result);
            return result;
        }

        public static string TryLocalize(string key)
        {
            return TryLocalize(Localization.Instance.Locale, key);
        }

        /// <summary>
        /// Falls back to the key itself on any failure, so the caller sees the raw key instead of
        /// diagnostic text.
        /// </summary>
        public static string TryLocalize(string language, string key)
        {
            string result;
            if (!TryGet(language, key, out result))
                return key;
            return result;
        }
        /// <summary>
        /// True only for locales whose table is currently loaded; HasLocale checks the static
        /// supported list instead.
        /// </summary>
        public static bool IsValidLocale(string locale)
        {
            if (string.IsNullOrEmpty(locale))
                return false;
            return Localization.Instance.stringTables.ContainsKey(locale);
        }

        /// <summary>
        /// A null key is logged through XDebug.Verify and yields index 0.
        /// </summary>
        public static int GetWeightedIndex(string key)
        {
            int result = 0;
            if (XDebug.Verify(key != null))
                result = Localization.Instance.WeightedStringTable.GetWeightedIndex(key);

            return result;
        }

        /// <summary>
        /// Excluding all entries at pos.
        /// </summary>
        public static int GetWeightedIndexExcludingIndexes(string key, IEnumerable<int> toExclude)
        {
            int result = 0;
            if (XDebug.Verify(key != null))
                result = Localization.Instance.WeightedStringTable.GetWeightedIndexExcludingIndexes(key, toExclude);
            return result;
        }

        /// <summary>
        /// Will ensure the key and the index exist in the weighted string table.  Does not ensure the formatted ordering is reasonable... yet.
        /// </summary>
        public static string GetWeighted(string key, int index)
        {
            if (!XDebug.Verify(!string.IsNullOrEmpty(key)))
                return null;
            // Resolves key and index to a concrete key in the weighted table, then looks that key
            // up in the current Locale. Null comes back for an empty key or an unknown key and
            // index, while a lookup miss returns TryGet's diagnostic text.
            string weightedKey = Localization.Instance.WeightedStringTable.GetWeightedKey(key, index);
            if (!XDebug.Verify(!string.IsNullOrEmpty(weightedKey)))
                return null;

            string result = null;
            TryGet(Localization.Instance.Locale, weightedKey, out result);
            return result;
        }

        /// <summary>
        /// Guards string.Format. A null format gives "missing string", and a format that throws,
        /// such as "{1}" with a single argument, gives "format error" with a logged warning.
        /// </summary>
        public static string Format(string format, params object[] args)
        {
            string result = null;
            if (!XDebug.Verify(format != null))
            {
                result = "missing string";
            }
            else
            {
                try
                {
                    result = string.Format(format, args);
                }
                catch (Exception e)
                {
                    XDebug.LogWarning(string.Format("Failed to format: {0}: {1}", format, e));
                    result = "format error";
                }
            }
            return result;
        }

        /// <summary>
        /// Get the locale string for the specified language and format it.
        /// </summary>
        /// <seealso cref="TryFormatLocaleString(string, out string, LocaleString[])"/>
        public static string GetFormattedLocale(string language, string key, params object[] args)
        {
            string result = null;
            // Because Get returns diagnostic text on a miss, a missing key normally comes back as
            // "missing string[key]" run through string.Format rather than through the null branch.
            // A format that throws yields "format error for string[key]".
            string format = Get(language, key);
            if (!XDebug.Verify(format != null))
            {
                result = string.Format("missing string[{0}]", key);
            }
            else
            {
                try
                {
                    result = string.Format(format, args);
                }
                catch (Exception)
                {
                    result = "format error for string[" + key + "]";
                }
            }
            return result;
        }

        /// <summary>
        /// Uses the current Locale; args go straight to string.Format, so {0} upward in the found
        /// text are filled.
        /// </summary>
        public static string GetFormatted(string key, params object[] args)
        {
            return GetFormattedLocale(Localization.Instance.Locale, key, args);
        }

        /// <summary>
        /// Returns false with a null result when the format key cannot be found; otherwise both the
        /// result and the success flag come from TryFormatLocaleString.
        /// </summary>
        public static bool TryGetLocaleStringFormatted(string locale, string formatKey, out string result, params LocaleString[] args)
        {
            string formatString;
            if (!TryGet(locale, formatKey, out formatString))
            {
                result = null;
                return false;
            }

            return TryFormatLocaleString(formatString, out result, args);
        }

        public static bool TryGetLocaleStringFormatted(string formatKey, out string result, params LocaleString[] args)
        {
            return TryGetLocaleStringFormatted(Localization.Instance.Locale, formatKey, out result, args);
        }

        /// <summary>
        /// Expands plural and gender choices, then fills {n} placeholders. A choice token has the
        /// form ###n#Attr#text#Attr#text###, where n indexes args and an option is kept when
        /// args[n].Attributes contains Attr's bit within its group. For example "###0#One#{0}
        /// card#Other#{0} cards###" with args[0] tagged Other and Text "3" gives "3 cards". Six #
        /// in a row produce a literal ###.
        /// </summary>
        public static bool TryFormatLocaleString(string formatString, out string result, params LocaleString[] args)
        {
            result = null;

            // Just say no.
            if (formatString == null)
                return false;

            // Simple state machine that parses the format string looking for number replacement with multiple forms.
            
            FormattedLocaleStringState state = FormattedLocaleStringState.NormalText;

            // tokenStart marks where the current number, attribute or option text begins, and
            // escapeStart marks the token's first #, used to copy the raw token into error output.
            // parsedArguments holds the token's argument index and attributes holds the current
            // option's attribute. Each list holds at most one entry because the states allow one
            // number per token and one attribute per option.
            int tokenStart = 0;
            int escapeStart = 0;
            List<int> parsedArguments = null;
            List<string> attributes = null;
            // replacementText holds the latest option whose attribute matched; replacementTextLast
            // holds the latest option read, matched or not, and is output when none matched.
            string replacementText = null;
            string replacementTextLast = null;
            StringBuilder sb = new StringBuilder();

            for (int i = 0; i < formatString.Length; ++i)
            {
                char c = formatString[i];
                switch (state)
                {
                    case FormattedLocaleStringState.NormalText:
                        {
                            // Up to five # are held back in the Pound states. One or two #
                            // followed by another character are copied out unchanged, so single
                            // and double # are ordinary text.
                            if (c == '#')
                            {
                                escapeStart = i;
                                state = FormattedLocaleStringState.NormalTextPound1;
                                continue;    
                            }

                            state = FormattedLocaleStringState.NormalText;
                            sb.Append(c);
                            continue;
                        }
                    case FormattedLocaleStringState.NormalTextPound1:
                        {
                            if (c == '#')
                            {
                                state = FormattedLocaleStringState.NormalTextPound2;
                                continue;
                            }

                            state = FormattedLocaleStringState.NormalText;
                            sb.Append(formatString.Substring(escapeStart, i - escapeStart) + c);
                            continue;
                        }
                    case FormattedLocaleStringState.NormalTextPound2:
                        {
                            if (c == '#')
                            {
                                state = FormattedLocaleStringState.NormalTextPound3;
                                continue;
                            }

                            state = FormattedLocaleStringState.NormalText;
                            sb.Append(formatString.Substring(escapeStart, i - escapeStart) + c);
                            continue;
                        }
                    // After ### a digit starts an argument number and a fourth # starts the
                    // literal escape. Anything else is an error, and from then on the rest of the
                    // string is copied verbatim.
                    case FormattedLocaleStringState.NormalTextPound3:
                        {
                            if (c == '#')
                            {
                                state = FormattedLocaleStringState.NormalTextPound4;
                            }
                            else if (XString.IsDigit(c))
                            {
                                state = FormattedLocaleStringState.SubtituteNumber;
                                parsedArguments = null;
                                attributes = null;
                                replacementText = null;
                                replacementTextLast = null;
                                tokenStart = i;
                            }
                            else
                            {
                                sb.Append(formatString.Substring(escapeStart, i - escapeStart) + c + ErrorNeedNumber);
                                state = FormattedLocaleStringState.Error;
                            }
                            continue;
                        }
                    case FormattedLocaleStringState.NormalTextPound4:
                        {
                            if (c == '#')
                            {
                                state = FormattedLocaleStringState.NormalTextPound5;
                            }
                            else
                            {
                                sb.Append("####" + ErrorNeedNumber + c);
                                state = FormattedLocaleStringState.Error;
                            }
                            continue;
                        }
                    // Only a run of exactly six # is accepted as the escape for a literal ###; a
                    // run of four or five followed by other text is an error.
                    case FormattedLocaleStringState.NormalTextPound5:
                        {
                            if (c == '#')
                            {
                                sb.Append("###");
                                state = FormattedLocaleStringState.NormalText;
                            }
                            else
                            {
                                sb.Append("####" + ErrorNeedNumber + "#" + c);
                                state = FormattedLocaleStringState.Error;
                            }
                            continue;
                        }
                    // Substituted numbers
                    case FormattedLocaleStringState.SubtituteNumber:
                        {
                            // Digits accumulate, and any other non-# character also stays in this
                            // state, so "###1a#" fails when "1a" does not parse as a number.
                            if (XString.IsDigit(c))
                                break;
                            if (c == '#')
                            {
                                string numberString = formatString.Substring(tokenStart, i - tokenStart);

                                int number;
                                // Parsed with the invariant culture so the index does not depend
                                // on the user's culture settings.
                                if (int.TryParse(numberString, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out number))
                                {
                                    // The index must lie within args; when args is null, every
                                    // token is out of range.
                                    if (args == null || number >= args.Length)
                                    {
                                        sb.Append(formatString.Substring(escapeStart, i - escapeStart) + "<<<ArgumentOutOfRange<<<" + "#");
                                        state = FormattedLocaleStringState.Error;
                                        continue;
                                    }

                                    state = FormattedLocaleStringState.SubtituteNumberEnd;

                                    XList.GetAndCreateIfNull(ref parsedArguments).Add(number);
                                    continue;
                                }

                                sb.Append(formatString.Substring(escapeStart, i - tokenStart) + numberString + ErrorNeedNumber);
                                state = FormattedLocaleStringState.Error;
                                continue;
                            }

                            break;
                        }
                    case FormattedLocaleStringState.SubtituteNumberEnd:
                        {
                            // This should be safe as case FormattedLocaleStringState.NormalTextPound3 should not transition to this state
                            // if it was followed by a '#'.
                            tokenStart = i;

                            // A # right after the number, as in "###0##", leaves the option
                            // without an attribute and is an error.
                            if (c == '#')
                            {
                                sb.Append(formatString.Substring(escapeStart, i - escapeStart) + "<<<NeedAttributes<<<" + "#");
                                state = FormattedLocaleStringState.Error;
                            }
                            else
                            {
                                state = FormattedLocaleStringState.Attribute;
                            }
                            continue;
                        }
                    case FormattedLocaleStringState.Attribute:
                        {
                            if (c == '#')
                            {
                                // The attribute text runs from tokenStart to this #.
                                // FormatLocaleStringOnAttributeEnd moves the state to AttributeEnd
                                // or to Error, and on error it has already copied the raw token
                                // with a marker.
                                FormatLocaleStringOnAttributeEnd(formatString, parsedArguments, ref attributes, escapeStart, tokenStart, i, ref state, sb);
                                if (state == FormattedLocaleStringState.Error)
                                    sb.Append('#');
                            }

                            continue;
                        }
                    case FormattedLocaleStringState.AttributeEnd:
                        {
                            // The option text starts here. A # straight away gives the option
                            // empty text; the character after it then starts the next attribute,
                            // or two more # end the token.
                            tokenStart = i;

                            if (c == '#')
                            {
                                state = FormattedLocaleStringState.ReplacementTextPound1;
                            }
                            else
                            {
                                state = FormattedLocaleStringState.ReplacementText;
                            }
                            continue;
                        }
                    case FormattedLocaleStringState.ReplacementText:
                        {
                            if (c != '#')
                                break;

                            // A single # ends the option text, a double # stays as a literal #,
                            // and a triple # ends the whole token.
                            state = FormattedLocaleStringState.ReplacementTextPound1;

                            continue;
                        }
                    case FormattedLocaleStringState.ReplacementTextPound1:
                        {
                            if (c == '#')
                            {
                                state = FormattedLocaleStringState.ReplacementTextPound2;
                                continue;
                            }

                            // The option text runs from tokenStart up to the # just before this
                            // character, and this character is itself the first one of the next
                            // attribute.
                            FormatLocaleStringOnReplacementTextEnd(formatString, args, parsedArguments, attributes, tokenStart, i-1, ref replacementText, ref replacementTextLast);

                            // Reset so we can parse more attributes on this number.
                            attributes = null;

                            tokenStart = i;
                            state = FormattedLocaleStringState.Attribute;

                            continue;
                        }
                    case FormattedLocaleStringState.ReplacementTextPound2:
                        {
                            if (c == '#')
                            {
                                // The text ends before the first of the three closing #. The last
                                // matching option wins, and with no match the last option read is
                                // used as the default. For example, with args[0] tagged Few and
                                // options One and Other, neither matches and the Other text is
                                // output.
                                FormatLocaleStringOnReplacementTextEnd(formatString, args, parsedArguments, attributes, tokenStart, i-2, ref replacementText, ref replacementTextLast);
                                string possibleReplacement = replacementText ?? replacementTextLast;
                                if (possibleReplacement != null)
                                {
                                    sb.Append(possibleReplacement);
                                }

                                state = FormattedLocaleStringState.NormalText;

                                continue;
                            }

                            // A ## inside option text is kept, and
                            // FormatLocaleStringOnReplacementTextEnd later turns it into a single
                            // #.
                            state = FormattedLocaleStringState.ReplacementText;

                            continue;
                        }
                    // After an error the rest of the input is copied unchanged and no {n}
                    // formatting is applied.
                    case FormattedLocaleStringState.Error:
                        {
                            sb.Append(c);
                            continue;
                        }
                    default:
                        {
                            XDebug.LogWarning($"Unhandled state: {state}");
                            sb.Append(c);

                            state = FormattedLocaleStringState.Error;
                        }
                        continue;
                }
            }

            // A string that ends inside a token is closed out here. One or two pending # are plain
            // text, while every other unfinished token is copied raw with a marker naming what was
            // expected and marks the result as failed.
            if (state == FormattedLocaleStringState.NormalTextPound1)
            {
                sb.Append('#');
            }
            else if (state == FormattedLocaleStringState.NormalTextPound2)
            {
                sb.Append("##");
            }
            else if (state == FormattedLocaleStringState.NormalTextPound3)
            {
                sb.Append("###" + ErrorNeedEndPounds);
                state = FormattedLocaleStringState.Error;
            }
            else if (state == FormattedLocaleStringState.NormalTextPound4)
            {
                sb.Append("####" + ErrorNeedNumber);
                state = FormattedLocaleStringState.Error;
            }
            else if (state == FormattedLocaleStringState.NormalTextPound5)
            {
                sb.Append("####" + ErrorNeedNumber + "#");
                state = FormattedLocaleStringState.Error;
            }
            else if (state == FormattedLocaleStringState.SubtituteNumber)
            {
                int number;
                string numberString = formatString.Substring(tokenStart, formatString.Length - tokenStart);
                if (int.TryParse(numberString, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out number))
                {
                    string prevString = formatString.Substring(escapeStart, formatString.Length - escapeStart);
                    sb.Append(prevString + "<<<NeedNumberEnd#<<<");
                }
                else
                { 
                    sb.Append(formatString.Substring(escapeStart, formatString.Length - escapeStart) + ErrorNeedNumber);
                }

                state = FormattedLocaleStringState.Error;
            }
            else if (state == FormattedLocaleStringState.SubtituteNumberEnd)
            {
                string prevString = formatString.Substring(escapeStart, formatString.Length - escapeStart);
                sb.Append(prevString + ErrorNeedAttributes);

                state = FormattedLocaleStringState.Error;
            }
            else if (state == FormattedLocaleStringState.Attribute)
            {
                // Validates the trailing attribute first. If it is known, the token still lacks
                // its option text and closing ###, so NeedAttributeEnd is appended; an unknown
                // attribute has already been reported.
                FormatLocaleStringOnAttributeEnd(formatString, parsedArguments, ref attributes, escapeStart, tokenStart, formatString.Length, ref state, sb);

                if (state != FormattedLocaleStringState.Error)
                {
                    string prevString = formatString.Substring(escapeStart, formatString.Length - escapeStart);
                    sb.Append(prevString + ErrorNeedAttributeEnd);

                    state = FormattedLocaleStringState.Error;
                }
            }
            else if (state == FormattedLocaleStringState.AttributeEnd)
            {
                string prevString = formatString.Substring(escapeStart, formatString.Length - escapeStart);
                sb.Append(prevString + ErrorNeedEndPounds);

                state = FormattedLocaleStringState.Error;
            }
            else if ( state == FormattedLocaleStringState.ReplacementText || state == FormattedLocaleStringState.ReplacementTextPound1 || state == FormattedLocaleStringState.ReplacementTextPound2)
            {
                string prevString = formatString.Substring(escapeStart, formatString.Length - escapeStart);
                sb.Append(prevString + ErrorNeedEndPounds);

                state = FormattedLocaleStringState.Error;
            }
            else if ( state == FormattedLocaleStringState.NormalText )
            {
                // Totally fine to exit here.
            }
            else if (state == FormattedLocaleStringState.Error)
            { 
                // Nothing to be done.
            }
            else
            {
                XDebug.LogWarning($"Unhandled state: {state}");
                state = FormattedLocaleStringState.Error;
            }

            result = sb.ToString();

            // {n} placeholders are filled only on success, from each argument's Text. The returned
            // flag reflects only the choice parsing, since Localization.Format turns a format
            // failure into "format error" text.
            if (state != FormattedLocaleStringState.Error && args != null)
            {
                object[] formatArgs = new object[args.Length];
                for (int i = 0; i < args.Length; i++)
                {
                    formatArgs[i] = args[i].Text;
                }
                result = Localization.Format(result, formatArgs);
            }

            return state != FormattedLocaleStringState.Error;
        }

        /// <summary>
        /// Decides whether the option just closed matches its argument. The attribute's bit is
        /// masked to its group and must be present in the argument's Attributes within that group.
        /// For an argument with Attributes Many|Female, 4|32 = 36, option Many needs 4 and 36 &amp;
        /// 15 = 4, so it matches. Option Male needs 16, but 36 &amp; 112 = 32, so it does not.
        /// replacementTextLast is always updated and replacementText only on a match.
        /// </summary>
        static void FormatLocaleStringOnReplacementTextEnd(string formatString, LocaleString[] args, List<int> parsedArguments, List<string> attributes, int tokenStart, int tokenEnd, ref string replacementText, ref string replacementTextLast)
        {
            if (XDebug.Verify(parsedArguments != null))
            if (XDebug.Verify(attributes != null))
            if (XDebug.Verify(parsedArguments.Count == attributes.Count))
            {
                bool isSatisfied = true;
                for (int i = 0; i < parsedArguments.Count && isSatisfied; i++)
                {
                    int argIndex = parsedArguments[i];
                    string attribute = attributes[i];

                    if (XDebug.Verify(args.IsValidIdx(argIndex)))
                    {
                        ushort mask;
                        if (XDebug.Verify(TryGetAttributeNameToValueMask(attribute, out mask)))
                        {
                            int replacementAttributeValue = AttributeNameToValueBits(attribute) & mask;
                            if ((replacementAttributeValue & (args[argIndex].Attributes & mask)) != replacementAttributeValue)
                            {
                                isSatisfied = false;
                                continue;
                            }
                        }
                    }
                }

                string replacementTextBlock = formatString.Substring(tokenStart, tokenEnd - tokenStart);
                // ## written inside option text stands for a single #.
                replacementTextLast = replacementTextBlock.Replace("##", "#");

                if (isSatisfied)
                    replacementText = replacementTextLast;
            }
        }

        /// <summary>
        /// Accepts the attribute only if TryGetAttributeNameToValueMask knows it. The argument and
        /// attribute lists must have the same length and attributes is reset after each option, so
        /// exactly one attribute is allowed per option.
        /// </summary>
        static void FormatLocaleStringOnAttributeEnd(string formatString, List<int> parsedArguments, ref List<string> attributes, int escapeStart, int tokenStart, int tokenEnd, ref FormattedLocaleStringState state, StringBuilder sb)
        {
            string attribute = formatString.Substring(tokenStart, tokenEnd - tokenStart);
            ushort mask;
            if (TryGetAttributeNameToValueMask(attribute, out mask))
            {
                XList.GetAndCreateIfNull(ref attributes).Add(attribute);
                if (XDebug.Verify(parsedArguments != null) && parsedArguments.Count == attributes.Count)
                {
                    state = FormattedLocaleStringState.AttributeEnd;
                }
                else
                {
                    XDebug.LogWarning("Should not be possible: " + formatString);
                    state = FormattedLocaleStringState.Error;
                }
            }
            else
            {
                sb.Append(formatString.Substring(escapeStart, tokenEnd - escapeStart) + ErrorUnknownAttribute);
                state = FormattedLocaleStringState.Error;
            }
        }

        /// <summary>
        /// States of TryFormatLocaleString's parser. The Pound states count consecutive # in plain
        /// text. SubtituteNumber through ReplacementTextPound2 follow one choice token from its
        /// argument index through each Attr#text option. Error copies the rest of the input
        /// unchanged.
        /// </summary>
        private enum FormattedLocaleStringState
        {
            NormalText,
            NormalTextPound1,
            NormalTextPound2,
            NormalTextPound3,
            NormalTextPound4,
            NormalTextPound5,

            SubtituteNumber,
            SubtituteNumberDelimiter,
            SubtituteNumberEnd,

            Attribute,
            AttributeDelimiter,
            AttributeEnd,
            ReplacementText,
            ReplacementTextPound1,
            ReplacementTextPound2,

            Error
        };

        /// <summary>
        /// Markers written into the output where a token is malformed, so the faulty spot is
        /// visible in the displayed string.
        /// </summary>
        const string ErrorNeedNumber = "<<<NeedNumber<<<";
        const string ErrorNeedEndPounds = "<<<NeedEnd###<<<";
        const string ErrorNeedAttributes = "<<<NeedAttributes<<<";
        const string ErrorNeedAttributeEnd = "<<<NeedAttributeEnd#<<<";
        const string ErrorUnknownAttribute = "<<<UnknownAttribute<<<";

        /// <summary>
        /// Maps a count to the plural category name used as an attribute and by GetCountKey. en-US
        /// uses Single and Many where other locales use One and Other, and AttributeNameToValueBits
        /// gives One and Single the same bit, so either name matches. Any locale not listed, such
        /// as sv-SE or ro-RO, logs a warning and gets Other.
        /// </summary>
        public static string NumberToAttributeName(string locale, long count)
        {
            switch (locale)
            {
                case "bg-BG":
                case "da-DK":
                case German:
                case "el-GR":
                case "fi-FI":
                case "es-ES":
                case "es-MX":
                case "it-IT":
                case "hu-HU":
                case "nb-NO":
                case "nl-NL":
                case "tr-TR":
                    if (count == 1L)
                        return "One";
                    return "Other";

                case "cs-CZ":
                    if (count == 1L)
                        return "One";
                    if (count >= 2L && count <= 4L)
                        return "Few";
                    return "Other";

                case English:
                    if (count == 1L)
                        return "Single";
                    return "Many";

                case "fr-FR":
                    // French treats both 0 and 1 as One.
                    if (count == 1L || count == 0L)
                        return "One";
                    return "Other";

                case "jp-JP":
                case "kr-KR":
                case "th-TH":
                case "zh-CH":
                case "zh-TW":
                    return "Other";

                // Polish: 1 is One. A last digit of 2 to 4 is Few unless the last two digits are
                // 12 to 14, so 22 is Few and 12 is Many. Counts such as 5, 11, 21 and 25 are Many.
                // Negative counts give negative remainders in C#, so -1 ends as Other.
                case "pl-PL":
                    {
                        long mod10 = count % 10L;
                        long mod100 = count % 100L;

                        if (count == 1)
                            return "One";
                        if (mod10 >= 2 && mod10 <= 4 && (mod100 < 12 || mod100 > 14))
                            return "Few";
                        if (count != 1 &&
                            (mod10 == 0 ||
                            mod10 == 1 ||
                            (mod10 >= 5 && mod10 <= 9) || (mod100 >= 12 && mod100 <= 14)))
                            return "Many";
                        return "Other";
                    }
                case "pt-BR":
                    if (0 <= count && count < 2)
                        return "One";
                    return "Other";

                // Russian and Ukrainian: a last digit of 1 is One except 11, so 21 is One. A last
                // digit of 2 to 4 is Few except 12 to 14. A last digit of 0 or 5 to 9, or last two
                // digits of 11 to 14, is Many, so 11 and 25 are Many.
                case "ru-RU":
                case "uk-UA":
                    {
                        long jmod10 = count % 10L;
                        long jmod100 = count % 100L;
                        if (jmod10 == 1 && jmod100 != 11)
                            return "One";
                        if (jmod10 >= 2 && jmod10 <= 4 && (jmod100 < 12 || jmod100 > 14))
                            return "Few";
                        if (jmod10 == 0 || (jmod10 >= 5 && jmod10 <= 9) || (jmod100 >= 11 && jmod100 <= 14))
                            return "Many";
                        return "Other";
                    }
                default:
                    XDebug.LogWarning("Unhandled language: {0}", locale);
                    return "Other";
            }
        }

        /// <summary>
        /// Same categories for fractional counts, with these differences from the long overload.
        /// da-DK is One for any value above 0 and below 2, so 1.5 is One. fr-FR is One from 0 up to
        /// but not including 2. cs-CZ puts any fraction in Many, and pl-PL, ru-RU and uk-UA put any
        /// fraction in Other.
        /// </summary>
        public static string NumberToAttributeName(string locale, double count)
        {
            switch (locale)
            {
                case "bg-BG":
                case German:
                case "el-GR":
                case "fi-FI":
                case "es-ES":
                case "es-MX":
                case "it-IT":
                case "hu-HU":
                case "nb-NO":
                case "nl-NL":
                case "tr-TR":
                    if (count == 1.0)
                        return "One";
                    return "Other";

                case "cs-CZ":
                    if (GetFractionalDigits(count) != 0)
                        return "Many";

                    if (count == 1.0)
                        return "One";
                    if (count >= 2 && count <= 4)
                        return "Few";
                    return "Other";

                case "da-DK":
                    if (count > 0.0 && count < 2.0)
                        return "One";
                    return "Other";

                case English:
                    if (count == 1.0)
                        return "Single";
                    return "Many";

                case "fr-FR":
                    if (count >= 0.0 && count < 2.0)
                        return "One";
                    return "Other";

                case "jp-JP":
                case "kr-KR":
                case "th-TH":
                case "zh-CH":
                case "zh-TW":
                    return "Other";

                case "pl-PL":
                    {
                        double mod10 = count % 10.0;
                        double mod100 = count % 100.0;

                        if (GetFractionalDigits(count) == 0)
                        {
                            if (count == 1.0)
                                return "One";
                            if (mod10 >= 2.0 && mod10 <= 4.0 && (mod100 < 12.0 || mod100 > 14.0))
                                return "Few";
                            if (count != 1.0 &&
                                (mod10 == 0 ||
                                mod10 == 1 ||
                                (mod10 >= 5.0 && mod10 <= 9.0) || (mod100 >= 12.0 && mod100 <= 14.0)))
                                return "Many";
                        }

                        return "Other";
                    }
                case "pt-BR":
                    if (0 <= count && count < 2)
                        return "One";
                    return "Other";
                case "ru-RU":
                case "uk-UA":
                    {
                        double jmod10 = count % 10.0;
                        double jmod100 = count % 100.0;

                        if (GetFractionalDigits(count) == 0)
                        {
                            if (jmod10 == 1.0 && jmod100 != 11.0)
                                return "One";
                            if (jmod10 >= 2.0 && jmod10 <= 4.0 && (jmod100 < 12.0 || jmod100 > 14.0))
                                return "Few";
                            if (jmod10 == 0 || (jmod10 >= 5.0 && jmod10 <= 9.0) || (jmod100 >= 11.0 && jmod100 <= 14.0))
                                return "Many";
                        }

                        return "Other";
                    }
                default:
                    XDebug.LogWarning("Unhandled language: {0}", locale);
                    return "Other";

            }
        }

        /// <summary>
        /// The signed fractional part; the cast truncates toward zero, so 2.5 gives 0.5 and -2.5
        /// gives -0.5. Callers only compare it with 0.
        /// </summary>
        static double GetFractionalDigits(double x)
        {
            return x - (long)x;
        }

        /// <summary>
        /// Plural categories use bits 1, 2, 4 and 8 and genders use 16, 32 and 64, so a plural
        /// value and a gender value can be ORed into one ushort. One and Single share bit 1.
        /// Unknown names log a warning and return 0, which sets no bit.
        /// </summary>
        public static ushort AttributeNameToValueBits(string attributeName)
        {
            switch (attributeName)
            {
                case "One":
                case "Single":
                    return 1;
                case "Few":
                    return 1 << 1;
                case "Many":
                    return 1 << 2;
                case "Other":
                    return 1 << 3;
                case "Male":
                    return 1 << 4;
                case "Female":
                    return 1 << 5;
                case "Neuter":
                    return 1 << 6;
                default:
                    XDebug.LogWarning("Unhandled attribute name: " + attributeName);
                    return 0;
            }
        }

        /// <summary>
        /// Expanded attribute name to be the values represented by it.  This allows for decomposition of locale grammar rules.
        /// </summary>
        public static bool TryGetAttributeNameToValueMask(string attributeName, out ushort mask)
        {
            // The plural mask 0b1111 covers bits 1 to 8 and the gender mask 0b1110000 covers 16 to
            // 64, so a test against one group ignores the other. Returns false with mask 0 for an
            // unknown name, which the parser reports as UnknownAttribute.
            switch (attributeName)
            {
                case "One":
                case "Single":
                case "Few":
                case "Many":
                case "Other":
                    mask = 0b1111;
                    return true;
                case "Male":
                case "Female":
                case "Neuter":
                    mask = 0b1110000;
                    return true;
            }

            mask = 0;
            return false;
        }

        /// <summary>
        /// Returns bits to support OR operations.
        /// </summary>
        public static ushort NumberToAttributeValue(string locale, long count)
        {
            return AttributeNameToValueBits(Localization.NumberToAttributeName(locale, count));
        }
        public static ushort NumberToAttributeValue(string locale, double count)
        {
            return AttributeNameToValueBits(Localization.NumberToAttributeName(locale, count));
        }
        /// <summary>
        /// Returns bits to support OR operations.
        /// </summary>
        public static ushort NumberToAttributeValue(long count)
        {
            // Uses the current Locale; the result can be ORed with a gender bit such as
            // AttributeNameToValueBits("Female").
            return NumberToAttributeValue(Localization.Instance.Locale, count);
        }
        public static ushort NumberToAttributeValue(double count)
        {
            return NumberToAttributeValue(Localization.Instance.Locale, count);
        }

        /// <summary>
        /// Builds the plural key for a count from keyBase plus the locale's category name. For
        /// example "Cards" with count 3 gives "CardsMany" in en-US, and with count 1 gives
        /// "CardsOne" in de-DE. The five locales listed here have a single form, so keyBase is used
        /// as it is.
        /// </summary>
        public static string GetCountKey(string locale, string keyBase, long count)
        {
            bool isNoneGrammarLocale = locale == "jp-JP" || locale == "kr-KR" || locale == "th-TH" || locale == "zh-CH" || locale == "zh-TW";
            if (isNoneGrammarLocale)
                return keyBase;
            return keyBase + NumberToAttributeName(locale, count);
        }

        /// <summary>
        /// Walks the fallback chain from the current Locale, rebuilding the plural key with each
        /// table's own locale rules until a table holds that key. For de-DE falling back to en-US
        /// with count 1, it tries "CardsOne" and then "CardsSingle". The found key is formatted
        /// with count as {0} through GetFormatted, which looks it up again from the current Locale.
        /// A missing table, the chain's end or a revisited locale gives "missing string[keyBase]".
        /// </summary>
        public static string GetFormattedCount(string keyBase, int count)
        {
            string locale = Localization.Instance.Locale;
            HashSet<string> seenLocales = new HashSet<string>();
            while (locale != null &&
                   !seenLocales.Contains(locale))
            {
                seenLocales.Add(locale);

                string formatKey = GetCountKey(locale, keyBase, count);

                StringTable stringTable = Localization.Instance.TryGetStringTable(locale);
                if (stringTable != null)
                {
                    if (stringTable.TryGetValue(formatKey) != null)
                        return Localization.GetFormatted(formatKey, count);

                    locale = stringTable.fallbackLocale;
                    continue;
                }

                break;
            }

            return "missing string[" + keyBase + "]";

        }

        /// <summary>
        /// Picks separators by the current Locale: a dot, a space, or the N0 format of the current
        /// thread culture. Locales not listed log a warning and use N0.
        /// </summary>
        public static string GetFormattedNumber(long number)
        {
            switch (Localization.Instance.Locale)
            {
                case "cs-CZ":
                case "da-DK":
                case German:
                case "el-GR":
                case "es-ES":
                case "it-IT":
                case "nl-NL":
                case "pt-BR":
                case "ru-RU":
                case "tr-TR":
                    return GetFormatNumberThousandRadix(number, '.', ',');
                case "bg-BG":
                case "fi-FI":
                case "fr-FR":
                case "hu-HU":
                case "nb-NO":
                case "uk-UA":
                    return GetFormatNumberThousandRadix(number, ' ', ',');
                case "es-MX":
                case "jp-JP":
                case "kr-KR":
                case "zh-CH":
                case "zh-TW":
                case English:
                    return GetFormatNumberImperial(number);
                case "pl-PL":
                    return GetFormatNumberThousandRadix(number, ' ', '.');
            }

            XDebug.LogWarning("Unhandled number formatter for language: {0}", Localization.Instance.Locale);
            return GetFormatNumberImperial(number);
        }

        private static string GetFormatNumberImperial(long number)
        {
            // N0 uses the group separator of CultureInfo.CurrentCulture, not one chosen from
            // Locale.
            return number.ToString("N0");
        }

        /// <summary>
        /// Inserts a separator every three digits from the right, not counting a leading minus
        /// sign. For 1234567 with '.', (7 - 1) / 3 = 2 separators are needed. The first goes before
        /// the last three digits, giving 1234.567, and the second goes three digits further left,
        /// allowing for the one already inserted, giving 1.234.567. For -1234 the sign is not
        /// counted, so one separator gives -1.234.
        /// </summary>
        private static string GetFormatNumberThousandRadix(long number, char thousandSeparator, char radixSeparator)
        {
            System.Text.StringBuilder sb = new StringBuilder(number.ToString());

            int length = sb.Length;
            if (sb.Length > 0 && sb[0] == '-')
                length--;

            // Count of thousand separators
            for (int i = (length - 1) / 3, j = 0; j < i; ++j)
            {
                sb.Insert((sb.Length - ((j+1) * 3)) - j, thousandSeparator);
            }

            return sb.ToString();
        }

        public static string GetCountdownTimer(string keyBase, TimeSpan timeRemaining)
        {
            return GetCountdownTimer(Localization.Instance.Locale, keyBase, timeRemaining);
        }

        /// <summary>
        /// Chooses the coarsest format key that exists for the time left: keyBase plus Seconds
        /// under a minute, Minutes under an hour, Hours under a day, and otherwise Days, which has
        /// no existence check. Each candidate is first rounded up to its smallest shown unit and is
        /// rejected if rounding pushed the time into the next unit. The format receives days,
        /// hours, minutes, seconds and milliseconds as {0} to {4}.
        /// </summary>
        public static string GetCountdownTimer(string locale, string keyBase, TimeSpan timeRemaining)
        {
            string formatKey = null;
            string text;
            if (timeRemaining < TimeSpan.FromMinutes(1))
            {
                string secondsKey = keyBase + "Seconds";
                if (TryGet(locale, secondsKey, out text))
                { 
                    // Rounding can push the time over the limit. For example 59.5 seconds with a
                    // seconds format lacking {4} rounds to 60 seconds, which fails the check
                    // below, so the minutes branch is used instead.
                    timeRemaining = RoundUpTimeRemaining(secondsKey, timeRemaining);
                    if ( timeRemaining < TimeSpan.FromMinutes(1))
                    {
                        formatKey = secondsKey;
                    }
                }
            }

            if (formatKey == null)
            { 
                if (timeRemaining < TimeSpan.FromHours(1))
                {
                    string minutesKey = keyBase + "Minutes";
                    if (TryGet(locale, minutesKey, out text))
                    {
                        timeRemaining = RoundUpTimeRemaining(minutesKey, timeRemaining);
                        if ( timeRemaining < TimeSpan.FromHours(1))
                        {
                            // When the rounded time has no seconds left, a MinutesRoundSeconds
                            // key, if the locale has one, replaces the plain minutes key so a
                            // whole number of minutes can be worded differently.
                            formatKey = minutesKey;

                            // onto seconds.
                            formatKey = KeyOrRounded(locale, formatKey, keyBase + "MinutesRoundSeconds", (timeRemaining.Seconds == 0));
                        }
                    }
                }


                if (formatKey == null)
                { 
                    if (timeRemaining < TimeSpan.FromDays(1))
                    {
                        string hoursKey = keyBase + "Hours";
                        if (TryGet(locale, hoursKey, out text))
                        {
                            timeRemaining = RoundUpTimeRemaining(hoursKey, timeRemaining);
                            if ( timeRemaining < TimeSpan.FromDays(1))
                            {
                                formatKey = hoursKey;

                                // Minutes
                                formatKey = KeyOrRounded(locale, formatKey, keyBase + "HoursRoundMinutes", ((timeRemaining.Minutes == 0) && (timeRemaining.Seconds == 0)));

                                // Seconds
                                formatKey = KeyOrRounded(locale, formatKey, keyBase + "HoursRoundSeconds", (timeRemaining.Seconds == 0));
                            }
                        }
                    }
                }
            }

            if (formatKey == null)
            { 
                // Days with a full set of rounding to handle.
                formatKey = keyBase + "Days";
                // The Days key is used without checking that it exists. The three rounded variants
                // are then tried in order, and each one that exists and applies replaces the
                // previous choice. For exactly 3 days, the last existing key among DaysRoundHours,
                // DaysRoundMinutes and DaysRoundSeconds wins.
                timeRemaining = RoundUpTimeRemaining(formatKey, timeRemaining);

                // Hours
                formatKey = KeyOrRounded(locale, formatKey, keyBase + "DaysRoundHours", ((timeRemaining.Hours == 0) && (timeRemaining.Minutes == 0) && (timeRemaining.Seconds == 0)));

                // Minutes
                formatKey = KeyOrRounded(locale, formatKey, keyBase + "DaysRoundMinutes", ((timeRemaining.Minutes == 0) && (timeRemaining.Seconds == 0)));

                // Seconds
                formatKey = KeyOrRounded(locale, formatKey, keyBase + "DaysRoundSeconds", (timeRemaining.Seconds == 0));
            }

            // Only the TimeSpan components are passed, so {1} is hours within the day, 0 to 23,
            // not total hours.
            return GetFormattedLocale(locale, formatKey, timeRemaining.Days, timeRemaining.Hours, timeRemaining.Minutes, timeRemaining.Seconds, timeRemaining.Milliseconds);
        }

        /// <summary>
        /// Returns roundedKey only when isRound holds and the locale has that key; the looked-up
        /// text itself is discarded.
        /// </summary>
        static string KeyOrRounded( string locale, string key, string roundedKey, bool isRound)
        {
            string text;
            if ( isRound && TryGet(locale, roundedKey, out text))
            { 
                return roundedKey;
            }
            return key;
        }

        /// <summary>
        /// Add back in the muliseconds that was removed for the display format.  OR, consume the rest of the time if they don't exist anymore.
        /// </summary>
        private static TimeSpan RoundUpTimeRemaining(string key, TimeSpan timeRemaining)
        {
            // Reads the format for key in the current Locale and rounds up every unit smaller than
            // the smallest one the format shows, checking for {4}, {3}, {2} and {1} in turn. For
            // example 1 h 20 min 30 s with a format showing {1} and {2} gains 30 s and becomes 1 h
            // 21 min, while 2 d 5 h with a format showing only {0} becomes 3 d.
            string text = Get(key);

            if (text.Contains("{4"))
                return timeRemaining;

            if (timeRemaining.Milliseconds > 0)
            {
                // If milliseconds are zero, seconds no longer exist otherwise.
                timeRemaining += TimeSpan.FromSeconds(1) - TimeSpan.FromMilliseconds(timeRemaining.Milliseconds);
            }

            if (text.Contains("{3"))
                return timeRemaining;

            if (timeRemaining.Seconds > 0)
            {
                // If seconds are zero, minutes no longer exist otherwise.
                timeRemaining += TimeSpan.FromMinutes(1) - TimeSpan.FromSeconds(timeRemaining.Seconds);
            }

            if (text.Contains("{2"))
                return timeRemaining;

            if (timeRemaining.Minutes > 0)
            {
                // If minutes are zero, hours no longer exist otherwise.
                timeRemaining += TimeSpan.FromHours(1) - TimeSpan.FromMinutes(timeRemaining.Minutes);
            }

            if (text.Contains("{1"))
                return timeRemaining;

            if (timeRemaining.Hours > 0)
            {
                // If hours are zero, days no longer exist otherwise.
                timeRemaining += TimeSpan.FromDays(1) - TimeSpan.FromHours(timeRemaining.Hours);
            }

            return timeRemaining;
        }

        public static bool HasKey(string key)
        {
            return HasKey(Localization.Instance.Locale, key);
        }

        /// <summary>
        /// Walks the fallback chain, then as a last resort asks the weighted table whether it knows
        /// the key. The starting locale is not put in usedLocales, so in a loop from A to B and
        /// back the walk visits A, B and A again before stopping. A chain that reaches an unloaded
        /// table returns false without consulting the weighted table.
        /// </summary>
        public static bool HasKey(string locale, string key)
        {
            if (!XDebug.Verify(key != null))
                return false;

            HashSet<string> usedLocales = new HashSet<string>();

            string currentLocale = locale;
            while (currentLocale != null)
            {
                StringTable stringTable;
                if (!XDebug.Verify(Instance.stringTables.TryGetValue(currentLocale, out stringTable)))
                {
                    return false;
                }

                if (stringTable.ContainsKey(key))
                    return true;

                if (!usedLocales.Contains(stringTable.fallbackLocale))
                {
                    usedLocales.Add(stringTable.fallbackLocale);
                    currentLocale = stringTable.fallbackLocale;
                    continue;
                }

                currentLocale = null;
            }

            // Last chance.
            return Instance.WeightedStringTable.HasKey(key);
        }

        /// <summary>
        /// Checks the static supported list only; the locale need not be loaded.
        /// </summary>
        public static bool HasLocale(string locale)
        {
            return locale != null && locales.Contains(locale);
        }

        /// <summary>
        /// Format: "[Locale] [Hash]\n"
        /// Ex:  "en-US 2bc8b4d010917174781ce125b8d5670c\nde-DE d1223ae2a33a5fea402607be2558e57c"
        /// Ex:  "src/gamedata/localization/StringTable.en-US.txt 2bc8b4d010917174781ce125b8d5670c\nsrc/gamedata/localization/StringTable.de-DE.txt d1223ae2a33a5fea402607be2558e57c"
        /// </summary>
        public static Dictionary<string, string> ParsePublishedLocaleHashes(BrisaTec.ILog log, GameSettings gameSettings)
        {
            return ParsePublishedLocaleHashes(log, gameSettings.PublishedLocaleHashes);
        }

        /// <summary>
        /// Splits each line on white space, since Split with an empty separator array splits on
        /// white-space characters, and uses the first two fields as key and hash; extra fields are
        /// ignored. Lines with fewer than two fields are logged and skipped. A repeated key keeps
        /// whichever line is processed last. Keys are stored exactly as written, whether locale
        /// codes or file paths.
        /// </summary>
        public static Dictionary<string, string> ParsePublishedLocaleHashes(BrisaTec.ILog log, string hahesTextBlob)
        {
            HashSet<string> hashLines = GameSettings.ParseSettingLines(hahesTextBlob);

            Dictionary<string, string> result = new Dictionary<string, string>();
            foreach (string hashLine in hashLines)
            {
                string[] parts = hashLine.Split(new char[0]);
                if (parts.Length >= 2)
                    result[parts[0]] = parts[1];
                else
                    log.LogWarning("Improper hash format. Expected [locale] [hash]. Got " + hashLine);
            }

            return result;
        }

        /// <summary>
        /// Turns the escaped text produced by FormatForTypogenic and FormatSpecialCharacters into
        /// TextMeshPro markup. Marker characters become display glyphs, some with light and dark
        /// variants, and backslash-digit color markers become color tags using colors, which must
        /// hold at least six entries. isTooltip only affects whether link-colored text also gets a
        /// font and material tag.
        /// </summary>
        public static string ConvertTypogenicMarkupToTextMeshProMarkup(string value, Color[] colors, bool isDarkMode = false, bool isTooltip = false)
        {
            if (string.IsNullOrEmpty(value))
                return value;

            bool isCard = !isTooltip;
            bool isLightMode = !isDarkMode;

            if (!string.IsNullOrEmpty(value))
            {
                // White space.
                value = value.Replace('_', '\xA0');

                // If we need another effect id we'll have to get fancier.
                value = value.Replace("\x001A", isLightMode ? "☌" : "☊");
                // The characters written by FormatSpecialCharacters for the energy and action
                // icons are swapped for glyphs, with the light or dark variant chosen by
                // isDarkMode.
                value = value.Replace("\x0001", isLightMode ? "☍" : "☋");
                value = value.Replace("\x000E", isLightMode ? "☏" : "☎");
                value = value.Replace("\x000F", isLightMode ? "☈" : "☇");
                value = value.Replace($"{'★'}", "☆");

                // \x10 to \x19 are the %Mana0 to %Mana9 markers; light mode shows them as outlined
                // circled digits and dark mode as filled ones.
                if (isLightMode)
                {
                    value = value.Replace("\x0010", "⓪");
                    value = value.Replace("\x0011", "①");
                    value = value.Replace("\x0012", "②");
                    value = value.Replace("\x0013", "③");
                    value = value.Replace("\x0014", "④");
                    value = value.Replace("\x0015", "⑤");
                    value = value.Replace("\x0016", "⑥");
                    value = value.Replace("\x0017", "⑦");
                    value = value.Replace("\x0018", "⑧");
                    value = value.Replace("\x0019", "⑨");
                }
                else
                {
                    value = value.Replace("\x0010", "⓿");
                    value = value.Replace("\x0011", "❶");
                    value = value.Replace("\x0012", "❷");
                    value = value.Replace("\x0013", "❸");
                    value = value.Replace("\x0014", "❹");
                    value = value.Replace("\x0015", "❺");
                    value = value.Replace("\x0016", "❻");
                    value = value.Replace("\x0017", "❼");
                    value = value.Replace("\x0018", "❽");
                    value = value.Replace("\x0019", "❾");
                }

                // The private-use characters, including those emitted for %Gold and %Mythril,
                // become the same glyphs in both modes.
                value = value.Replace("\xE000", "⚪");
                value = value.Replace("\xE001", "⚜");
                value = value.Replace("\xE002", "⚛");

                // Element Icons
                value = value.Replace("%Sap", "♥");
                value = value.Replace('\x0002', '♲');
                value = value.Replace('\x0003', '☉');
                value = value.Replace('\x0004', '☮');
                value = value.Replace('\x0005', '☸');
                value = value.Replace('\x0006', '☪');
                value = value.Replace('\x0007', '☯');

                // Each pass finds the next backslash followed by 0 to 5. A nonzero digit opens a
                // color that runs to the next such marker, and a 0 marker is simply removed. The
                // search restarts from the same index after each rewrite, so the closing marker
                // left behind is removed on the next pass. For "a", backslash-1, "b", backslash-0,
                // "c", the first pass gives a<#RRGGBBAA>b</color> with the backslash-0 still
                // before c, and the second pass removes it.
                if (XDebug.Verify(colors != null && colors.Length >= 6))
                {
                    int tokenIndex = 0;
                    while (tokenIndex >= 0)
                    {
                        tokenIndex = XString.FindSubstringI(value, "\\", tokenIndex);

                        int colorIndex = 0;
                        while (tokenIndex >= 0)
                        {
                            char c = value.ElementAtOrDefault(tokenIndex + 1);
                            if (c >= '0' && c <= '5')
                            {
                                colorIndex = c - '0';
                                break;
                            }

                            tokenIndex = XString.FindSubstringI(value, "\\", tokenIndex + 1);
                        }

                        // Final '\'
                        if (tokenIndex >= 0)
                        {
                            int tokenIndex2 = XString.FindSubstringI(value, "\\", tokenIndex + 1);
                            while (tokenIndex2 >= 0)
                            {
                                char c = value.ElementAtOrDefault(tokenIndex2 + 1);
                                if (c >= '0' && c <= '5')
                                    break;

                                tokenIndex2 = XString.FindSubstringI(value, "\\", tokenIndex2 + 1);
                            }

                            // With no closing marker the color runs to the end of the string.
                            if (tokenIndex2 < 0)
                                tokenIndex2 = value.Length;

                            if (XDebug.Verify(colors != null && colorIndex < colors.Length))
                            {
                                // This is a color tag.
                                if (colorIndex > 0)
                                {
                                    string startTag = string.Format($"<#{ColorUtility.ToHtmlStringRGBA(colors[colorIndex])}>");
                                    string endTag = "</color>";

                                    // In card text, where isTooltip is false, color index 1 also
                                    // switches font and material for link styling, picking the
                                    // dark-mode material when isDarkMode is set, and a matching
                                    // closing font tag is added.
                                    if (colorIndex == 1 && isCard)
                                    {
                                        if (isDarkMode)
                                            startTag += "<font=\"Roboto-Medium SDF\" material=\"Roboto-Medium SDF CardTextLinkDarkMode\">";
                                        else
                                            startTag += "<font=\"Roboto-Medium SDF\" material=\"Roboto-Medium SDF CardTextLink\">";
                                        endTag += "</font>";
                                    }
 
                                    // Drops the two-character opening marker and wraps the text up
                                    // to tokenIndex2 in the tags; the closing marker is kept for
                                    // the next pass to remove.
                                    value = value.Substring(0, tokenIndex) + startTag + value.Substring(tokenIndex + 2, tokenIndex2 - (tokenIndex + 2)) + endTag + value.Substring(tokenIndex2);
                                }
                                else
                                {
                                    value = value.Substring(0, tokenIndex) + value.Substring(tokenIndex + 2);
                                }
                            }
                        }
                    }
                }
            }

            return value;
        }
    }
}
