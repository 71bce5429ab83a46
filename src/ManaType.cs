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
  Count  = 7
}

}
