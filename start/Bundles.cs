// The start's asset bundles: writes into Application.streamingAssetsPath the bundles AssetBundleLoader loads, in the stand-in's JSON bundle format.
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using BrisaTec.Util;
using UnityEngine;

namespace BrisaTec.Ccg.Start
{
    /// <summary>
    /// The manifest bundle "AssetBundles" lists two bundles: "resources" (assets under
    /// assets/resourcebundles/, blank placeholders where art and prefabs are missing, plus the
    /// "bundle" manifest ApplicationInitialize reads) and "scenes" (the scenes the code loads by
    /// asset path: the post-download scene, MainMenu2 and the others).
    /// </summary>
    public static class Bundles
    {
        public const string ResourcesBundle = "resources";
        public const string ScenesBundle = "scenes";

        /// <summary>Assets the code loads by name from the bundles on its way to the main menu.</summary>
        private static readonly string[] placeholderAssets =
        {
            "assets/resourcebundles/clientcontroller.prefab",
            "assets/resourcebundles/audiodata.prefab",
            "assets/resourcebundles/menu/livingmountain.prefab",
            "assets/resourcebundles/menu/xelhuathebuilder.prefab",
            "assets/resourcebundles/menu/melenoie.prefab",
            "assets/resourcebundles/menu/bella.prefab",
            "assets/resourcebundles/menu/behemoth.prefab",
            "assets/resourcebundles/menu/mastershadowsmenu.prefab",
            "assets/resourcebundles/sprites/ranked/medals.png",
            "assets/resourcebundles/sprites/pathicons.png",
            "assets/resourcebundles/sprites/ability.png",
            "assets/resourcebundles/art/deckart.png",
            "assets/resourcebundles/art/backgrounds.png",
            "assets/resourcebundles/art/portrait_default.png",
            "assets/resourcebundles/art/portrait_hero.png",
            "assets/resourcebundles/art/portrait_pyra.png",
            "assets/resourcebundles/art/portrait_maris.png",
            "assets/resourcebundles/art/portrait_tutor.png",
            "assets/resourcebundles/art/portrait_gauntlet1.png",
            "assets/resourcebundles/art/portrait_gauntlet2.png",
            "assets/resourcebundles/emotes/greeting.prefab",
            "assets/resourcebundles/emotes/win.prefab",
            "assets/resourcebundles/emotes/lose.prefab",
            "assets/resourcebundles/emotes/praise.prefab",
            "assets/resourcebundles/emotes/diss.prefab",
            "assets/resourcebundles/emotes/thanks.prefab",
            "assets/resourcebundles/emotes/oops.prefab",
            "assets/resourcebundles/emotes/threaten.prefab",
            "assets/resourcebundles/emotes/boast.prefab",
            "assets/resourcebundles/emotes/goodgame.prefab",
            "assets/resourcebundles/emotes/playagain.prefab",
            "assets/resourcebundles/emotes/thinking.prefab",
            "assets/resourcebundles/emotes/extragreeting.prefab",
            "assets/resourcebundles/emotes/extraboast.prefab",
            "assets/resourcebundles/cardbacks/classic.png",
            "assets/resourcebundles/cardbacks/ember.png",
            "assets/resourcebundles/cardbacks/gold.png",
            "assets/resourcebundles/cardbacks/silver.png",
            "assets/resourcebundles/cardbacks/partnerback.png",
            "assets/resourcebundles/cardbacks/partnertrim.png",
            "assets/resourcebundles/cardpacks/core.prefab",
            "assets/resourcebundles/pathcard.prefab",
            "assets/resourcebundles/relics/defaultpath_front.prefab",
            "assets/resourcebundles/relics/defaultpath_back.prefab",
            "assets/resourcebundles/relics/pathofembers_front.prefab",
            "assets/resourcebundles/relics/pathofembers_back.prefab",
            "assets/resourcebundles/relics/defaultpower_front.prefab",
            "assets/resourcebundles/relics/defaultpower_back.prefab",
            "assets/resourcebundles/relics/smitepower_front.prefab",
            "assets/resourcebundles/relics/smitepower_back.prefab",
            "assets/resourcebundles/relics/mendpower_front.prefab",
            "assets/resourcebundles/relics/mendpower_back.prefab",
            "assets/resourcebundles/relics/infusepower_front.prefab",
            "assets/resourcebundles/relics/infusepower_back.prefab",
            "assets/resourcebundles/store/packtile.prefab",
            "assets/resourcebundles/store/currencytile.prefab",
            "assets/resourcebundles/store/offertile.prefab",
            "assets/resourcebundles/store/redemptioncodetile.prefab",
            "assets/resourcebundles/store/corepack.png",
            "assets/resourcebundles/store/corepack5.png",
            "assets/resourcebundles/store/mythril.png",
            "assets/resourcebundles/store/starter.png",
            "assets/resourcebundles/loginnotifications/registerwarning.prefab",
            "assets/resourcebundles/loginnotifications/starterpack.prefab",
        };

