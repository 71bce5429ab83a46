/*
 * Tracks an optional per-card override of its ability list, together with data derived from that
 * list: aggregated flags and triggers, tags, the effect cache, tag unions and a checksum. When
 * there is no override, every getter falls back to the CardData defaults. Mutators share one
 * pattern: read the current list, call modify() to reset or reallocate the internal object, and
 * fill a new array through the copy helpers, which OR each ability into the aggregates via
 * applyAbility. They then call rebuild(), which recomputes tags, the effect cache and tag unions,
 * may drop the override, and refreshes the checksum. The static TriggerAbilities path fires the
 * actor's own abilities, then lane-occupation triggers, then global abilities across players and
 * lanes, queuing expiry, range and condition work on the game's trigger queue.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using BrisaTec.Util;
using System.Threading;

namespace BrisaTec.Ccg
{
	/// <summary>
	/// Value type whose only state is a reference to the internal object. A plain struct copy
	/// shares that object without raising its refcount. CoW() does raise it, so the next modify()
	/// on either copy allocates a fresh object instead of resetting the shared one in place.
	/// </summary>
	[Serializable]
	public struct SAbilities
	{
		/// <summary>
		/// This reference is shared between SAbilities copies made through CoW(), and shared
		/// instances are never reset in place. Setting it to null, as ResetDefaultAbilities and
		/// rebuild do, returns the card to its CardData defaults.
		/// </summary>
		[SerializeToJson]
		private SAbilitiesInternal abilities; // The array of abilities. If null, just use the defaults in CardData.

		/// <summary>
		/// Returned by GetAbilities when an override exists but its array is null, so callers can
		/// always iterate without a null check.
		/// </summary>
		private static readonly SCardAbility[] EmptyAbilities = new SCardAbility[0];

		/// <summary>
		/// Holds the replacement ability list plus aggregates that applyAbility ORs together and
		/// rebuild derives from it. The Cached* trigger and target-flag unions let the query
		/// methods reject an event for this card without walking every ability.
		/// </summary>
		[Serializable]
		private class SAbilitiesInternal
		{
			/// <summary>
			/// Replaces CardData.Abilities entirely while the override exists. Mutators assign a
			/// new array rather than editing entries, and unchanged entries may be the same
			/// SCardAbility objects held by the previous array or by CardData.
			/// </summary>
			public SCardAbility[] abilitiesOverride;
			public CardEffectFlagSet effectFlags;
			public CardEffectFlagSet suppressedEffectFlags;
			public TriggerSet abilityTriggers;
			public TriggerSet globalAbilityTriggers;
			public SCardAbility.Flags abilityFlags;
			/// <summary>
			/// Null means the CardData tag cache applies. RebuildTags sets it back to null whenever
			/// the rebuilt set equals CardData.TagCache.
			/// </summary>
			public HashSet<string> TagsOverride;
			/// <summary>
			/// Indexed by CardEffect.EffectCache. The shown code reads 12 slots from it, and
			/// rebuild sums into it from the alive abilities.
			/// </summary>
			public ECache effectCache;

			// these a re evaluation optimizations.  not preserving them is fine
			public TriggerSet CachedTriggers;
			public TargetFlagSet CachedValueTargetFlags;
			public TriggerSet CachedPersistWhileTriggers;
			public TargetFlagSet CachedPersistWhileTargetFlags;
			public TriggerSet CachedConditionEvalTriggers;
			public TargetFlagSet CachedConditionEvalTargetFlags;
			public bool IsConditionEvalAffectedByChangeController;

			// Union of immunity tags
			public HashSet<string> DamageImmunityFromTags;

			/// <summary>
			/// Unions of the matching sets of all alive abilities, filled in rebuild. A null value
			/// makes the public getters fall back to the CardData set.
			/// </summary>
			public HashSet<string> AllowClobberTags;
			public HashSet<string> AllowClobberByTags;

			/// <summary>
			/// Cached CRC over the ability list and effect cache, written only by ComputeChecksum.
			/// Modify zeroes it, so it stays 0 until rebuild or a deserialize step recomputes it.
			/// </summary>
			public uint Checksum;

			/// <summary>
			/// Starts at 1 for the sole owner and is raised by CoW. Any value above 1 means another
			/// SAbilities shares this object, so Modify refuses to reset it and hands back a fresh
			/// instance instead.
			/// </summary>
			private int refcount = 1;

			/// <summary>
			/// Private, so instances only come from Modify, Clone and CloneVisible.
			/// abilitiesOverride is left null here, and every caller assigns an array before
			/// rebuild reads it.
			/// </summary>
			private SAbilitiesInternal()
			{
				this.effectCache = CardEffect.EffectCacheDefaults;
			}

			/// <summary>
			/// True only while no other SAbilities has taken a CoW reference to this object.
			/// </summary>
			public bool IsMutable { get { return this.refcount == 1; } }

			/// <summary>
			/// Shares the object by bumping its count instead of copying it. A later Modify on any
			/// holder sees a count above 1 and allocates a new instance, so the other holders keep
			/// their data.
			/// </summary>
			public static SAbilitiesInternal CoW(SAbilitiesInternal src)
			{
				if (src == null) return null;
				src.refcount++;
				return src;
			}

			/// <summary>
			/// Deep copy with a refcount of 1. Each ability is cloned with Clone(false), and each
			/// tag set gets a new HashSet, so editing the copy's sets never shows through in the
			/// source. Scalar, flag and trigger aggregates are assigned as they stand.
			/// </summary>
			public SAbilitiesInternal Clone()
			{
				var clone = new SAbilitiesInternal();
				if (XDebug.Verify(this.abilitiesOverride != null, XDebug.Param))
				{
					clone.abilitiesOverride = new SCardAbility[this.abilitiesOverride.Length];
					for (int i=0; i<this.abilitiesOverride.Length; i++)
						clone.abilitiesOverride[i] = this.abilitiesOverride[i].Clone(false);
				}
				clone.effectFlags = this.effectFlags;
				clone.suppressedEffectFlags = this.suppressedEffectFlags;
				clone.abilityTriggers = this.abilityTriggers;
				clone.globalAbilityTriggers = this.globalAbilityTriggers;
				clone.abilityFlags = this.abilityFlags;
				clone.TagsOverride = this.TagsOverride != null ? new HashSet<string>(this.TagsOverride) : null;
				clone.effectCache = this.effectCache;
				clone.CachedTriggers = this.CachedTriggers;
				clone.CachedValueTargetFlags = this.CachedValueTargetFlags;
				clone.CachedPersistWhileTriggers = this.CachedPersistWhileTriggers;
				clone.CachedPersistWhileTargetFlags = this.CachedPersistWhileTargetFlags;
				clone.CachedConditionEvalTriggers = this.CachedConditionEvalTriggers;
				clone.CachedConditionEvalTargetFlags = this.CachedConditionEvalTargetFlags;
				clone.IsConditionEvalAffectedByChangeController = this.IsConditionEvalAffectedByChangeController;
				clone.DamageImmunityFromTags = this.DamageImmunityFromTags != null ? new HashSet<string>(this.DamageImmunityFromTags) : null;
				clone.AllowClobberTags = this.AllowClobberTags != null ? new HashSet<string>(this.AllowClobberTags) : null;
				clone.AllowClobberByTags = this.AllowClobberByTags != null ? new HashSet<string>(this.AllowClobberByTags) : null;
				clone.Checksum = this.Checksum;
				return clone;
			}

			/// <summary>
			/// Builds a fresh object holding only the abilities the local player can see, reusing
			/// the same SCardAbility references. Every aggregate is left at its defaults, so the
			/// caller must reapply abilities and rebuild.
			/// </summary>
			public SAbilitiesInternal CloneVisible()
			{
				var clone = new SAbilitiesInternal();
				if (XDebug.Verify(this.abilitiesOverride != null, XDebug.Param))
				{
					// Don't clone
					var revealedList = new List<SCardAbility>();
					foreach (var a in this.abilitiesOverride)
						if (Player.IsAbilityRevealedToLocalPlayer(a)) revealedList.Add(a);
					clone.abilitiesOverride = revealedList.ToArray();
				}
				return clone;
			}

			/// <summary>
			/// Gives the caller an object it may overwrite. A null or shared input yields a
			/// brand-new empty instance. An unshared one is cleared in place so abilities can be
			/// reapplied from scratch. abilitiesOverride is not cleared, so callers must read the
			/// old list before calling this and assign a new array afterwards.
			/// </summary>
			public static SAbilitiesInternal Modify(SAbilitiesInternal abilities)
			{
				if (abilities == null || abilities.refcount > 1) return new SAbilitiesInternal();
				// for reset/re-application
				abilities.effectFlags = CardEffectFlagSet.None;
				abilities.suppressedEffectFlags = CardEffectFlagSet.None;
				abilities.abilityTriggers.Clear();
				abilities.globalAbilityTriggers.Clear();
				abilities.abilityFlags = SCardAbility.Flags.None;
				abilities.TagsOverride = null;
				abilities.effectCache = CardEffect.EffectCacheDefaults;
				abilities.CachedTriggers.Clear();
				abilities.CachedValueTargetFlags = TargetFlagPreset.None;
				abilities.CachedPersistWhileTriggers.Clear();
				abilities.CachedPersistWhileTargetFlags = TargetFlagPreset.None;
				abilities.CachedConditionEvalTriggers.Clear();
				abilities.CachedConditionEvalTargetFlags = TargetFlagPreset.None;
				abilities.IsConditionEvalAffectedByChangeController = false;
				abilities.DamageImmunityFromTags = null;
				abilities.AllowClobberTags = null;
				abilities.AllowClobberByTags = null;
				abilities.Checksum = 0;
				return abilities;
			}

			/// <summary>
			/// First deserialize pass. It stops at the first ability that reports failure and
			/// returns false, leaving any later abilities unprocessed.
			/// </summary>
			public bool OnAfterJsonDeserialize1Self(SGame sgame, ISEntity containingEntity)
			{
				if (XDebug.Verify(this.abilitiesOverride != null, XDebug.Param))
				{
					for (int i = 0; i < this.abilitiesOverride.Length; i++)
						if (!this.abilitiesOverride[i].OnAfterJsonDeserialize1Self())
							return false;
				}
				return true;
			}

			/// <summary>
			/// Second deserialize pass. Abilities that fail are dropped instead of failing the
			/// whole object. errorList collects failing indices in ascending order, which the
			/// compaction loop below relies on.
			/// </summary>
			public bool OnAfterJsonDeserialize2Post(SGame sgame, ISEntity sentity)
			{
				if (XDebug.Verify(this.abilitiesOverride != null, XDebug.Param))
				{
					List<int> errorList = null;
					for (int i = 0; i < this.abilitiesOverride.Length; i++)
						if (!this.abilitiesOverride[i].OnAfterJsonDeserialize2Post())
							XList.GetAndCreateIfNull(ref errorList).Add(i);
					// If every ability failed, an empty array is used. Otherwise the survivors are
					// copied in their original order.
					if (errorList != null)
					{
						if (errorList.Count == this.abilitiesOverride.Length)
						{
							this.abilitiesOverride = new SCardAbility[0];
						}
						else
						{
							SCardAbility[] oldOverrides = this.abilitiesOverride;
							this.abilitiesOverride = new SCardAbility[oldOverrides.Length - errorList.Count];
							// j walks the old array and k the new one, and errorList[0] is always
							// the next index to skip. For example, with 4 abilities and failures
							// at 1 and 2: j=0 is kept as k=0, j=1 and j=2 are skipped and popped,
							// and j=3 is kept as k=1.
							for (int j = 0, k = 0; j < oldOverrides.Length; j++)
							{
								if (errorList.Count > 0 && j == errorList[0])
								{
									if (j == errorList[0])
										errorList.RemoveAt(0);
								}
								else
								{
									this.abilitiesOverride[k] = oldOverrides[j];
									k++;
								}
							}
						}
					}
				}
				// The checksum is recomputed after pruning, so the cached value covers exactly the
				// abilities that survived.
				this.ComputeChecksum();
				return true;
			}

			/// <summary>
			/// Chains each ability's checksum in list order and then the effect cache, so
			/// reordering the same abilities gives a different value.
			/// </summary>
			public void ComputeChecksum()
			{
				uint cur = 0;
				if (XDebug.Verify(this.abilitiesOverride != null, XDebug.Param))
					foreach (var a in this.abilitiesOverride)
						cur = a.Checksum(cur);
				cur = effectCache.Checksum(cur);
				this.Checksum = cur;
			}
		}

		/// <summary>
		/// A card with no override adds nothing and returns cur unchanged. Otherwise the cached
		/// checksum is folded in, after an optional full recomputation when ForceRecalculate is
		/// set.
		/// </summary>
		public uint Checksum(uint cur, ChecksumFlags checksumFlags)
		{
			if (this.abilities != null)
			{
				if ((checksumFlags & ChecksumFlags.ForceRecalculate) != 0)
					this.abilities.ComputeChecksum();

				cur = CRC32.Add(this.abilities.Checksum, cur);
			}
			return cur;
		}

		/// <summary>
		/// Dumps the override for diagnostics while recomputing its checksum independently of the
		/// cached one. The effect cache is chained last, in the same order as ComputeChecksum, so
		/// the two values can be compared.
		/// </summary>
		public uint Print(StringBuilder strb, uint cur, ChecksumFlags checksumFlags)
		{
			if (this.abilities != null)
			{
				var newSum = new uint();
				if (XDebug.Verify(this.abilities.abilitiesOverride != null, XDebug.Param))
					foreach (var ability in this.abilities.abilitiesOverride)
						newSum = ability.Print(strb, newSum, 0);
				strb.AppendFormat("effectFlags: {0:x}\n", this.abilities.effectFlags);
				strb.AppendFormat("suppressedEffectFlags: {0:x}\n", this.abilities.suppressedEffectFlags);
				strb.AppendFormat("abilityTriggers: {0:x}\n", this.abilities.abilityTriggers.ToString());
				newSum = this.abilities.effectCache.Print(strb, newSum, checksumFlags);
				// A mismatch here means an earlier change to the object never reached
				// ComputeChecksum.
				XDebug.Verify(newSum == this.abilities.Checksum, "Abilities checksum mismatch - calculated:{0}  cached:{1}", newSum, this.abilities.Checksum);
				cur = CRC32.Add(newSum, cur);
			}
			return cur;
		}

		/// <summary>
		/// True whenever the internal object exists, even if its array is empty. An empty override
		/// therefore hides all CardData abilities.
		/// </summary>
		public bool HasOverride { get { return abilities != null; } }

		/// <summary>
		/// Callers receive the live override array, not a copy, and must not write into it.
		/// Mutators replace it instead.
		/// </summary>
		public SCardAbility[] GetAbilities(CardData data)
		{
			if (this.HasOverride) return XDebug.Verify(this.abilities.abilitiesOverride != null, XDebug.Param) ? this.abilities.abilitiesOverride : EmptyAbilities;
			return data.Abilities;
		}

		/// <summary>
		/// Gives an independent deep copy. Unlike CoW, later edits to either copy do not need the
		/// reference count.
		/// </summary>
		public SAbilities Clone()
		{
			var abilities = new SAbilities();
			if (this.abilities != null) abilities.abilities = this.abilities.Clone();
			return abilities;
		}

		/// <summary>
		/// Makes a copy that shows only locally revealed abilities. The flag aggregates come from
		/// replaying applyAbility on each kept ability, and rebuild then derives tags and the
		/// effect cache. match is passed as false, so the override is kept even if it now looks
		/// like the defaults.
		/// </summary>
		public SAbilities CloneVisible(ref SActivationContext context, CardData carddata)
		{
			var clone = new SAbilities();
			if (this.abilities != null)
			{
				clone.abilities = this.abilities.CloneVisible();
				if (XDebug.Verify(clone.abilities.abilitiesOverride != null, XDebug.Param))
					foreach (var ability in clone.abilities.abilitiesOverride)
						clone.applyAbility(ability, ability.AbilityFlags);
				clone.rebuild(ref context, carddata, false);
			}
			return clone;
		}

		/// <summary>
		/// Takes the source's internal object by reference without raising its refcount, so both
		/// structs then share it.
		/// </summary>
		public void Overwrite(SAbilities source)
		{
			this.abilities = source.abilities;
		}

		/// <summary>
		/// A card without an override has nothing to fix up and succeeds.
		/// </summary>
		public bool OnAfterJsonDeserialize1Self(SGame sgame, ISEntity containingEntity)
		{
			if (this.abilities != null && !this.abilities.OnAfterJsonDeserialize1Self(sgame, containingEntity))
				return false;
			return true;
		}

		/// <summary>
		/// Fixes up deserialized abilities, then recomputes every aggregate from the loaded list,
		/// because the flags and caches stored with older data cannot be trusted.
		/// </summary>
		public bool OnAfterJsonDeserialize2Post(SGame sgame, ISEntity sentity)
		{
			if (this.abilities != null)
			{
				if (!this.abilities.OnAfterJsonDeserialize2Post(sgame, sentity))
					return false;

				// Need to re-compute because legacy abilities still exist
				var oldOverride = this.abilities.abilitiesOverride;
				var carddata = sentity.CardData;
				this.modify(carddata);
				this.abilities.abilitiesOverride = oldOverride;
				if (XDebug.Verify(this.abilities.abilitiesOverride != null, XDebug.Param))
					foreach (var ability in this.abilities.abilitiesOverride)
						applyAbility(ability, ability.AbilityFlags);
				// A context with the entity as both actor and target is built because rebuild does
				// nothing without a game reference.
				var newContext = new SActivationContext(sgame, sentity, TriggerSet.None, sentity);
				this.rebuild(ref newContext, carddata, false);
			}
			return true;
		}

		/// <summary>
		/// Returns the OR of the override's ability flags, which lets callers test for a kind of
		/// ability (for example an expiry kind) without scanning the list.
		/// </summary>
		public SCardAbility.Flags GetAbilityFlags(CardData data)
		{
			return HasOverride ? this.abilities.abilityFlags : data.AbilityFlags;
		}

		/// <summary>
		/// Suppressed effects are subtracted only for overrides. For example, effect flags {Taunt,
		/// Silenced} with suppressed {Taunt} yield {Silenced}. The CardData branch applies no
		/// suppression.
		/// </summary>
		public CardEffectFlagSet GetEffectFlags(CardData data)
		{
			return this.HasOverride ? this.abilities.effectFlags & ~this.abilities.suppressedEffectFlags : data.EffectFlags;
		}

		/// <summary>
		/// This forces pre-suppressed effect flags for things like cardability triggers that need to
		/// see all the abilities that are either there or would be if this wasn't suppressed.  Probably
		/// not otherwise useful.
		/// </summary>
		public CardEffectFlagSet GetPreSuppressionEffectFlags(CardData data)
		{
			return this.HasOverride ? this.abilities.effectFlags : data.EffectFlags;
		}

		/// <summary>
		/// Only an override can suppress, so a default card reports no suppressed flags.
		/// </summary>
		public CardEffectFlagSet GetSuppressedFlags()
		{
			return this.HasOverride ? this.abilities.suppressedEffectFlags : CardEffectFlagSet.None;
		}

		public TriggerSet GetAbilityTriggers(CardData data)
		{
			return HasOverride ? this.abilities.abilityTriggers : data.AbilityTriggers;
		}

		public TriggerSet GetGlobalAbilityTriggers(CardData data)
		{
			return HasOverride ? abilities.globalAbilityTriggers : data.GlobalAbilityTriggers;
		}

		/// <summary>
		/// Indices outside 0..11 fail the verify and read as 0. Valid indices come from the
		/// override's effect cache or CardData's defaults.
		/// </summary>
		public int GetCachedValue(CardData carddata, CardEffect.EffectCache cacheIndex)
		{
			if (!XDebug.Verify((int)cacheIndex >= 0 && (int)cacheIndex < 12, XDebug.Param))
				return 0;
			return HasOverride ? this.abilities.effectCache[(int)cacheIndex] : carddata.GetEffectCacheValue(cacheIndex);
		}

		/// <summary>
		/// An override without its own tag set still uses CardData's tags, since RebuildTags nulls
		/// the set when it matches them.
		/// </summary>
		public HashSet<string> GetTags(CardData data)
		{
			return HasOverride && abilities.TagsOverride != null ? abilities.TagsOverride : data.TagCache;
		}

		public bool HasTag(CardData data, string tag)
		{
			var tags = GetTags(data);
			return tags != null && tags.Contains(tag);
		}

		public HashSet<string> GetDamageImmunityFromTags(CardData data)
		{
			return HasOverride && abilities.DamageImmunityFromTags != null ? abilities.DamageImmunityFromTags : data.DamageImmunityFromTags;
		}

		public HashSet<string> GetAllowClobberTags(CardData data)
		{
			return HasOverride && abilities.AllowClobberTags != null ? abilities.AllowClobberTags : data.AllowClobberTags;
		}

		public HashSet<string> GetAllowClobberByTags(CardData data)
		{
			return HasOverride && abilities.AllowClobberByTags != null ? abilities.AllowClobberByTags : data.AllowClobberByTags;
		}

		/// <summary>
		/// Lazy iterator over a snapshot of the current array. It skips dead abilities and those
		/// whose data does not react to any of the given triggers.
		/// </summary>
		public IEnumerable<SCardAbility> GetAbilitiesForTrigger(CardData data, TriggerSet triggers)
		{
			var abilities = GetAbilities(data);
			for (int i = 0; i < abilities.Length; i++)
			{
				if (!abilities[i].IsAlive || !abilities[i].Data.IsTriggered(triggers)) continue;
				yield return abilities[i];
			}
			yield break;
		}

		/// <summary>
		/// Returns the union of target flags of every alive ability reacting to the trigger, so one
		/// matching ability is enough to allow a target type.
		/// </summary>
		public TargetFlagSet GetTargetFlagsForTrigger(CardData data, Trigger trigger)
		{
			var targetFlags = TargetFlagPreset.None;
			// If at least one ability with the target type is active, it's triggerable
			foreach (var sa in GetAbilitiesForTrigger(data, trigger))
				targetFlags |= sa.Data.targetFlags;
			return targetFlags;
		}

		/// <summary>
		/// Active means alive, with every effect flag of the ability still present after
		/// suppression. For example, an ability with {A, B} on a card whose effect flags are {A} is
		/// inactive.
		/// </summary>
		public bool IsActiveAbility(CardData data, SCardAbility ability)
		{
			return ability.IsAlive && (ability.Data.effectFlags & this.GetEffectFlags(data)) == ability.Data.effectFlags;
		}

		/// <summary>
		/// All three checks must pass: a trigger overlap, a target type the flags allow, and an
		/// actor-to-target relation the flags allow.
		/// </summary>
		private static bool MatchesTriggersAndTargetFlags(TriggerSet triggers, TargetFlagSet targetFlags,
			ref SActivationContext context)
		{
			return context.triggers.HasAny(triggers) &&
				targetFlags.CanTargetType(context.STarget) &&
				targetFlags.CanTargetRelation(context.sgame.GetRelation(context.sactor, context.STarget));
		}

		/// <summary>
		/// Same test, except the relation check is skipped when the event includes
		/// ChangeController. The relation at that moment is in flux, and skipping it lets a
		/// controller change always refresh cached values of a matching type.
		/// </summary>
		private static bool MatchesTriggersAndTargetFlagsForCachedValueEffected(TriggerSet triggers, TargetFlagSet targetFlags,
			ref SActivationContext context)
		{
			if (!context.triggers.HasAny(triggers))
				return false;

			if (!targetFlags.CanTargetType(context.STarget))
				return false;

			if (!context.triggers.HasAny(Trigger.ChangeController))
			{
				if (!targetFlags.CanTargetRelation(context.sgame.GetRelation(context.sactor, context.STarget)))
					return false;
			}

			return true;
		}

		/// <summary>
		/// Decides from aggregated caches alone whether the event can change this card's cached
		/// values. The caches come from the override or from CardData.
		/// </summary>
		public bool IsCachedValueAffected(CardData data, ref SActivationContext context)
		{
			TriggerSet triggers;
			TargetFlagSet targetFlags;
			if (HasOverride)
			{
				triggers = abilities.CachedTriggers;
				targetFlags = abilities.CachedValueTargetFlags;
			}
			else
			{
				triggers = data.CachedTriggers;
				targetFlags = data.CachedValueTargetFlags;
			}
			return MatchesTriggersAndTargetFlagsForCachedValueEffected(triggers, targetFlags, ref context);
		}

		public bool IsPersistWhileAffected(CardData data, ref SActivationContext context)
		{
			TriggerSet triggers;
			TargetFlagSet targetFlags;
			if (HasOverride)
			{
				triggers = abilities.CachedPersistWhileTriggers;
				targetFlags = abilities.CachedPersistWhileTargetFlags;
			}
			else
			{
				triggers = data.CachedPersistWhileTriggers;
				targetFlags = data.CachedPersistWhileTargetFlags;
			}
			return MatchesTriggersAndTargetFlags(triggers, targetFlags, ref context);
		}

		/// <summary>
		/// A controller change counts as affecting the card whenever any of its conditions depends
		/// on the controller, even if the trigger and target-flag test fails.
		/// </summary>
		public bool IsConditionalAbilityAffected(CardData data, ref SActivationContext context)
		{
			TriggerSet triggers;
			TargetFlagSet targetFlags;
			bool changeControllerAffected;
			if (HasOverride)
			{
				triggers = abilities.CachedConditionEvalTriggers;
				targetFlags = abilities.CachedConditionEvalTargetFlags;
				changeControllerAffected = abilities.IsConditionEvalAffectedByChangeController;
			}
			else
			{
				triggers = data.CachedConditionEvalTriggers;
				targetFlags = data.CachedConditionEvalTargetFlags;
				changeControllerAffected = data.IsConditionEvalAffectedByChangeController;
			}
			// Non-short-circuit &, so both operands are always evaluated. The result matches &&
			// because both are plain bools.
			var isChangeControllerTrigger = context.triggers.HasTrigger(Trigger.ChangeController);
			return MatchesTriggersAndTargetFlags(triggers, targetFlags, ref context) ||
					(isChangeControllerTrigger & changeControllerAffected);
		}

		/// <summary>
		/// Rebuilds the override from the current list so cached values are re-evaluated with the
		/// given context. Returns true when the override appeared or disappeared, or its checksum
		/// changed. For example, a card with no override that ends up keeping one returns true.
		/// </summary>
		public bool UpdateCachedEvalValues(CardData data, ref AddOrRemoveAbilityContext context)
		{
			var orig = HasOverride;
			var origChecksum = orig ? abilities.Checksum : 0;
			var src = GetAbilities(data);
			modify(data);
			var dst = this.abilities.abilitiesOverride = new SCardAbility[src.Length];
			for (var i = 0; i < src.Length; i++)
				copyAbility(dst, i, src[i]);
			rebuild(ref context.ActivationContext, data, false);
			var curr = HasOverride;
			return orig != curr || (curr && origChecksum != this.abilities.Checksum);
		}

		/// <summary>
		/// Brings every ability's revealed-stealth bits in line with the given bits, limited to the
		/// game's reveal mask. For example, with mask 0011 and revealed 0101 the target is 0001. An
		/// ability at 1001 already matches and is shared; one at 0010 is cloned and set to 0001.
		/// </summary>
		public void SetRevealedStealth(CardData carddata, ref AddOrRemoveAbilityContext context, uint revealed)
		{
			var mask = context.ActivationContext.sgame.RevealedMask;
			var driftFromMask = revealed & mask;
			var src = GetAbilities(carddata);
			// Starts true only when the card had no override. The override can then be dropped in
			// rebuild when no ability needed a change and the caches still equal the defaults.
			var match = !this.HasOverride;
			this.modify(carddata);
			var dst = this.abilities.abilitiesOverride = new SCardAbility[src.Length];
			for (var i = 0; i < src.Length; i++)
			{
				// Note: this gets a little tortured in terms of conditions since we cache whether or not a match causes
				// a simple clone operation vs requiring us to clone as we modify
				// currently matches/doesn't match is only used to determine whether the checksum is recalculated or not
				if ((src[i].revealedStealth & mask) == driftFromMask)
					copyAbility(dst, i, src[i]);
				else
				{
					cloneAbility(dst, i, src[i], false);
					dst[i].revealedStealth = driftFromMask;
					match = false; // at least one needs an update on the clone
				}
			}
			this.rebuild(ref context.ActivationContext, carddata, match);
		}

		/// <summary>
		/// Works like SetRevealedStealth, but each ability's target bits come from toggling one
		/// player's reveal bit on its own current bits via SPlayer.Reveal, still limited to the
		/// reveal mask.
		/// </summary>
		public void RevealStealthToPlayer(CardData carddata, ref AddOrRemoveAbilityContext context, int playerIndex, bool reveal)
		{
			var mask = context.ActivationContext.sgame.RevealedMask;
			var src = GetAbilities(carddata);
			var match = !this.HasOverride;
			this.modify(carddata);
			var dst = this.abilities.abilitiesOverride = new SCardAbility[src.Length];
			for (var i = 0; i < src.Length; i++)
			{
				// Note: this gets a little tortured in terms of conditions since we cache whether or not a match causes
				// a simple clone operation vs requiring us to clone as we modify
				// currently matches/doesn't match is only used to determine whether the checksum is recalculated or not
				var driftFromMask = SPlayer.Reveal(src[i].revealedStealth, playerIndex, reveal) & mask;
				if ((src[i].revealedStealth & mask) == driftFromMask)
					copyAbility(dst, i, src[i]);
				else
				{
					cloneAbility(dst, i, src[i], false);
					dst[i].revealedStealth = driftFromMask;
					match = false; // at least one needs an update on the clone
				}
			}
			this.rebuild(ref context.ActivationContext, carddata, match);
		}

		/// <summary>
		/// Same as RevealStealthToPlayer, but the game's reveal mask for the whole team of
		/// playerIndex is applied or cleared in one step.
		/// </summary>
		public void RevealStealthToTeam(CardData carddata, ref AddOrRemoveAbilityContext context, int playerIndex, bool reveal)
		{
			var mask = context.ActivationContext.sgame.RevealedMask;
			var src = GetAbilities(carddata);
			var match = !this.HasOverride;
			this.modify(carddata);
			var dst = this.abilities.abilitiesOverride = new SCardAbility[src.Length];
			for (var i = 0; i < src.Length; i++)
			{
				// Note: this gets a little tortured in terms of conditions since we cache whether or not a match causes
				// a simple clone operation vs requiring us to clone as we modify
				// currently matches/doesn't match is only used to determine whether the checksum is recalculated or not
				var driftFromMask =
					SPlayer.RevealMask(src[i].revealedStealth, context.ActivationContext.sgame.TeamRevealMask(playerIndex), reveal) & mask;
				if ((src[i].revealedStealth & mask) == driftFromMask)
					copyAbility(dst, i, src[i]);
				else
				{
					cloneAbility(dst, i, src[i], false);
					dst[i].revealedStealth = driftFromMask;
					match = false; // at least one needs an update on the clone
				}
			}
			this.rebuild(ref context.ActivationContext, carddata, match);
		}

		/// <summary>
		/// Sets every ability's bits to the reveal bits shared by all players, within the reveal
		/// mask.
		/// </summary>
		public void RevealStealthAll(CardData carddata, ref AddOrRemoveAbilityContext context)
		{
			var mask = context.ActivationContext.sgame.RevealedMask;
			var allRevealedIntersect = context.ActivationContext.sgame.AllPlayersRevealedFlags & mask;
			var src = GetAbilities(carddata);
			var match = !this.HasOverride;
			this.modify(carddata);
			var dst = this.abilities.abilitiesOverride = new SCardAbility[src.Length];
			for (var i = 0; i < src.Length; i++)
			{
				// Note: this gets a little tortured in terms of conditions since we cache whether or not a match causes
				// a simple clone operation vs requiring us to clone as we modify
				// currently matches/doesn't match is only used to determine whether the checksum is recalculated or not
				if ((src[i].revealedStealth & mask) == allRevealedIntersect)
					copyAbility(dst, i, src[i]);
				else
				{
					cloneAbility(dst, i, src[i], false);
					dst[i].revealedStealth = allRevealedIntersect;
					match = false; // at least one needs an update on the clone
				}
			}
			this.rebuild(ref context.ActivationContext, carddata, match);
		}

		/// <summary>
		/// True as soon as any ability, alive or not, has a cost with costManaRemaining set.
		/// </summary>
		public bool CostManaRemaining(CardData data)
		{
			foreach (var ability in GetAbilities(data))
				if (ability.HasCost && ability.Cost.costManaRemaining)
					return true;
			return false;
		}

		public bool CostGemsRemaining(CardData data)
		{
			foreach (var ability in GetAbilities(data))
				if (ability.HasCost && ability.Cost.costGemsRemaining != 0)
					return true;
			return false;
		}

		/// <summary>
		/// Starts from CardData's tag cache rebuilt for the current effect flags, then adds tags
		/// from alive abilities. Removing the names of suppressed effect flags afterwards means a
		/// suppressed flag's tag disappears even if an ability granted it.
		/// </summary>
		private void RebuildTags(CardData data)
		{
			this.abilities.TagsOverride = CardData.BuildTagCache(data.TagCache, data.type, GetEffectFlags(data));
			// Taunt etc should only be applied from the ability list now.
			if (XDebug.Verify(this.abilities.abilitiesOverride != null, XDebug.Param))
			{
				foreach (var ability in this.abilities.abilitiesOverride)
					if (ability.IsAlive && ability.Data.abilityTags != null)
						foreach (var tag in ability.Data.abilityTags)
							this.abilities.TagsOverride.Add(tag);
			}
			var effectFlags = this.GetSuppressedFlags();
			int flagIndex = 0;
			// Walks flag indices upward, clearing each suppressed flag once its tag is removed,
			// and ends when none are left. For example, suppressed flags {2, 5} remove the names
			// of flags 2 and 5 and stop after index 5.
			while (effectFlags.HasAnyFlags)
			{
				var flag = new CardEffectFlagSet((CardEffectFlag)flagIndex);
				if ((effectFlags & flag).HasAnyFlags)
				{
					this.abilities.TagsOverride.Remove(EnumUtil.GetName((CardEffectFlag)flagIndex));
					effectFlags &= ~flag;
				}
				flagIndex++;
			}
			// remove if it matches
			if (this.abilities.TagsOverride.SetEquals(data.TagCache))
				this.abilities.TagsOverride = null;
		}

		/// <summary>
		/// Returns a second handle to the same internal object with its count raised. A card with
		/// no override gets another no-override handle.
		/// </summary>
		public SAbilities CoW()
		{
			return new SAbilities { abilities = SAbilitiesInternal.CoW(abilities) };
		}

		/// <summary>
		/// Every mutator calls this before assigning a new array. Afterwards the object is
		/// exclusive to this struct and its aggregates are cleared.
		/// </summary>
		private void modify(CardData carddata)
		{
			this.abilities = SAbilitiesInternal.Modify(this.abilities);
		}

		private void recomputeChecksum()
		{
			if (this.abilities != null)
				this.abilities.ComputeChecksum();
		}

		/// <summary>
		/// Merges a repeat of an existing self-stacking ability into the entry at index rather than
		/// adding a new one. The caller must have called modify() and must call rebuild afterwards.
		/// copyForStack clones the target entry with its values so the sums below do not alter the
		/// source.
		/// </summary>
		private void stackAbility(CardData carddata, ref SActivationContext context, SCardAbility[] src, int index, ref SCardAbility ability)
		{
			var dst = this.abilities.abilitiesOverride = new SCardAbility[src.Length];
			if (this.copyForStack(src, src.Length, index, true))
			{
				var oldAbility = context.Ability;
				context.Ability = ability;
				int[] newECache = null;
				for (int i = 0; i < ability.Values.Length; i++)
				{
					// Values are added slot by slot. When both are numeric the sum is simplified,
					// so 2 and 3 become a single expression for 5. When only one side is numeric
					// it is kept, and when neither is, the slot becomes an empty value.
					var simpleValue = dst[index].Values[i].EvalLong;
					var addend = ability.Values[i].EvalLong;
					if (simpleValue != null && addend != null) dst[index].Values[i] = new AbilityValue(Eval.Simplify(new EvalAdd(dst[index].Values[i].EvalLong, ability.Values[i].EvalLong)));
					else if (simpleValue != null && addend == null) dst[index].Values[i] = new AbilityValue(simpleValue);
					else if (simpleValue == null && addend != null) dst[index].Values[i] = new AbilityValue(addend);
					else dst[index].Values[i] = new AbilityValue(string.Empty);
					// Only slots that line up with an effect feed the effect cache. The cache
					// array is copied once from the current cache and written back as a new ECache
					// after the loop.
					if (i < ability.Data.effects.Length)
					{
						int cacheIndex = (int)ability.Data.effects[i].Effect.CacheIndex;
						if (newECache == null)
							newECache = this.abilities.effectCache.GetValues();
						int maxValuesmax = ability.Data.effects[i].Effect.CacheAbsMaxValue;
						// The added value is clamped to the effect's cache limit before use. For
						// example, a limit of 10 turns 15 into 10 and -12 into -10.
						// context.Ability is temporarily the added ability so EvaluateInteger sees
						// it.
						int v = XMath.Clamp(ability.Values[i].EvaluateInteger(ref context), -maxValuesmax, maxValuesmax);
						switch (ability.Data.effects[i].Effect.CacheOperation)
						{
							case CardEffect.EffectCacheOperation.Sum:
								newECache[cacheIndex] += v;
								break;
							case CardEffect.EffectCacheOperation.Min:
								newECache[cacheIndex] = XMath.Min(this.abilities.effectCache[cacheIndex], v);
								break;
							case CardEffect.EffectCacheOperation.Max:
								newECache[cacheIndex] = XMath.Max(this.abilities.effectCache[cacheIndex], v);
								break;
						}
					}
				}
				if (newECache != null)
					this.abilities.effectCache = new ECache(newECache);
				// Restores the caller's ability so the shared context is unchanged after the
				// merge.
				context.Ability = oldAbility;
			}
		}

		/// <summary>
		/// Replaces the expiry of the existing entry with the new ability's expiry. Only the entry
		/// at index is cloned, and the rest of the array is shared.
		/// </summary>
		private void stackExpiry(ref SActivationContext context, SCardAbility[] src, int index, SCardAbility ability)
		{
			var dst = this.abilities.abilitiesOverride = new SCardAbility[src.Length];
			if (this.copyForStack(src, src.Length, index, false))
				dst[index].setExpiry(ability.Expiry);
		}

		/// <summary>
		/// Fills the already-assigned override array from src. Only the alive entry at indexToStack
		/// is cloned, so it can be edited without touching src. Returns false when that entry is
		/// dead, and callers then leave it unchanged.
		/// </summary>
		private bool copyForStack(SCardAbility[] src, int count, int indexToStack, bool cloneValues)
		{
			var retval = false;
			if (XDebug.Verify(this.abilities.abilitiesOverride != null, XDebug.Param))
			{
				var dst = this.abilities.abilitiesOverride;
				for (int i = 0; i < count; i++)
					if (i != indexToStack || !src[i].IsAlive)
						copyAbility(dst, i, src[i]);
					else
					{
						cloneAbility(dst, i, src[i], cloneValues);
						retval = true;
					}
			}
			return retval;
		}

		/// <summary>
		/// ORs one ability into the aggregate flags and triggers. Every copy helper calls it right
		/// after storing the ability, which is how the aggregates stay in step with the array.
		/// </summary>
		private bool applyAbility(SCardAbility ability, SCardAbility.Flags previousFlags)
		{
			this.abilities.abilityFlags |= ability.AbilityFlags;
			if (ability.TagRequirements != null && ability.TagRequirements.Count > 0)
				this.abilities.abilityFlags |= SCardAbility.Flags.IsTagRestrictedAbility;
			// Only disabled or removed abilities are left out of the condition caches. A failed or
			// suppressed condition must still be re-evaluated so it can switch back on.
			if ((ability.AbilityFlags & (SCardAbility.Flags.Disabled | SCardAbility.Flags.Removed)) == 0)
			{
				this.abilities.CachedConditionEvalTriggers |= (ability.CachedConditionEvalTriggers);
				this.abilities.CachedConditionEvalTargetFlags |= (ability.CachedConditionEvalTargetFlags);
				this.abilities.IsConditionEvalAffectedByChangeController |= (ability.IsConditionEvalAffectedByChangeController);
			}
			// Effects, triggers and cached-value unions count only for fully active abilities.
			// Returns true only in this case.
			if ((ability.AbilityFlags & (SCardAbility.Flags.Disabled | SCardAbility.Flags.FailedConditionEval | SCardAbility.Flags.SuppressedSourceAbility | SCardAbility.Flags.Suppressed | SCardAbility.Flags.Removed)) == 0)
			{
				this.abilities.effectFlags |= ability.Data.effectFlags;
				this.abilities.suppressedEffectFlags |= ability.Data.suppressedEffectFlags;
				this.abilities.abilityTriggers |= ability.Data.triggerFlags;
				this.abilities.globalAbilityTriggers |= ability.Data.globalTriggerFlags;
				this.abilities.CachedTriggers |= ability.CachedTriggers;
				this.abilities.CachedValueTargetFlags |= ability.CachedValueTargetFlags;
				this.abilities.CachedPersistWhileTriggers |= ability.CachedPersistWhileTrigger;
				this.abilities.CachedPersistWhileTargetFlags |= ability.CachedPersistWhileTargetFlags;
				return true;
			}
			else
			{
				// An inactive ability that is a source still keeps its global triggers and the
				// Occupied trigger, so events can still reach it and update the abilities it
				// granted.
				if ((ability.AbilityFlags & SCardAbility.Flags.AbilitySource) != 0)
				{
					this.abilities.globalAbilityTriggers |= ability.Data.globalTriggerFlags;
					this.abilities.abilityTriggers |= ability.Data.triggerFlags & Trigger.Occupied;
				}
			}
			return false;
		}

		/// <summary>
		/// With no override the verify fails and true is returned, which counts as matching the
		/// defaults.
		/// </summary>
		private bool compareEffectCache(CardData data)
		{
			if (!XDebug.Verify(this.abilities != null, XDebug.Param)) return true;
			return this.abilities.effectCache.Equals(data.EffectCache);
		}

		// match: whether the rebuilt abilities can be dropped in favour of the defaults
		private void rebuild(ref SActivationContext context, CardData data, bool match)
		{
			// This is for late initialisation, cannot be called from the constructor because we need the context
			if (context.sgame == null) return;
			// Returns early when the context has no game. Otherwise it rebuilds tags from the
			// current flags, then recomputes the effect cache and tag unions from alive abilities,
			// decides whether the override can go, and refreshes the checksum.
			RebuildTags(data);
			// The cache is reset to defaults before accumulating so values from the previous list
			// do not carry over.
			this.abilities.effectCache = CardEffect.EffectCacheDefaults;
			if (XDebug.Verify(this.abilities.abilitiesOverride != null, XDebug.Param))
			{
				int[] newECache = null;
				foreach (var a in this.abilities.abilitiesOverride)
				{
					if (!a.IsAlive) continue;
					// Each alive ability adds its effects into newECache. The array is created on
					// first use and left null when nothing contributes, and in that case the
					// defaults stand.
					a.EffectsCacheAdd(ref context, ref newECache, true);
					if (a.DamageImmunityFromTags != null)
					{
						if (this.abilities.DamageImmunityFromTags == null)
							this.abilities.DamageImmunityFromTags = new HashSet<string>();
						this.abilities.DamageImmunityFromTags.UnionWith(a.DamageImmunityFromTags);
					}
					if (a.AllowClobberTags != null)
						XHashSet.GetOrCreate(ref this.abilities.AllowClobberTags).UnionWith(a.AllowClobberTags);
					if (a.AllowClobberByTags != null)
						XHashSet.GetOrCreate(ref this.abilities.AllowClobberByTags).UnionWith(a.AllowClobberByTags);
				}
				if (newECache != null)
					this.abilities.effectCache = new ECache(newECache);
			}
			// If there's no need to allocated, we are now invalid, so the whole thing can go away
			// The changes in DamageImmunityFromTags, AllowClobberTags and AllowClobberByTags does not affect checksum
			// but the effect cache do
			match &= compareEffectCache(data);
			// All three tag sets must be null on both sides, or equal as sets, for the override to
			// be dropped. For example, CardData with no immunity set and an override holding an
			// empty one counts as different.
			match &= (data.DamageImmunityFromTags == null && this.abilities.DamageImmunityFromTags == null)
				| (data.DamageImmunityFromTags != null && this.abilities.DamageImmunityFromTags != null
				&& data.DamageImmunityFromTags.SetEquals(this.abilities.DamageImmunityFromTags));
			match &= (data.AllowClobberTags == null && this.abilities.AllowClobberTags == null)
				|| (data.AllowClobberTags != null && this.abilities.AllowClobberTags != null && data.AllowClobberTags.SetEquals(this.abilities.AllowClobberTags));
			match &= (data.AllowClobberByTags == null && this.abilities.AllowClobberByTags == null)
				|| (data.AllowClobberByTags != null && this.abilities.AllowClobberByTags != null && data.AllowClobberByTags.SetEquals(this.abilities.AllowClobberByTags));
			// Dropping the override means the card reads CardData again, and this rebuild's
			// aggregates are discarded.
			if (match)
				this.abilities = null; // don't need
			else
			{
				// Empty sets replace null ones when CardData has a set, so the getters return the
				// override's empty union instead of falling back to CardData's set.
				if (this.abilities.DamageImmunityFromTags == null && data.DamageImmunityFromTags != null)
					this.abilities.DamageImmunityFromTags = new HashSet<string>();
				if (this.abilities.AllowClobberTags == null && data.AllowClobberTags != null)
					this.abilities.AllowClobberTags = new HashSet<string>();
				if (this.abilities.AllowClobberByTags == null && data.AllowClobberByTags != null)
					this.abilities.AllowClobberByTags = new HashSet<string>();
			}
			// Runs last, after the effect cache and array are final. It does nothing when the
			// override was dropped.
			this.recomputeChecksum();
		}

		/// <summary>
		/// Stores the ability by reference and folds it into the aggregates. Unchanged abilities
		/// are shared this way instead of copied.
		/// </summary>
		private void copyAbility(SCardAbility[] dest, int index, SCardAbility ability)
		{
			dest[index] = ability;
			applyAbility(ability, ability.AbilityFlags);
		}

		/// <summary>
		/// Stores a clone so the caller can edit dest[index] without touching the source. The
		/// aggregates are folded from the original ability, which matters when the caller changes
		/// the clone's flags afterwards.
		/// </summary>
		private void cloneAbility(SCardAbility[] dest, int index, SCardAbility ability, bool cloneValues)
		{
			dest[index] = ability.Clone(cloneValues);
			applyAbility(ability, ability.AbilityFlags);
		}

		/// <summary>
		/// Sets a suppression flag on a clone, only when the flag is absent, so already-suppressed
		/// entries stay shared. A live source ability that is newly suppressed is recorded in the
		/// context so the abilities it granted on other entities can be suppressed later.
		/// </summary>
		private void copyAbilitySuppress(
			ref AddOrRemoveAbilityContext context,
			SCardAbility[] dest,
			int index,
			SCardAbility ability,
			SCardAbility.Flags suppressionFlag = SCardAbility.Flags.Suppressed)
		{
			if ((ability.AbilityFlags & suppressionFlag) == 0)
			{
				ability = ability.Clone(false);
				ability.setFlag(suppressionFlag);

				if ((ability.AbilityFlags & SCardAbility.Flags.AbilitySource) != 0 &&
					(ability.AbilityFlags & (SCardAbility.Flags.Disabled | SCardAbility.Flags.Removed)) == 0)
				{
					context.AddSuppressedSourceAbility(ability.Data);
				}
			}
			dest[index] = ability;
			applyAbility(ability, ability.AbilityFlags);
		}

		/// <summary>
		/// Clears the suppression flag on a clone and marks the context as unsilenced, which makes
		/// TryScheduleOnAbilitiesChanged fire the Unsilenced trigger. A source ability that becomes
		/// fully active again is recorded for reinstatement.
		/// </summary>
		private void copyAbilityUnsuppress(
			ref AddOrRemoveAbilityContext context,
			SCardAbility[] dest,
			int index,
			SCardAbility ability,
			SCardAbility.Flags suppressionFlag = SCardAbility.Flags.Suppressed)
		{
			if ((ability.AbilityFlags & suppressionFlag) != 0)
			{
				ability = ability.Clone(false);
				ability.clearFlag(suppressionFlag);
				context.Unsilenced = true;

				if ((ability.AbilityFlags & SCardAbility.Flags.AbilitySource) != 0 &&
					(ability.AbilityFlags & SCardAbility.Flags.SuppressedSourceAbility) == 0 &&
					(ability.AbilityFlags & (SCardAbility.Flags.Disabled | SCardAbility.Flags.Removed)) == 0)
				{
					context.AddReinstatedSourceAbility(ability.Data);
				}
			}
			copyAbility(dest, index, ability);
		}

		/// <summary>
		/// Clears only the SuppressedSourceAbility flag and reports nothing to the context.
		/// </summary>
		private void copyAbilityUnsuppressSource(
			ref AddOrRemoveAbilityContext context,
			SCardAbility[] dest,
			int index,
			SCardAbility ability)
		{
			if ((ability.AbilityFlags & SCardAbility.Flags.SuppressedSourceAbility) != 0)
			{
				ability = ability.Clone(false);
				ability.clearFlag(SCardAbility.Flags.SuppressedSourceAbility);
			}
			copyAbility(dest, index, ability);
		}

		/// <summary>
		/// Marks the ability Disabled or Removed on a clone unless it is already Removed. A source
		/// ability is reported for removal of the abilities it granted, unless it is
		/// source-suppressed or its data removes or disables itself on activation.
		/// </summary>
		private void copyAbilityRemove(
			ref AddOrRemoveAbilityContext context,
			SCardAbility[] dest,
			int index,
			SCardAbility ability,
			bool disable)
		{
			if ((ability.AbilityFlags & SCardAbility.Flags.Removed) == 0)
			{
				ability = ability.Clone(false);
				ability.setFlag(disable ? SCardAbility.Flags.Disabled : SCardAbility.Flags.Removed);

				if ((ability.AbilityFlags & SCardAbility.Flags.AbilitySource) != 0 &&
					(ability.AbilityFlags & SCardAbility.Flags.SuppressedSourceAbility) == 0 &&
					(ability.Data.abilityFlags &
						(CardAbilityData.Flags.RemoveOnActivate | CardAbilityData.Flags.DisableOnActivate)) == 0)
				{
					context.AddRemovedSourceAbility(ability.Data);
				}
			}
			copyAbility(dest, index, ability);
		}

		/// <summary>
		/// Appends the new ability plus one proxy per triggered targeted effect. The array size
		/// comes from getAddedAbilityCount, which must count the same effects as the loop below.
		/// Existing entries are suppressed when the new ability silences the card, and the new
		/// entries are suppressed when the card was already silenced.
		/// </summary>
		private void addAbility(
			CardData carddata,
			SCardAbility[] src,
			SCardAbility ability,
			bool alreadySilenced,
			bool isUnsilenceable,
			ref AddOrRemoveAbilityContext context)
		{
			// Read before anything is written, because a new ability that failed its condition
			// must not silence the others.
			var newAbilityIsSilenced = ability.Data.effectFlags.HasFlags(CardEffectFlag.Silenced);
			var newAbilityFailedConditionEval = ability.IsFailedConditionEval;
			var dst = this.abilities.abilitiesOverride =
				new SCardAbility[src.Length + this.getAddedAbilityCount(ref ability)];
			int dstNdx = 0;
			for (; dstNdx < src.Length; dstNdx++)
			{
				// An existing ability is suppressed only if the new ability silences, neither the
				// card nor that ability is unsilenceable, and the new ability's condition did not
				// fail.
				if (newAbilityIsSilenced &&
					!isUnsilenceable &&
					(src[dstNdx].Data.abilityFlags & CardAbilityData.Flags.Unsilenceable) == 0 &&
					(src[dstNdx].AbilityFlags & SCardAbility.Flags.Unsilenceable) == 0 &&
					!newAbilityFailedConditionEval)
				{
					copyAbilitySuppress(ref context, dst, dstNdx, src[dstNdx], SCardAbility.Flags.Suppressed);
				}
				else
				{
					copyAbility(dst, dstNdx, src[dstNdx]);
				}
			}
			// Marking it non-base means RemoveInPlayAbilities treats it as added rather than
			// printed on the card.
			ability.setFlag(SCardAbility.Flags.NonBaseAbility);
			if (alreadySilenced &&
				!isUnsilenceable &&
				(ability.Data.abilityFlags & CardAbilityData.Flags.Unsilenceable) == 0 &&
				(ability.AbilityFlags & SCardAbility.Flags.Unsilenceable) == 0)
			{
				copyAbilitySuppress(ref context, dst, dstNdx++, ability, SCardAbility.Flags.Suppressed);
			}
			else
			{
				copyAbility(dst, dstNdx++, ability);
			}
			// Each triggered targeted effect with a valid secondary ability gets its own proxy
			// entry, placed right after the new ability in effect order.
			if (ability.Data.HasTriggeredActivation)
			{
				for (int i = 0; i < ability.Data.effects.Length; i++)
				{
					if (ability.Data.effects[i].effectType == CardEffect.Type.TriggeredTargetedAbility &&
						ability.Data.effects[i].secondaryAbility != GUID.Invalid)
					{
						var trigProxy = GrantAbilityEffect.SetupTriggeredAbility(context.ActivationContext.sgame, carddata, ability, i);
						if (alreadySilenced && !isUnsilenceable &&
							(trigProxy.Data.abilityFlags & CardAbilityData.Flags.Unsilenceable) == 0 &&
							(trigProxy.AbilityFlags & SCardAbility.Flags.Unsilenceable) == 0)
						{
							copyAbilitySuppress(ref context, dst, dstNdx++, trigProxy, SCardAbility.Flags.Suppressed);
						}
						else
						{
							copyAbility(dst, dstNdx++, trigProxy);
						}
					}
				}
			}
			this.rebuild(ref context.ActivationContext, carddata, false);
		}

		/// <summary>
		/// Counts the slots addAbility needs. For example, an ability with three effects, two of
		/// them triggered targeted with valid secondaries, needs 3 slots.
		/// </summary>
		private int getAddedAbilityCount(ref SCardAbility ability)
		{
			if (!ability.Data.HasTriggeredActivation)
				return 1;
			int n = 1;
			for (int i = 0; i < ability.Data.effects.Length; i++)
			{
				if (ability.Data.effects[i].effectType == CardEffect.Type.TriggeredTargetedAbility &&
					ability.Data.effects[i].secondaryAbility != GUID.Invalid)
					n += 1; // for the proxy
			}
			return n;
		}

		/// <summary>
		/// Appends clones of out-of-play persistent abilities after the current list. A null or
		/// empty list changes nothing, and no override is created.
		/// </summary>
		public void AddPersistOutOfPlayAbilities(SGame sgame, ISEntity sentity, CardData carddata, SCardAbility[] srclist)
		{
			if (!XDebug.Verify(carddata != null, XDebug.Param) ||
				srclist == null ||
				srclist.Length == 0)
			{
				return;
			}
			var src = GetAbilities(carddata);
			this.modify(carddata);
			var dst = this.abilities.abilitiesOverride = new SCardAbility[src.Length + srclist.Length];
			for (int i = 0; i < src.Length; i++)
			{
				copyAbility(dst, i, src[i]);
			}
			int dstNdx = src.Length;
			for (int i = 0; i < srclist.Length; i++)
			{
				cloneAbility(dst, dstNdx, srclist[i], false);
				dstNdx++;
			}
			var newContext = new SActivationContext(sgame, sentity, TriggerSet.None, sentity);
			this.rebuild(ref newContext, carddata, false);
		}

		/// <summary>
		/// Adds one ability to the card, or merges it into an existing entry. Non-stacking rules
		/// are checked before modify(), so a rejected add leaves the card untouched and returns
		/// false. Abilities are compared by data guid and by their flags under a fixed mask, so
		/// flags outside the mask do not block a match.
		/// </summary>
		public bool AddAbility(CardData carddata, SCardAbility ability, ref AddOrRemoveAbilityContext context)
		{
			if (!XDebug.Verify(carddata != null && ability != null, XDebug.Param))
				return false;
			var src = GetAbilities(carddata);

			// Nonstacking rejects a second copy of the same guid with matching masked flags from
			// any source. NonstackingIfSameSource also requires the same source and expiry, so
			// copies from different sources can coexist.
			if ((ability.Data.abilityFlags & CardAbilityData.Flags.Nonstacking) != 0)
			{
				// trigger nonstacking
				for (int i = 0; i < src.Length; i++)
				{
					if (src[i].Data.guid == ability.Data.guid &&
						((int)ability.AbilityFlags & 0x1DDFFFFF) == ((int)src[i].AbilityFlags & 0x1DDFFFFF))
					{
						return false;
					}
				}
			}
			else if ((ability.Data.abilityFlags & CardAbilityData.Flags.NonstackingIfSameSource) != 0)
			{
				// trigger nonstacking if same source
				for (int i = 0; i < src.Length; i++)
				{
					if (src[i].Data.guid == ability.Data.guid &&
						src[i].Source == ability.Source &&
						((int)ability.AbilityFlags & 0x1DDFFFFF) == ((int)src[i].AbilityFlags & 0x1DDFFFFF) &&
						ability.Expiry == src[i].Expiry)
					{
						return false;
					}
				}
			}
			// Silence state is read before modify(), which clears the aggregate flags when the
			// object is reset in place.
			var effectFlags = this.GetEffectFlags(carddata);
			var alreadySilenced = effectFlags.HasFlags(CardEffectFlag.Silenced);
			var isUnsilenceable = effectFlags.HasFlags(CardEffectFlag.Unsilenceable);
			this.modify(carddata);
			// for turn boosts
			if ((ability.Data.abilityFlags & CardAbilityData.Flags.StacksWithSelf) != 0)
			{
				// A self-stacking ability from the same source with matching masked flags is
				// merged into the first such entry instead of being added.
				for (int i = 0; i < src.Length; i++)
				{
					if (src[i].Data.guid == ability.Data.guid &&
						src[i].Source == ability.Source &&
						((int)ability.AbilityFlags & 0x1DDFFFFF) == ((int)src[i].AbilityFlags & 0x1DDFFFFF))
					{
						this.stackAbility(carddata, ref context.ActivationContext, src, i, ref ability);
						this.rebuild(ref context.ActivationContext, carddata, false);
						return true;
					}
				}
			}

			// When extending expiry, the first same-source match whose expiry is positive and no
			// later than the new one takes the new expiry. For example, an existing 5 and a new 7
			// become 7. A new expiry of 0 or less never extends.
			if ((ability.Data.abilityFlags & CardAbilityData.Flags.StackExtendExpiry) != 0 &&
				ability.Expiry > 0
				)
			{
				for (int i = 0; i < src.Length; i++)
				{
					if (src[i].Data.guid == ability.Data.guid &&
						src[i].Source == ability.Source &&
						((int)ability.AbilityFlags & 0x1DDFFFFF) == ((int)src[i].AbilityFlags & 0x1DDFFFFF) &&
						(src[i].Expiry > 0) &&
						(src[i].Expiry <= ability.Expiry)
						)
					{
						this.stackExpiry(ref context.ActivationContext, src, i, ability);
						this.rebuild(ref context.ActivationContext, carddata, false);
						return true;
					}
				}
			}
			// Cloned so the flag change does not alter the caller's ability object.
			ability = ability.Clone(false);
			ability.setFlag(SCardAbility.Flags.NonBaseAbility);
			addAbility(carddata, src, ability, alreadySilenced, isUnsilenceable, ref context);
			return true;
		}

		/// <summary>
		/// Returns the first alive entry with the data guid, or -1 when none is alive.
		/// </summary>
		private static int findAbilityIndex(SCardAbility[] abilities, CardAbilityData abilityData)
		{
			for (int i = 0; i < abilities.Length; i++)
				if (abilities[i].Data.guid == abilityData.guid && abilities[i].IsAlive)
					return i;
			return -1;
		}

		/// <summary>
		/// An invalid source falls back to matching by guid alone. Otherwise the source must match
		/// too.
		/// </summary>
		private static int findAbilityIndex(SCardAbility[] abilities, CardAbilityData abilityData, BrisaTec.IID sourceIid)
		{
			if (sourceIid == BrisaTec.IID.Invalid) return findAbilityIndex(abilities, abilityData);
			for (int i = 0; i < abilities.Length; i++)
				if (abilities[i].Data.guid == abilityData.guid && abilities[i].Source == sourceIid && abilities[i].IsAlive)
					return i;
			return -1;
		}

		/// <summary>
		/// Matches by guid, source and instance id when the ability has a valid instance id, and
		/// otherwise falls back to the source-based overload.
		/// </summary>
		private static int findAbilityIndex(SCardAbility[] abilities, SCardAbility ability)
		{
			var abilityData = ability.Data;
			if (!ability.Iid.IsValid) return findAbilityIndex(abilities, abilityData, ability.Source);
			for (int i = 0; i < abilities.Length; i++)
				if (abilities[i].Data.guid == abilityData.guid &&
					abilities[i].Source == ability.Source &&
					abilities[i].Iid == ability.Iid &&
					abilities[i].IsAlive)
				{
					return i;
				}
			return -1;
		}

		// must be called from executing ability, otherwise caller will not know which ability was
		// removed in case there are multiple abilities with the same guid.  Use RemoveAbilityById instead
		public bool RemoveAbility(CardData carddata, SCardAbility ability, ref AddOrRemoveAbilityContext context)
		{
			// Removes only the single matched entry and shrinks the array by one. The removed
			// ability's data is reported so the abilities it granted elsewhere can be removed too.
			var src = GetAbilities(carddata);
			var removeIndex = findAbilityIndex(src, ability);
			if (removeIndex < 0) // must have been silenced
				return false;

			this.modify(carddata);
			var dst = this.abilities.abilitiesOverride = new SCardAbility[src.Length - 1];
			for (int i = 0, j = 0; i < src.Length; i++)
			{
				if (i != removeIndex)
				{
					copyAbility(dst, j, src[i]);
					j++;
				}
				else
				{
					context.AddRemovedSourceAbility(src[i].Data);
				}
			}
			this.rebuild(ref context.ActivationContext, carddata, false);
			return true;
		}

		/// <summary>
		/// The source is used only to confirm that a matching alive entry exists. The marking loop
		/// then flags every entry with the same guid, whatever its source, and the array length
		/// does not change.
		/// </summary>
		public bool RemoveAbilitySoft(CardData carddata, CardAbilityData abilityData, BrisaTec.IID sourceIid,
			ref AddOrRemoveAbilityContext context, bool disable = false)
		{
			var src = GetAbilities(carddata);
			if (findAbilityIndex(src, abilityData, sourceIid) < 0) // must have been silenced
				return false;

			this.modify(carddata);
			var dst = this.abilities.abilitiesOverride = new SCardAbility[src.Length];
			for (int i = 0; i < src.Length; i++)
				if (src[i].Data.guid == abilityData.guid)
					copyAbilityRemove(ref context, dst, i, src[i], disable);
				else
					copyAbility(dst, i, src[i]);
			this.rebuild(ref context.ActivationContext, carddata, false);
			return true;
		}

		/// <summary>
		/// Drops the override without rebuilding, so the card reads every value straight from
		/// CardData.
		/// </summary>
		public void ResetDefaultAbilities()
		{
			this.abilities = null; // delete, CardData will have the defaults
		}

		/// <summary>
		/// Keeps the card's printed abilities plus added abilities that persist out of play or
		/// through this removal. With none to keep, the override is dropped entirely.
		/// </summary>
		public void RemoveInPlayAbilities(CardData carddata, ref AddOrRemoveAbilityContext context)
		{
			if (this.HasOverride)
			{
				int persistCount = 0;
				if (XDebug.Verify(this.abilities.abilitiesOverride != null, XDebug.Param))
				{
					for (int i = 0; i < this.abilities.abilitiesOverride.Length; i++)
					{
						var a = this.abilities.abilitiesOverride[i];
						if (a.IsBaseAbility)
							continue;
						if (a.PersistOutOfPlay || a.PersistWhenRemovingInPlayAbilities)
							persistCount++;
					}
				}
				if (persistCount > 0)
				{
					var oldAbilities = this.abilities.abilitiesOverride;
					this.modify(carddata);
					// The base entries come fresh from CardData rather than from the old override,
					// so per-instance changes to printed abilities are discarded.
					this.abilities.abilitiesOverride = new SCardAbility[carddata.Abilities.Length + persistCount];
					int copyIndex = 0;
					for (int i = 0; i < carddata.Abilities.Length; i++)
					{
						copyAbility(this.abilities.abilitiesOverride, copyIndex, carddata.Abilities[i]);
						copyIndex++;
					}
					for (int i = 0; i < oldAbilities.Length; i++)
					{
						var a = oldAbilities[i];
						if (a.IsBaseAbility)
							continue;
						if (a.PersistOutOfPlay || a.PersistWhenRemovingInPlayAbilities)
						{
							copyAbility(this.abilities.abilitiesOverride, copyIndex, a);
							copyIndex++;
						}
					}
					this.rebuild(ref context.ActivationContext, carddata, false);
				}
				else
				{
					this.abilities = null; // delete, CardData will have the defaults
				}
			}
		}

		private static bool isPersistOutOfPlay(SCardAbility ability)
		{
			return ability.PersistOutOfPlay;
		}

		private static bool isBaseAbility(SCardAbility ability)
		{
			return (ability.AbilityFlags & SCardAbility.Flags.NonBaseAbility) == 0;
		}

		/// <summary>
		/// Reports whether the source can still keep this ability on the target. A target outside
		/// any lane is always in range. An owner-bound ability also needs the game to allow it
		/// across those lanes, or the source's player to control the target's lane.
		/// </summary>
		private static bool checkSourceInRange(SGame sgame, SCardAbility ability, ISEntity source, ISEntity target)
		{
			var targetLane = target.Lane;
			var sourceLane = source.Lane;
			if (targetLane >= 0)
			{
				if ((ability.AbilityFlags & SCardAbility.Flags.ExpiresWhenSourceNotOwner) != 0 &&
					(ability.AbilityFlags & SCardAbility.Flags.ExpiresWhenSourceNotAlly) == 0)
				{
					var targetTeam = target.GetTeamIndex(sgame);
					if (source.ActionTargetType == ActionTarget.Type.Creature || source.ActionTargetType == ActionTarget.Type.LaneEnchantment)
					{
						if (sourceLane >= 0 && targetTeam == source.GetTeamIndex(sgame) && !sgame.CanApplyPersistentOwnerAbility(sourceLane, targetLane))
							return false;
					}
					else
					{
						var player = source.GetPlayerIdx(sgame);
						if (!sgame.CanControlLane(player, targetTeam, targetLane))
							return false;
					}
				}
				// A negative range or a source outside any lane skips the distance check. For
				// example, range 1 with source lane 2 and target lane 4 gives a distance of 2, so
				// the ability is out of range.
				if (ability.Range >= 0 && sourceLane >= 0)
				{
					if (XMath.Abs(targetLane - sourceLane) > ability.Range)
						return false;
				}
			}
			return true;
		}

		/// <summary>
		/// Decides whether a ranged source ability should reach the target. A source outside any
		/// lane never reaches, and the self-exclusion flag rejects the source itself.
		/// </summary>
		private static bool checkTargetInRange(SGame sgame, SCardAbility ability, ISEntity source, ISEntity target)
		{
			var sourceLane = source.Lane;
			if (sourceLane < 0)
				return false;
			var targetLane = target.Lane;
			if ((ability.Data.abilityFlags & CardAbilityData.Flags.AbilitySourceRangedExcludeSelf) != 0 && source.Iid == target.Iid)
				return false;
			// Owner-ranged abilities follow ownership rules instead of distance: lane entities
			// need the same team and the game's lane permission, and other entities need their
			// player to control the source's lane.
			if ((ability.Data.abilityFlags & CardAbilityData.Flags.AbilitySourceRangedOwner) != 0)
			{
				var targetTeam = target.GetTeamIndex(sgame);
				if (target.ActionTargetType == ActionTarget.Type.Creature || target.ActionTargetType == ActionTarget.Type.LaneEnchantment)
				{
					return targetLane >= 0 &&
						targetTeam == source.GetTeamIndex(sgame) &&
						sgame.CanApplyPersistentOwnerAbility(sourceLane, targetLane);
				}
				else
				{
					var player = target.GetPlayerIdx(sgame);
					return sgame.CanControlLane(player, targetTeam, sourceLane);
				}
			}
			// For a target in a lane, a negative range means unlimited. A target outside any lane
			// is reached only when the range is unlimited.
			if (targetLane >= 0)
			{
				return ability.Range < 0 || XMath.Abs(targetLane - sourceLane) <= ability.Range;
			}
			return ability.Range < 0;
		}

		/// <summary>
		/// Tests one expiry kind per call. The branches are checked in a fixed order and only the
		/// first kind present in mask is evaluated, so callers pass a single kind. Abilities
		/// without any flag in mask never expire here.
		/// </summary>
		private static bool checkAbilityExpiration(ref SActivationContext context, SCardAbility ability, SCardAbility.Flags mask, ISEntity source)
		{
			if ((ability.AbilityFlags & mask) != 0)
			{
				if ((mask & SCardAbility.Flags.ExpiresWhenSourceLeaves) != 0)
				{
					if (source.Iid.IsValid && ability.Source == source.Iid)
						return true;
				}
				else if ((mask & SCardAbility.Flags.ExpireAtPhaseMask) != 0)
				{
					// Turn-based expiry fires once the game turn reaches the stored value. For
					// example, expiry 5 expires on turn 5 and later turns.
					if (context.sgame.Turn >= ability.Expiry)
						return true;
				}
				else if ((mask & SCardAbility.Flags.ExpiresWhenSourceOutOfRange) != 0)
				{
					if (source.Iid.IsValid && ability.Source == source.Iid)
					{
						if (!checkSourceInRange(context.sgame, ability, source, context.sactor))
							return true;
					}
				}
				else if ((mask & SCardAbility.Flags.ExpiresWhenSourceUnoccupied) != 0)
				{
					if (source.Iid.IsValid && ability.Source == source.Iid)
					{
						var creature = context.sgame.GetPlayer(source.GetPlayerIdx(context.sgame)).Team.GetCreatureFromLane(source.Lane);
						if (creature == null || !creature.IsAlive)
							return true;
					}
				}
				else if ((mask & SCardAbility.Flags.ExpiresWhenSourceRelationChanged) == SCardAbility.Flags.ExpiresWhenSourceRelationChanged)
				{
					// Expires when the actor's relation to the source no longer matches any of the
					// relations recorded on the ability. For example, an ally-only ability expires
					// once the source becomes an opponent.
					if (source.Iid.IsValid && ability.Source == source.Iid)
					{
						var targetflags = TargetFlagPreset.None;
						if ((ability.AbilityFlags & SCardAbility.Flags.ExpiresWhenSourceNotOwner) != 0) targetflags |= TargetFlag.Owner;
						if ((ability.AbilityFlags & SCardAbility.Flags.ExpiresWhenSourceNotAlly) != 0) targetflags |= TargetFlag.Ally;
						if ((ability.AbilityFlags & SCardAbility.Flags.ExpiresWhenSourceNotEnemy) != 0) targetflags |= new TargetFlagSet(TargetFlag.Opponent, TargetFlag.OpponentAlly);
						var relation = context.sgame.GetRelation(context.sactor, source);
						if (!targetflags.CanTargetRelation(relation))
							return true;
					}
				}
				else if ((mask & SCardAbility.Flags.PersistWhileEval) != 0)
				{
					// A persist-while expression evaluating to 0 ends the ability. The caller must
					// have set context.Ability so the expression sees this ability.
					if (ability.PersistWhileEval.Evaluate(ref context) == 0)
						return true;
				}
				else if ((mask & SCardAbility.Flags.IsTagRestrictedAbility) != 0)
				{
					if (!context.sactor.HasTags(ability.TagRequirements))
						return true;
				}
			}
			return false;
		}

		/// <summary>
		/// The aggregate flags reject the check without a scan when no ability carries the expiry
		/// kind.
		/// </summary>
		public bool HasExpirableAbilities(ref SActivationContext context, SCardAbility.Flags mask, ISEntity source)
		{
			if (!this.HasOverride)
				return false;
			if ((this.abilities.abilityFlags & mask) == 0)
				return false;
			if (XDebug.Verify(this.abilities.abilitiesOverride != null, XDebug.Param))
			{
				foreach (var a in this.abilities.abilitiesOverride)
					if (checkAbilityExpiration(ref context, a, mask, source))
						return true;
			}
			return false;
		}

		/// <summary>
		/// Used before queuing a range check. It requires the source to be a ranged ability source,
		/// this entity to hold range-expiring abilities, and at least one of them from that source
		/// now out of range.
		/// </summary>
		public bool HasAbilitiesExpiryOnOutOfRange(SGame sgame, ISEntity thisEntity, ISEntity sourceEntity)
		{
			if (!this.HasOverride)
				return false;
			if ((sourceEntity.Abilities.GetAbilityFlags(sourceEntity.CardData) & SCardAbility.Flags.AbilitySourceRanged) == 0)
				return false;
			if ((this.abilities.abilityFlags & SCardAbility.Flags.ExpiresWhenSourceOutOfRange) == 0)
				return false;
			if (XDebug.Verify(this.abilities.abilitiesOverride != null, XDebug.Param))
			{
				foreach (var ability in this.abilities.abilitiesOverride)
					if ((ability.AbilityFlags & SCardAbility.Flags.ExpiresWhenSourceOutOfRange) != 0 &&
						ability.Source == sourceEntity.Iid &&
						!checkSourceInRange(sgame, ability, sourceEntity, thisEntity))
					{
						return true;
					}
			}
			return false;
		}

		// returns the indices of the expired abilities
		private List<int> removeExpirableAbilitiesHelper(ref SActivationContext context, SCardAbility.Flags mask, ISEntity source, out bool remainsSilenced)
		{
			// Returns expired indices in ascending order, or null when nothing expires.
			// remainsSilenced reports whether any surviving ability still silences the card.
			remainsSilenced = false;
			if (!HasOverride || !XDebug.Verify(this.abilities.abilitiesOverride != null, XDebug.Param))
				return null;
			if ((this.abilities.abilityFlags & mask) == 0)
				return null;
			List<int> removes = null;
			var src = this.abilities.abilitiesOverride;
			var oldAbility = context.Ability;
			for (int i = 0; i < src.Length; i++)
			{
				context.Ability = src[i];
				if (checkAbilityExpiration(ref context, src[i], mask, source))
					XList.GetAndCreateIfNull(ref removes).Add(i);
				else if (src[i].Data.effectFlags.HasFlags(CardEffectFlag.Silenced))
					remainsSilenced = true;
			}
			context.Ability = oldAbility;
			return removes;
		}

		/// <summary>
		/// Drops expired abilities. If no remaining ability silences the card, the silence
		/// suppression on the survivors is lifted as well.
		/// </summary>
		public bool RemoveExpiredAbilities(SCardAbility.Flags mask, ISEntity source, ref AddOrRemoveAbilityContext context)
		{
			if (!this.HasOverride || !XDebug.Verify(this.abilities.abilitiesOverride != null, XDebug.Param))
				return false;
			bool remainsSilenced;
			var removes = removeExpirableAbilitiesHelper(ref context.ActivationContext, mask, source, out remainsSilenced);
			if (removes == null)
				return false;
			var src = this.abilities.abilitiesOverride;
			var carddata = context.ActivationContext.sactor.CardData;
			if (!XDebug.Verify(carddata != null, XDebug.Param))
				return false;
			this.modify(carddata);
			var oldAbilities = carddata.Abilities;
			var match = !remainsSilenced;
			var dst = this.abilities.abilitiesOverride = new SCardAbility[src.Length - removes.Count];
			for (int i = 0, j = 0; i < src.Length; i++)
			{
				// i - j is the number of entries removed so far, and so the next index in removes.
				// For example, removes [1, 3] over 5 entries keeps 0, 2 and 4 into slots 0, 1 and
				// 2.
				var removeIndex = i - j;
				if (removeIndex >= removes.Count || i != removes[removeIndex])
				{
					// Note: These should generally have suppression/silenced effects removed - it's a misc operation to be sure
					if (!remainsSilenced)
						copyAbilityUnsuppress(ref context, dst, j, src[i], SCardAbility.Flags.Suppressed);
					else
						copyAbility(dst, j, src[i]);
					// The override can be dropped only if no silence remains and every kept entry
					// is the same object, in the same slot, as CardData's list.
					if (j >= oldAbilities.Length || dst[j] != oldAbilities[j]) match = false;
					j++;
				}
				else if ((src[i].AbilityFlags & SCardAbility.Flags.AbilitySource) != 0)
				{
					context.AddRemovedSourceAbility(src[i].Data);
				}
			}
			this.rebuild(ref context.ActivationContext, carddata, match);
			return true;
		}

		/// <summary>
		/// Tells whether this entity already holds a range-expiring ability granted by
		/// sourceAbility from sourceEntity, so it is not granted twice. An invalid instance id on
		/// the source ability matches any instance.
		/// </summary>
		public bool hasGrantedAbility(SGame sgame, ISEntity sourceEntity, SCardAbility sourceAbility)
		{
			if (!this.HasOverride || !XDebug.Verify(this.abilities.abilitiesOverride != null, XDebug.Param))
				return false;
			if ((this.abilities.abilityFlags & SCardAbility.Flags.ExpiresWhenSourceOutOfRange) == 0)
				return false;
			foreach (var a in this.abilities.abilitiesOverride)
			{
				if ((a.AbilityFlags & SCardAbility.Flags.ExpiresWhenSourceOutOfRange) != 0 && a.Source == sourceEntity.Iid)
				{
					if (sourceAbility.Iid == IID.Invalid || sourceAbility.Iid == a.Iid)
					{
						for (int i = 0; i < sourceAbility.Data.effects.Length; i++)
							if (CardAbilityData.IsPersistentSourcedGrantedAbility(sourceAbility.Data.effects[i]) &&
								sourceAbility.Data.effects[i].SecondaryAbility == a.Data)
							{
								return true;
							}
					}
				}
			}
			return false;
		}

		/// <summary>
		/// Looks for at least one ranged ability on the source that would grant something new to a
		/// target in a lane. The trigger check uses a context carrying the AddRangedAbilities
		/// trigger.
		/// </summary>
		private static bool hasAbilitiesAddedOnMovingInRange(SGame sgame, ISEntity sourceEntity, ISEntity targetEntity)
		{
			if ((sourceEntity.Abilities.GetAbilityFlags(sourceEntity.CardData) & SCardAbility.Flags.AbilitySourceRanged) == 0)
				return false;
			if (targetEntity.Lane < 0)
				return false;
			foreach (var a in sourceEntity.Abilities.GetAbilities(sourceEntity.CardData))
			{
				if ((a.AbilityFlags & SCardAbility.Flags.AbilitySourceRanged) != 0 &&
					!targetEntity.Abilities.hasGrantedAbility(sgame, sourceEntity, a) &&
					checkTargetInRange(sgame, a, sourceEntity, targetEntity) &&
					a.IsTriggeredOnTargetWhetherOrNotSuppressed(new SActivationContext(sgame, sourceEntity, TriggerSet.Global | Trigger.AddRangedAbilities, targetEntity, ACTargets.None, -1, -1)))
				{
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Activates each ranged source ability that reaches the target and is not yet granted.
		/// Removals or disables requested by an activation are collected and carried out after the
		/// loop, each with a fresh copy of the context.
		/// </summary>
		public bool AddMovingIntoRangeAbilities(ref AddOrRemoveAbilityContext context)
		{

			if ((context.ActivationContext.sactor.Abilities.GetAbilityFlags(context.ActivationContext.sactor.CardData) &
					SCardAbility.Flags.AbilitySourceRanged) == 0)
			{
				return false;
			}
			SGame sgame = context.ActivationContext.sgame;
			ISEntity sourceEntity = context.ActivationContext.sactor;
			ISEntity targetEntity = context.ActivationContext.STarget;
			if (sourceEntity.Lane < 0)
				return false;
			if (targetEntity.Lane < 0)
				return false;
			bool succeeded = true;
			List<STuple<CardAbilityData, BrisaTec.IID, bool>> abilityDatasToRemove = null;
			foreach (var a in context.ActivationContext.sactor.Abilities.GetAbilities(sourceEntity.CardData))
			{
				if ((a.AbilityFlags & SCardAbility.Flags.AbilitySourceRanged) != 0 &&
					!targetEntity.Abilities.hasGrantedAbility(sgame, sourceEntity, a) &&
					checkTargetInRange(sgame, a, sourceEntity, targetEntity) &&
					a.IsTriggeredOnTargetWhetherOrNotSuppressed(context.ActivationContext))
				{
					SCardAbility.PostActivation postActivationMode;
					var immediateError = a.Activate(context.ActivationContext, out postActivationMode);
					succeeded |= (immediateError == null);
					if (postActivationMode != SCardAbility.PostActivation.None)
						XList.GetAndCreateIfNull(ref abilityDatasToRemove).Add(new STuple<CardAbilityData, BrisaTec.IID, bool>(a.Data, a.Source, postActivationMode == SCardAbility.PostActivation.Disable));
				}
			}
			if (abilityDatasToRemove != null)
			{
				var sCreature = context.ActivationContext.sactor as SCreature;
				if (XDebug.Verify(sCreature != null, XDebug.Param))
					foreach (var pair in abilityDatasToRemove)
					{
						var freshContext = new SActivationContext(context.ActivationContext);
						sCreature.RemoveAbility(ref freshContext, pair.Item1, pair.Item2, pair.Item3);
					}
			}
			return false;
		}

		/// <summary>
		/// Counts only entries that the suppression would actually change: from this source,
		/// listed, not unsilenceable and not already source-suppressed. With no override the count
		/// is 0.
		/// </summary>
		private int countSuppressSourcedAbilities(BrisaTec.IID source, HashSet<GUID> abilityGuids)
		{
			int retval = 0;
			if (XDebug.Verify(source != BrisaTec.IID.Invalid, XDebug.Param) &&
				this.HasOverride &&
				XDebug.Verify(this.abilities.abilitiesOverride != null, XDebug.Param))
			{
				foreach (var a in this.abilities.abilitiesOverride)
					if (a.Source == source &&
						abilityGuids.Contains(a.Data.guid) &&
						(a.Data.abilityFlags & CardAbilityData.Flags.Unsilenceable) == 0 &&
						(a.AbilityFlags & SCardAbility.Flags.Unsilenceable) == 0 &&
						(a.AbilityFlags & SCardAbility.Flags.SuppressedSourceAbility) == 0)
					{
						retval++;
					}
			}
			return retval;
		}

		/// <summary>
		/// Source-suppresses the listed abilities that came from source. The count check also
		/// covers the no-override case before the array is dereferenced.
		/// </summary>
		public bool SuppressSourcedAbilities(ISEntity target, BrisaTec.IID source, HashSet<GUID> abilityGuids, ref AddOrRemoveAbilityContext context)
		{
			if (abilityGuids == null)
				return false;

			// make sure the change actually changes the ability
			if (countSuppressSourcedAbilities(source, abilityGuids) <= 0)
				return false;

			if (!XDebug.Verify(this.abilities.abilitiesOverride != null, XDebug.Param))
				return false;

			var src = this.abilities.abilitiesOverride;
			var carddata = target.CardData;
			this.modify(carddata);
			var dst = this.abilities.abilitiesOverride = new SCardAbility[src.Length];
			for (int i = 0; i < src.Length; i++)
				if (src[i].Source == source && abilityGuids.Contains(src[i].Data.guid))
					copyAbilitySuppress(ref context, dst, i, src[i], SCardAbility.Flags.SuppressedSourceAbility);
				else
					copyAbility(dst, i, src[i]);
			// When the target is not the acting entity, rebuild gets a context whose actor is the
			// target, so cached values are evaluated for the target.
			if (context.ActivationContext.sactor != target)
			{
				var newContext = new SActivationContext(context.ActivationContext.sgame, target, TriggerSet.None);
				this.rebuild(ref newContext, carddata, false);
			}
			else
				this.rebuild(ref context.ActivationContext, carddata, false);
			return true;
		}

		/// <summary>
		/// The aggregate SuppressedSourceAbility flag lets the count skip the scan when nothing on
		/// the card is source-suppressed.
		/// </summary>
		private int countUnsuppressSourcedAbilities(BrisaTec.IID source, HashSet<GUID> abilityGuids)
		{
			int retval = 0;
			if (XDebug.Verify(source != BrisaTec.IID.Invalid && abilityGuids != null, XDebug.Param) &&
				this.HasOverride &&
				XDebug.Verify(this.abilities.abilitiesOverride != null, XDebug.Param) &&
				(this.abilities.abilityFlags & SCardAbility.Flags.SuppressedSourceAbility) != 0)
			{
				foreach (var a in this.abilities.abilitiesOverride)
					if (a.Source == source &&
						(a.AbilityFlags & SCardAbility.Flags.SuppressedSourceAbility) != 0 &&
						abilityGuids.Contains(a.Data.guid))
					{
						retval++;
					}
			}
			return retval;
		}

		public bool UnsuppressSourcedAbilities(ISEntity target, BrisaTec.IID source, HashSet<GUID> abilityGuids, ref AddOrRemoveAbilityContext context)
		{
			if (!XDebug.Verify(abilityGuids != null, XDebug.Param))
				return false;
			if (!this.HasOverride || !XDebug.Verify(this.abilities.abilitiesOverride != null, XDebug.Param))
				return false;

			// make sure the change actually changes the ability
			if (countUnsuppressSourcedAbilities(source, abilityGuids) <= 0)
				return false;

			var src = this.abilities.abilitiesOverride;
			var carddata = target.CardData;
			this.modify(carddata);
			var dst = this.abilities.abilitiesOverride = new SCardAbility[src.Length];
			for (int i = 0; i < src.Length; i++)
				if (src[i].Source == source && abilityGuids.Contains(src[i].Data.guid))
					copyAbilityUnsuppressSource(ref context, dst, i, src[i]);
				else
					copyAbility(dst, i, src[i]);

			this.rebuild(ref context.ActivationContext, carddata, false);
			return true;
		}

		/// <summary>
		/// Counts entries that will be dropped and notes whether any other entry silences the card.
		/// A card without an override counts 0.
		/// </summary>
		private int countRemovedSourcedAbilities(BrisaTec.IID source, HashSet<GUID> abilityGuids, out bool remainsSilenced)
		{
			remainsSilenced = false;
			if (!this.HasOverride || !XDebug.Verify(this.abilities.abilitiesOverride != null, XDebug.Param))
				return 0;
			int retval = 0;
			if (XDebug.Verify(source != BrisaTec.IID.Invalid, XDebug.Param) &&
				this.HasOverride &&
				XDebug.Verify(this.abilities.abilitiesOverride != null, XDebug.Param))
			{
				foreach (var a in this.abilities.abilitiesOverride)
				{
					if (a.Source == source && abilityGuids.Contains(a.Data.guid))
						retval++;
					else if (a.Data.effectFlags.HasFlags(CardEffectFlag.Silenced))
						remainsSilenced = true;
				}
			}
			return retval;
		}

		/// <summary>
		/// Drops every listed ability from source, shrinking the array by the counted amount. If no
		/// remaining ability silences the card, silence suppression is lifted from the rest.
		/// </summary>
		public bool RemoveSourcedAbilities(ISEntity target, BrisaTec.IID source, HashSet<GUID> abilityGuids, ref AddOrRemoveAbilityContext context)
		{
			if (abilityGuids == null)
				return false;

			if (!this.HasOverride || !XDebug.Verify(this.abilities.abilitiesOverride != null, XDebug.Param))
				return false;
			bool remainsSilenced;
			int removeCount = countRemovedSourcedAbilities(source, abilityGuids, out remainsSilenced);

			if (removeCount <= 0)
				return false;

			var src = this.abilities.abilitiesOverride;
			var carddata = target.CardData;
			this.modify(carddata);
			var dst = this.abilities.abilitiesOverride = new SCardAbility[src.Length - removeCount];
			int dstIndex = 0;
			for (int i = 0; i < src.Length; i++)
			{
				if (src[i].Source == source && abilityGuids.Contains(src[i].Data.guid))
				{
					continue; // drop source-linked abilities
				}
				if (!remainsSilenced)
					copyAbilityUnsuppress(ref context, dst, dstIndex, src[i], SCardAbility.Flags.Suppressed);
				else
					copyAbility(dst, dstIndex, src[i]);
				dstIndex++;
			}

			this.rebuild(ref context.ActivationContext, carddata, false);
			return true;
		}

		/// <summary>
		/// Re-evaluates the conditions of the abilities this event can affect. An ability whose
		/// condition evaluates to 0 gets FailedConditionEval, and otherwise the flag is cleared.
		/// Returns true only if at least one ability changed state. Each guid that changed is
		/// recorded in the context's added or removed set.
		/// </summary>
		public bool UpdateConditionalAbilities(ISEntity isentity, ref AddOrRemoveAbilityContext context)
		{
			bool succeeded = true;
			var carddata = isentity.CardData;
			if (!IsConditionalAbilityAffected(carddata, ref context.ActivationContext))
				return false;

			bool hasUnsilenceableAbility = false;
			var isChangeControllerTrigger = context.ActivationContext.triggers.HasTrigger(Trigger.ChangeController);
			var src = GetAbilities(isentity.CardData);
			this.modify(carddata);
			var dst = this.abilities.abilitiesOverride = new SCardAbility[src.Length];
			for (int i = 0; i < src.Length; i++)
			{
				if (MatchesTriggersAndTargetFlags(src[i].CachedConditionEvalTriggers, src[i].CachedConditionEvalTargetFlags, ref context.ActivationContext)
					|| (isChangeControllerTrigger && src[i].IsConditionEvalAffectedByChangeController))
				{
					if (src[i].Data.conditionEval != null)
					{
						// wasActive lets the code record only real state flips. An ability that
						// was already failing and fails again is still copied, but is not
						// reported.
						bool wasActive = (src[i].AbilityFlags & SCardAbility.Flags.FailedConditionEval) == 0;
						if (src[i].Data.conditionEval.Evaluate(ref context.ActivationContext) == 0)
						{
							copyAbilitySuppress(ref context, dst, i, src[i], SCardAbility.Flags.FailedConditionEval);
							if (!wasActive) continue;
							hasUnsilenceableAbility |= succeeded;
							XHashSet.GetOrCreate(ref context.RemovedConditionEvalAbilities).Add(src[i].Data.guid);
						}
						else
						{
							copyAbilityUnsuppress(ref context, dst, i, src[i], SCardAbility.Flags.FailedConditionEval);
							if (wasActive) continue;
							hasUnsilenceableAbility |= succeeded;
							XHashSet.GetOrCreate(ref context.AddedConditionEvalAbilities).Add(src[i].Data.guid);
						}
						continue;
					}
				}
				copyAbility(dst, i, src[i]);
			}
			// At this point hasUnsilenceableAbility is true only if a flip was recorded, so the
			// result reports whether any condition state changed.
			succeeded &= hasUnsilenceableAbility;
			this.rebuild(ref context.ActivationContext, carddata, false);
			return succeeded;
		}

		/// <summary>
		/// Activates one ability by index and returns an error string or null. A once-per-turn
		/// ability is marked used after a successful activation, or when it may be declined and did
		/// not trigger on this target.
		/// </summary>
		public string TriggerAbility(CardData cardData, SActivationContext context, int abilityIndex, out SCardAbility.PostActivation postActivation)
		{
			postActivation = SCardAbility.PostActivation.None;
			if (!XDebug.Verify(context.sactor != null, XDebug.Param))
				return "null context.sactor";
			var abilities = GetAbilities(cardData);
			if (!abilities.IsValidIdx(abilityIndex))
				return "invalid ability index";

			var ability = abilities[abilityIndex];
			if (ability.IsTriggeredOnTarget(context))
			{
				var error = ability.Activate(context, out postActivation);
				if (error != null)
					return error;
				removeOncePerTurnAbility(context, cardData, abilities, abilityIndex, ref ability);
				return null;
			}
			else if (ability.Data.CanDeclineActivation)
			{
				// if this is an ability with an optional trigger like recall then
				// remove the once per turn ability since we did trigger it.
				removeOncePerTurnAbility(context, cardData, abilities, abilityIndex, ref ability);
				return null;
			}
			return string.Format("ability: {0} target: {1} not valid", ability, context.STarget);
		}

		/// <summary>
		/// Marks a once-per-turn ability as used this turn. It rebuilds the override from the
		/// current list, so the card always gets an override here. Returns false when the ability
		/// is not once-per-turn or could not be found again.
		/// </summary>
		private bool removeOncePerTurnAbility(SActivationContext context, CardData cardData, SCardAbility[] abilitiesOrOverride, int abilityIndex, ref SCardAbility ability)
		{
			if (!ability.OncePerTurn)
				return false;

			var abilities = GetAbilities(cardData);
			var copyFrom = abilities;
			if (!XDebug.Verify(copyFrom != null, XDebug.Param))
				return false; // some error we don't expect

			this.modify(cardData);
			var abilityOverrides = this.abilities.abilitiesOverride = new SCardAbility[copyFrom.Length];
			for (int i = 0; i < copyFrom.Length; i++)
			{
				copyAbility(abilityOverrides, i, copyFrom[i]);
			}

			// We may have just modified this data, in which case we need the look-up the once per turn ability again
			if (abilities != abilitiesOrOverride)
			{
				// The list passed in may be stale if the activation changed the override. The
				// ability is then found again by data, flags and source, and is skipped if no
				// entry matches.
				abilityIndex = -1;

				for (int i = 0; i < this.abilities.abilitiesOverride.Length; i++)
				{
					if (this.abilities.abilitiesOverride[i].Data == ability.Data &&
						this.abilities.abilitiesOverride[i].AbilityFlags == ability.AbilityFlags &&
						this.abilities.abilitiesOverride[i].Source == ability.Source)
					{
						abilityIndex = i;
						break;
					}
				}
			}

			// The entry is cloned before marking, so any other array sharing the old object does
			// not see the used turn.
			bool usedUp = false;
			if (abilityIndex >= 0)
			{
				this.abilities.abilitiesOverride[abilityIndex] = this.abilities.abilitiesOverride[abilityIndex].Clone(false);
				this.abilities.abilitiesOverride[abilityIndex].setUsedOnTurn(context.sgame.Turn);
				usedUp = true;
			}
			this.rebuild(ref context, cardData, false);
			return usedUp;
		}

		/// <summary>
		/// Compiled only in editor builds, so calls to it are removed elsewhere, along with
		/// evaluation of their arguments.
		/// </summary>
		[Conditional("UNITY_EDITOR")]
		private static void DebugAbilityGlobal(params object[] unused) {}

		[Conditional("UNITY_EDITOR")]
		private static void DebugAbilityGlobalSkip(params object[] unused) {}

		/// <summary>
		/// Fires the actor's global abilities for one event. Each ability is filtered by global
		/// triggers, ExcludeSelf, preview visibility and lane distance, and then handed to the
		/// game. The first error stops the loop and is returned.
		/// </summary>
		private static string triggerAbilitiesGlobally(SActivationContext context, ISEntity self)
		{
			foreach (var ability in context.sactor.Abilities.GetAbilities(context.sactor.CardData))
			{
				if (ability.Data.globalTriggerFlags.NoMatch(context.triggers))
					continue;
				if (ability.Data.globalTriggerFlags.HasTrigger(Trigger.ExcludeSelf) && context.sactor == self)
					continue;
				if (ability.IsHiddenFromPreviews && context.sgame.IsNonOmniscient)
					continue;
				// Distance is measured from the actor's lane to the source lane, the destination
				// lane or the target's lane, as the ability's flags choose. For example, min 1 and
				// max 2 with lanes 0 and 3 gives a distance of 3, so the ability is skipped.
				if (ability.Data.GlobalMaxRange != -1)
				{
					var sourceLane = context.sactor.Lane;
					int targetLane;
					if (ability.Data.globalTargetFlags.HasFlags(TargetFlag.SrcRange))
						targetLane = context.srcLane;
					else if (ability.Data.globalTargetFlags.HasFlags(TargetFlag.DstRange))
						targetLane = context.dstLane;
					else
						targetLane = context.STarget.Lane;
					if (sourceLane < 0 || targetLane < 0)
						continue;
					var dist = XMath.Abs(sourceLane - targetLane);
					if (dist > ability.Data.GlobalMaxRange || dist < ability.Data.GlobalMinRange)
						continue;
				}
				// context is a by-value copy, so setting Ability here affects only this loop's
				// checks and activation.
				context.Ability = ability.Clone(false); // We do a clone to we can set the correct ability for this loop
				if (ability.IsTriggeredOnTargetWhetherOrNotSuppressed(context))
				{
					var error = context.sgame.ExecuteOrScheduleTriggeredActivation(context, ability);
					if (error != null)
						return error;
				}
			}
			return null;
		}

		/// <summary>
		/// Checks both directions between the moved entity and each lane entity: range-granted
		/// abilities that may now expire are queued for a range check, and ranged sources that now
		/// reach are queued to grant.
		/// </summary>
		private static void scheduleMoveIntoAndOutOfRangeTriggers(SActivationContext context, ISEntity target, ISEntity entity)
		{
			if (target.Abilities.HasAbilitiesExpiryOnOutOfRange(context.sgame, target, entity))
			{
				context.sgame.Schedule(TriggerQueueNode.Type.ExpiresWhenSourceOutOfRangeAbilities,
					new SActivationContext(context.sgame, target, TriggerSet.None, entity, context.targets, context.srcLane, context.dstLane));
			}
			if (entity.Abilities.HasAbilitiesExpiryOnOutOfRange(context.sgame, entity, target))
			{
				context.sgame.Schedule(TriggerQueueNode.Type.ExpiresWhenSourceOutOfRangeAbilities,
					new SActivationContext(context.sgame, entity, TriggerSet.None, target, context.targets, context.srcLane, context.dstLane));
			}
			if (hasAbilitiesAddedOnMovingInRange(context.sgame, entity, target))
			{
				context.sgame.Schedule(TriggerQueueNode.Type.AddMovingIntoRangeAbilities,
					new SActivationContext(context.sgame, entity, TriggerSet.Global | Trigger.AddRangedAbilities, target, context.targets, context.srcLane, context.dstLane));
			}
			if (hasAbilitiesAddedOnMovingInRange(context.sgame, target, entity))
			{
				context.sgame.Schedule(TriggerQueueNode.Type.AddMovingIntoRangeAbilities,
					new SActivationContext(context.sgame, target, TriggerSet.Global | Trigger.AddRangedAbilities, entity, context.targets, context.srcLane, context.dstLane));
			}
		}

		/// <summary>
		/// When a creature or lane enchantment enters, moves or changes controller, an Occupied
		/// trigger is queued whenever the destination lane also holds the other kind. The
		/// enchantment is always the actor and the creature the target.
		/// </summary>
		private static void triggerAbilitiesLocally(ref SActivationContext context)
		{
			var occupyingTriggers = new TriggerSet(Trigger.EnterPlay, Trigger.Move, Trigger.ChangeController);
			if (context.triggers.HasAny(occupyingTriggers) && context.sactor.ActionTargetType == ActionTarget.Type.Creature)
			{
				var enchantment = context.Team.GetEnchantmentFromLane(context.dstLane);
				if (enchantment != null)
				{
					context.sgame.Schedule(TriggerQueueNode.Type.Occupied,
						new SActivationContext(context.sgame, enchantment, Trigger.Occupied, context.sactor, context.dstLane, context.ValueStore));
				}
			}
			else if (context.triggers.HasAny(occupyingTriggers) && context.sactor.ActionTargetType == ActionTarget.Type.LaneEnchantment)
			{
				var creature = context.Team.GetCreatureFromLane(context.dstLane);
				if (creature != null)
				{
					context.sgame.Schedule(TriggerQueueNode.Type.Occupied,
						new SActivationContext(context.sgame, context.sactor, Trigger.Occupied, creature, context.dstLane, context.ValueStore));
				}
			}
		}

		/// <summary>
		/// Draw and discard events are about the card moved, so the target becomes that card rather
		/// than the actor.
		/// </summary>
		private static ISEntity getTargetForGlobalTrigger(ref SActivationContext context)
		{
			var target = context.sactor;
			if (context.triggers.HasAny(TriggerSet.DrawOrDiscard))
				target = context.STarget;
			return target;
		}

		/// <summary>
		/// Broadcasts an event to every entity that may react, in trigger order: players and their
		/// path, power, modifiers, and graveyard and hand cards, then lane entities. It first works
		/// out whether the event left an enchantment unoccupied, so expiry of abilities tied to
		/// occupancy can be queued.
		/// </summary>
		private static string triggerAbilitiesGlobally(ref SActivationContext context)
		{
			var target = getTargetForGlobalTrigger(ref context);
			var targets = context.targets;
			bool leavePlayTrigger = context.triggers.HasTrigger(Trigger.LeavePlay);
			bool isChangeController = context.triggers.HasTrigger(Trigger.ChangeController);
			bool isMove = context.triggers.HasTrigger(Trigger.Move);
			bool isExpireUnoccupiedTrigger = context.triggers.HasTrigger(Trigger.ExpireUnoccupiedAbilities);
			bool abilitySource = false;
			string error;
			SLaneEnchantment unoccupiedEnchantment = null;
			int originalDstLane;

			// A lane enchantment counts as unoccupied when the source lane has no live creature
			// left. It also counts when a moved enchantment lands in a lane without one. Either
			// way it must be flagged as sourcing unoccupied-dependent abilities.
			if (leavePlayTrigger || isMove || isChangeController)
			{
				abilitySource = (target.Abilities.GetAbilityFlags(target.CardData) & SCardAbility.Flags.AbilitySource) != 0;
				if (leavePlayTrigger || isMove)
				{
					var team = context.Team;
					var creature = team.GetCreatureFromLane(context.srcLane);
					if (creature == null || !creature.IsAlive)
					{
						var enchantment = team.GetEnchantmentFromLane(context.srcLane);
						if (enchantment != null && (enchantment.Abilities.GetAbilityFlags(enchantment.CardData) & SCardAbility.Flags.AbilitySourceUnoccupied) != 0)
							unoccupiedEnchantment = enchantment;
					}
					else if (isMove && target.ActionTargetType == ActionTarget.Type.LaneEnchantment)
					{
						var enchantment = team.GetEnchantmentFromLane(context.dstLane);
						if (enchantment == target)
						{
							var abilityFlags = enchantment.Abilities.GetAbilityFlags(enchantment.CardData);
							creature = team.GetCreatureFromLane(context.dstLane);
							if ((abilityFlags & SCardAbility.Flags.AbilitySourceUnoccupied) != 0 &&
								(creature == null || !creature.IsAlive))
							{
								unoccupiedEnchantment = enchantment;
							}
						}
					}
				}
			}
			else if (isExpireUnoccupiedTrigger)
			{
				abilitySource = (context.sactor.Abilities.GetAbilityFlags(context.sactor.CardData) & SCardAbility.Flags.AbilitySource) != 0;
				unoccupiedEnchantment = context.sactor as SLaneEnchantment;
			}

			// Kept before any per-entity context is built, so every nested context reports the
			// event's original destination lane.
			originalDstLane = context.dstLane;

			// Each player gets a relation-specific global trigger added, so abilities can react
			// only to events caused by allies or opponents.
			foreach (var player in iteratePlayersInTriggerOrder(context.sgame, context.sactor))
			{
				var relation = context.sgame.GetRelation(context.sactor, player);
				var globalTriggers = context.triggers | CardAbilityData.GetGlobalRelationTrigger(relation);
				TriggerSet playerTriggers;

				playerTriggers = player.Abilities.GetGlobalAbilityTriggers(player.CardData);
				bool noPlayerTriggerMatch = playerTriggers.NoMatch(globalTriggers);
				// Entities holding abilities that expire on source leave or unoccupancy must be
				// visited even when no global trigger matches.
				bool playerTriggerActive = player.Abilities.HasOverride && (player.Abilities.GetAbilityFlags(player.CardData) & (SCardAbility.Flags.ExpiresWhenSourceLeaves | SCardAbility.Flags.ExpiresWhenSourceUnoccupied)) != 0;

				if (!noPlayerTriggerMatch ||
					playerTriggerActive)
				{
					var newContext = new SActivationContext(context.sgame, player, globalTriggers, target, targets,
						relation, player.Lane, originalDstLane, context.srcLane, context.dstLane, context.ValueStore);

					if (!noPlayerTriggerMatch)
					{
						error = triggerAbilitiesGlobally(newContext, context.sactor);
						if (error != null)
							return error;
					}

					if (playerTriggerActive)
					{
						tryTriggerExpiresWhenSourceUnoccupied(player, ref newContext, unoccupiedEnchantment);
						tryTriggerExpiresWhenSourceLeaves(player, ref newContext, leavePlayTrigger, target);
					}
				}

				// Relation-change expiry only matters when the moved entity is itself an ability
				// source.
				if (isChangeController && player.Abilities.HasOverride)
				{
					if (abilitySource && (player.Abilities.GetAbilityFlags(player.CardData) & SCardAbility.Flags.ExpiresWhenSourceRelationChanged) != 0)
					{
						var newContext = new SActivationContext(context.sgame, player, globalTriggers, target, targets,
							relation, player.Lane, originalDstLane, context.srcLane, context.dstLane, context.ValueStore);

						tryTriggerExpiresWhenSourceRelationChanged(player, ref newContext, isChangeController, abilitySource, target);
					}
				}
				if (player.Path != null)
				{
					playerTriggers = player.Path.Abilities.GetGlobalAbilityTriggers(player.Path.CardData);
					if (!playerTriggers.NoMatch(globalTriggers))
					{
						error = triggerAbilitiesGlobally(new SActivationContext(context.sgame, player.Path, globalTriggers, target, targets,
							context.srcLane, context.dstLane, context.ValueStore), context.sactor);
						if (error != null)
							return error;
					}
				}

				if (player.Power != null)
				{
					playerTriggers = player.Power.Abilities.GetGlobalAbilityTriggers(player.Power.CardData);
					if (!playerTriggers.NoMatch(globalTriggers))
					{
						error = triggerAbilitiesGlobally(new SActivationContext(context.sgame, player.Power, globalTriggers, target, targets,
							context.srcLane, context.dstLane, context.ValueStore), context.sactor);
						if (error != null)
							return error;
					}
				}

				// Each modifier chain is followed through SubEntity links, and the walk stops at
				// the first modifier with neither a matching trigger nor a relevant expiry.
				for (int i = 0; i < player.PlayerModifiers.Length; i++)
				{
					for (var m = player.PlayerModifiers[i]; m != null && m.HasCard; m = m.SubEntity as SPlayerModifier)
					{
						playerTriggers = m.Abilities.GetGlobalAbilityTriggers(m.CardData);
						noPlayerTriggerMatch = playerTriggers.NoMatch(globalTriggers);
						playerTriggerActive = m.Abilities.HasOverride && (m.Abilities.GetAbilityFlags(m.CardData) & (SCardAbility.Flags.ExpiresWhenSourceLeaves | SCardAbility.Flags.ExpiresWhenSourceUnoccupied)) != 0;

						if (noPlayerTriggerMatch && !playerTriggerActive)
							break;

						var newContext = new SActivationContext(context.sgame, m, globalTriggers, target, targets,
							context.srcLane, context.dstLane, context.ValueStore);

						if (!noPlayerTriggerMatch)
						{
							error = triggerAbilitiesGlobally(newContext, context.sactor);
							if (error != null)
								return error;
						}

						if (playerTriggerActive)
						{
							tryTriggerExpiresWhenSourceUnoccupied(m, ref newContext, unoccupiedEnchantment);
							tryTriggerExpiresWhenSourceLeaves(m, ref newContext, leavePlayTrigger, target);
						}
					}
				}
				if (player.Graveyard.CardsTriggeredFromGraveyard != null)
				{
					foreach (var card in player.Graveyard.CardsTriggeredFromGraveyard)
					{
						playerTriggers = card.Abilities.GetGlobalAbilityTriggers(card.CardData);
						if (!playerTriggers.NoMatch(globalTriggers))
						{
							error = triggerAbilitiesGlobally(new SActivationContext(context.sgame, card, globalTriggers, target, targets,
								relation, context.srcLane, originalDstLane, context.srcLane, context.dstLane, context.ValueStore), context.sactor);
							if (error != null)
								return error;
						}
					}
				}
				if (player.CardsTriggeredFromHand != null)
				{
					foreach (var card in player.CardsTriggeredFromHand)
					{
						playerTriggers = card.Abilities.GetGlobalAbilityTriggers(card.CardData);
						if (!playerTriggers.NoMatch(globalTriggers))
						{
							error = triggerAbilitiesGlobally(new SActivationContext(context.sgame, card, globalTriggers, target, targets,
								relation, context.srcLane, originalDstLane, context.srcLane, context.dstLane, context.ValueStore), context.sactor);
							if (error != null)
								return error;
						}
					}
				}

				// Hand cards and every graveyard card are scanned for expiry only when a source
				// left play, an enchantment became unoccupied, or control changed.
				if (((abilitySource && leavePlayTrigger) || unoccupiedEnchantment != null) || isChangeController)
				{
					for (int i = 0; i < player.hand.Count; ++i)
					{
						var card = player.hand[i];
						var hasRelevantExpiration = (card.Abilities.HasOverride && (card.Abilities.GetAbilityFlags(card.CardData) & (SCardAbility.Flags.ExpiresWhenSourceLeaves | SCardAbility.Flags.ExpiresWhenSourceUnoccupied | SCardAbility.Flags.ExpiresWhenSourceNotOwner | SCardAbility.Flags.ExpiresWhenSourceNotAlly | SCardAbility.Flags.ExpiresWhenSourceNotEnemy)) != 0);

						if (hasRelevantExpiration)
						{
							var newContext = new SActivationContext(context.sgame, card, context.triggers, target, targets,
								relation, context.srcLane, originalDstLane, context.srcLane, context.dstLane, context.ValueStore);
							tryTriggerExpiresWhenSourceUnoccupied(card, ref newContext, unoccupiedEnchantment);
							tryTriggerExpiresWhenSourceLeaves(card, ref newContext, leavePlayTrigger, target);
							tryTriggerExpiresWhenSourceRelationChanged(card, ref newContext, isChangeController, abilitySource, target);
						}
					}
					// Graveyard cards are checked without the aggregate-flag prefilter used for
					// hand cards. Each tryTrigger call does its own check.
					foreach (var card in player.Graveyard.Cards)
					{
						var newContext = new SActivationContext(context.sgame, card, globalTriggers, target, targets,
							context.srcLane, context.dstLane, context.ValueStore);
						tryTriggerExpiresWhenSourceLeaves(card, ref newContext, leavePlayTrigger, target);
						tryTriggerExpiresWhenSourceUnoccupied(card, ref newContext, unoccupiedEnchantment);
						tryTriggerExpiresWhenSourceRelationChanged(card, ref newContext, isChangeController, abilitySource, target);
					}
				}
			}

			// Lane entities are visited after all players have been processed.
			error = triggerAbilitiesGloballyLanes(ref context, unoccupiedEnchantment, abilitySource);
			if (error != null)
				return error;

			return null;
		}

		/// <summary>
		/// The acting player comes first, with later seats in a fixed order. For example, in a
		/// four-player game actor 2 gives 2, 3, 0, 1, and in a two-player game actor 1 gives 1, 0.
		/// </summary>
		private static IEnumerable<SPlayer> iteratePlayersInTriggerOrder(SGame sgame, ISEntity sactor)
		{
			// The index is clamped into the player range, so an out-of-range value such as -1 is
			// treated as player 0. A null actor falls back to the game's acting player.
			int actingPlayer = XMath.Clamp(sactor == null ? sgame.ActingPlayer : sactor.GetPlayerIdx(sgame), 0, sgame.players.Count - 1);

			if (sgame.IsFourPlayer)
			{
				switch (actingPlayer)
				{
					case 1:
						yield return sgame.players[1];
						yield return sgame.players[0];
						yield return sgame.players[3];
						yield return sgame.players[2];
						break;

					case 2:
						yield return sgame.players[2];
						yield return sgame.players[3];
						yield return sgame.players[0];
						yield return sgame.players[1];
						break;

					case 3:
						yield return sgame.players[3];
						yield return sgame.players[2];
						yield return sgame.players[1];
						yield return sgame.players[0];
						break;

					default:
						yield return sgame.players[0];
						yield return sgame.players[1];
						yield return sgame.players[2];
						yield return sgame.players[3];
						break;
				}

				yield break;
			}

			for (int ii = 0; ii < 2; ii++)
				yield return sgame.players[(ii + actingPlayer) % 2];
		}

		/// <summary>
		/// Visits each team's lanes in order and processes the creature before the enchantment. The
		/// relation starts from the team's primary player.
		/// </summary>
		private static string triggerAbilitiesGloballyLanes(ref SActivationContext context, SLaneEnchantment unoccupiedEnchantment, bool abilitySource)
		{
			var target = getTargetForGlobalTrigger(ref context);
			bool leavePlayTrigger = context.triggers.HasTrigger(Trigger.LeavePlay);
			bool isChangeController = context.triggers.HasTrigger(Trigger.ChangeController);
			bool isMove = context.triggers.HasTrigger(Trigger.Move);
			bool isFourPLayer = context.sgame.IsFourPlayer;

			foreach (var team in iterateTeamsInTriggerOrder(context.sgame, context.sactor))
			{
				var relation = context.sgame.GetRelation(team.PrimaryPlayerIndex, target);
				var globalTriggers = context.triggers | CardAbilityData.GetGlobalRelationTrigger(relation);
				bool isTeamEvaluated = true;

				var lanes = team.lanes;
				for (int laneIndex = 0; laneIndex < lanes.Count; laneIndex++)
				{
					var lane = lanes[laneIndex];
					// In four-player games, passing lane 6 or 7 forces the relation to be
					// re-derived at the next occupied lane. Past lane 6 it comes from the next
					// player index, and at lane 6 an Ally relation becomes Owner. Lanes 0 to 5
					// keep the primary player's relation.
					if (isFourPLayer)
					{
						if (laneIndex == 6 || laneIndex == 7)
							isTeamEvaluated = false;
					}
					if (lane.creature != null)
					{
						if (!isTeamEvaluated)
						{
							if (laneIndex > 6)
							{
								relation = context.sgame.GetRelation(team.PrimaryPlayerIndex + 1, target);
								globalTriggers = context.triggers | CardAbilityData.GetGlobalRelationTrigger(relation);
							}
							else if (relation == Relation.Ally) // reset to owner
							{
								relation = Relation.Owner;
								globalTriggers = context.triggers | CardAbilityData.GetGlobalRelationTrigger(relation);
							}
							isTeamEvaluated = true;
						}

						var error = triggerAbilitiesGloballyLaneCreature(ref context, lane.creature, laneIndex, relation, globalTriggers, unoccupiedEnchantment, abilitySource, leavePlayTrigger, isMove, isChangeController);
						if (error != null)
							return error;
					}

					if (lane.enchantment != null)
					{
						if (!isTeamEvaluated)
						{
							if (laneIndex > 6)
							{
								relation = context.sgame.GetRelation(team.PrimaryPlayerIndex + 1, target);
								globalTriggers = context.triggers | CardAbilityData.GetGlobalRelationTrigger(relation);
							}
							else if (relation == Relation.Ally) // reset to owner
							{
								relation = Relation.Owner;
								globalTriggers = context.triggers | CardAbilityData.GetGlobalRelationTrigger(relation);
							}
							isTeamEvaluated = true;
						}
						var error = triggerAbilitiesGloballyLaneEnchantment(ref context, lane.enchantment, laneIndex, relation, globalTriggers, unoccupiedEnchantment, abilitySource, leavePlayTrigger, isMove, isChangeController);
						if (error != null)
							return error;
					}
				}
			}
			return null;
		}

		/// <summary>
		/// The actor's team is yielded first, then the other one. Only two teams are produced.
		/// </summary>
		private static IEnumerable<STeam> iterateTeamsInTriggerOrder(SGame sgame, ISEntity sactor)
		{
			int first = sactor.GetTeamIndex(sgame);
			yield return sgame.teams[first];
			yield return sgame.teams[first == 0 ? 1 : 0];
		}

		/// <summary>
		/// Handles one lane creature for a global event. Dead creatures are skipped. A live one
		/// gets its expiry checks if it holds an override, range scheduling on a move, its global
		/// abilities, and cached-value, persist-while and condition updates.
		/// </summary>
		private static string triggerAbilitiesGloballyLaneCreature(
			ref SActivationContext context,
			SCreature creature,
			int ii,
			Relation relation,
			TriggerSet globalTriggers,
			SLaneEnchantment unoccupiedEnchantment,
			bool abilitySource,
			bool leavePlayTrigger,
			bool moveTrigger,
			bool isChangeControllerTrigger
			)
		{
			if (creature.IsAlive)
			{
				var target = getTargetForGlobalTrigger(ref context);
				int originalDstLane = context.dstLane;
				int dstLane = context.dstLane;
				int srcLane = context.srcLane;
				var newContext = new SActivationContext(context.sgame, creature, globalTriggers, target, context.targets,
					relation, ii, originalDstLane, srcLane, dstLane, context.ValueStore);

				if (creature.Abilities.HasOverride)
				{
					var creatureFlags = creature.Abilities.GetAbilityFlags(creature.CardData);
					if (unoccupiedEnchantment != null && (creatureFlags & SCardAbility.Flags.ExpiresWhenSourceUnoccupied) != 0)
					{
						tryTriggerExpiresWhenSourceUnoccupied(creature, ref newContext, unoccupiedEnchantment);
					}
					if (leavePlayTrigger && target != null && (creatureFlags & SCardAbility.Flags.ExpiresWhenSourceLeaves) != 0)
					{
						tryTriggerExpiresWhenSourceLeaves(creature, ref newContext, leavePlayTrigger, target);
					}
					if (isChangeControllerTrigger && abilitySource && (creatureFlags & SCardAbility.Flags.ExpiresWhenSourceRelationChanged) != 0)
					{
						tryTriggerExpiresWhenSourceRelationChanged(creature, ref newContext, isChangeControllerTrigger, abilitySource, target);
					}
				}

				// Range checks run for every lane entity on a move, because any of them may have
				// entered or left the mover's range.
				if (moveTrigger)
					scheduleMoveIntoAndOutOfRangeTriggers(context, target, creature);
				var creatureTriggers = creature.Abilities.GetGlobalAbilityTriggers(creature.CardData);

				if (!creatureTriggers.NoMatch(globalTriggers))
				{
					var error = triggerAbilitiesGlobally(newContext, context.sactor);
					if (error != null)
						return error;
				}

				// Cached values are updated immediately. Persist-while and conditional checks are
				// queued so they run with the game's trigger ordering.
				if (creature.SCard.IsCachedValueAffected(ref newContext))
					creature.UpdateCachedEvalValues(ref newContext);

				if (creature.SCard.IsPersistWhileAffected(ref newContext))
				{
					context.sgame.Schedule(TriggerQueueNode.Type.CheckPersistWhileEvalAbilities,
						new SActivationContext(context.sgame, creature, TriggerSet.None, target, context.targets,
							ii, originalDstLane, srcLane, dstLane, context.ValueStore));
				}
				if (creature.SCard.IsConditionalAbilityAffected(ref newContext))
				{
					context.sgame.Schedule(TriggerQueueNode.Type.UpdateConditionalEvalAbilities,
						new SActivationContext(context.sgame, creature, newContext.triggers, target, context.targets,
							ii, originalDstLane, srcLane, dstLane, context.ValueStore));
				}
			}
			return null;
		}

		/// <summary>
		/// Same per-entity handling as for creatures, with two differences: the target is always
		/// the event's actor, and enchantments get no cached-value or conditional updates.
		/// </summary>
		private static string triggerAbilitiesGloballyLaneEnchantment(
			ref SActivationContext context,
			SLaneEnchantment enchantment,
			int ii,
			Relation relation,
			TriggerSet globalTriggers,
			SLaneEnchantment unoccupiedEnchantment,
			bool abilitySource,
			bool leavePlayTrigger,
			bool moveTrigger,
			bool isChangeControllerTrigger)
		{
			var target = context.sactor;
			int originalDstLane = context.dstLane;
			int dstLane = context.dstLane;
			int srcLane = context.srcLane;
			var newContext = new SActivationContext(context.sgame, enchantment, globalTriggers, target, context.targets,
				relation, ii, originalDstLane, srcLane, dstLane, context.ValueStore);

			var enchantmentFlags = enchantment.Abilities.GetAbilityFlags(enchantment.CardData);
			if (enchantment.Abilities.HasOverride)
			{
				if (unoccupiedEnchantment != null && (enchantmentFlags & SCardAbility.Flags.ExpiresWhenSourceUnoccupied) != 0)
				{
					tryTriggerExpiresWhenSourceUnoccupied(enchantment, ref newContext, unoccupiedEnchantment);
				}
				if (leavePlayTrigger && target != null && (enchantmentFlags & SCardAbility.Flags.ExpiresWhenSourceLeaves) != 0)
				{
					tryTriggerExpiresWhenSourceLeaves(enchantment, ref newContext, leavePlayTrigger, target);
				}
				if (isChangeControllerTrigger && abilitySource && (enchantmentFlags & SCardAbility.Flags.ExpiresWhenSourceRelationChanged) != 0)
				{
					tryTriggerExpiresWhenSourceRelationChanged(enchantment, ref newContext, isChangeControllerTrigger, abilitySource, target);
				}
			}

			if (moveTrigger)
				scheduleMoveIntoAndOutOfRangeTriggers(context, target, enchantment);
			var enchantmentTriggers = enchantment.Abilities.GetGlobalAbilityTriggers(enchantment.CardData);

			if (!enchantmentTriggers.NoMatch(globalTriggers))
			{
				var error = triggerAbilitiesGlobally(newContext, context.sactor);
				if (error != null)
					return error;
			}

			if (enchantment.SCard.IsPersistWhileAffected(ref newContext))
			{
				context.sgame.Schedule(TriggerQueueNode.Type.CheckPersistWhileEvalAbilities,
					new SActivationContext(context.sgame, enchantment, TriggerSet.None, target, context.targets,
						ii, originalDstLane, srcLane, dstLane, context.ValueStore));
			}
			return null;
		}

		/// <summary>
		/// Queues an expiry pass when the entity holds abilities tied to the unoccupied
		/// enchantment. The queued context targets that enchantment and uses the entity's own lane
		/// as its source lane.
		/// </summary>
		private static void tryTriggerExpiresWhenSourceUnoccupied(ISEntity entity, ref SActivationContext context, SLaneEnchantment unoccupiedEnchantment)
		{
			if (unoccupiedEnchantment != null && entity.Abilities.HasExpirableAbilities(ref context, SCardAbility.Flags.ExpiresWhenSourceUnoccupied, unoccupiedEnchantment))
			{
				context.sgame.Schedule(TriggerQueueNode.Type.ExpiresWhenSourceUnoccupiedAbilities,
					new SActivationContext(context.sgame, entity, Trigger.ExpireUnoccupiedAbilities, unoccupiedEnchantment, context.targets,
						entity.Lane, context.dstLane, context.originalSrcLane, context.originalLane, context.ValueStore));
			}
		}

		/// <summary>
		/// Queues an expiry pass only for leave-play events, and only when this entity holds
		/// abilities from the leaving source that would expire.
		/// </summary>
		private static void tryTriggerExpiresWhenSourceLeaves(ISEntity entity, ref SActivationContext context, bool leavePlayTrigger, ISEntity abilitySource)
		{
			if (leavePlayTrigger && entity.Abilities.HasExpirableAbilities(ref context, SCardAbility.Flags.ExpiresWhenSourceLeaves, abilitySource))
			{
				context.sgame.Schedule(TriggerQueueNode.Type.ExpiresWhenSourceLeavesAbilities,
					new SActivationContext(context.sgame, entity, context.triggers, abilitySource, context.targets,
						context.srcLane, context.dstLane, context.originalSrcLane, context.originalLane, context.ValueStore));
			}
		}

		/// <summary>
		/// Queues a relation-change expiry pass only for controller changes of an ability source.
		/// </summary>
		private static void tryTriggerExpiresWhenSourceRelationChanged(ISEntity entity, ref SActivationContext context, bool isChangeControllerTrigger, bool abilitySource, ISEntity source)
		{
			if (isChangeControllerTrigger && abilitySource && entity.Abilities.HasExpirableAbilities(ref context, SCardAbility.Flags.ExpiresWhenSourceRelationChanged, source))
			{
				context.sgame.Schedule(TriggerQueueNode.Type.ExpiresWhenSourceRelationChangedAbilities,
					new SActivationContext(context.sgame, entity, TriggerSet.None, source, context.targets,
						context.srcLane, context.dstLane, context.originalSrcLane, context.originalLane, context.ValueStore));
			}
		}

		/// <summary>
		/// Entry point for firing all abilities reacting to an event. It runs the actor's own
		/// abilities, then lane occupation, then global handling. count is increased once for each
		/// own ability that fired.
		/// </summary>
		public static string TriggerAbilities(SActivationContext context, ref int count)
		{
			// The counter is shared by every call in the process and is raised per nested call.
			// Past 1000 nested calls the chain stops with an error instead of running on.
			var recId = Interlocked.Increment(ref triggerAbilitiesRecursionGuard);
			try
			{
				if (!XDebug.Verify(recId < triggerAbilitiesRecursionMax, XDebug.Param))
					return "TriggerAbilities recursion guard reached";
				if (!XDebug.Verify(context.sactor != null, XDebug.Param))
					return "TriggerAbilities sactor is null";

				// Triggered on self
				CardData cardData = null;
				// Players always read their CardData. Other entities read it only when they hold a
				// card, so an entity without one skips its own abilities.
				if (context.sactor.ActionTargetType == ActionTarget.Type.Player)
					cardData = context.sactor.CardData;
				else if (context.sactor.HasCard)
					cardData = context.sactor.CardData;
				if (cardData != null)
				{
					var thisAbilityTriggers = context.sactor.Abilities.GetAbilityTriggers(cardData);
					DebugAbilityGlobal("Executing trigger check for:{0} with triggers:{1}  GlobalAbilityTriggers:{2}",
						cardData.Desc, context.triggers.ToDelimitedString("|"), thisAbilityTriggers.ToDelimitedString("|"));

					// The aggregate triggers skip the per-ability scan when nothing on the card
					// reacts to this event.
					if (context.sactor.Abilities.GetAbilityTriggers(cardData).HasAny(context.triggers))
					{
						var abilities = context.sactor.Abilities.GetAbilities(cardData);
						DebugAbilityGlobal("{0} has active triggers {1}", cardData.Desc, context.triggers.ToDelimitedString("|"));
						for (int i = 0; i < abilities.Length; i++)
						{
							var ability = abilities[i];

							if (ability.IsTriggeredOnTarget(context))
							{
								var error = context.sgame.ExecuteOrScheduleTriggeredActivation(context, ability);
								if (error != null)
									return error;
								// This runs after each own ability fires, so a once-per-turn
								// ability is marked used before the next check.
								context.sactor.Abilities.removeOncePerTurnAbility(context, cardData, abilities, i, ref ability);
								count++;
							}
						}
					}
					else
					{
						DebugAbilityGlobalSkip("Skipping {0} which has trigger mask:{1} vs queried triggers:{2}", cardData.Desc, thisAbilityTriggers.ToDelimitedString("|"), context.triggers.ToDelimitedString("|"));
					}
				}

				// This handles any handcoded triggers
				triggerAbilitiesLocally(ref context);

				// Only events with a trigger from this set are broadcast globally, so local-only
				// events stop here.
				if (context.triggers.HasAny(TriggerSet.NeverGlobalTriggerInverseMask))
					return triggerAbilitiesGlobally(ref context);
				return null;
			}
			finally
			{
				// Runs on every exit, including the early error returns, so the depth count never
				// stays raised.
				Interlocked.Decrement(ref triggerAbilitiesRecursionGuard);
			}
		}

		public static string TriggerAbilities(SActivationContext context)
		{
			int trackDebugUnused = 0;
			return TriggerAbilities(context, ref trackDebugUnused);
		}

		private const int triggerAbilitiesRecursionMax = 1000;
		private static int triggerAbilitiesRecursionGuard;

		/// <summary>
		/// Always returns four slots. Extra inputs are ignored and missing ones are filled with 0.
		/// For example, (5, 7) gives [5, 7, 0, 0].
		/// </summary>
		public static AbilityValue[] BuildAbilityValues(params long[] values)
		{
			var retval = new AbilityValue[4];
			int i = 0;
			for (i = 0; i < Math.Min(retval.Length, values.Length); i++)
				retval[i] = new AbilityValue(values[i]);
			for (; i < retval.Length; i++)
				retval[i] = new AbilityValue(0);
			return retval;
		}

		/// <summary>
		/// Returns the data of the first alive ability reacting to the trigger, after a quick check
		/// of the card's aggregate triggers. Null when there is none.
		/// </summary>
		public static CardAbilityData GetFirstAbilityWithTrigger(ISEntity isentity, Trigger trigger)
		{
			if (!XDebug.Verify(isentity != null, XDebug.Param))
				return null;
			var carddata = isentity.CardData;
			if (carddata != null)
			{
				if (isentity.Abilities.GetAbilityTriggers(carddata).HasTrigger(trigger))
					foreach (var a in isentity.Abilities.GetAbilities(carddata))
						if (a.IsAlive && a.IsTriggered(trigger))
							return a.Data;
			}

			return null;
		}

		/// <summary>
		/// Turns what a change recorded in the context into follow-up work, in this order:
		/// suppress, reinstate and remove sourced abilities, fire Unsilenced, then queue
		/// tag-restricted expiry if the tags changed.
		/// </summary>
		public static void TryScheduleOnAbilitiesChanged(ref AddOrRemoveAbilityContext context, ISEntity sentity)
		{
			if (context.SuppressedSourceAbilities != null)
				ScheduleSourcedAbilitiesSuppression(ref context, sentity);
			if (context.ReinstatedSourceAbilities != null)
				ScheduleSourcedAbilitiesReinstatement(ref context, sentity);
			if (context.RemovedSourceAbilities != null)
				ScheduleSourcedAbilitiesRemoval(ref context, sentity);
			if (context.Unsilenced)
				TriggerAbilities(new SActivationContext(
					context.ActivationContext.sgame, sentity, Trigger.Unsilenced, sentity));
			TryScheduleExpireTagRestrictedAbilities(ref context, sentity);
		}

		/// <summary>
		/// Queues suppression of the recorded source abilities' grants on other entities rather
		/// than applying it now.
		/// </summary>
		public static void ScheduleSourcedAbilitiesSuppression(ref AddOrRemoveAbilityContext context, ISEntity sentity)
		{
			if (context.SuppressedSourceAbilities == null)
				return;

			var sgame = context.ActivationContext.sgame;
			if (!XDebug.Verify(sgame != null && sentity != null, XDebug.Param))
				return;
			sgame.ScheduleUpdateAbilityId(TriggerQueueNode.Type.SuppressedSourceAbilities, sentity,
				context.SuppressedSourceAbilities);
		}

		/// <summary>
		/// Applies suppression to every player and to each lane creature and enchantment. Lane
		/// entities that are the source themselves are skipped.
		/// </summary>
		public static string SuppressSourcedAbilities(ref SActivationContext context, BrisaTec.IID source, HashSet<GUID> abilityGuids)
		{
			foreach (var player in context.sgame.players)
				player.SuppressSourcedAbilities(ref context, source, abilityGuids);
			foreach (var team in context.sgame.teams)
			{
				for (int i = 0; i < team.lanes.Count; i++)
				{
					var creature = team.lanes[i].creature;
					if (creature != null && creature.Iid != source)
						creature.SuppressSourcedAbilities(ref context, source, abilityGuids);
					var encantment = team.lanes[i].enchantment;
					if (encantment != null && encantment.Iid != source)
						encantment.SuppressSourcedAbilities(ref context, source, abilityGuids);
				}
			}
			return null;
		}

		public static void ScheduleSourcedAbilitiesReinstatement(ref AddOrRemoveAbilityContext context, ISEntity sentity)
		{
			if (context.ReinstatedSourceAbilities == null)
				return;

			var sgame = context.ActivationContext.sgame;
			if (!XDebug.Verify(sgame != null && sentity != null, XDebug.Param))
				return;
			sgame.ScheduleUpdateAbilityId(TriggerQueueNode.Type.UnsuppressSourcedAbilities, sentity,
				context.ReinstatedSourceAbilities);
		}

		public static string UnsuppressSourcedAbilities(ref SActivationContext context, BrisaTec.IID source, HashSet<GUID> abilityGuids)
		{
			// One context is reused, with its actor switched to each entity in turn before that
			// entity is processed.
			var newContext = new SActivationContext(context.sgame, NullSEntity.Instance, null);
			foreach (var player in context.sgame.players)
			{
				newContext.sactor = player;
				player.UnsuppressSourcedAbilities(ref newContext, source, abilityGuids);
			}
			foreach (var team in context.sgame.teams)
			{
				for (int i = 0; i < team.lanes.Count; i++)
				{
					var creature = team.lanes[i].creature;
					if (creature != null && creature.Iid != source)
					{
						newContext.sactor = creature;
						creature.UnsuppressSourcedAbilities(ref newContext, source, abilityGuids);
					}
					var encantment = team.lanes[i].enchantment;
					if (encantment != null && encantment.Iid != source)
					{
						newContext.sactor = encantment;
						encantment.UnsuppressSourcedAbilities(ref newContext, source, abilityGuids);
					}
				}
			}
			return null;
		}

		public static void ScheduleSourcedAbilitiesRemoval(ref AddOrRemoveAbilityContext context, ISEntity sentity)
		{
			if (context.RemovedSourceAbilities == null)
				return;

			var sgame = context.ActivationContext.sgame;
			if (!XDebug.Verify(sgame != null && sentity != null, XDebug.Param))
				return;
			sgame.ScheduleUpdateAbilityId(TriggerQueueNode.Type.RemoveSourcedAbilities, sentity,
				context.RemovedSourceAbilities);
		}

		/// <summary>
		/// A switch between null and non-null counts as a change, as does any difference between
		/// the sets. Only then are tag-restricted abilities queued for re-checking.
		/// </summary>
		public static void TryScheduleExpireTagRestrictedAbilities(ref AddOrRemoveAbilityContext context, ISEntity sentity)
		{
			var tags = sentity.Abilities.GetTags(sentity.CardData);
			if ((tags == null && context.OldTags != null) || (tags != null && (context.OldTags == null || !tags.SetEquals(context.OldTags))))
				context.ActivationContext.sgame.Schedule(TriggerQueueNode.Type.ExpireTagRestrictedAbilities, new SActivationContext(context.ActivationContext.sgame, sentity, TriggerSet.None, sentity));
		}

		/// <summary>
		/// Same traversal as SuppressSourcedAbilities, asking each entity to drop the listed grants
		/// from source.
		/// </summary>
		public static string RemoveSourcedAbilities(ref SActivationContext context, BrisaTec.IID source, HashSet<GUID> abilityGuids)
		{
			foreach (var player in context.sgame.players)
				player.RemoveSourcedAbilities(ref context, source, abilityGuids);
			foreach (var team in context.sgame.teams)
			{
				for (int i = 0; i < team.lanes.Count; i++)
				{
					var creature = team.lanes[i].creature;
					if (creature != null && creature.Iid != source)
						creature.RemoveSourcedAbilities(ref context, source, abilityGuids);
					var encantment = team.lanes[i].enchantment;
					if (encantment != null && encantment.Iid != source)
						encantment.RemoveSourcedAbilities(ref context, source, abilityGuids);
				}
			}
			return null;
		}

		/// <summary>
		/// Returns the index of the first entry with the guid, whether or not it is alive, or -1.
		/// </summary>
		public int GetFirstAbilityWithGuid(CardData cardData, GUID abilityGuid)
		{
			if (cardData == null) return -1;

			var abilities = this.GetAbilities(cardData);
			if (abilities != null)
			{
				for (int k = 0; k < abilities.Length; ++k)
				{
					if (abilities[k].Data.guid == abilityGuid)
						return k;
				}
			}

			return -1;
		}

		/// <summary>
		/// Defaults to one target. Each ability reacting to the triggers overwrites both counts, so
		/// the last matching ability decides the result.
		/// </summary>
		public static void GetTargetCounts(SGame sgame, ISEntity sentity, TriggerSet triggers, ISEntity starget, out int targetsMin, out int targetsMax)
		{
			targetsMin = targetsMax = 1;

			foreach (var sAbility in sentity.Abilities.GetAbilitiesForTrigger(sentity.CardData, triggers))
			{
				var context = new SActivationContext(sgame, sentity, triggers, starget);
				var minTargets = (int)sAbility.TargetsMin.Evaluate(ref context);
				var maxTargets = (int)sAbility.TargetsMax.Evaluate(ref context);
				targetsMin = minTargets;
				targetsMax = maxTargets;
			}
		}

		/// <summary>
		/// Checks that this copy agrees with another: override presence, flags, effect flags, all
		/// 12 cache slots, tags, and each ability's data, flags, source and expiry. It stops at the
		/// first mismatch and returns false.
		/// </summary>
		public bool Validate(SAbilities sabilities, IEntity entity, ISEntity sentity)
		{
			// test abilities
			if (!XDebug.Verify(this.HasOverride == sabilities.HasOverride,
				"Abilities override mismatch Entity:{0} (Presentation:{1}  SGame:{2})", entity.Desc, this.HasOverride, sabilities.HasOverride, XDebug.Param))
			{
				return false;
			}

			if (!this.HasOverride)
				return true;

			if (!XDebug.Verify(this.GetAbilityFlags(entity.CardData) == sabilities.GetAbilityFlags(sentity.CardData),
				"Ability flags mismatch Entity:{0} (Presentation:{1}  SGame:{2})", entity.Desc,
				this.GetAbilityFlags(entity.CardData), sabilities.GetAbilityFlags(sentity.CardData), XDebug.Param))
			{
				return false;
			}

			if (!XDebug.Verify(this.GetEffectFlags(entity.CardData) == sabilities.GetEffectFlags(sentity.CardData),
				"Effect flags mismatch Entity:{0} (Presentation:{1}  SGame:{2})", entity.Desc,
				this.GetEffectFlags(entity.CardData), sabilities.GetEffectFlags(sentity.CardData), XDebug.Param))
			{
				return false;
			}

			// Iterates cache slots by enum value up to 12, the same bound GetCachedValue enforces.
			for (var cacheIndex = CardEffect.EffectCache.ModifyAttack; (int)cacheIndex < 12; ++cacheIndex)
			{
				var v = this.GetCachedValue(entity.CardData, cacheIndex);
				var sv = sabilities.GetCachedValue(sentity.CardData, cacheIndex);
				if (!XDebug.Verify(v == sv,
					"Effect cache mismatch Entity:{0} (CacheIndex:{1} Presentation:{2}  SGame:{3}", entity.Desc,
					cacheIndex, v, sv, XDebug.Param))
				{
					return false;
				}
			}

			var myTags = this.GetTags(entity.CardData);
			var theirTags = sabilities.GetTags(sentity.CardData);
			// Tags are compared in enumeration order with SequenceEqual, so two equal sets that
			// enumerate in different orders fail this check.
			if (!XDebug.Verify((myTags == null && theirTags == null) || (myTags != null && theirTags != null && myTags.SequenceEqual(theirTags)),
				"Tags mismatch Entity:{0} (Presentation:{1}  SGame:{2})", entity.Desc,
				myTags != null ? myTags.ToDelimitedString(", ") : "(null)", theirTags != null ? theirTags.ToDelimitedString(", ") : "(null)", XDebug.Param))
			{
				return false;
			}

			var myAbilities = this.GetAbilities(entity.CardData);
			var theirAbilities = sabilities.GetAbilities(sentity.CardData);
			if (!XDebug.Verify(myAbilities.Length == theirAbilities.Length,
				"Abilities count mismatch Entity:{0} (Presentation:{1}  SGame:{2})", entity.Desc,
				myAbilities.Length, theirAbilities.Length, XDebug.Param))
			{
				return false;
			}

			// Abilities are compared slot by slot, so the same abilities in a different order
			// count as a mismatch.
			for (int i = 0; i < myAbilities.Length; i++)
			{
				if (!XDebug.Verify(myAbilities[i].Data == theirAbilities[i].Data,
						"Ability data mismatch Entity:{0} Ability:{1} (Presentation:{2}  SGame:{3})", entity.Desc, i,
						myAbilities[i].Data.description, theirAbilities[i].Data.description, XDebug.Param))
				{
					return false;
				}
				if (!XDebug.Verify(myAbilities[i].AbilityFlags == theirAbilities[i].AbilityFlags,
						"Ability flags mismatch Entity:{0} Ability:{1} (Presentation:{2}  SGame:{3})", entity.Desc, i,
						myAbilities[i].AbilityFlags, theirAbilities[i].AbilityFlags, XDebug.Param))
				{
					return false;
				}
				if (!XDebug.Verify(myAbilities[i].Source == theirAbilities[i].Source,
						"Ability source mismatch Entity:{0} Ability:{1} (Presentation:{2}  SGame:{3})", entity.Desc, i,
						myAbilities[i].Source, theirAbilities[i].Source, XDebug.Param))
				{
					return false;
				}
				if (!XDebug.Verify(myAbilities[i].Expiry == theirAbilities[i].Expiry,
						"Ability expiry mismatch Entity:{0} Ability:{1} (Presentation:{2}  SGame:{3})", entity.Desc, i,
						myAbilities[i].Expiry, theirAbilities[i].Expiry, XDebug.Param))
				{
					return false;
				}
			}
			return true;
		}
	}
}
