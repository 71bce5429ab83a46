/*
 * Runs a Unity panel that shows three daily mission tiles and a variable set of breadcrumb mission
 * tiles between fixed bonus pool, daily singles and weekly chest tiles, all bound to the client's
 * daily mission collection. Initialize builds the daily tiles once and registers for player data
 * messages, and Reinitialize rebinds every tile whenever that data arrives. Update drives the
 * refresh countdown, asks the server for new missions after a refresh boundary and toggles reroll
 * buttons. Claim and reroll clicks go through the client controller, and their callbacks rebind
 * tiles, play reward effects and record the viewed-missions checksum. Tile focus is tied to a
 * modal state, so clearing that state also unfocuses.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BrisaTec.Util;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using TMPro;
using Random = UnityEngine.Random;
using Object = UnityEngine.Object;
using BrisaTec;
using BrisaTec.Ccg;


namespace BrisaTec.Ccg {
		
/// <summary>
/// Panel component whose static Instance points at the most recently awakened panel.
/// </summary>
public class DailyMissionsPanel : MonoBehaviour
{
    public static bool IsInstantiated
    {
        get { return Instance != null; }
    }


    public BonusPoolMission BonusPoolMission;

    public DailySinglesMission DailySinglesMission;

    public WeeklyChestMission WeeklyChestMission;

    public Text RewardsRefreshTimeText;

    public ScrollRect ScrollRect;

    public Transform DailyMissionParent;

    public float DailyMissionAddToPanelAnimTime;

    private const int bonusPoolIndex = 0;

    private const int dailySinglesIndex = 1;

    private const int dailyMissionsIndex = 2;

    /// <summary>
    /// The three tiles created in Initialize, ordered to match their left-to-right position on
    /// screen.
    /// </summary>
    private List<DailyMission> DailyMissions = new List<DailyMission>();

    /// <summary>
    /// Tiles for breadcrumb missions; Reinitialize destroys and rebuilds them, and single entries
    /// are added or removed as missions appear or are claimed.
    /// </summary>
    private List<DailyMission> BreadcrumbMissions = new List<DailyMission>();

    /// <summary>
    /// Makes Initialize run only once, although OnEnable calls it on every enable.
    /// </summary>
    private bool HasStartedInitializing;

    /// <summary>
    /// Local UTC time of the last refresh request; starting at MinValue lets the first request
    /// through at once.
    /// </summary>
    private DateTime nextDailyMissionRequestTime = DateTime.MinValue;

    /// <summary>
    /// Token from GoldCounter.DisableAnimation, handed back to ReenableAnimation when the gold
    /// effect lands or the panel is disabled.
    /// </summary>
    private int animatedNumberCounterToken;

    private GameObject focusedTile;

    /// <summary>
    /// Callback of the focused tile, run when another tile (or none) takes focus.
    /// </summary>
    private Action unfocusFxn;

    public event EventHandler Closing;

    public event EventHandler Closed;

    public static DailyMissionsPanel Instance;

    private void Awake()
    {
        Instance = this;
    }

    /// <summary>
    /// Unregisters the player data handler only if the client controller still exists, and clears
    /// Instance only when it still points at this panel, so a newer panel's registration survives.
    /// </summary>
    private void OnDestroy()
    {
        if (BrisaTec.Util.GlobalSingleton<ClientController>.IsInstantiated)
        {
            BrisaTec.Util.GlobalSingleton<ClientController>.Instance.MessageHandler.Unregister(EMessage.GetPlayerData, onPlayerDataLoaded);
        }
        if (Instance == this)
        {
            Instance = null;
        }
    }

    /// <summary>
    /// Base for all the rewards-time properties below: the server clock, held one second behind.
    /// </summary>
    public static DateTime RewardsServerTime
    {
        get
        {
            return BrisaTec.Util.GlobalSingleton<ClientController>.Instance.ServerTimeUtc - TimeSpan.FromSeconds(1.0);
        }
    }

    public static DateTime LastRewardsRefreshServerTime
    {
        get
        {
            return BrisaTec.Util.GlobalSingleton<ClientController>.Instance.GameSettings.GetLastRewardsRefreshTime(RewardsServerTime);
        }
    }

    public static DateTime NextRewardsRefreshServerTime
    {
        get
        {
            // The next refresh is one day after the last one found for the current rewards time.
            return LastRewardsRefreshServerTime + TimeSpan.FromDays(1.0);
        }
    }

    public static TimeSpan NextRewardsRefreshCountDown
    {
        get
        {
            // Negative spans are clamped to zero; for example a next refresh at 00:00 with a
            // rewards time of 23:59:30 gives 30 seconds, and a rewards time already past it gives
            // zero.
            TimeSpan result = NextRewardsRefreshServerTime - RewardsServerTime;
            if (!(result >= TimeSpan.Zero))
            {
                return TimeSpan.Zero;
            }
            return result;
        }
    }

    private void setActive(bool active)
    {
        base.gameObject.SetActive(active);
    }

    /// <summary>
    /// Builds the daily tiles and hooks data loading; binding waits for the player data message
    /// when the collection is not yet loaded.
    /// </summary>
    public void Initialize()
    {
        if (HasStartedInitializing)
        {
            return;
        }
        HasStartedInitializing = true;
        // Pins the fixed tiles to the start and end so every mission tile inserted at sibling
        // index 2 lands between them.
        BonusPoolMission.transform.SetSiblingIndex(0);
        DailySinglesMission.transform.SetSiblingIndex(1);
        WeeklyChestMission.transform.SetAsLastSibling();
        // Each new tile is inserted at index 2 and pushes earlier ones right: creating A, B, C
        // leaves C, B, A on screen, so reversing the list A, B, C makes DailyMissions[0] the
        // leftmost tile.
        for (int i = 0; i < 3; i++)
        {
            DailyMission item = UnityEngine.Object.Instantiate<DailyMission>(BrisaTec.Util.GlobalSingleton<GameDatabase>.Instance.prefabs.DailyMission, DailyMissionParent);
            item.transform.SetSiblingIndex(2);
            item.Details.gameObject.SetActive(false);
            DailyMissions.Add(item);
        }
        DailyMissions.Reverse();
        BrisaTec.Util.GlobalSingleton<ClientController>.Instance.MessageHandler.Register(EMessage.GetPlayerData, onPlayerDataLoaded);
        if (BrisaTec.Util.GlobalSingleton<ClientController>.Instance.HasDailyMissionCollection)
        {
            Reinitialize();
        }
    }

    /// <summary>
    /// Rebuilds breadcrumb tiles from scratch and rebinds the three daily tiles to the collection's
    /// current state.
    /// </summary>
    public void Reinitialize()
    {
        foreach (DailyMission breadcrumbMission in BreadcrumbMissions)
        {
            Object.Destroy(breadcrumbMission.gameObject);
        }
        BreadcrumbMissions.Clear();
        CDailyMissionCollection dailyMissionCollection = BrisaTec.Util.GlobalSingleton<ClientController>.Instance.DailyMissionCollection;
        if (!XDebug.Verify(dailyMissionCollection != null))
        {
            return;
        }
        if (dailyMissionCollection.BreadcrumbMissions != null)
        {
            DateTime serverTimeUtc = BrisaTec.Util.GlobalSingleton<ClientController>.Instance.ServerTimeUtc;
            foreach (CDailyMission breadcrumbMission in dailyMissionCollection.BreadcrumbMissions)
            {
                // Skips only elite breadcrumbs that are incomplete and whose expiration is already
                // before server time; every other breadcrumb gets a tile.
                if (breadcrumbMission.Data.Type != DailyMissionType.Elite || breadcrumbMission.IsComplete || !(breadcrumbMission.Expiration < serverTimeUtc))
                {
                    // Inserted at index 2, so breadcrumb tiles appear before the daily tiles, with
                    // the latest one leftmost.
                    DailyMission newBreadcrumbMission = UnityEngine.Object.Instantiate<DailyMission>(BrisaTec.Util.GlobalSingleton<GameDatabase>.Instance.prefabs.DailyMission, DailyMissionParent);
                    newBreadcrumbMission.transform.SetSiblingIndex(2);
                    BreadcrumbMissions.Add(newBreadcrumbMission);
                    initializePanel(newBreadcrumbMission, breadcrumbMission);
                }
            }
        }
        for (int i = 0; i < 3; i++)
        {
            if (!XDebug.Verify(DailyMissions != null))
            {
                continue;
            }
            // A slot is rebound only when both the tile and the collection have that index;
            // otherwise the tile keeps its previous state.
            if (XDebug.Verify(DailyMissions.IsValidIdx(i)) && XDebug.Verify(dailyMissionCollection.DailyMissions.IsValidIdx(i)))
            {
                initializePanel(DailyMissions[i], dailyMissionCollection.DailyMissions[i]);
            }
        }
    }

    private void OnEnable()
    {
        Initialize();
        if (BrisaTec.Util.GlobalSingleton<ClientController>.Instance.HasDailyMissionCollection)
        {
            // The modal state is set only once mission data exists; OnDisable clears it again.
            ModalStates.Instance.Set(ModalState.DailyMission);
        }
    }

    private void OnDisable()
    {
        // Skipped during application quit, when the modal state and top bar singletons may already
        // be gone.
        if (!ClientController.HasApplicationQuit)
        {
            ModalStates.Instance.Clear(ModalState.DailyMissionFocused);
            ModalStates.Instance.Clear(ModalState.DailyMission);
            if (BrisaTec.Util.SceneSingleton<TopBar>.IsInstantiated)
            {
                // Returns any token still held from a claim so the gold counter does not stay
                // without animation after the panel closes.
                BrisaTec.Util.SceneSingleton<TopBar>.Instance.GoldCounter.ReenableAnimation(ref animatedNumberCounterToken);
            }
        }
    }

    public void OnPointerClickBackground()
    {
        // Clearing the focused state fires the callback registered in FocusTile, which unfocuses
        // the tile.
        ModalStates.Instance.Clear(ModalState.DailyMissionFocused);
    }

    private void onDailyMissionFocusedCleared()
    {
        focusTile(null, null);
    }

    /// <summary>
    /// Refuses to focus while another tile is focused; the clear callback ties unfocusing to the
    /// modal state, so any code that clears it restores the full list.
    /// </summary>
    public void FocusTile(GameObject newFocusTile, Action newUnfocusFxn)
    {
        if (XDebug.Verify(!ModalStates.Instance.IsActive(ModalState.DailyMissionFocused)))
        {
            ModalStates.Instance.Set(ModalState.DailyMissionFocused, null, onDailyMissionFocusedCleared);
            focusTile(newFocusTile, newUnfocusFxn);
        }
    }

    private void focusTile(GameObject newFocusTile, Action newUnfocusFxn)
    {
        // Focusing the tile already focused does nothing, so its unfocus callback is not run by
        // mistake.
        if (!(focusedTile == newFocusTile))
        {
            unfocusFxn?.Invoke();
            focusedTile = newFocusTile;
            unfocusFxn = newUnfocusFxn;
            // Hides every child except the focused one, fixed tiles included; with no focus all
            // children are shown again.
            for (int i = 0; i < DailyMissionParent.childCount; i++)
            {
                GameObject gameObject = DailyMissionParent.GetChild(i).gameObject;
                gameObject.gameObject.SetActive(focusedTile == null || gameObject == focusedTile);
            }
            ScrollRect.horizontalNormalizedPosition = 0.5f;
        }
    }

    private void Update()
    {
        // Countdown text is refreshed every frame, even before mission data has loaded.
        RewardsRefreshTimeText.text = Localization.GetCountdownTimer("RewardsRefresh", NextRewardsRefreshCountDown);
        TimeSpan d = TimeSpan.FromSeconds(5.0);
        CDailyMissionCollection dailyMissionCollection = BrisaTec.Util.GlobalSingleton<ClientController>.Instance.DailyMissionCollection;
        if (dailyMissionCollection == null)
        {
            return;
        }
        // Requests new missions only when some mission has an invalid Guid, the last mission
        // refresh predates the last rewards refresh boundary, and at least five seconds of local
        // time have passed since the previous request.
        if (dailyMissionCollection.DailyMissions.Count((CDailyMission dm) => !dm.Guid.IsValid) > 0 && dailyMissionCollection.LastDailyMissionsRefresh < LastRewardsRefreshServerTime && nextDailyMissionRequestTime < DateTime.UtcNow - d)
        {
            SDailyMissionCollection.RefreshDailyMissions();
            nextDailyMissionRequestTime = DateTime.UtcNow;
        }
        // Reroll availability is evaluated once per frame and applied to daily and breadcrumb
        // tiles alike.
        bool interactable = BrisaTec.Util.GlobalSingleton<ClientController>.Instance.DailyMissionCollection.IsRerollAvailable(BrisaTec.Util.GlobalSingleton<ClientController>.Instance.GameSettings, BrisaTec.Util.GlobalSingleton<ClientController>.Instance.ServerTimeUtc);
        foreach (DailyMission dailyAndBreadcrumbMission in DailyAndBreadcrumbMissions)
        {
            dailyAndBreadcrumbMission.RerollButton.interactable = interactable;
        }
    }

    /// <summary>
    /// Checks the panel's own active flag, not whether its parents are active.
    /// </summary>
    public bool IsActive()
    {
        if (!base.gameObject.activeSelf)
        {
            return false;
        }
        return true;
    }

    private void onPlayerDataLoaded(NetMessage unused)
    {
        Reinitialize();
    }

    /// <summary>
    /// Runs when a lerp finishes; only a finish in the off state raises Closed and then deactivates
    /// the panel.
    /// </summary>
    private void onClosed(object sender, LerpCompleteArgs args)
    {
        if (!args.IsOn)
        {
            this.Closed?.Invoke(this, EventArgs.Empty);
            setActive(false);
        }
    }

    /// <summary>
    /// Lazy sequence of daily tiles followed by breadcrumb tiles; adding or removing breadcrumbs
    /// while it is being enumerated would throw.
    /// </summary>
    public IEnumerable<DailyMission> DailyAndBreadcrumbMissions
    {
        get
        {
            foreach (DailyMission dailyMission in DailyMissions)
            {
                yield return dailyMission;
            }
            foreach (DailyMission breadcrumbMission in BreadcrumbMissions)
            {
                yield return breadcrumbMission;
            }
        }
    }

    /// <summary>
    /// Subscribes only when nothing is attached yet, so the repeated initializePanel calls from
    /// Reinitialize and Reroll do not stack duplicate handlers.
    /// </summary>
    private void addHandlers(DailyMission dailyMission)
    {
        if (dailyMission.ClaimClicked == null)
        {
            dailyMission.ClaimClicked += onClaimClicked;
        }
        if (dailyMission.RerollClicked == null)
        {
            dailyMission.RerollClicked += onRerollClicked;
        }
    }

    /// <summary>
    /// Used before a breadcrumb tile is destroyed so its clicks stop reaching this panel.
    /// </summary>
    private void removeHandlers(DailyMission dailyMission)
    {
        dailyMission.ClaimClicked -= onClaimClicked;
        dailyMission.RerollClicked -= onRerollClicked;
    }

    private void onRerollClicked(object untypedDailyMission, EventArgs unused)
    {
        DailyMission instance = untypedDailyMission as DailyMission;
        if (XDebug.Verify(instance != null, "Failed to cast {0} as DailyMission", untypedDailyMission))
        {
            showRerollConfirmation(instance);
        }
    }

    private void onClaimClicked(object untypedDailyMission, EventArgs unused)
    {
        DailyMission instance = untypedDailyMission as DailyMission;
        if (XDebug.Verify(instance != null, "Failed to cast {0} as daily mission", untypedDailyMission))
        {
            claim(instance);
        }
    }

    /// <summary>
    /// The single path that binds a tile to mission state; it keeps the click handlers attached
    /// before the display is initialized.
    /// </summary>
    private void initializePanel(DailyMission dailyMission, CDailyMission missionState)
    {
        addHandlers(dailyMission);
        dailyMission.Initialize(missionState);
    }

    private void showRerollConfirmation(DailyMission dailyMission)
    {
        // The confirmation is parented to the main menu's panel parent when a main menu exists,
        // otherwise to this panel's parent.
        Transform transform = base.transform.parent;
        if (BrisaTec.Util.SceneSingleton<MainMenu2>.IsInstantiated)
        {
            transform = BrisaTec.Util.SceneSingleton<MainMenu2>.Instance.LoadInPanelParent;
        }
        Object.Instantiate(BrisaTec.Util.GlobalSingleton<GameDatabase>.Instance.prefabs.DailyMissionRerollConfirmation, transform, false).Initialize(this, dailyMission);
    }

    public void Reroll(DailyMission dailyMission)
    {
        // On success the same tile is rebound to the mission whose Guid the response carries,
        // which is looked up in the collection rather than taken from the response.
        BrisaTec.Util.GlobalSingleton<ClientController>.Instance.DailyMissionReroll(dailyMission.Guid, delegate (NetMessage untypedMessage, ResponseTable.CallbackContext callbackContext)
        {
            if (untypedMessage is DailyMissionRerollResponse_FeCl dailyMissionRerollResponse_FeCl)
            {
                CDailyMissionCollection dailyMissionCollection = BrisaTec.Util.GlobalSingleton<ClientController>.Instance.DailyMissionCollection;
                if (XDebug.Verify(dailyMissionCollection != null))
                {
                    CDailyMission dailyMission2 = dailyMissionCollection.Get(dailyMissionRerollResponse_FeCl.Mission.Guid);
                    if (XDebug.Verify(dailyMission != null && dailyMission2 != null))
                    {
                        initializePanel(dailyMission, dailyMission2);
                    }
                    updateLastViewedChecksum();
                }
            }
            else if (untypedMessage is ErrorMessage errorMessage)
            {
                // Server errors are shown as dialogs; any other response type is logged and
                // reported as an internal error.
                GameDialog.Show(errorMessage.Error, Localization.Get("OK"));
            }
            else
            {
                XDebug.Verify(false, "Unhandled reroll response: {0}", untypedMessage);
                GameDialog.Show("InternalError", Localization.Get("OK"));
            }
        });
    }

    /// <summary>
    /// Claim flow: warn about the coin limit, send the claim, then play reward feedback. IsClaiming
    /// stays true until the user declines or a response arrives.
    /// </summary>
    private void claim(DailyMission dailyMission)
    {
        if (!XDebug.Verify(dailyMission != null))
        {
            return;
        }
        dailyMission.IsClaiming = true;
        // Reward gold counts as zero when the tile has no data; MainMenu2 may be absent, in which
        // case a null parent is passed.
        CoinLimitWarning.ShowIfNeeded(dailyMission.Data?.RewardGold ?? 0, SceneSingleton<MainMenu2>.Instance?.LoadInPanelParent, delegate (bool continueAnyway)
        {
            if (continueAnyway)
            {
                // Freezes the top bar gold counter until the reward effect reaches it; the token
                // is needed to unfreeze it.
                animatedNumberCounterToken = BrisaTec.Util.SceneSingleton<TopBar>.Instance.GoldCounter.DisableAnimation();
                BrisaTec.Util.GlobalSingleton<ClientController>.Instance.ClaimDailyMissionReward(dailyMission.Guid, this, delegate (NetMessage untypedMessage, ResponseTable.CallbackContext callbackContext)
                {
                    if (untypedMessage is DailyMissionClaimResponse_FeCl dailyMissionClaimResponse_FeCl)
                    {
                        if (!XDebug.Verify(dailyMission != null))
                        {
                            return;
                        }
                        // A claimed breadcrumb leaves an invalid Guid and its tile is removed;
                        // otherwise the tile is redrawn with animation.
                        if (!RemoveCompletedBreadCrumbMission())
                        {
                            dailyMission.UpdateDisplay(animateUpdate: true);
                        }
                        // The first flag marks a positive gold reward, the second marks any reward
                        // that is not gold.
                        bool flag = false;
                        bool flag2 = false;
                        if (dailyMissionClaimResponse_FeCl.Rewards != null)
                        {
                            foreach (Rewards.Reward reward in dailyMissionClaimResponse_FeCl.Rewards)
                            {
                                if (reward.type == Rewards.Type.Gold)
                                {
                                    if (reward.value.iValue > 0)
                                    {
                                        flag = true;
                                    }
                                }
                                else if (reward.type != Rewards.Type.Gold)
                                {
                                    flag2 = true;
                                }
                            }
                        }
                        if (flag)
                        {
                            float num = 0f;
                            FxRoot dailyMissionReward = BrisaTec.Util.GlobalSingleton<GameDatabase>.Instance.prefabs.DailyMissionReward;
                            if (dailyMissionReward != null)
                            {
                                FxParams p = new FxParams(new FxEntity(dailyMission.GoldIcon.gameObject));
                                // The counter is re-enabled at the effect's contact time; with no
                                // effect prefab the delay stays zero and it re-enables on the next
                                // delayed call.
                                num = FxRoot.PlayFromPrefab(dailyMissionReward, p).ContactTime;
                            }
                            else
                            {
                                XDebug.LogWarning("GameDatabase.DailyMissionReward is null.");
                            }
                            this.DoAfterDelay(num, onClaimFxContact);
                        }
                        else
                        {
                            onClaimFxContact();
                        }
                        if (flag2)
                        {
                            // Non-gold rewards open the rewards screen, whose close callback hides
                            // it, and the whole reward list is applied to the client.
                            RewardsController.Instantiate(null, dailyMissionClaimResponse_FeCl.Rewards, delegate
                            {
                                BrisaTec.Util.SceneSingleton<RewardsController>.Instance.Hide();
                            });
                            BrisaTec.Util.GlobalSingleton<ClientController>.Instance.ApplyRewards(dailyMissionClaimResponse_FeCl.Rewards, MatchType.None, true);
                            BrisaTec.Util.SceneSingleton<RewardsController>.Instance.Show();
                        }
                        updateLastViewedChecksum();
                    }
                    else if (untypedMessage is ErrorMessage errorMessage)
                    {
                        // The error is marked handled here, and every branch re-enables the gold
                        // counter so it is never left frozen.
                        callbackContext.MarkMessageHandled();
                        GameDialog.ShowOk(Localization.Get(errorMessage.Error));
                        onClaimFxContact();
                    }
                    else
                    {
                        GameDialog.ShowOk(Localization.Get("InternalError"));
                        onClaimFxContact();
                        XDebug.LogError("Unhandled claim response: {0}", untypedMessage);
                    }
                    dailyMission.IsClaiming = false;
                });
            }
            else
            {
                dailyMission.IsClaiming = false;
            }
        });
    }

    private void onClaimFxContact()
    {
        BrisaTec.Util.SceneSingleton<TopBar>.Instance.GoldCounter.ReenableAnimation(ref animatedNumberCounterToken);
    }

    /// <summary>
    /// Refreshes progress on the matching tile in this panel and, when a rewards screen is in the
    /// scene, on its copy as well.
    /// </summary>
    public void UpdateProgress(BrisaTec.GUID guid)
    {
        updateProgress(guid, DailyAndBreadcrumbMissions);
        RewardsController instance = BrisaTec.Util.SceneSingleton<RewardsController>.Instance;
        if (instance.ExistsInScene())
        {
            updateProgress(guid, instance.DailyMissions);
        }
    }

    /// <summary>
    /// Updates only the first tile whose Guid matches; a null sequence is ignored.
    /// </summary>
    private static void updateProgress(BrisaTec.GUID guid, IEnumerable<DailyMission> dailyMissions)
    {
        if (dailyMissions == null)
        {
            return;
        }
        foreach (DailyMission dailyMission in dailyMissions)
        {
            if (dailyMission.Guid == guid)
            {
                dailyMission.UpdateProgress();
                break;
            }
        }
    }

    /// <summary>
    /// Removes at most one tile, the first breadcrumb with an invalid Guid; returning right after
    /// Remove avoids continuing a foreach over a list that has just changed.
    /// </summary>
    public bool RemoveCompletedBreadCrumbMission()
    {
        foreach (DailyMission breadcrumbMission in BreadcrumbMissions)
        {
            if (breadcrumbMission.Guid == BrisaTec.GUID.Invalid)
            {
                removeHandlers(breadcrumbMission);
                breadcrumbMission.AnimateDestroy();
                BreadcrumbMissions.Remove(breadcrumbMission);
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Adds a tile for a mission already present in the collection; the checksum is recorded even
    /// when the lookup fails.
    /// </summary>
    public void AddBreadcrumbMission(BrisaTec.GUID guid)
    {
        CDailyMission missionState = BrisaTec.Util.GlobalSingleton<ClientController>.Instance.DailyMissionCollection.Get(guid);
        if (XDebug.Verify(missionState != null))
        {
            DailyMission newBreadcrumbMission = UnityEngine.Object.Instantiate<DailyMission>(BrisaTec.Util.GlobalSingleton<GameDatabase>.Instance.prefabs.DailyMission, DailyMissionParent);
            newBreadcrumbMission.transform.SetSiblingIndex(2);
            BreadcrumbMissions.Add(newBreadcrumbMission);
            initializePanel(newBreadcrumbMission, missionState);
        }
        updateLastViewedChecksum();
    }

    /// <summary>
    /// Marks the current mission set as viewed by copying the client's current checksum.
    /// </summary>
    private void updateLastViewedChecksum()
    {
        BrisaTec.Util.GlobalSingleton<ClientController>.Instance.LastViewedDailyMissions = BrisaTec.Util.GlobalSingleton<ClientController>.Instance.CurrentDailyMissionsChecksum;
    }
}
}
