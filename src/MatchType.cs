namespace BrisaTec.Ccg {
/// <summary>
/// Count is the number of match types, for array sizing, and not a mode.
/// </summary>
public enum MatchType {
  None,              // initial before setting to something
  Demo,              // choose from a number of pre-configured decks, hold RB to fast-forward AI
  Practice,          // in-development deck, has a gui for configuring 'scenarios'
  Story,             // 1v1 vs ai, with a script
  Brawl,             // 2v2 vs ai or live player (can invite), with a script
  Gauntlet,          // deck winstreak
  Versus,            // player vs player (1v1, 2v2-hunt, 2v2-ally)
  Ranked,            // player v player and/or ai
  Arena,             // player v player and/or ai
  TwoHG,             // player v 2 other player[s]
  Puzzle,            // 1v1 vs ai with a pre-made board state
  Trials,            // 1v1 vs ai trials where progress occurs in a certain area with a number of encounters building up to a primary encounter
  Tourney,           // playX player v player, elimination rounds collapsing duelist count to 1
  PlayerOnly,        // debug matchtype to allow what u want
  Count,
}
}
