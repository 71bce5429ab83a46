using BrisaTec.Util;

namespace BrisaTec.Ccg.Tests
{
    /// <summary>The daily mission jobs of DailyMissionsPanel (reroll, claim) on a stand-alone client.</summary>
    [Collection("Engine")]
    public class MissionJobTests
    {
        static readonly GUID WinGames = (GUID)0x01a4cbdae96f5655ul;   // Daily: win 3 games

        /// <summary>A player who has unlocked daily missions (a reward earned early in the game).</summary>
        static void Unlocked(PlayerSaveData save)
        {
            save.SetFlag(PlayerDataStatusFlags.DailyMissionsUnlocked);
        }

        /// <summary>An unlocked player holding WinGames at the given progress, refreshed today.</summary>
        static Action<PlayerSaveData> Holding(long progress)
        {
            return save =>
            {
                Unlocked(save);
                var state = new SDailyMissionStateCollection();
                state.DailyMissions = new List<SDailyMissionState>
                {
                    new SDailyMissionState(WinGames) { CurrentValue = progress, IsComplete = progress >= 3 }
                };
                state.LastDailyMissionRefresh = new GameSettings().GetLastRewardsRefreshTime(DateTime.UtcNow);
                save.DailyMissionCollection = state;
            };
        }

        /// <summary>DailyMissionsPanel.Reroll.</summary>
        static NetMessage Reroll(ClientController client, GUID mission)
        {
            NetMessage reply = null;
            client.DailyMissionReroll(mission, (message, context) => reply = message);
            return reply;
        }

        /// <summary>DailyMissionsPanel.claim.</summary>
        static NetMessage Claim(ClientController client, GUID mission)
        {
            NetMessage reply = null;
            client.ClaimDailyMissionReward(mission, client, (message, context) =>
            {
                reply = message;
                var claimed = message as DailyMissionClaimResponse_FeCl;
                if (claimed != null && claimed.Rewards != null && claimed.Rewards.Any(r => r.type != Rewards.Type.Gold))
                    client.ApplyRewards(claimed.Rewards, MatchType.None, true);
            });
            return reply;
        }

        static List<GUID> Held(CDailyMissionCollection missions)
        {
            return missions.DailyMissions.Where(m => m.Guid.IsValid).Select(m => m.Guid).ToList();
        }

        static List<GUID> Held(PlayerSaveData save)
        {
            Assert.NotNull(save.DailyMissionCollection);
            return (save.DailyMissionCollection.DailyMissions ?? new List<SDailyMissionState>()).Where(m => m.Guid.IsValid).Select(m => m.Guid).ToList();
        }

        [Fact]
        public void RerollReplacesADailyMissionOncePerDay()
        {
            ClientController client = StandAloneClient.Start(Unlocked);
            Assert.True(client.HasDailyMissionCollection);
            List<GUID> held = Held(client.DailyMissionCollection);
            Assert.Equal(SDailyMissionCollection.MaxDailyMissions, held.Count);
            Assert.True(client.DailyMissionCollection.IsRerollAvailable(client.GameSettings, client.ServerTimeUtc));

            var reply = Reroll(client, held[0]) as DailyMissionRerollResponse_FeCl;

            Assert.NotNull(reply);
            GUID replacement = reply.Mission.Guid;
            Assert.DoesNotContain(replacement, held);
            Assert.NotNull(client.DailyMissionCollection.Get(replacement));
            Assert.Null(client.DailyMissionCollection.Get(held[0]));
            Assert.False(client.DailyMissionCollection.IsRerollAvailable(client.GameSettings, client.ServerTimeUtc));
            PlayerSaveData saved = StandAloneClient.Saved();
            Assert.Contains(replacement, Held(saved));
            Assert.DoesNotContain(held[0], Held(saved));
            Assert.Equal(SDailyMissionCollection.MaxDailyMissions, Held(saved).Count);

            // One reroll a day: the next is refused and changes nothing.
            var refused = Reroll(client, held[1]) as ErrorMessage;
            Assert.NotNull(refused);
            Assert.NotNull(client.DailyMissionCollection.Get(held[1]));
            Assert.Contains(held[1], Held(StandAloneClient.Saved()));
            StandAloneClient.AssertNoErrors();
        }

        [Fact]
        public void ClaimingACompletedMissionPaysItsRewardOnce()
        {
            ClientController client = StandAloneClient.Start(Holding(3));
            int gold = client.Gold;
            Assert.True(client.DailyMissionCollection.Get(WinGames).IsComplete);
            Assert.True(client.HasDailyMissionsToCollect());

            var reply = Claim(client, WinGames) as DailyMissionClaimResponse_FeCl;

            Assert.NotNull(reply);
            int reward = reply.Rewards.GetTotal(Rewards.Type.Gold);
            Assert.True(reward >= 50);
            Assert.Equal(gold + reward, client.Gold);
            Assert.Null(client.DailyMissionCollection.Get(WinGames));
            PlayerSaveData saved = StandAloneClient.Saved();
            Assert.Equal(gold + reward, saved.Gold);
            Assert.DoesNotContain(WinGames, Held(saved));

            // A second claim finds nothing to pay.
            Assert.IsType<ErrorMessage>(Claim(client, WinGames));
            Assert.Equal(gold + reward, client.Gold);
            StandAloneClient.AssertNoErrors();
        }

        [Fact]
        public void AnUnfinishedMissionCannotBeClaimed()
        {
            ClientController client = StandAloneClient.Start(Holding(1));
            int gold = client.Gold;

            var refused = Claim(client, WinGames) as ErrorMessage;

            Assert.NotNull(refused);
            Assert.Equal("DailyMissionIncomplete", refused.Error);
            Assert.Equal(gold, client.Gold);
            Assert.NotNull(client.DailyMissionCollection.Get(WinGames));
            PlayerSaveData saved = StandAloneClient.Saved();
            Assert.Equal(gold, saved.Gold);
            Assert.Contains(WinGames, Held(saved));
        }

        [Fact]
        public void LockedPlayersGetNoDailyMissions()
        {
            ClientController client = StandAloneClient.Start();
            Assert.Empty(Held(client.DailyMissionCollection ?? new CDailyMissionCollection(new SDailyMissionStateCollection())));
        }
    }
}
