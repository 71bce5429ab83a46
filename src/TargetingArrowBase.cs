/*
 * Keeps an arrow object stretched between a source transform and either a target transform or a
 * fixed point, and places it again every LateUpdate so it follows moving ends. Begin activates it
 * and sets its tint, and End deactivates it and drops both ends, after which UpdateEnds does
 * nothing. The tint is written into the material of each listed renderer.
 */
using UnityEngine;

namespace BrisaTec.Ccg
{
    /// <summary>
    /// An arrow drawn from one transform to another (attack and casting arrows). It follows both
    /// ends every frame and keeps its tint.
    /// </summary>
    public class TargetingArrowBase : MonoBehaviour
    {
        public Renderer[] Renderers;

        Color tintColor = Color.white;

        public Transform Source { get; private set; }
        public Transform Target { get; private set; }
        public Vector3 TargetPosition { get; private set; }

        public Color TintColor
        {
            get { return tintColor; }
            set
            {
                tintColor = value;
                applyTint();
            }
        }

        /// <summary>
        /// An arrow whose tint has zero alpha counts as not shown, even while its object is active.
        /// </summary>
        public bool IsShown { get { return gameObject.activeSelf && tintColor.a > 0; } }

        public void Begin(Color color, Transform source, Transform target)
        {
            Source = source;
            Target = target;
            gameObject.SetActive(true);
            TintColor = color;
            UpdateEnds();
        }

        public void Begin(Color color, Transform source, Vector3 targetPosition)
        {
            Source = source;
            Target = null;
            TargetPosition = targetPosition;
            gameObject.SetActive(true);
            TintColor = color;
            UpdateEnds();
        }

        public void SetTargetPosition(Vector3 position)
        {
            // Clearing Target makes UpdateEnds use TargetPosition, even if the arrow was following
            // a transform before.
            Target = null;
            TargetPosition = position;
            UpdateEnds();
        }

        public void End()
        {
            Source = null;
            Target = null;
            gameObject.SetActive(false);
        }

        public void LateUpdate()
        {
            UpdateEnds();
        }

        /// <summary>
        /// Places the arrow at its source, facing its target, scaled along z to the distance.
        /// </summary>
        public void UpdateEnds()
        {
            if (Source == null) {
                return;
            }
            Vector3 from = Source.position;
            Vector3 to = Target != null ? Target.position : TargetPosition;
            transform.position = from;
            Vector3 delta = to - from;
            // Ends closer than 0.001 (squared distance 0.000001) are skipped, so LookRotation is
            // never given a zero vector; the arrow then keeps its last rotation and length.
            if (delta.sqrMagnitude > 0.000001f) {
                transform.rotation = Quaternion.LookRotation(delta);
                var scale = transform.localScale;
                // One unit of the model's local z spans the distance, e.g. ends at (0,0,0) and
                // (3,0,4) give a z scale of 5.
                scale.z = delta.magnitude;
                transform.localScale = scale;
            }
        }

        void applyTint()
        {
            if (Renderers == null) {
                return;
            }
            foreach (var r in Renderers) {
                // In Unity, reading Renderer.material gives that renderer its own material
                // instance, so the tint does not change other objects that share the material.
                if (r != null && r.material != null) {
                    r.material.color = tintColor;
                }
            }
        }
    }
}
