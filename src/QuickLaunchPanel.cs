/*
 * A quick-launch card with title, name and a Go button that starts centered and, after a delay,
 * moves itself under a QuickDock. Hovering over it or clicking Go sets a flag that makes each
 * expiring delay start over instead of docking. State goes Center, then Docking when reparented,
 * then Docked when a move ends.
 */
using System;
using BrisaTec.Util;
using Moona;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace BrisaTec.Ccg {
  public class QuickLaunchPanel : XPanel, IPointerEnterHandler, IPointerExitHandler {
    #region Editor parameters
    public Text TitleLabel;
    public Text NameLabel;
    public MainMenuProxyButton GoButton;
    public float DockTime = 20;
    public float BackgroundAspectRatio = 10f / 7f;
    public QuickDock DockTarget;
    #endregion

    #region Public interface
    public enum EState {
      Center,
      Docking,
      Docked
    }

    public bool IsCentered => State == EState.Center;

    public EState State { get; private set; }

    protected override void Start() {
      State = EState.Center;
      base.Start();

      ProxyButton.VerifySetButtonClickHandler(GoButton, onClickGoButton);
    }

    /// <summary>
    /// Fills the labels through Localization, leaving them empty for null or empty keys, sets the
    /// button art at BackgroundAspectRatio, and replaces the stored Go action.
    /// </summary>
    public void update(string title, string name, GUID background, Action action, bool immediate = false) {
      var guard = new ParamGuard();

      if (XDebug.Verify(TitleLabel != null, guard)) {
        TitleLabel.text = !string.IsNullOrEmpty(title) ? Localization.Get(title) : "";
      }
      if (XDebug.Verify(NameLabel != null, guard)) {
        NameLabel.text = !string.IsNullOrEmpty(name) ? Localization.Get(name) : "";
      }
      GoButton.SetArtTexture(background, BackgroundAspectRatio);
      this.onGoAction = action;
    }

    public void Show(string title, string name, GUID background, Action action, bool immediate = false) {
      gameObject.SetActive(true);
      update(title, name, background, action);
      base.Show(immediate);

      // Only a centered panel starts the dock timer; a panel already docking or docked stays where
      // it is.
      if (State == EState.Center) {
        Dock(true);
      }
    }

    public void Refresh(string title, string name, GUID background, Action action) {
      // An inactive panel ignores refreshes; Show is what activates it.
      if (!IsActive()) {
        return;
      }

      update(title, name, background, action);
    }

    public override void Hide(bool immediate=false) {
      base.Hide(immediate);
    }

    public void Dock(bool delayed) {
      // A delayed call, or one made while the flag is set, restarts the DockTime countdown, and
      // when it expires Dock(false) runs this same check again.
      if ((delayed || preventDock) == true) {
        this.SafeStopCoroutine(ref waitingToDockCoroutine);
        waitingToDockCoroutine = this.DoAfterDelay(DockTime, () => Dock(false));
        return;
      }

      var guard = new ParamGuard();
      if (XDebug.Verify(DockTarget != null, guard)) {
        // OK, let's do it.
        this.SafeStopCoroutine(ref waitingToDockCoroutine);
        State = EState.Docking;
        // Becoming a child of the dock's transform makes the dock rearrange its children and move
        // this panel into place.
        transform.SetParent(DockTarget.transform);
        AudioData.Instance.UiNextMissionMove?.Play2D();
      }
    }
    #endregion

    #region XPanel overrides
    public override void OnMoveEnd() {
      State = EState.Docked;

      base.OnMoveEnd();
    }
    #endregion

    #region Event wiring
    private void onClickGoButton() {
      // There's no point in docking if the user's already clicking Go.
      if (onGoAction != null) {
        // Holds off a pending timer once Go is used.
        preventDock = true;
        onGoAction();
      }
    }

    public void OnPointerEnter(PointerEventData eventData) {
      preventDock = true;
    }

    public void OnPointerExit(PointerEventData eventData) {
      preventDock = false;
    }
    #endregion

    #region Private
    private Action onGoAction;
    private bool preventDock;
    private Coroutine waitingToDockCoroutine;
    #endregion
  }
}
