/*
 * Runs the card game's rules engine with no scene: each test builds a seeded practice game, then
 * pushes actions through Perform or Rejected. Perform validates an action on the current state,
 * applies it to sgame.Clone(), and asserts that the two checksums match. Rejected asserts that
 * validation refuses the action and leaves the checksum as it was. The helpers return the state
 * they produce, so tests chain them, as in EndTurn(Summon(Burn(sgame, x), ...)). Every test calls
 * Engine.Fresh first, and the xUnit Engine collection keeps these classes from running in parallel
 * on the shared engine.
 */
using System.Threading;
using BrisaTec.Util;

namespace BrisaTec.Ccg.Tests
{
    /// <summary>
    /// The rules engine (GameSimulator, SGame) driven as the combat scene drives it: a practice setup,
    /// SetupGame/BeginGame, then actions validated and applied one by one.
    /// </summary>
    [Collection("Engine")]
    public class RulesTests
    {
        /// <summary>
        /// The same account id goes to the human seat's controller and to GetMobPlayerSetup for the
        /// mob seat.
        /// </summary>
        static readonly DBID Account = DBID.Generate(DBID.Class.Player, 1000);

        /// <summary>
        /// Each name is resolved through the shared CardDatabase, so every name given must exist
        /// there; each entry makes one SetCardCount call.
        /// </summary>
        static Deck DeckOf(params (string card, uint count)[] cards)
        {
            var deck = new Deck();
            foreach (var (card, count) in cards)
                deck.SetCardCount(CardDatabase.Instance.GetCardGuidFromName(card), count);
            return deck;
        }

        /// <summary>A practice game as ClientController builds one: the player's deck against a mob's deck.</summary>
        static SGame NewPracticeGame(ulong seed, Deck playerDeck = null, Deck mobDeck = null, string mobName = "Maris")
        {
            var player = new PlayerSetup { controller = Account, Level = 1 };
            player.CachedPlayerName.AccountId = Account;
            player.CachedPlayerName.Name = "Tester";
            // With no deck given, the player uses the current deck of the default save.
            player.ConfigureDeck(playerDeck ?? PlayerSaveData.LoadDefaultPlayer().CurrentDeckData);

            // Single fails the test unless exactly one mob has this name.
            var mob = WorldDatabase.Instance.mobdb.byguid.Values.Single(m => m.name == mobName);
            // The mob seat is set up at level 1 on Hard difficulty, and uses the mob's saved deck
            // unless mobDeck is given.
            var opponent = BaseGameMode.GetMobPlayerSetup(Account, 1, GameDifficulty.Hard, mob, mobDeck ?? PlayerSaveData.LoadMob(mob).CurrentDeckData, mob.name);

            // The (uint) cast keeps only the low 32 bits for the builder's Rng, so seeds 3 and
            // 2^32 + 3 build the same setup up to this point.
            var setup = Practice.BuildGameSetup(new Rng((uint)seed), new GameSettings(), DateTime.UtcNow, GUID.Invalid, player, opponent, "en-US");
            Assert.NotNull(setup);
            // rngSeed is set after the build and holds the full 64-bit seed that the game is
            // created with.
            setup.rngSeed = seed;

            // The game must be set up and then begun, in that order, before any action validates;
            // IsGameOn confirms that BeginGame put it in play.
            var sgame = new SGame(setup, true);
            GameSimulator.SetupGame(sgame, Account, false);
            GameSimulator.BeginGame(sgame);
            Assert.True(sgame.IsGameOn);
            return sgame;
        }

        /// <summary>What AI.buildAi searches: a clone of the game limited to the seat's view.</summary>
        static SGame View(SGame sgame, int seat)
        {
            // The flags below mark the clone as a non-omniscient AI thinking state rather than a
            // preview.
            SGame view = sgame.Clone(true, true, seat);
            view.IsPreview = false;
            view.IsNonOmniscient = true;
            view.IsAiThink = true;
            return view;
        }

