/*
 * Acts as the top of an fx hierarchy. On initialize it resolves contact and release times in
 * seconds from its own begin time, which it fixes at zero. On start it records the game time,
 * optionally moves itself under a named scene object, and writes intensity and lane flags into the
 * animators below it. Static helpers load prefabs by name under "FxPrefabs/" through the asset
 * bundle loader, instantiate them and optionally start them. When stopped, it destroys its game
 * object if the fx parameters ask for it.
 */
using System;
using BrisaTec.Util;
using UnityEngine;

namespace BrisaTec.Ccg
{
    [DisallowMultipleComponent]
    public class FxRoot : FxGroup
    {
        /// <summary>
        /// Hashes are computed once and compared against each animator parameter's nameHash during
        /// injection.
        /// </summary>
        private static int AnimParamHashIntensity = Animator.StringToHash("Intensity");
        private static int AnimParamHashSourceLeftLane = Animator.StringToHash("SourceLeftLane");
        private static int AnimParamHashSourceRightLane = Animator.StringToHash("SourceRightLane");
        private static int AnimParamHashTargetLeftLane = Animator.StringToHash("TargetLeftLane");
        private static int AnimParamHashTargetRightLane = Animator.StringToHash("TargetRightLane");

        /// <summary>
        /// Not serialized, so each instance gets it at runtime rather than from the prefab. The
        /// intensity and lane injections and OnStopped all dereference it.
        /// </summary>
        [NonSerialized]
        public FxParams FxParams;
        [Tooltip("The contact time specifies when game state changes are applied, e.g. when target creature's health is reduced.")]
        public ContactTimePointT ContactTimePoint;
        [Tooltip("The release time specifies when subsequent effects can start.")]
        public ReleaseTimePointT ReleaseTimePoint;
        [Tooltip("The name of an object to reparent this fx to upon start. You can use / to specify a path.")]
        public string ReparentTarget;
        [Tooltip("Only set this when a programmer tells you to - uses original targets of an effect instead of redirected targets")]
        public bool UseOriginalTargets = false;
        [Tooltip("Choose whether to block the source entity during the fx presentation sequence. " +
                 "Setting this to false can allow fx on the source to overlap with other fx on the source.")]
        public bool BlockSourceEntity = true;
        [Tooltip("Skips playing the fx if the effect has the following results.")]
        [SkipActivationOnResult]
        public ActivationResultType SkipActivationOnResult = ActivationResultType.DefaultFailed;
        [Tooltip("Parameters to be injected into every animator within this object or it's descendents.")]
        public AnimatorParameterInjectionsType AnimatorParameterInjections;

        /// <summary>
        /// Seconds after the root's zero begin time, filled in by resolveContactTime during
        /// OnInitialize.
        /// </summary>
        public float ContactTime { get; set; }
        /// <summary>
        /// Seconds after the root's zero begin time, filled in by resolveReleaseTime after the
        /// contact time is known.
        /// </summary>
        public float ReleaseTime { get; set; }
        /// <summary>
        /// Stays zero until OnStartFx records Time.time.
        /// </summary>
        public float StartGameTime { get; private set; } = 0.0f;
        /// <summary>
        /// Elapsed seconds since start while running, else zero; for example, a start at 12.5 read
        /// at 14.0 gives 1.5.
        /// </summary>
        public float FxTime { get { return IsRunning && StartGameTime != 0.0f ? Time.time - StartGameTime : 0; } }

        /// <summary>
        /// Each flag turns on one parameter write in InjectAnimatorParams; the parameter is set
        /// only on animators that already declare it.
        /// </summary>
        [Serializable]
        public class AnimatorParameterInjectionsType
        {
            [Tooltip("Inject (int)Intensity = FxParams.Intensity")]
            public bool Intensity;
            [Tooltip("Inject (bool) SourceLeftLane = FxParams.Source is leftmost lane")]
            public bool SourceLeftLane;
            [Tooltip("Inject (bool) SourceRightLane = FxParams.Source is rightmost lane")]
            public bool SourceRightLane;
            [Tooltip("Inject (bool) TargetLeftLane = FxParams.Target is leftmost lane")]
            public bool TargetLeftLane;
            [Tooltip("Inject (bool) TargetRightLane = FxParams.Target is rightmost lane")]
            public bool TargetRightLane;
        }
        /// <summary>
        /// The time is found by adding TimeDelta to the chosen anchor. ReferenceFx is read only for
        /// the two reference anchors.
        /// </summary>
        [Serializable]
        public struct ContactTimePointT
        {
            public enum Type {
                SelfEndTime,        // end of this fx
                SelfBeginTime,      // beginning of this fx
                ReferenceFxBeginTime,    // beginning of the reference fx
                ReferenceFxEndTime       // end of the reference fx
            }
            public Type TimePointType;
            public float TimeDelta;
            public FxBase ReferenceFx;
        }

