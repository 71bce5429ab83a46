/*
 * Models one player's library as a stack of cards, with index 0 the bottom and Count - 1 the top,
 * plus per-player revealed bitmasks and a memory of abilities that persist while a card is out of
 * play. SLibrary is the entity wrapper, and its mutations go through modify() or modifyClear(),
 * which swap in an unshared SLibraryInternal before writing. This lets copies made by CoW share
 * one internal until either side writes. Adding a card records its persistent abilities first,
 * then inserts it and sets its zone. Checksums hash only the run of revealed cards from the top
 * and stay cached on the internal until the next modify.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using BrisaTec.Util;
using static BrisaTec.XDebug;

namespace BrisaTec.Ccg
{
    /// <summary>
    /// A library is not a card, so most ISEntity members return fixed stub values. Enumeration
    /// yields SLibCard values bottom first, and the indexer, Draw and Peek all treat the last index
    /// as the top.
    /// </summary>
    [Serializable]
    public class SLibrary : SEntity, ISEntity, IEnumerable<SLibCard>
    {
        /// <summary>
        /// The actual system iid of the library.
        /// This may be distinct from Iid for LCL libraries.
        /// </summary>
        [NonSerialized] private IID iid;

        /// <summary>
        /// The only field marked for JSON; iid is not serialized and is rebuilt from the player
        /// index in OnAfterJsonDeserialize1Self.
        /// </summary>
        [SerializeToJson]
        SLibraryInternal library;

        #region API
        private SLibrary() { }
        public SPlayer SPlayer { get; private set; }

        public IID Iid => iid;
        public string Desc => string.Format("Library({0}[{1}])", SPlayer.Name, SPlayer.index);
        public int GetPlayerIdx(SGame sgame) => SPlayer.GetPlayerIdx(sgame);
        public int GetTeamIndex(SGame sgame) => SPlayer.GetTeamIndex(sgame);

        public bool HasCard => false;
        public SCard SCard => null;
        public GUID CardGuid => GUID.Invalid;
        public CardData CardData => null;
        public TargetZone Zone => TargetZone.InPlay;
        /// <summary>
        /// Each access constructs a new SAbilitiesDummy and returns a reference from it.
        /// </summary>
        public ref SAbilities Abilities => ref new SAbilitiesDummy().Abilities;
        public bool HasEffectFlag(CardEffectFlagSet flag) => false;
        public int Lane => -1;
        public ActionTarget.Type ActionTargetType => ActionTarget.Type.Library;
        public ActionTarget BuildActionTarget() => ActionTarget.BuildLibrary(SPlayer.SGame, this);
        public bool AddAbility(ref SActivationContext context, SCardAbility ability) => false;
        public void OnAddOrRemoveAbilities(ref AddOrRemoveAbilityContext context) { }

        bool ISEntity.ImplementsValuesStore => false;
        SValueStore ISEntity.ValueStoreImmutable => default;
        SValueStore ISEntity.ValueStoreMutable => default;
        public override ISEntity ISEntity => this;
        public SGame SGame => SPlayer.SGame;

        public IEnumerator<SLibCard> GetEnumerator()
        {
            // A null internal or card list enumerates as empty instead of throwing.
            return (library?.cards == null) ? IEnumerableExtensions.GetEmpty<SLibCard>() : library.cards.GetEnumerator();
        }
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return (library?.cards == null) ? IEnumerableExtensions.Empty : library.cards.GetEnumerator();
        }

        /// <summary>
        /// Setup cards are added in order, so the first setup card ends up at the bottom (index 0).
        /// </summary>
        public SLibrary(SGame sgame, SPlayer splayer, IEnumerable<SLibSetupCard> cards)
        {
            SPlayer = splayer;
            this.iid = sgame.CreateStaticIID(SGame.StaticIIDType.Library, splayer.Index, 0);
            library = SLibraryInternal.Create(sgame, cards);
        }

        public SLibCard this[int ii]
        {
            get
            {
                // An out-of-range index returns a placeholder card with invalid IID and GUID
                // instead of throwing.
                return (library == null || !library.cards.IsValidIdx(ii)) ? new SLibCard(IID.Invalid, GUID.Invalid, BurnState.Unburnable, 0, CardFlags.None) : library.cards[ii];
            }
        }

        public int Count => library.cards.Count;

        /// <summary>
        /// Builds a fresh SLibCardEntity per card, bottom first, with abilities recalled from
        /// memory. Unlike GetLibCardEntity it fires no scenario event. With no library it yields
        /// one null element, so callers must handle null entries.
        /// </summary>
        public IEnumerable<SLibCardEntity> LibCardEntities
        {
            get
            {
                if (library == null || library.cards == null)
                {
                    yield return null;
                    yield break;
                }
                foreach (var card in library.cards)
                {
                    yield return new SLibCardEntity(SPlayer.SGame, SPlayer.Index, card.iid, card.Data, card.BurnState, library.memory.Recall(card.iid));
                }
            }
        }

        /// <summary>
        /// Works like LibCardEntities but keeps only the cards that pass filter; a null filter
        /// keeps every card.
        /// </summary>
        public IEnumerable<SLibCardEntity> GetLibCardEntities(Func<SLibCard, bool> filter)
        {
            if (library == null || library.cards == null)
            {
                yield return null;
                yield break;
            }
            foreach (var card in library.cards)
            {
                if (filter == null || filter(card))
                {
                    yield return new SLibCardEntity(SPlayer.SGame, SPlayer.Index, card.iid, card.Data, card.BurnState, library.memory.Recall(card.iid));
                }
            }
        }

        /// <summary>
        /// Also fires the scenario InitCard event for the built entity before returning it. An
        /// invalid index fails the Verify and returns null.
        /// </summary>
        public SLibCardEntity GetLibCardEntity(int index)
        {
            if (!Verify(library != null && library.cards != null && index >= 0 && index < library.cards.Count)) { return null; }
            var card = library.cards[index];
            var slibCard = new SLibCardEntity(SPlayer.SGame, SPlayer.Index, card.iid, card.Data, card.BurnState, library.memory.Recall(card.iid));
            ScenarioScript.FireEvent(GameScriptContext.InitCard(SGame, slibCard));
            return slibCard;
        }

        public bool Contains(IID iid)
        {
            if (library == null || library.cards == null) { return false; }
            foreach (var card in library.cards) { if (card.iid == iid) return true; }
            return false;
        }

        /// <summary>
        /// Must run before any write to library. If the internal is shared (refcount above one), it
        /// is replaced by a private clone; otherwise its cached checksum is cleared in place.
        /// Returns false only when there is no internal.
        /// </summary>
        bool modify()
        {
            if (!Verify(library != null)) { return false; }
            library = library.Modify();
            return true;
        }

        /// <summary>
        /// Always replaces the internal with a new copy whose revealed masks are zeroed on all but
        /// the top preserveTop cards. Example: five cards with preserveTop 1 clears indices 0 to 3
        /// and keeps index 4.
        /// </summary>
        bool modifyClear(int preserveTop = 0)
        {
            if (!Verify(library != null)) { return false; }
            library = library.CloneClear(preserveTop);
            return true;
        }

        string print()
        {
            var strb = new StringBuilder();
            Print(strb, 0, 0, allCards: true);
            return strb.ToString();
        }
        #endregion API

        #region API_for_SPlayer
        public void Shuffle(Rng rng)
        {
            // The copy from modifyClear(0) has every revealed mask cleared, so after the shuffle
            // no player keeps knowledge of any position.
            if (!modifyClear(0)) { return; }
            library.cards.Shuffle(rng);
        }

        public SLibCard Draw()
        {
            // The top is the last index. On an empty library Count - 1 is -1, which fails the
            // index check in DrawIndex and yields the placeholder card.
            return DrawIndex(Count - 1);
        }

        /// <summary>
        /// Removes the card without forgetting its remembered abilities, unlike RemoveAt.
        /// </summary>
        public SLibCard DrawIndex(int index)
        {
            if (!Verify(library != null) || !library.cards.IsValidIdx(index)) { return new SLibCard(IID.Invalid, GUID.Invalid, BurnState.Unburnable, 0, CardFlags.None); }
            modify();

            var card = library.cards[index];
            library.cards.RemoveAt(index);
            return card;
        }

        public List<SLibCard> Peek(int count, int playerIndex)
        {
            // modify() comes first because revealing changes card state inside the internal.
            modify();

            // Asking for 5 cards from a 3-card library returns all 3.
            count = XMath.Min(count, library.cards.Count);
            List<SLibCard> ids = new List<SLibCard>(count);
            // Walks from the top down, at most count cards, and adds playerIndex to each card's
            // revealed mask. The peeked cards are returned in that top-down order.
            for (int ii = library.cards.Count - 1; ii >= 0 && count > 0; ii--, count--)
            {
                var card = library.cards[ii];
                card.revealed = SPlayer.Reveal(card.revealed, playerIndex);
                // The updated card is written back so the list holds the new revealed mask.
                library.cards[ii] = card;
                ids.Add(card);
            }
            return ids;
        }

        /// <summary>
        /// Counts abilities that persist out of play and do not expire when their source leaves; a
        /// null array counts as zero.
        /// </summary>
        static int countPersistOutOfPlayAbilities(SCardAbility[] abilities)
        {
            int pareJank = 0;
            if (abilities != null)
            {
                foreach (var a in abilities)
                {
                    if (a.PersistOutOfPlay && !a.ExpiresWhenSourceLeaves)
                    {
                        pareJank++;
                    }
                }
            }
            return pareJank;
        }

        SCardAbility[] getPersistOutOfPlayAbilities(SCard scard)
        {
            if (!Verify(scard != null && scard.CardData != null)) { return null; }
            // Only cards whose abilities are overridden carry anything to remember; otherwise null
            // is returned.
            if (!scard.Abilities.HasOverride) { return null; }  // No overrides.
            return getPersistOutOfPlayAbilities(scard.GetAbilities());
        }

        SCardAbility[] getPersistOutOfPlayAbilities(SLibCardEntity slibcard)
        {
            if (!Verify(slibcard != null && slibcard.CardData != null)) { return null; }
            if (!slibcard.Abilities.HasOverride) { return null; }  // No overrides.
            return getPersistOutOfPlayAbilities(slibcard.GetAbilities());
        }

        /// <summary>
        /// Counting first lets the result be allocated at its exact size. Each kept ability is
        /// cloned without its values. Returns null rather than an empty array when none qualify.
        /// </summary>
        SCardAbility[] getPersistOutOfPlayAbilities(SCardAbility[] abilities)
        {
            int count = countPersistOutOfPlayAbilities(abilities);
            if (count <= 0)
            {
                return null;
            }

            var arr = new SCardAbility[count];

            int jj = 0;
            for (int ii = 0; ii < abilities.Length; ii++)
            {
                var x = abilities[ii];
                if (x.PersistOutOfPlay && !x.ExpiresWhenSourceLeaves)
                {
                    arr[jj] = x.Clone(cloneValues: false);
                    jj++;
                }
            }
            return arr;
        }

        /// <summary>
        /// Library is remembering cards.
        /// </summary>
        /// <param name="libcard"></param>
        public void Remember(SLibCardEntity libcard)
        {
            if (!Verify(libcard != null && libcard.Iid != IID.Invalid) || library == null) { return; }
            // modify() comes before the write so the memory change lands in an unshared internal.
            modify();

            library.Remember(libcard.Iid, getPersistOutOfPlayAbilities(libcard));
        }

        /// <summary>
        /// Precondition: the caller has already called modify() or modifyClear(). The Verify on
        /// CanModify checks that the internal's cached checksum was cleared.
        /// </summary>
        void rememberPersistOutOfPlayAbilities(SCard scard)
        {
            if (!Verify(scard != null) || library == null) { return; }
            Verify(library.CanModify);  // Should have already been modified.

            library.Remember(scard.Iid, getPersistOutOfPlayAbilities(scard));
        }
        #endregion API_for_SPlayer

        #region API_for_SGame
        /// <summary>
        /// Ephemeral cards are refused, and the caller supplies the revealed mask. offset counts
        /// how many cards stay above the new one. Example: with 5 cards, offset 0 inserts at 5 (the
        /// new top), offset 2 inserts at 3, and offset 9 clamps to 0 (the bottom).
        /// </summary>
        public bool AddCardToTop(SCard scard, uint revealed, int offset = 0)
        {
            if (!Verify(scard != null) || scard.IsEphemeral) { return false; }

            if (!modify()) { return false; }
            rememberPersistOutOfPlayAbilities(scard);

            var slibcard = new SLibCard(scard.Iid, scard.CardGuid, scard.BurnState, revealed, scard.Flags);

            // Count - 1 is top, so -1 offset inserts at 'Count', i.e. to the top.
            int index = XMath.Clamp(library.cards.Count - offset, 0, library.cards.Count);
            library.cards.Insert(index, slibcard);
            scard.Zone = TargetZone.Library;
            return true;
        }

        public bool AddCardToBottom(SCard scard)
        {
            if (scard.IsEphemeral) { return false; }
            if (!modify()) { return false; }  // Must do this first!
            // Remembering writes the internal's memory, so it must follow modify() to avoid
            // writing into an internal shared with another copy.
            rememberPersistOutOfPlayAbilities(scard);

            // If the list is not empty, our element's revealed flags is cleared to the bottom card.
            var revealed = scard.revealed;
            if (library.cards.Count > 0)
            {
                // Example: scard.revealed 0b011 and a bottom card with 0b001 give 0b001, so only
                // the player who knew the old bottom card keeps knowledge of the new one.
                revealed &= library.cards[0].revealed;
            }

            var slibcard = new SLibCard(scard.Iid, scard.CardGuid, scard.BurnState, revealed, scard.Flags);
            library.cards.Insert(0, slibcard);
            scard.Zone = TargetZone.Library;
            return true;
        }

        public bool AddCardShuffled(Rng rng, SCard scard)
        {
            if (scard.IsEphemeral) { return false; }
            if (!modifyClear(0)) { return false; }  // Must do this first!
            rememberPersistOutOfPlayAbilities(scard);

            // The position is random, so the card is hidden from everyone unless the library was
            // empty. In that case its place is certain and it keeps its own revealed mask.
            uint revealed = 0;
            if (library.cards.Count == 0) // Only need to handle empty decks.
            {
                revealed = scard.revealed;
            }

            var slibcard = new SLibCard(scard.Iid, scard.CardGuid, scard.BurnState, revealed, scard.Flags);
            // The bound is Count + 1 because Insert accepts indices from 0 up to Count, and Count
            // is the top.
            int index = rng.GenerateInt(Count + 1);
            library.cards.Insert(index, slibcard);
            scard.Zone = TargetZone.Library;
            return true;
        }

        public bool AddCardShuffledNotTop(Rng rng, SCard scard)
        {
            if (scard.IsEphemeral) { return false; }
            // preserveTop: 1 keeps the top card's revealed mask, because that card stays on top.
            if (!modifyClear(preserveTop: 1)) { return false; }
            rememberPersistOutOfPlayAbilities(scard);

            uint revealed = 0;
            if (library.cards.Count == 1)  // If we were empty before, we need to provide at least 1 revealed flag on the top card.
            {
                revealed &= library.cards[0].revealed;
            }

            var slibcard = new SLibCard(scard.Iid, scard.CardGuid, scard.BurnState, revealed, scard.Flags);
            // The bound Count excludes index Count, so the new card never goes above the current
            // top; an empty library inserts at 0.
            int index = Count <= 0 ? 0 : rng.GenerateInt(Count);
            library.cards.Insert(index, slibcard);
            scard.Zone = TargetZone.Library;
            return true;
        }

        /// <summary>
        /// toIndex names the card the moved card is placed on top of, with 0 the bottom. Example:
        /// [A,B,C,D] moving from 0 to 2 removes A to give [B,C,D], shifts toIndex to 1, then
        /// inserts at 2, giving [B,C,A,D]. Moving from 3 to 0 gives [A,D,B,C].
        /// </summary>
        public void MoveCardAt(int fromIndex, int toIndex)
        {
            if (Verify(library != null) && library.cards.IsValidIdx(fromIndex) && library.cards.IsValidIdx(toIndex))
            {
                modify();

                var card = library.cards[fromIndex];
                library.cards.RemoveAt(fromIndex);
                if (toIndex > fromIndex)  // Take out hole.
                {
                    toIndex--;
                }

                library.cards.Insert(toIndex + 1, card);  // +1 = 'on top of', with 0 being bottom.
            }
        }

        /// <summary>
        /// Unlike DrawIndex this also forgets the card's remembered abilities. An invalid index
        /// returns default and modifies nothing.
        /// </summary>
        public SLibCard RemoveAt(int index)
        {
            SLibCard card = default;
            if (Verify(library != null) && library.cards.IsValidIdx(index))
            {
                modify();

                card = library.cards[index];
                library.cards.RemoveAt(index);
                library.memory.Forget(card.iid);
            }
            return card;
        }

        /// <summary>
        /// Recall persistent abilities.
        /// </summary>
        /// <param name="iid"></param>
        /// <returns></returns>
        public SCardAbility[] Recall(IID iid)
        {
            if (library == null) { return null; }

            return library.memory.Recall(iid);
        }

        public void Forget(IID iid)
        {
            // An invalid iid returns before modify(), so no copy of a shared internal is made.
            if (library == null || iid == IID.Invalid) { return; }
            modify();

            library.memory.Forget(iid);
        }

        /// <summary>
        /// Walks down from the top and stops at the first card not revealed to playerIndex, so the
        /// result is the unbroken known run, top first. Each card is paired with its remembered
        /// abilities, which may be null. Example: if the top two cards are revealed and the third
        /// is not, two entries come back even if lower cards are revealed.
        /// </summary>
        public List<STuple<SLibCard, SCardAbility[]>> GetKnownList(int playerIndex)
        {
            var scards = new List<STuple<SLibCard, SCardAbility[]>>();

            // Our perspective, order is known.
            // Iterate from the top to find ordered known cards...
            for (int ii = library.cards.Count - 1; ii >= 0; ii--)
            {
                var c = library.cards[ii];
                if (!c.IsRevealed(playerIndex)) { break; }

                var abilities = library.memory.Recall(c.iid);
                scards.Add(STuple.Create(new SLibCard(c), abilities));
            }

            return scards;
        }

        public List<SLibCard> GetCardTrackerList()
        {
            // Returns a new list, bottom first, so adding or removing items in it leaves the
            // library unchanged.
            return new List<SLibCard>(library.cards);
        }

        public int FindIndex(System.Predicate<SLibCard> pred)
        {
            // The returned index counts from the bottom. It is -1 when nothing matches or there is
            // no library.
            if (!Verify(library != null && library.cards != null)) { return -1; }
            return library.cards.FindIndex(pred);
        }
        #endregion

        #region copyable

        /// <summary>
        /// Used by CoW; it keeps the given iid instead of creating a new one.
        /// </summary>
        SLibrary(SGame sgame, SPlayer splayer, IID iid, SLibraryInternal libInternal)
        {
            SPlayer = splayer;
            this.iid = iid;
            library = libInternal;
        }

        /// <summary>
        /// With limitedInformation false, the result shares this internal and bumps its refcount,
        /// so the first later write on either side clones. With it true, the result gets its own
        /// internal in which cards not revealed to povPlayer become placeholders.
        /// </summary>
        public SLibrary CoW(SGame sgame, SPlayer splayer, bool limitedInformation, int povPlayer)
        {
            if (!Verify(library != null)) { return default; }
            SLibraryInternal cloned = library.CoW(limitedInformation, povPlayer);
            return new SLibrary(sgame, splayer, iid, cloned);
        }
        #endregion copyable

        #region CRC

        /// <summary>
        /// Folds the internal's checksum into crc. That checksum stays cached until the next
        /// modify. With no internal, crc is returned unchanged.
        /// </summary>
        public uint Checksum(uint crc, ChecksumFlags checksumFlags)
        {
            if (Verify(library != null))
            {
                crc = CRC32.Add(library.Checksum(checksumFlags), crc);
            }
            return crc;
        }

        /// <summary>
        /// Writes the internal's text dump and returns the same value Checksum would. allCards also
        /// lists cards below the known run, and those never affect the result.
        /// </summary>
        public uint Print(StringBuilder strb, uint cur, ChecksumFlags checksumFlags, bool allCards = false)
        {
            uint crc = cur;
            if (Verify(library != null))
            {
                library.Print(strb, checksumFlags, allCards);
                strb.AppendFormat("Library crc:[{0:x}]\n", crc = CRC32.Add(library.Checksum(checksumFlags), crc));
            }
            return crc;
        }
        #endregion CRC

        #region Serialization

        /// <summary>
        /// First phase of a two-phase load. It rebuilds iid as the constructor does, creates an
        /// empty internal if none was loaded, then lets the internal restore itself.
        /// OnAfterJsonDeserialize2Post must follow and expects library to be set.
        /// </summary>
        public bool OnAfterJsonDeserialize1Self(SGame sgame, SPlayer splayer)
        {
            SPlayer = splayer;
            this.iid = sgame.CreateStaticIID(SGame.StaticIIDType.Library, splayer.Index, 0);
            if (library == null)
            {
                library = SLibraryInternal.Create(sgame, null);
            }
            return library.OnAfterJsonDeserialize1Self(sgame, splayer);
        }

        public bool OnAfterJsonDeserialize2Post(SGame sgame, SPlayer splayer)
        {
            return library.OnAfterJsonDeserialize2Post(sgame, splayer);
        }

        public override string ToString()
        {
            return "SLibrary";
        }

        /// <summary>
        /// Internal split-out piece representing the actual library for CoW purposes.
        /// </summary>
        [Serializable]
        class SLibraryInternal
        {
            /// <summary>
            /// Index 0 is the bottom and Count - 1 is the top.
            /// </summary>
            public List<SLibCard> cards = new List<SLibCard>();

            /// <summary>
            /// Abilities remembered per card iid; RemoveAt and Forget clear entries, DrawIndex does
            /// not.
            /// </summary>
            public SLibraryMemory memory;

            /// <summary>
            /// If nonzero, the cached checksum for this element.
            /// If cached checksums are not equal, it must be recomputed.
            /// </summary>
            ChecksumFlags cachedChecksumFlags;
            /// <summary>
            /// Zero means no cached value, which is why Checksum maps a computed 0 to 1. Modify
            /// resets it and CanModify reads it.
            /// </summary>
            uint cachedChecksum;

            /// <summary>
            /// Number of SLibrary objects sharing this instance; CoW increments it, and Modify
            /// clones while it is above one.
            /// </summary>
            int refcount;

            private SLibraryInternal()
            {
                refcount = 1; // CoW counting
            }

            public bool IsMutable => (refcount == 1);
            public bool CanModify => cachedChecksum == 0;

            #region CoW

            /// <summary>
            /// Each setup card gets a fresh IID from sgame, Available burn state and no revealed
            /// bits. Phantom setup cards get the 0x1 card flag.
            /// </summary>
            public static SLibraryInternal Create(SGame sgame, IEnumerable<SLibSetupCard> cards)
            {
                var self = new SLibraryInternal();

                if (cards != null)
                {
                    foreach (var card in cards)
                    {
                        var flags = (CardFlags)(card.phantom ? 0x1 : 0x0);
                        self.cards.Add(new SLibCard(sgame.GenerateIID(), card.cardguid, BurnState.Available, 0, flags));
                    }
                }

                return self;
            }
            public SLibraryInternal CoW(bool limitedInformation, int playerIndex) 
            {
                if (limitedInformation)
                {
                    var cloned = new SLibraryInternal();
                    cloned.memory = memory.CoW();

                    cloned.cards.Capacity = cards.Count;

                    foreach (var c in cards)
                    {
                        if (c.IsRevealed(playerIndex))
                        {
                            cloned.cards.Add(c);
                        }
                        else
                        {
                            // Hidden cards keep only their revealed mask; their IID and GUID
                            // become invalid, so the observer cannot tell them apart.
                            cloned.cards.Add(new SLibCard(IID.Invalid, GUID.Invalid, BurnState.Available, c.revealed, CardFlags.None));
                        }
                    }

                    cloned.cachedChecksum = 0;
                    cloned.cachedChecksumFlags = 0;
                    return cloned;
                }
                else 
                {
                    refcount++;
                    return this;
                }
            }

            /// <summary>
            /// Creates a fresh instance with refcount 1 and no cached checksum. The card list is
            /// copied, and the memory goes through its own CoW.
            /// </summary>
            public SLibraryInternal Clone()
            {
                return new SLibraryInternal() { memory = memory.CoW(), cards = new List<SLibCard>(cards) };
            }

            /// <summary>
            /// When shared, returns a clone and leaves this instance to the other holders;
            /// otherwise clears the cache and returns itself. Callers must store the result either
            /// way.
            /// </summary>
            public SLibraryInternal Modify()
            {
                if (refcount > 1)
                {
                    return Clone();
                }
                else
                {
                    cachedChecksum = 0; cachedChecksumFlags = 0; return this;
                }
            }

            public SLibraryInternal CloneClear(int preserveTop = 0)
            {
                var clone = new SLibraryInternal()
                {
                    memory = memory.CoW(),
                    cards = new List<SLibCard>(cards.Count),
                };

                // Clear non-preserved elements.
                int ii = 0;
                // If preserveTop exceeds Count, cards.Count - preserveTop is negative, so every
                // card falls through to the preserved loop.
                for (; ii < cards.Count - preserveTop; ii++)
                {
                    var c = new SLibCard(cards[ii]);
                    c.revealed = 0;  // Clear.
                    clone.cards.Add(c);
                }

                // Copy preserved elements.
                for (; ii < cards.Count; ii++)
                {
                    clone.cards.Add(new SLibCard(cards[ii]));
                }

                return clone;
            }

            public void Remember(IID iid, SCardAbility[] abilities)
            {
                // Invalid iids are refused by Verify before memory is touched.
                if (!XDebug.Verify(iid != IID.Invalid)) { return; }

                memory.Remember(iid, abilities);
            }
            #endregion CoW

            #region Serialization

            public bool OnAfterJsonDeserialize1Self(SGame sgame, SPlayer splayer)
            {
                if (!memory.OnAfterJsonDeserialize1Self(sgame, splayer)) { return false; }

                if (cards == null)
                {
                    cards = new List<SLibCard>();
                    cachedChecksum = 0;
                    cachedChecksumFlags = 0;
                }

                // Reset to 1 so a freshly loaded instance counts as unshared, whatever value was
                // stored.
                refcount = 1; // CoW counting

                for (int ii = 0; ii < cards.Count; ++ii)
                {
                    var card = cards[ii];
                    if (!card.OnAfterJsonDeserialize1Self(sgame)) { return false; }
                    // Written back so the list keeps whatever the card's own fix-up changed.
                    cards[ii] = card;
                }

                return true;
            }

            public bool OnAfterJsonDeserialize2Post(SGame sgame, SPlayer splayer)
            {
                if (!memory.OnAfterJsonDeserialize2Post(sgame, splayer)) { return false; }

                foreach (var c in cards) 
                {
                    if (!c.OnAfterJsonDeserialize2Post()) { return false; }
                }

                return true;
            }
            #endregion Serialization

            #region CRC

            /// <summary>
            /// Hashes the memory checksum, then the card count, then cards from the top down until
            /// the first card with no revealed bits. Reordering hidden cards below the known run
            /// therefore leaves the result unchanged. Example: revealed masks [0,0,2,1], bottom
            /// first, hash only indices 3 and 2. The cache hits only for the same flags.
            /// </summary>
            public uint Checksum(ChecksumFlags checksumFlags)
            {
                if (cachedChecksum != 0 && cachedChecksumFlags == checksumFlags)
                {
                    return cachedChecksum;
                }

                uint crc = 0;

                crc = memory.Checksum(checksumFlags);

                crc = CRC32.Add((uint)cards.Count, crc);
                for (int ii = cards.Count - 1; ii >= 0; ii--)
                {
                    // Ignore cards with no revealed flags - we don't know what the bottom of the library is...
                    if (cards[ii].revealed == 0) { break; }
                    crc = cards[ii].Checksum(crc, checksumFlags);
                }
                cachedChecksum = (crc == 0) ? 1 : crc;
                cachedChecksumFlags = checksumFlags;

                return cachedChecksum;
            }

            /// <summary>
            /// Mirrors Checksum for the returned crc. When allCards is set, cards from the first
            /// unrevealed one down are printed with a zero seed and their results are discarded.
            /// </summary>
            public uint Print(StringBuilder strb, ChecksumFlags checksumFlags, bool allCards = false)
            {
                uint crc = 0;
                crc = memory.Print(strb, checksumFlags);

                strb.AppendFormat("Library:\nCount: {0} [{1:x}]\n", cards.Count, crc = CRC32.Add((uint)cards.Count, crc));
                for (int ii = cards.Count - 1; ii >= 0; ii--)
                {
                    if (cards[ii].revealed == 0)
                    {
                        if (!allCards) { break; }
                        for (int jj = ii; jj >= 0; jj--)
                        {
                            cards[jj].Print(strb, 0, checksumFlags);
                        }
                        break;
                    }
                    crc = cards[ii].Print(strb, crc, checksumFlags);
                }
                crc = (crc == 0) ? 1 : crc;
                return crc;
            }
            #endregion CRC
        }
        #endregion
    }
}
