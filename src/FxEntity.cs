using UnityEngine;

namespace BrisaTec.Ccg
{
    /// <summary>
    /// One end of an fx: a game entity, a plain scene object, a transform on a player's side, or a
    /// fixed pose. The pose is read live from whichever object is set.
    /// </summary>
    public class FxEntity
    {
        public Entity Entity;
        public GameObject GameObject;
        public Transform Transform;
        public int PlayerIdx;
        public Vector3 Position;
        public Vector3 Rotation;
        public Vector3 Scale = Vector3.one;

        public FxEntity()
        {
        }

        public FxEntity(Entity entity)
        {
            Entity = entity;
            if (entity != null && entity.IEntity != null) {
                PlayerIdx = entity.IEntity.PlayerIdx;
            }
        }

        public FxEntity(GameObject gameObject)
        {
            GameObject = gameObject;
        }

        public FxEntity(int playerIdx, Transform transform)
        {
            PlayerIdx = playerIdx;
            Transform = transform;
        }

        public FxEntity(int playerIdx, Vector3 position, Vector3 rotation, Vector3 scale)
        {
            PlayerIdx = playerIdx;
            Position = position;
            Rotation = rotation;
            Scale = scale;
        }

        public static implicit operator FxEntity(Entity entity)
        {
            return new FxEntity(entity);
        }

        public static implicit operator FxEntity(GameObject gameObject)
        {
            return new FxEntity(gameObject);
        }

        /// <summary>
        /// The live transform standing for this end, or null when it is a fixed pose or its
        /// object is gone.
        /// </summary>
        public Transform GetTransform()
        {
            if (Entity != null) {
                return Entity.transform;
            }
            if (GameObject != null) {
                return GameObject.transform;
            }
            if (Transform != null) {
                return Transform;
            }
            return null;
        }

        public bool IsSet
        {
            get { return Entity != null || GameObject != null || Transform != null || Position != Vector3.zero; }
        }

        public Vector3 GetPosition()
        {
            var t = GetTransform();
            return t != null ? t.position : Position;
        }

        public Quaternion GetRotation()
        {
            var t = GetTransform();
            return t != null ? t.rotation : Quaternion.Euler(Rotation);
        }

        public Vector3 GetScale()
        {
            var t = GetTransform();
            return t != null ? t.lossyScale : Scale;
        }

        /// <summary>
        /// Where the entity's lane sits on the board: the first lane is Left, the last Right.
        /// Anything not in a lane counts as Middle.
        /// </summary>
        public FxLaneConstraintType GetLaneConstraintType()
        {
            if (Entity == null || Entity.IEntity == null) {
                return FxLaneConstraintType.Middle;
            }
            int lane = Entity.IEntity.Lane;
            if (lane < 0) {
                return FxLaneConstraintType.Middle;
            }
            int lanes = Globals.NumLanes;
            if (GameController.IsGameValid && GameController.Instance.SGame != null) {
                lanes = GameController.Instance.SGame.LanesPerSide;
            }
            if (lane == 0) {
                return FxLaneConstraintType.Left;
            }
            if (lane >= lanes - 1) {
                return FxLaneConstraintType.Right;
            }
            return FxLaneConstraintType.Middle;
        }

        public override string ToString()
        {
            if (Entity != null && Entity.IEntity != null) {
                return Entity.IEntity.Desc;
            }
            var t = GetTransform();
            return t != null ? t.name : Position.ToString();
        }
    }
}
