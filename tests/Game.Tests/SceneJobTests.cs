using BrisaTec.Util;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;

namespace BrisaTec.Ccg.Tests
{
    /// <summary>The deck-editor, collection and pack-opening scenes, reached from the main menu the start brings up.</summary>
    [Collection("Engine")]
    public class SceneJobTests
    {
        /// <summary>The start in stand-alone up to the main menu on a fresh profile.</summary>
        static ClientController MainMenu()
        {
            Engine.Fresh();
            StandAloneClient.Welcomed();
            StandAloneClient.Errors.Clear();
            Assert.Equal(0, BrisaTec.Ccg.Start.Program.Run(standAlone: true, maxFrames: 3600));
            return ClientController.Instance;
        }

        static bool SceneShows(string name)
        {
            return SceneManager.GetActiveScene().name == name && !ClientController.Instance.IsSceneChanging;
        }

        static CardData Data(GUID card)
        {
            return MTSingleton<CardDatabase>.Instance.GetCardData(card);
        }

        /// <summary>The alternate button's click on a card (middle button, or Alt with the left).</summary>
        static void AltClick(BaseEditorCard card)
        {
            Assert.NotNull(card);
            card.OnPointerClick(new PointerEventData(EventSystem.current) { button = PointerEventData.InputButton.Middle });
        }

        /// <summary>The local profile as saved in PlayerPrefs.</summary>
        static PlayerSaveData Saved(ClientController client)
        {
            string key = PlayerSaveData.getSaveKey(client.PlayerData.Name);
            Assert.True(PlayerPrefs.HasKey(key), "no saved profile " + key);
            PlayerSaveData save;
            string error;
            Assert.True(Json.Parse(PlayerPrefs.GetString(key), out save, out error, Json.OptionFlags.PerformVersioning), error);
            return save;
        }

        /// <summary>
        /// The main menu's deck button, the deck manager's Edit on the current (equipped) deck, the
        /// DeckEditor scene with the deck; a first visit's tutorial is paged through with clicks.
        /// </summary>
        static DeckEditorUi OpenEditor(ClientController client)
        {
            PlayMenuTests.ClickWhereItLies(MainMenu2.Instance.PlayerProfile.DeckButton);
            Assert.True(Engine.RunUntil(() => DeckManager.Instance != null && DeckManager.Instance.EditButton.Interactable
                && DeckManager.Instance.DeckManagerScrollView.CurrentSlug != null));
            Assert.Equal(client.EquippedDigest.Dbid, DeckManager.Instance.DeckManagerScrollView.CurrentSlug.Dbid);
            DeckManager.Instance.EditButton.Instance.Click();
            Assert.True(Engine.RunUntil(() => SceneShows("DeckEditor") && DeckEditorUi.Instance != null && !DeckEditorUi.Instance.CollectionUi.HasPendingFilterOperation));

            DeckEditorUi editor = DeckEditorUi.Instance;
            Assert.Equal(client.EquippedDigest.Dbid, editor.Deck.Dbid);
            Assert.True(editor.CollectionUi.Cards.Count > 0);
            Assert.True(ModalStates.Instance.IsActive(ModalState.DeckEditorTutorial));
            Assert.True(Engine.RunUntil(() =>
            {
                if (!ModalStates.Instance.IsActive(ModalState.DeckEditorTutorial))
                    return true;
                FullScreenOverlay.Instance.Click();
                return false;
            }));
            Assert.True(editor.IsSelectionEnabled());
            return editor;
        }

        /// <summary>The back panel's Save and Exit: validated, saved, back on the main menu's deck list.</summary>
        static void SaveAndExit(ClientController client, DeckEditorUi editor)
        {
            editor.OnSettingsSaveAndExitButtonClicked();
            Assert.True(Engine.RunUntil(() => SceneShows(Globals.MainMenu2SceneName) && client.CurrentPanel == EPanel.DeckSelect));
        }

