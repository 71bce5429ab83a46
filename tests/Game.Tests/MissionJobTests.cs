/*
 * Drives the daily-mission reroll and claim on a stand-alone client in two ways: through the
 * client's request methods with reply callbacks, and by clicking the Quests band's tiles and their
 * confirmation. Each test seeds the player save before the client starts, through an edit delegate
 * built from Unlocked or Holding. It then checks that three things agree: the reply message, the
 * client's DailyMissionCollection, and the profile read back by StandAloneClient.Saved(). Reroll
 * and Claim read the reply as soon as the request call returns, so a reply that is not delivered
 * during that call leaves null and fails the caller's NotNull. UI steps poll with Engine.RunUntil,
 * and each test ends with StandAloneClient.AssertNoErrors.
 */
using BrisaTec.Util;
using UnityEngine.EventSystems;

namespace BrisaTec.Ccg.Tests
{
    /// <summary>The daily mission jobs of DailyMissionsPanel (reroll, claim) on a stand-alone client.</summary>
    [Collection("Engine")]
    public class MissionJobTests
    {
        static readonly GUID WinGames = (GUID)0x01a4cbdae96f5655ul;   // Daily: win 3 games
        static readonly GUID PlayCreatures = (GUID)0x07210e3b38e8dc60ul;   // Daily: play 10 creatures
        static readonly GUID CastSpells = (GUID)0x0b3c6a1e52d47f19ul;   // Daily: cast 8 spells
        static readonly GUID Firebolt = (GUID)0x0ae70b1ec65f61f8ul;   // a spell of 1 mana, burnable

        /// <summary>
        /// Each read builds a new event tied to the current EventSystem and marked as the left
        /// button, so no pointer state carries from one click into the next.
        /// </summary>
        static PointerEventData LeftClick { get { return new PointerEventData(EventSystem.current) { button = PointerEventData.InputButton.Left }; } }

        /// <summary>A player who has unlocked daily missions (a reward earned early in the game).</summary>
        static void Unlocked(PlayerSaveData save)
        {
            // Only the unlock flag is set. RerollReplacesADailyMissionOncePerDay starts with just
            // this edit and still finds MaxDailyMissions missions held, so the client deals them
            // itself.
            save.SetFlag(PlayerDataStatusFlags.DailyMissionsUnlocked);
        }

        /// <summary>An unlocked player holding WinGames at the given progress, refreshed today.</summary>
        static Action<PlayerSaveData> Holding(long progress)
        {
            // The result is a delegate rather than an edit made in place. It can be passed
            // straight to a start method, or called as Holding(n)(save) and then extended with
            // further missions.
            return save =>
            {
                Unlocked(save);
                var state = new SDailyMissionStateCollection();
                // IsComplete follows the target of three wins: Holding(3) gives a claimable
                // mission, while Holding(1) gives one whose claim is refused with
                // DailyMissionIncomplete.
                state.DailyMissions = new List<SDailyMissionState>
                {
                    new SDailyMissionState(WinGames) { CurrentValue = progress, IsComplete = progress >= 3 }
                };
                // The refresh stamp comes from GameSettings for the current UTC time, so the
                // seeded list counts as refreshed today.
                state.LastDailyMissionRefresh = new GameSettings().GetLastRewardsRefreshTime(DateTime.UtcNow);
                save.DailyMissionCollection = state;
            };
        }

        /// <summary>DailyMissionsPanel.Reroll.</summary>
        static NetMessage Reroll(ClientController client, GUID mission)
        {
            NetMessage reply = null;
            // The callback only stores the message. Both a success reply and an ErrorMessage come
            // back here, and callers tell them apart with "as".
            client.DailyMissionReroll(mission, (message, context) => reply = message);
            return reply;
        }

        /// <summary>DailyMissionsPanel.claim.</summary>
        static NetMessage Claim(ClientController client, GUID mission)
        {
            NetMessage reply = null;
            // The client is passed a second time as the call's second argument, next to the
            // mission.
            client.ClaimDailyMissionReward(mission, client, (message, context) =>
            {
                reply = message;
                var claimed = message as DailyMissionClaimResponse_FeCl;
                // Only a reply that carries some non-gold reward makes this callback apply the
                // whole list through ApplyRewards. With gold-only rewards nothing is applied here,
                // yet ClaimingACompletedMissionPaysItsRewardOnce finds the gold on client.Gold
                // right after the call.
                if (claimed != null && claimed.Rewards != null && claimed.Rewards.Any(r => r.type != Rewards.Type.Gold))
                    client.ApplyRewards(claimed.Rewards, MatchType.None, true);
            });
            return reply;
        }

