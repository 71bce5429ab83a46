/*
 * Grants a secondary ability, described by an effect entry of the activating ability, to the
 * activation target. Activate forwards to GrantAbility, which resolves the secondary ability data
 * and dispatches on the target's kind. For each kind it builds the new SCardAbility with
 * setupGrantedAbility and drops it when isImmediatelyExpiringAbility says it would lapse at once.
 * Otherwise it reveals stealth, adds the ability to the target and may run it right away through
 * scheduleActivationImmediateIfNeeded. SetupTriggeredAbility builds a similar ability that copies
 * most state from a triggering ability, and PostProcess walks into the secondary ability's own
 * effects.
 */
using System.Collections.Generic;

namespace BrisaTec.Ccg
{
	public class GrantAbilityEffect : CardEffect
	{
		/// <summary>
		/// Set at construction and passed to GrantAbility on every Activate; when true, the granted
		/// ability's values are evaluated once at grant time instead of reusing the source's value
		/// array.
		/// </summary>
		private bool freezeValues;
		
		public GrantAbilityEffect( bool freezeValues )
		{
			this.freezeValues = freezeValues;
		}

		public override string ToString()
		{
			return "GrantAbilityEffect";
		}
		
		public override TargetFlagSet ValidTargetFlags
		{
			get { return TargetFlagPreset.AnyRelation | TargetFlag.Creature; }
		}

