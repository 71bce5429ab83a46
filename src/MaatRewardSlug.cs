/*
 * Shows one Maat level's rewards in the player Maat panel and handles claiming them. SetData
 * stores the panel and level data, picks alternating colors by level parity and hands rewards, the
 * current Maat index and the claimed bitset to the base init. updateProgress gives the next level
 * after the current one a progress bar and labels other levels with their Maat threshold. A claim
 * locks the panel, may show a coin-limit warning, then sends the request; the response marks the
 * level in the claimed bitset, applies and shows the rewards, and onShownRewards refreshes the
 * scroll and unlocks the panel. Each path that ends a claim after the panel is locked makes it
 * interactable again.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

using BrisaTec;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{	
public class MaatRewardSlug : BaseRewardSlug
{
    private PlayerMaatPanel panel;
    private PlayerMaatData data;

    public PlayerMaatData Data { get { return data; } }
   
    //
    // Instance Methods
    //

    public void SetData(PlayerMaatPanel panel, int index, PlayerMaatData data)
    {
        // Nothing is stored when any input is missing, leaving the slug's panel and data unset.
        if (!XDebug.Verify(panel != null && data != null && GlobalSingleton<ClientController>.IsInstantiated))
        {
            return;
        }

        this.panel = panel;
        this.data = data;

        var maatLevel = data.Index;
        var currentMaatLevel = GlobalSingleton<ClientController>.Instance.MaatIndex;
        var claimedMaatRewards = GlobalSingleton<ClientController>.Instance.ClaimedMaatRewards;
        // Odd levels take the 0 colors and even levels the 1 colors, so neighbouring slugs
        // alternate: level 3 gets MaatRewardSlugBackground0, level 4 gets
        // MaatRewardSlugBackground1.
        var rewardSlugBackgroundColor = (maatLevel % 2 == 1) ? panel.MaatRewardSlugBackground0 : panel.MaatRewardSlugBackground1;
        var rewardSlugRewardSocketColor = (maatLevel % 2 == 1) ? panel.MaatRewardSlugRewardSocket0 : panel.MaatRewardSlugRewardSocket1;

        init(panel.TooltipParent, index, rewardSlugBackgroundColor, data.Rewards, maatLevel, rewardSlugRewardSocketColor, currentMaatLevel, claimedMaatRewards);
    }

    protected override void updateProgress(int curLevel)
    {
        var data = Data;
        if (!XDebug.Verify(data != null))
        {
            return;
        }
        // Only the slug right after the current level gets a bar, and only once curLevel is
        // positive: with curLevel 4, the slug whose RewardLevel is 5.
        if (curLevel > 0 && RewardLevel == curLevel + 1)
        {
            if (XDebug.Verify(ProgressBar != null) &&
                RewardLevel < MTSingleton<WorldDatabase>.Instance.MaxMaatIndex)
            {
                ProgressBar.gameObject.SetActive(true);

                var lastIndex                   = MTSingleton<WorldDatabase>.Instance.GetPlayerMaatData(curLevel).Maat;
                var curMaat                     = data.Maat;
                var currentMaat                 = GlobalSingleton<ClientController>.Instance.Maat;
                // The bar spans the Maat between the current level's threshold and this level's;
                // with thresholds 1000 and 1500 and the player at 1200, goal is 500 and progress
                // 200, and at 1700 progress clamps to 500.
                var goal                        = curMaat - lastIndex;
                var curProgress                 = XMath.Clamp(currentMaat - lastIndex, 0, goal);

                ProgressBar.MaximumValue = goal;
                ProgressBar.CurrentValue = curProgress;
            }
        }
        else if (XDebug.Verify(XP != null))
        {
            XP.gameObject.SetActive(true);
            XP.text = Localization.GetFormatted("MaatRewardSlugXP", Localization.GetFormattedNumber(data.Maat));
        }
    }

    protected override void onClickClaim()
    {
        if (!XDebug.Verify(panel != null))
        {
            return;
        }

        var claimedMaatRewards = GlobalSingleton<ClientController>.Instance.ClaimedMaatRewards;

        // A null bitset means nothing has been claimed, so the claim proceeds; an already set bit
        // stops it before the panel is locked.
        if (!XDebug.Verify(claimedMaatRewards == null || !claimedMaatRewards.Get(RewardLevel)))
        {
            return;
        }

        // The panel stays locked through the warning and the server round trip, and is unlocked by
        // the decline branch, the response's error paths, or onShownRewards.
        panel.Interactable = false;

        int goldReward = 0;
        PlayerMaatData data = MTSingleton<WorldDatabase>.Instance.GetPlayerMaatData(RewardLevel);
        if (data != null)
        {
            // The warning's gold amount comes from the database entry for RewardLevel; without an
            // entry it is checked with 0.
            goldReward = CoinLimitWarning.CalculateGoldRewardMax(data.Rewards);
        }

        CoinLimitWarning.ShowIfNeeded(goldReward, SceneSingleton<MainMenu2>.Instance?.LoadInPanelParent,
            (continueAnyway) =>
            {
                if (continueAnyway)
                {
                    // The handler id travels with the claim request so the server's reply is
                    // routed to onClaimRewardResponse.
                    var handlerId = GlobalSingleton<ClientController>.Instance.RegisterMessageHandler(panel, onClaimRewardResponse);
                    ClientController.SendEx(new MaatRewardClaim_ClFe(handlerId, RewardLevel));
                }
                else
                {
                    // if the user chooses not to claim and stays on the screen, unlock the reward panel again
                    panel.Interactable = true;
                }
            }
        );  
    }

    protected override void onShownRewards()
    {
        // After the reward display ends, the scroll is rebuilt so this level shows as claimed, and
        // profile cues update only when the main menu and its profile exist.
        base.onShownRewards();

        panel.RefreshMaatRewardScroll();

        // re-enable after being disabled after receiving the message and ending the animation 
        panel.Interactable = true;
        
        if (SceneSingleton<MainMenu2>.IsInstantiated &&
            SceneSingleton<MainMenu2>.Instance.PlayerProfile != null)
        {
            SceneSingleton<MainMenu2>.Instance.PlayerProfile.UpdateCues();
        }
    }

    private void onClaimRewardResponse(NetMessage untypedMessage, ResponseTable.CallbackContext callbackContext)
    {
        // On a server error the bitset is left untouched and the panel is unlocked so the player
        // can try again.
        if (untypedMessage.EMessage == EMessage.Error)
        {
            var errorMessage = untypedMessage as ErrorMessage;
            XDebug.LogWarning("onClaimRewardResponse - Error from server " + (errorMessage != null ? errorMessage.Error : "<not error message type>"));
            panel.Interactable = true;
            return;
        }
        
        var rewardsMessage = untypedMessage as MaatRewardClaim_FeCl;
        if (!XDebug.Verify(rewardsMessage != null && rewardsMessage.Rewards != null))
        {
            panel.Interactable = true;
            return;
        }
        
        // Sizing the bitset to MaxMaatIndex + 1 gives indices 0 through MaxMaatIndex, so setting
        // RewardLevel stays in range even if the database grew since the set was made.
        int newSize = MTSingleton<WorldDatabase>.Instance.MaxMaatIndex + 1;
        if (GlobalSingleton<ClientController>.Instance.ClaimedMaatRewards == null)
        {
            GlobalSingleton<ClientController>.Instance.PlayerData.ClaimedMaatRewards = new BitSet(newSize);
        }
        else
        {
            GlobalSingleton<ClientController>.Instance.PlayerData.ClaimedMaatRewards.Resize(newSize);
        }

        GlobalSingleton<ClientController>.Instance.ClaimedMaatRewards.Set(RewardLevel);
        
        // onShownRewards is passed as the completion callback, so the panel refresh and unlock
        // wait until the rewards display has finished.
        RewardsController.Instantiate(null, rewardsMessage.Rewards, onShownRewards);
        GlobalSingleton<ClientController>.Instance.ApplyRewards(rewardsMessage.Rewards, MatchType.None, true);
        SceneSingleton<RewardsController>.Instance.Show();
    }
}

} // namespace BrisaTec.Ccg
