/*
 * Checks that a player save survives a write and a read. A save made here must keep every field
 * through SaveLocal and Load. A version 0 save, whether parsed with versioning or stored under a
 * player's save key, must come back upgraded and then write as a current save that reads back
 * unchanged. Both tests compare whole serialized strings written with the same options that
 * SaveLocal uses, so any field that fails to round-trip shows up as a difference.
 */
using BrisaTec.Util;
using UnityEngine;

namespace BrisaTec.Ccg.Tests
{
    /// <summary>The stand-alone player save: PlayerSaveData.SaveLocal into PlayerPrefs, and PlayerSaveData.Load back.</summary>
    [Collection("Engine")]
    public class SaveTests
    {
        /// <summary>The options PlayerSaveData.SaveLocal writes with.</summary>
        static string Write(PlayerSaveData player) => Json.Write(player, Json.OptionFlags.WriteEnumsAsStrings
                                                                        | Json.OptionFlags.DoNotMask
                                                                        | Json.OptionFlags.WriteVersion
                                                                        | Json.OptionFlags.Persistence);

        /// <summary>
        /// Card names are resolved through the shared CardDatabase.
        /// </summary>
        static GUID Card(string name) => CardDatabase.Instance.GetCardGuidFromName(name);

        [Fact]
        public void APlayerSaveReadsBackAsItWasWritten()
        {
            Engine.Fresh();
            // Init is called before any write or parse here; the upgrade of old saves goes through
            // the versioner it registers.
            GameVersioning.Init();
            var player = PlayerSaveData.LoadDefaultPlayer();
            player.name = "RoundTrip";
            player.Gold = 1234;
            player.collection.SetCardCount(Card("TempestDragon"), 2);
            Deck deck = player.CreateDeck("Dragons");
            deck.SetCardCount(Card("TempestDragon"), 2);
            deck.SetCardCount(Card("EmberImp"), 3);
            // One modifier is set on the deck, and it reads back as the deck's path modifier.
            deck.SetPlayerModifier(Card("PathOfEmbers"));
            player.SaveDeck(deck);
            // The string is taken before SaveLocal, so it records the save as built for the final
            // whole-save comparison.
            string written = Write(player);

            player.SaveLocal();
            // Load finds the save by the name set above.
            var loaded = PlayerSaveData.Load("RoundTrip");

            Assert.Equal(1234, loaded.Gold);
            Assert.Equal(2u, loaded.collection.GetCardCount(Card("TempestDragon")));
            Assert.Equal(player.decks.Count, loaded.decks.Count);
            Deck dragons = loaded.GetDeck("Dragons");
            Assert.NotNull(dragons);
            Assert.Equal(2u, dragons.GetCardCount(Card("TempestDragon")));
            Assert.Equal(Card("PathOfEmbers"), dragons.PathPlayerModifier);
            // The loaded save, written with the same options, must equal the original string
            // exactly, which covers every field and not just the ones checked above.
            Assert.Equal(written, Write(loaded));
        }

        /// <summary>A save from before version 2: lower-case collection and decks, flat deck card maps, no deck ids, retired fields.</summary>
        const string Version0Save = @"{
            ""version"": 0,
            ""Gold"": 321,
            ""Level"": 4,
            ""TutorFlags"": 7,
            ""playerModifiers"": [""054ce23fc5b16e06""],
            ""collection"": { ""cards"": {
                ""05e189bde7661618"": { ""cardguid"": ""05e189bde7661618"", ""count"": 3 },
                ""0c701821c1b25f59"": { ""cardguid"": ""0c701821c1b25f59"", ""count"": 2 } } },
            ""decks"": [ {
                ""name"": ""Old Deck"",
                ""flags"": 0,
                ""playerModifiers"": [""054ce23fc5b16e06"", ""0a1072e777f00bb5""],
                ""cards"": {
                    ""05e189bde7661618"": { ""cardguid"": ""05e189bde7661618"", ""count"": 3 },
                    ""0c701821c1b25f59"": { ""cardguid"": ""0c701821c1b25f59"", ""count"": 1 } } } ]
        }";

        [Fact]
        public void AnOlderSaveIsUpgradedByTheRegisteredVersioner()
        {
            Engine.Fresh();
            GameVersioning.Init();

            // Parsing with PerformVersioning alone already upgrades the old flat collection map.
            Assert.True(Json.Parse(Version0Save, out PlayerSaveData parsed, out string error, Json.OptionFlags.PerformVersioning), error);
            Assert.Equal(3u, parsed.collection.GetCardCount(Card("EmberImp")));

            // Storing the raw text under the player's save key makes Load read it the same way it
            // reads a stored save.
            PlayerPrefs.SetString(PlayerSaveData.getSaveKey("Veteran"), Version0Save);
            var player = PlayerSaveData.Load("Veteran");

            Assert.Equal(321, player.Gold);
            Assert.Equal(4, player.Level);
            Assert.Equal(3u, player.collection.GetCardCount(Card("EmberImp")));
            Assert.Equal(2u, player.collection.GetCardCount(Card("TideSprite")));
            Deck deck = Assert.Single(player.decks);
            Assert.Equal("Old Deck", deck.Name);
            // The old deck had no id, so the upgrade must give it a valid one.
            Assert.NotEqual(DBID.Invalid, deck.Dbid);
            Assert.Equal(3u, deck.GetCardCount(Card("EmberImp")));
            Assert.Equal(1u, deck.GetCardCount(Card("TideSprite")));
            // The deck's list of two old modifiers comes out split into one path modifier and one
            // power modifier.
            Assert.Equal(Card("PathOfEmbers"), deck.PathPlayerModifier);
            Assert.Equal(Card("SmitePower"), deck.PowerPlayerModifier);

            // written again, it is a current save that reads back unchanged
            string written = Write(player);
            // Spaces are removed, so the check holds however the writer spaces its output.
            Assert.Contains("\"version\":" + XVersion.Current, written.Replace(" ", ""));
            Assert.True(Json.Parse(written, out PlayerSaveData reread, out error, Json.OptionFlags.PerformVersioning), error);
            // Writing the re-read save must give the same string, so a current save stays the same
            // through a read and a write.
            Assert.Equal(written, Write(reread));
        }
    }
}
