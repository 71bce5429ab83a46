/*
 * Holds the whole serializable state of one card-game match (setup, random number generator, phase
 * stack, two teams, players and an IID-keyed entity lookup) and answers rules questions that
 * depend on the game mode: free-for-all or two-headed giant. Clone makes a deep copy for
 * simulation or limited-information views. Checksum and Print fold the state into one CRC32 value
 * so two games or a recorded history can be compared. Targeting walks each player's zones and each
 * team's lanes, filtered by target flags and by the relation between players. The import path
 * turns clipboard text into a two-player puzzle game: it places entities while IsPlacement is set,
 * applies one end-turn action for each player, then refills each player's library, graveyard, hand
 * and stats.
 */
using BrisaTec;
using BrisaTec.Util;
using static BrisaTec.Util.Json;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;

namespace BrisaTec.Ccg
{
  // Serialized game state.
  //
  [Serializable]
  public partial class SGame : IJsonSerializeReceiver
  {
    private static int fieldCount = Extensions.GetFieldCount(typeof(SGame)) - 2;

    /// <summary>
    /// Private but serialized through the SerializeToJson attribute; Checksum and Print never read
    /// it, and Clone shares the same reference instead of copying it.
    /// </summary>
    [OmitFromChecksum]
    [SerializeToJson]
    private GameSetup gameSetup;
    [OmitFromChecksum]
    public string LastAction;                               // String representation of last incoming network action.

    /// <summary>
    /// Tracks PhaseStates[0].GamePhase whenever the phase stack is non-empty; PushPhaseState and
    /// PopPhaseState keep the two in step.
    /// </summary>
    public GamePhaseT GamePhase;

    // game state
    public Rng rng;

    /// <summary>
    /// Holds dynamically created entities keyed by IID, in ascending IID order. Libraries,
    /// graveyards, modifier slots and lanes use the fixed static IIDs below and are resolved by
    /// GetEntity instead of being stored here.
    /// </summary>
    [OmitFromChecksum]
    private SortedList<IID, SEntity> entityLookup;

    /// <summary>
    /// Not serialized; each constructor allocates two slots, and OnAfterJsonDeserialize rebuilds
    /// both teams.
    /// </summary>
    [NonSerialized]
    public STeam[] teams;

    /// <summary>
    /// Incremented once per NextTurn call; GetNextTurn, the shared-lane fallback in getPlayerIdx
    /// and history validation all read it.
    /// </summary>
    public int turn = 0;
    public int curPlayerIdx = 0;                           // 0-3 index of the current player
    /// <summary>
    /// Holds the last IID handed out; GenerateIID advances it, and RestoreEntity raises it so later
    /// ids continue above restored ones.
    /// </summary>
    public BrisaTec.IID curIid;
    public int StartingTeam = 0;                            // team that went first

    /// <summary>
    /// Used as a queue of phases: index 0 is the active phase, and later entries wait their turn.
    /// Stays null until the first push.
    /// </summary>
    public List<PhaseState> PhaseStates;
    /// <summary>
    /// Not serialized, and Clone does not copy it, so a clone starts with an empty queue from this
    /// field initializer.
    /// </summary>
    [NonSerialized]
    private Queue<TriggerQueueNode> triggerQueue = new Queue<TriggerQueueNode>();
    /// <summary>
    /// Holds each IID at most once, because SchedulePendingOnAddRemoveAbilities checks for the id
    /// before adding it.
    /// </summary>
    [NonSerialized]
    private List<IID> pendingOnAddRemoveAbilities = new List<IID>();
    [SerializeToJson]
    private ScenarioScript scenarioScript;

    /// <summary>
    /// Packs the acting player into the low three bits and the mode switches into single bits (see
    /// GameFlag). Not serialized, so every mode resets after a JSON round trip.
    /// </summary>
    [NonSerialized]
    private GameFlag flags;
    public List<SPlayer> players = new List<SPlayer>();
    [NonSerialized]
    public GameAction CurrentGameAction;
    /// <summary>
    /// Copied by Clone; CurrentGameAction above is not.
    /// </summary>
    [NonSerialized]
    public int EffectInvocationId;

    //

    private const uint staticIID_libraryBegin = 1;
    /// <summary>
    /// Static IIDs occupy fixed ranges: libraries 1-4 and graveyards 5-8 (one per player), player
    /// modifier slots 9-28 (five per player), lanes 29-54 (thirteen per team), players from 55, and
    /// board sides from 59. Example: slot 3 of player 2 is 9 + 2*5 + 3 = 22.
    /// </summary>
    private const uint staticIID_librarySpace = 1;
    private const uint staticIID_graveyardBegin = 5;
    private const uint staticIID_graveyardSpace = 1;
    private const uint staticIID_playerModifierBegin = 9;
    private const uint staticIID_playerModifierSpace = 5;
    private const uint staticIID_lanesBegin = 29;
    private const uint staticIID_lanesSpace = 13;
    private const uint staticIID_playerBegin = 55;
    private const uint staticIID_playerSpace = 1;
    private const uint staticIID_boardBegin = 59;
    private const uint staticIID_boardLRBegin = 59;
    private const uint staticIID_boardLRSpace = 2;

    ////////////////////////////

    #region Queries
    public GameSetup GameSetup { get { return gameSetup; } }

    public GameMode GameMode { get { return gameSetup.gameMode; } }
    public MatchType MatchType { get { return gameSetup.MatchType; } }

    public DBID GameId { get { return gameSetup.id; } }
    public int Turn { get { return turn; } }

    public int CurrentPlayerIdx { get { return curPlayerIdx; } }
    /// <summary>
    /// Divides the players evenly into two teams. With two players, index 1 / 1 = team 1; with
    /// four, index 3 / 2 = team 1.
    /// </summary>
    public int CurrentTeam { get { return curPlayerIdx / (players.Count / 2); } }

    /// <summary>
    /// Two-headed giant uses 13 lanes: 0-5 belong to the top player, 6 is shared, and 7-12 belong
    /// to the bottom player. Free-for-all uses 7.
    /// </summary>
    public int LanesPerSide { get { return GameMode != GameMode.TwoHeadedGiant ? 7 : 7 + 6; } }

    /// <summary>
    /// Advances curIid before returning it, so the value returned is never the one that was stored
    /// before the call.
    /// </summary>
    public IID GenerateIID()
    {
      curIid.Increment();
      return curIid;
    }

    public uint AllPlayersRevealedFlags
    {
      get
      {
        return CalculateAllPlayersRevealedFlags(players.Count);
      }
    }

    /// <summary>
    /// Sets one bit per player: 2 players give 0b11 = 3, and 4 players give 0b1111 = 15.
    /// </summary>
    public static uint CalculateAllPlayersRevealedFlags(int playerCount)
    {
      return (1u << playerCount) - 1u;
    }

    public uint RevealedMask
    {
      get
      {
        // Computes the same mask as AllPlayersRevealedFlags.
        return (1u << players.Count) - 1u;
      }
    }

    public bool IsFourPlayer { get { return GameSetup.IsFourPlayer; } }
    public bool IsGameStarted { get { return GamePhase != GamePhaseT.None; } }

    public bool IsGameOver { get { return GamePhase == GamePhaseT.GameOver; } }

    public bool IsGameOn { get { return GamePhase != GamePhaseT.None && GamePhase != GamePhaseT.GameOver; } }

    public bool IsNormalPlayGamePhase
    {
      get
      {
        // Counts GameOver as normal play, so this still holds once the match has ended.
        return GamePhase == GamePhaseT.Play
            || GamePhase == GamePhaseT.GameOver;
      }
    }

    public bool IsValidPlayerIndex(int index) { return index >= 0 && index < players.Count; }

    public bool IsValidLaneIndex(int index) { return index >= 0 && index < LanesPerSide; }

    public SortedList<IID, SEntity> Entities { get { return entityLookup; } }
    public Queue<TriggerQueueNode> TriggerQueue { get { return triggerQueue; } }
    public List<IID> PendingOnAddRemoveAbilities { get { return pendingOnAddRemoveAbilities; } }

    public ScenarioScript ScenarioScript { get { return scenarioScript; } }

    /// <summary>
    /// Always the inverse of IsSimulation, because both read the same Simulation bit.
    /// </summary>
    public bool IsPresentation { get { return ((flags & GameFlag.Simulation) == 0); } }

    public bool IsSimulation
    {
      get
      {
        return ((flags & GameFlag.Simulation) != 0);
      }
      set
      {
        // Like every flag setter below, this changes only its own bit and leaves the acting-player
        // bits alone.
        if (value)
          flags |= GameFlag.Simulation;
        else
          flags &= ~GameFlag.Simulation;
      }
    }

    public bool IsPreview
    {
      get { return (flags & GameFlag.Preview) != 0; }

      set
      {
        if (value)
          flags |= GameFlag.Preview;
        else
          flags &= ~GameFlag.Preview;
      }
    }

    public bool IsNonOmniscient
    {
      get { return (flags & GameFlag.NonOmniscient) != 0; }

      set
      {
        if (value)
          flags |= GameFlag.NonOmniscient;
        else
          flags &= ~GameFlag.NonOmniscient;
      }
    }

    public bool IsAiThink
    {
      get { return (flags & GameFlag.AiThink) != 0; }

      set
      {
        if (value)
          flags |= GameFlag.AiThink;
        else
          flags &= ~GameFlag.AiThink;
      }
    }

    public bool Retry
    {
      get { return (flags & GameFlag.Retry) != 0; }

      set
      {
        if (value)
          flags |= GameFlag.Retry;
        else
          flags &= ~GameFlag.Retry;
      }
    }

    public bool IsValidateAction
    {
      get { return (flags & GameFlag.IsValidateAction) != 0; }

      set
      {
        if (value)
          flags |= GameFlag.IsValidateAction;
        else
          flags &= ~GameFlag.IsValidateAction;
      }
    }

    public bool IsPopulateOnReload
    {
      get { return (flags & GameFlag.PopulateOnReload) != 0; }

      set
      {
        if (value)
          flags |= GameFlag.PopulateOnReload;
        else
          flags &= ~GameFlag.PopulateOnReload;
      }
    }

    public bool IsPlacement
    {
      get
      {
        return (flags & GameFlag.Placement) != 0;
      }

      set
      {
        if (value)
          flags |= GameFlag.Placement;
        else
          flags &= ~GameFlag.Placement;
      }
    }

    public bool AreAllPlayersAlive()
    {
      // FindIndex returns -1 when no player is dead, so an empty player list also counts as all
      // alive.
      return players.FindIndex(x => !x.IsAlive) < 0;
    }

    public IEnumerable<SPlayer> Winners
    {
      get
      {
        // Lazily yields winners, so each enumeration reads the players' state at that moment.
        foreach (var sp in players)
        {
          if (sp.IsWinner)
            yield return sp;
        }
      }
    }

    public IEnumerable<SPlayer> Losers
    {
      get
      {
        foreach (var sp in players)
        {
          if (sp.IsLoser)
            yield return sp;
        }
      }
    }

    #endregion

    ////////////////////////////

    #region Creation

