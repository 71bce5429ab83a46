/*
 * Holds one GameSettings instance and tells subscribers through OnGameSettingsChanged when it is
 * replaced or edited. Replacing the whole object raises a single reset change, while ApplyChanges
 * applies each change in order to the current instance and then raises that same list.
 */
using System;
using System.Collections.Generic;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
    public class GameSettingsHandleSimple : IGameSettingsHandle
    {
        readonly ILog Log;

        public event EventHandler<SettingsChangedArgs> OnGameSettingsChanged;

        GameSettings gameSettings;

        public GameSettings GameSettings
        {
            get { return gameSettings; }
            set
            {
                // When the new value compares equal to the current one, nothing is stored and no
                // event fires.
                if (gameSettings != value)
                {
                    gameSettings = value;
                    var changes = new List<SettingChanged>
                    {
                        SettingChanged.Reset(String.Empty)
                    };
                    OnGameSettingsChanged?.Invoke(
                        this,
                        new SettingsChangedArgs(changes));
                }
            }
        }

        public GameSettingsHandleSimple(ILog log)
        {
            Log = log;
        }

        public void ApplyChanges(List<SettingChanged> changes)
        {
            // When Log.Verify returns false for a null list, no change is applied and no event
            // fires.
            if (Log.Verify(changes != null))
            {
                foreach (SettingChanged change in changes)
                {
                    change.Apply(Log, gameSettings);
                }

                // Fires once, after every change has been applied, even for an empty list.
                OnGameSettingsChanged?.Invoke(
                    this,
                    new SettingsChangedArgs(changes));
            }
        }
    }
}
