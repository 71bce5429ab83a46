// Stand-in for UnityEngine.Animation, AnimationState, AnimationClip, AnimationEvent, Motion and TrackedReference (Unity engine API).
// Nothing is animated: a clip that is played completes at once, so isPlaying is false afterwards.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Motion : Object
    {
    }

    public class AnimationClip : Motion
    {
        private readonly List<AnimationEvent> clipEvents = new List<AnimationEvent>();

        public AnimationClip()
        {
        }

        private AnimationClip(AnimationClip source)
        {
            length = source.length;
            clipEvents.AddRange(source.clipEvents);
        }

        public float length { get; internal set; }

        public AnimationEvent[] events
        {
            get { return clipEvents.ToArray(); }
            set
            {
                clipEvents.Clear();
                if (value != null) clipEvents.AddRange(value);
            }
        }

        public void AddEvent(AnimationEvent evt)
        {
            if (evt != null) clipEvents.Add(evt);
        }
    }

    public class AnimationEvent
    {
        public string stringParameter { get; set; } = string.Empty;
        public float floatParameter { get; set; }
        public int intParameter { get; set; }
        public Object objectReferenceParameter { get; set; }
        public string functionName { get; set; } = string.Empty;
        public float time { get; set; }
        public AnimationState animationState { get; internal set; }
    }

    public class TrackedReference
    {
        public static implicit operator bool(TrackedReference exists)
        {
            return (object)exists != null;
        }
    }

    public sealed class AnimationState : TrackedReference
    {
        internal AnimationState(AnimationClip clip, string name)
        {
            this.clip = clip;
            this.name = name;
        }

        public bool enabled { get; set; }
        public float weight { get; set; }
        public float time { get; set; }
        public float speed { get; set; } = 1f;
        public int layer { get; set; }
        public string name { get; set; }
        public AnimationClip clip { get; private set; }
        public float length => clip != null ? clip.length : 0f;

        public float normalizedTime
        {
            get { return length > 0f ? time / length : 0f; }
            set { time = value * length; }
        }
    }

    public class Animation : Behaviour, IEnumerable
    {
        private readonly List<AnimationState> states = new List<AnimationState>();

        [field: SerializeField] public AnimationClip clip { get; set; }
        [field: SerializeField] public bool playAutomatically { get; set; } = true;

        // Every played clip has already finished.
        public bool isPlaying => false;

        public AnimationState this[string name] => find(name);

        public int GetClipCount() => states.Count;

        public bool IsPlaying(string name) => false;

        public void AddClip(AnimationClip clip, string newName)
        {
            if (clip == null) return;
            var existing = find(newName);
            if (existing != null) states.Remove(existing);
            states.Add(new AnimationState(clip, newName));
        }

        public void RemoveClip(string clipName)
        {
            var existing = find(clipName);
            if (existing != null) states.Remove(existing);
        }

        public AnimationClip GetClip(string name)
        {
            var s = find(name);
            return s != null ? s.clip : null;
        }

        public bool Play()
        {
            if (clip == null) return false;
            if (find(clip.name) == null) AddClip(clip, clip.name);
            return Play(clip.name);
        }

        public bool Play(string animation)
        {
            var s = find(animation);
            if (s == null) return false;
            foreach (var other in states)
            {
                if (other.layer == s.layer) finish(other);
            }
            finish(s);
            return true;
        }

        public void Stop()
        {
            foreach (var s in states) finish(s);
        }

        public void Stop(string name)
        {
            var s = find(name);
            if (s != null) finish(s);
        }

        public void Blend(string animation) { Blend(animation, 1f, 0.3f); }
        public void Blend(string animation, float targetWeight) { Blend(animation, targetWeight, 0.3f); }

        public void Blend(string animation, float targetWeight, float fadeLength)
        {
            var s = find(animation);
            if (s == null) return;
            // The fade completes at once.
            s.weight = targetWeight;
            s.enabled = false;
        }

        public void Rewind()
        {
            foreach (var s in states) s.time = 0f;
        }

        /// <summary>
        /// Does nothing here, while Unity applies the current state of every animation to the
        /// object.
        /// </summary>
        public void Sample()
        {
        }

        public IEnumerator GetEnumerator()
        {
            return states.ToArray().GetEnumerator();
        }

        private static void finish(AnimationState s)
        {
            s.enabled = false;
            s.weight = 0f;
            s.time = 0f;
        }

        private AnimationState find(string name)
        {
            foreach (var s in states)
            {
                if (s.name == name) return s;
            }
            return null;
        }
    }
}
