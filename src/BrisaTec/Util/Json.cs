using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace BrisaTec.Util
{
    /// <summary>
    /// Writes public fields (not [NonSerialized]) and [SerializeToJson] fields/properties of classes and
    /// structs, collections, dictionaries and primitives as standard JSON text, and reads them back.
    /// Parse methods never throw: they return false with an error message.
    /// </summary>
    public static partial class Json
    {
        [Flags]
        public enum OptionFlags
        {
            None = 0,
            /// <summary>Parse: upgrade the data from its "version" with the converter registered in XVersion.</summary>
            PerformVersioning = 1 << 0,
            /// <summary>Write enums by name instead of by number.</summary>
            WriteEnumsAsStrings = 1 << 1,
            /// <summary>Write [PasswordField] members as they are instead of masked.</summary>
            DoNotMask = 1 << 2,
            /// <summary>Write the current XVersion as "version" in the top-level object.</summary>
            WriteVersion = 1 << 3,
            /// <summary>Skip [DoNotPersist] members.</summary>
            Persistence = 1 << 4,
            /// <summary>Skip [DoNotTransmit] members.</summary>
            Transmit = 1 << 5,
        }

        /// <summary>Nesting limit used when a caller does not give one.</summary>
        private const int DefaultMaxDepth = 64;

        /// <summary>Member holding the format version in the top-level object.</summary>
        private const string VersionKey = "version";

        /// <summary>Member holding the concrete type name of a polymorphic value.</summary>
        private const string TypeKey = "$type";

        public class JsonOptions
        {
            public OptionFlags flags;
            public int maxDepth = DefaultMaxDepth;

            public JsonOptions() { }

            public JsonOptions(OptionFlags flags, int maxDepth)
            {
                this.flags = flags;
                this.maxDepth = maxDepth;
            }
        }

        /// <summary>
        /// Output state handed to IJsonCustomSerialize.Write: append exactly one JSON value to strb.
        /// </summary>
        public class WriteContext
        {
            public JsonOptions options;
            public StringBuilder strb;
            internal int depth;
            internal bool depthWarned;

            public WriteContext(OptionFlags flags, int maxDepth = DefaultMaxDepth)
                : this(new JsonOptions(flags, maxDepth), new StringBuilder())
            {
            }

            public WriteContext(JsonOptions options, StringBuilder strb)
            {
                this.options = options ?? new JsonOptions();
                this.strb = strb ?? new StringBuilder();
            }
        }

        /// <summary>
        /// Input state handed to IJsonCustomSerialize.Parse: the JSON value being read (already
        /// tokenized into plain objects), its location, and the error slot.
        /// </summary>
        public class ReadContext
        {
            public JsonOptions options;
            /// <summary>Message of the last failure; set it when returning false from a custom Parse.</summary>
            public string error;
            internal object current;
            internal readonly List<string> path = new List<string>();

            public ReadContext(OptionFlags flags)
            {
                options = new JsonOptions(flags, int.MaxValue);
            }

            internal ReadContext(JsonOptions options, object current)
            {
                this.options = options ?? new JsonOptions();
                this.current = current;
            }

            /// <summary>
            /// The value being read as plain JSON objects: Dictionary&lt;string, object&gt;,
            /// List&lt;object&gt;, string, bool, int/long/ulong/double/decimal, or null.
            /// </summary>
            internal object Current { get { return current; } }

            /// <summary>Location of the value being read, e.g. "$.decks[2].Name".</summary>
            internal string Location
            {
                get
                {
                    var strb = new StringBuilder("$");
                    foreach (var segment in path)
                    {
                        if (segment.Length > 0 && segment[0] == '[')
                        {
                            strb.Append(segment);
                        }
                        else
                        {
                            strb.Append('.').Append(segment);
                        }
                    }
                    return strb.ToString();
                }
            }
        }

        //----------------------------------------------------
        // Writing
        //----------------------------------------------------

        public static string Write<T>(T obj, OptionFlags flags = OptionFlags.None, int maxDepth = DefaultMaxDepth)
        {
            var context = new WriteContext(flags, maxDepth);
            WriteRoot(context, obj, typeof(T));
            return context.strb.ToString();
        }

        /// <summary>
        /// Writes the members of value as a JSON object (or null), without its custom serializer;
        /// meant for IJsonCustomSerialize.Write implementations.
        /// </summary>
        public static bool WriteClassOrStruct(object value, WriteContext context)
        {
            if (context == null)
            {
                return false;
            }
            if (value == null)
            {
                context.strb.Append("null");
                return true;
            }
            return WriteObjectMembers(context, value, value.GetType(), null, false);
        }

        /// <summary>Writes values as a JSON array whose elements have the declared type elementType.</summary>
        public static bool WriteList(WriteContext context, IEnumerable values, Type elementType)
        {
            if (context == null)
            {
                return false;
            }
            if (values == null)
            {
                context.strb.Append("null");
                return true;
            }
            return WriteSequence(context, values, elementType ?? typeof(object), false);
        }

        /// <summary>Writes dictionary as a JSON object with keys of keyType and values of valueType.</summary>
        public static bool WriteGenericDictionary(WriteContext context, IDictionary dictionary, Type keyType, Type valueType)
        {
            if (context == null)
            {
                return false;
            }
            if (dictionary == null)
            {
                context.strb.Append("null");
                return true;
            }
            return WriteDictionary(context, dictionary, keyType ?? typeof(string), valueType ?? typeof(object));
        }

        //----------------------------------------------------
        // Parsing
        //----------------------------------------------------

        public static bool Parse<T>(string json, out T result, OptionFlags flags = OptionFlags.None)
        {
            string error;
            return Parse(json, out result, out error, flags);
        }

        public static bool Parse<T>(string json, out T result, out string error, OptionFlags flags = OptionFlags.None)
        {
            object value;
            if (ParseRoot(json, typeof(T), flags, out value, out error))
            {
                result = (T)value;
                return true;
            }
            result = default(T);
            return false;
        }

        /// <summary>Reads the value held by context as T; meant for IJsonCustomSerialize.Parse implementations.</summary>
        public static bool Parse<T>(ReadContext context, out T result)
        {
            object value;
            if (ParseInContext(context, typeof(T), out value))
            {
                result = (T)value;
                return true;
            }
            result = default(T);
            return false;
        }

        /// <summary>Reads the JSON array held by context as arrayType (an array or a list type); null gives null.</summary>
        public static bool ParseArray(ReadContext context, Type arrayType, out object result)
        {
            result = null;
            if (context == null || arrayType == null)
            {
                return false;
            }
            if (context.current != null && !IsArrayNode(context.current))
            {
                context.error = string.Format("Expected an array for {0} at {1}", arrayType, context.Location);
                return false;
            }
            return ParseInContext(context, arrayType, out result);
        }

        /// <summary>
        /// Reads the JSON object held by context as a dictionary: keys and values get the types of
        /// dictionaryType, the result is an instance of instanceType (defaults to dictionaryType).
        /// A JSON null gives null.
        /// </summary>
        public static bool ParseGenericDictionary(ReadContext context, Type dictionaryType, Type instanceType, out object result)
        {
            result = null;
            if (context == null || dictionaryType == null)
            {
                return false;
            }
            if (context.current == null)
            {
                return true;
            }
            if (!IsObjectNode(context.current))
            {
                context.error = string.Format("Expected an object for {0} at {1}", dictionaryType, context.Location);
                return false;
            }
            Type target = instanceType ?? dictionaryType;
            if (!dictionaryType.IsAssignableFrom(target))
            {
                target = dictionaryType;
            }
            return ParseInContext(context, target, out result);
        }

        /// <summary>
        /// Reads the "version" of the top-level object of json. Data without a version counts as
        /// current. Returns XVersion.Invalid (below XVersion.Zero) when the text cannot be read.
        /// </summary>
        public static int ParseVersion(string json, out string error, OptionFlags flags = OptionFlags.None)
        {
            object tree;
            if (!JsonReader.TryRead(json, out tree, out error))
            {
                return XVersion.Invalid;
            }
            var dict = tree as Dictionary<string, object>;
            if (dict == null)
            {
                error = "Top-level JSON value is not an object";
                return XVersion.Invalid;
            }
            int version;
            if (!TryReadVersion(dict, out version, out error))
            {
                return XVersion.Invalid;
            }
            return version;
        }

        /// <summary>
        /// Gets data[key] as T (converting plain JSON values to T as Parse does). Fails with an
        /// error when the key is missing or the value does not fit T.
        /// </summary>
        public static bool TryGetValue<T>(Dictionary<string, object> data, string key, out T value, out string error)
        {
            value = default(T);
            error = null;
            if (data == null)
            {
                error = "No data to read " + key + " from";
                return false;
            }
            object raw;
            if (key == null || !data.TryGetValue(key, out raw))
            {
                error = "Missing key: " + key;
                return false;
            }
            if (raw is T)
            {
                value = (T)raw;
                return true;
            }
            var context = new ReadContext(new JsonOptions(OptionFlags.None, int.MaxValue), raw);
            context.path.Add(key);
            object converted;
            if (!ParseInContext(context, typeof(T), out converted))
            {
                error = context.error ?? string.Format("Value of {0} is not a {1}", key, typeof(T));
                return false;
            }
            if (converted == null && default(T) != null)
            {
                error = string.Format("Value of {0} is null, expected {1}", key, typeof(T));
                return false;
            }
            value = (T)converted;
            return true;
        }

        //----------------------------------------------------
        // Resources
        //----------------------------------------------------

        /// <summary>
        /// Loads the TextAsset resource named filename (looked up under FileSystem.GameDataResourcePath,
        /// then as given) and parses it as T. A missing resource gives default(T), or throws
        /// FileNotFoundException when throwIfMissing is set; a parse error is logged and gives default(T).
        /// </summary>
        public static T FromJsonResouceFile<T>(string filename, bool throwIfMissing = false, OptionFlags optionFlags = OptionFlags.None)
        {
            string text = loadResourceText(filename);
            if (text == null)
            {
                string message = string.Format("Json resource not found: {0} (for {1})", filename, typeof(T).Name);
                if (throwIfMissing)
                {
                    throw new System.IO.FileNotFoundException(message, filename);
                }
                XDebug.LogWarning(message);
                return default(T);
            }

            T result;
            string error;
            if (!Parse(text, out result, out error, optionFlags))
            {
                XDebug.LogError(string.Format("Error parsing json resource {0} as {1}: {2}", filename, typeof(T).Name, error));
                return default(T);
            }
            return result;
        }

        public static T FromJsonResouceFile<T>(string filename, OptionFlags optionFlags)
        {
            return FromJsonResouceFile<T>(filename, false, optionFlags);
        }

        private static string loadResourceText(string filename)
        {
            if (string.IsNullOrEmpty(filename))
            {
                return null;
            }

            string stripped = filename.EndsWith(".json", StringComparison.OrdinalIgnoreCase)
                ? filename.Substring(0, filename.Length - 5)
                : filename;

            TextAsset asset = null;
            string dataPath = FileSystem.GameDataResourcePath;
            if (!string.IsNullOrEmpty(dataPath))
            {
                asset = Resources.Load(FileSystem.PathCombine(dataPath, stripped)) as TextAsset;
            }
            if (asset == null)
            {
                asset = Resources.Load(stripped) as TextAsset;
            }
            return asset != null ? asset.text : null;
        }
    }
}
