/*
 * Gives access to the current IServerSettings instance.
 */
using BrisaTec.Util;

namespace BrisaTec.Ccg {
public interface IServerSettingsHandle {
  IServerSettings ServerSettings { get; }
}
}