    private SGame()
    {
      // Leaves gameSetup, rng and curIid unset; only the lookup and the two empty team slots are
      // created.
      entityLookup = new SortedList<IID, SEntity>();

      teams = new STeam[2];
    }

    public SGame(GameSetup gameSetup, bool simulation = false)
    {
      this.gameSetup = gameSetup;

      curIid = Globals.InitialIid;

      // A zero seed means the clock seeds the generator, so the run can't be replayed; any other
      // seed gives the same random sequence every time.
      if (gameSetup.rngSeed == 0)
      {
        rng = new Rng(Rng.GetClockSeed());
      }
      else
      {
        rng = new Rng(0u);
        rng.SetSeed(gameSetup.rngSeed);
      }

      entityLookup = new SortedList<IID, SEntity>();

      teams = new STeam[2];

      this.flags = simulation ? GameFlag.Simulation : 0;
    }

    private SGame(bool simulation)  // only called from Clone(simulation)
    {
      // entityLookup is left null here; Clone assigns it right after construction.
      teams = new STeam[2];

      this.flags = simulation ? GameFlag.Simulation : 0;
    }

    public int ActingPlayer
    {
      get
      {
        // The acting player is stored plus one, so zero bits read back as -1 (no acting player).
        // Storing 2 keeps 3 and reads back 2. The mask limits this to -1..6; storing 7 keeps 8 & 7
        // = 0 and reads back -1.
        return (int)(flags & GameFlag.ActingPlayer) - 1;
      }

      set
      {
        flags &= ~GameFlag.ActingPlayer;
        flags |= (GameFlag)(((value + 1) & (int)GameFlag.ActingPlayer));
      }
    }

    public void SetScenarioScript(ScenarioScript scenarioScript)
    {
      this.scenarioScript = scenarioScript;
    }

    /// <summary>
    /// Logs both lookup sizes and the last action, then warns about every IID found in only one of
    /// the two lookups.
    /// </summary>
    private static void validateLookup(SGame original, SGame clone)
    {
      XDebug.Log("validateLookup: original:{0}  clone:{1}", original.entityLookup.Count, clone.entityLookup.Count);
      XDebug.Log("Last Action: {0}", original.LastAction);
      foreach (var kvp in original.entityLookup)
      {
        if (!clone.entityLookup.ContainsKey(kvp.Key))
          XDebug.LogWarning("Entity: {0} missing in clone.", kvp.Value.ISEntity.Desc);
      }
      foreach (var kvp in clone.entityLookup)
      {
        if (!original.entityLookup.ContainsKey(kvp.Key))
          XDebug.LogWarning("Entity: {0} missing in original.", kvp.Value.ISEntity.Desc);
      }
    }

    public SGame Clone(bool simulation = false, bool limitedInformation = false, int povPlayer = -1, bool cloneLookupEntities = false)  // shallow copy for the record,deep copy for all other
    {
      // The clone is a simulation if either the caller asks for one or this game already is one; a
      // simulation can't be cloned back into a presentation game.
      var Clone = new SGame(simulation || IsSimulation);

      Clone.gameSetup = gameSetup;

      Clone.GamePhase = GamePhase;
      // The clone gets its own Rng built from this one rather than sharing the object, so rolls in
      // the clone don't advance this game's generator.
      Clone.rng = new Rng(rng);

      // Starts empty with reserved capacity; the team and player clones and the optional
      // cloneEntityLookup pass work against this new lookup.
      Clone.entityLookup = new SortedList<IID, SEntity>(entityLookup.Count);

      for (int ii = 0; ii < teams.Length; ++ii)
        Clone.teams[ii] = teams[ii].Clone(Clone);

      Clone.players = new List<SPlayer>(players.Count);
      foreach (var player in players)
      {
        // A null player clone aborts the whole copy, and the partly built clone is dropped.
        var clonePlayer = player.Clone(Clone, limitedInformation, povPlayer);
        if (clonePlayer == null)
          return null;
        Clone.players.Add(clonePlayer);
      }

      Clone.turn = turn;
      Clone.curPlayerIdx = curPlayerIdx;
      Clone.StartingTeam = StartingTeam;
      Clone.curIid = curIid;
      Clone.EffectInvocationId = EffectInvocationId;
      // An empty PhaseStates list becomes null in the clone; null entries are reported and
      // skipped.
      if (PhaseStates != null && PhaseStates.Count > 0)
      {
        Clone.PhaseStates = new List<PhaseState>();
        foreach (var ps in PhaseStates)
        {
          if (XDebug.Verify(ps != null))
            Clone.PhaseStates.Add(ps.Clone(Clone));
        }
      }
      if (scenarioScript != null)
        Clone.scenarioScript = scenarioScript.Clone();

      // Copies every other flag, acting player included, onto the clone while its Simulation bit
      // stays as the constructor set it.
      Clone.flags |= flags & (GameFlag)(~GameFlag.Simulation);

      // An extra pass that copies lookup entities the clone does not yet hold; see
      // cloneEntityLookup.
      if (cloneLookupEntities)
        cloneEntityLookup(Clone);

      return Clone;
    }

    public SGame CloneForValidation()
    {
      // Builds a full-information simulation copy with no point of view and no extra lookup pass,
      // then gives it its own ScenarioScript copy.
      var clone = Clone(simulation: true, limitedInformation: false, povPlayer: -1, cloneLookupEntities: false);

      if (scenarioScript != null)
        clone.scenarioScript = scenarioScript.Clone();

      return clone;
    }

    /// <summary>
    /// Runs in two passes over this game's lookup. The first collects the IIDs of cards held by
    /// creatures, lane enchantments and player modifiers that the clone lacks. The second clones
    /// each remaining entity by its concrete type, skipping those collected cards, so a held card
    /// is not cloned separately from its holder.
    /// </summary>
    private void cloneEntityLookup(SGame clone)
    {
      var manifest = new HashSet<IID>();
      foreach (var kvp in entityLookup.Values)
      {
        if (!clone.entityLookup.TryGetValue(kvp.ISEntity.Iid, out _))
          buildSubEntities(manifest, kvp.ISEntity, 0);
      }

      foreach (var kvp in entityLookup.Values)
      {
        if (!clone.entityLookup.TryGetValue(kvp.ISEntity.Iid, out _)
          && !manifest.Contains(kvp.ISEntity.Iid))
        {
          if (kvp is SCard)
            (kvp as SCard).Clone(clone);
          else if (kvp is SCreature)
            (kvp as SCreature).Clone(clone);
          else if (kvp is SLaneEnchantment)
            (kvp as SLaneEnchantment).Clone(clone);
          else if (kvp is SPlayerModifier)
            (kvp as SPlayerModifier).Clone(clone);
          else
            XDebug.LogWarning(string.Format("Unhandled sentity: {0}", kvp));
        }
      }
    }

    void buildSubEntities(HashSet<IID> subentities, ISEntity sentity, int recursionCount)
    {
      // Caps recursion at 1000 levels of nested SubEntity links so a looping chain of modifiers
      // stops with a warning.
      if (recursionCount > 1000)
      {
        XDebug.LogWarning("Recursion max exceeded.");
        return;
      }
      // A bare card adds nothing; creatures, enchantments and modifiers add the IID of the card
      // they hold.
      if (sentity is SCard)
      {
      }
      else if (sentity is SCreature && (sentity as SCreature).HasCard)
      {
        var target = sentity as SCreature;
        subentities.Add(target.SCard.Iid);
      }
      else if (sentity is SLaneEnchantment && (sentity as SLaneEnchantment).HasCard)
      {
        var target = sentity as SLaneEnchantment;
        subentities.Add(target.SCard.Iid);
      }
      else if (sentity is SPlayerModifier && (sentity as SPlayerModifier).HasCard)
      {
        var target = sentity as SPlayerModifier;
        subentities.Add(target.SCard.Iid);
        // Only player modifiers recurse. For a modifier A holding B holding C, each held card IID
        // is added, level by level.
        if (target.SubEntity != null)
          buildSubEntities(subentities, target.SubEntity, recursionCount + 1);
      }
      else
        XDebug.LogWarning(string.Format("Unhandled sentity: {0}", sentity));
    }

    public void CloneGameSetup()
    {
      // Replaces the reference shared with clones by a private copy, so later changes to this
      // setup don't reach other games.
      gameSetup = gameSetup.Clone();
    }

    #endregion

    /// <summary>
    /// pot is the player index, or the team index for lanes. Example: team 1, lane 6 gives 29 +
    /// 1*13 + 6 = 48. Library, graveyard and player ids ignore index, and BoardLR ignores pot.
    /// </summary>
    public IID CreateStaticIID(StaticIIDType type, int pot, int index = 0)
    {
      switch (type)
      {
        case StaticIIDType.Lane:
          return new IID(staticIID_lanesBegin + (uint)pot * staticIID_lanesSpace + (uint)index);
        case StaticIIDType.PlayerModifier:
          return new IID(staticIID_playerModifierBegin + (uint)pot * staticIID_playerModifierSpace + (uint)index);
        case StaticIIDType.Library:
          return new IID(staticIID_libraryBegin + (uint)pot * staticIID_librarySpace);
        case StaticIIDType.Graveyard:
          return new IID(staticIID_graveyardBegin + (uint)pot * staticIID_graveyardSpace);
        case StaticIIDType.Player:
          return new IID(staticIID_playerBegin + (uint)pot * staticIID_playerSpace);
        case StaticIIDType.BoardLR:
          return new IID(staticIID_boardLRBegin + (uint)index);
        default:
          XDebug.LogError("Unknown static IID type");
          return IID.Invalid;
      }
    }

    public IID GetBoardLRIid(int playerIndex)
    {
      // The team's primary player gets board side 0 and the teammate side 1. In free-for-all every
      // player is primary, so this is always 59; in two-headed giant player 3 is not primary (2
      // is), so it gets 60.
      return CreateStaticIID(StaticIIDType.BoardLR, GetTeamIndex(playerIndex), GetPrimaryPlayerIndex(playerIndex) == playerIndex ? 0 : 1);
    }

    //

    #region Entity management

    public void AddEntityClone(IID iid, SEntity entity)
    {
      // Same check and insert as AddEntity. A failed check skips the insert; SortedList.Add throws
      // on a duplicate IID.
      if (XDebug.Verify(iid.IsValid && entity != null && entity.ISEntity != NullSEntity.Instance))
        entityLookup.Add(iid, entity);
    }

    public void AddEntity(IID iid, SEntity entity)
    {
      if (XDebug.Verify(iid.IsValid && entity != null && entity.ISEntity != NullSEntity.Instance))
        entityLookup.Add(iid, entity);
    }

    public void RestoreEntity(IID iid, SEntity entity)
    {
      AddEntity(iid, entity);

      // Raises the counter to the restored id so that ids generated later continue above it.
      if (iid.value > curIid.value)
        curIid = iid;
    }

    public void RemoveEntity(IID iid)
    {
      // Remove returns false when the IID is absent, and Verify reports that case.
      XDebug.Verify(entityLookup.Remove(iid), "Failed to remove entity: {0}", iid);
    }

