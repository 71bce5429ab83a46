/*
 * Common view of a game object that can be acted on: identity, owning player index, card link and
 * lane, a way to build an action target, its abilities, and its Unity behaviour and transform.
 */
using UnityEngine;
using System;
using System.Collections.Immutable;
using BrisaTec;

namespace BrisaTec.Ccg
{
    public interface IEntity
    {
        IID Iid { get; }
        string Desc { get; }
        int PlayerIdx { get; }
        bool HasCard { get; }
        BaseCard Card { get; }
        GUID CardGuid { get; }
        CardData CardData { get; }
        int Lane { get; }

        /// <summary>
        /// ActionTargetType gives the kind of the target that BuildActionTarget produces.
        /// </summary>
        ActionTarget.Type ActionTargetType { get; }
        ActionTarget BuildActionTarget();

        SAbilities Abilities { get; }

        MonoBehaviour ToMonoBehaviour();

        Transform Transform { get; }
    }
}
