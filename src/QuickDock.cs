using BrisaTec.Util;
using UnityEngine;

namespace BrisaTec.Ccg {
  /// <summary>
  /// Stacks its active XPanel children top to bottom and sizes itself to their summed heights plus
  /// spacing.
  /// </summary>
  public class QuickDock : XPanel {
    #region Inspector-adjustable parameters
    /// <summary>
    /// How fast, in pixels per second, to animate to new positions after a Rearrange.
    /// </summary>
    public float AnimationVelocity = 1000;
    public float Spacing = 5;
    #endregion

    #region XPanel implementation
    void OnTransformChildrenChanged() {
      Rearrange();
    }

    protected override void OnRectTransformDimensionsChange() {
      Rearrange();
    }
    #endregion

    #region Public interface
    /// <summary>
    /// Idempotent: repeating the current value does nothing, so panels are not stopped twice and no
    /// extra Rearrange runs.
    /// </summary>
    public void StopAllMovement(bool value) {
      if (movementStopped == value) {
        return;
      }
      movementStopped = value;

      if (value) {
        // Stop all child elements from whatever movement they're currently doing.
        foreach (Transform child in transform) {
          var panel = child.GetComponent<XPanel>();
          if (panel != null && panel.IsActive()) {
            panel.StopMovement();
          }
        }
      } else {
        // Releasing the stop re-lays out at once, catching up on any child changes that were
        // skipped while stopped.
        Rearrange();
      }
    }

    /// <summary>
    ///   Resize and position according to the state of the panel's children.
    /// </summary>
    public void Rearrange() {
      if (movementStopped) {
        return;
      }

      // Measure the full height we need first.
      float totalHeight = 0;
      foreach (Transform child in transform) {
        var panel = child.GetComponent<XPanel>();
        if (panel != null && panel.IsActive()) {
          // Spacing is added after every active panel, including the last, so three 100-pixel
          // panels with Spacing 5 give 315.
          totalHeight += panel.Height + Spacing;
        }
      }

      // Update ourselves first, in case any children reposition themselves.
      if (Height != totalHeight) {
        // Returns without positioning; the size change is expected to raise
        // OnRectTransformDimensionsChange, which calls Rearrange again with the height now
        // matching.
        Height = totalHeight;
        return;
      }

      var position = new Vector2(0, 0);
      foreach (Transform child in transform) {
        var panel = child.GetComponent<XPanel>();
        if (panel != null && panel.IsActive()) {
          panel.MoveTo(position - new Vector2(0, 0), AnimationVelocity);
          // Children run downward from the top, so y grows more negative: 0, then -105, then -210
          // for 100-pixel panels.
          position.y -= panel.Height + Spacing;
        }
      }
    }
    #endregion

    #region Private
    /// <summary>
    /// If true, do not move the position of child components around.
    /// </summary>
    private bool movementStopped;
    #endregion
  }
}
