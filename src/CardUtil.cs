/*
 * Static helpers that turn card data into what a card looks like on screen. They load art by file
 * name or framing GUID, find pre-generated slug textures and their UV offset and scale, lay out
 * one mana gem sprite per colored cost unit, and pick frame materials, stripe and ring sprites and
 * name colors from a card's burn state. They also write cardback background and trim textures and
 * tints into a MaterialPropertyBlock, and choose the art material. The string LoadTexture is the
 * one texture path the others build on. The cardback Setup methods read the renderer's current
 * property block, hand it to WriteCardbackPropertyBlock, and write it back.
 */
using System;
using System.IO;
using BrisaTec.Util;
using TMPro;
using UnityEngine;

namespace BrisaTec.Ccg
{
    /// <summary>
    /// Holds no instance state; every member is static, and the only cached object is the lazily
    /// built clear texture.
    /// </summary>
    class CardUtil
    {

        /// <summary>
        /// Backing field for clearTexture. It stays null until that getter first runs, and Unity's
        /// overloaded null check makes the getter rebuild it if the texture has been destroyed.
        /// </summary>
        private static Texture2D _clearTexture;

        /// <summary>
        ///     The load function to used to load art or card slug textures.
        /// </summary>
        /// <param name="name">
        ///     The file name to load the art from. This must be given
        ///     to <see cref="AssetBundleLoader" /> to determine where to
        ///     load the art, whether it is from a downloaded asset
        ///     bundle or if the art should be loaded as a Unity
        ///     resource.
        /// </param>
        /// <returns>A Texture2D with the art for the card.</returns>

        public static Texture2D LoadTexture(string name, ArtTextureQuality textureQuality = ArtTextureQuality.Default)
        {
            // The TextureManager singleton resolves the name and quality. A null result is logged
            // and replaced with Unity's built-in black texture, so callers of this overload get a
            // black texture instead of null for missing art.
            Texture2D tex = TextureManager.GetOrCreateInstance().LoadTexture(name, textureQuality);
            if(tex == null)
            {
                XDebug.LogWarning("Unable to load art from [{0}]", name);
                tex = Texture2D.blackTexture;
            }
            return tex;
        }

        /// <summary>
        /// Unlike the string overload, this one can return null: silently for an invalid GUID, and
        /// with a warning check when the framing has no file name. Once a name is found, the
        /// black-texture fallback of the string overload applies.
        /// </summary>
        public static Texture2D LoadTexture(GUID framing, ArtTextureQuality textureQuality = ArtTextureQuality.Default)
        {
            if(framing == GUID.Invalid)
                return null;

            string filename = ArtDatabase.Instance.GetFilename(framing);
            if (!XDebug.VerifyWarn(!string.IsNullOrEmpty(filename)))
                return null;

            return LoadTexture(filename, textureQuality);
        }

        /// <summary>
        /// The mask lives beside the art under the same name plus a "_mask" suffix, so a framing
        /// whose file is "Cards/Dragon" loads "Cards/Dragon_mask". An invalid GUID fails a warning
        /// check here, where LoadTexture(GUID) returns null quietly.
        /// </summary>
        public static Texture2D LoadTextureMask(GUID framing)
        {
            // Look up the mask texture file name and load it.
            if (!XDebug.VerifyWarn(framing != GUID.Invalid)) return null;

            string filename = ArtDatabase.Instance.GetFilename(framing);
            if (!XDebug.VerifyWarn(!string.IsNullOrEmpty(filename))) return null;

            filename += "_mask";

            // Loaded at default quality through the string overload, so a missing mask file comes
            // back as the black texture, not null.
            return LoadTexture(filename);
        }

        /// <summary>
        /// Goes straight to AssetBundleLoader, skipping TextureManager and its black fallback. That
        /// keeps null meaning "no generated slug", which GetSlugTexture depends on to choose its
        /// fallback.
        /// </summary>
        private static Texture2D LoadTextureSlug(CardData cardData)
        {
            string assetPath = GetSlugAssetPath(cardData);
            if (assetPath == null) 
                return null;
            return GlobalSingleton<AssetBundleLoader>.Instance.Load<Texture2D>(assetPath);
        }

