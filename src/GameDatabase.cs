/*
 * Holds the serialized prefab references, UI look and timing values, and game rule numbers, and
 * reads them through static accessors on the singleton instance. The static Prefabs and UiData
 * properties go through Instance on every call, so they only work once the GameDatabase object
 * exists. The per-rarity deck cap is a static table that needs no instance. Backup writes a loaded
 * database as a JSON file under the persistent data folder. The two icon lookups search the
 * inspector-filled icon arrays first, then fall back to fixed currency sprites, wild card icons or
 * a placeholder.
 */
using System;
using System.Collections.Generic;
using BrisaTec.Util;
using UnityEngine;
using UnityEngine.UI;

namespace BrisaTec.Ccg
{
    /// <summary>
    /// Holds the prefabs the code instantiates (prefabs) and the colours, sprites, materials and
    /// timings of the UI (uiData). Both are set on the GameDatabase prefab; a field left empty
    /// stays null.
    /// </summary>
    public class GameDatabase : GlobalSingleton<GameDatabase>
    {
        /// <summary>Prefabs instantiated by the menus and the combat scene.</summary>
        [Serializable]
        public class PrefabData
        {
            [Header("Cards")]
            public Card card;
            public Card CardEx;
            public GameObject placeholder;
            public EditorCard EditorCard;
            public EditorCard EditorCardEx;
            public EditorPathCard EditorPathCard;
            public EditorPathCardGraphic EditorPathCardGraphic;
            public CardSlug CardSlug;
            public PathCardSlug PathSlugV;
            public PathCardSlug PowerSlugV;
            public PlayerModifier PlayerModifier;
            public CardTooltipCollection CardTooltipCollection;
            public Dangly Dangly;
            public RectTransform[] CardHistogramColorSegments;
            public Material BurntCardMaterial;
            public Material BurntCardExMaterial;

            [Header("Combat")]
            public Creature Creature;
            public TargetingArrowBase TargetingArrow;
            public MeshRenderer CombatPreviewSymbol;
            public TypogenicText CombatPreviewText;
            public RawImage Sticker;
            public DeclineActionPanel DeclineActionPanel;

            [Header("Fx")]
            public FxRoot ArtifactDamageFx;
            public FxRoot ArtifactRepairFx;
            public FxRoot ArtifactDestroyFx;
            public FxRoot CardBanishFxDefault;
            public FxRoot CreatureLifeStealFxDefault;
            public FxRoot CreatureMoveLeftFxDefault;
            public FxRoot CreatureMoveRightFxDefault;
            public FxRoot CreatureMoveSwapOverLeftFxDefault;
            public FxRoot CreatureMoveSwapOverRightFxDefault;
            public FxRoot CreatureMoveSwapUnderLeftFxDefault;
            public FxRoot CreatureMoveSwapUnderRightFxDefault;
            public FxRoot CreatureMoveTeleportFxDefault;
            public FxRoot DeathByDeadlyFx;
            public FxRoot ThickSkinnedFx;
            public GameObject WardedBlockFx;
            public FxRoot ManaUpFx;
            public FxRoot ManaDownFx;
            public FxRoot MakeFx;
            public FxRoot MakeWildFx;
            public FxRoot MakePrestigeFx;
            public FxRoot UnmakeFx;
            public FxRoot DailyMissionReward;
            public FxRoot AchievementClaimFx;
            public RewardGold RewardGoldFx;
            public RewardEssence RewardEssenceFx;

            [Header("Panels")]
            public OptionsPanel OptionsPanel;
            public StorePanel StorePanel;
            public StoreTile StoreTile;
            public RewardsController RewardsController;
            public CardPack CardPack;
            public DailyMission DailyMission;
            public DailyMission FactionMission;
            public DailyMissionRerollConfirmation DailyMissionRerollConfirmation;
            public RegisterInGamePanel RegisterInGamePanel;
            public CancelModalPanel CancelModalPanel;
            public ResetPasswordPanel ResetPasswordPanel;
            public LinkRegisterRhinoAccount LinkRegisterRhinoAccount;
            public ClosedBetaAccessRequiredPanel ClosedBetaAccessRequiredPanel;
            public CoinLimitWarning CoinLimitWarning;
            public TextInputDialog TextInputDialog;
            public PerformanceTracker PerformanceTracker;
        }

        /// <summary>The sprite of a wild card item of one set, rarity and burn colour.</summary>
        [Serializable]
        public class WildCardIcon
        {
            public CardSet Set;
            public CardRarity Rarity;
            /// <summary>
            /// Defaults to Clear, and GetWildCardIcon treats a Clear entry as the fallback for its
            /// set and rarity, so each set and rarity pair should have one Clear entry.
            /// </summary>
            public ManaType Burn = ManaType.Clear;
            public Sprite Icon;
        }

