/*
 * Index from bare asset name to its bundle and full asset path, built from a JSON asset bundle
 * manifest so assets can be found without their folder or extension. Load rebuilds the index from
 * scratch and publishes this database as Instance; TryGet then looks names up without regard to
 * case.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace BrisaTec.Ccg
{
    public class ResourceDatabase
    {
        public class Location
        {
            public string Bundle;
            public string AssetPath;
        }

        /// <summary>The database loaded last (by AssetBundleLoader.LoadJson).</summary>
        public static ResourceDatabase Instance { get; private set; }

        /// <summary>
        /// Keys ignore case, so "Icon" and "icon" are the same entry.
        /// </summary>
        private readonly Dictionary<string, Location> byName = new Dictionary<string, Location>(StringComparer.OrdinalIgnoreCase);

        public int Count
        {
            get { return byName.Count; }
        }

        /// <summary>
        /// Indexes every asset of the manifest by its name without folder and extension; the first
        /// bundle listing a name wins.
        /// </summary>
        public void Load(JsonAssetBundleManifest manifest)
        {
            byName.Clear();
            if (manifest != null && manifest.Bundles != null)
            {
                foreach (var bundle in manifest.Bundles)
                {
                    if (bundle == null || bundle.Assets == null)
                    {
                        continue;
                    }
                    foreach (string asset in bundle.Assets)
                    {
                        if (string.IsNullOrEmpty(asset))
                        {
                            continue;
                        }
                        // For example, "Assets/Cards/Fire.png" is indexed as "Fire"; a same-named
                        // asset later in this bundle or in another bundle is skipped.
                        string name = Path.GetFileNameWithoutExtension(asset);
                        if (!byName.ContainsKey(name))
                        {
                            byName.Add(name, new Location { Bundle = bundle.Name, AssetPath = asset });
                        }
                    }
                }
            }
            // Instance is set even for a null manifest, which leaves an empty index.
            Instance = this;
        }

        public bool TryGet(string name, out Location location)
        {
            location = null;
            // Null or empty names return false before the lookup; location stays null on every
            // miss.
            return !string.IsNullOrEmpty(name) && byName.TryGetValue(name, out location);
        }
    }
}