        /// <summary>
        /// Returns the local system path that this slug would exist at, if it exists.
        /// </summary>
        /// <param name="cardData">the card data to get the slug path for</param>
        /// <returns>The path in the asset bundle with which we can retrieve this Texture2D</returns>
        public static string GetSlugAssetPath(CardData cardData)
        {
            // A null card has no slug path; GetSlugTexture, by contrast, dereferences its card
            // before calling here.
            if (cardData == null)
                return null;

            // Load the texture and material from the database.
            ArtData slugArt = ArtDatabase.Instance.GetArtDataFromFraming(cardData.slug, cardData.name);
            // Both the framing for the slug GUID and its ArtData must exist; either missing fails
            // a Verify and yields null. The ArtData lookup runs first, so it happens even when the
            // framing is absent.
            if (!XDebug.Verify(ArtDatabase.Instance.FramingByGuid.TryGetValue(cardData.slug, out var framing))||
                !XDebug.Verify(slugArt != null))
                return null;

            // Generated slugs sit in a "GeneratedSlugs" folder next to the source art, named after
            // the framing. For example, art directory "Art/Cards" and framing name "Frames/Dragon"
            // give "Art/Cards/GeneratedSlugs/Dragon". Backslashes that Path.Combine adds on
            // Windows become forward slashes to match asset bundle paths.
            return Path.Combine(FileSystem.GetDirectoryFromFilePath(slugArt.file),
                "GeneratedSlugs", Path.GetFileName(framing.name)).Replace('\\','/');
        }

        /// <summary>
        /// Produces a texture plus the UV offset and scale to draw it with. cardData must be
        /// non-null, because its slug GUID is read at once. The texture out value can be null when
        /// nothing loads.
        /// </summary>
        public static void GetSlugTexture(CardData cardData, float inverseAspectRatio, out Texture2D texture, out Vector2 offset, out Vector2 scale)
        {

            string textureFilename = ArtDatabase.Instance.GetFilename(cardData.slug);


            Texture2D tex = null;
            // Power cards skip the generated slug and always use the full art and framing. Other
            // cards use a generated slug when one exists, drawn with identity offset (0,0) and
            // scale (1,1).
            if (cardData.type != CardType.Power)
            {
                tex = LoadTextureSlug(cardData);
                if (tex != null)
                {
                    offset = Vector2.zero;
                    scale = Vector2.one;
                    texture = tex;
                    return;
                }
            }

            if (tex == null)
            {
                // Fallback: the full art file for the slug framing, loaded directly from the asset
                // bundle loader with no black-texture substitute.
                tex = GlobalSingleton<AssetBundleLoader>.Instance.Load<Texture2D>(textureFilename);
            }

            // With no texture or an invalid slug GUID there is no framing to crop by, so offset
            // (0,0) and scale (1,1) are returned. Otherwise ArtDatabase computes them from the
            // texture, the framing and the caller's inverse aspect ratio.
            if (tex == null || cardData.slug.IsValid == false)
            {
                offset = Vector2.zero;
                scale = Vector2.one;
            }
            else
            {
                ArtDatabase.Instance.GetMaterialOffsetScale(tex, cardData.slug, inverseAspectRatio, out offset, out scale);

            }

            texture = tex;
        }