        /// <summary>What AI.buildAi and beginThink do for a seat: a fixed-count search on a clone limited to the seat's view.</summary>
        static GameAction Decide(SGame sgame, int seat, AIData aiData, SAILongTermMemory memory, ulong seed)
        {
            SGame view = View(sgame, seat);
            var sai = new SAI2(aiData, view, seat, seed, memory);
            // Think runs to its end before returning; the asserts then require a ready AI with no
            // error, so a failed search fails the test instead of yielding a default action.
            sai.Think(0, 200, CancellationToken.None);
            Assert.True(sai.IsReady);
            Assert.Null(sai.ThinkError);
            // A search with no best action gives GameAction.Invalid, which the whole-game test
            // asserts against.
            return sai.HasBestAction ? sai.BestAction : GameAction.Invalid;
        }

        /// <summary>What GamePerformer.Perform does: validate on the current state, apply to a clone, the two checksums agree.</summary>
        static SGame Perform(SGame sgame, int seat, GameAction action)
        {
            // Validation runs on the untouched state and reports, through trialChecksum, the
            // checksum of the state the action would produce.
            string error = GameSimulator.ValidateAction(sgame, seat, action, out SGame trial, out uint trialChecksum);
            Assert.True(error == null, $"turn {sgame.Turn} seat {seat}: {action} rejected: {error}");
            // The action is applied to a fresh clone, not to trial, so the checksum comparison
            // below checks that ApplyAction reproduces what ValidateAction predicted.
            SGame next = sgame.Clone();
            error = GameSimulator.ApplyAction(next, seat, action);
            Assert.True(error == null, $"turn {sgame.Turn} seat {seat}: {action} failed: {error}");
            Assert.Equal(trialChecksum, next.Checksum());
            return next;
        }

        /// <summary>
        /// Asserts that validation refuses the action, and that the refusal leaves the game's
        /// checksum unchanged, so a rejected try has no effect on the state.
        /// </summary>
        static void Rejected(SGame sgame, int seat, GameAction action)
        {
            uint before = sgame.Checksum();
            string error = GameSimulator.ValidateAction(sgame, seat, action, out _, out _);
            Assert.True(error != null, $"{action} by seat {seat} was accepted");
            Assert.Equal(before, sgame.Checksum());
        }

        /// <summary>
        /// Returns the first card in hand with this name; if several copies are held, hand order
        /// decides which one, and no match throws.
        /// </summary>
        static SCard InHand(SGame sgame, int seat, string card) => sgame.players[seat].hand.First(c => c.CardData.name == card);

        static SCreature InLane(SGame sgame, int seat, int lane) => sgame.players[seat].Team.GetCreatureFromLane(lane);

        static SGame Summon(SGame sgame, int seat, string card, int lane)
        {
            var player = sgame.players[seat];
            return Perform(sgame, seat, GameAction.BuildSummon(InHand(sgame, seat, card), player.TeamIndex, lane));
        }

        static SGame Attack(SGame sgame, int seat, int fromLane, int toLane)
        {
            var defender = sgame.players[sgame.GetOppositePlayerIndex(seat)];
            // The target comes from the opposing player and the lane; the tests below show that an
            // empty lane yields the player behind it.
            return Perform(sgame, seat, GameAction.BuildAttack(InLane(sgame, seat, fromLane), SGame.GetAttackTarget(defender, toLane)));
        }

        /// <summary>
        /// With no card named, the last card in hand is burned.
        /// </summary>
        static SGame Burn(SGame sgame, int seat, string card = null) =>
            Perform(sgame, seat, GameAction.BuildBurn(card == null ? sgame.players[seat].hand.Last() : InHand(sgame, seat, card)));

