#if UNITY_EDITOR || USE_DECKUTIL
using BrisaTec.Util;
using System;
using System.Collections;
using System.Collections.Generic;

//-------------------------------------
namespace BrisaTec.Ccg
{
    public class DbDeck : ISequencedPersistenceData, IJsonSerializeReceiver, IDeck
    {
        //---------------------------------
        long                    ISequencedPersistenceData.PersistenceSequenceNumber
        {
            get { return PersistenceSequenceNumber; }
            set { PersistenceSequenceNumber = value; }
        }
        public long                             PersistenceSequenceNumber;
        public DBID                             Dbid;
        public DBID                             Owner;
        public string                           Name;
        public GUID                             Art;
        public DeckCardback                     Cardback;
        public List<GUID>                       PlayerModifiers;
        public CardList                         Cards;
        public DeckFlags                        Flags;

        //---------------------------------
        DbDeck() { }

        public DbDeck(DBID dbid, DBID owner, string name, GUID art, DeckCardback cardback, List<GUID> playerModifiers, CardList cards, DeckFlags flags)
        {
            Dbid = dbid;
            Owner = owner;
            Name = name;
            Art = art;
            Cardback = cardback;
            if (playerModifiers != null)
            {
                PlayerModifiers = new List<GUID>(playerModifiers);
            }
            Cards = cards.CloneCardList();
            Flags = flags;
        }
        
        //--------------------------------------------------------
        public bool                             IsPhantom { get { return (Flags & DeckFlags.Phantom) != 0; } }

        //--------------------------------------------------------
        public bool                             IsStandardLegal { get { return (Flags & DeckFlags.StandardLegal) != 0; } }

        //--------------------------------------------------------
        public uint                             Count { get { return Cards == null ? 0 : Cards.Count; } }

        public uint CardColorFlags
        {
            get { return Cards == null ? 0 : Cards.CardColorFlags; }
        }

        public GUID PathCard
        {
            get { return Deck.FindFirstPlayerModifierOfType(PlayerModifiers, CardType.Path); }
        }

        public GUID PowerCard
        {
            get { return Deck.FindFirstPlayerModifierOfType(PlayerModifiers, CardType.Power); }
        }


        public Deck ToDeck(DbDeckList.Entry digest)
        {
            long lastUsed = 0;
            long lastModified = 0;
            Dictionary<CompactGameMode, WinLossTie> record = null;
            if (digest != null)
            {
                lastUsed = digest.LastUsed;
                lastModified = digest.LastModified;
                record = digest.Record;
            }

            Deck d = new Deck(Dbid, Name, Art, Cardback, lastUsed, lastModified, Count, Flags, PathCard, PowerCard, CardColorFlags, record);
            if (PlayerModifiers != null)
            {
                d.PlayerModifiers = new List<GUID>(PlayerModifiers);
            }
            if (Cards != null)
            {
                // This is a shallow copy, but that's OK because cards are const
                d.Cards = new CardList();
                foreach (KeyValuePair<GUID, uint> kvp in Cards)
                {
                    GUID guid = kvp.Key; uint count = kvp.Value;
                    if (XDebug.Verify(kvp.Key == guid && d.Cards.GetCardCount(kvp.Key) == 0))
                    {
                        d.Cards.SetCardCount(kvp.Key, count);
                    }
                }
            }
            return d;
        }

        public static DbDeck    FromDeck(Deck deck, DBID owner)
        {
            if (!XDebug.Verify(owner != DBID.Invalid)) { return null; }

            
            return new DbDeck(deck.Dbid == DBID.Invalid ? DBID.Generate(DBID.Class.Deck) : deck.Dbid, owner, deck.Name, deck.Art, deck.Cardback, deck.PlayerModifiers, deck.Cards, deck.Flags);
        }

        //---------------------------------
        static void              addToPruneList(ref List<GUID> pruneList, GUID guid)
        {
            if (pruneList == null) { pruneList = new List<GUID>(); }
            pruneList.Add(guid); // GUID has no count
        }
        static void              addToPruneList(ref List<STuple<GUID, uint>> pruneList, GUID guid, uint count)
        {
            if (pruneList == null) { pruneList = new List<STuple<GUID, uint>>(); }
            pruneList.Add(new STuple<GUID, uint>(guid, count));
        }

