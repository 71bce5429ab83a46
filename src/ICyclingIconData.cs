/*
 * Data behind an icon that cycles with others: sprite, text, a ulong sort order and an animation
 * name base, with property change notification.
 */
using System.Collections.Immutable;
using BrisaTec;
using UnityEngine;

namespace BrisaTec.Ccg
{
    public interface ICyclingIconData : INotifyPropertyChanged
    {
        Sprite Sprite { get; }
        string Text { get; }
        ulong SortOrder { get; }
        string AnimationNameBase { get; }
    }

    /// <summary>
    /// Order values for creature icons, from 0 for StandardAction to 2 for Energy; internal, so
    /// only this assembly sees them.
    /// </summary>
    internal enum CreatureCyclingIconSortOrder
    {
        StandardAction,
        MoveAction,
        Energy
    }
}