        static List<GUID> Held(CDailyMissionCollection missions)
        {
            // Slots whose Guid is not valid are skipped, so the count covers real missions only.
            return missions.DailyMissions.Where(m => m.Guid.IsValid).Select(m => m.Guid).ToList();
        }

        static List<GUID> Held(PlayerSaveData save)
        {
            Assert.NotNull(save.DailyMissionCollection);
            // The collection itself must exist, but a null mission list counts as empty.
            return (save.DailyMissionCollection.DailyMissions ?? new List<SDailyMissionState>()).Where(m => m.Guid.IsValid).Select(m => m.Guid).ToList();
        }

        /// <summary>The tile of the Quests band's missions tab that shows the mission, once shown.</summary>
        /// <summary>The tile's Reroll clicked, then its confirmation's button.</summary>
        static void RerollClicked(DailyMission tile)
        {
            // A frame runs first so the tile's button can take the click; the confirmation is then
            // looked up by type for up to 2 seconds, since it appears only after the Reroll click.
            StandAloneClient.Frame();
            tile.RerollButton.OnPointerClick(LeftClick);
            DailyMissionRerollConfirmation confirmation = null;
            Assert.True(Engine.RunUntil(() => (confirmation = UnityEngine.Object.FindObjectOfType<DailyMissionRerollConfirmation>()) != null, 2), "no confirmation");
            // One more frame before the first ProxyButton under the confirmation is clicked.
            StandAloneClient.Frame();
            confirmation.GetComponentInChildren<ProxyButton>().Instance.Click();
        }

        static DailyMission Tile(Func<DailyMission, bool> which)
        {
            DailyMission tile = null;
            // The tiles are built after the tab opens, so the search repeats for up to 5 seconds
            // and returns the first valid tile that the predicate accepts.
            Assert.True(Engine.RunUntil(() => (tile = DailyMissionsPanel.Instance.GetComponentsInChildren<DailyMission>().FirstOrDefault(m => m.Guid.IsValid && which(m))) != null, 5), "no mission tile");
            return tile;
        }

        [Fact]
        public void MissionsTheLevelTwoClaimUnlocksAreRerolledAndCountedInTheSameSession()
        {
            // The save starts at level 2, so the level-2 claim below is the one that unlocks the
            // daily missions. Its wait also requires the reward display to be closed before the
            // missions tab is switched on.
            ClientController client = PlayMenuTests.MainMenuClient(edit: save => save.Level = 2);
            int gold = client.Gold;
            PlayerProgressionPanel quests = OnlineEconomyTests.QuestsTab(p => p.LevelsButton);
            OnlineEconomyTests.Claim<PlayerLevelSlug>(quests.LevelsPanel, 2, () => client.Gold == gold + 100 && !ModalStates.Instance.IsActive(ModalState.DisplayReward));
            quests.MissionsButton.isOn = true;

            // A tile's Reroll and its confirmation's.
            DailyMission tile = Tile(m => m.Data.Type == DailyMissionType.Daily && m.Guid != WinGames);
            // The tile picked is never WinGames, so the win counted afterwards lands on a mission
            // the player still holds.
            GUID rerolled = tile.Guid;
            RerollClicked(tile);
            // The rerolled GUID must leave the collection within 3 seconds; the failure message
            // carries any dialog text so a refusal can be read.
            Assert.True(Engine.RunUntil(() => client.DailyMissionCollection.Get(rerolled) == null, 3), "not rerolled: " + GameDialog.CurrentText);
            Assert.Null(GameDialog.CurrentText);

            // A won brawl counts.
            PlayMenuTests.OpponentConcedes(PlayMenuTests.BrawlStarted());
            // The brawl ends by the opponent's concede, so the user's win must raise WinGames from
            // 0 to 1.
            Assert.True(Engine.RunUntil(() => client.DailyMissionCollection.Get(WinGames).CurrentValue == 1, 5), "the win was not counted");
            StandAloneClient.AssertNoErrors();
        }