        [Fact]
        public void DeckEditedInTheEditorSceneIsSavedToTheProfile()
        {
            ClientController client = MainMenu();
            Deck equipped = client.GetDeck(client.EquippedDigest.Dbid);
            DeckEditorUi editor = OpenEditor(client);

            // The alternate click on a collection card adds a copy; on a deck card it takes one out.
            GUID added = client.Collection.Cards.Keys.First(g => equipped.GetCardCount(g) == 0 && Data(g).type == CardType.Creature);
            GUID removed = equipped.Cards.Cards.Keys.First(g => equipped.GetCardCount(g) == 3);
            AltClick(editor.CollectionUi.FindCard(added));
            Assert.True(Engine.RunUntil(() => editor.Deck.GetCardCount(added) == 1));
            AltClick(editor.DeckUi.FindCard(removed));
            Assert.True(Engine.RunUntil(() => editor.Deck.GetCardCount(removed) == 2 && editor.DeckUi.FindCard(added) != null));

            SaveAndExit(client, editor);
            Deck saved = Saved(client).decks.Single(d => d.Dbid == equipped.Dbid);
            Assert.Equal(1u, saved.GetCardCount(added));
            Assert.Equal(2u, saved.GetCardCount(removed));
            Assert.Equal(equipped.Count, saved.Count);
            Assert.True(client.GetDeck(equipped.Dbid).IsEquippable);
            StandAloneClient.AssertNoErrors();
        }

        [Fact]
        public void DeckExportedAndImportedAsTextThroughTheClipboard()
        {
            ClientController client = MainMenu();
            Deck equipped = client.GetDeck(client.EquippedDigest.Dbid);
            DeckEditorUi editor = OpenEditor(client);

            // Export: the deck as text on the clipboard, and a message saying so.
            editor.OnExportButtonClicked();
            string text = GUIUtility.systemCopyBuffer;
            Assert.Equal(equipped.ExportHumanReadable(), text);
            Assert.Contains("name: " + equipped.Name + "\r\n", text);
            Assert.Equal(Localization.Get("DeckExported"), GameDialog.CurrentText);
            Assert.True(StandAloneClient.ClickDialog(0));

            // The text edited elsewhere: renamed, one copy fewer of a card, one of a new card.
            CardDatabase cards = MTSingleton<CardDatabase>.Instance;
            GUID removed = equipped.Cards.Cards.Keys.First(g => equipped.GetCardCount(g) == 3);
            GUID added = client.Collection.Cards.Keys.First(g => equipped.GetCardCount(g) == 0 && Data(g).type == CardType.Creature);
            string removedLine = "3 " + cards.GetEnglishCardNameFromGuid(removed) + "\r\n";
            Assert.Contains(removedLine, text);
            text = text.Replace("name: " + equipped.Name, "name: Imported Rush")
                .Replace(removedLine, "2 " + cards.GetEnglishCardNameFromGuid(removed) + "\r\n")
                + "1 " + cards.GetEnglishCardNameFromGuid(added) + "\r\n";

            // Import: the deck is not empty, so the editor asks first; OK replaces its contents.
            GUIUtility.systemCopyBuffer = text;
            editor.OnImportButtonClicked();
            Assert.Equal(Localization.Get("DeckImportConfirm"), GameDialog.CurrentText);
            Assert.True(StandAloneClient.ClickDialog(0));
            Assert.True(Engine.RunUntil(() => !editor.DeckUi.HasPendingFilterOperation && editor.DeckUi.FindCard(added) != null));
            Assert.Equal("Imported Rush", editor.Deck.Name);
            Assert.Equal(2u, editor.Deck.GetCardCount(removed));
            Assert.Equal(1u, editor.Deck.GetCardCount(added));
            Assert.Equal(equipped.Dbid, editor.Deck.Dbid);

            SaveAndExit(client, editor);
            Deck saved = Saved(client).decks.Single(d => d.Dbid == equipped.Dbid);
            Assert.Equal("Imported Rush", saved.Name);
            Assert.Equal(2u, saved.GetCardCount(removed));
            Assert.Equal(1u, saved.GetCardCount(added));
            Assert.Equal(equipped.Count, saved.Count);
            StandAloneClient.AssertNoErrors();
        }