        /// <summary>The sprite shown for an item (currency, booster ...) given by its guid.</summary>
        [Serializable]
        public class ItemIcon
        {
            /// <summary>
            /// Compared against GUID.value in GetSpriteFromItemGuid, and checked before the
            /// built-in currency sprites, so an entry here with a non-null Icon replaces the gold,
            /// premium or essence sprite for the same guid.
            /// </summary>
            public ulong ItemGuid;
            public Sprite Icon;
        }

        /// <summary>Colours, sprites, materials and timings of the UI.</summary>
        [Serializable]
        public class UIData
        {
            [Header("Card faces")]
            public Vector3 CardSize = new Vector3(2.5f, 3.5f, 0.01f);
            public float CardArtInverseAspectRatio = 0.75f;
            public float CardFullArtInverseAspectRatio = 1.4f;
            public float ArtifactArtInverseAspectRatio = 0.75f;
            public float SlugArtInverseAspectRatio = 0.2f;
            public float PathSlugArtInverseAspectRatio = 0.2f;
            public float PathCardAspectRatio = 0.714f;
            public float DeckArtAspectRatio = 1.5f;
            public float CardFontSize = 0.2f;
            public float CardFontSizeMin = 0.12f;
            /// <summary>The UI fonts whose fallback tables receive the current locale's font.</summary>
            public TMPro.TMP_FontAsset[] FontsWithLocalizedFallback;
            public float CardTextAreaHeight = 1f;
            public float CardTextBoxDelay = 0.2f;
            public float ManaSymbolOffset = 0.2f;
            public Material CardTextMaterialDefault;
            public Material CardTextMaterialInverse;
            public Material CardFlavorTextMaterial;
            public Material CardFlavorTextMaterialGray;
            public Material ArtMaterial;
            public Material ArtMaterialGray;
            public Material ArtMaterialPrestige;
            public Material ArtMaterialPrestigeGray;
            public Material[] CardBlankMaterials;
            public Material[] CardFullArtBlankMaterials;
            public Material WildCardBlankMaterial;
            public Material[] FactionTooltipMaterial;
            public Color[] CardFullArtBurnedTint;
            public Color DefaultCardNameColor = Color.white;
            public Color CardNameColor = Color.white;
            public Color CardNameColorPhantom = Color.gray;
            public Color CardNameColorPhantomBurnt = Color.gray;
            public Color BurntCardNameColor = Color.gray;
            public Sprite[] CardEmblems;
            public Sprite[] PrestigeCardEmblems;
            public Sprite[] CardStripes;
            public Sprite[] CardStripesBurnt;
            public Sprite CardStripeUnburnable;
            public Sprite[] BurnCircleBurnable;
            public Sprite BurnCircleBurnt;
            public Sprite BurnCircleUnburnable;
            public Color[] BurnCircleColor;
            public BurnedFace[] burnedGems;
            public Sprite[] manaSymbols;
            public Sprite[] gemGlows;
            public Sprite BlankManaGem;
            public Color[] ManaGlowColors;
            public ManaType[] ManaDisplayOrder;
            public Sprite[] raritySymbols;
            public Sprite[] rarityCountFullPip;
            public Sprite[] rarityCountEmptyPip;
            public Sprite[] rarityCountPlates;
            public Sprite[] rarityCountPlatesSmall;
            public Sprite cardCountPhantomInDeckPip;
            /// <summary>
            /// GetWildCardIcon scans this array in order. An exact burn match returns at once,
            /// while a later Clear entry for the same set and rarity replaces an earlier one as the
            /// fallback.
            /// </summary>
            public WildCardIcon[] WildCardIcons;
            /// <summary>
            /// Scanned in order by GetSpriteFromItemGuid, and the first entry with a matching guid
            /// and a non-null Icon wins. Entries with a null Icon are passed over rather than
            /// ending the search.
            /// </summary>
            public ItemIcon[] ItemIcons;

            [Header("Slugs")]
            public Sprite CardSlugBackground;
            public Sprite CardSlugPrestigeBackground;
            public Sprite CardSlugBorder;
            public Sprite CardSlugPrestigeBorder;
            public Sprite[] SlugRarityBar;
            public Texture SlugArtMaskSingle;
            public Texture SlugArtMaskNumber;
            public Color SlugNameColor = Color.white;
            public Color SlugNameColorPhantom = Color.gray;
            public Color SlugBorderColor = Color.white;
            public Color SlugBorderColorPhantom = Color.gray;

