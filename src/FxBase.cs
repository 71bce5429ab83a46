using UnityEngine;

namespace BrisaTec.Ccg
{
    /// <summary>
    /// A timed piece of an fx hierarchy. Times are in seconds from the start of the root fx; a
    /// negative duration means the piece runs until it is stopped.
    /// </summary>
    public abstract class FxBase : MonoBehaviour
    {
        public enum StatusT
        {
            None,
            Initializing,
            Initialized,
            Started,
            Stopping,
            Stopped
        }

        [Tooltip("Delay in seconds from the start of the parent group.")]
        public float StartDelay;

        public float BeginTime { get; set; }
        public StatusT Status { get; protected internal set; } = StatusT.None;
        public FxRoot FxRoot { get; protected set; }

        public abstract float Duration { get; }

        public bool IsInfinite { get { return Duration < 0; } }
        public float EndTime { get { return IsInfinite ? float.PositiveInfinity : BeginTime + Duration; } }
        public bool IsRunning { get { return Status == StatusT.Started || Status == StatusT.Stopping; } }
        public bool IsDone { get { return Status == StatusT.Stopped || Status == StatusT.None; } }

        internal abstract bool InitializeFromParent(FxRoot fxRoot, float parentBeginTime);
        internal abstract void StartFromParent();
        public abstract void StopFx(bool hardStop = false);
    }
}
