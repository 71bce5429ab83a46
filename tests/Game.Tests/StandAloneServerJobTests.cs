using BrisaTec.Ccg.Start;
using BrisaTec.Util;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;

namespace BrisaTec.Ccg.Tests
{
    /// <summary>
    /// What the server does for a player, done on the stand-alone profile: a game's result and its
    /// daily mission progress, faction missions, level, Maat and auto-unmake claims, login notices
    /// and the store's updates to the top bar.
    /// </summary>
    [Collection("Engine")]
    public class StandAloneServerJobTests
    {
        static readonly GUID WinGames = (GUID)0x01a4cbdae96f5655ul;   // Daily: win 3 games

        /// <summary>A profile (changed by edit first) taken from the start to the main menu in stand-alone.</summary>
        static ClientController MainMenuClient(Action<PlayerSaveData> edit)
        {
            Engine.Fresh();
            CardDatabase.Instantiate();
            _ = WorldDatabase.Instance;
            PlayerPrefs.SetString("PlayerName", StandAloneClient.Profile);
            PlayerSaveData save = PlayerSaveData.LoadLast();
            edit(save);
            save.Save(false);
            Assert.Equal(0, Program.Run(standAlone: true, maxFrames: 3600));
            ClientController client = ClientController.Instance;
            Assert.True(Engine.RunUntil(() => client.HasPlayerData && client.HasDecklist && !client.IsSceneChanging, 30));
            return client;
        }

        /// <summary>A brawl the opponent concedes, left by the end-of-game screen's main menu button.</summary>
        static void WinABrawl(ClientController client)
        {
            client.BeginSinglePlayerBrawl();
            Assert.True(Engine.RunUntil(() => GameController.IsGameValid && GameController.Instance.IsGameStarted, 30));
            GameController game = GameController.Instance;
            Player back = game.BackPlayer;
            Assert.True(Engine.RunUntil(() => game.HasTurnBegun && GamePerformer.Instance.PresentationQueueEmpty, 30));
            GamePerformer.Instance.Perform(back, GameAction.BuildConcede(back, 0));
            WinLoseController winLose = game.winLoseController;
            Assert.True(Engine.RunUntil(() =>
            {
                if (SceneSingleton<RewardsController>.IsInstantiated && FullScreenOverlay.Instance.IsClickEnabled)
                    RewardsController.Instance.OnPointerClick(new PointerEventData(EventSystem.current));
                return winLose.LerpToggleButtonPanel.IsOn;
            }, 30), "the end-of-game screen showed no buttons");
            winLose.ButtonLeft.Instance.Click();
            Assert.True(Engine.RunUntil(() => SceneManager.GetActiveScene().name == Globals.MainMenu2SceneName && !client.IsSceneChanging, 30));
        }

        [Fact]
        public void ThreeWonBrawlsAreRecordedAndFinishTheDailyMission()
        {
            ClientController client = MainMenuClient(save =>
            {
                save.SetFlag(PlayerDataStatusFlags.DailyMissionsUnlocked);
                save.DailyMissionCollection = new SDailyMissionStateCollection
                {
                    DailyMissions = new List<SDailyMissionState> { new SDailyMissionState(WinGames) },
                    LastDailyMissionRefresh = new GameSettings().GetLastRewardsRefreshTime(DateTime.UtcNow),
                };
            });

            for (int i = 1; i <= 3; i++)
            {
                WinABrawl(client);
                Assert.Equal(i, client.PlayerData.PlayStats.Wins);
                Assert.Equal(i, client.DailyMissionCollection.Get(WinGames).CurrentValue);
            }
            Assert.Equal(3, client.MatchHistory.Count);
            Assert.All(client.MatchHistory, entry => Assert.True(entry.Result > 0 && entry.MatchType == MatchType.Brawl));
            PlayerSaveData saved = StandAloneClient.Saved();
            Assert.Equal(3, saved.PlayStats.Wins);
            Assert.Equal(3, saved.MatchHistory.Count);
            Assert.Equal(3, client.GetPlayerProfileData().Wins);

            // DailyMissionsPanel's claim.
            Assert.True(client.DailyMissionCollection.Get(WinGames).IsComplete);
            int gold = client.Gold;
            NetMessage reply = null;
            client.ClaimDailyMissionReward(WinGames, client, (message, context) => reply = message);
            var claimed = Assert.IsType<DailyMissionClaimResponse_FeCl>(reply);
            Assert.True(claimed.Rewards.GetTotal(Rewards.Type.Gold) >= 50);
            Assert.Equal(gold + claimed.Rewards.GetTotal(Rewards.Type.Gold), client.Gold);
        }

        [Fact]
        public void LoginHandsOutTheFactionMissionsAndAPickEndsThePickFactionOffer()
        {
            ClientController client = MainMenuClient(save => save.SetFlag(PlayerDataStatusFlags.DailyMissionsUnlocked));
            Assert.Equal(6, client.DailyMissionCollection.FactionMissions.Count);
            Assert.False(client.HasFactionSelected);
            Assert.Equal("QuickLaunch_PickFactionTitle", MainMenu2.Instance.GetQuickLaunchToDisplay().Title);

            // FactionMissionsPanel.setCurrentFaction.
            NetMessage reply = null;
            ClientController.SendEx(new SetOptionMessage(client.RegisterMessageHandler(client, (message, context) => reply = message), "faction", (int)ManaType.Red));

            Assert.IsType<SetOptionMessage>(reply);
            Assert.True(client.HasFactionSelected);
            Assert.NotEqual("QuickLaunch_PickFactionTitle", MainMenu2.Instance.GetQuickLaunchToDisplay()?.Title);
            CDailyMission red = client.DailyMissionCollection.FactionMissions[ManaType.Red];
            Assert.Contains(red, client.DailyMissionCollection.ActiveMissions);
            StandAloneClient.Frame();
            SDailyMissionStateCollection saved = StandAloneClient.Saved().DailyMissionCollection;
            Assert.Equal(ManaType.Red, saved.Faction);
            Assert.Equal(red.Guid, saved.FactionMissions[ManaType.Red].Guid);
        }
    }
}