            [Header("Tooltips")]
            public float TooltipDelay = 0.5f;
            public float SecondaryTooltipDelay = 0.75f;
            public float CardTooltipDelay = 0.5f;
            public Vector3 TooltipOffset = new Vector3(0f, 0.5f, 0f);
            public Vector3 TooltipCardCorner = new Vector3(1.25f, 1.75f, 0f);
            public Vector3 TooltipPathCardCorner = new Vector3(1.25f, 1.75f, 0f);
            public float CardTooltipScalingFullZoom = 1.5f;
            public float CardTooltipMinScaling = 0.5f;
            public float CardTooltipSpacing = 0.1f;
            public float CardTooltipSpacingFullZoom = 0.15f;
            public Sprite CreatureEnergyIcon;
            public UITooltip RewardCoinTooltipPrefab;
            public UITooltip RewardEssenceTooltipPrefab;
            public UITooltip RewardPackTooltipPrefab;
            public UITooltip RewardRelicTooltipPrefab;
            public UITooltip RewardPortraitTooltipPrefab;
            public UITooltip RewardCardbackTooltipPrefab;
            public UITooltip RewardEmoteTooltipPrefab;
            public UITooltip RewardWildTooltipPrefab;

            [Header("Menus")]
            public Color UiCostHighlightColor = new Color(1f, 0.85f, 0.3f, 1f);
            public Color UiCostLowlightColor = new Color(0.6f, 0.6f, 0.6f, 1f);
            public Color[] RankTextColor;
            public Sprite GoldCurrencyIcon;
            public Sprite MythrilCurrencyIcon;
            public Sprite EssenceCurrencyIcon;
            public Sprite PlaceholderCurrencyIcon;
            public Sprite RewardsCoin;
            public Sprite SocialNotifyChallenge;
            public Texture[] FactionMissionBackground;
            public Texture[] FactionMissionBackgroundHL;
            public Texture[] FactionMissionActive;
            public Color[] FactionMissionBorderColor;
            public Color[] FactionMissionProgressColor;
            public Color[] FactionMissionTextColor;
            public Color PortraitNameColorDefault = Color.white;
            public Color PortraitNameColorChampion = Color.yellow;
            public Color PortraitNameColorDeveloper = Color.cyan;
            public Color PortraitNameColorQMode = Color.magenta;
            public float LoadingTipDisplaySeconds = 6f;
            public float SceneFadeOutTime = 0.5f;
            public float DarkAlphaLvl1 = 0.5f;

            [Header("Deck editor and collection")]
            public float EditorZoomSpeed = 0.25f;
            public float EditorUnzoomSpeed = 0.2f;
            public float EditorDanglyScaler = 1f;
            public float DeckEditorAddRemoveCardAnim0 = 0.15f;
            public float DeckEditorAddRemoveCardAnim1 = 0.25f;
            public float DeckEditorAddRemoveCardPopupZ = -1f;
            public float CoastingVelocityThreshold = 50f;
            public float DragScrollViewAngle = 45f;
            public Color SelectedHighlightColor = Color.yellow;
            public Color CastingHighlightColor = Color.green;
            public float GalleryZoomSec = 0.3f;
            public float GalleryBorderPoints = 8f;

            [Header("Controller input")]
            public float LRTriggerSensitivity = 0.5f;
            public float DPadSensitivityX = 0.25f;
            public float DPadSensitivityY = 0.25f;
            public float LeftStickDeadZone = 0.2f;
            public float LeftStickSensitivityX = 0.25f;
            public float LeftStickSensitivityY = 0.25f;
            public float DeckEditorLeftStickDeadZoneY = 0.5f;
            public float DoubleClickTimeSensitivity = 0.3f;
            public float DoubleTapTimeSensitivity = 0.3f;

