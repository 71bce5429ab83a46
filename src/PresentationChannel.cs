/*
 * Bits naming presentation channels. All is ~0, with every bit set, so it also covers any bits
 * above Fx (0x400).
 */
using System;

namespace BrisaTec.Ccg {
[Flags]
public enum PresentationChannel {
  None         = 0x000,
  Marquee      = 0x001,
  FocusCard    = 0x002,
  PlayerHealth = 0x004,
  ManaBar      = 0x008,
  Library      = 0x010,
  Graveyard    = 0x020,
  Emote        = 0x040,
  PlayerModifiers = 0x080,
  Position     = 0x100,
  Property     = 0x200,
  Fx           = 0x400,
  All          = ~0x000,
}
}
