// Stand-in for UnityEngine.Animator and its kin (Unity engine API): parameters are held in dictionaries; nothing is drawn. A state whose
// controller has a clip of that name (entered by Play, or by a trigger of the state's name) runs for the clip's length, advanced each
// frame, and fires the clip's AnimationEvents on the Animator's GameObject; any other state is at once finished.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public class RuntimeAnimatorController : Object
    {
        private AnimationClip[] clips = new AnimationClip[0];
        private AnimatorControllerParameter[] controllerParameters = new AnimatorControllerParameter[0];

        public RuntimeAnimatorController()
        {
        }

        private RuntimeAnimatorController(RuntimeAnimatorController source)
        {
            clips = (AnimationClip[])source.clips.Clone();
            controllerParameters = (AnimatorControllerParameter[])source.controllerParameters.Clone();
        }

        public AnimationClip[] animationClips
        {
            get { return clips; }
            internal set { clips = value ?? new AnimationClip[0]; }
        }

        // The parameters the controller declares (a blank placeholder controller declares none).
        internal AnimatorControllerParameter[] Parameters
        {
            get { return controllerParameters; }
            set { controllerParameters = value ?? new AnimatorControllerParameter[0]; }
        }
    }

    public class AnimatorControllerParameter
    {
        internal string m_Name = string.Empty;
        internal AnimatorControllerParameterType m_Type;
        internal float m_DefaultFloat;
        internal int m_DefaultInt;
        internal bool m_DefaultBool;

        public string name
        {
            get { return m_Name; }
            set { m_Name = value ?? string.Empty; }
        }

        public int nameHash => Animator.StringToHash(m_Name);

        public AnimatorControllerParameterType type
        {
            get { return m_Type; }
            set { m_Type = value; }
        }

        public float defaultFloat
        {
            get { return m_DefaultFloat; }
            set { m_DefaultFloat = value; }
        }

        public int defaultInt
        {
            get { return m_DefaultInt; }
            set { m_DefaultInt = value; }
        }

        public bool defaultBool
        {
            get { return m_DefaultBool; }
            set { m_DefaultBool = value; }
        }
    }

    public struct AnimatorStateInfo
    {
        internal int m_FullPath;
        internal int m_Name;
        internal int m_Path;
        internal float m_NormalizedTime;
        internal float m_Length;
        internal float m_Speed;
        internal bool m_Loop;

        public bool IsName(string name)
        {
            int hash = Animator.StringToHash(name);
            return hash == m_FullPath || hash == m_Name || hash == m_Path;
        }

        public int fullPathHash => m_FullPath;
        public int shortNameHash => m_Name;
        public int nameHash => m_Path;
        public float normalizedTime => m_NormalizedTime;
        public float length => m_Length;
        public float speed => m_Speed;
        /// <summary>
        /// m_Loop is never set by this stub, so loop is always false, while Unity reports whether
        /// the current state loops.
        /// </summary>
        public bool loop => m_Loop;
    }

    public abstract class StateMachineBehaviour : ScriptableObject
    {
        /// <summary>
        /// This stub's Animator never calls these three methods, while Unity calls them as a state
        /// is entered, updated each frame and left.
        /// </summary>
        public virtual void OnStateEnter(Animator animator, AnimatorStateInfo stateInfo, int layerIndex) { }
        public virtual void OnStateUpdate(Animator animator, AnimatorStateInfo stateInfo, int layerIndex) { }
        public virtual void OnStateExit(Animator animator, AnimatorStateInfo stateInfo, int layerIndex) { }
    }

    public class Animator : Behaviour
    {
        private readonly Dictionary<int, float> floats = new Dictionary<int, float>();
        private readonly Dictionary<int, int> ints = new Dictionary<int, int>();
        private readonly Dictionary<int, bool> bools = new Dictionary<int, bool>();
        private readonly HashSet<int> triggers = new HashSet<int>();
        private readonly Dictionary<int, int> stateByLayer = new Dictionary<int, int>();
        private readonly List<StateMachineBehaviour> behaviours = new List<StateMachineBehaviour>();
        private readonly Dictionary<int, PlayingState> playing = new Dictionary<int, PlayingState>();
        [SerializeField] private RuntimeAnimatorController controller;

        // Animators with a clip state still running; the engine loop advances them each frame.
        private static readonly List<Animator> s_Running = new List<Animator>();

        // A layer's current state played from a clip: its time in seconds and the time up to which events have fired.
        private sealed class PlayingState
        {
            public AnimationClip Clip;
            public float Time;
            public float FiredUpTo;
        }

        [field: SerializeField] public float speed { get; set; } = 1f;

        public RuntimeAnimatorController runtimeAnimatorController
        {
            get { return controller; }
            set
            {
                controller = value;
                Rebind();
            }
        }

        public bool isInitialized => isActiveAndEnabled;

        public AnimatorControllerParameter[] parameters
        {
            get
            {
                var declared = controller != null ? controller.Parameters : new AnimatorControllerParameter[0];
                var copy = new AnimatorControllerParameter[declared.Length];
                Array.Copy(declared, copy, declared.Length);
                return copy;
            }
        }

        public int parameterCount => controller != null ? controller.Parameters.Length : 0;

        public static int StringToHash(string name)
        {
            // Unity hashes names with CRC32; a stable CRC32 keeps hashes equal for equal names.
            if (name == null)
            {
                return 0;
            }
            uint crc = 0xFFFFFFFFu;
            foreach (byte b in System.Text.Encoding.UTF8.GetBytes(name))
            {
                crc ^= b;
                for (int k = 0; k < 8; k++)
                {
                    crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xEDB88320u : crc >> 1;
                }
            }
            return (int)(crc ^ 0xFFFFFFFFu);
        }

        public void SetFloat(string name, float value) { SetFloat(StringToHash(name), value); }
        public void SetFloat(int id, float value) { floats[id] = value; }
        public float GetFloat(string name) { return GetFloat(StringToHash(name)); }
        public float GetFloat(int id)
        {
            float v;
            if (floats.TryGetValue(id, out v)) return v;
            var p = find(id);
            return p != null ? p.defaultFloat : 0f;
        }

        public void SetInteger(string name, int value) { SetInteger(StringToHash(name), value); }
        public void SetInteger(int id, int value) { ints[id] = value; }
        public int GetInteger(string name) { return GetInteger(StringToHash(name)); }
        public int GetInteger(int id)
        {
            int v;
            if (ints.TryGetValue(id, out v)) return v;
            var p = find(id);
            return p != null ? p.defaultInt : 0;
        }

        public void SetBool(string name, bool value) { SetBool(StringToHash(name), value); }
        public void SetBool(int id, bool value) { bools[id] = value; }
        public bool GetBool(string name) { return GetBool(StringToHash(name)); }
        public bool GetBool(int id)
        {
            bool v;
            if (bools.TryGetValue(id, out v)) return v;
            var p = find(id);
            return p != null && p.defaultBool;
        }

        public void SetTrigger(string name) { SetTrigger(StringToHash(name)); }
        public void SetTrigger(int id)
        {
            // A trigger named like one of the controller's clip states moves into that state and is consumed.
            if (findClip(id) != null)
            {
                triggers.Remove(id);
                Play(id, -1, float.NegativeInfinity);
                return;
            }
            triggers.Add(id);
        }
        public void ResetTrigger(string name) { ResetTrigger(StringToHash(name)); }
        public void ResetTrigger(int id) { triggers.Remove(id); }

        // Whether a trigger is set and not yet consumed or reset (no transition consumes one here).
        internal bool IsTriggerSet(int id) { return triggers.Contains(id); }

        public void Play(string stateName) { Play(StringToHash(stateName), -1, float.NegativeInfinity); }
        public void Play(string stateName, int layer) { Play(StringToHash(stateName), layer, float.NegativeInfinity); }
        public void Play(string stateName, int layer, float normalizedTime) { Play(StringToHash(stateName), layer, normalizedTime); }
        public void Play(int stateNameHash) { Play(stateNameHash, -1, float.NegativeInfinity); }
        public void Play(int stateNameHash, int layer) { Play(stateNameHash, layer, float.NegativeInfinity); }
        public void Play(int stateNameHash, int layer, float normalizedTime)
        {
            // A layer of -1 always means layer 0 here, while Unity plays the first state of that
            // name found on any layer.
            int l = layer < 0 ? 0 : layer;
            stateByLayer[l] = stateNameHash;
            AnimationClip clip = findClip(stateNameHash);
            if (clip == null || clip.length <= 0f)
            {
                playing.Remove(l);
                return;
            }
            // Negative infinity, like NaN and positive infinity, always restarts the clip at time
            // 0 here, while Unity keeps a state that is already playing at its current time.
            float start = float.IsInfinity(normalizedTime) || float.IsNaN(normalizedTime) ? 0f : Mathf.Clamp01(normalizedTime) * clip.length;
            // Events at the start time fire on the first update.
            playing[l] = new PlayingState { Clip = clip, Time = start, FiredUpTo = start - 1e-6f };
            if (!s_Running.Contains(this))
                s_Running.Add(this);
        }

        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex)
        {
            int state;
            stateByLayer.TryGetValue(layerIndex, out state);
            var info = new AnimatorStateInfo();
            // All three hashes hold the hash of the bare state name, so IsName and fullPathHash do
            // not match a "Layer.State" path as they do in Unity.
            info.m_FullPath = state;
            info.m_Name = state;
            info.m_Path = state;
            info.m_Speed = speed;
            PlayingState ps;
            if (playing.TryGetValue(layerIndex, out ps) && ps.Clip.length > 0f)
            {
                info.m_NormalizedTime = ps.Time / ps.Clip.length;
                info.m_Length = ps.Clip.length;
                return info;
            }
            // A state without a clip is finished as soon as it is entered.
            info.m_NormalizedTime = 1f;
            info.m_Length = 0f;
            return info;
        }

        public T GetBehaviour<T>() where T : StateMachineBehaviour
        {
            foreach (var b in behaviours)
            {
                var t = b as T;
                if (t != null) return t;
            }
            // The controller's behaviours are not known here; one instance per type stands in for them.
            var created = ScriptableObject.CreateInstance<T>();
            behaviours.Add(created);
            return created;
        }

        public T[] GetBehaviours<T>() where T : StateMachineBehaviour
        {
            var list = new List<T>();
            foreach (var b in behaviours)
            {
                var t = b as T;
                if (t != null) list.Add(t);
            }
            return list.ToArray();
        }

        public void Rebind()
        {
            floats.Clear();
            ints.Clear();
            bools.Clear();
            triggers.Clear();
            stateByLayer.Clear();
            playing.Clear();
        }

        // Evaluates the animator by deltaTime: running clip states advance and fire the events they pass.
        public void Update(float deltaTime)
        {
            if (m_Destroyed || !isActiveAndEnabled)
                return;
            var layers = new List<int>(playing.Keys);
            foreach (int layer in layers)
            {
                PlayingState ps;
                if (!playing.TryGetValue(layer, out ps) || ps.FiredUpTo >= ps.Clip.length)
                    continue;
                ps.Time = Math.Min(ps.Clip.length, Math.Max(0f, ps.Time + deltaTime * speed));
                float from = ps.FiredUpTo;
                ps.FiredUpTo = ps.Time;
                foreach (AnimationEvent e in ps.Clip.events)
                {
                    if (e.time > from && e.time <= ps.Time)
                    {
                        fire(e);
                        if (m_Destroyed)
                            return;
                        PlayingState now;
                        // An event handler may have moved the layer to another state.
                        if (!playing.TryGetValue(layer, out now) || now != ps)
                            break;
                    }
                }
            }
        }

        // Whether some layer still runs a clip.
        private bool isRunning()
        {
            foreach (PlayingState ps in playing.Values)
                if (ps.FiredUpTo < ps.Clip.length)
                    return true;
            return false;
        }

        // One frame for every animator running a clip (called by the engine loop after Update).
        internal static void UpdateRunning(float deltaTime)
        {
            foreach (Animator a in s_Running.ToArray())
                a.Update(deltaTime);
            s_Running.RemoveAll(a => a.m_Destroyed || !a.isRunning());
        }

        internal static void ResetRunning()
        {
            s_Running.Clear();
        }

        // As Unity does, an event calls the method of that name on every script of the GameObject,
        // passing the parameter its signature takes (float, int, string, object or the event itself).
        private void fire(AnimationEvent e)
        {
            bool received = false;
            foreach (MonoBehaviour mb in gameObject.GetComponents<MonoBehaviour>())
            {
                if (mb == null || mb.m_Destroyed || !mb.isActiveAndEnabled)
                    continue;
                MethodInfo m = Lifecycle.FindMethodByName(mb.GetType(), e.functionName, true);
                if (m == null)
                    continue;
                received = true;
                ParameterInfo[] ps = m.GetParameters();
                object[] args = null;
                if (ps.Length == 1)
                {
                    Type t = ps[0].ParameterType;
                    object arg;
                    if (t == typeof(float)) arg = e.floatParameter;
                    else if (t == typeof(int)) arg = e.intParameter;
                    else if (t == typeof(string)) arg = e.stringParameter;
                    else if (t == typeof(AnimationEvent)) arg = e;
                    else if (t.IsEnum) arg = Enum.ToObject(t, e.intParameter);
                    else if (typeof(Object).IsAssignableFrom(t)) arg = t.IsInstanceOfType(e.objectReferenceParameter) ? e.objectReferenceParameter : null;
                    else continue;
                    args = new object[] { arg };
                }
                Lifecycle.Call(mb, m, args);
            }
            if (!received)
                Debug.LogError("'" + name + "' AnimationEvent '" + e.functionName + "' has no receiver! Are you missing a component?");
        }

        private AnimationClip findClip(int stateNameHash)
        {
            if (controller == null)
                return null;
            // A state is found here by the name of its clip, while in Unity states are named in
            // the controller apart from the clips they play.
            foreach (AnimationClip clip in controller.animationClips)
                if (clip != null && StringToHash(clip.name) == stateNameHash)
                    return clip;
            return null;
        }

        private AnimatorControllerParameter find(int id)
        {
            if (controller == null) return null;
            foreach (var p in controller.Parameters)
            {
                if (p.nameHash == id) return p;
            }
            return null;
        }
    }
}