            [Header("Combat")]
            public AttackAnimationSpec CombatAnimationBase;
            public AttackAnimationSpec CombatAnimationBase2v2;
            public List<AttackAnimationSpec> CombatAttackSpecs;
            public List<AttackAnimationSpec> CombatAttackSpecs2v2;
            public Material CombatPreviewBounce;
            public Material Death;
            public Material Banish;
            public Material Transform;
            public Material FloatingHealthTextMaterialDefault;
            public Material FloatingHealthTextMaterialUp;
            public Material FloatingHealthTextMaterialDown;
            public Color StandardActionTargetingArrowColor = Color.white;
            public Color MarqueeHintColor = Color.white;
            /// <summary>
            /// Unity's serializer does not handle TimeSpan, so this value is not stored on the
            /// prefab and keeps its 60-second initializer unless code changes it.
            /// </summary>
            public TimeSpan IdleEmoteTimeout = TimeSpan.FromSeconds(60);
            public float ZoomTime = 0.2f;
            public float UnzoomTime = 0.2f;
            public float DrawZoomStart = 0.4f;
            public float HandAdjustTime = 0.25f;
            public float PlayCardAnimateTime = 0.3f;
            public float ShowCastArtifactTime = 1f;
            public float ShowPlayedCardTime = 1f;
            public float CardBanishTime = 0.5f;
            public float BoardToHandTime = 0.4f;
            public float BoardToLibraryTime = 0.4f;
            public float WheelToLibraryTime = 0.4f;
            public float GraveyardAddTimeSec = 0.4f;
            public float LibraryShuffleAnimLength = 0.5f;
            public float LibraryTextFadeLow = 0.5f;
            public float LibraryTextFadeRequested = 0.2f;
            public float LibraryTextHoverDelay = 0.5f;
            public int LibraryWarningThresholdLow = 3;
            public int LibraryWarningThresholdHigh = 10;
            public float TimeBetweenDrawsInitial = 0.2f;
            public float ArtifactActivateWindUpTime = 0.3f;
            public float ArtifactActivateWindDownTime = 0.3f;
            public float CreatureSummonToDisplayTargetTime = 0.3f;
            public float CreatureSummonDisplayPauseTime = 0.5f;
            public float CreatureSummonLocalToDisplayTargetTime = 0.2f;
            public float CreatureSummonLocalDisplayPauseTime = 0.1f;
            public float CreatureSummonToBattleMat = 0.3f;
            public float CreatureSummonDelay = 0.1f;
            public float CreatureSummonRelease = 0.2f;
            public float CreatureMoveSeconds = 0.4f;
            public float CreatureSettleAfterMoveSeconds = 0.1f;
            public float CreatureHealthModifySec = 0.3f;
            public float CreatureDeathRemovalDelaySec = 0.5f;
            public float CreatureBrainWashingTime = 0.8f;
            public float LaneEnchFadePeriod = 0.5f;
            public float ConcedeHealthDelay = 1f;
            public float BoardTurnTimerStart = 20f;
        }

        /// <summary>Rule numbers the game scene reads from the database.</summary>
        [Serializable]
        public class GameData
        {
            /// <summary>Cap on a player's coloured mana gems (same as SPlayer.MaxManaGems).</summary>
            public int MaxManaGems = 12;
        }

        /// <summary>Per-rarity cap on copies of one card (all its variants) in a deck.</summary>
        private static readonly uint[] maxCountInDeckByRarity = { 3u, 3u, 2u, 1u };

        /// <summary>
        /// The three data blocks are created by their initializers, so a fresh component has
        /// non-null blocks before Unity deserializes the prefab values into them.
        /// </summary>
        public PrefabData prefabs = new PrefabData();
        public UIData uiData = new UIData();
        public GameData gameData = new GameData();

        /// <summary>
        /// Resolves Instance on every access, so callers must not use it before the singleton is
        /// available. The returned object is the live block, and changes made through it affect
        /// every reader.
        /// </summary>
        public static PrefabData Prefabs
        {
            get { return Instance.prefabs; }
        }

        public static UIData UiData
        {
            get { return Instance.uiData; }
        }

        /// <summary>
        /// A shortcut for UiData.CardTextBoxDelay that returns the same value.
        /// </summary>
        public static float UiDataCardTextBoxDelay
        {
            get { return Instance.uiData.CardTextBoxDelay; }
        }

        /// <summary>
        /// Uses the rarity's enum value as an index into maxCountInDeckByRarity. For example, a
        /// rarity whose value is 2 gives 2 copies and value 3 gives 1. A value outside 0..3 goes
        /// through XDebug.Verify and returns 0, so no copies are allowed rather than an exception
        /// being thrown.
        /// </summary>
        public static uint GetMaxCountInDeckByRarity(CardRarity rarity)
        {
            int index = (int)rarity;
            if (!XDebug.Verify(index >= 0 && index < maxCountInDeckByRarity.Length))
            {
                return 0;
            }
            return maxCountInDeckByRarity[index];
        }

