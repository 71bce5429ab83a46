/*
 * Enums and two small types for UI choices: compact mode codes, card wheel controls and types,
 * panels, deck editor filters, emotes and highlight styles. Several are [Flags] sets meant to be
 * combined, and Count or Last members close some lists.
 */
using System;

// Shared enums that are used for UI decisions. NOT to be used in logic.
// Enums shared between the UI and other code (like gameplay or persistence) should go in their own enums file.

namespace BrisaTec.Ccg
{
    public enum CompactGameMode
    {
        Nil = 0,
        CAi , // unranked vs AI
        CHu , // unranked human
        RAi , // ranked vs AI
        RHu , // ranked human
    }

    /// <summary>
    /// Bits naming card wheel controls; None is 0 and flags combine, so Ok | Cancel is 3 and
    /// HardClose alone is 32.
    /// </summary>
    [Flags]
    public enum CardWheelControlFlags
    {
        None = 0,
        Ok = 1 << 0,
        Cancel = 1 << 1,
        Custom0 = 1 << 2,
        Custom1 = 1 << 3,
        Custom2 = 1 << 4,
        HardClose = 1 << 5,
    }

    /// <summary>
    /// Add, Remove and Reset name how a card wheel's selection changed.
    /// </summary>
    public enum CardWheelSelectionChangedType
    {
        Add,
        Remove,
        Reset,
    }

    public enum CardWheelType
    {
        Undefined,
        GraveyardZoom,
        LibraryZoom,
        HandTargeting,
        GraveyardTargeting,
        LibraryTargeting,
        Divination,
        DrawCardAndShuffle,
        EndOfTurnDiscard,
    }

    public enum CardbackType
    {
        Background,
        Trim,
    }

    /// <summary>
    /// None is 0, so an unset toggle is neither Unmake nor Make.
    /// </summary>
    public enum CraftingToggleState
    {
        None = 0,
        Unmake,
        Make,
    }

    /// <summary>
    /// [Serializable] lets Unity serialize this struct when it is a field of a serialized object.
    /// </summary>
    [Serializable]
    public struct CreatureActionMenuTargetPositioningData
    {
        public float Radius;
        public float WedgeDegrees;
    }

    public enum EPanel
    {
        None = 0,
        TopBar,
        Credits,
        Login,
        LoginKnownUser,
        LoginOrContinueAsGuest,
        TermsOfServicePrivacyPolicy,
        Welcome,
        Main,
        PlayMenu,
        CollectionMenu,
        Story,
        Brawl,
        Puzzle,
        Gauntlet,
        Arena,
        Store,
        PortraitSelect,
        PlayerProfileMenu,
        PlayerProfileDetails,
        DeckSelect,
        Casual1v1,
        Casual2v2,
        Ranked,
        Trials,
        TourneySchedule,
        TourneyOrganizer,
        PlayerProfile,
        QuickLaunch,
        Announcements,
        RegisterPanel,
        RegisterInGamePanel,
        ResetPasswordPanel,
        AccountUnverifiedPanel,
        PlayerProgression,
        Community,
        PathsPowers,
        ChangeEmail,
        CancelModalPanel,
        LinkRegisterRhinoAccountPanel,
        LoginNotification,
        ClosedBetaAccessRequiredPanel,
        LoginLocalePanel,
        /// <summary>
        /// Last is 43, one past LoginLocalePanel, so an array of Last entries has a slot for every
        /// panel from None up.
        /// </summary>
        Last,
    }

    /// <summary>
    /// Deck editor filter bits, one per option, with group masks at the end for setting or testing
    /// a whole group at once.
    /// </summary>
    [Flags]
    public enum EditorFilterFlags
    {
        ShowUnowned = 1 << 0,
        ShowMana0 = 1 << 1,
        ShowMana1 = 1 << 2,
        ShowMana2 = 1 << 3,
        ShowMana3 = 1 << 4,
        ShowMana4 = 1 << 5,
        ShowMana5 = 1 << 6,
        ShowCreatures = 1 << 7,
        ShowSpells = 1 << 8,
        ShowLaneEnchantments = 1 << 9,
        ShowArtifacts = 1 << 10,
        ShowCommons = 1 << 11,
        ShowUncommons = 1 << 12,
        ShowRares = 1 << 13,
        ShowMythics = 1 << 14,
        ShowCost1 = 1 << 15,
        ShowCost2 = 1 << 16,
        ShowCost3 = 1 << 17,
        ShowCost4 = 1 << 18,
        ShowCost5 = 1 << 19,
        ShowCost6Plus = 1 << 20,
        ShowCraftingUnmake = 1 << 21,
        ShowCraftingMake = 1 << 22,
        /// <summary>
        /// HideZero is the only hide flag among show flags, and setting All sets it too.
        /// </summary>
        HideZero = 1 << 23,
        ShowPathsAndPowers = 1 << 24,
        ShowWild = 1 << 25,
        ShowRegular = 1 << 26,
        ShowPrestige = 1 << 27,
        /// <summary>
        /// All is ~0, every bit set, including bits 28 to 31 that no filter uses, so it passes any
        /// test.
        /// </summary>
        All = ~0,
        /// <summary>
        /// AllMana covers bits 1 to 6, mana 0 through 5.
        /// </summary>
        AllMana = ShowMana0 | ShowMana1 | ShowMana2 | ShowMana3 | ShowMana4 | ShowMana5,
        AllTypes = ShowCreatures | ShowSpells | ShowLaneEnchantments | ShowArtifacts,
        AllRarities = ShowCommons | ShowUncommons | ShowRares | ShowMythics,
        /// <summary>
        /// AllCosts covers bits 15 to 20, so costs of 6 and above share the one ShowCost6Plus bit.
        /// </summary>
        AllCosts = ShowCost1 | ShowCost2 | ShowCost3 | ShowCost4 | ShowCost5 | ShowCost6Plus,
    }

    public enum EmoteClass
    {
        Greeting,
        Win,
        Lose,
        Praise,
        Diss,
        Thanks,
        Oops,
        Threaten,
        Boast,
        GoodGame,
        PlayAgain,
        Thinking,
        /// <summary>
        /// Count is 12, the number of emote classes, and is not an emote itself.
        /// </summary>
        Count,
    }

    /// <summary>
    /// Highlight bits combine, so Selected | Targetable is 8 + 16 = 24.
    /// </summary>
    [Flags]
    public enum HighlightStyleFlags
    {
        None = 0,
        Actionable = 1 << 0,
        Burning = 1 << 1,
        Casting = 1 << 2,
        Selected = 1 << 3,
        Targetable = 1 << 4,
        Targeted = 1 << 5,
    }
}
