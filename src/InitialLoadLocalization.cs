using System.Collections.Generic;

namespace BrisaTec.Ccg
{
  // Handles string lookups for CcgInitialLoadScene. Since the initial load scene does not depend on
  // other scenes, it cannot use CcgLocalization (which requires CcgPreferences), and it must have
  // localizations hardcoded. The current version only supports English because we cannot determine
  // the player's preferred locale until after all scenes are loaded, which defeats the point of
  // CcgInitialLoadScene.
  internal class InitialLoadLocalization
  {

    // Gets or creates singleton.
    public static InitialLoadLocalization Instance
    {
      get
      {
        if (instance == null)
          instance = new InitialLoadLocalization();

        return instance;
      }
    }

    // Looks up localized string by id. Returns an error string if the key is missing.
    public string Get(string key)
    {
      string localizedString;
      // A null key throws from the dictionary lookup instead of returning the missing marker.
      if (!tryGetKeyInternal(key, out localizedString))
        localizedString = "missing string[" + key + "]";

      return localizedString;
    }

    // Looks up localized string by id, and formats it with arguments.
    // Returns an error string if the key is missing or the format fails.
    public string GetFormatted(string key, params object[] args)
    {
      string localizedString;

      if (tryGetKeyInternal(key, out string unformattedString))
      {
        try
        {
          // Extra arguments are ignored, but fewer than the text's placeholders throws, giving the
          // format error marker. For example, ("NetworkErrorHttp", 404) gives "Network Error (Http
          // 404).", and the same key with no arguments gives "format error[NetworkErrorHttp]".
          localizedString = string.Format(unformattedString, args);
        }
        catch
        {
          localizedString = "format error[" + key + "]";
        }
      }
      else
      {
        localizedString = "missing string[" + key + "]";
      }

      return localizedString;
    }

    public InitialLoadLocalization()
    {
      // Keys use the default ordinal comparer, so they are case-sensitive. "NetworkErrorHttp"
      // needs GetFormatted to fill {0}.
      LocaleToStringTable[LocaleEnglish] = new Dictionary<string, string> {
        { "Downloading", "Downloading..." },
        { "Loading", "Loading..." },
        { "NetworkError", "Network Error." },
        { "NetworkErrorHttp", "Network Error (Http {0})." },
        { "InternalError", "Internal Error." },
        { "Retry", "Retry" },
        { "Quit", "Quit" } };
    }
    private bool tryGetKeyInternal(string key, out string localizedString)
    {
      bool success = false;
      localizedString = null;

      // If CurrentLocale has no table, every lookup misses.
      if (LocaleToStringTable.TryGetValue(CurrentLocale, out Dictionary<string, string> stringTable))
      {
        success = stringTable.TryGetValue(key, out localizedString);
      }

      return success;
    }

    private Dictionary<string, Dictionary<string, string>> LocaleToStringTable = new Dictionary<string, Dictionary<string, string>>();

    public const string LocaleEnglish = "English";
    private string CurrentLocale = LocaleEnglish;
    private static InitialLoadLocalization instance;
  }
}
