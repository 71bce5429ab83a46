/*
 * Enums for card effects and game events: how a discard picks its card, which stat a dynamic value
 * reads, what an event targets, and the kinds of hand card events.
 */
using System;

namespace BrisaTec.Ccg
{
    /// <summary>
    /// Values are written out, so each method keeps its number, 0 to 3, if members are reordered.
    /// </summary>
    public enum DiscardEffectMethod
    {
        Discard = 0,
        Random = 1,
        DiscarderChooses = 2,
        DiscardeeChooses = 3,
    }
    public enum DynamicValueType
    {
        None = 0,
        Attack,
        Health,
    }
    public enum GameEventTargetType
    {
        Creature = 0,
        LaneEnchantment,
        Player,
        Card
    }
    public enum GameEventType
    {
        HandCardSelect = 0,
        HandCardMove
    }
}
