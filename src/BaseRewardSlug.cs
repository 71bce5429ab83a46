/*
 * Displays one reward-track level entry. init records the level's data, hides every sub-panel,
 * then shows a claim button, a completed state or a locked preview with progress, depending on how
 * the reward level compares with the player's current level. setRewards maps the level's reward
 * list onto the Rewards slot array in order, picking an icon for each reward type and marking each
 * reward as owned or not. Subclasses supply the claim action, the progress display and what
 * follows showing rewards through the virtual hooks. Index, RewardLevel and LevelRewards only hold
 * values after init has run.
 */
using UnityEngine;
using UnityEngine.UI;
using System;
using BrisaTec;
using BrisaTec.Util;

namespace BrisaTec.Ccg {
public class BaseRewardSlug : XPanel {
  public Image Background;
  public Text Title;
  public GameObject RewardsPanel;
  public PlayerLevelSlugReward[] Rewards;
  public ProgressBar ProgressBar;
  public GameObject ClaimPanel;
  public ProxyButton ClaimButton;
  public GameObject CompletePanel;
  public Text XP;
  public Sprite RewardCoin;
  public Sprite RewardPack;
  public Sprite RewardEssence;
  public Sprite RewardCardback;
  public Sprite RewardEmote;

  /// <summary>
  /// Reward list for this level as passed to init; it may be null or empty, and then no slot is
  /// filled.
  /// </summary>
  protected Rewards rewards;
  private int index;
  private int rewardLevel;

  public RectTransform TooltipParent {
    get;
    protected set;
  }
  public int Index {
    get { return index; }
  }
  public int RewardLevel {
    get { return rewardLevel; }
  }
  public Rewards LevelRewards {
    get { return rewards; }
  }

  /// <summary>
  /// Example: with curLevel 5, an unclaimed level-3 slug holding 100 gold shows its slots and the
  /// claim panel. The same slug shows the complete panel once claimed. A level-7 slug shows an
  /// unclaimed preview and calls updateProgress(5).
  /// </summary>
  protected void init(RectTransform tooltipParent, int index, Color backgroundColor, Rewards rewards, int rewardLevel, Color rewardSocketColor, int curLevel, BitSet claimedRewards) {
    TooltipParent = tooltipParent;
    this.index = index;
    this.rewards = rewards;
    this.rewardLevel = rewardLevel;
    // Every sub-panel starts hidden, so only the branch below decides what becomes visible.
    if (XDebug.Verify(Background != null, default(ParamGuard))) {
      Background.color = backgroundColor;
    }
    if (XDebug.Verify(Title != null, default(ParamGuard))) {
      Title.text = RewardLevel.ToString();
    }
    if (XDebug.Verify(RewardsPanel != null, default(ParamGuard))) {
      RewardsPanel.SetActive(false);
    }
    if (XDebug.Verify(CompletePanel != null, default(ParamGuard))) {
      CompletePanel.SetActive(false);
    }
    if (XDebug.Verify(ClaimPanel != null, default(ParamGuard))) {
      ClaimPanel.SetActive(false);
    }
    if (XDebug.Verify(ProgressBar != null, default(ParamGuard))) {
      ProgressBar.gameObject.SetActive(false);
    }
    if (XDebug.Verify(XP != null, default(ParamGuard))) {
      XP.gameObject.SetActive(false);
    }
    bool rewardHasAny = rewards != null && rewards.Count > 0;
    if (rewardLevel <= curLevel) {
      // A null claimedRewards set counts as nothing claimed.
      bool claimed = claimedRewards != null && claimedRewards.Get(rewardLevel);
      // If RewardsPanel is missing, setRewards is skipped and validity falls back to whether any
      // reward exists. The single & makes the RewardsPanel check run even when there are no
      // rewards.
      bool anyRewardValid = rewardHasAny;
      if (XDebug.Verify(RewardsPanel != null, default(ParamGuard)) & rewardHasAny) {
        anyRewardValid = setRewards(rewards, rewardSocketColor, claimed);
      }
      // Claim is offered only when the level is unclaimed and at least one reward filled a slot. A
      // level with no rewards, or whose rewards were all skipped, goes to the complete panel.
      if (XDebug.Verify(ClaimPanel != null, default(ParamGuard)) && !claimed && rewardHasAny && anyRewardValid) {
        ClaimPanel.SetActive(true);
        ClaimButton.SetButtonClickHandler(onClickClaim);
        // While a GameController exists in the scene, the button is shown but cannot be pressed.
        bool gameInProgress = SceneSingleton<GameController>.Instance != null;
        ClaimButton.Interactable = !gameInProgress;
      } else if (XDebug.Verify(CompletePanel != null, default(ParamGuard))) {
        CompletePanel.SetActive(true);
      }
    } else {
      // Unreached levels show their rewards as not claimed. The result is not needed because no
      // claim panel is offered here.
      if (XDebug.Verify(RewardsPanel != null, default(ParamGuard)) & rewardHasAny) {
        setRewards(rewards, rewardSocketColor, false);
      }
      updateProgress(curLevel);
    }
  }
  protected virtual void onClickClaim() {
  }
  protected virtual void updateProgress(int curLevel) {
  }
  protected virtual void onShownRewards() {
    SceneSingleton<RewardsController>.Instance.Hide();
  }

