/*
 * A value-type set of CardEffectFlag bits held in a BitSet64, with bitwise operators, equality, a
 * CRC32 checksum step, and JSON reading and writing. A single flag converts implicitly to a
 * one-flag set, so expressions such as set | flag work. JSON is read either as a '|'-separated
 * list of flag names or as a numeric token. It is written as names or as the number, depending on
 * WriteEnumsAsStrings.
 */
using System;
using System.Text;
using BrisaTec;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
	/// <summary>
	/// Set of CardEffectFlag values (keywords such as Defender, Haste, Stealth). The enum values are
	/// bit indices, not masks, so each value takes bit (int)flag.
	/// </summary>
	public struct CardEffectFlagSet : IJsonCustomSerialize, IEquatable<CardEffectFlagSet>
	{
		BitSet64 bits;

		public static readonly CardEffectFlagSet None = default(CardEffectFlagSet);

		public CardEffectFlagSet(params CardEffectFlag[] flags)
		{
			bits = new BitSet64();
			// An explicit null array leaves the set empty.
			if (flags == null)
				return;
			foreach (var flag in flags)
				bits.Set((int)flag);
		}

		private CardEffectFlagSet(BitSet64 bits)
		{
			this.bits = bits;
		}

		public bool HasAnyFlags => bits.HasBits;

		/// <summary>
		/// True when every listed flag is set.
		/// </summary>
		public bool HasFlags(params CardEffectFlag[] flags)
		{
			// With no flags listed the loop does nothing and the result is true.
			foreach (var flag in flags)
			{
				if (!bits.IsSet((int)flag))
					return false;
			}
			return true;
		}

		public static implicit operator CardEffectFlagSet(CardEffectFlag flag)
		{
			return new CardEffectFlagSet(flag);
		}

		public static CardEffectFlagSet operator |(CardEffectFlagSet a, CardEffectFlagSet b)
		{
			return new CardEffectFlagSet(a.bits | b.bits);
		}

		public static CardEffectFlagSet operator &(CardEffectFlagSet a, CardEffectFlagSet b)
		{
			return new CardEffectFlagSet(a.bits & b.bits);
		}

		public static CardEffectFlagSet operator ~(CardEffectFlagSet a)
		{
			// Complements all 64 bits, including bits with no CardEffectFlag name, which ToString
			// then prints as numbers.
			return new CardEffectFlagSet(new BitSet64(~a.bits.bits));
		}

		public static bool operator ==(CardEffectFlagSet a, CardEffectFlagSet b)
		{
			return a.bits == b.bits;
		}

		public static bool operator !=(CardEffectFlagSet a, CardEffectFlagSet b)
		{
			return a.bits != b.bits;
		}

		public override bool Equals(object obj)
		{
			return obj is CardEffectFlagSet && Equals((CardEffectFlagSet)obj);
		}

		public bool Equals(CardEffectFlagSet other)
		{
			return bits.Equals(other.bits);
		}

		public override int GetHashCode()
		{
			return bits.GetHashCode();
		}

		public uint Checksum(uint crc)
		{
			return CRC32.Add(bits.bits, crc);
		}

		//
		// Json: names joined by '|' (e.g. "Haste|Stealth") or the bits as a number
		//
		public bool Parse(Json.ReadContext context)
		{
			var str = JsonUtil.GetString(context);
			if (str != null)
			{
				// Bits are cleared first, so a parsed string replaces the existing flags instead
				// of merging with them; empty tokens, as in "Haste||Stealth", are skipped.
				bits = new BitSet64();
				foreach (var tok in str.Split('|'))
				{
					var name = tok.Trim();
					if (name.Length == 0)
						continue;
					CardEffectFlag flag;
					// One unknown name fails the whole parse and leaves bits holding the flags
					// read so far.
					if (!EnumUtil.TryParse(name, out flag))
					{
						context.error = string.Format("Unrecognized card effect flag: {0} at {1}", name, JsonUtil.GetErrorLine(context));
						XDebug.LogWarning(context.error);
						return false;
					}
					bits.Set((int)flag);
				}
				return true;
			}

			// A value that is not a string falls through to numeric parsing of the raw token.
			var token = JsonUtil.GetToken(context);
			if (!BitSet64.TryParse(token, out bits))
			{
				context.error = string.Format("Invalid card effect flags: {0} at {1}", token, JsonUtil.GetErrorLine(context));
				XDebug.LogWarning(context.error);
				return false;
			}
			return true;
		}

		public bool Write(Json.WriteContext context)
		{
			if ((context.options.flags & Json.OptionFlags.WriteEnumsAsStrings) != 0)
				context.strb.Append('"').Append(ToString()).Append('"');
			else
				context.strb.Append(bits.ToString());
			return true;
		}

		public override string ToString()
		{
			var strb = new StringBuilder();
			for (int i = 0; i < 64; ++i)
			{
				if (!bits.IsSet(i))
					continue;
				if (strb.Length > 0)
					strb.Append('|');
				// A set bit with no enum name is written as its index; e.g. an unnamed bit 40
				// appears as "40".
				strb.Append(Enum.GetName(typeof(CardEffectFlag), i) ?? i.ToString());
			}
			return strb.ToString();
		}
	}
}