        [Fact]
        public void CollectionSceneShowsTheOwnedCardsAndTheSearchNarrowsThem()
        {
            ClientController client = MainMenu();
            CollectionScreenTests.ClickCollectionTile("Menu_Cards");
            Assert.True(Engine.RunUntil(() => SceneShows("CardCollection") && CardCollectionUi.Instance != null
                && CardCollectionUi.Instance.Cards != null && !CardCollectionUi.Instance.HasPendingFilterOperation));
            CardCollectionUi ui = CardCollectionUi.Instance;

            // Every owned card but paths and powers (shown on their own page), each with its count.
            List<BaseEditorCard> shown = ((CardScrollUi)ui).Cards;
            var owned = client.Collection.Cards.Keys.Where(g => Data(g).type != CardType.Path && Data(g).type != CardType.Power).ToList();
            Assert.Equal(owned.OrderBy(g => g.ToString()), shown.Select(c => c.Guid).OrderBy(g => g.ToString()));
            Assert.All(shown, c => Assert.Equal(client.Collection.GetCardCount(c.Guid), c.info.Count));

            // The search field: after typing stops, only cards whose name holds the text remain.
            CardDatabase cards = MTSingleton<CardDatabase>.Instance;
            string search = Localization.Get(Data(owned[0]).name).Split(' ')[0];
            ui.filters.SearchFilter.Instance.text = search;
            Assert.True(ui.HasPendingFilterOperation);
            Assert.True(Engine.RunUntil(() => !ui.HasPendingFilterOperation));
            shown = ((CardScrollUi)ui).Cards;
            Assert.NotEmpty(shown);
            Assert.True(shown.Count < owned.Count);
            Assert.All(shown, c => Assert.True(owned.Contains(c.Guid)));
            Assert.Contains(owned[0], shown.Select(c => c.Guid));
            StandAloneClient.AssertNoErrors();
        }

        [Fact]
        public void PackOpenedInThePackSceneAddsItsCardsToTheCollection()
        {
            ClientController client = MainMenu();
            Item booster = client.Inventory.Items.First(i => Item.IsBooster(i.ItemTypeGuid));
            int packs = client.Inventory.Items.Where(i => i.ItemTypeGuid == booster.ItemTypeGuid).Sum(i => i.Quantity);
            uint cardsBefore = client.Collection.Count;

            // The main menu's packs tile: the scene shows a stack of the player's boosters.
            CollectionScreenTests.ClickCollectionTile("Menu_Packs");
            PackOpeningStack stack = null;
            Assert.True(Engine.RunUntil(() => SceneShows("PackOpening") && (stack = UnityEngine.Object.FindObjectOfType<PackOpeningStack>()) != null));
            Assert.Equal(booster.ItemTypeGuid, stack.ItemTypeGuid);
            Assert.Equal(packs, stack.Quantity);

            // A click on the top pack sends it to the altar, which opens it and deals its cards.
            CardPack pack = stack.GetComponentInChildren<CardPack>();
            Assert.NotNull(pack);
            // Its type's art (CardPacks/Core), whose Open animation tells the pack it has opened.
            Assert.NotNull(pack.GetComponentInChildren<CardPackArt>());
            Pointer.Click(PlayMenuTests.OnTheScreen(pack));
            PackOpenCard[] slots = UnityEngine.Object.FindObjectsOfType<PackOpenCard>();
            Assert.True(Engine.RunUntil(() => slots.All(c => c.RevealState == PackOpenCard.RevealStateT.WaitingForReveal)));

            // A press on each face-down card turns it over.
            foreach (PackOpenCard slot in slots)
                Pointer.Click(PlayMenuTests.OnTheScreen(slot));
            PackOpenAltar altar = PackOpeningController.Instance.Altar;
            Assert.True(Engine.RunUntil(() => altar.AreAllCardsRevealed()));
            List<GUID> revealed = slots.Select(c => c.EditorCard.Guid).ToList();

            // The cards are in the collection (and the saved profile), the pack is used up.
            Assert.Equal(cardsBefore + (uint)revealed.Count, client.Collection.Count);
            PlayerSaveData saved = Saved(client);
            foreach (var group in revealed.GroupBy(g => g))
                Assert.True(saved.collection.GetCardCount(group.Key) >= (uint)group.Count());
            Assert.Equal(packs - 1, client.Inventory.Items.Where(i => i.ItemTypeGuid == booster.ItemTypeGuid).Sum(i => i.Quantity));
            Assert.Equal(packs - 1, stack.Quantity);
            Assert.Equal(packs - 1, TopBar.Instance.BoosterCounter.TargetValue);

            // Done hides the cards; back returns to the main menu.
            Pointer.Click(PlayMenuTests.OnTheScreen(altar.DoneButton.Instance));
            Assert.True(Engine.RunUntil(() => !ModalStates.Instance.IsActive(ModalState.PackOpenRevealCards)));
            Pointer.Click(PlayMenuTests.OnTheScreen(TopBar.Instance.BackButton));
            Assert.True(Engine.RunUntil(() => SceneShows(Globals.MainMenu2SceneName) && client.CurrentPanel == EPanel.Main));
            StandAloneClient.AssertNoErrors();
        }

