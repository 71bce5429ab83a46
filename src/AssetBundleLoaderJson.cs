using System.Collections.Generic;
using BrisaTec.Util;
using UnityEngine;

namespace BrisaTec.Ccg
{
    public static class AssetBundleLoaderJson
    {
        private static readonly HashSet<string> loaded = new HashSet<string>();

        /// <summary>
        /// Loads the text asset `name` (game resources first, then the asset bundles), parses it as
        /// TManifest (the given manifest stands in when there is none) and fills database from it.
        /// Runs once per name; the load is synchronous, so ao is null (nothing to wait for).
        /// </summary>
        public static void LoadJson<TManifest, TDatabase>(this AssetBundleLoader loader, string name, TManifest manifest, TDatabase database, out AsyncOperation ao)
            where TManifest : JsonAssetBundleManifest
            where TDatabase : ResourceDatabase
        {
            ao = null;
            if (!XDebug.Verify(!string.IsNullOrEmpty(name) && database != null) || loaded.Contains(name))
            {
                return;
            }
            loaded.Add(name);

            TextAsset text = Resources.Load<TextAsset>(name);
            if (text == null && loader != null && loader.State == AssetBundleLoader.EState.Ready)
            {
                text = loader.Load<TextAsset>(name);
            }
            TManifest parsed = manifest;
            if (text != null)
            {
                TManifest result;
                string error;
                if (Json.Parse(text.text, out result, out error, Json.OptionFlags.PerformVersioning) && result != null)
                {
                    parsed = result;
                }
                else
                {
                    XDebug.LogError("AssetBundleLoader.LoadJson: {0} is not a valid {1}: {2}", name, typeof(TManifest).Name, error);
                }
            }
            else
            {
                XDebug.Log("AssetBundleLoader.LoadJson: no {0} manifest; the resource database stays empty", name);
            }
            database.Load(parsed);
        }
    }
}