        /// <summary>
        /// manaCostSprite is the template for every gem: its parent, local position, rotation and
        /// scale place the clones, and its siblings are destroyed on each call. Calling again
        /// therefore rebuilds the gems rather than adding to those from an earlier call.
        /// </summary>
        public static void SetupColoredCostGems(CardData cardData, SAbilities abilities, SpriteRenderer manaCostSprite, SpriteRenderer manaGemBackground, Transform galleryButton)
        {
            // With no template sprite, nothing is touched: not the background and not the gallery
            // button.
            if (manaCostSprite == null)
                return;

            // By default, nothing is setup
            int newNumManaGems = 0;

            // Set mana costs.
            if (!(abilities.GetEffectFlags(cardData) & CardEffectFlag.CastingCostNoGems).HasAnyFlags
                && cardData.CostsColored)
            {
                MonoBehaviourUtil.SetGameObjectActive(manaCostSprite, true);

                int createdManaGems = 0;
                // Six mana colors are walked in order, and each unit of cost in color i adds one
                // gem showing manaSymbols[i]. Costs of 2 in color 1 and 1 in color 3 reuse the
                // template for the first color-1 gem, clone one at 1 offset for the second, and
                // clone one at 2 offsets for the color-3 gem. That ends with createdManaGems 3 and
                // newNumManaGems 2.
                for (int i = 0; i < 6; i++)
                {
                    for (int j = 0; j < cardData.GetCost(i); j++)
                    {


                        SpriteRenderer manaCostGem;
                        if (createdManaGems == 0)
                        {
                            // The first mana gem can use the one that we were given.
                            manaCostGem = manaCostSprite;
                            // Always destroy additional gems one of these calls!
                            manaCostSprite.gameObject.DestroySiblings();
                        }
                        else
                        {
                            // All other mana gems must be instantiated and configured to match the orginal.
                            var go = UnityEngine.Object.Instantiate(manaCostSprite.transform.gameObject);
                            manaCostGem = go.GetComponent<SpriteRenderer>();
                            manaCostGem.transform.SetParent(manaCostSprite.transform.parent);

                            // Clones take the sibling slots right after the template, in creation
                            // order, so hierarchy order matches cost order.
                            manaCostGem.transform.SetSiblingIndex(manaCostSprite.transform.GetSiblingIndex()+createdManaGems);
                            var offsetDist = createdManaGems * GameDatabase.UiData.ManaSymbolOffset;
                            // Full-art cards stack gems downward along local y; other cards line
                            // them up rightward along local x. Both use the same per-gem spacing.
                            var offsetDir = cardData.IsFullArt ? new Vector3(0, -offsetDist, 0) : new Vector3(offsetDist, 0, 0);
                            manaCostGem.transform.localPosition = manaCostSprite.transform.localPosition + offsetDir;

                            manaCostGem.transform.localRotation = manaCostSprite.transform.localRotation;
                            manaCostGem.transform.localScale = manaCostSprite.transform.localScale;

                            // Counts only the clones, not the reused template; the background and
                            // gallery button sizing below use this count.
                            ++newNumManaGems;
                        }

                        // Each cost gem must be setup with it's own mana symbol.
                        manaCostGem.sprite = GameDatabase.UiData.manaSymbols[i];

                        ++createdManaGems;
                    }
                }

                if (manaGemBackground != null)
                {
                    MonoBehaviourUtil.SetGameObjectActive(manaGemBackground, cardData.IsFullArt);

                    if (cardData.IsFullArt)
                    {
                        // The base height comes from the prefab, not the live renderer, so
                        // repeated calls do not keep growing the background.
                        float origSize = GameDatabase.Instance.prefabs.CardEx.manaGemBackground.size.y;
                        // Gem spacing is given in the parent's space, so it is divided by the
                        // background's own y scale; Mathf.Epsilon guards against a zero scale.
                        // With offset 0.2, scale 0.5, a prefab height of 1 and 2 clones,
                        // manaOffset is 0.4 and the height becomes 1.8.
                        float manaOffset = (1f / Mathf.Max(Mathf.Epsilon, manaGemBackground.transform.localScale.y)) * GameDatabase.UiData.ManaSymbolOffset;
                        manaGemBackground.size = new Vector2(
                            manaGemBackground.size.x, origSize + newNumManaGems * manaOffset);

                    }
                }

            }
            else
            {
                // Ensure only the mana cost sprite is alive so that it can be reused next round.
                manaCostSprite.gameObject.DestroySiblings();

                // Go ahead and turn the symbol off, sometimes it might not
                // be an actively used value. (Development Cards)
                MonoBehaviourUtil.SetGameObjectActive(manaCostSprite, false);

                if(manaGemBackground != null)
                {
                    MonoBehaviourUtil.SetGameObjectActive(manaGemBackground, false);
                }

                // setup values to ensure gallery button is placed properly
                newNumManaGems = -1;
            }

            // For full art cards, we need to move the gallery button now that more mana gems have been added
            // -1 as we will have created n-1 extra gems since we include the original manaCostSprite object
            if (cardData.IsFullArt && galleryButton!= null)
            {
                // Assumes that the gallery button was set to the appropriate position when created
                float origLocalY = (GameDatabase.Instance.prefabs.CardEx.GalleryButton != null
                    ? GameDatabase.Instance.prefabs.CardEx.GalleryButton.transform.localPosition.y
                    : 0);

                // Measured from the prefab's y, not the button's current y, so repeated calls do
                // not accumulate. With spacing 0.2 and 2 clones, y = origLocalY - 0.4; x and z are
                // kept.
                galleryButton.localPosition = new Vector3(galleryButton.localPosition.x,
                    origLocalY - GameDatabase.UiData.ManaSymbolOffset * newNumManaGems, galleryButton.localPosition.z);
            }
        }

