/*
 * Helpers for upgrading versioned data held as nested Dictionary<string, object> trees and
 * List<object> arrays. The Convert methods look up a child under a key, check it has the expected
 * shape, and hand each dictionary they reach to an XVersion.ConversionFunction with the source and
 * target versions. They return false and log a warning on the first missing, mistyped or failed
 * piece, while the Optional forms treat an absent or mistyped child as nothing to do. The
 * extension methods give typed reads, id parsing, guarded renames and removals on the same
 * dictionaries, plus a typed list view over an untyped list.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using BrisaTec;

namespace BrisaTec.Util.Versioner {
    /// <summary>
    /// Utilities
    /// </summary>
    internal static class VersionerUtil {
        /// <summary>
        /// Upgrades a subobject
        /// </summary>
        /// <param name="dataVersion"></param>
        /// <param name="targetVersion"></param>
        /// <param name="data"></param>
        /// <param name="key"></param>
        /// <param name="conversionFunction"></param>
        /// <returns></returns>
        public static bool ConvertSubobject(
            int dataVersion,
            int targetVersion,
            Dictionary<string, object> data,
            string key,
            XVersion.ConversionFunction conversionFunction) {

            Dictionary<string, object> subobject;
            // A missing key and a value of another type both fail here, since TryGetSubobject
            // reports the two the same way.
            if (!TryGetSubobject(data, key, out subobject)) {
                XDebug.LogWarning("Failed to get {0} as Dictionary<string, object> to convert", key);
                return false;
            }

            return conversionFunction.Invoke(dataVersion, targetVersion, subobject);
        }

        /// <summary>
        /// Upgrades a subobject if it exists
        /// </summary>
        /// <param name="dataVersion"></param>
        /// <param name="targetVersion"></param>
        /// <param name="data"></param>
        /// <param name="key"></param>
        /// <param name="conversionFunction"></param>
        /// <returns></returns>
        public static bool ConvertSubobjectOptional(
            int dataVersion,
            int targetVersion,
            Dictionary<string, object> data,
            string key,
            XVersion.ConversionFunction conversionFunction) {

            Dictionary<string, object> subobject;
            // Returns true both when the key is absent and when its value is not a dictionary, so
            // a mistyped child is passed over silently rather than reported.
            if (!TryGetSubobject(data, key, out subobject)) {
                return true;
            }

            return conversionFunction.Invoke(dataVersion, targetVersion, subobject);
        }

        public static bool ConvertSubobjectListOptional(
            int dataVersion,
            int targetVersion,
            Dictionary<string, object> data,
            string key,
            XVersion.ConversionFunction conversionFunction,
            bool optionalValues = false) {

            List<object> subobject;
            // Same rule as ConvertSubobjectOptional: a missing or non-list value counts as
            // success. Inside a present list, optionalValues still decides how non-dictionary
            // elements are handled.
            if (!TryGetSubobject(data, key, out subobject)) {
                return true;
            }

            return ConvertSubobjectListItems(dataVersion, targetVersion, subobject, key, conversionFunction, optionalValues);
        }

        public static bool ConvertSubobjectList(
            int dataVersion,
            int targetVersion,
            Dictionary<string, object> data,
            string key,
            XVersion.ConversionFunction conversionFunction,
            bool optionalValues = false) {

            List<object> subobject;
            if (!TryGetSubobject(data, key, out subobject)) {
                XDebug.LogWarning("Failed to get {0} as List<object> to version from {1} to {2}", key, dataVersion, targetVersion);
                return false;
            }

            return ConvertSubobjectListItems(dataVersion, targetVersion, subobject, key, conversionFunction, optionalValues);
        }

        /// <summary>
        /// Walks the list in order and stops at the first bad element. Items before it have already
        /// been converted in place by the conversion function, so a false result can leave the list
        /// half upgraded.
        /// </summary>
        private static bool ConvertSubobjectListItems(
            int dataVersion,
            int targetVersion,
            List<object> items,
            string key,
            XVersion.ConversionFunction conversionFunction,
            bool optionalValues = false) {
            for (int i = 0; i < items.Count; ++i) {
                object o = items[i];
                Dictionary<string, object> subobject = o as Dictionary<string, object>;
                // Also catches null elements, since as yields null for them. For example, with
                // optionalValues true, a list [dict, 5, dict] converts items 0 and 2 and skips
                // index 1.
                if (subobject == null) {
                    // If it's optional and doesn't get to a subobject then that's just skipping that index.
                    if (!optionalValues) {
                        XDebug.LogWarning("Failed to convert {0}[{1}] to Dictionary<string, object> for versioning from {2} to {3}. It is type {4}",
                            key,
                            i,
                            dataVersion,
                            targetVersion,
                            SafeGetTypeString(o));
                        return false;
                    }
                    continue;
                }

                if (!conversionFunction.Invoke(dataVersion, targetVersion, subobject)) {
                    XDebug.LogWarning("Failed to version {0}[{1}] from {2} to {3}.", key, i, dataVersion, targetVersion);
                    return false;
                }
            }
            return true;
        }

        public static bool ConvertSubobjectDictionaryValues(
            int dataVersion,
            int targetVersion,
            Dictionary<string, object> data,
            string key,
            XVersion.ConversionFunction conversionFunction,
            bool optionalDictionary = false,
            bool optionalValues = false
        ) {
            Dictionary<string, object> subobject;
            if (!TryGetSubobject(data, key, out subobject)) {
                // optionalDictionary governs only a missing or mistyped container; entries inside
                // it are governed by optionalValues.
                if (optionalDictionary) {
                    // optional so return true as this isn't an error
                    return true;
                }

                XDebug.LogWarning("Failed to get {0} as Dictionary<string, object> to convert values from {1} to {2}", key, dataVersion, targetVersion);
                return false;
            }

            // Values are converted in the dictionary's enumeration order, and the loop stops on
            // the first failure, leaving earlier values already converted.
            foreach (var subobjKvp in subobject) {
                Dictionary<string, object> value = subobjKvp.Value as Dictionary<string, object>;
                if (value == null) {
                    if (optionalValues) {
                        continue;
                    }

                    XDebug.LogWarning("Failed to convert {0}[\"{1}\"] as Dictionary<string, object> to convert from {2} to {3}. It is type {4}.",
                        key,
                        subobjKvp.Key,
                        dataVersion,
                        targetVersion,
                        SafeGetTypeString(subobjKvp.Value));
                    return false;
                }

                if (!conversionFunction.Invoke(dataVersion, targetVersion, value)) {
                    XDebug.LogWarning("Failed to convert {0}[\"{1}\"] from {2} to {3}.", key, subobjKvp.Key, dataVersion, targetVersion);
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Reports false and leaves subobject at default for a missing key or for a stored value
        /// not of type T. A stored null also fails, because null never matches the is test.
        /// </summary>
        public static bool TryGetSubobject<T>(Dictionary<string, object> data, string key, out T subobject) {
            subobject = default(T);
            object val;
            if (!data.TryGetValue(key, out val)) {
                return false;
            }

            if (!(val is T)) {
                return false;
            }

            subobject = (T)val;
            return true;
        }

        /// <summary>
        /// Replaces a value only when the key exists and its current value is already a T, so it
        /// cannot add keys or change a value's type. An existing null counts as a mismatch and is
        /// left alone.
        /// </summary>
        public static bool TrySetSubobjectIfExists<T>(Dictionary<string, object> data, string key, T value) {
            object val;
            if (!data.TryGetValue(key, out val)) {
                return false;
            }

            if (!(val is T)) {
                return false;
            }

            data[key] = value;
            return true;
        }

        /// <summary>
        /// Gives a printable type name for the warning messages, using "(null)" where GetType would
        /// otherwise throw.
        /// </summary>
        private static string SafeGetTypeString(object obj) {
            if (obj == null) {
                return "(null)";
            }
            return obj.GetType().ToString();
        }
    }

    internal static class VersioningDictionaryExtensions {

        /// <summary>
        /// Returns null both for a missing key and for a value of another type, so callers cannot
        /// tell those cases apart.
        /// </summary>
        public static T GetOrNull<T>(this Dictionary<string, object> data, string key) where T : class {
            object val;
            if (data.TryGetValue(key, out val)) {
                return val as T;
            }

            return null;
        }

        /// <summary>
        /// Unlike Add, refuses without throwing when the key is present, keeping the existing
        /// value.
        /// </summary>
        public static bool TryAdd(this Dictionary<string, object> data, string key, object value) {
            if (data.ContainsKey(key)) {
                return false;
            }
            data.Add(key, value);
            return true;
        }

        /// <summary>
        /// Parses the value's string form through DBID.ParseHex. A missing key or null value gives
        /// DBID.Invalid, while any non-null value goes to the parser.
        /// </summary>
        public static DBID GetDbId(this Dictionary<string, object> data, string key) {
            object val;
            if (data.TryGetValue(key, out val)) {
                if (val != null) {
                    return DBID.ParseHex(val.ToString());
                }
            }

            return DBID.Invalid;
        }

        /// <summary>
        /// A missing key, a null value and text that GUID.TryParse rejects all collapse to
        /// GUID.Invalid.
        /// </summary>
        public static GUID GetGuid(this Dictionary<string, object> data, string key) {
            object val;
            GUID guid;
            if (data.TryGetValue(key, out val)) {
                if (val != null) {
                    if (GUID.TryParse(val.ToString(), out guid)) {
                        return guid;
                    }
                }
            }

            return GUID.Invalid;
        }

        /// <summary>
        /// Returns null when the key is missing, the value is not a List&lt;object&gt;, or any
        /// element fails the type check in TryCreate. Otherwise it returns a typed view over the
        /// stored list.
        /// </summary>
        public static IList<T> GetList<T>(this Dictionary<string, object> data, string key) {
            return ListAdapter<T>.TryCreate(data.GetOrNull<List<object>>(key));
        }

        /// <summary>
        /// Moves the value only when oldKey exists and newKey is free; otherwise it returns false
        /// and leaves the dictionary unchanged. Renaming a key to itself is refused by the
        /// ContainsKey check, so the value is never added and then removed.
        /// </summary>
        public static bool Rename(this Dictionary<string, object> data, string oldKey, string newKey) {
            object val;
            if (data.TryGetValue(oldKey, out val)) {
                if (!data.ContainsKey(newKey)) {
                    data.Add(newKey, val);
                    data.Remove(oldKey);
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Differs from Rename in that a missing oldKey counts as success. The only false result is
        /// when both keys exist, which also covers renaming a present key to itself.
        /// </summary>
        public static bool RenameOptional(this Dictionary<string, object> data, string oldKey, string newKey) {
            object val;
            if (data.TryGetValue(oldKey, out val)) {
                if (data.ContainsKey(newKey)) {
                    return false;
                }

                data.Add(newKey, val);
                data.Remove(oldKey);
            }

            return true;
        }

        /// <summary>
        /// Returns whether a key was actually removed; an absent key is not an error.
        /// </summary>
        public static bool TryDeleteKey(this Dictionary<string, object> data, string key) {
            if (data.ContainsKey(key)) {
                data.Remove(key);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Removes the entry only when its value is a T, handing it back through value. A present
        /// value of another type, or null, is left in place and reported as false.
        /// </summary>
        public static bool Remove<T>(this Dictionary<string, object> data, string key, out T value) {
            object val;
            if (data.TryGetValue(key, out val)) {
                if (val is T) {
                    value = (T)val;
                    return data.Remove(key);
                }
            }

            value = default(T);
            return false;
        }

        /// <summary>
        /// Typed view that reads and writes straight through to the wrapped List&lt;object&gt;
        /// rather than copying it, so edits through either side show in both. Reads cast each
        /// element to T, so an element later replaced by another type throws InvalidCastException
        /// when read.
        /// </summary>
        private class ListAdapter<T> : IList<T> {

            private ListAdapter(IList<object> untypedList) {
                UntypedList = untypedList;
            }

            public T this[int index] { get { return (T)UntypedList[index]; } set { UntypedList[index] = value; } }
            private readonly IList<object> UntypedList;

            public int Count { get { return UntypedList.Count; } }
            public bool IsReadOnly { get { return UntypedList.IsReadOnly; } }

            public void Add(T item) {
                UntypedList.Add(item);
            }

            public void Clear() {
                UntypedList.Clear();
            }

            public bool Contains(T item) {
                return UntypedList.Contains(item);
            }

            /// <summary>
            /// Copies Count elements starting at arrayIndex, relying on array indexing to throw if
            /// the target is too short.
            /// </summary>
            public void CopyTo(T[] array, int arrayIndex) {
                for (int i = 0; i < Count; ++i) {
                    array[arrayIndex + i] = (T)UntypedList[i];
                }
            }

            public IEnumerator<T> GetEnumerator() {
                foreach (var item in UntypedList) {
                    yield return (T)item;
                }
            }

            public int IndexOf(T item) {
                return UntypedList.IndexOf(item);
            }

            public void Insert(int index, T item) {
                UntypedList.Insert(index, item);
            }

            public bool Remove(T item) {
                return UntypedList.Remove(item);
            }

            public void RemoveAt(int index) {
                UntypedList.RemoveAt(index);
            }

            IEnumerator IEnumerable.GetEnumerator() {
                return GetEnumerator();
            }

            /// <summary>
            /// Checks every element up front. A null list gives null, any element that is not a T
            /// (including null) gives null, and an empty list gives a usable empty view.
            /// </summary>
            public static IList<T> TryCreate(IList<object> untypedList) {
                if (untypedList == null) {
                    return null;
                }

                foreach (var item in untypedList) {
                    if (!(item is T)) {
                        return null;
                    }
                }

                return new ListAdapter<T>(untypedList);
            }
        }
    }
}
