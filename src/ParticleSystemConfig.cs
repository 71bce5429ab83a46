using UnityEngine;

namespace BrisaTec.Ccg
{
    /// <summary>
    /// Settings applied to a particle system instantiated at run time (ParticleSystemFx hands it
    /// the instance, then calls Apply).
    /// </summary>
    public class ParticleSystemConfig : MonoBehaviour
    {
        [HideInInspector]
        public ParticleSystem ParticleSystem;

        public float SimulationSpeed = 1.0f;
        public bool OverrideStartColor;
        public Color StartColor = Color.white;
        public bool OverrideLoop;
        public bool Loop;

        public void Apply()
        {
            if (ParticleSystem == null) {
                return;
            }
            var main = ParticleSystem.main;
            main.simulationSpeed = SimulationSpeed;
            if (OverrideStartColor) {
                main.startColor = StartColor;
            }
            if (OverrideLoop) {
                main.loop = Loop;
            }
        }
    }
}