  /// <summary>
  /// Slots are filled from index 0 up. rewardIndex advances only when a slot accepts a reward, so
  /// rewards with zero value, an invalid GUID, no icon or an ignored type take no slot. Example:
  /// Gold 0, Essence 50, Cards, Cardback puts Essence in slot 0 and Cardback in slot 1, hides slots
  /// from 2 on and returns true.
  /// </summary>
  protected bool setRewards(Rewards rewards, Color rewardSocketColor, bool claimed) {
    if (!XDebug.Verify(rewards != null, default(ParamGuard))) { return false; }
    int rewardIndex = 0;
    foreach (Rewards.Reward reward in rewards) {
      switch (reward.type) {
        case BrisaTec.Ccg.Rewards.Type.Gold:
          if (reward.value.iValue > 0) {
            if (XDebug.Verify(Rewards[rewardIndex] != null && Rewards[rewardIndex].SetReward(this, rewardIndex, RewardCoin, reward.value.iValue, rewardSocketColor, claimed), default(ParamGuard))) {
              rewardIndex++;
            }
          }
          break;
        case BrisaTec.Ccg.Rewards.Type.Essence:
          if (reward.value.iValue > 0) {
            if (XDebug.Verify(Rewards[rewardIndex] != null && Rewards[rewardIndex].SetReward(this, rewardIndex, RewardEssence, reward.value.iValue, rewardSocketColor, claimed), default(ParamGuard))) {
              rewardIndex++;
            }
          }
          break;
        case BrisaTec.Ccg.Rewards.Type.Item:
          GUID itemGuid = new GUID(reward.value.ulValue);
          Sprite itemSprite = GlobalSingleton<GameDatabase>.Instance.GetSpriteFromItemGuid(itemGuid);
          if (reward.value.iValue > 0) {
            if (XDebug.Verify(Rewards[rewardIndex] != null && itemSprite != null && Rewards[rewardIndex].SetReward(this, rewardIndex, itemSprite, reward.value.iValue, rewardSocketColor, claimed), default(ParamGuard))) {
              rewardIndex++;
            }
          }
          break;
        case BrisaTec.Ccg.Rewards.Type.PlayerModifier:
          GUID modifierGuid = new GUID(reward.value.ulValue);
          if (XDebug.Verify(modifierGuid != GUID.Invalid && Rewards[rewardIndex] != null, default(ParamGuard))) {
            // A claimed level shows every reward as owned; otherwise the player's unlocked relics
            // decide.
            bool modifierUnlocked = claimed || GlobalSingleton<ClientController>.Instance.UnlockedRelics.Contains(modifierGuid);
            Sprite modifierIcon = PathIcon.LoadIcon(modifierGuid, "_normal");
            if (XDebug.Verify(modifierIcon != null && Rewards[rewardIndex].SetReward(this, rewardIndex, modifierIcon, modifierUnlocked), default(ParamGuard))) {
              rewardIndex++;
            }
          }
          break;
        case BrisaTec.Ccg.Rewards.Type.Portrait:
          GUID portraitGuid = new GUID(reward.value.ulValue);
          if (XDebug.Verify(portraitGuid != GUID.Invalid && Rewards[rewardIndex] != null, default(ParamGuard))) {
            bool portraitUnlocked = claimed || GlobalSingleton<ClientController>.Instance.PlayerData.UnlockedPlayerPortraits.Contains(portraitGuid);
            if (Rewards[rewardIndex].SetPortraitReward(this, rewardIndex, portraitGuid, portraitUnlocked)) {
              rewardIndex++;
            }
          }
          break;
        case BrisaTec.Ccg.Rewards.Type.Cardback:
          GUID cardbackGuid = new GUID(reward.value.ulValue);
          if (XDebug.Verify(cardbackGuid != GUID.Invalid && Rewards[rewardIndex] != null, default(ParamGuard))) {
            bool cardbackUnlocked = claimed || GlobalSingleton<ClientController>.Instance.PlayerData.UnlockedCardbacks.Contains(cardbackGuid);
            if (Rewards[rewardIndex].SetReward(this, rewardIndex, RewardCardback, cardbackUnlocked)) {
              rewardIndex++;
            }
          }
          break;
        case BrisaTec.Ccg.Rewards.Type.Emote:
          GUID emoteGuid = new GUID(reward.value.ulValue);
          if (XDebug.Verify(emoteGuid != GUID.Invalid && Rewards[rewardIndex] != null, default(ParamGuard))) {
            EmoteData emote = MTSingleton<WorldDatabase>.Instance.GetEmote(emoteGuid);
            if (XDebug.Verify(emote != null && emote.Icon != GUID.Invalid, default(ParamGuard))) {
              // Default emotes count as owned, and a null inventory counts as not owning the
              // emote.
              bool emoteOwned = claimed || emote.Default || (GlobalSingleton<ClientController>.Instance.Inventory != null && GlobalSingleton<ClientController>.Instance.Inventory.HasEmote(emoteGuid));
              if (Rewards[rewardIndex].SetEmoteReward(this, rewardIndex, emote.Icon, emoteOwned)) {
                rewardIndex++;
              }
            }
          }
          break;
        case BrisaTec.Ccg.Rewards.Type.ScheduledWildCard:
          CardSet cardSet;
          CardRarity cardRarity;
          int wildCardQuantity;
          int value = reward.value.iValue;
          // The icon comes from the unpacked set and rarity with the Clear mana type, and the
          // count passed to the slot is the reward's iValue.
          if (XDebug.Verify(BrisaTec.Ccg.Rewards.UnpackScheduledWildCard(reward, out cardSet, out cardRarity, out wildCardQuantity), default(ParamGuard))) {
            Sprite cardSprite = GlobalSingleton<GameDatabase>.Instance.GetWildCardIcon(cardSet, cardRarity, ManaType.Clear);
            if (reward.value.iValue > 0) {
              if (XDebug.Verify(Rewards[rewardIndex] != null && cardSprite != null && Rewards[rewardIndex].SetReward(this, rewardIndex, cardSprite, value, rewardSocketColor, claimed), default(ParamGuard))) {
                rewardIndex++;
              }
            }
          }
          break;
        // These types are not displayed and take no slot.
        case BrisaTec.Ccg.Rewards.Type.Cards:
        case BrisaTec.Ccg.Rewards.Type.Emblem:
        case BrisaTec.Ccg.Rewards.Type.PortraitFlair:
        case BrisaTec.Ccg.Rewards.Type.Premium:
        case BrisaTec.Ccg.Rewards.Type.MaxTrickleGoldPerDayReached:
          break;
      }
    }
    // Slots left over after the loop are hidden. The panel and the return value both report
    // whether any slot was filled.
    bool rewardsVisible = (rewardIndex > 0);
    for (; rewardIndex < Rewards.Length; rewardIndex++) {
      if (XDebug.Verify(Rewards[rewardIndex] != null, default(ParamGuard))) {
        Rewards[rewardIndex].gameObject.SetActive(false);
      }
    }
    RewardsPanel.SetActive(rewardsVisible);
    return rewardsVisible;
  }
}

} // namespace BrisaTec.Ccg