        [Fact]
        public void TheOpponentsCreaturesAndWinDoNotCountForTheUsersMissions()
        {
            ClientController client = PlayMenuTests.MainMenuClient(edit: save =>
            {
                // WinGames at 0 plus PlayCreatures at 0: the test then checks that neither rises.
                Holding(0)(save);
                save.DailyMissionCollection.DailyMissions.Add(new SDailyMissionState(PlayCreatures));
            });
            GameController game = PlayMenuTests.BrawlStarted();

            // The user ends his turns by his seat's End Turn button until the opponent has a creature in play, then concedes.
            Player local = game.LocalPlayer;
            // Each poll reads the current game state. It stops once any of the NumLanes2v2 lanes
            // holds an opposing creature, or fails after 120 seconds.
            Assert.True(Engine.RunUntil(() =>
            {
                SGame sgame = game.SGame;
                SPlayer me = sgame.GetPlayer(local.Index), them = sgame.GetPlayer(sgame.GetOppositePlayerIndex(local.Index));
                if (Enumerable.Range(0, Globals.NumLanes2v2).Any(lane => them.Team.GetCreatureFromLane(lane) != null))
                    return true;
                // End Turn is clicked only on the user's own normal turn and only while he is not
                // yet marked ready, so each of his turns gets one click.
                if (GameController.CanPerformNormalTurnActions(local.Index) && !me.EndTurnReady)
                    local.endTurnButton.OnPointerClick(LeftClick);
                return false;
            }, 120), "the opponent played no creature");
            // The search includes inactive objects, and Single requires exactly one button with
            // this name.
            UnityEngine.Object.FindObjectsOfType<ProxyButton>(true).Single(b => b.name == "MenuButton").Instance.Click();
            // One frame lets the escape menu open before its Concede is clicked.
            UnityEngine.EngineLoop.RunFrame();
            UnityEngine.Object.FindObjectOfType<EscapeMenu>(true).Concede.Instance.Click();
            Assert.True(Engine.RunUntil(() => game.SGame.IsGameOver, 10), "the concede did not end the game");
            // The user conceded, so he is not the winner, and his WinGames must stay at 0 as well.
            Assert.False(game.SGame.GetPlayer(game.LocalPlayer.Index).IsWinner);

            Assert.Equal(0, client.DailyMissionCollection.Get(PlayCreatures).CurrentValue);
            Assert.Equal(0, client.DailyMissionCollection.Get(WinGames).CurrentValue);
            StandAloneClient.AssertNoErrors();
        }

        [Fact]
        public void TheUsersSpellCountsForHisMission()
        {
            ClientController client = PlayMenuTests.MainMenuClient(edit: save =>
            {
                // CastSpells is added at 0 next to WinGames.
                Holding(0)(save);
                save.DailyMissionCollection.DailyMissions.Add(new SDailyMissionState(CastSpells));
                // His deck holds Firebolts only, so his opening hand has one to burn and one to cast.
                save.CurrentDeckData.Cards.Cards = new Dictionary<GUID, CardList.CardInfo> { { Firebolt, new CardList.CardInfo(Firebolt, 40) } };
            });
            GameController game = PlayMenuTests.BrawlStarted();

            // On his turn the user burns a Firebolt for mana (his drop on the mana bar), then casts one at the opponent (his drag onto him).
            Player local = game.LocalPlayer;
            SPlayer me = null;
            // The burn waits for the user's turn and an empty presentation queue, within 30
            // seconds.
            Assert.True(Engine.RunUntil(() => GameController.CanPerformNormalTurnActions(local.Index) && GamePerformer.Instance.PresentationQueueEmpty, 30));
            // The first card in hand is burned by pointer, as a drop on the mana bar.
            BoardTests.PlayByPointer(game, GameAction.BuildBurn(game.SGame.GetPlayer(local.Index).hand[0]));
            // The player is read again on every poll, and the wait ends once the new first card in
            // hand can be paid for.
            Assert.True(Engine.RunUntil(() => GamePerformer.Instance.PresentationQueueEmpty && (me = game.SGame.GetPlayer(local.Index)).CanPayCastingCost(me.hand[0]), 30), "the user cannot cast his Firebolt");
            // The spell targets the opposing player, not a creature.
            BoardTests.PlayByPointer(game, GameAction.BuildCastSpell(me.hand[0], ActionTarget.BuildPlayer(game.SGame.GetPlayer(local.Opposite.Index))));
            Assert.True(Engine.RunUntil(() => GamePerformer.Instance.PresentationQueueEmpty, 30));

            // One cast must count exactly once.
            Assert.Equal(1, client.DailyMissionCollection.Get(CastSpells).CurrentValue);
            StandAloneClient.AssertNoErrors();
        }

