/*
 * Loads the art, framing and intro JSON resources into one lazily created shared instance and
 * answers lookups from framing GUIDs to art entries, file names and texture regions.
 * LoadFromResource reads all three files and checks that both desert token arrays hold 13 valid
 * GUIDs. It then builds the instance from the art and framing dictionaries and runs PostProcess,
 * which resolves intro entries by framing name, computes the checksum and caches the named
 * background framings. Name-keyed dictionaries are built from the GUID dictionaries on the first
 * lookup by name. The material helpers turn a framing's x, y and width within the art's full size
 * into a texture offset and scale for a material, a texture property or a renderer's property
 * block.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using BrisaTec.Util;
using BrisaTec;

namespace BrisaTec.Ccg
{
    public class ArtDatabase
    {
        /// <summary>
        /// Shared instance, assigned only when null, by the Instance getter or by Instantiate, so
        /// once loaded it is not replaced by this class.
        /// </summary>
        static ArtDatabase instance;
        public static ArtDatabase Instance
        {
            get
            {
                if (instance == null)
                {
                    instance = LoadFromResource();
                }
                return instance;
            }
        }

        /// <summary>
        /// Set at the end of PostProcess by CRC32.AddObject over this instance, after IntroByGuid
        /// has been filled.
        /// </summary>
        [OmitFromChecksum] public uint Checksum { get; private set; }
        /// <summary>
        /// Keyed by the portrait framing GUID and filled only by PostProcess; a second intro entry
        /// for the same portrait makes Dictionary.Add throw.
        /// </summary>
        [NonSerialized] public readonly Dictionary<GUID, IntroData> IntroByGuid = new Dictionary<GUID, IntroData>();
        public readonly Dictionary<GUID, ArtData> ArtByGuid = new Dictionary<GUID, Ccg.ArtData>();
        public readonly Dictionary<GUID, FramingData> FramingByGuid = new Dictionary<GUID, Ccg.FramingData>();
        /// <summary>
        /// Stays null until the first GetArtData(string) call, which builds it from ArtByGuid keyed
        /// by each entry's name; two art entries sharing a name make that build throw.
        /// </summary>
        [NonSerialized, OmitFromChecksum]
        public Dictionary<string, ArtData> ArtByName = null;
        /// <summary>
        /// Built on the first GetFramingGuidFromName call, which PostProcess makes while loading,
        /// so it normally exists once the instance is returned.
        /// </summary>
        [NonSerialized, OmitFromChecksum]
        public Dictionary<string, FramingData> FramingByName = null;

        /// <summary>
        /// Taken from the framing file and checked in LoadFromResource for 13 non-invalid entries;
        /// GetSpecialLaneFraming treats element 0 as the base framing and indexes the rest by lane.
        /// </summary>
        public readonly GUID[] DesertToken;
        public readonly GUID[] DesertBackToken;

        /// <summary>
        /// Each background field is resolved by name in PostProcess through getFraming and holds
        /// GUID.Invalid if that name is absent from the framing data.
        /// </summary>
        [NonSerialized, OmitFromChecksum]
        public GUID DeckManagerBackgroundFraming;
        [NonSerialized, OmitFromChecksum]
        public GUID BrawlBackgroundFraming;
        [NonSerialized, OmitFromChecksum]
        public GUID PuzzleBackgroundFraming;
        [NonSerialized, OmitFromChecksum]
        public GUID TrialsBackgroundFraming;
        [NonSerialized, OmitFromChecksum]
        public GUID StoreBackgroundFraming;
        [NonSerialized, OmitFromChecksum]
        public GUID PacksBackgroundFraming;
        [NonSerialized, OmitFromChecksum]
        public GUID ChestBackgroundFraming;
        [NonSerialized, OmitFromChecksum]
        public GUID DailyMissionsBackgroundFraming;
        [NonSerialized, OmitFromChecksum]
        public GUID LevelRewardsBackgroundFraming;
        [NonSerialized, OmitFromChecksum]
        public GUID AchievementsBackgroundFraming;
        [NonSerialized, OmitFromChecksum]
        public GUID GauntletBackgroundFraming;
        [NonSerialized, OmitFromChecksum]
        public GUID PvpBackgroundFraming;
        [NonSerialized, OmitFromChecksum]
        public GUID FactionBackgroundFraming;

        // to support versioning, the data structure is wrapped...
        private class TempArtDb
        {
            /// <summary>
            /// The constructor hands this dictionary to ArtByGuid as it is, without building a new
            /// one.
            /// </summary>
            public Dictionary<GUID, ArtData> ByGuid = new Dictionary<GUID, Ccg.ArtData>();
        }

        private class TempFramingDb
        {
            public Dictionary<GUID, FramingData> ByGuid = new Dictionary<GUID, Ccg.FramingData>();
            /// <summary>
            /// Defaults to 13 entries but is overwritten by whatever array the framing file holds,
            /// which is why LoadFromResource checks the length again.
            /// </summary>
            public GUID[] DesertToken = new GUID[13];
            public GUID[] DesertBackToken = new GUID[13];
        }

        [OmitFromChecksum]
        const string artDbFilename = "ArtDb";
        [OmitFromChecksum]
        const string framingDbFilename = "FramingDb";
        [OmitFromChecksum]
        const string introDbFilename = "IntroDb";

        /// <summary>
        /// Intro entries as stored in the file, naming framings by string; PostProcess resolves
        /// each name to a GUID, and an empty IntroRight means the left framing is reused.
        /// </summary>
        private class TempIntroData
        {
            public string Portrait;
            public string IntroLeft;
            public string IntroRight;
            public bool FlipLeft;
            public bool FlipRight;
            public Vector2 Scale;
            public Vector2 LeftOffs;
            public Vector2 RightOffs;
        }
        private class TempIntroDb
        {
            public List<TempIntroData> Data = new List<TempIntroData>();
        }

        /// <summary>
        /// Falls back to an empty dictionary when a file produced no object or no ByGuid, so later
        /// lookups simply find nothing.
        /// </summary>
        private ArtDatabase(TempArtDb art, TempFramingDb framing)
        {
            ArtByGuid = (art != null && art.ByGuid != null) ? art.ByGuid : new Dictionary<GUID, ArtData>();
            FramingByGuid = (framing != null && framing.ByGuid != null) ? framing.ByGuid : new Dictionary<GUID, FramingData>();
            DesertToken = framing.DesertToken;
            DesertBackToken = framing.DesertBackToken;
        }

        /// <summary>
        /// Eager form of the Instance getter, for callers that want the resource files loaded
        /// before first use.
        /// </summary>
        public static void Instantiate()
        {
            if (instance == null)
            {
                instance = LoadFromResource();
            }
        }

        /// <summary>
        /// Each file is read with versioning enabled; the XDebug.Verify results below are not used
        /// to stop the load, so the instance is built even when a check reports a failure.
        /// </summary>
        public static ArtDatabase LoadFromResource(bool generateTextureQualityLevels = true)
        {
            TempArtDb art = Json.FromJsonResouceFile<TempArtDb>(artDbFilename, true, Json.OptionFlags.PerformVersioning);
            TempFramingDb framing = Json.FromJsonResouceFile<TempFramingDb>(framingDbFilename, true, Json.OptionFlags.PerformVersioning);

            TempIntroDb introdata = Json.FromJsonResouceFile<TempIntroDb>(introDbFilename, true, Json.OptionFlags.PerformVersioning);

            XDebug.Verify(art != null && art.ByGuid != null, "Failed to load resource file: {0}", artDbFilename);
            XDebug.Verify(framing != null && framing.ByGuid != null, "Failed to load resource file: {0}", framingDbFilename);

            if (framing != null)
            {
                XDebug.Verify(framing.DesertToken != null && framing.DesertToken.Length == 13,
                    "{0} missing or invalid DesertToken framing", framingDbFilename);
                // Every entry is checked individually, so a report names the exact index that
                // holds GUID.Invalid.
                for (int i = 0; i < framing.DesertToken.Length; ++i)
                {
                    XDebug.Verify(framing.DesertToken[i] != GUID.Invalid,
                        "{0} invalid DesertToken framing index: {1}", framingDbFilename, i);
                }
                XDebug.Verify(framing.DesertBackToken != null && framing.DesertBackToken.Length == 13,
                    "{0} missing or invalid DesertBackToken framing", framingDbFilename);
                for (int i = 0; i < framing.DesertBackToken.Length; ++i)
                {
                    XDebug.Verify(framing.DesertBackToken[i] != GUID.Invalid,
                        "{0} invalid DesertBackToken framing index: {1}", framingDbFilename, i);
                }
            }

            // PostProcess has to run after construction because it resolves intro and background
            // names through FramingByGuid.
            ArtDatabase db = new ArtDatabase(art, framing);
            db.PostProcess(introdata.Data);

            return db;
        }

        /// <summary>
        /// A null or empty name returns GUID.Invalid without a warning, while an unknown non-empty
        /// name logs a warning and also returns GUID.Invalid.
        /// </summary>
        public GUID GetFramingGuidFromName(string framing)
        {
            if (string.IsNullOrEmpty(framing))
            {
                return GUID.Invalid;
            }

            if (FramingByName == null)
            {
                FramingByName = new Dictionary<string, Ccg.FramingData>();
                foreach (var entry in FramingByGuid)
                {
                    FramingByName.Add(entry.Value.name, entry.Value);
                }
            }

            FramingData data;
            if (!FramingByName.TryGetValue(framing, out data))
            {
                XDebug.LogWarning("Failed to find framing guid named {0}", framing);
                return GUID.Invalid;
            }

            return data.Guid;
        }

        /// <summary>
        /// Returns null rather than throwing when the GUID has no entry.
        /// </summary>
        public ArtData GetArtData(GUID art)
        {
            if (!ArtByGuid.ContainsKey(art))
            {
                return null;
            }
            return ArtByGuid[art];
        }

        /// <summary>
        /// The name map is built on first use; a null name must not be passed, because Dictionary
        /// rejects null keys, and an unknown name returns null.
        /// </summary>
        public ArtData GetArtData(string art)
        {
            if (ArtByName == null)
            {
                ArtByName = new Dictionary<string, Ccg.ArtData>();
                foreach (var entry in ArtByGuid)
                {
                    ArtByName.Add(entry.Value.name, entry.Value);
                }
            }
            if (!ArtByName.ContainsKey(art))
            {
                return null;
            }
            return ArtByName[art];
        }

        /// <summary>
        /// The name parameter only appears in the failure message; the framing's art field is
        /// resolved by name through GetArtData(string), and null comes back if either the framing
        /// or its art is missing.
        /// </summary>
        public ArtData GetArtDataFromFraming(GUID framing, string name)
        {
            if (!XDebug.Verify(framing != GUID.Invalid && FramingByGuid.ContainsKey(framing), "Failed to find framing: {0} ({1})", framing, name))
            {
                return null;
            }
            FramingData frm = FramingByGuid[framing];
            ArtData art = GetArtData(frm.art);
            if (!XDebug.Verify(art != null))
            {
                return null;
            }
            return art;
        }

        /// <summary>
        /// Swaps in a lane-specific framing only when the given framing equals element 0 of the
        /// chosen array: if framing equals DesertToken[0], lane 5 with back false returns
        /// DesertToken[5]. Every other framing, or a lane outside 0 to 12, comes back unchanged.
        /// </summary>
        public GUID GetSpecialLaneFraming(GUID framing, int lane, bool back)
        {
            if (!XDebug.Verify(framing != GUID.Invalid && FramingByGuid.ContainsKey(framing)))
            {
                return framing;
            }
            GUID[] specialFramingTokens = back ? DesertBackToken : DesertToken;
            if (XDebug.Verify(specialFramingTokens != null && specialFramingTokens.Length == 13 && lane >= 0 && lane < 13))
            {
                if (framing == specialFramingTokens[0])
                {
                    return specialFramingTokens[lane];
                }
            }
            return framing;
        }

        /// <summary>
        /// An invalid or unknown framing yields the whole texture, Rect(0, 0, 1, 1).
        /// </summary>
        public Rect GetUVRect(GUID framing, Texture tex, float aspectRatio = 1.0f, bool flip = false)
        {
            if (framing == GUID.Invalid || !FramingByGuid.ContainsKey(framing)) { return new Rect(0, 0, 1, 1); }
            Rect uv = FramingByGuid[framing].GetUVRect(tex, aspectRatio);
            // Mirrors horizontally by moving x to the right edge and negating the width: x 0.25
            // and width 0.5 become x 0.75 and width -0.5.
            if (flip) { uv.x += uv.width; uv.width = -uv.width; }
            return uv;
        }

        /// <summary>
        /// Takes the full texture width from the left edge and derives the height as width divided
        /// by aspectRatio. For a 512x1024 texture with aspectRatio 1, h is 512, so the result is
        /// Rect(0, 0.5, 1, 0.5). When aspectRatio is below 0.01, h is the full texture height
        /// instead.
        /// </summary>
        public Rect GetUVRect(Texture tex, float aspectRatio = 1.0f, bool flip = false)
        {
            var itex = tex;
            float ti = itex.width;
            float tj = itex.height;
            float x = 0;
            float y = 0;
            float w = tex.width;
            float h;
            // Guards the division, so a ratio of 0.01 or less gives r = 1.
            float r = aspectRatio > 0.01f ? 1 / aspectRatio : 1.0f;

            if (w == 0)
            {
                var W = ti - x;
                var H = Mathf.Ceil((tj - y) / r);
                w = Mathf.Min(W,H);
                h = XMath.Abs(w) * r;
            }
            else if (aspectRatio < 0.01f)
            {
                h = tj;
            }
            else
            {
                h = XMath.Abs(w) * r;
            }

            // UV y is measured from the bottom, so a region starting at the top of the texture
            // gets y = 1 - h / height.
            return new Rect(x / ti, 1 - (y + h) / tj, w / ti, h / tj);
        }

        /// <summary>
        /// Returns null when the framing is unknown, or when its art entry is missing, which also
        /// raises a warning.
        /// </summary>
        public string GetFilename(GUID framing)
        {
            if (framing == GUID.Invalid || !FramingByGuid.ContainsKey(framing)) { return null; }
            FramingData frm = FramingByGuid[framing];

            ArtData art = GetArtData(frm.art);
            if (!XDebug.VerifyWarn(art != null)) { return null; }
            return art.file;
        }

        /// <summary>
        /// inverseAspectRatio is the height per unit of width. It returns false and leaves offset
        /// and scale at zero when the framing or its art cannot be found.
        /// </summary>
        public bool GetMaterialOffsetScale(Texture2D tex, GUID framing, float inverseAspectRatio, out Vector2 offset, out Vector2 scale)
        {
            offset = Vector2.zero;
            scale = Vector2.zero;

            FramingData frm = null;
            if (!XDebug.VerifyWarn(framing != GUID.Invalid && FramingByGuid.TryGetValue(framing, out frm)))
            {
                return false;
            }
            ArtData art = GetArtData(frm.art);
            if (!XDebug.VerifyWarn(art != null))
            {
                return false;
            }

            // When the art gives only one full dimension, the other is derived from it with
            // XMath.GetPowerOfTwoCeiling; when it gives neither, both stay 0 and the texture size
            // is used below, with a warning.
            float iw = art.fullw > 0 ? art.fullw : art.fullh > 0 ? XMath.GetPowerOfTwoCeiling(art.fullh) : 0;
            float ih = art.fullh > 0 ? art.fullh : art.fullw > 0 ? XMath.GetPowerOfTwoCeiling(art.fullw) : 0;

            if (iw <= 0 || ih <= 0)
            {
                XDebug.LogWarning("Art error on {0}: missing full width or height (possible streching).", art.name);
                iw = iw > 0 ? iw : tex.width;
                ih = ih > 0 ? ih : tex.height;
            }

            float x = frm.x;
            float y = frm.y;
            float w = frm.w;

            float realWidth, realHeight;
            // A zero framing width means the widest square-or-taller region that fits right of x
            // and below y. With a 1024x1024 image, x and y at 0 and an inverseAspectRatio of 2,
            // width is 1024 and height is 512, so w is 512 and realHeight is 1024.
            if (w == 0)
            {
                inverseAspectRatio = inverseAspectRatio > 0.01f ? inverseAspectRatio : 1;
                float width = iw - x;
                float height = Mathf.Ceil((ih - y) / inverseAspectRatio);
                w = Mathf.Min(width, height);
                realWidth = w;
                realHeight = XMath.Abs(realWidth) * inverseAspectRatio;
            }
            else if (inverseAspectRatio < 0.01f)
            {
                realWidth = w;
                realHeight = ih;
            }
            else
            {
                realWidth = w;
                realHeight = XMath.Abs(realWidth) * inverseAspectRatio;
            }

            // With iw and ih at 1024, frm x 256, y 128, w 512 and a ratio of 1: scale is (0.5,
            // 0.5) and offset is (0.25, 1 - 640/1024 = 0.375), the y flip matching Unity's
            // bottom-left UV origin.
            float regionWidth = realWidth / iw;
            float regionHeight = realHeight / ih;

            scale = new Vector2(regionWidth, regionHeight);
            offset.x = x / iw;
            offset.y = (1 - (y + realHeight) / ih);

            return true;
        }

        /// <summary>
        /// Changes only the main texture's offset and scale, not the texture itself, and leaves the
        /// material untouched when the lookup fails.
        /// </summary>
        public void SetMaterialOffsetScale(Material material, Texture2D tex, GUID framing, float inverseAspectRatio = 1.0f)
        {
            Vector2 offset, scale;
            if (!GetMaterialOffsetScale(tex, framing, inverseAspectRatio, out offset, out scale))
            {
                return;
            }

            material.mainTextureOffset = offset;
            material.mainTextureScale = scale;
        }

        /// <summary>
        /// GUID.Invalid means the whole texture, with zero offset and unit scale. A valid GUID
        /// whose lookup fails returns before anything is assigned, so the material keeps its
        /// previous texture.
        /// </summary>
        public void SetMaterialTextureOffsetScale(Material material, Texture2D tex, GUID framing, float inverseAspectRatio = 1.0f)
        {
            Vector2 offset, scale;
            if (framing != GUID.Invalid)
            {
                if (!GetMaterialOffsetScale(tex, framing, inverseAspectRatio, out offset, out scale))
                {
                    return;
                }
            }
            else
            {
                offset = Vector2.zero;
                scale = Vector2.one;
            }

            material.mainTexture = tex;
            material.mainTextureOffset = offset;
            material.mainTextureScale = scale;
        }

        /// <summary>
        /// Same as the main-texture overload but targets the texture property identified by nameID.
        /// </summary>
        public void SetMaterialOffsetScale(int nameID, Material material, Texture2D tex, GUID framing, float inverseAspectRatio = 1.0f)
        {
            Vector2 offset, scale;
            if (!GetMaterialOffsetScale(tex, framing, inverseAspectRatio, out offset, out scale))
            {
                return;
            }

            material.SetTextureOffset(nameID, offset);
            material.SetTextureScale(nameID, scale);
        }

        /// <summary>
        /// Property-ID form of SetMaterialTextureOffsetScale, with the same handling of
        /// GUID.Invalid and of failed lookups.
        /// </summary>
        public void SetMaterialTextureOffsetScale(int nameID, Material material, Texture2D tex, GUID framing, float inverseAspectRatio = 1.0f)
        {
            Vector2 offset, scale;
            if (framing != GUID.Invalid)
            {
                if (!GetMaterialOffsetScale(tex, framing, inverseAspectRatio, out offset, out scale))
                {
                    return;
                }
            }
            else
            {
                offset = Vector2.zero;
                scale = Vector2.one;
            }

            material.SetTexture(nameID, tex);
            material.SetTextureOffset(nameID, offset);
            material.SetTextureScale(nameID, scale);
        }

        /// <summary>
        /// Writes through a MaterialPropertyBlock so that the shared material itself is not
        /// modified.
        /// </summary>
        public void SetMaterialTextureOffsetScalePropertyBlock(Renderer renderer, Texture2D tex, GUID framing, float inverseAspectRatio = 1.0f)
        {
            if (!XDebug.VerifyWarn(tex != null))
            {
                return;
            }

            Vector2 offset, scale;
            if (framing != GUID.Invalid)
            {
                if (!GetMaterialOffsetScale(tex, framing, inverseAspectRatio, out offset, out scale))
                {
                    return;
                }
            }
            else
            {
                offset = Vector2.zero;
                scale = Vector2.one;
            }

            MaterialPropertyBlock props = TempObject.MaterialPropertyBlock;

            // Reading the renderer's current block first keeps any other per-renderer properties,
            // such as _Grayscale, when the block is written back.
            renderer.GetPropertyBlock(props);
            props.SetTexture("_MainTex", tex);
            // _MainTex_ST packs the scale into x and y and the offset into z and w.
            props.SetVector("_MainTex_ST", new Vector4(scale.x, scale.y, offset.x, offset.y));
            renderer.SetPropertyBlock(props);
        }

        /// <summary>
        /// Uses the same read-modify-write of the renderer's property block, so the texture values
        /// set by the method above are preserved.
        /// </summary>
        public void SetGrayscale(Renderer renderer, float gray)
        {
            MaterialPropertyBlock props = TempObject.MaterialPropertyBlock;
            renderer.GetPropertyBlock(props);
            props.SetFloat("_Grayscale", gray);
            renderer.SetPropertyBlock(props);
        }

        /// <summary>
        /// Two framings match when both are invalid, or when both exist and name the same art entry
        /// by string.Compare; one invalid or unknown framing gives false.
        /// </summary>
        public bool CompareSource(GUID a, GUID b)
        {
            if (a == GUID.Invalid && b == GUID.Invalid)
            {
                return true;
            }
            if (a == GUID.Invalid || b == GUID.Invalid || !FramingByGuid.ContainsKey(a) || !FramingByGuid.ContainsKey(b))
            {
                return false;
            }
            return (string.Compare(FramingByGuid[a].art, FramingByGuid[b].art) == 0);
        }

        public bool ContainsFraming(GUID guid)
        {
            return FramingByGuid.ContainsKey(guid);
        }

        /// <summary>
        /// For a portrait with no intro entry, this warns and returns the portrait itself with no
        /// flip, zero offset and unit scale. Otherwise it returns the framing for the requested
        /// side, and the right side falls back to the left framing when its GUID is invalid.
        /// </summary>
        public GUID LookupIntro(GUID portrait, bool left, out bool flip, out Vector2 offs, out Vector2 scale)
        {
            IntroData data;
            if (!XDebug.VerifyWarn(IntroByGuid.TryGetValue(portrait, out data)))
            {
                flip = false;
                offs = Vector2.zero;
                scale = Vector3.one;
                return portrait;
            }

            scale = new Vector2(data.Scale.x, data.Scale.y);
            if (left)
            {
                flip = data.FlipLeft; offs = data.LeftOffs; return data.IntroLeft;
            }

            flip = data.FlipRight; offs = data.RightOffs;
            return data.IntroRight == GUID.Invalid ? data.IntroLeft : data.IntroRight;
        }

        /// <summary>
        /// Same lookup as GetFramingGuidFromName, but a missing name is also reported through
        /// XDebug.Verify with an ArtDb message.
        /// </summary>
        GUID getFraming(string name)
        {
            GUID result = GetFramingGuidFromName(name);
            XDebug.Verify(result != GUID.Invalid, "ArtDb unable to find framing for {0}", name);
            return result;
        }

        /// <summary>
        /// An intro entry is skipped when its portrait, left name or non-empty right name does not
        /// resolve. The checksum is taken after IntroByGuid is filled and before the background
        /// GUIDs are assigned.
        /// </summary>
        void PostProcess(List<TempIntroData> introLookup)
        {
            if (XDebug.Verify(introLookup != null))
            {
                foreach (var intro in introLookup)
                {
                    GUID portrait = GetFramingGuidFromName(intro.Portrait);
                    if (XDebug.Verify(portrait != GUID.Invalid, "Intro lookup: Failed to find framing [{0}]", intro.Portrait))
                    {
                        GUID left = GetFramingGuidFromName(intro.IntroLeft);
                        if (XDebug.Verify(left != GUID.Invalid, "Intro lookup: Failed to find framing [{0}]", intro.IntroLeft))
                        {
                            // An empty IntroRight reuses the left framing, so LookupIntro returns
                            // the same framing for both sides.
                            GUID right = left;
                            if (!string.IsNullOrEmpty(intro.IntroRight))
                            {
                                right = GetFramingGuidFromName(intro.IntroRight);
                                if (!XDebug.Verify(right != GUID.Invalid, "Intro lookup: Failed to find framing [{0}]", intro.IntroRight))
                                {
                                    continue;
                                }
                            }

                            IntroData data = new IntroData();
                            data.Portrait = portrait;
                            data.IntroLeft = left;
                            data.IntroRight = right;
                            data.FlipLeft = intro.FlipLeft;
                            data.FlipRight = intro.FlipRight;
                            data.Scale = intro.Scale;
                            data.LeftOffs = intro.LeftOffs;
                            data.RightOffs = intro.RightOffs;
                            IntroByGuid.Add(portrait, data);
                        }
                    }
                }
            }

            Checksum = CRC32.AddObject(this, 0, null);

            XDebug.Log("ArtDb count: {0}   FramingDb count: {1}   IntroDb count: {2}   crc: {3:x}", ArtByGuid.Count, FramingByGuid.Count, IntroByGuid.Count, Checksum);

            DeckManagerBackgroundFraming = getFraming("deckmanager_background");
            BrawlBackgroundFraming = getFraming("brawl_background");
            StoreBackgroundFraming = getFraming("store_background");
            ChestBackgroundFraming = getFraming("chest_background");
            PacksBackgroundFraming = getFraming("packs_background");
            DailyMissionsBackgroundFraming = getFraming("dailymissions_background");
            LevelRewardsBackgroundFraming = getFraming("levelrewards_background");
            AchievementsBackgroundFraming = getFraming("achievements_background");
            GauntletBackgroundFraming = getFraming("gauntlet_background");
            PvpBackgroundFraming = getFraming("pvp_background");
            PuzzleBackgroundFraming = getFraming("puzzle_background");
            FactionBackgroundFraming = getFraming("factionrewards_background");
        }
    }
}
