using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using BrisaTec.Ccg;

namespace BrisaTec.Util
{
    public static partial class Json
    {
        private enum Kind
        {
            Unsupported,
            AnyObject,      // System.Object: plain JSON values
            String,
            Bool,
            Char,
            Integer,        // every integral primitive
            Single,
            Double,
            Decimal,
            Enum,
            DateTime,
            DateTimeOffset,
            TimeSpan,
            SystemGuid,
            Nullable,
            Text,           // value type written as its ToString() and read with its static TryParse (GUID, DBID, IID ...)
            Custom,         // IJsonCustomSerialize
            Dictionary,
            Array,
            List,           // IList
            Collection,     // other ICollection<T> with Add (HashSet<T> ...)
            Object,         // class or struct written member by member
        }

        private sealed class MemberMeta
        {
            public string Name;
            public Type Type;
            public FieldInfo Field;
            public PropertyInfo Property;
            public bool OmitIfDefault;
            public bool DoNotPersist;
            public bool DoNotTransmit;
            public bool Password;
            /// <summary>Elements (or the value) are enums written by name whatever the flags.</summary>
            public bool EnumNames;
            public object DefaultValue;

            public object Get(object owner)
            {
                return Field != null ? Field.GetValue(owner) : Property.GetValue(owner, null);
            }

            public void Set(object owner, object value)
            {
                if (Field != null)
                {
                    Field.SetValue(owner, value);
                }
                else
                {
                    Property.SetValue(owner, value, null);
                }
            }

            public bool Skip(OptionFlags flags)
            {
                return (DoNotPersist && (flags & OptionFlags.Persistence) != 0)
                    || (DoNotTransmit && (flags & OptionFlags.Transmit) != 0);
            }
        }

        private sealed class TypeMeta
        {
            public Type Type;
            public Kind Kind;
            public TypeCode Code;
            public Type ElementType;        // Array/List/Collection element, Nullable underlying
            public Type KeyType;            // Dictionary
            public Type ValueType;          // Dictionary
            public Type ConcreteType;       // type instantiated for interface collection/dictionary types
            public MethodInfo AddMethod;    // Collection
            public MethodInfo TryParseMethod; // Text
            public bool IsReceiver;         // IJsonSerializeReceiver
            public bool IsCustom;
            public bool CanInstantiate;
            public bool HasVersionMember;
            public MemberMeta[] Members;
            public Dictionary<string, MemberMeta> ByName;
            public Dictionary<string, MemberMeta> ByNameIgnoreCase;
            private ConstructorInfo ctor;

            public object CreateInstance()
            {
                if (Type.IsValueType)
                {
                    return Activator.CreateInstance(Type);
                }
                if (ctor != null)
                {
                    return ctor.Invoke(null);
                }
                return RuntimeHelpers.GetUninitializedObject(Type);
            }

            public void SetConstructor(ConstructorInfo constructor)
            {
                ctor = constructor;
            }
        }

        private static readonly ConcurrentDictionary<Type, TypeMeta> typeMetas = new ConcurrentDictionary<Type, TypeMeta>();

        private static TypeMeta GetMeta(Type type)
        {
            TypeMeta meta;
            if (typeMetas.TryGetValue(type, out meta))
            {
                return meta;
            }
            meta = BuildMeta(type);
            return typeMetas.GetOrAdd(type, meta);
        }

        private static readonly Type unityObjectType = typeof(UnityEngine.Object);

        /// <summary>Types that have no JSON form: engine objects, delegates, reflection and pointer types.</summary>
        private static bool IsUnserializableType(Type type)
        {
            return type.IsPointer
                || type.IsByRef
                || type == typeof(IntPtr)
                || type == typeof(UIntPtr)
                || typeof(Delegate).IsAssignableFrom(type)
                || typeof(MemberInfo).IsAssignableFrom(type)
                || unityObjectType.IsAssignableFrom(type);
        }

