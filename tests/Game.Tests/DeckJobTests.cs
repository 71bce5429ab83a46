/*
 * Checks deck jobs by calling the client's deck methods in the same order the deck manager and
 * editor call them, then comparing both the client's deck list and the profile written to disk.
 * SaveAndExit is the shared save path: it validates a deck against default editor settings, saves
 * it, equips it when it has an id and is equippable, and runs a frame so the save lands.
 * FillFromCollection adds owned cards up to the minimum deck size. The last two tests instead
 * drive the collection filters and the deck list's sort button through the UI from the main menu.
 */
using BrisaTec.Util;
using UnityEngine;

namespace BrisaTec.Ccg.Tests
{
    /// <summary>The deck jobs of DeckManager and DeckEditorUi on a stand-alone client.</summary>
    [Collection("Engine")]
    public class DeckJobTests
    {
        /// <summary>DeckEditorUi.OnSettingsSaveAndExitButtonClicked → saveAndExit: validate, save, equip a valid saved deck.</summary>
        static bool SaveAndExit(ClientController client, Deck deck)
        {
            var settings = new EditorSettings();
            // Default editor settings supply the collection and relic filters the validation uses.
            settings.ResetToDefault();
            deck.Validate(XDebug.LogInstance, client.AccountId, ClientController.IPlayerData, settings.Collection, settings.Relics, true, client.IsMob, client.GameSettings);
            bool exited = false;
            // The callback flags that the save finished; the method's result is that flag.
            client.SaveDeck(deck, () => exited = true);
            // Only a deck that received an id on save and passed validation is equipped; others
            // stay saved but unequipped.
            if (deck.Dbid != DBID.Invalid && deck.IsEquippable)
                client.SetEquippedDeck(deck.Dbid);
            // The editor's exit runs frames; the client's coalesced save lands at the end of one.
            StandAloneClient.Frame();
            return exited;
        }

        /// <summary>The editor's adds from the collection until the deck holds the minimum count.</summary>
        static void FillFromCollection(ClientController client, Deck deck)
        {
            // The keys are copied into a list first, so the loop does not walk the live collection
            // while cards are added to the deck.
            foreach (GUID card in client.Collection.Cards.Keys.ToList())
            {
                CardData data = MTSingleton<CardDatabase>.Instance.GetCardData(card, "");
                // Unknown cards, paths and powers are skipped; only ordinary cards count toward
                // the deck size.
                if (data == null || data.type == CardType.Path || data.type == CardType.Power)
                    continue;
                // The room left under the minimum, floored at 0: with a minimum of 30 and 28
                // cards, room is 2.
                uint room = (uint)Math.Max(0, client.MinDeckSize - (int)deck.Count);
                // The smallest of owned copies, the rarity's limit and the room: 3 owned, a limit
                // of 2 and a room of 1 give 1.
                uint count = Math.Min(Math.Min(client.Collection.GetCardCount(card), GameDatabase.GetMaxCountInDeckByRarity(data.rarity)), room);
                if (count > 0)
                    deck.AddCardFromCollection(client.Collection, card, count, out _);
            }
        }

        [Fact]
        public void NewDeckSavedFromTheEditorIsEquippedAndSaved()
        {
            ClientController client = StandAloneClient.Start();
            DeckList decks = null;
            // The callback assigns decks, and it is checked right after, so in stand-alone the
            // list arrives before the call returns.
            client.RetrieveDecklist(d => decks = d);
            Assert.NotNull(decks);
            int before = decks.Count;

            // DeckManager.onClickNewButton.
            string name = Localization.Get("New Deck");
            Deck deck = client.CreateDeck(name);
            // A new deck gets the favourite cardback, as the deck manager's new button does.
            deck.Cardback = client.FavoriteCardback;
            client.RetrieveCollection(null);
            FillFromCollection(client, deck);

            Assert.True(SaveAndExit(client, deck));
            Assert.True(deck.IsEquippable);
            Assert.Equal(before + 1, client.DeckList.Count);
            Assert.Equal(deck.Dbid, client.DeckList.Equipped);
            Assert.Equal(name, client.DeckList.EquippedDeck.Name);
            // Filling stops at the room left, so the deck holds exactly the minimum size.
            Assert.Equal(client.MinDeckSize, (int)client.DeckList.EquippedDeck.Count);

            PlayerSaveData saved = StandAloneClient.Saved();
            Assert.Equal(before + 1, saved.decks.Count);
            Assert.Equal(name, saved.CurrentDeckData.Name);
            Assert.Equal(deck.Dbid, saved.CurrentDeckData.Dbid);
            Assert.Equal(client.MinDeckSize, (int)saved.CurrentDeckData.Count);
            StandAloneClient.AssertNoErrors();
        }

