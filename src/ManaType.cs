namespace BrisaTec.Ccg {

/// <summary>
/// Count is the number of real colours, valid as an array size, and not a colour itself.
/// </summary>
public enum ManaType {
  Blue   = 0,
  Yellow = 1,
  Red    = 2,
  Green  = 3,
  Orange = 4,
  Purple = 5,
  Clear  = 6,
  Count  = 7,

  /// <summary>
  /// MaxFaction ends the colour factions (Blue to Purple; Clear is none). Last and NumValues are
  /// Count: sizes of arrays indexed by mana type.
  /// </summary>
  MaxFaction = Clear,
  Last       = Count,
  NumValues  = Count
}

}
