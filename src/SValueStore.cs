/*
 * A copy-on-write string-keyed value dictionary that several holders can share, with a cached
 * checksum and custom JSON reading and writing. Clone shares the same InternalValueStore and
 * counts the extra holder in RefCount. Every mutating call goes through Modify first, which
 * allocates a store when none exists, copies a shared one so other holders keep their values, and
 * otherwise drops the cached checksum. Checksum folds entries in ordinal key order into a CRC32
 * value, caching it for default flags.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using BrisaTec;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
	/// <summary>
	/// Copying the struct by assignment also shares InternalStore but leaves RefCount unchanged;
	/// only Clone records the extra holder.
	/// </summary>
	[Serializable]
	public struct SValueStore : IDictionary<string, object>, IDisposable, IJsonCustomSerialize
	{
		public const string PlayerDamageDealtThisTurn = "PlayerDamageDealtThisTurn";
		public const string FreePowerActivation = "FreePowerActivation";
		/// <summary>
		/// Null until the first write or a Parse of a non-null dictionary; reads other than the
		/// indexer getter treat null as an empty store.
		/// </summary>
		[SerializeToJson]
		private InternalValueStore InternalStore;
		
		public void Dispose()
		{
			if (InternalStore != null)
			{
				Interlocked.Decrement(ref InternalStore.RefCount);
				InternalStore = null;
			}
		}
		
		ICollection<string> IDictionary<string, object>.Keys => InternalStore?.Values.Keys ?? EmptyKeys;
		
		ICollection<object> IDictionary<string, object>.Values => InternalStore?.Values.Values ?? EmptyValues;

		public void Add(string key, object value)
		{
			Modify();
			InternalStore.Values.Add(key, value);
		}
		
		public void Set(string key, object value)
		{
			Modify();
			InternalStore.Values[key] = value;
		}

		public bool ContainsKey(string key)
		{
			return InternalStore?.Values.ContainsKey(key) ?? false;
		}

		/// <summary>
		/// On an empty struct this returns false without allocating a store; otherwise Modify runs
		/// first so removing never changes a store other holders share.
		/// </summary>
		public bool Remove(string key)
		{
			if (InternalStore != null)
			{
				Modify();
				return InternalStore.Values.Remove(key);
			}

			return false;
		}

		bool IDictionary<string, object>.TryGetValue(string key, out object value)
		{
			if (InternalStore != null)
				return InternalStore.Values.TryGetValue(key, out value);
			
			value = null;
			return false;
		}

		/// <summary>
		/// The stored object must already be a T: a boxed int does not match long, so such a lookup
		/// fails and value is default.
		/// </summary>
		public bool TryGetValue<T>(string key, out T value)
		{
			if (InternalStore != null && InternalStore.Values.TryGetValue(key, out var valueObj))
			{
				if (valueObj is T t)
				{
					value = t;
					return true;
				}
			}

			value = default(T);
			return false;
		}

		public int Count => InternalStore?.Values.Count ?? 0;

		public bool IsReadOnly => false;

		void ICollection<KeyValuePair<string, object>>.Add(KeyValuePair<string, object> item)
		{
			Modify();
			((ICollection<KeyValuePair<string, object>>)InternalStore.Values).Add(item);
		}

		public void Clear()
		{
			Modify();
			InternalStore.Values.Clear();
		}

		bool ICollection<KeyValuePair<string, object>>.Contains(KeyValuePair<string, object> item)
		{
			return ((ICollection<KeyValuePair<string, object>>)InternalStore?.Values)?.Contains(item) == true;
		}

		void ICollection<KeyValuePair<string, object>>.CopyTo(KeyValuePair<string, object>[] array, int arrayIndex)
		{
			((ICollection<KeyValuePair<string, object>>)InternalStore?.Values)?.CopyTo(array, arrayIndex);
		}

		bool ICollection<KeyValuePair<string, object>>.Remove(KeyValuePair<string, object> item)
		{
			Modify();
			return ((ICollection<KeyValuePair<string, object>>)InternalStore.Values).Remove(item);
		}

		public IEnumerator<KeyValuePair<string, object>> GetEnumerator()
		{
			return InternalStore?.Values.GetEnumerator() ?? EmptyEnumerator;
		}
		
		System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
		{
			return GetEnumerator();
		}
		
		public object this[string key]
		{
			// Unlike TryGetValue, the getter does no null check, so it throws on an empty struct
			// or a missing key.
			get { return InternalStore.Values[key]; }
			set
			{
				Modify();
				InternalStore.Values[key] = value;
			}
		}

		/// <summary>
		/// A missing or non-long value counts as zero, because TryGetValue&lt;long&gt; leaves the
		/// default; incrementing an absent key by 3 stores 3L and returns 3. The write goes through
		/// the indexer setter, so Modify runs.
		/// </summary>
		public long Increment(string key, long delta)
		{
			TryGetValue<long>(key, out var value);
			value += delta;
			this[key] = value;
			return value;
		}

		/// <summary>
		/// Must run before any change to Values. Example: after a = b.Clone() RefCount is 2, so a
		/// write to a gives a its own copy with RefCount 1 and lowers the shared one to 1 for b.
		/// </summary>
		public void Modify()
		{
			if (InternalStore == null)
			{
				InternalStore = new InternalValueStore();
			}
			else if (InternalStore.RefCount > 1)
			{
				var oldValue = InternalStore;
				var newValue = new InternalValueStore(oldValue) { HasChecksum = false };
				InternalStore = newValue;
				Interlocked.Decrement(ref oldValue.RefCount);
			}
			else
			{
				InternalStore.HasChecksum = false;
			}
		}
		
		public SValueStore Clone ()
		{
			var result = new SValueStore
			{
				InternalStore = InternalStore
			};
			
			if (InternalStore != null)
				Interlocked.Increment(ref InternalStore.RefCount);

			return result;
		}

		/// <summary>
		/// RefCount starts at 1 in every constructor through its field initializer; Checksum is
		/// meaningful only while HasChecksum is true.
		/// </summary>
		private class InternalValueStore
		{
			public uint Checksum;
			public bool HasChecksum;
			
			public readonly Dictionary<string, object> Values = new Dictionary<string, object>();
			public int RefCount = 1;

			public InternalValueStore()
			{
				
			}
			
			public InternalValueStore(InternalValueStore other)
			{
				Values = new Dictionary<string, object>(other.Values);
				Checksum = other.Checksum;
				HasChecksum = other.HasChecksum;
			}

			/// <summary>
			/// Wraps the given dictionary without copying it; Parse uses this so the parsed
			/// dictionary becomes the store.
			/// </summary>
			public InternalValueStore (Dictionary<string, object> other)
			{
				Values = other;
			}
		}

		public uint Checksum(uint cur, ChecksumFlags checksumFlags)
		{
			var result = cur;

			uint valueStoreChecksum = 0;

			if (InternalStore != null)
			{
				// The cached value is used only for default flags; other flags recompute and never
				// overwrite the cache.
				if (checksumFlags == ChecksumFlags.Default && InternalStore.HasChecksum)
				{
					valueStoreChecksum = InternalStore.Checksum;
				}
				else
				{
					// Sorting by ordinal key makes the checksum independent of dictionary
					// enumeration order, so equal contents hash the same.
					var sortedList = new List<KeyValuePair<string, object>>(InternalStore.Values);
					sortedList.Sort((a, b) => string.CompareOrdinal(a.Key, b.Key));
					foreach (var item in sortedList)
					{
						valueStoreChecksum = ChecksumItem(item, valueStoreChecksum, checksumFlags);
					}

					if (checksumFlags == ChecksumFlags.Default)
					{
						InternalStore.Checksum = valueStoreChecksum;
						InternalStore.HasChecksum = true;
					}
				}
			}

			result = CRC32.Add(valueStoreChecksum, result);

			return result;
		}

		/// <summary>
		/// Computes the same value as an uncached Checksum with the same flags while appending one
		/// line per entry with the running checksum after it; it neither reads nor updates the
		/// cache.
		/// </summary>
		public uint Print(StringBuilder strb, uint cur, ChecksumFlags checksumFlags)
		{
			var result = cur;

			uint valueStoreChecksum = 0;

			if (InternalStore != null)
			{
				var sortedList = new List<KeyValuePair<string, object>>(InternalStore.Values);
				sortedList.Sort((a, b) => string.CompareOrdinal(a.Key, b.Key));
				foreach (var item in sortedList)
				{
					valueStoreChecksum = ChecksumItem(item, valueStoreChecksum, checksumFlags);
					strb.AppendFormat($"{item.Key}: {item.Value} [{valueStoreChecksum}]\n");
				}
			}

			result = CRC32.Add(valueStoreChecksum, result);

			return result;
		}

		/// <summary>
		/// Numbers are hashed by type: sbyte, short, ushort, int and long go through float, while
		/// byte, uint, ulong and float use their own overloads, and other unlisted types are logged
		/// and add only the key. Integer types other than long and ulong also log a warning.
		/// </summary>
		private static uint ChecksumItem(KeyValuePair<string, object> item, uint cur, ChecksumFlags checksumFlags)
		{
			var valueStoreResult = cur;

			valueStoreResult = CRC32.Add(item.Key, valueStoreResult);
			if (item.Value is string)
			{
				valueStoreResult = CRC32.Add((string)item.Value, valueStoreResult);
			}
			else if (item.Value is sbyte)
			{
				XDebug.LogWarning("we only handle long or float");
				valueStoreResult = CRC32.Add((float)((sbyte)item.Value), valueStoreResult);
			}
			else if (item.Value is byte)
			{
				XDebug.LogWarning("we only handle long or float");
				valueStoreResult = CRC32.Add((byte)item.Value, valueStoreResult);
			}
			else if (item.Value is short)
			{
				XDebug.LogWarning("we only handle long or float");
				valueStoreResult = CRC32.Add((float)((short)item.Value), valueStoreResult);
			}
			else if (item.Value is ushort)
			{
				XDebug.LogWarning("we only handle long or float");
				valueStoreResult = CRC32.Add((float)((ushort)item.Value), valueStoreResult);
			}
			else if (item.Value is int)
			{
				XDebug.LogWarning("we only handle long or float");
				valueStoreResult = CRC32.Add((float)((int)item.Value), valueStoreResult);
			}
			else if (item.Value is uint)
			{
				XDebug.LogWarning("we only handle long or float");
				valueStoreResult = CRC32.Add((uint)item.Value, valueStoreResult);
			}
			else if (item.Value is long)
			{
				valueStoreResult = CRC32.Add((float)((long)item.Value), valueStoreResult);
			}
			else if (item.Value is ulong)
			{
				valueStoreResult = CRC32.Add((ulong)item.Value, valueStoreResult);
			}
			else if (item.Value is float)
			{
				valueStoreResult = CRC32.Add((float)item.Value, valueStoreResult);
			}
			else if (item.Value is IID)
			{
				valueStoreResult = CRC32.Add(((IID)item.Value).value, valueStoreResult);
			}
			else if (item.Value is GUID)
			{
				valueStoreResult = CRC32.Add(((GUID)item.Value).value, valueStoreResult);
			}
			else if (item.Value is DBID)
			{
				valueStoreResult = CRC32.Add(((DBID)item.Value).value, valueStoreResult);
			}
			else
			{
				XDebug.LogError($"Unhandled crc key: {item.Key} object: {item.Value}");
			}

			return valueStoreResult;
		}
		
		
		public bool Write(Json.WriteContext context)
		{
			return Json.WriteGenericDictionary(context, InternalStore?.Values, typeof(string), typeof(object));
		}

		/// <summary>
		/// A null JSON dictionary counts as success and leaves the current store alone; a parsed
		/// value that is not a Dictionary&lt;string, object&gt; returns false.
		/// </summary>
		public bool Parse(Json.ReadContext context)
		{
			var success = false;
			if (Json.ParseGenericDictionary(context, typeof(Dictionary<string, object>), typeof(Dictionary<string, object>), out var dict))
			{
				if (dict == null)
				{
					success = true;
				}
				else
				{
					if (dict is Dictionary<string, object> stringObjectDictionary)
					{
						Dictionary<string, long> convertFloatsToLongs = null;
						foreach (var item in stringObjectDictionary)
						{
							var itemValue = item.Value;
							// int values are gathered here and written back as long after the
							// loop, so the loop never modifies the dictionary it enumerates and
							// later long lookups such as Increment find them.
							if(itemValue is int)
								DictionaryExtensions.GetOrCreate<string, long>(ref convertFloatsToLongs).Add(item.Key, (int) itemValue);
								
						}
	
						if (convertFloatsToLongs != null)
						{
							foreach(var item in convertFloatsToLongs)
								stringObjectDictionary[item.Key] = item.Value;
						}

						InternalStore = new InternalValueStore(stringObjectDictionary);
						success = true;
					}
				}
			}
			
			return success;
		}

		private static readonly ICollection<string> EmptyKeys = new EmptyCollection<string>();
		private static readonly ICollection<object> EmptyValues = new EmptyCollection<object>();
		private static readonly IEnumerator<KeyValuePair<string, object>> EmptyEnumerator = new EmptyEnumerator<KeyValuePair<string, object>>();
	}
}