    public ISEntity GetEntity(IID iid)
    {
      if (entityLookup.TryGetValue(iid, out SEntity entity))
        return entity.ISEntity;
      // Libraries, graveyards, artifact slots and lanes hold static ids and are not in the lookup.
      uint v = iid.value;
      // Library ids 1-4 map to player v - 1. The player index check drops ids for seats that don't
      // exist.
      if (v >= staticIID_libraryBegin && v < staticIID_graveyardBegin && IsValidPlayerIndex((int)(v - staticIID_libraryBegin)))
        return players[(int)(v - staticIID_libraryBegin)].library;
      if (v >= staticIID_graveyardBegin && v < staticIID_playerModifierBegin && IsValidPlayerIndex((int)(v - staticIID_graveyardBegin)))
        return players[(int)(v - staticIID_graveyardBegin)].graveyard;
      // Modifier ids split into a player and a slot: v = 22 gives player (22 - 9) / 5 = 2 and slot
      // 13 % 5 = 3.
      if (v >= staticIID_playerModifierBegin && v < staticIID_lanesBegin && IsValidPlayerIndex((int)((v - staticIID_playerModifierBegin) / staticIID_playerModifierSpace)))
        return players[(int)((v - staticIID_playerModifierBegin) / staticIID_playerModifierSpace)].GetPlayerModifierSlot((int)((v - staticIID_playerModifierBegin) % staticIID_playerModifierSpace));
      if (v >= staticIID_lanesBegin && v < staticIID_playerBegin && teams != null)
      {
        // Lane ids split into a team and a lane: v = 48 gives team (48 - 29) / 13 = 1 and lane 19
        // % 13 = 6.
        int team = (int)((v - staticIID_lanesBegin) / staticIID_lanesSpace), lane = (int)((v - staticIID_lanesBegin) % staticIID_lanesSpace);
        // Lanes are read through the team's primary player's badbad field; a missing team or
        // player yields default(SLanes), which the IsValid check below rejects.
        SLanes lanes = team < teams.Length && teams[team] != null && IsValidPlayerIndex(teams[team].PrimaryPlayerIndex) ? players[teams[team].PrimaryPlayerIndex].badbad : default(SLanes);
        if (lanes.IsValid && lane < lanes.Count)
          return lanes.GetLaneEntity(lane);
      }
      // Ids in the player and board ranges that are not in the lookup, and out-of-range static
      // ids, return null.
      return null;
    }

    public T GetEntity<T>(IID iid) where T : SEntity
    {
      // Returns null both when nothing is found and when the entity is not a T.
      return GetEntity(iid) as T;
    }

    #endregion

    public bool SinglularEnemy
    {
      get
      {
        // True only in free-for-all; every other mode returns false.
        switch (GameMode)
        {
          case GameMode.FreeForAll: return true;
          case GameMode.TwoHeadedGiant: return false;
          default: return false;
        }
      }
    }

    public static int GetOppositePlayerIndex(GameSetup gameSetup, int player)
    {
      // Without a setup, or with fewer than two players, this returns 1 without looking at the
      // mode.
      if (gameSetup == null || gameSetup.players == null || gameSetup.players.Count <= 1)
        return 1;

      int oppositePlayerIndex = -1;
      switch (gameSetup.gameMode)
      {
        case GameMode.FreeForAll:
          // Free-for-all takes the next seat, wrapping round: with 4 players, seat 3 faces seat 0.
          oppositePlayerIndex = (player + 1) % gameSetup.players.Count;
          break;
        case GameMode.TwoHeadedGiant:
          // Two-headed giant takes the same seat on the other team: 1 faces 3, and 2 faces 0. Any
          // other mode leaves -1.
          oppositePlayerIndex = (player + 2) % gameSetup.players.Count;
          break;
      }
      return oppositePlayerIndex;
    }

    public int GetOppositePlayerIndex(int player)
    {
      return GetOppositePlayerIndex(gameSetup, player);
    }

    public SPlayer GetOppositePlayer(int player)
    {
      var oppositePlayerIndex = GetOppositePlayerIndex(player);
      // A -1 index gives null instead of an indexing error.
      return oppositePlayerIndex < 0 ? null : GetPlayer(oppositePlayerIndex);
    }

    public static int GetAlliedPlayerIndex(GameSetup gameSetup, int player)
    {
      switch (gameSetup.gameMode)
      {
        case GameMode.TwoHeadedGiant:
          // Flips the low bit within the pair: 0 and 1 are allies, as are 2 and 3. Example: player
          // 2 gives 2 + (1 - 0) = 3.
          return player / 2 * 2 + (1 - player % 2);

        case GameMode.FreeForAll:
        default:
          XDebug.LogError("No allied player for this game mode.");
          return -1;
      }
    }

    public int GetAlliedPlayerIndex(int player)
    {
      return GetAlliedPlayerIndex(gameSetup, player);
    }

    public SPlayer GetAlliedPlayer(int player)
    {
      var alliedPlayerIndex = GetAlliedPlayerIndex(player);
      return alliedPlayerIndex < 0 ? null : GetPlayer(alliedPlayerIndex);
    }

    public Relation GetRelation(int player1, int player2)
    {
      // Negative indices, as produced by entities without a player, give Invalid.
      if (player1 < 0 || player2 < 0)
        return Relation.Invalid;

      switch (GameMode)
      {
        case GameMode.FreeForAll:
          if (player1 == player2)
            return Relation.Owner;
          return Relation.Opponent;

        case GameMode.TwoHeadedGiant:
          // In two-headed giant the team is index / 2. Across teams, the same seat parity (0 and
          // 2) is Opponent and a different parity (0 and 3) is OpponentAlly.
          if (player1 / 2 == player2 / 2)
          {
            if (player1 == player2)
              return Relation.Owner;
            return Relation.Ally;
          }
          if (player1 % 2 == player2 % 2)
            return Relation.Opponent;
          return Relation.OpponentAlly;

        default:
          // Modes not listed treat every pair as Owner.
          return Relation.Owner;
      }
    }

    internal int getPlayerIdx(ActionTarget.Type type, int team, int lane)
    {
      // Only lane-bound types map a team and lane to a player; any other type gives -1.
      if (!XDebug.Verify(type == ActionTarget.Type.Creature ||
        type == ActionTarget.Type.LaneEnchantment ||
        type == ActionTarget.Type.Lane))
        return -1;
      switch (GameMode)
      {
        case GameMode.FreeForAll:
        default:
          return team;

        case GameMode.TwoHeadedGiant:
          // Lanes below 6 belong to the top player and lanes above 6 to the bottom player,
          // matching the LanesPerSide layout.
          if (lane < 6)
            return team * 2; // Index of the top player on that team.
          if (lane > 6)
            return team * 2 + 1; // Index of the bottom player on that team.
          // Shared lane.
          int curIndex = ActingPlayer; // Use acting player to find the team's player index.
          if (curIndex >= 0)
            return (curIndex / 2 == team) ? curIndex : team * 2 + curIndex % 2;
          // Without an acting player the seat alternates every two turns: turn 5 gives 5 / 2 % 2 =
          // 0, so the top seat team * 2.
          return team * 2 + (turn / 2 % 2); // Use player dominance as fallback
      }
    }

    public Relation GetRelation(ISEntity entity1, ISEntity entity2)
    {
      // An ActionTargetType of 0 marks an entity with no target type, and such pairs have no
      // relation.
      if (entity1 == null || entity2 == null || entity1.ActionTargetType == 0 || entity2.ActionTargetType == 0)
        return Relation.Invalid;

      return GetRelation(entity1.GetPlayerIdx(this), entity2.GetPlayerIdx(this));
    }

    public Relation GetRelation(int player1, ISEntity entity2)
    {
      if (!XDebug.Verify(entity2 != null) || entity2.ActionTargetType == 0)
        return Relation.Invalid;

      return GetRelation(player1, entity2.GetPlayerIdx(this));
    }

    public STeam GetTeam(int team)
    {
      return teams[team];
    }

    public STeam GetOpposingTeamFromPlayerIndex(int playerIdx)
    {
      // Goes through the opposite player's TeamIndex, so the result follows GetOppositePlayer's
      // mode rules.
      int opponentIdx = GetOppositePlayer(playerIdx).TeamIndex;
      return GetTeam(opponentIdx);
    }

    public void AddPlayer(SPlayer pl)
    {
      players.Add(pl);
    }

    public SPlayer GetPlayer(int idx)
    {
      // Bad indices are reported through Verify and return null instead of throwing.
      if (!XDebug.Verify(players != null))
        return null;
      if (!XDebug.Verify(idx >= 0 && idx < players.Count, "Invalid player index:{0}", idx))
        return null;

      return players[idx];
    }

    public int GetPlayer(DBID accountId)
    {
      var result = -1;
      if (XDebug.Verify(players != null))
      {
        // Searches gameSetup.players, not the players list, so the result is the seat in setup
        // order, or -1 when no setup entry matches.
        result = gameSetup.players.FindIndex(ii => ii.id == accountId);
        XDebug.Verify(result >= 0);
      }
      return result;
    }


    public int GetTeamIndex(int playerIndex)
    {
      switch (GameMode)
      {
        case GameMode.FreeForAll:
        default:
          return playerIndex;
        case GameMode.TwoHeadedGiant:
          // Two-headed giant pairs seats: 0 and 1 form team 0, and 2 and 3 form team 1.
          // Free-for-all and other modes use the player index as the team.
          return playerIndex / 2;
      }
    }

    /// <summary>
    /// Is the lane index being requested the shared lane of the game mode?
    /// </summary>
    public bool IsSharedLane(int laneIndex)
    {
      switch (GameMode)
      {
        case GameMode.TwoHeadedGiant:
          return laneIndex == 6;
        default:
          return false;
      }
    }

    /// <summary>
    /// This function is contingent to the game mode in that 2HG allows players to control lanes other than their own lanes.
    /// </summary>
    public bool CanControl(int player, int lanePlayer, int laneTeam, int laneIndex)
    {
      // A player always controls their own lane; another player's lane can be controlled only when
      // it is the shared lane of their own team, which free-for-all never has.
      if (player == lanePlayer)
        return true;

      // we only need to look on the shared lane
      if (!IsSharedLane(laneIndex))
        return false;
      return GetTeamIndex(player) == laneTeam;
    }

    /// <summary>
    /// This function is contingent to the game mode in that 2HG allows players to control lanes other than their own lanes.
    /// </summary>
    /// <param name="player">CIndex</param>
    /// <param name="team">TIndex</param>
    public bool CanControlLane(int player, int team, int lane)
    {
      switch (GameMode)
      {
        case GameMode.TwoHeadedGiant:
          // A player outside the lane's team can never control it in two-headed giant.
          if (player / 2 != team)
            return false;

          // Lanes 0-5 belong only to the team's top seat (team * 2).
          if (lane < 6)
            return player == team * 2;

          // Lane 6 is open to both teammates, and lanes 7-12 only to the bottom seat. Example:
          // player 3 on lane 6 gives true, and player 2 on lane 8 gives false.
          return (lane <= 6 || player == team * 2 + 1);

        default:
          return team == player;
      }
    }

