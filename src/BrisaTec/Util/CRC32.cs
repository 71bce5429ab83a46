/*
 * CRC-32 with the common reflected polynomial, computed through a 256-entry table built once.
 * Every Add overload takes the running checksum and returns the next one, so calls can be chained.
 * AddObject walks an object graph by reflection: leaves go through the typed Add overloads, lists
 * in order, while dictionaries and sets are folded so entry order does not matter, and cycles are
 * cut. Member lists per type are built once and cached for later calls.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Reflection;
using System.Text;

namespace BrisaTec.Util
{
    /// <summary>
    /// Add(value, crc) continues the running checksum crc over the bytes of value (little-endian), so
    /// Add(b, Add(a, 0)) is the CRC-32 of a's bytes followed by b's.
    /// </summary>
    public static class CRC32
    {
        private static readonly uint[] Table = BuildTable();

        private static uint[] BuildTable()
        {
            uint[] table = new uint[256];
            for (uint i = 0; i < 256; i++)
            {
                uint c = i;
                for (int k = 0; k < 8; k++)
                    c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
                table[i] = c;
            }
            return table;
        }

        /// <summary>
        /// Begin and End both invert, so a checksum returned by one call resumes exactly where the
        /// next call starts; starting from 0 gives the usual all-ones start and final inversion.
        /// </summary>
        private static uint Begin(uint crc) { return ~crc; }
        private static uint End(uint state) { return ~state; }

        private static uint Step(uint state, byte b)
        {
            // Table-driven step for one byte, lowest byte of state first, as the reflected form
            // needs.
            return Table[(state ^ b) & 0xff] ^ (state >> 8);
        }

        private static uint AddBytes(ulong bits, int count, uint crc)
        {
            uint state = Begin(crc);
            for (int i = 0; i < count; i++)
            {
                // Lowest byte first, so numbers are summed little-endian whatever the platform.
                state = Step(state, (byte)bits);
                bits >>= 8;
            }
            return End(state);
        }

        public static uint Add(byte[] data, uint crc = 0)
        {
            // Null returns crc untouched; an empty array does too, since Begin and End cancel.
            if (data == null)
                return crc;
            uint state = Begin(crc);
            for (int i = 0; i < data.Length; i++)
                state = Step(state, data[i]);
            return End(state);
        }

        /// <summary>
        /// A bool counts as one byte, 1 or 0.
        /// </summary>
        public static uint Add(bool value, uint crc) { return AddBytes(value ? 1ul : 0ul, 1, crc); }
        public static uint Add(byte value, uint crc) { return AddBytes(value, 1, crc); }
        public static uint Add(sbyte value, uint crc) { return AddBytes((byte)value, 1, crc); }
        public static uint Add(short value, uint crc) { return AddBytes((ushort)value, 2, crc); }
        public static uint Add(ushort value, uint crc) { return AddBytes(value, 2, crc); }
        public static uint Add(char value, uint crc) { return AddBytes(value, 2, crc); }
        public static uint Add(int value, uint crc) { return AddBytes((uint)value, 4, crc); }
        public static uint Add(uint value, uint crc) { return AddBytes(value, 4, crc); }
        public static uint Add(long value, uint crc) { return AddBytes((ulong)value, 8, crc); }
        public static uint Add(ulong value, uint crc) { return AddBytes(value, 8, crc); }
        /// <summary>
        /// Floats are summed by bit pattern, so 0.0 and -0.0 give different checksums.
        /// </summary>
        public static uint Add(float value, uint crc) { return AddBytes((uint)BitConverter.SingleToInt32Bits(value), 4, crc); }
        public static uint Add(double value, uint crc) { return AddBytes((ulong)BitConverter.DoubleToInt64Bits(value), 8, crc); }
        /// <summary>
        /// Ids are summed through their value field.
        /// </summary>
        public static uint Add(GUID value, uint crc) { return Add(value.value, crc); }
        public static uint Add(IID value, uint crc) { return Add(value.value, crc); }
        public static uint Add(DBID value, uint crc) { return Add(value.value, crc); }

        /// <summary>UTF-16 code units of the string; null adds nothing.</summary>
        public static uint Add(string value, uint crc)
        {
            if (value == null)
                return crc;
            uint state = Begin(crc);
            for (int i = 0; i < value.Length; i++)
            {
                char c = value[i];
                // Each char adds its low byte, then its high byte, the same as Add(char) for each
                // char; the length is not included.
                state = Step(state, (byte)c);
                state = Step(state, (byte)(c >> 8));
            }
            return End(state);
        }

        /// <summary>
        /// Checksum of an object graph by reflection over the members Json serializes (public fields not
        /// [NonSerialized], public get/set properties, [SerializeToJson] members), skipping [OmitFromChecksum]
        /// members and Unity objects. Lists count in order; dictionary and set entries count regardless of
        /// order. When trace is given, every leaf value is appended to it with its path (to find mismatches).
        /// </summary>
        public static uint AddObject<T>(T obj, uint crc = 0, StringBuilder trace = null, string path = null)
        {
            // Reference equality keeps two distinct objects that compare Equal from being mistaken
            // for a cycle.
            var visiting = new HashSet<object>(ReferenceEqualityComparer.Instance);
            // Without a path, the trace starts at the runtime type name, or "null".
            return addValue(obj, crc, trace, path ?? (obj != null ? obj.GetType().Name : "null"), visiting);
        }

        private sealed class ChecksumMember
        {
            public string Name;
            public FieldInfo Field;
            public PropertyInfo Property;

            public object GetValue(object owner)
            {
                return Field != null ? Field.GetValue(owner) : Property.GetValue(owner, null);
            }
        }

        /// <summary>
        /// Member lists are cached per type, so reflection runs once per type.
        /// </summary>
        private static readonly ConcurrentDictionary<Type, ChecksumMember[]> membersByType = new ConcurrentDictionary<Type, ChecksumMember[]>();

        private static uint addLeaf(uint crc, uint newCrc, object value, StringBuilder trace, string path)
        {
            // Each trace line reads "path = value  crc:xxxxxxxx", with the checksum after that
            // leaf.
            if (trace != null)
                trace.Append(path).Append(" = ").Append(value == null ? "null" : value.ToString()).Append("  crc:").Append(newCrc.ToString("x8")).Append('\n');
            return newCrc;
        }

        private static uint addValue(object value, uint crc, StringBuilder trace, string path, HashSet<object> visiting)
        {
            if (value == null)
                return addLeaf(crc, Add((byte)0, crc), null, trace, path);

            Type type = value.GetType();
            if (type.IsEnum)
                return addLeaf(crc, Add(Convert.ToInt64(value), crc), value, trace, path);

            switch (value)
            {
                case bool v: return addLeaf(crc, Add(v, crc), value, trace, path);
                case byte v: return addLeaf(crc, Add(v, crc), value, trace, path);
                case sbyte v: return addLeaf(crc, Add(v, crc), value, trace, path);
                case short v: return addLeaf(crc, Add(v, crc), value, trace, path);
                case ushort v: return addLeaf(crc, Add(v, crc), value, trace, path);
                case char v: return addLeaf(crc, Add(v, crc), value, trace, path);
                case int v: return addLeaf(crc, Add(v, crc), value, trace, path);
                case uint v: return addLeaf(crc, Add(v, crc), value, trace, path);
                case long v: return addLeaf(crc, Add(v, crc), value, trace, path);
                case ulong v: return addLeaf(crc, Add(v, crc), value, trace, path);
                case float v: return addLeaf(crc, Add(v, crc), value, trace, path);
                case double v: return addLeaf(crc, Add(v, crc), value, trace, path);
                case decimal v:
                    {
                        uint c = crc;
                        // A decimal counts as the four ints of its raw representation.
                        foreach (int part in decimal.GetBits(v))
                            c = Add(part, c);
                        return addLeaf(crc, c, value, trace, path);
                    }
                // The length goes in before the chars, so ["ab","c"] and ["a","bc"] give different
                // checksums.
                case string v: return addLeaf(crc, Add(v, Add(v.Length, crc)), value, trace, path);
                case GUID v: return addLeaf(crc, Add(v, crc), value, trace, path);
                case IID v: return addLeaf(crc, Add(v, crc), value, trace, path);
                case DBID v: return addLeaf(crc, Add(v, crc), value, trace, path);
                // Converted to UTC first, so the same instant stored as local or UTC time gives
                // the same checksum.
                case DateTime v: return addLeaf(crc, Add(v.ToUniversalTime().Ticks, crc), value, trace, path);
                case TimeSpan v: return addLeaf(crc, Add(v.Ticks, crc), value, trace, path);
                // Unity objects, delegates and types add nothing and leave no trace line.
                case UnityEngine.Object _: return crc;
                case Delegate _: return crc;
                case Type _: return crc;
            }

            bool isReference = !type.IsValueType;
            // Only reference types can form a cycle, and a repeated object adds nothing while it
            // is still being summed higher up.
            if (isReference && !visiting.Add(value))
                return crc; // a cycle: the object is already being summed further up
            try
            {
                IDictionary dictionary = value as IDictionary;
                if (dictionary != null)
                {
                    // Entries are summed independently so their order does not matter.
                    uint sum = 0;
                    foreach (DictionaryEntry entry in dictionary)
                    {
                        string entryPath = path + "[" + entry.Key + "]";
                        // The key is summed from 0 without tracing, then the value continues from
                        // the key's checksum.
                        uint entryCrc = addValue(entry.Key, 0, null, entryPath, visiting);
                        entryCrc = addValue(entry.Value, entryCrc, trace, entryPath, visiting);
                        // Plain addition modulo 2^32 is order-independent, so dictionaries with
                        // the same entries in any order match.
                        sum += entryCrc;
                    }
                    // The count goes in first, then the sum.
                    return Add(sum, Add(dictionary.Count, crc));
                }

                // Checked before the ordered case, so a HashSet is not summed in enumeration
                // order.
                if (isUnorderedSet(type))
                {
                    uint sum = 0;
                    int count = 0;
                    foreach (object item in (IEnumerable)value)
                    {
                        // Each item starts from 0 and the results are added, as with dictionary
                        // entries.
                        sum += addValue(item, 0, trace, path + "{}", visiting);
                        count++;
                    }
                    return Add(sum, Add(count, crc));
                }

                IEnumerable enumerable = value as IEnumerable;
                if (enumerable != null)
                {
                    int index = 0;
                    uint c = crc;
                    foreach (object item in enumerable)
                    {
                        c = addValue(item, c, trace, path + "[" + index + "]", visiting);
                        index++;
                    }
                    // The item count goes in after the items.
                    return Add(index, c);
                }

                uint result = crc;
                // Members are read in the order buildMembers fixed: base class first.
                foreach (ChecksumMember member in getMembers(type))
                    result = addValue(member.GetValue(value), result, trace, path + "." + member.Name, visiting);
                return result;
            }
            finally
            {
                // Removed even when an exception escapes, so an object shared by two branches,
                // without a cycle, is summed in each.
                if (isReference)
                    visiting.Remove(value);
            }
        }

        private static bool isUnorderedSet(Type type)
        {
            foreach (Type itf in type.GetInterfaces())
            {
                if (itf.IsGenericType && itf.GetGenericTypeDefinition() == typeof(ISet<>))
                    return true;
            }
            return false;
        }

        private static ChecksumMember[] getMembers(Type type)
        {
            return membersByType.GetOrAdd(type, buildMembers);
        }

        private static ChecksumMember[] buildMembers(Type type)
        {
            var perLevel = new List<List<ChecksumMember>>();
            var names = new HashSet<string>();
            // Walks from the type up through its bases, stopping before object and ValueType.
            for (Type level = type; level != null && level != typeof(object) && level != typeof(ValueType); level = level.BaseType)
            {
                var members = new List<ChecksumMember>();
                // DeclaredOnly makes each level list only its own members, and NonPublic lets
                // marked private members be found.
                const BindingFlags declared = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
                foreach (FieldInfo field in level.GetFields(declared))
                {
                    bool marked = field.IsDefined(typeof(BrisaTec.Ccg.SerializeToJsonAttribute), true);
                    // An unmarked field must be public and not [NonSerialized].
                    if (!marked && (!field.IsPublic || (field.Attributes & FieldAttributes.NotSerialized) != 0))
                        continue;
                    // Derived levels are visited first, so a derived member hides a base member of
                    // the same name, and at each level a field wins over a property.
                    if (field.IsDefined(typeof(OmitFromChecksumAttribute), true) || !names.Add(field.Name))
                        continue;
                    members.Add(new ChecksumMember { Name = field.Name, Field = field });
                }
                foreach (PropertyInfo property in level.GetProperties(declared))
                {
                    // Indexers are skipped, since they cannot be read without arguments.
                    if (property.GetIndexParameters().Length != 0)
                        continue;
                    bool marked = property.IsDefined(typeof(BrisaTec.Ccg.SerializeToJsonAttribute), true);
                    // An unmarked property needs a public getter and setter; a marked one may have
                    // non-public accessors.
                    if (property.GetGetMethod(marked) == null || property.GetSetMethod(marked) == null)
                        continue;
                    if (property.IsDefined(typeof(OmitFromChecksumAttribute), true) || !names.Add(property.Name))
                        continue;
                    members.Add(new ChecksumMember { Name = property.Name, Property = property });
                }
                perLevel.Add(members);
            }
            var result = new List<ChecksumMember>();
            // Levels are added in reverse, so base class members come first and derived ones
            // after.
            for (int i = perLevel.Count - 1; i >= 0; --i)
                result.AddRange(perLevel[i]);
            return result.ToArray();
        }
    }
}
