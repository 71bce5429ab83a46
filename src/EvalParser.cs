/*
 * Turns an ability expression string into a tree of Eval nodes in two passes. Tokenize scans the
 * whole text into a token list that ends with an EndOfExpression token. A Parser then walks that
 * list by recursive descent, with one method for each precedence level calling the next tighter
 * level. Operand types are checked while the tree is built, through the Long, Entity, Entities and
 * Enumerable helpers, so a mistyped operand fails at parse time with its position and the whole
 * text. Convert then fits the root node to the result type the caller asked for.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using BrisaTec;
using BrisaTec.Util;
using UnityEngine;

namespace BrisaTec.Ccg
{
	/// <summary>
	/// Parses the ability expression language into Eval node trees.
	///
	/// Grammar (lowest precedence first; keywords are case-insensitive):
	///   sequence    := assignment (';' assignment)*            -- value of the last one
	///   assignment  := conditional [('=' | '+=' | '-=' | '*=' | '/=' | '%=') assignment]
	///                  (left side: LoadLong("key") or entity.LoadValueStoreLong("key"))
	///   conditional := 'if' sequence 'then' sequence 'else' sequence | or
	///   or          := and (('||' | '|') and)*                 -- '|' joins entity collections
	///   and         := equality ('&amp;&amp;' equality)*
	///   equality    := relational (('==' | '!=') relational)*  -- numbers, strings or entities
	///   relational  := additive (('&lt;' | '&lt;=' | '&gt;' | '&gt;=') additive)*
	///   additive    := term (('+' | '-') term)*
	///   term        := unary (('*' | '/' | '%') unary)*
	///   unary       := ('-' | '!') unary | postfix
	///   postfix     := primary ('.' property ['(' args ')'] | '[' sequence ']')*
	///   primary     := integer | 0xhex | "string" | {guid} | '(' sequence ')' | keyword ['(' args ')']
	/// Examples: "Actor.Health &lt;= 5 &amp;&amp; Count(Actor.Creatures) &gt; 1",
	///   "if Target.CardType == CardType.Creature then Target.Attack else 0",
	///   "Max(LoadLong(\"damage\", 0), ActivatingAbility.AbilityValues[0].long)".
	/// A property written without a subject applies to the actor; in call form the first argument
	/// is the subject when it is an entity ("Health(Target)" is "Target.Health").
	/// </summary>
	public static class EvalParser
	{
		/// <summary>
		/// Same as the three-argument overload, but the error message is thrown away.
		/// </summary>
		public static bool TryParse<T>(string text, out IEval<T> eval)
		{
			string error;
			return TryParse(text, out eval, out error);
		}

		/// <summary>
		/// Empty text parses to a null expression (true); a bad expression gives false, a null
		/// eval and the reason in error.
		/// </summary>
		public static bool TryParse<T>(string text, out IEval<T> eval, out string error)
		{
			// Both out values are set first so they are defined on every return path.
			eval = null;
			error = null;
			// Blank or whitespace-only text counts as success but leaves eval null, so callers
			// must check for null as well as the return value.
			if (string.IsNullOrWhiteSpace(text))
				return true;
			// Only EvalParserException becomes a false result; exceptions of any other type pass
			// through to the caller.
			try
			{
				eval = Parse<T>(text);
				return true;
			}
			catch (EvalParserException e)
			{
				error = e.Message;
				return false;
			}
		}

		/// <summary>
		/// Throws EvalParserException on a bad expression.
		/// </summary>
		public static IEval<T> Parse<T>(string text)
		{
			if (text == null)
				throw new EvalParserException("Expression is null");
			// The whole text is tokenized before parsing starts, so a bad character or literal
			// throws first, carrying only its character position.
			var parser = new Parser(text, Tokenize(text));
			IEval node = parser.ParseAll();
			// Type checks inside the tree are already done; this last step only fits the root node
			// to T.
			return Convert<T>(node, text);
		}

		static IEval<T> Convert<T>(IEval node, string text)
		{
			// An exact match, or one the IEval interfaces allow, is returned without wrapping.
			if (node is IEval<T> typed)
				return typed;

			// Entities of the rules engine lead to client entities and their game objects.
			if (node is IEval<ISEntity> sentity)
			{
				// A rules-engine entity can be asked for as a client IEntity, or wrapped twice to
				// reach its GameObject.
				if (typeof(T) == typeof(IEntity))
					return (IEval<T>)(object)new EvalSEntityToEntity(sentity);
				if (typeof(T) == typeof(GameObject))
					return (IEval<T>)(object)new EvalGetGameObject(new EvalSEntityToEntity(sentity));
			}
			// A node that already gives IEntity needs only the GameObject lookup.
			if (node is IEval<IEntity> entity && typeof(T) == typeof(GameObject))
				return (IEval<T>)(object)new EvalGetGameObject(entity);

			// For example Parse<string>("1 + 2") fails with "'1 + 2' gives a number, not a
			// string", because EvalAdd gives a long.
			throw new EvalParserException(string.Format("'{0}' gives {1}, not {2}", text, TypeName(ResultType(node)), TypeName(typeof(T))));
		}

		#region Tokens

		/// <summary>
		/// One lexical unit; Text is the raw source slice, except for strings, where it holds the
		/// unescaped contents, and for guids, where it holds the trimmed body.
		/// </summary>
		struct Token
		{
			public TokenType Type;
			public string Text;
			/// <summary>
			/// Numeric payload: the literal's value, an enum member's value, a Relation value, or
			/// the guid's bits; zero for other tokens.
			/// </summary>
			public long Value;
			/// <summary>
			/// Character offset in the source text, used in error messages; the end token uses
			/// text.Length.
			/// </summary>
			public int Pos;

			public override string ToString() => Type == TokenType.EndOfExpression ? "end of expression" : "'" + Text + "'";
		}

		/// <summary>
		/// Built once, when the class is first used, from TokenType member names, so renaming a
		/// TokenType member renames the keyword in the language.
		/// </summary>
		static readonly Dictionary<string, TokenType> keywords = BuildKeywords();

		/// <summary>
		/// Words that, when followed directly by '.' and a member name, are read as one enum
		/// constant token, as in "ManaColor.Red"; the lookup ignores case.
		/// </summary>
		static readonly Dictionary<string, Type> enumPrefixes = new Dictionary<string, Type>(StringComparer.OrdinalIgnoreCase)
		{
			{ "CardType", typeof(CardType) },
			{ "ManaColor", typeof(ManaType) },
			{ "ManaType", typeof(ManaType) },
			{ "TargetZone", typeof(TargetZone) },
			{ "MatchType", typeof(MatchType) },
			{ "Relation", typeof(Relation) },
		};

		static Dictionary<string, TokenType> BuildKeywords()
		{
			var map = new Dictionary<string, TokenType>(StringComparer.OrdinalIgnoreCase);
			foreach (TokenType t in Enum.GetValues(typeof(TokenType)))
			{
				// Relies on TokenType order: only members from If onward become keywords, and the
				// marker types Unknown, EndOfExpression and RelationKeyword are left out.
				if (t < TokenType.If || t == TokenType.Unknown || t == TokenType.EndOfExpression || t == TokenType.RelationKeyword)
					continue;
				map[t.ToString()] = t;
			}
			// Lower-case aliases are added after the loop, so they replace any entry with the same
			// name.
			map["long"] = TokenType.LongKeyword;
			map["string"] = TokenType.StringKeyword;
			map["null"] = TokenType.IsNull;
			// Every Relation member except Invalid becomes a bare keyword such as "Ally". These
			// are added last, so they override any TokenType of the same name.
			foreach (Relation r in Enum.GetValues(typeof(Relation)))
				if (r != Relation.Invalid)
					map[r.ToString()] = TokenType.RelationKeyword;
			return map;
		}

		static List<Token> Tokenize(string text)
		{
			var tokens = new List<Token>();
			int i = 0;
			while (true)
			{
				while (i < text.Length && char.IsWhiteSpace(text[i]))
					++i;
				// Whitespace has been skipped, so reaching the end here means no more tokens.
				if (i >= text.Length)
					break;

				int start = i;
				char c = text[i];
				// One character of lookahead; '\0' past the end means no two-character operator or
				// hex prefix can match there.
				char n = i + 1 < text.Length ? text[i + 1] : '\0';

				if (char.IsDigit(c))
				{
					if (c == '0' && (n == 'x' || n == 'X'))
					{
						i += 2;
						while (i < text.Length && Uri.IsHexDigit(text[i]))
							++i;
						ulong hex;
						// The digits part can be empty: "0x" alone gives an empty substring, which
						// fails the parse and is reported as a bad hex number.
						if (!ulong.TryParse(text.Substring(start + 2, i - start - 2), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out hex))
							throw Error(start, "Bad hex number '{0}'", text.Substring(start, i - start));
						// unchecked keeps all 64 bits, so hex values above long.MaxValue wrap to
						// negative; for example 0xFFFFFFFFFFFFFFFF becomes -1.
						tokens.Add(new Token { Type = TokenType.HexInteger, Text = text.Substring(start, i - start), Value = unchecked((long)hex), Pos = start });
					}
					else
					{
						while (i < text.Length && char.IsDigit(text[i]))
							++i;
						long value;
						// NumberStyles.None accepts digits only, and the sign is handled by the
						// unary minus in the parser; a decimal literal above long.MaxValue is
						// rejected.
						if (!long.TryParse(text.Substring(start, i - start), NumberStyles.None, CultureInfo.InvariantCulture, out value))
							throw Error(start, "Number too large '{0}'", text.Substring(start, i - start));
						tokens.Add(new Token { Type = TokenType.Integer, Text = text.Substring(start, i - start), Value = value, Pos = start });
					}
					// A number followed directly by a letter or underscore, as in "5abc" or
					// "0x1Fg", is an error, not two tokens.
					if (i < text.Length && (char.IsLetter(text[i]) || text[i] == '_'))
						throw Error(i, "Unexpected '{0}' after number", text[i]);
					continue;
				}

				if (char.IsLetter(c) || c == '_')
				{
					// The first character is already known to be a letter or underscore, so the
					// word is never empty.
					string word = ReadWord(text, ref i);
					Type enumType;
					// CardType.Creature, ManaColor.Red, TargetZone.Hand, MatchType.Ranked, Relation.Ally
					if (enumPrefixes.TryGetValue(word, out enumType) && i + 1 < text.Length && text[i] == '.' && (char.IsLetter(text[i + 1]) || text[i + 1] == '_'))
					{
						// j reads the member name ahead without moving i, so if the member is
						// unknown, i still stands just after the prefix.
						int j = i + 1;
						string member = ReadWord(text, ref j);
						object value;
						if (TryParseEnum(enumType, member, out value))
						{
							i = j;
							// Relation members become RelationKeyword tokens, so they are accepted
							// wherever a bare relation word is; other enums become plain Integer
							// tokens.
							tokens.Add(new Token
							{
								Type = enumType == typeof(Relation) ? TokenType.RelationKeyword : TokenType.Integer,
								Text = text.Substring(start, i - start),
								Value = System.Convert.ToInt64(value, CultureInfo.InvariantCulture),
								Pos = start
							});
							continue;
						}
					}
					// Also reached when a prefix has an unknown member: "CardType.Foo" is read as
					// the keyword CardType, then '.', then "Foo", which fails here as an unknown
					// name.
					TokenType type;
					if (!keywords.TryGetValue(word, out type))
						throw Error(start, "Unknown name '{0}'", word);
					long relationValue = 0;
					// Bare relation words carry their enum value, so "Ally" and "Relation.Ally"
					// give the same constant.
					if (type == TokenType.RelationKeyword)
						relationValue = (long)(Relation)Enum.Parse(typeof(Relation), word, true);
					tokens.Add(new Token { Type = type, Text = word, Value = relationValue, Pos = start });
					continue;
				}

				if (c == '"' || c == '\'')
				{
					// Either quote character opens a string, and only the same character closes
					// it, so "it's" can be written in double quotes.
					var sb = new StringBuilder();
					++i;
					bool closed = false;
					while (i < text.Length)
					{
						char s = text[i++];
						if (s == c) { closed = true; break; }
						// \n and \t become control characters, and any other escaped character is
						// taken as it is, so \" gives a quote and \\ a backslash. A backslash at
						// the very end of the text is appended as it is, and the string is then
						// unterminated.
						if (s == '\\' && i < text.Length)
						{
							char e = text[i++];
							sb.Append(e == 'n' ? '\n' : e == 't' ? '\t' : e);
						}
						else
							sb.Append(s);
					}
					if (!closed)
						throw Error(start, "Unterminated string");
					tokens.Add(new Token { Type = TokenType.String, Text = sb.ToString(), Pos = start });
					continue;
				}

				if (c == '{')
				{
					// The guid body ends at the first '}', so braces cannot nest.
					int close = text.IndexOf('}', i);
					if (close < 0)
						throw Error(start, "Unterminated guid");
					string body = text.Substring(i + 1, close - i - 1).Trim();
					GUID guid;
					// The body must both parse and be valid; either failure is reported with the
					// trimmed body.
					if (!GUID.TryParse(body, out guid) || !guid.IsValid)
						throw Error(start, "Bad guid '{0}'", body);
					i = close + 1;
					// The guid is stored as its 64 bits reinterpreted as a long, the same form the
					// parser gives integer literals.
					tokens.Add(new Token { Type = TokenType.Guid, Text = body, Value = unchecked((long)guid.value), Pos = start });
					continue;
				}

				TokenType op;
				int length = 2;
				// Two-character operators are tried first so that "<=" is not split into '<' and
				// '='. A single '&' matches neither table and is rejected.
				switch (c.ToString() + n)
				{
					case "==": op = TokenType.EqualsEquals; break;
					case "!=": op = TokenType.NotEquals; break;
					case "<=": op = TokenType.LessThanEqual; break;
					case ">=": op = TokenType.GreaterThanEqual; break;
					case "&&": op = TokenType.BoolAnd; break;
					case "||": op = TokenType.BoolOr; break;
					case "+=": op = TokenType.PlusEquals; break;
					case "-=": op = TokenType.MinusEquals; break;
					case "*=": op = TokenType.StarEquals; break;
					case "/=": op = TokenType.SlashEquals; break;
					case "%=": op = TokenType.PercentEquals; break;
					default:
						length = 1;
						switch (c)
						{
							case '+': op = TokenType.Plus; break;
							case '-': op = TokenType.Minus; break;
							case '*': op = TokenType.Star; break;
							case '/': op = TokenType.Slash; break;
							case '%': op = TokenType.Percent; break;
							case '!': op = TokenType.Exclamation; break;
							// A single '=' is assignment; only "==" compares.
							case '=': op = TokenType.Equals; break;
							case '<': op = TokenType.LessThan; break;
							case '>': op = TokenType.GreaterThan; break;
							case ',': op = TokenType.Comma; break;
							case ';': op = TokenType.Semicolon; break;
							case '.': op = TokenType.Period; break;
							case '|': op = TokenType.Pipe; break;
							case '(': op = TokenType.ParenthesisOpen; break;
							case ')': op = TokenType.ParenthesisClose; break;
							case '[': op = TokenType.SquareBracketOpen; break;
							case ']': op = TokenType.SquareBracketClose; break;
							default: throw Error(start, "Unexpected character '{0}'", c);
						}
						break;
				}
				i += length;
				tokens.Add(new Token { Type = op, Text = text.Substring(start, length), Pos = start });
			}
			// The end marker lets the parser peek past the last real token without range checks.
			tokens.Add(new Token { Type = TokenType.EndOfExpression, Text = "", Pos = text.Length });
			return tokens;
		}

		/// <summary>
		/// Moves i past letters, digits and underscores and returns the word that was read.
		/// </summary>
		static string ReadWord(string text, ref int i)
		{
			int start = i;
			while (i < text.Length && (char.IsLetterOrDigit(text[i]) || text[i] == '_'))
				++i;
			return text.Substring(start, i - start);
		}

		/// <summary>
		/// The name is compared ignoring case, then parsed with the member's exact spelling, so
		/// "creature" finds Creature.
		/// </summary>
		static bool TryParseEnum(Type enumType, string name, out object value)
		{
			foreach (var member in Enum.GetNames(enumType))
			{
				if (string.Equals(member, name, StringComparison.OrdinalIgnoreCase))
				{
					value = Enum.Parse(enumType, member);
					return true;
				}
			}
			value = null;
			return false;
		}

		/// <summary>
		/// Tokenizer errors carry only the position; Parser.Fail also appends the whole text.
		/// </summary>
		static EvalParserException Error(int pos, string format, params object[] args)
		{
			return new EvalParserException(string.Format(CultureInfo.InvariantCulture, format, args) + " at " + pos);
		}

		#endregion

		#region Types

		/// <summary>
		/// The TResult of the node's IEval&lt;TResult&gt;, or null when it has none.
		/// </summary>
		static Type ResultType(IEval node)
		{
			if (node == null)
				return null;
			// The type argument of the first generic IEval<> interface found on the node's type.
			foreach (var itf in node.GetType().GetInterfaces())
				if (itf.IsGenericType && itf.GetGenericTypeDefinition() == typeof(IEval<>))
					return itf.GetGenericArguments()[0];
			return null;
		}

		/// <summary>
		/// Friendly type names for error messages; null means the node gives no value.
		/// </summary>
		static string TypeName(Type type)
		{
			if (type == null) return "nothing";
			if (type == typeof(long)) return "a number";
			if (type == typeof(string)) return "a string";
			if (typeof(ISEntity).IsAssignableFrom(type)) return "an entity";
			if (typeof(IEnumerable<ISEntity>).IsAssignableFrom(type)) return "entities";
			return type.Name;
		}

		/// <summary>
		/// Checked by reflection because the result type is known only as a Type at run time.
		/// </summary>
		static bool Is(IEval node, Type resultType)
		{
			return node != null && typeof(IEval<>).MakeGenericType(resultType).IsInstanceOfType(node);
		}

		/// <summary>
		/// The type both nodes give (used by if/then/else), or null.
		/// </summary>
		static Type CommonType(IEval a, IEval b)
		{
			var ta = ResultType(a);
			var tb = ResultType(b);
			if (ta == null || tb == null) return null;
			// If either branch's type is also given by the other branch, that type is the common
			// type. Otherwise two entity branches, or two collection branches, meet at ISEntity or
			// IEnumerable<ISEntity>; a number and a string have no common type.
			if (Is(b, ta)) return ta;
			if (Is(a, tb)) return tb;
			if (a is IEval<ISEntity> && b is IEval<ISEntity>) return typeof(ISEntity);
			if (a is IEval<IEnumerable<ISEntity>> && b is IEval<IEnumerable<ISEntity>>) return typeof(IEnumerable<ISEntity>);
			return null;
		}

		static IEval MakeGeneric(Type genericDefinition, Type argument, params object[] ctorArgs)
		{
			try
			{
				// Builds a closed generic such as EvalSequence<long> by reflection. Any failure,
				// for example when no constructor matches the arguments, is wrapped in
				// InternalEvalParseException.
				return (IEval)Activator.CreateInstance(genericDefinition.MakeGenericType(argument), ctorArgs);
			}
			catch (Exception e)
			{
				throw new InternalEvalParseException("Failed to build " + genericDefinition.Name + " of " + argument.Name, e);
			}
		}

		#endregion

		/// <summary>
		/// Recursive descent over the token list.
		/// </summary>
		sealed class Parser
		{
			readonly string text;
			readonly List<Token> tokens;
			/// <summary>
			/// Position of the next unread token in tokens.
			/// </summary>
			int index;

			// Nodes that can stand on the left of an assignment: where their value is stored.
			struct StoreTarget
			{
				public IEval<ISEntity> Entity;  // null: the activation's value store
				public string Key;
			}
			/// <summary>
			/// Filled by LoadLong and LoadValueStoreLong and read by ParseAssignment; the key is
			/// the node object itself, so "(LoadLong(\"x\")) = 3" still counts as assignable,
			/// because parentheses return the same node.
			/// </summary>
			readonly Dictionary<IEval, StoreTarget> storeTargets = new Dictionary<IEval, StoreTarget>();

			public Parser(string text, List<Token> tokens)
			{
				this.text = text;
				this.tokens = tokens;
			}

			Token Peek => tokens[index];
			/// <summary>
			/// Clamped to the last token, so looking past the end always yields EndOfExpression.
			/// </summary>
			Token PeekAt(int offset) => tokens[Math.Min(index + offset, tokens.Count - 1)];
			/// <summary>
			/// Never moves past the end marker, so reading again at the end keeps returning
			/// EndOfExpression without an index error.
			/// </summary>
			Token Next() => tokens[index < tokens.Count - 1 ? index++ : index];

			bool Accept(TokenType type)
			{
				if (Peek.Type != type)
					return false;
				Next();
				return true;
			}

			Token Expect(TokenType type, string what)
			{
				// The error names both the expected item and the token actually found.
				if (Peek.Type != type)
					throw Fail(Peek, "Expected {0} but found {1}", what, Peek);
				return Next();
			}

			EvalParserException Fail(Token at, string format, params object[] args)
			{
				// Adds the token position and the whole source text, so a message points into the
				// original expression.
				return new EvalParserException(string.Format(CultureInfo.InvariantCulture, format, args)
					+ " at " + at.Pos + " in '" + text + "'");
			}

			public IEval ParseAll()
			{
				var node = ParseSequence();
				// Input that was parsed only in part is an error: "1 2" fails at the unexpected
				// '2'.
				if (Peek.Type != TokenType.EndOfExpression)
					throw Fail(Peek, "Unexpected {0}", Peek);
				return node;
			}

			#region Operators

			IEval ParseSequence()
			{
				var node = ParseAssignment();
				while (Accept(TokenType.Semicolon))
				{
					// A ';' just before the end or a ')' is allowed and ignored, as in "(1; 2;)".
					if (Peek.Type == TokenType.EndOfExpression || Peek.Type == TokenType.ParenthesisClose)
						break;  // a trailing ';'
					var next = ParseAssignment();
					var type = ResultType(next);
					if (type == null)
						throw Fail(Peek, "Expression gives no value");
					// Left-nested and typed by its newest part: "a; b; c" becomes
					// Sequence(Sequence(a, b), c), whose value type is c's.
					node = MakeGeneric(typeof(EvalSequence<>), type, node, next);
				}
				return node;
			}

			/// <summary>
			/// Right-associative: the right side is parsed by calling this method again, and it
			/// must give a number.
			/// </summary>
			IEval ParseAssignment()
			{
				var left = ParseConditional();
				var op = Peek;
				switch (op.Type)
				{
					case TokenType.Equals:
					case TokenType.PlusEquals:
					case TokenType.MinusEquals:
					case TokenType.StarEquals:
					case TokenType.SlashEquals:
					case TokenType.PercentEquals:
						break;
					default:
						return left;
				}
				Next();
				StoreTarget target;
				// Only a node recorded by LoadLong or LoadValueStoreLong may stand on the left
				// side; anything else is rejected at the operator.
				if (left == null || !storeTargets.TryGetValue(left, out target))
					throw Fail(op, "Only LoadLong(\"key\") or LoadValueStoreLong(\"key\") can be assigned to");
				var right = Long(ParseAssignment(), op);
				var current = (IEval<long>)left;
				IEval<long> value;
				switch (op.Type)
				{
					// Compound assignment reads through the same load node: "LoadLong(\"d\", 0) +=
					// 2" stores Add(LoadLong(\"d\", 0), 2) back under "d".
					case TokenType.PlusEquals: value = new EvalAdd(current, right); break;
					case TokenType.MinusEquals: value = new EvalSubtract(current, right); break;
					case TokenType.StarEquals: value = new EvalMultiply(current, right); break;
					case TokenType.SlashEquals: value = new EvalDivide(current, right); break;
					case TokenType.PercentEquals: value = new EvalModulo(current, right); break;
					default: value = right; break;
				}
				// An entity target writes to that entity's value store; otherwise the activation's
				// own store is used.
				if (target.Entity != null)
					return new EvalStoreEntityValueStoreLong(target.Entity, target.Key, value);
				return new EvalStoreLong(target.Key, value);
			}

			/// <summary>
			/// 'if' is handled only at this level, so where it is an operand of another operator it
			/// must be in parentheses: "1 + (if c then 2 else 3)".
			/// </summary>
			IEval ParseConditional()
			{
				var tok = Peek;
				if (!Accept(TokenType.If))
					return ParseOr();
				// The condition must be a number; errors point at the 'if' token.
				var condition = Long(ParseSequence(), tok);
				Expect(TokenType.Then, "'then'");
				// Each part is a full sequence, so the else branch also takes in any trailing ';'
				// parts: "if c then 1 else 2; 3" has "2; 3" as its else.
				var a = ParseSequence();
				var elseTok = Expect(TokenType.Else, "'else'");
				var b = ParseSequence();
				// The node is built as EvalIfThenElse of the common type of the two branches.
				var type = CommonType(a, b);
				if (type == null)
					throw Fail(elseTok, "The branches of 'if' give {0} and {1}", TypeName(ResultType(a)), TypeName(ResultType(b)));
				return MakeGeneric(typeof(EvalIfThenElse<>), type, condition, a, b);
			}

			IEval ParseOr()
			{
				var node = ParseAnd();
				while (true)
				{
					var op = Peek;
					// '||' and '|' share one precedence level and bind left to right. '|' unites
					// entity sets, and single entities are first wrapped as one-element
					// collections, so "Actor | Target" is valid.
					if (Accept(TokenType.BoolOr))
						node = new EvalBoolOr(Long(node, op), Long(ParseAnd(), op));
					else if (Accept(TokenType.Pipe))
						node = new EvalEntitySetOp(Entities(node, op), Entities(ParseAnd(), op), EvalEntitySetOp.Kind.Union);
					else
						return node;
				}
			}

			IEval ParseAnd()
			{
				var node = ParseEquality();
				while (true)
				{
					var op = Peek;
					if (!Accept(TokenType.BoolAnd))
						return node;
					// Both operands of '&&' must be numbers.
					node = new EvalBoolAnd(Long(node, op), Long(ParseEquality(), op));
				}
			}

			IEval ParseEquality()
			{
				var node = ParseRelational();
				while (true)
				{
					var op = Peek;
					if (op.Type != TokenType.EqualsEquals && op.Type != TokenType.NotEquals)
						return node;
					Next();
					node = MakeEquality(node, ParseRelational(), op);
				}
			}

			IEval MakeEquality(IEval a, IEval b, Token op)
			{
				bool equals = op.Type == TokenType.EqualsEquals;
				// Both sides must give the same kind of value, a number, a string or an entity;
				// "Target == null" works because a bare null is an entity constant.
				if (a is IEval<long> la && b is IEval<long> lb)
					return equals ? (IEval)new EvalEqualsEquals(la, lb) : new EvalNotEquals(la, lb);
				if (a is IEval<string> sa && b is IEval<string> sb)
					return equals ? (IEval)new EvalEqualsEqualsString(sa, sb) : new EvalNotEqualsString(sa, sb);
				if (a is IEval<ISEntity> ea && b is IEval<ISEntity> eb)
					return equals ? (IEval)new EvalEqualsEqualsSEntity(ea, eb) : new EvalNotEqualsSEntity(ea, eb);
				throw Fail(op, "Cannot compare {0} with {1}", TypeName(ResultType(a)), TypeName(ResultType(b)));
			}

			IEval ParseRelational()
			{
				var node = ParseAdditive();
				while (true)
				{
					var op = Peek;
					switch (op.Type)
					{
						// Relational operators take numbers only; an error on either side points
						// at the operator.
						case TokenType.LessThan: Next(); node = new EvalLessThan(Long(node, op), Long(ParseAdditive(), op)); break;
						case TokenType.LessThanEqual: Next(); node = new EvalLessThanEquals(Long(node, op), Long(ParseAdditive(), op)); break;
						case TokenType.GreaterThan: Next(); node = new EvalGreaterThan(Long(node, op), Long(ParseAdditive(), op)); break;
						case TokenType.GreaterThanEqual: Next(); node = new EvalGreaterThanEquals(Long(node, op), Long(ParseAdditive(), op)); break;
						default: return node;
					}
				}
			}

			IEval ParseAdditive()
			{
				var node = ParseTerm();
				while (true)
				{
					var op = Peek;
					// Both operands must be numbers, and both operators bind left to right: "5 - 2
					// - 1" is (5 - 2) - 1.
					if (Accept(TokenType.Plus))
						node = new EvalAdd(Long(node, op), Long(ParseTerm(), op));
					else if (Accept(TokenType.Minus))
						node = new EvalSubtract(Long(node, op), Long(ParseTerm(), op));
					else
						return node;
				}
			}

			IEval ParseTerm()
			{
				var node = ParseUnary();
				while (true)
				{
					var op = Peek;
					// Tighter than additive, so "1 + 2 * 3" multiplies first.
					if (Accept(TokenType.Star))
						node = new EvalMultiply(Long(node, op), Long(ParseUnary(), op));
					else if (Accept(TokenType.Slash))
						node = new EvalDivide(Long(node, op), Long(ParseUnary(), op));
					else if (Accept(TokenType.Percent))
						node = new EvalModulo(Long(node, op), Long(ParseUnary(), op));
					else
						return node;
				}
			}

			IEval ParseUnary()
			{
				var op = Peek;
				if (Accept(TokenType.Minus))
				{
					var operand = Long(ParseUnary(), op);
					// A minus in front of a literal is folded into a negative constant: "-5"
					// becomes the constant -5, and "- -5" folds twice to 5. Any other operand gets
					// an EvalNegate node.
					if (operand is EvalConstant<long> constant)
						return new EvalConstant<long>(-ConstLong(constant));
					return new EvalNegate(operand);
				}
				if (Accept(TokenType.Exclamation))
					return new EvalBoolNot(Long(ParseUnary(), op));
				// Postfix binds tighter than unary, so "-Actor.Health" negates the health.
				return ParsePostfix(ParsePrimary());
			}

			IEval ParsePostfix(IEval node)
			{
				while (true)
				{
					var tok = Peek;
					if (Accept(TokenType.Period))
					{
						// The token after '.' is taken whatever its type; a token that is not a
						// property is reported later by Property.
						var name = Next();
						List<IEval> args = null;
						if (Peek.Type == TokenType.ParenthesisOpen)
							args = ParseArguments();
						node = Property(node, name, args ?? new List<IEval>());
					}
					else if (Accept(TokenType.SquareBracketOpen))
					{
						// The index is a full sequence that must give a number; errors point at
						// the '['.
						var indexExpr = Long(ParseSequence(), tok);
						Expect(TokenType.SquareBracketClose, "']'");
						node = ElementAt(node, indexExpr, tok);
					}
					else
						return node;
				}
			}

			List<IEval> ParseArguments()
			{
				var args = new List<IEval>();
				Expect(TokenType.ParenthesisOpen, "'('");
				// "()" gives an empty list, which differs from the null used when no parentheses
				// follow.
				if (Accept(TokenType.ParenthesisClose))
					return args;
				do
				{
					args.Add(ParseSequence());
				} while (Accept(TokenType.Comma));
				Expect(TokenType.ParenthesisClose, "')'");
				return args;
			}

			#endregion

			#region Primary

			/// <summary>
			/// Literals, parentheses and context keywords are returned without looking for '(', so
			/// "Actor(x)" ends up as an unexpected '('.
			/// </summary>
			IEval ParsePrimary()
			{
				var tok = Next();
				switch (tok.Type)
				{
					case TokenType.Integer:
					case TokenType.HexInteger:
					// A guid literal becomes a number holding its bits, so it can be used wherever
					// a number is expected.
					case TokenType.Guid:
						return new EvalConstant<long>(tok.Value);
					case TokenType.String:
						return new EvalConstant<string>(tok.Text);
					case TokenType.RelationKeyword:
						return new EvalConstant<long>(tok.Value);
					case TokenType.ParenthesisOpen:
					{
						var node = ParseSequence();
						Expect(TokenType.ParenthesisClose, "')'");
						return node;
					}

					case TokenType.Actor: return new EvalContextEntity(EvalContextEntity.Kind.Actor);
					case TokenType.Target: return new EvalContextEntity(EvalContextEntity.Kind.Target);
					case TokenType.OriginalTarget: return new EvalContextEntity(EvalContextEntity.Kind.OriginalTarget);
					case TokenType.AbilitySource: return new EvalContextEntity(EvalContextEntity.Kind.AbilitySource);
					case TokenType.ActivatingAbility: return new EvalContextAbility();
					case TokenType.SrcLane: return new EvalContextLong(EvalContextLong.Kind.SrcLane);
					case TokenType.DstLane: return new EvalContextLong(EvalContextLong.Kind.DstLane);
					case TokenType.OriginalTargetLane: return new EvalContextLong(EvalContextLong.Kind.OriginalTargetLane);
					case TokenType.OriginalSourceLane: return new EvalContextLong(EvalContextLong.Kind.OriginalSourceLane);
					case TokenType.TurnNumber: return new EvalContextLong(EvalContextLong.Kind.TurnNumber);
					case TokenType.ActorOccupied: return new EvalContextLong(EvalContextLong.Kind.ActorOccupied);
					case TokenType.StartingTeam: return new EvalContextLong(EvalContextLong.Kind.StartingTeam);
					case TokenType.LaneCount: return new EvalContextLong(EvalContextLong.Kind.LaneCount);
					case TokenType.MatchType: return new EvalContextLong(EvalContextLong.Kind.MatchType);
					case TokenType.IsPlatformWindows: return new EvalContextLong(EvalContextLong.Kind.IsPlatformWindows);
					case TokenType.IsPlatformOsx: return new EvalContextLong(EvalContextLong.Kind.IsPlatformOsx);
					case TokenType.IsPlatformiOS: return new EvalContextLong(EvalContextLong.Kind.IsPlatformiOS);
					case TokenType.IsPlatformAndroid: return new EvalContextLong(EvalContextLong.Kind.IsPlatformAndroid);
					case TokenType.IsPlatformWeb: return new EvalContextLong(EvalContextLong.Kind.IsPlatformWeb);
					case TokenType.Players: return new EvalPlayers();
					case TokenType.SelectedEntity: return new EvalSelectedEntity();

					// One-word spellings of enum constants; the dotted "CardType.Creature" form
					// arrives here already as an Integer token.
					case TokenType.ManaColorBlue: return new EvalConstant<long>((long)ManaType.Blue);
					case TokenType.ManaColorYellow: return new EvalConstant<long>((long)ManaType.Yellow);
					case TokenType.ManaColorRed: return new EvalConstant<long>((long)ManaType.Red);
					case TokenType.ManaColorGreen: return new EvalConstant<long>((long)ManaType.Green);
					case TokenType.ManaColorOrange: return new EvalConstant<long>((long)ManaType.Orange);
					case TokenType.ManaColorPurple: return new EvalConstant<long>((long)ManaType.Purple);
					case TokenType.ManaColorClear: return new EvalConstant<long>((long)ManaType.Clear);
					case TokenType.MatchTypeNone: return new EvalConstant<long>((long)Ccg.MatchType.None);
					case TokenType.CardTypeCreature: return new EvalConstant<long>((long)Ccg.CardType.Creature);
					case TokenType.CardTypeSpell: return new EvalConstant<long>((long)Ccg.CardType.Spell);
					case TokenType.CardTypeLaneEnchantment: return new EvalConstant<long>((long)Ccg.CardType.LaneEnchantment);
					case TokenType.CardTypeArtifact: return new EvalConstant<long>((long)Ccg.CardType.Artifact);
					case TokenType.CardTypeItem: return new EvalConstant<long>((long)Ccg.CardType.Item);
					case TokenType.CardTypeBrand: return new EvalConstant<long>((long)Ccg.CardType.Brand);
					case TokenType.CardTypePath: return new EvalConstant<long>((long)Ccg.CardType.Path);
					case TokenType.CardTypePower: return new EvalConstant<long>((long)Ccg.CardType.Power);
					case TokenType.CardTypePlayer: return new EvalConstant<long>((long)Ccg.CardType.Player);
					case TokenType.CardTypeWild: return new EvalConstant<long>((long)Ccg.CardType.Wild);
					case TokenType.TargetZoneInPlay: return new EvalConstant<long>((long)Ccg.TargetZone.InPlay);
					case TokenType.TargetZoneHand: return new EvalConstant<long>((long)Ccg.TargetZone.Hand);
					case TokenType.TargetZoneGraveyard: return new EvalConstant<long>((long)Ccg.TargetZone.Graveyard);
					case TokenType.TargetZoneLibrary: return new EvalConstant<long>((long)Ccg.TargetZone.Library);
				}

				// Only token types from If up to Unknown can name a function or property; anything
				// else, such as an operator or the end marker, cannot start an operand.
				if (tok.Type < TokenType.If || tok.Type >= TokenType.Unknown)
					throw Fail(tok, "Unexpected {0}", tok);

				// Functions and properties: "Name(args)" or a bare property of the actor.
				List<IEval> args = Peek.Type == TokenType.ParenthesisOpen ? ParseArguments() : null;
				// Function returns null for property names, and for function names used with an
				// argument count that their property form handles instead.
				var function = Function(tok, args);
				if (function != null)
					return function;

				// A bare name is a property of the actor: "Health" means "Actor.Health".
				if (args == null)
					return Property(new EvalContextEntity(EvalContextEntity.Kind.Actor), tok, new List<IEval>());
				// Call form of a property: the first argument is the subject when it can be one.
				if (args.Count > 0 && (args[0] is IEval<ISEntity> || args[0] is IEval<IEnumerable<ISEntity>> || args[0] is IEval<SCardAbility> || args[0] is IEval<AbilityValue>))
				{
					// "Health(Target)" becomes Target.Health with no arguments left; "Lane(2)" has
					// a number first, so it stays Actor.Lane(2).
					var subject = args[0];
					args.RemoveAt(0);
					return Property(subject, tok, args);
				}
				return Property(new EvalContextEntity(EvalContextEntity.Kind.Actor), tok, args);
			}

			/// <summary>
			/// Keywords that are functions of their arguments; null for property keywords.
			/// </summary>
			IEval Function(Token tok, List<IEval> args)
			{
				switch (tok.Type)
				{
					// Count needs exactly one argument here, so a bare "Count" fails; "x.Count"
					// goes through Property.
					case TokenType.Count:
						Arity(tok, args, 1, 1);
						return new EvalCount(Enumerable(args[0], tok));
					case TokenType.Min:
					case TokenType.Max:
					{
						// Folded from the left: "Max(a, b, c)" becomes MinMax(MinMax(a, b), c),
						// and a single argument is returned unchanged.
						Arity(tok, args, 1, int.MaxValue);
						IEval<long> node = Long(args[0], tok);
						for (int i = 1; i < args.Count; ++i)
							node = new EvalMinMax(node, Long(args[i], tok), tok.Type == TokenType.Max);
						return node;
					}
					case TokenType.Clamp:
						Arity(tok, args, 3, 3);
						return new EvalClamp(Long(args[0], tok), Long(args[1], tok), Long(args[2], tok));
					case TokenType.RandomInt:
					case TokenType.VisualRandomInt:
						Arity(tok, args, 2, 2);
						return new EvalRandomInt(Long(args[0], tok), Long(args[1], tok), tok.Type == TokenType.VisualRandomInt);
					case TokenType.LoadLong:
					{
						Arity(tok, args, 1, 2);
						string key = ConstString(args[0], tok);
						// The optional second argument is passed as the default; without it, null
						// is passed.
						var node = new EvalLoadLong(key, args.Count > 1 ? Long(args[1], tok) : null);
						// Recorded so that this call may stand on the left of an assignment.
						storeTargets[node] = new StoreTarget { Key = key };
						return node;
					}
					case TokenType.LoadString:
						Arity(tok, args, 1, 1);
						return new EvalLoadString(ConstString(args[0], tok));
					case TokenType.LoadEntity:
						Arity(tok, args, 1, 1);
						return new EvalLoadEntity(ConstString(args[0], tok));
					case TokenType.IsNull:
						// Without parentheses, "null" is an entity constant holding null; with one
						// argument it becomes a test on that entity.
						if (args == null)
							return new EvalConstant<ISEntity>(null);
						Arity(tok, args, 1, 1);
						return new EvalEntityLong(Entity(args[0], tok), EvalEntityLong.Kind.IsNull);
					case TokenType.AbilityValue:
					{
						// AbilityValue(n): the n-th value of the activating ability as a number.
						Arity(tok, args, 1, 1);
						var values = new EvalPropertyAbilityValues(new EvalContextAbility());
						return new EvalAbilityValueLong(new EvalElementAt<AbilityValue>(values, Long(args[0], tok)));
					}
					case TokenType.SlowFindGameObjectByName:
						Arity(tok, args, 1, 1);
						return new EvalSlowFindGameObjectByName(ConstString(args[0], tok));
					case TokenType.ManaCount:
					case TokenType.ManaGemCount:
						// Any other argument count returns null, so ParsePrimary handles the name
						// as a property: "ManaCount(Target)" becomes Target.ManaCount.
						if (args == null || args.Count != 2)
							return null;
						return tok.Type == TokenType.ManaCount
							? (IEval)new EvalManaCount(Entity(args[0], tok), Long(args[1], tok))
							: new EvalManaGemCount(Entity(args[0], tok), Long(args[1], tok));
					case TokenType.HasRelation:
						// The three-argument form takes an explicit subject; other counts fall
						// back to the property form on the subject or the actor.
						if (args == null || args.Count != 3)
							return null;
						return new EvalHasRelation(Entity(args[0], tok), Entity(args[1], tok), RelationArg(args[2], tok));
				}
				return null;
			}

			/// <summary>
			/// A property or method of the subject.
			/// </summary>
			IEval Property(IEval subject, Token tok, List<IEval> args)
			{
				// Properties of abilities and their values.
				switch (tok.Type)
				{
					// Ability properties are checked before entity ones, so they work on ability
					// subjects, which are not entities.
					case TokenType.AbilityValues:
						Arity(tok, args, 0, 0);
						if (!(subject is IEval<SCardAbility> ability))
							throw Fail(tok, "AbilityValues needs an ability, not {0}", TypeName(ResultType(subject)));
						return new EvalPropertyAbilityValues(ability);
					case TokenType.LongKeyword:
					case TokenType.StringKeyword:
						Arity(tok, args, 0, 0);
						if (!(subject is IEval<AbilityValue> value))
							throw Fail(tok, "{0} needs an ability value, not {1}", tok, TypeName(ResultType(subject)));
						return tok.Type == TokenType.LongKeyword ? (IEval)new EvalAbilityValueLong(value) : new EvalAbilityValueString(value);
					case TokenType.Count:
						Arity(tok, args, 0, 0);
						// Count works on any collection, or on a single entity wrapped as a
						// one-element collection.
						return new EvalCount(Enumerable(subject, tok));
				}

				// Properties of entity collections.
				if (subject is IEval<IEnumerable<ISEntity>> entities && !(subject is IEval<ISEntity>))
				{
					// A collection supports only these three; a subject that also gives a single
					// entity skips this block and is treated as an entity.
					switch (tok.Type)
					{
						case TokenType.Exclude:
							Arity(tok, args, 1, 1);
							return new EvalEntitySetOp(entities, Entities(args[0], tok), EvalEntitySetOp.Kind.Exclude);
						case TokenType.IsGuid:
							Arity(tok, args, 1, 1);
							return new EvalIsGuid(entities, ConstGuid(args[0], tok));
						case TokenType.IsEquivGuid:
							Arity(tok, args, 1, 1);
							return new EvalIsEquivGuid(entities, ConstGuid(args[0], tok));
					}
					throw Fail(tok, "{0} is not a property of entities", tok);
				}

				// From here on the subject must be a single entity, so "5.Health" fails with
				// "Expected an entity but found a number".
				var e = Entity(subject, tok);
				switch (tok.Type)
				{
					case TokenType.IsAlive: return EntityLong(e, tok, args, EvalEntityLong.Kind.IsAlive);
					case TokenType.Attack: return EntityLong(e, tok, args, EvalEntityLong.Kind.Attack);
					case TokenType.CastingCost: return EntityLong(e, tok, args, EvalEntityLong.Kind.CastingCost);
					case TokenType.Energy: return EntityLong(e, tok, args, EvalEntityLong.Kind.Energy);
					case TokenType.Health: return EntityLong(e, tok, args, EvalEntityLong.Kind.Health);
					case TokenType.HealthMax: return EntityLong(e, tok, args, EvalEntityLong.Kind.HealthMax);
					case TokenType.BurnColor: return EntityLong(e, tok, args, EvalEntityLong.Kind.BurnColor);
					case TokenType.IsStartingTeam: return EntityLong(e, tok, args, EvalEntityLong.Kind.IsStartingTeam);
					case TokenType.IsNull: return EntityLong(e, tok, args, EvalEntityLong.Kind.IsNull);

					case TokenType.Creatures: return Collection(e, tok, args, EvalEntityCollection.Kind.Creatures);
					case TokenType.LaneEnchantments: return Collection(e, tok, args, EvalEntityCollection.Kind.LaneEnchantments);
					case TokenType.PlayerModifiers: return Collection(e, tok, args, EvalEntityCollection.Kind.PlayerModifiers);
					case TokenType.Graveyard: return Collection(e, tok, args, EvalEntityCollection.Kind.Graveyard);
					case TokenType.Library: return Collection(e, tok, args, EvalEntityCollection.Kind.Library);
					case TokenType.Hand: return Collection(e, tok, args, EvalEntityCollection.Kind.Hand);

					case TokenType.Lane:
						Arity(tok, args, 0, 1);
						// With no argument this is the entity's own lane; with one it becomes
						// EvalPropertyGetLane with that number.
						return args.Count == 0 ? (IEval)new EvalPropertyLane(e) : new EvalPropertyGetLane(e, Long(args[0], tok));
					case TokenType.Mana:
						Arity(tok, args, 0, 1);
						// Without an argument the constant -1 is passed as the mana argument; Mana
						// and ManaCount build the same node.
						return new EvalManaCount(e, args.Count == 0 ? new EvalConstant<long>(-1) : Long(args[0], tok));
					case TokenType.ManaCount:
						Arity(tok, args, 0, 1);
						return new EvalManaCount(e, args.Count == 0 ? new EvalConstant<long>(-1) : Long(args[0], tok));
					case TokenType.ManaGemCount:
						Arity(tok, args, 0, 1);
						return new EvalManaGemCount(e, args.Count == 0 ? new EvalConstant<long>(-1) : Long(args[0], tok));
					case TokenType.OccupyingCreature:
						Arity(tok, args, 0, 0);
						return new EvalPropertyOccupyingCreature(e);
					case TokenType.LoadValueStoreLong:
					{
						Arity(tok, args, 1, 1);
						string key = ConstString(args[0], tok);
						var node = new EvalLoadEntityValueStoreLong(e, key);
						// Records the entity as well as the key, so assigning to this node writes
						// to that entity's value store.
						storeTargets[node] = new StoreTarget { Entity = e, Key = key };
						return node;
					}
					case TokenType.StoreValueStoreLong:
						Arity(tok, args, 2, 2);
						return new EvalStoreEntityValueStoreLong(e, ConstString(args[0], tok), Long(args[1], tok));
					case TokenType.HasTags:
					{
						Arity(tok, args, 1, int.MaxValue);
						var tags = new string[args.Count];
						for (int i = 0; i < args.Count; ++i)
							tags[i] = ConstString(args[i], tok);
						return new EvalHasTags(e, tags);
					}
					case TokenType.EffectCache:
						Arity(tok, args, 1, 1);
						return new EvalEffectCache(e, Long(args[0], tok));
					case TokenType.IsGuid:
						Arity(tok, args, 1, 1);
						return new EvalEntityIsGuid(e, ConstGuid(args[0], tok));
					case TokenType.IsEquivGuid:
						Arity(tok, args, 1, 1);
						// Compares the entity's EquivGuid with the guid's bits as a number
						// constant.
						return new EvalEqualsEquals(new EvalPropertyEquivGuid(e), new EvalConstant<long>(unchecked((long)ConstGuid(args[0], tok).value)));
					case TokenType.Exclude:
						Arity(tok, args, 1, 1);
						// A single entity is wrapped as a one-element collection so that the set
						// operation can apply.
						return new EvalEntitySetOp(new EvalEntityToCollection(e), Entities(args[0], tok), EvalEntitySetOp.Kind.Exclude);
					case TokenType.HasRelation:
						Arity(tok, args, 2, 2);
						return new EvalHasRelation(e, Entity(args[0], tok), RelationArg(args[1], tok));
					case TokenType.CreaturesInRange:
						Arity(tok, args, 0, 1);
						// The range defaults to the constant 1 when no argument is given.
						return new EvalCreaturesInRange(e, args.Count == 0 ? new EvalConstant<long>(1) : Long(args[0], tok));
					case TokenType.AddAbility:
					case TokenType.AddInitCardAbility:
					{
						// A literal guid followed by up to four numbers, which are collected in
						// order.
						Arity(tok, args, 1, 5);
						var guid = ConstGuid(args[0], tok);
						var values = new List<IEval<long>>();
						for (int i = 1; i < args.Count; ++i)
							values.Add(Long(args[i], tok));
						return tok.Type == TokenType.AddAbility ? (IEval)new EvalAddAbility(e, guid, values) : new EvalAddInitCardAbility(e, guid, values);
					}
					case TokenType.GetGameObject:
						Arity(tok, args, 0, 0);
						// Goes through the client entity to reach its GameObject, as Convert does.
						return new EvalGetGameObject(new EvalSEntityToEntity(e));
				}

				// Checked before the switch, so a known name given arguments reports an argument
				// count error even when it is not an entity property.
				Arity(tok, args, 0, 0);
				switch (tok.Type)
				{
					case TokenType.LaneIid: return new EvalPropertyLaneIid(e);
					case TokenType.LaneEnchantment: return new EvalPropertyLaneEnchantment(e);
					case TokenType.IsCurrentTurn: return new EvalPropertyIsCurrentTurn(e);
					case TokenType.Zone: return new EvalPropertyZone(e);
					case TokenType.TargetZone: return new EvalPropertyTargetZone(e);
					case TokenType.IsInGraveyard: return new EvalPropertyIsInGraveyard(e);
					case TokenType.GraveyardCardsAbove: return new EvalPropertyGraveyardCardsAbove(e);
					case TokenType.HasCreatureInLane: return new EvalPropertyHasCreatureInLane(e);
					case TokenType.HasLaneEnchantment: return new EvalPropertyHasLaneEnchantment(e);
					case TokenType.OpposingPlayer: return new EvalPropertyOpposingPlayer(e);
					case TokenType.TeamLanes: return new EvalPropertyTeamLanes(e);
					case TokenType.Lanes: return new EvalPropertyLanes(e);
					case TokenType.Controller: return new EvalPropertyController(e);
					case TokenType.Path: return new EvalPropertyPath(e);
					case TokenType.Power: return new EvalPropertyPower(e);
					case TokenType.HasCreatureKilledDuringOpponentsTurn: return new EvalPropertyHasCreatureKilledDuringOpponentsTurn(e);
					case TokenType.TurnCreated: return new EvalPropertyTurnCreated(e);
					case TokenType.Level: return new EvalPropertyLevel(e);
					case TokenType.CreaturesCreatedThisTurnCount: return new EvalPropertyCreaturesCreatedThisTurnCount(e);
					case TokenType.AttackedThisTurn: return new EvalPropertyAttackedThisTurn(e);
					case TokenType.MovedThisTurn: return new EvalPropertyMovedThisTurn(e);
					case TokenType.LibraryCardTop: return new EvalPropertyLibraryCardTop(e);
					case TokenType.LibraryCardTopCardData: return new EvalPropertyLibraryCardTopCardData(e);
					case TokenType.PlayerIndex: return new EvalPropertyPlayerIndex(e);
					case TokenType.IsPlayer: return new EvalIsPlayer(e);
					case TokenType.CardArt: return new EvalPropertyCardArt(e);
					case TokenType.DisplayName: return new EvalPropertyDisplayName(e);
					case TokenType.EquivGuid: return new EvalPropertyEquivGuid(e);
					case TokenType.HasBrokenStealth: return new EvalPropertyHasBrokenStealth(e);
					case TokenType.CardType: return new EvalPropertyCardType(e);
					case TokenType.Depletion: return new EvalPropertyDepletion(e);
					case TokenType.Iid: return new EvalPropertyIid(e);
					case TokenType.IsBurned: return new EvalPropertyIsBurned(e);
				}
				// Reached by any keyword that is not a property, such as "Actor.Then".
				throw Fail(tok, "{0} is not a property of an entity", tok);
			}

			IEval EntityLong(IEval<ISEntity> e, Token tok, List<IEval> args, EvalEntityLong.Kind kind)
			{
				// Entity number properties take no arguments.
				Arity(tok, args, 0, 0);
				return new EvalEntityLong(e, kind);
			}

			IEval Collection(IEval<ISEntity> e, Token tok, List<IEval> args, EvalEntityCollection.Kind kind)
			{
				Arity(tok, args, 0, 0);
				return new EvalEntityCollection(e, kind);
			}

			IEval ElementAt(IEval node, IEval<long> index, Token tok)
			{
				// Entity collections and ability value lists can be indexed; anything else fails
				// at the '['.
				if (node is IEval<IEnumerable<ISEntity>> entities)
					return new EvalElementAt<ISEntity>(entities, index);
				if (node is IEval<IEnumerable<AbilityValue>> values)
					return new EvalElementAt<AbilityValue>(values, index);
				throw Fail(tok, "Cannot index {0}", TypeName(ResultType(node)));
			}

			#endregion

			#region Argument checks

			void Arity(Token tok, List<IEval> args, int min, int max)
			{
				// A missing argument list counts as zero arguments, so a bare name passes only
				// when zero is allowed.
				int count = args != null ? args.Count : 0;
				if (count < min || count > max)
				{
					if (min == max)
						throw Fail(tok, "{0} takes {1} argument(s), not {2}", tok, min, count);
					// int.MaxValue as the upper limit is shown as "any" in the message.
					throw Fail(tok, "{0} takes {1} to {2} arguments, not {3}", tok, min, max == int.MaxValue ? "any" : max.ToString(CultureInfo.InvariantCulture), count);
				}
			}

			IEval<long> Long(IEval node, Token at)
			{
				// Returns the node as a number node, or throws at the given token naming the type
				// it actually gives.
				if (node is IEval<long> value)
					return value;
				throw Fail(at, "Expected a number but found {0}", TypeName(ResultType(node)));
			}

			IEval<ISEntity> Entity(IEval node, Token at)
			{
				if (node is IEval<ISEntity> value)
					return value;
				throw Fail(at, "Expected an entity but found {0}", TypeName(ResultType(node)));
			}

			IEval<IEnumerable<ISEntity>> Entities(IEval node, Token at)
			{
				if (node is IEval<IEnumerable<ISEntity>> values)
					return values;
				// A single entity is accepted where a collection is needed, by wrapping it as a
				// one-element collection.
				if (node is IEval<ISEntity> value)
					return new EvalEntityToCollection(value);
				throw Fail(at, "Expected entities but found {0}", TypeName(ResultType(node)));
			}

			IEval<IEnumerable> Enumerable(IEval node, Token at)
			{
				// Strings are enumerable but are excluded here, so "Count(\"abc\")" is rejected.
				if (node is IEval<IEnumerable> values && !(node is IEval<string>))
					return values;
				if (node is IEval<ISEntity> value)
					return new EvalEntityToCollection(value);
				throw Fail(at, "Expected a collection but found {0}", TypeName(ResultType(node)));
			}

			static long ConstLong(EvalConstant<long> constant)
			{
				var context = new SActivationContext();
				// Evaluated with an empty SActivationContext, since the value is fixed at parse
				// time.
				return constant.Evaluate(ref context);
			}

			string ConstString(IEval node, Token at)
			{
				// Only a literal string passes; a computed key such as LoadString("k") is
				// rejected.
				if (node is EvalConstant<string> constant)
				{
					var context = new SActivationContext();
					return constant.Evaluate(ref context);
				}
				throw Fail(at, "{0} needs a literal string", at);
			}

			GUID ConstGuid(IEval node, Token at)
			{
				// Either a number constant, such as a {guid} literal, taken as raw bits, or a
				// literal string that GUID.TryParse accepts.
				if (node is EvalConstant<long> constant)
					return new GUID(unchecked((ulong)ConstLong(constant)));
				if (node is EvalConstant<string> text)
				{
					var context = new SActivationContext();
					GUID guid;
					if (GUID.TryParse(text.Evaluate(ref context), out guid))
						return guid;
				}
				throw Fail(at, "{0} needs a literal guid", at);
			}

			Relation RelationArg(IEval node, Token at)
			{
				if (node is EvalConstant<long> constant)
				{
					// Accepts "Ally", "Relation.Ally" or a plain number, as long as its int value
					// is a defined Relation member.
					long value = ConstLong(constant);
					if (Enum.IsDefined(typeof(Relation), (int)value))
						return (Relation)(int)value;
				}
				throw Fail(at, "{0} needs a relation (Owner, Ally, Opponent, OpponentAlly)", at);
			}

			#endregion
		}
	}
}
