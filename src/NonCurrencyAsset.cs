namespace BrisaTec.Ccg {
// to identify what type of non-currency asset we are dealing with ...
public enum NonCurrencyAsset {
  /// <summary>
  /// Kinds of grant that are not currencies.
  /// </summary>
  Experience,
  Maat,
  RP,
  MMR,
  Portrait,
  PortraitFlair,
  Cardback,
  Emote,
  PlayerModifier,
  Card,
  Item
}
}
