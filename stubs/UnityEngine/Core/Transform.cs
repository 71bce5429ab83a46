// Stand-in for UnityEngine.Transform (Unity engine API): hierarchy and local/world position, rotation and scale.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Transform : Component, IEnumerable
    {
        internal Vector3 m_LocalPosition = Vector3.zero;
        internal Quaternion m_LocalRotation = Quaternion.identity;
        internal Vector3 m_LocalScale = Vector3.one;
        private Transform m_Parent;
        private readonly List<Transform> m_Children = new List<Transform>();
        private bool m_HasChanged = true;

        protected Transform() { }

        // Takes position, rotation, scale and place in the hierarchy of the transform this one replaces.
        internal virtual void TakeOver(Transform old)
        {
            m_LocalPosition = old.localPosition;
            m_LocalRotation = old.m_LocalRotation;
            m_LocalScale = old.m_LocalScale;
            m_Parent = old.m_Parent;
            if (m_Parent != null)
                m_Parent.m_Children[m_Parent.m_Children.IndexOf(old)] = this;
            foreach (Transform c in old.m_Children)
            {
                c.m_Parent = this;
                m_Children.Add(c);
            }
            old.m_Children.Clear();
            old.m_Parent = null;
        }

        // Copies the local state of an original (Instantiate).
        internal virtual void CopyLocalFrom(Transform src)
        {
            m_LocalPosition = src.m_LocalPosition;
            m_LocalRotation = src.m_LocalRotation;
            m_LocalScale = src.m_LocalScale;
        }

        internal List<Transform> ChildrenList { get { return m_Children; } }
        internal Transform[] ChildrenSnapshot() { return m_Children.ToArray(); }

        // ---- hierarchy ----

        public Transform parent
        {
            get { return m_Parent; }
            set { SetParent(value, true); }
        }

        public Transform root
        {
            get
            {
                Transform t = this;
                while (t.m_Parent != null)
                    t = t.m_Parent;
                return t;
            }
        }

        public int childCount { get { return m_Children.Count; } }

        public Transform GetChild(int index)
        {
            if (index < 0 || index >= m_Children.Count)
                throw new UnityException("Transform child out of bounds");
            return m_Children[index];
        }

        public void SetParent(Transform p)
        {
            SetParent(p, true);
        }

        public void SetParent(Transform parent, bool worldPositionStays)
        {
            if (parent == m_Parent)
                return;
            if ((object)parent != null && parent.m_Destroyed)
                parent = null;
            if (parent != null && parent.IsChildOf(this))
            {
                Debug.LogError("Can't set the parent of '" + name + "' to one of its own children.");
                return;
            }
            Vector3 worldPos = position;
            Quaternion worldRot = rotation;
            Vector3 worldScale = lossyScale;
            bool wasLive = gameObject.IsLive;

            SendToSubtree("OnBeforeTransformParentChanged");
            Transform oldParent = m_Parent;
            if (oldParent != null)
                oldParent.m_Children.Remove(this);
            else
                SceneManagement.SceneManager.UnregisterRoot(gameObject);
            m_Parent = parent;
            if (parent != null)
            {
                parent.m_Children.Add(this);
                SetSceneRecursive(parent.gameObject.m_SceneHandle);
            }
            else
            {
                SceneManagement.SceneManager.RegisterRoot(gameObject);
            }

            if (worldPositionStays)
            {
                rotation = worldRot;
                Vector3 ps = parent == null ? Vector3.one : parent.lossyScale;
                m_LocalScale = new Vector3(SafeDiv(worldScale.x, ps.x), SafeDiv(worldScale.y, ps.y), SafeDiv(worldScale.z, ps.z));
                position = worldPos;
            }
            MarkChanged();

            if (oldParent != null && !oldParent.m_Destroyed)
                Lifecycle.SendToGameObject(oldParent.gameObject, "OnTransformChildrenChanged");
            if (parent != null)
                Lifecycle.SendToGameObject(parent.gameObject, "OnTransformChildrenChanged");
            SendToSubtree("OnTransformParentChanged");
            if (gameObject.IsLive != wasLive)
                Lifecycle.UpdateActivation(gameObject);
            OnHierarchyChangedInternal();
        }

        // Removes this transform from its parent without lifecycle messages (destruction).
        internal void DetachFromParent()
        {
            if (m_Parent != null)
                m_Parent.m_Children.Remove(this);
            m_Parent = null;
        }

        // Links a clone under its parent without messages or scene changes (Instantiate).
        internal void AttachChildRaw(Transform child)
        {
            child.m_Parent = this;
            m_Children.Add(child);
        }

        internal void SetSceneRecursive(int sceneHandle)
        {
            gameObject.m_SceneHandle = sceneHandle;
            foreach (Transform c in m_Children)
                c.SetSceneRecursive(sceneHandle);
        }

        internal virtual void OnHierarchyChangedInternal() { }

        private void SendToSubtree(string message)
        {
            Lifecycle.SendToGameObject(gameObject, message);
            foreach (Transform c in m_Children.ToArray())
                c.SendToSubtree(message);
        }

        public void DetachChildren()
        {
            foreach (Transform c in m_Children.ToArray())
                c.SetParent(null, true);
        }

        public Transform Find(string n)
        {
            if (n == null)
                return null;
            Transform current = this;
            foreach (string part in n.Split('/'))
            {
                if (part.Length == 0)
                    continue;
                Transform next = null;
                foreach (Transform c in current.m_Children)
                {
                    if (c.name == part)
                    {
                        next = c;
                        break;
                    }
                }
                if (next == null)
                    return null;
                current = next;
            }
            return current;
        }

        public bool IsChildOf(Transform parent)
        {
            for (Transform t = this; t != null; t = t.m_Parent)
                if (t == parent)
                    return true;
            return false;
        }

        public int GetSiblingIndex()
        {
            return m_Parent == null ? SceneManagement.SceneManager.RootIndex(gameObject) : m_Parent.m_Children.IndexOf(this);
        }

        public void SetSiblingIndex(int index)
        {
            if (m_Parent == null)
            {
                SceneManagement.SceneManager.SetRootIndex(gameObject, index);
                return;
            }
            List<Transform> list = m_Parent.m_Children;
            list.Remove(this);
            if (index < 0) index = 0;
            if (index > list.Count) index = list.Count;
            list.Insert(index, this);
            Lifecycle.SendToGameObject(m_Parent.gameObject, "OnTransformChildrenChanged");
        }

        public void SetAsFirstSibling() { SetSiblingIndex(0); }

        public void SetAsLastSibling() { SetSiblingIndex(int.MaxValue); }

        public IEnumerator GetEnumerator()
        {
            for (int i = 0; i < m_Children.Count; i++)
                yield return m_Children[i];
        }

        // ---- local and world state ----

        public bool hasChanged
        {
            get { return m_HasChanged; }
            set { m_HasChanged = value; }
        }

        internal void MarkChanged()
        {
            m_HasChanged = true;
            foreach (Transform c in m_Children)
                c.MarkChanged();
        }

        internal virtual Vector3 GetLocalPositionCore() { return m_LocalPosition; }
        internal virtual void SetLocalPositionCore(Vector3 value) { m_LocalPosition = value; }

        public Vector3 localPosition
        {
            get { return GetLocalPositionCore(); }
            set
            {
                SetLocalPositionCore(value);
                MarkChanged();
            }
        }

        public Quaternion localRotation
        {
            get { return m_LocalRotation; }
            set
            {
                m_LocalRotation = Quaternion.Normalize(value);
                MarkChanged();
            }
        }

        public Vector3 localScale
        {
            get { return m_LocalScale; }
            set
            {
                m_LocalScale = value;
                MarkChanged();
            }
        }

        public Vector3 localEulerAngles
        {
            get { return m_LocalRotation.eulerAngles; }
            set { localRotation = Quaternion.Euler(value); }
        }

        public Vector3 position
        {
            get { return m_Parent == null ? localPosition : m_Parent.TransformPoint(localPosition); }
            set { localPosition = m_Parent == null ? value : m_Parent.InverseTransformPoint(value); }
        }

        public Quaternion rotation
        {
            get { return m_Parent == null ? m_LocalRotation : m_Parent.rotation * m_LocalRotation; }
            set { localRotation = m_Parent == null ? value : Quaternion.Inverse(m_Parent.rotation) * value; }
        }

        public Vector3 eulerAngles
        {
            get { return rotation.eulerAngles; }
            set { rotation = Quaternion.Euler(value); }
        }

        public Vector3 lossyScale
        {
            // This multiplies scales per component and ignores parent rotation, unlike Unity,
            // whose lossyScale allows for rotation in the hierarchy. A child turned 90° about z
            // under a parent scaled (2,1,1) gets (2,1,1) here, not (1,2,1).
            get { return m_Parent == null ? m_LocalScale : Vector3.Scale(m_Parent.lossyScale, m_LocalScale); }
        }

        public Vector3 right
        {
            get { return rotation * Vector3.right; }
            set { rotation = Quaternion.FromToRotation(Vector3.right, value); }
        }

        public Vector3 up
        {
            get { return rotation * Vector3.up; }
            set { rotation = Quaternion.FromToRotation(Vector3.up, value); }
        }

        public Vector3 forward
        {
            get { return rotation * Vector3.forward; }
            set { rotation = Quaternion.LookRotation(value); }
        }

        public void SetPositionAndRotation(Vector3 position, Quaternion rotation)
        {
            this.rotation = rotation;
            this.position = position;
        }

        // ---- space conversions ----

        public Vector3 TransformPoint(Vector3 position)
        {
            Vector3 p = m_LocalRotation * Vector3.Scale(m_LocalScale, position) + localPosition;
            return m_Parent == null ? p : m_Parent.TransformPoint(p);
        }

        public Vector3 TransformPoint(float x, float y, float z) { return TransformPoint(new Vector3(x, y, z)); }

        public Vector3 InverseTransformPoint(Vector3 position)
        {
            Vector3 p = m_Parent == null ? position : m_Parent.InverseTransformPoint(position);
            p = Quaternion.Inverse(m_LocalRotation) * (p - localPosition);
            return InverseScale(p);
        }

        public Vector3 InverseTransformPoint(float x, float y, float z) { return InverseTransformPoint(new Vector3(x, y, z)); }

        public Vector3 TransformDirection(Vector3 direction) { return rotation * direction; }
        public Vector3 TransformDirection(float x, float y, float z) { return TransformDirection(new Vector3(x, y, z)); }
        public Vector3 InverseTransformDirection(Vector3 direction) { return Quaternion.Inverse(rotation) * direction; }
        public Vector3 InverseTransformDirection(float x, float y, float z) { return InverseTransformDirection(new Vector3(x, y, z)); }

        public Vector3 TransformVector(Vector3 vector)
        {
            Vector3 v = m_LocalRotation * Vector3.Scale(m_LocalScale, vector);
            return m_Parent == null ? v : m_Parent.TransformVector(v);
        }

        public Vector3 TransformVector(float x, float y, float z) { return TransformVector(new Vector3(x, y, z)); }

        public Vector3 InverseTransformVector(Vector3 vector)
        {
            Vector3 v = m_Parent == null ? vector : m_Parent.InverseTransformVector(vector);
            return InverseScale(Quaternion.Inverse(m_LocalRotation) * v);
        }

        public Vector3 InverseTransformVector(float x, float y, float z) { return InverseTransformVector(new Vector3(x, y, z)); }

        private Vector3 InverseScale(Vector3 p)
        {
            return new Vector3(SafeDiv(p.x, m_LocalScale.x), SafeDiv(p.y, m_LocalScale.y), SafeDiv(p.z, m_LocalScale.z));
        }

        private static float SafeDiv(float a, float b)
        {
            return b == 0f ? 0f : a / b;
        }

        // ---- movement ----

        public void Translate(Vector3 translation) { position += TransformDirection(translation); }
        public void Translate(float x, float y, float z) { Translate(new Vector3(x, y, z)); }

        public void Rotate(Vector3 eulers) { localRotation = m_LocalRotation * Quaternion.Euler(eulers); }
        public void Rotate(float xAngle, float yAngle, float zAngle) { Rotate(new Vector3(xAngle, yAngle, zAngle)); }
        public void Rotate(Vector3 axis, float angle) { localRotation = m_LocalRotation * Quaternion.AngleAxis(angle, axis); }

        public void RotateAround(Vector3 point, Vector3 axis, float angle)
        {
            Quaternion q = Quaternion.AngleAxis(angle, axis);
            position = point + q * (position - point);
            rotation = q * rotation;
        }

        public void LookAt(Transform target) { LookAt(target.position, Vector3.up); }
        public void LookAt(Transform target, Vector3 worldUp) { LookAt(target.position, worldUp); }
        public void LookAt(Vector3 worldPosition) { LookAt(worldPosition, Vector3.up); }

        public void LookAt(Vector3 worldPosition, Vector3 worldUp)
        {
            Vector3 dir = worldPosition - position;
            if (dir.sqrMagnitude > 1e-12f)
                rotation = Quaternion.LookRotation(dir, worldUp);
        }
    }
}