        /// <summary>
        /// Sets the card's stripe sprite, burn ring, frame (blank) material, name color and
        /// clear-mana text visibility. The choice depends on burnability, burn state, stealth
        /// hiding, card type and full-art layout. Only blank is required; every other renderer or
        /// text may be null and is then skipped. (int)carddata.burn indexes the UiData arrays
        /// directly.
        /// </summary>
        public static void SetupBurnColor(CardData carddata,
            SpriteRenderer cardStripe,
            SpriteRenderer burnRing,
            MeshRenderer blank,
            TextMeshPro nameText,
            TextMeshPro clearManaText,
            bool isBurnable,
            BurnState burnState,
            bool isFullArt,
            bool isPhantom,
            bool hasStealthAndIdentityHidden)
        {

            if (!XDebug.Verify(blank != null))
                return;

            Color defaultCardNameColor = GameDatabase.UiData.DefaultCardNameColor;
            Color burnedCardNameColor = GameDatabase.UiData.BurntCardNameColor;
            Color phantomCardNameColor = GameDatabase.UiData.CardNameColorPhantom;
            Color phantomBurnedCardNameColor = GameDatabase.UiData.CardNameColorPhantomBurnt;

            if (cardStripe != null)
            {
                if (burnState == BurnState.Burned)
                {
                    // A burned card shows its burn-specific burnt stripe even if it is also
                    // unburnable or hidden; burned state is checked first.
                    cardStripe.sprite = GameDatabase.UiData.CardStripesBurnt[(int)carddata.burn];
                }
                else
                {
                    if (!isBurnable || hasStealthAndIdentityHidden)
                    {
                        cardStripe.sprite = GameDatabase.UiData.CardStripeUnburnable;
                    }
                    else
                    {
                        cardStripe.sprite = GameDatabase.UiData.CardStripes[(int)carddata.burn];
                    }
                }
            }

            // If it's not burnable, don't show any burn circles, and grey out the card.
            if (!isBurnable || hasStealthAndIdentityHidden)
            {
                // Don't show the burn circle around Wild Cards
                if (carddata.type != CardType.Wild && carddata.type != CardType.Event)
                {
                    if (burnRing != null)
                    {
                        MonoBehaviourUtil.SetGameObjectActive(burnRing, true);
                        burnRing.sprite = GameDatabase.UiData.BurnCircleUnburnable;
                        burnRing.color = Color.white;
                    }
                    // Hidden stealth cards and burn values of 6 or more use slot 6 of the blank
                    // arrays, which the comment below describes as the clear border. A hidden
                    // card's frame therefore does not depend on its burn value.
                    if (!hasStealthAndIdentityHidden && (int)carddata.burn < 6)
                    {
                        blank.sharedMaterial = isFullArt ? GameDatabase.UiData.CardFullArtBlankMaterials[(int)carddata.burn]
                            : GameDatabase.UiData.CardBlankMaterials[(int)carddata.burn];
                    }
                    else
                    {
                        // Always show clear border for wild cards
                        blank.sharedMaterial = isFullArt ? GameDatabase.UiData.CardFullArtBlankMaterials[6]
                            : GameDatabase.UiData.CardBlankMaterials[6];
                    }
                    if (nameText != null)
                    {
                        nameText.color = isPhantom
                            ? phantomCardNameColor
                            : defaultCardNameColor;
                    }

                    if (clearManaText != null)
                    {
                        MonoBehaviourUtil.SetGameObjectActive(clearManaText, true);
                    }
                }
                else
                {
                    if (burnRing != null)
                    {
                        MonoBehaviourUtil.SetGameObjectActive(burnRing, false);
                    }
                    // Wild cards get their own blank material. An Event card with burn below 6
                    // uses its burn material, and an Event card with burn of 6 or more keeps
                    // whatever blank material it already had.
                    if (carddata.type == CardType.Wild)
                    {
                        blank.sharedMaterial = GameDatabase.UiData.WildCardBlankMaterial;
                    }
                    else if ((int)carddata.burn < 6)
                    {
                        blank.sharedMaterial = isFullArt ? GameDatabase.UiData.CardFullArtBlankMaterials[(int)carddata.burn]
                            : GameDatabase.UiData.CardBlankMaterials[(int)carddata.burn];
                    }
                    if (nameText != null)
                    {
                        nameText.color = defaultCardNameColor;
                    }

                    if (clearManaText != null)
                    {
                        MonoBehaviourUtil.SetGameObjectActive(clearManaText, false);
                    }
                }
            }
            else
            {
                // Only burnable, unhidden cards reach this switch. Available shows the
                // burn-colored frame and a burnable ring indexed by burn value.
                switch (burnState)
                {
                    case BurnState.Available:
                        blank.sharedMaterial = isFullArt ? GameDatabase.UiData.CardFullArtBlankMaterials[(int)carddata.burn]
                            : GameDatabase.UiData.CardBlankMaterials[(int)carddata.burn];

                        if (nameText != null)
                        {
                            nameText.color = isPhantom
                                ? phantomCardNameColor
                                : defaultCardNameColor;
                        }

                        if (clearManaText != null)
                        {
                            MonoBehaviourUtil.SetGameObjectActive(clearManaText, true);
                        }

                        if (burnRing != null)
                        {
                            MonoBehaviourUtil.SetGameObjectActive(burnRing, true);
                            burnRing.sprite = GameDatabase.UiData.BurnCircleBurnable[(int)carddata.burn];
                            burnRing.color = Color.white;
                        }
                        break;

                    default:
                        // Every burn state other than Available is drawn as burned.
                        BurnedFace burnedGemType = GameDatabase.UiData.burnedGems[(int)carddata.burn];
                        // The full-art burnt look tints one shared material through a per-renderer
                        // property block. Each card gets its own burn tint from
                        // CardFullArtBurnedTint without changing the shared material asset.
                        if (isFullArt)
                        {
                            // Cards Ex need a different material that allows easier tinting without messing with the art
                            blank.sharedMaterial = GameDatabase.Instance.prefabs.BurntCardExMaterial;

                            MaterialPropertyBlock block = TempObject.MaterialPropertyBlock;
                            // The renderer's existing block is read first so properties already
                            // set on it stay in place when the tint is written back.
                            blank.GetPropertyBlock(block);

                            // Tint the card with the background color of the original frame
                            block.SetColor(Shader.PropertyToID("_Color"), GameDatabase.UiData.CardFullArtBurnedTint[(int)carddata.burn]);
                            blank.SetPropertyBlock(block);
                        }
                        else
                        {
                            blank.sharedMaterial = GameDatabase.Instance.prefabs.BurntCardMaterial;
                        }

                        if (nameText != null)
                        {
                            nameText.color = isPhantom
                                ? phantomBurnedCardNameColor
                                : burnedCardNameColor;
                        }

                        if (clearManaText != null)
                        {
                            MonoBehaviourUtil.SetGameObjectActive(clearManaText, true);
                        }

                        if (burnRing != null)
                        {
                            MonoBehaviourUtil.SetGameObjectActive(burnRing, true);
                            burnRing.sprite = GameDatabase.UiData.BurnCircleBurnt;
                            burnRing.color = Color.white;
                        }
                        break;
                }
            }
        }

