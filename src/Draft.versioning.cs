/*
 * Upgrades a saved draft dictionary in place through versions 15, 44, 45 and 46, each step running
 * only when the data is below it and the target reaches it. Every step only sets, reshapes or
 * removes keys, so the method returns true in all cases, including null data.
 */
using System.Collections.Generic;
using BrisaTec.Util.Versioner;

namespace BrisaTec.Ccg
{
    public static class DraftVersioner
    {
        public static bool Convert(int dataVersion, int targetVersion, Dictionary<string, object> data)
        {
            if (data != null)
            {
                int target = 15;
                if (dataVersion < target && targetVersion >= target)
                {
                    // Set unconditionally, overwriting any existing Round.
                    data["Round"] = -1;

                    dataVersion = target;
                }

                target = 44;
                if (dataVersion < target && targetVersion >= target)
                {
                    if (data.ContainsKey("CurrentOptions"))
                    {
                        // When CurrentOptions exists but is not a List<object>, the check is
                        // flagged and the value is left as it was.
                        if (XDebug.Verify(data["CurrentOptions"] is List<object>) && data["CurrentOptions"] is List<object> currentOptions)
                        {
                            List<List<object>> current = new List<List<object>>();
                            foreach (object id in currentOptions)
                            {
                                // Wraps each id in its own one-element list: [a, b] becomes [[a],
                                // [b]].
                                current.Add(new List<object> { id });
                            }

                            data["CurrentOptions"] = current;
                        }
                    }

                    dataVersion = target;
                }

                target = 45;
                if (dataVersion < target && targetVersion >= target)
                {
                    data.TryDeleteKey("Version");

                    dataVersion = target;
                }

                target = 46;
                if (dataVersion < target && targetVersion >= target)
                {
                    data.TryDeleteKey("ColorWeights");

                    dataVersion = target;
                }
            }

            return true;
        }
    }
}
