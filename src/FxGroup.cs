/*
 * Drives a tree of fx parts through the Status states None, Initializing, Initialized, Started,
 * Stopping and Stopped. An FxRoot is set up through Initialize or StartFx(FxParams), which
 * initializes the tree depth first. Each group collects the FxBase components it owns, initializes
 * them from its own BeginTime and takes the latest of their end times as its Duration. Starting
 * records Time.time and runs a per-frame coroutine that starts each child once its offset is due,
 * and finishes the group when every child is done. StopFx passes the stop down the tree and
 * finishes at once on a hard stop, or when nothing is left to wait for.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace BrisaTec.Ccg
{
    /// <summary>
    /// Runs the fx pieces below it (nodes on its own object and on child objects, and nested
    /// groups), each from its StartDelay on, and ends when all of them have ended.
    /// </summary>
    public class FxGroup : FxBase
    {
        /// <summary>
        /// Refilled by collectChildren on every initialize; children that fail to initialize are
        /// removed, so the list holds only the parts this run uses.
        /// </summary>
        readonly List<FxBase> children = new List<FxBase>();
        /// <summary>
        /// -1 when any child reports IsInfinite, else the latest child EndTime minus this group's
        /// BeginTime.
        /// </summary>
        float duration;
        /// <summary>
        /// Time.time when this group started; run() measures elapsed time from it to decide which
        /// children are due.
        /// </summary>
        float startTime;
        /// <summary>
        /// Handle of the running run() coroutine, or null; OnStartFx and StopFx stop it before
        /// restarting or finishing.
        /// </summary>
        Coroutine runCoroutine;

        public override float Duration { get { return duration; } }

        public IList<FxBase> Children { get { return children; } }

        #region Root entry points
        /// <summary>
        /// Initializes the whole hierarchy; only meaningful on an FxRoot, which keeps the params.
        /// </summary>
        public bool Initialize(FxParams fxParams)
        {
            var root = this as FxRoot;
            // Only an FxRoot holds FxParams, so a non-root group refuses and returns false.
            if (!XDebug.Verify(root != null, "Fx group {0} initialized as a root", name)) {
                return false;
            }
            // A running effect is hard-stopped before it is set up again, so its old children and
            // coroutine don't keep running under the new params.
            if (IsRunning) {
                StopFx(true);
            }
            // Null params become a fresh FxParams, so the root always holds an object.
            root.FxParams = fxParams ?? new FxParams();
            FxRoot = root;
            // The root starts at 0 and its own StartDelay is not added, so every part's BeginTime
            // is the sum of StartDelays below the root. For example, a node with StartDelay 0.5
            // under a group with StartDelay 1 begins at 1.5.
            BeginTime = 0;
            Status = StatusT.Initializing;
            bool ok = OnInitialize(root);
            // A failed initialize falls back to None, which StartFx treats as not ready.
            Status = ok ? StatusT.Initialized : StatusT.None;
            return ok;
        }

        public void StartFx(FxParams fxParams)
        {
            // The effect starts only if initializing with the given params succeeded.
            if (Initialize(fxParams)) {
                StartFx();
            }
        }

        public void StartFx()
        {
            // A second start while running or stopping is ignored with a warning instead of
            // restarting the run loop.
            if (Status == StatusT.Started || Status == StatusT.Stopping) {
                XDebug.LogWarning("Fx {0} started twice", name);
                return;
            }
            // In any other state a root re-initializes with its current FxParams before starting;
            // a non-root group that isn't initialized is left as it is.
            if (Status != StatusT.Initialized) {
                var root = this as FxRoot;
                if (root == null || !Initialize(root.FxParams)) {
                    return;
                }
            }
            Status = StatusT.Started;
            // The start time is taken before OnStartFx, which starts the children due at elapsed
            // 0.
            startTime = Time.time;
            OnStartFx();
        }
        #endregion

        #region Hierarchy plumbing
        /// <summary>
        /// Called while the parent group initializes: BeginTime adds this group's StartDelay to the
        /// parent's, and the rest matches Initialize without touching FxParams.
        /// </summary>
        internal override bool InitializeFromParent(FxRoot fxRoot, float parentBeginTime)
        {
            BeginTime = parentBeginTime + StartDelay;
            Status = StatusT.Initializing;
            bool ok = OnInitialize(fxRoot);
            Status = ok ? StatusT.Initialized : StatusT.None;
            return ok;
        }

        internal override void StartFromParent()
        {
            // The parent calls this once this group's offset is due. A group that was stopped or
            // failed before then is not Initialized and never runs.
            if (Status != StatusT.Initialized) {
                return;
            }
            Status = StatusT.Started;
            startTime = Time.time;
            OnStartFx();
        }

        /// <summary>
        /// Finds every FxBase below this object, inactive ones included, and keeps only those whose
        /// nearest owning FxGroup is this one. For a nested group the search starts at its parent
        /// transform, so the group belongs to the group above it and not to itself. For a node the
        /// search starts at its own transform, so a node on this object belongs to this group.
        /// </summary>
        void collectChildren()
        {
            children.Clear();
            foreach (var fx in GetComponentsInChildren<FxBase>(true)) {
                if (fx == this) {
                    continue;
                }
                // Example: with this group on A, a nested group on A's child B and a node on B's
                // child C, B's search reaches A and B is added here. C's search stops at B, so C
                // is left to B.
                Transform t = fx is FxGroup ? fx.transform.parent : fx.transform;
                FxGroup owner = null;
                while (t != null && owner == null) {
                    owner = t.GetComponent<FxGroup>();
                    t = t.parent;
                }
                if (owner == this) {
                    children.Add(fx);
                }
            }
        }
        #endregion

        #region Overridables
        /// <summary>
        /// Initializes the children and works out the group's duration from them. A child that
        /// fails to initialize is left out with a warning.
        /// </summary>
        protected virtual bool OnInitialize(FxRoot fxRoot)
        {
            FxRoot = fxRoot;
            // Only the root applies an FxPersistentParamOverride on its own object. The override's
            // resolved target replaces the param Target, and the old Target is kept when the
            // override resolves to null.
            if (fxRoot == this) {
                var paramOverride = GetComponent<FxPersistentParamOverride>();
                if (paramOverride != null && fxRoot.FxParams != null) {
                    fxRoot.FxParams.Target = paramOverride.ResolveTarget(fxRoot) ?? fxRoot.FxParams.Target;
                }
            }

            // Children are collected afresh on every initialize, so parts added or removed since
            // the last run are picked up.
            collectChildren();
            // end starts at BeginTime, so a group with no children gets a duration of 0.
            float end = BeginTime;
            bool infinite = false;
            // The index advances only when a child is kept, because RemoveAt shifts the next child
            // into slot i.
            for (int i = 0; i < children.Count; ) {
                var child = children[i];
                if (!child.InitializeFromParent(fxRoot, BeginTime)) {
                    XDebug.LogWarning("Fx {0}: part {1} failed to initialize and is skipped", name, child.name);
                    children.RemoveAt(i);
                    continue;
                }
                if (child.IsInfinite) {
                    infinite = true;
                } else {
                    // For instance, with BeginTime 1 and children ending at 2.5 and 3, end becomes
                    // 3 and the duration 2.
                    end = Mathf.Max(end, child.EndTime);
                }
                ++i;
            }
            // One infinite child makes the whole group infinite, whatever the other children's end
            // times.
            duration = infinite ? -1.0f : end - BeginTime;
            // Always true: failing children are dropped and the group itself still counts as
            // initialized.
            return true;
        }

        protected virtual void OnStartFx()
        {
            // A leftover coroutine from an earlier run is stopped so that two run loops never
            // drive the same group.
            if (runCoroutine != null) {
                StopCoroutine(runCoroutine);
                runCoroutine = null;
            }
            // Children with no offset start in the same frame as the group, before the coroutine's
            // first step.
            startDueChildren(0);
            if (!gameObject.activeInHierarchy) {
                // Nothing can run over frames on an inactive object: the pieces end at once.
                foreach (var child in children) {
                    // Pending children are started first, so each one goes through its start
                    // before the hard stop.
                    if (child.Status == StatusT.Initialized) {
                        child.StartFromParent();
                    }
                    child.StopFx(true);
                }
                // The group reaches Stopped and OnStopped runs without waiting a frame.
                finish();
                return;
            }
            runCoroutine = StartCoroutine(run());
        }

        /// <summary>
        /// Hook that runs each time finish moves the group into Stopped; it is empty here.
        /// </summary>
        protected virtual void OnStopped()
        {
        }
        #endregion

        /// <summary>
        /// Starts each still-initialized child whose offset from this group's BeginTime is at most
        /// the elapsed time. For example, a child at 1.5 in a group at 1 starts once 0.5 seconds
        /// have passed. Children already started or stopped are skipped, so calling this every
        /// frame starts each child once.
        /// </summary>
        void startDueChildren(float elapsed)
        {
            foreach (var child in children) {
                if (child.Status == StatusT.Initialized && child.BeginTime - BeginTime <= elapsed) {
                    child.StartFromParent();
                }
            }
        }

        /// <summary>
        /// Destroyed children compare equal to null in Unity and count as done, and a group with no
        /// children is done at once.
        /// </summary>
        bool allChildrenDone()
        {
            foreach (var child in children) {
                if (child != null && !child.IsDone) {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Each frame it starts due children while Started, and only waits while Stopping. It
        /// leaves when all children are done or the status has moved on, then clears its handle and
        /// finishes.
        /// </summary>
        IEnumerator run()
        {
            while (Status == StatusT.Started || Status == StatusT.Stopping) {
                if (Status == StatusT.Started) {
                    // Elapsed time comes from Time.time, so child offsets follow the game's time
                    // scale.
                    startDueChildren(Time.time - startTime);
                }
                if (allChildrenDone()) {
                    break;
                }
                yield return null;
            }
            runCoroutine = null;
            finish();
        }

        void finish()
        {
            // The guard makes OnStopped run once, even when both run() and StopFx reach finish.
            if (Status == StatusT.Stopped) {
                return;
            }
            Status = StatusT.Stopped;
            OnStopped();
        }

        public override void StopFx(bool hardStop = false)
        {
            // A group that isn't running has nothing to pass down. One that was initialized but
            // never started is marked Stopped, so a later StartFx re-initializes it.
            if (Status != StatusT.Started && Status != StatusT.Stopping) {
                if (Status == StatusT.Initialized) {
                    Status = StatusT.Stopped;
                }
                return;
            }
            // While Stopping, run() stops starting children but keeps waiting for those that end
            // gradually.
            Status = StatusT.Stopping;
            foreach (var child in children) {
                if (child == null) {
                    continue;
                }
                // Children that never started are marked Stopped directly instead of being asked
                // to stop.
                if (child.Status == StatusT.Initialized) {
                    child.Status = StatusT.Stopped;
                } else {
                    child.StopFx(hardStop);
                }
            }
            // The group finishes now on a hard stop, when every child is already done, or when no
            // run loop is left to notice later; otherwise run() finishes it after the last child
            // ends. A later StopFx(true) while Stopping forces the finish.
            if (hardStop || allChildrenDone() || runCoroutine == null) {
                if (runCoroutine != null) {
                    StopCoroutine(runCoroutine);
                    runCoroutine = null;
                }
                finish();
            }
        }
    }
}