        [Fact]
        public void CopiedDeckIsSavedAsANewDeckBesideItsOriginal()
        {
            ClientController client = StandAloneClient.Start();
            client.RetrieveDecklist(null);
            Deck original = client.DeckList.Decks[0];
            int before = client.DeckList.Count;

            // DeckManager.onClickCopyButton → copyDeck → the editor's save.
            client.RetrieveCollection(null);
            client.RetrieveDeck(original.Dbid, null);
            // Cloning with an invalid id makes the save assign a new id, so the copy is added
            // beside its original.
            Deck copy = client.GetDeck(original.Dbid).Clone(DBID.Invalid);
            string name = Localization.Get("Copy of") + " " + original.Name;
            copy.Name = name;
            // The copy drops the featured flag.
            copy.Flags &= ~DeckFlags.Featured;
            client.LastEditedDeck = copy.Dbid;
            Assert.True(SaveAndExit(client, copy));

            Assert.Equal(before + 1, client.DeckList.Count);
            Assert.NotEqual(DBID.Invalid, copy.Dbid);
            Assert.NotEqual(original.Dbid, copy.Dbid);
            Deck held = client.GetDeck(copy.Dbid);
            Assert.Equal(name, held.Name);
            Assert.Equal(original.Count, held.Count);
            // The original keeps its name: renaming the copy must not touch it.
            Assert.Equal(original.Name, client.GetDeck(original.Dbid).Name);
            Assert.Equal(copy.Dbid, client.DeckList.Equipped);

            PlayerSaveData saved = StandAloneClient.Saved();
            Assert.Equal(before + 1, saved.decks.Count);
            Assert.Equal(name, saved.GetDeck(copy.Dbid).Name);
            Assert.Equal(original.Count, saved.GetDeck(copy.Dbid).Count);
            Assert.Equal(original.Name, saved.GetDeck(original.Dbid).Name);
            StandAloneClient.AssertNoErrors();
        }

        [Fact]
        public void DeletedDeckIsGoneFromTheListAndTheSave()
        {
            ClientController client = StandAloneClient.Start();
            client.RetrieveDecklist(null);
            // A deck other than the equipped one, so the equipped deck can be checked to stay the
            // same.
            Deck other = client.DeckList.Decks.First(d => d.Dbid != client.DeckList.Equipped);
            DBID equipped = client.DeckList.Equipped;
            int before = client.DeckList.Count;

            // DeckManager.deleteDeck.
            Assert.True(client.DeleteDeck(other.Dbid));
            // The list is fetched again so the client's view reflects the deletion.
            client.RetrieveDecklist(null);

            Assert.Equal(before - 1, client.DeckList.Count);
            Assert.False(client.HasDeck(other.Dbid));
            Assert.Equal(equipped, client.DeckList.Equipped);
            PlayerSaveData saved = StandAloneClient.Saved();
            Assert.Equal(before - 1, saved.decks.Count);
            Assert.Null(saved.GetDeck(other.Dbid));
            Assert.Equal(equipped, saved.CurrentDeckData.Dbid);
            StandAloneClient.AssertNoErrors();
        }

