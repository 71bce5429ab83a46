// Stand-in for UnityEngine.AnimationCurve and Keyframe (Unity engine API): keyed curves evaluated by cubic Hermite interpolation.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    [Serializable]
    public struct Keyframe
    {
        private float m_Time;
        private float m_Value;
        private float m_InTangent;
        private float m_OutTangent;

        public Keyframe(float time, float value) { m_Time = time; m_Value = value; m_InTangent = 0f; m_OutTangent = 0f; }
        public Keyframe(float time, float value, float inTangent, float outTangent) { m_Time = time; m_Value = value; m_InTangent = inTangent; m_OutTangent = outTangent; }

        public float time { get { return m_Time; } set { m_Time = value; } }
        public float value { get { return m_Value; } set { m_Value = value; } }
        public float inTangent { get { return m_InTangent; } set { m_InTangent = value; } }
        public float outTangent { get { return m_OutTangent; } set { m_OutTangent = value; } }
    }

    [Serializable]
    public class AnimationCurve : IEquatable<AnimationCurve>
    {
        [SerializeField] private Keyframe[] m_Keys;

        public AnimationCurve(params Keyframe[] keys) { SetKeys(keys); }
        public AnimationCurve() { m_Keys = new Keyframe[0]; }

        private void SetKeys(Keyframe[] keys)
        {
            List<Keyframe> list = new List<Keyframe>(keys ?? new Keyframe[0]);
            list.Sort((a, b) => a.time.CompareTo(b.time));
            m_Keys = list.ToArray();
        }

        // Returns a copy, as Unity does; assign to change the curve.
        public Keyframe[] keys
        {
            get { return m_Keys == null ? new Keyframe[0] : (Keyframe[])m_Keys.Clone(); }
            set { SetKeys(value); }
        }

        public Keyframe this[int index] { get { return m_Keys[index]; } }

        public int length { get { return m_Keys == null ? 0 : m_Keys.Length; } }

        public int AddKey(float time, float value) { return AddKey(new Keyframe(time, value)); }

        public int AddKey(Keyframe key)
        {
            List<Keyframe> list = new List<Keyframe>(m_Keys ?? new Keyframe[0]);
            for (int i = 0; i < list.Count; i++)
                if (list[i].time == key.time) return -1;
            int index = list.FindIndex(k => k.time > key.time);
            if (index < 0) index = list.Count;
            list.Insert(index, key);
            m_Keys = list.ToArray();
            return index;
        }

        public int MoveKey(int index, Keyframe key)
        {
            RemoveKey(index);
            return AddKey(key);
        }

        public void RemoveKey(int index)
        {
            List<Keyframe> list = new List<Keyframe>(m_Keys);
            list.RemoveAt(index);
            m_Keys = list.ToArray();
        }

        public float Evaluate(float time)
        {
            // Times before the first key or after the last always give the end key's value in this
            // stub; Unity does this only under its default wrap modes and can also loop or
            // ping-pong the curve, which this class cannot.
            if (m_Keys == null || m_Keys.Length == 0) return 0f;
            if (m_Keys.Length == 1 || time <= m_Keys[0].time) return m_Keys[0].value;
            Keyframe last = m_Keys[m_Keys.Length - 1];
            if (time >= last.time) return last.value;
            int i = 1;
            while (i < m_Keys.Length - 1 && m_Keys[i].time < time) i++;
            Keyframe k0 = m_Keys[i - 1], k1 = m_Keys[i];
            float dt = k1.time - k0.time;
            if (dt <= 0f) return k1.value;
            if (float.IsInfinity(k0.outTangent) || float.IsInfinity(k1.inTangent)) return k0.value;
            float t = (time - k0.time) / dt;
            float t2 = t * t, t3 = t2 * t;
            float h00 = 2f * t3 - 3f * t2 + 1f;
            float h10 = t3 - 2f * t2 + t;
            float h01 = -2f * t3 + 3f * t2;
            float h11 = t3 - t2;
            return h00 * k0.value + h10 * dt * k0.outTangent + h01 * k1.value + h11 * dt * k1.inTangent;
        }

        public static AnimationCurve Constant(float timeStart, float timeEnd, float value)
        {
            return Linear(timeStart, value, timeEnd, value);
        }

        public static AnimationCurve Linear(float timeStart, float valueStart, float timeEnd, float valueEnd)
        {
            if (timeStart == timeEnd) return new AnimationCurve(new Keyframe(timeStart, valueStart));
            float tangent = (valueEnd - valueStart) / (timeEnd - timeStart);
            return new AnimationCurve(new Keyframe(timeStart, valueStart, 0f, tangent), new Keyframe(timeEnd, valueEnd, tangent, 0f));
        }

        public static AnimationCurve EaseInOut(float timeStart, float valueStart, float timeEnd, float valueEnd)
        {
            if (timeStart == timeEnd) return new AnimationCurve(new Keyframe(timeStart, valueStart));
            return new AnimationCurve(new Keyframe(timeStart, valueStart, 0f, 0f), new Keyframe(timeEnd, valueEnd, 0f, 0f));
        }

        public override bool Equals(object o) { return Equals(o as AnimationCurve); }

        public bool Equals(AnimationCurve other)
        {
            if (ReferenceEquals(other, null)) return false;
            if (ReferenceEquals(this, other)) return true;
            if (length != other.length) return false;
            for (int i = 0; i < length; i++)
            {
                Keyframe a = m_Keys[i], b = other.m_Keys[i];
                if (a.time != b.time || a.value != b.value || a.inTangent != b.inTangent || a.outTangent != b.outTangent) return false;
            }
            return true;
        }

        public override int GetHashCode()
        {
            int h = length;
            for (int i = 0; i < length; i++) h = h * 31 + m_Keys[i].time.GetHashCode() ^ m_Keys[i].value.GetHashCode();
            return h;
        }
    }
}
