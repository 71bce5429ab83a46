/*
 * Turns an object graph into JSON text appended to the context's StringBuilder. WriteRoot calls
 * WriteValue, which looks up the runtime type's kind through GetMeta. Scalars are formatted
 * directly, and objects, sequences and dictionaries go to WriteObjectMembers, WriteSequence and
 * WriteDictionary, which call WriteValue again for every member, element and value. Every
 * container level passes through enterDepth, which shares context.depth across the recursion and
 * writes null past options.maxDepth. Each writer returns false when part of its value could not be
 * written, and these results are ANDed up to the root while the output is still completed as
 * well-formed JSON.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace BrisaTec.Util
{
    public static partial class Json
    {
        private static void WriteRoot(WriteContext context, object value, Type declaredType)
        {
            // The root has no owning member and is the only value written with isRoot true, so
            // only the top-level object can get the version member.
            WriteValue(context, value, declaredType, null, true);
        }

        /// <summary>
        /// Writes one value. declaredType is the static type of the member/element holding it; a
        /// class or struct of another runtime type gets a "$type" member.
        /// </summary>
        private static bool WriteValue(WriteContext context, object value, Type declaredType, MemberMeta member, bool isRoot)
        {
            StringBuilder strb = context.strb;
            // A null reference writes null whatever the declared type and counts as success.
            if (value == null)
            {
                strb.Append("null");
                return true;
            }

            // Dispatch goes by the runtime type, not declaredType, so a member declared as object
            // that holds an int still writes as a bare number.
            Type runtimeType = value.GetType();
            TypeMeta meta = GetMeta(runtimeType);
            OptionFlags flags = context.options.flags;

            switch (meta.Kind)
            {
                // Types with their own writer bypass every rule below, including enum naming and
                // the "$type" member.
                case Kind.Custom:
                    return WriteCustom(context, value, meta);

                case Kind.String:
                    WriteString(strb, (string)value);
                    return true;

                case Kind.Bool:
                    strb.Append((bool)value ? "true" : "false");
                    return true;

                case Kind.Char:
                    WriteString(strb, value.ToString());
                    return true;

                case Kind.Integer:
                    // Integer kinds format with the invariant culture, so -5 always writes as -5
                    // whatever the thread culture.
                    strb.Append(((IFormattable)value).ToString(null, CultureInfo.InvariantCulture));
                    return true;

                case Kind.Single:
                    // The "R" round-trip text comes from the float itself; the float is widened to
                    // double only for the NaN and infinity test in WriteFloating.
                    WriteFloating(strb, (float)value, ((float)value).ToString("R", CultureInfo.InvariantCulture));
                    return true;

                case Kind.Double:
                    WriteFloating(strb, (double)value, ((double)value).ToString("R", CultureInfo.InvariantCulture));
                    return true;

                case Kind.Decimal:
                    strb.Append(((decimal)value).ToString(CultureInfo.InvariantCulture));
                    return true;

                case Kind.Enum:
                    // Enums become names when either the global WriteEnumsAsStrings flag or the
                    // owning member's EnumNames asks for it; otherwise they write their underlying
                    // number.
                    WriteEnum(strb, value, runtimeType, (flags & OptionFlags.WriteEnumsAsStrings) != 0 || (member != null && member.EnumNames));
                    return true;

                case Kind.DateTime:
                    WriteString(strb, ((DateTime)value).ToString("o", CultureInfo.InvariantCulture));
                    return true;

                case Kind.DateTimeOffset:
                    WriteString(strb, ((DateTimeOffset)value).ToString("o", CultureInfo.InvariantCulture));
                    return true;

                case Kind.TimeSpan:
                    // The constant "c" format gives [-][d.]hh:mm:ss[.fffffff], e.g. 90 minutes
                    // writes "01:30:00".
                    WriteString(strb, ((TimeSpan)value).ToString("c", CultureInfo.InvariantCulture));
                    return true;

                case Kind.SystemGuid:
                    WriteString(strb, ((Guid)value).ToString("D"));
                    return true;

                case Kind.Text:
                    WriteString(strb, value.ToString());
                    return true;

                case Kind.Dictionary:
                    // On hitting the depth limit, enterDepth has already written null, so this
                    // only returns, and the placeholder counts as success.
                    if (!enterDepth(context))
                    {
                        return true;
                    }
                    try
                    {
                        return WriteDictionary(context, (IDictionary)value, meta.KeyType, meta.ValueType);
                    }
                    finally
                    {
                        // The finally undoes enterDepth's increment even if a nested write throws,
                        // keeping context.depth balanced for the following values.
                        context.depth--;
                    }

                case Kind.Array:
                case Kind.List:
                case Kind.Collection:
                    if (!enterDepth(context))
                    {
                        return true;
                    }
                    try
                    {
                        // Sequences with no known element type use object as the declared element
                        // type, so each class element in them gets a "$type" member; the member's
                        // EnumNames setting is passed down to the elements.
                        return WriteSequence(context, (IEnumerable)value, meta.ElementType ?? typeof(object), member != null && member.EnumNames);
                    }
                    finally
                    {
                        context.depth--;
                    }

                case Kind.Object:
                    {
                        // "$type" is needed only when the runtime type differs from the declared
                        // one; the Nullable check keeps a struct held in a Nullable<T> member,
                        // e.g. a Point in a Point? member, from being tagged.
                        bool writeType = declaredType != null && declaredType != runtimeType && Nullable.GetUnderlyingType(declaredType) != runtimeType;
                        if (!enterDepth(context))
                        {
                            return true;
                        }
                        try
                        {
                            return WriteObjectMembers(context, value, runtimeType, writeType ? runtimeType : null, isRoot);
                        }
                        finally
                        {
                            context.depth--;
                        }
                    }

                default:
                    // Engine objects, delegates and the like have no JSON form.
                    strb.Append("null");
                    return true;
            }
        }

        /// <summary>
        /// Guards every container level: at maxDepth it writes null in place of the value and
        /// returns false so the caller writes nothing more; otherwise it increments depth, which
        /// the caller must decrement in a finally.
        /// </summary>
        private static bool enterDepth(WriteContext context)
        {
            if (context.depth >= context.options.maxDepth)
            {
                if (!context.depthWarned)
                {
                    context.depthWarned = true;
                    // depthWarned limits this to one warning per write context, not one per
                    // truncated value.
                    XDebug.LogWarning("Json.Write: nesting deeper than {0}; deeper values written as null", context.options.maxDepth);
                }
                context.strb.Append("null");
                return false;
            }
            context.depth++;
            return true;
        }

        /// <summary>
        /// Runs a type's own IJsonCustomSerialize.Write against the shared context, after giving an
        /// IJsonSerializeReceiver its pre-serialize callback with the current option flags.
        /// </summary>
        private static bool WriteCustom(WriteContext context, object value, TypeMeta meta)
        {
            var receiver = value as IJsonSerializeReceiver;
            if (receiver != null)
            {
                receiver.OnBeforeJsonSerialize(context.options.flags);
            }

            // The starting length lets partial output from a failed custom write be cut off.
            int start = context.strb.Length;
            bool ok;
            try
            {
                ok = ((IJsonCustomSerialize)value).Write(context);
            }
            catch (Exception e)
            {
                XDebug.LogWarning("Json.Write: {0}.Write threw {1}", meta.Type.Name, e);
                ok = false;
            }

            // Appending nothing also counts as failure, since an empty slot would leave invalid
            // JSON such as "a":}.
            if (!ok || context.strb.Length == start)
            {
                XDebug.LogWarning("Json.Write: custom serialization of {0} failed; written as null", meta.Type.Name);
                // Cutting back to start drops whatever the custom writer appended before failing;
                // null then keeps the surrounding structure well formed, and false reaches the
                // root result.
                context.strb.Length = start;
                context.strb.Append("null");
                return false;
            }
            return true;
        }

        /// <summary>
        /// Writes the serialized members of value as a JSON object. typeToName, when given, is
        /// written as "$type"; the current version is written first when isRoot and WriteVersion.
        /// </summary>
        private static bool WriteObjectMembers(WriteContext context, object value, Type type, Type typeToName, bool isRoot)
        {
            TypeMeta meta = GetMeta(type);
            OptionFlags flags = context.options.flags;
            StringBuilder strb = context.strb;

            // The pre-serialize callback runs before any member is read, so values it sets are the
            // ones written.
            if (meta.IsReceiver)
            {
                ((IJsonSerializeReceiver)value).OnBeforeJsonSerialize(flags);
            }

            bool ok = true;
            bool first = true;
            strb.Append('{');

            // The version member is skipped when the type declares its own version member, which
            // avoids a duplicate key.
            if (isRoot && (flags & OptionFlags.WriteVersion) != 0 && !meta.HasVersionMember)
            {
                WriteString(strb, VersionKey);
                strb.Append(':');
                strb.Append(XVersion.Current.ToString(CultureInfo.InvariantCulture));
                first = false;
            }

            // first tracks whether a comma is needed, because the version member may or may not
            // precede "$type".
            if (typeToName != null)
            {
                if (!first)
                {
                    strb.Append(',');
                }
                WriteString(strb, TypeKey);
                strb.Append(':');
                WriteString(strb, TypeName(typeToName));
                first = false;
            }

            if (meta.Members != null)
            {
                foreach (MemberMeta member in meta.Members)
                {
                    if (member.Skip(flags))
                    {
                        continue;
                    }

                    object memberValue;
                    try
                    {
                        memberValue = member.Get(value);
                    }
                    catch (Exception e)
                    {
                        // A throwing getter drops just that member: nothing has been appended for
                        // it yet, so no key or comma is left behind and ok is unchanged. The inner
                        // exception is logged in preference to its wrapper when present.
                        XDebug.LogWarning("Json.Write: reading {0}.{1} threw {2}", type.Name, member.Name, e.InnerException ?? e);
                        continue;
                    }

                    // Default values are dropped only for members that opt in through
                    // OmitIfDefault, and before any key or comma is written.
                    if (member.OmitIfDefault && IsDefaultValue(member, memberValue))
                    {
                        continue;
                    }

                    if (!first)
                    {
                        strb.Append(',');
                    }
                    first = false;
                    WriteString(strb, member.Name);
                    strb.Append(':');

                    // Only a non-empty string in a Password member is replaced by the mask, unless
                    // DoNotMask is set; null and "" are written as they are, and masking counts as
                    // a successful write.
                    if (member.Password && (flags & OptionFlags.DoNotMask) == 0 && memberValue is string && ((string)memberValue).Length > 0)
                    {
                        WriteString(strb, global::BrisaTec.Ccg.PasswordFieldAttribute.Mask);
                        continue;
                    }

                    // Passing the member's declared type is what decides whether a nested object
                    // needs "$type".
                    ok &= WriteValue(context, memberValue, member.Type, member, false);
                }
            }

            strb.Append('}');
            return ok;
        }

        /// <summary>
        /// Writes the enumerated elements as a comma-separated JSON array; an empty sequence gives
        /// [].
        /// </summary>
        private static bool WriteSequence(WriteContext context, IEnumerable values, Type elementType, bool enumNames)
        {
            StringBuilder strb = context.strb;
            bool ok = true;
            bool first = true;
            strb.Append('[');
            foreach (object element in values)
            {
                if (!first)
                {
                    strb.Append(',');
                }
                first = false;
                // With enumNames from the owning member, enum elements are written by name even
                // when the element type is object; all other elements go through WriteValue.
                if (enumNames && element != null && element.GetType().IsEnum)
                {
                    WriteEnum(strb, element, element.GetType(), true);
                }
                else
                {
                    ok &= WriteValue(context, element, elementType, null, false);
                }
            }
            strb.Append(']');
            return ok;
        }

        /// <summary>
        /// keyType is not consulted here; each key's own runtime type decides its text through
        /// KeyToString.
        /// </summary>
        private static bool WriteDictionary(WriteContext context, IDictionary dictionary, Type keyType, Type valueType)
        {
            StringBuilder strb = context.strb;
            bool ok = true;
            bool first = true;
            strb.Append('{');
            foreach (DictionaryEntry entry in dictionary)
            {
                // JSON object keys must be strings, so every key is converted first.
                string key = KeyToString(entry.Key);
                if (key == null)
                {
                    // An unwritable key skips its whole entry and marks the result as failed, but
                    // the rest of the dictionary is still written.
                    XDebug.LogWarning("Json.Write: dictionary key {0} of type {1} cannot be written; entry skipped", entry.Key, entry.Key != null ? entry.Key.GetType().Name : "null");
                    ok = false;
                    continue;
                }
                if (!first)
                {
                    strb.Append(',');
                }
                first = false;
                WriteString(strb, key);
                strb.Append(':');
                ok &= WriteValue(context, entry.Value, valueType, null, false);
            }
            strb.Append('}');
            return ok;
        }

        /// <summary>Text of a dictionary key: enums by name, numbers invariant, GUID/DBID/IID by ToString.</summary>
        private static string KeyToString(object key)
        {
            if (key == null)
            {
                return null;
            }
            if (key is string)
            {
                return (string)key;
            }
            Type type = key.GetType();
            // Enum keys always use their name regardless of WriteEnumsAsStrings, e.g. Color.Red
            // becomes "Red"; a value with no name becomes its digits.
            if (type.IsEnum)
            {
                return key.ToString();
            }
            // Kinds not listed here, such as DateTimeOffset or objects, return null, and
            // WriteDictionary then skips the entry.
            switch (GetMeta(type).Kind)
            {
                case Kind.Integer:
                case Kind.Bool:
                case Kind.Char:
                case Kind.Decimal:
                case Kind.Text:
                case Kind.SystemGuid:
                    return FormatInvariant(key);
                case Kind.Single:
                    return ((float)key).ToString("R", CultureInfo.InvariantCulture);
                case Kind.Double:
                    return ((double)key).ToString("R", CultureInfo.InvariantCulture);
                case Kind.DateTime:
                    return ((DateTime)key).ToString("o", CultureInfo.InvariantCulture);
                case Kind.TimeSpan:
                    return ((TimeSpan)key).ToString("c", CultureInfo.InvariantCulture);
                default:
                    return null;
            }
        }

        private static void WriteEnum(StringBuilder strb, object value, Type enumType, bool asName)
        {
            if (asName)
            {
                // A defined flags combination such as "A, B" starts with a letter and is quoted; a
                // value with no name, e.g. 7, formats as "7" and is written bare.
                string name = value.ToString();
                // Undefined values format as a number: keep them numeric.
                if (name.Length > 0 && (char.IsDigit(name[0]) || name[0] == '-'))
                {
                    strb.Append(name);
                }
                else
                {
                    WriteString(strb, name);
                }
                return;
            }
            // The numeric form converts to the underlying integral type first, e.g. a byte-based
            // enum with value 3 writes 3.
            object number = Convert.ChangeType(value, Enum.GetUnderlyingType(enumType), CultureInfo.InvariantCulture);
            strb.Append(((IFormattable)number).ToString(null, CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// text is the round-trip string already formatted from the original float or double.
        /// </summary>
        private static void WriteFloating(StringBuilder strb, double value, string text)
        {
            // These are written quoted as their round-trip text, e.g. "NaN" or "Infinity".
            if (double.IsNaN(value) || double.IsInfinity(value))
            {
                // Not representable as a JSON number.
                WriteString(strb, text);
                return;
            }
            strb.Append(text);
            // Keep a fraction so the value reads back as a floating-point number.
            if (text.IndexOf('.') < 0 && text.IndexOf('E') < 0 && text.IndexOf('e') < 0)
            {
                strb.Append(".0");
            }
        }

        /// <summary>
        /// Wraps text in quotes and escapes it for JSON; text must not be null, since its Length is
        /// read.
        /// </summary>
        private static void WriteString(StringBuilder strb, string text)
        {
            strb.Append('"');
            for (int i = 0; i < text.Length; ++i)
            {
                char c = text[i];
                switch (c)
                {
                    case '"': strb.Append("\\\""); break;
                    case '\\': strb.Append("\\\\"); break;
                    case '\n': strb.Append("\\n"); break;
                    case '\r': strb.Append("\\r"); break;
                    case '\t': strb.Append("\\t"); break;
                    case '\b': strb.Append("\\b"); break;
                    case '\f': strb.Append("\\f"); break;
                    default:
                        if (c < ' ' || c == '\u2028' || c == '\u2029')
                        {
                            strb.Append("\\u").Append(((int)c).ToString("x4", CultureInfo.InvariantCulture));
                        }
                        else
                        {
                            // All other characters, including non-ASCII ones, are appended
                            // unchanged.
                            strb.Append(c);
                        }
                        break;
                }
            }
            strb.Append('"');
        }
    }
}
