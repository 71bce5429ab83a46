/*
 * Upgrades a saved deck-list dictionary in place, passing each entry of its "Decks" list through
 * DeckVersioner when crossing version 19.
 */
using System.Collections.Generic;
using BrisaTec.Util.Versioner;

namespace BrisaTec.Ccg
{
    public static class DeckListVersioner
    {
        public static bool Convert(int dataVersion, int targetVersion, Dictionary<string, object> data)
        {
            if (data != null)
            {
                int target = 19;
                if (dataVersion < target && targetVersion >= target)
                {
                    VersionerUtil.ConvertSubobjectList(dataVersion, target, data, "Decks", Ccg.DeckVersioner.Convert, false);

                    dataVersion = target;
                }
            }

            // Returns true in every case, whatever the list conversion returns.
            return true;
        }
    }
}
