/*
 * Runs Deck.Validate on decks built from card names looked up in the card database, and checks
 * what it logs, how it mends card counts and player modifiers, and the IsStandardLegal and
 * IsPhantom flags it leaves. Each test resets the engine, then builds a deck of three copies of
 * each of the first few card kinds plus one path and one power. Validation goes through a helper
 * that gathers every log line into a list, so a test can assert on a message or on an empty log.
 */
using BrisaTec.Util;

namespace BrisaTec.Ccg.Tests
{
    /// <summary>Deck.Validate as the deck editor runs it: the deck is mended where it can be and flagged for what it breaks.</summary>
    [Collection("Engine")]
    public class DeckTests
    {
        /// <summary>
        /// Gathers warnings and errors into the same list as plain messages; Verify only returns
        /// its condition and logs nothing.
        /// </summary>
        class LineLog : ILog
        {
            public readonly List<string> Lines = new List<string>();
            /// <summary>
            /// string.Format runs only when arguments are given, so a message with braces and no
            /// arguments is stored as it is rather than thrown on.
            /// </summary>
            public void Log(string format, params object[] args) => Lines.Add(args.Length == 0 ? format : string.Format(format, args));
            public void LogWarning(string format, params object[] args) => Log(format, args);
            public void LogError(string format, params object[] args) => Log(format, args);
            public bool Verify(bool condition, string file = "", int line = 0) => condition;
        }

        static readonly DBID Account = DBID.Generate(DBID.Class.Player, 2000);

        static GUID Card(string name) => CardDatabase.Instance.GetCardGuidFromName(name);

        static readonly string[] Commons = { "EmberImp", "AshHound", "CinderBrute", "Firebolt", "Hearthfire", "TideSprite", "ReefGuard", "CoralKnight", "Mend", "WardingTotem" };
        static readonly string[] Uncommons = { "FlameWarden", "MagmaGiant", "Scorch", "DeepOracle", "Leviathan", "Riptide" };

        /// <summary>Three of each of the first kinds common and uncommon cards, with a path and a power.</summary>
        static Deck ThreeEach(int kinds)
        {
            var deck = new Deck { Name = "Test" };
            // Kinds are taken from Commons first and then Uncommons, so 13 gives all ten commons
            // and three uncommons: 13 × 3 = 39 cards.
            foreach (var name in Commons.Concat(Uncommons).Take(kinds))
                deck.SetCardCount(Card(name), 3);
            deck.SetPlayerModifier(Card("PathOfEmbers"));
            deck.SetPlayerModifier(Card("SmitePower"));
            return deck;
        }

        /// <summary>
        /// Only the deck and the optional collection vary between calls; the account and all other
        /// arguments are the same every time.
        /// </summary>
        static LineLog Validate(Deck deck, ICardCollection collection = null)
        {
            var log = new LineLog();
            deck.Validate(log, Account, null, collection, null, true, false, new GameSettings());
            return log;
        }

        [Fact]
        public void ADeckShortOfCardsOrOverARaritysCopiesIsInvalidUntilMended()
        {
            Engine.Fresh();

            // 39 cards: one short
            Deck deck = ThreeEach(13);
            Assert.Empty(Validate(deck).Lines);
            Assert.False(deck.IsStandardLegal);
            deck.SetCardCount(Card("TempestDragon"), 1);
            Assert.Empty(Validate(deck).Lines);
            Assert.True(deck.IsStandardLegal);

            // 40 cards, but four of a rare where two are allowed: cut to two, and so short again
            deck = ThreeEach(12);
            deck.SetCardCount(Card("Blazewing"), 4);
            Assert.Equal(40u, deck.Cards.Count);
            Assert.Contains(Validate(deck).Lines, l => l.Contains("max by rarity"));
            Assert.Equal(2u, deck.GetCardCount(Card("Blazewing")));
            Assert.False(deck.IsStandardLegal);
            deck.SetCardCount(Card("StoneSentinel"), 2);
            Assert.Empty(Validate(deck).Lines);
            Assert.True(deck.IsStandardLegal);
        }

        [Fact]
        public void PlayerModifiersAreOnePathAndOnePowerAndUnownedCardsMakeAPhantom()
        {
            Engine.Fresh();

            Deck deck = ThreeEach(14);
            // Adding to the list directly bypasses SetPlayerModifier, giving a second path and a
            // card that is no modifier; validation drops both and logs each.
            deck.PlayerModifiers.Add(Card("DefaultPath"));
            deck.PlayerModifiers.Add(Card("EmberImp"));
            var lines = Validate(deck).Lines;
            Assert.Contains(lines, l => l.Contains("too many paths"));
            Assert.Contains(lines, l => l.Contains("invalid player modifier type"));
            // OrderBy on a bool puts PathOfEmbers (key false) first, so the check does not depend
            // on stored order.
            Assert.Equal(new[] { Card("PathOfEmbers"), Card("SmitePower") }, deck.PlayerModifiers.OrderBy(g => g != Card("PathOfEmbers")));
            Assert.True(deck.IsStandardLegal);

            // the player owns two of each card but the deck holds three: allowed, but phantom
            var collection = new CardList();
            foreach (var card in deck.Cards)
                collection.AddCard(card.Key, 2);
            Validate(deck, collection);
            Assert.True(deck.IsPhantom);
            Assert.True(deck.IsStandardLegal);
            foreach (var card in deck.Cards.ToList())
                collection.AddCard(card.Key, 1);
            // Raising each owned count from 2 to 3 matches every deck count, which clears
            // IsPhantom.
            Validate(deck, collection);
            Assert.False(deck.IsPhantom);
            Assert.True(deck.IsStandardLegal);
        }
    }
}
