using System;
using System.Collections.Generic;

namespace BrisaTec.Util
{
    /// <summary>
    /// The changes applied to a settings set, raised once after all of them are applied.
    /// </summary>
    public class SettingsChangedArgs : EventArgs
    {
        public readonly List<SettingChanged> Changes;

        public SettingsChangedArgs(List<SettingChanged> changes)
        {
            Changes = changes;
        }
    }
}