        [Fact]
        public void AClaimPaysTheGoldItsTileShows()
        {
            // Holding(3) makes WinGames complete, so its tile offers Claim.
            ClientController client = PlayMenuTests.MainMenuClient(edit: Holding(3));
            int gold = client.Gold;
            OnlineEconomyTests.QuestsTab(p => p.MissionsButton);
            DailyMission tile = Tile(m => m.Guid == WinGames);
            Assert.True(Engine.RunUntil(() => OnlineEconomyTests.Clickable(tile.ClaimButton), 3), "no Claim");
            // The tile's reward label is parsed as a plain integer; that number is the gold the
            // claim must add.
            int shown = int.Parse(tile.Reward.text);

            tile.ClaimButton.Instance.Click();
            // Rewards are clicked through until gold has risen and WinGames is gone from the
            // collection.
            OnlineEconomyTests.ClickThroughRewards(() => client.Gold > gold && client.DailyMissionCollection.Get(WinGames) == null);
            Assert.Equal(gold + shown, client.Gold);
            // One frame lets the client write the profile before the saved gold is compared.
            StandAloneClient.Frame();
            Assert.Equal(gold + shown, StandAloneClient.Saved().Gold);
            StandAloneClient.AssertNoErrors();
        }

        [Fact]
        public void AClaimedMissionsTileIsNoLongerClaimable()
        {
            ClientController client = PlayMenuTests.MainMenuClient(edit: save =>
            {
                // WinGames is complete; PlayCreatures is added only so another tile can be
                // rerolled first.
                Holding(3)(save);
                save.DailyMissionCollection.DailyMissions.Add(new SDailyMissionState(PlayCreatures));
            });
            int gold = client.Gold;
            PlayerProgressionPanel quests = OnlineEconomyTests.QuestsTab(p => p.MissionsButton);
            DailyMission tile = Tile(m => m.Guid == WinGames);

            // Another tile's Reroll and its confirmation's first.
            DailyMission other = Tile(m => m.Guid == PlayCreatures);
            // The reroll comes first, so the claim below runs after a reroll has already changed
            // the tab.
            RerollClicked(other);
            // The same tile object must show a new valid mission, so the tile is reused rather
            // than replaced.
            Assert.True(Engine.RunUntil(() => other.Guid.IsValid && other.Guid != PlayCreatures, 3), "not rerolled: " + GameDialog.CurrentText);

            // A faction picked on the faction tab: the mouse pressed and released over the Red slot.
            quests.FactionsButton.isOn = true;
            StandAloneClient.Frame();
            // The Red slot's world position is turned into a screen point with no camera, and the
            // mouse is moved there.
            UnityEngine.Input.SetMousePosition(UnityEngine.RectTransformUtility.WorldToScreenPoint(null, FactionMissionsPanel.Instance.FactionMissions[(int)ManaType.Red].transform.position));
            StandAloneClient.Frame();
            // The button is pressed on one frame and released on the next, as a real click over
            // the slot.
            UnityEngine.Input.SetMouseButton(0, true);
            StandAloneClient.Frame();
            UnityEngine.Input.SetMouseButton(0, false);
            Assert.True(Engine.RunUntil(() => client.HasFactionSelected, 3), "no faction picked");
            // The mouse is moved off the slot before switching back to the missions tab.
            UnityEngine.Input.SetMousePosition(UnityEngine.Vector3.zero);
            quests.MissionsButton.isOn = true;
            Assert.True(Engine.RunUntil(() => OnlineEconomyTests.Clickable(tile.ClaimButton), 3), "no Claim");
            // The reward number is read only after the reroll and the faction pick, just before
            // the claim.
            int shown = int.Parse(tile.Reward.text);

            tile.ClaimButton.Instance.Click();
            OnlineEconomyTests.ClickThroughRewards(() => client.Gold > gold);
            StandAloneClient.Frame();
            // One frame after the rewards, the claimed tile must already refuse clicks.
            Assert.False(OnlineEconomyTests.Clickable(tile.ClaimButton), "the claimed tile's Claim is still clickable");

            // The tab reopened: the tile still offers no Claim, and nothing more is paid.
            quests.LevelsButton.isOn = true;
            StandAloneClient.Frame();
            quests.MissionsButton.isOn = true;
            StandAloneClient.Frame();
            Assert.False(OnlineEconomyTests.Clickable(tile.ClaimButton), "the reopened tab offers the claimed mission's Claim");
            Assert.Null(GameDialog.CurrentText);
            // Gold has risen only by the shown reward: reopening paid nothing more.
            Assert.Equal(gold + shown, client.Gold);
            StandAloneClient.AssertNoErrors();
        }

