using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace BrisaTec.Ccg {

[Serializable,DebuggerDisplay("{name}")]
public class CardAbilityData {

	[Flags]
	public enum Flags {
		None									= 0,
		StacksWithSelf							= 1 << 0,		// data:yes		ability modifier will stack with other instances of the same (live) ability modifier regardless of source card
		Nonstacking								= 1 << 1,		// data:yes		only one ability modifier having the same actual ability modifier assigned to it (via CardEffect.GetSourcedEffectModifierTargetSet) is allowed to exist in a given card's 'live' effect collection
		NonstackingIfSameSource					= 1 << 2,		// data:yes		same as Nonstacking, but extra logic handles the case where the same source card "recasts" the same ability modifier basically resetting it to full duration
		StackExtendExpiry						= 1 << 3,
		AbilitySource							= 1 << 4,		// data:yes		ability is a card ability that allows other card abilities to be granted to applicable cards - these other card abilities will expire when the source card expires (either 'unoccupied or 'ranged' expiration will also need to be set)
		AbilitySourceRanged						= 1 << 5,		// data:yes		ability-source whose granted abilities will expire when the source card leaves the applicable set of positions (see DoesExpire)
		AbilitySourceUnoccupied					= 1 << 6,		// data:yes		ability-source whose granted abilities will expire when the source card inherits an occupant (intended for area-permanent style abilities)
		AbilityValuesIsCardGuid					= 1 << 7,		// data:yes		IEval::EvalArgs[n] are GUID of a card  -- result used for 'tooltip' and also  -- 'u' is assigned to the result, hence the GUID becomes "CardGuid_u"
		AbilityValuesAreStringKey				= 1 << 8,		// data:yes		IEval::EvalArgs[n] are string keys into GameDatabase strings -- useful for values that need int-to-string translation or begin as a string in the data source along with being resolved in the Eval phase
		Unsilenceable							= 1 << 9,		// data:yes
		DisallowSacrificeOnSap					= 1 << 10,		// data:yes
		RemoveOnActivate						= 1 << 11,		// data:yes, tools		remove (permanently destroy) this ability when it activates
		DisableOnActivate						= 1 << 12,		// data:yes				ability activated is disabled on activate -- only used for preview logic at this time (ie. in CardViewGUIUtil.DrawCardAbilityPreview) and not actual evaluation and not for automated ability execution
		TargetsMinValue0						= 1 << 13,		// data:yes		TargetsMin is "0 by default" meaning that "no-targets" are allowed for this ability
		TargetsMaxValue0						= 1 << 14,		// data:yes		TargetsMax is "0 by default" meaning that no-targets are allowed - most activation and triggered abilities should set this bit so that they can't be automatically executed when there are no legal targets.
		BanishAfterUse							= 1 << 15,		// data:yes		if this ability has been 'spent' (ie. fully resolve its actions) then it does not go to the graveyard like a spell or a triggered ability but is instead removed from the game - in most cases this value does not need to be explicitly set because the conditions for this value are inferred -- regardless of this flag, the 'go to graveyard' conditions are also checked.
		TriggersFromGraveyard					= 1 << 16,		// data:yes		triggered ability will fire off anywhere in the graveyard -- though a specific TriggerFlags and PermissionFlags must still be defined otherwise the trigger will never "fire off"
		TriggersFromHand						= 1 << 17,		// data:yes		triggered ability will fire off anywhere in the hand -- though a specific TriggerFlags and PermissionFlags must still be defined otherwise the trigger will never "fire off"
		PlayerModifierSummon                    = 1 << 18,      // data:yes     treats a modifier granted by a summoned card similar to a crystalborn player modifier ability -- globalModifier trigger is set when it is fired off from a card, has source card guid and controller, and remains present until the source card returns to the player's hand or is shuffled into the library -- intended to be used for effects granted by a 'shuffle in' or 'reveal in play' ability
		OncePerTurn								= 1 << 19,      // data: yes	ability will only function or trigger once on each applicable card every turn
		HideIfFailedConditionEval				= 1 << 20,      // data: yes	ability tooltip won't be shown at all in preview when it's conditional is failed
		AbilitySourceRangedOwner				= 1 << 21,      // data:yes		ability-source whose granted abilities will expire when the source card leaves the applicable set of positions (see DoesExpire) and targetting should always be restricted to the card's controller
		AbilitySourceRangedExcludeSelf  		= 1 << 22,      // data:yes		ability-source that excludes the source card itself in the range check and instead only grants the modifier to other cards
		TriggeredActivation						= 1 << 23,		// data:yes		card ability can be a triggered ability that can set as an option on multiple activation effects -- card ability must at a minimum set the TriggerFlags and TargetFlags - may use a conditionEval - and the effect must have a list of valid targets otherwise ability WILL NOT auto-trigger.
		CanDeclineActivation					= 1 << 24,      // data:yes		card ability is optional for the activation castsource
		HideFromPreview							= 1 << 25,      // data:yes		card ability's tooltip will not be shown in the preview social wheel -- best used for cosmetic effects
		ExecuteImmediately						= 1 << 26,      // data:yes		card ability activation and resolution is automatically run regardless of whether or not player input is required -- note that this bit is only intended for ability activations in the current ActivationEntry -- specifically for alterations that inspire another ability activation to become pending -- ie. this allows the Stunned ability to cause the "on_stunned" trigger to fire off in which the real logic is what the player is interested in
		IsAwaken								= 1 << 27,
		DoesntBreakStealth						= 1 << 28,      // data:yes		whether the toggling of this ability still implies the target has intended to do something harmful - ability will not break stealth when the ability activates, except in cases where the stealth bit is explicitly defined
		CheckAbilityPresentOnActivate			= 1 << 29,      //				When ability activates, check if card still has that ability present before resolving, if not do not resolve.
		IsConditionEvalAffectedByChangeController = 1 << 31,	// extrinsic	alteration is present which affects any ability using CondEvalOpNegateStateChange
	}

	public class EffectData {
		public CardEffect.Type			effectType;				// The type of effect to trigger
		[OmitIfDefault] public int		effectValue;			// The value of the effect, if applicable
		[OmitIfDefault] public TargetFlagSet effectTargetFlags;	// Used to determine valid targets. Note post processing: if this flags is Flags.None then effect is applied to the card itself.
		[OmitIfDefault] public int		EffectTargetMinRange;	// 0 = lower bound of effect is equal to triggeredTargetCard[0] (inclusive). > 0 == effect range LowerBound will be triggeredTargetCard[0] + EffectTargetMinRange (inclusive) - The range is measured from the "true target" of which this effect may influence all of the affected cards Min/Maxrange. The first valid target selection is filtered for only those cards within [EffectTargetMinRange & EffectTargetMaxRange) this range implicitly includes any target range for the containing modifier (where the modifier range also always assumes a 'valid target selection' exists) and will be the primary selector -- leaving all other cards around it with a so-called 'aoe' effect.
		/// <summary>
		/// The default -1 means no upper bound, matching RangeUnlimited.
		/// </summary>
		[OmitIfDefault] public int		EffectTargetMaxRange = -1;	// -1: (null value) no upper bound. 0 == this effect will target only the true target. > 0 == effect range UpperBound will be triggerTargetCard[0] + EffectTargetMaxRange (exclusive) The range is measured the same way as described in EffectTargetMinRange.
		[OmitIfDefault] public string	effectVfx = "";			// The effect of this VFX
		public HashSet<string>			effectTargetTags;		// additional per-effect tags that can be used to aid in valid target determination, particularly in situations where a "secondary effect" exists.
		[OmitIfDefault] public CardEffect.Type
										secondaryEffectType;	// A secondary additional effect, which will usually have a different target
		[OmitIfDefault] public int		SecondaryTargetMinRange;
		[OmitIfDefault] public int		SecondaryTargetMaxRange;
		[OmitIfDefault] public TargetFlagSet
										secondaryTargetFlags = TargetFlagPreset.None;
		public HashSet<string>			secondaryEffectTargetTags;
		[OmitIfDefault] public string	secondaryEffectVfx = "";
		[OmitIfDefault] public string	secondaryEffectVfx2 = "";
		[OmitIfDefault] public GUID		secondaryAbility;	// ability guid of an additional ability to be merged into source card
		[OmitIfDefault] public SCardAbility.Flags
										secondaryAbilityFlags;
		[OmitIfDefault] public SCardAbilityCost
										secondaryCost;		// static set of limits the number of times this declared AbilityCost may be generated

		public CardAbilityData SecondaryAbility{ get; set; }

		public IEval<long>				SecondaryConditionEval;
		public IEval					EvalSideEffect;
		public IEval<long>				ConditionEval;
		public bool EvaluateConditionEval(ref SActivationContext context) => CardAbilityData.EvaluateConditionEval(ConditionEval, ref context); 
		public IEval<long>				OnActivateSuccessEval; // activate actions cannot be negated, secondary conditions are only used in conjunction with sideeffect and so are on an alternate activation path. 
		public IEval<long>				SecondaryPersistWhileEval;

		/// <returns> returns true if a side effect undercurred otherwise returns false -- therefore but not exclusively, the return value is fed as "negation" constraint </returns>
		public bool TryEvaluateSideEffect(ref SActivationContext context) {
			// A side effect counts as occurred whenever one exists; its evaluated result is
			// discarded.
			if (EvalSideEffect != null) {
				EvalSideEffect.EvaluateUntyped(ref context);
				return true;
			}
			return false;
		}

		public CardEffect
										Effect{get;set;}		// (non-serialized run-time link to CardEffect object)
		public CardEffect 
										SecondaryEffect{get;set;}	// (non-serialized run-time link to CardEffect object used as the .SecondaryEffect set)

		[OmitIfDefault] public AbilityValue[]	Values; // Each of these may be just a value, or a string key into GameDatabase strings db. See CardAbilityData.Flags::AbilityValuesIsCardGuid, CardAbilityData.Flags::AbilityValuesAreStringKey

		// The ExtraValueEval is evaluated with args, but owned outside args.Values (all other evaluations use args.Values as cached storage) 
		public IEval<long>				ExtraValueEval;

		// Allows multi-effects to be inferred as soon as the ability is activated.
		public IEval<long> RepeatEval;
	}

	public struct TooltipAdditionGuid {
		public GUID Guid;
		public string[] Values;
	}
	
	public const int				EffectCount=5;
	public const int				RangeUnlimited = -1;  // use this value to really un limit values like SecondaryTargetMinRange

	public GUID						guid;
	public string					name;				// unique string name (for parsing in preview rule syntax)
	public IEval<long>				alternativeDescriptionEval;
	[OmitIfDefault] public string	description="";		// completely optional human readable game-play description 'preformatted' with placeholders for runtime values 'tokens' [0] [1] etc. required and optional eval explained below
	public IEval[]					descriptionValueEvals;
	[OmitIfDefault] public int		keywordOrder;
	public TooltipAdditionGuid[]	tooltipAdditionGuids;
	[OmitIfDefault] public string	EditorDescriptionOverride="";	// completely optional human readable description-based editing dialog display for the custom editor style card effect - only required when you can't figure out what's supposed to be there.
	[OmitIfDefault]	public string	tooltip="";			// essentially subtext of tooltip (smaller)
	[OmitIfDefault] public string	ModifierDesc="";	// special parameters: $EffectSource, $Effect, $Target, $Subject (same as preview rules syntax)
	public IEval<GUID>				AlternateTokenFraming; // provided for edge case: SerpentOfRifts.FlamingJewels where an icon representation of a target ability needs to be displayed as a framing token vs. a raw icon alone - AbilityValuesIsCardGuid refers to the base CardAbilityData so does not work.
	[OmitIfDefault] public string	actionIcon="";		// runtime sprite management path - (used to be by guid which always results in 'vfx_activate' at runtime)
	[OmitIfDefault] public string	iconName="";
	[OmitIfDefault] public string	PersistentFx="";	// Simple name of the visual effect that is enabled while the ability is present
	[OmitIfDefault] public string	HoverFx="";			// Sim pl name of the visual effect that is enabled while the player hovers over the ability description (even if inactive)
	[OmitIfDefault] public string	ConditionEvalFxAdd="";	// visual effect when conditionEval success - but not previously present on card
	[OmitIfDefault] public string	ConditionEvalFxRemove="";	// visual effect overlay when conditionEval success
	[OmitIfDefault] public HistoryFormat
									HistoryFormat;
	[OmitIfDefault] public GUID		ModifierCombineWith;// Optional extra card ability guid which respects the CardAbilityData flags: StacksWithSelf, Nonstacking, NonstackingIfSameSource handling instead of the two modifiers individually stacking.

	public HashSet<string>			abilityTags;		// Any naming convention supported.   ALL CardAbilities do include at least 1 implied tag for their CardEffect.Type though - this can (should) -- be keys in GameDatabase string data --  Mandatory tags are: team-name, named-buff(ie. "Strengthen") and "Ability".
	[OmitIfDefault] public BrisaTec.GUID CardTooltipGuid; // guid of main card to display in the social wheel preview window as card inset framed
	public IEval<long>				conditionEval;
	[OmitIfDefault] public Flags	abilityFlags;
    [OmitIfDefault] public TriggerSet
                                    triggerFlags;		// bitset of Triggers which may be used in combination with the guid null-checks to determine whether or not the activationEval is checked
	public IEval<long>				activationConditionEval;
	public IEval<long>				triggerConditionEval;		// gate for triggerFlags

	[OmitIfDefault] public CardEffectFlagSet
									effectFlags;			// union of Effect.Flags of each active effect present in effects []
	[OmitIfDefault] public CardEffectFlagSet
									suppressedEffectFlags;	// similar to 'effectFlags' however captures which effects are suppressed by another data's SuppressEffect effect - the semantics are a bit unknown still and aren't enforced at all in any engine logic


	// Targeting flags concerning POSITIONAL criteria for base game-rule targeting legality selection - will be also be graciously ignored (no illegal candidates in the valid target selection) if given board positions are occupied by the target and ignores them for consideration when targetFlags.RequireEmptyPosition bit is not enabled - will never be used to target the source card
	[OmitIfDefault]	public TargetFlagSet
									targetFlags;		// determines if a card is a valid target and can be presented in targeting optimizer lists - may be overriden in some cases by globalTargetTags

	public IEval<long> TargetsMin, TargetsMax; // defaults -> 1, 1

	// -1 = unlimited range
	[OmitIfDefault] public int		TargetMinRange;
	[OmitIfDefault] public int		TargetMaxRange = -1;

	[OmitIfDefault] public TargetFlagSet
									globalTargetFlags = TargetFlagPreset.None;

	[OmitIfDefault] public int		GlobalMinRange;
	[OmitIfDefault] public int		GlobalMaxRange = -1; // -1 = unlimited range
	public HashSet<string>			targetTriggerTags;

	public IEval<long>				PersistWhileEval;	//  Persistency eval refers to run-time effects of positive results from evaluating an ability remain present
	[OmitIfDefault] public TriggerSet globalTriggerFlags; // bit values a set of SCardAbilityTrigger which may be used in combination with the guid null-checks to determine whether or not the activationEval is checked
	public IEval<long>				globalTriggerConditionEval;	// Global Trigger eval for ability added via global trigger

	public HashSet<GUID>			grantedAbilities;	// The named abilities are additions (auxilary CardAbility metadata) granted presumably by another CardEffect present

	// editor-only
	[OmitIfDefault] public string	WheelTitle="";


	[OmitIfDefault] public AiStyle	AiStyle; // Forced Style
	[OmitIfDefault] public float	AiQuant;
	[OmitIfDefault] public GUID		EquivGuid;
	[OmitIfDefault] public bool		GlossaryEntry;		// shows up in tooltips to provide keyword info when applicable
	[OmitIfDefault] public bool		TargetingLine;
	[OmitIfDefault] public bool		tooltipOnlyIcon;	// Hides the icon on the description because, it is either in the actionIcon, disabled via colorEval, or does not have an associated icon

	[OmitIfDefault] public float	TriggeredTargetingDelay = 0;	// How long to wait before trigger targeting starts? This will add a delay at the start of targeting for the first item.
	
	public List<CastingChoice>		ActivationChoices;		// Optional casting options for variable casting effects that this card will make available - if non-null count is less than 2 this is implied to be the default non-list noun

	[OmitIfDefault] public AbilityCascadeType
									effectCascadeType;

	public EffectData[]				effects = new EffectData[EffectCount];

	/// <summary>
	/// This re-creates the array that the field initializer already made, so a new instance always
	/// starts with EffectCount null slots; deserialized data may replace the array with one of
	/// another length.
	/// </summary>
	public CardAbilityData() {
		effects = new EffectData[EffectCount];
	}

	public bool OncePerTurn => (abilityFlags & Flags.OncePerTurn) != 0;
	public bool HideIfFailedConditionEval => (abilityFlags & Flags.HideIfFailedConditionEval) != 0;
	public bool DisableOnActivate => (abilityFlags & Flags.DisableOnActivate) != 0;
	public bool DoesntBreakStealth => (abilityFlags & Flags.DoesntBreakStealth) != 0;
	public bool IsConditionEvalAffectedByChangeController => (abilityFlags & Flags.IsConditionEvalAffectedByChangeController) != 0;
	public bool HasTriggeredActivation => (abilityFlags & Flags.TriggeredActivation) != 0;
	public bool CanDeclineActivation => (abilityFlags & Flags.CanDeclineActivation) != 0;
	public bool IsValuesCardGuid => (abilityFlags & Flags.AbilityValuesIsCardGuid) != 0;
	public bool IsValuesStringKey => (abilityFlags & Flags.AbilityValuesAreStringKey) != 0;
	public bool IsSourceAbility => (abilityFlags & Flags.AbilitySource) != 0;

	/// <summary>
	/// Triggers at or beyond Trigger.Last are rejected with a verify failure rather than being
	/// checked against the set.
	/// </summary>
	public bool IsTriggered(Trigger trigger) {
		if (!XDebug.Verify(trigger < Trigger.Last)) return false;
		return triggerFlags.HasTrigger(trigger);
	}

	public bool IsAwaken => (abilityFlags & Flags.IsAwaken) != 0;

	/// <summary>
	/// Global trigger sets are matched against globalTriggerFlags, and all others against
	/// triggerFlags, so the two sets never cross-match.
	/// </summary>
	public bool IsTriggered(TriggerSet triggers) {
		if (triggers.IsGlobal) {
			if (globalTriggerFlags.NoMatch(triggers)) return false;
			return true;
		}
		return triggers.HasAny(triggerFlags);
	}

	/// <summary>
	/// Relations with no global trigger map to Trigger.Last, which IsTriggered(Trigger) rejects.
	/// </summary>
	public static Trigger GetGlobalRelationTrigger(Relation relation) {
		switch (relation) {
			case Relation.Owner:			return Trigger.OwnerGlobal;
			case Relation.Ally:				return Trigger.AllyGlobal;
			case Relation.Opponent:			return Trigger.OpponentGlobal;
			case Relation.OpponentAlly:		return Trigger.OpponentAllyGlobal;
			default:						return Trigger.Last;
		}
	}

	public static bool EvaluateConditionEval(IEval<long> conditionEval,ref SActivationContext context) { // bit of a loopback wrt SceneConstraintEvaluator.EvaluateCardConstraint but this deals specifically with ability conditional evals
		// A missing condition counts as passing, and any nonzero result is true.
		return conditionEval == null || conditionEval.Evaluate(ref context) != 0;
	}

	/// <summary>
	/// This requires both a persistent-source effect and ExpiresWhenSourceLeaves; PostProcess uses
	/// it to decide range-based expiry.
	/// </summary>
	public static bool IsPersistentSourcedGrantedAbility(EffectData effect) => CardEffect.IsPersistentSourceEffect(effect) && (effect.secondaryAbilityFlags & SCardAbility.Flags.ExpiresWhenSourceLeaves) != 0;

	/// <summary>
	/// Invalid guids are skipped, and grantedAbilities is created lazily, so it stays null for
	/// abilities that grant nothing.
	/// </summary>
	void addGrantedAbility(GUID guid) {
		if (guid != GUID.Invalid) {
			XHashSet.GetOrCreate(ref grantedAbilities).Add(guid);
		}
	}
	/// <summary>
	/// Converts loaded data to run-time form: fills default target counts, links each non-null
	/// effect slot to its CardEffect, interns secondary costs, and derives effectFlags,
	/// suppressedEffectFlags, ability-source flags and grantedAbilities. Assumes every referenced
	/// secondaryAbility guid is already in cardAbilityDb.byguid.
	/// </summary>
	public void PostProcess(CardAbilityDatabase cardAbilityDb) {
		// Transform from data to run-time form.
		if (TargetsMin == null) TargetsMin = evalOne;
		if (TargetsMax == null) TargetsMax = evalOne;

		// Both flag sets are rebuilt from scratch here, so any values loaded from data are
		// discarded.
		effectFlags = CardEffectFlagSet.None;
		suppressedEffectFlags = CardEffectFlagSet.None;
		for (int i = 0; i < effects.Length; i++) {
			if (effects[i] != null) {
				effects[i].Effect = TryGetCardEffect(effects[i].effectType);
				effects[i].SecondaryEffect = TryGetCardEffect(effects[i].secondaryEffectType);
				// A non-null slot whose effectType is None leaves Effect null and contributes no
				// flags; the database fills effects[0] from the name first, but later slots get
				// no such fallback.
				if (effects[i].Effect != null) effectFlags |= effects[i].Effect.Flags;
				// Interning with addIfNotFound means equal costs across abilities end up sharing
				// one instance, the first one seen.
				if (effects[i].secondaryCost != null) effects[i].secondaryCost = cardAbilityDb.MapAbilityCost(effects[i].secondaryCost, true);
				effects[i].effectTargetFlags.PostProcess();
				// These flags define the effects whose targeting will be influenced by the same target set defined in 'suppressed'.
				if (effects[i].effectType == CardEffect.Type.SuppressEffect) {
					// A SuppressEffect with no secondary effect, or one whose flags are None,
					// contributes nothing to suppressedEffectFlags.
					if (XDebug.Verify(effects[i].SecondaryEffect != null && effects[i].SecondaryEffect.Flags != CardEffectFlagSet.None)) {
						suppressedEffectFlags |= effects[i].SecondaryEffect.Flags;
					}
				}

				if (effects[i].secondaryAbility != GUID.Invalid) {
					var secondaryData = cardAbilityDb.GetCardAbilityData(effects[i].secondaryAbility);
					// A missing secondary ability leaves SecondaryAbility null and skips the
					// post-processing of secondaryTargetFlags; the rest of this slot is still
					// processed.
					if (XDebug.Verify(secondaryData != null, "Invalid secondary ability in CardAbilityDb for ability [{0}]", name)) { 
						effects[i].SecondaryAbility = secondaryData;
						effects[i].secondaryTargetFlags.PostProcess();
					}
				}

				// If any of the effects declare abilities as the "sources", then this ability is an ability source.
				if ((effects[i].secondaryAbilityFlags & SCardAbility.Flags.AbilitySource) != 0) {
					// abilityFlags is only ever OR'ed here, so source bits set in data are kept
					// and running PostProcess again adds nothing new.
					abilityFlags |= Flags.AbilitySource;
					addGrantedAbility(effects[i].secondaryAbility);
				}
				if ((effects[i].secondaryAbilityFlags & SCardAbility.Flags.ExpiresWhenSourceLeaves) != 0) {
					abilityFlags |= Flags.AbilitySource;
					addGrantedAbility(effects[i].secondaryAbility);
				}
				if ((effects[i].secondaryAbilityFlags & SCardAbility.Flags.ExpiresWhenSourceUnoccupied) != 0) {
					abilityFlags |= Flags.AbilitySource | Flags.AbilitySourceUnoccupied;
					addGrantedAbility(effects[i].secondaryAbility);
				}

				// Range handling has two mutually exclusive branches. Owner-only targeting (owner
				// but not ally) with a nonzero max range, which includes -1 (unlimited), is marked
				// ranged-owner. Any other max of 0 or more is marked plain ranged. A max of -1
				// without owner-only targeting gets no range expiry.
				if (IsPersistentSourcedGrantedAbility(effects[i])) {
					// Global abilities with empty targeting will expire when out of range of the target.
					if (effects[i].SecondaryTargetMaxRange != 0 && effects[i].secondaryTargetFlags.CanTargetRelation(Relation.Owner) && !effects[i].secondaryTargetFlags.CanTargetRelation(Relation.Ally)) {
						// gotta give 'em range
						effects[i].secondaryAbilityFlags |= SCardAbility.Flags.ExpiresWhenSourceOutOfRange;
						abilityFlags |= Flags.AbilitySourceRanged | Flags.AbilitySourceRangedOwner;
						addGrantedAbility(effects[i].secondaryAbility);
						// Ranged-owner sources that cannot target themselves grant only to other
						// cards in range.
						if (!effects[i].secondaryTargetFlags.CanTargetSelf) {
							abilityFlags |= Flags.AbilitySourceRangedExcludeSelf;
						}
						// Register for out-of-zone needing a range-check.
						globalTriggerFlags |= Trigger.AddRangedAbilities;
					} else if (effects[i].SecondaryTargetMaxRange >= 0) {
						// Min range is not supported on this path; a nonzero value only raises a
						// verify and is still copied when GlobalMinRange is 0.
						XDebug.Verify(effects[i].SecondaryTargetMinRange == 0, "Unhandled min range for ability:{0} effect:{1}", name, i);
						effects[i].secondaryAbilityFlags |= SCardAbility.Flags.ExpiresWhenSourceOutOfRange;
						abilityFlags |= Flags.AbilitySourceRanged;
						addGrantedAbility(effects[i].secondaryAbility);
						// Only fills unset global ranges, so the first qualifying effect wins. For
						// example, a GlobalMaxRange of -1 or 0 with an effect max of 2 becomes 2,
						// while an existing 3 is kept.
						if (GlobalMaxRange <= 0) GlobalMaxRange = effects[i].SecondaryTargetMaxRange;
						if (GlobalMinRange == 0) GlobalMinRange = effects[i].SecondaryTargetMinRange;
						// Register for out-of-zone needing a range-check.
						globalTriggerFlags |= Trigger.AddRangedAbilities;
					}
				}
			}
		}
	}

	/// <summary>
	/// Type None maps to null rather than a lookup, so an unused secondaryEffectType leaves
	/// SecondaryEffect null.
	/// </summary>
	CardEffect TryGetCardEffect(CardEffect.Type type) {
		return type == CardEffect.Type.None ? null : CardEffect.GetFromType(type);
	}

	/// <summary>
	/// A single choice counts as the default and is not offered as a choice.
	/// </summary>
	public bool HasActivationChoices => ActivationChoices != null && ActivationChoices.Count > 1; // If there are NOT at least 2 declared items in this list, then there are no activation choices to display (also the first choice is now the default)

	public override string ToString() => $"{nameof(CardAbilityData)}({name}[{guid}])";

	/// <summary>
	/// Shared constant 1 used as the default for TargetsMin and TargetsMax when data leaves them
	/// out.
	/// </summary>
	static IEval<long> evalOne = new EvalConstant<long>(1); // this is what we get for not specifying default values for TargetsMax and TargetsMin ...

	/// <summary>
	///  Extracts the first effect which is dynamically castable to the requested type - along with the output index at which that effect is declared.  Typically used to capture the ranges on TargetFlag set for ActionRecallSelf which is not places in CardAbilityData.TargetMinRange or TargetMaxRange
	/// </summary>
	public TCardEffect FindEffectAndIndex<TCardEffect>(out int effectIndex) where TCardEffect : CardEffect {
		// When no effect matches, this returns null with effectIndex 0, which cannot be told apart
		// from a match at slot 0 except by the null result.
		TCardEffect result = default;
		effectIndex = 0;
		for (int i = 0; i < this.effects.Length; i++) {
			result = effects[i]?.Effect as TCardEffect;
			if (result != null) {
				effectIndex = i;
				break;
			}
		}
		XDebug.Verify(effectIndex >= 0 && result != null);
		return result;
	}
}

}
