/*
 * Upgrades a saved game record in place by advancing its nested "GameState" and "History"
 * dictionaries with SGameVersioner and GameHistoryVersioner, one version step at a time: 16, 19,
 * 26, 29, 42, then 50. Each step converts its subobjects from the current dataVersion to that
 * step's version, so a record at 20 targeting 50 has GameState taken 20 to 26, 26 to 29, 29 to 42
 * and 42 to 50. Steps 16 and 19 carry on when a subobject conversion fails; from 26 on, a failure
 * returns false.
 */
using System.Collections.Generic;
using BrisaTec.Util.Versioner;

namespace BrisaTec.Ccg
{
    public static class GameRecordVersioner
    {
        public static bool Convert(int dataVersion, int targetVersion, Dictionary<string, object> data)
        {
            if (data != null)
            {
                int target = 16;
                if (dataVersion < target && targetVersion >= target)
                {
                    // Captured before dataVersion advances so every subobject in this step starts
                    // from the same version.
                    int tmpVersion = dataVersion;

                    VersionerUtil.ConvertSubobject(tmpVersion, target, data, "GameState", SGameVersioner.Convert);

                    dataVersion = target;
                }

                target = 19;
                if (dataVersion < target && targetVersion >= target)
                {
                    int tmpVersion = dataVersion;

                    VersionerUtil.ConvertSubobject(tmpVersion, target, data, "GameState", SGameVersioner.Convert);
                    // History joins at version 19; step 16 converts GameState alone.
                    VersionerUtil.ConvertSubobject(tmpVersion, target, data, "History", GameHistoryVersioner.Convert);

                    dataVersion = target;
                }

                target = 26;
                if (dataVersion < target && targetVersion >= target)
                {
                    int tmpVersion = dataVersion;

                    // Both subobjects must convert; if GameState fails, History is not attempted
                    // because && stops at the first false.
                    if (XDebug.Verify(VersionerUtil.ConvertSubobject(tmpVersion, target, data, "GameState", SGameVersioner.Convert)) &&
                        XDebug.Verify(VersionerUtil.ConvertSubobject(tmpVersion, target, data, "History", GameHistoryVersioner.Convert)))
                    {
                    }
                    else
                    {
                        return false;
                    }

                    dataVersion = target;
                }

                target = 29;
                if (dataVersion < target && targetVersion >= target)
                {
                    int tmpVersion = dataVersion;

                    if (XDebug.Verify(VersionerUtil.ConvertSubobject(tmpVersion, target, data, "GameState", SGameVersioner.Convert)) &&
                        XDebug.Verify(VersionerUtil.ConvertSubobject(tmpVersion, target, data, "History", GameHistoryVersioner.Convert)))
                    {
                    }
                    else
                    {
                        return false;
                    }

                    dataVersion = target;
                }

                target = 42;
                if (dataVersion < target && targetVersion >= target)
                {
                    int tmpVersion = dataVersion;

                    // From 42 on only GameState is converted; History is not touched by these
                    // steps.
                    if (XDebug.Verify(VersionerUtil.ConvertSubobject(tmpVersion, target, data, "GameState", SGameVersioner.Convert)))
                    {
                    }
                    else
                    {
                        return false;
                    }

                    dataVersion = target;
                }

                target = 50;
                if (dataVersion < target && targetVersion >= target)
                {
                    int tmpVersion = dataVersion;

                    if (XDebug.Verify(VersionerUtil.ConvertSubobject(tmpVersion, target, data, "GameState", SGameVersioner.Convert)))
                    {
                    }
                    else
                    {
                        return false;
                    }

                    dataVersion = target;
                }
            }

            // Also reached when data is null, leaving nothing changed.
            return true;
        }
    }
}