        static SGame EndTurn(SGame sgame, int seat)
        {
            // Ends the turn hard; the assert then requires the turn to pass straight to the other
            // seat.
            sgame = Perform(sgame, seat, GameAction.BuildEndTurn(sgame.players[seat], EndTurnStage.Hard));
            Assert.Equal(sgame.GetOppositePlayerIndex(seat), sgame.CurrentPlayerIdx);
            return sgame;
        }

        [Theory]
        [InlineData(7, "Maris")]
        [InlineData(11, "Pyra")]
        public void TwoAiPlayersPlayAWholeGameToAWinner(int gameSeed, string mob)
        {
            Engine.Fresh();
            SGame sgame = NewPracticeGame((ulong)gameSeed, null, null, mob);
            Assert.Equal(2, sgame.players.Count);

            var aiData = new AIData[2];
            var memory = new SAILongTermMemory[2];
            for (int i = 0; i < 2; i++)
            {
                // A seat with no AIData in its setup gets a default one; either way Initialize
                // runs before the first search.
                aiData[i] = sgame.GameSetup.players[i].AIData ?? new AIData();
                aiData[i].Initialize();
                memory[i] = new SAILongTermMemory();
            }

            // The search seed goes up by one for each action (2, 3, 4, ...), so every decision is
            // repeatable for a given game seed.
            ulong seed = 1;
            int actions = 0;
            var played = new HashSet<GameAction.Type>();
            while (sgame.IsGameOn)
            {
                // A game is capped at 2000 actions; passing the cap fails the test as a game that
                // does not end.
                Assert.True(actions++ < 2000, "the game does not end");
                // The acting seat is the first seat, by index, that can perform any action, or -1
                // when neither can.
                int seat = Enumerable.Range(0, 2).FirstOrDefault(i => sgame.CanPerformAnyAction(i), -1);
                Assert.True(seat >= 0, $"turn {sgame.Turn} phase {sgame.GamePhase}: nobody can act");
                GameAction action = Decide(sgame, seat, aiData[seat], memory[seat], ++seed);
                Assert.NotEqual(GameAction.Type.Invalid, action.type);
                sgame = Perform(sgame, seat, action);
                played.Add(action.type);
                // The seat's memory learns of its own action after that action is applied,
                // together with the new state.
                memory[seat].OnPerformedAction(seat, action, sgame);
            }

            Assert.True(sgame.IsGameOver);
            var winner = Assert.Single(sgame.players, p => p.IsWinner);
            Assert.False(sgame.players.Single(p => p != winner).IsAlive);
            Assert.True(winner.IsAlive);
            // A whole game must last from 4 to 80 turns, inclusive.
            Assert.InRange(sgame.Turn, 4, 80);
            // Each of Burn, Summon, Attack and EndTurn must appear among the played types; other
            // types may appear too.
            Assert.Subset(played, new HashSet<GameAction.Type> { GameAction.Type.Burn, GameAction.Type.Summon, GameAction.Type.Attack, GameAction.Type.EndTurn });
        }