        [Fact]
        public void SelectedDeckBecomesTheEquippedDeckOfTheSave()
        {
            ClientController client = StandAloneClient.Start();
            client.RetrieveDecklist(null);
            DeckDigest digest = client.DeckDigests.First(d => d.Dbid != client.EquippedDigest.Dbid);
            // Only an equippable deck may be selected, so the test picks one.
            Assert.True(digest.IsEquippable);

            // DeckManager.selectDeck.
            client.SetEquippedDeck(digest.Dbid);

            Assert.Equal(digest.Dbid, client.DeckList.Equipped);
            Assert.Equal(digest.Dbid, client.EquippedDigest.Dbid);
            Assert.True(client.IsEquippedDeckUsable);
            // One frame lets the save land before the saved profile is read.
            StandAloneClient.Frame();
            Assert.Equal(digest.Dbid, StandAloneClient.Saved().CurrentDeckData.Dbid);
            StandAloneClient.AssertNoErrors();
        }

        [Fact]
        public void DeletingTheEquippedDeckEquipsAnother()
        {
            ClientController client = StandAloneClient.Start();
            client.RetrieveDecklist(null);
            DBID equipped = client.DeckList.Equipped;
            Assert.True(client.HasDeck(equipped));

            Assert.True(client.DeleteDeck(equipped));
            client.RetrieveDecklist(null);

            Assert.False(client.HasDeck(equipped));
            // Another deck must be equipped in its place, and the saved profile names that same
            // deck.
            Assert.NotEqual(DBID.Invalid, client.DeckList.Equipped);
            Assert.True(client.HasDeck(client.DeckList.Equipped));
            Assert.NotNull(client.EquippedDigest);
            PlayerSaveData saved = StandAloneClient.Saved();
            Assert.Null(saved.GetDeck(equipped));
            Assert.Equal(client.DeckList.Equipped, saved.CurrentDeckData.Dbid);
            StandAloneClient.AssertNoErrors();
        }

        [Fact]
        public void InvalidDeckIsSavedButNotEquipped()
        {
            ClientController client = StandAloneClient.Start();
            client.RetrieveDecklist(null);
            DBID equipped = client.DeckList.Equipped;
            int before = client.DeckList.Count;

            // A new deck saved with too few cards (the editor asks, then saves it anyway).
            Deck deck = client.CreateDeck(Localization.Get("New Deck"));
            // The first creature in the collection; a single copy leaves the deck far below the
            // minimum.
            GUID card = client.Collection.Cards.Keys.First(g => MTSingleton<CardDatabase>.Instance.GetCardData(g, "").type == CardType.Creature);
            deck.AddCardFromCollection(client.Collection, card, 1, out _);
            Assert.True(SaveAndExit(client, deck));

            Assert.False(deck.IsEquippable);
            Assert.Equal(before + 1, client.DeckList.Count);
            // The invalid deck is saved, yet the old equipped deck stays equipped in both the
            // client and the save.
            Assert.Equal(equipped, client.DeckList.Equipped);
            Assert.False(client.IsDeckUsable(deck.Dbid));
            PlayerSaveData saved = StandAloneClient.Saved();
            Assert.Equal(before + 1, saved.decks.Count);
            Assert.Equal(equipped, saved.CurrentDeckData.Dbid);
        }

        [Fact]
        public void DeckCannotHoldMoreCopiesThanOwnedOrTheRarityAllows()
        {
            ClientController client = StandAloneClient.Start();
            Deck deck = client.CreateDeck("Limits");
            // A card with at least 3 owned copies, so the ownership limit does not cut in before
            // the rarity limit.
            GUID card = client.Collection.Cards.Keys.First(g => client.Collection.GetCardCount(g) >= 3);
            CardData data = MTSingleton<CardDatabase>.Instance.GetCardData(card, "");
            uint max = GameDatabase.GetMaxCountInDeckByRarity(data.rarity);

            // One copy past the rarity's limit is refused as a whole; exactly the limit is
            // accepted.
            Assert.False(deck.AddCardFromCollection(client.Collection, card, max + 1, out _));
            Assert.True(deck.AddCardFromCollection(client.Collection, card, max, out _));
            Assert.Equal(max, deck.GetCardCount(card));

            // Copies the player does not own are pruned (no phantom cards allowed) on validation.
            client.Collection.SetCardCount(card, 1);
            deck.Validate(XDebug.LogInstance, client.AccountId, ClientController.IPlayerData, client.Collection, client.UnlockedRelics, false, false, client.GameSettings);
            Assert.Equal(1u, deck.GetCardCount(card));
            Assert.False(deck.IsPhantom);
        }

