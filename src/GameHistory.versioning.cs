using BrisaTec.Util;
using BrisaTec.Util.Versioner;
using BrisaTec;
using System.Collections.Generic;
using System;

namespace BrisaTec.Ccg
{
  /// <summary>
  /// Upgrades a saved phase state. Only DivinationPhaseState and DrawCardAndShufflePhaseState are
  /// changed; any other $type fails the Verify and is still reported as converted.
  /// </summary>
  public static class PhaseStateVersioner
  {
    /// <summary>
    /// gamePhase comes from the caller, because the phase state alone does not hold it; it must
    /// match the state's type or the upgrade fails.
    /// </summary>
    public static bool Convert( int dataVersion, int targetVersion, Dictionary<string,object> data, string gamePhase )
    {
      if( data != null )
      {
        int version = 8; // add info needed to make responses without DB
        if( dataVersion < version && targetVersion >= version )
        {
          
          object typeObj;
          // Without a $type string the state's kind cannot be told, so the upgrade fails instead
          // of guessing.
          if( !data.TryGetValue("$type", out typeObj) )
          {
            return false;
          }
          string type = typeObj as string;
          if( type == null )
          {
            return false;
          }
          // The type match ignores case, but the gamePhase checks below are case-sensitive.
          if( string.Compare(type, "BrisaTec.Ccg.DivinationPhaseState", true) == 0 )
          {
            // TryAdd fails if GamePhase is already present, so data that already has the field is
            // rejected, not overwritten.
            if( !XDebug.Verify((string.Compare(gamePhase,"Divination") == 0 || string.Compare(gamePhase, "DivinationAndDraw") == 0) && data.TryAdd("GamePhase", gamePhase)) )
              return false;
            object obj;
            if( XDebug.Verify(VersionerUtil.TryGetSubobject(data, "actingPlayerIndex", out obj)) )
            {
              // The target fields copy the acting player, so an old divination state is read as
              // acting on its own player.
              data.TryAdd("targetPlayerIndex", obj);
            }
            object c;
            if( XDebug.Verify(VersionerUtil.TryGetSubobject(data, "actingPlayerIID", out c)) )
            {
              data.TryAdd("targetPlayerIID", c);
            }
            List<object> candidates;
            if( XDebug.Verify(VersionerUtil.TryGetSubobject(data, "Candidates", out candidates)) )
            {
              // count is the number of candidates at upgrade time; for example, 3 candidates gives
              // count 3.
              data.TryAdd("count", candidates.Count);
            }            
          }
          else if( XDebug.Verify( string.Compare(type, "BrisaTec.Ccg.DrawCardAndShufflePhaseState", true) == 0 ) )
          {
            if( !XDebug.Verify(string.Compare(gamePhase,"DrawCardAndShuffle") == 0 && data.TryAdd("GamePhase", gamePhase)) )
              return false;
          }
          // Only this local copy changes; it marks the step done for any later steps added here.
          dataVersion = version;
        }
      }
      return true;
    }
  }

  public static class GameHistoryVersioner
  {
    /// <summary>
    /// Holds the state for one history conversion. A new Context is made for each history list so
    /// that iids from one game never carry over to another.
    /// </summary>
    public class Context
    {
      /// <summary>
      /// Four slots, one per player index; the first iid seen at an index is kept and later records
      /// must match it.
      /// </summary>
      public string[] playerIids = new string[] { null, null, null, null }; // record the detected iid and assume it belongs to the same player

      public bool NodeVersioner( int dataVersion, int targetVersion, Dictionary<string,object> data )
      {
        if( data != null)
        {
          int version = 19; // simplify the logging process, clean cruft remotely, and disable dynamic logging
          if( dataVersion < version && targetVersion >= version )
          {
            data[ "PreChecksum"] = 0;
            data[ "PostChecksum"] = 0;
            // At version 19 a failed Action conversion is ignored; from 26 on it aborts the node.
            VersionerUtil.ConvertSubobject(dataVersion, version, data, "Action", GameActionVersioner);
            dataVersion = version;
          }
          // Each step converts the same sub-object again with that step's version, so every target
          // version up to 26 goes through each step.
          version = 26; // Don't save entire GameState in history; only save the information needed to summarize what happened.
          if( dataVersion < version && targetVersion >= version )
          {
            if( !XDebug.Verify(VersionerUtil.ConvertSubobject(dataVersion, version, data, "Action", GameActionVersioner)) )
              return false;
            dataVersion = version;
          }
        }
        return true;
      }