		/// <summary>
		/// Builds the ability instance to grant to context.STarget from the effect entry at
		/// effectIndex; the result isn't attached to anything, and callers add it. Flags start from
		/// the entry's secondaryAbilityFlags and are adjusted for suppression, self-grant, sourcing
		/// and target relations before the constructor call, so any new flag rule must go above
		/// that call.
		/// </summary>
		private static SCardAbility setupGrantedAbility( SActivationContext context, SCardAbility ability, int effectIndex
			, CardAbilityData secondaryAbility, bool freezeValues )
		{
			ISEntity target = context.STarget;
			ISEntity source = context.sactor;
			
			//Set up the granted ability flags.
			SCardAbility.Flags flags = ability.Data.effects[effectIndex].secondaryAbilityFlags;
			// Any one of these four flags on the granting ability enters the block; Disabled and
			// Removed themselves aren't passed on, only the two suppression flags are.
			if ( (ability.AbilityFlags & (SCardAbility.Flags.Disabled | SCardAbility.Flags.SuppressedSourceAbility | SCardAbility.Flags.Suppressed | SCardAbility.Flags.Removed)) != SCardAbility.Flags.None )
			{
				//This effect's source ability was suppressed when it was granted, 
				//so the granted ability needs to be suppressed when we are granting it here
				//This includes abilities which were granted to us by someone else.
				if ( (ability.AbilityFlags & SCardAbility.Flags.AbilitySource) != SCardAbility.Flags.None )
				{
					//This ability is the ability source for this effect, ability should inherit suppressed from the source
					flags |= SCardAbility.Flags.SuppressedSourceAbility;
				}
				else
				{
					//This ability just inherits suppressed from the granting ability
					flags |= ability.AbilityFlags & (SCardAbility.Flags.SuppressedSourceAbility | SCardAbility.Flags.Suppressed);
				}
			}
			
			// When the source grants to itself (same Iid), the mask keeps only the listed flags;
			// ExpiresWhenSourceLeaves isn't in the list, so a self-grant never carries it, and
			// neither does any other unlisted flag.
			if ( (flags & SCardAbility.Flags.ExpiresWhenSourceLeaves) != SCardAbility.Flags.None && source.Iid == target.Iid )
			{
				flags &= (SCardAbility.Flags.ExpiresAtEndOfTurn | SCardAbility.Flags.ExpiresAtBeginningOfTurn | SCardAbility.Flags.ExpiresTargetNextTurn | SCardAbility.Flags.PersistOutOfPlay | SCardAbility.Flags.GrantToDead | SCardAbility.Flags.ExpiresWhenSourceNotOwner | SCardAbility.Flags.ExpiresWhenSourceNotAlly | SCardAbility.Flags.ExpiresWhenSourceNotEnemy | SCardAbility.Flags.Unsilenceable | SCardAbility.Flags.TriggersFromGraveyard | SCardAbility.Flags.TriggersFromHand | SCardAbility.Flags.PersistWhileEval | SCardAbility.Flags.ExpiresNextTurn | SCardAbility.Flags.AbilityIid | SCardAbility.Flags.HideFromPreview | SCardAbility.Flags.ExecuteImmediately | SCardAbility.Flags.Unsourced | SCardAbility.Flags.PersistToGraveyard | SCardAbility.Flags.Disabled | SCardAbility.Flags.IsTagRestrictedAbility | SCardAbility.Flags.IsConditionEvalAffectedByChangeController | SCardAbility.Flags.FailedConditionEval | SCardAbility.Flags.SuppressedSourceAbility | SCardAbility.Flags.AbilitySource | SCardAbility.Flags.AbilitySourceUnoccupied | SCardAbility.Flags.AbilitySourceRanged | SCardAbility.Flags.NonBaseAbility | SCardAbility.Flags.Suppressed | SCardAbility.Flags.Removed);
			}

			// sourceIid becomes the granted ability's Source; Unsourced grants store IID.Invalid
			// instead.
			BrisaTec.IID sourceIid = source.Iid;
			if ( (flags & SCardAbility.Flags.Unsourced) != SCardAbility.Flags.None )
			{
				//when sourced from a creature, secondary abilities should always still have valid creature references, so just forget about suppression data
				//suppression data will still be available via Ability.AbilitySource.AbilityFlags
				sourceIid = IID.Invalid;
			}

			// targetTags stays null unless either tag list on the effect entry has entries; the
			// union of both lists becomes the granted ability's tag requirements, which
			// isImmediatelyExpiringAbility checks against the target.
			HashSet<string> targetTags = null;
			if ( ability.Data.effects[effectIndex].effectTargetTags != null && ability.Data.effects[effectIndex].effectTargetTags.Count > 0 )
			{
				targetTags = XHashSet.GetOrCreate( ref targetTags );
				targetTags.UnionWith( ability.Data.effects[effectIndex].effectTargetTags );
			}
			if ( ability.Data.effects[effectIndex].secondaryEffectTargetTags != null &&
				 ability.Data.effects[effectIndex].secondaryEffectTargetTags.Count > 0 )
			{
				targetTags = XHashSet.GetOrCreate( ref targetTags );
				targetTags.UnionWith( ability.Data.effects[effectIndex].secondaryEffectTargetTags );
			}

			//we need to freeze values before calling SetExpiry
			AbilityValue[] values = ability.Data.effects[effectIndex].Values != null ? ability.Data.effects[effectIndex].Values : ability.Values;
			// Each value with an EvalLong or EvalString is evaluated now against this context and
			// stored as a constant plus its string form; entries with neither stay default in the
			// copy. The copy is used only when at least one source value isn't constant, so an
			// all-constant array is shared as is. Example: values [constant 3, expression yielding
			// 5] give valuesAreConstant false and a frozen array of constants 3 and 5 with Strings
			// "3" and "5".
			if ( freezeValues )
			{
				bool valuesAreConstant = true;
				AbilityValue[] frozenValues = new AbilityValue[values.Length];
				for ( int valueIndex = 0; valueIndex < values.Length; ++valueIndex )
				{
					valuesAreConstant &= values[valueIndex].IsConstant;
					if ( values[valueIndex].EvalLong != null )
					{
						long evalResult = values[valueIndex].EvaluateLong( ref context );
						frozenValues[valueIndex].EvalLong = new EvalConstant<long>( evalResult );
						frozenValues[valueIndex].String = evalResult.ToString();
					}
					else if ( values[valueIndex].EvalString != null )
					{
						string evalResult = values[valueIndex].EvaluateString( ref context );
						frozenValues[valueIndex].EvalString = new EvalConstant<string>( evalResult );
						frozenValues[valueIndex].String = evalResult;
					}
				}

				if ( !valuesAreConstant )
				{
					values = frozenValues;
				}
			}

			// Unless the secondary effect is itself a freeze-values grant, a secondary ability
			// whose flags hold any SourcedMask bit and whose targets aren't cards gains expiry
			// flags matching the relations it can target. Example: secondaryTargetFlags of Ally
			// and Creature add ExpiresWhenSourceNotAlly; Owner plus Ally add both matching flags.
			if ( ability.Data.effects[effectIndex].secondaryEffectType != CardEffect.Type.GrantAbilityFreezeValues )
			{
				SCardAbility.Flags flags2 = ability.Data.effects[effectIndex].secondaryAbilityFlags;
				TargetFlagSet secondaryTargetFlags = ability.Data.effects[effectIndex].secondaryTargetFlags;
				if ( (flags2 & SCardAbility.Flags.SourcedMask) != SCardAbility.Flags.None && !secondaryTargetFlags.HasFlags( TargetFlag.Card ) )
				{
					if ( secondaryTargetFlags.HasFlags( TargetFlag.Owner ) )
					{
						flags |= SCardAbility.Flags.ExpiresWhenSourceNotOwner;
					}
					if ( secondaryTargetFlags.HasFlags( TargetFlag.Ally ) )
					{
						flags |= SCardAbility.Flags.ExpiresWhenSourceNotAlly;
					}
					if ( secondaryTargetFlags.HasFlags( TargetFlag.Opponent ) )
					{
						// An Opponent target set is expected to include OpponentAlly as well;
						// ExpiresWhenSourceNotEnemy is added whatever Verify returns.
						XDebug.Verify(secondaryTargetFlags.HasFlags(TargetFlag.OpponentAlly));
						flags |= SCardAbility.Flags.ExpiresWhenSourceNotEnemy;
					}
				}
			}
			// By default the granted ability counts as revealed to all players; a non-stealth
			// ability landing on a stealthed target takes the granting ability's revealedStealth
			// flags instead.
			uint revealedFlags = context.sgame.AllPlayersRevealedFlags;
			if ( !secondaryAbility.effectFlags.HasFlags(CardEffectFlag.Stealth) && target.HasEffectFlag(Ccg.CardEffectFlag.Stealth))
			{
				//dissolve the stealth effect, but leave it as revealed so that it is treated by the interface the same until it expires
				revealedFlags = ability.revealedStealth;
			}

			// The new Iid is generated from the final flags and the granting ability's Iid. The
			// ability keeps the granting card's guid and the entry's secondaryCost.
			SCardAbility grantedAbility = new SCardAbility( secondaryAbility, ability.CardGuid, ability.Data.effects[effectIndex].secondaryCost, 
				flags, values, sourceIid, context.sgame.GenerateAbilityIid( flags, ability.Iid ), revealedFlags);
			// SetExpiry runs only after flags and values are final, and takes the source's and the
			// target's player indexes.
			grantedAbility.SetExpiry( context.sgame, source.GetPlayerIdx( context.sgame ), target.GetPlayerIdx( context.sgame ) );
			grantedAbility.SetTagRequirements(targetTags);
			if ( ability.Data.effects[effectIndex].SecondaryPersistWhileEval != null )
			{
				grantedAbility.PersistWhileEval = ability.Data.effects[effectIndex].SecondaryPersistWhileEval;
			}

			// Only take a copy of the source abilities range if absolutely necessary
			if ( (flags & SCardAbility.Flags.ExpiresWhenSourceOutOfRange) != SCardAbility.Flags.None )
			{
				// The range stored is the effect entry's SecondaryTargetMaxRange, not the granting
				// ability's own range.
				grantedAbility.setRange( ability.Data.effects[effectIndex].SecondaryTargetMaxRange );
			}

			if ( grantedAbility.Data.conditionEval != null )
			{
				//We will evaluate the condition eval during Effect Compile, not Ability Compile.  
				//This will reveal any Stealth that was used in the Condition Eval when the buff is granted
				SActivationContext evalCondContext = new SActivationContext( context.sgame, context.STarget );
				evalCondContext.Ability = grantedAbility;
				// Only a result of exactly zero counts as failure; the ability is still returned
				// and granted, just flagged FailedConditionEval.
				if ( grantedAbility.Data.conditionEval.Evaluate( ref evalCondContext ) == 0L )
				{
					grantedAbility.setFlag( SCardAbility.Flags.FailedConditionEval );
				}
			}

			return grantedAbility;
		}

