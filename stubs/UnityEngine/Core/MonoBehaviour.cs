// Stand-in for UnityEngine.MonoBehaviour (Unity engine API): script base with coroutines and Invoke; lifecycle driven by EngineLoop.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public class MonoBehaviour : Behaviour
    {
        internal bool m_Awoken;
        internal bool m_Started;
        internal bool m_EnabledState;
        internal readonly List<Coroutine> m_Coroutines = new List<Coroutine>();
        internal readonly List<InvokeEntry> m_Invokes = new List<InvokeEntry>();

        internal sealed class InvokeEntry
        {
            public string MethodName;
            public double Time;
            public float RepeatRate;
            public bool Repeating;
        }

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null)
                throw new NullReferenceException("routine is null");
            if (!CanStartCoroutine())
                return null;
            return CoroutineScheduler.Start(this, routine, null);
        }

        public Coroutine StartCoroutine(string methodName)
        {
            return StartCoroutine(methodName, null);
        }

        public Coroutine StartCoroutine(string methodName, object value)
        {
            if (string.IsNullOrEmpty(methodName))
                throw new NullReferenceException("methodName is null or empty");
            if (!CanStartCoroutine())
                return null;
            MethodInfo m = Lifecycle.FindMethodByName(GetType(), methodName, value != null);
            if (m == null || !typeof(IEnumerator).IsAssignableFrom(m.ReturnType))
            {
                Debug.LogError("Coroutine '" + methodName + "' couldn't be started!");
                return null;
            }
            IEnumerator routine;
            try
            {
                routine = (IEnumerator)m.Invoke(this, m.GetParameters().Length == 0 ? null : new object[] { value });
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException ?? e, this);
                return null;
            }
            if (routine == null)
                return null;
            return CoroutineScheduler.Start(this, routine, methodName);
        }

        private bool CanStartCoroutine()
        {
            if (m_Destroyed || m_GameObject == null)
                return false;
            if (!m_GameObject.IsLive)
            {
                Debug.LogError("Coroutine couldn't be started because the the game object '" + m_GameObject.name + "' is inactive!");
                return false;
            }
            return true;
        }

        public void StopCoroutine(Coroutine routine)
        {
            if (routine == null)
                return;
            if (routine.m_Owner == this)
                CoroutineScheduler.Stop(routine);
        }

        public void StopCoroutine(IEnumerator routine)
        {
            if (routine == null)
                return;
            foreach (Coroutine c in m_Coroutines.ToArray())
                if (c.m_Routine == routine)
                    CoroutineScheduler.Stop(c);
        }

        public void StopCoroutine(string methodName)
        {
            foreach (Coroutine c in m_Coroutines.ToArray())
                if (c.m_MethodName == methodName)
                    CoroutineScheduler.Stop(c);
        }

        public void StopAllCoroutines()
        {
            CoroutineScheduler.StopAll(this);
        }

        public void Invoke(string methodName, float time)
        {
            m_Invokes.Add(new InvokeEntry { MethodName = methodName, Time = UnityEngine.Time.s_Time + time });
        }

        public void InvokeRepeating(string methodName, float time, float repeatRate)
        {
            if (repeatRate <= 0.00001f && repeatRate != 0f)
                throw new UnityException("Invoke repeat rate has to be larger than 0.00001F)");
            m_Invokes.Add(new InvokeEntry { MethodName = methodName, Time = UnityEngine.Time.s_Time + time, RepeatRate = repeatRate, Repeating = true });
        }

        public void CancelInvoke()
        {
            m_Invokes.Clear();
        }

        public void CancelInvoke(string methodName)
        {
            m_Invokes.RemoveAll(e => e.MethodName == methodName);
        }

        public bool IsInvoking()
        {
            return m_Invokes.Count > 0;
        }

        public bool IsInvoking(string methodName)
        {
            return m_Invokes.Exists(e => e.MethodName == methodName);
        }

        // Runs the invokes that are due; called once per frame by EngineLoop.
        internal void RunDueInvokes()
        {
            if (m_Invokes.Count == 0)
                return;
            foreach (InvokeEntry e in m_Invokes.ToArray())
            {
                if (m_Destroyed)
                    return;
                if (!m_Invokes.Contains(e) || UnityEngine.Time.s_Time + 1e-6 < e.Time)
                    continue;
                if (e.Repeating && e.RepeatRate > 0f)
                    e.Time += e.RepeatRate;
                else
                    m_Invokes.Remove(e);
                MethodInfo m = Lifecycle.FindMethodByName(GetType(), e.MethodName, false);
                if (m == null)
                {
                    Debug.LogError("Trying to Invoke method: " + GetType().Name + "." + e.MethodName + " couldn't be called.");
                    continue;
                }
                Lifecycle.Call(this, m, null);
            }
        }

        public static void print(object message)
        {
            Debug.Log(message);
        }
    }

    public class UnityException : Exception
    {
        public UnityException() : base("A Unity Runtime error occurred!") { }
        public UnityException(string message) : base(message) { }
        public UnityException(string message, Exception innerException) : base(message, innerException) { }
    }
}
