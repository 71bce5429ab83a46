using System;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
    [Serializable]
    public class AbilitySpec
    {
        public const int MaxValues = 4;

        public GUID guid;
        public string[] value;

        /// <summary>Checks the entry after loading: a valid ability and no more values than an ability takes.</summary>
        public void PostProcess()
        {
            XDebug.Verify(guid != GUID.Invalid, "AbilitySpec: invalid ability guid");
            if (value != null && !XDebug.Verify(value.Length <= MaxValues, "AbilitySpec {0}: {1} values, at most {2} are used", guid, value.Length, MaxValues))
            {
                Array.Resize(ref value, MaxValues);
            }
        }
    }
}