		/// <summary>
		/// Builds the ability fired by a trigger. Unlike setupGrantedAbility, it copies flags,
		/// values, Source, Iid, expiry and range straight from triggeringAbility, with no
		/// suppression, freezing, tag or condition handling. Only the ability data and cost come
		/// from the effect entry at effectIndex, and the ability counts as revealed to all players.
		/// </summary>
		public static SCardAbility SetupTriggeredAbility( SGame sgame, CardData carddata,
			SCardAbility triggeringAbility, int effectIndex )
		{
			//this is mostly similar to GrantAbility, but the target, initial cost, init trigger data, and data bundle stay the same
			CardAbilityData.EffectData effect = triggeringAbility.Data.effects[effectIndex];
			// The data is looked up in the database by the entry's secondaryAbility key rather
			// than through GetSecondaryAbility, so no index check or AttackHealthModifier fallback
			// applies here.
			CardAbilityData secondaryAbility = BrisaTec.Util.MTSingleton<CardAbilityDatabase>.Instance.GetCardAbilityData( effect.secondaryAbility );
			SCardAbilityCost cost = effect.secondaryCost;

			//ability flags
			SCardAbility.Flags flags = triggeringAbility.AbilityFlags;
			AbilityValue[] values = triggeringAbility.Values;
			SCardAbility grantedAbility = new SCardAbility( secondaryAbility, triggeringAbility.CardGuid, cost, flags, values,
								triggeringAbility.Source, triggeringAbility.Iid, sgame.AllPlayersRevealedFlags );

			//Expiry
			grantedAbility.setExpiry( triggeringAbility.Expiry );
			grantedAbility.setRange( triggeringAbility.Range );

			return grantedAbility;
		}

