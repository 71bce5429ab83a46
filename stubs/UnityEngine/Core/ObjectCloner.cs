// Stand-in for Unity's Instantiate copying (engine internals): copies an object tree with Unity's serialization rules.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;

#pragma warning disable SYSLIB0050

namespace UnityEngine
{
    internal static class ObjectCloner
    {
        private const BindingFlags DeclaredInstance = BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

        private static readonly Dictionary<Type, FieldInfo[]> s_FieldCache = new Dictionary<Type, FieldInfo[]>();
        private static readonly object s_Lock = new object();

        internal static Object Clone(Object original, Transform parent, bool worldPositionStays, bool setPosRot, Vector3 position, Quaternion rotation)
        {
            GameObject srcRoot = original as GameObject;
            Component srcComponent = original as Component;
            if (srcRoot == null && srcComponent != null)
                srcRoot = srcComponent.gameObject;
            if (srcRoot == null)
                return CloneAsset(original);

            Dictionary<object, object> map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            GameObject copyRoot = CloneStructure(srcRoot, map);
            foreach (KeyValuePair<object, object> pair in new List<KeyValuePair<object, object>>(map))
            {
                Component src = pair.Key as Component;
                if (src == null || src is Transform)
                    continue;
                Component dst = (Component)pair.Value;
                Behaviour sb = src as Behaviour;
                if (sb != null)
                    ((Behaviour)dst).m_Enabled = sb.m_Enabled;
                CopyFields(src, dst, typeof(Component), map);
            }

            Transform srcTr = srcRoot.transform;
            Transform tr = copyRoot.transform;
            tr.CopyLocalFrom(srcTr);
            copyRoot.name = srcRoot.name + "(Clone)";
            if ((object)parent != null && parent.m_Destroyed)
                parent = null;
            if (setPosRot)
            {
                SceneManagement.SceneManager.RegisterNewRoot(copyRoot);
                if (parent != null)
                    tr.SetParent(parent, false);
                tr.rotation = rotation;
                tr.position = position;
            }
            else if (parent != null)
            {
                if (worldPositionStays)
                {
                    Vector3 wp = srcTr.position;
                    Quaternion wr = srcTr.rotation;
                    Vector3 ws = srcTr.lossyScale;
                    SceneManagement.SceneManager.RegisterNewRoot(copyRoot);
                    tr.rotation = wr;
                    tr.localScale = ws;
                    tr.position = wp;
                    tr.SetParent(parent, true);
                }
                else
                {
                    SceneManagement.SceneManager.RegisterNewRoot(copyRoot);
                    tr.SetParent(parent, false);
                }
            }
            else
            {
                Vector3 wp = srcTr.position;
                Quaternion wr = srcTr.rotation;
                SceneManagement.SceneManager.RegisterNewRoot(copyRoot);
                tr.rotation = wr;
                tr.position = wp;
            }
            Lifecycle.UpdateActivation(copyRoot);

            object result;
            return map.TryGetValue(original, out result) ? (Object)result : copyRoot;
        }

        private static GameObject CloneStructure(GameObject src, Dictionary<object, object> map)
        {
            Transform srcTr = src.transform;
            GameObject dst = new GameObject(src.name, srcTr.GetType(), true);
            dst.m_ActiveSelf = src.m_ActiveSelf;
            dst.layer = src.layer;
            dst.tag = src.tag;
            map[src] = dst;
            map[srcTr] = dst.transform;
            foreach (Component c in src.ComponentList)
            {
                if (c is Transform || c.m_Destroyed)
                    continue;
                Component copy = (Component)Activator.CreateInstance(c.GetType(), true);
                dst.AttachComponent(copy);
                map[c] = copy;
            }
            foreach (Transform child in srcTr.ChildrenList)
            {
                if (child.m_Destroyed)
                    continue;
                GameObject childCopy = CloneStructure(child.gameObject, map);
                dst.transform.AttachChildRaw(childCopy.transform);
                childCopy.transform.CopyLocalFrom(child);
            }
            return dst;
        }

        // Assets and ScriptableObjects: a copy constructor when the type has one, else a new instance with the serialized fields copied.
        private static Object CloneAsset(Object original)
        {
            Type type = original.GetType();
            Object copy;
            ConstructorInfo copyCtor = type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, new Type[] { type }, null);
            if (copyCtor != null && !(original is ScriptableObject))
            {
                copy = (Object)copyCtor.Invoke(new object[] { original });
            }
            else
            {
                copy = (Object)Activator.CreateInstance(type, true);
                Dictionary<object, object> map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
                map[original] = copy;
                CopyFields(original, copy, typeof(Object), map);
            }
            copy.name = original.name + "(Clone)";
            ScriptableObject so = copy as ScriptableObject;
            if (so != null)
                so.InitializeInstance();
            return copy;
        }