    /// <summary>
    /// For two-headed giant, persistent owner abilities on positions left and right cannot affect the other side.  On the shared lane it can.
    /// </summary>
    public bool CanApplyPersistentOwnerAbility(int sourceLane, int targetLane)
    {
      switch (GameMode)
      {
        case GameMode.TwoHeadedGiant:
          // An ability on the shared lane, or one aimed at it, crosses halves freely.
          if (sourceLane == 6 || targetLane == 6)
            return true;
          // Otherwise both lanes must sit in the same half: lanes 2 and 9 give true == false, so
          // false.
          return sourceLane < 6 == targetLane < 6;

        default:
          return true;
      }
    }

    public int GetPrimaryPlayerIndex(int playerIndex)
    {
      switch (GameMode)
      {
        case GameMode.FreeForAll:
          return playerIndex;

        case GameMode.TwoHeadedGiant:
          // The primary player is the even seat of the pair; unknown modes log an error and return
          // -1.
          return playerIndex / 2 * 2;

        default:
          XDebug.LogError("Invalid game mode");
          return -1;
      }
    }

    private SPlayer getPrimaryPlayer(int playerIndex)
    {
      switch (GameMode)
      {
        case GameMode.FreeForAll:
          return GetPlayer(playerIndex);

        case GameMode.TwoHeadedGiant:
          // Same mapping as GetPrimaryPlayerIndex, returning the player object through the
          // bounds-checked GetPlayer.
          return GetPlayer(playerIndex / 2 * 2);

        default:
          XDebug.LogError("Invalid game mode");
          return null;
      }
    }

    public bool IsPlayerAlive(int playerIndex)
    {
      // Indexes the list directly without a bounds check; the callers in this class validate the
      // index first.
      return players[playerIndex].IsAlive;
    }

    public bool IsTeamsTurn(int idx)
    {
      switch (GameMode)
      {
        case GameMode.FreeForAll:
          return curPlayerIdx == idx;

        case GameMode.TwoHeadedGiant:
          // In two-headed giant curPlayerIdx stays on even seats, because initiative moves odd
          // winners to the even seat and NextTurn steps by 2. So a team's turn means its even seat
          // is current.
          return curPlayerIdx == idx * 2;

        default:
          return XDebug.Verify(false);
      }
    }

    public bool IsPlayersTurn(int idx)
    {
      switch (GameMode)
      {
        case GameMode.FreeForAll:
          return curPlayerIdx == idx;

        case GameMode.TwoHeadedGiant:
          // Both teammates share the turn: players 2 and 3 both match when curPlayerIdx is 2.
          return curPlayerIdx == idx / 2 * 2;

        default:
          // Any other mode returns whatever XDebug.Verify(false) returns.
          return XDebug.Verify(false);
      }
    }

    public int GetNextTurn(int playerIndex)
    {
      // Modes other than the two known ones return the current turn unchanged.
      if (GameMode != GameMode.FreeForAll && GameMode != GameMode.TwoHeadedGiant)
        return Turn;

      // Another side's turn means this player acts on the next turn; during their own turn, the
      // one after that. Example: turn 10 and it's their turn gives 12.
      if (!IsPlayersTurn(playerIndex))
        return Turn + 1;
      return Turn + 2;
    }

    private void rollInitiativeFFA()
    {
      curPlayerIdx = 0;
      // Each seat rolls 1-20 plus its initiative bonus, in seat order, so a seeded Rng always
      // picks the same winner. A later seat must roll strictly higher, so ties go to the lower
      // seat: 12 against 12 keeps seat 0.
      var maxInitiativeRoll = rng.GenerateInt(1, 20) + players[0].InitiativeBonus;
      for (int p = 1; p < players.Count; p++)
      {
        var curPlayerInitiative = players[p];
        int curInitiativeRoll = rng.GenerateInt(1, 20) + curPlayerInitiative.InitiativeBonus;
        if (curInitiativeRoll > maxInitiativeRoll)
        {
          curPlayerIdx = p;
          maxInitiativeRoll = curInitiativeRoll;
        }
      }
      StartingTeam = GetTeamIndex(curPlayerIdx);
    }

    private void rollInitiative2HG()
    {
      // All four seats roll as in free-for-all; an odd-seat winner is then moved to its team's
      // even seat, which keeps the even-seat rule that IsTeamsTurn relies on.
      rollInitiativeFFA();

      if (curPlayerIdx == 1)
      {
        curPlayerIdx = 0;
      }
      else if (curPlayerIdx == 3)
      {
        curPlayerIdx = 2;
      }

      StartingTeam = GetTeamIndex(curPlayerIdx);
    }

    public void RollInitiative()
    {
      // Unknown modes roll nothing and keep the current player.
      switch (GameMode)
      {
        case GameMode.FreeForAll:
          rollInitiativeFFA();
          return;

        case GameMode.TwoHeadedGiant:
          rollInitiative2HG();
          return;
      }
    }

    public void NextTurn()
    {
      ++turn;

      switch (GameMode)
      {
        case GameMode.FreeForAll:
        default:
          // The modulo below wraps the seat: in two-headed giant with four players, 2 + 2 = 4
          // becomes 0.
          curPlayerIdx += 1;
          break;

        case GameMode.TwoHeadedGiant:
          curPlayerIdx += 2;
          break;
      }

      curPlayerIdx %= players.Count;
    }

    #region Find Targets

    public IEnumerable<ISEntity> GetTargets(SPlayer splayer, ISEntity sactor, SCardAbility ability, int abilityIndex, IDictionary<string, object> valueStore = null)
    {
      // Because this is an iterator, ActingPlayer is set only when enumeration starts, not at the
      // call. The change stays afterwards and affects shared-lane owner lookups.
      ActingPlayer = splayer.Index;
      // Only abilities that fire on Activate or TriggeredActivation yield targets; anything else
      // gives an empty sequence.
      if (!ability.IsTriggered(new TriggerSet(Trigger.Activate, Trigger.TriggeredActivation)))
        yield break;

      if (ability.Data.targetFlags == TargetFlagPreset.None)
      {
        // An ability with no target flags still yields one NullSEntity, so callers get one
        // activation without a target.
        yield return NullSEntity.Instance;
      }
      else if (ability.Data.targetFlags.TargetsEffectController)
      {
        yield return splayer;
      }
      else if (ability.Data.targetFlags.TargetsOpposingPlayer)
      {
        yield return GetPlayer(GetOppositePlayerIndex(splayer.Index));
      }
      else if (ability.Data.targetFlags.TargetsActivator)
      {
        // The activator is yielded only when the flags accept its target type; otherwise the
        // sequence is empty.
        if (ability.Data.targetFlags.IsValidActivatorTarget(sactor.ActionTargetType))
          yield return sactor;
      }
      else
      {
        TriggerSet triggers = ability.Data.triggerFlags;

        {
          var targetFlags = ability.Data.targetFlags;

          foreach (var active in players)
          {
            // Skips whole players whose relation to the acting player the flags exclude, before
            // checking their zones.
            var relation = GetRelation(splayer.Index, active.Index);

            if (!targetFlags.CanTargetRelation(relation))
              continue;

            foreach (var sentity in GetTargets(active, targetFlags, sentity => ability.IsTriggeredOnTarget(new SActivationContext(this, sactor, triggers, sentity, relation, valueStore))))
            {
              yield return sentity;
            }
          }
        }

        // Lane-bound entities are checked on both teams only when the flags include creatures,
        // lane enchantments or lanes.
        if (ability.Data.targetFlags.HasAnyFlags(TargetFlag.Creature, TargetFlag.LaneEnchantment, TargetFlag.Lane))
        {
          foreach (var curTeam in teams)
          {
            var targetFlags = ability.Data.targetFlags;

            // Passes the actor's and target's lanes into the context for the per-target check, and
            // the lane helper filters by relation again.
            foreach (var sentity in GetTargets(this, splayer.Index, curTeam, targetFlags, (sentity, relation) => ability.IsTriggeredOnTarget(new SActivationContext(this, sactor, triggers, sentity, new ACTargets(sentity), relation, sactor.Lane, sentity.Lane, sactor.Lane, sentity.Lane, valueStore))))
            {
              yield return sentity;
            }
          }
        }
      }
    }

    public IEnumerable<ISEntity> GetTargets(SCard scard, Trigger trigger)
    {
      // Builds one union of target flags over every matching ability, plus one union per relation.
      // Example: if ability A targets the owner's hand and B an opponent's creatures, owner flags
      // hold A, opponent flags hold B, and the aggregate holds both.
      var aggregateTargetFlags = (TargetFlagSet)TargetFlagPreset.None;
      var ownerTargetFlags = (TargetFlagSet)TargetFlagPreset.None;
      var allyTargetFlags = (TargetFlagSet)TargetFlagPreset.None;
      var opponentTargetFlags = (TargetFlagSet)TargetFlagPreset.None;
      var opponentAllyTargetFlags = (TargetFlagSet)TargetFlagPreset.None;

      foreach (var ability in scard.GetAbilities())
      {
        // Dead abilities and abilities without this trigger don't add to the unions.
        if (!ability.IsAlive)
          continue;
        if (!ability.Data.triggerFlags.HasTrigger(trigger))
          continue;
        aggregateTargetFlags |= ability.Data.targetFlags;

        if (ability.Data.targetFlags.CanTargetRelation(Relation.Owner))
          ownerTargetFlags |= ability.Data.targetFlags;

        if (ability.Data.targetFlags.CanTargetRelation(Relation.Ally))
          allyTargetFlags |= ability.Data.targetFlags;

        if (ability.Data.targetFlags.CanTargetRelation(Relation.Opponent))
          opponentTargetFlags |= ability.Data.targetFlags;

        if (ability.Data.targetFlags.CanTargetRelation(Relation.OpponentAlly))
          opponentAllyTargetFlags |= ability.Data.targetFlags;
      }

      // Without any target flags, one NullSEntity is yielded so the trigger still has a single
      // target.
      if (aggregateTargetFlags == TargetFlagPreset.None)
      {
        yield return NullSEntity.Instance;
        yield break;
      }

      var ownerPlayer = players[scard.owner];

      // Player and effect controller gameobject pair.
      if (aggregateTargetFlags.TargetsEffectController
          && aggregateTargetFlags == new TargetFlagSet(
              TargetFlag.EffectController,
              TargetFlag.Owner,
              TargetFlag.Player))
      {
        yield return ownerPlayer;
        yield break;
      }

      // Player and opposite player gameobject pair.
      if (aggregateTargetFlags.TargetsOpposingPlayer
          && aggregateTargetFlags == new TargetFlagSet(
              TargetFlag.OpposingPlayer,
              TargetFlag.Opponent,
              TargetFlag.Player))
      {
        yield return players[GetOppositePlayerIndex(scard.owner)];
        yield break;
      }

      foreach (var sp in players)
      {
        TargetFlagSet targetFlags;
        // Each player's zones are searched with the flags of the abilities that may target that
        // player's relation to the card owner.
        switch (GetRelation(sp.Index, ownerPlayer.Index))
        {
          case Relation.Owner:
            targetFlags = ownerTargetFlags;
            break;
          case Relation.Ally:
            targetFlags = allyTargetFlags;
            break;
          case Relation.Opponent:
            targetFlags = opponentTargetFlags;
            break;
          case Relation.OpponentAlly:
            targetFlags = opponentAllyTargetFlags;
            break;
          default:
            targetFlags = TargetFlagPreset.None;
            break;
        }

        if (targetFlags == TargetFlagPreset.None)
          continue;

        foreach (var target in GetTargets(sp, targetFlags, sentity => scard.CanTarget(this, sentity)))
        {
          yield return target;
        }
      }

      {
        // Lanes are searched with the aggregate flags; the lane helper filters each entity by its
        // own relation.
        var targetFlags = aggregateTargetFlags;
        foreach (var curTeam in teams)
        {
          foreach (var target in GetTargets(this, scard.owner, curTeam, targetFlags, (sentity, relation) => scard.CanTarget(this, sentity)))
          {
            yield return target;
          }
        }
      }
    }

