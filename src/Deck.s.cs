/*
 * Holds one card deck: its name, art, cardback, flags, timestamps, digest summary, path and power
 * player-modifiers, a CardList of card counts and a per-mode win/loss/tie record. A deck can be a
 * bare digest (Cards or Cards.Cards null) or a full list, and several getters fall back to the
 * Digest fields in the digest case. Edits go through AddCard, SetCardCount and SetPlayerModifier,
 * which create missing lists on demand. Validate prunes cards, modifiers and cardbacks against the
 * player's data and then recomputes the StandardLegal and Phantom flags. The deck also converts to
 * and from a plain-text list of "count name" lines.
 */
using BrisaTec.Util;
using static BrisaTec.Util.Json;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace BrisaTec.Ccg
{
    public class Deck : IDeck, IJsonSerializeReceiver, IEnumerable<KeyValuePair<GUID, uint>>
    {
        /// <summary>
        /// Pairs one card's data with a running count, so ExportHumanReadable can merge variants
        /// under their base card and then sort the merged entries by card data.
        /// </summary>
        private class ListEntry
        {
            public CardData Data;
            public int Count;
            public ListEntry(CardData data, int count)
            {
                Data = data;
                Count = count;
            }
        }

        public DBID Dbid;
        public string Name;
        public GUID Art;
        public DeckFlags Flags;
        public DeckCardback Cardback;
        public Int64 LastUsed;
        public Int64 LastModified;

        // Server-side only; copied from CardList
        public uint DigestCount;
        public GUID DigestPathCard;
        public GUID DigestPowerCard;
        public uint DigestCardColorFlags;

        // Player-modifiers. Persistent on player-owned decks and active gameplay decks, but not in the current deck digest...
        public List<GUID> PlayerModifiers;

        // This is the current list of cards in the deck...
        public CardList Cards;

        // Deck wins/losses
        public Dictionary<CompactGameMode, WinLossTie> Record; // Used on the client only! Server keeps records in the player data instead

        public Deck()
        {
        }

        /// <summary>
        /// Does not set Cards or PlayerModifiers, so both stay null until initCheck,
        /// OnAfterJsonDeserialize or a setter creates them; until then the deck behaves as a
        /// digest. The record argument goes through WinLossTie.Clone rather than being stored
        /// directly.
        /// </summary>
        public Deck(DBID dbid, string name, GUID art, DeckCardback cardback, Int64 lastUsed, Int64 lastModified, uint digestCount, DeckFlags deckFlags, GUID digestPathCard, GUID digestPowerCard, uint digestCardColorFlags, Dictionary<CompactGameMode, WinLossTie> record = null)
        {
            Dbid = dbid;
            Name = name;
            Art = art;
            Cardback = cardback;
            LastModified = lastModified;
            LastUsed = lastUsed;
            Flags = deckFlags;
            DigestCount = digestCount;
            DigestPathCard = digestPathCard;
            DigestPowerCard = digestPowerCard;
            DigestCardColorFlags = digestCardColorFlags;
            Record = WinLossTie.Clone(record);
        }

        public uint Count  // public IDeck.Count - including player-modifiers, phantom cards, etc.
        {
            get
            {
                if (Cards != null)
                {
                    return Cards.Count;
                }
                else
                {
                    return 0;
                }
            }
        }

        /// <summary>
        /// The Standard-legal and Phantom flags tested here are cleared and set again by Validate,
        /// and SetCardMax can also change them.
        /// </summary>
        public bool IsStandardLegal
        {
            get
            {
                return (Flags & DeckFlags.StandardLegal) != 0;
            }
        }

        public bool IsPhantom
        {
            get
            {
                return (Flags & DeckFlags.Phantom) != 0;
            }
        }

        public bool IsFeatured
        {
            get
            {
                return (Flags & DeckFlags.Featured) != 0;
            }
        }

        /// <summary>
        /// Uses the live card list when one is loaded and the stored digest value otherwise.
        /// </summary>
        public uint CardColorFlags  // public IDeck.CardColorFlags
        {
            get
            {
                if (Cards != null && Cards.Cards != null)
                {
                    // Calculate directly for debugging purposes, but would otherwise use DigestCardColorFlags
                    return Cards.CardColorFlags;
                }
                else
                {
                    return DigestCardColorFlags;
                }
            }
        }

        /// <summary>
        /// A deck can be equipped only when it is Standard-legal. A phantom deck is also accepted,
        /// but only while the client controller's QModeEnabled is on.
        /// </summary>
        public bool IsEquippable
        {
            get
            {
                return IsStandardLegal && (!IsPhantom || GlobalSingleton<ClientController>.Instance.QModeEnabled);
            }
        }

        /// <summary>
        /// A deck with no card list enumerates as empty rather than throwing, so callers can loop
        /// over a digest-only deck.
        /// </summary>
        public IEnumerator<KeyValuePair<GUID, uint>> GetEnumerator()
        {
            if (Cards == null)
            {
                return Enumerable.Empty<KeyValuePair<GUID, uint>>().GetEnumerator();
            }
            else
            {
                return Cards.GetEnumerator();
            }
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            if (Cards == null)
            {
                return Enumerable.Empty<KeyValuePair<GUID, uint>>().GetEnumerator();
            }
            else
            {
                return Cards.GetEnumerator();
            }
        }

        /// <summary>
        /// Makes a copy under a new id. LastUsed and LastModified reset to 0, which StatsDesc shows
        /// as "-". Record is not carried over. PlayerModifiers goes into a new list and Cards goes
        /// through CloneCardList, so later edits to the copy do not touch the source lists.
        /// </summary>
        public Deck Clone(DBID dbid)
        {
            return new Deck
            {
                Dbid = dbid,
                Flags = Flags,
                Name = Name,
                Art = Art,
                Cardback = Cardback,
                LastUsed = 0,
                LastModified = 0,
                PlayerModifiers = (PlayerModifiers == null) ? null : new List<GUID>(PlayerModifiers),
                Cards = (Cards != null) ? Cards.CloneCardList() : null,
                DigestCount = DigestCount,
                DigestPathCard = DigestPathCard,
                DigestPowerCard = DigestPowerCard,
                DigestCardColorFlags = DigestCardColorFlags,
            };
        }

        /// <summary>
        /// Empties both lists and resets every Digest field, so digest-based getters now report no
        /// path or power card and zero colors. Name, art, cardback, flags and timestamps are left
        /// as they were.
        /// </summary>
        public void Clear()
        {
            if (PlayerModifiers != null)
            {
                PlayerModifiers.Clear();
            }

            if (Cards != null)
            {
                Cards.Clear();
            }

            DigestCount = 0;
            DigestPathCard = GUID.Invalid;
            DigestPowerCard = GUID.Invalid;
            DigestCardColorFlags = 0;
        }

        public void OnBeforeJsonSerialize(OptionFlags flags)
        {
            if (Cards != null)
            {
                Cards.OnBeforeJsonSerialize(flags);
            }
        }

        /// <summary>
        /// After loading, Cards and PlayerModifiers are always non-null. Art that is not a known
        /// framing is replaced with the new-deck default. GUID.Invalid is kept, since
        /// ValidateDeckArt treats it as "use default art".
        /// </summary>
        public void OnAfterJsonDeserialize(OptionFlags flags)
        {
            if (Cards == null)
            {
                Cards = new CardList();
            }
            Cards.OnAfterJsonDeserialize(flags);

            if (PlayerModifiers == null)
            {
                PlayerModifiers = new List<GUID>();
            }

            if (!ArtDatabase.Instance.ContainsFraming(Art) && Art != GUID.Invalid)
            {
                Art = Globals.NewDeckArt;
            }
        }

        // Player-modifiers (path / power cards)
        public GUID PathPlayerModifier
        {
            // With no loaded list the digest value is returned; otherwise the first Path-type
            // entry in PlayerModifiers, or GUID.Invalid if there is none.
            get
            {
                if (Cards == null || Cards.Cards == null)
                {
                    // The deck is just a digest; use digest data...
                    return DigestPathCard;
                }
                else
                {
                    return FindFirstPlayerModifierOfType(PlayerModifiers, CardType.Path);
                }
            }
        }

        public GUID PowerPlayerModifier
        {
            get
            {
                if (Cards == null || Cards.Cards == null)
                {
                    // The deck is just a digest; use digest data...
                    return DigestPowerCard;
                }
                else
                {
                    return FindFirstPlayerModifierOfType(PlayerModifiers, CardType.Power);
                }
            }
        }

        /// <summary>
        /// Returns null when no modifier of the requested type is present. Otherwise it loads the
        /// card data for the first match.
        /// </summary>
        public CardData GetPlayerModifierOfType(CardType cardType)
        {
            GUID cardGuid = FindFirstPlayerModifierOfType(PlayerModifiers, cardType);
            if (cardGuid != GUID.Invalid)
            {
                return MTSingleton<CardDatabase>.Instance.GetCardData(cardGuid, "");
            }

            return null;
        }

        public void ClearPlayerModifiers()
        {
            if (PlayerModifiers != null)
            {
                PlayerModifiers.Clear();
            }
        }

        public bool HasPlayerModifier(GUID cardguid)
        {
            if (PlayerModifiers == null)
            {
                return false;
            }

            return PlayerModifiers.Contains(cardguid);
        }

        /// <summary>
        /// Existing modifiers are not cleared first. Each accepted guid goes through
        /// SetPlayerModifier, which replaces any modifier of the same type, so the last path and
        /// the last power in the list win. For example, [pathA, pathB] leaves only pathB.
        /// </summary>
        public void SetPlayerModifiers(List<GUID> playerModifiers, ICollection<GUID> allowedGuids = null)
        {
            if (playerModifiers != null)
            {
                foreach (GUID guid in playerModifiers)
                {
                    // A null allowedGuids list admits every guid; otherwise only listed guids are
                    // set.
                    if (allowedGuids == null || allowedGuids.Contains(guid))
                    {
                        SetPlayerModifier(guid);
                    }
                }
            }
        }

        /// <summary>
        /// Only Path or Power cards are accepted; any other type reaches Verify(false) and nothing
        /// changes. For an accepted card, every existing entry of the same type is removed before
        /// the new guid is added, so the list keeps at most one path and one power.
        /// </summary>
        public void SetPlayerModifier(GUID cardguid)
        {
            CardData carddata = MTSingleton<CardDatabase>.Instance.GetCardData(cardguid, "");
            if (XDebug.Verify(carddata != null))
            {
                if (carddata.type == CardType.Path || carddata.type == CardType.Power)
                {
                    // Only one power or path allowed...
                    if (PlayerModifiers == null)
                    {
                        PlayerModifiers = new List<GUID>();
                    }
                    PlayerModifiers.RemoveAll(entry =>
                    {
                        CardData data = MTSingleton<CardDatabase>.Instance.GetCardData(entry, "");
                        return (XDebug.Verify(data != null) && data.type == carddata.type);
                    });
                    PlayerModifiers.Add(cardguid);
                }
                else
                {
                    XDebug.Verify(false);
                }
            }
        }

        public void CheckDefaultEquippedPlayerModifiers()
        {
            // The field is passed by ref, so RelicsData may replace or create the PlayerModifiers
            // list itself.
            RelicsData.CheckDefaultEquippedPlayerModifiers(ref PlayerModifiers);
        }

        /// <summary>
        /// Entries whose card data cannot be found are skipped. The returned guid comes from the
        /// found card data rather than from the list entry.
        /// </summary>
        public static GUID FindFirstPlayerModifierOfType(List<GUID> playerModifiers, CardType cardType)
        {
            if (playerModifiers != null)
            {
                foreach (GUID guid in playerModifiers)
                {
                    CardData carddata = MTSingleton<CardDatabase>.Instance.GetCardData(guid, "");
                    if (XDebug.Verify(carddata != null))
                    {
                        if (carddata.type == cardType)
                        {
                            return carddata.guid;
                        }
                    }
                }
            }
            return GUID.Invalid;
        }

        /// <summary>
        /// Counts only this exact guid. GetBaseCardCount instead sums every variant of the card.
        /// </summary>
        public uint GetCardCount(GUID cardguid)
        {
            if (Cards == null)
            {
                return 0;
            }

            return Cards.GetCardCount(cardguid);
        }

        public uint GetBaseCardCount(GUID cardguid)
        {
            if (Cards == null)
            {
                return 0;
            }

            return Cards.GetCardCountAllVariants(cardguid);
        }

        /// <summary>
        /// When limitByRarity is set, num is clamped so that the total across all variants stays
        /// within the rarity maximum. Example: max 3, 2 already in the deck, num 5 gives min(5, 3 -
        /// 2) = 1; with 3 already in the deck num becomes 0. The method returns the clamped num, or
        /// 0 if the card list rejects the add.
        /// </summary>
        public uint AddCard(GUID cardguid, uint num, bool limitByRarity = true)
        {
            initCheck();

            if (limitByRarity)
            {
                CardData data = MTSingleton<CardDatabase>.Instance.GetCardData(cardguid, "");
                if (XDebug.Verify(data != null))
                {
                    uint maxPerRarity = GameDatabase.GetMaxCountInDeckByRarity(data.rarity);
                    uint count = Cards.GetCardCountAllVariants(cardguid);
                    num = (count >= maxPerRarity) ? 0 : Math.Min(num, maxPerRarity - count);
                }
            }

            if (!Cards.AddCard(cardguid, num))
            {
                return 0;
            }

            return num;
        }

        public bool RemoveCard(GUID cardguid, uint count = 1)
        {
            if (Cards == null)
            {
                return false;
            }
            return Cards.RemoveCard(cardguid, count);
        }

        /// <summary>
        /// numInDeck is set to this guid's count as soon as the guid is valid, and becomes the new
        /// count on success. Unlike AddCard, going over the rarity limit rejects the whole add
        /// instead of clamping. The collection check compares ownership of this exact guid with its
        /// deck count plus count. Example: max 3, deck holds 1 of this guid and 1 other variant,
        /// count 1: all variants 2 + 1 = 3 passes; owning only 1 copy fails because 1 &lt; 1 + 1.
        /// </summary>
        public bool AddCardFromCollection(ICardCollection collection, GUID cardguid, uint count, out uint numInDeck, bool isMob = false)
        {
            initCheck();

            numInDeck = 0;

            if (!XDebug.Verify(cardguid.IsValid))
            {
                return false;
            }

            numInDeck = GetCardCount(cardguid);

            CardData data = MTSingleton<CardDatabase>.Instance.GetCardData(cardguid, "");
            if (!XDebug.Verify(data != null))
            {
                return false;
            }

            uint rarityMaxInDeck = GameDatabase.GetMaxCountInDeckByRarity(data.rarity);

            // Check that adding cards wouldn't exceed maximum rarity-based limit
            uint numInDeckAllVariants = Cards != null ? Cards.GetCardCountAllVariants(cardguid) : 0;
            uint newCountInDeckAllVariants = numInDeckAllVariants + count;
            if (newCountInDeckAllVariants > rarityMaxInDeck)
            {
                return false;
            }

            // Check if there are enough cards in the card collection
            if (collection != null)
            {
                uint numInCollection = collection.GetCardCount(cardguid);
                if (numInCollection < numInDeck + count)
                {
                    return false;
                }
            }

            numInDeck += count;
            SetCardCount(cardguid, numInDeck);

            return true;
        }

        public bool SetCardCount(GUID cardguid, uint num)
        {
            initCheck();

            return Cards.SetCardCount(cardguid, num);
        }

        /// <summary>
        /// Stores the given list itself without copying, so later changes to the caller's list show
        /// up in this deck.
        /// </summary>
        public void SetAllCards(CardList cards)
        {
            if (!XDebug.Verify(cards != null))
            {
                return;
            }
            Cards = cards;
        }

        /// <summary>
        /// Rebuilds the deck from a list, filling each request from owned variants in the order
        /// returned by GetAllCardVariantsOrdered. Example: request 3, first variant owned 1, second
        /// owned 5: add 1 of the first, 2 remain, then the second covers those 2. Any amount no
        /// variant covers is added under the requested guid, so the result may contain unowned
        /// cards.
        /// </summary>
        public void Import(CardList cards, ICardCollection collection)
        {
            if (!XDebug.Verify(cards != null))
            {
                return;
            }

            initCheck();

            Cards.Clear();
            foreach (var kvp in cards)
            {
                var guid = kvp.Key;
                var importCount = kvp.Value;

                // Try to use the requested card guid, unless player doesn't even have the base version of the card...
                foreach (var cardvariant in MTSingleton<CardDatabase>.Instance.GetAllCardVariantsOrdered(guid))
                {
                    uint count = collection.GetCardCount(cardvariant);
                    if (count >= importCount)
                    {
                        Cards.AddCard(cardvariant, importCount);
                        importCount = 0;
                        break;
                    }
                    else if (count > 0)
                    {
                        Cards.AddCard(cardvariant, count);
                        importCount -= count;
                    }
                }

                if (importCount > 0)
                {
                    Cards.AddCard(guid, importCount);
                }
            }
        }

        /// <summary>
        /// Does nothing and returns false unless this card's count is above num; the count itself
        /// is not changed here. Otherwise the deck is marked Phantom, returning true only if that
        /// flag was newly set. A deck with fewer than 40 cards also loses StandardLegal, and that
        /// is logged.
        /// </summary>
        public bool SetCardMax(ILog log, GUID cardguid, uint num)
        {
            initCheck();

            if (Cards.GetCardCount(cardguid) <= num)
            {
                return false;
            }

            bool result = false;

            if (!IsPhantom)
            {
                Flags |= DeckFlags.Phantom;
                result = true;
            }

            if (IsStandardLegal && Cards.Count < 40)
            {
                Flags &= ~DeckFlags.StandardLegal;
                log.Log("SetCardMax() Deck not legal. DeckId:" + Dbid + "; Name:" + Name);
            }

            return result;
        }

        /// <summary>
        /// Count comes from the loaded list when present and from DigestCount otherwise. The path,
        /// power and color values go through the same digest-fallback getters.
        /// </summary>
        public DeckDigest GetDigest()
        {
            return new DeckDigest(Dbid, Name, Art)
            {
                Count = (Cards != null && Cards.Cards != null) ? Cards.Count : DigestCount,
                PathCard = PathPlayerModifier,
                PowerCard = PowerPlayerModifier,
                CardColorFlags = CardColorFlags,
                Flags = Flags
            };
        }

        /// <summary>
        /// Called first by the mutators that use Cards directly, so those calls work on a deck
        /// built with the parameterless constructor.
        /// </summary>
        private void initCheck()
        {
            if (Cards == null)
            {
                Cards = new CardList();
            }
        }

        /// <summary>
        /// LastUsed is updated for every non-null result, including CompactGameMode.Nil. Only
        /// non-Nil modes are recorded, each under its own WinLossTie entry created on first use.
        /// </summary>
        public bool ApplyGameResult(GameResultPlayer playerResult)
        {
            if (!XDebug.Verify(playerResult != null))
            {
                return false;
            }

            LastUsed = XTime.Seconds;

            CompactGameMode gameMode = playerResult.CompactGameMode;

            if (gameMode != CompactGameMode.Nil)
            {
                if (Record == null)
                {
                    Record = new Dictionary<CompactGameMode, WinLossTie>();
                }
                WinLossTie wListc;
                if (!Record.TryGetValue(gameMode, out wListc))
                {
                    wListc = new WinLossTie();
                    Record.Add(gameMode, wListc);
                }

                wListc.RecordResult(playerResult);
            }

            return true;
        }

        /// <summary>
        /// Wins, losses and ties are summed across all game modes. A timestamp below 100 is shown
        /// as "-", which covers the 0 that Clone and the default constructor leave.
        /// </summary>
        public string StatsDesc
        {
            get
            {
                uint winLossCount = 0;
                uint lossCount = 0;
                uint tieCount = 0;
                if (Record != null)
                {
                    foreach (WinLossTie wlEntry in Record.Values)
                    {
                        winLossCount += wlEntry.W;
                        lossCount += wlEntry.L;
                        tieCount += wlEntry.T;
                    }
                }
                
                string lastModified = LastModified < 100 ? "-" : Localization.GetFormatted("DeckStatsDate", XTime.TimestampSecondsToDateTime(LastModified));
                string lastPlayed = LastUsed < 100 ? "-" : Localization.GetFormatted("DeckStatsDate", XTime.TimestampSecondsToDateTime(LastUsed));

                return Localization.GetFormatted("DeckStats", winLossCount, lossCount, tieCount, lastModified, lastPlayed);
            }
        }

        /// <summary>
        /// name must not be null. Characters outside the allowed set are dropped first and the
        /// result is then cut to 40 characters. Example: "My Deck~!" becomes "My Deck!". A name
        /// made only of disallowed characters comes back empty, which ValidateDeckName rejects.
        /// </summary>
        public static string SanitizeDeckName(string name)
        {
            string retval = new string(name.Where((ch) => ("ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789 !@#$%^&*()-_+<>?".Contains(ch))).ToArray());
            retval = retval.Substring(0, System.Math.Min(retval.Length, 40));
            return retval;
        }

        /// <summary>
        /// Uses the same allowed character set and 40-character limit as SanitizeDeckName, so any
        /// non-empty sanitized name passes.
        /// </summary>
        public static bool ValidateDeckName(string name)
        {
            if (String.IsNullOrEmpty(name))
            {
                return false;
            }

            if (name.Length > 40)
            {
                return false;
            }

            foreach (char ch in name)
            {
                if ("ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789 !@#$%^&*()-_+<>?".IndexOf(ch) < 0)
                {
                    return false;
                }
            }

            return true;
        }

        public static bool ValidateDeckArt(GUID art)
        {
            if (art == GUID.Invalid)
            {
                return true;  // Empty art ref just means use default art
            }

            return ArtDatabase.Instance.ContainsFraming(art);
        }

        /// <summary>
        /// Revalidates the whole deck in three stages: cardbacks, then player-modifiers, then
        /// cards. Both flags are cleared first and set again at the end only when earned, so a deck
        /// with a null Cards list ends up neither Standard-legal nor phantom. When playerData is
        /// present, its collection and modifier set fill in any null argument.
        /// </summary>
        public void Validate(ILog log, DBID accountId, IPlayerData playerData, ICardCollection collection, HashSet<GUID> collectionPlayerModifiers, bool allowPhantom, bool isMob, GameSettings gameSettings)
        {
            // Clear out flags (that we know about)...
            Flags &= ~(DeckFlags.StandardLegal | DeckFlags.Phantom);

            bool isPhantom = false;

            if (playerData != null)
            {
                if (collection == null)
                {
                    collection = playerData.Collection;
                }

                if (collectionPlayerModifiers == null)
                {
                    collectionPlayerModifiers = playerData.PlayerModifiers;
                }

                // Changes are made on a local copy of the cardback and written back once at the
                // end. The partner cardback and trim are kept only for players with the Partner
                // flag. Any other background or trim must be in the unlocked set, or it is reset
                // to GUID.Invalid. Mob decks skip this stage.
                var cardbackCollection = playerData.UnlockedCardbacks;
                if (!isMob && cardbackCollection != null)
                {
                    var cardbacks = MTSingleton<WorldDatabase>.Instance.GetCardbacks();
                    DeckCardback deckCardback = Cardback;
                    if (deckCardback.CardbackBackground == cardbacks.PartnerCardback)
                    {
                        if ((playerData.Flags & PlayerDataStatusFlags.Partner) == 0)
                        {
                            deckCardback.CardbackBackground = GUID.Invalid;
                        }
                    }
                    else if (!cardbackCollection.Contains(deckCardback.CardbackBackground))
                    {
                        deckCardback.CardbackBackground = GUID.Invalid;
                    }

                    if (deckCardback.CardbackTrim == cardbacks.PartnerCardtrim)
                    {
                        if ((playerData.Flags & PlayerDataStatusFlags.Partner) == 0)
                        {
                            deckCardback.CardbackTrim = GUID.Invalid;
                        }
                    }
                    else if (!cardbackCollection.Contains(deckCardback.CardbackTrim))
                    {
                        deckCardback.CardbackTrim = GUID.Invalid;
                    }

                    Cardback = deckCardback;
                }
            }

            // Modifiers are dropped if their card data is missing, if they are neither Path nor
            // Power, or if they are a second path or second power (the first of each is kept). An
            // unowned modifier marks the deck phantom, and it is dropped too when allowPhantom is
            // false. Removals are gathered and applied after the loop because the list cannot
            // change while it is being enumerated.
            if (PlayerModifiers != null)
            {
                List<GUID> pruneList = null;

                uint pathcount = 0;
                uint powercount = 0;
                foreach (GUID guid in PlayerModifiers)
                {
                    CardData data = MTSingleton<CardDatabase>.Instance.GetCardData(guid, "");
                    if (data == null)
                    {
                        log.Log("DeckList.Validate() - invalid player modifier guid: " + guid + "; Account=" + accountId);
                        addToPruneList(ref pruneList, guid);
                        continue;
                    }

                    if (data.type == CardType.Power)
                    {
                        powercount++;
                        if (powercount > 1)
                        {
                            log.Log("DeckList.Validate() - too many powers: " + data + "; Account=" + accountId);
                            addToPruneList(ref pruneList, guid);
                            continue;
                        }
                    }
                    else if (data.type == CardType.Path)
                    {
                        pathcount++;
                        if (pathcount > 1)
                        {
                            log.Log("DeckList.Validate() - too many paths: " + data + "; Account=" + accountId);
                            addToPruneList(ref pruneList, guid);
                            continue;
                        }
                    }
                    else
                    {
                        log.Log("DeckList.Validate() - invalid player modifier type: " + data + "; Account=" + accountId);
                        addToPruneList(ref pruneList, guid);
                        continue;
                    }

                    if (collectionPlayerModifiers != null && !collectionPlayerModifiers.Contains(guid))
                    {
                        isPhantom = true;

                        if (!allowPhantom)
                        {
                            log.Log("DeckList.Validate() - Removed unowned player modifier: " + data + "; Account=" + accountId);
                            addToPruneList(ref pruneList, guid);
                            continue;
                        }
                    }
                } // foreach (PlayerModifiers)

                if (pruneList != null)
                {
                    foreach (GUID guid in pruneList)
                    {
                        PlayerModifiers.Remove(guid);

                        // A pruned guid that the digest still names is cleared there too, so
                        // digest readers do not report a removed modifier.
                        if (DigestPathCard == guid)
                        {
                            DigestPathCard = GUID.Invalid;
                        }
                        if (DigestPowerCard == guid)
                        {
                            DigestPowerCard = GUID.Invalid;
                        }
                    }
                }
            }

            // Counts are clamped in this order: rarity maximum (200 for mobs), then the owned
            // count when phantoms are not allowed, then the total across variants of the same base
            // card. Any card whose final count is lower than its stored count is queued in
            // pruneList; a queued count of 0 is used for cards that are dropped outright.
            if (Cards != null)
            {
                Dictionary<GUID, uint> baseCardGuidToCount = new Dictionary<GUID, uint>();
                List<STuple<GUID, uint>> pruneList = null;

                foreach (var kvp in Cards)
                {
                    GUID guid = kvp.Key;

                    CardData data = MTSingleton<CardDatabase>.Instance.GetCardData(guid, "");
                    if (data == null)
                    {
                        log.Log("DeckList.Validate() - invalid card guid:" + guid + "; Account=" + accountId);
                        addToPruneList(ref pruneList, guid, 0);
                        continue;
                    }

                    if (!isMob && !data.IsValidInDeck(gameSettings))
                    {
                        log.Log("DeckList.Validate() - " + data + " is not valid in deck; Account=" + accountId);
                        addToPruneList(ref pruneList, guid, 0);
                        continue;
                    }

                    uint count = kvp.Value;

                    // Counts are unsigned, so this only catches zero.
                    if (count <= 0)
                    {
                        log.Log("DeckList.Validate() - " + data + " has invalid count: " + count + "; Account=" + accountId);
                        addToPruneList(ref pruneList, guid, 0);
                        continue;
                    }

                    uint rarityMax = isMob ? 200u : GameDatabase.GetMaxCountInDeckByRarity(data.rarity);
                    if (count > rarityMax)
                    {
                        log.Log("DbDeckList.PruneToDeck() - Count exceeds max by rarity, guid=" + guid + "; Account=" + accountId);
                        count = rarityMax;
                    }

                    if (!isMob && collection != null)
                    {
                        uint ownedCount = collection.GetCardCount(kvp.Key);
                        if (count > ownedCount)
                        {
                            log.Log("DbDeckList.PruneToDeck() - Count exceeds collection, guid=" + guid + "; Account=" + accountId);
                            if (!allowPhantom)
                            {
                                count = ownedCount;
                            }
                        }
                    }

                    // Running totals per base card stop variants from getting past the rarity
                    // limit together. Example: max 3, variant A count 2 records base total 2;
                    // variant B count 2 then gives 2 + 2 > 3, so B is clamped to min(2, 3 - 2) =
                    // 1.
                    GUID baseGuid = MTSingleton<CardDatabase>.Instance.GetBaseCard(kvp.Key);
                    uint prevBaseCount;
                    baseCardGuidToCount.TryGetValue(baseGuid, out prevBaseCount);
                    if (!isMob && count + prevBaseCount > rarityMax)
                    {
                        log.Log("DbDeckList.PruneToDeck() - Base count exceeds max by rarity, guid=" + guid + "; Account=" + accountId);
                        count = Math.Min(count, rarityMax - prevBaseCount);
                    }
                    baseCardGuidToCount[baseGuid] = prevBaseCount + count;

                    // Check for phantom-ness for the whole deck (regardless of which variant guids were used)
                    if (!isMob && collection != null)
                    {
                        uint ownedCount = collection.GetCardCount(kvp.Key);
                        if (count > ownedCount)
                        {
                            isPhantom = true;
                        }
                    }

                    if (count < kvp.Value)
                    {
                        addToPruneList(ref pruneList, kvp.Key, count);
                    }
                } // foreach (decklist)

                // New counts are applied after the loop because Cards is being enumerated above.
                // The 40-card test below uses the pruned total.
                if (pruneList != null)
                {
                    foreach (var kvp in pruneList)
                    {
                        SetCardCount(kvp.Item1, kvp.Item2);
                    }
                }

                if (isMob || Cards.Count >= 40)
                {
                    Flags |= DeckFlags.StandardLegal;
                }

                if (!isMob && isPhantom)
                {
                    Flags |= DeckFlags.Phantom;
                }
            } // if (Cards != null)
        }

        /// <summary>
        /// Runs only for Partner players whose deck uses the partner cardback or trim, with a
        /// positive PartnerUpgrade setting. A separate Rng, seeded from one draw of baseRng,
        /// decides for each card that has a partner variant whether to upgrade it: the draw must be
        /// zero. An upgraded card's count moves onto the partner guid, added to whatever that guid
        /// already held, and the original is set to 0.
        /// </summary>
        public void UpgradePartnerDeck(ILog log, IRng baseRng, IPlayerData playerData, GameSettings gameSettings)
        {
            // Assumes Validate() has already been done
            if (playerData == null || (playerData.Flags & PlayerDataStatusFlags.Partner) == 0 || baseRng == null || Cards == null || gameSettings == null || gameSettings.PartnerUpgrade <= 0)
            {
                return;
            }

            var cardbacks = MTSingleton<WorldDatabase>.Instance.GetCardbacks();
            bool isPartner = (cardbacks.PartnerCardback != GUID.Invalid && Cardback.CardbackBackground == cardbacks.PartnerCardback) || (cardbacks.PartnerCardtrim != GUID.Invalid && Cardback.CardbackTrim == cardbacks.PartnerCardtrim);
            if (!isPartner)
            {
                return;
            }

            CardDatabase cardDatabase = MTSingleton<CardDatabase>.Instance;
            Rng rng = new Rng(1 + baseRng.GenerateUint(1000000));

            List<STuple<GUID, uint>> updates = null;
            List<GUID> removals = null;

            foreach (var kvp in Cards)
            {
                GUID cardGuid = kvp.Key;

                CardData cardData = cardDatabase.GetCardData(cardGuid, "");
                // A variant lookup that returns the same guid means the card has no partner
                // version, so it is skipped.
                GUID partnerGuid = cardDatabase.GetCardDataVariant(cardGuid, cardData.set, true);
                if (partnerGuid == cardGuid)
                {
                    // No partner guid
                    continue;
                }

                int chance = rng.GenerateInt(gameSettings.PartnerUpgrade);
                if (chance == 0)
                {
                    uint oldCount = Cards.GetCardCount(partnerGuid);

                    addToPruneList(ref removals, cardGuid);
                    addToPruneList(ref updates, partnerGuid, oldCount + kvp.Value);
                }
            }

            // Both lists are filled during enumeration and applied afterwards. Updates are applied
            // before removals, so each partner count is written before its source card is zeroed.
            if (updates != null)
            {
                foreach (var kvp in updates)
                {
                    SetCardCount(kvp.Item1, kvp.Item2);
                }
            }

            if (removals != null)
            {
                foreach (var guid in removals)
                {
                    SetCardCount(guid, 0);
                }
            }
        }

        /// <summary>
        /// Creates the list on first use, so callers can pass null until there is actually
        /// something to prune.
        /// </summary>
        private static void addToPruneList(ref List<GUID> pruneList, GUID guid)
        {
            if (pruneList == null)
            {
                pruneList = new List<GUID>(); 
            }

            pruneList.Add(guid);
        }

        private static void addToPruneList(ref List<STuple<GUID, uint>> pruneList, GUID guid, uint count)
        {
            if (pruneList == null)
            {
                pruneList = new List<STuple<GUID, uint>>();
            }

            pruneList.Add(new STuple<GUID, uint>(guid, count));
        }

        /// <summary>
        /// Writes "name:", "coverart:", "path:" and "power:" lines, then one "count name" line per
        /// card, each ending in CRLF, in the form the static Import reads back. A missing path or
        /// power is written as "none". Cards are merged under their base card, and entries with a
        /// count outside 1..99 or with no card data are skipped.
        /// </summary>
        public string ExportHumanReadable()
        {
            StringBuilder sb = new StringBuilder();

            GUID pathGuid = PathPlayerModifier;
            string path = MTSingleton<CardDatabase>.Instance.GetEnglishCardNameFromGuid(pathGuid);

            GUID powerGuid = PowerPlayerModifier;
            string power = MTSingleton<CardDatabase>.Instance.GetEnglishCardNameFromGuid(powerGuid);

            if (!string.IsNullOrEmpty(Name))
            {
                sb.AppendFormat("name: {0}\r\n", Name);
            }

            if (Art.IsValid)
            {
                // The cover-art line names the first card in the database whose deckArt equals
                // this deck's Art. It is written only if that card has an English name.
                var artGuid = MTSingleton<CardDatabase>.Instance.byguid.FirstOrDefault(entry => entry.Value.deckArt == Art).Key;
                string art = MTSingleton<CardDatabase>.Instance.GetEnglishCardNameFromGuid(artGuid);
                if (!string.IsNullOrEmpty(art))
                {
                    sb.AppendFormat("coverart: {0}\r\n", art);
                }
            }

            sb.AppendFormat("path: {0}\r\n", path == null ? "none" : XString.CultureInvariant(path));
            sb.AppendFormat("power: {0}\r\n", power == null ? "none" : XString.CultureInvariant(power));

            List<ListEntry> cardList = new List<ListEntry>();
            if (Cards != null)
            {
                Dictionary<GUID, ListEntry> cardCounts = new Dictionary<GUID, ListEntry>();

                foreach (var kvp in Cards)
                {
                    GUID cardGuid = MTSingleton<CardDatabase>.Instance.GetBaseCard(kvp.Key);    // Always use base card (to combine foils together)
                    uint cardCount = kvp.Value;

                    CardData cardData = MTSingleton<CardDatabase>.Instance.GetCardData(cardGuid, "");
                    if (cardData == null)
                    {
                        continue;
                    }

                    if (cardCount <= 0 || cardCount >= 100)
                    {
                        continue;
                    }

                    ListEntry curEntry;
                    if (cardCounts.TryGetValue(cardGuid, out curEntry))
                    {
                        curEntry.Count += (int)cardCount;
                    }
                    else
                    {
                        cardCounts.Add(cardGuid, new ListEntry(cardData, (int)cardCount));
                    }
                } // foreach (Cards)

                cardList = new List<ListEntry>(cardCounts.Values);
                // Sorting uses CardData.Sort on the merged base-card entries, so the order of the
                // output does not depend on the order of Cards.
                cardList.Sort((ListEntry a, ListEntry b) => CardData.Sort(a.Data, b.Data));
            } // if (Cards)

            foreach (ListEntry listEntry in cardList)
            {
                string str = MTSingleton<CardDatabase>.Instance.GetEnglishCardNameFromGuid(listEntry.Data.guid);
                if (str != null)
                {
                    sb.AppendFormat("{0} {1}\r\n", listEntry.Count, XString.CultureInvariant(str));
                }
            } // cards

            return sb.ToString();
        }

        /// <summary>
        /// Returns null for empty input. Otherwise it starts a deck named "Deck" with no art or
        /// flags and fills it from the text. Each header read passes read_from by ref, so later
        /// reads continue from where the previous one stopped. A name that fails sanitizing or
        /// validation leaves "Deck" in place. Path and power go through SetPlayerModifier, and
        /// CheckDefaultEquippedPlayerModifiers runs before any cards are read.
        /// </summary>
        public static Deck Import(string str, ILog Log, bool logWarnings = false)
        {
            if (string.IsNullOrEmpty(str))
            {
                return null;
            }

            Deck importDeck = new Deck(DBID.Invalid, "Deck", GUID.Invalid, default(DeckCardback), 0, 0, 0, DeckFlags.None, GUID.Invalid, GUID.Invalid, 0, null);
            int read_from = 0;
            var delimiters = new List<string> { "\n", "//" };
            string foundToken;

            string name = XString.ReadToDelimiter("name:", str, delimiters, ref read_from, out foundToken);
            name = !string.IsNullOrEmpty(name) ? SanitizeDeckName(name) : string.Empty;
            if (!string.IsNullOrEmpty(name) && ValidateDeckName(name))
            {
                importDeck.Name = name;
            }
            else if (Log != null && logWarnings)
            {
                Log.LogWarning("Import: Failed importing deck with invalid name " + name + "; Deck=" + str);
            }

            // The cover art is given as a card name, and the deck takes that card's deckArt. A
            // card with no valid deckArt leaves the art unset.
            string coverArt = XString.ReadToDelimiter("coverart:", str, delimiters, ref read_from, out foundToken);
            if (!string.IsNullOrEmpty(coverArt))
            {
                GUID artGuid = MTSingleton<CardDatabase>.Instance.GetCardGuidFromImport(coverArt);
                if (artGuid != GUID.Invalid)
                {
                    CardData cardData = MTSingleton<CardDatabase>.Instance.GetCardData(artGuid, "");
                    if (cardData != null && cardData.deckArt.IsValid)
                    {
                        importDeck.Art = cardData.deckArt;
                    }
                }
            }

            string path = XString.ReadToDelimiter("path:", str, delimiters, ref read_from, out foundToken);
            if (!string.IsNullOrEmpty(path))
            {
                GUID pathGuid = MTSingleton<CardDatabase>.Instance.GetCardGuidFromImport(path);
                if (pathGuid != GUID.Invalid)
                {
                    importDeck.SetPlayerModifier(pathGuid);
                }
                else if (Log != null && logWarnings)
                {
                    Log.LogWarning("Import: Failed importing deck with invalid path " + path + "; Deck=" + str);
                }
            }

            string power = XString.ReadToDelimiter("power:", str, delimiters, ref read_from, out foundToken);
            if (!string.IsNullOrEmpty(power))
            {
                GUID powerGuid = MTSingleton<CardDatabase>.Instance.GetCardGuidFromImport(power);
                if (powerGuid != GUID.Invalid)
                {
                    importDeck.SetPlayerModifier(powerGuid);
                }
                else if (Log != null && logWarnings)
                {
                    Log.LogWarning("Import: Failed importing deck with invalid power " + power + "; Deck=" + str);
                }
            }

            importDeck.CheckDefaultEquippedPlayerModifiers();

            while (read_from < str.Length)
            {
                // allow any delimiters for cards, since we import from many sites
                string cardval = XString.ReadToDelimiter(null, str, delimiters, ref read_from, out foundToken);
                if (cardval == null)
                {
                    break;
                }

                int sub_read_from = 0;
                int cardcount;
                // A card line is a count, a space, then the name; for example, "2 Some Card" gives
                // count 2. Lines whose count is not 1 to 4, or that have nothing after the count,
                // are skipped silently.
                if (!int.TryParse(XString.ReadToDelimiter(null, cardval, ' ', ref sub_read_from), out cardcount) || cardcount <= 0 || cardcount > 4 || sub_read_from >= cardval.Length)
                {
                    continue;
                }

                string cardname = cardval.Substring(sub_read_from);

                GUID cardGuid = MTSingleton<CardDatabase>.Instance.GetCardGuidFromImport(cardname);
                if (cardGuid == GUID.Invalid)
                {
                    if (Log != null && logWarnings)
                    {
                        Log.LogWarning("Import: Failed importing deck card " + cardname + "; Deck=" + str);
                    }
                    continue;
                }

                var cardData = MTSingleton<CardDatabase>.Instance.GetCardData(cardGuid, "");
                if (cardData != null)
                {
                    // AddCard is called with the rarity limit on, so counts that repeat the same
                    // card, or its variants, are clamped rather than rejected.
                    importDeck.AddCard(cardGuid, (uint)cardcount, true);
                }
            } // foreach (card)

            return importDeck;
        }
    }
}
