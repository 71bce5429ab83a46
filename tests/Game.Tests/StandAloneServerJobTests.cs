/*
 * Takes a fresh engine to the main menu in stand-alone mode, then drives player jobs through the
 * real menus and message handlers. Each test checks both the live client state and the profile
 * that StandAloneClient saved. MainMenuClient edits and saves the profile before Program.Run
 * starts, so each test's setup has to be in place before the start reads it. WinABrawl and Claim
 * are the shared UI paths the tests build on. Every test is in the "Engine" collection, so the
 * tests run one at a time against the global singletons such as ClientController.Instance and
 * GameController.Instance.
 */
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
        /// <summary>
        /// The first test seeds this key into the save and reads its progress back from
        /// DailyMissionCollection, expecting it to be complete after exactly three wins.
        /// </summary>
        static readonly GUID WinGames = (GUID)0x01a4cbdae96f5655ul;   // Daily: win 3 games

        /// <summary>A welcomed profile (changed by edit first) taken from the start to the main menu in stand-alone.</summary>
        static ClientController MainMenuClient(Action<PlayerSaveData> edit)
        {
            // Engine.Fresh clears state left by an earlier test before the profile is created and
            // loaded, so the edit applies only to this run's profile.
            Engine.Fresh();
            StandAloneClient.Welcomed();
            PlayerSaveData save = PlayerSaveData.LoadLast();
            edit(save);
            // The profile is saved before Program.Run so the start loads the edited values, and
            // the error list is cleared so AssertNoErrors only sees errors from this start.
            save.Save(false);
            StandAloneClient.Errors.Clear();
            // Run must return 0 within 3600 frames. After that the client is polled, with a limit
            // of 30, until player data and the decklist are present and no scene change is
            // pending, because the callers click menu buttons right away.
            Assert.Equal(0, Program.Run(standAlone: true, maxFrames: 3600));
            ClientController client = ClientController.Instance;
            Assert.True(Engine.RunUntil(() => client.HasPlayerData && client.HasDecklist && !client.IsSceneChanging, 30));
            return client;
        }

        /// <summary>A brawl the opponent concedes, left by the end-of-game screen's main menu button.</summary>
        static void WinABrawl(ClientController client)
        {
            // The concede is performed only after the game has started, the turn has begun and the
            // presentation queue has drained.
            client.BeginSinglePlayerBrawl();
            Assert.True(Engine.RunUntil(() => GameController.IsGameValid && GameController.Instance.IsGameStarted, 30));
            GameController game = GameController.Instance;
            Player back = game.BackPlayer;
            Assert.True(Engine.RunUntil(() => game.HasTurnBegun && GamePerformer.Instance.PresentationQueueEmpty, 30));
            // Conceding for the back player is what gives the client's own player the win that the
            // callers count.
            GamePerformer.Instance.Perform(back, GameAction.BuildConcede(back, 0));
            WinLoseController winLose = game.winLoseController;
            Assert.True(Engine.RunUntil(() =>
            {
                // On each poll, any rewards overlay is clicked through while it accepts clicks.
                // The loop ends once the end-of-game button panel is toggled on.
                if (SceneSingleton<RewardsController>.IsInstantiated && FullScreenOverlay.Instance.IsClickEnabled)
                    RewardsController.Instance.OnPointerClick(new PointerEventData(EventSystem.current));
                return winLose.LerpToggleButtonPanel.IsOn;
            }, 30), "the end-of-game screen showed no buttons");
            // ButtonLeft leads back to the main menu. The wait ends only when that scene is active
            // and no scene change is pending, so the next brawl or assert starts from a settled
            // menu.
            winLose.ButtonLeft.Instance.Click();
            Assert.True(Engine.RunUntil(() => SceneManager.GetActiveScene().name == Globals.MainMenu2SceneName && !client.IsSceneChanging, 30));
        }

        /// <summary>The slug's claim button, then a click through the rewards shown until done.</summary>
        static void Claim<T>(Component panel, int level, Func<bool> done) where T : BaseRewardSlug
        {
            // The lambda both searches for the slug and stores it in slug. The search repeats
            // until a slug with the wanted RewardLevel exists under the panel.
            T slug = null;
            Assert.True(Engine.RunUntil(() => (slug = panel.GetComponentsInChildren<T>().FirstOrDefault(s => s.RewardLevel == level)) != null, 5));
            slug.ClaimButton.Instance.Click();
            // done is the caller's sign that the claim finished, such as the panel becoming
            // interactable again. Reward overlays are clicked through while waiting for it.
            Assert.True(Engine.RunUntil(() =>
            {
                if (SceneSingleton<RewardsController>.IsInstantiated && FullScreenOverlay.Instance.IsClickEnabled)
                    RewardsController.Instance.OnPointerClick(new PointerEventData(EventSystem.current));
                return done();
            }, 20), "the claim did not complete");
        }

        [Fact]
        public void ThreeWonBrawlsAreRecordedAndFinishTheDailyMission()
        {
            // The save holds WinGames as its only daily mission, with its refresh time taken from
            // GameSettings for the current time, so progress starts at zero.
            ClientController client = MainMenuClient(save =>
            {
                save.SetFlag(PlayerDataStatusFlags.DailyMissionsUnlocked);
                save.DailyMissionCollection = new SDailyMissionStateCollection
                {
                    DailyMissions = new List<SDailyMissionState> { new SDailyMissionState(WinGames) },
                    LastDailyMissionRefresh = new GameSettings().GetLastRewardsRefreshTime(DateTime.UtcNow),
                };
            });

            // Each brawl must raise both the win count and the mission progress by exactly one.
            // After the second brawl, for example, both must equal 2.
            for (int i = 1; i <= 3; i++)
            {
                WinABrawl(client);
                Assert.Equal(i, client.PlayerData.PlayStats.Wins);
                Assert.Equal(i, client.DailyMissionCollection.Get(WinGames).CurrentValue);
            }
            // Each brawl must be recorded as a positive-result Brawl entry. The saved profile and
            // the profile summary must both agree with the in-memory count of 3.
            Assert.Equal(3, client.MatchHistory.Count);
            Assert.All(client.MatchHistory, entry => Assert.True(entry.Result > 0 && entry.MatchType == MatchType.Brawl));
            PlayerSaveData saved = StandAloneClient.Saved();
            Assert.Equal(3, saved.PlayStats.Wins);
            Assert.Equal(3, saved.MatchHistory.Count);
            Assert.Equal(3, client.GetPlayerProfileData().Wins);

            // DailyMissionsPanel's claim.
            Assert.True(client.DailyMissionCollection.Get(WinGames).IsComplete);
            // Gold is read before the claim. The reply is asserted right after the call, so in
            // stand-alone mode the handler must already have run when ClaimDailyMissionReward
            // returns.
            int gold = client.Gold;
            NetMessage reply = null;
            client.ClaimDailyMissionReward(WinGames, client, (message, context) => reply = message);
            var claimed = Assert.IsType<DailyMissionClaimResponse_FeCl>(reply);
            // The claim must pay at least 50 gold, and the client's gold must rise by exactly the
            // gold in the response. For example, 200 before with 50 paid must give 250.
            Assert.True(claimed.Rewards.GetTotal(Rewards.Type.Gold) >= 50);
            Assert.Equal(gold + claimed.Rewards.GetTotal(Rewards.Type.Gold), client.Gold);
        }

        [Fact]
        public void LoginHandsOutTheFactionMissionsAndAPickEndsThePickFactionOffer()
        {
            // Login alone, with daily missions unlocked, must hand out six faction missions. With
            // no faction picked, the quick launch offer is the pick-faction one.
            ClientController client = MainMenuClient(save => save.SetFlag(PlayerDataStatusFlags.DailyMissionsUnlocked));
            Assert.Equal(6, client.DailyMissionCollection.FactionMissions.Count);
            Assert.False(client.HasFactionSelected);
            Assert.Equal("QuickLaunch_PickFactionTitle", MainMenu2.Instance.GetQuickLaunchToDisplay().Title);

            // FactionMissionsPanel.setCurrentFaction.
            NetMessage reply = null;
            // This sends the same option message the faction panel sends. The handler registered
            // here catches the reply, which must come back as a SetOptionMessage.
            ClientController.SendEx(new SetOptionMessage(client.RegisterMessageHandler(client, (message, context) => reply = message), "faction", (int)ManaType.Red));

            Assert.IsType<SetOptionMessage>(reply);
            Assert.True(client.HasFactionSelected);
            // The ?. allows the quick launch to be null once a faction is picked.
            Assert.NotEqual("QuickLaunch_PickFactionTitle", MainMenu2.Instance.GetQuickLaunchToDisplay()?.Title);
            CDailyMission red = client.DailyMissionCollection.FactionMissions[ManaType.Red];
            Assert.Contains(red, client.DailyMissionCollection.ActiveMissions);
            // One more frame runs before the saved profile is read. The save must hold Red as the
            // faction and the same Red mission as memory.
            StandAloneClient.Frame();
            SDailyMissionStateCollection saved = StandAloneClient.Saved().DailyMissionCollection;
            Assert.Equal(ManaType.Red, saved.Faction);
            Assert.Equal(red.Guid, saved.FactionMissions[ManaType.Red].Guid);
        }

        [Fact]
        public void LevelAndMaatRewardsAreClaimedFromTheirSlugs()
        {
            // Level 3 with 300 experience and 300 Maat leaves the level 2 reward and the Maat 1
            // reward claimable. Level 3's reward is still unclaimed afterwards.
            ClientController client = MainMenuClient(save => { save.Level = 3; save.Experience = 300; save.Maat = 300; });
            int gold = client.Gold;
            PlayMenuTests.ClickWhereItLies(MainMenu2.Instance.PlayerProfile.MissionsButton);
            Assert.True(Engine.RunUntil(() => PlayerProgressionBandPanel.IsInstantiated && PlayerProgressionBandPanel.Instance.PlayerProgressionPanel != null));
            PlayerProgressionPanel quests = PlayerProgressionBandPanel.Instance.PlayerProgressionPanel;

            // Switching on the levels toggle shows the levels panel. The claim counts as complete
            // when the panel is interactable again.
            quests.LevelsButton.isOn = true;
            PlayerLevelsPanel levels = quests.GetComponentInChildren<PlayerLevelsPanel>();
            Claim<PlayerLevelSlug>(levels, 2, () => levels.Interactable);
            // Level 2 pays 100 gold, and Maat 1 then pays 50 more, so the totals are gold + 100
            // and then gold + 150.
            Assert.Equal(gold + 100, client.Gold);
            Assert.True(client.ClaimedLevelRewards.Get(2));
            Assert.True(client.HasLevelUpRewardsToCollect());   // level 3's is still there

            quests.MaatButton.isOn = true;
            PlayerMaatPanel maats = quests.GetComponentInChildren<PlayerMaatPanel>();
            Claim<MaatRewardSlug>(maats, 1, () => maats.Interactable);
            Assert.Equal(gold + 150, client.Gold);
            Assert.True(client.ClaimedMaatRewards.Get(1));
            StandAloneClient.AssertNoErrors();
            PlayerSaveData saved = StandAloneClient.Saved();
            Assert.Equal(gold + 150, saved.Gold);
            Assert.True(saved.ClaimedLevelRewards.Get(2) && saved.ClaimedMaatRewards.Get(1));

            // A level claimed already, or not reached, pays nothing.
            foreach (int level in new[] { 2, 5 })
            {
                // Level 2 is already claimed and level 5 is above the profile's level 3. Both
                // claims must return an ErrorMessage and leave gold at gold + 150.
                NetMessage reply = null;
                ClientController.SendEx(new LevelUpRewardClaim_ClFe(client.RegisterMessageHandler(client, (message, context) => reply = message), level));
                Assert.IsType<ErrorMessage>(reply);
            }
            Assert.Equal(gold + 150, client.Gold);
        }

        [Fact]
        public void AutoUnmakeTurnsTheCopiesPastADecksLimitIntoEssence()
        {
            GUID emberImp = (GUID)0x05e189bde7661618ul;
            // The save holds seven copies of the card. Every copy past the rarity's deck limit
            // unmakes for GetUnmakeAmount essence each. With a limit of 2 and an amount of 5, for
            // example, that is 5 copies and 25 essence.
            ClientController client = MainMenuClient(save => save.collection.SetCardCount(emberImp, 7));
            CardData card = CardDatabase.Instance.GetCardData(emberImp, string.Empty);
            uint max = GameDatabase.GetMaxCountInDeckByRarity(card.rarity);
            int essence = client.PlayerData.Essence + (int)(7 - max) * CardCollection.GetUnmakeAmount(client.GameSettings, card, out _);

            CollectionScreenTests.ClickCollectionTile("Menu_Cards");
            Assert.True(Engine.RunUntil(() => CardCollectionUi.Instance != null && CardCollectionUi.Instance.Cards != null && !CardCollectionUi.Instance.HasPendingFilterOperation, 30));
            CardCollectionUi ui = CardCollectionUi.Instance;
            ui.AutoUnmakeButton.Instance.Click();
            AutoUnmakePanel panel = ui.AutoUnmakePanel;
            Assert.True(Engine.RunUntil(() => panel.OKButton.Interactable));
            // The panel's count must show the surplus, which is "5" in the example.
            Assert.Equal((7 - max).ToString(), panel.CardCount.text);
            panel.OKButton.Instance.Click();
            // The end of the Crafting modal state is the sign the unmake finished. Exactly max
            // copies must then remain, both in memory and, after one frame, in the save.
            Assert.True(Engine.RunUntil(() => !ModalStates.Instance.IsActive(ModalState.Crafting), 20), "the auto-unmake did not finish");

            Assert.Equal(max, client.Collection.GetCardCount(emberImp));
            Assert.Equal(essence, client.PlayerData.Essence);
            StandAloneClient.Frame();
            PlayerSaveData saved = StandAloneClient.Saved();
            Assert.Equal(max, saved.collection.GetCardCount(emberImp));
            Assert.Equal(essence, saved.Essence);
        }

        [Fact]
        public void ADueLoginNoticeShowsInTheMainMenuOnce()
        {
            GUID starterPack = (GUID)0x0f7bfa9a3e6caa71ul, notice = (GUID)0x018f265565c125eeul;
            // Hard difficulty, one recorded brawl win and a starter pack offer stamped with the
            // current time together make the notice due at login.
            ClientController client = MainMenuClient(save =>
            {
                save.Difficulty = GameDifficulty.Hard;
                save.PlayStats.RecordWin(MatchType.Brawl);
                save.StoreSkuToLimitedOfferData = new Dictionary<GUID, DateTime> { { starterPack, DateTime.UtcNow } };
            });
            StarterPackNotificationPanel panel = null;
            // The wait needs both the notification panel and the active LoginNotification modal
            // state. While the panel is shown, the client holds no valid LoginNotificationGuid.
            Assert.True(Engine.RunUntil(() => (panel = UnityEngine.Object.FindObjectOfType<StarterPackNotificationPanel>()) != null && ModalStates.Instance.IsActive(ModalState.LoginNotification), 10));
            Assert.False(client.LoginNotificationGuid.IsValid);

            // Go must close the modal state. After one frame, the saved record for notice must
            // show exactly one display.
            panel.GoButton.Instance.Click();
            Assert.True(Engine.RunUntil(() => !ModalStates.Instance.IsActive(ModalState.LoginNotification), 10));
            StandAloneClient.Frame();
            Assert.Equal(1, StandAloneClient.Saved().PlayerLoginNotificationData[notice].DisplayCount);
        }

        [Fact]
        public void TheTopBarFollowsEachStorePurchase()
        {
            // The profile starts with 100 premium, so one mythril purchase can be checked against
            // a known remainder.
            ClientController client = MainMenuClient(save => save.Premium = 100);
            TopBar bar = TopBar.Instance;
            int gold = client.Gold, packs = client.Inventory.CountOfTypeGuid(Item.CoreBoosterPack);
            Assert.Equal(gold, bar.GoldCounter.TargetValue);

            // The Store menu's tile for one core pack (100 gold or 10 mythril).
            PlayMenuTests.ClickWhereItLies(MainMenu2.Instance.PlayerProfile.StoreButton);
            StoreTile tile = null;
            Assert.True(Engine.RunUntil(() => (tile = StorePanel.Instance?.GetComponentsInChildren<StoreTile>()
                .FirstOrDefault(t => t.StoreDisplayData.ItemLinkGuid == (GUID)0x0f92d7f7c70b252cul)) != null));

            // Each assert follows its click without waiting, so the top bar targets must already
            // be updated when the click returns. The first buy takes 100 gold and adds a pack. The
            // second leaves 100 − 10 = 90 premium and adds another pack.
            tile.BuyGoldButton.Instance.Click();
            Assert.Equal(gold - 100, bar.GoldCounter.TargetValue);
            Assert.Equal(packs + 1, bar.BoosterCounter.TargetValue);
            tile.BuyMythrilButton.Instance.Click();
            Assert.Equal(90, bar.PremiumCounter.TargetValue);
            Assert.Equal(packs + 2, bar.BoosterCounter.TargetValue);
            StandAloneClient.AssertNoErrors();
        }
    }
}