    private static IEnumerable<ISEntity> GetTargets(SPlayer splayer, TargetFlagSet targetFlags, Func<ISEntity, bool> canTarget)
    {
      // Yields graveyard cards, then library cards, then hand cards. In-play entities follow only
      // when in-play flags are present.
      bool canTargetCardInGraveyard = targetFlags.HasAnyFlags(TargetFlagPreset.CardsInGraveyard);
      if (canTargetCardInGraveyard)
      {
        foreach (var target in splayer.Graveyard.Cards)
        {
          if (!canTarget(target))
            continue;
          yield return target;
        }
      }

      bool canTargetCardInLibrary = targetFlags.HasAnyFlags(TargetFlagPreset.CardsInLibrary);
      if (canTargetCardInLibrary)
      {
        foreach (var target in splayer.library.LibCardEntities)
        {
          // Stops the whole library scan at the first entry with null or Invalid card data, so
          // later entries are never checked.
          if (target.CardData == null || target.CardData == CardData.Invalid)
            break;
          if (!canTarget(target))
            continue;
          yield return target;
        }
      }

      if (targetFlags.HasAnyFlags(TargetFlagPreset.CardsInHand))
      {
        for (int ii = 0; ii < splayer.hand.Count; ii++)
        {
          if (!canTarget(splayer.hand[ii]))
            continue;

          yield return splayer.hand[ii];
        }
      }

      if (!targetFlags.HasAnyFlags(TargetFlagPreset.EntitiesInPlay))
        yield break;

      if (targetFlags.CanTargetType(TargetZone.InPlay, ActionTarget.Type.Player))
      {
        if (canTarget(splayer))
          yield return splayer;
      }

      if (targetFlags.CanTargetType(TargetZone.InPlay, ActionTarget.Type.PlayerModifier))
      {
        // The PlayerModifiers array holds both modifiers and brands; each block takes only the
        // target type it was asked for.
        var destS = splayer.PlayerModifiers;
        for (int tIdx = 0; tIdx < destS.Length; ++tIdx)
        {
          var destM = destS[tIdx];
          if (destM != null && destM.ActionTargetType == ActionTarget.Type.PlayerModifier)
          {
            if (!canTarget(destM))
              continue;
            yield return destM;
          }
        }
      }

      if (targetFlags.CanTargetType(TargetZone.InPlay, ActionTarget.Type.Brand))
      {
        var destS = splayer.PlayerModifiers;
        for (int tIdx = 0; tIdx < destS.Length; ++tIdx)
        {
          var destM = destS[tIdx];
          if (destM != null && destM.ActionTargetType == ActionTarget.Type.Brand)
          {
            if (!canTarget(destM))
              continue;
            yield return destM;
          }
        }
      }

      if (targetFlags.CanTargetType(TargetZone.InPlay, ActionTarget.Type.PlayerModifierSlot))
      {
        var destS = splayer.PlayerModifierSlots;
        for (int tIdx = 0; tIdx < destS.Length; ++tIdx)
        {
          var destM = destS[tIdx];
          if (!canTarget(destM))
            continue;
          yield return destM;
        }
      }

      if (targetFlags.CanTargetType(TargetZone.InPlay, ActionTarget.Type.Path))
        if (splayer.Path != null && canTarget(splayer.Path))
          yield return splayer.Path;

      if (targetFlags.CanTargetType(TargetZone.InPlay, ActionTarget.Type.Power))
        if (splayer.Power != null && canTarget(splayer.Power))
          yield return splayer.Power;

      // The graveyard and library themselves are offered only when their cards are not already
      // targetable.
      if (!canTargetCardInGraveyard && targetFlags.CanTargetType(TargetZone.InPlay, ActionTarget.Type.Graveyard))
        if (canTarget(splayer.Graveyard))
          yield return splayer.Graveyard;

      if (!canTargetCardInLibrary && targetFlags.CanTargetType(TargetZone.InPlay, ActionTarget.Type.Library))
        if (canTarget(splayer.Library))
          yield return splayer.Library;
    }

    private static IEnumerable<ISEntity> GetTargets(SGame sgame, int actingPlayer, STeam team, TargetFlagSet targetFlags, Func<ISEntity, Relation, bool> canTarget)
    {
      if (targetFlags.CanTargetType(TargetZone.InPlay, ActionTarget.Type.Creature))
        for (int ll = 0, lll = ll; ll < team.lanes.Count; ll = lll)
        {
          var svalue = team.lanes[ll].creature;
          if (svalue != null)
          {
            // Relation is taken from the acting player to the lane entity's player, so in
            // two-headed giant each creature is classed separately.
            var relation = sgame.GetRelation(actingPlayer, svalue);
            if (targetFlags.CanTargetRelation(relation))
              if (canTarget(svalue, relation))
                yield return svalue;
          }
          lll = ll + 1;
        }

      if (targetFlags.CanTargetType(TargetZone.InPlay, ActionTarget.Type.LaneEnchantment))
        for (int ll = 0, lll = ll; ll < team.lanes.Count; ll = lll)
        {
          if (team.lanes[ll].enchantment != null)
          {
            var relation = sgame.GetRelation(actingPlayer, team.lanes[ll].enchantment);
            if (targetFlags.CanTargetRelation(relation))
              if (canTarget(team.lanes[ll].enchantment, relation))
                yield return team.lanes[ll].enchantment;
          }
          lll = ll + 1;
        }

      if (targetFlags.CanTargetType(TargetZone.InPlay, ActionTarget.Type.Lane))
        for (int ll = 0, lll = ll; ll < team.lanes.Count; ll = lll)
        {
          // Every lane is considered, whether or not it holds a creature or enchantment.
          SLaneEntity slane = team.GetLaneEntity(ll);
          ISEntity svalue = slane;
          var relation = sgame.GetRelation(actingPlayer, svalue);
          if (targetFlags.CanTargetRelation(relation))
            if (canTarget(svalue, relation))
              yield return slane;
          lll = ll + 1;
        }
    }

    #endregion

    public static ActionTarget GetAttackTarget(SPlayer defendingPlayer, int lane)
    {
      // A valid creature in that lane on the defender's team is the target; otherwise the
      // defending player is attacked through that lane.
      SCreature sCreature = defendingPlayer.Team.GetCreatureFromLane(lane);
      if (SCreature.IsValid(sCreature))
      {
        return ActionTarget.BuildCreature(sCreature);
      }

      return ActionTarget.BuildPlayer(defendingPlayer, lane);
    }

    public bool Verify(SGame other, string thisGameLabel, string otherGameLabel)
    {
      // Both sides use seed 0; on a mismatch both states are logged with their labels so the
      // differing entries can be compared.
      if (Checksum(0) == other.Checksum(0))
        return true;

      DebugLog(thisGameLabel);
      other.DebugLog(otherGameLabel);

      return false;
    }

    #region TriggerQueue

    public bool IsTriggerQueueEmpty
    {
      get
      {
        return TriggerQueue.Count == 0;
      }
    }

    public void Schedule(TriggerQueueNode.Type type, SActivationContext context)
    {
      var node = new TriggerQueueNode(type, context);
      TriggerQueue.Enqueue(node);
    }

    /// <summary>
    /// Returns null on success or an error string. Immediate abilities run now and may then be
    /// removed or disabled depending on the PostActivation result; any other ability waits on the
    /// trigger queue.
    /// </summary>
    public string ExecuteOrScheduleTriggeredActivation(SActivationContext context, SCardAbility ability)
    {
      if (ability.IsExecuteImmediate)
      {
        var postActivation = SCardAbility.PostActivation.None;
        string errorString = ability.Activate(context, out postActivation);
        if (errorString != null)
          return errorString;

        if (postActivation != SCardAbility.PostActivation.None)
        {
          // Disable is passed as true only for PostActivation.Disable; any other non-None result
          // removes the ability.
          errorString = GameSimulator.RemoveAbility(ref context, ability.Data, ability.Source, postActivation == SCardAbility.PostActivation.Disable);
          if (errorString != null)
            return errorString;
        }
      }
      else
      {
        var triggerNodeAbility = new TriggerQueueNodeActivateAbility(context, ability);
        TriggerQueue.Enqueue(triggerNodeAbility);
      }
      return null;
    }

    public void ScheduleUpdateAbilityId(TriggerQueueNode.Type type, ISEntity source, HashSet<GUID> abilityGuids)
    {
      var context = new SActivationContext(this, source, null);
      var triggerNodeUpdate = new TriggerQueueNodeUpdateAbilities(type, context, source.Iid, abilityGuids);
      TriggerQueue.Enqueue(triggerNodeUpdate);
    }

    public void ScheduleDamageArtifacts(ISEntity sactor, ISEntity starget, int damage)
    {
      var context = new SActivationContext(this, sactor, TriggerSet.None, starget, null);
      var triggerNodeDamageArtifacts = new TriggerQueueNodeDamageArtifacts(context, damage);
      TriggerQueue.Enqueue(triggerNodeDamageArtifacts);
    }

    public void SchedulePendingOnAddRemoveAbilities(IID iid)
    {
      // The linear IndexOf keeps each IID in the list only once.
      if (PendingOnAddRemoveAbilities.IndexOf(iid) >= 0)
        return;

      PendingOnAddRemoveAbilities.Add(iid);
    }

    public bool TryRemovePendingOnAddRemoveAbilities(IID iid)
    {
      int index = PendingOnAddRemoveAbilities.IndexOf(iid);
      if (index >= 0)
      {
        PendingOnAddRemoveAbilities.RemoveAt(index);
        return true;
      }

      return false;
    }

    public List<IID> ExchangePendingOnAddRemoveAbilities()
    {
      // Hands the current list to the caller and starts an empty one, so ids scheduled while the
      // caller works on the old list go into the new one.
      List<IID> localPendingAbilities = pendingOnAddRemoveAbilities;
      pendingOnAddRemoveAbilities = new List<IID>();
      return localPendingAbilities;
    }
    #endregion