        [Fact]
        public void CollectionFilterPopupsListTheirOptionsAndFilter()
        {
            // MainMenuClient does not clear the error log, so it is cleared here.
            StandAloneClient.Errors.Clear();
            PlayMenuTests.MainMenuClient();
            CollectionScreenTests.ClickCollectionTile("Menu_Cards");
            Assert.True(Engine.RunUntil(() => CardCollectionUi.Instance != null && !ClientController.Instance.IsSceneChanging
                && CardCollectionUi.Instance.Cards != null && !CardCollectionUi.Instance.HasPendingFilterOperation));
            CardCollectionUi ui = CardCollectionUi.Instance;
            CardFilters filters = ui.filters;
            // The prestige/wild button's popup: Wild, Prestige, Regular; unticking Regular shows fewer cards.
            Pointer.Click(PlayMenuTests.OnTheScreen(filters.filterPrestigeWild));
            Assert.True(filters.popupPanel.gameObject.activeInHierarchy);
            XScrollList list = filters.popupPanel.GetComponentInChildren<XScrollList>();
            Assert.Equal(new[] { "Wild", "Prestige", "Regular" }, list.Items.Select(i => i.Label.Text));
            int shown = ((CardScrollUi)ui).Cards.Count;
            // Items[2] is Regular; unticking it must shrink the shown cards.
            Pointer.Click(PlayMenuTests.OnTheScreen(list.Items[2]));
            Assert.True(Engine.RunUntil(() => !ui.HasPendingFilterOperation && ((CardScrollUi)ui).Cards.Count < shown));
            Assert.False(filters.FilterRegularCards);
            // The card-set button's popup (a first click at its place, outside the list, closes the open popup): the Core Set, unticked hides every card.
            Pointer.Click(PlayMenuTests.OnTheScreen(filters.popupPanel, Pointer.ScreenPoint(filters.filterSet.gameObject)));
            Pointer.Click(PlayMenuTests.OnTheScreen(filters.filterSet));
            Assert.Equal(new[] { "Core Set" }, list.Items.Select(i => i.Label.Text));
            Pointer.Click(PlayMenuTests.OnTheScreen(list.Items[0]));
            // With the only set unticked, no card is shown.
            Assert.True(Engine.RunUntil(() => !ui.HasPendingFilterOperation && ((CardScrollUi)ui).Cards.Count == 0));
            Assert.DoesNotContain(CardSet.Core, filters.FilterSet);
            // A click outside the popup closes it; the collection stays.
            Pointer.Click(filters.popupPanel.GetComponentInChildren<XUIEventHandler>().gameObject);
            Assert.False(filters.popupPanel.gameObject.activeInHierarchy);
            Assert.Same(ui, CardCollectionUi.Instance);
            Assert.True(ui.gameObject.activeInHierarchy);
            StandAloneClient.AssertNoErrors();
        }

        [Fact]
        public void DeckListSortButtonShowsTheSortMode()
        {
            StandAloneClient.Errors.Clear();
            ClientController client = PlayMenuTests.MainMenuClient();
            PlayMenuTests.ClickWhereItLies(MainMenu2.Instance.PlayerProfile.DeckButton);
            Assert.True(Engine.RunUntil(() => DeckManager.Instance != null && DeckManager.Instance.DeckManagerScrollView.CurrentSlug != null));
            XButton sort = DeckManager.Instance.SortButton;
            // The label is read from the button's text component, inactive ones included.
            Func<string> label = () => sort.GetComponentInChildren<TMPro.TMP_Text>(true)?.text;
            Pointer.Click(PlayMenuTests.OnTheScreen(sort));
            string first = label();
            // Each click moves to a new sort mode and shows its localized name, so two clicks give
            // two different labels.
            Assert.Equal(Localization.Get("DeckManagerSort_" + client.DeckManagerSort), first);
            Pointer.Click(PlayMenuTests.OnTheScreen(sort));
            Assert.Equal(Localization.Get("DeckManagerSort_" + client.DeckManagerSort), label());
            Assert.NotEqual(first, label());
            StandAloneClient.AssertNoErrors();
        }
    }
}
