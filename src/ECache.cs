/*
 * Holds a private copy of an int array of effect values together with a CRC32 checksum of them.
 * The constructor, Parse and the after-deserialize hook each recompute that checksum, so Checksum
 * and Print can use the stored value without rescanning. The indexer and GetValues check their
 * input through XDebug.Verify and fall back to 0 or null. Print traces the checksum into a
 * StringBuilder, either from the stored value or rebuilt element by element.
 */
using System.Diagnostics;
using System.Text;
using BrisaTec.Util;
using static BrisaTec.Util.Json;
using Debug = UnityEngine.Debug;
using GDebug = UnityEngine.Debug;

namespace BrisaTec.Ccg
{
	// A list of effect values that has already been bound and cached.
	public struct ECache : IJsonSerializeReceiver, IJsonCustomSerialize
	{
		[SerializeToJson] private int[] values;
		private uint crc;		// Not serialized, runtime calc only.
		
		/// <summary>
		/// The array is copied so later edits to the caller's array cannot drift from crc; a null
		/// argument leaves values null and crc 0.
		/// </summary>
		public ECache(int[] values)
		{
			this.values = null;
			crc = 0;
			if (values != null)
			{
				this.values = new int[values.Length];
				for (int i = 0; i < values.Length; ++i)
				{
					this.values[i] = values[i];
				}
				crc = computeCRC();
			}
		}
		
		/// <summary>
		/// A null array or an out-of-range index yields 0 once Verify has reported it.
		/// </summary>
		public int this[int index] => XDebug.Verify(values != null && index >= 0 && index < values.Length) ? values[index] : 0;

		/// <summary>
		/// Hands out a copy so callers cannot change values behind the stored crc.
		/// </summary>
		public int[] GetValues()
		{
			if (!XDebug.Verify(values != null))
			{
				return null;
			}
			int[] result = new int[values.Length];
			for (int i = 0; i < values.Length; ++i)
			{
				result[i] = values[i];
			}
			return result;
		}

		/// <summary>
		/// The same array reference short-circuits to true, two null arrays are equal, and
		/// differing lengths fail Verify and return false.
		/// </summary>
		public bool Equals(ECache other)
		{
			if (values != null)
			{
				if (other.values == null)
				{
					return false;
				}

				if (values == other.values)
				{
					return true;
				}

				if (!XDebug.Verify(values.Length == other.values.Length))
				{
					return false;
				}
				for (int i = 0; i < values.Length; ++i)
				{
					if (values[i] != other.values[i])
					{
						return false;
					}
				}

				return true;
			}

			return other.values == null;
		}

		/// <summary>
		/// Folds the stored crc into the running one without recomputing it.
		/// </summary>
		public uint Checksum(uint crc)
		{
			return CRC32.Add(this.crc, crc);
		}

		/// <summary>
		/// Returns cur with this cache's crc folded in. Without ForceRecalculate the stored crc is
		/// printed and checked against a fresh computation. With it, each element's running
		/// checksum is printed: for {3, 5}, one line after 3, one after 5, then the total.
		/// </summary>
		public uint Print(StringBuilder strb, uint cur, ChecksumFlags checksumFlags)
		{
			if ((checksumFlags & ChecksumFlags.ForceRecalculate) == 0)
			{
				strb.AppendFormat("effectCache: {0} [{1:x}]\n", crc, cur = CRC32.Add(crc, cur));
				XDebug.Verify(crc == computeCRC());
			}
			else
			{
				if (XDebug.Verify(values != null))
				{
					uint check = 0;
					for (int i = 0; i < values.Length; ++i)
					{
						check = CRC32.Add((float)values[i], check);
						strb.AppendFormat("effectCache[{0}]: {1} [{2:x}]\n", i, values[i], check);
					}
					XDebug.Verify(check == crc);
					strb.AppendFormat("effectCache: {0:x} [{1:x}]\n", check, cur = CRC32.Add(check, cur));
				}
			}

			return cur;
		}

		public void OnBeforeJsonSerialize(OptionFlags flags)
		{
		}

		/// <summary>
		/// crc is not serialized, so it has to be rebuilt after loading.
		/// </summary>
		public void OnAfterJsonDeserialize(OptionFlags flags)
		{
			crc = computeCRC();
		}
		uint computeCRC()
		{
			// Each int goes through the float overload of CRC32.Add; a null array gives 0.
			uint check = 0;
			if (values != null)
			{
				foreach (int v in values)
				{
					check = CRC32.Add((float)v, check);
				}
			}

			return check;
		}

		public bool Write(WriteContext context)
		{
			return Json.WriteList(context, values, typeof(int));
		}

		public bool Parse(ReadContext context)
		{
			if (!Json.ParseArray(context, typeof(int[]), out object result))
			{
				return false;
			}
			// The as cast gives null for a non-int[] result. A null parse result is still
			// accepted, leaving values null and crc 0.
			values = result as int[];
			if (values == null && result != null)
			{
				XDebug.LogWarning(string.Format("Failed to cast {0} as int[]", result));
				return false;
			}
			crc = computeCRC();
			return true;
		}
	}
}
