/*
 * Shows the brawl entry panel. Show fills the rules text from a reward preview and sets the play
 * button to start a new brawl or continue a saved one. Both actions first pass through the
 * coin-limit warning and only proceed when its callback reports true.
 */
using UnityEngine;
using UnityEngine.UI;
using System;
using BrisaTec;
using BrisaTec.Util;

namespace BrisaTec.Ccg {
public class BrawlPanel : BrisaTec.Util.XBandPanel<BrawlPanel> {
  public ProxyButton OkButton;
  public ProxyButton CancelButton;
  public Text Rules;

  /// <summary>
  /// Each Show restores interaction, which the start and continue paths turn off. It also rebuilds
  /// the button and the text from current client state.
  /// </summary>
  public override void Show(bool immediate = false, System.Object param = null) {
    base.Show(immediate, param);
    Interactable = true;
    initPlayButton();
    MonoBehaviourUtil.SetGameObjectActive(CancelButton, false);
    updateRulesText();
  }
  private void updateRulesText() {
    if (XDebug.Verify(Rules != null, default(ParamGuard))) {
      GameSettings gameSettings = MTSingleton<StandaloneSettingsHandle>.Instance.ServerSettings.GameSettings;
      int goldLimit;
      bool coinLimitReached;
      int brawlRewardsGold, brawlRewardsEmblem, brawlBonusSingleCard;
      Brawl.GetRewardsPreview(MTSingleton<StandaloneSettingsHandle>.Instance.ServerSettings, GlobalSingleton<ClientController>.Instance.PlayerData, out goldLimit, out coinLimitReached, out brawlRewardsGold, out brawlRewardsEmblem, out brawlBonusSingleCard);
      GameDatabase.UIData uiData = GameDatabase.UiData;
      // The highlight colour marks the cost text once the coin limit is reached.
      Color32 emeraldsTextColor = coinLimitReached ? uiData.UiCostHighlightColor : uiData.UiCostLowlightColor;
      // The emblem line appears only for a positive emblem reward. The single-card line appears
      // for zero or more and is hidden only for a negative value.
      string emblemRulesText = brawlRewardsEmblem > 0 ? Localization.GetFormatted("RulesEmblem20", brawlRewardsEmblem) : "";
      string singleCardRulesText = brawlBonusSingleCard >= 0 ? Localization.GetFormatted("RulesSingleCard20", brawlBonusSingleCard, gameSettings.DailyWinRewards) : "";
      Rules.text = Localization.GetFormatted("Brawl_Description", 
        brawlRewardsGold, goldLimit,
        emeraldsTextColor.ToHtmlColorString(), 
        emblemRulesText, 
        singleCardRulesText);
    }
  }
  private void initPlayButton() {
    if (XDebug.Verify(OkButton != null, default(ParamGuard))) {
      if (GlobalSingleton<ClientController>.Instance.BrawlGameInProgress) {
        OkButton.SetButtonClickHandler(continueBrawl);
        OkButton.Text = "Continue";
      } else {
        OkButton.SetButtonClickHandler(startBrawl);
        OkButton.Text = "PLAY";
      }
    }
  }
  private void startBrawl() {
    ShowCoinLimitWarningIfNeeded(SceneSingleton<MainMenu2>.Instance.LoadInPanelParent, (bool continueAnyway) => {
      if (continueAnyway) {
        // Interaction is switched off before starting, and in this file only Show switches it back
        // on.
        Interactable = false;
        GlobalSingleton<ClientController>.Instance.BeginSinglePlayerBrawl();
      }
    });
  }
  private void continueBrawl() {
    ShowCoinLimitWarningIfNeeded(SceneSingleton<MainMenu2>.Instance.LoadInPanelParent, (bool continueAnyway) => {
      if (continueAnyway) {
        Interactable = false;
        // When the saved-game call completes, the button is rebuilt so its label and handler
        // follow the current BrawlGameInProgress value.
        GlobalSingleton<ClientController>.Instance.ContinueSavedGame(() => initPlayButton());
      }
    });
  }

  /// <summary>
  /// Recomputes the reward preview and passes only goldLimit to CoinLimitWarning, which answers
  /// through callback.
  /// </summary>
  public static void ShowCoinLimitWarningIfNeeded(Transform parent, Action<bool> callback) {
    int goldLimit;
    bool coinLimitReached;
    int brawlRewardsGold, brawlRewardsEmblem, brawlBonusSingleCard;
    Brawl.GetRewardsPreview(MTSingleton<StandaloneSettingsHandle>.Instance.ServerSettings, GlobalSingleton<ClientController>.Instance.PlayerData, out goldLimit, out coinLimitReached, out brawlRewardsGold, out brawlRewardsEmblem, out brawlBonusSingleCard);
    CoinLimitWarning.ShowIfNeeded(goldLimit, parent, callback);
  }
}

} // namespace BrisaTec.Ccg
