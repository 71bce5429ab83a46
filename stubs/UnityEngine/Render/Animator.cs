// Stand-in for UnityEngine.Animator and its kin (Unity engine API): parameters are held in dictionaries; nothing is animated, so a played state is at once finished.
using System;
using System.Collections.Generic;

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
        public bool loop => m_Loop;
    }

    public abstract class StateMachineBehaviour : ScriptableObject
    {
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
        [SerializeField] private RuntimeAnimatorController controller;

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
        public void SetTrigger(int id) { triggers.Add(id); }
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
            stateByLayer[layer < 0 ? 0 : layer] = stateNameHash;
        }

        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex)
        {
            int state;
            stateByLayer.TryGetValue(layerIndex, out state);
            var info = new AnimatorStateInfo();
            info.m_FullPath = state;
            info.m_Name = state;
            info.m_Path = state;
            // Nothing is animated: a state is finished as soon as it is entered.
            info.m_NormalizedTime = 1f;
            info.m_Length = 0f;
            info.m_Speed = speed;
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
        }

        public void Update(float deltaTime)
        {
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