    #region Checksum
    public uint Checksum(uint cur = 0, ChecksumFlags checksumFlags = 0)
    {
      // Folds the values into CRC32 in a fixed order: phase, teams, players, turn, current player,
      // curIid unless IgnoreIid is set, phase states, scenario script. RNG, StartingTeam, setup,
      // flags and LastAction are not included, and changing the order changes every checksum.
      var next = cur;
      next = CRC32.Add((uint)GamePhase, next);
      for (int ii = 0; ii < teams.Length; ++ii)
        next = teams[ii].Checksum(next, checksumFlags);
      for (int ii = 0; ii < players.Count; ++ii)
        next = players[ii].Checksum(next, checksumFlags);

      next = CRC32.Add((uint)turn, next);
      next = CRC32.Add((uint)curPlayerIdx, next);
      if ((checksumFlags & ChecksumFlags.IgnoreIid) == 0)
        next = CRC32.Add((uint)curIid, next);

      if (PhaseStates != null)
      {
        foreach (var phaseState in PhaseStates)
        {
          if (XDebug.Verify(phaseState != null))
            next = phaseState.Checksum(next, checksumFlags);
        }
      }

      if (scenarioScript != null)
        next = scenarioScript.Checksum(next, checksumFlags);

      return next;
    }

    public void DebugLog(string label, ChecksumFlags checksumFlags = 0)
    {
      var strb = new StringBuilder();
      strb.AppendFormat("==============================================================\n{0}:\n", label);
      Print(strb, 0u, checksumFlags);
      XDebug.Log(strb.ToString());
    }

    public uint Print(StringBuilder strb, uint cur = 0, ChecksumFlags checksumFlags = 0)
    {
      var next = cur;
      // Each assignment inside the format arguments advances the running CRC, so the hex beside
      // each value is the checksum so far.
      strb.AppendFormat("GamePhase: {0} [{1:x}]\n", GamePhase, next = CRC32.Add((uint)GamePhase, next));
      for (int ii = 0; ii < teams.Length; ++ii)
      {
        strb.AppendFormat("Team: {0}\n", ii);
        next = teams[ii].Print(strb, next, checksumFlags);
        strb.Append("\n");
      }
      for (int ii = 0; ii < players.Count; ++ii)
      {
        strb.AppendFormat("Player: {0}\n", ii);
        next = players[ii].Print(strb, next, checksumFlags);
        strb.Append("\n");
      }

      strb.AppendFormat("turn: {0} [{1:x}]\n", turn, next = CRC32.Add((uint)turn, next));
      strb.AppendFormat("curPlayerIdx: {0} [{1:x}]\n", curPlayerIdx, next = CRC32.Add((uint)curPlayerIdx, next));
      if ((checksumFlags & ChecksumFlags.IgnoreIid) == 0)
        strb.AppendFormat("CurIid: {0} [{1:x}]\n", curIid, next = CRC32.Add((uint)curIid, next));

      strb.AppendFormat("PhaseStates:");
      if (PhaseStates == null || PhaseStates.Count == 0)
      {
        strb.AppendFormat(" null\n");
      }
      else
      {
        foreach (var phaseState in PhaseStates)
        {
          if (XDebug.Verify(phaseState != null))
          {
            strb.Append("  ");
            next = phaseState.Print(strb, next, checksumFlags);
          }
        }
      }

      strb.AppendFormat("Game Flags: {0}", flags);

      // The final Verify checks that the printed fold matches Checksum for the same seed and
      // flags.
      XDebug.Verify(next == Checksum(cur, checksumFlags), "Checksum mismatch in Print");
      return next;
    }
    #endregion

    public bool SaveState(GameHistory history)
    {
      // Returns false when the recorder is not live or the setup has no SaveFunc; otherwise it
      // returns SaveFunc's result.
      if (!GameRecorder.IsLive)
        return false;

      return GameSetup.SaveFunc != null && GameSetup.SaveFunc.Invoke(this, history);
    }

    public bool IsDecisionPending
    {
      get
      {
        // These phases wait on a player's choice; the import rejects a game left in any of them.
        switch (GamePhase)
        {
          case GamePhaseT.Divination:
          case GamePhaseT.DivinationAndDraw:
          case GamePhaseT.DrawCardAndShuffle:
          case GamePhaseT.ActivateTargetedAbility:
          case GamePhaseT.Pillage:
          case GamePhaseT.PlayCardOutOfTurn:
            return true;
        }

        return false;
      }
    }

    public void PushPhaseState(PhaseState state)
    {
      if (!XDebug.Verify(state != null))
        return;

      // Creates the list on first use.
      XList.GetAndCreateIfNull(ref PhaseStates);
      if (PhaseStates.Count == 0)
      {
        PhaseStates.Add(state);

        // When the first state is pushed outside Play, a PhaseState recording the current phase
        // goes behind it, so popping the new state returns to that phase.
        if (GamePhase != GamePhaseT.Play)
          PhaseStates.Add(new PhaseState(GenerateIID(), GamePhase, true));

        GamePhase = state.GamePhase;
      }
      else
      {
        // On a non-empty stack the new state waits: it goes before the last entry unless that
        // entry is a BasePhaseState, in which case it is appended. Example: [A, X] with X not a
        // base state becomes [A, B, X].
        if (!(PhaseStates[PhaseStates.Count - 1] is BasePhaseState))
          PhaseStates.Insert(PhaseStates.Count - 1, state);
        else
          PhaseStates.Add(state);

        // Reasserts the front's phase, so a push onto a non-empty stack never changes the active
        // phase.
        GamePhase = PhaseStates[0].GamePhase;
      }
    }

    public void PushEndTurnPhaseState()
    {
      XList.GetAndCreateIfNull(ref PhaseStates);
      // Appends an EndTurn state unless the last entry already is an EndTurn BasePhaseState, so
      // repeated calls add only one.
      if (PhaseStates.Count == 0
        || !(PhaseStates[PhaseStates.Count - 1] is BasePhaseState phaseState && phaseState.GamePhase == GamePhaseT.EndTurn))
        PhaseStates.Add(new PhaseState(GenerateIID(), GamePhaseT.EndTurn, true));
    }

    public PhaseState CurrentPhaseState
    {
      get
      {
        if (PhaseStates == null || PhaseStates.Count == 0)
          return null;

        // The front entry is the active phase; null means no phase state is active.
        return PhaseStates[0];
      }
    }

    public void PopPhaseState()
    {
      if (!XDebug.Verify(PhaseStates != null && PhaseStates.Count > 0))
        return;

      // Remembers the front's phase in case the stack empties.
      var oldGamePhase = PhaseStates[0].GamePhase;

      var endState = CurrentPhaseState;
      PhaseStates.RemoveAt(0);
      if (PhaseStates.Count > 0)
        GamePhase = PhaseStates[0].GamePhase;
      else
      {
        // When the stack empties, EndTurn and GameOver persist and every other phase falls back to
        // Play.
        switch (oldGamePhase)
        {
          case GamePhaseT.EndTurn:
          case GamePhaseT.GameOver:
            GamePhase = oldGamePhase;
            break;
          default:
            GamePhase = GamePhaseT.Play;
            break;
        }
      }

      // The removed state is shown after GamePhase has been updated.
      presentEndPhaseState(endState);
    }

    public void presentEndPhaseState(PhaseState phaseState)
    {
      // Simulations show nothing; in presentation the end of the phase is queued on the game's
      // presentation sequence and the action indicators are refreshed.
      if (!IsPresentation)
        return;

      using (var presentation = Presentation.Build(this, "PresentEndPhaseState"))
      {
        if (presentation.IsActive)
        {
          presentation.Sequence(Globals.GameIid, PresentationChannel.All, 0f, 0f, () =>
          {
            phaseState.PresentEnd(presentation);
            GameController.Instance.UpdateActionIndicators();
          });
        }
      }
    }

    public bool CanPerformAnyAction(int playerIndex)
    {
      if (!IsGameStarted)
        return false;
      if (!IsValidPlayerIndex(playerIndex))
        return false;

      // An active phase state decides alone, overriding the turn and alive checks below.
      PhaseState phaseState = CurrentPhaseState;
      if (phaseState != null)
        return phaseState.CanAct(this, playerIndex);

      if (!IsPlayersTurn(playerIndex) || !IsPlayerAlive(playerIndex))
        return false;

      // Outside phase states, actions are allowed in Play, GameOver and EndTurn.
      if (GamePhase != GamePhaseT.Play && GamePhase != GamePhaseT.GameOver && GamePhase != GamePhaseT.EndTurn)
        return false;

      return true;
    }

    public bool CanPerformNormalTurnActions(int playerIndex)
    {
      if (!IsGameStarted)
        return false;
      if (!IsValidPlayerIndex(playerIndex))
        return false;

      var phaseState = CurrentPhaseState;
      // Any active phase state blocks normal turn actions, and unlike CanPerformAnyAction, EndTurn
      // does too.
      if (phaseState != null)
        return false;

      if (!IsPlayersTurn(playerIndex) || !IsPlayerAlive(playerIndex))
        return false;

      if (GamePhase != GamePhaseT.Play && GamePhase != GamePhaseT.GameOver)
        return false;

      return true;
    }

    public uint RevealMask(int playerIndex)
    {
      // One bit per seat: seat 2 gives 4.
      return 1u << playerIndex;
    }

    public uint TeamRevealMask(int playerIndex)
    {
      switch (GameMode)
      {
        case GameMode.FreeForAll:
        default:
          return RevealMask(playerIndex);

        case GameMode.TwoHeadedGiant:
          // Covers both seats of the pair: player 3 gives 3 << 2 = 12, bits 2 and 3.
          return 3u << (playerIndex / 2 * 2);
      }
    }

    public int GetDefaultPlayerIndexFromTeamAndLaneIndex(int teamIndex, int laneIndex)
    {
      switch (GameMode)
      {
        case GameMode.FreeForAll:
        default:
          return teamIndex;

        case GameMode.TwoHeadedGiant:
          // Lanes 0-6 default to the top seat (the shared lane included) and 7-12 to the bottom
          // seat: team 1, lane 9 gives 3.
          return teamIndex * 2 + (laneIndex <= 6 ? 0 : 1);
      }
    }

    public IID GenerateAbilityIid(SCardAbility.Flags flags, IID sourceIid)
    {
      // Abilities without the AbilityIid flag reuse their source's IID; only flagged ones get a
      // fresh id.
      return (flags & SCardAbility.Flags.AbilityIid) == 0 ? sourceIid : GenerateIID();
    }

