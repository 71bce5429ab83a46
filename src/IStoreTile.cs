/*
 * Store panel tile: it is initialized with its panel and display data, notified at the store's
 * opening, opened, closing and closed stages, and can zoom and unzoom. IsQualifiedToShow and
 * OnNotQualifiedToShow handle tiles that fail qualification.
 */
using UnityEngine;

namespace BrisaTec.Ccg {
public interface IStoreTile
{
  bool IsActiveSelf { get; }
  MonoBehaviour MonoBehaviour { get; }
  StorePanel StorePanel { get; }
  StoreDisplayData StoreDisplayData { get; }
  bool IsZoomable { get; }
  RectTransform AnimRoot { get; }
  Vector2 ZoomOffset { get; }
  bool IsQualifiedToShow { get; }

  void Initialize(StorePanel storePanel, StoreDisplayData storeDisplayData);
  void SetActive(bool active);
  void OnStoreOpening();
  void OnStoreOpened();
  void OnStoreClosing();
  void OnStoreClosed();
  void OnNotQualifiedToShow();
  void Zoom();
  void Unzoom();
}
}
