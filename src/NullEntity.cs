/*
 * Null object for IEntity: every member answers with an invalid, empty, negative or none value.
 * Code can therefore keep a target that is never a null reference.
 */
using UnityEngine;

namespace BrisaTec.Ccg
{
    /// <summary>
    /// The "no target" entity of the client, counterpart of NullSEntity.
    /// </summary>
    public class NullEntity : IEntity
    {
        public static readonly IEntity Instance = new NullEntity();

        /// <summary>
        /// The private constructor makes Instance the only object of this type, so it can be
        /// recognised by reference.
        /// </summary>
        NullEntity()
        {
        }

        public IID Iid { get { return IID.Invalid; } }
        public string Desc { get { return "NullEntity"; } }
        public int PlayerIdx { get { return -1; } }
        public bool HasCard { get { return false; } }
        public BaseCard Card { get { return null; } }
        public GUID CardGuid { get { return GUID.Invalid; } }
        public CardData CardData { get { return null; } }
        public int Lane { get { return -1; } }
        public ActionTarget.Type ActionTargetType { get { return ActionTarget.Type.None; } }
        public ActionTarget BuildActionTarget() { return ActionTarget.None; }
        public SAbilities Abilities { get { return default(SAbilities); } }
        public MonoBehaviour ToMonoBehaviour() { return null; }
        public Transform Transform { get { return null; } }

        public override string ToString()
        {
            return Desc;
        }
    }
}
