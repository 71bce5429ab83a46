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

        [Fact]
        public void TheStartReachesTheMainMenuStandAloneShowingTheLocalProfile()
        {
            Engine.Fresh();
            StandAloneClient.Welcomed();
            Assert.Equal(0, BrisaTec.Ccg.Start.Program.Run(standAlone: true, maxFrames: 3600));

            ClientController client = ClientController.Instance;
            Assert.True(client.IsStandAlone);
            Assert.Equal(EPanel.Main, client.CurrentPanel);
            PlayerData profile = client.PlayerData;
            Assert.NotEmpty(profile.DeckList.Decks);
            Assert.True(profile.Gold > 0);

            PlayerProfilePanel band = MainMenu2.Instance.PlayerProfile;
            Assert.True(band.gameObject.activeInHierarchy);
            Assert.Contains(band.DeckButton.Text, profile.DeckList.Decks.Select(d => d.Name));
            Assert.Equal(profile.Gold, TopBar.Instance.GoldCounter.TargetValue);
            Assert.Equal(profile.Premium, TopBar.Instance.PremiumCounter.TargetValue);
            Assert.Equal(profile.Essence, TopBar.Instance.EssenceCounter.TargetValue);
        }
    }
}
