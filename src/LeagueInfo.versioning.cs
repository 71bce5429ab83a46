using BrisaTec.Util;
using BrisaTec.Util.Versioner;
using BrisaTec;
using System.Collections.Generic;
using System;

namespace BrisaTec.Ccg
{
  /// <summary>
  /// Upgrades league data: the ladder, match entries and their players.
  /// </summary>
  public static class LeagueInfoVersioner
  {
    /// <summary>
    /// The highest RP kept when season 0 data is upgraded; larger values are cut down to this.
    /// </summary>
    private const int MaxRPSeason0 = 39999;
    public static bool Convert( int dataVersion, int targetVersion, Dictionary<string,object> data )
    {
      if( data != null )
      {
        int version = 12;   // initial match history/ladder
        if( dataVersion < version && targetVersion >= version )
        {
          VersionerUtil.ConvertSubobjectList(dataVersion, version, data, "Ladder", convertLadderEntry);
          dataVersion = version;
        }

        version = 19; // simplify the logging process, clean cruft remotely, and disable dynamic logging 
        if( dataVersion < version && targetVersion >= version )
        {
          int v0 = dataVersion;
          // Remove cruft from league data
          VersionerUtil.ConvertSubobjectList(v0, version, data, "Ladder", convertLadderEntry);
          VersionerUtil.ConvertSubobjectList(v0, version, data, "Matches", convertMatchEntry);
            
          dataVersion = version;
        }
        
        version = 40; // Adding support for Season RP cap
        if( dataVersion < version && targetVersion >= version )
        {
          int v0 = dataVersion;
          // Season is dropped at 40 and again at 50, which is harmless because missing keys are
          // ignored.
          data.TryDeleteKey("Season");    
          VersionerUtil.ConvertSubobjectList(v0, version, data, "Ladder", convertLadderEntry);
          VersionerUtil.ConvertSubobjectList(v0, version, data, "Matches", convertMatchEntry);
          
          dataVersion = version;
        }
        
        version = 50; // Compacted persisted CCG data classes
        if( dataVersion < version && targetVersion >= version )
        {
          int v0 = dataVersion;
          data.TryDeleteKey("Season");    
          VersionerUtil.ConvertSubobjectList(v0, version, data, "Ladder", convertLadderEntry);
          VersionerUtil.ConvertSubobjectList(v0, version, data, "Matches", convertMatchEntry);
          
          dataVersion = version;
        }
      }
      
      return true;
    }

    private static bool convertLadderEntry( int dataVersion, int targetVersion, Dictionary<string,object> data )
    {
      if( data != null )
      {
        int version = 12;
        if( dataVersion < version && targetVersion >= version )
        {
          int prev;
          // Entries without Prev are left without it and still go through all later steps,
          // including the RP cap and the name move.
          if( !VersionerUtil.TryGetSubobject(data, "Prev", out prev) ) // some data does not have prev
            prev = 0;

          // -1 meant a new entry; any negative value becomes 0.
          if( prev < 0 ) //-1 was used to indicate it is new
            data["Prev"] = 0;
          
          dataVersion = version;
        }

        version = 19; // simplify the logging process, clean cruft remotely, and disable dynamic logging 
        if( dataVersion < version && targetVersion >= version )
        {
          // Remove cruft from league data
          data.TryDeleteKey("Rank");
          dataVersion = version;
        }

        version = 40; // Adding support for Season RP cap
        if( dataVersion < version && targetVersion >= version )
        {
          int rp;
          // Only values above the cap change; for example, 52000 becomes 39999 and 1200 stays
          // 1200.
          if( VersionerUtil.TryGetSubobject(data, "RP", out rp) && rp > MaxRPSeason0 )
            data["RP"] = MaxRPSeason0; // Cap RP to max in season 0 data

          dataVersion = version;
        }

        version = 50; // Compacted persisted CCG data classes
        if( dataVersion < version && targetVersion >= version )
        {
          // Embed Id (acctId) and Name in a sub-object 'CachedPlayerName'
          var cachedPlayerName = new Dictionary<string,object>();
          data["CachedPlayerName"] = cachedPlayerName;

          DBID id = data.GetDbId("Id");
          // Ladder entries must have a valid account id; an invalid one fails the conversion after
          // CachedPlayerName has already been attached.
          if( !XDebug.Verify(id.IsValid) )
            return false;
          cachedPlayerName["AccountId"] = id;  
          if( !XDebug.Verify(data.Remove("Id")) )
            return false;
          
          string name;
          if( VersionerUtil.TryGetSubobject(data, "Name", out name) )
          {
            cachedPlayerName["Name"] = name;  
            if( !XDebug.Verify(data.Remove("Name")) )
              return false;
          }

          dataVersion = version;
        }
      }

      return true;
    }
    
    private static bool convertMatchEntry( int dataVersion, int targetVersion, Dictionary<string,object> data )
    {
      if( data != null )
      {
        int version = 40; // Adding support for Season RP cap
        if( dataVersion < version && targetVersion >= version )
        {
          // A failed player conversion stops the match entry, and its version is not advanced.
          if( !VersionerUtil.ConvertSubobjectListOptional(dataVersion, version, data, "Players", convertMatchEntryPlayer) )
            return false;
          
          dataVersion = version;
        }
        
        version = 50; // Compacted persisted CCG data classes
        if( dataVersion < version && targetVersion >= version )
        {
          if( !VersionerUtil.ConvertSubobjectListOptional(dataVersion, version, data, "Players", convertMatchEntryPlayer) )
            return false;
          
          dataVersion = version;
        }
      }

      return true;
    }
    
    // from LeagueInfo.MatchEntry.Player
    private static bool convertMatchEntryPlayer( int dataVersion, int targetVersion, Dictionary<string,object> data )
    {
      if( data != null )
      {
        int version = 40; // Adding support for Season RP cap
        if( dataVersion < version && targetVersion >= version )
        {
          int rp;
          if( VersionerUtil.TryGetSubobject(data, "RP", out rp) && rp > MaxRPSeason0 )
            data["RP"] = MaxRPSeason0; // Cap RP to max in season 0 data
          
          dataVersion = version;
        }
        
        version = 50; // Compacted persisted CCG data classes
        if( dataVersion < version && targetVersion >= version )
        {
          // Embed AccountId (cid) and Name in a sub-object 'CachedPlayerName'
          if ( !MatchHistoryVersioner.ConvertMatchEntryPlayerBase( dataVersion, targetVersion, data ) )
            return false;
          
          dataVersion = version;
        }
      }

      return true;
    }
  }
}