        private static TypeMeta BuildMeta(Type type)
        {
            var meta = new TypeMeta();
            meta.Type = type;
            meta.Code = Type.GetTypeCode(type);
            meta.IsReceiver = typeof(IJsonSerializeReceiver).IsAssignableFrom(type);
            meta.IsCustom = typeof(IJsonCustomSerialize).IsAssignableFrom(type);
            meta.CanInstantiate = !type.IsAbstract && !type.IsInterface && !type.ContainsGenericParameters;

            if (!type.IsValueType && meta.CanInstantiate)
            {
                meta.SetConstructor(type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null));
            }

            if (type == typeof(object))
            {
                meta.Kind = Kind.AnyObject;
                return meta;
            }
            if (IsUnserializableType(type))
            {
                meta.Kind = Kind.Unsupported;
                return meta;
            }
            if (meta.IsCustom && meta.CanInstantiate)
            {
                meta.Kind = Kind.Custom;
                return meta;
            }

            Type underlying = Nullable.GetUnderlyingType(type);
            if (underlying != null)
            {
                meta.Kind = Kind.Nullable;
                meta.ElementType = underlying;
                return meta;
            }

            if (type.IsEnum)
            {
                meta.Kind = Kind.Enum;
                return meta;
            }

            switch (meta.Code)
            {
                case TypeCode.String: meta.Kind = Kind.String; return meta;
                case TypeCode.Boolean: meta.Kind = Kind.Bool; return meta;
                case TypeCode.Char: meta.Kind = Kind.Char; return meta;
                case TypeCode.SByte:
                case TypeCode.Byte:
                case TypeCode.Int16:
                case TypeCode.UInt16:
                case TypeCode.Int32:
                case TypeCode.UInt32:
                case TypeCode.Int64:
                case TypeCode.UInt64:
                    meta.Kind = Kind.Integer; return meta;
                case TypeCode.Single: meta.Kind = Kind.Single; return meta;
                case TypeCode.Double: meta.Kind = Kind.Double; return meta;
                case TypeCode.Decimal: meta.Kind = Kind.Decimal; return meta;
                case TypeCode.DateTime: meta.Kind = Kind.DateTime; return meta;
            }

            if (type == typeof(DateTimeOffset)) { meta.Kind = Kind.DateTimeOffset; return meta; }
            if (type == typeof(TimeSpan)) { meta.Kind = Kind.TimeSpan; return meta; }
            if (type == typeof(Guid)) { meta.Kind = Kind.SystemGuid; return meta; }

            if (type.IsValueType)
            {
                MethodInfo tryParse = FindTryParse(type);
                if (tryParse != null)
                {
                    meta.Kind = Kind.Text;
                    meta.TryParseMethod = tryParse;
                    return meta;
                }
            }

            if (type.IsArray)
            {
                meta.Kind = type.GetArrayRank() == 1 ? Kind.Array : Kind.Unsupported;
                meta.ElementType = type.GetElementType();
                return meta;
            }

            Type keyType, valueType;
            if (TryGetDictionaryTypes(type, out keyType, out valueType))
            {
                meta.Kind = Kind.Dictionary;
                meta.KeyType = keyType;
                meta.ValueType = valueType;
                meta.ConcreteType = type;
                if (!meta.CanInstantiate)
                {
                    meta.ConcreteType = typeof(Dictionary<,>).MakeGenericType(keyType, valueType);
                    if (!type.IsAssignableFrom(meta.ConcreteType))
                    {
                        meta.Kind = Kind.Object;
                    }
                }
                if (meta.Kind == Kind.Dictionary)
                {
                    return meta;
                }
            }

            Type elementType = GetCollectionElementType(type);
            if (elementType != null)
            {
                meta.ElementType = elementType;
                if (meta.CanInstantiate)
                {
                    meta.ConcreteType = type;
                }
                else
                {
                    Type listType = typeof(List<>).MakeGenericType(elementType);
                    Type setType = typeof(HashSet<>).MakeGenericType(elementType);
                    if (type.IsAssignableFrom(listType))
                    {
                        meta.ConcreteType = listType;
                    }
                    else if (type.IsAssignableFrom(setType))
                    {
                        meta.ConcreteType = setType;
                    }
                }

                if (meta.ConcreteType != null)
                {
                    if (typeof(IList).IsAssignableFrom(meta.ConcreteType))
                    {
                        meta.Kind = Kind.List;
                        return meta;
                    }
                    MethodInfo add = meta.ConcreteType.GetMethod("Add", BindingFlags.Instance | BindingFlags.Public, null, new[] { elementType }, null);
                    if (add != null)
                    {
                        meta.Kind = Kind.Collection;
                        meta.AddMethod = add;
                        return meta;
                    }
                }
                meta.ElementType = null;
                meta.ConcreteType = null;
            }

