/*
 * Contract for a scene object that holds cards in two separate ways: logical membership and visual
 * placement, each added and removed on its own. It also handles selection, stepping the selection
 * by a direction, position lookup for cards and placeholders, and unzooming.
 */
using System;
using System.Collections.Immutable;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using BrisaTec;

namespace BrisaTec.Ccg
{
    /// <summary>
    /// Bits choosing which side of a container an operation touches; Both is 3, Visual and Logical
    /// together.
    /// </summary>
    [Flags]
    public enum ContainerFlags
    {
        Visual = 1 << 0,
        Logical = 1 << 1,
        Both = Visual | Logical,
    }

    public interface ICardContainer
    {
        Transform transform { get; }

        void AddLogical(BaseCard card);
        void RemoveLogical(BaseCard card);

        /// <summary>
        /// Only AddVisual takes an index, so visual order is set apart from logical membership.
        /// </summary>
        void AddVisual(BaseCard card, int index);
        void RemoveVisual(BaseCard card);

        /// <summary>
        /// Logical and visual indexes are separate lookups and may differ for one card.
        /// </summary>
        int LogicalIndex(BaseCard card);
        int VisualIndex(BaseCard card);

        void Select(BaseCard card, SelectionController selector);
        void Unselect(BaseCard card, SelectionController selector);

        /// <param name="dir">One of -1, 0, +1</param>
        bool SelectNext(int dir);

        /// <summary>
        /// Both overloads report a transform through out position, rotation and scale, one for a
        /// card and one for a Placeholder.
        /// </summary>
        void GetCardPosition(BaseCard card, out Vector3 pos, out Quaternion rot, out Vector3 sca);
        void GetCardPosition(Placeholder placeholder, out Vector3 pos, out Quaternion rot, out Vector3 sca);

        Transform PlaceholderParent { get; }

        void Unzoom(BaseCard card);
    }
}