        /// <summary>
        /// Works the same way as the contact point, with an extra anchor at this root's resolved
        /// contact time.
        /// </summary>
        [Serializable]
        public struct ReleaseTimePointT
        {
            public enum Type {
                ContactTime,        // contact time of this fx
                SelfBeginTime,      // beginning of this fx
                SelfEndTime,        // end of this fx
                ReferenceFxBeginTime,    // beginning of the reference fx
                ReferenceFxEndTime       // end of the reference fx
            }

            public Type TimePointType;
            public float TimeDelta;
            public FxBase ReferenceFx;
        }

        /// <summary>
        /// The start time is recorded before the base start runs. Reparenting and injection happen
        /// after it.
        /// </summary>
        protected override void OnStartFx()
        {
            StartGameTime = Time.time;
            base.OnStartFx();

            // GameObject.Find accepts a slash-separated path. If the object is not found, a
            // warning is logged and the fx keeps its current parent.
            if (!string.IsNullOrEmpty(ReparentTarget)) {
                GameObject newParent = GameObject.Find(ReparentTarget);
                if (newParent == null) {
                    XDebug.LogWarning("Could not find new parent {0} for fx {1}.", ReparentTarget, name);
                } else {
                    // Passing false keeps the local position, rotation and scale, so the fx is
                    // placed relative to the new parent.
                    gameObject.transform.SetParent(newParent.transform, false);
                }
            }

            // GetComponentsInChildren includes this object's own Animator, so the root is covered
            // as well as its active descendants.
            InjectAnimatorParams(gameObject);
        }

        /// <summary>
        /// The animator array starts null and is shared by ref across every injection, so the
        /// hierarchy is searched at most once, and not at all when no flag is set.
        /// </summary>
        public void InjectAnimatorParams(GameObject parentObject)
        {
            Animator[] animators = null;

            // Intensity is written only when FxParams has one. The animator setter used is chosen
            // by the runtime type of its Value.
            if (AnimatorParameterInjections.Intensity && FxParams.Intensity != null)
            {
                injectAnimatorParameter(parentObject, ref animators, AnimParamHashIntensity, FxParams.Intensity.Value);
            }

            // Lane flags are written as false when the constraint does not match, so the parameter
            // is also cleared, not only set.
            bool val;
            if (AnimatorParameterInjections.SourceLeftLane)
            {
                val = FxParams.Source.GetLaneConstraintType() == FxLaneConstraintType.Left;
                injectAnimatorParameter(parentObject, ref animators, AnimParamHashSourceLeftLane, val);
            }
            if (AnimatorParameterInjections.SourceRightLane)
            {
                val = FxParams.Source.GetLaneConstraintType() == FxLaneConstraintType.Right;
                injectAnimatorParameter(parentObject, ref animators, AnimParamHashSourceRightLane, val);
            }
            if (AnimatorParameterInjections.TargetLeftLane)
            {
                val = FxParams.Target.GetLaneConstraintType() == FxLaneConstraintType.Left;
                injectAnimatorParameter(parentObject, ref animators, AnimParamHashTargetLeftLane, val);
            }
            if (AnimatorParameterInjections.TargetRightLane)
            {
                val = FxParams.Target.GetLaneConstraintType() == FxLaneConstraintType.Right;
                injectAnimatorParameter(parentObject, ref animators, AnimParamHashTargetRightLane, val);
            }
        }