            meta.Kind = Kind.Object;
            BuildMembers(meta);
            return meta;
        }

        private static MethodInfo FindTryParse(Type type)
        {
            foreach (MethodInfo method in type.GetMethods(BindingFlags.Public | BindingFlags.Static))
            {
                if (method.Name != "TryParse" || method.ReturnType != typeof(bool))
                {
                    continue;
                }
                ParameterInfo[] parameters = method.GetParameters();
                if (parameters.Length == 2
                    && parameters[0].ParameterType == typeof(string)
                    && parameters[1].ParameterType == type.MakeByRefType()
                    && parameters[1].IsOut)
                {
                    return method;
                }
            }
            return null;
        }

        private static bool TryGetDictionaryTypes(Type type, out Type keyType, out Type valueType)
        {
            keyType = null;
            valueType = null;
            Type found = null;
            if (type.IsInterface && type.IsGenericType)
            {
                Type def = type.GetGenericTypeDefinition();
                if (def == typeof(IDictionary<,>) || def == typeof(IReadOnlyDictionary<,>))
                {
                    found = type;
                }
            }
            if (found == null)
            {
                foreach (Type iface in type.GetInterfaces())
                {
                    if (iface.IsGenericType && iface.GetGenericTypeDefinition() == typeof(IDictionary<,>))
                    {
                        found = iface;
                        break;
                    }
                }
            }
            if (found == null)
            {
                return false;
            }
            Type[] args = found.GetGenericArguments();
            keyType = args[0];
            valueType = args[1];
            // Reading needs the non-generic IDictionary (Dictionary, SortedDictionary ...); interface
            // types are read into Dictionary<K,V>.
            return type.IsInterface || typeof(IDictionary).IsAssignableFrom(type);
        }

        private static Type GetCollectionElementType(Type type)
        {
            if (type.IsInterface && type.IsGenericType)
            {
                Type def = type.GetGenericTypeDefinition();
                if (def == typeof(IEnumerable<>) || def == typeof(ICollection<>) || def == typeof(IList<>)
                    || def == typeof(IReadOnlyCollection<>) || def == typeof(IReadOnlyList<>) || def == typeof(ISet<>))
                {
                    return type.GetGenericArguments()[0];
                }
            }
            foreach (Type iface in type.GetInterfaces())
            {
                if (iface.IsGenericType && iface.GetGenericTypeDefinition() == typeof(ICollection<>))
                {
                    return iface.GetGenericArguments()[0];
                }
            }
            if (typeof(IList).IsAssignableFrom(type) && !type.IsInterface)
            {
                return typeof(object);
            }
            return null;
        }