        /// <summary>
        /// Keeps a copy of a loaded database as JSON under the persistent data folder, one file per
        /// checksum, so the data a session ran with can be looked at later.
        /// </summary>
        public static void Backup<T>(T data, string filename, uint checksum)
        {
            // A null payload or an empty name writes nothing and logs nothing.
            if (data == null || string.IsNullOrEmpty(filename))
            {
                return;
            }
            string directory = FileSystem.PathCombine(FileSystem.PersistentDataPath, "DatabaseBackup");
            // The checksum is written as eight lowercase hex digits. For example, filename "cards"
            // with checksum 0x1A2B gives "cards.00001a2b.json" inside the DatabaseBackup folder.
            string path = FileSystem.PathCombine(directory, string.Format("{0}.{1:x8}.json", filename, checksum));
            // A file for this name and checksum is never rewritten. Loading the same data again
            // costs only this existence check, and a changed checksum produces a new file next to
            // the old ones.
            if (FileSystem.FileExists(path))
            {
                return;
            }
            // Serialization and file errors are caught and logged as warnings, so a failed backup
            // never interrupts the load that called it.
            try
            {
                string json = Json.Write<T>(data);
                // WriteAllTextRobust reports failure by returning false rather than throwing,
                // which is why this case gets its own warning that names the full path.
                if (!FileSystem.WriteAllTextRobust(path, json))
                {
                    XDebug.LogWarning("GameDatabase.Backup: could not write {0}", path);
                }
            }
            catch (Exception e)
            {
                XDebug.LogWarning("GameDatabase.Backup: {0} not written: {1}", filename, e.Message);
            }
        }

        /// <summary>The icon of the wild card item of a set and rarity; a burn colour without its own icon uses the Clear one.</summary>
        public Sprite GetWildCardIcon(CardSet set, CardRarity rarity, ManaType burn)
        {
            // With no icon array on the prefab, every query returns null, and so does
            // GetSpriteFromItemGuid's wild card branch.
            if (uiData.WildCardIcons == null)
            {
                return null;
            }
            // Remembers the Clear icon of the requested set and rarity in case no entry matches
            // the exact burn colour.
            Sprite fallback = null;
            foreach (WildCardIcon entry in uiData.WildCardIcons)
            {
                // Null slots and entries of another set or rarity are skipped, so the array can
                // hold all sets and rarities in any order.
                if (entry == null || entry.Set != set || entry.Rarity != rarity)
                {
                    continue;
                }
                // An exact burn match ends the search even if a Clear entry was already seen. When
                // burn is Clear, this returns the first Clear entry.
                if (entry.Burn == burn)
                {
                    return entry.Icon;
                }
                // If entries exist for set S and rarity R with burns Clear and Red, then asking
                // for Red returns the Red icon, and asking for Blue returns the Clear icon.
                // Without a Clear entry, Blue returns null.
                if (entry.Burn == ManaType.Clear)
                {
                    fallback = entry.Icon;
                }
            }
            // Null when neither the exact burn nor a Clear entry was found for this set and
            // rarity.
            return fallback;
        }

        /// <summary>The icon of an item: currencies and boosters from their icons, wild cards from their set and rarity.</summary>
        public Sprite GetSpriteFromItemGuid(GUID itemGuid)
        {
            // The inspector table is checked first, so it can give an icon to any guid, including
            // ones the checks below would otherwise map.
            if (uiData.ItemIcons != null)
            {
                foreach (ItemIcon entry in uiData.ItemIcons)
                {
                    if (entry != null && entry.ItemGuid == itemGuid.value && entry.Icon != null)
                    {
                        return entry.Icon;
                    }
                }
            }
            // These compare whole GUIDs against the fixed Item values. A guid that matches none of
            // them, and is not in the wild card range, ends at the placeholder.
            if (itemGuid == Item.Gold)
            {
                return uiData.GoldCurrencyIcon;
            }
            if (itemGuid == Item.Premium)
            {
                return uiData.MythrilCurrencyIcon;
            }
            if (itemGuid == Item.Essence)
            {
                return uiData.EssenceCurrencyIcon;
            }
            // The range is half-open. CardSetRarityBase.value + 5 is inside it, while
            // CardSetRarityBase.value + 1000 is not and goes to the placeholder.
            if (itemGuid.value >= Item.CardSetRarityBase.value && itemGuid.value < Item.CardSetRarityBase.value + 1000ul)
            {
                CardSet set;
                CardRarity rarity;
                bool prestige;
                // Turns the guid into its card set and rarity. A guid in the range that fails to
                // decode falls through to the placeholder.
                if (LootTableDatabase.BoosterItemGuidToCardSetRarity(itemGuid, out set, out rarity, out prestige))
                {
                    // Asks for the Clear burn, so the result is the Clear entry of that set and
                    // rarity. If no such entry exists, this returns null instead of the
                    // placeholder.
                    return GetWildCardIcon(set, rarity, ManaType.Clear);
                }
            }
            // Any guid not resolved above gets the placeholder sprite. That sprite is itself null
            // if the prefab leaves the field empty.
            return uiData.PlaceholderCurrencyIcon;
        }
    }
}