        public uint GetCardCount(GUID cardguid)
        {
            return Cards == null ? 0 : Cards.GetCardCount(cardguid);
        }
        
        //---------------------------------
        public bool             SetCardMax(ILog log, GUID cardguid, uint num)
        {
            if (Cards == null) { return false; }

            bool changed = false;
            uint c = Cards.GetCardCount(cardguid);
            if (c <= num) { return false; }

            if (!IsPhantom)
            {
                Flags |= DeckFlags.Phantom;
                changed = true;
            }

            if (IsStandardLegal && Cards.Count < 40U)
            {
                log.Log(string.Format("SetCardMax() Deck not legal. DeckId:{0}; Name:{1}", Dbid, Name)); // verbose
                Flags &= ~(DeckFlags.StandardLegal);
                changed = true;
            }

            return changed;
        }
        //---------------------------------
        public uint             AddCard(GUID cardguid, uint num, bool limitByRarity = true)
        {
            if (Cards == null) { Cards = new CardList(); }

            // check against rarity
            if (limitByRarity)
            {
                CardData cardData = MTSingleton<CardDatabase>.Instance.GetCardData(cardguid);
                if (XDebug.Verify(cardData != null))
                {
                    uint max = GameDatabase.GetMaxCountInDeckByRarity(cardData.rarity);
                    uint currentCount = Cards.GetCardCountAllVariants(cardguid); // don't trust num, we need to count all variants
                    num = currentCount >= max ? 0 : XMath.Min(num, max - currentCount);
                }
            }

            if (!Cards.AddCard(cardguid, num))
            {
                return 0; // no cards were added
            }
            return num;
        }

        public void OnAfterJsonDeserialize(Json.OptionFlags flags)
        {
            if (Cards == null) { Cards = new CardList(); }
            if (!MTSingleton<WorldDatabase>.Instance.GetCardbacks().ByGuid.ContainsKey(Cardback.CardbackBackground)) { Cardback.CardbackBackground = GUID.Invalid; }
            if (!MTSingleton<WorldDatabase>.Instance.GetCardbacks().ByGuid.ContainsKey(Cardback.CardbackTrim)) { Cardback.CardbackTrim = GUID.Invalid; }

            RelicsData.CheckDefaultEquippedPlayerModifiers(ref PlayerModifiers);
        }

        public void OnBeforeJsonSerialize(Json.OptionFlags flags)
        {
        }
    }

    public class WinLossTie
    {
        public uint W;
        public uint L;
        public uint T;
        public uint S;
        public uint mS;

        public WinLossTie() { W = 0; L = 0; T = 0; S = 0; mS = 0; }
        public WinLossTie(WinLossTie other) { W = other.W; L = other.L; T = other.T; S = other.S; mS = other.mS; }

        public void RecordResult(GameResultPlayer playerResult)
        {
            if (playerResult.IsWinner)
            {
                ++W;
                ++S;
                mS = XMath.Max(S, mS);
            }
            else if (playerResult.IsLoser)
            {
                ++L;
                S = 0;
            }
            else
            {
                ++T;
            }
        }

        public static Dictionary<CompactGameMode, WinLossTie> Clone(Dictionary<CompactGameMode, WinLossTie> other)
        {
            if (other == null || other.Count == 0) { return null; }

            Dictionary<CompactGameMode, WinLossTie> clone = new Dictionary<CompactGameMode, WinLossTie>();
            foreach (KeyValuePair<CompactGameMode, WinLossTie> kvp in other)
            {
                clone.Add(kvp.Key, new WinLossTie(kvp.Value));
            }
            return clone;
        }
    }

    public class DbDeckList : IDeckList, ISequencedPersistenceData, IEnumerable<DbDeckList.Entry>
    {
        //---------------------------------
        public const uint                           DeckListVersion = 2U;

        long                                        ISequencedPersistenceData.PersistenceSequenceNumber
        {
            get { return PersistenceSequenceNumber; }
            set { PersistenceSequenceNumber = value; }
        }
        public long                                 PersistenceSequenceNumber;
        public uint                                 Version;
        public DBID                                 Owner;
        public DBID                                 Equipped;
        public readonly Dictionary<DBID, Entry>     Decks = new Dictionary<DBID, Entry>();
        public int                                  Count { get { return Digests.Count; } }
        public Dictionary<DBID, Entry>              Digests { get { return Decks; } }

