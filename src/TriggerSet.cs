using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using BrisaTec;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
	/// <summary>
	/// Set of Trigger values, one bit per enum value (all Trigger values lie in 0..63). Trigger.Last
	/// marks "no trigger" and never takes a bit. The four relation triggers (OwnerGlobal ..
	/// OpponentAllyGlobal) mark a set as global: it describes an event seen by another entity.
	/// </summary>
	public struct TriggerSet : IEnumerable<Trigger>, IJsonCustomSerialize, IEquatable<TriggerSet>
	{
		BitSet64 bits;

		public static readonly TriggerSet None = default(TriggerSet);

		/// <summary>
		/// Every relation trigger; combined with an event it asks for a global match whatever the
		/// relation.
		/// </summary>
		public static readonly TriggerSet Global = new TriggerSet(Trigger.OwnerGlobal, Trigger.AllyGlobal, Trigger.OpponentGlobal, Trigger.OpponentAllyGlobal);

		public static readonly TriggerSet DrawOrDiscard = new TriggerSet(Trigger.Draw, Trigger.Discard);

		/// <summary>
		/// Every trigger except the markers that never describe an event by themselves (the relation
		/// triggers and ExcludeSelf); a set must hold one of these to be dispatched globally.
		/// </summary>
		public static readonly TriggerSet NeverGlobalTriggerInverseMask = AllEvents();

		public TriggerSet(params Trigger[] triggers)
		{
			bits = new BitSet64();
			if (triggers == null)
				return;
			foreach (var trigger in triggers)
				Add(trigger);
		}

		private TriggerSet(BitSet64 bits)
		{
			this.bits = bits;
		}

		private static TriggerSet AllEvents()
		{
			var set = new TriggerSet();
			for (var t = (Trigger)0; t < Trigger.Last; ++t)
				set.Add(t);
			set.bits.bits &= ~(Global.bits.bits | (1ul << (int)Trigger.ExcludeSelf));
			return set;
		}

		private void Add(Trigger trigger)
		{
			if (trigger >= 0 && trigger < Trigger.Last)
				bits.Set((int)trigger);
		}

		public bool IsEmpty => !bits.HasBits;

		/// <summary>
		/// True when the set carries a relation trigger, i.e. it was built for global dispatch.
		/// </summary>
		public bool IsGlobal => (bits.bits & Global.bits.bits) != 0;

		public bool HasTrigger(Trigger trigger)
		{
			if (trigger < 0 || trigger >= Trigger.Last)
				return false;
			return bits.IsSet((int)trigger);
		}

		/// <summary>
		/// True when the two sets share at least one trigger.
		/// </summary>
		public bool HasAny(TriggerSet other)
		{
			return (bits.bits & other.bits.bits) != 0;
		}

		/// <summary>
		/// Matching of global sets: the event triggers must overlap, and when both sets name
		/// relations they must share one. A set without relation triggers accepts any relation.
		/// </summary>
		public bool NoMatch(TriggerSet other)
		{
			ulong relationMask = Global.bits.bits;
			if ((bits.bits & other.bits.bits & ~relationMask) == 0)
				return true;
			ulong myRelations = bits.bits & relationMask;
			ulong otherRelations = other.bits.bits & relationMask;
			if (myRelations != 0 && otherRelations != 0 && (myRelations & otherRelations) == 0)
				return true;
			return false;
		}

		public void Clear()
		{
			bits = new BitSet64();
		}

		public static implicit operator TriggerSet(Trigger trigger)
		{
			return new TriggerSet(trigger);
		}

		public static TriggerSet operator |(TriggerSet a, TriggerSet b)
		{
			return new TriggerSet(a.bits | b.bits);
		}

		public static TriggerSet operator &(TriggerSet a, TriggerSet b)
		{
			return new TriggerSet(a.bits & b.bits);
		}

		public static TriggerSet operator ~(TriggerSet a)
		{
			return new TriggerSet(new BitSet64(~a.bits.bits)) & AllTriggers;
		}

		private static readonly TriggerSet AllTriggers = new TriggerSet(new BitSet64((1ul << (int)Trigger.Last) - 1ul));

		public static bool operator ==(TriggerSet a, TriggerSet b)
		{
			return a.bits == b.bits;
		}

		public static bool operator !=(TriggerSet a, TriggerSet b)
		{
			return a.bits != b.bits;
		}

		public override bool Equals(object obj)
		{
			return obj is TriggerSet && Equals((TriggerSet)obj);
		}

		public bool Equals(TriggerSet other)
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
		// IEnumerable<Trigger>: the triggers in ascending order
		//
		public IEnumerator<Trigger> GetEnumerator()
		{
			for (int i = 0; i < (int)Trigger.Last; ++i)
			{
				if (bits.IsSet(i))
					yield return (Trigger)i;
			}
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			return GetEnumerator();
		}

		//
		// Json: names joined by '|' (e.g. "EnterPlay|Move") or the bits as a number
		//
		public bool Parse(Json.ReadContext context)
		{
			var str = JsonUtil.GetString(context);
			if (str != null)
			{
				bits = new BitSet64();
				foreach (var tok in str.Split('|'))
				{
					var name = tok.Trim();
					if (name.Length == 0)
						continue;
					Trigger trigger;
					if (!EnumUtil.TryParse(name, out trigger))
					{
						context.error = string.Format("Unrecognized trigger: {0} at {1}", name, JsonUtil.GetErrorLine(context));
						XDebug.LogWarning(context.error);
						return false;
					}
					Add(trigger);
				}
				return true;
			}

			var token = JsonUtil.GetToken(context);
			if (!BitSet64.TryParse(token, out bits))
			{
				context.error = string.Format("Invalid trigger set: {0} at {1}", token, JsonUtil.GetErrorLine(context));
				XDebug.LogWarning(context.error);
				return false;
			}
			return true;
		}

		public bool Write(Json.WriteContext context)
		{
			if ((context.options.flags & Json.OptionFlags.WriteEnumsAsStrings) != 0)
			{
				context.strb.Append('"').Append(ToString()).Append('"');
			}
			else
			{
				context.strb.Append(bits.ToString());
			}
			return true;
		}

		public override string ToString()
		{
			return this.ToDelimitedString("|");
		}
	}
}
