/*
 * Shows a warning panel before a gold gain that would push the player past their gold cap, and
 * reports the player's choice through a callback. ShowIfNeeded decides whether to show the panel,
 * Init fills in the text and wires the buttons, and Show registers the panel as a modal state.
 * Both buttons lead to OnOptionClicked, which may store a hide-until time in PlayerPrefs, closes
 * the panel, invokes the callback and clears the modal state. The static CalculateGoldRewardMax
 * overloads estimate the largest gold a loot table or rewards object can give.
 */
using System;
using System.Collections.Generic;
using BrisaTec;
using BrisaTec.Util;
using UnityEngine;
using UnityEngine.UI;

namespace BrisaTec.Ccg {

    /// <summary>
    /// This class defines the warning that the user is about to exceed their gold limits
    /// that is used when the user attempts to buy a booster pack.
    /// </summary>
    public class CoinLimitWarning : XPanel {
        #region Fields and Properties

        public ProxyToggle HideForDaysToggle;
        public ProxyToggle HideForeverToggle;
        public ProxyButton OkayButton;
        public ProxyButton CancelButton;
        public Text Text;
        
        /// <summary>
        /// Set once in Init and invoked at most once, because IsDismissed blocks later clicks.
        /// </summary>
        private Action<bool> Callback;
        private bool IsDismissed;
        /// <summary>
        /// PlayerPrefs key holding the hide-until time as a millisecond timestamp string.
        /// </summary>
        private const string PlayerPrefsHideKey = "CoinLimitWarningHide";

        #endregion

        #region Functions

        /// <summary>
        /// Show the warning if the gold change would exceed the limit; otherwise invoke the callback right away.
        /// </summary>
        public static void ShowIfNeeded(int goldDelta, Transform parent, Action<bool> callback) {
            var hideTimestampString = PlayerPrefs.GetString(PlayerPrefsHideKey);
            var hideDate = DateTime.MinValue;
            // If the stored value does not parse, hideDate stays DateTime.MinValue, so the hide
            // period counts as expired.
            if (hideTimestampString != null && Int64.TryParse(hideTimestampString, out long hideTimestamp)) {
                hideDate = XTime.TimestampMillisecondsToDateTime(hideTimestamp);
            }

            var cc = GlobalSingleton<ClientController>.Instance;
            // Example: with 900 gold, a delta of 200 and a max of 1000, 1100 > 1000, so the panel
            // is shown. When it is not shown, the callback gets true as if Okay were chosen.
            if (DateTime.UtcNow > hideDate && cc.PlayerData.Gold + goldDelta > cc.PlayerData.MaxGold()) {
                CoinLimitWarning warning = Instantiate(GlobalSingleton<GameDatabase>.Instance.prefabs.CoinLimitWarning, parent);
                warning.Init(callback);
                warning.Show(false);
            }
            else {
                callback?.Invoke(true);
            }
        }

        private void Init(Action<bool> callback) {
            Callback = callback;

            if (XDebug.Verify(Text != null)) {
                var cc = GlobalSingleton<ClientController>.Instance;
                // Players already at or above the cap get the "Max" text instead of the regular
                // one.
                var key = cc.PlayerData.Gold >= cc.PlayerData.MaxGold() ? "CoinLimitWarningTextMax" : "CoinLimitWarningText";
                Text.text = Localization.GetFormatted(key, 
                    Localization.GetFormattedNumber(GlobalSingleton<ClientController>.Instance.PlayerData.Gold),
                    Localization.GetFormattedNumber(cc.PlayerData.MaxGold()));
            }

            ProxyButton.VerifySetButtonClickHandler(OkayButton, OnOkayClicked);
            ProxyButton.VerifySetButtonClickHandler(CancelButton, OnCancelClicked);
        }

        public override void Show(bool immediate = false) {
            base.Show(immediate);
            // OnCancelClicked is passed to the modal state, so closing through the modal state
            // counts as Cancel.
            ModalStates.Instance.Set(ModalState.CointLimitWarning, this, OnCancelClicked);
        }

        void OnOkayClicked() {
            OnOptionClicked(true);
        }

        void OnCancelClicked() {
            OnOptionClicked(false);
        }

        void OnOptionClicked(bool isOkay) {
            // This guard stops a second click, or a modal close after a button click, from running
            // the callback again.
            if(!IsDismissed) {
                if (HideForDaysToggle.isOn) {
                    // "Hide for days" sets the hide time three days ahead, while "hide forever"
                    // sets it 36500 days ahead. If both toggles are on, the days option wins.
                    PlayerPrefs.SetString(PlayerPrefsHideKey, XTime.ToTimestampMilliseconds(DateTime.UtcNow + TimeSpan.FromDays(3)).ToString());
                }
                else if (HideForeverToggle.isOn) {
                    // Just put some date far in the future.
                    PlayerPrefs.SetString(PlayerPrefsHideKey, XTime.ToTimestampMilliseconds(DateTime.UtcNow + TimeSpan.FromDays(36500)).ToString());
                }
                Hide(false);
                Callback?.Invoke(isOkay);

                ModalStates.Instance.Clear(ModalState.CointLimitWarning, this);
                IsDismissed = true;
            }
        }

        /// <summary>
        /// Clear preferences from this feature. Meant to be used for playtesting.
        /// </summary>
        public static void ClearPreferences() {
            PlayerPrefs.DeleteKey(PlayerPrefsHideKey);

        }

        /// <summary>
        /// Calculate the total max number of golds for the specified loot table.
        /// </summary>
        public static int CalculateGoldRewardMax(LootTable lootTable) {
            return CalculateGoldRewardMax(lootTable, DateTime.UtcNow, new HashSet<LootTable>());
        }

        /// <summary>
        /// The seen set makes sure each table is counted once. A table that is already in the set
        /// fails Verify and adds 0. An entry counts only while now lies strictly between DateBegin
        /// and DateEnd. Pick-all gold entries add up, but pick-one entries give only their largest
        /// value. Example: pick-all 50 and 30 plus pick-one 100 and 200 gives 80 + 200 = 280.
        /// </summary>
        static int CalculateGoldRewardMax(LootTable lootTable, DateTime now, HashSet<LootTable> seen) {
            int answer = 0;
            if (XDebug.Verify(seen.Add(lootTable))) {
                if (lootTable.PickAllEntries != null) {
                    foreach (var e in lootTable.PickAllEntries) {
                        if (now > e.DateBegin && now < e.DateEnd && e.Guid == Item.Gold) {
                            answer += e.QuantityMax;
                        }
                    }
                }

                if (lootTable.PickOneEntries != null) {
                    var max = 0;
                    foreach (var e in lootTable.PickOneEntries) {
                        if (now > e.DateBegin && now < e.DateEnd && e.Guid == Item.Gold) {
                            max = XMath.Max(max, e.QuantityMax);
                        }
                    }
                    answer += max;
                }
            }
            return answer;
        }

        /// <summary>
        /// Calculate the total max number of gold from specified rewards object.
        /// </summary>
        public static int CalculateGoldRewardMax(Rewards rewards) {
            // A null rewards object counts as no gold.
            if(rewards == null) { return 0; }
            return rewards.GetTotal(Rewards.Type.Gold);
        }

        #endregion
    }
}