        //---------------------------------
        System.Collections.IEnumerator              System.Collections.IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
        public IEnumerator<Entry>                   GetEnumerator()
        {
            return ((IEnumerable<Entry>)Digests.Values).GetEnumerator();
        }

        DBID IDeckList.Equipped
        {
            get { return Equipped; }
            set { Equipped = value; }
        }

        public bool Contains(DBID dbid)
        {
            return Digests.ContainsKey(dbid);
        }

        //---------------------------------
        DbDeckList() { }
        public DbDeckList(DBID owner)
        {
            Owner = owner;
            Equipped = DBID.Invalid;
        }

        //---------------------------------
        public void AddDigest(DbDeck deck, DeckType deckType, long lastModified)
        {
            Digests.Add(deck.Dbid, new Entry(deck.Dbid, deck.Name, deck.Art, deck.Cardback, deckType, 0, lastModified, deck.Count, deck.PathCard, deck.PowerCard, deck.CardColorFlags, deck.Flags));
        }

        //---------------------------------
        public bool Remove(DBID deckId)
        {
            if (!Digests.Remove(deckId)) { return false; }

            if (Equipped == deckId)
            {
                Equipped = DBID.Invalid;
                Entry d = Algorithm.FindBest(Digests.Values, (Entry a, Entry b) =>
                {
                    bool ax = a.IsStandardLegal && !a.IsPhantom;
                    bool bx = b.IsStandardLegal && !b.IsPhantom;
                    if (ax && !bx)
                    {
                        return 1;
                    }

                    if (!ax && bx)
                    {
                        return -1;
                    }

                    return a.LastUsed.CompareTo(b.LastUsed);
                });

                if (d != null)
                {
                    Equipped = d.Dbid;
                }
            }

            return true;
        }

        public Entry Get(DBID deckId)
        {
            Entry e;
            Digests.TryGetValue(deckId, out e);
            return e;
        }
                
        //---------------------------------
        public class Entry
        {
            public DBID                                 Dbid;
            public string                               Name;
            public GUID                                 Art;
            public DeckCardback                         Cardback;
            public long                                 LastUsed;
            public long                                 LastModified;
            public DeckType                             DeckType;
            public uint                                 Count;
            public GUID                                 PathCard;
            public GUID                                 PowerCard;
            public uint                                 CardColorFlags;
            public DeckFlags                            Flags;
            public Dictionary<CompactGameMode, WinLossTie>   Record;
            
            public bool                                 IsPhantom { get { return (Flags & DeckFlags.Phantom) != 0; } }
            public bool                                 IsStandardLegal { get { return (Flags & DeckFlags.StandardLegal) != 0; } }

            Entry() { }
            public Entry(DBID dbid, string name, GUID art, DeckCardback cardback, DeckType deckType, long lastUsed, long lastModified, uint count, GUID pathCard, GUID powerCard, uint cardColorFlags, DeckFlags flags)
            {
                Dbid = dbid;
                Name = name;
                Art = art;
                Cardback = cardback;
                DeckType = deckType;
                LastUsed = lastUsed;
                LastModified = lastModified;
                Count = count;
                PathCard = pathCard;
                PowerCard = powerCard;
                Flags = flags;
                CardColorFlags = cardColorFlags;
            }

            public bool                             ApplyGameResult(GameResultPlayer playerResult)
            {
                if (!XDebug.Verify(playerResult != null)) { return false; }

                LastUsed = XTime.Seconds;

                CompactGameMode mode = playerResult.CompactGameMode;
                if (mode != CompactGameMode.Nil)
                {
                    if (Record == null) { Record = new Dictionary<CompactGameMode, WinLossTie>(); }

                    WinLossTie rec;
                    if (!Record.TryGetValue(mode, out rec))
                    {
                        rec = new WinLossTie();
                        Record.Add(mode, rec);
                    }
                    rec.RecordResult(playerResult);
                }
                return true;
            }
        }
    }
}
#endif