        // Serializable fields of a type's chain, stopping at (and excluding) the given engine base.
        private static FieldInfo[] SerializedFields(Type type, Type stopAt)
        {
            lock (s_Lock)
            {
                FieldInfo[] fields;
                if (s_FieldCache.TryGetValue(type, out fields))
                    return fields;
                List<FieldInfo> list = new List<FieldInfo>();
                for (Type t = type; t != null && t != typeof(object) && t != stopAt && t != typeof(Object)
                    && t != typeof(Component) && t != typeof(Behaviour) && t != typeof(MonoBehaviour) && t != typeof(ScriptableObject); t = t.BaseType)
                {
                    foreach (FieldInfo f in t.GetFields(DeclaredInstance))
                    {
                        if (f.IsLiteral || f.IsInitOnly || f.IsNotSerialized)
                            continue;
                        if (!f.IsPublic && !f.IsDefined(typeof(SerializeField), true))
                            continue;
                        if (typeof(Delegate).IsAssignableFrom(f.FieldType))
                            continue;
                        // Unity does not serialize a field typed by an interface or by an abstract
                        // plain class: a copy starts with it unset.
                        if (f.FieldType.IsInterface || (f.FieldType.IsAbstract && !typeof(Object).IsAssignableFrom(f.FieldType)))
                            continue;
                        list.Add(f);
                    }
                }
                fields = list.ToArray();
                s_FieldCache[type] = fields;
                return fields;
            }
        }

        private static void CopyFields(object src, object dst, Type stopAt, Dictionary<object, object> map)
        {
            foreach (FieldInfo f in SerializedFields(src.GetType(), stopAt))
                f.SetValue(dst, CopyValue(f.GetValue(src), map));
        }

        private static bool IsSerializableType(Type t)
        {
            return (t.Attributes & TypeAttributes.Serializable) != 0;
        }

        private static bool IsFrameworkType(Type t)
        {
            return t.Assembly == typeof(object).Assembly || (t.Namespace != null && (t.Namespace == "System" || t.Namespace.StartsWith("System.") || t.Namespace.StartsWith("Microsoft.")));
        }

        private static object CopyValue(object value, Dictionary<object, object> map)
        {
            // A null field of a serializable plain class type stays null in the copy here; Unity
            // fills such a field with a new default instance when it deserializes the clone.
            if (value == null)
                return null;
            Object uo = value as Object;
            if ((object)uo != null)
            {
                object mapped;
                return map.TryGetValue(uo, out mapped) ? mapped : uo;
            }
            Type t = value.GetType();
            if (t.IsPrimitive || t.IsEnum || value is string || value is Delegate)
                return value;
            if (t.IsValueType)
            {
                if (!IsSerializableType(t) || t.IsGenericType || IsFrameworkType(t))
                    return value;
                // value is already a private boxed copy: replace its serializable members in place.
                foreach (FieldInfo f in SerializedFields(t, typeof(object)))
                {
                    if (f.FieldType.IsPrimitive || f.FieldType.IsEnum)
                        continue;
                    f.SetValue(value, CopyValue(f.GetValue(value), map));
                }
                return value;
            }
            object existing;
            // Reusing the mapped copy keeps an object that two fields share shared in the clone;
            // Unity serializes each field on its own, so without SerializeReference its clone gets
            // separate copies.
            if (map.TryGetValue(value, out existing))
                return existing;
            if (t.IsArray)
            {
                Array srcArray = (Array)value;
                // A multidimensional array is passed back as the same instance here; Unity does
                // not serialize such arrays, so its clone keeps its own constructor's value.
                if (srcArray.Rank != 1)
                    return value;
                Array copy = Array.CreateInstance(t.GetElementType(), srcArray.Length);
                map[value] = copy;
                for (int i = 0; i < srcArray.Length; i++)
                    copy.SetValue(CopyValue(srcArray.GetValue(i), map), i);
                return copy;
            }
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
            {
                IList srcList = (IList)value;
                IList copy = (IList)Activator.CreateInstance(t, srcList.Count);
                map[value] = copy;
                foreach (object item in srcList)
                    copy.Add(CopyValue(item, map));
                return copy;
            }
            if (IsSerializableType(t) && !IsFrameworkType(t) && !typeof(IEnumerable).IsAssignableFrom(t))
            {
                object copy;
                try
                {
                    // The copy takes the value's runtime type; Unity, without SerializeReference,
                    // rebuilds it as the field's declared type and drops the fields a derived
                    // class adds.
                    copy = Activator.CreateInstance(t, true);
                }
                catch (MissingMethodException)
                {
                    copy = RuntimeHelpers.GetUninitializedObject(t);
                }
                map[value] = copy;
                CopyFields(value, copy, typeof(object), map);
                return copy;
            }
            // Values not copied above, such as a Dictionary or HashSet, reach the clone as the
            // same shared instance; Unity does not serialize them, so its clone keeps what its
            // constructor sets.
            return value;
        }
    }
}
