/*
 * Loads Unity asset bundles from a streaming path and indexes their assets by short name so
 * callers can fetch them. DoUpdateAndLoadAssetBundlesAsync loads the manifest bundle first and
 * reads the manifest. It then files bundles under "dynamic/" by hash-stripped name for loading on
 * demand, and loads the other bundles one after another. Each load goes through
 * loadAssetBundleAsync, which tries the streaming path and then the fallback path, and
 * loadAssetBundleAsyncImpl, which tries a file load and then web requests. Loaded bundles fill
 * _bundledResourceDictionary and sceneAssetLookup, which Load, LoadAssetWithSubAssets and
 * GetSceneAssetPathForScene read and unloadAssetBundle prunes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using BrisaTec.Util;
using UnityEngine;
using UnityEngine.Networking;

namespace BrisaTec.Ccg
{
  public class AssetBundleLoader : GlobalSingleton<AssetBundleLoader>
  {
    /// <summary>
    /// State of the AssetBundleLoader. Ready means all asset bundles nesessary have been loaded and its safe to Load Bundled assets.
    /// </summary>
    public enum EState
    {
      NotLoaded,
      Loading,
      Ready,
      /// <summary>
      /// Error is set when the manifest or any normal bundle fails; because the load coroutine acts
      /// only on NotLoaded, Reset is the only way back to a fresh load.
      /// </summary>
      Error
    }

    public EState State { get; private set; }
    /// <summary>
    /// Overall progress from 0 to 1, computed as (numLoadedBundles + BundleCompletionPercent) /
    /// numBundlesToLoad; with 2 of 5 bundles done and the third at 0.5 it is (2 + 0.5) / 5 = 0.5.
    /// </summary>
    public float CompletionPercent { get; private set; }
    /// <summary>
    /// Progress of the single bundle in flight, set to 1 once its file or web request finishes.
    /// </summary>
    public float BundleCompletionPercent { get; private set; }
    /// <summary>
    /// True only while a web request reports progress strictly between 0 and 1; file loads never
    /// set it.
    /// </summary>
    public bool IsDownloading { get; private set; }
    /// <summary>
    /// Holds the manifest error or the first bundle error that stopped the load; Reset clears it.
    /// </summary>
    public XResultError Error { get; private set; }

    /// <summary>
    /// Set this property before queing up any asset bundle downloads to provide an alternative path to download
    /// asset bundles from. The initial API is part of the game bundle and will thus be installed when VQ is
    /// downloaded and opened. However, chunks of the catalog are streamed from the file server. By setting this
    /// property, the API can find those files.
    /// </summary>
    public string StreamingAssetPathFallback;

    /// <summary>
    /// The name that the asset bundle system uses for the main manifest asset bundle
    /// </summary>
    public const string ManifestAssetBundleName = "AssetBundles";

    /// <summary>
    /// Fixed to true, so every check of it takes the asset bundle branch.
    /// </summary>
    public bool UseAssetBundles => true;

    public override bool Awake()
    {
      // When the base singleton Awake reports false, this instance skips Initialize and reports
      // false as well.
      if (!base.Awake())
      {
        return false;
      }

      Initialize();
      return true;
    }

    /// <summary>
    /// Sets up the streaming assets path once.
    /// </summary>
    public void Initialize()
    {
      // Awake and the load coroutine both call Initialize, so this guard makes the later calls
      // no-ops.
      if (_initialized)
      {
        return;
      }
      _initialized = true;

      // The streaming path is the first place loadAssetBundleAsync looks for each bundle.
      _streamingAssetPath = Application.streamingAssetsPath;
      // This replaces any value assigned to the field before Initialize first runs.
      StreamingAssetPathFallback = MTSingleton<ClientSettings>.Instance.StreamingAssetsFallback;
    }

    /// <summary>
    /// Checks whether an asset can be successfully loaded from a resource map.
    /// </summary>
    public bool IsValidBundledAsset(string assetName)
    {
      // With asset bundles on, every name is accepted without consulting the dictionary.
      if (UseAssetBundles)
      {
        return true;
      }

      return _bundledResourceDictionary.ContainsKey(assetName);
    }

    public void Reset()
    {
      // Stops a load in progress and unloads every bundle already loaded, so the next load starts
      // from an empty set.
      MonoBehaviourUtil.SafeStopCoroutine(this, ref DoUpdateAndLoadAssetBundlesAsyncCoroutine);

      // The keys are copied first because unloadAssetBundle removes entries from
      // loadedAssetBundles, and changing a dictionary while enumerating it throws.
      foreach (var loadedName in new List<string>(loadedAssetBundles.Keys))
      {
        unloadAssetBundle(loadedName);
      }

      // NotLoaded lets the next UpdateAndLoadAssetBundlesAsync call run a complete load again.
      State = EState.NotLoaded;
      Error = null;
    }

    #region Async Loading

    public void UpdateAndLoadAssetBundlesAsync()
    {
      // Only one load coroutine runs at a time; a call made while one is running is ignored until
      // the coroutine clears its handle at the end.
      if (DoUpdateAndLoadAssetBundlesAsyncCoroutine == null)
      {
        MonoBehaviourUtil.SafeStartCoroutine(this, ref DoUpdateAndLoadAssetBundlesAsyncCoroutine, DoUpdateAndLoadAssetBundlesAsync());
      }
    }

    IEnumerator DoUpdateAndLoadAssetBundlesAsync()
    {
      Initialize();

      // In Loading, Ready or Error state the coroutine does nothing except clear its handle.
      if (State == EState.NotLoaded)
      {
        State = AssetBundleLoader.EState.Loading;

        _bundledResourceDictionary.Clear();

        if (UseAssetBundles)
        {
          // Starts as an error so the manifest counts as failed if the callback never runs.
          XResult<AssetBundle> manifestLoadResult = XResult<AssetBundle>.FromError("InternalError");

          // The explicit null hash selects the overload that skips the manifest hash lookup, which
          // is required here because assetBundleManifest is not loaded yet.
          yield return loadAssetBundleAsync(ManifestAssetBundleName, null, (r) => manifestLoadResult = r);

          if (manifestLoadResult.Success)
          {
            assetBundleManifest = manifestLoadResult.Result.LoadAsset<AssetBundleManifest>("assetbundlemanifest");

            // Unload(false) frees the manifest bundle itself but keeps the manifest object just
            // loaded from it.
            manifestLoadResult.Result.Unload(false);

            var assetBundleNames = assetBundleManifest.GetAllAssetBundles();

            List<string> normalBundleNames = new List<string>();

            foreach (var assetBundleName in assetBundleNames)
            {
              // Dynamic bundles are not loaded here; "dynamic/fx_9f3" would be recorded as
              // "dynamic/fx" mapping to the full name.
              if (assetBundleName.StartsWith("dynamic/"))
              {
                var dynamicAssetBundleName = removeHashSuffix(assetBundleName);
                dynamicAssetBundleMap[dynamicAssetBundleName] = assetBundleName;
              }
              else
              {
                normalBundleNames.Add(assetBundleName);
              }
            }

            numLoadedBundles = 0;
            numBundlesToLoad = normalBundleNames.Count;

            foreach (string assetBundleName in normalBundleNames)
            {
              XResult result = XResult.FromError("InternalError");

              // Bundles load strictly in sequence, so numLoadedBundles counts finished bundles for
              // the progress formula.
              yield return loadAssetBundleAsync(assetBundleName, (r) => result = r);

              // If a duplicate name makes loadAssetBundleAsync exit without calling back, the
              // placeholder error stays and also lands here.
              if (result.IsFaulted)
              {
                // The first failure ends the loop; bundles loaded before it stay loaded and
                // indexed.
                Error = result.Error;

                State = AssetBundleLoader.EState.Error;
                break;
              }

              // Computed before the increment while BundleCompletionPercent is 1; for bundle index
              // 1 of 4 that gives (1 + 1) / 4 = 0.5.
              CompletionPercent = Mathf.Clamp01((numLoadedBundles + BundleCompletionPercent) / numBundlesToLoad);

              numLoadedBundles++;
            }
          }
          else
          {
            State = AssetBundleLoader.EState.Error;
            Error = manifestLoadResult.Error;
          }
        }

        // Still being in Loading means no step failed.
        if (State == AssetBundleLoader.EState.Loading)
        {
          State = AssetBundleLoader.EState.Ready;
          // The counters reset to 0 of 1 so later dynamic loads, which share them, report progress
          // as a single bundle's fraction.
          numLoadedBundles = 0;
          numBundlesToLoad = 1;
          CompletionPercent = 1.0f;
        }
      }

      // Clearing the handle lets UpdateAndLoadAssetBundlesAsync start the coroutine again.
      DoUpdateAndLoadAssetBundlesAsyncCoroutine = null;
    }

    private string removeHashSuffix(string assetBundleName)
    {
      // Cuts at the last underscore: "dynamic/fx_pack_9f" gives "dynamic/fx_pack", and a name
      // without an underscore is returned as is.
      int lastUnderscore = assetBundleName.LastIndexOf("_");

      if (lastUnderscore == -1) return assetBundleName;

      return assetBundleName.Substring(0, lastUnderscore);
    }

    /// <summary>
    /// Load an asset bundle asynchronously
    /// </summary>
    public IEnumerator LoadDynamicAssetBundleAsync(string assetBundleName, System.Action<XResult> resultFxn = null)
    {
      string resolvedAssetBundleName = assetBundleName;

      // Callers pass the hash-stripped name; the map resolves it to the full manifest name.
      if (UseAssetBundles && !dynamicAssetBundleMap.TryGetValue(assetBundleName, out resolvedAssetBundleName))
      {
        XDebug.LogError("AssetBundleLoader.LoadDynamicAssetBundleAsync failed to find " + assetBundleName);
        yield break;
      }

      yield return loadAssetBundleAsync(resolvedAssetBundleName, resultFxn);
    }

    private IEnumerator loadAssetBundleAsync(string assetBundleName, System.Action<XResult> resultFxn = null)
    {
      // If the bundle is already loaded, the coroutine exits without invoking resultFxn.
      if (!XDebug.Verify(!loadedAssetBundles.ContainsKey(assetBundleName)))
      {
        yield break;
      }

      var result = XResult.FromError("InternalError");

      // Load content asset bundles
      if (UseAssetBundles)
      {
        XResult<AssetBundle> loadResult = XResult<AssetBundle>.FromError("InternalError");

        // The manifest hash lets the web request cache by version, so this overload only works
        // after the manifest step.
        var hash = assetBundleManifest.GetAssetBundleHash(assetBundleName);

        yield return loadAssetBundleAsync(assetBundleName, hash, r => loadResult = r);

        if (loadResult.Success)
        {
          LoadedAssetBundle bundle = new LoadedAssetBundle();
          bundle.assetBundle = loadResult.Result;

          // The bundle is registered before indexing so unloadAssetBundle can find it and prune
          // its entries.
          loadedAssetBundles.Add(assetBundleName, bundle);

          addAssetsToDictionaries(loadResult.Result);

          result = XResult.SuccessInstance;
        }
        else
        {
          result = XResult.FromError(loadResult.Error);
        }
      }
      else
      {
        loadedAssetBundles.Add(assetBundleName, new LoadedAssetBundle());
        result = XResult.SuccessInstance;
      }

      resultFxn?.Invoke(result);
    }

    #endregion

    #region Load and unload bundles

    /// <summary>
    /// Unload a dynamic asset bundle
    /// </summary>
    public void UnloadDynamicAssetBundle(string assetBundleName)
    {
      string resolvedAssetBundleName = assetBundleName;

      if (UseAssetBundles && !dynamicAssetBundleMap.TryGetValue(assetBundleName, out resolvedAssetBundleName))
      {
        XDebug.LogError("AssetBundleLoader.UnloadDynamicAssetBundle failed to find " + assetBundleName);
        return;
      }

      unloadAssetBundle(resolvedAssetBundleName);
    }

    /// <summary>
    /// Unload an asset bundle
    /// </summary>
    private void unloadAssetBundle(string assetBundleName)
    {
      // An unknown name only logs a warning.
      if (!loadedAssetBundles.TryGetValue(assetBundleName, out var bundle))
      {
        XDebug.LogWarning("UnloadAssetBundle - Failed to find asset bundle " + assetBundleName + ".");
        return;
      }

      // Unload asset bundle
      if (bundle.assetBundle != null)
      {
        List<string> entriesToRemove = new List<string>();

        // Matching keys are collected first because entries cannot be removed while enumerating
        // the dictionary.
        foreach (var entry in _bundledResourceDictionary)
        {
          if (entry.Value.assetBundle == bundle.assetBundle)
          {
            entriesToRemove.Add(entry.Key);
          }
        }

        _bundledResourceDictionary.RemoveAll(entriesToRemove);

        // Scene entries are keyed by file name without extension, the same key
        // addAssetsToDictionaries used.
        if (bundle.assetBundle.isStreamedSceneAssetBundle)
        {
          foreach (var scenePath in bundle.assetBundle.GetAllScenePaths())
          {
            sceneAssetLookup.Remove(Path.GetFileNameWithoutExtension(scenePath));
          }
        }

        // Unload(true) also destroys objects already loaded from the bundle, so assets returned by
        // Load from it become invalid.
        bundle.assetBundle.Unload(true);
      }

      loadedAssetBundles.Remove(assetBundleName);
    }

    #endregion

    #region Load asset

    /// <summary>
    /// Loads a resource from a bundled source.
    /// </summary>
    public T Load<T>(string name) where T : UnityEngine.Object
    {
      // Returns null unless loading is Ready and the name is non-empty; the name is the short
      // form, so "assets/resourcebundles/cards/fire.prefab" is requested as "cards/fire", in any
      // letter case.
      if (!XDebug.Verify(State == EState.Ready) ||
          !XDebug.Verify(!string.IsNullOrEmpty(name)))
      {
        return null;
      }

      BundledResourceLocator locator;

      if (!_bundledResourceDictionary.TryGetValue(name, out locator))
      {
        XDebug.LogError("Asset missing from resource bundles: {0} ({1})", name, typeof(T).Name);
        return null;
      }

      if (UseAssetBundles)
      {
        // The locator's full asset path is what the bundle itself understands.
        return locator.assetBundle.LoadAsset<T>(locator.assetName);
      }

      return null;
    }

    /// <summary>
    /// Follows the same readiness and lookup rules as Load but returns the main asset together with
    /// its sub-assets.
    /// </summary>
    public UnityEngine.Object[] LoadAssetWithSubAssets(string name)
    {
      if (!XDebug.Verify(State == EState.Ready))
      {
        return null;
      }

      BundledResourceLocator locator;

      if (!_bundledResourceDictionary.TryGetValue(name, out locator))
      {
        XDebug.LogError("Asset with subassets missing from resource bundles: {0}", name);
        return null;
      }

      if (UseAssetBundles)
      {
        return locator.assetBundle.LoadAssetWithSubAssets(locator.assetName);
      }

      return null;
    }

    public string GetSceneAssetPathForScene(string sceneName)
    {
      if (UseAssetBundles)
      {
        // An unknown scene yields null because TryGetValue leaves the out value at its default.
        sceneAssetLookup.TryGetValue(sceneName, out var path);
        return path;
      }

      return sceneName;
    }

    #endregion

    #region Nested Types

    /// <summary>
    /// In non-bundle mode an empty entry with a null assetBundle is stored, which unloadAssetBundle
    /// skips.
    /// </summary>
    private struct LoadedAssetBundle
    {
      public AssetBundle assetBundle;
    }

    /// <summary>
    /// Pairs the owning bundle with the asset's full path inside it.
    /// </summary>
    public struct BundledResourceLocator
    {
      public AssetBundle assetBundle;
      public string assetName;
    }

    #endregion

    // Only key by the file name and directory, the loader is only serving assets from these two directories
    private static readonly string[] resourceBundleDirectories = new string[]
    {
      "assets/resourcebundles/",
      "assets/audio/moona/data/msound/"
    };
    /// <summary>
    /// Starts at 1 so the progress division never has a zero denominator before the main load sets
    /// it.
    /// </summary>
    private int numBundlesToLoad = 1;
    /// <summary>
    /// Maps hash-stripped dynamic names to their full manifest names; Reset leaves it as is.
    /// </summary>
    private Dictionary<string, string> dynamicAssetBundleMap = new Dictionary<string, string>();
    /// <summary>
    /// Short resource name to locator, compared ignoring case.
    /// </summary>
    private Dictionary<string, BundledResourceLocator> _bundledResourceDictionary = new Dictionary<string, BundledResourceLocator>(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Keyed by the full bundle name from the manifest.
    /// </summary>
    private Dictionary<string, LoadedAssetBundle> loadedAssetBundles = new Dictionary<string, LoadedAssetBundle>();
    /// <summary>
    /// Scene file name without extension mapped to its full scene path.
    /// </summary>
    private Dictionary<string, string> sceneAssetLookup = new Dictionary<string, string>();

    private bool _initialized;
    private string _streamingAssetPath;
    private AssetBundleManifest assetBundleManifest;
    /// <summary>
    /// When true, local paths use the blocking LoadFromFile and web requests are skipped entirely.
    /// </summary>
    private bool synchronousLoad = false;
    private int numLoadedBundles = 0;
    private Coroutine DoUpdateAndLoadAssetBundlesAsyncCoroutine;


    #region Load and unpack asset bundles

    private void addAssetsToDictionaries(AssetBundle assetBundle)
    {
      foreach (var assetName in assetBundle.GetAllAssetNames())
      {
        var name = getBundledResourceName(assetName);
        if (name != null)
        {
          // The first bundle to register a short name wins; later duplicates only log, so load
          // order decides which asset Load returns.
          if (!_bundledResourceDictionary.ContainsKey(name))
          {
            BundledResourceLocator locator = new BundledResourceLocator();
            locator.assetBundle = assetBundle;
            locator.assetName = assetName;

            _bundledResourceDictionary.Add(name, locator);
          }
          else
          {
            var original = _bundledResourceDictionary[name];

            XDebug.LogWarning(
              "Asset '{0}' in asset bundle {1} conflicts with {2} in asset bundle {3}.", assetName, assetBundle.name, original.assetName, original.assetBundle.name);
          }
        }
      }

      if (assetBundle.isStreamedSceneAssetBundle)
      {
        var scenePaths = assetBundle.GetAllScenePaths();

        foreach (var scenePath in scenePaths)
        {
          string name = Path.GetFileNameWithoutExtension(scenePath);

          // Add throws if another loaded bundle already registered a scene with the same file
          // name.
          sceneAssetLookup.Add(name, scenePath);
        }
      }
    }

    #endregion

    /// <summary>
    /// Returns the path after a matching prefix with the extension dropped:
    /// "assets/resourcebundles/ui/icon.png" has a 23-character prefix, giving "ui/icon". Assets
    /// outside both directories return null and are not indexed.
    /// </summary>
    private static String getBundledResourceName(string assetName)
    {
      foreach (var resourceDirectory in resourceBundleDirectories)
      {
        if (assetName.IndexOf(resourceDirectory, StringComparison.OrdinalIgnoreCase) == 0)
        {
          int lastIndexOfDot = assetName.LastIndexOf(".");
          if (lastIndexOfDot == -1) lastIndexOfDot = assetName.Length;

          int startOfFilename = resourceDirectory.Length;

          return assetName.Substring(startOfFilename, lastIndexOfDot - startOfFilename);
        }
      }

      return null;
    }

    /// <summary>
    /// Asynchronously returns an AssetBundle found by name from an asset store URL or dynamic package
    /// </summary>
    private IEnumerator loadAssetBundleAsync(string name, Hash128? hash, System.Action<XResult<AssetBundle>> resultFxn)
    {
      XResult<AssetBundle> assetBundle = XResult<AssetBundle>.FromError("InternalError");

      var path = Path.Combine(_streamingAssetPath, name);

      yield return loadAssetBundleAsyncImpl(path, hash, (r) => assetBundle = r);

      string fallbackPath = null;

      // So this case is kinda unfortunate, but what it means is that
      // we were able to contact the asset store servers and they said
      // our downloaded bundles are out of date. Whenever that happens
      // we can always fall back to bundles that were bundled with the
      // client.
      if (StreamingAssetPathFallback != null)
      {
        // The fallback path is built whenever a fallback is set so the warning can show both
        // paths; it is only tried after the first attempt fails, with the same hash.
        fallbackPath = Path.Combine(StreamingAssetPathFallback, name);

        if (assetBundle.IsFaulted)
        {
          yield return loadAssetBundleAsyncImpl(fallbackPath, hash, (r) => assetBundle = r);
        }
      }

      if (assetBundle.IsFaulted)
      {
        XDebug.LogWarning($"AssetBundleLoader failed to load: {path} and {fallbackPath}: {assetBundle.Error}");
      }

      resultFxn?.Invoke(assetBundle);
    }

    /// <summary>
    /// Asynchronously returns an AssetBundle from a URL
    /// </summary>
    private IEnumerator loadAssetBundleAsyncImpl(string path, Hash128? hash, System.Action<XResult<AssetBundle>> resultFxn)
    {
      AssetBundle assetBundle = null;
      XResultError error = null;

      if ((Application.platform != RuntimePlatform.WebGLPlayer) &&
          (path.Contains("file://") || path.Contains("jar:file//") || !path.Contains("://")))
      {
        if (synchronousLoad)
        {
          assetBundle = AssetBundle.LoadFromFile(path);
        }
        else
        {
          // Don't use `using` when accessing asset bundle or it will be disposed on exit of using block!
          var fileRequest = AssetBundle.LoadFromFileAsync(path);

          // Polling every 0.02 seconds, rather than yielding the request once, keeps the progress
          // properties moving during the load.
          while (!fileRequest.isDone)
          {
            BundleCompletionPercent = Mathf.Clamp01(fileRequest.progress);
            CompletionPercent = Mathf.Clamp01((numLoadedBundles + BundleCompletionPercent) / numBundlesToLoad);

            yield return new WaitForSeconds(0.02f);
          }

          yield return fileRequest;

          BundleCompletionPercent = 1.0f;
          CompletionPercent = Mathf.Clamp01((numLoadedBundles + BundleCompletionPercent) / numBundlesToLoad);

          // A missing or unreadable file leaves this null, which sends the load on to the web
          // request.
          assetBundle = fileRequest.assetBundle;
        }
      }

      // Any local load that produced nothing, and any scheme path, gets a web request unless
      // synchronous mode is on.
      if (assetBundle == null && !synchronousLoad)
      {
        // With a hash, Unity caches the download under that version; the CRC of 0 skips the CRC
        // check.
        var webRequest = hash.HasValue ? UnityWebRequestAssetBundle.GetAssetBundle(path, hash.Value, 0) : UnityWebRequestAssetBundle.GetAssetBundle(path);

        // The using block disposes the request; the bundle taken from its content remains usable.
        using (webRequest)
        {
          // A null operation means SendWebRequest threw or the request was null, so the wait is
          // skipped and the bundle stays null.
          var asyncWebRequest = SafeSendWebRequest(webRequest);

          if (asyncWebRequest != null)
          {
            while (!webRequest.isDone)
            {
              BundleCompletionPercent = Mathf.Clamp01(webRequest.downloadProgress);
              CompletionPercent = (numLoadedBundles + BundleCompletionPercent) / numBundlesToLoad;
              CompletionPercent = Mathf.Clamp01(CompletionPercent);

              IsDownloading = (webRequest.downloadProgress > 0.0f && webRequest.downloadProgress < 1.0f);
              yield return new WaitForSeconds(0.02f);
            }

            yield return asyncWebRequest;

            BundleCompletionPercent = 1.0f;
            CompletionPercent = (numLoadedBundles + BundleCompletionPercent) / numBundlesToLoad;
            CompletionPercent = Mathf.Clamp01(CompletionPercent);

            IsDownloading = false;

            if (webRequest.isNetworkError)
            {
              error = new XResultError("NetworkError");
            }
            else if (webRequest.isHttpError)
            {
              error = new XResultErrorHttp(webRequest.uri.ToString(), (int) webRequest.responseCode);
            }
            else
            {
              assetBundle = DownloadHandlerAssetBundle.GetContent(webRequest);
            }
          }
        }

        // A second, identical request is made when the first gave no bundle, and this one reports
        // no progress.
        if (assetBundle == null)
        {
          webRequest = hash.HasValue ? UnityWebRequestAssetBundle.GetAssetBundle(path, hash.Value, 0) : UnityWebRequestAssetBundle.GetAssetBundle(path);

          using (webRequest)
          {
            var asyncWebRequest = SafeSendWebRequest(webRequest);

            if (asyncWebRequest != null)
            {
              yield return asyncWebRequest;

              if (webRequest.isNetworkError)
              {
                error = new XResultError("NetworkError");
              }
              else if (webRequest.isHttpError)
              {
                error = new XResultErrorHttp(webRequest.uri.ToString(), (int) webRequest.responseCode);
              }
              else
              {
                assetBundle = DownloadHandlerAssetBundle.GetContent(webRequest);
              }
            }
          }
        }
      }

      // A load that produced neither a bundle nor an error, such as a failed synchronous file
      // load, gets a generic message naming the path.
      if ((error == null) && (assetBundle == null))
      {
        error = new XResultError("Failed to load " + path);
      }

      XResult<AssetBundle> result;

      if (error != null)
      {
        result = XResult<AssetBundle>.FromError(error);
      }
      else
      {
        result = XResult.FromResult<AssetBundle>(assetBundle);
      }

      resultFxn?.Invoke(result);
    }

    /// <summary>
    /// Logs any exception from SendWebRequest and returns null instead, so callers only need a null
    /// check.
    /// </summary>
    private static UnityWebRequestAsyncOperation SafeSendWebRequest(UnityWebRequest webRequest)
    {
      UnityWebRequestAsyncOperation asyncWebRequest = null;

      try
      {
        if (webRequest != null)
        {
          asyncWebRequest = webRequest.SendWebRequest();
        }
      }
      catch (Exception e)
      {
        XDebug.LogWarning("webRequest.SendWebRequest threw {0}", e);
      }

      return asyncWebRequest;
    }
  }
}