        public static string Write(IEnumerable<string> sceneNames)
        {
            EngineLoop.RegisterPrefab("assets/resourcebundles/cardpacks/core.prefab", () => PackArt("Core"));
            // The card a path or power shows on the board (PathCard.Instantiate), filled as the card prefab is.
            EngineLoop.RegisterPrefab("assets/resourcebundles/pathcard.prefab", () => SceneKit.Prefab(typeof(PathCard), 1));
            // A power's model (PowerObject.instancePowerObject), whose Animator shows the power usable (CanUse) and its use
            // (the default power, which a player without one gets, is empty: a blank placeholder).
            foreach (string power in new[] { "smitepower", "mendpower", "infusepower" })
                foreach (string side in new[] { "_front", "_back" })
                    EngineLoop.RegisterPrefab("assets/resourcebundles/relics/" + power + side + ".prefab", () => EngineLoop.CreatePrefab(power + side, typeof(Animator)));
            // The login notices' panels (LoginNotificationPanel loads "LoginNotifications/<Prefab>").
            EngineLoop.RegisterPrefab("assets/resourcebundles/loginnotifications/registerwarning.prefab", () => SceneKit.Prefab(typeof(RegisterWarningPanel), 1));
            EngineLoop.RegisterPrefab("assets/resourcebundles/loginnotifications/starterpack.prefab", () => SceneKit.Prefab(typeof(StarterPackNotificationPanel), 1));

            // The store's tiles (StorePanel instantiates an entry's ProductPrefab and casts its first script).
            foreach (string tile in new[] { "packtile", "currencytile", "offertile" })
                EngineLoop.RegisterPrefab("assets/resourcebundles/store/" + tile + ".prefab", () => SceneKit.Prefab(typeof(StoreTile), 1));
            EngineLoop.RegisterPrefab("assets/resourcebundles/store/redemptioncodetile.prefab", () => SceneKit.Prefab(typeof(RedemptionCodeTile), 1));

            string dir = Application.streamingAssetsPath;
            Directory.CreateDirectory(dir);

            // Every picture the art database names (cards, portraits, backgrounds) and its generated
            // low-quality copy (TextureManager): blank placeholders.
            List<string> bundled = new List<string>(placeholderAssets);
            foreach (ArtData art in ArtDatabase.Instance.ArtByGuid.Values)
            {
                string file = art.file.ToLowerInvariant();
                string low = Path.GetDirectoryName(file) + "/" + TextureManager.GeneratedFolderNameLow.ToLowerInvariant() + "/"
                    + Path.GetFileName(file) + TextureManager.GeneratedTextureSuffixLow;
                foreach (string asset in new[] { file, low })
                    if (!bundled.Contains("assets/resourcebundles/" + asset + ".png"))
                        bundled.Add("assets/resourcebundles/" + asset + ".png");
            }
            // Each card's slug, generated in a folder beside its art and named after its framing (CardUtil.GetSlugAssetPath): a blank placeholder.
            foreach (CardData card in CardDatabase.Instance.byguid.Values)
            {
                ArtData art = card.slug.IsValid ? ArtDatabase.Instance.GetArtDataFromFraming(card.slug, card.name) : null;
                string slug = art == null ? null : "assets/resourcebundles/" + (Path.GetDirectoryName(art.file) + "/" + TextureManager.GeneratedFolderNameSlugs
                    + "/" + ArtDatabase.Instance.FramingByGuid[card.slug].name).ToLowerInvariant() + ".png";
                if (slug != null && !bundled.Contains(slug))
                    bundled.Add(slug);
            }
            // The portrait frames PortraitFlairDb names (Portrait.SetPortraitFlair instantiates one under the
            // portrait's flair object): a picture with blank placeholder art.
            foreach (PortraitFlairData flair in WorldDatabase.Instance.GetPortraitFlairs())
            {
                string frame = "assets/resourcebundles/" + flair.Prefab.ToLowerInvariant() + ".prefab";
                EngineLoop.RegisterPrefab(frame, () => EngineLoop.CreatePrefab(flair.Name, typeof(RectTransform), typeof(UnityEngine.UI.RawImage)));
                bundled.Add(frame);
            }
            // The tutorial's voice-overs, loaded by the names in its voice table: silent placeholders.
            GameObject voiceTable = EngineLoop.CreatePrefab("TutorialVoices", typeof(TutorialController));
            var voices = (Dictionary<string, string>)typeof(TutorialController).GetField("tableVoiceLookup",
                System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).GetValue(voiceTable.GetComponent<TutorialController>());
            Object.DestroyImmediate(voiceTable, true);
            foreach (string clips in voices.Values)
                foreach (string voice in clips.Split(','))
                    if (voice != "" && !bundled.Contains("assets/resourcebundles/" + voice.ToLowerInvariant() + ".asset"))
                        bundled.Add("assets/resourcebundles/" + voice.ToLowerInvariant() + ".asset");
            string[] bundledAssets = bundled.ToArray();

            List<string> resourceAssets = new List<string>(bundledAssets);
            resourceAssets.Add("assets/resourcebundles/bundle.json");

            // The resource database's own manifest: which bundle holds each bundled resource.
            var manifest = new Dictionary<string, object>
            {
                { "Bundles", new object[] { new Dictionary<string, object> { { "Name", ResourcesBundle }, { "Assets", bundledAssets } } } }
            };

            var assets = new Dictionary<string, string>();
            foreach (string a in bundledAssets)
                assets[a] = null;
            assets["assets/resourcebundles/bundle.json"] = JsonSerializer.Serialize(manifest);
            writeJson(Path.Combine(dir, ResourcesBundle), new Dictionary<string, object> { { "assets", assets } });

            List<string> scenes = new List<string>();
            foreach (string s in sceneNames)
                if (s != Globals.InitialLoadSceneName)
                    scenes.Add("Assets/Scenes/" + s + ".unity");
            writeJson(Path.Combine(dir, ScenesBundle), new Dictionary<string, object> { { "scenes", scenes } });

            writeJson(Path.Combine(dir, AssetBundleLoader.ManifestAssetBundleName), new Dictionary<string, object>
            {
                { "bundles", new Dictionary<string, object>
                    {
                        { ResourcesBundle, new Dictionary<string, object> { { "hash", "0123456789abcdef0123456789abcdef" }, { "dependencies", new string[0] } } },
                        { ScenesBundle, new Dictionary<string, object> { { "hash", "fedcba9876543210fedcba9876543210" }, { "dependencies", new string[0] } } },
                    }
                }
            });

            XDebug.Log("Start: wrote asset bundles {0}, {1} ({2} assets) and {3} ({4} scenes) to {5}",
                AssetBundleLoader.ManifestAssetBundleName, ResourcesBundle, resourceAssets.Count, ScenesBundle, scenes.Count, dir);
            return dir;
        }

        /// <summary>
        /// The art of a pack type, loaded by CardPack.Initialize as "CardPacks/&lt;name&gt;": a CardPackArt
        /// beside the Animator CardPack finds under its art; the Open trigger plays the Open clip,
        /// whose OnOpened event halfway through tells the pack it has torn open.
        /// </summary>
        private static GameObject PackArt(string name)
        {
            GameObject art = EngineLoop.CreatePrefab(name, typeof(RectTransform), typeof(Animator), typeof(CardPackArt));
            RuntimeAnimatorController controller = EngineLoop.CreateAnimatorController("CardPack" + name,
                new Dictionary<string, float> { { "Open", 1f } });
            controller.animationClips[0].AddEvent(new AnimationEvent { functionName = "OnOpened", time = 0.5f });
            art.GetComponent<Animator>().runtimeAnimatorController = controller;
            return art;
        }

        private static void writeJson(string path, object content)
        {
            File.WriteAllText(path, JsonSerializer.Serialize(content, new JsonSerializerOptions { WriteIndented = true }));
        }
    }
}
