/*
 * Runs the weekly chest tile. Each frame, Update reads the chest cooldown and emblem count from
 * ClientController and copies them into the animator, emblem icons, cooldown texts and the Open
 * button. Clicking the tile zooms it through the parent DailyMissionsPanel and hands over unzoom
 * to undo the focus. Opening the chest checks the modal state and CanOpen, goes through a coin
 * limit warning, and then requests rewards. The rewards display starts only after both the server
 * reply and the ShowRewardsDelay timer have arrived, in either order, and OnShownRewards returns
 * the tile to its idle state.
 */
using System;
using System.Collections.Generic;
using BrisaTec;
using BrisaTec.Util;
using UnityEngine;
using UnityEngine.UI;

namespace BrisaTec.Ccg
{
    public class WeeklyChestMission : MonoBehaviour
    {
        /// <summary>
        /// Delay given to DoAfterDelay before StartShowingRewards runs after opening.
        /// </summary>
        public float ShowRewardsDelay = 3f;
        public Animator ChestAnimator;
        public Text CooldownText;
        public Text DetailsCooldownText;
        public RectTransform EmblemsPanel;
        public List<Transform> EmblemParents;
        public StoreWeeklyChestEmblem EmblemPrefab;
        public XButton TileButton;
        public ProxyButton OpenButton;
        public LerpToggleBase ProductOverlayLerpToggle;
        public XPanel DetailsPanel;
        
        /// <summary>
        /// Holds one emblem per EmblemParents slot, created in Awake; slot i is shown while i is
        /// below the player's emblem count.
        /// </summary>
        private readonly List<StoreWeeklyChestEmblem> Emblems = new List<StoreWeeklyChestEmblem>();
        /// <summary>
        /// Set by the server reply; together with UIReadyForRewards, whichever of the reply or the
        /// delay arrives second starts the display.
        /// </summary>
        private Rewards Rewards;
        private bool UIReadyForRewards;
        /// <summary>
        /// Stays set while unzoom runs, so a nested call into unzoom returns at once.
        /// </summary>
        private bool unzoomRecursionGuard = false;

        /// <summary>
        /// These hashes are computed once so the per-frame animator calls skip string lookups.
        /// </summary>
        private static readonly int AnimatorParamEmblemCount = Animator.StringToHash("EmblemCount");
        private static readonly int AnimatorParamOnCooldown = Animator.StringToHash("OnCooldown");
        private static readonly int AnimatorParamOpen = Animator.StringToHash("Open");
        private static readonly int AnimatorParamPointerEnter = Animator.StringToHash("PointerEnter");
        private static readonly int AnimatorParamShowingRewards = Animator.StringToHash("ShowingRewards");
        private static readonly int AnimatorBoolHighlight = Animator.StringToHash("Highlight");

        public bool TileInteractable
        {
            get { return TileButton.interactable; }
            set { TileButton.interactable = value; }
        }
        
        private void Awake()
        {
            // Both buttons share the highlight handler, so hovering either one drives the same
            // PointerEnter parameter.
            ProxyButton.VerifySetButtonClickHandler(OpenButton, OpenChest);
            OpenButton.Instance.OnStateTransitionEvent.AddListener(onTileOrOpenButtonStateTransition);
            for (int i = 0; i < EmblemParents.Count; i++)
            {
                var emblem = Instantiate(this.EmblemPrefab, EmblemParents[i], false);
                Emblems.Add(emblem);
            }
            TileButton.OnStateTransitionEvent.AddListener(onTileOrOpenButtonStateTransition);
            TileButton.SetClickAction(onTileButtonClick);
        }

        public void OnEnable()
        {
            DetailsPanel.Hide(true);
            ProductOverlayLerpToggle.ClearOnLerpComplete();
            ProductOverlayLerpToggle.SnapTo(0);
            ProductOverlayLerpToggle.IsOn = true;
        }

        private void Update()
        {
            var ccController = ClientController.Instance;
            var storeWeeklyChest = ccController.SStoreWeeklyChest;
            var cooldown = storeWeeklyChest.GetCooldown(BrisaTec.Ccg.DailyMissionsPanel.RewardsServerTime);
            var emblemCount = ccController.PlayerData.Emblems;

            // The emblem panel shows when the chest is ready (cooldown at or below zero) or when
            // any emblem has been earned.
            bool show = cooldown <= TimeSpan.FromSeconds(0) || emblemCount > 0;
            EmblemsPanel.gameObject.SetActive(show);

            // For example, a count of 3 with 5 slots shows slots 0 to 2 and hides 3 and 4.
            for (int i = 0; i < Emblems.Count; ++i)
                Emblems[i].Show = i < emblemCount;

            ChestAnimator.SetInteger(AnimatorParamEmblemCount, emblemCount);

            bool bOnCooldown = cooldown > TimeSpan.Zero;
            ChestAnimator.SetBool(AnimatorParamOnCooldown, bOnCooldown);

            // Days are rounded up, so 1.2 days displays as 2 and 0.1 days as 1; the text is hidden
            // once the cooldown is no longer positive.
            int cooldownDisplay = (int) Math.Ceiling(cooldown.TotalDays);
            string cooldownText = Localization.GetFormattedCount("WeeklyChestAvailableInDays", cooldownDisplay);
            // The Open animator flag also marks the opened state, and both cooldown texts are
            // hidden while it is set.
            bool bZoomed = ChestAnimator.GetBool(AnimatorParamOpen);
            CooldownText.text = cooldownText;
            CooldownText.SetGameObjectActive(bOnCooldown && ! bZoomed);
            DetailsCooldownText.text = cooldownText;
            DetailsCooldownText.SetGameObjectActive(bOnCooldown && ! bZoomed);

            // CanOpen returns null when the chest can be opened; otherwise it returns an error
            // that OpenChest uses as a localization key.
            bool canOpen = storeWeeklyChest.CanOpen() == null;
            ProxyButton.VerifySetButtonInteractable(OpenButton, canOpen);
        }