        private static void BuildMembers(TypeMeta meta)
        {
            var members = new List<MemberMeta>();
            var names = new HashSet<string>();

            // Most-derived first so a hiding member wins, then reversed to base-first order.
            var chain = new List<Type>();
            for (Type t = meta.Type; t != null && t != typeof(object) && t != typeof(ValueType); t = t.BaseType)
            {
                chain.Add(t);
            }

            var perLevel = new List<List<MemberMeta>>();
            foreach (Type level in chain)
            {
                var levelMembers = new List<MemberMeta>();
                const BindingFlags declared = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;

                foreach (FieldInfo field in level.GetFields(declared))
                {
                    bool marked = field.IsDefined(typeof(SerializeToJsonAttribute), true);
                    if (!marked)
                    {
                        if (!field.IsPublic || field.IsDefined(typeof(NonSerializedAttribute), false))
                        {
                            continue;
                        }
                    }
                    if (IsUnserializableType(field.FieldType) || !names.Add(field.Name))
                    {
                        continue;
                    }
                    levelMembers.Add(CreateMember(field.Name, field.FieldType, field, null));
                }

                foreach (PropertyInfo property in level.GetProperties(declared))
                {
                    if (property.GetIndexParameters().Length != 0)
                    {
                        continue;
                    }
                    // Properties are state derived from fields unless marked: Tourney's auto-properties
                    // State and InstanceSequenceNumber are documented as not persisted.
                    if (!property.IsDefined(typeof(SerializeToJsonAttribute), true))
                    {
                        continue;
                    }
                    if (property.GetGetMethod(true) == null || property.GetSetMethod(true) == null)
                    {
                        continue;
                    }
                    if (IsUnserializableType(property.PropertyType) || !names.Add(property.Name))
                    {
                        continue;
                    }
                    levelMembers.Add(CreateMember(property.Name, property.PropertyType, null, property));
                }

                perLevel.Add(levelMembers);
            }

            for (int i = perLevel.Count - 1; i >= 0; --i)
            {
                members.AddRange(perLevel[i]);
            }

            meta.Members = members.ToArray();
            meta.ByName = new Dictionary<string, MemberMeta>(StringComparer.Ordinal);
            meta.ByNameIgnoreCase = new Dictionary<string, MemberMeta>(StringComparer.OrdinalIgnoreCase);
            foreach (MemberMeta member in meta.Members)
            {
                meta.ByName[member.Name] = member;
                if (!meta.ByNameIgnoreCase.ContainsKey(member.Name))
                {
                    meta.ByNameIgnoreCase[member.Name] = member;
                }
            }
            meta.HasVersionMember = meta.ByName.ContainsKey(VersionKey);
        }

        private static MemberMeta CreateMember(string name, Type type, FieldInfo field, PropertyInfo property)
        {
            MemberInfo info = (MemberInfo)field ?? property;
            var member = new MemberMeta();
            member.Name = name;
            member.Type = type;
            member.Field = field;
            member.Property = property;
            member.OmitIfDefault = info.IsDefined(typeof(OmitIfDefault), true);
            member.DoNotPersist = info.IsDefined(typeof(DoNotPersistAttribute), true);
            member.DoNotTransmit = info.IsDefined(typeof(DoNotTransmit), true);
            member.Password = info.IsDefined(typeof(PasswordFieldAttribute), true);
            var hashSetSerialization = (HashSetSerializationAttribute)Attribute.GetCustomAttribute(info, typeof(HashSetSerializationAttribute), true);
            member.EnumNames = hashSetSerialization != null && hashSetSerialization.Enum != null && hashSetSerialization.Enum.IsEnum;
            member.DefaultValue = type.IsValueType && !type.ContainsGenericParameters ? Activator.CreateInstance(type) : null;
            return member;
        }

        private static bool IsDefaultValue(MemberMeta member, object value)
        {
            if (value == null)
            {
                return true;
            }
            if (member.DefaultValue == null)
            {
                return false;
            }
            return member.DefaultValue.Equals(value);
        }

        //----------------------------------------------------
        // Type names for "$type"
        //----------------------------------------------------

        private static readonly ConcurrentDictionary<Type, string> typeNames = new ConcurrentDictionary<Type, string>();
        private static readonly ConcurrentDictionary<string, Type> typesByName = new ConcurrentDictionary<string, Type>(StringComparer.Ordinal);

        /// <summary>
        /// Full name without assembly: "BrisaTec.Ccg.SPlayerModifier", generic arguments in
        /// brackets ("BrisaTec.Ccg.EvalConstant`1[System.Int64]"), arrays with "[]".
        /// </summary>
        private static string TypeName(Type type)
        {
            string name;
            if (typeNames.TryGetValue(type, out name))
            {
                return name;
            }

            if (type.IsArray)
            {
                name = TypeName(type.GetElementType()) + "[]";
            }
            else if (type.IsGenericType && !type.IsGenericTypeDefinition)
            {
                var strb = new StringBuilder(type.GetGenericTypeDefinition().FullName);
                strb.Append('[');
                Type[] args = type.GetGenericArguments();
                for (int i = 0; i < args.Length; ++i)
                {
                    if (i > 0)
                    {
                        strb.Append(',');
                    }
                    strb.Append(TypeName(args[i]));
                }
                strb.Append(']');
                name = strb.ToString();
            }
            else
            {
                name = type.FullName ?? type.Name;
            }

            typeNames[type] = name;
            return name;
        }

