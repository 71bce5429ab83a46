using BrisaTec.Util;
using BrisaTec.Util.Versioner;
using BrisaTec;
using System.Collections.Generic;

namespace BrisaTec.Ccg
{
  /// <summary>
  /// Upgrades one gauntlet stage: its saved GameState and, from 19, its GameHistory.
  /// </summary>
  public static class GauntletStageVersioner
  {
    public static bool Convert( int dataVersion, int targetVersion, Dictionary<string,object> data )
    {
      if( data != null )
      {
        int version = 16; // 07464 backup game state of each gauntlet stage completion and add save/load api
        if( dataVersion < version && targetVersion >= version )
        {
          VersionerUtil.ConvertSubobjectOptional(dataVersion, version, data, "GameState", SGameVersioner.Convert);
          dataVersion = version;
        }

        // The 19 step starts both sub-objects from the same dataVersion, since dataVersion is
        // updated only after both calls.
        version = 19; // 07464 backup game state of each gauntlet stage completion and add save/load api && 03545 simplify the logging process, clean cruft remotely, and disable dynamic logging
        if( dataVersion < version && targetVersion >= version )
        {
          VersionerUtil.ConvertSubobjectOptional(dataVersion, version, data, "GameState", SGameVersioner.Convert);
          VersionerUtil.ConvertSubobjectOptional(dataVersion, version, data, "GameHistory", GameHistoryVersioner.Convert);
          dataVersion = version;
        }

        version = 26; // 157 client only account upgrade path
        if( dataVersion < version && targetVersion >= version )
        {
          if (   !XDebug.Verify(VersionerUtil.ConvertSubobjectOptional(dataVersion, version, data, "GameState", SGameVersioner.Convert))
              || !XDebug.Verify(VersionerUtil.ConvertSubobjectOptional(dataVersion, version, data, "GameHistory", GameHistoryVersioner.Convert)) )
            return false;
          dataVersion = version;
        }

        version = 42; // 586 Expanded multi-mission scenarios with more options (multiple wins, loses, save library states)
        if( dataVersion < version && targetVersion >= version )
        {
          if( !XDebug.Verify(VersionerUtil.ConvertSubobjectOptional(dataVersion, version, data, "GameState", SGameVersioner.Convert)) )
            return false;
          dataVersion = version;
        }

        version = 50; // 122 Compacted persisted CCG data classes
        if( dataVersion < version && targetVersion >= version )
        {
          if( !XDebug.Verify(VersionerUtil.ConvertSubobjectOptional(dataVersion, version, data, "GameState", SGameVersioner.Convert)) )
            return false;
          dataVersion = version;
        }
      }

      return true;
    }
  }
}
