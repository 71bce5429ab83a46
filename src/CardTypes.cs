using BrisaTec;

namespace BrisaTec.Ccg
{
    public enum CardLocation
    {
        None,
        Hand,
        Graveyard,
        Library,
    }

    public enum CardType
    {
        Creature = 0,
        Spell,
        LaneEnchantment,
        Artifact,
        Item,
        Brand,
        Path,
        Power,
        Player,
        Wild,
        Event,
        /// <summary>
        /// Any and Last follow every real type: Any stands for no particular type and Last ends
        /// the list; neither is a card's type.
        /// </summary>
        Any,
        Last,
        /// <summary>
        /// NumCardTypes is 5, the same value as Brand: it counts only Creature through Item, and a
        /// switch cannot label both 5 and Brand.
        /// </summary>
        NumCardTypes = 5,
        /// <summary>
        /// -1 keeps Invalid outside every real type.
        /// </summary>
        Invalid = -1,
    }

    public enum CardRarity
    {
        Common,
        Uncommon,
        Rare,
        Epic,
        /// <summary>
        /// Count (4) is the number of rarities, for sizing arrays; it is not a real rarity. Last is
        /// Count.
        /// </summary>
        Count,
        Last = Count
    }

    public enum CardSet
    {
        Core,
        Test
    }

    public enum CardState
    {
        None,
        Drawing,
        Adjusting,
        SnapToHand,
        IdleInHand,
        Dragging,
        Targeting,
        Zooming,
        Zoomed,
        Unzooming,
        AltZoomed,
        Burning,
        Casting,
        InPlay,
        PendingCast,
        Animating,
        IdleInGraveyard,
        IdleInLibrary,
        CardWheel,
        PendingTarget,
        PendingDestruction,
        DisplayOnly,
    }

    public enum CardTargetingStyle
    {
        None,
        TargetingController,
        CardInHand,
        CardInGraveyard,
    }

    public enum BurnState
    {
        Available,
        Burned,
        Unburnable,
    }

    public enum CardBurnStyle
    {
        ShuffleIntoLibrary,
        AddToLibraryBottom,
    }
}
