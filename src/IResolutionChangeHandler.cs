/*
 * Unity event-system handler for OnResolutionChange; deriving from IEventSystemHandler lets
 * ExecuteEvents target it.
 */
namespace BrisaTec.Ccg {
using UnityEngine.EventSystems;

public interface IResolutionChangeHandler : IEventSystemHandler {
  void OnResolutionChange();
}

}
