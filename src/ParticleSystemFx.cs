/*
 * Spawns a copy of a particle prefab under this object when the FX starts. It then configures the
 * copy (max particles from intensity, an optional ParticleSystemConfig, every
 * ParticleSystemScaler, animator params from FxRoot) and plays it unless the source or target is
 * already gone. Update soft-stops the FX once that happens later. A stop either destroys the copy
 * at once or stops emission, waits until the copy is no longer alive, then reports Stopped.
 * CalculateIntrinsicDuration is also used by ParticleAttractorFx.
 */
using System.Collections;
using UnityEngine;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
	public class ParticleSystemFx : FxNode
	{
		public enum EndStyleT
		{
			HardStop,
			StopEmissionWaitForParticlesToDie
		}

		public ParticleSystem ParticleSystemPrefab;

		public ParticleSystem ChildParticleSystem { get; private set; }

		public EndStyleT EndStyle;

		public bool StopIfSourceIsDestroyed;

		public bool StopIfTargetIsDestroyed;

		public bool SetMaxParticlesFromIntensity;

		public float CalculateIntrinsicDuration()
		{
			float intrinsicDuration = 0;
			if (ParticleSystemPrefab != null)
			{
				// -1 marks a looping, unbounded effect.
				intrinsicDuration = ParticleSystemPrefab.main.loop ? -1 : ParticleSystemPrefab.main.duration;

				float subemitterLifetime = 0;
				for (int i = 0; i < ParticleSystemPrefab.subEmitters.subEmittersCount; ++i)
				{
					var subSystem = ParticleSystemPrefab.subEmitters.GetSubEmitterSystem(i);
					if (subSystem != null)
					{
						// A looping sub-emitter counts as infinite; otherwise the longest
						// sub-emitter duration is kept.
						subemitterLifetime = XMath.Max(subemitterLifetime, subSystem.main.loop ? Mathf.Infinity : subSystem.main.duration);
					}
				}

				// Example: main duration 2 with sub-emitters of 1 and 3 gives 2 + 3 = 5. A looping
				// main or sub-emitter gives -1.
				intrinsicDuration = intrinsicDuration < 0 || Mathf.Infinity == subemitterLifetime ? -1 : (intrinsicDuration + subemitterLifetime);
			}

			return intrinsicDuration;
		}

		protected override bool OnInitializeNode()
		{
			IntrinsicDuration = CalculateIntrinsicDuration();
			return true;
		}

		protected override void OnStartFx()
		{
			var main = ParticleSystemPrefab.main;
			// The main module writes straight to the prefab, so the copy made below does not start
			// playing by itself before it is configured.
			main.playOnAwake = false;

			// Restarting discards any previous copy first.
			DestroyParticleSystem();

			// Passing false for worldPositionStays keeps the prefab's local placement relative to
			// this transform.
			ChildParticleSystem = Instantiate(ParticleSystemPrefab, transform, false);

			if (SetMaxParticlesFromIntensity)
			{
				main = ChildParticleSystem.main;
				// A null intensity sets max particles to 0.
				main.maxParticles = FxRoot.FxParams.Intensity ?? 0;
			}

			var configScript = GetComponent<ParticleSystemConfig>();
			if (configScript != null)
			{
				configScript.ParticleSystem = ChildParticleSystem;
				configScript.Apply();
			}

			var scalingScripts = GetComponents<ParticleSystemScaler>();
			if (scalingScripts != null)
			{
				foreach (var script in scalingScripts)
				{
					script.ScaleOnAwake = false;
					// Each scaler is pointed at the new copy and reset before rescaling.
					script.ScaleParticleSystem = ChildParticleSystem;
					script.AppliedScale = 1;
					script.RescaleThis();
				}
			}

			FxRoot.InjectAnimatorParams(gameObject);

			if (!shouldStop())
			{
				ChildParticleSystem.Play();
			}
		}

		protected override bool OnStopFx(bool hardStop)
		{
			// A hard stop during a pending soft stop cancels the waiting coroutine.
			if (hardStop && Status == StatusT.Stopping)
			{
				StopAllCoroutines();
			}

			// An inactive object cannot run coroutines in Unity, so it is torn down immediately.
			if (hardStop || EndStyle == EndStyleT.HardStop || !gameObject.activeInHierarchy)
			{
				DestroyParticleSystem();
			}
			else if (EndStyle == EndStyleT.StopEmissionWaitForParticlesToDie)
			{
				if (ChildParticleSystem != null)
				{
					ChildParticleSystem.Stop();
				}
				StartCoroutine(DestroySystemAfterParticlesDieCoroutine());
				return false;
			}

			return true;
		}

		public void Update()
		{
			if (shouldStop())
			{
				// A soft stop, so EndStyle decides whether particles are allowed to finish.
				StopFx(false);
			}
		}

		private bool shouldStop()
		{
			// Stop this FX if its source or target destroyed
			return (StopIfSourceIsDestroyed && FxRoot.FxParams.Source.Entity == null) ||
				   (StopIfTargetIsDestroyed && FxRoot.FxParams.Target.Entity == null);
		}

		private void DestroyParticleSystem()
		{
			if (ChildParticleSystem != null)
			{
				Destroy(ChildParticleSystem.gameObject);
				ChildParticleSystem = null;
			}
		}

		// Stop the emmision, wait for the particle system to die completely, and then tear it down.
		private IEnumerator DestroySystemAfterParticlesDieCoroutine()
		{
			// IsAlive(true) includes child systems, so sub-emitter particles are waited for too.
			while (ChildParticleSystem != null && ChildParticleSystem.IsAlive(true))
			{
				yield return 0;
			}

			DestroyParticleSystem();

			Status = StatusT.Stopped;
		}

	}
}
