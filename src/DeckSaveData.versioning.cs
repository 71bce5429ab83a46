/*
 * Upgrades one saved deck dictionary in place through versions 1, 3, 4 and 19, in ascending order.
 * Each step runs only when the data is below its version and the requested target reaches it, then
 * advances dataVersion so later steps see the new level; from 2 to 19, steps 3, 4 and 19 run. A
 * failing step returns false at once, keeping the earlier changes.
 */
using System.Collections.Generic;
using BrisaTec.Util.Versioner;

namespace BrisaTec.Ccg
{
    public static class DeckVersioner
    {
        public static bool Convert(int dataVersion, int targetVersion, Dictionary<string, object> data)
        {
            if (data != null)
            {
                int target = 1;
                if (dataVersion < target && targetVersion >= target)
                {
                    int tmpVersion = dataVersion;

                    // Card entries are converted at the deck's top level with CardListVersioner
                    // first, then the "Cards" value is taken out so it can be nested.
                    if (XDebug.Verify(data.Rename("name", "Name")) &&
                        XDebug.Verify(data.RenameOptional("playerModifiers", "PlayerModifiers")) &&
                        XDebug.Verify(data.Remove("flags")) &&
                        XDebug.Verify(Ccg.CardListVersioner.Convert(tmpVersion, target, data)) &&
                        XDebug.Verify(data.Remove("Cards", out Dictionary<string, object> cards)))
                    {
                        // Wraps the old card value in a new dictionary, so {Cards: x} becomes
                        // {Cards: {Cards: x}} and the deck holds a card-list object.
                        Dictionary<string, object> cardListData = new Dictionary<string, object>();
                        if (XDebug.Verify(cardListData.TryAdd("Cards", cards)) &&
                            XDebug.Verify(data.TryAdd("Cards", cardListData)))
                        {
                        }
                        else
                        {
                            return false;
                        }
                    }
                    else
                    {
                        return false;
                    }
                    dataVersion = target;
                }

                target = 3;
                if (dataVersion < target && targetVersion >= target)
                {
                    // tmpVersion is 1 here if step 1 just ran, so the nested card list is
                    // converted from 1 to 3.
                    int tmpVersion = dataVersion;

                    if (XDebug.Verify(data.TryAdd("Id", DBID.Generate(DBID.Class.Deck))) &&
                        XDebug.Verify(VersionerUtil.ConvertSubobject(tmpVersion, target, data, "Cards", Ccg.CardListVersioner.Convert)))
                    {
                    }
                    else
                    {
                        return false;
                    }

                    dataVersion = target;
                }

                target = 4;
                if (dataVersion < target && targetVersion >= target)
                {
                    // Relies on step 3 having added "Id", so data already at 3 must carry that
                    // key.
                    if (XDebug.Verify(data.Rename("Id", "Dbid")))
                    {
                    }
                    else
                    {
                        return false;
                    }

                    dataVersion = target;
                }

                target = 19;
                if (dataVersion < target && targetVersion >= target)
                {
                    data.TryDeleteKey("W");
                    data.TryDeleteKey("L");
                    data.TryDeleteKey("T");

                    dataVersion = target;
                }
            }

            return true;
        }
    }
}
