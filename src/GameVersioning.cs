/*
 * Registers a conversion function for each listed persisted type with XVersion, at most once per
 * process, even if several threads call Init. A volatile flag is checked before and after taking a
 * private lock, and it is set only once every registration has run.
 */
using BrisaTec.Util;

namespace BrisaTec.Ccg
{  
  public class GameVersioning
  {
    static private object cs_initialized = new object(); 
    /// <summary>
    /// Volatile makes a thread that reads true also see the registrations done before the flag was
    /// written.
    /// </summary>
    static private volatile bool initialized = false;
    public static void Init()
    {
      if (initialized == false) // DCL - Initialization Optimization
      {
        lock (cs_initialized)
        {
          // Checked again because another thread may have finished registering while this one
          // waited for the lock.
          if (initialized == false)
          {
            XVersion.RegisterVersioning<PlayerSaveData>(PlayerSaveDataVersioner.Convert);
            XVersion.RegisterVersioning<Deck>(DeckVersioner.Convert);
            XVersion.RegisterVersioning<DeckList>(DeckListVersioner.Convert);
            XVersion.RegisterVersioning<CardList>(CardListVersioner.Convert);
            XVersion.RegisterVersioning<CardList.CardInfo>(CardInfoVersioner.Convert);
            XVersion.RegisterVersioning<SLibrary>(SLibraryVersioner.Convert);
            XVersion.RegisterVersioning<SGame>(SGameVersioner.Convert);
            XVersion.RegisterVersioning<GameRecord>(GameRecordVersioner.Convert);
            XVersion.RegisterVersioning<GauntletState>(GauntletStateVersioner.Convert);
            XVersion.RegisterVersioning<ArenaState>(ArenaStateVersioner.Convert);
            XVersion.RegisterVersioning<GameSetup>(GameSetupVersioner.Convert);
            XVersion.RegisterVersioning<DbDeckList>(DbDeckListVersioner.Convert);
            XVersion.RegisterVersioning<DbDeck>(DbDeckVersioner.Convert);
            XVersion.RegisterVersioning<MatchHistory>(MatchHistoryVersioner.Convert);

            // Set last so no thread skips the lock before every registration is in place.
            initialized = true;
          }
        }
      }
    }
  }
}