        [Fact]
        public void ValidateActionRejectsWhatTheRulesForbid()
        {
            Engine.Fresh();
            // Forty copies of one card fill both hands with TideSprites only, so InHand always
            // finds one.
            var sprites = DeckOf(("TideSprite", 40));
            SGame sgame = NewPracticeGame(3, sprites, sprites);
            // x is the seat that starts the game, and y is the other seat.
            int x = sgame.CurrentPlayerIdx, y = sgame.GetOppositePlayerIndex(x);
            int team = sgame.players[x].TeamIndex;

            // no mana yet: the sprite's cost cannot be paid
            Rejected(sgame, x, GameAction.BuildSummon(InHand(sgame, x, "TideSprite"), team, 3));
            // not his turn
            Rejected(sgame, y, GameAction.BuildBurn(sgame.players[y].hand[0]));

            // Burning provides the mana that the one-mana sprite needs next; before the burn, the
            // same summon was refused for its cost.
            sgame = Burn(sgame, x);
            // one burn a turn
            Rejected(sgame, x, GameAction.BuildBurn(sgame.players[x].hand[0]));

            sgame = Summon(sgame, x, "TideSprite", 3);
            SCreature sprite = InLane(sgame, x, 3);
            Assert.NotNull(sprite);
            Assert.Equal("TideSprite", sprite.CardData.name);
            // the only mana is spent
            Rejected(sgame, x, GameAction.BuildSummon(InHand(sgame, x, "TideSprite"), team, 4));
            // a creature without Haste does not attack the turn it enters play
            Rejected(sgame, x, GameAction.BuildAttack(sprite, SGame.GetAttackTarget(sgame.players[y], 3)));

            sgame = EndTurn(sgame, x);
            // his turn is over
            Rejected(sgame, x, GameAction.BuildBurn(sgame.players[x].hand[0]));
            // out of reach: a creature strikes its own lane and the two beside it
            sgame = EndTurn(Burn(sgame, y), y);
            // Lane 5 is two lanes from the sprite in lane 3, outside lanes 2, 3 and 4. y's burn
            // and end of turn came first, so the sprite is no longer new when it tries.
            Rejected(sgame, x, GameAction.BuildAttack(InLane(sgame, x, 3), SGame.GetAttackTarget(sgame.players[y], 5)));
        }

        [Fact]
        public void OnlyAnEmptyLibraryHurtsTheDrawer()
        {
            Engine.Fresh();
            var sprites = DeckOf(("TideSprite", 40));
            SGame sgame = NewPracticeGame(3, sprites, sprites);
            int x = sgame.CurrentPlayerIdx, y = sgame.GetOppositePlayerIndex(x);
            // y's health and library size are read before any turn ends.
            int health = sgame.players[y].CurHealth, library = sgame.players[y].Library.Count;

            // in x's view y's library is hidden: y draws a card x cannot see, unhurt
            SGame view = EndTurn(View(sgame, x), x);
            Assert.Equal(library - 1, view.players[y].Library.Count);
            Assert.Equal(health, view.players[y].CurHealth);
            // EmptyDrawDamage stays at 1, because this draw came from a non-empty library.
            Assert.Equal(1, view.players[y].EmptyDrawDamage);

            // from an empty library y takes the depletion damage, which then doubles
            sgame.players[y].MillCards(sgame, library);
            sgame = EndTurn(sgame, x);
            Assert.Equal(0, sgame.players[y].Library.Count);
            // Traced: y at health h with EmptyDrawDamage 1 draws from the empty library and ends
            // at h − 1, and the next empty draw is set to cost 2.
            Assert.Equal(health - 1, sgame.players[y].CurHealth);
            Assert.Equal(2, sgame.players[y].EmptyDrawDamage);
        }

