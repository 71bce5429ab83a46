using BrisaTec.Util;
using UnityEngine;

namespace BrisaTec.Ccg.Tests
{
    [Collection("Engine")]
    public class StartTests
    {
        static void WriteBundles(params (string bundle, string json)[] bundles)
        {
            Directory.CreateDirectory(Application.streamingAssetsPath);
            var names = string.Join(",", bundles.Select(b => "\"" + b.bundle + "\""));
            File.WriteAllText(Path.Combine(Application.streamingAssetsPath, AssetBundleLoader.ManifestAssetBundleName), "{\"bundles\":[" + names + "]}");
            foreach (var (bundle, json) in bundles)
                File.WriteAllText(Path.Combine(Application.streamingAssetsPath, bundle), json);
        }

        [Fact]
        public void AssetBundleLoaderIndexesTheBundlesOfTheManifest()
        {
            Engine.Fresh();
            WriteBundles(("ui", "{\"assets\":{\"assets/resourcebundles/menu/greeting.txt\":\"hello\",\"assets/other/skipped.txt\":\"x\"}}"));
            var loader = AssetBundleLoader.GetOrCreateInstance();
            loader.Reset();
            loader.UpdateAndLoadAssetBundlesAsync();

            Assert.True(Engine.RunUntil(() => loader.State != AssetBundleLoader.EState.Loading));
            Assert.Equal(AssetBundleLoader.EState.Ready, loader.State);
            Assert.Equal("hello", loader.Load<TextAsset>("menu/greeting").text);
            Assert.Null(loader.Load<TextAsset>("skipped"));
        }

        [Fact]
        public void AssetBundleLoaderReportsAMissingBundleAsAnError()
        {
            Engine.Fresh();
            WriteBundles();
            File.WriteAllText(Path.Combine(Application.streamingAssetsPath, AssetBundleLoader.ManifestAssetBundleName), "{\"bundles\":[\"absent\"]}");
            var loader = AssetBundleLoader.GetOrCreateInstance();
            loader.Reset();
            loader.UpdateAndLoadAssetBundlesAsync();

            Assert.True(Engine.RunUntil(() => loader.State != AssetBundleLoader.EState.Loading));
            Assert.Equal(AssetBundleLoader.EState.Error, loader.State);
            Assert.NotNull(loader.Error);
        }
    }
}
