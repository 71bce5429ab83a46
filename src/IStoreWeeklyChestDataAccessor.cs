/*
 * Read-write access to weekly chest state (emblems, last open time, energy timestamp and seed),
 * plus the game settings.
 */
using System;

namespace BrisaTec.Ccg {
public interface IStoreWeeklyChestDataAccessor {
  int Emblems { get; set; }
  DateTime LastOpen { get; set; }
  DateTime EnergyTimestamp { get; set; }
  ulong ChestSeed { get; set; }
  GameSettings GameSettings { get; }
}
}
