/*
 * Holds a set of game script events as bits in a 64-bit BitSet64, using each event's integer value
 * as its bit index. Set algebra, equality and hashing all delegate to that bitset. ToTrigger turns
 * the set into a TriggerSet by mapping each set bit through a fixed event-to-trigger table. JSON
 * reading accepts either a '|'-separated string of event names or a raw bitset token. Writing
 * emits one of those two forms depending on the WriteEnumsAsStrings option, and FromString parses
 * a name list leniently.
 */
using BrisaTec.Util;
using System;
using System.Text;

namespace BrisaTec.Ccg {
  public struct GameScriptEventSet : IJsonCustomSerialize, IEquatable<GameScriptEventSet> {
    BitSet64 bits;

    /// <summary>
    /// Each event's integer value becomes its bit index, so listing the same event twice sets one
    /// bit.
    /// </summary>
    public GameScriptEventSet(params GameScriptEvent[] events) {
      bits = new BitSet64();

      foreach (var evt in events) {
        bits.Set((int)evt);
      }
    }

    /// <summary>
    /// Lets the operators wrap an already combined bitset directly instead of rebuilding it event
    /// by event.
    /// </summary>
    private GameScriptEventSet(BitSet64 bits) {
      this.bits = bits;
    }

    public bool HasAnyFlags {
      get { return bits.HasBits; }
    }

    /// <summary>
    /// Every listed flag must be set, and an empty argument list returns true. For example, with
    /// {Draw, Burn} set, HasFlags(Draw) is true but HasFlags(Draw, Summon) is false.
    /// </summary>
    public bool HasFlags(params GameScriptEvent[] flags) {
      foreach (var flag in flags) {
        if (!bits.IsSet((int)flag))
          return false;
      }

      return true;
    }

    public static GameScriptEventSet operator &(GameScriptEventSet a, GameScriptEventSet b) {
      return new GameScriptEventSet(a.bits & b.bits);
    }

    public static GameScriptEventSet operator |(GameScriptEventSet a, GameScriptEventSet b) {
      return new GameScriptEventSet(a.bits | b.bits);
    }

    public static GameScriptEventSet operator ^(GameScriptEventSet a, GameScriptEventSet b) {
      return new GameScriptEventSet(a.bits ^ b.bits);
    }

    public static bool operator ==(GameScriptEventSet a, GameScriptEventSet b) {
      return a.bits == b.bits;
    }

    public static bool operator !=(GameScriptEventSet a, GameScriptEventSet b) {
      return a.bits != b.bits;
    }

    /// <summary>
    /// Events that have no trigger of their own map to Trigger.Last. So does any value not listed
    /// in the switch, through the default case.
    /// </summary>
    private static Trigger ToTrigger(GameScriptEvent evt) {
      switch (evt) {
        case GameScriptEvent.BeginGame: return Trigger.Last;
        case GameScriptEvent.EndGame: return Trigger.Last;
        case GameScriptEvent.WinMatch: return Trigger.Last;
        case GameScriptEvent.BeginPlayPhase: return Trigger.BeginPlayPhase;
        case GameScriptEvent.EndPlayPhase: return Trigger.EndPlayPhase;
        case GameScriptEvent.Draw: return Trigger.Draw;
        case GameScriptEvent.Burn: return Trigger.Burn;
        case GameScriptEvent.PlayCard: return Trigger.PlayCard;
        case GameScriptEvent.Summon: return Trigger.Summon;
        case GameScriptEvent.PreCombatAttack: return Trigger.PreCombatAttack;
        case GameScriptEvent.DealCombatDamageToPlayer: return Trigger.DealCombatDamageToPlayer;
        case GameScriptEvent.DealCombatDamageToCreature: return Trigger.DealCombatDamageToCreature;
        case GameScriptEvent.DealNonCombatDamageToPlayer: return Trigger.Last;
        case GameScriptEvent.DealNonCombatDamageToCreature: return Trigger.Last;
        case GameScriptEvent.HealthGained: return Trigger.HealthGained;
        case GameScriptEvent.HealthLost: return Trigger.HealthLost;
        case GameScriptEvent.LifeTap: return Trigger.Last;
        case GameScriptEvent.Death: return Trigger.Death;
        case GameScriptEvent.CastSpell: return Trigger.CastSpell;
        case GameScriptEvent.CombatKill: return Trigger.CombatKill;
        case GameScriptEvent.DealDamage: return Trigger.DealDamage;
        case GameScriptEvent.TakeDamage: return Trigger.TakeDamage;
        case GameScriptEvent.TakeCombatDamage: return Trigger.TakeCombatDamage;
        case GameScriptEvent.NonCombatKill: return Trigger.Last;
        case GameScriptEvent.SurviveCombat: return Trigger.Last;
        case GameScriptEvent.Divination: return Trigger.Last;
        case GameScriptEvent.RemoveCardFromGraveyard: return Trigger.Last;
        case GameScriptEvent.ActivateAbility: return Trigger.Activate;
        case GameScriptEvent.Discard: return Trigger.Last;
        case GameScriptEvent.SelectionChanged: return Trigger.Last;
        case GameScriptEvent.BeginDrag: return Trigger.Last;
        case GameScriptEvent.EndDrag: return Trigger.Last;
        case GameScriptEvent.UniqueCards: return Trigger.Last;
        case GameScriptEvent.CompleteDailyMission: return Trigger.Last;
        case GameScriptEvent.BuyPack: return Trigger.Last;
        case GameScriptEvent.OpenPack: return Trigger.Last;
        case GameScriptEvent.EditDeck: return Trigger.Last;
        case GameScriptEvent.CompleteMission: return Trigger.Last;
        case GameScriptEvent.InitCard: return Trigger.Last;
        default: return Trigger.Last;
      }
    }

