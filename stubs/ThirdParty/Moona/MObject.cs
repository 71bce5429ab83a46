// Stand-in for the Moona audio middleware's sound assets (MObject, Moona.MPlayable, Moona.MSound, Moona.MHandle): plays nothing, but each play yields a handle that reports playing for the clip's length.
using System.Collections.Generic;
using UnityEngine;

// The base of every Moona asset; the game refers to it from files that import neither Moona nor Caldavo, so it lives in the global namespace.
public class MObject : ScriptableObject
{
    public virtual Moona.MHandle Play2D(float delay = 0f, float duration = -1f, float volume = 1f, float fadeInTime = 0f)
    {
        return Moona.MHandle.Start(this, null, Vector3.zero, delay, duration, volume);
    }

    public virtual Moona.MHandle Play(Transform parent, float delay = 0f, float duration = -1f, float volume = 1f, float fadeInTime = 0f)
    {
        return Moona.MHandle.Start(this, parent, parent != null ? parent.position : Vector3.zero, delay, duration, volume);
    }

    public virtual Moona.MHandle Play(Vector3 position, float delay = 0f, float duration = -1f, float volume = 1f, float fadeInTime = 0f)
    {
        return Moona.MHandle.Start(this, null, position, delay, duration, volume);
    }

    // Seconds one play lasts when no duration is given.
    internal virtual float PlayLength { get { return 0f; } }
}

public static class MObjectExtension
{
    public static Moona.MHandle Play2D(MObject obj, float delay, float duration, float volume, float fadeInTime)
    {
        return obj != null ? obj.Play2D(delay, duration, volume, fadeInTime) : null;
    }
}

namespace Moona
{
    public class MPlayable : MObject
    {
        [SerializeField] private float length;

        // Length in seconds of the underlying clip(s).
        public float Length { get { return length; } set { length = value; } }

        internal override float PlayLength { get { return length; } }
    }

    public class MSound : MPlayable
    {
        public void Stop()
        {
            MHandle.StopAll(this, 0f);
        }

        public void Stop(MUtil.StopMode stopMode, float time, MUtil.EasingCurve curve)
        {
            MHandle.StopAll(this, stopMode == MUtil.StopMode.Immediate ? 0f : time);
        }
    }

    // One play of an MObject. Nothing is audible; the handle counts as playing from the end of
    // its delay until its length has passed (Time.time), or until stopped (after a fade).
    public class MHandle
    {
        private static readonly List<MHandle> active = new List<MHandle>();

        private float endTime;

        public MObject Source { get; private set; }
        public Transform Parent { get; private set; }
        public Vector3 Position { get; private set; }
        public float Volume { get; set; }

        internal static MHandle Start(MObject source, Transform parent, Vector3 position, float delay, float duration, float volume)
        {
            float length = duration >= 0f ? duration : source.PlayLength;
            MHandle h = new MHandle
            {
                Source = source,
                Parent = parent,
                Position = position,
                Volume = volume,
                endTime = Time.time + Mathf.Max(0f, delay) + Mathf.Max(0f, length),
            };
            lock (active)
            {
                active.RemoveAll(x => !x.IsPlaying());
                active.Add(h);
            }
            return h;
        }

        internal static void StopAll(MObject source, float fadeTime)
        {
            lock (active)
            {
                foreach (MHandle h in active)
                    if (h.Source == source) h.Stop(fadeTime);
                active.RemoveAll(x => !x.IsPlaying());
            }
        }

        public bool IsPlaying() { return Time.time < endTime; }

        // fadeTime < 0 uses the sound's default fade (none here); 0 stops at once.
        public void Stop(float fadeTime = -1f)
        {
            float stopAt = Time.time + Mathf.Max(0f, fadeTime);
            if (stopAt < endTime) endTime = stopAt;
        }
    }
}