    public void OnBeforeJsonSerialize(OptionFlags flags) { }
    public void OnAfterJsonDeserialize(OptionFlags flags)
    {
      if (!XDebug.Verify(GameSetup != null))
        return;

      // Teams are not serialized, so two fresh teams are built first, then each restores itself.
      teams = new STeam[2];
      for (int ii = 0; ii < teams.Length; ++ii)
        teams[ii] = new STeam(this, ii);
      for (int ii = 0; ii < teams.Length; ++ii)
        if (!teams[ii].OnAfterJsonDeserialize(this, ii))
          return;

      // Restoring runs in two rounds: each player, then each phase state, restores itself, and
      // then each player and phase state runs its post step. The first failure returns at once,
      // leaving the rest unrestored.
      foreach (var splayer in players)
        if (!XDebug.Verify(splayer != null) || !splayer.OnAfterJsonDeserialize1Self(this))
          return;

      if (PhaseStates != null)
        foreach (var phaseState in PhaseStates)
          if (XDebug.Verify(phaseState != null) && !phaseState.OnAfterJsonDeserialize1Self(this))
            return;

      foreach (var splayer in players)
        if (!XDebug.Verify(splayer != null) || !splayer.OnAfterJsonDeserialize2Post(this))
          return;

      // Results of the phase states' post step are ignored.
      if (PhaseStates != null)
        foreach (var phaseState in PhaseStates)
          if (XDebug.Verify(phaseState != null))
            phaseState.OnAfterJsonDeserialize2Post(this);

      // Reached only after a full restore; any early return above skips this stamp.
      gameSetup.Version = XVersion.Current;
    }

    //

    public bool ValidateHistory(GameHistory history)
    {
      // An empty or missing history is valid only at turn 0.
      if (history == null || history.GameActionCount == 0)
      {
        // if GameActionCount == 0, we're still at turn 0
        return XDebug.Verify(turn == 0);
      }

      for (int ii = 0; ii < history.GameActionCount; ++ii)
      {
        if (!XDebug.Verify(history[ii] != null))
          return false;
      }

      // Compares the current state with the post-action checksum recorded for the last action.
      return XDebug.Verify(Checksum(0) == history.GameAction(history.GameActionCount - 1).PostChecksum);
    }

    //

    #region Content Import
    /// <returns>Null on success, non-null on failure</returns>
    public static string Import(out SGame sgame)
    {
      // The clipboard text is reduced to the allowed characters and capped at the maximum length;
      // nothing left after that gives a localized error.
      var str = XString.SanitizeFromClipboard(GUIUtility.systemCopyBuffer, GameImportValidChars, MaxGameImportCharacters);
      if (string.IsNullOrEmpty(str))
      {
        sgame = null;
        return Localization.Get("GameImportEmptyClipboard");
      }
      return import(str, out sgame);
    }
    /// <summary>
    /// Limits on import size: total characters, lines read, and length of the intro text.
    /// </summary>
    static int MaxGameImportCharacters = 50000;
    static int MaxGameImportLines = 2000;
    static int MaxGameImportIntro = 200;
    static string GameImportValidChars = "0123456789 -:;.,?!()\"'\n";
    /// <summary>
    /// Returns null on success with sgame set; on failure it returns a message, and sgame may be
    /// null or a partly built game.
    /// </summary>
    private static string import(string str, out SGame sgame)
    {
      sgame = null;

      var honey = ClientController.Instance.AccountId;
      var lookup = new Dictionary<string, string>();
      var entities = new List<STuple<string, string>>();
      int lineCount = 0;
      int spos = 0;
      // Each line has the form name: value. Names containing artifact or lane after their first
      // character go in order into entities, duplicates kept; for any other name the first line
      // wins.
      string line = str.ReadLine(ref spos);
      while (line != null && lineCount < MaxGameImportLines)
      {
        var pos = 0;
        var name = XString.ReadToDelimiter(null, line, ':', ref pos);
        if (!string.IsNullOrEmpty(name) && pos < line.Length)
        {
          var value = line.Substring(pos).Trim();
          if (XString.FindSubstringI(name, "artifact") > 0 || XString.FindSubstringI(name, "lane") > 0)
            entities.Add(new STuple<string, string>(name, value));
          else if (!lookup.ContainsKey(name))
            lookup.Add(name, value);
        }
        ++lineCount;
        line = str.ReadLine(ref spos);
      }

      // Input with no usable lines fails before any game is built.
      if (lookup.Count == 0 && entities.Count == 0)
        return "Import failed";

      // Builds a two-player free-for-all setup: player 1 is the local account and player 2 is a
      // generated mob id run by the default AI. Both are controlled by honey, the local account
      // id.
      var setup = new GameSetup(DBID.Invalid, 0, MatchType.Brawl, GameMode.FreeForAll);

      // p1
      var player1 = new PlayerSetup()
      {
        CachedPlayerName = { AccountId = honey, Name = ClientController.Instance.PlayerName },
        controller = honey,
        MatchType = MatchType.Puzzle,
        portrait = ClientController.Instance.Portrait,
        Level = ClientController.Instance.PlayerLevel,
        handsize = 0,
        HandCountMax = 9,
        health = 100,
      };
      var deck1 = importDeck(lookup, 1);
      if (deck1 == null)
        return "Import failed";
      player1.ConfigureDeck(deck1);
      player1.initiative = 20;
      setup.players.Add(player1);

      //  p2
      var player2 = new PlayerSetup();
      player2.CachedPlayerName.AccountId = DBID.Generate(DBID.Class.Player, 1);
      // The generated id is expected to be a mob id; Verify reports it if not.
      XDebug.Verify(player2.id.IsMob);
      player2.controller = honey;
      player2.CachedPlayerName.Name = "Opponent";
      player2.portrait = ClientController.Instance.Portrait;
      // Player 2 keeps the local portrait unless a recognized portrait is named.
      if (lookup.TryGetValue("p2 portrait", out var portrait) && !string.IsNullOrEmpty(portrait))
      {
        var portraitGuid = WorldDatabase.Instance.playerportraitdb.GetGuidFromImport(portrait);
        if (portraitGuid != GUID.Invalid)
          player2.portrait = portraitGuid;
      }
      player2.Level = ClientController.Instance.PlayerLevel;
      player2.handsize = 0;
      player2.HandCountMax = 9;
      player2.health = 100;
      var deck2 = importDeck(lookup, 2);
      if (deck2 == null)
        return "Import failed";
      player2.ConfigureDeck(deck2);
      player2.AIData = new AIData() { aiType = AIType.Default };
      player2.AIData.Initialize();
      setup.players.Add(player2);

      // intro
      {
        // An intro longer than the limit is dropped, not cut short.
        if (lookup.TryGetValue("intro", out var intro) && intro != null && intro.Length <= MaxGameImportIntro)
          setup.Intro = intro;
      }

      // Place lanes, artifacts and brands, considering placement rules
      sgame = new SGame(setup, true);
      // Created as a simulation, so placement shows nothing; IsPlacement stays set until the
      // import has succeeded.
      sgame.IsPlacement = true;

      GameSimulator.SetupGame(sgame, honey, false);
      GameSimulator.BeginGame(sgame);

      string failure = null;

      failure = placeEntities(sgame, entities);
      if (failure != null)
        return failure;

      // One hard end-turn action is applied for player 0, then one for player 1, before the final
      // contents are filled in.
      failure = GameSimulator.ApplyAction(sgame, 0, GameAction.BuildEndTurn(sgame.players[0], EndTurnStage.Hard), false, null);
      if (failure != null)
        return failure;
      failure = GameSimulator.ApplyAction(sgame, 1, GameAction.BuildEndTurn(sgame.players[1], EndTurnStage.Hard), false, null);
      if (failure != null)
        return failure;

      sgame.GameSetup.MatchType = MatchType.Puzzle;

      // Choose the final deck which repopulates each player
      if ((failure = finalizePlayer(sgame, lookup, 1)) != null)
        return failure;
      if ((failure = finalizePlayer(sgame, lookup, 2)) != null)
        return failure;

      //

      if (!sgame.IsGameOn || sgame.IsDecisionPending)
        return "Import error";

      sgame.IsPlacement = false;

      return null;
    }

    private static Deck importDeck(Dictionary<string, string> lookup, int index)
    {
      var deck = new Deck();
      // Only the path and power keys feed the deck; names the card database doesn't recognize are
      // ignored.
      if (lookup.TryGetValue($"p{index} path", out string source))
      {
        var guid = CardDatabase.Instance.GetCardGuidFromImport(source);
        if (guid != GUID.Invalid)
          deck.SetPlayerModifier(guid);
      }
      if (lookup.TryGetValue($"p{index} power", out source))
      {
        var guid = CardDatabase.Instance.GetCardGuidFromImport(source);
        if (guid != GUID.Invalid)
          deck.SetPlayerModifier(guid);
      }
      return deck;
    }

    static string placeEntities(SGame sgame, List<STuple<string, string>> entities)
    {
      foreach (var tuple in entities)
      {
        var selector = tuple.Item1;  // Item1 is the name of Player, Lane or Artifact
        var source = tuple.Item2;  // Item2 is the values
        if (string.IsNullOrEmpty(selector))
          continue;
        if (string.IsNullOrEmpty(source))
          continue;
        // Only names starting with p1 or p2 are placed: p1 is seat 0 and p2 is seat 1.
        if (!selector.StartsWith("p") || selector.Length < 2 || selector[1] < '1' || selector[1] > '2')
          continue;
        int playerIndex = selector[1] - '1';
        var splayer = sgame.GetPlayer(playerIndex);
        if (!XDebug.Verify(splayer != null))
          continue;
        int laneIndex = XString.FindSubstringI(selector, "lane");
        if (laneIndex > 0)  // Item is a Creature or Enchantment; placed in play with ETB triggers
        {
          // The lane number after the word lane must be 1..LanesPerSide; it is made zero-based
          // below, so lane 13 becomes index 12.
          if (!int.TryParse(selector.Substring(laneIndex + "lane".Length), out int lane) || lane < 1 || lane > sgame.LanesPerSide)
            continue;
          //  p1 lane 1, p1 lane 2, p2 lane 13
          int index = 0;
          // At most two ';' tokens per lane line are read. Unrecognized tokens still count toward
          // the two, so p1 lane 3: X;Y;Z never reaches Z.
          for (string raw = XString.GetDelimitedToken(ref source, ';'); index < 2 && raw != null; raw = XString.GetDelimitedToken(ref source, ';'), ++index)
          {
            var guid = CardDatabase.Instance.GetCardGuidFromImport(raw);
            if (guid == GUID.Invalid)
              continue;

            var data = CardDatabase.Instance.GetCardData(guid);
            if (data == null)
              continue;
            switch (data.type)
            {
              // A lane token places an enchantment or a creature; other card types are skipped,
              // and the first failed placement aborts the import.
              case CardType.LaneEnchantment:
                {
                  var failure = placeLaneEnchantment(sgame, splayer, lane - 1, guid);
                  if (failure == null)
                    continue;
                  return failure;
                }

              case CardType.Creature:
                {
                  var failure = placeCreature(sgame, splayer, lane - 1, guid);
                  if (failure != null)
                    return failure;
                }
                break;
            }
          }

          continue;  // Process next entity in list
        }

        //  p1 blood, p1 blessing p1 curse p2 bone
        {
          string raw;
          // Each ';' token on an artifact line is placed as an artifact or brand; other card types
          // are skipped.
          while ((raw = XString.GetDelimitedToken(ref source, ';')) != null)
          {
            var guid = CardDatabase.Instance.GetCardGuidFromImport(raw);
            if (guid == GUID.Invalid)
            {
              continue;
            }

            var data = CardDatabase.Instance.GetCardData(guid);
            if (data == null)
              continue;
            switch (data.type)
            {
              case CardType.Artifact:
              case CardType.Brand:
                {
                  var failure = placeArtifact(sgame, splayer, guid);
                  if (failure != null)
                    return failure;
                }
                break;
            }
          }
        }
      }
      return null;
    }

