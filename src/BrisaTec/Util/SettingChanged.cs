/*
 * Describes one edit to a settings object graph and applies it by reflection. Apply walks the
 * dot-separated path through public instance fields or properties, matching names without regard
 * to case. It then sets, resets, adds to, removes from or reorders the last member. New values and
 * added elements are parsed from the Json text in Value through a generic Json.Parse overload that
 * is found once by reflection. Dictionary keys come from Key by way of string, enum, a static
 * TryParse or Convert.
 */
using System;
using System.Collections;
using System.Reflection;

namespace BrisaTec.Util
{
    /// <summary>
    /// Path names a member of the settings object, dot-separated from the root (e.g. "Store.Discount").
    /// Value is the new value (or the added element) as Json text. Index/ToIndex address list elements
    /// for Add (insert position, -1 appends), Remove and Move; Key addresses a dictionary entry.
    /// A Reset with an empty path means the whole settings set was replaced.
    /// </summary>
    [Serializable]
    public class SettingChanged
    {
        public SettingChangedType Type;
        public string Path;
        public string Value;
        public string Key;
        /// <summary>
        /// -1 means no index: Add then appends, while Remove and Move reject it.
        /// </summary>
        public int Index = -1;
        public int ToIndex = -1;

        public SettingChanged()
        {
        }

        public SettingChanged(SettingChangedType type, string path, string value = null)
        {
            Type = type;
            Path = path;
            Value = value;
        }

        /// <summary>
        /// With an empty path, Apply returns true and leaves root alone. With a path, only that one
        /// member is cleared.
        /// </summary>
        public static SettingChanged Reset(string path)
        {
            return new SettingChanged(SettingChangedType.Reset, path);
        }

        /// <summary>Applies the change to root; failures are reported to log and leave root unchanged.</summary>
        public bool Apply(ILog log, object root)
        {
            // Checked first because getMember calls owner.GetType().
            if (root == null)
            {
                log.LogWarning("SettingChanged.Apply: no settings to change ({0} {1})", Type, Path);
                return false;
            }
            // With no path, only a whole-set Reset succeeds. Every other type returns false
            // without logging.
            if (string.IsNullOrEmpty(Path))
                return Type == SettingChangedType.Reset;

            string[] names = Path.Split('.');
            object owner = root;
            // Walks every name except the last, so owner ends as the object that holds the member
            // to change. For "Store.Discount", owner becomes root.Store.
            for (int i = 0; i < names.Length - 1; i++)
            {
                owner = getMember(owner, names[i], out Type unused);
                // A null value partway along the path is treated like an unknown name, since there
                // is nothing to descend into.
                if (owner == null)
                {
                    log.LogWarning("SettingChanged.Apply: path {0} not found at {1}", Path, names[i]);
                    return false;
                }
            }
            string last = names[names.Length - 1];
            Type memberType;
            // current can be null for a known member that holds null, so memberType, not current,
            // decides whether the name exists.
            object current = getMember(owner, last, out memberType);
            if (memberType == null)
            {
                log.LogWarning("SettingChanged.Apply: unknown setting {0}", Path);
                return false;
            }

            // When a case breaks without setting a message, error stays null and the final log
            // reads "invalid value".
            string error = null;
            switch (Type)
            {
                case SettingChangedType.Set:
                // Set and Replace both parse Value as the member's declared type and assign it.
                // The result is false when setMember cannot write the member.
                case SettingChangedType.Replace:
                    {
                        object value;
                        if (!parse(memberType, out value, out error))
                            break;
                        return setMember(owner, last, value);
                    }
                case SettingChangedType.Reset:
                    // Value types reset to their zero value, such as 0, false or a default struct.
                    // Reference types reset to null.
                    return setMember(owner, last, memberType.IsValueType ? Activator.CreateInstance(memberType) : null);
                case SettingChangedType.Add:
                    {
                        // A null collection is created with its parameterless constructor and
                        // stored on the owner first, so the element lands in the object the owner
                        // holds.
                        if (current == null)
                        {
                            current = Activator.CreateInstance(memberType);
                            setMember(owner, last, current);
                        }
                        IDictionary dictionary = current as IDictionary;
                        IList list = current as IList;
                        // The generic arguments supply the key and value types. A non-generic
                        // collection gets an empty array.
                        Type[] args = memberType.IsGenericType ? memberType.GetGenericArguments() : new Type[0];
                        object value;
                        // Assigning through the indexer means an existing key is overwritten, not
                        // rejected.
                        if (dictionary != null && args.Length == 2)
                        {
                            object key;
                            if (!parseKey(args[0], out key) || !parse(args[1], out value, out error))
                                break;
                            dictionary[key] = value;
                            return true;
                        }
                        if (list != null)
                        {
                            // Arrays report IList but have a fixed size, so they are refused
                            // below. For other lists the element type is the single generic
                            // argument, or object when there is none.
                            Type elementType = memberType.IsArray ? memberType.GetElementType() : (args.Length == 1 ? args[0] : typeof(object));
                            if (memberType.IsArray || !parse(elementType, out value, out error))
                                break;
                            // Index equal to Count inserts at the end. Index -1, or any index past
                            // Count, appends: Index 7 on a 3-item list appends.
                            if (Index >= 0 && Index <= list.Count)
                                list.Insert(Index, value);
                            else
                                list.Add(value);
                            return true;
                        }
                        error = "not a list or dictionary";
                        break;
                    }
                case SettingChangedType.Remove:
                    {
                        IDictionary dictionary = current as IDictionary;
                        IList list = current as IList;
                        Type[] args = memberType.IsGenericType ? memberType.GetGenericArguments() : new Type[0];
                        if (dictionary != null && args.Length == 2)
                        {
                            object key;
                            // A key that fails to parse, or is absent, breaks with no message.
                            if (!parseKey(args[0], out key) || !dictionary.Contains(key))
                                break;
                            dictionary.Remove(key);
                            return true;
                        }
                        // Only a list that is not an array, with Index in [0, Count), has an item
                        // removed. Key is ignored for lists.
                        if (list != null && !memberType.IsArray && Index >= 0 && Index < list.Count)
                        {
                            list.RemoveAt(Index);
                            return true;
                        }
                        error = "nothing to remove";
                        break;
                    }
                case SettingChangedType.Move:
                    {
                        IList list = current as IList;
                        // Both indexes must lie inside the current list. ToIndex applies after the
                        // removal, so moving index 0 to 2 in [a, b, c] gives [b, c, a].
                        if (list != null && !memberType.IsArray && Index >= 0 && Index < list.Count && ToIndex >= 0 && ToIndex < list.Count)
                        {
                            object item = list[Index];
                            list.RemoveAt(Index);
                            list.Insert(ToIndex, item);
                            return true;
                        }
                        error = "bad move indexes";
                        break;
                    }
            }
            log.LogWarning("SettingChanged.Apply: {0} {1} failed: {2}", Type, Path, error ?? "invalid value");
            return false;
        }

