/*
 * Exposes the current GameSettings and an event raised with SettingsChangedArgs when they change.
 */
using System;

using BrisaTec.Util;

namespace BrisaTec.Ccg {
public interface IGameSettingsHandle {
  GameSettings GameSettings { get; }
  event EventHandler<SettingsChangedArgs> OnGameSettingsChanged;
}
}