        /// <summary>
        /// Fills the animator array on first use and then walks each animator's parameters for the
        /// hash. Animators without that parameter are left alone, and values that are not bool, int
        /// or float are ignored.
        /// </summary>
        private void injectAnimatorParameter(GameObject parentObject, ref Animator[] animators, int animaParamHash, object value)
        {
            if (animators == null)
            {
                // Falls back to an empty array so the loop below simply does nothing.
                animators = parentObject.GetComponentsInChildren<Animator>() ?? new Animator[0];
            }

            foreach (var animator in animators)
            {
                // Null animators and animators without a parameters list are skipped.
                if (animator?.parameters == null)  continue;

                foreach (var param in animator.parameters) {
                    if (param.nameHash == animaParamHash) {
                        // The switch uses the boxed value's type. A mismatch with the declared
                        // parameter type is reported through Verify before the setter is called.
                        switch (value) {
                        case bool val:
                            XDebug.Verify(param.type == AnimatorControllerParameterType.Bool, "Animator parameter needs to be bool type in fx {0}", name);
                            animator.SetBool(animaParamHash, val);
                            break;
                        case int val:
                            XDebug.Verify(param.type == AnimatorControllerParameterType.Int, "Animator parameter needs to be int type in fx {0}", name);
                            animator.SetInteger(animaParamHash, val);
                            break;
                        case float val:
                            XDebug.Verify(param.type == AnimatorControllerParameterType.Float, "Animator parameter needs to be float type in fx {0}", name);
                            animator.SetFloat(animaParamHash, val);
                            break;
                        default:
                            break;
                        }
                        // Stops at the first parameter with a matching hash, so each animator is
                        // set at most once per injection.
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Returns null when loading or instantiation fails; otherwise the new instance has been
        /// started with fxParams.
        /// </summary>
        public static FxRoot PlayFromResource(string name, FxParams fxParams)
        {
            var fxRoot = CreateFromResource(name);
            if (fxRoot) {
                fxRoot.StartFx(fxParams);
            }
            return fxRoot;
        }
        /// <summary>
        /// Same as PlayFromResource, but clones a given prefab, optionally under parent, instead of
        /// loading one by name.
        /// </summary>
        public static FxRoot PlayFromPrefab(FxRoot fxPrefab, FxParams fxParams, Transform parent = null)
        {
            var fxRoot = CreateFromPrefab(fxPrefab, parent);
            if (fxRoot) {
                fxRoot.StartFx(fxParams);
            }
            return fxRoot;
        }
        /// <summary>
        /// Creates an instance without starting it; callers such as FxUtil.AddFx initialize and
        /// start it themselves.
        /// </summary>
        public static FxRoot CreateFromResource(string name)
        {
            var fxPrefab = GetPrefabOrWarn(name);
            return fxPrefab != null ? CreateFromPrefab(fxPrefab) : null;
        }

        /// <summary>
        /// An empty name warns and returns null. Otherwise it loads the GameObject at the built
        /// path and returns its FxRoot component, or null if either is missing.
        /// </summary>
        public static FxRoot GetPrefab(string name)
        {
            return XDebug.VerifyWarn(!string.IsNullOrEmpty(name))
                ? GlobalSingleton<AssetBundleLoader>.Instance.Load<GameObject>(getPrefabPath(name))?.GetComponent<FxRoot>()
                : null;
        }

        /// <summary>
        /// An empty name produces two warnings: one from VerifyWarn inside GetPrefab and one here.
        /// </summary>
        public static FxRoot GetPrefabOrWarn(string name)
        {
            var prefab = GetPrefab(name);
            if (prefab == null)
            {
                XDebug.LogWarning("Could not load fx resource " + getPrefabPath(name));
            }
            return prefab;
        }

        /// <summary>
        /// For example, "Spark" becomes "FxPrefabs/Spark".
        /// </summary>
        private static string getPrefabPath(string name)
        {
            return "FxPrefabs/" + name;
        }

        /// <summary>
        /// A null prefab warns and returns null. Otherwise it returns the clone's FxRoot, placed
        /// under parent, or at the scene root when parent is null.
        /// </summary>
        public static FxRoot CreateFromPrefab(FxRoot fxPrefab, Transform parent = null)
        {
            if (!XDebug.VerifyWarn(fxPrefab != null))
            {
                return null;
            }

            var fxRoot = UnityEngine.Object.Instantiate(fxPrefab, parent);
            if (fxRoot == null)
            {
                XDebug.LogWarning("Failed to create fxRoot from prefab: {0}", fxPrefab.name);
            }
            return fxRoot;
        }

        /// <summary>
        /// Base initialization runs first. The contact time must be resolved before the release
        /// time because the ContactTime anchor of the release point reads it. The &amp;&amp; means
        /// a failed contact resolution skips release resolution entirely.
        /// </summary>
        protected override bool OnInitialize(FxRoot fxRoot)
        {
            if (!base.OnInitialize(fxRoot))
            {
                XDebug.LogWarning("Failed to initialize base");
                return false;
            }

            // Root fx reset the begin time to 0. Absolute time positions are relative to the start of the root fx.
            BeginTime = 0.0f;

            return resolveContactTime() && resolveReleaseTime();
        }

        /// <summary>
        /// Returns false for infinite anchors, a null or uninitialized reference, and unrecognised
        /// anchor types. For example, SelfEndTime with Duration 2.0 and TimeDelta -0.5 gives 1.5.
        /// </summary>
        private bool resolveContactTime()
        {
            if (ContactTimePoint.TimePointType == ContactTimePointT.Type.SelfBeginTime)
            {
                ContactTime = ContactTimePoint.TimeDelta;
                return true;
            }
            else if (ContactTimePoint.TimePointType == ContactTimePointT.Type.SelfEndTime)
            {
                if (IsInfinite)
                {
                    XDebug.LogWarning("Invalid configuration for fx {0}. Contact time is infinite.", name);
                    return false;
                }

                ContactTime = Duration + ContactTimePoint.TimeDelta;
                return true;
            }

            if (ContactTimePoint.ReferenceFx == null)
            {
                XDebug.LogWarning("Invalid configuration for fx {0}. Contact time refers to null fx.", name);
                return false;
            }

            // The reference's BeginTime and EndTime are trusted only once its status is
            // Initialized.
            if (ContactTimePoint.ReferenceFx.Status != StatusT.Initialized)
            {
                XDebug.LogWarning("Invalid configuration for fx {0}. Contact time refers to uninitialized fx.", name);
                return false;
            }

            if (ContactTimePoint.TimePointType == ContactTimePointT.Type.ReferenceFxBeginTime)
            {
                ContactTime = ContactTimePoint.ReferenceFx.BeginTime + ContactTimePoint.TimeDelta;
                return true;
            }
            else if (ContactTimePoint.TimePointType == ContactTimePointT.Type.ReferenceFxEndTime)
            {
                if (ContactTimePoint.ReferenceFx.IsInfinite)
                {
                    XDebug.LogWarning("Invalid configuration for fx {0}. Contact time is infinite.", name);
                    return false;
                }

                ContactTime = ContactTimePoint.ReferenceFx.EndTime + ContactTimePoint.TimeDelta;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Mirrors resolveContactTime. For example, the ContactTime anchor with ContactTime 1.5 and
        /// TimeDelta 0.25 gives a ReleaseTime of 1.75.
        /// </summary>
        private bool resolveReleaseTime()
        {
            if (ReleaseTimePoint.TimePointType == ReleaseTimePointT.Type.ContactTime)
            {
                ReleaseTime = ContactTime + ReleaseTimePoint.TimeDelta;
                return true;
            }
            else if (ReleaseTimePoint.TimePointType == ReleaseTimePointT.Type.SelfBeginTime)
            {
                ReleaseTime = ReleaseTimePoint.TimeDelta;
                return true;
            }
            else if (ReleaseTimePoint.TimePointType == ReleaseTimePointT.Type.SelfEndTime)
            {
                if (IsInfinite)
                {
                    XDebug.LogWarning("Invalid configuration for fx {0}. Release time is infinite.", name);
                    return false;
                }

                ReleaseTime = Duration + ReleaseTimePoint.TimeDelta;
                return true;
            }

            // Only the reference anchors remain at this point, so a missing or uninitialized
            // ReferenceFx makes the configuration invalid.
            if (ReleaseTimePoint.ReferenceFx == null)
            {
                XDebug.LogWarning("Invalid configuration for fx {0}. Release time refers to null fx.", name);
                return false;
            }

            if (ReleaseTimePoint.ReferenceFx.Status != StatusT.Initialized)
            {
                XDebug.LogWarning("Invalid configuration for fx {0}. Release time refers to uninitialized fx.", name);
                return false;
            }

            if (ReleaseTimePoint.TimePointType == ReleaseTimePointT.Type.ReferenceFxBeginTime)
            {
                ReleaseTime = ReleaseTimePoint.ReferenceFx.BeginTime + ReleaseTimePoint.TimeDelta;
                return true;
            }
            else if (ReleaseTimePoint.TimePointType == ReleaseTimePointT.Type.ReferenceFxEndTime)
            {
                if (ReleaseTimePoint.ReferenceFx.IsInfinite)
                {
                    XDebug.LogWarning("Invalid configuration for fx {0}. Release time is infinite.", name);
                    return false;
                }

                ReleaseTime = ReleaseTimePoint.ReferenceFx.EndTime + ReleaseTimePoint.TimeDelta;
                return true;
            }
            return false;
        }
        /// <summary>
        /// Without AutoDestroyOnEnd, the stopped object stays in the scene.
        /// </summary>
        protected override void OnStopped() {
            base.OnStopped();
            if (FxRoot.FxParams.AutoDestroyOnEnd) {
                GameObject.Destroy(gameObject);
            }
        }
    }

    /// <summary>
    /// A marker with no members, applied to SkipActivationOnResult; Unity's PropertyAttribute base
    /// lets a custom property drawer pick the field out.
    /// </summary>
    public class SkipActivationOnResultAttribute : PropertyAttribute
    {
    }
}
