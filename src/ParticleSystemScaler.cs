/*
 * Scales a particle system's start size and start speed with this object's world scale. Awake does
 * this once, falling back to a ParticleSystem on the same object, and RescaleThis can be called
 * again later. AppliedScale records the scale already applied, so each call multiplies only by the
 * change: from 1 to 2 the factor is 2, then from 2 to 3 it is 1.5.
 */
using UnityEngine;

namespace BrisaTec.Ccg
{
    /// <summary>
    /// Scales a particle system's start size and speed with the world scale of this object.
    /// AppliedScale is the scale already baked into the system, so rescaling only applies the change.
    /// </summary>
    public class ParticleSystemScaler : MonoBehaviour
    {
        public bool ScaleOnAwake = true;
        public ParticleSystem ScaleParticleSystem;
        public float AppliedScale = 1.0f;

        public void Awake()
        {
            if (!ScaleOnAwake) {
                return;
            }
            if (ScaleParticleSystem == null) {
                ScaleParticleSystem = GetComponent<ParticleSystem>();
            }
            RescaleThis();
        }

        public void RescaleThis()
        {
            if (ScaleParticleSystem == null) {
                return;
            }
            // Only the x component of the world scale is used.
            float scale = transform.lossyScale.x;
            // A zero or negative scale would give a zero or negative factor, and AppliedScale 0
            // would divide by zero, so those cases leave the system unchanged.
            if (scale <= 0 || AppliedScale <= 0 || Mathf.Approximately(scale, AppliedScale)) {
                return;
            }
            float factor = scale / AppliedScale;
            var main = ScaleParticleSystem.main;
            main.startSize = scaleCurve(main.startSize, factor);
            main.startSpeed = scaleCurve(main.startSpeed, factor);
            AppliedScale = scale;
        }

        static ParticleSystem.MinMaxCurve scaleCurve(ParticleSystem.MinMaxCurve curve, float factor)
        {
            // Constant modes keep their values in constantMin and constantMax, while curve modes
            // scale through curveMultiplier.
            if (curve.mode == ParticleSystemCurveMode.Constant || curve.mode == ParticleSystemCurveMode.TwoConstants) {
                curve.constantMin *= factor;
                curve.constantMax *= factor;
            } else {
                curve.curveMultiplier *= factor;
            }
            return curve;
        }
    }
}