		/// <summary>
		/// Returns true when a freshly built ability would lapse at once, so GrantAbility skips
		/// adding it but still reports success. Three checks run in order: unoccupied source,
		/// source gone, then tag requirements against target; the first one that returns true ends
		/// the check.
		/// </summary>
		internal static bool isImmediatelyExpiringAbility( SGame sgame, SPlayer controller, ISEntity target, ref SCardAbility ability, ISEntity abilitySource )
		{
			// ExpiresWhenSourceUnoccupied needs the source to be a lane enchantment whose lane
			// holds a creature on the controller's team; any other kind of source expires at once.
			if ( (ability.AbilityFlags & SCardAbility.Flags.ExpiresWhenSourceUnoccupied) != SCardAbility.Flags.None )
			{
				SLaneEnchantment laneEnchantment = abilitySource as SLaneEnchantment;
				if ( laneEnchantment == null || controller.Team.GetCreatureFromLane( laneEnchantment.Lane ) == null )
				{
					return true;
				}
			}

			// With ExpiresWhenSourceLeaves, a missing source expires at once. Creatures must be
			// alive and in play, while player modifiers, brands and lane enchantments need only be
			// alive. Lane and Player sources never cause expiry here, and a source whose cast to
			// the expected class fails also expires.
			if ( ability.ExpiresWhenSourceLeaves )
			{
				if ( abilitySource == null )
				{
					return true;
				}
				ActionTarget.Type actionTargetType = abilitySource.ActionTargetType;
				switch ( actionTargetType )
				{
					case ActionTarget.Type.Creature:
						{
							SCreature creature = abilitySource as SCreature;
							if ( creature == null || !creature.IsAlive || !creature.IsInPlay( sgame ) )
							{
								return true;
							}
						}
						break;
					case ActionTarget.Type.Lane:
						{
						}
						break;
					case ActionTarget.Type.Player:
						{
						}
						break;
					case ActionTarget.Type.PlayerModifier:
					case ActionTarget.Type.Brand:
						{
							SPlayerModifier pm = abilitySource as SPlayerModifier;
							if ( pm == null || !pm.IsAlive )
							{
								return true;
							}
						}
						break;
					case ActionTarget.Type.LaneEnchantment:
						{
							SLaneEnchantment lane = abilitySource as SLaneEnchantment;
							if ( lane == null || !lane.IsAlive )
							{
								return true;
							}
						}
						break;
				}
			}

			// A null TagRequirements means no tag rule; otherwise the target must have the
			// required tags for the grant to stick.
			if ( ability.TagRequirements != null && !target.HasTags( ability.TagRequirements ) )
			{
				return true;
			}

			return false;
		}