        /// <summary>
        /// Cached shader property IDs for the cardback shader, shared by WriteCardbackPropertyBlock
        /// and the Setup methods. Each layer (back and trim) has a base texture with color 0, and a
        /// tint texture with colors 1 and 2.
        /// </summary>
        public static readonly int CardBackTexId = Shader.PropertyToID("_CardBackTex");
        public static readonly int CardBackColor0Id = Shader.PropertyToID("_CardBackColor0");
        public static readonly int CardBackTintTexId = Shader.PropertyToID("_CardBackTintTex");
        public static readonly int CardBackColor1Id = Shader.PropertyToID("_CardBackColor1");
        public static readonly int CardBackColor2Id = Shader.PropertyToID("_CardBackColor2");
        public static readonly int CardTrimTexId = Shader.PropertyToID("_CardTrimTex");
        public static readonly int CardTrimColor0Id = Shader.PropertyToID("_CardTrimColor0");
        public static readonly int CardTrimTintTexId = Shader.PropertyToID("_CardTrimTintTex");
        public static readonly int CardTrimColor1Id = Shader.PropertyToID("_CardTrimColor1");
        public static readonly int CardTrimColor2Id = Shader.PropertyToID("_CardTrimColor2");

        /// <summary>
        /// Fills the block only; the caller must apply it with SetPropertyBlock. Background and
        /// trim are handled the same way, independently. With a valid GUID, the cardback entry
        /// supplies the texture and color 0, and its TintFile or the default tint supplies the tint
        /// texture with colors 1 and 2. With an invalid GUID only the default base texture is
        /// written; if the entry lookup fails, nothing is written for that layer.
        /// </summary>
        public static void WriteCardbackPropertyBlock(DeckCardback cardback, MaterialPropertyBlock materialPropertyBlock,
        Texture defaultBackground, Texture defaultBackgroundTint,
        Texture defaultTrim, Texture defaultTrimTint)
        {
            if(cardback.CardbackBackground != GUID.Invalid)
            {
                var cardbackData = MTSingleton<WorldDatabase>.Instance.GetCardbacks().Get(cardback.CardbackBackground);
                if(XDebug.Verify(cardbackData != null))
                {
                    // Goes through the string LoadTexture, so a missing file shows black rather
                    // than leaving the slot unset.
                    Texture2D tex = LoadTexture(cardbackData.File);
                    materialPropertyBlock.SetTexture(CardBackTexId, tex);
                    materialPropertyBlock.SetColor(CardBackColor0Id, XColor.FromRgba(cardbackData.TintColor0));

                    Texture tints = defaultBackgroundTint;
                    if (!string.IsNullOrEmpty(cardbackData.TintFile))
                    {
                        tints = LoadTexture(cardbackData.TintFile);
                    }

                    // Tint colors are written only together with a tint texture; if both the
                    // entry's TintFile and the default tint are absent, colors 1 and 2 keep
                    // whatever the block already held.
                    if (tints != null)
                    {
                        materialPropertyBlock.SetTexture(CardBackTintTexId, tints);
                        materialPropertyBlock.SetColor(CardBackColor1Id, XColor.FromRgba(cardbackData.TintColor1));
                        materialPropertyBlock.SetColor(CardBackColor2Id, XColor.FromRgba(cardbackData.TintColor2));
                    }
                }
            }
            else
            {
                materialPropertyBlock.SetTexture(CardBackTexId, defaultBackground);
            }

            if(cardback.CardbackTrim != GUID.Invalid)
            {                
                var cardbackData = MTSingleton<WorldDatabase>.Instance.GetCardbacks().Get(cardback.CardbackTrim);
                if(XDebug.Verify(cardbackData != null))
                {
                    Texture2D tex = LoadTexture(cardbackData.File);
                    materialPropertyBlock.SetTexture(CardTrimTexId, tex);
                    materialPropertyBlock.SetColor(CardTrimColor0Id, XColor.FromRgba(cardbackData.TintColor0));

                    Texture tints = defaultTrimTint;
                    if (!string.IsNullOrEmpty(cardbackData.TintFile))
                    {
                        tints = LoadTexture(cardbackData.TintFile);
                    }

                    if (tints != null)
                    {
                        materialPropertyBlock.SetTexture(CardTrimTintTexId, tints);
                        materialPropertyBlock.SetColor(CardTrimColor1Id, XColor.FromRgba(cardbackData.TintColor1));
                        materialPropertyBlock.SetColor(CardTrimColor2Id, XColor.FromRgba(cardbackData.TintColor2));
                    }
                }
            }
            else
            {
                materialPropertyBlock.SetTexture(CardTrimTexId, defaultTrim);
            }
        }

