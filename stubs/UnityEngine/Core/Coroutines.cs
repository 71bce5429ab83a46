// Stand-in for Unity's coroutine types (Unity engine API): Coroutine, yield instructions, AsyncOperation, and the scheduler that resumes them.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class YieldInstruction
    {
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal MonoBehaviour m_Owner;
        internal IEnumerator m_Routine;
        internal string m_MethodName;
        internal bool m_Done;
        internal CoroutineScheduler.WaitKind m_Wait;
        internal object m_WaitObject;
        internal double m_ResumeTime;
        internal int m_ResumeFrame;
        internal Coroutine m_Child;

        internal Coroutine() { }
    }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal float m_Seconds;

        public WaitForSeconds(float seconds) { m_Seconds = seconds; }
    }

    public sealed class WaitForEndOfFrame : YieldInstruction
    {
    }

    /// <summary>
    /// This stub has no fixed-update step: SetWait treats a yielded WaitForFixedUpdate like any
    /// unrecognised value and resumes the coroutine after the next Update, whereas Unity resumes it
    /// after the next FixedUpdate.
    /// </summary>
    public sealed class WaitForFixedUpdate : YieldInstruction
    {
    }

    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }

        public object Current { get { return null; } }

        public bool MoveNext() { return keepWaiting; }

        public virtual void Reset() { }
    }

    public class WaitForSecondsRealtime : CustomYieldInstruction
    {
        private double m_WaitUntilTime = -1;

        public float waitTime { get; set; }

        public WaitForSecondsRealtime(float time) { waitTime = time; }

        // Measured on the engine's unscaled clock, which EngineLoop advances per frame.
        public override bool keepWaiting
        {
            get
            {
                if (m_WaitUntilTime < 0)
                    m_WaitUntilTime = Time.s_UnscaledTime + waitTime;
                bool wait = Time.s_UnscaledTime + 1e-6 < m_WaitUntilTime;
                if (!wait)
                    m_WaitUntilTime = -1;
                return wait;
            }
        }

        public override void Reset() { m_WaitUntilTime = -1; }
    }

    public sealed class WaitUntil : CustomYieldInstruction
    {
        private readonly Func<bool> m_Predicate;

        public WaitUntil(Func<bool> predicate) { m_Predicate = predicate; }

        public override bool keepWaiting { get { return !m_Predicate(); } }
    }

    public sealed class WaitWhile : CustomYieldInstruction
    {
        private readonly Func<bool> m_Predicate;

        public WaitWhile(Func<bool> predicate) { m_Predicate = predicate; }

        public override bool keepWaiting { get { return m_Predicate(); } }
    }

    public class AsyncOperation : YieldInstruction
    {
        private volatile bool m_IsDone;
        private float m_Progress;
        private bool m_CompletedRaised;
        private Action<AsyncOperation> m_Completed;

        public AsyncOperation() { allowSceneActivation = true; }

        public bool isDone { get { return m_IsDone; } }
        public float progress { get { return m_IsDone ? 1f : m_Progress; } }
        public int priority { get; set; }
        public bool allowSceneActivation { get; set; }

        public event Action<AsyncOperation> completed
        {
            add
            {
                if (m_IsDone && m_CompletedRaised)
                {
                    value(this);
                    return;
                }
                m_Completed += value;
            }
            remove { m_Completed -= value; }
        }

        // For engine code deriving from AsyncOperation: report progress and completion.
        // Completion may come from any thread; the completed event is raised on the main thread.
        protected internal void SetProgress(float value) { m_Progress = value; }

        protected internal void MarkDone()
        {
            if (m_IsDone)
                return;
            m_Progress = 1f;
            m_IsDone = true;
            if (EngineLoop.IsMainThread)
                RaiseCompleted();
            else
                EngineLoop.PostToMainThread(RaiseCompleted);
        }

        private void RaiseCompleted()
        {
            if (m_CompletedRaised)
                return;
            m_CompletedRaised = true;
            Action<AsyncOperation> handlers = m_Completed;
            m_Completed = null;
            if (handlers == null)
                return;
            try
            {
                handlers(this);
            }
            catch (Exception e)
            {
                Debug.LogException(e);
            }
        }
    }

    // Runs coroutines with Unity's resume rules: null/WaitForSeconds/custom waits resume after Update,
    // WaitForEndOfFrame at the frame's end, nested routines and AsyncOperations when they finish.
    internal static class CoroutineScheduler
    {
        internal enum WaitKind { NextFrame, Seconds, EndOfFrame, Routine, Custom, Async }

        private static readonly List<Coroutine> s_Active = new List<Coroutine>();

        internal static Coroutine Start(MonoBehaviour owner, IEnumerator routine, string methodName)
        {
            Coroutine c = new Coroutine { m_Owner = owner, m_Routine = routine, m_MethodName = methodName };
            s_Active.Add(c);
            owner.m_Coroutines.Add(c);
            Step(c);
            return c;
        }

        internal static void Stop(Coroutine c)
        {
            if (c.m_Done)
                return;
            Finish(c);
        }

        internal static void StopAll(MonoBehaviour owner)
        {
            if (owner.m_Coroutines.Count == 0)
                return;
            foreach (Coroutine c in owner.m_Coroutines.ToArray())
                Stop(c);
        }

        internal static void Clear()
        {
            foreach (Coroutine c in s_Active)
                c.m_Done = true;
            s_Active.Clear();
        }

        private static void Finish(Coroutine c)
        {
            c.m_Done = true;
            s_Active.Remove(c);
            if (c.m_Owner != null)
                c.m_Owner.m_Coroutines.Remove(c);
            if (c.m_Child != null && !c.m_Child.m_Done)
                Finish(c.m_Child);
            c.m_Child = null;
        }

        private static void Step(Coroutine c)
        {
            if (c.m_Done)
                return;
            c.m_Child = null;
            bool more;
            try
            {
                more = c.m_Routine.MoveNext();
            }
            catch (Exception e)
            {
                Debug.LogException(e, c.m_Owner);
                Finish(c);
                return;
            }
            if (c.m_Done)
                return;
            if (!more)
            {
                Finish(c);
                return;
            }
            SetWait(c, c.m_Routine.Current);
        }

        private static void SetWait(Coroutine c, object y)
        {
            int frame = EngineLoop.s_FrameIndex;
            c.m_WaitObject = y;
            c.m_ResumeFrame = frame + 1;
            if (y == null)
            {
                c.m_Wait = WaitKind.NextFrame;
            }
            else if (y is WaitForSeconds)
            {
                c.m_Wait = WaitKind.Seconds;
                c.m_ResumeTime = Time.s_Time + ((WaitForSeconds)y).m_Seconds;
            }
            else if (y is WaitForEndOfFrame)
            {
                c.m_Wait = WaitKind.EndOfFrame;
                if (EngineLoop.s_InFrame && !EngineLoop.s_PastEndOfFrame)
                    c.m_ResumeFrame = frame;
            }
            else if (y is Coroutine)
            {
                c.m_Wait = WaitKind.Routine;
                c.m_ResumeFrame = frame;
            }
            else if (y is AsyncOperation)
            {
                c.m_Wait = WaitKind.Async;
                c.m_ResumeFrame = frame;
            }
            else if (y is CustomYieldInstruction)
            {
                c.m_Wait = WaitKind.Custom;
                PollCustom(c);
            }
            else if (y is IEnumerator)
            {
                Coroutine child = Start(c.m_Owner, (IEnumerator)y, null);
                if (c.m_Done)
                    return;
                c.m_Child = child;
                c.m_Wait = WaitKind.Routine;
                c.m_WaitObject = child;
                c.m_ResumeFrame = frame;
            }
            else
            {
                c.m_Wait = WaitKind.NextFrame;
            }
        }

        // Returns whether the custom instruction still holds the coroutine; a throwing predicate ends the coroutine.
        private static bool PollCustom(Coroutine c)
        {
            try
            {
                return ((CustomYieldInstruction)c.m_WaitObject).keepWaiting;
            }
            catch (Exception e)
            {
                Debug.LogException(e, c.m_Owner);
                Finish(c);
                return true;
            }
        }

        private static bool Ready(Coroutine c)
        {
            if (EngineLoop.s_FrameIndex < c.m_ResumeFrame)
                return false;
            switch (c.m_Wait)
            {
                case WaitKind.NextFrame: return true;
                case WaitKind.Seconds: return Time.s_Time + 1e-6 >= c.m_ResumeTime;
                case WaitKind.Routine: return ((Coroutine)c.m_WaitObject).m_Done;
                case WaitKind.Async: return ((AsyncOperation)c.m_WaitObject).isDone;
                case WaitKind.Custom: return !PollCustom(c) && !c.m_Done;
                default: return false;
            }
        }

        internal static void RunUpdatePhase()
        {
            if (s_Active.Count == 0)
                return;
            foreach (Coroutine c in s_Active.ToArray())
            {
                if (c.m_Done || c.m_Wait == WaitKind.EndOfFrame)
                    continue;
                if (Ready(c))
                    Step(c);
            }
        }

        internal static void RunEndOfFramePhase()
        {
            if (s_Active.Count == 0)
                return;
            foreach (Coroutine c in s_Active.ToArray())
            {
                if (c.m_Done || c.m_Wait != WaitKind.EndOfFrame || EngineLoop.s_FrameIndex < c.m_ResumeFrame)
                    continue;
                Step(c);
            }
        }
    }
}