        private static Type ResolveTypeName(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return null;
            }
            Type type;
            if (typesByName.TryGetValue(name, out type))
            {
                return type;
            }
            type = resolveTypeNameUncached(name.Trim());
            if (type != null)
            {
                typesByName[name] = type;
            }
            return type;
        }

        private static Type resolveTypeNameUncached(string name)
        {
            if (name.EndsWith("[]", StringComparison.Ordinal))
            {
                Type element = ResolveTypeName(name.Substring(0, name.Length - 2));
                return element != null ? element.MakeArrayType() : null;
            }

            int tick = name.IndexOf('`');
            int open = tick >= 0 ? name.IndexOf('[', tick) : -1;
            if (open > 0 && name[name.Length - 1] == ']')
            {
                Type definition = findSimpleType(name.Substring(0, open));
                if (definition == null || !definition.IsGenericTypeDefinition)
                {
                    return systemResolve(name);
                }
                List<string> argNames = splitTopLevel(name.Substring(open + 1, name.Length - open - 2));
                Type[] args = new Type[argNames.Count];
                for (int i = 0; i < args.Length; ++i)
                {
                    string argName = argNames[i].Trim();
                    // Framework style "[Name, Assembly]" arguments.
                    if (argName.StartsWith("[", StringComparison.Ordinal) && argName.EndsWith("]", StringComparison.Ordinal))
                    {
                        argName = argName.Substring(1, argName.Length - 2);
                        List<string> parts = splitTopLevel(argName);
                        argName = parts[0].Trim();
                    }
                    args[i] = ResolveTypeName(argName);
                    if (args[i] == null)
                    {
                        return null;
                    }
                }
                if (definition.GetGenericArguments().Length != args.Length)
                {
                    return null;
                }
                try
                {
                    return definition.MakeGenericType(args);
                }
                catch (ArgumentException)
                {
                    return null;
                }
            }

            return findSimpleType(name) ?? systemResolve(name);
        }

        private static Type systemResolve(string name)
        {
            try
            {
                return Type.GetType(name, false);
            }
            catch (Exception)
            {
                return null;
            }
        }

        private static Type findSimpleType(string name)
        {
            Assembly[] assemblies = AppDomain.CurrentDomain.GetAssemblies();
            foreach (Assembly assembly in assemblies)
            {
                Type type = assembly.GetType(name, false, false);
                if (type != null)
                {
                    return type;
                }
            }
            foreach (Assembly assembly in assemblies)
            {
                Type type = assembly.GetType(name, false, true);
                if (type != null)
                {
                    return type;
                }
            }
            return null;
        }

        private static List<string> splitTopLevel(string text)
        {
            var parts = new List<string>();
            int depth = 0;
            int start = 0;
            for (int i = 0; i < text.Length; ++i)
            {
                char c = text[i];
                if (c == '[')
                {
                    depth++;
                }
                else if (c == ']')
                {
                    depth--;
                }
                else if (c == ',' && depth == 0)
                {
                    parts.Add(text.Substring(start, i - start));
                    start = i + 1;
                }
            }
            parts.Add(text.Substring(start));
            return parts;
        }

        private static bool IsObjectNode(object node)
        {
            return node is IDictionary;
        }

        private static bool IsArrayNode(object node)
        {
            return node is IEnumerable && !(node is string) && !(node is IDictionary);
        }

        private static string FormatInvariant(object value)
        {
            var formattable = value as IFormattable;
            if (formattable != null)
            {
                if (value is double)
                {
                    return ((double)value).ToString("R", CultureInfo.InvariantCulture);
                }
                if (value is float)
                {
                    return ((float)value).ToString("R", CultureInfo.InvariantCulture);
                }
                return formattable.ToString(null, CultureInfo.InvariantCulture);
            }
            return value != null ? value.ToString() : "null";
        }
    }
}
