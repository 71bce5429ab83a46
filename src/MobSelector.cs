/*
 * Builds, once and on first use, a pool of playable mob decks from the world database and picks
 * one at random or by mob GUID. The static constructor skips editor-only or release-disabled mobs
 * and mobs without saved decks, loads each remaining mob's save data and adds one entry for each
 * deck holding at least 20 cards.
 */
using System.Collections.Generic;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
    public static class MobSelector
    {
        /// <summary>
        /// DeckIndex is the position of Deck in the mob's saved deck list.
        /// </summary>
        public class MobEntry
        {
            public MobData MobData;
            public int DeckIndex;
            public Deck Deck;
            public MobEntry(MobData mobData, int deckIndex, Deck deck)
            {
                MobData = mobData;
                DeckIndex = deckIndex;
                Deck = deck;
            }
        }
        static List<MobEntry> mobs;
        public static List<MobEntry> Entries { get { return mobs; } }

        /// <summary>
        /// One mob can contribute several entries, one for each qualifying deck.
        /// </summary>
        static MobSelector()
        {
            mobs = new List<MobEntry>();

            foreach (var mobData in MTSingleton<WorldDatabase>.Instance.mobdb.byguid.Values)
            {
                if (mobData.editorOnly || !mobData.IsEnabledInRelease)
                {
                    continue;
                }

                PlayerSaveData playerSaveData = PlayerSaveData.LoadMob(mobData);
                if (playerSaveData == null || playerSaveData.decks == null)
                {
                    continue;
                }

                for (int i = 0; i < playerSaveData.decks.Count; ++i)
                {
                    var deckData = playerSaveData.decks[i];
                    if (deckData.Count < 20)
                    {
                        continue; // minimum deck size
                    }

                    mobs.Add(new MobEntry(mobData, i, deckData));
                }
            }
        }

        /// <summary>
        /// The pool is indexed by entry, not by mob, so a mob with several qualifying decks has
        /// several chances of being picked.
        /// </summary>
        public static MobEntry GetRandomMobDeck(IRng rng)
        {
            if (!XDebug.Verify(mobs != null && mobs.Count > 0))
            {
                return null;
            }

            int index = rng.GenerateInt(mobs.Count);
            return mobs[index];
        }

        /// <summary>
        /// GUID.Invalid falls through to a random pick. Otherwise the first matching entry is
        /// returned, which is that mob's lowest-indexed qualifying deck; an unknown GUID reports a
        /// failure and returns null.
        /// </summary>
        public static MobEntry GetMobDeck(IRng rng, GUID guid)
        {
            if (guid == GUID.Invalid)
            {
                return GetRandomMobDeck(rng);
            }

            if (!XDebug.Verify(mobs != null && mobs.Count > 0))
            {
                return null;
            }

            foreach (var entry in mobs)
            {
                if (entry.MobData.guid == guid)
                {
                    return entry;
                }
            }

            XDebug.Verify(false, "GetMobDeck() - mob not found");
            return null;
        }
    }
}
