using UnityEngine;

namespace BrisaTec.Ccg
{
    /// <summary>
    /// Pulls the live particles of a particle system towards a target with a damped spring, each
    /// particle with its own spring and damping drawn between the min and max values. Particles that
    /// come within TargetDistanceMin of the target (plus radius) are killed. Driven by its owner
    /// (ParticleAttractorFx) calling Update.
    /// </summary>
    public class ParticleAttractor : MonoBehaviour
    {
        public ParticleSystem ParticleSystem;
        public Transform Target;
        public float SpringConstantMin = 4;
        public float SpringConstantMax = 4;
        public float DampingMin = 4;
        public float DampingMax = 4;
        public float TargetRadius;
        public float TargetDistanceMin = 1;
        public bool SizeAsMass;

        ParticleSystem.Particle[] particles;
        float[] springConstants;
        float[] dampings;
        int lastUpdateFrame = -1;

        public void Initialize()
        {
            int max = 0;
            if (ParticleSystem != null) {
                max = Mathf.Max(ParticleSystem.main.maxParticles, 0);
            }
            particles = new ParticleSystem.Particle[max];
            springConstants = new float[max];
            dampings = new float[max];
            for (int i = 0; i < max; ++i) {
                float t = Random.value;
                springConstants[i] = Mathf.Lerp(SpringConstantMin, SpringConstantMax, t);
                dampings[i] = Mathf.Lerp(DampingMin, DampingMax, t);
            }
            lastUpdateFrame = -1;
        }

        public void Update()
        {
            // The owner calls this as well as Unity, so one step per frame.
            if (lastUpdateFrame == Time.frameCount) {
                return;
            }
            lastUpdateFrame = Time.frameCount;

            if (ParticleSystem == null || Target == null || particles == null) {
                return;
            }
            if (particles.Length < ParticleSystem.main.maxParticles) {
                Initialize();
            }

            int count = ParticleSystem.GetParticles(particles);
            if (count == 0) {
                return;
            }

            float dt = Time.deltaTime;
            Vector3 target = Target.position;
            for (int i = 0; i < count; ++i) {
                var p = particles[i];
                Vector3 toTarget = target - p.position;
                float distance = toTarget.magnitude;
                if (distance <= TargetDistanceMin + TargetRadius) {
                    p.remainingLifetime = 0;
                    particles[i] = p;
                    continue;
                }

                // The spring rests on the sphere of TargetRadius around the target.
                Vector3 direction = toTarget / distance;
                Vector3 anchor = target - direction * TargetRadius;
                float mass = SizeAsMass ? Mathf.Max(p.startSize, 0.0001f) : 1.0f;
                Vector3 force = (anchor - p.position) * springConstants[i] - p.velocity * dampings[i];
                p.velocity += force / mass * dt;
                particles[i] = p;
            }
            ParticleSystem.SetParticles(particles, count);
        }
    }
}