        public static void SetupCardback(DeckCardback cardback, Renderer renderer)
        {
            // Defaults are the renderer's own material textures, so a cardback with invalid GUIDs
            // falls back to what the material shows without an override.
            var defaultCardbackTex = renderer.sharedMaterial.GetTexture(CardBackTexId);
            var defaultCardbackTintTex = renderer.sharedMaterial.GetTexture(CardBackTintTexId);
            var defaultTrimTex = renderer.sharedMaterial.GetTexture(CardTrimTexId);
            var defaultTrimTintTex = renderer.sharedMaterial.GetTexture(CardTrimTintTexId);

            MaterialPropertyBlock block = TempObject.MaterialPropertyBlock;
            // Reads the current block first so unrelated per-renderer properties survive the
            // write-back at the end.
            renderer.GetPropertyBlock(block);
            
            WriteCardbackPropertyBlock(cardback, block, defaultCardbackTex, defaultCardbackTintTex, defaultTrimTex, defaultTrimTintTex);            

            renderer.SetPropertyBlock(block);
        }

        /// <summary>
        /// Built on first access: a 2x2 ARGB32 texture without mipmaps, with all four pixels set to
        /// Color.clear. Apply uploads the pixels so the GPU copy matches.
        /// </summary>
        public static Texture2D clearTexture
        {
            get
            {
                if (_clearTexture == null)
                {
                    _clearTexture = new Texture2D(2,2, TextureFormat.ARGB32, false);
                    _clearTexture.SetPixel(0, 0, Color.clear);
                    _clearTexture.SetPixel(1, 0, Color.clear);
                    _clearTexture.SetPixel(0,1,Color.clear);
                    _clearTexture.SetPixel(1,1, Color.clear);
                    _clearTexture.Apply();
                }

                return _clearTexture;
            }
        }

