/*
 * Keeps a player's decks in a list along with the id of the equipped deck, with lookup by DBID and
 * per-deck digest helpers. Deck lookups scan the list linearly and return the first deck whose
 * Dbid matches.
 */
using BrisaTec;
using System.Collections.Generic;

namespace BrisaTec.Ccg
{
    public class DeckList : IDeckList
    {
        public       DBID               Equipped;

        DBID       IDeckList.Equipped
        {
            get { return Equipped; }
            set { Equipped = value; }
        }

        public List<Deck>       Decks       = new List<Deck>();
        public int              Count       { get { return Decks.Count; } }

        public bool             Add(Deck deck)
        {
            // Rejects a null deck or a deck with an empty name. Duplicate Dbids are not checked,
            // so lookups find only the first one.
            if (!XDebug.Verify(deck != null && !string.IsNullOrEmpty(deck.Name))) { return false; }
            Decks.Add(deck);
            
            return true;
        }

        //-------------------------------------
        public bool             Remove(DBID deckId)
        {
            if (!XDebug.Verify(Decks != null && deckId != DBID.Invalid)) { return false; }

            int i = FindIndex(deckId);
            if (i < 0) { return false; }

            // Removing the equipped deck leaves nothing equipped. Unlike DbDeckList.Remove, no
            // replacement deck is chosen.
            if (Equipped == deckId)
            {
                Equipped = DBID.Invalid;
            }

            Decks.RemoveAt(i);

            return true;
        }

        public bool             HasDeck(DBID deckId) { return Get(deckId) != null; }
        public int              FindIndex(DBID deckId) { return Decks.FindIndex(ii => ii.Dbid == deckId); }

        public Deck             Get(DBID deckId) { return Decks.Find(ii => ii.Dbid == deckId); }
        public string           GetDeckName(DBID deckId)
        {
            Deck d = Get(deckId);
            return d == null ? null : d.Name;
        }

        public Deck             EquippedDeck
        {
            // Null when no deck is equipped or the equipped id is not in the list.
            get { return Equipped == DBID.Invalid ? null : Get(Equipped); }
        }

        public DeckDigest       GetEquippedDeckDigest()
        {
            Deck e = EquippedDeck;
            return e == null ? null : e.GetDigest();
        }


        public List<DeckDigest> GetDigests()
        {
            List<DeckDigest> ret = new List<DeckDigest>();
            if (Decks != null)
            {
                foreach (Deck d in Decks)
                {
                    // Null entries are skipped, so the result can be shorter than Count.
                    if (d != null) { ret.Add(d.GetDigest()); }
                }
            }
            return ret;
        }

        public void             Init(List<Deck> decks)
        {
            // Stores the caller's list itself, so later changes through either reference affect
            // both.
            Decks = decks;
        }
    }
}
