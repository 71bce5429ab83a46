using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using BrisaTec.Util;


namespace BrisaTec.Ccg {

/// <summary>
/// Parameters for opening a player profile: which account, which page, where to scroll, and an
/// optional prebuilt profile.
/// </summary>
public class ShowPlayerProfileParams {
    public ShowPlayerProfileParams(DBID accountId, bool clearHistory, string page, float scrollPos, PlayerProfileData profileData) {
        AccountId = accountId;
        ClearHistory = clearHistory;
        Page = page;
        ScrollPos = scrollPos;
        Profile = profileData;
    }

    public ShowPlayerProfileParams(PlayerEntryContext playerEntry, string page, bool clearHistory) {
        // Mobs get a generated profile and always open on the lore page; the requested page is
        // ignored for them.
        if (playerEntry.IsMob) {
            Profile = PlayerProfileDetailsPanel.GenerateMobProfileData(playerEntry);

            AccountId = playerEntry.Id;
            ClearHistory = clearHistory;
            Page = "LorePanel";
            ScrollPos = 1;
        } else {
            // A null profile leaves the panel to fetch the account's profile by its id.
            Profile = null;
            
            AccountId = playerEntry.Id;
            ClearHistory = clearHistory;
            Page = page;
            ScrollPos = 1;
        }
    }
    
    public DBID AccountId;
    public bool ClearHistory;
    public string Page;
    public float ScrollPos;
    public PlayerProfileData Profile;
}

//---------------------------------------------------------------------------------------------------------------------

// Scroll view for the middle section of the profile details panel: forwards drag events to the owning panel and
// turns scroll wheel input into page steps, since the page shown is not known in advance.
public class PlayerProfileDetailsPanelMiddleScroll : ScrollRect {
    /// <summary>
    /// Must be called before any drag or wheel input; drags are simply not forwarded while panel is
    /// null, but wheel input fails the Verify.
    /// </summary>
    public void Init(PlayerProfileDetailsPanel panel) {
        this.panel = panel;
    }

    //-----------------------------------------------------------------------------------------------------------------

    public override void OnBeginDrag(PointerEventData eventData) {
        if (panel != null) {
            panel.OnBeginDrag(eventData);
        }

        // Required base function call, otherwise ScrollRect doesn't work
        base.OnBeginDrag(eventData);
    }

    public override void OnEndDrag(PointerEventData eventData) {
        if (panel != null) {
            panel.OnEndDrag(eventData);
        }

        // Required base function call, otherwise ScrollRect doesn't work
        base.OnEndDrag(eventData);
    }

    public override void OnDrag(PointerEventData eventData) {
        if (panel != null) {
            panel.OnDrag(eventData);
        }

        // Required base function call, otherwise ScrollRect doesn't work
        base.OnDrag(eventData);
    }

    //-----------------------------------------------------------------------------------------------------------------

    public override void OnScroll(PointerEventData data) {
        // will fire when shift is held in editor
        // returns whatever the y axis' value is, if the scroll device doesn't support the second axis, this will
        // report 0.0 when holding shift down
        float scrollWheel = Input.GetAxis("Mouse ScrollWheel");
        // The wheel axis is checked first; scrollDelta.x is only a fallback for when the axis
        // reads zero, so one event never steps twice.
        if (!scrollWheel.Approximately(0.0f)) {
            handleScrollWheel(scrollWheel);
            return;
        }

        // will fire when shift is held on MacOS
        // these values will be large enough it doesn't matter  as we only care about signage, not the amount
        if (!data.scrollDelta.x.Approximately(0.0f)) {
            handleScrollWheel(data.scrollDelta.x);
            return;
        }
    }

    //-----------------------------------------------------------------------------------------------------------------

    private void handleScrollWheel(float scrollWheel) {
        // A simple lockout to avoid the scroll wheel hammering the Jump function
        if (Time.time - lastWheelTime < WheelLockout && scrollWheel.IsSameSign(lastWheelDirection)) {
            return;
        }
        if (XDebug.Verify(panel != null)) {
            // Time and direction are recorded only when the panel actually changed page, so a
            // refused step at an end does not start the lockout.
            if (panel.ScrollPage(scrollWheel < 0.0f ? -1 : 1)) {
                lastWheelTime = Time.time;
                lastWheelDirection = scrollWheel;
            }    
        }
    }

    //-----------------------------------------------------------------------------------------------------------------

    PlayerProfileDetailsPanel panel;
    float lastWheelTime = 0.0f;
    float lastWheelDirection = 0.0f;
    /// <summary>
    /// Repeat scroll in one direction is taken at most once every 0.3 s.
    /// </summary>
    const float WheelLockout = 0.3f;        // NOTE: 300 ms chosen by trial and error

}

}
