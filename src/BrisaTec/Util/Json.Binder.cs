/*
 * Turns an already parsed JSON tree of dictionaries, lists and scalars into an instance of a
 * requested .NET type. ParseRoot reads the text with JsonReader and can first upgrade an older
 * object tree through an XVersion conversion. It then hands the tree to BindValue, which looks up
 * the cached TypeMeta for the target and dispatches on its Kind to one Bind helper per shape.
 * Container helpers recurse back into BindValue for each child. All helpers share one ReadContext
 * whose path list grows and shrinks around every child, and failures travel as JsonException until
 * ParseRoot or ParseInContext turn them into an error string.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;

namespace BrisaTec.Util
{
    public static partial class Json
    {
        /// <summary>
        /// Returns true with the bound value in result, or false with a message in error; a JSON
        /// syntax error comes straight from JsonReader and never reaches binding or versioning.
        /// </summary>
        private static bool ParseRoot(string json, Type type, OptionFlags flags, out object result, out string error)
        {
            result = null;
            object tree;
            if (!JsonReader.TryRead(json, out tree, out error))
            {
                return false;
            }

            var context = new ReadContext(new JsonOptions(flags, int.MaxValue), tree);
            try
            {
                var dict = tree as Dictionary<string, object>;
                // Versioning applies only when the root is a JSON object; it rewrites dict in
                // place, so BindValue below binds the converted tree rather than the original.
                if ((flags & OptionFlags.PerformVersioning) != 0 && dict != null)
                {
                    if (!ApplyVersioning(type, dict, out error))
                    {
                        return false;
                    }
                }

                result = BindValue(context, tree, type, null);
                // Covers kinds whose binder returns null, so a non-nullable struct target always
                // yields at least its default instance and the caller can unbox result.
                if (result == null && type.IsValueType && Nullable.GetUnderlyingType(type) == null)
                {
                    result = Activator.CreateInstance(type);
                }
                error = null;
                return true;
            }
            catch (JsonException e)
            {
                // Messages built by Fail already end with the location captured at the throw
                // point, so they are used unchanged.
                error = e.Message;
            }
            catch (Exception e)
            {
                // Reflection wraps exceptions from constructors and setters in
                // TargetInvocationException; the inner exception is reported instead, because the
                // wrapper says nothing useful.
                error = string.Format("Error reading {0} at {1}: {2}", type.Name, context.Location, (e is TargetInvocationException && e.InnerException != null) ? e.InnerException : e);
            }
            // Clears anything assigned before the exception, so a partly bound value never leaves
            // on failure.
            result = null;
            return false;
        }

        /// <summary>
        /// Binds whatever context.current points at as type, inside a read that is already running;
        /// it reports failure through context.error instead of throwing, and follows the same
        /// null-struct rule as ParseRoot.
        /// </summary>
        private static bool ParseInContext(ReadContext context, Type type, out object result)
        {
            result = null;
            object saved = context.current;
            try
            {
                result = BindValue(context, context.current, type, null);
                if (result == null && type.IsValueType && Nullable.GetUnderlyingType(type) == null)
                {
                    result = Activator.CreateInstance(type);
                }
                return true;
            }
            catch (JsonException e)
            {
                context.error = e.Message;
            }
            catch (Exception e)
            {
                context.error = string.Format("Error reading {0} at {1}: {2}", type.Name, context.Location, (e is TargetInvocationException && e.InnerException != null) ? e.InnerException : e);
            }
            finally
            {
                // Restored on every path, so the caller's position in the tree is the same after
                // the call whether binding succeeded, failed or threw.
                context.current = saved;
            }
            result = null;
            return false;
        }

        //----------------------------------------------------
        // Versioning
        //----------------------------------------------------

        private static bool ApplyVersioning(Type type, Dictionary<string, object> data, out string error)
        {
            error = null;
            // The requested type's own conversion is tried first; without one, a TypeKey string in
            // the data names a concrete type to try. If neither has a conversion, true is returned
            // and the data is read as it stands, since no versioning is required.
            Type versionedType = type;
            XVersion.ConversionFunction conversion;
            if (!XVersion.TryGetConversion(versionedType, out conversion))
            {
                object typeName;
                if (!data.TryGetValue(TypeKey, out typeName) || !(typeName is string))
                {
                    return true;
                }
                versionedType = ResolveTypeName((string)typeName);
                if (versionedType == null || !XVersion.TryGetConversion(versionedType, out conversion))
                {
                    return true;
                }
            }

            int dataVersion;
            // A malformed version entry is the only input that stops the read here; its message
            // comes from TryReadVersion.
            if (!TryReadVersion(data, out dataVersion, out error))
            {
                return false;
            }

            // Data at a version above XVersion.Current can't be converted backwards, so it is read
            // unconverted with only a warning; for example, version 5 with Current 3 logs and
            // returns true.
            if (dataVersion > XVersion.Current)
            {
                XDebug.LogWarning("Json: {0} data has version {1}, newer than {2}; read without conversion", versionedType.Name, dataVersion, XVersion.Current);
                return true;
            }
            if (dataVersion == XVersion.Current)
            {
                return true;
            }

            bool converted;
            try
            {
                // The conversion edits data in place, from dataVersion up to Current, and reports
                // success; for example, version 1 with Current 3 calls conversion(1, 3, data). A
                // throw inside it is caught and reported as an error instead of escaping.
                converted = conversion(dataVersion, XVersion.Current, data);
            }
            catch (Exception e)
            {
                error = string.Format("Versioning {0} from {1} to {2} threw {3}", versionedType.Name, dataVersion, XVersion.Current, e);
                return false;
            }
            if (!converted)
            {
                error = string.Format("Versioning {0} from {1} to {2} failed", versionedType.Name, dataVersion, XVersion.Current);
                return false;
            }
            // The version entry is rewritten only when present; a missing one already counted as
            // current in TryReadVersion, so no conversion ran for it.
            if (data.ContainsKey(VersionKey))
            {
                data[VersionKey] = XVersion.Current;
            }
            return true;
        }

        /// <summary>Reads data["version"]; a missing version counts as current.</summary>
        private static bool TryReadVersion(Dictionary<string, object> data, out int version, out string error)
        {
            error = null;
            // Starts at Current, so an absent entry means no conversion is needed.
            version = XVersion.Current;
            object raw;
            if (!data.TryGetValue(VersionKey, out raw))
            {
                return true;
            }

            try
            {
                decimal number;
                // A version written as text, such as "2" or "2.0", is parsed with the invariant
                // culture.
                if (raw is string)
                {
                    if (!decimal.TryParse((string)raw, NumberStyles.Float, CultureInfo.InvariantCulture, out number))
                    {
                        error = "Invalid version: " + raw;
                        return false;
                    }
                }
                else if (raw is IConvertible && !(raw is bool))
                {
                    // Other numeric types are widened to decimal; bool is refused because Convert
                    // would quietly turn it into 1 or 0.
                    number = Convert.ToDecimal(raw, CultureInfo.InvariantCulture);
                }
                else
                {
                    error = "Invalid version: " + (raw ?? "null");
                    return false;
                }

                // Refuses fractions and anything outside int: 2.5 and 3000000000 fail, while 2.0
                // gives 2.
                if (number != decimal.Truncate(number) || number < int.MinValue || number > int.MaxValue)
                {
                    error = "Invalid version: " + raw;
                    return false;
                }
                version = (int)number;
                return true;
            }
            catch (Exception)
            {
                error = "Invalid version: " + raw;
                return false;
            }
        }

        //----------------------------------------------------
        // Binding
        //----------------------------------------------------

        private static JsonException Fail(ReadContext context, string format, params object[] args)
        {
            // Returns the exception instead of throwing it, so callers write throw Fail(...) and
            // the compiler sees that branch end. The format is used raw when there are no args, so
            // braces in a plain message can't upset string.Format.
            string message = args.Length > 0 ? string.Format(format, args) : format;
            // Location is read now, while path still holds the entry being bound.
            return new JsonException(message + " at " + context.Location);
        }

        /// <summary>
        /// Short text for error messages: containers are named by their shape instead of being
        /// dumped, strings are quoted, and other scalars use invariant formatting.
        /// </summary>
        private static string Describe(object node)
        {
            if (node == null)
            {
                return "null";
            }
            if (node is IDictionary)
            {
                return "an object";
            }
            if (IsArrayNode(node))
            {
                return "an array";
            }
            if (node is string)
            {
                return "\"" + node + "\"";
            }
            return FormatInvariant(node);
        }

        /// <summary>
        /// Every node passes through here, the nested ones included. It lets a TypeKey entry narrow
        /// the target type, returns nodes that already hold a value of the target type, and
        /// otherwise dispatches on the target's Kind to the matching Bind helper.
        /// </summary>
        private static object BindValue(ReadContext context, object node, Type type, MemberMeta member)
        {
            TypeMeta meta = GetMeta(type);

            // Polymorphic values carry their concrete type.
            if ((meta.Kind == Kind.Object || meta.Kind == Kind.AnyObject || meta.Kind == Kind.Custom || !meta.CanInstantiate) && node is IDictionary)
            {
                var dict = (IDictionary)node;
                // The TypeKey entry is consulted only for object nodes whose target is a plain
                // class, object, a custom type, or a type that can't be instantiated.
                if (dict.Contains(TypeKey) && dict[TypeKey] is string)
                {
                    string typeName = (string)dict[TypeKey];
                    Type concrete = ResolveTypeName(typeName);
                    if (concrete == null)
                    {
                        throw Fail(context, "Unknown type \"{0}\"", typeName);
                    }
                    // This narrows the type and never substitutes one: the named type must be
                    // assignable to the requested one, for example a derived class for its base,
                    // or reading fails.
                    if (!type.IsAssignableFrom(concrete))
                    {
                        throw Fail(context, "Type \"{0}\" is not a {1}", typeName, type);
                    }
                    if (concrete != type)
                    {
                        // Meta is fetched again so the rest of the dispatch uses the members and
                        // kind of the concrete type.
                        type = concrete;
                        meta = GetMeta(concrete);
                    }
                }
            }

            // Values already of the right type (e.g. put there by a versioning converter).
            if (node != null && meta.Kind != Kind.AnyObject && !(node is IDictionary) && !IsArrayNode(node) && type.IsInstanceOfType(node))
            {
                // For example, a string node for a string target, or a DateTime already stored by
                // a converter, comes back as is. Dictionary and list nodes never take this
                // shortcut even when the type matches, so containers are always rebuilt and bound
                // element by element.
                return node;
            }

            switch (meta.Kind)
            {
                case Kind.AnyObject:
                    return BindAny(context, node);

                case Kind.Nullable:
                    // For a Nullable<T> target, JSON null stays null and anything else binds as T;
                    // for example, 5 for int? gives a boxed int that unboxes into int?.
                    return node == null ? null : BindValue(context, node, meta.ElementType, member);

                case Kind.Custom:
                    return BindCustom(context, node, meta);

                case Kind.String:
                    if (node == null)
                    {
                        return null;
                    }
                    if (node is IDictionary || IsArrayNode(node))
                    {
                        throw Fail(context, "Expected a string, found {0}", Describe(node));
                    }
                    // true and false become lowercase text; other scalars, such as numbers, go
                    // through FormatInvariant.
                    if (node is bool)
                    {
                        return (bool)node ? "true" : "false";
                    }
                    return FormatInvariant(node);

                case Kind.Bool:
                    return BindBool(context, node);

                case Kind.Char:
                    return BindChar(context, node);

                case Kind.Integer:
                    return BindInteger(context, node, type, meta.Code);

                case Kind.Single:
                case Kind.Double:
                case Kind.Decimal:
                    return BindFloating(context, node, meta.Kind);

                case Kind.Enum:
                    return BindEnum(context, node, type);

                case Kind.DateTime:
                case Kind.DateTimeOffset:
                case Kind.TimeSpan:
                case Kind.SystemGuid:
                case Kind.Text:
                    return BindText(context, node, meta);

                case Kind.Dictionary:
                    return BindDictionary(context, node, meta);

                case Kind.Array:
                case Kind.List:
                case Kind.Collection:
                    return BindSequence(context, node, meta);

                case Kind.Object:
                    return BindObject(context, node, meta);

                default:
                    // Engine objects, delegates ...: not readable from JSON.
                    return null;
            }
        }

        /// <summary>System.Object targets: plain JSON values, or typed values when "$type" is given.</summary>
        private static object BindAny(ReadContext context, object node)
        {
            // Only Dictionary<string, object> and List<object> nodes are walked. Each child is
            // bound as object, so nested objects with a TypeKey still become typed instances. The
            // result is a fresh container, and the source tree is left untouched.
            var dict = node as Dictionary<string, object>;
            if (dict != null)
            {
                var copy = new Dictionary<string, object>(dict.Count);
                foreach (var kv in dict)
                {
                    // The key stays on path while its child binds, so errors name it; finally pops
                    // it even when the child throws, keeping path balanced for the caller.
                    context.path.Add(kv.Key);
                    try
                    {
                        copy[kv.Key] = BindValue(context, kv.Value, typeof(object), null);
                    }
                    finally
                    {
                        context.path.RemoveAt(context.path.Count - 1);
                    }
                }
                return copy;
            }
            var list = node as List<object>;
            if (list != null)
            {
                var copy = new List<object>(list.Count);
                for (int i = 0; i < list.Count; ++i)
                {
                    // Array elements appear in the path as their index, for example "[3]".
                    context.path.Add("[" + i + "]");
                    try
                    {
                        copy.Add(BindValue(context, list[i], typeof(object), null));
                    }
                    finally
                    {
                        context.path.RemoveAt(context.path.Count - 1);
                    }
                }
                return copy;
            }
            return node;
        }

        /// <summary>
        /// The type parses itself: a new instance gets the context pointed at node and reports
        /// success from Parse. JSON null gives null for a class, but a struct still gets an
        /// instance and a Parse call.
        /// </summary>
        private static object BindCustom(ReadContext context, object node, TypeMeta meta)
        {
            if (node == null && !meta.Type.IsValueType)
            {
                return null;
            }

            object instance = meta.CreateInstance();
            object saved = context.current;
            // The caller's error is set aside and cleared, so only what Parse writes is examined;
            // it is put back on both the success and the failure paths.
            string savedError = context.error;
            context.current = node;
            context.error = null;
            bool ok;
            try
            {
                ok = ((IJsonCustomSerialize)instance).Parse(context);
            }
            finally
            {
                // Restored even when Parse throws, so the outer binder's current node is not lost.
                context.current = saved;
            }
            if (!ok)
            {
                string error = context.error;
                context.error = savedError;
                // Parse returned false without a message, so a generic one naming the type and the
                // node is made instead.
                if (string.IsNullOrEmpty(error))
                {
                    throw Fail(context, "{0} could not read {1}", meta.Type.Name, Describe(node));
                }
                // Parse's own message is thrown as it is, without Location appended.
                throw new JsonException(error);
            }
            context.error = savedError;

            if (meta.IsReceiver)
            {
                ((IJsonSerializeReceiver)instance).OnAfterJsonDeserialize(context.options.flags);
            }
            return instance;
        }

        /// <summary>
        /// JSON null reads as false. Strings accept true or false in any case, for example " TRUE
        /// ", or a number where anything but zero is true: "0.0" is false and "2" is true. Numeric
        /// nodes follow the same nonzero rule.
        /// </summary>
        private static object BindBool(ReadContext context, object node)
        {
            if (node == null)
            {
                return false;
            }
            if (node is bool)
            {
                return node;
            }
            var s = node as string;
            if (s != null)
            {
                bool b;
                if (bool.TryParse(s.Trim(), out b))
                {
                    return b;
                }
                decimal n;
                if (decimal.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out n))
                {
                    return n != 0m;
                }
            }
            else if (node is IConvertible && !(node is char))
            {
                return Convert.ToDecimal(node, CultureInfo.InvariantCulture) != 0m;
            }
            throw Fail(context, "Expected true or false, found {0}", Describe(node));
        }

        /// <summary>
        /// null and "" read as '\0', and a one-character string gives that character. A number is
        /// read as a UTF-16 code, for example 65 gives 'A'. It goes through BindInteger into
        /// ushort, so values outside 0 to 65535 fail with a range error. Longer strings fail.
        /// </summary>
        private static object BindChar(ReadContext context, object node)
        {
            if (node == null)
            {
                return '\0';
            }
            var s = node as string;
            if (s != null)
            {
                if (s.Length == 1)
                {
                    return s[0];
                }
                if (s.Length == 0)
                {
                    return '\0';
                }
            }
            else if (node is IConvertible && !(node is bool))
            {
                object code = BindInteger(context, node, typeof(ushort), TypeCode.UInt16);
                return (char)(ushort)code;
            }
            throw Fail(context, "Expected a one-character string, found {0}", Describe(node));
        }

        /// <summary>
        /// Reads any integer type named by type and code, and null gives 0 of that type. Values
        /// pass through decimal so that fractions are caught exactly before Convert.ChangeType
        /// narrows them.
        /// </summary>
        private static object BindInteger(ReadContext context, object node, Type type, TypeCode code)
        {
            if (node == null)
            {
                return Activator.CreateInstance(type);
            }

            decimal value;
            var s = node as string;
            if (s != null)
            {
                s = s.Trim();
                // Hex text keeps the raw bits instead of a numeric value, so the target width
                // decides the sign; see FromBits.
                if (s.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
                {
                    ulong bits;
                    if (!ulong.TryParse(s.Substring(2), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out bits))
                    {
                        throw Fail(context, "Invalid hexadecimal number {0}", Describe(node));
                    }
                    return FromBits(context, bits, type, code);
                }
                // Float style allows exponents, so "1e3" reads as 1000, and "1.5" parses here but
                // fails below as not an integer.
                if (!decimal.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out value))
                {
                    throw Fail(context, "Expected an integer, found {0}", Describe(node));
                }
            }
            else if (node is bool)
            {
                value = (bool)node ? 1m : 0m;
            }
            else if (node is double || node is float)
            {
                double d = Convert.ToDouble(node, CultureInfo.InvariantCulture);
                // Magnitudes above 8e28 exceed every integer target anyway, and NaN or infinity
                // can't be cast to decimal, so these fail early with a range error.
                if (double.IsNaN(d) || double.IsInfinity(d) || Math.Abs(d) > 8e28)
                {
                    throw Fail(context, "Number {0} does not fit {1}", Describe(node), type.Name);
                }
                value = (decimal)d;
            }
            else if (node is IConvertible && !(node is char) && !(node is DateTime))
            {
                // char and DateTime were refused above; other convertible values, such as long or
                // decimal, convert exactly.
                value = Convert.ToDecimal(node, CultureInfo.InvariantCulture);
            }
            else
            {
                throw Fail(context, "Expected an integer, found {0}", Describe(node));
            }

            // For example, 2.5 fails here, while 2.0 and "2e0" pass as 2.
            if (value != decimal.Truncate(value))
            {
                throw Fail(context, "Expected an integer, found {0}", Describe(node));
            }
            try
            {
                // ChangeType throws OverflowException for values out of the target's range, for
                // example 300 for byte or -1 for uint, and that becomes a "does not fit" error.
                return Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
            }
            catch (OverflowException)
            {
                throw Fail(context, "Number {0} does not fit {1}", Describe(node), type.Name);
            }
        }

        /// <summary>Hexadecimal text: the bits of the value, so "0xffffffff" reads as uint.MaxValue or int -1.</summary>
        private static object FromBits(ReadContext context, ulong bits, Type type, TypeCode code)
        {
            // Each width accepts bit patterns up to its unsigned maximum and reinterprets them for
            // signed targets: "0xff" gives sbyte -1 and "0x80" gives sbyte -128, while "0x100"
            // fails for byte. 64-bit targets accept any ulong.
            switch (code)
            {
                case TypeCode.Byte: if (bits <= byte.MaxValue) return (byte)bits; break;
                case TypeCode.SByte: if (bits <= byte.MaxValue) return unchecked((sbyte)(byte)bits); break;
                case TypeCode.UInt16: if (bits <= ushort.MaxValue) return (ushort)bits; break;
                case TypeCode.Int16: if (bits <= ushort.MaxValue) return unchecked((short)(ushort)bits); break;
                case TypeCode.UInt32: if (bits <= uint.MaxValue) return (uint)bits; break;
                case TypeCode.Int32: if (bits <= uint.MaxValue) return unchecked((int)(uint)bits); break;
                case TypeCode.UInt64: return bits;
                case TypeCode.Int64: return unchecked((long)bits);
            }
            throw Fail(context, "Number 0x{0:x} does not fit {1}", bits, type.Name);
        }

        /// <summary>
        /// null gives zero of the target kind. A node already of the target type returns as is. Any
        /// other number is turned into round-trip text and parsed again, so a float 0.1f read as
        /// double gives 0.1 rather than 0.100000001490116.
        /// </summary>
        private static object BindFloating(ReadContext context, object node, Kind kind)
        {
            if (node == null)
            {
                return kind == Kind.Single ? (object)0f : kind == Kind.Double ? (object)0d : (object)0m;
            }

            var inv = CultureInfo.InvariantCulture;
            string text = null;
            var s = node as string;
            if (s != null)
            {
                text = s.Trim();
            }
            else if (node is double)
            {
                double d = (double)node;
                if (kind == Kind.Double)
                {
                    return d;
                }
                text = d.ToString("R", inv);
            }
            else if (node is float)
            {
                float f = (float)node;
                if (kind == Kind.Single)
                {
                    return f;
                }
                text = f.ToString("R", inv);
            }
            else if (node is decimal)
            {
                if (kind == Kind.Decimal)
                {
                    return node;
                }
                text = ((decimal)node).ToString(inv);
            }
            else if (node is bool)
            {
                // bool reads as 1 or 0.
                text = (bool)node ? "1" : "0";
            }
            else if (node is IConvertible && !(node is char) && !(node is DateTime))
            {
                // Other convertible numbers, such as int or long, format invariantly; char and
                // DateTime get no text and fall through to the error.
                text = ((IFormattable)node).ToString(null, inv);
            }

            if (text != null)
            {
                switch (kind)
                {
                    case Kind.Single:
                        {
                            float f;
                            if (float.TryParse(text, NumberStyles.Float, inv, out f))
                            {
                                return f;
                            }
                            break;
                        }
                    case Kind.Double:
                        {
                            double d;
                            if (double.TryParse(text, NumberStyles.Float, inv, out d))
                            {
                                return d;
                            }
                            break;
                        }
                    default:
                        {
                            decimal m;
                            // For decimal, text out of range, such as the "1E+30" of a large
                            // double, fails to parse and reaches the error below.
                            if (decimal.TryParse(text, NumberStyles.Float, inv, out m))
                            {
                                return m;
                            }
                            break;
                        }
                }
            }
            throw Fail(context, "Expected a number, found {0}", Describe(node));
        }

        /// <summary>
        /// null gives the zero value. Strings try an exact-case name, then any case, so numeric
        /// text such as "4" is also accepted by Enum.TryParse. Hex text and plain numbers go
        /// through BindInteger on the underlying type, so "0x4" and 4 give the value 4 even when no
        /// member carries it.
        /// </summary>
        private static object BindEnum(ReadContext context, object node, Type type)
        {
            if (node == null)
            {
                return Activator.CreateInstance(type);
            }
            var s = node as string;
            if (s != null)
            {
                object parsed;
                string trimmed = s.Trim();
                if (trimmed.Length > 0 && (Enum.TryParse(type, trimmed, false, out parsed) || Enum.TryParse(type, trimmed, true, out parsed)))
                {
                    return parsed;
                }
                // Flags written with '|', such as "Read|Write", become the comma list that
                // Enum.TryParse accepts.
                if (trimmed.IndexOf('|') >= 0 && Enum.TryParse(type, trimmed.Replace('|', ','), true, out parsed))
                {
                    return parsed;
                }
                // Unmatched text fails unless it starts with "0x"; hex text falls through to the
                // number path below.
                if (!trimmed.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
                {
                    throw Fail(context, "Unrecognized {0} value {1}", type.Name, Describe(node));
                }
            }
            else if (node is IDictionary || IsArrayNode(node))
            {
                throw Fail(context, "Expected a {0} name or number, found {1}", type.Name, Describe(node));
            }

            Type underlying = Enum.GetUnderlyingType(type);
            object number = BindInteger(context, node, underlying, Type.GetTypeCode(underlying));
            return Enum.ToObject(type, number);
        }

        /// <summary>
        /// Handles value types read from text. null gives the type's default, for example
        /// Guid.Empty, and objects, arrays and bools are refused. Other scalars are formatted
        /// first, so a number node is parsed as its text: 5 read as a TimeSpan gives five days.
        /// </summary>
        private static object BindText(ReadContext context, object node, TypeMeta meta)
        {
            if (node == null)
            {
                return Activator.CreateInstance(meta.Type);
            }
            if (node is IDictionary || IsArrayNode(node) || node is bool)
            {
                throw Fail(context, "Expected a {0} string, found {1}", meta.Type.Name, Describe(node));
            }

            string text = node as string ?? FormatInvariant(node);
            var inv = CultureInfo.InvariantCulture;
            switch (meta.Kind)
            {
                case Kind.DateTime:
                    {
                        DateTime value;
                        // RoundtripKind turns a trailing Z into Utc and an offset into Local time,
                        // and leaves a bare date-time Unspecified.
                        if (DateTime.TryParse(text, inv, DateTimeStyles.RoundtripKind, out value))
                        {
                            return value;
                        }
                        break;
                    }
                case Kind.DateTimeOffset:
                    {
                        DateTimeOffset value;
                        if (DateTimeOffset.TryParse(text, inv, DateTimeStyles.RoundtripKind, out value))
                        {
                            return value;
                        }
                        break;
                    }
                case Kind.TimeSpan:
                    {
                        TimeSpan value;
                        if (TimeSpan.TryParse(text, inv, out value))
                        {
                            return value;
                        }
                        break;
                    }
                case Kind.SystemGuid:
                    {
                        Guid value;
                        if (Guid.TryParse(text, out value))
                        {
                            return value;
                        }
                        break;
                    }
                default:
                    {
                        // Kind.Text types are parsed by their reflected TryParse method, called
                        // with (text, out value); reflection writes the out result back into
                        // args[1].
                        var args = new object[] { text, null };
                        if ((bool)meta.TryParseMethod.Invoke(null, args))
                        {
                            return args[1];
                        }
                        break;
                    }
            }
            throw Fail(context, "Invalid {0} {1}", meta.Type.Name, Describe(node));
        }

        /// <summary>
        /// Builds the dictionary type named by meta.ConcreteType from a JSON object. JSON keys are
        /// text, so each key is bound from its string like any value: "3" becomes 3 for int keys,
        /// while object keys stay strings. Keys that convert to the same value, such as "1" and
        /// "01" for int, overwrite each other, so the later entry in enumeration order wins.
        /// </summary>
        private static object BindDictionary(ReadContext context, object node, TypeMeta meta)
        {
            if (node == null)
            {
                return null;
            }
            var source = node as IDictionary;
            if (source == null)
            {
                throw Fail(context, "Expected an object for {0}, found {1}", meta.Type.Name, Describe(node));
            }

            var target = (IDictionary)GetMeta(meta.ConcreteType).CreateInstance();
            foreach (DictionaryEntry entry in source)
            {
                string keyText = entry.Key as string ?? FormatInvariant(entry.Key);
                context.path.Add(keyText);
                try
                {
                    object key = meta.KeyType == typeof(object) ? keyText : BindValue(context, keyText, meta.KeyType, null);
                    if (key == null)
                    {
                        // A key type whose binder yields null, such as one with no JSON reading,
                        // is refused here because IDictionary can't hold a null key.
                        throw Fail(context, "Invalid {0} key {1}", meta.KeyType.Name, keyText);
                    }
                    target[key] = BindValue(context, entry.Value, meta.ValueType, null);
                }
                finally
                {
                    context.path.RemoveAt(context.path.Count - 1);
                }
            }
            return target;
        }

        /// <summary>
        /// Arrays, lists and other collections all read from a JSON array. Elements are bound first
        /// into a temporary list and then copied into the target, so the length of a T[] is known
        /// before the array is created.
        /// </summary>
        private static object BindSequence(ReadContext context, object node, TypeMeta meta)
        {
            if (node == null)
            {
                return null;
            }
            if (!IsArrayNode(node))
            {
                throw Fail(context, "Expected an array for {0}, found {1}", meta.Type.Name, Describe(node));
            }

            var items = new List<object>();
            int index = 0;
            foreach (object element in (IEnumerable)node)
            {
                context.path.Add("[" + index + "]");
                try
                {
                    items.Add(BindValue(context, element, meta.ElementType, null));
                }
                finally
                {
                    context.path.RemoveAt(context.path.Count - 1);
                }
                index++;
            }

            if (meta.Kind == Kind.Array)
            {
                Array array = Array.CreateInstance(meta.ElementType, items.Count);
                for (int i = 0; i < items.Count; ++i)
                {
                    // Null items are left at the default that Array.CreateInstance already put in
                    // every slot.
                    if (items[i] != null)
                    {
                        array.SetValue(items[i], i);
                    }
                }
                return array;
            }

            object instance = GetMeta(meta.ConcreteType).CreateInstance();
            // Non-nullable struct elements get their default in place of a null item, so null
            // never reaches Add for a struct element type.
            bool elementIsValueType = meta.ElementType.IsValueType && Nullable.GetUnderlyingType(meta.ElementType) == null;
            if (meta.Kind == Kind.List)
            {
                var list = (IList)instance;
                foreach (object item in items)
                {
                    list.Add(item == null && elementIsValueType ? Activator.CreateInstance(meta.ElementType) : item);
                }
            }
            else
            {
                // Other collections are filled through their reflected Add method, one call per
                // item, reusing a single args array.
                var args = new object[1];
                foreach (object item in items)
                {
                    args[0] = item == null && elementIsValueType ? Activator.CreateInstance(meta.ElementType) : item;
                    meta.AddMethod.Invoke(instance, args);
                }
            }
            return instance;
        }

        /// <summary>
        /// Creates the instance first, then sets each JSON entry on the member it names, matched
        /// exactly and then ignoring case. Non-string keys, unknown keys and the TypeKey and
        /// VersionKey entries are ignored. Members marked OmitIfDefault that got no entry are then
        /// given their DefaultValue. The receiver hook runs last.
        /// </summary>
        private static object BindObject(ReadContext context, object node, TypeMeta meta)
        {
            if (node == null)
            {
                // null for a struct gives a freshly created instance, and null for a class gives
                // null.
                return meta.Type.IsValueType ? meta.CreateInstance() : null;
            }
            var source = node as IDictionary;
            if (source == null)
            {
                throw Fail(context, "Expected an object for {0}, found {1}", meta.Type.Name, Describe(node));
            }
            // Reached only when no TypeKey narrowed an abstract or interface target in BindValue.
            if (!meta.CanInstantiate)
            {
                throw Fail(context, "Cannot create {0} (abstract or interface) without \"{1}\"", meta.Type, TypeKey);
            }

            OptionFlags flags = context.options.flags;
            object instance = meta.CreateInstance();
            HashSet<MemberMeta> seen = null;

            foreach (DictionaryEntry entry in source)
            {
                var key = entry.Key as string;
                if (key == null)
                {
                    continue;
                }
                MemberMeta member;
                if (!meta.ByName.TryGetValue(key, out member))
                {
                    // The reserved keys are ignored only when no member has exactly that name; an
                    // exact member match wins over them.
                    if (key == TypeKey || key == VersionKey || !meta.ByNameIgnoreCase.TryGetValue(key, out member))
                    {
                        continue;
                    }
                }
                // member.Skip decides from the current flags whether the member is read; a skipped
                // member keeps the value the constructor gave it.
                if (member.Skip(flags))
                {
                    continue;
                }

                context.path.Add(member.Name);
                try
                {
                    object value = BindValue(context, entry.Value, member.Type, member);
                    if (value == null && member.DefaultValue != null)
                    {
                        // null for a non-nullable value type: keep the default
                        value = member.DefaultValue;
                    }
                    try
                    {
                        member.Set(instance, value);
                    }
                    catch (Exception e)
                    {
                        // Setter failures are reported with the member's path and the message of
                        // the inner exception that reflection wrapped.
                        Exception inner = (e is TargetInvocationException && e.InnerException != null) ? e.InnerException : e;
                        throw Fail(context, "Cannot set {0}.{1}: {2}", meta.Type.Name, member.Name, inner.Message);
                    }
                }
                finally
                {
                    context.path.RemoveAt(context.path.Count - 1);
                }

                // Records the members set from JSON so the pass below won't overwrite them. Two
                // keys that reach the same member, such as "hp" and "HP", are both set, and the
                // later one set wins.
                if (member.OmitIfDefault)
                {
                    if (seen == null)
                    {
                        seen = new HashSet<MemberMeta>();
                    }
                    seen.Add(member);
                }
            }

            // Members left out because they held their default.
            foreach (MemberMeta member in meta.Members)
            {
                // Skipped members are left alone here too, matching the first loop.
                if (member.OmitIfDefault && !member.Skip(flags) && (seen == null || !seen.Contains(member)))
                {
                    try
                    {
                        member.Set(instance, member.DefaultValue);
                    }
                    catch (Exception e)
                    {
                        Exception inner = (e is TargetInvocationException && e.InnerException != null) ? e.InnerException : e;
                        throw Fail(context, "Cannot set {0}.{1}: {2}", meta.Type.Name, member.Name, inner.Message);
                    }
                }
            }

            // The hook sees the fully populated instance, including the defaults restored by the
            // pass above.
            if (meta.IsReceiver)
            {
                ((IJsonSerializeReceiver)instance).OnAfterJsonDeserialize(flags);
            }
            return instance;
        }
    }
}