        private void zoom()
        {
            // The tile is disabled while focused, so it can't be clicked again until unzoom turns
            // it back on.
            TileInteractable = false;
            gameObject.transform.GetComponentInParent<DailyMissionsPanel>().FocusTile(gameObject, unzoom);
            ProductOverlayLerpToggle.IsOn = false;
            DetailsPanel.Show(false);
            ProxyButton.VerifySetButtonInteractable(OpenButton, ClientController.Instance.SStoreWeeklyChest.CanOpen() == null);
        }

        private void unzoom()
        {
            if (unzoomRecursionGuard)
                return;
            unzoomRecursionGuard = true;
            TileInteractable = true;
            var dailyMissions = gameObject.transform.GetComponentInParent<DailyMissionsPanel>();
            ModalStates.Instance.Clear(ModalState.DailyMissionFocused);
            ProductOverlayLerpToggle.IsOn = true;
            DetailsPanel.Hide(true);
            unzoomRecursionGuard =false;
        }

        public void OpenChest()
        {
            // While the chest modal state is set, a repeat call does nothing, so an opening in
            // progress is not started twice.
            if(ModalStates.Instance.IsActive(ModalState.StoreWeeklyChest))
                return;

            var error = ClientController.Instance.SStoreWeeklyChest.CanOpen();
            if (error != null)
            {
                XDebug.LogError($"WeeklyChestMission cannot open weekly chest: {error}");
                GameDialog.ShowOk(Localization.Get(error));
                return;
            }
            // The button is disabled before the coin warning, so it can't be pressed twice; it is
            // turned back on if the player declines.
            ProxyButton.VerifySetButtonInteractable(OpenButton, false);
            CoinLimitWarning.ShowIfNeeded(CoinLimitWarning.CalculateGoldRewardMax(ClientController.Instance.SStoreWeeklyChest.LootTable), MainMenu2.Instance?.LoadInPanelParent ,(continueAnyway) => {
                if (continueAnyway) {
                    ModalStates.Instance.Set(ModalState.StoreWeeklyChest);
                    UIReadyForRewards = false;
                    ChestAnimator.SetBool(AnimatorParamOpen, true);
                    foreach(var emblem in this.Emblems)
                    {
                        emblem.OnOpen(true);
                    }

                    // The request starts after the animator and emblems switch to the open state,
                    // and the delayed StartShowingRewards then races the server reply.
                    ClientController.Instance.OpenWeeklyChest(OnRetrievedWeeklyChestRewards);
                    ChestAnimator.SetBool(AnimatorParamShowingRewards, true);
                    this.DoAfterDelay(ShowRewardsDelay, StartShowingRewards);
                } else {
                    ProxyButton.VerifySetButtonInteractable(OpenButton, true);
                }
            });
        }

        private void OnRetrievedWeeklyChestRewards(Rewards rewards, string error)
        {
            if (error != null)
            {
                XDebug.LogError($"WeeklyChestMission error retrieving rewards: {error}");
                GameDialog.ShowOk(Localization.Get(error));
                // On error, the UI is reset the same way as after shown rewards, which also clears
                // the chest modal state.
                OnShownRewards();
                return;
            }
            
            this.Rewards = rewards;
            // The controller is created now with OnShownRewards as its completion, but Show waits
            // until the UI is ready.
            RewardsController.Instantiate(null, this.Rewards, OnShownRewards);
            ClientController.Instance.ApplyRewards(this.Rewards, MatchType.None, !ClientController.Instance.IsStandAlone);

            // If the delay has already fired, the display starts here; otherwise the delayed call
            // starts it.
            if (UIReadyForRewards)
            {
                StartShowingRewards();
            }
        }

        public void StartShowingRewards()
        {
            // The flag is set before the null check, so a reply that arrives later starts the
            // display itself.
            UIReadyForRewards = true;
            if (this.Rewards == null)
            {
                return;
            }
                
            // If no RewardsController exists at this point, one is created from the stored rewards
            // before Show.
            if (!XDebug.Verify(RewardsController.IsInstantiated))
            {
                RewardsController.Instantiate(null, Rewards, OnShownRewards);
            }

            RewardsController.Instance.Show();
        }

        private void OnShownRewards()
        {
            // The null-conditional covers the error path, where no RewardsController may have been
            // created.
            RewardsController.Instance?.Hide();
            for(int i = 0; i < Emblems.Count; ++i)
                Emblems[i].OnOpen(false);
            ChestAnimator.SetBool(AnimatorParamShowingRewards, false);
            ChestAnimator.SetBool(AnimatorParamOpen, false);
            ModalStates.Instance.Clear(ModalState.StoreWeeklyChest);
            // Openability is checked again after the rewards are applied, so the button reflects
            // the new cooldown.
            bool canOpen = ClientController.Instance.SStoreWeeklyChest.CanOpen() == null;
            ProxyButton.VerifySetButtonInteractable(OpenButton, canOpen);
        }
        
        private void onTileOrOpenButtonStateTransition(XButton.EState state)
        {
            // State events that arrive while the component is disabled are ignored, which leaves
            // the animator untouched.
            if (isActiveAndEnabled == false) { return; }
            var highlight = state == XButton.EState.Highlighted || state == XButton.EState.Pressed;
            ChestAnimator.SetBool(AnimatorParamPointerEnter, highlight);
        }

        private void onTileButtonClick(UnityEngine.EventSystems.BaseEventData eventData)
        {
            if (isActiveAndEnabled == false) { return; }
            zoom();
        }
    }
}
