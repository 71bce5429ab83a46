/*
 * Provides an abstract base that exposes a server entity through ISEntity, and a shared null
 * object that answers every ISEntity query with an invalid, empty or unchanged value. It also
 * holds extension methods that read tags, effect flags and action targets from any ISEntity. The
 * tag helpers branch on ActionTargetType, reading player tags, a library card's tag cache or the
 * entity's SCard in turn.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BrisaTec.Ccg {
    public abstract class SEntity {
        protected SEntity() {}

        //
        // ISEntity
        //
        public abstract ISEntity ISEntity { get; }
    }

    public class NullSEntity : ISEntity {
        /// <summary>
        /// The one shared instance; the private constructor prevents callers from making others.
        /// </summary>
        public static ISEntity Instance = new NullSEntity();
        NullSEntity() {}

        //
        // ISEntity
        //
        public IID Iid => IID.Invalid;
        public string Desc => "SNullEntity";
        public int GetPlayerIdx(SGame sgame) => -1;
        public int GetTeamIndex(SGame sgame) => -1;
        public bool HasCard => false;
        public SCard SCard => null;
        public GUID CardGuid => GUID.Invalid;
        public CardData CardData => null;
        public TargetZone Zone => TargetZone.InPlay;
        /// <summary>
        /// Returns a reference into a new SAbilitiesDummy on each access, so writes through it are
        /// not kept.
        /// </summary>
        public ref SAbilities Abilities => ref new SAbilitiesDummy().Abilities;
        public int Lane => -1;
        public ActionTarget.Type ActionTargetType => ActionTarget.Type.None;
        public ActionTarget BuildActionTarget() => ActionTarget.None;
        public bool AddAbility(ref SActivationContext context, SCardAbility ability) => false;
        public void OnAddOrRemoveAbilities(ref AddOrRemoveAbilityContext context) { }
        public bool HasEffectFlag(CardEffectFlagSet flags) => false;
        /// <summary>
        /// Returns cur unchanged, so a null entity adds nothing to a running checksum or printout.
        /// </summary>
        public uint Checksum(uint cur, ChecksumFlags checksumFlags) => cur;
        public uint Print(System.Text.StringBuilder strb, uint cur, ChecksumFlags checksumFlags) => cur;
        bool ISEntity.ImplementsValuesStore => false;
        /// <summary>
        /// A new SValueStore is built on every access, so nothing stored through one access is
        /// visible on the next.
        /// </summary>
        SValueStore ISEntity.ValueStoreImmutable => new SValueStore();
        SValueStore ISEntity.ValueStoreMutable => new SValueStore();
        
        //
        // Object
        //
        public override string ToString() => "NullSEntity";
    }
    public static class ISEntityExtensions {
        /// <summary>
        /// Entities with no target type, or with no SCard, match only a null or empty tag set:
        /// asking for ["a"] gives false and asking for [] gives true. Player entities need every
        /// requested tag in their Tags set, and a null tags argument matches any player.
        /// </summary>
        public static bool HasTags(this ISEntity entity, IEnumerable<string> tags) {
            if (entity.ActionTargetType == ActionTarget.Type.None)
                return tags == null || tags.Count() == 0;
            else if (entity.ActionTargetType == ActionTarget.Type.Player) {
                var player = entity as SPlayer;
                return tags == null || player.Tags.IsSupersetOf(tags);
            } else if (entity.ActionTargetType == ActionTarget.Type.LibraryCard) {
                return TagCollection.HasTags(entity.CardData.TagCache, tags);
            }

            var card = entity.SCard;
            if (card != null)
                return card.HasTags(tags);
            return tags == null || !tags.Any();
        }

        /// <summary>
        /// A null entity never has a tag. A missing player or card tag set yields false rather than
        /// throwing.
        /// </summary>
        public static bool HasTag(this ISEntity entity, string tag) {
            if (entity.ActionTargetType == ActionTarget.Type.None)
                return false;
            else if (entity.ActionTargetType == ActionTarget.Type.Player) {
                var player = entity as SPlayer;
                return player?.Tags != null && player.Tags.Contains(tag);
            }

            var card = entity.SCard;
            return card?.Tags != null && card.Tags.Contains(tag);
        }

        /// <summary>
        /// A null sequence yields null, and an empty one yields a one-element array holding
        /// ActionTarget.None rather than an empty array. The sequence is enumerated twice, once to
        /// count and once to fill.
        /// </summary>
        public static ActionTarget[] ToActionTargetArray(this IEnumerable<ISEntity> entities) {
            if (entities == null)
                return null;
            int count = entities.Count();
            if (count == 0)
                return new ActionTarget[] { ActionTarget.None };

            ActionTarget[] targets = new ActionTarget[count];
            int idx = 0;
            foreach (ISEntity entity in entities)
                targets[idx++] = entity.BuildActionTarget();
            return targets;
        }

        public static bool HasEffectFlag(this ISEntity sentity, CardEffectFlagSet flags) {
            var cardData = sentity.CardData;
            // Requires every bit in flags, so asking for {X, Y} when only X is set gives false.
            // Entities without CardData never match.
            return cardData != null ? (sentity.Abilities.GetEffectFlags(cardData) & flags) == flags : false;
        }
        public static bool HasEffectFlag(this ISEntity sentity, CardEffectFlag flag) => HasEffectFlag(sentity, new CardEffectFlagSet(flag));
    }
}