        /// <summary>
        /// IgnoreCase lets the path use any casing of a public instance member name.
        /// </summary>
        private const BindingFlags MemberFlags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.IgnoreCase;

        /// <summary>
        /// Fields are tried before properties. Indexed and write-only properties count as missing
        /// and report a null type.
        /// </summary>
        private static object getMember(object owner, string name, out Type type)
        {
            FieldInfo field = owner.GetType().GetField(name, MemberFlags);
            if (field != null)
            {
                type = field.FieldType;
                return field.GetValue(owner);
            }
            PropertyInfo property = owner.GetType().GetProperty(name, MemberFlags);
            if (property != null && property.GetIndexParameters().Length == 0 && property.CanRead)
            {
                type = property.PropertyType;
                return property.GetValue(owner, null);
            }
            type = null;
            return null;
        }

        /// <summary>
        /// Returns false when the member is absent, a readonly field, or an indexed or read-only
        /// property.
        /// </summary>
        private static bool setMember(object owner, string name, object value)
        {
            FieldInfo field = owner.GetType().GetField(name, MemberFlags);
            if (field != null && !field.IsInitOnly)
            {
                field.SetValue(owner, value);
                return true;
            }
            PropertyInfo property = owner.GetType().GetProperty(name, MemberFlags);
            if (property != null && property.CanWrite && property.GetIndexParameters().Length == 0)
            {
                property.SetValue(owner, value, null);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Looked up once, when the class is first used, and shared by every parse call.
        /// </summary>
        private static readonly MethodInfo parseMethod = findParse();

        private static MethodInfo findParse()
        {
            foreach (MethodInfo m in typeof(Json).GetMethods(BindingFlags.Public | BindingFlags.Static))
            {
                if (m.Name != "Parse" || !m.IsGenericMethodDefinition)
                    continue;
                ParameterInfo[] ps = m.GetParameters();
                // Matches by shape: four parameters, with a string first and an out string third.
                // The second and fourth parameters are not checked.
                if (ps.Length == 4 && ps[0].ParameterType == typeof(string) && ps[2].IsOut && ps[2].ParameterType.GetElementType() == typeof(string))
                    return m;
            }
            return null;
        }

        /// <summary>Value as an instance of type, through Json.Parse&lt;type&gt;.</summary>
        private bool parse(Type type, out object value, out string error)
        {
            value = null;
            error = null;
            if (Value == null)
            {
                error = "missing value";
                return false;
            }
            // After Invoke, args[1] and args[2] hold the out value and the error text. The fourth
            // slot passes no options.
            object[] args = new object[] { Value, null, null, Json.OptionFlags.None };
            // MakeGenericMethod binds the type argument at run time, for example int when adding
            // to a list of int.
            bool ok = (bool)parseMethod.MakeGenericMethod(type).Invoke(null, args);
            value = args[1];
            error = args[2] as string;
            return ok;
        }

        private bool parseKey(Type keyType, out object key)
        {
            key = null;
            if (Key == null)
                return false;
            // Strings are used unchanged. Enums are parsed by name, ignoring case.
            if (keyType == typeof(string))
            {
                key = Key;
                return true;
            }
            if (keyType.IsEnum)
            {
                object parsed;
                if (!Enum.TryParse(keyType, Key, true, out parsed))
                    return false;
                key = parsed;
                return true;
            }
            // Looks for a public static TryParse(string, out keyType), such as int.TryParse.
            MethodInfo tryParse = keyType.GetMethod("TryParse", BindingFlags.Public | BindingFlags.Static, null, new Type[] { typeof(string), keyType.MakeByRefType() }, null);
            if (tryParse != null)
            {
                object[] args = new object[] { Key, null };
                if (!(bool)tryParse.Invoke(null, args))
                    return false;
                key = args[1];
                return true;
            }
            try
            {
                // The last resort for key types with no TryParse. Any conversion exception becomes
                // a false result.
                key = Convert.ChangeType(Key, keyType, System.Globalization.CultureInfo.InvariantCulture);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