      private bool GameActionVersioner( int dataVersion, int targetVersion, Dictionary<string,object> data )
      {
        if( data != null)
        {
          int version = 19; // simplify the logging process, clean cruft remotely, and disable dynamic logging
          if( dataVersion < version && targetVersion >= version )
          {
            VersionerUtil.ConvertSubobject(dataVersion, version, data, "actor", ActionTargetVersioner);
            VersionerUtil.ConvertSubobjectListOptional(dataVersion, version, data, "targets", ActionTargetVersioner, false);
            
            dataVersion = version;
          }
          version = 26; // Don't save entire GameState in history; only save the information needed to summarize what happened.
          if( dataVersion < version && targetVersion >= version )
          {
            if( !XDebug.Verify(VersionerUtil.ConvertSubobject(dataVersion, version, data, "actor", ActionTargetVersioner))
             || !XDebug.Verify(VersionerUtil.ConvertSubobjectListOptional(dataVersion, version, data, "targets", ActionTargetVersioner, false)) )
              return false;
            dataVersion = version;
          }
        }
        return true;
      }

      private bool ActionTargetVersioner( int dataVersion, int targetVersion, Dictionary<string,object> data )
      {
        if( data != null)
        {
          int version = 19; // simplify the logging process, clean cruft remotely, and disable dynamic logging
          if( dataVersion < version && targetVersion >= version )
          {
            string type;
            int playerIdx;
            string iid;
            if( VersionerUtil.TryGetSubobject(data, "type", out type) && string.Compare(type,"Player")==0 
             && VersionerUtil.TryGetSubobject(data, "playerIdx", out playerIdx)
             && VersionerUtil.TryGetSubobject(data, "iid", out iid) )
            {
              // playerIdx must be below 4 to index playerIids; a negative index is not checked
              // here. A record whose iid differs from the one first seen at its index is left
              // alone.
              if( XDebug.Verify(playerIdx < 4 && (playerIids[playerIdx] == null || string.Compare(playerIids[playerIdx], iid) == 0)) )
              {
                // History was falling back to a generic default iid string.
                // This fixes it for older history records, assuming the fallback happened for only one player index.
                data["iid"] = ( 55 + playerIdx ).ToString();
                if( playerIids[playerIdx] == null )
                {
                  // Remembers the old iid, not the new one, so later records with the same old
                  // value still match.
                  playerIids[playerIdx] = iid;
                }
              }
            }
            
            dataVersion = version;
          }
        }
        return true;
      }
    }

    /// <summary>
    /// Upgrades a whole game history by converting each node in the optional "history" list.
    /// </summary>
    public static bool Convert( int dataVersion, int targetVersion, Dictionary<string,object> data )
    {
      if( data != null)
      {
        int version = 19; // simplify the logging process, clean cruft remotely, and disable dynamic logging
        if( dataVersion < version && targetVersion >= version )
        {
          var ctx = new Context();
          VersionerUtil.ConvertSubobjectListOptional(dataVersion, version, data, "history", ctx.NodeVersioner, false);
          dataVersion = version;
        }
        version = 26; // Don't save entire GameState in history; only save the information needed to summarize what happened.
        if( dataVersion < version && targetVersion >= version )
        {
          var ctx = new Context();
          if( !XDebug.Verify(VersionerUtil.ConvertSubobjectListOptional(dataVersion, version, data, "history", ctx.NodeVersioner, false)) )
            return false;
          dataVersion = version;
        }
      }
      return true;
    }
  }

  public static class ScenarioScriptVersioner
  {
    public static bool Convert( int dataVersion, int targetVersion, Dictionary<string,object> data )
    {
      if( data != null )
      {
        int version = 19; // simplify the logging process, clean cruft remotely, and disable dynamic logging
        if( dataVersion < version && targetVersion >= version )
        {
          // Rewards are dropped with no replacement; missing keys are ignored.
          data.TryDeleteKey("Rewards");
          dataVersion = version;
        }

        version = 42; // Expanded multi-mission scenarios with more options (multiple wins, loses, save library states)
        if( dataVersion < version && targetVersion >= version )
        {
          data.TryDeleteKey("VariableSpecs");
          dataVersion = version;
        }
      }
      return true;
    }
  }
}
