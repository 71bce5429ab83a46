/*
 * Loads textures from asset bundles by path and can prefer a pre-generated low-quality copy. A Low
 * request builds the alternate path and falls back to the original asset when nothing loads there.
 * Any other quality loads the original path directly.
 */
using UnityEngine;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
    public class TextureManager : GlobalSingleton<TextureManager>
    {
        public const string GeneratedFolderNameLow = "GeneratedLow";
        public const string GeneratedFolderNameSlugs = "GeneratedSlugs";
        public const string GeneratedTextureSuffixLow = "_low";

        public const long HighQualityTextureLoadInterval = 100;

        public static CreationParams GetCreationParams() {
            return new CreationParams {
                AutoInstantiate = true,
            };
        }

        public long LastTextureLoadTime { get; set; }

        public Texture2D LoadTexture(string assetPath, ArtTextureQuality textureQuality = ArtTextureQuality.Default)
        {
            if (textureQuality == ArtTextureQuality.Low)
            {
                // The low copy sits in a GeneratedLow folder beside the asset and keeps the full
                // file name plus "_low", so "card.png" becomes "card.png_low". Any backslashes are
                // turned into forward slashes for the bundle lookup.
                string lowPath = System.IO.Path.Combine(FileSystem.GetDirectoryFromFilePath(assetPath), GeneratedFolderNameLow, System.IO.Path.GetFileName(assetPath) + GeneratedTextureSuffixLow).Replace('\\', '/');
                Texture2D result = AssetBundleLoader.Instance.Load<Texture2D>(lowPath);
                return (result != null) ? result : AssetBundleLoader.Instance.Load<Texture2D>(assetPath);
            }
            else
            {
                return AssetBundleLoader.Instance.Load<Texture2D>(assetPath);
            }
        }
    }
}
