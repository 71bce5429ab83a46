using BrisaTec.Util;
using BrisaTec.Util.Versioner;
using BrisaTec;
using System.Collections.Generic;

namespace BrisaTec.Ccg
{
  /// <summary>
  /// Upgrades a saved gauntlet run one version step at a time, up to targetVersion.
  /// </summary>
  public static class GauntletStateVersioner
  {
    public static bool Convert( int dataVersion, int targetVersion, Dictionary<string,object> data )
    {
      if( data != null )
      {
        int version = 13; // fixed gauntlet stage save/load issues
        if( dataVersion < version && targetVersion >= version )
        {
          // Old runs in progress are emptied instead of converted; later steps then find no
          // optional keys and do nothing.
          data.Clear(); // discard old gauntlet in progress
          dataVersion = version;
        }
        
        version = 15; // Implementing an upgrade to gauntlet; adding a draft before each stage.
        if( dataVersion < version && targetVersion >= version )
        {
          VersionerUtil.ConvertSubobjectOptional(dataVersion, version, data, "DraftState", DraftVersioner.Convert);
          dataVersion = version;
        }

        version = 16; // backup game state of each gauntlet stage completion and add save/load api
        if( dataVersion < version && targetVersion >= version )
        {
          VersionerUtil.ConvertSubobjectListOptional(dataVersion, version, data, "Stages", GauntletStageVersioner.Convert, false);
          dataVersion = version;
        }

        version = 19; // backup game state of each gauntlet stage completion and add save/load api
        if( dataVersion < version && targetVersion >= version )
        {
          // v0 keeps the start version so the three sub-conversions below each begin at the same
          // version.
          int v0 = dataVersion;
          if (   !XDebug.Verify(VersionerUtil.ConvertSubobjectOptional(v0, version, data, "Collection", CardListVersioner.Convert))
              || !XDebug.Verify(VersionerUtil.ConvertSubobjectOptional(v0, version, data, "Deck", DeckVersioner.Convert)) )
            return false;
          // Here a failed Stages conversion is ignored; from 26 on it aborts the run.
          VersionerUtil.ConvertSubobjectListOptional(v0, version, data, "Stages", GauntletStageVersioner.Convert, false);
          dataVersion = version;
        }

        version = 26; // client only account upgrade path
        if( dataVersion < version && targetVersion >= version )
        {
          // Unlike earlier calls, the trailing false argument is left out here.
          if( !XDebug.Verify(VersionerUtil.ConvertSubobjectListOptional(dataVersion, version, data, "Stages", GauntletStageVersioner.Convert)) )
            return false;
          dataVersion = version;
        }

        // remove purple deck
        version = 36;
        if( dataVersion < version && targetVersion >= version )
        {
          data.TryDeleteKey("Purple");
          dataVersion = version;
        }

        // Support 'shard' of draft data in draft client, so pruneModeOverride and inputFormat needed to be added to DraftState
        version = 44;
        if( dataVersion < version && targetVersion >= version )
        {
          // DraftState is converted again at 44, 45 and 46, each bounded by its own version, so
          // DraftVersioner must handle each step separately.
          VersionerUtil.ConvertSubobjectOptional(dataVersion, version, data, "DraftState", DraftVersioner.Convert);
          dataVersion = version;
        }

        // Support detailed opponent libraries for drafting games
        version = 45;
        if( dataVersion < version && targetVersion >= version )
        {
          VersionerUtil.ConvertSubobjectOptional(dataVersion, version, data, "DraftState", DraftVersioner.Convert);
          dataVersion = version;
        }

        // Support MinDeckSize = 50 on regular deck/collection, but retain larger sizes while drafting
        version = 46;
        if( dataVersion < version && targetVersion >= version )
        {
          VersionerUtil.ConvertSubobjectOptional(dataVersion, version, data, "DraftState", DraftVersioner.Convert);
          dataVersion = version;
        }
      }
      return true;
    }
  }
}
