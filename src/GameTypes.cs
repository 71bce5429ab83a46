/*
 * Shared enums for graphics settings, checksum options, window focus, enchantment kinds and game
 * script events. ChecksumFlags is the only bit-flag set; the rest are plain values.
 */
using System;
using System.Collections.Immutable;
using UnityEngine;
using BrisaTec;

namespace BrisaTec.Ccg
{
    public enum AnisoLevelT
    {
        Disabled,
        PerTexture,
        ForceOn,
    };
    public enum AntiAliasLevelT
    {
        Disabled,
        MSAAx2,
        MSAAx4,

    };
    [Flags]
    public enum ChecksumFlags
    {
        None = 0,
        /// <summary>
        /// Default equals None, so the default checksum sets no options.
        /// </summary>
        Default = None,
        IgnoreIid = 1 << 0,
        /// <summary>
        /// Flags combine, so IgnoreIid | ForceRecalculate is 3.
        /// </summary>
        ForceRecalculate = 1 << 1,
    };


    public enum ApplicationFocusState
    {
        Focused,
        Unfocused,
        Minimized,
    };
    public enum ArtTextureQuality
    {
        Low, // Half-size
        Default, // Original size (2048x1365 for vertical cards, 2048x2731 for horizontal cards)
        /// <summary>
        /// _Count is 2, the number of quality levels, and is not a quality itself.
        /// </summary>
        _Count
    };
    public enum DpiLevelT
    {
        Disabled, // 96 DPI
        Standard, // 117 DPI
        High, // 175 DPI
    };

    public enum EnchantmentType
    {
        None,
        Synthesis,
        Filler,
        Wrap,
    }

    /// <summary>
    /// Events a game script can react to, covering match flow, card play, combat and damage,
    /// health, death, dragging, and collection or mission progress.
    /// </summary>
    public enum GameScriptEvent
    {
        None = 0,
        /// <summary>
        /// Default is an alias for None, so both are 0, BeginGame is 1 and EndGame is 2.
        /// </summary>
        Default = None,
        BeginGame,
        EndGame,
        WinMatch,
        BeginPlayPhase,
        EndPlayPhase,
        Draw,
        Burn,
        PlayCard,
        Summon,
        PreCombatAttack,
        /// <summary>
        /// DealDamage is a general event beside the combat and non-combat, player and creature
        /// variants that follow.
        /// </summary>
        DealDamage,
        DealCombatDamageToPlayer,
        DealCombatDamageToCreature,
        DealNonCombatDamageToPlayer,
        DealNonCombatDamageToCreature,
        TakeDamage,
        TakeCombatDamage,
        HealthGained,
        HealthLost,
        Death,
        CastSpell,
        CombatKill,
        NonCombatKill,
        SurviveCombat,
        ActivateAbility,
        LifeTap,
        Divination,
        RemoveCardFromGraveyard,
        Discard,
        InitCard,
        SelectionChanged,
        BeginDrag,
        EndDrag,
        UniqueCards,
        CompleteDailyMission,
        WinLastGauntlet,
        BuyPack,
        OpenPack,
        EditDeck,
        CompleteMission,
    }
}
