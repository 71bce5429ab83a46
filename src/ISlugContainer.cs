/*
 * Host that receives pointer and drag callbacks from its card slugs, each call paired with the
 * slug involved, and that sets which slug has focus.
 */
using UnityEngine.EventSystems;

namespace BrisaTec.Ccg {
public interface ISlugContainer {
  void OnInitializePotentialDrag(PointerEventData eventData, BaseCardSlug slug);
  void OnBeginDrag(PointerEventData eventData, BaseCardSlug slug);
  void OnDrag(PointerEventData eventData, BaseCardSlug slug);
  void OnEndDrag(PointerEventData eventData, BaseCardSlug slug);

  void OnPointerClick(PointerEventData eventData, BaseCardSlug slug);
  void OnPointerEnter(PointerEventData eventData, BaseCardSlug slug);
  void OnPointerExit(PointerEventData eventData, BaseCardSlug slug);

  void SetFocusSlug(BaseCardSlug slug);

  /// <summary>
  /// IsDragging and CanFocus let callers check the container's drag and focus state before acting.
  /// </summary>
  bool IsDragging { get; }
  bool CanFocus { get; }
}
}
