using BrisaTec.Util;
using BrisaTec.Util.Versioner;
using BrisaTec;
using System.Collections.Generic;
using System;

namespace BrisaTec.Ccg
{
  /// <summary>
  /// Upgrades a saved GameSetup. Player entries are converted again at 19, 29 and 50, each with
  /// that step's version, so convertPlayerSetup runs only the step matching it.
  /// </summary>
  public static class GameSetupVersioner
  {
    public static bool Convert( int dataVersion, int targetVersion, Dictionary<string,object> data )
    {
      if( data != null )
      {
        int version = 19; // 03545 simplify the logging process, clean cruft remotely, and disable dynamic logging 
        if( dataVersion < version && targetVersion >= version )
        {
          // Here players is required and a failed result is ignored, unlike the optional lists
          // elsewhere.
          VersionerUtil.ConvertSubobjectList(dataVersion, version, data, "players", convertPlayerSetup);
          dataVersion = version;
        }
        
        version = 29; // 307 Update matchmaking to use MatchGroupId rather than deck sizes
        if( dataVersion < version && targetVersion >= version )
        {
          VersionerUtil.ConvertSubobjectList(dataVersion, version, data, "players", convertPlayerSetup);
          dataVersion = version;
        }
        
        version = 42; // 586 Expanded multi-mission scenarios with more options (multiple wins, loses, save library states)
        if( dataVersion < version && targetVersion >= version )
        {
          VersionerUtil.ConvertSubobjectOptional(dataVersion, version, data, "ScenarioScript", ScenarioScriptVersioner.Convert);
          dataVersion = version;
        }

        version = 50; // 122 Compacted persisted CCG data classes
        if( dataVersion < version && targetVersion >= version )
        {
          VersionerUtil.ConvertSubobjectList(dataVersion, version, data, "players", convertPlayerSetup);
          dataVersion = version;
        }
      }

      return true;
    }

    private static bool convertPlayerSetup( int dataVersion, int targetVersion, Dictionary<string,object> data )
    {
      if( data != null )
      {
        int version = 19;
        if( dataVersion < version && targetVersion >= version )
        {
          VersionerUtil.ConvertSubobjectOptional(dataVersion, version, data, "AIData", convertAIData);
          dataVersion = version;
        }
        
        version = 29; // 307 Update matchmaking to use MatchGroupId rather than deck sizes
        if( dataVersion < version && targetVersion >= version )
        {
          // Renames only when the old key exists; setups without it are left as they are.
          data.RenameOptional("QueueGroupChallengerId", "MatchGroupId");
          dataVersion = version;
        }

        version = 50; // 122 Compacted persisted CCG data classes
        if( dataVersion < version && targetVersion >= version )
        {
          // Embed AccountId (cid) and Name in a sub-object 'CachedPlayerName'
          var cachedPlayerName = new Dictionary<string,object>();
          // The sub-object is attached before it is filled, so an early return below leaves a
          // partly moved entry.
          data["CachedPlayerName"] = cachedPlayerName;

          // The id is moved without a validity check, unlike the ladder entry, which rejects an
          // invalid id.
          DBID id = data.GetDbId("id");
          cachedPlayerName["AccountId"] = id;  
          if( !XDebug.Verify(data.Remove("id")) )
            return false;

          string name;
          // A name is optional; without one, CachedPlayerName holds only AccountId.
          if( VersionerUtil.TryGetSubobject(data, "name", out name) )
          {
            cachedPlayerName["Name"] = name;  
            if( !XDebug.Verify(data.Remove("name")) )
              return false;
          }

          dataVersion = version;
        }
      }
      return true;
    }

    private static bool convertAIData( int dataVersion, int targetVersion, Dictionary<string,object> data )
    {
      if( data != null )
      {
        int version = 19; // 03545 simplify the logging process, clean cruft remotely, and disable dynamic logging 
        if( dataVersion < version && targetVersion >= version )
        {
          // 03545 Eliminate use of CardClasses in computation of CardScore weights
          data.TryDeleteKey("scorePerOpponentCardInHand");
          data.TryDeleteKey("scorePerOpponentCardInLane");
          dataVersion = version;
        }
      }
      return true;
    }
  }
}
