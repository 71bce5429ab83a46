/*
 * Base for leaf fx parts: it follows the Status protocol FxGroup drives and adds automatic
 * stopping once the node's duration has passed. A parent calls InitializeFromParent, then
 * StartFromParent when the node's BeginTime is due. The node then stops at once, schedules
 * stopAfter for its Duration, or runs until stopped when it is infinite. StopFx goes through
 * OnStopFx, whose result decides whether the node becomes Stopped now or stays Stopping.
 */
using System.Collections;
using UnityEngine;

namespace BrisaTec.Ccg
{
    /// <summary>
    /// A leaf of an fx hierarchy. Subclasses set IntrinsicDuration while initializing; a
    /// stop that can't finish at once returns false from OnStopFx and sets Status to Stopped later.
    /// </summary>
    public abstract class FxNode : FxBase
    {
        [Tooltip("Overrides the intrinsic duration when >= 0.")]
        public float DurationOverride = -1.0f;

        /// <summary>
        /// Reset to 0 before each OnInitializeNode, so a subclass that sets nothing stops as soon
        /// as it starts, unless it is infinite.
        /// </summary>
        public float IntrinsicDuration { get; protected set; }

        public override float Duration
        {
            get { return DurationOverride >= 0 ? DurationOverride : IntrinsicDuration; }
        }

        Coroutine autoStopCoroutine;

        protected virtual bool OnInitializeNode()
        {
            return true;
        }

        protected virtual void OnStartFx()
        {
        }

        protected virtual bool OnStopFx(bool hardStop)
        {
            return true;
        }

        internal override bool InitializeFromParent(FxRoot fxRoot, float parentBeginTime)
        {
            FxRoot = fxRoot;
            Status = StatusT.Initializing;
            BeginTime = parentBeginTime + StartDelay;
            IntrinsicDuration = 0;
            if (!OnInitializeNode()) {
                Status = StatusT.None;
                return false;
            }
            Status = StatusT.Initialized;
            return true;
        }

        internal override void StartFromParent()
        {
            if (Status != StatusT.Initialized) {
                XDebug.LogWarning("FxNode {0} started while {1}", name, Status);
                return;
            }
            Status = StatusT.Started;
            OnStartFx();
            // The Status check skips the auto-stop when OnStartFx has already stopped the node. An
            // inactive object can't run the coroutine, so such a node is stopped at once.
            if (Status == StatusT.Started && !IsInfinite) {
                if (Duration <= 0 || !gameObject.activeInHierarchy) {
                    StopFx(false);
                } else {
                    autoStopCoroutine = StartCoroutine(stopAfter(Duration));
                }
            }
        }

        IEnumerator stopAfter(float seconds)
        {
            yield return new WaitForSeconds(seconds);
            autoStopCoroutine = null;
            StopFx(false);
        }

        public override void StopFx(bool hardStop = false)
        {
            if (Status == StatusT.Stopped || Status == StatusT.None) {
                return;
            }
            // A soft stop while already stopping leaves the ongoing stop alone; a hard stop forces
            // Stopped.
            if (Status == StatusT.Stopping && !hardStop) {
                return;
            }
            if (autoStopCoroutine != null) {
                StopCoroutine(autoStopCoroutine);
                autoStopCoroutine = null;
            }
            // A node that never started just becomes Stopped, without a call to OnStopFx.
            if (Status == StatusT.Initialized || Status == StatusT.Initializing) {
                Status = StatusT.Stopped;
                return;
            }
            Status = StatusT.Stopping;
            if (OnStopFx(hardStop) || hardStop) {
                Status = StatusT.Stopped;
            }
        }
    }
}