        [Fact]
        public void RerollReplacesADailyMissionOncePerDay()
        {
            // The save holds only the unlock flag, so every held mission was dealt by the client.
            ClientController client = StandAloneClient.Start(Unlocked);
            Assert.True(client.HasDailyMissionCollection);
            List<GUID> held = Held(client.DailyMissionCollection);
            Assert.Equal(SDailyMissionCollection.MaxDailyMissions, held.Count);
            // Nothing has been rerolled yet, so a reroll is available at the client's server time.
            Assert.True(client.DailyMissionCollection.IsRerollAvailable(client.GameSettings, client.ServerTimeUtc));

            // The first held mission is rerolled; a success comes back as
            // DailyMissionRerollResponse_FeCl.
            var reply = Reroll(client, held[0]) as DailyMissionRerollResponse_FeCl;

            Assert.NotNull(reply);
            GUID replacement = reply.Mission.Guid;
            // The replacement is a mission the player did not hold before.
            Assert.DoesNotContain(replacement, held);
            Assert.NotNull(client.DailyMissionCollection.Get(replacement));
            Assert.Null(client.DailyMissionCollection.Get(held[0]));
            // One reroll uses up the day's reroll.
            Assert.False(client.DailyMissionCollection.IsRerollAvailable(client.GameSettings, client.ServerTimeUtc));
            PlayerSaveData saved = StandAloneClient.Saved();
            Assert.Contains(replacement, Held(saved));
            Assert.DoesNotContain(held[0], Held(saved));
            // The saved profile still holds MaxDailyMissions: the reroll swapped one mission and
            // added none.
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
            // Holding(3) seeds WinGames as complete.
            ClientController client = StandAloneClient.Start(Holding(3));
            int gold = client.Gold;
            Assert.True(client.DailyMissionCollection.Get(WinGames).IsComplete);
            Assert.True(client.HasDailyMissionsToCollect());

            var reply = Claim(client, WinGames) as DailyMissionClaimResponse_FeCl;

            Assert.NotNull(reply);
            // The paid amount is the total of the gold entries in the reply.
            int reward = reply.Rewards.GetTotal(Rewards.Type.Gold);
            // The amount is checked only against a lower bound of 50.
            Assert.True(reward >= 50);
            Assert.Equal(gold + reward, client.Gold);
            // A claimed mission leaves the collection, and this is why a second claim finds
            // nothing.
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
            // One win of three: not complete.
            ClientController client = StandAloneClient.Start(Holding(1));
            int gold = client.Gold;

            var refused = Claim(client, WinGames) as ErrorMessage;

            Assert.NotNull(refused);
            // The refusal names its reason in Error.
            Assert.Equal("DailyMissionIncomplete", refused.Error);
            Assert.Equal(gold, client.Gold);
            // The mission stays held in memory and in the save after the refusal.
            Assert.NotNull(client.DailyMissionCollection.Get(WinGames));
            PlayerSaveData saved = StandAloneClient.Saved();
            Assert.Equal(gold, saved.Gold);
            Assert.Contains(WinGames, Held(saved));
        }

        [Fact]
        public void LockedPlayersGetNoDailyMissions()
        {
            // With no edit, the unlock flag is never set.
            ClientController client = StandAloneClient.Start();
            // A null collection is replaced by an empty one so that Held can still be called and
            // must find nothing.
            Assert.Empty(Held(client.DailyMissionCollection ?? new CDailyMissionCollection(new SDailyMissionStateCollection())));
        }
    }
}