		/// <summary>
		/// Shared grant routine used by Activate. The secondary ability is resolved and the success
		/// result's stealth state set up before the NoTargets check. Every branch except
		/// LibraryCard follows the same order: cast, build, drop if immediately expiring, reveal
		/// stealth unless DoesntBreakStealth, add, then possibly activate. An error from that last
		/// step replaces the success result even though the ability was already added.
		/// </summary>
		public static ActivationResult GrantAbility( ref SActivationContext context, SCardAbility ability, int effectIndex, bool freezeValues )
		{
			CardAbilityData secondaryAbility = GetSecondaryAbility(ability.Data, effectIndex);
			if ( secondaryAbility == null )
			{
				return new ActivationResult( ActivationResultType.Error, "simulate GrantAbilityEffect: invalid ability" );
			}
			// The actor's controller is used only by isImmediatelyExpiringAbility, to look for a
			// creature in a lane enchantment's lane.
			SPlayer actorController = context.sgame.GetPlayer( context.sactor.GetPlayerIdx( context.sgame ) );
			ActivationResult result = new ActivationResult( ActivationResultType.Success, null );
			InitializeActivationResultStealth( ref result, context.sactor, ability );

			if ( context.STarget == NullSEntity.Instance )
			{
				return new ActivationResult( ActivationResultType.NoTargets, null );
			}

			if ( context.STarget.ActionTargetType == ActionTarget.Type.Creature )
			{
				SCreature creature = context.STarget as SCreature;
				if ( creature == null )
				{
					return new ActivationResult( ActivationResultType.Error, "simulate GrantAbilityEffect: invalid target creature" );
				}
				SCardAbility grantedAbility = setupGrantedAbility( context, ability, effectIndex, secondaryAbility, freezeValues );
				if ( isImmediatelyExpiringAbility( context.sgame, actorController, context.STarget, ref grantedAbility, context.sactor ) )
				{
					// An ability that would expire at once isn't added, yet the call still returns
					// the success result.
					return result;
				}

				if ( !ability.DoesntBreakStealth )
					TryRevealStealthAndPresent( ref result, context.sgame, context.sactor, context.STarget );
				creature.AddAbility( ref context, grantedAbility );
				string error = scheduleActivationImmediateIfNeeded( context, creature, grantedAbility );
				if ( error != null )
				{
					return new ActivationResult( ActivationResultType.Error, string.Format( "simulate GrantAbilityEffect: immediate activation error: {0}", error ) );
				}
			}
			else if ( context.STarget.ActionTargetType == ActionTarget.Type.LaneEnchantment )
			{
				SLaneEnchantment enchantment = context.STarget as SLaneEnchantment;
				if ( enchantment == null )
				{
					return new ActivationResult( ActivationResultType.Error, "simulate GrantAbilityEffect: invalid target lane enchantment" );
				}
				SCardAbility grantedAbility = setupGrantedAbility( context, ability, effectIndex, secondaryAbility, freezeValues );
				if ( isImmediatelyExpiringAbility( context.sgame, actorController, context.STarget, ref grantedAbility, context.sactor ) )
				{
					return result;
				}

				if ( !ability.DoesntBreakStealth )
					TryRevealStealthAndPresent( ref result, context.sgame, context.sactor, context.STarget );
				enchantment.AddAbility( ref context, grantedAbility );
				string error = scheduleActivationImmediateIfNeeded( context, enchantment, grantedAbility );
				if ( error != null )
				{
					return new ActivationResult( ActivationResultType.Error, string.Format( "simulate GrantAbilityEffect: immediate activation error: {0}", error ) );
				}
			}
			else if ( context.STarget.ActionTargetType == ActionTarget.Type.Card )
			{
				SCard card = context.STarget as SCard;
				if ( card == null )
				{
					return new ActivationResult( ActivationResultType.Error, "simulate GrantAbilityEffect: invalid target card" );
				}
				SCardAbility grantedAbility = setupGrantedAbility( context, ability, effectIndex, secondaryAbility, freezeValues );
				if ( isImmediatelyExpiringAbility( context.sgame, actorController, context.STarget, ref grantedAbility, context.sactor ) )
				{
					return result;
				}

				if ( !ability.DoesntBreakStealth )
					TryRevealStealthAndPresent( ref result, context.sgame, context.sactor, context.STarget );
				card.AddAbility( ref context, grantedAbility );
				string error = scheduleActivationImmediateIfNeeded( context, card, grantedAbility );
				if ( error != null )
				{
					return new ActivationResult( ActivationResultType.Error, string.Format( "simulate GrantAbilityEffect: immediate activation error: {0}", error ) );
				}

			}
			else if ( context.STarget.ActionTargetType == ActionTarget.Type.Player )
			{
				SPlayer player = context.STarget as SPlayer;
				if ( player == null )
				{
					return new ActivationResult( ActivationResultType.Error, "simulate GrantAbilityEffect: invalid target player" );
				}
				SCardAbility grantedAbility = setupGrantedAbility( context, ability, effectIndex, secondaryAbility, freezeValues );
				if ( isImmediatelyExpiringAbility( context.sgame, actorController, context.STarget, ref grantedAbility, context.sactor ) )
				{
					return result;
				}

				if ( !ability.DoesntBreakStealth )
					TryRevealStealthAndPresent( ref result, context.sgame, context.sactor, context.STarget );
				// Players, player modifiers, relics and library cards take the ability through an
				// AddOrRemoveAbilityContext built from the activation context, whereas creatures,
				// lane enchantments and cards take the context directly.
				AddOrRemoveAbilityContext aorContext = new AddOrRemoveAbilityContext( ref context, player );
				player.AddAbility( grantedAbility, ref aorContext );
				string error = scheduleActivationImmediateIfNeeded( context, player, grantedAbility );
				if ( error != null )
				{
					return new ActivationResult( ActivationResultType.Error, string.Format( "simulate GrantAbilityEffect: immediate activation error: {0}", error ) );
				}
			}
			else if ( context.STarget.ActionTargetType == ActionTarget.Type.PlayerModifier )
			{
				SPlayerModifier targetPm = context.STarget as SPlayerModifier;
				if ( targetPm == null )
				{
					return new ActivationResult( ActivationResultType.Error, "simulate GrantAbilityEffect: invalid target player modifier" );
				}
				SCardAbility grantedAbility = setupGrantedAbility( context, ability, effectIndex, secondaryAbility, freezeValues );
				if ( isImmediatelyExpiringAbility( context.sgame, actorController, context.STarget, ref grantedAbility, context.sactor ) )
				{
					return result;
				}

				if ( !ability.DoesntBreakStealth )
					TryRevealStealthAndPresent( ref result, context.sgame, context.sactor, context.STarget );
				AddOrRemoveAbilityContext aorContext = new AddOrRemoveAbilityContext( ref context, targetPm );
				targetPm.AddAbility( grantedAbility, ref aorContext );

				string error = scheduleActivationImmediateIfNeeded( context, targetPm, grantedAbility );
				if ( error != null )
				{
					return new ActivationResult( ActivationResultType.Error,
						string.Format( "simulate GrantAbilityEffect: immediate activation error: {0}", error ) );
				}
			}
			else if (context.STarget.ActionTargetType == ActionTarget.Type.Path || context.STarget.ActionTargetType == ActionTarget.Type.Power)
			{
				// Path and Power targets are both handled as SRelic.
				SRelic path = context.STarget as SRelic;
				if (path == null)
				{
					return new ActivationResult(ActivationResultType.Error, "simulate GrantAbilityEffect: invalid target path and power");
				}
				SCardAbility grantedAbility = setupGrantedAbility(context, ability, effectIndex, secondaryAbility, freezeValues);
				if (isImmediatelyExpiringAbility(context.sgame, actorController, context.STarget, ref grantedAbility, context.sactor))
				{
					return result;
				}

				if (!ability.DoesntBreakStealth)
					TryRevealStealthAndPresent(ref result, context.sgame, context.sactor, context.STarget);
				AddOrRemoveAbilityContext aorContext = new AddOrRemoveAbilityContext(ref context, path);
				path.AddAbility(grantedAbility, ref aorContext);

				string error = scheduleActivationImmediateIfNeeded(context, path, grantedAbility);
				if (error != null)
				{
					return new ActivationResult(ActivationResultType.Error,
						string.Format("simulate GrantAbilityEffect: immediate activation error: {0}", error));
				}
			}
			else if (context.STarget.ActionTargetType == ActionTarget.Type.LibraryCard)
			{
				// For library cards the ability is built before the owner, library and card
				// checks. This branch has no immediate-expiry check, stealth reveal or immediate
				// activation.
				SCardAbility grantedAbility = setupGrantedAbility(context, ability, effectIndex, secondaryAbility, freezeValues);

				SPlayer player = context.sgame.GetPlayer( context.STarget.GetPlayerIdx( context.sgame ) );
				if ( player == null )
				{
					return new ActivationResult( ActivationResultType.Error, "simulate GrantAbilityEffect: invalid target player" );
				}
				if ( player.library == null )
				{
					return new ActivationResult( ActivationResultType.Error, "simulate GrantAbilityEffect: null library" );
				}
				SLibCardEntity libcard = context.STarget as SLibCardEntity;
				if ( libcard == null )
				{
					return new ActivationResult( ActivationResultType.Error, "simulate GrantAbilityEffect: null libcard" );
				}
				// A library card without a valid Iid gets nothing, and the call still succeeds.
				if ( !libcard.Iid.IsValid )
				{
					return result;
				}
				AddOrRemoveAbilityContext aorContext = new AddOrRemoveAbilityContext( ref context, libcard );
				libcard.AddAbility( grantedAbility, ref aorContext );
				player.library.Remember( libcard );
			}
			else
			{
				return new ActivationResult( ActivationResultType.Error, "simulate GrantAbilityEffect: invalid target type" );
			}
			return result;
		}

