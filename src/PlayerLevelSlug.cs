/*
 * Shows one player level's row in the level rewards list and lets the player claim that level's
 * rewards. SetData stores the panel and level data and passes alternating colors and claim state
 * to the base slug's init; updateProgress, onClickClaim and onShownRewards override the base
 * slug's hooks. A claim disables the panel, may show a coin-limit warning, and sends a
 * LevelUpRewardClaim request. On the response, the level is marked claimed locally and the rewards
 * are applied and shown. onShownRewards then re-enables the panel once the rewards have been
 * displayed.
 */
using BrisaTec.Util;
using UnityEngine;

using ClientController = BrisaTec.Ccg.ClientController;
using MainMenu2 = BrisaTec.Ccg.MainMenu2;
using WorldDatabase = BrisaTec.Ccg.WorldDatabase;

namespace BrisaTec.Ccg
{
    public class PlayerLevelSlug : BaseRewardSlug
    {
        private PlayerLevelsPanel panel;
        private PlayerLevelData levelData;

        public PlayerLevelsPanel Panel
        {
            get { return panel; }
        }

        public PlayerLevelData LevelData
        {
            get { return levelData; }
        }

        public void SetData(PlayerLevelsPanel panel, int index, PlayerLevelData data)
        {
            // If any input is missing, the slug is left without a panel or data, so later calls
            // that check them return early.
            if (!XDebug.Verify(panel != null && data != null && ClientController.IsInstantiated))
            {
                return;
            }

            this.panel = panel;
            levelData = data;

            int level = data.Level;
            int playerLevel = panel.Level;
            var claimedLevelRewards = ClientController.Instance.ClaimedLevelRewards;

            // Odd levels use the 0 colors and even levels the 1 colors, so rows alternate; level
            // 3, for example, gets PlayerLevelSlugBackground0.
            Color background = ((level % 2) == 1) ? panel.PlayerLevelSlugBackground0 : panel.PlayerLevelSlugBackground1;
            Color rewardSocket = ((level % 2) == 1) ? panel.PlayerLevelSlugRewardSocket0 : panel.PlayerLevelSlugRewardSocket1;

            init(panel.TooltipParent, index, background, data.Rewards, level, rewardSocket, playerLevel, claimedLevelRewards);
        }

        override protected void updateProgress(int curLevel)
        {
            var data = LevelData;

            if (!XDebug.Verify(data != null))
            {
                return;
            }

            // Only the row right after the current level shows a progress bar, and only below the
            // maximum level. Other rows show the XP threshold text, and the next row at the
            // maximum level shows neither.
            if (curLevel > 0 && RewardLevel == curLevel + 1)
            {
                if (XDebug.Verify(ProgressBar != null) && RewardLevel < WorldDatabase.Instance.MaxPlayerLevel)
                {
                    ProgressBar.gameObject.SetActive(true);

                    int prevXp = WorldDatabase.Instance.GetPlayerLevelData(curLevel).Experience;
                    int nextXp = data.Experience;
                    int clientXp = ClientController.Instance.Experience;

                    // Progress is measured within the level's band. With prev 1000, next 1500 and
                    // client 1200, the bar shows 200 out of 500; client XP below 1000 shows 0, and
                    // above 1500 shows full.
                    int levelDiffXp = nextXp - prevXp;
                    int playedXp = XMath.Clamp(clientXp - prevXp, 0, levelDiffXp);

                    ProgressBar.MaximumValue = levelDiffXp;
                    ProgressBar.CurrentValue = playedXp;
                }
            }
            else
            {
                if (XDebug.Verify(XP != null))
                {
                    XP.gameObject.SetActive(true);
                    XP.text = Localization.GetFormatted("PlayerLevelSlugXP", Localization.GetFormattedNumber(data.Experience));
                }
            }
        }

        override protected void onClickClaim()
        {
            if (!XDebug.Verify(panel != null))
            {
                return;
            }

            // Blocks a claim for a level already set in the claimed bitset. A null bitset means
            // nothing has been claimed yet.
            if (XDebug.Verify(ClientController.Instance.ClaimedLevelRewards == null || !ClientController.Instance.ClaimedLevelRewards.Get(RewardLevel)))
            {
                // Stays off until the player cancels the coin warning, the response fails, or the
                // rewards have been shown.
                panel.Interactable = false;

                int goldRewards = 0;
                var levelData = WorldDatabase.Instance.GetPlayerLevelData(RewardLevel);
                if (levelData != null)
                {
                    goldRewards = CoinLimitWarning.CalculateGoldRewardMax(levelData.Rewards);
                }
                CoinLimitWarning.ShowIfNeeded(goldRewards, MainMenu2.Instance?.LoadInPanelParent, (continueAnyway) =>
                {
                    if (continueAnyway)
                    {
                        // The handler is registered against the panel before sending, and its id
                        // travels with the request so the response reaches onClaimRewardResponse.
                        ulong handlerId = ClientController.Instance.RegisterMessageHandler(panel, onClaimRewardResponse);
                        ClientController.SendEx(new LevelUpRewardClaim_ClFe(handlerId, RewardLevel));
                    }
                    else
                    {
                        panel.Interactable = true;
                    }
                });
            }
        }

        override protected void onShownRewards()
        {
            base.onShownRewards();

            // Rebuilds the level list so this row shows its claimed state, then lets the panel
            // take input again.
            panel.RefreshPlayerLevelScroll();
            panel.Interactable = true;

            if (MainMenu2.IsInstantiated && MainMenu2.Instance.PlayerProfile != null)
            {
                MainMenu2.Instance.PlayerProfile.UpdateCues();
            }
        }

        private void onClaimRewardResponse(NetMessage untypedMessage, ResponseTable.CallbackContext callbackContext)
        {
            LevelUpRewardClaim_FeCl message = untypedMessage as LevelUpRewardClaim_FeCl;

            if (!XDebug.Verify(message != null && message.Rewards != null))
            {
                panel.Interactable = true;
                return;
            }

            // Levels index the bitset directly, so it holds MaxPlayerLevel + 1 bits to cover the
            // top level. The bit is set locally so the row shows as claimed without reloading
            // player data.
            int count = WorldDatabase.Instance.MaxPlayerLevel + 1;
            if (ClientController.Instance.ClaimedLevelRewards == null)
            {
                ClientController.Instance.PlayerData.ClaimedLevelRewards = new BitSet(count);
            }
            else
            {
                ClientController.Instance.ClaimedLevelRewards.Resize(count);
            }
            ClientController.Instance.ClaimedLevelRewards.Set(RewardLevel);

            // onShownRewards is passed as the callback for when the rewards display finishes, and
            // it re-enables the panel.
            RewardsController.Instantiate(null, message.Rewards, onShownRewards);
            ClientController.Instance.ApplyRewards(message.Rewards, MatchType.None, awardCurrency: true);
            RewardsController.Instance.Show();
        }
    }
}
