using BrisaTec.Util;
using UnityEngine.UI;

namespace BrisaTec.Ccg.Tests
{
    /// <summary>
    /// Choices on the menus kept as the user makes them: a portrait frame picked in the portrait
    /// picker (its OK back to the collection menu, the frame on the board's portrait), the deck
    /// art picker's arts and a saved deck's time of change.
    /// </summary>
    [Collection("Engine")]
    public class ProfileAndDeckChoicesTests
    {
        [Fact]
        public void AFramePickedShowsOnThePortraitAndThePickersOKBringsBackTheCollectionMenu()
        {
            GUID bronze = (GUID)0x086e51130d78ee05ul;
            ClientController client = BoardTests.MainMenuClient(save => save.Inventory.PortraitFlairs.Add(bronze));
            CollectionScreenTests.ClickCollectionTile("Menu_Portraits");
            Assert.True(Engine.RunUntil(() => PortraitSelectionUi.IsInstantiated && PortraitSelectionUi.Instance.gameObject.activeInHierarchy));
            MenuScreenTests.Pick(PortraitSelectionUi.Instance.PortraitFrameDropdown.Instance, 0);
            Pointer.Click(PlayMenuTests.OnTheScreen(PortraitSelectionUi.Instance.OKButton.Instance));
            Assert.True(Engine.RunUntil(() => client.PlayerData.PortraitFrame == bronze && !PortraitSelectionUi.Instance.gameObject.activeInHierarchy
                && CollectionBuffetPanel.Instance.gameObject.activeInHierarchy, 3), "no collection menu after OK");

            GameController game = PlayMenuTests.BrawlStarted();
            Assert.Equal(1, game.FrontPlayer.Portrait.portraitFlair.transform.childCount);
            StandAloneClient.AssertNoErrors();
        }

        [Fact]
        public void TheArtPickerOffersTheDecksCardsArtAndASavedDeckKeepsItsSaveTime()
        {
            ClientController client = MenuPartsTests.MainMenu();
            DeckEditorUi editor = MenuPartsTests.OpenEditor(client);
            // The name button's screen: the new-deck art, each deck art of the deck's cards, then its path's (left to right).
            Pointer.Click(PlayMenuTests.OnTheScreen(editor.EditNameButton.Instance));
            ArtSelectorUi picker = editor.ArtSelectorUi;
            Assert.True(Engine.RunUntil(() => picker.gameObject.activeInHierarchy, 2), "no art picker");
            var arts = MTSingleton<CardDatabase>.Instance.byguid.Values.Where(c => editor.Deck.GetCardCount(c.guid) > 0).Select(c => c.deckArt).Where(a => a.IsValid).Prepend(Globals.NewDeckArt).Distinct()
                .Append(MTSingleton<CardDatabase>.Instance.GetCardData(editor.Deck.PathPlayerModifier, "").deckArt);
            Assert.True(arts.Count() > 2);
            Assert.Equal(arts, picker.ScrollView.GetComponentsInChildren<DeckSlug>().OrderBy(s => s.transform.position.x).Select(s => s.DeckArt));
            Pointer.Click(PlayMenuTests.OnTheScreen(picker.CancelButton.Instance));

            // Saved, the deck's Last modified is its save time.
            long before = XTime.Seconds;
            DBID deck = editor.Deck.Dbid;
            Pointer.Click(PlayMenuTests.OnTheScreen(MenuPartsTests.AddACardThenBack(client, editor, "Editor_SaveAndExit").Instance));
            Assert.True(Engine.RunUntil(() => DeckManager.Instance != null && !client.IsSceneChanging, 20), "the editor was not left");
            Assert.InRange(client.GetDeck(deck).LastModified, before, XTime.Seconds);
            Assert.DoesNotContain("Modified -", DeckManager.Instance.DeckStats.text);
            StandAloneClient.AssertNoErrors();
        }

        [Fact]
        public void ACardbackClickedOnTheDecksNameScreenIsTheDecksCardback()
        {
            ClientController client = MenuPartsTests.MainMenu();
            DeckEditorUi editor = MenuPartsTests.OpenEditor(client);
            // The name screen's card back tab: another unlocked cardback, clicked, comes to the centre; OK gives it to the deck.
            Pointer.Click(PlayMenuTests.OnTheScreen(editor.EditNameButton.Instance));
            ArtSelectorUi names = editor.ArtSelectorUi;
            Assert.True(Engine.RunUntil(() => names.gameObject.activeInHierarchy, 2), "no name screen");
            Pointer.Click(PlayMenuTests.OnTheScreen(names.SelectCardBackButton.Instance));
            Assert.True(names.SelectCardBackButton.isOn);
            CardbackScrollView carousel = names.CardbackSelection.ScrollView;
            CardbackSlug other = null;
            Assert.True(Engine.RunUntil(() => (other = carousel.GetComponentsInChildren<CardbackSlug>().FirstOrDefault(s => !s.IsLocked && !s.Cardback.Equals(editor.Deck.Cardback))) != null && carousel.CurrentSlug != null, 2), "no other cardback");
            Pointer.Click(carousel.gameObject, over: other.gameObject);
            Assert.True(Engine.RunUntil(() => carousel.CurrentSlug == other, 2), "the clicked cardback was not picked");
            Pointer.Click(PlayMenuTests.OnTheScreen(names.OKButton.Instance));
            Assert.Equal(other.Cardback, editor.Deck.Cardback);
            StandAloneClient.AssertNoErrors();
        }
    }
}