		public override ActivationResult Activate( ref SActivationContext context, SCardAbility ability, int effectIndex )
		{
			return GrantAbility( ref context, ability, effectIndex, freezeValues );
		}

		/// <summary>
		/// Runs the granted ability at once only when it triggers on EnterPlay and targets its
		/// Activator, building a fresh EnterPlay context around the grantee. Returns the error
		/// string from ExecuteOrScheduleTriggeredActivation, or null when no activation was needed.
		/// </summary>
		private static string scheduleActivationImmediateIfNeeded( SActivationContext context, ISEntity grantee, SCardAbility grantedAbility )
		{
			if ( grantedAbility.IsTriggered( Trigger.EnterPlay ) && grantedAbility.Data.targetFlags.HasFlags( TargetFlag.Activator ) )
			{
				string error = context.sgame.ExecuteOrScheduleTriggeredActivation( new SActivationContext( context.sgame, grantee, Trigger.EnterPlay, grantee ), grantedAbility );
				return error;
			}

			return null; // means no error
		}

		/// <summary>
		/// Resolves the ability to grant. An out-of-range effectIndex logs a warning and returns
		/// null; otherwise it returns the entry's SecondaryAbility, falling back to the database's
		/// AttackHealthModifier when that is null.
		/// </summary>
		private static CardAbilityData GetSecondaryAbility(CardAbilityData abilityData, int effectIndex)
		{
			if (effectIndex < 0 || effectIndex >= abilityData.effects.Length)
			{
				XDebug.LogWarning( "Invalid effect index: {0} for ability: {1} effects.Length: {2}", effectIndex, abilityData, abilityData.effects.Length );
				return null;
			}
			return abilityData.effects[effectIndex].SecondaryAbility ?? BrisaTec.Util.MTSingleton<CardAbilityDatabase>.Instance.AttackHealthModifier;
		}

		/// <summary>
		/// After the base pass, each effect of the secondary ability is post-processed with the
		/// outer card and ability index, so grants nested inside grants are handled recursively.
		/// Nothing more runs when Verify fails on a null secondary ability.
		/// </summary>
		public override void PostProcess( CardData cardData, int abilityIndex, CardAbilityData abilityData, int effectIndex )
		{
			base.PostProcess( cardData, abilityIndex, abilityData, effectIndex );

			CardAbilityData secondaryAbility = GetSecondaryAbility(abilityData, effectIndex);
			if (XDebug.Verify(secondaryAbility != null, "{0}.effect[{1}] GrantAbility has a null secondary ability", cardData.Abilities[abilityIndex], effectIndex))
			{
				//Also want to post process the secondary ability, incase it contains any GrantAbilities
				for (int secondaryEffectIndex = 0; secondaryEffectIndex < secondaryAbility.effects.Length; ++secondaryEffectIndex)
				{
					secondaryAbility.effects[secondaryEffectIndex].Effect.PostProcess( cardData, abilityIndex, secondaryAbility, secondaryEffectIndex );
				}
			}
		}
	}
}