    /// <summary>
    /// Checks all 64 bit indices and ORs in the trigger for each set bit, so different events can
    /// land on the same trigger. For example, {Draw, ActivateAbility} yields Draw | Activate.
    /// </summary>
    public TriggerSet ToTrigger() {
      TriggerSet triggers = new TriggerSet();
      for (int i = 0; i < 64; ++i) {
        if (bits.IsSet(i))
          triggers |= ToTrigger((GameScriptEvent)i);
      }
      return triggers;
    }

    public override bool Equals(object obj) {
      return (obj is GameScriptEventSet) && Equals((GameScriptEventSet)obj);
    }

    /// <summary>
    /// Compares the same bitset as operator ==, so Equals and == always agree.
    /// </summary>
    public bool Equals(GameScriptEventSet other) {
      return bits.Equals(other.bits);
    }

    public override int GetHashCode() {
      return bits.GetHashCode();
    }

    /// <summary>
    /// The string branch ORs each named event into the existing bits rather than clearing them
    /// first. If it fails partway, the bits from earlier tokens stay set. The non-string branch
    /// replaces the bits with whatever BitSet64.TryParse produces.
    /// </summary>
    public bool Parse(Json.ReadContext context) {
      var str = JsonUtil.GetString(context);
      if (str != null) {
        var list = str.Split('|');
        foreach (var tok in list) {
          GameScriptEvent e;
          // Tokens are not trimmed here, so "Draw | Burn" yields the token "Draw " with its space,
          // whereas FromString trims each element.
          if (!EnumUtil.TryParse(tok, out e)) {
            context.error = string.Format("Unrecognized enum value: {0} at {1}", tok, JsonUtil.GetErrorLine(context));
            XDebug.LogWarning(context.error);
            return false;
          }
          else {
            bits.Set((int)e);
          }
        }
      }
      else {
        var tok = JsonUtil.GetToken(context);
        if (!BitSet64.TryParse(tok, out bits)) {
          context.error = string.Format("Invalid script event: {0} at {1}", tok, JsonUtil.GetErrorLine(context));
          XDebug.LogWarning(context.error);
          return false;
        }
      }

      return true;
    }

    /// <summary>
    /// The quoted name list is the form Parse's string branch reads back, and the bare bitset text
    /// is the form its BitSet64.TryParse branch reads back.
    /// </summary>
    public bool Write(Json.WriteContext context) {
      if ((context.options.flags & Json.OptionFlags.WriteEnumsAsStrings) != 0) {
        context.strb.Append('"');
        FormatString(context.strb);
        context.strb.Append('"');
      }
      else {
        context.strb.Append(bits.ToString());
      }

      return true;
    }

    public override string ToString() {
      var strb = new StringBuilder();
      FormatString(strb);
      return strb.ToString();
    }

    /// <summary>
    /// Joins event names with '|' in ascending bit order and writes nothing for an empty set. For
    /// example, the bits for Draw and Burn produce their two names with a '|' between them, in
    /// enum-value order.
    /// </summary>
    private void FormatString(StringBuilder strb) {
      bool first = true;
      for (int i = 0; i < 64; ++i) {
        if (bits.IsSet(i)) {
          if (first) {
            strb.Append(Enum.GetName(typeof(GameScriptEvent), i));
          }
          else {
            strb.AppendFormat("|{0}", Enum.GetName(typeof(GameScriptEvent), i));
          }
          first = false;
        }
      }
    }

    /// <summary>
    /// Unlike Parse, this trims each element, and it logs and skips unrecognized names instead of
    /// stopping. So "Draw| Bogus" yields {Draw} plus one warning.
    /// </summary>
    public static GameScriptEventSet FromString(string str) {
      var set = new GameScriptEventSet();
      var list = str.Split('|');
      foreach (var elem in list) {
        GameScriptEvent evt;
        if (EnumUtil.TryParse(elem.Trim(), out evt))
          set |= new GameScriptEventSet(evt);
        else
          XDebug.LogWarning("Failed to parse {0} as GameScriptEvent", elem);
      }

      return set;
    }
  }
}
