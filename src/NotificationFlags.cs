/*
 * Notification delivery bits, where All = SocialLog | Popup = 0x1 | 0x4 = 0x5, plus importance
 * levels.
 */
using System;

namespace BrisaTec.Ccg {
[Flags]
public enum NotificationFlag {
  SocialLog = 0x00001,
  Popup     = 0x00004,
  All       = 0x00005
}
public enum NotificationImportance {
  Unspecified,
  Min,
  Low,
  High,
  Max
}
}
