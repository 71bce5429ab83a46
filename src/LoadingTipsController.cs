/*
 * Cycles localized loading tips through two text and lerp-toggle pairs, turning one toggle on
 * while the other goes off. ShowLoadingTips prepares the tip picker with an activation context
 * built from a dummy game setup and the player's data, then starts a looping coroutine. Each pass
 * picks a tip, swaps the current and off pairs, writes the tip into the new current text and flips
 * both toggles, then waits the configured display time. HideLoadingTips stops the coroutine and
 * switches both toggles off. The isShowing flag makes repeated Show or Hide calls do nothing.
 */
using System.Collections;
using BrisaTec.Util;
using BrisaTec;
using UnityEngine;
using UnityEngine.Assertions;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace BrisaTec.Ccg
{	
public class LoadingTipsController : MonoBehaviour
{
    public Text         LoadingTipText0;
    public Text         LoadingTipText1;
    public LerpToggleBase LoadingTipLerpToggle0;
    public LerpToggleBase LoadingTipLerpToggle1;

    private Text                    LoadingTipTextCurrent;
    private Text                    LoadingTipTextOff;
    private LerpToggleBase          LoadingTipLerpToggleCurrent;
    private LerpToggleBase          LoadingTipLerpToggleOff;
    private Coroutine               ShowLoadingTipsCoroutine;
    private bool isShowing = false;
    public bool IsShowing { get { return isShowing; } }
    
    //
    // Mono Behaviour Methods
    //

    private void Awake()
    {
        // Pair 0 starts as current, so the first swap in the coroutine makes pair 1 the first tip
        // shown.
        LoadingTipTextCurrent           = LoadingTipText0;
        LoadingTipTextOff               = LoadingTipText1;
        LoadingTipLerpToggleCurrent     = LoadingTipLerpToggle0;
        LoadingTipLerpToggleOff         = LoadingTipLerpToggle1;
    }
    
    //
    // Instance Methods
    //
    
    public void ShowLoadingTips()
    {
        if (!isShowing)
        {
            // The game built from GameSetup.CreateDummy is there only to give the activation
            // context the game it needs for the picker's Initialize.
            var game = new SGame(GameSetup.CreateDummy(), true);
            var activationContext = new SActivationContext(game, new PlayerDataSEntityAdapter( ClientController.Instance.PlayerData), null);
            LoadingTipsPicker.Instance.Initialize(ref activationContext);
            // The handle is kept in ShowLoadingTipsCoroutine so HideLoadingTips can stop this
            // exact coroutine.
            this.SafeStartSingleCoroutine(ref ShowLoadingTipsCoroutine, DoShowLoadingTips());
            isShowing = true;
        }
    }

    public void HideLoadingTips()
    {
        if (isShowing)
        {
            this.SafeStopCoroutine(ref ShowLoadingTipsCoroutine);
            // The serialized toggles are used here rather than the current/off references; both
            // name the same two objects, in either order.
            if (LoadingTipLerpToggle0 != null)
            {
                LoadingTipLerpToggle0.IsOn = false;
            }
            if (LoadingTipLerpToggle1)
            {
                LoadingTipLerpToggle1.IsOn = false;
            }
            isShowing = false;
        }
    }

    private IEnumerator DoShowLoadingTips()
    {
        while(true)
        {
            // A null pick skips the swap, so the previous tip stays up for another interval.
            var loadingTipData = LoadingTipsPicker.Instance.Pick();
            if (loadingTipData != null)
            {
                if (XDebug.Verify(LoadingTipTextCurrent != null) &&
                    XDebug.Verify(LoadingTipTextOff != null) &&
                    XDebug.Verify(LoadingTipLerpToggleCurrent != null) &&
                    XDebug.Verify(LoadingTipLerpToggleOff != null))
                {
                    // Swapping first means the text is written into the pair that was just off,
                    // which is then turned on while the previously shown pair is turned off.
                    Algorithm.Swap(ref LoadingTipTextCurrent, ref LoadingTipTextOff);
                    Algorithm.Swap(ref LoadingTipLerpToggleCurrent, ref LoadingTipLerpToggleOff);

                    LoadingTipTextCurrent.text = Localization.Get(loadingTipData.StringKey);
                        
                    LoadingTipLerpToggleCurrent.IsOn = true;
                    LoadingTipLerpToggleOff.IsOn = false;
                }
            }
            // The display time is read on every pass, so a changed database value applies from the
            // next tip.
            yield return new WaitForSeconds(GlobalSingleton<GameDatabase>.Instance.uiData.LoadingTipDisplaySeconds);
        }
    }
}

} // namespace BrisaTec.Ccg
