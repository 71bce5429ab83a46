using System;
using System.Collections.Generic;
using BrisaTec;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
	/// <summary>
	/// Base of every effect an ability can carry. One shared, stateless instance exists per
	/// CardEffect.Type (see GetFromType); EffectData links to it after PostProcess. Passive
	/// keyword effects contribute a CardEffectFlag, cached-value effects a slot of the 12-entry
	/// effect cache that SAbilities folds with CacheOperation.
	/// </summary>
	public abstract class CardEffect
	{
		/// <summary>
		/// The kind of an effect. Values are persisted by name or number in the ability
		/// database, so new entries go at the end of their group.
		/// </summary>
		public enum Type
		{
			None = 0,

			// Effects with their own class.
			ActivateAbility,
			ActivateAbilityLiveValues,
			AddCardToHand,
			AllowClobberTags,
			AllowClobberByTags,
			BounceToHand,
			BounceShuffleIntoLibrary,
			BounceShuffleIntoLibraryNotTop,
			BounceTopOfLibrary,
			BounceBottomOfLibrary,
			BrainWashing,
			DivinationPeek,
			DivinationBottom,
			DivinationShuffle,
			DivinationAndDrawPeek,
			DivinationAndDrawBottom,
			DivinationAndDrawShuffle,
			Tutor,
			TutorBottom,
			TutorShuffle,
			GrantAbility,
			GrantAbilityFreezeValues,
			GrantAction,
			GrantStandardAction,
			GrantMoveAction,
			GrantManaGem,
			GrantTempManaGem,
			GrantPlayerModifier,
			SplicingLab,
			Harm,
			Damage,
			Heal,
			HealAll,
			HealNoScriptEvent,
			InsertCardIntoLibraryTop,
			InsertCardIntoLibraryBottom,
			InsertCardIntoLibraryShuffled,
			InsertCardIntoLibraryShuffledNotTop,
			MarchingOrders,
			MarchingOrdersEnchantments,
			MarchingOrdersAll,
			Mill,
			Null,
			Pillage,
			PlayCardOutOfTurn,
			PushyOni,
			Reanimate,
			ReanimateGraveyardCreature,
			RefreshMana,
			RefreshManaColored,
			RemoveAbility,
			RemoveAbilityBySource,
			ShuffleLibrary,
			Summon,
			SummonClobber,
			Transform,
			TransformKeepHealth,
			TransformKeepAbilities,
			TransformKeepHealthAndAbilities,
			TriggeredTargetedAbility,
			SuppressEffect,

			// Passive keyword effects, one per CardEffectFlag.
			Defender,
			Immobile,
			FirstStrike,
			DoubleStrike,
			Overrun,
			Haste,
			Backline,
			Agile,
			DeathTouch,
			Piercing,
			LifeSteal,
			LifeLink,
			Invulnerable,
			Warded,
			Teleport,
			Silenced,
			Stun,
			ZeroPower,
			Scarred,
			DefenderDoesntStrike,
			TridentAttack,
			BanishOnKilled,
			CannotAttack,
			HandRevealed,
			Pawn,
			Swift,
			DoubleDamageVsMinions,
			Flare,
			AllowEnchantmentClobber,
			CastingCostNoGems,
			StackingArtifact,
			Unsilenceable,
			Stealth,
			CastingCostNoMana,

			// Cached-value effects, one per EffectCache slot.
			ModifyAttack,
			DamageReduction,
			Frailty,
			Focused,
			Slayer,
			ManaCastingCostClear,
			Regenerate,
		}

		/// <summary>
		/// Slots of the per-card effect cache (12 entries, slot 0 unused).
		/// </summary>
		public enum EffectCache
		{
			None = 0,
			ModifyAttack,
			DamageReduction,
			Frailty,
			Focused,
			Slayer,
			ManaCastingCostClear,
			Regenerate,
		}

		public enum EffectCacheOperation
		{
			None = 0,
			Sum,
			Min,
			Max,
		}

		/// <summary>
		/// A keyword shown in card text: the effect type and the ability that defines it.
		/// </summary>
		public class KeywordData
		{
			public Type type;
			public CardAbilityData data;

			public KeywordData(Type type, CardAbilityData data)
			{
				this.type = type;
				this.data = data;
			}

			public override string ToString() => $"Keyword({type}, {data?.name})";
		}

		public const int EffectCacheCount = 12;

		/// <summary>
		/// Keywords in ascending keywordOrder, filled by CardAbilityDatabase.PostProcess.
		/// </summary>
		public static readonly List<KeywordData> KeywordList = new List<KeywordData>();

		static readonly ECache effectCacheDefaults = new ECache(new int[EffectCacheCount]);

		/// <summary>
		/// Starting values of the effect cache: every slot 0.
		/// </summary>
		public static ECache EffectCacheDefaults => effectCacheDefaults;

		// Per-instance description of what the effect contributes to a card's static state.
		CardEffectFlagSet flags = CardEffectFlagSet.None;
		EffectCache cacheIndex = EffectCache.None;
		EffectCacheOperation cacheOperation = EffectCacheOperation.None;
		int cacheAbsMaxValue = int.MaxValue;

		public CardEffectFlagSet Flags => flags;
		public EffectCache CacheIndex => cacheIndex;
		public EffectCacheOperation CacheOperation => cacheOperation;
		public int CacheAbsMaxValue => cacheAbsMaxValue;
		public bool HasEffectCache => cacheIndex != EffectCache.None && cacheOperation != EffectCacheOperation.None;

		public Type EffectType { get; private set; }

		public virtual TargetFlagSet ValidTargetFlags => TargetFlagPreset.None;

		/// <summary>
		/// Whether the effect could apply to context's target. The default tries nothing and
		/// accepts any target that is present.
		/// </summary>
		public virtual bool CanTarget(SActivationContext context, SCardAbility ability, int effectIndex, bool evaluateForTriggerScheduling)
		{
			return context.STarget != null;
		}

		public abstract ActivationResult Activate(ref SActivationContext context, SCardAbility ability, int effectIndex);

		/// <summary>
		/// Hook run once per card for every effect of its abilities after the card data loads.
		/// </summary>
		public virtual void PostProcess(CardData cardData, int abilityIndex, CardAbilityData abilityData, int effectIndex)
		{
		}

		/// <summary>
		/// Activates the effect and numbers the invocation. While a game action is validated the
		/// result is recorded in GamePerformer under that number, so the presenting game that
		/// replays the action can tell (by the same number) how each effect turned out.
		/// </summary>
		public ActivationResult Activate0(ref SActivationContext context, SCardAbility ability, int effectIndex)
		{
			SGame sgame = context.sgame;
			int invocationId = sgame.EffectInvocationId;
			ActivationResult result = Activate(ref context, ability, effectIndex);
			if (sgame.IsValidateAction && GamePerformer.IsInstantiated)
			{
				var results = GamePerformer.Instance.EffectInvocationResults;
				int index = invocationId - GamePerformer.Instance.EffectInvocationBase;
				if (index >= 0)
				{
					while (results.Count < index)
						results.Add(new ActivationResult(ActivationResultType.NoTargets, null));
					if (index == results.Count)
						results.Add(result);
					else
						results[index] = result;
				}
			}
			sgame.EffectInvocationId = invocationId + 1;
			return result;
		}

		public override string ToString() => $"{GetType().Name}({EffectType})";

		#region Registry

		static Dictionary<Type, CardEffect> byType;
		static Dictionary<string, Type> byName;
		static readonly object registryLock = new object();

		/// <summary>
		/// The shared effect object for a type, or null (with a verify) for None or an unknown
		/// type.
		/// </summary>
		public static CardEffect GetFromType(Type type)
		{
			var table = getTable();
			CardEffect effect;
			if (!XDebug.Verify(table.TryGetValue(type, out effect), "CardEffect.GetFromType: no effect for type {0}", type))
				return null;
			return effect;
		}

		/// <summary>
		/// Maps an ability name to the effect type of the same name (case-insensitive), or None.
		/// </summary>
		public static Type GetTypeFromName(string name)
		{
			if (string.IsNullOrEmpty(name))
				return Type.None;
			getTable();
			Type type;
			return byName.TryGetValue(name, out type) ? type : Type.None;
		}

		public static void RegisterKeyword(Type type, CardAbilityData data)
		{
			if (!XDebug.Verify(data != null && type != Type.None, "RegisterKeyword: invalid keyword {0}", type))
				return;
			foreach (var existing in KeywordList)
			{
				// A keyword appears once; a second registration replaces the ability data.
				if (existing.type == type)
				{
					existing.data = data;
					return;
				}
			}
			KeywordList.Add(new KeywordData(type, data));
		}

		public static bool IsTransformEffect(Type type)
		{
			switch (type)
			{
				case Type.Transform:
				case Type.TransformKeepHealth:
				case Type.TransformKeepAbilities:
				case Type.TransformKeepHealthAndAbilities:
					return true;
			}
			return false;
		}

		/// <summary>
		/// An effect that hands its secondary ability to other entities for as long as its source
		/// keeps it (granted abilities with a valid secondary ability).
		/// </summary>
		public static bool IsPersistentSourceEffect(CardAbilityData.EffectData effect)
		{
			if (effect == null)
				return false;
			return (effect.effectType == Type.GrantAbility || effect.effectType == Type.GrantAbilityFreezeValues)
				&& effect.secondaryAbility != GUID.Invalid;
		}

		static Dictionary<Type, CardEffect> getTable()
		{
			var table = byType;
			if (table != null)
				return table;
			lock (registryLock)
			{
				if (byType == null)
				{
					var t = new Dictionary<Type, CardEffect>();
					var n = new Dictionary<string, Type>(StringComparer.OrdinalIgnoreCase);
					foreach (Type type in Enum.GetValues(typeof(Type)))
					{
						if (type == Type.None)
							continue;
						var effect = create(type);
						if (effect == null)
							continue;
						effect.EffectType = type;
						t[type] = effect;
						n[type.ToString()] = type;
					}
					byName = n;
					byType = t;
				}
				return byType;
			}
		}

		static CardEffect create(Type type)
		{
			switch (type)
			{
				case Type.ActivateAbility: return new ActivateAbilityEffect(true);
				case Type.ActivateAbilityLiveValues: return new ActivateAbilityEffect(false);
				case Type.AddCardToHand: return new AddCardToHandEffect();
				case Type.AllowClobberTags: return new AllowClobberTags(false);
				case Type.AllowClobberByTags: return new AllowClobberTags(true);
				case Type.BounceToHand: return new BounceEffect(BounceEffect.Destination.ToOwnersHand);
				case Type.BounceShuffleIntoLibrary: return new BounceEffect(BounceEffect.Destination.ShuffledIntoOwnersLibrary);
				case Type.BounceShuffleIntoLibraryNotTop: return new BounceEffect(BounceEffect.Destination.ShuffledIntoOwnersLibraryNotTop);
				case Type.BounceTopOfLibrary: return new BounceEffect(BounceEffect.Destination.TopOfOwnersLibrary);
				case Type.BounceBottomOfLibrary: return new BounceEffect(BounceEffect.Destination.BottomOfOwnersLibrary);
				case Type.BrainWashing: return new BrainWashingEffect();
				case Type.DivinationPeek: return new DivinationEffect(DivinationEffect.Style.Peek, false);
				case Type.DivinationBottom: return new DivinationEffect(DivinationEffect.Style.Bottom, false);
				case Type.DivinationShuffle: return new DivinationEffect(DivinationEffect.Style.Shuffle, false);
				case Type.DivinationAndDrawPeek: return new DivinationEffect(DivinationEffect.Style.Peek, true);
				case Type.DivinationAndDrawBottom: return new DivinationEffect(DivinationEffect.Style.Bottom, true);
				case Type.DivinationAndDrawShuffle: return new DivinationEffect(DivinationEffect.Style.Shuffle, true);
				case Type.Tutor: return new DivinationEffect(DivinationEffect.Style.Peek, true, true);
				case Type.TutorBottom: return new DivinationEffect(DivinationEffect.Style.Bottom, true, true);
				case Type.TutorShuffle: return new DivinationEffect(DivinationEffect.Style.Shuffle, true, true);
				case Type.GrantAbility: return new GrantAbilityEffect(false);
				case Type.GrantAbilityFreezeValues: return new GrantAbilityEffect(true);
				case Type.GrantAction: return new GrantActionEffect(GrantActionEffect.GrantActionType.Legacy);
				case Type.GrantStandardAction: return new GrantActionEffect(GrantActionEffect.GrantActionType.Standard);
				case Type.GrantMoveAction: return new GrantActionEffect(GrantActionEffect.GrantActionType.Move);
				case Type.GrantManaGem: return new GrantManaGem(false);
				case Type.GrantTempManaGem: return new GrantManaGem(true);
				case Type.GrantPlayerModifier: return new GrantPlayerModifier();
				case Type.SplicingLab: return new SplicingLabEffect();
				case Type.Harm: return new HarmOrHealEffect(-1, false);
				case Type.Damage: return new HarmOrHealEffect(-1, true);
				case Type.Heal: return new HarmOrHealEffect(1, false);
				case Type.HealAll: return new HarmOrHealEffect(0, false);
				case Type.HealNoScriptEvent: return new HarmOrHealEffect(2, false);
				case Type.InsertCardIntoLibraryTop: return new InsertCardIntoLibrary(InsertCardIntoLibrary.LibraryTargetT.Top);
				case Type.InsertCardIntoLibraryBottom: return new InsertCardIntoLibrary(InsertCardIntoLibrary.LibraryTargetT.Bottom);
				case Type.InsertCardIntoLibraryShuffled: return new InsertCardIntoLibrary(InsertCardIntoLibrary.LibraryTargetT.Shuffled);
				case Type.InsertCardIntoLibraryShuffledNotTop: return new InsertCardIntoLibrary(InsertCardIntoLibrary.LibraryTargetT.ShuffledNotTop);
				case Type.MarchingOrders: return new MarchingOrdersEffect(true, false);
				case Type.MarchingOrdersEnchantments: return new MarchingOrdersEffect(false, true);
				case Type.MarchingOrdersAll: return new MarchingOrdersEffect(true, true);
				case Type.Mill: return new MillEffect();
				case Type.Null: return new NullEffect();
				case Type.Pillage: return new PillageEffect();
				case Type.PlayCardOutOfTurn: return new PlayCardOutOfTurnEffect();
				case Type.PushyOni: return new PushyOniEffect();
				case Type.Reanimate: return new ReanimateEffect();
				case Type.ReanimateGraveyardCreature: return new ReanimateGraveyardCreatureEffect();
				case Type.RefreshMana: return new RefreshManaEffect();
				case Type.RefreshManaColored: return new RefreshManaColoredEffect();
				case Type.RemoveAbility: return new RemoveAbilityEffect(false);
				case Type.RemoveAbilityBySource: return new RemoveAbilityEffect(true);
				case Type.ShuffleLibrary: return new ShuffleLibraryEffect();
				case Type.Summon: return new SummonEffect(false);
				case Type.SummonClobber: return new SummonEffect(true);
				case Type.Transform: return new TransformEffect(false, false);
				case Type.TransformKeepHealth: return new TransformEffect(true, false);
				case Type.TransformKeepAbilities: return new TransformEffect(false, true);
				case Type.TransformKeepHealthAndAbilities: return new TransformEffect(true, true);
				case Type.TriggeredTargetedAbility: return new TriggeredTargetedAbilityEffect();
				case Type.SuppressEffect: return new PassiveEffect();

				case Type.ModifyAttack: return PassiveEffect.Cached(EffectCache.ModifyAttack, EffectCacheOperation.Sum, 99);
				case Type.DamageReduction: return PassiveEffect.Cached(EffectCache.DamageReduction, EffectCacheOperation.Sum, 99);
				case Type.Frailty: return PassiveEffect.Cached(EffectCache.Frailty, EffectCacheOperation.Sum, 99);
				case Type.Focused: return PassiveEffect.Cached(EffectCache.Focused, EffectCacheOperation.Sum, 99);
				case Type.Slayer: return PassiveEffect.Cached(EffectCache.Slayer, EffectCacheOperation.Sum, 99);
				case Type.ManaCastingCostClear: return PassiveEffect.Cached(EffectCache.ManaCastingCostClear, EffectCacheOperation.Sum, 99);
				case Type.Regenerate: return PassiveEffect.Cached(EffectCache.Regenerate, EffectCacheOperation.Max, 99);
			}

			// The keyword types share their name with the CardEffectFlag they grant.
			CardEffectFlag flag;
			if (Enum.TryParse(type.ToString(), false, out flag))
				return PassiveEffect.Flagged(flag);

			XDebug.LogError("CardEffect.create: unhandled effect type {0}", type);
			return null;
		}

		/// <summary>
		/// A static effect: it does nothing when activated beyond reporting its target, and
		/// counts through the flag or cache slot it carries while its ability is live.
		/// </summary>
		sealed class PassiveEffect : CardEffect
		{
			public static PassiveEffect Flagged(CardEffectFlag flag)
			{
				var effect = new PassiveEffect();
				effect.flags = new CardEffectFlagSet(flag);
				return effect;
			}

			public static PassiveEffect Cached(EffectCache index, EffectCacheOperation operation, int absMax)
			{
				var effect = new PassiveEffect();
				effect.cacheIndex = index;
				effect.cacheOperation = operation;
				effect.cacheAbsMaxValue = absMax;
				return effect;
			}

			public override TargetFlagSet ValidTargetFlags => TargetFlagPreset.AnyRelation;

			public override bool CanTarget(SActivationContext context, SCardAbility ability, int effectIndex, bool evaluateForTriggerScheduling)
			{
				return context.STarget != null && context.STarget != NullSEntity.Instance;
			}

			public override ActivationResult Activate(ref SActivationContext context, SCardAbility ability, int effectIndex)
			{
				var result = new ActivationResult(ActivationResultType.Success, null);
				InitializeActivationResultStealth(ref result, context.sactor, ability);
				if (context.STarget == null || context.STarget == NullSEntity.Instance)
				{
					result.Success = false;
					result.NoTargets = true;
				}
				return result;
			}
		}

		#endregion

		#region Stealth and secondary effects

		/// <summary>
		/// Records in result whether the acting entity is stealthed (and so whether activating
		/// this ability breaks its stealth) and whether the ability is visible to the local player.
		/// </summary>
		public static void InitializeActivationResultStealth(ref ActivationResult result, ISEntity sactor, SCardAbility ability)
		{
			bool breaksStealth = ability == null || ability.Data == null || !ability.Data.DoesntBreakStealth;
			InitializeActivationResultStealth(ref result, sactor, ability == null ? uint.MaxValue : ability.revealedStealth);
			if (!breaksStealth)
				result.HadStealth = false;
		}

		public static void InitializeActivationResultStealth(ref ActivationResult result, ISEntity sactor, uint revealedStealth)
		{
			result.HadStealth = sactor != null && sactor != NullSEntity.Instance && sactor.HasEffectFlag(CardEffectFlag.Stealth);
			result.IsAbilityRevealedToLocalPlayer = (revealedStealth & localPlayerMask()) != 0;
		}

		/// <summary>
		/// The reveal bit of the player watching the game; a server or headless game sees all.
		/// </summary>
		static uint localPlayerMask()
		{
			if (GameController.IsGameValid && GameController.Instance.LocalPlayer != null)
			{
				int local = GameController.Instance.LocalPlayer.Index;
				if (local >= 0 && local < 32)
					return 1u << local;
			}
			return uint.MaxValue;
		}

		/// <summary>
		/// Folds the stealth bit of a secondary result into the primary one.
		/// </summary>
		public static void MergeStealthActivationResult(ref ActivationResult result, ActivationResultType other)
		{
			if ((other & ActivationResultType.HasStealth) != 0)
				result.HadStealth = true;
		}

		/// <summary>
		/// After a successful activation by a stealthed actor, breaks its stealth (revealing it to
		/// everyone and firing BreakStealth) when perform is set.
		/// </summary>
		public static void TryRevealStealthAndPresent(ref ActivationResult result, SGame sgame, ISEntity sactor, ISEntity starget, Presentation presentation = null, bool perform = true)
		{
			if (!perform || !result.HadStealth || sgame == null)
				return;
			if ((result.Type & ActivationResultType.Error) != 0 || (result.Type & ActivationResultType.Success) == 0)
				return;

			SCreature creature = sactor as SCreature;
			if (creature == null || !creature.HasStealth || creature.HasBrokenStealth)
				return;

			if (creature.RevealedStealth != sgame.AllPlayersRevealedFlags)
				creature.RevealStealthAll(sgame);
			creature.HasBrokenStealth = true;
			SAbilities.TriggerAbilities(new SActivationContext(sgame, creature, Trigger.BreakStealth, creature));
		}

		public static ActivationResult InitializeAndTryRevealStealthAndPresent(SGame sgame, ISEntity sactor, SCardAbility ability, ISEntity starget, Presentation presentation = null, bool perform = true)
		{
			var result = new ActivationResult(ActivationResultType.Success, null);
			InitializeActivationResultStealth(ref result, sactor, ability);
			TryRevealStealthAndPresent(ref result, sgame, sactor, starget, presentation, perform);
			return result;
		}

		/// <summary>
		/// Runs the secondary effect of primary's effect slot on context's target. A slot without
		/// a secondary effect, or a target the secondary effect can't take, succeeds with
		/// NoTargets and changes nothing.
		/// </summary>
		public static ActivationResult ApplySecondaryEffect(CardEffect primary, ref SActivationContext context, SCardAbility ability, int effectIndex)
		{
			if (!XDebug.Verify(ability != null && ability.Data != null && ability.Data.effects != null
				&& effectIndex >= 0 && effectIndex < ability.Data.effects.Length, "ApplySecondaryEffect: invalid effect index {0}", effectIndex))
				return new ActivationResult(ActivationResultType.Error, "ApplySecondaryEffect: invalid effect index");

			var effectData = ability.Data.effects[effectIndex];
			var secondary = effectData.SecondaryEffect;
			if (secondary == null || secondary is NullEffect)
				return new ActivationResult(ActivationResultType.Success | ActivationResultType.NoTargets, null);

			if (context.STarget == null || !secondary.CanTarget(context, ability, effectIndex, false))
				return new ActivationResult(ActivationResultType.Success | ActivationResultType.NoTargets, null);

			var oldAbility = context.Ability;
			var result = SCardAbility.ActivateWithFx(ref context, ability, effectIndex, true);
			context.Ability = oldAbility;
			return result;
		}

		#endregion
	}
}
