// Stand-in for UnityEngine.Events (Unity engine API): UnityAction delegates and UnityEvent with runtime listeners.
using System;
using System.Collections.Generic;

namespace UnityEngine.Events
{
    /// <summary>
    /// Listeners sit in one list in the base class, and each Invoke casts every snapshot entry back
    /// to its delegate type.
    /// </summary>
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);

    [Serializable]
    public abstract class UnityEventBase
    {
        // Runtime listeners are not serialized: each copy of an event starts with none.
        [NonSerialized]
        private List<Delegate> m_Calls = new List<Delegate>();

        private List<Delegate> Calls
        {
            get
            {
                if (m_Calls == null)
                    m_Calls = new List<Delegate>();
                return m_Calls;
            }
        }

        protected void AddCall(Delegate call)
        {
            if (call != null)
                Calls.Add(call);
        }

        protected void RemoveCall(Delegate call)
        {
            if (call != null)
                Calls.RemoveAll(c => c.Equals(call));
        }

        // A snapshot, so listeners added or removed while invoking take effect on the next Invoke.
        protected Delegate[] PrepareInvoke()
        {
            return Calls.ToArray();
        }

        public void RemoveAllListeners()
        {
            Calls.Clear();
        }

        /// <summary>
        /// Always 0 in this stub, which keeps no persistent listeners, whereas Unity counts the
        /// calls set up in the Inspector.
        /// </summary>
        public int GetPersistentEventCount()
        {
            return 0;
        }

        public override string ToString()
        {
            return base.ToString() + " " + GetType().FullName;
        }
    }

    [Serializable]
    public class UnityEvent : UnityEventBase
    {
        public UnityEvent() { }

        public void AddListener(UnityAction call) { AddCall(call); }
        public void RemoveListener(UnityAction call) { RemoveCall(call); }

        public void Invoke()
        {
            foreach (Delegate d in PrepareInvoke())
                ((UnityAction)d)();
        }
    }

    [Serializable]
    public class UnityEvent<T0> : UnityEventBase
    {
        public UnityEvent() { }

        public void AddListener(UnityAction<T0> call) { AddCall(call); }
        public void RemoveListener(UnityAction<T0> call) { RemoveCall(call); }

        public void Invoke(T0 arg0)
        {
            foreach (Delegate d in PrepareInvoke())
                ((UnityAction<T0>)d)(arg0);
        }
    }
}
