/*
 * Adds page-up and page-down buttons to a ScrollRect. Awake binds each button to a paging method
 * that pushes the ScrollRect's velocity, and OnScroll fades the buttons in or out by how far the
 * content sits from either end. One code path serves both horizontal and vertical scroll rects,
 * chosen by ScrollRect.horizontal.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using BrisaTec.Util;

using Object = UnityEngine.Object;

namespace BrisaTec.Ccg {
public class BaseScrollView : MonoBehaviour {
  public ScrollRect ScrollRect;
  public LerpToggleBase ScrollUpButtonLerpToggle;
  public LerpToggleBase ScrollDownButtonLerpToggle;

  public RectTransform Content => ScrollRect.content;

  public float ScrollButtonFadeThreshold = 30;
  public float PageScrollVelocity = 2000;
  public float MaxPageScrollVelocity = 10000;

  public virtual void Awake() {
    if (XDebug.Verify(ScrollUpButtonLerpToggle != null && ScrollDownButtonLerpToggle != null, default(ParamGuard))) {
      Button upButton = ScrollUpButtonLerpToggle.GetComponentInChildren<Button>();
      Button downButton = ScrollDownButtonLerpToggle.GetComponentInChildren<Button>();
      if (XDebug.Verify(upButton != null && downButton != null, default(ParamGuard))) {
        // Clearing first leaves each button with exactly one handler, whatever listeners it had
        // before.
        upButton.onClick.RemoveAllListeners();
        upButton.onClick.AddListener(() => pageUp());
        downButton.onClick.RemoveAllListeners();
        downButton.onClick.AddListener(() => pageDown());
      }
    }
  }

  public virtual void OnScroll(Vector2 delta) {
    updateScrollButtonVisibility();
  }

  private void updateScrollButtonVisibility() {
    // Visibility is left unchanged while the card zoom modal is active. Example, vertical: with
    // content height 1000, viewport height 400 and threshold 30, the up toggle is on once y
    // exceeds 30, and the down toggle is on while y is below 570.
    if (!ModalStates.Instance.IsActive(ModalState.CardZoom) && ScrollUpButtonLerpToggle != null && ScrollDownButtonLerpToggle != null) {
      if (ScrollRect.horizontal) {
        ScrollUpButtonLerpToggle.IsOn = Content.localPosition.x < -ScrollButtonFadeThreshold;
        ScrollDownButtonLerpToggle.IsOn = (Content.localPosition.x + Content.rect.width) > (ScrollRect.viewport.rect.width + ScrollButtonFadeThreshold);
      } else {
        ScrollUpButtonLerpToggle.IsOn = Content.localPosition.y > ScrollButtonFadeThreshold;
        ScrollDownButtonLerpToggle.IsOn = Content.localPosition.y < (Content.rect.height - ScrollRect.viewport.rect.height - ScrollButtonFadeThreshold);
      }
    }
  }

  private void setScrollRectVelocity(float velocity) {
    if (XDebug.Verify(ScrollRect != null, default(ParamGuard))) {
      if (ScrollRect.horizontal) {
        ScrollRect.horizontalNormalizedPosition = Mathf.Clamp(ScrollRect.horizontalNormalizedPosition, 0.001f, 0.999f);  // Nudge off of hard limit so that velocity will be applied
        ScrollRect.velocity = new Vector2(velocity, 0f);
      } else {
        ScrollRect.verticalNormalizedPosition = Mathf.Clamp(ScrollRect.verticalNormalizedPosition, 0.001f, 0.999f);  // Nudge off of hard limit so that velocity will be applied
        ScrollRect.velocity = new Vector2(0f, velocity);
      }
    }
  }

  /// <summary>
  /// Page speed scales with viewport height relative to 500. With the default PageScrollVelocity, a
  /// 500-high viewport gives 2000 and a 1000-high one gives 4000.
  /// </summary>
  private float pageScrollVelocity {
    get {
      return PageScrollVelocity * ScrollRect.viewport.rect.height / 500f;
    }
  }

  /// <summary>
  /// Current velocity is kept only if it already points in the paging direction. One page speed is
  /// then added and the total is clamped to MaxPageScrollVelocity. Example, vertical: velocity.y
  /// -3000 with page speed 2000 gives -5000, while velocity.y +1000 is dropped and gives -2000.
  /// </summary>
  private void pageUp() {
    if (ScrollRect.horizontal) {
      float pageUpVelocity = XMath.Clamp((ScrollRect.velocity.x > 0f ? ScrollRect.velocity.x : 0f) + pageScrollVelocity, 0f, MaxPageScrollVelocity);
      setScrollRectVelocity(pageUpVelocity);
    } else {
      float pageUpVelocity = XMath.Clamp((ScrollRect.velocity.y < 0f ? ScrollRect.velocity.y : 0f) - pageScrollVelocity, -MaxPageScrollVelocity, 0f);
      setScrollRectVelocity(pageUpVelocity);
    }
  }

  /// <summary>
  /// Mirror of pageUp with opposite signs, so repeated clicks build speed up to the same cap.
  /// </summary>
  private void pageDown() {
    if (ScrollRect.horizontal) {
      float pageDownVelocity = XMath.Clamp((ScrollRect.velocity.x < 0f ? ScrollRect.velocity.x : 0f) - pageScrollVelocity, -MaxPageScrollVelocity, 0f);
      setScrollRectVelocity(pageDownVelocity);
    } else {
      float pageDownVelocity = XMath.Clamp((ScrollRect.velocity.y > 0f ? ScrollRect.velocity.y : 0f) + pageScrollVelocity, 0f, MaxPageScrollVelocity);
      setScrollRectVelocity(pageDownVelocity);
    }
  }
}

} // namespace BrisaTec.Ccg