        [Fact]
        public void AnAttackStrikesWhatStandsInTheLaneAndOnlyASurvivorStrikesBack()
        {
            Engine.Fresh();
            var deck = DeckOf(("TideSprite", 20), ("EmberImp", 20));                 // 1/2 and 2/1, one mana each
            SGame sgame = NewPracticeGame(5, deck, deck);
            int x = sgame.CurrentPlayerIdx, y = sgame.GetOppositePlayerIndex(x);

            // x burns a TideSprite for the mana to put an EmberImp in lane 3; y does the same with
            // a TideSprite in lane 4, which leaves y's lane 3 empty.
            sgame = EndTurn(Summon(Burn(sgame, x, "TideSprite"), x, "EmberImp", 3), x);
            sgame = EndTurn(Summon(Burn(sgame, y, "EmberImp"), y, "TideSprite", 4), y);

            // an empty lane: the defending player takes the attacker's attack
            int health = sgame.players[y].CurHealth;
            sgame = Attack(sgame, x, 3, 3);
            // The imp's attack of 2 goes straight to y.
            Assert.Equal(health - 2, sgame.players[y].CurHealth);
            sgame = EndTurn(sgame, x);

            // y puts a second TideSprite in lane 3, facing x's imp.
            sgame = EndTurn(Summon(Burn(sgame, y, "EmberImp"), y, "TideSprite", 3), y);

            // a creature in the lane takes the blow instead of its player; killed by it, it does not strike back
            health = sgame.players[y].CurHealth;
            int graveyard = sgame.players[y].Graveyard.Count;
            sgame = Attack(sgame, x, 3, 3);
            Assert.Equal(health, sgame.players[y].CurHealth);
            Assert.Null(InLane(sgame, y, 3));
            Assert.Equal(graveyard + 1, sgame.players[y].Graveyard.Count);
            // The 2/1 imp deals 2 to the 1/2 sprite and kills it; with no strike back, the imp
            // keeps its 1 health.
            Assert.Equal(1, InLane(sgame, x, 3).CurHealth);
            // x adds a TideSprite in lane 4, facing y's sprite from the first round.
            sgame = EndTurn(Summon(Burn(sgame, x, "EmberImp"), x, "TideSprite", 4), x);

            // a defender that survives the blow strikes back with its own attack
            health = sgame.players[x].CurHealth;
            sgame = Attack(sgame, y, 4, 4);
            Assert.Equal(health, sgame.players[x].CurHealth);
            Assert.Equal(1, InLane(sgame, x, 4).CurHealth);
            // Sprite against sprite: each deals 1 to the other's health of 2, so both end at 1 and
            // x's player takes nothing.
            Assert.Equal(1, InLane(sgame, y, 4).CurHealth);
        }

        [Fact]
        public void CardsDoWhatTheirAbilitiesSay()
        {
            Engine.Fresh();
            SGame sgame = NewPracticeGame(9, DeckOf(("Firebolt", 20), ("AshHound", 20)), DeckOf(("TideSprite", 20), ("ReefGuard", 20)));
            // The test treats seat 0 as holding the Firebolt and AshHound deck; if seat 1 starts,
            // it spends its turn so that seat 0 acts next.
            int x = 0, y = 1;
            if (sgame.CurrentPlayerIdx == y)
                sgame = EndTurn(Burn(sgame, y, "TideSprite"), y);

            // Firebolt: 2 damage to the chosen target
            int health = sgame.players[y].CurHealth;
            // The burn pays for the Firebolt cast on the next line.
            sgame = Burn(sgame, x, "AshHound");
            sgame = Perform(sgame, x, GameAction.BuildCastSpell(InHand(sgame, x, "Firebolt"), ActionTarget.BuildPlayer(sgame.players[y])));
            Assert.Equal(health - 2, sgame.players[y].CurHealth);
            sgame = EndTurn(sgame, x);
            sgame = EndTurn(Burn(sgame, y, "TideSprite"), y);

            // Haste: AshHound attacks the turn it enters play
            sgame = Summon(Burn(sgame, x, "Firebolt"), x, "AshHound", 3);
            health = sgame.players[y].CurHealth;
            sgame = Attack(sgame, x, 3, 3);
            Assert.Equal(health - 2, sgame.players[y].CurHealth);
            sgame = EndTurn(sgame, x);

            // Defender: ReefGuard guards the lanes beside it, and does not attack
            sgame = Summon(Burn(sgame, y, "TideSprite"), y, "ReefGuard", 4);
            sgame = EndTurn(sgame, y);
            // x's hound in lane 3 cannot strike lane 3, because the ReefGuard in lane 4 stands
            // beside it.
            Rejected(sgame, x, GameAction.BuildAttack(InLane(sgame, x, 3), SGame.GetAttackTarget(sgame.players[y], 3)));
            sgame = EndTurn(sgame, x);
            // The guard's own attack is refused even on its own turn.
            Rejected(sgame, y, GameAction.BuildAttack(InLane(sgame, y, 4), SGame.GetAttackTarget(sgame.players[x], 4)));
        }
    }
}
