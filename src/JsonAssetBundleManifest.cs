/*
 * Describes a set of asset bundles: a version number and, for each bundle, its name and the asset
 * paths it holds. Both lists start empty rather than null.
 */
using System.Collections.Generic;

namespace BrisaTec.Ccg
{
    public class JsonAssetBundleManifest
    {
        public class BundleEntry
        {
            public string Name;
            /// <summary>Asset paths inside the bundle (e.g. assets/resourcebundles/menu/livingmountain.prefab).</summary>
            public List<string> Assets = new List<string>();
        }

        public int version;
        public List<BundleEntry> Bundles = new List<BundleEntry>();
    }
}
