using System;
using System.Collections.Generic;
using System.Globalization;
using BrisaTec;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
	/// <summary>
	/// One value of an ability (SCardAbility.Values, EffectData.Values): a number, an expression of
	/// the ability expression language (EvalLong), or text such as a string key or a card name
	/// (EvalString). String keeps the text the value was written as.
	/// </summary>
	public struct AbilityValue : IJsonCustomSerialize, IEquatable<AbilityValue>
	{
		public IEval<long> EvalLong;
		public IEval<string> EvalString;
		public string String;

		public AbilityValue(long value)
		{
			EvalLong = new EvalConstant<long>(value);
			EvalString = null;
			String = value.ToString(CultureInfo.InvariantCulture);
		}

		/// <summary>
		/// A 64-bit id (e.g. a card GUID value), kept bit for bit in the long.
		/// </summary>
		public AbilityValue(ulong value)
		{
			EvalLong = new EvalConstant<long>(unchecked((long)value));
			EvalString = null;
			String = "0x" + value.ToString("x16", CultureInfo.InvariantCulture);
		}

		public AbilityValue(IEval<long> eval)
		{
			EvalLong = eval;
			EvalString = null;
			String = null;
			if (eval is EvalConstant<long>)
			{
				var context = new SActivationContext();
				String = eval.Evaluate(ref context).ToString(CultureInfo.InvariantCulture);
			}
		}

		/// <summary>
		/// Reads the text form: a decimal or 0x-hex number becomes a constant, an expression is
		/// parsed into EvalLong, anything else is kept as text. Null or empty gives an empty value.
		/// </summary>
		public AbilityValue(string text)
		{
			EvalLong = null;
			EvalString = null;
			String = text;
			if (string.IsNullOrEmpty(text))
				return;

			var trimmed = text.Trim();
			long number;
			ulong hex;
			if (long.TryParse(trimmed, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out number))
			{
				EvalLong = new EvalConstant<long>(number);
			}
			else if (trimmed.StartsWith("0x", StringComparison.OrdinalIgnoreCase)
				&& ulong.TryParse(trimmed.Substring(2), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out hex))
			{
				EvalLong = new EvalConstant<long>(unchecked((long)hex));
			}
			else
			{
				IEval<long> eval;
				string error;
				if (EvalParser.TryParse(trimmed, out eval, out error) && eval != null)
					EvalLong = eval;
				else
					EvalString = new EvalConstant<string>(text);
			}
		}

		/// <summary>
		/// True when evaluating never depends on the game state (plain numbers and text, or no
		/// value at all).
		/// </summary>
		public bool IsConstant
		{
			get
			{
				return (EvalLong == null || EvalLong is EvalConstant<long>)
					&& (EvalString == null || EvalString is EvalConstant<string>);
			}
		}

		public bool IsEmpty => EvalLong == null && EvalString == null && string.IsNullOrEmpty(String);

		#region Evaluation

		/// <summary>
		/// EvalLong when present, otherwise the text read as a number; 0 when neither gives one.
		/// </summary>
		public long EvaluateLong(ref SActivationContext context)
		{
			if (EvalLong != null)
				return EvalLong.Evaluate(ref context);

			long number;
			if (String != null && long.TryParse(String.Trim(), NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out number))
				return number;
			return 0;
		}

		/// <summary>
		/// EvaluateLong clamped to the int range.
		/// </summary>
		public int EvaluateInteger(ref SActivationContext context)
		{
			long value = EvaluateLong(ref context);
			if (value > int.MaxValue)
				return int.MaxValue;
			if (value < int.MinValue)
				return int.MinValue;
			return (int)value;
		}

		public string EvaluateString(ref SActivationContext context)
		{
			if (EvalString != null)
				return EvalString.Evaluate(ref context);
			if (EvalLong != null)
				return EvalLong.Evaluate(ref context).ToString(CultureInfo.InvariantCulture);
			return String ?? string.Empty;
		}

		/// <summary>
		/// A card GUID given as a number (decimal or hex), as a card name, or as an expression
		/// giving the GUID value. Invalid when none applies.
		/// </summary>
		public GUID EvaluateGuid(ref SActivationContext context)
		{
			if (EvalLong is EvalConstant<long>)
				return new GUID(unchecked((ulong)EvalLong.Evaluate(ref context)));

			if (!string.IsNullOrEmpty(String) && EvalLong == null)
			{
				GUID guid;
				if (GUID.TryParse(String, out guid))
					return guid;
				var cardDatabase = CardDatabase.Instance;
				if (cardDatabase != null)
					return cardDatabase.GetCardGuidFromName(String.Trim());
				return GUID.Invalid;
			}

			if (EvalLong != null)
				return new GUID(unchecked((ulong)EvalLong.Evaluate(ref context)));

			if (EvalString != null)
			{
				var text = EvalString.Evaluate(ref context);
				GUID guid;
				if (GUID.TryParse(text, out guid))
					return guid;
				var cardDatabase = CardDatabase.Instance;
				return cardDatabase != null ? cardDatabase.GetCardGuidFromName(text) : GUID.Invalid;
			}
			return GUID.Invalid;
		}

		#endregion

		/// <summary>
		/// Constants add their value, other values add their text (an expression counts by what
		/// was written, not by its current result), and an empty value adds a marker.
		/// </summary>
		public uint Checksum(uint crc, ChecksumFlags checksumFlags)
		{
			if (EvalLong is EvalConstant<long>)
			{
				var context = new SActivationContext();
				return CRC32.Add(EvalLong.Evaluate(ref context), crc);
			}
			if (String != null)
				return CRC32.Add(String, crc);
			if (EvalString is EvalConstant<string>)
			{
				var context = new SActivationContext();
				return CRC32.Add(EvalString.Evaluate(ref context) ?? string.Empty, crc);
			}
			return CRC32.Add(EvalLong != null || EvalString != null, crc);
		}

		#region Equality

		/// <summary>
		/// Values written the same way are equal (the text determines the value); otherwise
		/// constants compare by value and expressions by identity.
		/// </summary>
		public bool Equals(AbilityValue other)
		{
			if (String != null && other.String != null)
			{
				return string.Equals(String, other.String, StringComparison.Ordinal)
					&& (EvalLong == null) == (other.EvalLong == null)
					&& (EvalString == null) == (other.EvalString == null);
			}
			if (String != null || other.String != null)
				return false;
			return SameEval(EvalLong, other.EvalLong) && SameEval(EvalString, other.EvalString);
		}

		static bool SameEval<T>(IEval<T> a, IEval<T> b)
		{
			if (ReferenceEquals(a, b))
				return true;
			if (a is EvalConstant<T> && b is EvalConstant<T>)
			{
				var context = new SActivationContext();
				return Equals(a.Evaluate(ref context), b.Evaluate(ref context));
			}
			return false;
		}

		public override bool Equals(object obj)
		{
			return obj is AbilityValue && Equals((AbilityValue)obj);
		}

		public override int GetHashCode()
		{
			if (String != null)
				return String.GetHashCode();
			if (EvalLong is EvalConstant<long>)
			{
				var context = new SActivationContext();
				return EvalLong.Evaluate(ref context).GetHashCode();
			}
			if (EvalLong != null)
				return EvalLong.GetHashCode();
			return EvalString != null ? EvalString.GetHashCode() : 0;
		}

		public static bool operator ==(AbilityValue a, AbilityValue b)
		{
			return a.Equals(b);
		}

		public static bool operator !=(AbilityValue a, AbilityValue b)
		{
			return !a.Equals(b);
		}

		#endregion

		public override string ToString()
		{
			if (String != null)
				return String;
			if (EvalLong != null)
				return EvalLong.ToString();
			if (EvalString != null)
				return EvalString.ToString();
			return string.Empty;
		}

		#region Json

		/// <summary>
		/// A value with text is written as that text and rebuilt from it; one made only from an
		/// expression tree is written as an object holding the tree.
		/// </summary>
		public bool Write(Json.WriteContext context)
		{
			if (String != null)
			{
				context.strb.Append('"');
				foreach (var c in String)
				{
					switch (c)
					{
						case '"': context.strb.Append("\\\""); break;
						case '\\': context.strb.Append("\\\\"); break;
						case '\n': context.strb.Append("\\n"); break;
						case '\r': context.strb.Append("\\r"); break;
						case '\t': context.strb.Append("\\t"); break;
						default:
							if (c < ' ')
								context.strb.AppendFormat("\\u{0:x4}", (int)c);
							else
								context.strb.Append(c);
							break;
					}
				}
				context.strb.Append('"');
				return true;
			}
			return Json.WriteClassOrStruct(this, context);
		}

		public bool Parse(Json.ReadContext context)
		{
			var str = JsonUtil.GetString(context);
			if (str != null)
			{
				this = new AbilityValue(str);
				return true;
			}

			var data = context.Current as Dictionary<string, object>;
			if (data != null)
			{
				string error;
				IEval<long> evalLong;
				IEval<string> evalString;
				string text;
				EvalLong = Json.TryGetValue(data, "EvalLong", out evalLong, out error) ? evalLong : null;
				EvalString = Json.TryGetValue(data, "EvalString", out evalString, out error) ? evalString : null;
				String = Json.TryGetValue(data, "String", out text, out error) ? text : null;
				return true;
			}

			var token = JsonUtil.GetToken(context);
			if (token == null || token == "null")
			{
				this = new AbilityValue((string)null);
				return true;
			}
			long number;
			if (long.TryParse(token, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out number))
			{
				this = new AbilityValue(number);
				return true;
			}
			ulong unumber;
			if (ulong.TryParse(token, NumberStyles.None, CultureInfo.InvariantCulture, out unumber))
			{
				this = new AbilityValue(unumber);
				return true;
			}
			context.error = string.Format("Invalid ability value: {0} at {1}", token, JsonUtil.GetErrorLine(context));
			XDebug.LogWarning(context.error);
			return false;
		}

		#endregion
	}
}