        /// <summary>
        /// Same flow as SetupCardback, but an unset background falls back to black and an unset
        /// trim to the clear texture, instead of the material's own textures. Tint defaults still
        /// come from the material.
        /// </summary>
        public static void SetupCardbackRewardDisplay(DeckCardback cardback, Renderer renderer)
        {
            var defaultCardbackTex = Texture2D.blackTexture;
            var defaultCardbackTintTex = renderer.sharedMaterial.GetTexture(CardBackTintTexId);
            var defaultTrimTex = CardUtil.clearTexture;
            var defaultTrimTintTex = renderer.sharedMaterial.GetTexture(CardTrimTintTexId);

            MaterialPropertyBlock block = TempObject.MaterialPropertyBlock;
            renderer.GetPropertyBlock(block);

            WriteCardbackPropertyBlock(cardback, block, defaultCardbackTex, defaultCardbackTintTex, defaultTrimTex, defaultTrimTintTex);

            renderer.SetPropertyBlock(block);
        }

        /// <summary>
        /// Variant for one slot of a multi-material renderer: defaults and the property block both
        /// use materialIndex, which must be a valid index into sharedMaterials.
        /// </summary>
        public static void SetupCardback(DeckCardback cardback, Renderer renderer, int materialIndex)
        {
            var defaultCardbackTex = renderer.sharedMaterials[materialIndex].GetTexture(CardBackTexId);
            var defaultCardbackTintTex = renderer.sharedMaterials[materialIndex].GetTexture(CardBackTintTexId);
            var defaultTrimTex = renderer.sharedMaterials[materialIndex].GetTexture(CardTrimTexId);
            var defaultTrimTintTex = renderer.sharedMaterials[materialIndex].GetTexture(CardTrimTintTexId);

            MaterialPropertyBlock block = TempObject.MaterialPropertyBlock;
            renderer.GetPropertyBlock(block, materialIndex);

            WriteCardbackPropertyBlock(cardback, block, defaultCardbackTex, defaultCardbackTintTex, defaultTrimTex, defaultTrimTintTex);

            renderer.SetPropertyBlock(block, materialIndex);
        }

