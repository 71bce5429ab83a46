/*
 * Holds the static definition of one card (identity and art GUIDs, stats, a per-mana cost array,
 * bit flags, abilities and cached trigger and target sets), and answers questions about it through
 * small read-only properties. PostProcess has to run once the fields are filled. It computes
 * sortOrdering, finishes each ability and lets every effect see its owning card, and builds
 * ManaTypes from burn and the colored costs. CreateVariant shallow-clones a card into a variant
 * with its own guid and rebound abilities. Static helpers order cards for display, build tag
 * caches, map card types to action targets and build a throwaway game context around one card.
 * IntArrayEqualityComparer compares int arrays by content.
 */
using System;
using System.Collections.Generic;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
    [Serializable]
    public class CardData
    {
        /// <summary>
        /// Each member is a distinct bit, so any combination fits in one value; the bool properties
        /// further down each test a single bit.
        /// </summary>
        [FlagsAttribute]
        public enum Flags
        {
            Hide = 0x1 << 0,
            Pawn = 0x1 << 1,
            HasEnergy = 0x1 << 2,
            VariableCost = 0x1 << 3,
            VariableAttack = 0x1 << 4,
            VariableHealth = 0x1 << 5,
            IsBurnable = 0x1 << 6,
            Vanity = 0x1 << 7
        }

		/// <summary>
		/// The constructor sets this to GUID.Invalid, and CreateVariant replaces it with the
		/// variant's own guid.
		/// </summary>
		public BrisaTec.GUID guid;
        public CardType type;
        public string name;
        [OmitIfDefault] public string text = "";
        [OmitIfDefault] public string flavor = "";
        [OmitIfDefault] public string lore = "";
        public BrisaTec.GUID art;
        public IEval<BrisaTec.GUID> artOverride;
        public BrisaTec.GUID galleryUnlock;
		[OmitIfDefault] public BrisaTec.GUID token;
        public IEval<BrisaTec.GUID> tokenOverride;
		[OmitIfDefault] public BrisaTec.GUID backtoken;
		[OmitIfDefault] public BrisaTec.GUID slug;
        [OmitIfDefault] public BrisaTec.GUID square;
        [OmitIfDefault] public BrisaTec.GUID mini;
        [OmitIfDefault] public BrisaTec.GUID deckArt;
        [OmitIfDefault] public BrisaTec.GUID equiv;

        /// <summary>
        /// Copied as-is into variants; the BaseGuid property does not read this field but asks
        /// CardDatabase instead.
        /// </summary>
        [OmitIfDefault] public BrisaTec.GUID baseGuid;
        [OmitIfDefault] public BrisaTec.GUID src;
        /// <summary>
        /// CreateVariant swaps in the variant's dictionary as a whole; entries are never merged
        /// with the base card's.
        /// </summary>
        [OmitIfDefault] public Dictionary<BrisaTec.GUID, BrisaTec.GUID> framingRemapping;

        public Flags flags;
        [OmitIfDefault] public int attack;
        [OmitIfDefault] public int health;
        public IEval<long> DisplayOnlyAttackOverrideEval = null;
        public IEval<long> DisplayOnlyHealthOverrideEval = null;        
        [OmitIfDefault] public int Energy;
        public int sortOrdering;


        /// <summary>
        /// One entry per ManaType up to and including Last. Indices below Clear are colored gem
        /// costs, and index Clear is what ConvertedManaCost and ClearCost return.
        /// </summary>
        public int[] cost = new int[(int)ManaType.Last + 1];
        public CardSet set;
        /// <summary>
        /// Counted as one of the card's colors even when its cost entry is zero: HasColor,
        /// IsMonoColored, the faction sort and PostProcess all treat it that way.
        /// </summary>
        public ManaType burn;
        [OmitIfDefault] public CardRarity rarity;
		[OmitIfDefault] public bool TargetingLine;
        public float rating;
        [OmitIfDefault]public float DraftRating = 1.0f;
        [OmitIfDefault]public int DraftWeight = 1;
        [OmitIfDefault]public int BoosterWeight = 1;
        [OmitIfDefault]public List<BrisaTec.Util.Picker<BrisaTec.GUID>> DraftBoosters;
        [OmitIfDefault] public float AiQuant;
        [OmitIfDefault] public AiStyle AiStyle;

        [OmitIfDefault] public string targetingVfx = "";
        [OmitIfDefault] public string castingVfx = "";

        [OmitIfDefault] public FxResourceData AttackFx;
        [OmitIfDefault] public FxResourceData DefendFx;
        [OmitIfDefault] public FxResourceData DeathFx;
        [OmitIfDefault] public FxResourceData EnterSfx;
        [OmitIfDefault] public FxResourceData AwakenFx;
        [OmitIfDefault] public string SummonBoardContactFx = "";
        /// <summary>
        /// Every instance left at this default shares one static empty array.
        /// </summary>
        public string[] tags = tagsInitializer;
        public List<CastingChoice> CastingChoices;

#pragma warning disable 0649
        [OmitIfDefault] public AbilityCascadeType abilityCascadeType;
#pragma warning restore 0649

        /// <summary>
        /// Shared static empty array by default; PostProcess also replaces a null with a fresh
        /// empty array so the ability loop can run.
        /// </summary>
        public SCardAbility[] Abilities = abilitiesInitializer;
        /// <summary>
        /// GetEffectCacheValue indexes into this with a CardEffect.EffectCache value cast to int.
        /// </summary>
        public ECache EffectCache = CardEffect.EffectCacheDefaults;

        [OmitIfDefault] public CardEffectFlagSet EffectFlags;
        [OmitIfDefault] public SCardAbility.Flags AbilityFlags;
        [OmitIfDefault] public TriggerSet AbilityTriggers;
        [OmitIfDefault] public TriggerSet GlobalAbilityTriggers;
        [OmitIfDefault] public TriggerSet CachedTriggers;
        [OmitIfDefault] public TargetFlagSet CachedValueTargetFlags;
        [OmitIfDefault] public TriggerSet CachedPersistWhileTriggers;
        [OmitIfDefault] public TargetFlagSet CachedPersistWhileTargetFlags;
        [OmitIfDefault] public TriggerSet CachedConditionEvalTriggers;
        [OmitIfDefault] public TargetFlagSet CachedConditionEvalTargetFlags;
        /// <summary>
        /// Worked out from type on every read through GetActionTargetType, so it always follows the
        /// current type.
        /// </summary>
        public ActionTarget.Type ActionTargetType { get { return GetActionTargetType(type); } }

        /// <summary>
        /// Instances left at this default share one static HashSet, so adding to it in place
        /// changes it for every such instance.
        /// </summary>
        public HashSet<string> TagCache = tagCacheInitializer;
        [OmitIfDefault] public HashSet<string> DamageImmunityFromTags;
        [OmitIfDefault] public HashSet<string> AllowClobberTags;
        [OmitIfDefault] public HashSet<string> AllowClobberByTags;

        [OmitIfDefault] public IEval<long> CastConditionEval;
        [OmitIfDefault] public string CastConditionEvalStr = null;
        [OmitIfDefault] public long CraftingUndoMin;
        [OmitIfDefault] public long CraftingUndoMax;
        [OmitIfDefault] public bool FreeCraftingUndo;

        public bool IsConditionEvalAffectedByChangeController { get { return (AbilityFlags & SCardAbility.Flags.IsConditionEvalAffectedByChangeController) != 0; } }
        public bool Hide { get { return (flags & Flags.Hide) != 0; } }
        public bool HasEnergy { get { return (flags & Flags.HasEnergy) != 0; } }
        /// <summary>
        /// Only artifacts use health this way; an artifact with health 0 has no durability.
        /// </summary>
        public bool HasDurability { get { return type == CardType.Artifact && health > 0; } }
        public bool Pawn { get { return (flags & Flags.Pawn) != 0; } }
        public bool VariableCost { get { return (flags & Flags.VariableCost) != 0; } }
        public bool VariableAttack { get { return (flags & Flags.VariableAttack) != 0; } }
        public bool VariableHealth { get { return (flags & Flags.VariableHealth) != 0; } }
        public bool IsBurnable { get { return (flags & Flags.IsBurnable) != 0; } }
        public bool IsVanity { get { return (flags & Flags.Vanity) != 0; } }

        public bool IsEvent { get { return type == CardType.Event; } }
        public string Desc { get { return ToString(); } }
        /// <summary>
        /// Relies on CardType order: types declared before Brand are the playable kinds. Pawns are
        /// kept out of decks, but CanAddToHand still lets them into a hand.
        /// </summary>
        public bool CanAddToDeck { get { return type < CardType.Brand && !Pawn; } }
        public bool CanAddToHand { get { return type < CardType.Brand; } }

        /// <summary>
        /// Does a CardDatabase singleton lookup on every read.
        /// </summary>
        public BrisaTec.GUID BaseGuid { get { return CardDatabase.Instance.GetBaseCard(guid); } }

        /// <summary>
        /// Not serialized, so it is rebuilt in PostProcess. It stays null until PostProcess finds
        /// at least one color, and a variant made by MemberwiseClone shares the base card's set.
        /// </summary>
        [NonSerialized] public HashSet<ManaType> ManaTypes;

        /// <summary>
        /// MemberwiseClone is shallow, so reference fields such as cost, tags, TagCache,
        /// EffectCache and ManaTypes stay shared with this card; only Abilities gets a new array.
        /// Art GUIDs from the variant data replace this card's only when they are valid, so an
        /// invalid one keeps the base art.
        /// </summary>
        public CardData CreateVariant(CardVariantData cardVariantData)
        {
            CardData variant = MemberwiseClone() as CardData;
            variant.guid = cardVariantData.guid;
            variant.baseGuid = baseGuid;
            variant.equiv = equiv;
            variant.set = cardVariantData.set;
            variant.framingRemapping = cardVariantData.framingRemapping;
            if (Abilities != null && Abilities.Length > 0)
            {
                // A separate array, so storing the variant's cloned abilities cannot overwrite the
                // entries of the base card.
                variant.Abilities = new SCardAbility[Abilities.Length];
                for (int i = 0; i < Abilities.Length; i++)
                {
                    // An ability that is null or bound to another card's guid fails the check, and
                    // its slot in the variant stays null.
                    if (XDebug.Verify(Abilities[i] != null && Abilities[i].CardGuid == guid))
                        variant.Abilities[i] = Abilities[i].CloneCardVariant(cardVariantData.guid);
                }
            }
            // Vanity can only be switched on here, so a variant of a vanity card always stays
            // vanity.
            if (cardVariantData.vanity)
                variant.flags |= Flags.Vanity;
            if (cardVariantData.art.IsValid)
                variant.art = cardVariantData.art;
            if (cardVariantData.mini.IsValid)
                variant.mini = cardVariantData.mini;
            if (cardVariantData.deckArt.IsValid)
                variant.deckArt = cardVariantData.deckArt;
            if (cardVariantData.slug.IsValid)
                variant.slug = cardVariantData.slug;
            if (cardVariantData.square.IsValid)
                variant.square = cardVariantData.square;
            if (cardVariantData.token.IsValid)
                variant.token = cardVariantData.token;
            if (cardVariantData.backtoken.IsValid)
                variant.backtoken = cardVariantData.backtoken;

            return variant;
        }

        /// <summary>
        /// Gives the same value as ClearCost, but it does not check that cost is long enough to
        /// reach index Clear.
        /// </summary>
        public int ConvertedManaCost
        {
            get 
            {
                if (cost == null)
                    return 0;
                return cost[(int)ManaType.Clear];
            }
        }

        /// <summary>
        /// Adds the colored entries only, up to the smaller of Clear and the array length. Example:
        /// cost[0]=2 and cost[2]=1 give 3, and the clear entry is never included.
        /// </summary>
        public int TotalGemCost
        {
            get
            {
                int totalGemCost = 0;
                if (cost != null)
                {
                    int actualColorCostCount = XMath.Min(cost.Length, (int)ManaType.Clear);
                    for (int i = 0; i < actualColorCostCount; i++)
                    {
                        totalGemCost += cost[i];
                    }
                }
                return totalGemCost;
            }
        }

        /// <summary>
        /// True as soon as any colored entry below Clear is positive; a card whose cost is entirely
        /// clear returns false.
        /// </summary>
        public bool CostsColored
        {
            get
            {
                if (cost != null)
                {
                    for (int i = 0; i < (int)ManaType.Clear; i++)
                    {
                        if (cost[i] > 0)
                            return true;
                    }
                }
                return false;
            }
        }

        /// <summary>
        /// True when every positive colored cost is the burn color, and also when nothing colored
        /// is paid. Example: burn at index 1 with cost[1]=2 gives true; adding cost[0]=1 gives
        /// false.
        /// </summary>
        public bool IsMonoColored
        {
            get
            {
                if (cost != null)
                {
                    for (int i = 0; i < (int)ManaType.Clear; i++)
                    {
                        if (cost[i] > 0 && i != (int)burn)
                            return false;
                    }
                }
                return true;
            }
        }

        public int ClearCost
        {
            get 
            {
                // Returns 0 when the array is too short to hold a clear entry.
                if (cost == null || cost.Length <= (int)ManaType.Clear)
                    return 0;
                return cost[(int)ManaType.Clear];
            }
        }

        public int GetCost(ManaType manaType)
        {
            if (cost == null || (int)manaType >= cost.Length)
                return 0;
            return cost[(int)manaType];
        }

        /// <summary>
        /// Also rejects negative indices, so any int outside the array yields 0 instead of
        /// throwing.
        /// </summary>
        public int GetCost(int manaType)
        {
            if (cost == null || manaType < 0 || manaType >= cost.Length)
                return 0;
            return cost[manaType];
        }

        public bool HasColor(ManaType manaType)
        { 
            // Burn alone is enough to count as having the color, even when its cost entry is zero.
            return burn == manaType || (cost != null && (int)manaType < cost.Length && cost[(int)manaType] > 0);
        }

        /// <summary>
        /// Only spells and items have a cast trigger. Any other type logs a warning, sets
        /// Trigger.Last and returns false, so callers should check the result first.
        /// </summary>
        public bool TryGetCastSpellOrItemTrigger(out Trigger trigger)
        {
            switch (type)
            {
                case CardType.Spell:
                    trigger = Trigger.CastSpell;
                    return true;
                case CardType.Item:
                    trigger = Trigger.CastItem;
                    return true;
                default:
                    XDebug.LogWarning(string.Format("Unhandled card type: {0}", type));
                    trigger = Trigger.Last;
                    return false;
            }
        }

        /// <summary>
        /// Scans the raw tags array, not TagCache, using string.Compare, which is case-sensitive
        /// and uses the current culture.
        /// </summary>
        public bool HasTag(string tag)
        {
            if (tags != null)
            {
                for (int i = 0; i < tags.Length; i++)
                {
                    if (string.Compare(tags[i], tag) == 0)
                        return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Builds a number that groups cards by color. Each color index i that is paid or is the
        /// burn adds a base-6 digit i+1, with lower indices more significant. Example: colors at
        /// indices 0 and 2 give 0*6+1=1, then 1*6+3=9; a card with no color in range gives 0.
        /// </summary>
        private int calculateFactionSortOrder()
        {
            int sortedOrder = 0;
            if (type == CardType.Wild)
            {
                // Mixed-radix key: set is the most significant part, then rarity, then burn. Each
                // part is scaled by the range of the parts below it so they do not overlap.
                sortedOrder = (int)set * (int)CardRarity.Last * (int)ManaType.Last + (int)rarity * (int)ManaType.Last  + (int)burn;
            }
            else if(cost != null)
            {
                for (int i = 0; i < (int)ManaType.Clear; i++)
                {
                    if (cost[i] > 0 || (int)burn == i)
                        sortedOrder = (sortedOrder * 6) + (i + 1);
                }
            }
            return sortedOrder;
        }

        /// <summary>
        /// Ability and effect post-processing depends on call order. Each ability is
        /// post-serialized before its effects are read, and each non-null effect gets this card
        /// plus the ability and effect indices. Calling it again adds nothing new to ManaTypes,
        /// because a HashSet ignores duplicates.
        /// </summary>
        public void PostProcess()
        {
            // Other types, such as Path, Power and Player, keep whatever sortOrdering they already
            // have.
            if (type < CardType.Brand || type == CardType.Wild)
                sortOrdering = calculateFactionSortOrder();

            if (Abilities == null)
                Abilities = new SCardAbility[0];

            for (int i = 0; i < Abilities.Length; i++)
            {
                SCardAbility ability = Abilities[i];
                ability.PostSerialize();
                CardAbilityData data = ability.Data;
                // Every ability here must be non-null and carry a non-null effects array.
                for (int j = 0; j < data.effects.Length; j++)
                {
                    CardEffect effect = data.effects[j].Effect;
                    if (effect != null)
                        effect.PostProcess(this, i, data, j);
                }
            }

            // A burn at or above Clear is not a color and is left out of ManaTypes.
            if((int)burn < (int)ManaType.Clear)
                XHashSet.GetOrCreate(ref ManaTypes).Add(burn);
            
            if (cost != null)
            {
                // Bounded by both Clear and cost.Length, so a short cost array is safe.
                for (ManaType manaType = ManaType.Blue; manaType < ManaType.Clear && (int)manaType < cost.Length; manaType++)
                {
                    if(cost[(int)manaType] > 0)
                        XHashSet.GetOrCreate(ref ManaTypes).Add(manaType);
                }
            }
        }

        /// <summary>
        /// Builds a throwaway SGame from dummy setups with every team slot filled and two dummy
        /// players, and places the card according to its type. Creatures and lane enchantments go
        /// into lane 3 of team 0, artifacts and brands fill player modifier slot 0, and paths and
        /// powers become relics whose EnterPlay abilities fire at once. The returned context has
        /// player 0 acting and TriggerSet.None.
        /// </summary>
        public static SActivationContext CreateDummyActivationContext(CardData cardData)
        {
            SGame game = new SGame(GameSetup.CreateDummy());
            STeam team;
            SPlayer player;
            ISEntity entity;
            for (int i = 0; i < game.teams.Length; i++)
            {
                // The team array is already sized by the SGame constructor; each slot must be
                // filled before players are added and team 0 is read.
                game.teams[i] = new STeam(game, i);
            }
            team = game.teams[0];
            for (int i = 0; i < 2; i++)
            {
                game.AddPlayer(new SPlayer(game, i, PlayerSetup.CreateDummy()));
            }
            player = game.players[0];

            using (Presentation.Build(game, "CreateDummyActivationContext"))
            {
                switch (cardData.type)
                {
                    case CardType.Spell:
                    case CardType.Item:
                        // Spells and items are not put into play; they stay as a card in the hand
                        // zone.
                        entity = new SCard(game, cardData.guid, 0, TargetZone.Hand, CardFlags.None, true, true);
                        break;
                    case CardType.Creature:
                        {
                            SCard sCard = new SCard(game, cardData.guid, 0, TargetZone.InPlay, CardFlags.None, true, true);
                            SCreature sCreature = new SCreature(game, game.GenerateIID(), sCard, 0);
                            team.AddCreatureToLane(sCreature, 3);
                            entity = sCreature;
                        }
                        break;
                    case CardType.LaneEnchantment:
                        {
                            SCard sCard = new SCard(game, cardData.guid, 0, TargetZone.InPlay, CardFlags.None, false, true);
                            SLaneEnchantment sLaneEnchantment = new SLaneEnchantment(game, game.GenerateIID(), sCard, 0);
                            team.AddEnchantmentToLane(sLaneEnchantment, 3);
                            entity = sLaneEnchantment;
                        }
                        break;
                    case CardType.Artifact:
                        {
                            SCard sCard = new SCard(game, cardData.guid, 0, TargetZone.InPlay, CardFlags.None, false, true);
                            SPlayerModifier sPlayerModifier = new SPlayerModifier(game, sCard, 0);
                            player.SetPlayerModifier(game, sPlayerModifier, 0);
                            entity = sPlayerModifier;
                        }
                        break;
                    case CardType.Brand:
                        {
                            SCard sCard = new SCard(game, cardData.guid, 0, TargetZone.InPlay, CardFlags.None, false, true);
                            SPlayerModifier sPlayerModifier = new SPlayerModifier(game, sCard, 0);
                            player.SetPlayerModifier(game, sPlayerModifier, 0);
                            entity = sPlayerModifier;
                        }
                        break;
                    case CardType.Path:
                        {
                            SCard sCard = new SCard(game, cardData.guid, 0, TargetZone.InPlay, CardFlags.None, false, true);
                            SRelic sRelic = new SRelic(game, sCard);
                            player.path = sRelic;
                            // Set before triggering so the EnterPlay abilities run with player 0
                            // as the acting player.
                            game.ActingPlayer = player.Index;
                            SAbilities.TriggerAbilities(new SActivationContext(game, sRelic, Trigger.EnterPlay, sRelic));
                            entity = sRelic;
                        }
                        break;
                    case CardType.Power:
                        {
                            SCard sCard = new SCard(game, cardData.guid, 0, TargetZone.InPlay, CardFlags.None, false, true);
                            SRelic sRelic = new SRelic(game, sCard);
                            player.power = sRelic;
                            game.ActingPlayer = player.Index;
                            SAbilities.TriggerAbilities(new SActivationContext(game, sRelic, Trigger.EnterPlay, sRelic));
                            entity = sRelic;
                        }
                        break;
                    case CardType.Player:
                        // A separate SPlayer with index 0, not one of the two players added to the
                        // game.
                        entity = new SPlayer(game, 0, PlayerSetup.CreateDummy());
                        break;
                    case CardType.Wild:
                    case CardType.Event:
                        entity = NullSEntity.Instance;
                        break;
                    default:
                        entity = NullSEntity.Instance;
                        break;
                }
            }
            // Set again after the switch so that every branch returns with player 0 acting,
            // including those that never set it.
            game.ActingPlayer = player.Index;
            return new SActivationContext(game, entity, TriggerSet.None, entity);
        }

        /// <summary>
        /// Copies baseTags, adds the enum name of every set effect flag in ascending index order,
        /// then adds the card type's name. Each flag it finds is cleared from the local copy, and
        /// the loop stops once none remain. Example: flags at indices 1 and 4 take five passes and
        /// add two names. A flag with no name is still cleared, so the loop always ends.
        /// </summary>
        public static HashSet<string> BuildTagCache(IEnumerable<string> baseTags, CardType cardType, CardEffectFlagSet effectFlags)
        {
            HashSet<string> cache = baseTags != null ? new HashSet<string>(baseTags) : new HashSet<string>();
			XDebug.Verify(true);
            int flagIndex = 0;
            while(effectFlags.HasAnyFlags)
            {
                CardEffectFlagSet flag = new CardEffectFlagSet(new CardEffectFlag[] { (CardEffectFlag)flagIndex });
                if ((effectFlags & flag).HasAnyFlags)
                {
                    string effectFlagName = EnumUtil.GetName<CardEffectFlag>((CardEffectFlag)flagIndex);
                    if (XDebug.Verify(effectFlagName != null))
                        cache.Add(effectFlagName);
                    effectFlags &= ~flag;
                }
                flagIndex++;
            }
            cache.Add(EnumUtil.GetName<CardType>(cardType));
            return cache;
        }

        /// <summary>
        /// Spell and Item both map to Card, and Artifact and Brand both map to PlayerModifier; any
        /// type not listed gives None.
        /// </summary>
        public static ActionTarget.Type GetActionTargetType(CardType cardType)
        {
            switch (cardType)
            {
                case CardType.Creature:
                    return ActionTarget.Type.Creature;
                case CardType.LaneEnchantment:
                    return ActionTarget.Type.LaneEnchantment;
                case CardType.Spell:
                case CardType.Item:
                    return ActionTarget.Type.Card;
                case CardType.Artifact:
                case CardType.Brand:
                    return ActionTarget.Type.PlayerModifier;
                case CardType.Path:
                    return ActionTarget.Type.Path;
                case CardType.Power:
                    return ActionTarget.Type.Power;
                case CardType.Player:
                    return ActionTarget.Type.Player;
                case CardType.Any:
                case CardType.Wild:
                case CardType.Event:
                case CardType.Last:
                default:
                    return ActionTarget.Type.None;
            }
        }

        /// <summary>
        /// Wild, Event and any vanity card use the full-art layout.
        /// </summary>
        public bool IsFullArt { get { return type == CardType.Wild || type == CardType.Event || IsVanity; } }
        /// <summary>
        /// Covers the same three types that LocalizedPathCardTypeString labels.
        /// </summary>
        public bool UsePathCard { get { switch (type) { case CardType.Brand: case CardType.Path: case CardType.Power: return true; default: return false; } } }

        public string LocalizedPathCardTypeString
        {
            get
            {
                // Returns the localized type name upper-cased for Brand, Path and Power; every
                // other type gives null.
                switch (type)
                {
                    case CardType.Brand: return Localization.Get("Brand").ToUpper();
                    case CardType.Path: return Localization.Get("Path").ToUpper();
                    case CardType.Power: return Localization.Get("Power").ToUpper();
                    default: return null;
                }
            }
        }

        /// <summary>
        /// Relies on enum order, so types up to Item count. Unlike CanAddToDeck, pawns are not
        /// rejected here; the rotation check decides the rest.
        /// </summary>
        public bool IsValidInDeck(GameSettings gameSettings)
        {
            return type <= CardType.Item && CardSetData.IsInCurrentRotation(gameSettings, this);
        }

        /// <summary>
        /// The guid stays Invalid from the constructor. With an empty ability array, PostProcess
        /// only runs its sort-order and mana-set steps.
        /// </summary>
        public static CardData BuildPlayerCard()
        {
            CardData cardData = new CardData() { name = "Player Card", type = CardType.Player, Abilities = new SCardAbility[0] };
            cardData.PostProcess();
            return cardData;
        }

        public override string ToString()
        {
            return string.Format("CardData({0}[{1}])", name, guid);
        }

        /// <summary>
        /// No range check beyond the array's own bounds.
        /// </summary>
        public int GetEffectCacheValue(CardEffect.EffectCache cacheIndex)
        {
            return EffectCache[(int)cacheIndex];
        }

        /// <summary>
        /// Path sorts first, then Power, then Wild, then every other type.
        /// </summary>
        public static int getTypeSortOrder(CardData data)
        {
            switch (data.type)
            {
                case CardType.Path:
                    return 0;
                case CardType.Power:
                    return 1;
                case CardType.Wild:
                    return 2;
                default:
                    return 3;
            }
        }

        /// <summary>
        /// Compares by type group, then Test set last, then sortOrdering, then ConvertedManaCost,
        /// then localized name. When all of these tie, a vanity dataA goes after dataB and any
        /// other dataA goes before it. Example: two non-Test creatures with sortOrdering 3 and 9
        /// give -1, so A comes first.
        /// </summary>
        public static int Sort(CardData dataA, CardData dataB)
        {
            if (dataA == dataB)
                return 0;
            int typeOrderA = getTypeSortOrder(dataA);
            int typeOrderB = getTypeSortOrder(dataB);
            if (typeOrderA != typeOrderB)
                return typeOrderA - typeOrderB;

            // == binds tighter than !=, so this is true only when exactly one of the two cards is
            // in the Test set.
            if (dataA.set == CardSet.Test != (dataB.set == CardSet.Test))
            {
                return dataA.set == CardSet.Test ? 1 : -1;
            }
            
            if (dataA.sortOrdering != dataB.sortOrdering)
            {
                return dataA.sortOrdering < dataB.sortOrdering ? -1 : 1;
            }

            int costA = dataA.ConvertedManaCost;
            int costB = dataB.ConvertedManaCost;

            if (costA != costB)
            {
                return costA < costB ? -1 : 1;
            }

            string localizedNameA = Localization.Get(dataA.name);
            string localizedNameB = Localization.Get(dataB.name);
            // ignoreCase is false and the comparison uses Localization's culture, so names are
            // ordered as the player reads them.
            int localizedNameCompareResult = string.Compare(localizedNameA, localizedNameB, false, Localization.CultureInfo);
            if (localizedNameCompareResult != 0)
            {
                return localizedNameCompareResult;
            }

            if (dataA.IsVanity)
                return 1;
            return -1;
        }

        /// <summary>
        /// Looks up both cards in CardDatabase, passing "CardData.Sort" to each lookup, and then
        /// compares the data.
        /// </summary>
        public static int Sort(BrisaTec.GUID guidA, BrisaTec.GUID guidB)
        {
            if (guidA == guidB)
                return 0;
            CardData dataA = CardDatabase.Instance.GetCardData(guidA, "CardData.Sort");
            CardData dataB = CardDatabase.Instance.GetCardData(guidB, "CardData.Sort");
            
            return Sort(dataA, dataB);
        }

        /// <summary>
        /// Only a Wild card can make another card. The target must have a type from Creature up to
        /// just before Brand, and the same set, rarity and burn. A null target fails the check and
        /// returns false.
        /// </summary>
        public bool CanWildMake(CardData carddata)
        {
            if (type != CardType.Wild)
                return false;
            if (!XDebug.Verify(carddata != null))
                return false;
            
            if (carddata.type >= CardType.Brand || carddata.type < CardType.Creature)
                return false;
            
            if (set != carddata.set)
                return false;
            
            if (rarity != carddata.rarity)
                return false;
            
            if (burn != carddata.burn)
                return false;
            
            return true;
        }

        /// <summary>
        /// These must stay above Invalid. Static initializers run in textual order, and the Invalid
        /// instance's field initializers read these shared defaults.
        /// </summary>
        private static string[] tagsInitializer = new string[0];
        private static HashSet<string> tagCacheInitializer = new HashSet<string>();
        private static SCardAbility[] abilitiesInitializer = new SCardAbility[0];

        /// <summary>
        /// Built by the parameterless constructor, so it has guid GUID.Invalid and the name
        /// "Invalid".
        /// </summary>
        public static CardData Invalid = new CardData();

        /// <summary>
        /// Sets bit i for each color index below Clear in ManaTypes. ManaTypes must already be
        /// non-null, meaning PostProcess has added at least one color. Example: colors at indices 0
        /// and 2 give 0b101 = 5.
        /// </summary>
        public uint ManaTypeAsFlags
        {
            get
            {
                uint manaFlags = 0;
                foreach (ManaType manaType in ManaTypes)
                {
                    if( (int)manaType < (int)ManaType.Clear)
                        manaFlags |= (1u << (int)manaType);
                }
                return manaFlags;
            }
        }

        public const int ValueMax = 4;

        /// <summary>
        /// Everything other than guid and name keeps its field initializer.
        /// </summary>
        public CardData()
        {
            guid = BrisaTec.GUID.Invalid;
            name = "Invalid";
        }
    }

    /// <summary>
    /// Lets int arrays act as keys in dictionaries or sets by their contents instead of by
    /// reference.
    /// </summary>
    class IntArrayEqualityComparer : IEqualityComparer<int[]>
    {
        public bool Equals(int[] array1, int[] array2)
        {
            // The same reference, including two nulls, counts as equal.
            if (array1 == array2)
                return true;
            if (array1 == null || array2 == null)
                return false;
            if (array1.Length != array2.Length)
                return false;

            for (int i = 0; i < array1.Length; i++)
            {
                if (array1[i] != array2[i])
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Uses seed 17 and multiplies by 31 before adding each element; unchecked lets overflow
        /// wrap. Example: [1,2] gives 17*31+1=528, then 528*31+2=16370. A null array gives 0 and an
        /// empty one gives 17.
        /// </summary>
        public int GetHashCode(int[] array)
        {
            if (array == null)
                return 0;
            unchecked
            {
                int hash = 17;
                for (int i = 0; i < array.Length; i++)
                    hash = hash * 31 + array[i];
                return hash;
            }
        }
    };
}