        [Fact]
        public void CardDraggedInTheEditorFromTheCollectionToTheDeckIsAddedAndBackRemoved()
        {
            ClientController client = MainMenu();
            DeckEditorUi editor = OpenEditor(client);
            uint count = editor.Deck.Count;
            BaseEditorCard card = editor.CollectionUi.Cards.First(c => editor.Deck.GetCardCount(c.Guid) == 0 && Data(c.Guid).type == CardType.Creature);

            // Hovered, it shows its tooltips; dropped on the deck view, a copy joins the deck (a slug there).
            Pointer.Enter(card.gameObject);
            Assert.True(Engine.RunUntil(() => card.IsTooltipVisible));
            // The card lies on the default layer, so its tooltips lie on the default canvas.
            Assert.All(UnityEngine.Object.FindObjectsOfType<CardTooltipCollection>(), t => Assert.Same(SceneSingleton<TooltipManager<UITooltip>>.Instance.DefaultCanvasContent, t.transform.parent));
            Pointer.Drag(card.gameObject, editor.DeckUi.gameObject);
            BaseCardSlug slug = null;
            Assert.True(Engine.RunUntil(() => (slug = editor.DeckUi.GetComponentsInChildren<BaseCardSlug>().FirstOrDefault(s => s.SourceCard?.Guid == card.Guid)) != null));
            Assert.Equal(count + 1, editor.Deck.Count);

            // The slug dropped on the collection view takes the copy out again.
            Pointer.Drag(slug.gameObject, editor.CollectionUi.gameObject);
            Assert.True(Engine.RunUntil(() => editor.Deck.GetCardCount(card.Guid) == 0 && editor.Deck.Count == count));
            StandAloneClient.AssertNoErrors();
        }

        [Fact]
        public void PackDraggedOntoTheAltarOpens()
        {
            MainMenu();
            // The collection menu's Packs tile: the scene shows a stack of the player's boosters.
            CollectionScreenTests.ClickCollectionTile("Menu_Packs");
            PackOpeningStack stack = null;
            Assert.True(Engine.RunUntil(() => SceneShows("PackOpening") && (stack = UnityEngine.Object.FindObjectOfType<PackOpeningStack>()) != null));
            int packs = stack.Quantity;

            // The top pack dropped on the altar's drop target opens there: its cards are dealt, the stack has one fewer.
            PackOpenAltar altar = PackOpeningController.Instance.Altar;
            Pointer.Drag(stack.GetComponentInChildren<CardPack>().gameObject, altar.GetComponentInChildren<EventTrigger>().gameObject);
            PackOpenCard[] slots = null;
            Assert.True(Engine.RunUntil(() => (slots = UnityEngine.Object.FindObjectsOfType<PackOpenCard>()).Length > 0 && slots.All(c => c.RevealState == PackOpenCard.RevealStateT.WaitingForReveal)));
            Assert.Equal(packs - 1, stack.Quantity);
            StandAloneClient.AssertNoErrors();
        }

        [Fact]
        public void CollectionSearchTypedWithShiftLeavesTheRarityFilters()
        {
            MainMenu();
            CollectionScreenTests.ClickCollectionTile("Menu_Cards");
            Assert.True(Engine.RunUntil(() => SceneShows("CardCollection") && CardCollectionUi.Instance != null
                && CardCollectionUi.Instance.Cards != null && !CardCollectionUi.Instance.HasPendingFilterOperation));
            CardFilters filters = CardCollectionUi.Instance.filters;

            // The user clicks into the search field and types a capital R (Shift+R): the rarity filters stay as they were.
            Pointer.Click(PlayMenuTests.OnTheScreen(filters.SearchFilter.Instance));
            Assert.True(Engine.RunUntil(() => filters.SearchFilter.Instance.isFocused, 2), "the search field is not focused");
            bool[] rarities = filters.RarityButtons.Select(t => t.isOn).ToArray();
            Input.SetKey(KeyCode.LeftShift, true);
            Input.SetKey(KeyCode.R, true);
            EngineLoop.RunFrame();
            Input.SetKey(KeyCode.R, false);
            EngineLoop.RunFrame();
            Input.SetKey(KeyCode.LeftShift, false);
            EngineLoop.RunFrame();
            Assert.Equal(rarities, filters.RarityButtons.Select(t => t.isOn));
            StandAloneClient.AssertNoErrors();
        }
    }
}
