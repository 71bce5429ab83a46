/*
 * Loads the card database from a JSON resource and builds lookup tables over it. LoadFromResource
 * deserializes the cards, loads the relic and variant databases and registers the instance. It
 * then runs PostProcess, which fills the name, wildcard and variant tables, adds variant cards to
 * byguid, resolves fixed special cards and computes a checksum. Lookups then resolve cards by name
 * or fuzzy import name, and find wildcards, falling back from a mana-specific wildcard to the
 * Clear one. Variant queries map a card to the same card in another set or vanity state,
 * preferring vanity and then the higher set.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using UnityEngine;
using BrisaTec;
using BrisaTec.Util;

#pragma warning disable 436

namespace BrisaTec.Ccg
{
    /// <summary>
    /// Describes one variant of a base card. PostProcess files it under its base GUID, keys it by
    /// base, set and vanity in variantlookup, and turns it into card data through CreateVariant.
    /// </summary>
    [Serializable]
    public class CardVariantData
    {
        public GUID guid;
        public GUID baseCard;
        [OmitIfDefault] public bool vanity;
        [OmitIfDefault] public CardSet set;
        [OmitIfDefault] public BrisaTec.GUID art;
        [OmitIfDefault] public BrisaTec.GUID mini;
        [OmitIfDefault] public BrisaTec.GUID deckArt;
        [OmitIfDefault] public BrisaTec.GUID slug;
        [OmitIfDefault] public BrisaTec.GUID square;
        [OmitIfDefault] public BrisaTec.GUID token;
        [OmitIfDefault] public BrisaTec.GUID backtoken;
        [OmitIfDefault] public Dictionary<BrisaTec.GUID, BrisaTec.GUID> framingRemapping;
    }
    [Serializable]
    public class RelicData
    {
        public string cardname;
        public string assetfront;
        public string assetback;
        public string textart;
        public string icon;
    }

    public class CardDatabase : MTSingleton<CardDatabase>, ISingleton
	{
        [NonSerialized] [OmitFromChecksum] private const string filename = "CardDb";
        /// <summary>
        /// Computed in PostProcess over the whole object once every table is filled; the tables
        /// marked OmitFromChecksum are the ones PostProcess rebuilds.
        /// </summary>
        [NonSerialized] [OmitFromChecksum] public uint checksum = 0;

        /// <summary>
        /// Loaded from JSON with base cards only; PostProcess then adds one entry per valid
        /// variant.
        /// </summary>
        public Dictionary<GUID, CardData> byguid = new Dictionary<GUID, CardData>();
        [NonSerialized] [OmitFromChecksum] public Dictionary<string, GUID> byname = new Dictionary<string, GUID>();
        /// <summary>
        /// One wildcard per set, rarity and mana type; a duplicate key fails the Verify in
        /// PostProcess and the first card is kept.
        /// </summary>
        [NonSerialized] [OmitFromChecksum] public Dictionary<STuple<CardSet, CardRarity, ManaType>, GUID> wildcards = new Dictionary<STuple<CardSet, CardRarity, ManaType>, GUID>();
        [NonSerialized] [OmitFromChecksum] public Dictionary<GUID, List<CardVariantData>> variantsByBase = new Dictionary<GUID, List<CardVariantData>>();
        /// <summary>
        /// Holds variants only, keyed by base GUID, set and vanity. Lookups that miss fall back to
        /// the GUID they were given.
        /// </summary>
        [NonSerialized] [OmitFromChecksum] public Dictionary<Tuple<GUID, CardSet, bool>, GUID> variantlookup = new Dictionary<Tuple<GUID, CardSet, bool>, GUID>();

        [NonSerialized] [OmitFromChecksum] public RelicsData Relics;

        public CardData PlayerCardData { get; private set; }
        public CardData StealthCreatureCardData { get; private set; }
        public CardData StealthCreatureCardDataVanity { get; private set; }
        public CardData DefyDeathCardData { get; private set; }
        public CardData DepletionCardData { get; private set; }

        public CardDatabase()
		{
            // The player card is built in code rather than loaded, so it exists even before Init
            // runs.
            PlayerCardData = CardData.BuildPlayerCard();
        }

        public ISingleton Init()
		{
            return LoadFromResource();
        }
        public static CardDatabase LoadFromResource()
        {
            var carddb = Json.FromJsonResouceFile<CardDatabase>(filename, true, Json.OptionFlags.PerformVersioning);
            var relicdb = RelicDatabase.LoadFromResource();
            var variantdb = CardVariantDatabase.LoadFromResource();

            // Registered before PostProcess, which itself calls Instance.GetCardDataVariant while
            // resolving gallery unlocks.
            setPendingInstance(carddb);
            carddb.PostProcess(variantdb, relicdb);

            return carddb;
        }

        /// <summary>Builds the database now (loading it from resources) rather than on first use.</summary>
        public static CardDatabase Instantiate()
        {
            return Instance;
        }

        public string FileName => filename;

        public GUID GetCardGuidFromName(string name)
        {
            // An empty name returns Invalid quietly; an unknown name fails VerifyWarn and also
            // returns Invalid.
            return string.IsNullOrEmpty(name) ? GUID.Invalid : XDebug.VerifyWarn(byname.TryGetValue(name, out var value)) ? value : GUID.Invalid;
        }
        /// <summary>
        /// Fuzzy match of an imported name against the en-US names of visible, non-vanity base cards. A
        /// name only resolves when one card alone reaches the best strength; a tie at that strength
        /// returns Invalid.
        /// </summary>
        public GUID GetCardGuidFromImport(string name)
        {
            if (string.IsNullOrEmpty(name))
                return GUID.Invalid;
            // Trimming can leave an empty string, so emptiness is checked again after normalizing.
            name = name.Trim().CultureInvariant();
            if (string.IsNullOrEmpty(name))
                return GUID.Invalid;
            CardData match = null;
            int matchStrength = 3; // anything less than this is unacceptable
            int matchCount = 0;
            foreach (var kvp in byguid)
            {
                var csrc = kvp.Value;
                if (!csrc.Hide && !csrc.IsVanity && csrc.guid == csrc.baseGuid && !string.IsNullOrEmpty(csrc.name))
                {
                    var str = Localization.Get("en-US", csrc.name);
                    if (!string.IsNullOrEmpty(str))
                    {
                        str = str.CultureInvariant();
                        var ms = name.MatchI(str);
                        if (ms >= matchStrength)
                        {
                            // A stronger match resets the count and an equal one adds to it.
                            // Example: strengths 4, 5, 5 leave the first 5-strength card as match
                            // with count 2, so Invalid is returned.
                            if (match == null || ms > matchStrength)
                            {
                                match = csrc;
                                matchStrength = ms;
                                matchCount = 0;
                            }
                            ++matchCount;
                        }
                    }
                }
            }
            if (match != null && matchCount <= 1)
                return match.guid;
            return GUID.Invalid;
        }
        public string GetEnglishCardNameFromGuid(GUID guid)
        {
            if (guid == GUID.Invalid)
                return null;
            var cd = GetCardData(guid);
            return cd == null ? null : Localization.Get("en-US", cd.name);
        }
        public GUID GetWildCard(CardSet set, CardRarity rarity, ManaType manaType)
        {
            var key = new STuple<CardSet, CardRarity, ManaType>(set, rarity, manaType);
            return wildcards.TryGetValue(key, out var cardGuid) ? cardGuid : GUID.Invalid;
        }
        public GUID GetWildCardToCraft(CardData data)
        {
            if (!XDebug.Verify(data != null))
                return GUID.Invalid;
            if (data.IsVanity)
                return GUID.Invalid;
            return GetWildCard(data.set, data.rarity, data.burn);
        }
        /// <summary>
        /// Adds the same-mana wildcard count, used only when burn is below Clear, to the Clear
        /// wildcard count. Example: 2 matching mana wildcards and 1 Clear wildcard give 3.
        /// Wildcards and vanity cards count 0.
        /// </summary>
        public uint GetApplicableWildCardCount(CardCollection collection, CardData carddata)
        {
            if (!XDebug.Verify(carddata != null && collection != null))
                return 0;
            if (carddata.type == CardType.Wild || carddata.IsVanity)
                return 0;
            uint count = 0;
            GUID guid;
            if (carddata.burn < ManaType.Clear)
            {
                guid = GetWildCard(carddata.set, carddata.rarity, carddata.burn);
                if (guid != GUID.Invalid)
                    count += collection.GetCardCount(guid);
            }
            guid = GetWildCard(carddata.set, carddata.rarity, ManaType.Clear);
            if (guid != GUID.Invalid)
                count += collection.GetCardCount(guid);
            return count;
        }
        /// <summary>
        /// Spends a same-mana wildcard first and falls back to a Clear one. wildGuid names the
        /// wildcard actually removed and stays Invalid when nothing could be removed.
        /// </summary>
        public bool DecrementApplicableWildCardCount(CardCollection collection, CardData carddata, out GUID wildGuid)
        {
            wildGuid = GUID.Invalid;
            if (!XDebug.Verify(carddata != null && collection != null))
                return false;
            if (carddata.type == CardType.Wild || carddata.IsVanity)
                return false;
            GUID guid;
            if (carddata.burn < ManaType.Clear)
            {
                guid = GetWildCard(carddata.set, carddata.rarity, carddata.burn);
                if (guid != GUID.Invalid && collection.RemoveCard(guid, 1))
                {
                    wildGuid = guid;
                    return true;
                }
            }
            guid = GetWildCard(carddata.set, carddata.rarity, ManaType.Clear);
            if (guid != GUID.Invalid && collection.RemoveCard(guid, 1))
            {
                wildGuid = guid;
                return true;
            }
            return false;
        }

        /// <summary>
        /// An unknown GUID logs a warning with its hex value and the caller's source, and returns
        /// null.
        /// </summary>
        public CardData GetCardData(GUID guid, string debugSource = "")
		{
            if (!byguid.TryGetValue(guid, out var value))
            {
                XDebug.LogWarning("CardDatabase: GUID[{0}, 0x{1}] not found. Source:{2}", guid, guid.value.ToString("X"), debugSource);
            }
            return value;
		}

        public bool GetCardData(GUID guid, out CardData cardData, string debugSource = "")
		{
            if (byguid.TryGetValue(guid, out cardData))
            {
                return true;
            }
            else
            {
                XDebug.LogWarning("CardDatabase: GUID[{0}, 0x{1}] not found. Source:{2}", guid, guid.value.ToString("X"), debugSource);
                return false;
            }
        }

        // manipulation
        public GUID GetBaseCard(GUID guid)
        {
            if (guid == GUID.Invalid)
                return GUID.Invalid;
            var cd = GetCardData(guid);
            return cd == null ? GUID.Invalid : cd.baseGuid;
        }
        /// <summary>
        /// Looks up the card's base with its own set and the requested vanity flag, so this can
        /// switch a card between its vanity and non-vanity forms.
        /// </summary>
        public GUID GetCardDataVariant(GUID guid, bool vanity = false)
        {
            var cd = GetCardData(guid);
            if (cd != null)
            {
                if (variantlookup.TryGetValue(new Tuple<GUID, CardSet, bool>(cd.baseGuid, cd.set, vanity), out var variant))
                    return variant;
            }
            return guid;
        }
        public GUID GetCardDataVariant(GUID guid, CardSet cardSet, bool vanity)
        {
            var cd = GetCardData(guid);
            if (cd != null)
            {
                if (variantlookup.TryGetValue(new Tuple<GUID, CardSet, bool>(cd.baseGuid, cardSet, vanity), out var variant))
                    return variant;
            }
            return guid;
        }
        /// <summary>
        /// Returns the variant of cardGuid's base that has the set and vanity flag of
        /// cardGuidToMatch, or cardGuid itself when the card to match is unknown or has no such
        /// variant.
        /// </summary>
        public GUID GetMatchingCardDataVariant(GUID cardGuid, GUID cardGuidToMatch)
        {
            var cd = GetCardData(cardGuidToMatch);
            if (cd != null)
            {
                if (variantlookup.TryGetValue(new Tuple<GUID, CardSet, bool>(GetBaseCard(cardGuid), cd.set, cd.IsVanity), out var variant))
                    return variant;
            }
            return cardGuid;
        }
        /// <summary>
        /// The framing GUID passes through unchanged unless the card has a remapping entry for it.
        /// </summary>
        public GUID GetOptionalCardVariantFraming(GUID cardGuid, GUID framing)
        {
            var cd = GetCardData(cardGuid);
            return (cd != null && cd.framingRemapping != null && cd.framingRemapping.TryGetValue(framing, out var output)) ? output : framing;
        }

        public Dictionary<Tuple<GUID, CardSet, bool>, GUID> VariantLookup => variantlookup;

        /// <summary>
        /// A vanity variant beats a non-vanity one; otherwise the higher set wins, and a tie or a
        /// missing card keeps variant1.
        /// </summary>
        public GUID GetBetterVariant(GUID variant1, GUID variant2)
        {
            var cd1 = GetCardData(variant1);
            var cd2 = GetCardData(variant2);
            if (cd1 != null && cd2 != null)
            {
                if (cd1.IsVanity != cd2.IsVanity)
                    return cd1.IsVanity ? variant1 : variant2;
                return cd2.set > cd1.set ? variant2 : variant1;
            }
            return variant1;
        }
        /// <summary>
        /// With a null collection every variant is a candidate; otherwise only owned ones count.
        /// Returns Invalid when none qualify.
        /// </summary>
        public GUID GetBestVariant(GUID cardGuid, ICardCollection collection)
        {
            var best = GUID.Invalid;
            foreach (var guid in GetAllCardVariants(cardGuid))
            {
                if (collection != null && collection.GetCardCount(guid) == 0)
                    continue;
                if (best == GUID.Invalid)
                {
                    best = guid;
                }
                else
                {
                    best = GetBetterVariant(best, guid);
                }
            }
            return best;
        }

        /// <summary>
        /// Yields the base first, then its variants in the order the PostProcess sort leaves them:
        /// vanity first, then by descending set. A card with no variants yields nothing, not even
        /// its base.
        /// </summary>
        public IEnumerable<GUID> GetAllCardVariants(GUID cardGuid)
        {
            var baseCardGuid = GetBaseCard(cardGuid);
            if (variantsByBase.TryGetValue(baseCardGuid, out var variantList))
            {
                yield return baseCardGuid;
                foreach (var variant in variantList)
                {
                    yield return variant.guid;
                }
            }
        }
        /// <summary>
        /// Same set as GetAllCardVariants, but the base comes last.
        /// </summary>
        public IEnumerable<GUID> GetAllCardVariantsOrdered(GUID cardGuid)
        {
            var baseCardGuid = GetBaseCard(cardGuid);
            if (variantsByBase.TryGetValue(baseCardGuid, out var variantList))
            {
                foreach (var variant in variantList)
                {
                    yield return variant.guid;
                }
                yield return baseCardGuid;
            }
        }

        /// <summary>
        /// Order matters: base cards are processed and indexed first, variants are then indexed and
        /// added, and only then are gallery unlocks remapped, since that step needs the full
        /// variantlookup.
        /// </summary>
        private void PostProcess(CardVariantDatabase cardvariantdb, RelicDatabase relicdb)
        {
            var start = DateTime.UtcNow;
            Relics = new RelicsData();
            foreach (var kvp in byguid)
            {
                var card = kvp.Value;
                card.PostProcess();
                Relics.PostProcess(card);
                // Dictionary.Add throws on a repeated name, so card names must be unique. Only
                // base cards are named, because variants are not in byguid yet.
                byname.Add(card.name, kvp.Key);
                if (card.type == CardType.Wild)
                {
                    var key = new STuple<CardSet, CardRarity, ManaType>(card.set, card.rarity, card.burn);
                    XDebug.Verify(wildcards.TryAdd(key, card.guid));
                }
            }
            Relics.PostProcess(relicdb);

            foreach (var variant in cardvariantdb.data)
            {
                if (!byguid.ContainsKey(variant.baseCard))
                {
                    XDebug.LogWarning("Card variant 0x" + variant.guid.value.ToString("X16") + " has invalid base card 0x" + variant.baseCard.value.ToString("X16"));
                    continue;
                }
                variantsByBase.GetOrAdd(variant.baseCard, () => new List<CardVariantData>()).Add(variant);
                // Dictionary.Add throws if two variants share base, set and vanity.
                variantlookup.Add(new Tuple<GUID, CardSet, bool>(variant.baseCard, variant.set, variant.vanity), variant.guid);
            }
            foreach (var variant in cardvariantdb.data)
            {
                if (!byguid.TryGetValue(variant.baseCard, out var baseCard))
                {
                    XDebug.LogWarning("Card variant 0x" + variant.guid.value.ToString("X16") + " has invalid base card 0x" + variant.baseCard.value.ToString("X16"));
                    continue;
                }
                // A second pass adds the variant card data, built from its base card, under the
                // variant's own GUID.
                byguid.Add(variant.guid, baseCard.CreateVariant(variant));
            }
            foreach (var kvp in byguid)
            {
                var card = kvp.Value;
                // For a variant, the gallery unlock card is swapped for its own variant in the
                // same set and vanity state, when one exists.
                if (card.guid != card.baseGuid && card.galleryUnlock.IsValid)
                    card.galleryUnlock = Instance.GetCardDataVariant(card.galleryUnlock, card.set, card.IsVanity);
            }
            foreach (var list in variantsByBase.Values)
            {
                list.Sort((a, b) =>
                {
                    // Vanity variants sort ahead of others, then higher sets come first.
                    if (a.vanity != b.vanity)
                        return a.vanity ? -1 : 1;
                    return b.set.CompareTo(a.set);
                });
            }
            // Each special card is read from a fixed GUID; a miss fails Verify and leaves the
            // property null.
            byguid.TryGetValue(new GUID(64449186947135301), out var carddata);
            XDebug.Verify(carddata != null, "CardDatabase couldn't find stealth card");
            StealthCreatureCardData = carddata;
            // The vanity stealth card is found through the variant table, so it relies on the
            // indexing done above.
            StealthCreatureCardDataVanity = StealthCreatureCardData == null ? null : GetCardData(GetCardDataVariant(StealthCreatureCardData.guid, true));
            XDebug.Verify(StealthCreatureCardDataVanity != null && StealthCreatureCardDataVanity.IsVanity, "CardDatabase couldn't find vanity stealth card");

            byguid.TryGetValue(new GUID(535995503142697553), out carddata);
            XDebug.Verify(carddata != null, "CardDatabase couldn't find defy death card");
            DefyDeathCardData = carddata;

            byguid.TryGetValue(new GUID(699775602744632207), out carddata);
            XDebug.Verify(carddata != null, "CardDatabase couldn't find defy depletion card");
            DepletionCardData = carddata;

            // The checksum is taken last so it covers the final contents, and the database is then
            // backed up under that checksum.
            checksum = CRC32.AddObject(this);
            XDebug.Log("CardDatabase card count: {0}   crc: {1:x} {2}", byguid.Count, checksum, DateTime.UtcNow - start);
            GameDatabase.Backup(this, filename, checksum);
        }
    }

}
