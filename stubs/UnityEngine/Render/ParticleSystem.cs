// Stand-in for UnityEngine.ParticleSystem (Unity engine API): its modules hold the values set on them; no particle is ever emitted.
// A played system counts as playing until Stop, or, when not looping, until its duration has passed.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum ParticleSystemCurveMode
    {
        Constant,
        Curve,
        TwoCurves,
        TwoConstants
    }

    public enum ParticleSystemGradientMode
    {
        Color,
        Gradient,
        TwoColors,
        TwoGradients,
        RandomColor
    }

    public class ParticleSystem : Component
    {
        [Serializable]
        internal sealed class Settings
        {
            public float duration = 5f;
            public bool loop = true;
            public bool playOnAwake = true;
            public MinMaxCurve startDelay = 0f;
            public MinMaxCurve startLifetime = 5f;
            public MinMaxCurve startSpeed = 5f;
            public MinMaxCurve startSize = 1f;
            public MinMaxCurve startRotation = 0f;
            public MinMaxGradient startColor = Color.white;
            public float simulationSpeed = 1f;
            public int maxParticles = 1000;
            public bool emissionEnabled = true;
            public MinMaxCurve rateOverTime = 10f;
            public bool colorBySpeedEnabled;
            public MinMaxGradient colorBySpeed = Color.white;
            public List<ParticleSystem> subEmitters = new List<ParticleSystem>();
        }

        [SerializeField] private Settings m_Settings = new Settings();
        private bool playing;
        private bool paused;
        private float playStartTime;
        private float pausedTime;

        internal Settings settings => m_Settings;

        public MainModule main => new MainModule(this);
        public EmissionModule emission => new EmissionModule(this);
        public ColorBySpeedModule colorBySpeed => new ColorBySpeedModule(this);
        public SubEmittersModule subEmitters => new SubEmittersModule(this);

        public bool isPlaying => playing && !paused && !expired();
        public bool isPaused => paused;
        public bool isStopped => !isPlaying && !paused;
        public bool isEmitting => isPlaying;
        /// <summary>
        /// Always 0 in this stub, because no particle is ever made; Unity counts the particles that
        /// are alive.
        /// </summary>
        public int particleCount => 0;

        public float time
        {
            get
            {
                if (!playing) return 0f;
                float elapsed = (paused ? pausedTime : Time.time) - playStartTime;
                var s = settings;
                return s.loop && s.duration > 0f ? elapsed % s.duration : Mathf.Min(elapsed, s.duration);
            }
            set
            {
                playStartTime = (paused ? pausedTime : Time.time) - value;
            }
        }

        public void Play() { Play(true); }
        public void Play(bool withChildren)
        {
            if (paused)
            {
                playStartTime += Time.time - pausedTime;
                paused = false;
            }
            else if (!isPlaying)
            {
                playStartTime = Time.time;
            }
            playing = true;
            if (withChildren) forChildren(ps => ps.Play(false));
        }

        public void Stop() { Stop(true); }
        public void Stop(bool withChildren)
        {
            playing = false;
            paused = false;
            if (withChildren) forChildren(ps => ps.Stop(false));
        }

        public void Pause() { Pause(true); }
        public void Pause(bool withChildren)
        {
            if (playing && !paused)
            {
                paused = true;
                pausedTime = Time.time;
            }
            if (withChildren) forChildren(ps => ps.Pause(false));
        }

        public void Clear() { Clear(true); }
        public void Clear(bool withChildren)
        {
            if (withChildren) forChildren(ps => ps.Clear(false));
        }

        public bool IsAlive() { return IsAlive(true); }
        public bool IsAlive(bool withChildren)
        {
            if (isPlaying || paused) return true;
            if (withChildren)
            {
                foreach (var sub in settings.subEmitters)
                {
                    if (sub != null && !ReferenceEquals(sub, this) && sub.IsAlive(false)) return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Does nothing in this stub, unlike Unity, which emits count particles at once.
        /// </summary>
        public void Emit(int count)
        {
        }

        /// <summary>
        /// These overloads return 0 and leave the array untouched in this stub, unlike Unity, which
        /// copies the live particles into it.
        /// </summary>
        public int GetParticles(Particle[] particles) { return 0; }
        public int GetParticles(Particle[] particles, int size) { return 0; }
        public int GetParticles(Particle[] particles, int size, int offset) { return 0; }

        /// <summary>
        /// These overloads store nothing in this stub, unlike Unity, which replaces the system's
        /// particles with those given.
        /// </summary>
        public void SetParticles(Particle[] particles) { }
        public void SetParticles(Particle[] particles, int size) { }
        public void SetParticles(Particle[] particles, int size, int offset) { }

        private bool expired()
        {
            var s = settings;
            if (s.loop) return false;
            float lifetime = s.startLifetime.constantMax;
            return Time.time - playStartTime >= s.startDelay.constantMax + s.duration + lifetime;
        }

        private void forChildren(Action<ParticleSystem> action)
        {
            if (gameObject == null) return;
            foreach (var ps in gameObject.GetComponentsInChildren<ParticleSystem>(true))
            {
                if (!ReferenceEquals(ps, this)) action(ps);
            }
        }

        public struct Particle
        {
            public Vector3 position { get; set; }
            public Vector3 velocity { get; set; }
            public float remainingLifetime { get; set; }
            public float startLifetime { get; set; }
            public Color32 startColor { get; set; }
            public float startSize { get; set; }
            public float rotation { get; set; }
        }

        public struct MinMaxCurve
        {
            private ParticleSystemCurveMode m_Mode;
            private float m_ConstantMin;
            private float m_ConstantMax;
            private float m_Multiplier;

            public MinMaxCurve(float constant)
            {
                m_Mode = ParticleSystemCurveMode.Constant;
                m_ConstantMin = constant;
                m_ConstantMax = constant;
                m_Multiplier = 1f;
            }

            public MinMaxCurve(float min, float max)
            {
                m_Mode = ParticleSystemCurveMode.TwoConstants;
                m_ConstantMin = min;
                m_ConstantMax = max;
                m_Multiplier = 1f;
            }

            public ParticleSystemCurveMode mode { get { return m_Mode; } set { m_Mode = value; } }
            public float constant { get { return m_ConstantMax; } set { m_ConstantMax = value; m_ConstantMin = value; } }
            public float constantMin { get { return m_ConstantMin; } set { m_ConstantMin = value; } }
            public float constantMax { get { return m_ConstantMax; } set { m_ConstantMax = value; } }
            public float curveMultiplier { get { return m_Multiplier; } set { m_Multiplier = value; } }

            /// <summary>
            /// The time and curveMultiplier are ignored. There is no curve, so the Curve and
            /// TwoCurves modes return a constant here, whereas Unity samples the curve at the given
            /// time and scales it by curveMultiplier.
            /// </summary>
            public float Evaluate(float time)
            {
                return m_Mode == ParticleSystemCurveMode.TwoConstants ? m_ConstantMin : m_ConstantMax;
            }

            public float Evaluate(float time, float lerpFactor)
            {
                return m_ConstantMin + (m_ConstantMax - m_ConstantMin) * lerpFactor;
            }

            public static implicit operator MinMaxCurve(float constant)
            {
                return new MinMaxCurve(constant);
            }
        }

        public struct MinMaxGradient
        {
            private ParticleSystemGradientMode m_Mode;
            private Color m_ColorMin;
            private Color m_ColorMax;

            public MinMaxGradient(Color color)
            {
                m_Mode = ParticleSystemGradientMode.Color;
                m_ColorMin = color;
                m_ColorMax = color;
            }

            public MinMaxGradient(Color min, Color max)
            {
                m_Mode = ParticleSystemGradientMode.TwoColors;
                m_ColorMin = min;
                m_ColorMax = max;
            }

            public ParticleSystemGradientMode mode { get { return m_Mode; } set { m_Mode = value; } }
            public Color color { get { return m_ColorMax; } set { m_ColorMax = value; } }
            public Color colorMin { get { return m_ColorMin; } set { m_ColorMin = value; } }
            public Color colorMax { get { return m_ColorMax; } set { m_ColorMax = value; } }

            /// <summary>
            /// Always returns colorMax here, because there is no gradient. Unity evaluates the
            /// gradient at the given time in the Gradient and TwoGradients modes.
            /// </summary>
            public Color Evaluate(float time)
            {
                return m_ColorMax;
            }

            public static implicit operator MinMaxGradient(Color color)
            {
                return new MinMaxGradient(color);
            }
        }

        public struct MainModule
        {
            private readonly ParticleSystem m_ParticleSystem;

            internal MainModule(ParticleSystem particleSystem)
            {
                m_ParticleSystem = particleSystem;
            }

            private Settings s => m_ParticleSystem.settings;

            public float duration { get { return s.duration; } set { s.duration = value; } }
            public bool loop { get { return s.loop; } set { s.loop = value; } }
            public bool playOnAwake { get { return s.playOnAwake; } set { s.playOnAwake = value; } }
            public MinMaxCurve startDelay { get { return s.startDelay; } set { s.startDelay = value; } }
            public MinMaxCurve startLifetime { get { return s.startLifetime; } set { s.startLifetime = value; } }
            public MinMaxCurve startSpeed { get { return s.startSpeed; } set { s.startSpeed = value; } }
            public MinMaxCurve startSize { get { return s.startSize; } set { s.startSize = value; } }
            public MinMaxCurve startRotation { get { return s.startRotation; } set { s.startRotation = value; } }
            public MinMaxGradient startColor { get { return s.startColor; } set { s.startColor = value; } }
            public float simulationSpeed { get { return s.simulationSpeed; } set { s.simulationSpeed = value; } }
            public int maxParticles { get { return s.maxParticles; } set { s.maxParticles = value; } }
        }

        public struct EmissionModule
        {
            private readonly ParticleSystem m_ParticleSystem;

            internal EmissionModule(ParticleSystem particleSystem)
            {
                m_ParticleSystem = particleSystem;
            }

            public bool enabled { get { return m_ParticleSystem.settings.emissionEnabled; } set { m_ParticleSystem.settings.emissionEnabled = value; } }
            public MinMaxCurve rateOverTime { get { return m_ParticleSystem.settings.rateOverTime; } set { m_ParticleSystem.settings.rateOverTime = value; } }
        }

        public struct ColorBySpeedModule
        {
            private readonly ParticleSystem m_ParticleSystem;

            internal ColorBySpeedModule(ParticleSystem particleSystem)
            {
                m_ParticleSystem = particleSystem;
            }

            public bool enabled { get { return m_ParticleSystem.settings.colorBySpeedEnabled; } set { m_ParticleSystem.settings.colorBySpeedEnabled = value; } }
            public MinMaxGradient color { get { return m_ParticleSystem.settings.colorBySpeed; } set { m_ParticleSystem.settings.colorBySpeed = value; } }
        }

        public struct SubEmittersModule
        {
            private readonly ParticleSystem m_ParticleSystem;

            internal SubEmittersModule(ParticleSystem particleSystem)
            {
                m_ParticleSystem = particleSystem;
            }

            public int subEmittersCount => m_ParticleSystem.settings.subEmitters.Count;

            public ParticleSystem GetSubEmitterSystem(int index)
            {
                var list = m_ParticleSystem.settings.subEmitters;
                if (index < 0 || index >= list.Count) throw new ArgumentOutOfRangeException(nameof(index));
                return list[index];
            }

            public void AddSubEmitter(ParticleSystem subEmitter)
            {
                m_ParticleSystem.settings.subEmitters.Add(subEmitter);
            }

            public void RemoveSubEmitter(int index)
            {
                m_ParticleSystem.settings.subEmitters.RemoveAt(index);
            }
        }
    }
}
