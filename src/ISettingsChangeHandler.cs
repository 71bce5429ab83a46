/*
 * Unity event-system handler for OnSettingsChange, so ExecuteEvents can deliver it.
 */
namespace BrisaTec.Ccg {
using UnityEngine.EventSystems;

public interface ISettingsChangeHandler : IEventSystemHandler {
  void OnSettingsChange();
}
}
