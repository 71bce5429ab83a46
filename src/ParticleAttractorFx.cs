/*
 * Pulls particles toward this object's transform by adding ParticleAttractor components. These
 * target another ParticleSystemFx's spawned system and, optionally, its first two sub-emitters,
 * and are configured from the spring, damping and radius fields. Duration is borrowed from that
 * FX's calculation. The particle FX must have started first, because OnStartFx reads its
 * ChildParticleSystem. Update ticks every attractor while Started or Stopping. A stop either
 * destroys the attractors at once or waits in a coroutine until the main system is empty, then
 * destroys them and sets Status to Stopped.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
	public class ParticleAttractorFx : FxNode
	{
		[Tooltip("The particle system to affect")]
		public ParticleSystemFx ParticleSystemFx;

		[Tooltip("How hard to pull particles towards the target.")]
		public float SpringConstantMin = 4;
		/// <summary>
		/// Each min/max pair is copied unchanged onto every attractor this node creates.
		/// </summary>
		public float SpringConstantMax = 4;

		[Tooltip("How much to slow down the particles the faster they move." +
				 "\nSet to \"SqRt(4*SpringConstant)\" to reach the target without vibrating.")]
		public float DampingMin = 4;
		public float DampingMax = 4;

		[Tooltip("Attract to a radius around the target.")]
		public float TargetRadius;

		[Tooltip("If the particles come within this radius of the target, they will be destroyed.")]
		public float TargetDistanceMin = 1;

		public bool SizeAsMass;

		public bool AttractSubemitter0;
		public bool AttractSubemitter1;
		public bool ExcludeMainParticleSystem;

		public ParticleSystemFx.EndStyleT EndStyle = ParticleSystemFx.EndStyleT.StopEmissionWaitForParticlesToDie;

		/// <summary>
		/// Cached from ParticleSystemFx at start. Null means start was skipped, which OnStopFx
		/// treats as nothing to stop.
		/// </summary>
		private ParticleSystem ParticleSystem;
		private ParticleAttractor ParticleAttractor;
		private Coroutine WaitForParticlesToDieCoroutine;
		/// <summary>
		/// Created on the first attracted sub-emitter; stays null when none are attached.
		/// </summary>
		private List<ParticleAttractor> Subattractors;

		protected override bool OnInitializeNode()
		{
			if (ParticleSystemFx == null)
			{
				XDebug.LogError("ParticleAttractorFx " + GameObjectUtil.HierarchyPath(gameObject) + ": has no particle system");
				return false;
			}

			// This is -1 when the particle prefab or any sub-emitter loops (see
			// ParticleSystemFx.CalculateIntrinsicDuration).
			IntrinsicDuration = ParticleSystemFx.CalculateIntrinsicDuration();
			return true;
		}

		protected override void OnStartFx()
		{
			if (!XDebug.Verify(ParticleSystemFx != null))
				return;

			// In these states the child system has not been instantiated yet, so there would be
			// nothing to attach to.
			if (ParticleSystemFx.Status == StatusT.Initializing ||
				ParticleSystemFx.Status == StatusT.Initialized)
			{
				XDebug.LogError("ParticleAttractorFx: particle system {0} must start before the attractor {1}.",
					GameObjectUtil.HierarchyPath(ParticleSystemFx.gameObject),
					GameObjectUtil.HierarchyPath(gameObject));
				return;
			}

			// A particle FX that is not running leaves this node with no attractors.
			if (!ParticleSystemFx.IsRunning)
				return;

			ParticleSystem = ParticleSystemFx.ChildParticleSystem;

			if (!XDebug.Verify(ParticleSystem != null))
				return;

			if(!ExcludeMainParticleSystem)
			{
				// The main attractor is reused across starts; sub-emitter attractors are added
				// anew on each call below.
				if (ParticleAttractor == null)
				{
					ParticleAttractor = gameObject.AddComponent<ParticleAttractor>();
				}

				InitializeParticleAttractor(ParticleAttractor, ParticleSystem);
			}

			InitializeSubemitter(0, AttractSubemitter0);
			InitializeSubemitter(1, AttractSubemitter1);
		}

		private void InitializeSubemitter(int index, bool isAttracted)
		{
			// The index must exist among the system's sub-emitters: with one sub-emitter, index 1
			// is skipped.
			if (index >= 0 && ParticleSystem.subEmitters.subEmittersCount > index && isAttracted)
			{
				ParticleSystem subEmitter = ParticleSystem.subEmitters.GetSubEmitterSystem(index);
				if (subEmitter != null)
				{
					ParticleAttractor attractor = gameObject.AddComponent<ParticleAttractor>();
					InitializeParticleAttractor(attractor, subEmitter);
					XList.GetAndCreateIfNull(ref Subattractors).Add(attractor);
				}
			}
		}

		private void InitializeParticleAttractor(ParticleAttractor particleAttractor, ParticleSystem particleSystem)
		{
			particleAttractor.SpringConstantMin = SpringConstantMin;
			particleAttractor.SpringConstantMax = SpringConstantMax;
			particleAttractor.DampingMin = DampingMin;
			particleAttractor.DampingMax = DampingMax;
			// Attraction point is this transform, so moving this object moves the target.
			particleAttractor.Target = transform;
			particleAttractor.TargetRadius = TargetRadius;
			particleAttractor.TargetDistanceMin = TargetDistanceMin;
			particleAttractor.SizeAsMass = SizeAsMass;
			particleAttractor.ParticleSystem = particleSystem;
			// Initialize runs only after every field above is set.
			particleAttractor.Initialize();
		}

		protected override bool OnStopFx(bool hardStop)
		{
			if (ParticleSystem == null)
			{
				return true;
			}

			// A caller's hard stop overrides EndStyle.
			if (hardStop || EndStyle == ParticleSystemFx.EndStyleT.HardStop)
			{
				DestroyAttractor();
			}
			else if (EndStyle == ParticleSystemFx.EndStyleT.StopEmissionWaitForParticlesToDie)
			{
				this.SafeStartSingleCoroutine(ref WaitForParticlesToDieCoroutine, WaitForParticlesToDie());
				// Returning false leaves the stop pending; WaitForParticlesToDie sets Status to
				// Stopped when done.
				return false;
			}

			return true;
		}

		public void Update()
		{
			switch (Status)
			{
				case StatusT.Started:
				// Stopping is included so particles keep being pulled while the wait coroutine
				// runs.
				case StatusT.Stopping:
					if (ParticleAttractor != null)
						ParticleAttractor.Update();

					if (Subattractors != null)
					{
						foreach (ParticleAttractor attractor in Subattractors)
						{
							attractor.Update();
						}
					}

					break;
			}
		}

		private void DestroyAttractor()
		{
			if (ParticleAttractor != null)
			{
				Destroy(ParticleAttractor);
				ParticleAttractor = null;
			}

			if (Subattractors != null)
			{
				foreach(ParticleAttractor attractor in Subattractors)
				{
					Destroy(attractor);
				}
				Subattractors = null;
			}
		}

		// Stop the attractor after the particles have died.
		private IEnumerator WaitForParticlesToDie()
		{
			// Only the main system's particle count is checked. A destroyed system ends the wait
			// at once.
			while (ParticleSystem != null && ParticleSystem.particleCount > 0)
			{
				yield return 0;
			}

			DestroyAttractor();

			// The handle is cleared before Status changes, so the coroutine is no longer recorded
			// as running.
			WaitForParticlesToDieCoroutine = null;

			Status = StatusT.Stopped;
		}

	}
}
