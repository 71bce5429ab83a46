using UnityEngine;

namespace BrisaTec.Ccg
{
    /// <summary>
    /// Follows the target transform each frame with a little lag and swing. It removes itself
    /// when the target is gone.
    /// </summary>
    public class Dangly : MonoBehaviour
    {
        public float Stiffness = 120f;
        public float Damping = 14f;
        public Vector3 Offset = Vector3.zero;

        private Transform target;
        private Vector3 velocity;
        private Vector3 baseScale = Vector3.one;

        public Transform Target { get { return target; } }

        /// <summary>
        /// scaler multiplies the prefab's scale. The dangly starts at the target.
        /// </summary>
        public void Init(Transform target, float scaler)
        {
            this.target = target;
            baseScale = transform.localScale;
            transform.localScale = baseScale * scaler;
            velocity = Vector3.zero;
            if (target != null)
                transform.position = target.position + Offset;
        }

        private void LateUpdate()
        {
            if (target == null)
            {
                Destroy(gameObject);
                return;
            }

            float dt = Time.deltaTime;
            if (dt <= 0f)
                return;

            Vector3 goal = target.position + Offset;
            Vector3 position = transform.position;
            Vector3 accel = (goal - position) * Stiffness - velocity * Damping;
            velocity += accel * dt;
            position += velocity * dt;

            // Never trail further than one frame's worth of fast motion behind the card.
            if ((goal - position).sqrMagnitude > 100f)
            {
                position = goal;
                velocity = Vector3.zero;
            }
            transform.position = position;
        }
    }
}
