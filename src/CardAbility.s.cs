/*
 * Keeps one card ability instance at runtime: the data-defined ability, the state flags that
 * change in play, value overrides, expiry, range, tag sets and a per-player reveal mask. It is
 * built from a CardAbilityData record and rebuilt after load by looking the data up again from its
 * guid. Checksum and Print fold the same fields in the same order, so state can be compared and
 * dumped. The static targeting helpers narrow an entity to the real target of an effect.
 * CanTarget, IsTriggeredOnTarget and Activate chain these helpers to decide whether the ability
 * fires and to run each effect, with visual fx queued only in presentation games.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using UnityEngine;

using BrisaTec;
using BrisaTec.Ccg;
using BrisaTec.Util;

using Checksum = System.UInt32;
using Crc32 = BrisaTec.Util.CRC32;

namespace BrisaTec.Ccg
{
    #region SCardAbility ///////////////////////////////////////////////////////////////////////////////////////////////

    /// <summary>
    /// Runtime instance of a card ability; game-state fields are marked for JSON, while Data and
    /// the cached trigger and target sets are rebuilt from the data record after load rather than
    /// kept.
    /// </summary>
    [Serializable]
    [DebuggerDisplay ("{Data.name}")]
    public class SCardAbility
    {
        #region Flags //////////////////////////////////////////////////////////////////////////////////////////////////

        /// <summary>
        /// Bit flags on the instance; bits 0 to 20 describe lifetime and behaviour, bits 21 to 24
        /// and 25 to 31 are state the game sets and clears later, and the masks at the end combine
        /// them for tests and comparisons.
        /// </summary>
        [Flags]
        public enum Flags
        {
            None = 0,

            // lifetime flags
            ExpiresAtEndOfTurn                          = (1 << 0),
            /// <summary>
            /// SetExpiry handles this flag and ExpiresAtEndOfTurn; an ability with neither of them
            /// keeps whatever expiry was set before.
            /// </summary>
            ExpiresAtBeginningOfTurn                    = (1 << 1),
            ExpiresTargetNextTurn                       = (1 << 2),
            ExpiresWhenSourceLeaves                     = (1 << 3),
            ExpiresWhenSourceOutOfRange                 = (1 << 4),
            ExpiresWhenSourceUnoccupied                 = (1 << 5),
            PersistOutOfPlay                            = (1 << 6),
            GrantToDead                                 = (1 << 7),
            ExpiresWhenSourceNotOwner                   = (1 << 8),
            ExpiresWhenSourceNotAlly                    = (1 << 9),
            ExpiresWhenSourceNotEnemy                   = (1 << 10),
            Unsilenceable                               = (1 << 11),
            TriggersFromGraveyard                       = (1 << 12),
            TriggersFromHand                            = (1 << 13),
            /// <summary>
            /// calculateCachedPersistWhile sets or clears this bit to match whether
            /// persistWhileEval is null, so it tracks the field rather than being set by hand.
            /// </summary>
            PersistWhileEval                            = (1 << 14), // active while PersistWhileEval evaluates to non-zero value
            ExpiresNextTurn                             = (1 << 15), // expires at the time when at EndOfTurn, BeginningOfTurn, or ExpiresTargetOnNextTurn would normally be evaluated
            AbilityIid                                  = (1 << 16), // indicates that an gameobject instance exists in the scene representing this ability, such that the ability has a unique IID and can be edited individually
            HideFromPreview                             = (1 << 17),
            ExecuteImmediately                          = (1 << 18), // indicates that the ability was created by effects which represent immediate state changes, which should be executed immediately, even in AccummulateDamage context
            Unsourced                                   = (1 << 19), // An ability with this flag does not have a CardGuid
            PersistToGraveyard                          = (1 << 20), // Indicates this ability should survive removal of card due to being placed into graveyard          

            // filter 1 state
            Disabled                                    = (1 << 21), // indicates an ability which was set to an Disabled state, but not removed, such as in the case of counted states
            /// <summary>
            /// Set by SetTagRequirements only when the requirement set holds at least one tag;
            /// cleared for a null or empty set.
            /// </summary>
            IsTagRestrictedAbility                      = (1 << 22), // For filtering by state
            /// <summary>
            /// calculateCachedConditionEval copies this bit from Data each time it runs, so a value
            /// set directly is overwritten on the next recalculation.
            /// </summary>
            IsConditionEvalAffectedByChangeController   = (1 << 23), // For ability filtering
            /// <summary>
            /// One of the five state bits that make IsAlive false.
            /// </summary>
            FailedConditionEval                         = (1 << 24), // For filtering by state

            // filter 2 state & lifetime
            SuppressedSourceAbility                     = (1 << 25), // For display and react purposes
            /// <summary>
            /// The constructor sets this bit when the data record has the matching ability flag;
            /// SourceAbility reads it back.
            /// </summary>
            AbilitySource                               = (1 << 26), // An ability source is active when the card is in play
                                                                     // A non-source ability belongs to a stamp on a emblem card and is active at the time the stamp is played
                                                                     // in this case the source is the emblem card
            AbilitySourceUnoccupied                     = (1 << 27), // For locked or disabled abilities which should remain persistently ourside of play after source removed
            AbilitySourceRanged                         = (1 << 28), // For determining player ownership
            NonBaseAbility                              = (1 << 29),
            Suppressed                                  = (1 << 30), // indicates an ability which was destroyed due to source suppression. more dangerous to re-enable than abilities which were removed directly from filter 1
            /// <summary>
            /// Bit 31 is the sign bit of the int-based enum, so an ability with Removed set has a
            /// negative flags value; Checksum casts to UInt32 to fold the same bits.
            /// </summary>
            Removed                                     = (1 << 31),

            // CurrentMasks
            ExpireAtPhaseMask                           = ExpiresAtBeginningOfTurn | ExpiresAtEndOfTurn,
            /// <summary>
            /// The two bits the constructor copies straight from the data record's own flags.
            /// </summary>
            DataMask                                    = AbilitySource | AbilitySourceRanged,

            // StackingCompareMask - masks off the state flags that change when abilities are disabled, suppressed or removed.

            StackingCompareMask                         = ~(Disabled | SuppressedSourceAbility | NonBaseAbility | Suppressed | Removed),

            // Aggregate Flag Masks
            ExpiresWhenSourceRelationChanged            = ExpiresWhenSourceNotOwner | ExpiresWhenSourceNotAlly | ExpiresWhenSourceNotEnemy,
            /// <summary>
            /// Lifetime bits that tie the ability to the state of its source entity;
            /// ExpiresWhenSourceRelationChanged above groups the relation-based ones the same way.
            /// </summary>
            SourcedMask                                 = ExpiresWhenSourceLeaves | ExpiresWhenSourceOutOfRange | ExpiresWhenSourceUnoccupied,

        };

        #endregion /////////////////////////////////////////////////////////////////////////////////////////////////////

        #region Static allocation

        private static int fieldCount = BrisaTec.Util.Extensions.GetFieldCount(typeof(SCardAbility)); // set the count once upon type instatiation

        /// <summary>
        /// The lane index that CanApplyPersistentOwnerAbility treats as matching sources and
        /// targets on either side of the split.
        /// </summary>
        private const int PlayerLaneIndex = 6;

        #endregion

        /// <summary>
        /// Only this guid is needed to restore Data after load: PostSerialize and
        /// OnAfterJsonDeserialize1Self look the data up by it and fail if nothing is found.
        /// </summary>
        [SerializeToJson]
        private GUID guid;                        // card ability data guid

        /// <summary>
        /// Folded into Checksum and printed with the card's name when the card database knows it;
        /// CloneCardVariant replaces only this field on a copy.
        /// </summary>
        [OmitIfDefault]
        [SerializeToJson]
        private GUID cardguid;                    // the parent card of this ability

        /// <summary>
        /// Not compared by operator == and not folded into Checksum, so two instances differing
        /// only in iid count as equal.
        /// </summary>
        [OmitIfDefault]
        [SerializeToJson]
        private IID iid;                          // unique identifier of this ability; only replaces cardguid or data.guid for runtime specific needs

        /// <summary>
        /// May be null; HasCost and GetManaCost treat null as no cost, and the deserialization
        /// paths remap it through the ability database.
        /// </summary>
        [SerializeToJson]
        private SCardAbilityCost cost;

        /// <summary>
        /// Indexed in parallel with Data.effects: the value at index i belongs to effect i, and
        /// index 0 can also supply the target count overrides.
        /// </summary>
        [SerializeToJson]
        private AbilityValue[] values;            // values over-riding those provided by the CardAbilityData

        [OmitIfDefault]
        [SerializeToJson]
        private Flags flags;                      // dynamically set flags

        [OmitIfDefault]
        [SerializeToJson]
        private IID source;                       // the source entity of the ability

        /* Used for turn based expiration */

        [OmitIfDefault]
        [SerializeToJson]
        private Int32 expiry;                     // the effect expires when world time passes this value (0 == does not expire)

        [OmitIfDefault]
        [SerializeToJson]
        private Int32 range;                      // the range of this effect (0 == global range)

        /// <summary>
        /// -1 means never used; InternalIsTriggeredOnTarget compares it with the game's turn to
        /// enforce OncePerTurn.
        /// </summary>
        [SerializeToJson]
        [OmitIfDefault]
        private Int32 UsedOnTurn = -1;

        /// <summary>
        /// Trigger set collected from value evaluations; calculateCachedValueTargetFlags ORs into
        /// it without clearing it first, so bits from earlier calls stay.
        /// </summary>
        [OmitIfDefault]
        public TriggerSet CachedTriggers;

        [OmitIfDefault]
        public TargetFlagSet CachedValueTargetFlags;

        /// <summary>
        /// Per-player reveal bits handled by SPlayer.Reveal, RevealMask and IsRevealed;
        /// UInt32.MaxValue sets every bit.
        /// </summary>
        [OmitIfDefault]
        public UInt32 revealedStealth = UInt32.MaxValue;    // default to reveal-all

        /// <summary>
        /// Both limits start from the data record and are replaced by the evaluator of values[0]
        /// when the matching TargetsMin or TargetsMax data flag is set.
        /// </summary>
        private IEval<long> targetsMin;                      // overriden value of a target
        private IEval<long> targetsMax;                      // overrided value of Targets_Max

        /// <summary>
        /// When non-null, the PersistWhileEval flag is kept set and its triggers and target flags
        /// are cached by calculateCachedPersistWhile.
        /// </summary>
        [SerializeToJson]
        private IEval<long> persistWhileEval;              // the ability persists while this evaluates to a non-zero value

        /// <summary>
        /// Rebuilt from persistWhileEval each time calculateCachedPersistWhile runs; None when
        /// there is no evaluator.
        /// </summary>
        private TriggerSet cachedPersistWhileTrigger;     // the triggers triggers for a trigger-removed ability

        private TargetFlagSet cachedPersistWhileTargetFlags; // the target category for a trigger-removed ability

        private TriggerSet cachedConditionEvalTrigger;      // cached triggers for condition eval
        private TargetFlagSet cachedConditionEvalFlags;     // cached target flags for condition eval

        [SerializeToJson]
        private HashSet<string> tagRequirements;

        /// <summary>
        /// Order-independent CRC of the tag set built by calculateHashSetChecksum; 0 for a null or
        /// empty set, folded into Checksum instead of the tags themselves.
        /// </summary>
        private UInt32 tagRequirementsChecksum;         // for ability preview caching, etc

        [SerializeToJson]
        private HashSet<string> damageImmunityFromTags; // this creature will be unable to take damage from tagged creatures
        private UInt32 damageImmunityFromTagsChecksum;  // various gameplay flow caching

        [SerializeToJson]
        private HashSet<string> allowClobberTags;       // Semi-deprecated. this creature will be able to clobber tagged tiles.
        [OmitIfDefault]
        private UInt32 allowClobberTagsChecksum;        // various gameplay flow caching

        [SerializeToJson]
        private HashSet<string> allowClobberByTags;     // Semi-deprecated. tile can be overidden by tagged creatures
        [OmitIfDefault]
        private UInt32 allowClobberByTagsChecksum;      // various gameplay flow caching


        public GUID      CardGuid                { get { return cardguid; } }
        public IID       Iid                     { get { return iid;      } }
        /// <summary>
        /// Null only between raw deserialization and the lookup by guid; most members read Data
        /// without a null test and need it set.
        /// </summary>
        public CardAbilityData Data              { get; private set; }       // CardAbilityData is an UberBase class, and not serialized with the game state; data.guid used to reconstitute with PostSerialize
        public SCardAbilityCost Cost             { get { return cost;     } }
        public Flags     AbilityFlags            { get { return flags;    } }
        public IID       Source                  { get { return source;   } }
        public Int32     Expiry                  { get { return expiry;   } }
        public Int32     Range                   { get { return range;    } }
        public Int32     usedOnTurn              { get { return UsedOnTurn; } }
        public IEval<long> TargetsMin            { get { return targetsMin; } }
        public IEval<long> TargetsMax            { get { return targetsMax; } }
        public AbilityValue[] Values             { get { return values;   } }

        public Boolean PersistOutOfPlay             { get { return (flags & Flags.PersistOutOfPlay            ) != 0; } }
        /// <summary>
        /// Reads the PersistToGraveyard bit.
        /// </summary>
        public Boolean PersistWhenRemovingInPlayAbilities   { get { return (flags & Flags.PersistToGraveyard ) != 0; } }
        public Boolean SourceAbility                { get { return (flags & Flags.AbilitySource               ) != 0; } }
        public Boolean GrantToDead                  { get { return (flags & Flags.GrantToDead                 ) != 0; } }     // does this effect apply to creatures to become alive (or entering play via playing, reviving or faux zone transitions or other lifetime states)
        public Boolean OncePerTurn                  { get {  return Data.OncePerTurn;                                 } }
        public Boolean ExpiresWhenSourceLeaves      { get { return (flags & Flags.ExpiresWhenSourceLeaves     ) != 0; } }
        public Boolean IsHiddenFromPreviews         { get { return (flags & Flags.HideFromPreview             ) != 0; } }
        public Boolean IsExecuteImmediate           { get { return (flags & Flags.ExecuteImmediately          ) != 0; } }
        public Boolean DoesntBreakStealth           { get { return Data != null && Data.DoesntBreakStealth; } }

        public TriggerSet CachedPersistWhileTrigger { get { return cachedPersistWhileTrigger; }   }
        public TargetFlagSet CachedPersistWhileTargetFlags { get { return cachedPersistWhileTargetFlags; } }

        public TriggerSet CachedConditionEvalTriggers   { get { return cachedConditionEvalTrigger; } }
        public TargetFlagSet CachedConditionEvalTargetFlags     { get { return cachedConditionEvalFlags; } }

        public IReadOnlyCollection<string> DamageImmunityFromTags     { get { return damageImmunityFromTags; } }

        /// <summary>
        /// Assigning here recalculates the cached triggers and target flags and sets or clears the
        /// PersistWhileEval flag to match null.
        /// </summary>
        public IEval<long>  PersistWhileEval        { get { return persistWhileEval; } set { persistWhileEval = value; calculateCachedPersistWhile();        } }
        public IReadOnlyCollection<string> AllowClobberTags             { get { return allowClobberTags; } }
        public IReadOnlyCollection<string> AllowClobberByTags           { get { return allowClobberByTags; } }

        public IReadOnlyCollection<string> TagRequirements       { get { return tagRequirements; } }

        /// <summary>
        /// Creates the set on first use, then refreshes its checksum so Checksum changes with the
        /// set; the same pattern is used by the two clobber tag methods.
        /// </summary>
        public void AddDamageImmunityFromTag(string tag) { XHashSet.GetOrCreate(ref damageImmunityFromTags).Add(tag); calculateDamageImmunityFromTagsChecksum(); }

        public void AddAllowClobberTag(string tag) { XHashSet.GetOrCreate(ref allowClobberTags).Add(tag); calculateAllowClobberTagsChecksum(); }

        public void AddAllowClobberByTag(string tag) { XHashSet.GetOrCreate(ref allowClobberByTags).Add(tag); calculateAllowClobberByTagsChecksum(); }

        /// <summary>
        /// Copies the input into a new set; null stores null, and the restriction flag is set only
        /// for a non-empty set, e.g. an empty list stores an empty set, clears the flag and leaves
        /// checksum 0.
        /// </summary>
        public void SetTagRequirements(IEnumerable<string> tagRequirements)   { this.tagRequirements = tagRequirements != null ? new HashSet<string>(tagRequirements) : null; if(this.tagRequirements != null && this.tagRequirements.Count > 0) this.flags |= Flags.IsTagRestrictedAbility; else this.flags &= ~Flags.IsTagRestrictedAbility; calculateTagRequirementChecksum();   }


        //********************************************************
        #region constructors
        //********************************************************

        private SCardAbility()
        { }

        /// <summary>
        /// Main constructor: values must be non-null because its Length is read, and the caches are
        /// computed at the end once flags, values and Data are all in place.
        /// </summary>
        public SCardAbility(CardAbilityData abilityData, GUID cardguid, SCardAbilityCost cost, Flags flags, AbilityValue[] values, IID source, IID iid, UInt32 revealed)
        {
            guid = abilityData.guid;
            Data = abilityData;
            this.cardguid = cardguid;
            this.iid = iid;
            this.cost = cost;
            this.flags = flags;
            this.values = values;
            this.source = source;
            this.range = 0;
            this.expiry = 0;
            this.UsedOnTurn = -1;
            this.revealedStealth = revealed;

            // Start from the data record's target limits; the two tests below may override them
            // from the first value.
            targetsMin = abilityData.TargetsMin;
            targetsMax = abilityData.TargetsMax;
            // When the data asks for it, the first value's evaluator becomes the limit, so the
            // target count can depend on a per-instance value.
            if ((abilityData.abilityFlags & CardAbilityData.Flags.TargetsMinValue0) != 0 && values.Length > 0) {
                targetsMin = values [0].EvalLong;
            }
            if ((abilityData.abilityFlags & CardAbilityData.Flags.TargetsMaxValue0) != 0 && values.Length > 0) {
                targetsMax = values [0].EvalLong;
            }

            if ((abilityData.abilityFlags & CardAbilityData.Flags.AbilitySource) != 0) {
                this.flags |= Flags.AbilitySource;
            }
            // A ranged source ability starts with the data record's GlobalMaxRange instead of the
            // 0 set above.
            if ((abilityData.abilityFlags & CardAbilityData.Flags.AbilitySourceRanged) != 0) {
                this.flags |= Flags.AbilitySourceRanged;

                range = abilityData.GlobalMaxRange;     // set maximum range
            }
            if ((abilityData.abilityFlags & CardAbilityData.Flags.AbilitySourceUnoccupied) != 0) {
                this.flags |= Flags.AbilitySourceUnoccupied;
            }

            // Sets the field and flag directly; calculateCachedPersistWhile below also keeps them
            // in step.
            if (abilityData.PersistWhileEval != null) {
                this.persistWhileEval = abilityData.PersistWhileEval;
                this.flags |= Flags.PersistWhileEval;
            }

            if ((abilityData.abilityFlags & CardAbilityData.Flags.HideFromPreview) != 0) {
                this.flags |= Flags.HideFromPreview;
            }

            if ((abilityData.abilityFlags & CardAbilityData.Flags.ExecuteImmediately) != 0) {
                this.flags |= Flags.ExecuteImmediately;
            }

            // CachedTriggers starts empty because calculateCachedValueTargetFlags only ORs into
            // it.
            this.CachedTriggers = new TriggerSet();
            calculateCachedValueTargetFlags();
            calculateCachedPersistWhile();
            calculateCachedConditionEval();

            // The tag sets start as null with checksum 0, which is also what
            // calculateHashSetChecksum gives for a null set.
            this.tagRequirements = null;
            this.tagRequirementsChecksum = 0;

            this.allowClobberTags = null;
            this.allowClobberTagsChecksum = 0;

            this.allowClobberByTags = null;
            this.allowClobberByTagsChecksum = 0;
        }

        /// <summary>
        /// Chains to the cost overload with a null cost, which then chains to the main constructor
        /// with invalid source and iid.
        /// </summary>
        public SCardAbility(CardAbilityData abilityData, GUID cardguid, Flags flags, AbilityValue[] values, UInt32 steathRevealed) : this(abilityData, cardguid, null, flags, values, steathRevealed)
        { }

        public SCardAbility(CardAbilityData abilityData, GUID cardguid, SCardAbilityCost cost, Flags flags, AbilityValue[] values, UInt32 stealthRevealed) : this(abilityData, cardguid, cost, flags, values, IID.Invalid, IID.Invalid, stealthRevealed)
        { }

        /// <summary>
        /// Field-by-field copy; reference fields such as values, cost and the tag sets are shared
        /// with the original, so changing a set through one instance changes the set both see,
        /// while only the called instance refreshes its checksum.
        /// </summary>
        public SCardAbility(SCardAbility other)
        {
            this.guid = other.guid;
            this.cardguid = other.cardguid;
            this.iid = other.iid;
            this.Data = other.Data;
            this.cost = other.cost;
            this.values = other.values;
            this.flags = other.flags;
            this.source = other.source;
            this.expiry = other.expiry;
            this.range = other.range;
            this.UsedOnTurn = other.UsedOnTurn;
            this.CachedTriggers = other.CachedTriggers;
            this.CachedValueTargetFlags = other.CachedValueTargetFlags;
            this.targetsMin = other.targetsMin;
            this.targetsMax = other.targetsMax;
            this.persistWhileEval = other.persistWhileEval;
            this.cachedPersistWhileTrigger = other.cachedPersistWhileTrigger;
            this.cachedPersistWhileTargetFlags = other.cachedPersistWhileTargetFlags;
            this.cachedConditionEvalTrigger = other.cachedConditionEvalTrigger;
            this.cachedConditionEvalFlags = other.cachedConditionEvalFlags;
            this.tagRequirements = other.tagRequirements;
            this.tagRequirementsChecksum = other.tagRequirementsChecksum;
            this.damageImmunityFromTags = other.damageImmunityFromTags;
            this.damageImmunityFromTagsChecksum = other.damageImmunityFromTagsChecksum;
            this.allowClobberTags = other.allowClobberTags;
            this.allowClobberTagsChecksum = other.allowClobberTagsChecksum;
            this.allowClobberByTags = other.allowClobberByTags;
            this.allowClobberByTagsChecksum = other.allowClobberByTagsChecksum;
            this.revealedStealth = other.revealedStealth;
        }

        /// <summary>
        /// With cloneValues the values array is shallow-copied, so replacing an element in the
        /// clone leaves the original's array unchanged.
        /// </summary>
        public SCardAbility Clone(bool cloneValues = false)
        {
            var reval = new SCardAbility(this);
            if(cloneValues)
            {
                reval.values = reval.values == null ? null : (AbilityValue[])reval.values.Clone();
            }
            return reval;
        }

        /// <summary>
        /// Copy that differs only in cardguid, sharing all reference fields with this instance.
        /// </summary>
        public SCardAbility CloneCardVariant(GUID cardGuid)
        {
            var ca = new SCardAbility(this);
            ca.cardguid = cardGuid;
            return ca;
        }

        /// <summary>
        /// Restores the non-serialized state after load: Data from guid, a remapped cost, target
        /// limits, then all checksums and caches; returns false and stops early if the guid has no
        /// data.
        /// </summary>
        public Boolean PostSerialize()
        {
            // restore the ability data from its guid
            this.Data = CardAbilityDatabase.Instance.GetCardAbilityData(this.guid);
            if (!XDebug.Verify(this.Data != null, $"Card ability deserialization, unable to get data for card ability guid={guid};"))
                  return false;

            // WC size could have been altered by upgrades. the ability's cost will need rebuilding.
            cost = CardAbilityDatabase.Instance.MapAbilityCost(cost, true);

            // Target limits are recomputed from Data and values the same way the constructor does.
            this.targetsMin = this.Data.TargetsMin;
            this.targetsMax = this.Data.TargetsMax;

            if ((this.Data.abilityFlags & CardAbilityData.Flags.TargetsMinValue0) != 0 && this.values.Length > 0) {
                this.targetsMin = this.values [0].EvalLong;
            }
            if ((this.Data.abilityFlags & CardAbilityData.Flags.TargetsMaxValue0) != 0 && this.values.Length > 0) {
                this.targetsMax = this.values [0].EvalLong;
            }

            // The caches rely on Data being set, so these run only after the lookup above
            // succeeds.
            this.calculateDamageImmunityFromTagsChecksum();

            this.calculateAllowClobberTagsChecksum();

            this.calculateAllowClobberByTagsChecksum();

            this.calculateCachedValueTargetFlags();

            this.calculateCachedPersistWhile();

            this.calculateCachedConditionEval();

            this.calculateTagRequirementChecksum();

            return true;
        }

        /// <summary>
        /// First JSON load stage: restores Data, remaps cost with the false argument, where
        /// PostSerialize passes true, and sets target limits; checksums and caches are left to
        /// OnAfterJsonDeserialize2Post.
        /// </summary>
        public Boolean OnAfterJsonDeserialize1Self()
        {
            // restore the ability data from its guid
            this.Data = CardAbilityDatabase.Instance.GetCardAbilityData(this.guid);
            if (!XDebug.Verify(this.Data != null, $"Card ability deserialization, unable to get data for card ability guid={guid};"))
                  return false;

            // WC size could have been altered by upgrades. the ability's cost will need rebuilding.
            this.cost = CardAbilityDatabase.Instance.MapAbilityCost(this.cost, false);

            this.targetsMin = this.Data.TargetsMin;
            this.targetsMax = this.Data.TargetsMax;

            if ((this.Data.abilityFlags & CardAbilityData.Flags.TargetsMinValue0) != 0 && this.values.Length > 0) {
                this.targetsMin = this.values [0].EvalLong;
            }
            if ((this.Data.abilityFlags & CardAbilityData.Flags.TargetsMaxValue0) != 0 && this.values.Length > 0) {
                this.targetsMax = this.values [0].EvalLong;
            }

            return true;
        }

        /// <summary>
        /// Second JSON load stage; needs Data from the first stage and returns false without it,
        /// otherwise rebuilds the checksums and caches.
        /// </summary>
        public Boolean OnAfterJsonDeserialize2Post()
        {
            if (!XDebug.Verify(this.Data != null))
                return false;

            this.calculateDamageImmunityFromTagsChecksum();

            this.calculateAllowClobberTagsChecksum();

            this.calculateAllowClobberByTagsChecksum();

            calculateCachedValueTargetFlags();

            calculateCachedPersistWhile();

            calculateCachedConditionEval();

            calculateTagRequirementChecksum();

            return true;
        }

        #endregion



        #region "Public" Interface

        /// <summary>
        /// A null cost counts as no cost.
        /// </summary>
        public Boolean HasCost                          { get { return cost != null && cost.HasCost; } }

        public Boolean IsSuppressed                     { get { return (flags & (Flags.SuppressedSourceAbility | Flags.Suppressed)) != 0; } }

        /// <summary>
        /// Alive only when none of Disabled, FailedConditionEval, the two suppression bits or
        /// Removed is set.
        /// </summary>
        public Boolean IsAlive                          { get { return (flags & (Flags.Disabled | Flags.FailedConditionEval | Flags.SuppressedSourceAbility | Flags.Suppressed | Flags.Removed)) == 0; } }

        /// <summary>
        /// Unlike IsAlive, Disabled and FailedConditionEval abilities still show their tooltip.
        /// </summary>
        public Boolean ShouldShowAbilityTooltip         { get { return (flags & (Flags.SuppressedSourceAbility|Flags.Suppressed|Flags.Removed)) == 0; } }

        /// <summary>
        /// Suppression takes priority: flags Removed plus Suppressed give IsRemoved false and
        /// IsSuppressed true; IsDisabled below follows the same rule.
        /// </summary>
        public Boolean IsRemoved                        { get { return (flags & Flags.Removed) != 0 && ((flags & (Flags.SuppressedSourceAbility | Flags.Suppressed)) == 0); } }

        public Boolean IsDisabled                       { get { return (flags & Flags.Disabled) != 0 && ((flags & (Flags.SuppressedSourceAbility | Flags.Suppressed)) == 0); } }

        public Boolean IsFailedConditionEval            { get { return (flags & Flags.FailedConditionEval) != 0; } }

        public Boolean IsConditionEvalAffectedByChangeController { get { return (flags & Flags.IsConditionEvalAffectedByChangeController) != 0; } }
         
        /// <summary>
        /// IsBaseAbility and IsNonBase are exact opposites of the NonBaseAbility bit.
        /// </summary>
        public Boolean IsBaseAbility                    { get { return (flags & Flags.NonBaseAbility) == 0; } }

        public Boolean IsNonBase                        { get { return (flags & Flags.NonBaseAbility) != 0; } }

        public Boolean IsSourceAbility                  { get { if(Data == null)return false; return Data.IsSourceAbility; } } // returns true if the datablob had the IsSourceAbility flag set (regardless of if this particular instance is marked as an ability source)


        /// <summary>
        /// Returns 0 when there is no cost, no mana array, or the mana type's index is outside the
        /// array.
        /// </summary>
        public Int32 GetManaCost(ManaType manaType)
        {
            return cost == null || cost.costMana == null || !cost.costMana.IsValidIdx((int)manaType) ? 0 : cost.costMana[(int)manaType];
        }

        //********************************************************
        #region Operators / Checksum / GetHashCode / ToString
        //********************************************************

        public static Boolean operator ==(SCardAbility a, SCardAbility b)
        {
            // Equality compares Data and cost by reference, then flags, each value, source,
            // expiry, UsedOnTurn and reveal bits; cardguid, iid, range and the tag sets are not
            // compared.
            if (ReferenceEquals(a, b))
                return true;
            if ((object)a == null || (object)b == null)
                return false;

            // Reference comparison, so two cost objects with the same contents still make the
            // abilities unequal.
            if (ReferenceEquals(a.Data, b.Data) == false)        return false;
            if (ReferenceEquals(a.cost, b.cost) == false)        return false;
            if (a.flags               != b.flags)                return false;

            // Values are compared element by element with their own != operator after the lengths
            // match.
            if (a.Values.Length != b.Values.Length)
                return false;
            for (UInt32 i = 0; i < a.Values.Length; i++)
                if (a.Values[i] != b.Values[i])
                    return false;

            if (a.source != b.source)                            return false;
            if (a.expiry != b.expiry)                            return false;
            if (a.UsedOnTurn        != b.UsedOnTurn)             return false;
            if (a.revealedStealth   != b.revealedStealth)        return false;

            return true;
        }
        public static Boolean operator !=(SCardAbility a, SCardAbility b)
        {
            return !(a == b);
        }
        public Boolean Equals(SCardAbility obj)
        {
            return this == obj;
        }

        public override Boolean Equals(System.Object obj)
        {
            if (!(obj is SCardAbility))
                return false;
            return this == (SCardAbility)obj;
        }
        /// <summary>
        /// Combines only Data's guid, cost, values and flags, all of which operator == also
        /// compares, so equal instances hash alike.
        /// </summary>
        public override Int32 GetHashCode()
        {
            Int32 ret = 0;
            ret = Algorithm.HashCombine(ret, Data.guid.GetHashCode());
            if (cost != null)
                ret = Algorithm.HashCombine(ret, cost.GetHashCode());
            foreach (AbilityValue v in Values)
                ret = Algorithm.HashCombine(ret, v.GetHashCode());
            ret = Algorithm.HashCombine(ret, (Int32)flags);
            return ret;
        }

        #endregion

        #endregion

        #region "Non-Interface" "Public" Methods - note: most go through internal set

        /// <summary>
        /// Internal mutators; setFlag ORs bits in and clearFlag masks them out, e.g.
        /// clearFlag(Disabled | Removed) clears both and leaves other bits as they were.
        /// </summary>
        internal void setFlag(Flags flags)                          { this.flags |= flags; }
        internal void clearFlag(Flags flags)                        { this.flags &= ~flags; }

        internal void setExpiry(Int32 expiry)                       { this.expiry = expiry; }
        internal void setRange(Int32 range)                         { this.range = range;   }

        internal void setUsedOnTurn(Int32 turn)                     { this.UsedOnTurn = turn;   }


        /// <summary>
        /// Sets expiry as a turn number from the lifetime flags; an ability with neither phase flag
        /// keeps its current expiry.
        /// </summary>
        public void SetExpiry(SGame sgame, Int32 effectControllerIndex, Int32 targetControllerIndex)
        {
            // ExpireAtPhaseMask covers both ExpiresAtEndOfTurn and ExpiresAtBeginningOfTurn.
            if ((flags & Flags.ExpireAtPhaseMask) != 0)
            {
                if ((flags & Flags.ExpiresAtEndOfTurn) != 0)
                {
                    // End-of-turn case: the target's next turn, the current turn plus one, or the
                    // current turn; e.g. with Turn 7 ExpiresNextTurn gives 8 and no extra flag
                    // gives 7.
                    expiry = (flags & Flags.ExpiresTargetNextTurn) != 0 ? sgame.GetNextTurn(targetControllerIndex) :
                             (flags & Flags.ExpiresNextTurn)         != 0 ? sgame.Turn + 1 : sgame.Turn;
                }
                else
                {
                    // Beginning-of-turn case: the target controller's next turn when
                    // ExpiresTargetNextTurn is set, otherwise the effect controller's next turn.
                    if ((flags & Flags.ExpiresTargetNextTurn) != 0)
                    {
                        expiry = sgame.GetNextTurn(targetControllerIndex);
                    }
                    else
                    {
                        if ((flags & Flags.ExpiresNextTurn) != 0) {
                            expiry = sgame.GetNextTurn (effectControllerIndex);
                        }
                        else
                            expiry = sgame.GetNextTurn(effectControllerIndex);
                    }
                }
            }
        }

        /// <summary>
        /// Changes only the given player's bit in the reveal mask.
        /// </summary>
        public void SetRevealed(Int32 playerIndex, Boolean reveal = true)       { this.revealedStealth = SPlayer.Reveal(revealedStealth, playerIndex, reveal);                      }

        /// <summary>
        /// Applies the whole team's reveal mask from the game in one call.
        /// </summary>
        public void SetRevealedToTeam(SGame sgame, Int32 playerIndex, Boolean reveal = true)
                                                                                { this.revealedStealth = SPlayer.RevealMask(revealedStealth, sgame.TeamRevealMask(playerIndex), reveal); }

        /// <summary>
        /// Replaces the mask with the game's all-players value rather than ORing into it.
        /// </summary>
        public void SetRevealedAll(SGame sgame)                                 { this.revealedStealth = sgame.AllPlayersRevealedFlags;                                                 }

        public Boolean IsRevealed(Int32 playerIndex)                            { return SPlayer.IsRevealed(revealedStealth, playerIndex);                                              }
        #endregion

        #region "Non-Interface" "Public" Methods




        /// <summary>
        /// Folds this ability's cached-effect values into effectCache; context.Ability is switched
        /// to this while values are evaluated and restored at the end, so callers see their own
        /// ability afterwards.
        /// </summary>
        public void EffectsCacheAdd(ref SActivationContext context, ref Int32[] effectCache, Boolean AllowStacking)
        {
            // this method applies this ability's EvalInt values into the cache array

            if (!XDebug.Verify(this.Data != null && this.Data.effects != null))
                return;
            // Saved so the caller's ability is restored after the loop.
            SCardAbility actingAbility = context.Ability;
            context.Ability = this;
            for (var i = 0; i < this.Data.effects.Length; ++i) {
                if (this.Data.effects [i] != null && this.Data.effects [i].Effect != null && this.Data.effects [i].Effect.HasEffectCache) {
                    // abilities which stack with themselves are only allowed where stacking is allowed
                    XDebug.Verify(AllowStacking || (this.Data.abilityFlags & CardAbilityData.Flags.StacksWithSelf) == 0, "Ability:{0}", this.Data.name);

                    // The cache array is created from the effect defaults on first need, so a null
                    // array stays null when no effect uses the cache.
                    if (effectCache == null) {
                        effectCache = CardEffect.EffectCacheDefaults.GetValues();
                    }

                    // Effect i writes to its own cache slot, and its value is clamped to plus or
                    // minus CacheAbsMaxValue.
                    Int32 i32CacheIndex = (Int32)this.Data.effects [i].Effect.CacheIndex;
                    Int32 i32AbsValueRange = this.Data.effects [i].Effect.CacheAbsMaxValue;
                    if (XDebug.Verify(i < this.Values.Length)) {
                        // Clamp example: with CacheAbsMaxValue 5 a value of 8 becomes 5 and -9
                        // becomes -5; Sum then adds it, while Min and Max keep the smaller or
                        // larger of the value and the slot.
                        Int32 i32Value = XMath.Clamp(this.Values [i].EvaluateInteger(ref context), -i32AbsValueRange, i32AbsValueRange);
                        switch (this.Data.effects[i].Effect.CacheOperation) {
                            case CardEffect.EffectCacheOperation.Sum: {
                                    effectCache [i32CacheIndex] += i32Value;
                                    break;
                                }
                            case CardEffect.EffectCacheOperation.Min: {
                                    effectCache [i32CacheIndex] = XMath.Min(i32Value, effectCache [i32CacheIndex]);
                                    break;
                                }
                            case CardEffect.EffectCacheOperation.Max: {
                                    effectCache [i32CacheIndex] = XMath.Max(i32Value, effectCache [i32CacheIndex]);
                                    break;
                                }
                        }
                    }
                }
            }
            // Restores the acting ability; the early return above leaves context untouched because
            // it comes before the switch.
            context.Ability = actingAbility;
        }








        /// <summary>
        /// Folds state into a running CRC32 in a fixed order; source and iid are not included, and
        /// zero flags or non-positive expiry and range add nothing.
        /// </summary>
        public Checksum Checksum(Checksum crc, ChecksumFlags checksumFlags = ChecksumFlags.Default)
        {
            crc = Crc32.Add(Data.guid, crc);
            crc = Crc32.Add(cardguid, crc);

            if (cost != null)           crc = cost.Checksum(crc, checksumFlags);

            if (values != null)
                foreach (var v in values)
                    crc = v.Checksum(crc, checksumFlags);

            // Skipping default values means an ability with no flags gives the same CRC as if the
            // field were absent.
            if (flags                != Flags.None)        crc = Crc32.Add((UInt32)flags                , crc);
            if (expiry               >  0)                 crc = Crc32.Add((UInt32)expiry               , crc);
            if (range                >  0)                 crc = Crc32.Add((UInt32)range                , crc);
            // UsedOnTurn is always folded, including the -1 default.
            crc = Crc32.Add((UInt32)UsedOnTurn           , crc);
            crc = Crc32.Add(persistWhileEval != null     , crc);
            // Tag sets are folded through their precomputed checksums, so those must be current
            // for Checksum to reflect the sets.
            crc = Crc32.Add(damageImmunityFromTagsChecksum, crc);
            crc = Crc32.Add(allowClobberTagsChecksum     , crc);
            crc = Crc32.Add(allowClobberByTagsChecksum   , crc);
            crc = Crc32.Add(tagRequirementsChecksum      , crc);
            crc = Crc32.Add(revealedStealth          , crc);

            return crc;
        }

        /// <summary>
        /// Writes a line for each field with the running CRC beside it, folding in the same order
        /// as Checksum so the dump shows where two states diverge.
        /// </summary>
        public Checksum Print(StringBuilder strb, Checksum cur, ChecksumFlags checksumFlags)
        {
            var crc = cur;

            strb.AppendFormat("name: {0} [{1:x}]\n", Data.name, crc = Crc32.Add(Data.guid, crc));
            // The card name is shown when the database finds the card; otherwise the guid's text
            // is printed.
            var card = cardguid != GUID.Invalid ? CardDatabase.Instance.GetCardData(cardguid) : null;
            var cardDesc = card != null ? card.name : cardguid.ToString();
            strb.AppendFormat("cardguid: {0} [{1:x}]\n", cardDesc, crc = Crc32.Add(cardguid, crc));
            if (cost != null)
                crc = cost.Print(strb, crc, checksumFlags);
            foreach (var vv in values)
            {
                var s = vv.ToString();
                strb.AppendFormat("value: {0} [{1:x}]\n", s ?? "(null)",  crc = vv.Checksum(crc, checksumFlags));
            }
            if (flags != Flags.None)
                strb.AppendFormat("flags: {0} [{1:x}]\n", flags, crc = Crc32.Add((UInt32)flags, crc));
            // Source is printed without changing the CRC, matching Checksum, which does not fold
            // source.
            if (source != IID.Invalid)              strb.AppendFormat("source: {0} [{1:x}]\n", source.value, crc);
            if (expiry > 0)                         strb.AppendFormat("expiry: {0} [{1:x}]\n", expiry, crc = Crc32.Add((UInt32)expiry, crc));
            if (range > 0)                          strb.AppendFormat("range: {0} [{1:x}]\n", range, crc = Crc32.Add((UInt32)range, crc));
            strb.AppendFormat("UsedOnTurn: {0} [{1:x}]\n", UsedOnTurn, crc = Crc32.Add((UInt32)UsedOnTurn, crc));
            strb.AppendFormat("PersistWhileEval: {0} [{1:x}]\n", persistWhileEval, crc = Crc32.Add(persistWhileEval != null, crc));
            {
                // Tags are sorted before joining so the printed list matches the sorted order used
                // to build the checksum.
                var tags = new List<String>(damageImmunityFromTags ?? new HashSet<String>());
                tags.Sort();
                strb.AppendFormat("DamageImmunityFromTags [{1}]: {0} [{2:x}]\n", damageImmunityFromTagsChecksum, String.Join(",", tags.ToArray()), crc = Crc32.Add(damageImmunityFromTagsChecksum, crc));
            }
            {
                var tags = new List<String>(allowClobberTags ?? new HashSet<String>());
                tags.Sort();
                strb.AppendFormat("AllowClobberTags [{1}]: {0} [{2:x}]\n", allowClobberTagsChecksum, String.Join(",", tags.ToArray()), crc = Crc32.Add(allowClobberTagsChecksum, crc));
            }
            {
                var tags = new List<String>(allowClobberByTags ?? new HashSet<String>());
                tags.Sort();
                strb.AppendFormat("AllowClobberByTags [{1}]: {0} [{2:x}]\n", allowClobberByTagsChecksum, String.Join(",", tags.ToArray()), crc = Crc32.Add(allowClobberByTagsChecksum, crc));
            }
            {
                var tags = new List<String>(tagRequirements ?? new HashSet<String>());
                tags.Sort();
                strb.AppendFormat("TagRequirements [{1}]: {0} [{2:x}]\n", tagRequirementsChecksum, String.Join(",", tags.ToArray()), crc = Crc32.Add(tagRequirementsChecksum, crc));
            }   
            strb.AppendFormat("revealed: {0} [{1:x}]\n", revealedStealth, crc = Crc32.Add(revealedStealth, crc));
            
            // Confirms the printed chain ends at the same value Checksum gives from the same
            // start.
            XDebug.Verify(crc == Checksum(cur, checksumFlags));
            return crc;
        }

        /// <summary>
        /// Short description with data name, guid and values; a null Data or null values print as
        /// (null) rather than throwing.
        /// </summary>
        public override String ToString()
        {
            String dataName = "(null)";
            GUID dataGuid = GUID.Invalid;
            CardAbilityData aData = Data;
            if (aData != null)
            {
                dataName = aData.name;
                dataGuid = aData.guid;
            }
            String valueStrTmp = "(null)";
            if (values != null)
            {
                String[] valueStrs = new String[values.Length];
                for (int i = 0; i < values.Length; i++)
                {
                    valueStrs[i] = values[i].ToString();
                }
                valueStrTmp = String.Join(",", valueStrs);
            }
            return String.Format("SCardAbility({0}[{1}], values: [{2}])", dataName, dataGuid, valueStrTmp);
        }

        #endregion //////////////////////////////////////////////////////////////////////////////////////////////////////

        #region "Non-Interface" "Private" Methods

        /// <summary>
        /// These three wrappers each refresh one tag-set checksum through calculateHashSetChecksum.
        /// </summary>
        private void calculateDamageImmunityFromTagsChecksum()  {
            calculateHashSetChecksum(this.damageImmunityFromTags, out this.damageImmunityFromTagsChecksum);
        }

        private void calculateAllowClobberTagsChecksum()  {
            calculateHashSetChecksum(this.allowClobberTags, out this.allowClobberTagsChecksum);
        }

        private void calculateAllowClobberByTagsChecksum()  {
            calculateHashSetChecksum(this.allowClobberByTags, out this.allowClobberByTagsChecksum);
        }

        /// <summary>
        /// Rebuilds CachedValueTargetFlags from scratch but only ORs the value triggers into
        /// CachedTriggers.
        /// </summary>
        private void calculateCachedValueTargetFlags() {
            CachedValueTargetFlags = TargetFlagPreset.None;
            if (this.values != null) {
                for (Int32 i = 0; i < this.values.Length; ++i) {
                    TriggerSet triggers;
                    TargetFlagSet targetFlags;

                    GetCachedValueEvalDependencies(this.Data, this.values, i, out triggers, out targetFlags);
                    // Each value contributes the triggers and target flags its evaluator depends
                    // on; values with no cached effect contribute none.
                    CachedTriggers |= triggers;
                    CachedValueTargetFlags |= targetFlags;
                }
            }
        }

        /// <summary>
        /// Clears both caches first so a removed evaluator leaves no stale triggers, then sets or
        /// clears the flag to match.
        /// </summary>
        private void calculateCachedPersistWhile() {
            cachedPersistWhileTrigger = TriggerSet.None;
            cachedPersistWhileTargetFlags = TargetFlagPreset.None;
            if (this.persistWhileEval != null) { 
                this.flags |= Flags.PersistWhileEval;
                cachedPersistWhileTrigger |= this.persistWhileEval.TriggerFlags;
                cachedPersistWhileTargetFlags |= this.persistWhileEval.TargetFlags;
            } else {
                this.flags &= ~Flags.PersistWhileEval;
            }
        }

        /// <summary>
        /// Needs Data; when the data has no condition evaluator the cached condition triggers and
        /// flags keep their previous values.
        /// </summary>
        private void calculateCachedConditionEval() { 
            if (this.Data.conditionEval != null) { 
                this.cachedConditionEvalTrigger = this.Data.conditionEval.TriggerFlags;
                this.cachedConditionEvalFlags = this.Data.conditionEval.TargetFlags;
            }
            if (this.Data.IsConditionEvalAffectedByChangeController) { 
                    this.flags |= Flags.IsConditionEvalAffectedByChangeController;
            } else { 
                this.flags &= ~Flags.IsConditionEvalAffectedByChangeController;
            }
        }

        private void calculateTagRequirementChecksum() {
            calculateHashSetChecksum(this.tagRequirements, out this.tagRequirementsChecksum);
        }
        /// <summary>
        /// CRC over the set's tags in sorted order, so sets with the same tags give the same
        /// checksum in any insertion order; null and empty both give 0.
        /// </summary>
        private void calculateHashSetChecksum(HashSet<string> set, out UInt32 checksum) { 
            checksum = 0;
            if (set != null) {
                var tags = new List<String>(set);
                // Sorting example: {"b","a"} folds "a" then "b", the same as {"a","b"}.
                tags.Sort();
                foreach(var tag in tags) {
					checksum = Crc32.Add(tag, checksum);
                }
            }
        }
        #endregion //////////////////////////////////////////////////////////////////////////////////////////////////////

        #region Target Limiting Evaluator Methods

        /// <summary>
        /// Gets the acceptable range based upon the player's lane indexes and given target lane and range and determines if a target exists in that range.
        /// </summary>
        /// <param name="splayer">A player.</param>
        /// <param name="targetLane">The lane that a target was found at.</param>
        /// <param name="range">The range for targeting.</param>
        /// <param name="start">The result lower bound inclusive of the acceptable target area.</param>
        /// <param name="end">The result upperbound exclusive of the acceptable target area.</param>
        /// <returns>Whether the result is valid.</returns>
        public static bool GetRange(SPlayer splayer, Int32 targetLane, Int32 range, out Int32 start, out Int32 end)
        {
            // Clamps the range window around targetLane to the player's own lanes; start is
            // inclusive and end exclusive.
            Int32 laneL, laneH;
            splayer.GetLaneIndexes(out laneL, out laneH);

            // -1 means unlimited range: the window is the player's whole lane span, and targetLane
            // is not checked.
            if (range == -1)
            {
                start = laneL;
                end = laneH + 1;
            }
            else
            {
                // A bounded range needs a lane to centre on; without one both bounds are -1 and
                // the result is false.
                if (targetLane == -1)
                {
                    start = -1;
                    end = -1;
                    return false;
                }

                // Example: lanes 3 to 8, targetLane 4, range 2 gives start max(2,3)=3 and end
                // min(7,9)=7, so lanes 3 to 6.
                start = XMath.Max(targetLane - range, laneL);
                end = XMath.Min(targetLane + range + 1, laneH + 1);
            }

            return true;
        }

        /// <summary>
        /// Same window as the player overload but over every lane of the team, from 0 to
        /// lanes.Count; e.g. 6 lanes, targetLane 1, range 1 gives 0 to 3.
        /// </summary>
        public static bool GetRange(STeam team, Int32 targetLane, Int32 range, out Int32 start, out Int32 end)
        {
            if (range == -1)
            {
                start = 0;
                end = team.lanes.Count;
            }
            else
            {
                if (targetLane == -1)
                {
                    start = -1;
                    end = -1;
                    return false;
                }

                start = XMath.Max(targetLane - range, 0);
                end = XMath.Min(targetLane + range + 1, team.lanes.Count);
            }

            return true;
        }

        /// <summary>
        /// Constrains the given directed target and lane to mathc identified ability and effect and text target flags.
        /// </summary>
        public static bool GetDirectedTarget(ref SActivationContext context, TargetFlagSet abilityTargetFlags, TargetFlagSet effectTargetFlags, HashSet<String> effectTargetTags, IEval<long> evalCondition, ref ISEntity directedTarget, out Int32 lane)
        {
            // Rewrites directedTarget, lane and context.relation through a series of overrides;
            // the original target is kept because later branches read its owner after
            // directedTarget has changed.
            ISEntity originalTarget = directedTarget;

            lane = context.dstLane;
            if (!XDebug.Verify(directedTarget != null))
                return false;

            if (effectTargetFlags.InheritsTargetFromAbility)  // some effects can inherit target flags from ability target flags. example: "Apply All Power To Creatures in Play"
            {
                effectTargetFlags = abilityTargetFlags;
            }

            // With no target flags the target becomes the null entity with lane -1, and the method
            // still returns true.
            if (!effectTargetFlags.HasAnyFlags())
            {
                directedTarget = NullSEntity.Instance;
                context.relation = Relation.Invalid;
                lane = -1;
            }
            else
            {
                // evaluate override for actor or player target types
                if (effectTargetFlags.TargetsEffectController)
                {
                    // Only one of these player or actor overrides applies, tested in this order;
                    // the effect-controller one does nothing when there is no acting player.
                    if (context.ActingPlayer != null)
                    {
                        directedTarget = context.ActingPlayer;
                        context.relation = Relation.Owner;
                        lane = -1;
                    }
                }
                else if (effectTargetFlags.TargetsOpposingPlayer)
                {
                    // The opposing player is found from the actor's player index, not from the
                    // original target.
                    directedTarget = context.sgame.GetPlayer(context.sgame.GetOppositePlayerIndex(context.sactor.GetPlayerIdx(context.sgame)));
                    context.relation = Relation.Opponent;
                    lane = -1;
                }
                else if (effectTargetFlags.TargetsActivator)
                {
                    // targeting an activator is only allowed for creature, enchantment, or player ActionTargets
                    if (!effectTargetFlags.IsValidActivatorTarget(context.sactor.ActionTargetType))
                        return false;

                    directedTarget = context.sactor; // the actor is a creature, enchantment, or player card (player card == an effect card which provides temporary abilities until the current turn ends)
                    context.relation = Relation.Owner;
                    lane = context.srcLane;
                }
                else if (effectTargetFlags.TargetsAbilitySource)
                {
                    // have to check the ability against null because this method gets called without validating the source as in PreselectTarget
                    if (context.Ability == null || !context.Ability.Source.IsValid)
                        return false;

                    // The source must resolve to a live entity; an invalid IID or the null entity
                    // fails the whole lookup.
                    var sourceEntity = context.sgame.GetEntity(context.Ability.Source); // get the ability's source
                    if (sourceEntity == null || sourceEntity == NullSEntity.Instance)
                        return false;

                    directedTarget = sourceEntity;
                    context.relation = context.sgame.GetRelation(context.sactor.GetPlayerIdx(context.sgame), directedTarget.GetPlayerIdx(context.sgame));
                    lane = directedTarget.Lane;
                }
                else if(effectTargetFlags.TargetsTargetController && originalTarget.ActionTargetType != ActionTarget.Type.None)
                {
                    // These two branches need an original target with a type, and resolve its
                    // controller or that controller's opponent, setting relation from the actor's
                    // point of view.
                    directedTarget = context.sgame.GetPlayer(originalTarget.GetPlayerIdx(context.sgame));
                    context.relation =  context.sgame.GetRelation(context.sactor.GetPlayerIdx(context.sgame), directedTarget.GetPlayerIdx(context.sgame));
                    lane = -1;
                }
                else if(effectTargetFlags.TargetsOpposingController && originalTarget.ActionTargetType != ActionTarget.Type.None)
                {
                    directedTarget = context.sgame.GetPlayer(context.sgame.GetOppositePlayerIndex(originalTarget.GetPlayerIdx(context.sgame)));
                    context.relation = context.sgame.GetRelation(context.sactor.GetPlayerIdx(context.sgame), directedTarget.GetPlayerIdx(context.sgame));
                    lane = -1;
                }

                if (effectTargetFlags.TargetsActivatorLane)     // takes precendence over TargetsTargetLane just like player card target types take precendence over directedTarget being somewhere else
                {
                    // The actor's own lane is used when it is in play, otherwise the source lane
                    // from the context.
                    lane = (context.sactor.Lane >= 0)? context.sactor.Lane : context.srcLane;
                    directedTarget = context.sgame.GetPlayer(context.sactor.GetPlayerIdx(context.sgame)).Team.GetLaneEntity(lane);
                    context.relation = Relation.Owner;
                }
                else if (effectTargetFlags.TargetsTargetLane)
                {
                    // The target's lane is preferred, then the context's destination lane; with
                    // neither the lookup fails.
                    lane = (directedTarget.Lane >= 0) ? directedTarget.Lane : context.dstLane;
                    if (lane < 0)
                    {
                        directedTarget = NullSEntity.Instance;
                        context.relation = Relation.Invalid;
                        lane = -1;
                        return false;
                    }
                    // Resolves the lane entity on the team owning the current target, which may be
                    // the opponent's team.
                    directedTarget = context.sgame.GetTeam(context.sgame.GetTeamIndex(directedTarget.GetPlayerIdx(context.sgame))).GetLaneEntity(lane);
                    context.relation = context.sgame.GetRelation(context.sactor.GetPlayerIdx(context.sgame), directedTarget.GetPlayerIdx(context.sgame));
                }

                // Moves from a lane or player target to the creature standing in that lane; fails
                // when there is no lane or the lane is empty.
                if (effectTargetFlags.TargetsOccupyingCreature)
                {
                    // A target with no action type falls back to the actor as the reference for
                    // the lane.
                    ISEntity refEntity = (directedTarget.ActionTargetType == ActionTarget.Type.None) ? context.sactor : directedTarget;
                    if (refEntity == null || refEntity.Lane < 0)
                    {
                        directedTarget = NullSEntity.Instance;
                        context.relation = Relation.Invalid;
                        lane = -1;
                        return false;
                    }
                    var lookupSCreature = context.sgame.GetPlayer(refEntity.GetPlayerIdx(context.sgame)).Team.GetCreatureFromLane(refEntity.Lane);
                    if (lookupSCreature == null)
                    {
                        directedTarget = NullSEntity.Instance;
                        context.relation = Relation.Invalid;
                        lane = -1;
                        return false;
                    }
                    directedTarget = lookupSCreature;
                    lane = refEntity.Lane;
                }

                // CardTarget types
                if (effectTargetFlags.HasAnyFlags(TargetFlagPreset.CardsInGraveyard)) {
                    // First and Last pick one card from an end of the graveyard; without either
                    // flag any graveyard card stays the target.
                    Boolean First = effectTargetFlags.HasFlags(TargetFlag.First);
                    Boolean Last = effectTargetFlags.HasFlags(TargetFlag.Last);

                    if (First || Last) {    // otherwise we are targeting any card in the graveyard
                        var refTargetPlayer = context.ActingPlayer;        // default to effect controller
                        // The player owning the current target is used when known; otherwise the
                        // effect controller.
                        var refEntityPlayerIdx = directedTarget.GetPlayerIdx(context.sgame);
                        if (refEntityPlayerIdx != -1) {
                            var refPlayer = context.sgame.GetPlayer(refEntityPlayerIdx);
                            if (refPlayer != null) {
                                refTargetPlayer = refPlayer;
                            }
                        }

                        var bFoundTarget = false;
                        if (refTargetPlayer != null) {
                            // Conditions are evaluated on a copy of the context because the
                            // evaluation replaces the copy's targets.
                            var copyContext = new SActivationContext(context);
                            var cardsInGrave = refTargetPlayer.Graveyard.Cards as IEnumerable<SCard>;
                            // With First the sequence is reversed, so the scan starts from the
                            // opposite end than with Last; the first card passing type, tag and
                            // condition tests wins.
                            if (First) {
                                cardsInGrave = cardsInGrave.Reverse();
                            }
                            foreach (var card in cardsInGrave) {
                                if (effectTargetFlags.CanTargetType(TargetZone.Graveyard, CardData.GetActionTargetType(card.CardData.type)) && card.HasTags(effectTargetTags) && 
                                    getDirectedTargetEvaluateConditionEval (evalCondition, ref copyContext, card)) {
                                    directedTarget = card;
                                    context.relation = context.sgame.GetRelation(context.sactor.GetPlayerIdx(context.sgame), refTargetPlayer);
                                    bFoundTarget = true;
                                    break;
                                }
                            }
                        }
                        // When no card qualifies the target is cleared and the method fails.
                        if (!bFoundTarget) {
                            directedTarget = NullSEntity.Instance;
                            context.relation = Relation.Invalid;
                            lane = -1;
                            return false;
                        }
                    }
                }

                // CardTarget types
                if (effectTargetFlags.HasAnyFlags(TargetFlagPreset.CardsInLibrary)) {
                    Boolean First = effectTargetFlags.HasFlags(TargetFlag.First);
                    Boolean Last = effectTargetFlags.HasFlags(TargetFlag.Last);

                    if (First || Last) {    // otherwise we are targeting any card in the library
                        var refTargetPlayer = context.ActingPlayer;        // default to effect controller
                        var refEntityPlayerIdx = directedTarget.GetPlayerIdx(context.sgame);
                        if (refEntityPlayerIdx != -1) {
                            var refPlayer = context.sgame.GetPlayer(refEntityPlayerIdx);
                            if (refPlayer != null) {
                                refTargetPlayer = refPlayer;
                            }
                        }

                        var bFoundTarget = false;
                        if (refTargetPlayer != null) {
                            var copyContext = new SActivationContext(context);
							// The library version filters by target type while listing, then
							// checks tags and condition in the loop, picking First or Last the
							// same way as the graveyard block.
							var cardsInLibrary = refTargetPlayer.Library.GetLibCardEntities(lc => effectTargetFlags.CanTargetType(TargetZone.Library, CardData.GetActionTargetType(lc.Data.type)));
                            if (First) {
                                cardsInLibrary = cardsInLibrary.Reverse();
                            }
                            foreach (var libCard in cardsInLibrary) {
                                if (libCard.HasTags(effectTargetTags) && getDirectedTargetEvaluateConditionEval (evalCondition, ref copyContext, libCard)) {
									directedTarget = libCard;
                                    context.relation = context.sgame.GetRelation(context.sactor.GetPlayerIdx(context.sgame), refTargetPlayer);
                                    bFoundTarget = true;
                                    break;
                                }
                            }
                        }
                        if (!bFoundTarget) {
                            directedTarget = NullSEntity.Instance;
                            context.relation = Relation.Invalid;
                            lane = -1;
                            return false;
                        }
                    }
                }

                // Replaces the target with the enchantment in its lane; an empty lane fails, while
                // an invalid lane only logs through the verify and keeps the target.
                if (effectTargetFlags.TargetsOccupyinganeEnchantment) { 
                    var team = context.sgame.GetPlayer(directedTarget.GetPlayerIdx(context.sgame)).Team;
                    if (XDebug.Verify(team.lanes.IsValidIdx(directedTarget.Lane), "Illegal lane for LaneEnchantment target flag")) { 
                        directedTarget = team.GetEnchantmentFromLane(directedTarget.Lane);
                        if (directedTarget == null) { 
                            lane = -1;
                            return false;
                        } else { 
                            lane = directedTarget.Lane;
                        }
                    }
                }

                if (directedTarget.ActionTargetType == ActionTarget.Type.Creature && !(directedTarget is SCreature))  // this test certainly shouldn't have to be done at runtime
                {
                    directedTarget = NullSEntity.Instance;
                    context.relation = Relation.Invalid;
                    lane = -1;
                    return false;                                   // the target failed to include an owning SCreature
                }

                // Power and path targets are redirected to that player's power or path object, or
                // the null entity when the player has none.
                if (directedTarget != null && directedTarget != NullSEntity.Instance) {
                    if (effectTargetFlags.TargetsPower || effectTargetFlags.TargetsPath) {
                        var playerIdx = directedTarget.GetPlayerIdx(context.sgame);
                        if (playerIdx >= 0) {
                            var player = context.sgame.GetPlayer(playerIdx);
                            if (player != null) {
                                if (effectTargetFlags.TargetsPower) {
                                    directedTarget = player.Power ?? (ISEntity)NullSEntity.Instance;

                                } else if (effectTargetFlags.TargetsPath) {
                                    directedTarget = player.Path ?? (ISEntity)NullSEntity.Instance;
                                }
                            }
                        } else {
                            XDebug.Log($"Failed to get player index from {directedTarget}");
                        }
                    } 
                }
            }

            // Reaching here means the target survived every override, even when it is now the null
            // entity.
            return true;
        }

        /// <summary>
        /// Sets the context's targets to just this candidate so the condition sees it as the
        /// target.
        /// </summary>
        private static bool getDirectedTargetEvaluateConditionEval (
            IEval<long> evalCondition, ref SActivationContext context, ISEntity target) {
            context.targets = new ACTargets(target);
            return CardAbilityData.EvaluateConditionEval(evalCondition, ref context);
        }

        #endregion

        #region Ability Evaluators

        /// <summary>
        /// Evaluates whether the ability can trigger on the given target (based upon the target flags).
        /// </summary>
        /// <returns>Whether the ability can trigger on the targets.</returns>
        public static bool canTrigger(ref SActivationContext context, TargetFlagSet targetFlags, IEval<long> evalCondition)
        {
            // Only checks that there are target flags, that none of them is a redirect flag, and
            // that a creature target is a live SCreature; the relation is set to Invalid when the
            // creature check fails.
            ISEntity directedTarget = context.STarget;
            if (!XDebug.Verify(directedTarget != null))
                return false;

            if (!targetFlags.HasAnyFlags())
                return false;

            if (!XDebug.Verify(!targetFlags.HasRedirectFlag))
                return false;

            if (directedTarget.ActionTargetType == ActionTarget.Type.Creature)  // the target model based on SCreature must be Destroyed==true to be excluded
            {
                var creature = directedTarget as SCreature;
                if (creature == null || creature.Destroyed)     // a null SCreature is treated egually with a destroyed SCreature
                {
                    context.relation = Relation.Invalid;
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Per-effect targeting check; context is passed by value, so the relation and target
        /// changes made here do not reach the caller.
        /// </summary>
        public bool EffectCanTarget(SActivationContext context, Int32 effectIndex, Boolean secondaryEffect, TargetFlagSet targetFlags, HashSet<String> targetTags, Int32 range, out ISEntity directedTarget)
        {
            Int32 lane;
            var effectData = Data.effects[effectIndex];
            TargetFlagSet effectTargetFlags = effectData.effectTargetFlags;
            directedTarget = context.STarget;
            // Relation starts as actor versus original target, and GetDirectedTarget may replace
            // it.
            context.relation = context.sgame.GetRelation(context.sactor.GetPlayerIdx(context.sgame), directedTarget.GetPlayerIdx(context.sgame));

            CardEffect cardEffect = effectData.Effect;
            HashSet<String> effectTargetTags = effectData.effectTargetTags;

            // The secondary effect uses its own effect and tags but the primary effect's target
            // flags and condition.
            if (secondaryEffect)
            {
                cardEffect = effectData.SecondaryEffect;
                effectTargetTags = effectData.secondaryEffectTargetTags;
            }

            if (cardEffect == null)
                return false;

            if (!GetDirectedTarget(ref context, targetFlags, effectTargetFlags, effectTargetTags, effectData.ConditionEval, ref directedTarget, out lane)) // This also confirms directedTarget is not null
                return false;

			// Bug 29528 - allow OwnerTargetable abilities to be able to target all Ally and Enemy creatures in a team
			// if a persistent owner ability is being evaluated on the wrong team for this source ( but valid target flags ):
			// hashWC4 - evaluate source and target on logical team, if target is the acting player or player's creature assume ActivePlayer::Owner
			if ((this.flags & Flags.AbilitySourceRanged) != 0 && CardAbilityData.IsPersistentSourcedGrantedAbility(effectData)
				&& context.relation == Relation.Ally && CanApplyPersistentOwnerAbility(context.sgame, context.sactor, context.STarget)) {
				context.relation = Relation.Owner;
			}

            // An Invalid relation skips the relation check entirely.
            if (context.relation != Relation.Invalid && !targetFlags.CanTargetRelation(context.relation))
                return false;

            if (!targetFlags.CanTargetType(directedTarget))
                return false;

            // The effect's own check runs on a fresh context aimed at the resolved target.
            if (!cardEffect.CanTarget(new SActivationContext(context.sgame, context.sactor, context.triggers, directedTarget, context.ValueStore), this, effectIndex, false))
                return false;

            // ExcludeSelf rejects only when target and actor have the same type and the same IID.
            if (directedTarget.ActionTargetType == context.sactor.ActionTargetType && // types are identical
                targetFlags.HasFlags(TargetFlag.ExcludeSelf) &&
                context.sactor.Iid == directedTarget.Iid)
                return false;

            // Lane distance check; e.g. range 2, source lane 1, target lane 4 gives 3 > 2 and
            // fails, and range -1 disables it.
            if (range != -1 && Math.Abs(context.srcLane - lane) > range)
                return false;

            // Tag check uses the tags passed in, not the effect's own tags.
            if (!directedTarget.HasTags(targetTags))
                return false;

            return true;
        }

		/// <summary>
		/// Decides whether an ally target may be treated as the owner; only TwoHeadedGiant adds
		/// lane rules, every other mode returns true once both are on one team.
		/// </summary>
		public static bool CanApplyPersistentOwnerAbility(SGame sgame, ISEntity source, ISEntity target) { // hashWC4
			if (source.GetTeamIndex (sgame) != target.GetTeamIndex (sgame)) { // source and target must be on the same team!
				return false;
			}
			var gameMode = sgame.GameMode;
			// Splits each team's lanes at PlayerLaneIndex; a lane exactly at that index matches
			// both halves, and the halves are matched with the parity of player indexes.
			if (gameMode == GameMode.TwoHeadedGiant) {
				// team1: Lanes[10,3,8,1,7,2] player1Lane[6] player3Lane[6] 
				// team0: Lanes[4,14,12,5,11,13] player0Lane[6] player2Lane[6]
				// BFC-4109: player actions like die:draw can't filter by isowner - should be handled in abilitydata, not here. because when team member not in arena these are invalid.
				var isLaneOrEnchantmentSource = source.ActionTargetType == ActionTarget.Type.Creature || source.ActionTargetType == ActionTarget.Type.LaneEnchantment;
				var isLaneOrEnchantmentTarget = target.ActionTargetType == ActionTarget.Type.Creature || target.ActionTargetType == ActionTarget.Type.LaneEnchantment;

				// Creature or lane enchantment source: it needs a lane, and the lane at
				// PlayerLaneIndex matches anything.
				if(isLaneOrEnchantmentSource) {
					var sourceLane = source.Lane;
					if (sourceLane < 0) {
						return false;
					}
					if (sourceLane == PlayerLaneIndex) {
						return true;
					}
					if (isLaneOrEnchantmentTarget) {
						var targetLane = target.Lane;
						if (targetLane < 0) {
							return false;
						}
						if (targetLane == PlayerLaneIndex) {
							return true;
						}
                        // Both lanes must be on the same side of PlayerLaneIndex; e.g. source lane
                        // 2 and target lane 9 fail, source 2 and target 4 pass.
                        return ((sourceLane < PlayerLaneIndex) == (targetLane < PlayerLaneIndex));
					} else { // source&target are on the same team and team is TwoHeadedGiant; source is creature or laneEnchantment, target is not laneEnchantment or creature.
						// Lane source against a player-type target: lanes below PlayerLaneIndex
						// match even player indexes; e.g. lane 2 with player 0 passes and with
						// player 1 fails.
						return ((sourceLane < PlayerLaneIndex) == (target.GetPlayerIdx(sgame) % 2 == 0));
					}
				} else { // source is player, power, path, or player modifier
					if (isLaneOrEnchantmentTarget) {
						var targetLane = target.Lane;
						if (targetLane < 0) {
							return false;
						}
						if (targetLane == PlayerLaneIndex) {
							return true;
						}
						// Mirror of the case above with the player-type entity as source.
						return ((targetLane < PlayerLaneIndex) == (source.GetPlayerIdx(sgame) % 2 == 0));
					} else { // source and target are players ( or are playermodifier(-slots)/power/path on the same player index )
						// Two player-type entities must belong to the same player index.
						return source.GetPlayerIdx(sgame) == target.GetPlayerIdx(sgame);
					}
				}
			} 
			return true;
		}

		/// <summary>
		/// Decides whether this ability can act on the context's target: resolve the trigger
		/// target, check relation, type, self, tags and lane range, then test each effect under the
		/// data's cascade rule.
		/// </summary>
		private bool CanTarget(ref SActivationContext context)
        {
            TargetFlagSet targetFlags;
            IEval<long> evalCondition;
            ISEntity directedTarget = context.STarget;
            HashSet<String> targetTags = Data.targetTriggerTags;
            bool bValidTarget = false;
            
            // Global triggers only check basic target validity; event triggers resolve the
            // directed target, which also updates the context's relation.
            if (context.triggers.IsGlobal)
            {
                targetFlags = Data.globalTargetFlags;
                evalCondition = Data.globalTriggerConditionEval;
                if (!canTrigger(ref context, targetFlags, evalCondition))
                    return false;
            }
            else
            {
                targetFlags = Data.targetFlags;
                evalCondition = Data.triggerConditionEval;
                int out_lane;

                // The ability's target flags are passed as both ability and effect flags, so no
                // effect-level inheritance occurs here.
                if (!GetDirectedTarget(ref context, targetFlags, targetFlags, targetTags, evalCondition, ref directedTarget, out out_lane))
                    return false;
            }

			// hashWC4: allow status ability ( owner flag ) to trigger on targeted player, power-port, power, all friendly cards in lane for 2htg
			var contextRelation = context.relation;
			// A local relation copy is changed, so context.relation itself stays Ally for later
			// steps.
			if ((this.flags & Flags.AbilitySourceRanged) != 0 && context.sactor != null && contextRelation == Relation.Ally // only if player isn't the actor specifically, isn't specifically targeted, then we apply to friendlies.
				&& CanApplyPersistentOwnerAbility(context.sgame, context.sactor, context.STarget)) {
				contextRelation = Relation.Owner;
			}

            if (contextRelation != Relation.Invalid && !targetFlags.CanTargetRelation(contextRelation)) {
                return false;
            }

            if (!targetFlags.CanTargetType(directedTarget))
                return false;

            if (directedTarget.ActionTargetType == context.sactor.ActionTargetType && // types are identical
                targetFlags.HasFlags(TargetFlag.ExcludeSelf) &&
                context.sactor.Iid == directedTarget.Iid)
                return false;

            // Tag filtering applies only to targets that have a card.
            if (context.STarget.HasCard && !context.STarget.HasTags(Data.targetTriggerTags))
                return false;

            // check if the ability has a range limit and out of range
            if (context.srcLane >= 0 && context.dstLane >= 0)
            {
                // Range checks only apply when both lanes are known; TargetMaxRange -1 means no
                // upper limit and TargetMinRange 0 no lower limit.
                if (Data.TargetMaxRange != -1 && XMath.Abs(context.srcLane - context.dstLane) > Data.TargetMaxRange)
                    return false;
                if (Data.TargetMinRange > 0 && XMath.Abs(context.srcLane - context.dstLane) < Data.TargetMinRange)
                    return false;
            }

            bValidTarget = false;
            // With PriorDependency, the target starts out valid and any effect that cannot target
            // it rejects the whole ability. With Independent, the target starts out invalid and the first
            // effect that can target it accepts the ability. With any other cascade type, only the
            // fallback below can accept.
            if (Data.effectCascadeType == AbilityCascadeType.PriorDependency && Data.effects.Length > 0)
            {
                bValidTarget = true;    // Don't exclude abilities until we evaluate all overriding effects targets
            }

            // Effects share a copy of the caller's value store, so values written by one effect
            // are seen by the next and not by the caller.
            var localValueStore = (context.ValueStore != null) ? EvalValueStore.Create(context.ValueStore) : null;
            for (int i = 0; i < Data.effects.Length; ++i)
            {
                var effect = Data.effects[i];
                if (effect != null && effect.Effect != null)
                {
                    ISEntity effectTarget = context.STarget;
                    int lane;

                    // Each effect resolves its own target from the original target, not from the
                    // previous effect's result.
                    if (GetDirectedTarget(ref context, targetFlags, effect.effectTargetFlags, effect.effectTargetTags, effect.ConditionEval, ref effectTarget, out lane)
                        && effectTarget.HasTags(effect.effectTargetTags))
                    {
                        var effectContext = new SActivationContext(context.sgame, context.sactor, context.triggers, effectTarget, context.originalTargets,
                                                                   context.originalSrcLane, context.originalLane, localValueStore);
                        effectContext.Ability = this;

                        // An effect whose condition fails neither accepts nor rejects, and its
                        // value store changes are dropped.
                        if (effect.EvaluateConditionEval(ref effectContext))
                        {
                            effect.TryEvaluateSideEffect(ref effectContext);

                            // A passed condition runs the side effect before the targeting check,
                            // so the check sees its results.
                            if (!effect.Effect.CanTarget(effectContext, this, i, true))
                            {
                                if (Data.effectCascadeType == AbilityCascadeType.PriorDependency)
                                    return false;       // return false early since this value is constant - a value won't magically start evaluating differently later on, so all subsequent evals are a waste
                            }
                            else
                            {
                                if (Data.effectCascadeType == AbilityCascadeType.Independent)
                                {
                                    bValidTarget = true;
                                    break;
                                }
                            }
                            // Carries this effect's value store to the next effect.
                            localValueStore = effectContext.ValueStore;
                        }
                    }
                }
            }

            // Fallback for untyped targets: if the minimum target count evaluates to 0 the ability
            // is accepted even though no effect was.
            if (!bValidTarget && context.STarget != null && context.STarget.ActionTargetType == ActionTarget.Type.None)
            {
                if (TargetsMin != null && TargetsMin.Evaluate(ref context) == 0)
                {
                    bValidTarget = true; //An ability that can have 0 targets would not have any effect and should not be able to trigger.
                }
            }

            return bValidTarget;
        }

        /// <summary>
        /// HasAbilityTriggeredOnTarget will return true if any of the actor's current abilities (from any source) can trigger on the selected target.
        /// It allows for multi-stage targeting, so that ability selection can be deferred to the player after target selection.
        /// </summary>
        /// <param name="context">The activation context holding the actor, the target and the triggers to be evaluated.</param>
        public static bool HasAbilityTriggeredOnTarget(SActivationContext context)
        {
            // Asks every ability the actor has, through GetAbilities, whether it triggers; the
            // first match ends the search.
            if (!XDebug.Verify(context.sactor != null && context.sactor.ActionTargetType != ActionTarget.Type.None))
                return false;
            return context.sactor.Abilities.GetAbilities(context.sactor.CardData).Any(x => x.IsTriggeredOnTarget(context));
        }

        /// <summary>
        /// Both overloads defer to the data record; the instance state plays no part in trigger
        /// matching.
        /// </summary>
        public bool IsTriggered(Trigger trigger)
        {
            return Data.IsTriggered(trigger);
        }

        public bool IsTriggered(TriggerSet triggers)
        {
            return Data.IsTriggered(triggers);
        }

        /// <summary>
        /// Order matters: the trigger match is cheapest, CanTarget resolves the target and relation
        /// the later checks rely on, then once-per-turn, then trigger flags and condition.
        /// </summary>
        private bool InternalIsTriggeredOnTarget(ref SActivationContext context)
        {
            // First check if the "trigger" matches one of the ability's since this allows all kinds of states to be tested
            if (!IsTriggered(context.triggers))
                return false;

            // Second, check basic target type and filtering
            if (!CanTarget(ref context))
                return false;

            // Third, evaluate triggering state

            if (OncePerTurn && UsedOnTurn == context.sgame.Turn)
                return false;

            // Event triggers need a flag overlap and then the trigger condition; global triggers
            // reject on no match and then use the global condition.
            if (!context.triggers.IsGlobal)     // event-based trigger - there are a slew of checks to do
            {
                if (!Data.triggerFlags.HasAny(context.triggers))
                    return false;
                return CardAbilityData.EvaluateConditionEval(Data.triggerConditionEval, ref context);
            }
            else        // aura-based trigger - just one check for non-null conditions
            {
                if (Data.globalTriggerFlags.NoMatch(context.triggers))
                    return false;
                return CardAbilityData.EvaluateConditionEval(Data.globalTriggerConditionEval, ref context);
            }
        }

        /// <summary>
        /// Source abilities pass even when not alive; others must be alive before any trigger test.
        /// </summary>
        public bool IsTriggeredOnTarget(SActivationContext context)
        {
            if (!IsSourceAbility && !IsAlive)
                return false;
            return InternalIsTriggeredOnTarget(ref context);
        }

        /// <summary>
        /// Skips the alive test entirely, so suppressed, disabled or removed abilities are judged
        /// on triggers and targets alone.
        /// </summary>
        public bool IsTriggeredOnTargetWhetherOrNotSuppressed(SActivationContext context)
        {
            return InternalIsTriggeredOnTarget(ref context);
        }

        /// <summary>
        /// True when a graveyard card of some player in an allowed relation could be a trigger
        /// target; a bare Graveyard target flag counts without looking at cards.
        /// </summary>
        public Boolean HasGraveyardTargets(SGame sgame, ISEntity activator, Trigger trigger)
        {
            if (!Data.targetFlags.HasAnyFlags(TargetFlagPreset.CardsInGraveyard | TargetFlag.Graveyard))
                return false;

            // if the target types are exclusively CardTarget.Graveyard (eg as opposed to 'card in graveyard'), then we automatically have ability instances even without card instances
            if (Data.targetFlags.HasFlags(TargetFlag.Graveyard))
                return true;

            // Relations are measured from the activator's player to each player, and only those
            // players' graveyards are scanned.
            var activatorPlayer = sgame.GetPlayer(activator.GetPlayerIdx(sgame));
            foreach (var iterPlayer in sgame.players)
            {
                if (Data.targetFlags.CanTargetRelation(sgame.GetRelation(activatorPlayer, iterPlayer)))
                {
                    foreach (var card in iterPlayer.Graveyard.Cards)
                    {
                        var context = new SActivationContext(sgame, activator, trigger, card, null);
                        if (IsTriggeredOnTarget(context))
                            return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Library version of HasGraveyardTargets, scanning each allowed player's library entries
        /// by index.
        /// </summary>
        public Boolean HasLibraryTargets(SGame sgame, ISEntity activator, Trigger trigger)
        {
            if (!Data.targetFlags.HasAnyFlags(TargetFlagPreset.CardsInLibrary | TargetFlag.Library))
                return false;

            // if the target types are exclusively CardTarget.Library (eg as opposed to 'card in library'), then we automatically have ability instances even without card instances
            if (Data.targetFlags.HasFlags(TargetFlag.Library))
                return true;

            var activatorPlayer = sgame.GetPlayer(activator.GetPlayerIdx(sgame));
            foreach (var iterPlayer in sgame.players)
            {
                if (Data.targetFlags.CanTargetRelation(sgame.GetRelation(activatorPlayer, iterPlayer)))
                {
                    for (var i = 0; i < iterPlayer.library.Count; ++i)
                    {
                        var context = new SActivationContext(sgame, activator, trigger, iterPlayer.library.GetLibCardEntity(i), null);
                        if (IsTriggeredOnTarget(context))
                            return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// True for an index within the effects whose effect uses the cache and whose value has a
        /// non-constant evaluator; constant values never need re-evaluation.
        /// </summary>
        public static Boolean HasCachedEvalAbility(CardAbilityData data, AbilityValue[] values, Int32 index)
        {
            return index < data.effects.Length && data.effects[index].Effect.HasEffectCache && values[index].EvalLong!=null && !(values[index].EvalLong is EvalConstant<long>);
        }

        /// <summary>
        /// Gets the trigger and target flags which cause this ability to evaluate a cached value on a target.
        /// </summary>
        /// <param name="triggers">The triggers of the cached value evaluation.</param>
        /// <param name="targetFlags">The target flags of the cached value evaluation.</param>
        public static void GetCachedValueEvalDependencies(CardAbilityData data, AbilityValue[] values, Int32 index, out TriggerSet triggers, out TargetFlagSet targetFlags)
        {
            // Both outputs start empty, so every early return reports no dependencies.
            triggers = new TriggerSet();
            targetFlags = TargetFlagPreset.None;

            if (!XDebug.Verify(data.effects != null, "GetCachedValueEvalDependencies: data.effects is null"))
                return;
            // An index past the effects is a plain no-dependency case, while a missing effect also
            // logs a warning.
            if (data.effects.Length<=index)
               return;
            if (data.effects[index].Effect==null) {
                XDebug.LogWarning("{0}[{1}].Effect[{2}] GetCachedValueEvalDependencies Effect is null", data.name, data.guid, index);
                return;
            }
            // Only cached effects with a non-null evaluator report its triggers and target flags.
            if (index < data.effects.Length && data.effects[index].Effect.HasEffectCache)
            {
                IEval<long> effectEval = values[index].EvalLong;
                if (effectEval != null)
                {
                    triggers = effectEval.TriggerFlags;
                    targetFlags = effectEval.TargetFlags;
                }
            }
        }

        /// <summary>
        /// Returned by Activate to tell the caller to disable or remove the ability after it fires.
        /// </summary>
        public enum PostActivation
        {
            None,
            Disable,
            Remove
        }

        /// <summary>
        /// Runs each effect against the context's targets, repeating per RepeatEval and resolving
        /// targets per effect; returns null on success or an error string, which stops later
        /// effects.
        /// </summary>
        public String Activate(SActivationContext context, out PostActivation postActivate)
        {
            postActivate = PostActivation.None;

            if (!XDebug.Verify(context.sactor != null))
                return "Null actor in activation context.";

            using (Presentation.Build(context.sgame, "CardAbility.Activate - " + Data.name))
            {
                // We don't require that the card be in play since we also need to cover the case when the card is being played.
                // We do, however, require that there is an actor.
                var targetFlags = context.triggers.IsGlobal ? Data.globalTargetFlags : Data.targetFlags;
                // The target's player is needed only by TargetsAssets effects, which fail when it
                // is unknown.
                SPlayer targetPlayer = null;

                if (context.STarget.ActionTargetType != ActionTarget.Type.None)
                {
                    var playerIdx = context.STarget.GetPlayerIdx(context.sgame);
                    if (playerIdx >= 0)
                        targetPlayer = context.sgame.GetPlayer(playerIdx);
                }

                // Like CanTarget, effects share a copy of the caller's value store and pass it on
                // from one effect to the next.
                var localValueStore = (context.ValueStore != null) ? EvalValueStore.Create(context.ValueStore) : null;

                // Tracks that each effect's value store was carried forward before the next effect
                // starts; the verify checks this.
                bool writeValueStoreBack = true;

                for (var i = 0; i < Data.effects.Length; ++i)
                {
                    var effect = Data.effects[i];
                    if (effect != null && effect.Effect != null)
                    {
                        // Dead abilities still run persistent-source effects and skip the others.
                        if (IsAlive || CardEffect.IsPersistentSourceEffect(effect)) // ( a dead ability shouldn't normally be firing  - what about RevealAll (and later removal?) )
                        {
                            XDebug.Verify(writeValueStoreBack, "Error: SCardAbility.Activate() - evalValueStore wasn't harvested");
                            writeValueStoreBack = false;

                            var effectContext = new SActivationContext(context, localValueStore);

                            // Repeat count defaults to 1; a count of 0 or less runs the effect no
                            // times.
                            var repeatCount = 1L;
                            if (effect.RepeatEval != null)
                            {
                                repeatCount = effect.RepeatEval.Evaluate(ref effectContext);
                            }
                            // All repetitions of one effect share this store copy, so values
                            // written in one repetition are seen by the next.
                            var localRepeatValueStore = (effectContext.ValueStore != null) ? EvalValueStore.Create(effectContext.ValueStore) : null;
                            // Each repetition builds a new context so target changes from the
                            // previous one do not carry over.
                            for (int j = 0; j < repeatCount; ++j)
                            {
                                effectContext = new SActivationContext(context, localRepeatValueStore);
                                var effectTargetFlags = effect.effectTargetFlags;
                                Int32 lane = -1;

                                // If there is a singular target we need to actually resolve non-RandomSingular target flags for overriding target types (ActivationEffectTarget), such
                                // as when an activator effect has a target of TargetFlag.TargetActivator, which will override the target to that entity.

                                if (effectContext.IsSingularTarget)
                                {
                                    // Single target: resolve it once; a failed resolution clears
                                    // the target and skips this repetition.
                                    var sourceTarget = effectContext.STarget;
                                    var targetEntity = sourceTarget;
                                    if (!GetDirectedTarget(ref effectContext, targetFlags, effectTargetFlags, effect.effectTargetTags, effect.ConditionEval, ref targetEntity, out lane) ||
                                        targetEntity == null || !targetEntity.HasTags(effect.effectTargetTags))
                                    {
                                        effectContext.ReplaceTarget(null);
                                        continue;
                                    }

                                    // The resolved entity replaces the target only when an
                                    // override changed it.
                                    if (targetEntity != sourceTarget)
                                        effectContext.ReplaceTarget(targetEntity);

                                    effectContext.dstLane = lane;
                                }
                                else
                                {
                                    // Multiple targets: the list is copied only on the first
                                    // change, keeping the common case free of allocation.
                                    List<ISEntity> resolvedTargets = null;
                                    var soffset = 0;

                                    foreach (var target in effectContext.GetTargets())
                                    {
                                        var targetEntity = target;

                                        // ( this is the mechanism by which the effect evaluates the RandomSingle setting for any given effect at the moment the ability activates. )
                                        if (!GetDirectedTarget(ref effectContext, targetFlags, effectTargetFlags, effect.effectTargetTags, effect.ConditionEval, ref targetEntity, out lane) ||
                                            targetEntity == null || !targetEntity.HasTags(effect.effectTargetTags))
                                        {
                                            // The target no longer constitutes a valid target, so skip it
                                            if (resolvedTargets == null)
                                                resolvedTargets = effectContext.CopyTargets(soffset);
                                            continue;
                                        }

                                        // The copy is made with soffset, the count of targets
                                        // accepted so far, and later accepted targets are appended
                                        // after them.
                                        if (targetEntity != target && resolvedTargets == null)
                                            resolvedTargets = effectContext.CopyTargets(soffset);

                                        // Once a copy exists, every accepted target, changed or
                                        // not, goes into it.
                                        if (resolvedTargets != null)
                                            resolvedTargets.Add(targetEntity);

                                        effectContext.dstLane = lane;
                                        // Counts accepted targets; rejected ones do not advance
                                        // it.
                                        soffset++;
                                    }

                                    // Targets are replaced only when some target was dropped or
                                    // changed.
                                    if (resolvedTargets != null)
                                        effectContext.ReplaceTargets(resolvedTargets);
                                }

                                // Nothing fires with zero targets or a failed effect condition.
                                if (effectContext.TargetCount > 0 && effect.EvaluateConditionEval(ref effectContext))
                                {
                                    effect.TryEvaluateSideEffect(ref effectContext);

                                    // Asset effects go through the apply-all path with the
                                    // target's player and any relation added to the flags.
                                    if (effectTargetFlags.HasFlags(TargetFlag.TargetsAssets))
                                    {
                                        if (targetPlayer == null)
                                        {
                                            return "Activate (TargetsAssets) - invalid player index";
                                        }

                                        // Fallback result starts as NoTargets with stealth details
                                        // filled from the actor and this ability.
                                        var fallbackActivationResult = new ActivationResult(ActivationResultType.NoTargets);
                                        CardEffect.InitializeActivationResultStealth(ref fallbackActivationResult, context.sactor, this);
                                        var resultString = ApplyAllEffect.ActivateApplyAllPlayerAssets(ref effectContext, targetPlayer, lane, this, i, false, effect.effectTargetTags, targetFlags | TargetFlagPreset.AnyRelation, ref fallbackActivationResult);
                                        if (resultString != null)
                                            return resultString;
                                    }
                                    else
                                    {
                                        // Other effects run through ActivateWithFx, and an error
                                        // from it stops the whole activation.
                                        var activateResult = ActivateWithFx(ref effectContext, this, i, false);
                                        if (activateResult.Error != null)
                                            return activateResult.Error;
                                    }
                                }
                            }
                            // The last repetition's value store becomes the input for the next
                            // effect.
                            localValueStore = effectContext.ValueStore;
                            writeValueStoreBack = true;
                        }
                    }
                }

                // The following are set irrespective of any activation effect having successfully fired
                if ((Data.abilityFlags &(CardAbilityData.Flags.RemoveOnActivate | CardAbilityData.Flags.DisableOnActivate)) != 0)
                {
                    // Remove takes priority when both data flags are set; error returns above
                    // leave postActivate as None.
                    postActivate = ((Data.abilityFlags & CardAbilityData.Flags.RemoveOnActivate) != 0) ?
                                   PostActivation.Remove : PostActivation.Disable;
                }

            }

            // Success is reported even when no effect fired.
            return null;
        }

        /// <summary>
        /// Runs one effect and, in a presentation game, plays its fx first; context.Ability becomes
        /// a clone so the effect sees a snapshot of this ability.
        /// </summary>
        public static ActivationResult ActivateWithFx(ref SActivationContext context, SCardAbility ability, Int32 effectIndex, Boolean secondaryEffect)
        {
            context.Ability = ability.Clone();

            var effectData = ability.Data.effects[effectIndex];
            var cardEffect = secondaryEffect ? effectData.SecondaryEffect : effectData.Effect;
            // Presentation path: fx timing is laid into the presentation queue around the effect's
            // activation.
            if (context.sgame.IsPresentation)       // emperically, this doesn't set the current time initially to minTime in the constructor, but this seems not to matter
            {
                var fullDuration = 0f;

                using (var presentation = Presentation.Build(context.sgame, "ActivateWithFx1 - " + ability.Data.name))
                {
                    var fxPath = secondaryEffect ? effectData.secondaryEffectVfx : effectData.effectVfx;
                    if (!String.IsNullOrEmpty(fxPath))
                    {
                        var fxPrefab = FxRoot.GetPrefabOrWarn(fxPath);
                        if (fxPrefab != null)
                        {
                            // The result of this invocation is found by offset from the
                            // performer's base id; an index outside the results skips the fx.
                            var effectInvocationIndex = context.sgame.EffectInvocationId - GamePerformer.Instance.EffectInvocationBase;
                            if (XDebug.Verify(GamePerformer.Instance.EffectInvocationResults.IsValidIdx(effectInvocationIndex)))
                            {
                                var activationResult = GamePerformer.Instance.EffectInvocationResults[effectInvocationIndex];
                                // Fx plays only when the result type is not in the prefab's skip
                                // mask and the ability is revealed to the local player.
                                if (((activationResult.Type & fxPrefab.SkipActivationOnResult) == 0) && activationResult.IsAbilityRevealedToLocalPlayer)
                                {
                                    float contactTime, releaseTime;

                                    PerformFx(context, ability, effectIndex, secondaryEffect, fxPrefab, out contactTime, out releaseTime);
                                    presentation.IncrementCurrentTime(contactTime);

                                    // Time from contact to release, added to the current
                                    // presentation after the effect runs.
                                    fullDuration = (releaseTime - contactTime);
                                }
                            }
                        }
                        else
                        {
                            XDebug.LogWarning("Could not create fx {0}.", fxPath);
                        }
                    }

                    using (Presentation.Build(context.sgame, "ActivateWithFx2 - " + ability.Data.name))
                    {
                        // Side-effects must to activate last as they may destroy the source of the ability.
                        cardEffect.Activate0(ref context, ability, effectIndex);
                    }
                }

                // The release part is added only if a queue exists and its current presentation is
                // active.
                if (context.sgame.IsPresentation && PresentationQueue.IsInstantiated)
                {
                    var currentPresentation = PresentationQueue.Instance.Current;
                    if(currentPresentation != null && currentPresentation.IsActive)
                        currentPresentation.IncrementCurrentTime(fullDuration);
                }
                // The presentation path reports Success without inspecting the result of
                // Activate0.
                return new ActivationResult(ActivationResultType.Success);
            }
            else
            {
                // Non-presentation path returns the effect's own result, with preview visuals
                // added in preview games.
                var activationResult = cardEffect.Activate0(ref context, ability, effectIndex);
                if (context.sgame.IsPreview)
                {
                    handlePreview(activationResult, ref context, ability, effectIndex);                    
                }
                return activationResult;
            }
        }

        #region Preview Visuals

        /// <summary>
        /// For a warded result in a preview game, adds a persistent blocked-ward fx on the target
        /// keyed by its IID, so repeated previews reuse one key.
        /// </summary>
        private static void handlePreview(ActivationResult activationResult, ref SActivationContext context, SCardAbility ability, int effectIndex)
        {
            if ((activationResult.Type & ActivationResultType.Warded) != 0)
            {
                if (context.STarget != null)
                {
                    var sentity = GameController.Instance.GetEntity(context.STarget);
                    var ientity = sentity as Entity;
                    if (sentity != null)
                    {
                        GameController.Instance.AddKeyedPersistentFx(String.Format("$preview_({0})_WardedBlock", sentity.Iid), GameDatabase.Instance.prefabs.WardedBlockFx, ientity);
                    }
                }
            }
        }

        #endregion

        /// <summary>
        /// Creates one fx per typed target, or one untargeted fx when none qualify, and queues each
        /// to start at its contact time; outputs the latest contact and release times.
        /// </summary>
        private static void PerformFx(SActivationContext context, SCardAbility ability, Int32 effectIndex, Boolean secondaryEffect, FxRoot fxPrefab, out Single contactTime, out Single releaseTime)
        {
            contactTime = 0f;
            releaseTime = 0f;

            if (!context.sgame.IsPresentation)
                return;

            var effectData = ability.Data.effects[effectIndex];
            var fxResourceName = secondaryEffect ? effectData.secondaryEffectVfx : effectData.effectVfx;

            if (String.IsNullOrEmpty(fxResourceName))
                return;

            // Fx intensity comes from the context value named CastingChoice.
            var intensity = 0;
            context.TryGetValue<Int32>("CastingChoice", out intensity);

            var presentation = PresentationQueue.Instance.Current;
            var additiveFx = 0;
            var bBlockContact = false;

            // All other entities have (non-IID) fx from these entities to some or all original targets; Players have no initial fx emitted from them

            var targets = fxPrefab.UseOriginalTargets ? context.GetOriginalTargets() : context.GetTargets();
            // The prefab chooses between the original targets and the current targets.
            if (XDebug.Verify(targets != null))
            {
                foreach (var stTarget in targets)
                {
                    if(stTarget.ActionTargetType != ActionTarget.Type.None)
                    {
                        FxRoot liveFxRoot = InstantiateAndPrepare(context.sactor, stTarget, fxPrefab, intensity);
                        if (liveFxRoot != null)
                        {
                            IID sourceIid = context.sactor.Iid;
                            IID targetIid = stTarget.Iid;

                            // Times are maxima across targets; e.g. contacts 0.3 and 0.5 give 0.5.
                            contactTime = Math.Max(contactTime, liveFxRoot.ContactTime);
                            releaseTime = Math.Max(releaseTime, liveFxRoot.ReleaseTime);

                            ++additiveFx;
                            bBlockContact |= liveFxRoot.BlockSourceEntity;

                            // The lambda keeps IIDs rather than entities, so ResolveAndStartFx
                            // looks the entities up when the fx actually starts.
                            presentation.Sequence(stTarget.Iid, PresentationChannel.Fx, 0f, liveFxRoot.ContactTime,
                                                  () => { ResolveAndStartFx(liveFxRoot, sourceIid, targetIid, fxResourceName); });
                        }
                    }
                }
            }

            // When any fx asks for it, the actor's fx channel is blocked until the latest contact
            // time.
            if (bBlockContact)
            {
                PresentationQueue.Instance.Current.Block(context.sactor.Iid, PresentationChannel.Fx, 0f, contactTime); 
            }

            if (additiveFx == 0)        // not a Fx with a target - shouldn't occur for player card target types. The other types of Fx create one locally for each individual target
            {
                // Source-only fx; here the times are set directly from this fx rather than taken
                // as maxima.
                FxRoot liveFxRoot = InstantiateAndPrepare(context.sactor, null, fxPrefab, intensity);
                if (liveFxRoot != null)
                {
                    IID sourceIid = context.sactor.Iid;

                    contactTime = liveFxRoot.ContactTime;
                    releaseTime = liveFxRoot.ReleaseTime;

                    presentation.Sequence(sourceIid, PresentationChannel.Fx, 0f, liveFxRoot.ContactTime,
                                          () => { ResolveAndStartFx(liveFxRoot, sourceIid, IID.Invalid, fxResourceName); });
                }
            }


        }

        /// <summary>
        /// Returns null when the prefab cannot be instantiated or initialized.
        /// </summary>
        private static FxRoot InstantiateAndPrepare(ISEntity actor, ISEntity target, FxRoot fxPrefab, Int32 intensity)
        {
            var liveFxRoot = FxRoot.CreateFromPrefab(fxPrefab);
            if (liveFxRoot == null)
            {
                XDebug.LogWarning("Could not instantiate fx.");
                return null;
            }

            return PrepareFx(actor, target, liveFxRoot, intensity);
        }

        /// <summary>
        /// Fills source and target positions and intensity, then initializes; a failed init
        /// destroys the object and returns null.
        /// </summary>
        public static FxRoot PrepareFx(ISEntity actor, ISEntity target, FxRoot fxRoot, Int32 intensity)
        {
            if (fxRoot == null)
            {
                XDebug.LogWarning("fxRoot is null");
                return null;
            }

            var fxParams = new FxParams();
            // A null target leaves the target position unset.
            InferSEntityPosition(fxParams.Source, actor);
            InferSEntityPosition(fxParams.Target, target);
            fxParams.Intensity = intensity;

            // instantiate vfx gameobjects
            if (!fxRoot.Initialize(fxParams))
            {
                GameObject.Destroy(fxRoot);

                XDebug.LogWarning("Failed to initialize fx {0}.", fxRoot);

                return null;
            }

            return fxRoot;

        }

        private static void InferSEntityPosition(FxEntity fxEntity, ISEntity isentity)
        {
            if (isentity == null)
                return;

            var owner = GameController.Instance.TryGetObject<Entity>(isentity.Iid);

            // if the Entity instance doesn't exist, then fall through to default on P1 side of the board.
            if (owner == null)
            {
                var player = GameController.GetPlayer(isentity.GetPlayerIdx(GameController.Instance.SGame));
                if (!XDebug.Verify(player != null) ||
                    player.Iid == IID.Invalid)
                    return;

                switch (isentity.ActionTargetType)
                {
                    case ActionTarget.Type.Creature:
                    case ActionTarget.Type.LaneEnchantment:
                    case ActionTarget.Type.Lane:
                        if (!XDebug.Verify(isentity.Lane >= 0, "InferSEntityPosition: entity {0} no longer in play", isentity.Desc))
                            break;
                        var team = player.Team;
                        if (!XDebug.Verify(team != null && team.Lanes.LaneList.IsValidIdx(isentity.Lane)))
                            break;
                        // Lane-based types use the lane object at the entity's lane, checked
                        // against the team's lane list.
                        owner = (Entity)team.GetLaneByIndex(isentity.Lane);
                        break;

                    case ActionTarget.Type.Card:
                    case ActionTarget.Type.LibraryCard:
                    case ActionTarget.Type.Player:
                    case ActionTarget.Type.Path:
                    case ActionTarget.Type.Power:
                    case ActionTarget.Type.UntypedSource:
                        owner = player;
                        break;

                    // Modifier and brand entities use the player's slot at their slot index.
                    case ActionTarget.Type.PlayerModifier:
                    case ActionTarget.Type.Brand:
                        int pmslotIndex = ((SPlayerModifier) isentity).SlotIndex;
                        owner = player.GetPlayerModifierSlot(pmslotIndex);
                        break;

                    case ActionTarget.Type.PlayerModifierSlot:
                        int slotIndex = ((SPlayerModifierSlot) isentity).SlotIndex;
                        owner = player.GetPlayerModifierSlot(slotIndex);
                        break;

                    case ActionTarget.Type.Library:
                        owner = player.Library;
                        break;

                    case ActionTarget.Type.Graveyard:
                        owner = player.Graveyard;
                        break;

                    default:
                        XDebug.LogError("Unhandled action target type {0}.", isentity.ActionTargetType);
                        break;
                }
            }
            // Only an owner with a valid IID is assigned.
            if (owner != null && owner.IEntity.Iid != IID.Invalid)
            {
                fxEntity.Entity = owner;
            }
        }

        /// <summary>
        /// Starts the fx only if source and target could be resolved again at start time.
        /// </summary>
        public static void ResolveAndStartFx(FxRoot fxRoot, IID sourceIid, IID targetIid, String fxResourceName)
        {
            if (ResolveSourceAndTarget(fxRoot.FxParams, sourceIid, targetIid, fxResourceName))        // enables this method to take snapshot of the Entity rather than to look it up
            {
                fxRoot.StartFx();
            }

        }

        private static Boolean ResolveSourceAndTarget(FxParams fxParams, IID sourceIid, IID targetIid, String fxResourceName)
        {
            if (!XDebug.Verify(fxParams != null))
                return false;

            // Invalid IIDs are skipped, so an untargeted fx needs only its source.
            if (sourceIid != IID.Invalid)
            {
                fxParams.Source.Entity = GameController.Instance.TryGetObject<Entity>(sourceIid);     // avoid race condition for recycled cards
                if (fxParams.Source == null)
                {
                    XDebug.LogWarning("ResloveSourceAndTarget: Can't find source {0} for vfx {1}.", sourceIid, fxResourceName);
                    return false;
                }
            }

            if (targetIid != IID.Invalid)
            {
                fxParams.Target.Entity = GameController.Instance.TryGetObject<Entity>(targetIid);   // avoid race condition for recycled cards
                if (fxParams.Target == null)
                {
                    XDebug.LogWarning("ResloveSourceAndTarget: Can't find target {0} for vfx {1}.", targetIid, fxResourceName);
                    return false;
                }
            }

            return true;
        }

        #endregion

        #region Query / Analytics

        /// <summary>
        /// Infers a single player or actor target from the data's target flags; returns true with
        /// ActionTarget.None for an ability with no target flags, false when nothing can be
        /// inferred.
        /// </summary>
        public Boolean GetInferredTarget(SGame sgame, ISEntity activator, SPlayer player, out ActionTarget target)
        {
            target = ActionTarget.None;

            if (!XDebug.Verify(sgame != null && activator != null && player != null))
                return false;

            // an empty ability is similar to TargetFlagPreset.None since it consists of TargetFlag.None
            if (Data.targetFlags == TargetFlagPreset.None)
                return true;

            // evaluate override for actor or player target types
            if (Data.targetFlags.TargetsEffectController ||
                Data.targetFlags == new TargetFlagSet(TargetFlag.Owner, TargetFlag.Player) ||
                sgame.SinglularEnemy && Data.targetFlags == (TargetFlagPreset.Friendly | TargetFlag.Player))
            {
                // Effect controller, owner player, or friendly player when the game has a single
                // enemy all mean the given player.
                target = player.BuildActionTarget();
                return true;
            }
            if (Data.targetFlags.TargetsOpposingPlayer ||
                Data.targetFlags == new TargetFlagSet(TargetFlag.Opponent, TargetFlag.Player) ||
                GameController.Instance.SGame.SinglularEnemy && Data.targetFlags == (TargetFlagPreset.Enemy | TargetFlag.Player))
            {
                // Opposing cases resolve the opposite of the given player and fail if there is
                // none.
                var oppPlayer = sgame.GetOppositePlayer(player.Index);
                if (!XDebug.Verify(oppPlayer != null))
                    return false;
                target = oppPlayer.BuildActionTarget();
                return true;
            }
            // Activator targeting returns the activator itself.
            if (Data.targetFlags.TargetsActivator)
            {
                target = activator.BuildActionTarget();
                return true;
            }

            return false;
        }

        // Deduces the index of the player that would be targeted, from the relation flags of the ability's targets
        public Int32 GetDeducedTargetPlayer(SGame sgame, ISEntity activator, SPlayer splayer)
        {
            // Returns the targeted player's index, or -1 when the relation flags do not name
            // exactly one player.
            if (!XDebug.Verify(sgame != null && activator != null && splayer != null))
                return -1;

            // Only relation bits are kept, so card and zone bits do not affect the comparison.
            var targetFlags = Data.targetFlags & TargetFlagPreset.AnyRelation;

            // evaluate override for actor or player target types
            if (targetFlags == TargetFlagPreset.Owner || (targetFlags == TargetFlagPreset.Friendly && sgame.SinglularEnemy))
            {
                // Friendly means the own player only when the game has a single enemy, which
                // leaves no ally.
                return splayer.Index;
            }
            if (targetFlags == TargetFlagPreset.Opponent || (targetFlags == TargetFlagPreset.Enemy && sgame.SinglularEnemy))
            {
                return sgame.GetOppositePlayerIndex(splayer.Index);
            }

            // Any other relation mix, such as friendly and enemy together, gives -1.
            return -1;
        }

        #endregion

        #region ShowPlayerTargetNotification

        /// <summary>
        /// Returns false when the deduced player's library, graveyard or all channel is blocked for
        /// a matching card-target type, true otherwise; abilities with no deducible player are
        /// never blocked.
        /// </summary>
        public static Boolean CheckActivateAbilityPresentationBlocked(SGame sgame, ISEntity activator, SPlayer splayer, SCardAbility ability)
        {
            if (ability.Data.targetFlags.HasAnyFlags(TargetFlagPreset.CardsInLibrary))      // We only pass cancel PresentationChannel.Library events for player Card Target types - Bug 4136
            {
                // Each block deduces the player again; the result is the same in all three.
                Int32 targetPlayerIndex = ability.GetDeducedTargetPlayer(sgame, activator, splayer);
                if (targetPlayerIndex != -1)
                { 
                    if (PresentationQueue.Instance.IsBlocked(sgame.GetPlayer(targetPlayerIndex).Iid, PresentationChannel.Library))
                    {
                        return false;
                    }
                }
            }

            if (ability.Data.targetFlags.HasAnyFlags(TargetFlagPreset.CardsInGraveyard))     // We only pass cancel PresentationChannel.Graveyard events for player Card Target types - Bug 4136
            {
                Int32 targetPlayerIndex = ability.GetDeducedTargetPlayer(sgame, activator, splayer);
                if (targetPlayerIndex != -1)
                {
                    if (PresentationQueue.Instance.IsBlocked(sgame.GetPlayer(targetPlayerIndex).Iid, PresentationChannel.Graveyard))
                    {
                        return false;
                    }
                }
            }

            if (ability.Data.targetFlags.HasAnyFlags(TargetFlagPreset.CardsInHand))     // We only pass cancel PresentationChannel.All events for player Card Target types - Bug 4136
            {
                Int32 targetPlayerIndex = ability.GetDeducedTargetPlayer(sgame, activator, splayer);
                if (targetPlayerIndex != -1)
                {
                    if (PresentationQueue.Instance.IsBlocked(sgame.GetPlayer(targetPlayerIndex).Iid, PresentationChannel.All))
                    {
                        return false;
                    }
                }
            }

            return true;
        }

        #endregion

        #region GameSession Analytics

        /// <summary>
        /// Conditional attributes remove calls to these empty methods outside the editor and
        /// development builds, so arguments are not evaluated there.
        /// </summary>
        [Conditional("UNITY_EDITOR"), Conditional("DEVELOPMENT_BUILD")]
        public static void DebugAbility(params System.Object[] unused)
        {
        }

        [Conditional("UNITY_EDITOR"), Conditional("DEVELOPMENT_BUILD")]
        public static void DebugAbilitySkip(params System.Object[] unused)
        {
        }
        #endregion
    }
    #endregion
}
