using DBID = BrisaTec.DBID;
using System;
using BrisaTec;
using BrisaTec.Util;
using BrisaTec.Ccg;

using System.Linq;
using System.Collections.Generic;

namespace BrisaTec.Ccg
{
    public class PlayerProfileData
    {
        /// <summary>
        /// Number of rarity buckets tracked for collection completion; rarities at or above this
        /// are left out of the totals.
        /// </summary>
        private const int CollectionMaxRarity = 4;

        /// <summary>
        /// The DBID
        /// </summary>
        public DBID   Id;

        /// <summary>
        /// Whther the player is currently online.
        /// </summary>
        public bool   Online;

        /// <summary>
        /// Player Name
        /// </summary>
        public string Name;

        /// <summary>
        /// The portrait
        /// </summary>
        public GUID   Pic;

        /// <summary>
        /// The portrait frame
        /// </summary>
        public GUID   PortraitFrame;

        /// <summary>
        /// The Mob id.
        /// </summary>
        public GUID   MobGuid = GUID.Invalid;

        /// <summary>
        /// The player's character level
        /// </summary>
        public int    Level;

        /// <summary>
        /// The player's character experience points
        /// </summary>
        public int    XP;

        /// <summary>
        /// The accumulated store purchased Maat
        /// </summary>
        [OmitIfDefault] public int Maat;

        /// <summary>
        /// The number of wins the player has.
        /// </summary>
        public int     Wins;

        /// <summary>
        /// The player's ranking
        /// </summary>
        public Ranking Ranking;

        /// <summary>
        /// The timestamp of when the player was created
        /// </summary>
        public long Creation;

        /// <summary>
        /// The player's total time played.
        /// </summary>
        public long TotalTimePlayed;

        /// <summary>
        /// The player's favorite card.
        /// </summary>
        [OmitIfDefault] public GUID FavoriteCard;

        /// <summary>
        /// What cards does the player own.
        /// Key is card set, values are # of each rarity starting at common.
        /// </summary>
        public Dictionary<CardSet, UInt32[]> Cards;

        /// <summary>
        /// Match history of the player
        /// </summary>
        public MatchHistory MatchHistory;

        /// <summary>
        /// Profile privacy settings.
        /// </summary>
        [OmitIfDefault] public int PrivacySetting;

        /// <summary>
        /// What's the current time on the player's client. Used to correct for
        /// timezone.
        /// </summary>
        public long Time { get; private set; }

        /// <summary>
        /// Cached per-set maximum counts by rarity, built once and reused across calls.
        /// </summary>
        private static Dictionary<CardSet,uint[]> allCards;

        // ctor
        public PlayerProfileData()
        {
            Time = XTime.Milliseconds;
        }

        /// <summary>
        /// Compiles the cards.
        /// </summary>
        /// <param name="sets">The sets.</param>
        private static void compileAllCards(HashSet<CardSet> sets)
        {
            // Built only on the first call; sets passed in later calls are ignored once the cache
            // exists.
            if (allCards == null)
            {
                allCards = new Dictionary<CardSet, uint[]>();

                foreach (var card in MTSingleton<CardDatabase>.Instance.byguid.Values)
                {
                    // Hidden cards and cards of type Brand or above are not collectible and do not
                    // count toward completion.
                    if (card.Hide == true || card.type >= CardType.Brand)
                        continue;

                    if (sets.Contains(card.set) == false || card.IsVanity)
                        continue;

                    uint[] counts;
                    if (!allCards.TryGetValue(card.set, out counts))
                        allCards[card.set] = (counts = new uint[CollectionMaxRarity]);

                    if (XDebug.Verify((uint)card.rarity < CollectionMaxRarity && (int)card.rarity < counts.Length)) {
                        // Each card adds the most copies a deck may hold at its rarity, so the
                        // maximum counts full playsets rather than distinct cards.
                        counts[(int)card.rarity] += GameDatabase.GetMaxCountInDeckByRarity(card.rarity);
                    }
                }
            }
        }

        public static Dictionary<CardSet, uint[]> GetCollectionCompletionCount(CardCollection collection)
        {
            return collection.GetCompletionCount();
        }

        /// <summary>
        /// Gets the percent of each rarity in a set that the user has.
        /// </summary>
        /// <param name="set">The set.</param>
        /// <param name="cardCounts">The counts of cards owned, get from Json. Can be null.</param>
        /// <returns></returns>
        public static float[] GetCollectionCompletionPercent(CardSet set, Dictionary<CardSet, uint[]> cardCounts,
            out float overallEssenceCompletionPercent)
        {
            // Only the Core set is compiled into the cache, so any other set fails the lookup
            // below and yields all zeroes.
            compileAllCards(new HashSet<CardSet> { CardSet.Core });

            overallEssenceCompletionPercent = 0;

            var result = new float[CollectionMaxRarity];

            // if we have no count struct just return zeroes
            if (cardCounts != null)
            {
                if (XDebug.Verify(allCards != null))
                {
                    uint[] allCounts, count;

                    float essence     = 0;
                    float essenceMax  = 0;

                    // Completion needs both the set's maximum and the owned counts to cover every
                    // tracked rarity; otherwise every rarity stays at zero.
                    if (XDebug.Verify(allCards.TryGetValue(set, out allCounts) == true &&
                        allCounts.Length >= CollectionMaxRarity))
                    {
                        // In case more rarities added in future.
                        if (cardCounts.TryGetValue(set, out count) == true && count.Length >= CollectionMaxRarity)
                        {
                            for (int i = 0; i < CollectionMaxRarity; i++)
                            {
                                // Clamped because owned copies can exceed the playset maximum; for
                                // example 5 owned of a 4-copy maximum still reads as 1.
                                result[i] = XMath.Clamp((count[i]/(float) allCounts[i]), 0, 1);

                                // grab essence values
                                var rarityData = WorldDatabase.Instance.GetRarityData((CardRarity) i);

                                if (XDebug.Verify(rarityData != null))
                                {
                                    // Essence weighs each rarity by its make cost, so rarer cards
                                    // count more toward the overall percentage.
                                    essence    += count[i]*rarityData.make;
                                    essenceMax += allCounts[i]*rarityData.make;
                                }
                            }
                        }
                    }


                    // If no counts were added, essenceMax is zero and the division gives NaN
                    // before clamping.
                    overallEssenceCompletionPercent = XMath.Clamp(essence / essenceMax, 0, 1);
                }
            }

            return result;
        }

        public bool IsMob { get { return Id.IsMob; } }

    }
}
