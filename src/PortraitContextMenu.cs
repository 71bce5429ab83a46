/*
 * Builds a popup of buttons for one player's portrait. Instantiate places it on the portrait's
 * target and records the portrait. Show rebuilds the button list on every opening, choosing items
 * from whether the player is the front player, whether the game is live, and whether social
 * features apply. Show also registers a ContextMenu modal state whose clear callback hides the
 * menu, and most click handlers end by clearing that state. Every spawned button or break is
 * tracked in a list so the next Show can destroy it.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

using BrisaTec.Util;


namespace BrisaTec.Ccg {

// Note: Offers opening the profile page and context menu items to follow/block/mute the player or to send emotes.

public class PortraitContextMenu : XPanel {
    public PlayerProfileDetailsPanel PlayerProfileDetailsPanelPrefab;
    public XButton ItemPrefab;
    public GameObject BreakPrefab;
    public RectTransform Content;

    //-----------------------------------------------------------------------------------------------------------------

    public static PortraitContextMenu Instantiate(Portrait portrait) {
        // Returns null when the portrait, its menu prefab or its target is missing, so callers
        // must handle a null menu.
        if (!XDebug.Verify(
            portrait != null && portrait.ContextMenuPrefab != null && portrait.ContextMenuTarget != null, 
            ParamGuard.Instance
        )) {
            return null;
        }
        
        // Unity's Instantiate(original, parent) overload makes the copy a child of the target.
        // Portrait must be set before Show runs, since Show reads Portrait.Player throughout.
        PortraitContextMenu contextMenu = Instantiate(portrait.ContextMenuPrefab, portrait.ContextMenuTarget);
        contextMenu.Portrait = portrait;
        
        // Copying pivot and anchors and zeroing anchoredPosition lines the menu up exactly on the
        // target's own pivot point.
        RectTransform t = contextMenu.GetComponent<RectTransform>();
        t.pivot = portrait.ContextMenuTarget.pivot;
        t.anchorMin = portrait.ContextMenuTarget.anchorMin;
        t.anchorMax = portrait.ContextMenuTarget.anchorMax;
        t.anchoredPosition = Vector3.zero;

        return contextMenu;
    }

    //-----------------------------------------------------------------------------------------------------------------

    public override void Show(bool immediate = false) {
        base.Show(immediate: immediate);

        // Without this clear, opening the menu again would stack a second copy of every item under
        // Content.
        clearItems();

        // Hide the menu when the context menu modal state is cleared
        ModalStates.Instance.Set(
            ModalState.ContextMenu,
            null,
            () => Hide(immediate: false));
        // Disables the whole menu while a tutorial runs, whatever each item's own interactable
        // flag says.
        Interactable = !TutorialController.IsTutorialActive();

        if (Portrait.Player.IsFrontPlayer) {
            // Emote items need an emote control and a live game. The break after them is added
            // even when the emote list is null.
            if(Portrait.Player.EmoteControl != null && GameController.IsGameValid && SceneSingleton<GameController>.Instance.IsLive) {
                List<GUID> emoteList = Portrait.Player.SetupData != null ? Portrait.Player.SetupData.EmoteList : null;
                if (emoteList != null) {
                    // Computed once for all emotes. Against non-human opponents emotes are always
                    // enabled. Against humans they depend on the throttle check at the current UTC
                    // time, so a throttled player sees every emote, but disabled.
                    bool interactable = GameController.IsGameValid &&
                        (!SceneSingleton<GameController>.Instance.IsVsHuman || 
                            EmoteEvent.CheckThrottle(
                                Portrait.Player.EmoteControl.MessageThrottle, System.DateTime.UtcNow));
                    // Takes at most the first eight entries. The index i advances even when an
                    // emote has no data, so if entry 2 is missing the buttons carry classes 0, 1
                    // and 3.
                    for (int i = 0; i < emoteList.Count && i < 8; ++i) {
                        GUID guid = emoteList[i];
                        EmoteData emoteData = MTSingleton<WorldDatabase>.Instance.GetEmote(guid);
                        if (emoteData != null) {
                            // A for-loop variable is shared by every closure, so each delegate
                            // captures this per-iteration copy rather than i's final value.
                            int emoteClass = i;
                            addItem(emoteData.LocalizedKey, delegate { clickEmote(emoteClass, emoteData); }, interactable, EmoteTextColor);
                        }
                    }
                }   
                addBreak();
            }
        } else if (GameController.IsGameValid && !SceneSingleton<GameController>.Instance.IsLive) {
            // Viewing another player's seat in a game that is not live offers a switch of
            // viewpoint instead of emotes.
            addItem(Localization.Get("ContextMenu_SwitchPOV"), clickSwitchPov, true, DefaultTextColor);
        }
        
        // Profile is offered in every case, between the emote or viewpoint items and the social
        // items.
        addItem(Localization.Get("ContextMenu_Profile"), clickProfile, true, DefaultTextColor);

        // Only for other players, when social features are available
        if (GlobalSingleton<ClientSocialManager>.IsInstantiated && GlobalSingleton<ClientController>.Instance.Social != null && 
            Portrait.Player.AccountId != GlobalSingleton<ClientController>.Instance.AccountId) {
            // Mobs still get follow and block items, shown but not clickable.
            bool interactable = !Portrait.Player.IsMob;
            
            // Toggle follow / unfollow
            if (GlobalSingleton<ClientController>.Instance.Social.IsFollowing(Portrait.Player.AccountId)) {
                addItem(Localization.Get("ContextMenu_Unfollow"), clickUnfollow, interactable, DefaultTextColor);
            } else {
                addItem(Localization.Get("ContextMenu_Follow"), clickFollow, interactable, DefaultTextColor);
            }
            
            // Toggle block / unblock
            if (GlobalSingleton<ClientController>.Instance.Social.IsBlocking(Portrait.Player.AccountId)) {
                addItem(Localization.Get("ContextMenu_Unblock"), clickUnblock, interactable, DefaultTextColor);
            } else {
                addItem(Localization.Get("ContextMenu_Block"), clickBlock, interactable, DefaultTextColor);
            }
        }

        // Mute applies only to other players in a live game that have an emote control. For mobs
        // the item is shown but disabled.
        if (!Portrait.Player.IsFrontPlayer && Portrait.Player.EmoteControl != null && GameController.IsGameValid && SceneSingleton<GameController>.Instance.IsLive) {
            if (Portrait.Player.EmoteControl.Muted) {
                addItem(Localization.Get("ContextMenu_Unmute"), clickUnmute, !Portrait.Player.IsMob, DefaultTextColor);    
            } else {
                addItem(Localization.Get("ContextMenu_Mute"), clickMute, !Portrait.Player.IsMob, DefaultTextColor);
            }
        }
    }

    //-----------------------------------------------------------------------------------------------------------------

    void addBreak() {
        // Breaks go into the same tracked list as buttons, so clearItems removes them too.
        if (XDebug.Verify(BreakPrefab != null, ParamGuard.Instance)) {
            GameObject obj = Instantiate(BreakPrefab, Content);
            if (XDebug.Verify(obj != null, ParamGuard.Instance)) {
                items.Add(obj);
            }
        }
    }

    //-----------------------------------------------------------------------------------------------------------------

    void addItem(string label, UnityAction onClick, bool interactable, Color textColor) {
        // Each button is tracked only after the checks pass, so a failed instantiate leaves
        // nothing behind to destroy.
        if (XDebug.Verify(ItemPrefab != null, ParamGuard.Instance)) {
            XButton btn = Instantiate(ItemPrefab, Content);

            if (XDebug.Verify(btn != null, ParamGuard.Instance)) {
                btn.SetText(label);
                btn.SetClickAction(onClick);
                btn.Interactable = interactable;
                btn.SetTextColor(textColor);
                
                items.Add(btn.gameObject);
            }
        }
    }

    //-----------------------------------------------------------------------------------------------------------------

    void clearItems() {
        foreach (GameObject item in items) {
            // Unity's Destroy is deferred to the end of the frame, so old items can still exist
            // briefly while the new ones are added.
            Destroy(item);
        }
        items.Clear();
    }

    //-----------------------------------------------------------------------------------------------------------------

    void clickMute() {
        // Clearing the modal state after each action fires the hide callback registered in Show.
        Portrait.Player.EmoteControl.Muted = true;
        ModalStates.Instance.Clear(ModalState.ContextMenu);
    }

    //-----------------------------------------------------------------------------------------------------------------
    
    void clickUnmute() {
        Portrait.Player.EmoteControl.Muted = false;
        ModalStates.Instance.Clear(ModalState.ContextMenu);
    }

    //-----------------------------------------------------------------------------------------------------------------
    
    void clickFollow() {
        // Sends the player's name, account id, the portrait from SetupData and the current UTC
        // time to the social manager.
        GlobalSingleton<ClientSocialManager>.Instance.PerformSocialAction(
            SocialAction.Follow, Portrait.Player.Name, Portrait.Player.AccountId, 
            Portrait.Player.SetupData.portrait, DateTime.UtcNow);
        ModalStates.Instance.Clear(ModalState.ContextMenu);
    }

    //-----------------------------------------------------------------------------------------------------------------
    
    void clickUnfollow() {
        GlobalSingleton<ClientSocialManager>.Instance.PerformSocialAction(
            SocialAction.Unfollow, Portrait.Player.Name, Portrait.Player.AccountId, 
            Portrait.Player.SetupData.portrait, DateTime.UtcNow);
        ModalStates.Instance.Clear(ModalState.ContextMenu);
    }

    //-----------------------------------------------------------------------------------------------------------------
    
    void clickBlock() {
        GlobalSingleton<ClientSocialManager>.Instance.PerformSocialAction(
            SocialAction.Block, Portrait.Player.Name, Portrait.Player.AccountId,
            Portrait.Player.SetupData.portrait, DateTime.UtcNow);
        ModalStates.Instance.Clear(ModalState.ContextMenu);
    }

    //-----------------------------------------------------------------------------------------------------------------
    
    void clickUnblock() {
        GlobalSingleton<ClientSocialManager>.Instance.PerformSocialAction(
            SocialAction.Unblock, Portrait.Player.Name, Portrait.Player.AccountId,
            Portrait.Player.SetupData.portrait, DateTime.UtcNow);
        ModalStates.Instance.Clear(ModalState.ContextMenu);
    }

    //-----------------------------------------------------------------------------------------------------------------
    
    void clickEmote(int emoteClass, EmoteData emoteData) {
        // The modal state is cleared after this block even when the checks fail, so the menu
        // closes either way.
        if (XDebug.Verify(
            Portrait != null && Portrait.Player != null && emoteData != null && 
                emoteData.Key != null && emoteClass >= 0, 
            ParamGuard.Instance)) {
            int count = 0;
            if (emoteData.Text != null) {
                // Without localized text the index stays 0. Otherwise GetWeightedIndex chooses the
                // index passed to the EmoteEvent.
                count = Localization.GetWeightedIndex(emoteData.Text);
            }
            if (XDebug.Verify(count >= 0, ParamGuard.Instance)) {
                // Turns the list position into a message type offset, e.g. position 3 becomes
                // Emote1 plus 3.
                emoteClass = emoteClass + (int) MessageType.Emote1;
                GamePerformer.Instance.Perform(new EmoteEvent(Portrait.Player.Index, emoteClass, count), true);
            }
        }
        ModalStates.Instance.Clear(ModalState.ContextMenu);
    }

    //-----------------------------------------------------------------------------------------------------------------
    
    void clickProfile() {
        showPlayerProfile();
        ModalStates.Instance.Clear(ModalState.ContextMenu);
    }

    //-----------------------------------------------------------------------------------------------------------------

    void clickSwitchPov() {
        // Runs only in a game that is not live, and leaves the modal state set, unlike the other
        // handlers.
        if (SceneSingleton<GameController>.IsInstantiated && !SceneSingleton<GameController>.Instance.IsLive
            && Portrait != null && Portrait.Player != null) {
            GameController.SwitchViewpoint(Portrait.Player.Index);
        }
    }

    //-----------------------------------------------------------------------------------------------------------------

    void showPlayerProfile() {
        if (XDebug.Verify(GameController.IsGameValid && Portrait != null && Portrait.Player != null, ParamGuard.Instance)) {
            // Setup a custom profile if the player is a mob
            PlayerProfileData profileData = null;
            DBID accountId = Portrait.Player.AccountId;
            // For a mob, a profile is generated from the player's live data, and its Id replaces
            // the account id passed to ShowPlayerProfile.
            if (Portrait.Player.IsMob) {
                // Use a custom profile with live values
                profileData = PlayerProfileDetailsPanel.GenerateMobProfileData(Portrait.Player);
                accountId = profileData.Id;
            }
            
            // Show the profile panel for the applicable player
            GlobalSingleton<ClientController>.Instance.ShowPlayerProfile(
                PlayerProfileDetailsPanelPrefab, SceneSingleton<GameController>.Instance, 
                SceneSingleton<GameController>.Instance.LoadInPanelParent, accountId, EPanel.PlayerProfileDetails, 
                ModalState.CombatLoadInPanel, saveBackPanel: true, clearHistory: true, animate: false,
                profileData: profileData);
        }
    }

    //-----------------------------------------------------------------------------------------------------------------

    List<GameObject> items = new List<GameObject>();

    /// <summary>
    /// Default colors for the item labels. Both are public fields, so a prefab can override them.
    /// </summary>
    public Color DefaultTextColor = new Color(0.0f, 0.8235294f, 0.8509804f);
    public Color EmoteTextColor = new Color(0.882353f, 0.8588236f, 0.5372549f);

    /// <summary>
    /// Set only by Instantiate. Show and every handler dereference it through Portrait.Player.
    /// </summary>
    private Portrait Portrait { get; set; }
}

}