    /// <summary>
    /// Place in in play a Lane Enchantment as a part of import
    /// </summary>
    /// <param name="lane">[0-12]</param>
    static string placeLaneEnchantment(SGame sgame, SPlayer splayer, int lane, GUID guid)
    {
      // Fails when the lane already holds an enchantment. Otherwise it creates the card in play,
      // wraps it in an enchantment with a new IID, fires Summon and EnterPlay, and processes the
      // trigger queue.
      var team = sgame.GetTeam(splayer.GetTeamIndex(sgame));
      if (team == null)
        return "Import error";
      // Ownership checks
      if (team.GetEnchantmentFromLane(lane) != null)
        return "Import error";
      SCard scard = new SCard(sgame, guid, splayer.Index, TargetZone.InPlay, CardFlags.None, false, true);
      scard.RevealCardFaceToAllAndStealthToTeam(sgame);

      var senchantment = new SLaneEnchantment(sgame, sgame.GenerateIID(), scard, team.TeamIndex);
      team.AddEnchantmentToLane(senchantment, lane);

      var failure = SAbilities.TriggerAbilities(new SActivationContext(sgame, senchantment, new TriggerSet(Trigger.Summon, Trigger.EnterPlay), senchantment, null));
      if (failure != null)
        return failure;

      failure = GameSimulator.ProcessTriggerQueue(sgame, false);
      if (failure != null)
        return failure;

      return null;
    }

    /// <summary>
    /// Place in in play a Creature as a part of import
    /// </summary>
    /// <param name="lane">[0-12]</param>
    static string placeCreature(SGame sgame, SPlayer splayer, int lane, GUID guid)
    {
      var team = sgame.GetTeam(splayer.GetTeamIndex(sgame));
      if (team == null)
        return "Import error";
      // Ownership checks
      if (team.GetCreatureFromLane(lane) != null)
        return "Import error";
      // Fails when the lane already holds a creature.
      SCard scard = new SCard(sgame, guid, splayer.Index, TargetZone.InPlay, CardFlags.None, false, true);
      scard.RevealCardFaceToAllAndStealthToTeam(sgame);

      var screature = new SCreature(sgame, sgame.GenerateIID(), scard, team.TeamIndex);
      // Marked as entering play and counted as created this turn, so the Summon and EnterPlay
      // triggers treat it like a summoned creature.
      screature.IsEnteringPlay = true;
      splayer.CreaturesCreatedThisTurnCount++;
      team.AddCreatureToLane(screature, lane);

      var failure = SAbilities.TriggerAbilities(new SActivationContext(sgame, screature, new TriggerSet(Trigger.Summon, Trigger.EnterPlay), screature, null));
      if (failure != null)
        return failure;

      // FinalizeEnterPlay is queued after the triggers and handled when the queue is processed
      // below.
      sgame.Schedule(TriggerQueueNode.Type.FinalizeEnterPlay, new SActivationContext(sgame, screature, TriggerSet.None, NullSEntity.Instance, null));

      failure = GameSimulator.ProcessTriggerQueue(sgame, false);
      if (failure != null)
        return failure;

      return null;
    }

    /// <summary>
    /// Place in in play an Artifact as a part of import
    /// </summary>
    static string placeArtifact(SGame sgame, SPlayer splayer, GUID guid)
    {
      var scard = new SCard(sgame, guid, splayer.Index, TargetZone.InPlay, CardFlags.None, false, true);
      scard.RevealCardFaceToAllAndStealthToTeam(sgame);

      // No usable slot fails the import.
      int targetSlot = getArtifactTargetSlot(sgame, splayer, scard);
      if (targetSlot < 0)
        return "Import error";

      var prevAbility = splayer.GetPlayerModifier(targetSlot);
      var s = new SPlayerModifier(sgame, scard, targetSlot);
      // The previous occupant becomes the new modifier's SubEntity, so a stacked modifier keeps
      // what was beneath it.
      s.SubEntity = prevAbility;

      splayer.PlayerModifiers[targetSlot] = null; // This is to prevent setting up previous enchantment as an artifact

      splayer.SetPlayerModifier(sgame, s, targetSlot, true);

      var failure = GameSimulator.ProcessTriggerQueue(sgame, false);
      if (failure != null)
        return failure;

      return null;
    }

    static int getArtifactTargetSlot(SGame sgame, SPlayer splayer, SCard scard)
    {
      // Slots are checked in order: an empty slot, or a stacking modifier with the same base card,
      // wins at the first match. Example: slots [X, empty] give 0 for a stacking X and 1
      // otherwise; -1 means none.
      for (int ii = 0; ii < splayer.PlayerModifiers.Length; ++ii)
      {
        if (splayer.PlayerModifiers[ii] == null)
          return ii;
        var playerModifier = splayer.PlayerModifiers[ii];
        if (playerModifier.BaseGuid != scard.BaseGuid)
          continue;
        if (playerModifier.IsStacking)
          return ii;
      }
      return -1;
    }

    /// <summary>
    /// index is one-based. Player 2's name is taken only when name validation reports no problems.
    /// </summary>
    static string finalizePlayer(SGame sgame, Dictionary<string, string> lookup, int index)
    {
      var splayer = sgame.GetPlayer(index - 1);
      if (splayer == null || splayer.SetupData == null)
        return "Import error";

      if (index > 1)
        if (lookup.TryGetValue($"p{index} name", out var name))
          if (Algorithm.Count(AccountDataShared.ValidatePlayerName(ClientController.Instance.ChatFilter, name)) == 0)
            splayer.SetupData.CachedPlayerName.Name = name;

      // The graveyard and hand are cleared first, so only the imported cards remain there.
      splayer.graveyard.Clear(sgame);
      splayer.ClearHand(sgame);

      if (lookup.TryGetValue($"p{index} deck", out var deck))
      {
        var raw = XString.GetDelimitedToken(ref deck, ';');
        // At most ten tokens are read; unrecognized or non-deck cards still use up one of the ten.
        for (int ii = 0; ii < 10 && raw != null; ++ii, raw = XString.GetDelimitedToken(ref deck, ';'))
        {
          var guid = CardDatabase.Instance.GetCardGuidFromImport(raw);
          if (guid == GUID.Invalid)
            continue;
          var data = CardDatabase.Instance.GetCardData(guid);
          if (data == null || !data.CanAddToDeck)
            continue;

          var scard = new SCard(sgame, guid, splayer.Index, TargetZone.InPlay, CardFlags.None, false, true);
          scard.RevealCardFaceAndStealthToTeam(sgame, splayer.Index);
          scard.BurnState = data.IsBurnable ? BurnState.Available : BurnState.Unburnable;

          splayer.library.AddCardToBottom(scard);
          // Each deck card goes to the bottom of the library and is removed from the entity
          // lookup.
          sgame.RemoveEntity(scard.Iid);
        }
      }

      if (lookup.TryGetValue($"p{index} boneyard", out var boneyard))
      {
        var raw = XString.GetDelimitedToken(ref boneyard, ';');
        for (int ii = 0; ii < 10 && raw != null; ++ii, raw = XString.GetDelimitedToken(ref boneyard, ';'))
        {
          var guid = CardDatabase.Instance.GetCardGuidFromImport(raw);
          if (guid == GUID.Invalid)
            continue;
          var data = CardDatabase.Instance.GetCardData(guid);
          if (data == null || !data.CanAddToDeck)
            continue;

          var scard = new SCard(sgame, guid, splayer.Index, TargetZone.Hand, CardFlags.None, false, true);
          scard.RevealAll(sgame);
          scard.BurnState = data.IsBurnable ? BurnState.Available : BurnState.Unburnable;

          // Each boneyard card is inserted at position 0, so the last card listed ends up at the
          // front.
          splayer.graveyard.Insert(sgame, scard, 0);
        }
      }

      if (lookup.TryGetValue($"p{index} hand", out var hand))
      {
        var raw = XString.GetDelimitedToken(ref hand, ';');
        for (int ii = 0; ii < 10 && raw != null; ++ii, raw = XString.GetDelimitedToken(ref hand, ';'))
        {
          var guid = CardDatabase.Instance.GetCardGuidFromImport(raw);
          if (guid == GUID.Invalid)
            continue;
          var data = CardDatabase.Instance.GetCardData(guid);
          if (data == null || !data.CanAddToHand)
            continue;

          var scard = new SCard(sgame, guid, splayer.Index, TargetZone.Hand, CardFlags.None, false, true);
          scard.RevealCardFaceAndStealthToTeam(sgame, splayer.Index);
          scard.BurnState = data.IsBurnable ? BurnState.Available : BurnState.Unburnable;

          splayer.AddCardToHand(scard);
        }
      }

      // Mana is set only for 0..15.
      if (lookup.TryGetValue($"p{index} mana", out var mana) && int.TryParse(mana, out var generalMana)
        && generalMana >= 0 && generalMana < 16)
        splayer.SetMana(generalMana);

      // Gem letters add one gem each until the game's maximum is reached; any other letter fails
      // the whole import.
      if (lookup.TryGetValue($"p{index} gems", out var gems))
        for (int ii = 0; ii < gems.Length && splayer.TotalColoredManaGems < GameDatabase.Instance.gameData.MaxManaGems; ++ii)
          switch (char.ToLower(gems[ii]))
          {
            case 'b': splayer.AddGem(ManaType.Blue); break;
            case 'y': splayer.AddGem(ManaType.Yellow); break;
            case 'r': splayer.AddGem(ManaType.Red); break;
            case 'g': splayer.AddGem(ManaType.Green); break;
            case 'o': splayer.AddGem(ManaType.Orange); break;
            case 'p': splayer.AddGem(ManaType.Purple); break;
            default: return "Import error";
          }

      // Burn is available only when the value is true in any letter case.
      if (lookup.TryGetValue($"p{index} burn", out var burn))
        splayer.IsBurnActionAvailable = string.Compare(burn.ToLowerInvariant(), "true") == 0;

      // Life is set only for 1..999.
      if (lookup.TryGetValue($"p{index} life", out var life) && int.TryParse(life, out var generalLife)
        && generalLife > 0 && generalLife < 1000)
        splayer.SetHealth(generalLife);

      return null;
    }
    #endregion

    /// <summary>
    /// The three low bits hold the acting player plus one (see ActingPlayer); every other value is
    /// a single switch bit.
    /// </summary>
    [Flags]
    enum GameFlag
    {
      ActingPlayer = 0x07,
      Preview = 0x08,
      NonOmniscient = 0x10,
      Retry = 0x20,
      IsValidateAction = 0x40,
      PopulateOnReload = 0x80,
      Simulation = 0x100,
      Placement = 0x200,
      AiThink = 0x400,
    }

    /// <summary>
    /// Selects the IID range used by CreateStaticIID.
    /// </summary>
    public enum StaticIIDType
    {
      Lane,
      PlayerModifier,
      Library,
      Graveyard,
      Player,
      BoardLR
    }
  }
}