        /// <summary>
        /// Get the material to use for this art, based on the graypout status and prestige status.
        /// We expect the card to be facing the camera (as it always is) in this case.
        /// </summary>
        /// <param name="grayedOut">if true, use gray material (for selection screens etc., not the pile ui)</param>
        /// <param name="prestige">if true, use art+prestige materials for sparkles, else use art materials</param>
        public static Material GetMeshArtMaterial(bool grayedOut, bool prestige)
        {
            // Returns null until the GameDatabase singleton exists, so early callers get no
            // material rather than an error.
            if (!GlobalSingleton<GameDatabase>.IsInstantiated) return null;
            
            Material artMaterial = null;
            
            // Chooses one of four UiData materials from grayedOut × prestige. A missing material
            // fails its Verify and the result stays null.
            if (grayedOut)
            {
                if (prestige)
                {
                    if (XDebug.Verify(GameDatabase.Instance.uiData.ArtMaterialPrestigeGray != null))
                        artMaterial = GameDatabase.Instance.uiData.ArtMaterialPrestigeGray;
                }
                else
                {
                    if (XDebug.Verify(GameDatabase.Instance.uiData.ArtMaterialGray != null))
                        artMaterial = GameDatabase.Instance.uiData.ArtMaterialGray;
                }
            }
            // not graypout
            else
            {
                if (prestige)
                {
                    if (XDebug.Verify(GameDatabase.Instance.uiData.ArtMaterialPrestige != null))
                        artMaterial = GameDatabase.Instance.uiData.ArtMaterialPrestige;
                }
                else
                {
                    if (XDebug.Verify(GameDatabase.Instance.uiData.ArtMaterial != null))
                        artMaterial = GameDatabase.Instance.uiData.ArtMaterial;
                }
            }

            return artMaterial;
        }

        /// <summary>
        /// Setup the Mesh Art material (for the flip card view) to have the correct texture coordinates
        /// </summary>
        /// <param name="materialInstance">the material instance for the mesh art</param>
        /// <param name="framing">the framing to use for scales and offsets for this card art</param>
        /// <param name="arttex">the card art texture</param>
        /// <param name="inverseAspectRatio">the aspect ratio of the mesh (x/y dimensions)</param>
        public static void SetupMeshArt(Material materialInstance, GUID framing, Texture2D arttex, float inverseAspectRatio = 1f, string debugSource="")
        {
            // Delegates the UV offset and scale calculation for the art, framing and aspect ratio
            // to ArtDatabase, which writes them into the material passed in.
            ArtDatabase.Instance.SetMaterialTextureOffsetScale(materialInstance, arttex, framing, inverseAspectRatio);
        }
    }
}
