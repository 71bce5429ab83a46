/*
 * Gives a target creature an extra standard or move action, or in Legacy mode picks which one from
 * an ability value. CanTarget and Activate share InternalActivate, which runs every check in both
 * cases. Only when perform is true does it change the creature and queue a presentation update.
 */
namespace BrisaTec.Ccg
{
	public class GrantActionEffect : CardEffect
	{
		public enum GrantActionType
		{
			Legacy, // Relies on an ability value to determine standard or move
			Standard,
			Move,
		}

		/// <summary>
		/// Chosen at construction; Legacy reads the action kind from ability.Values[effectIndex] at
		/// activation time.
		/// </summary>
		private GrantActionType ActionType;
		
		public GrantActionEffect( GrantActionType type )
		{
			ActionType = type;
		}

		public override TargetFlagSet ValidTargetFlags
		{
			get { return TargetFlagPreset.AnyRelation | TargetFlag.Creature; }
		}

		public override bool CanTarget( SActivationContext context, SCardAbility ability, int effectIndex, bool evaluateForTriggerScheduling )
		{
			return InternalActivate( ref context, ability, effectIndex, perform: false).Error == null;
		}

		public override ActivationResult Activate( ref SActivationContext context, SCardAbility ability, int effectIndex )
		{
			return InternalActivate( ref context, ability, effectIndex, perform: true );
		}
		
		private ActivationResult InternalActivate( ref SActivationContext context, SCardAbility ability, int effectIndex, bool perform )
		{
			// During placement the effect fizzles without touching the target.
			if ( context.sgame.IsPlacement )
			{
				return new ActivationResult( ActivationResultType.Fizzled, null );
			}
			
			ActionTarget.Type type = context.STarget.ActionTargetType;
			if ( type != ActionTarget.Type.Creature )
			{
				return new ActivationResult( ActivationResultType.Error, "simulate GrantActionEffect: invalid target type" );
			}

			SCreature target = context.STarget as SCreature;
			if ( target == null )
			{
				return new ActivationResult( ActivationResultType.Error, "simulate GrantActionEffect: invalid target" );
			}
			
			// A target that has left play or died yields Destroyed rather than Error.
			if ( !target.IsInPlay( context.sgame ) || !target.IsAlive )
			{
				return new ActivationResult( ActivationResultType.Destroyed, null );
			}
			
			ActivationResult result = InitializeAndTryRevealStealthAndPresent(context.sgame, context.sactor, ability, context.STarget, null, perform);
			
			switch ( ActionType )
			{
				case GrantActionType.Legacy:
				{
					// Legacy reads the value slot matching effectIndex: 1 grants a standard
					// action, 4 a move action, and any other number returns an Error result.
					int actionType = ability.Values[effectIndex].EvaluateInteger( ref context );
					switch ( actionType )
					{
						case 1/*Action*/:
						{
							if ( perform )
							{
								target.GrantStandardAction();
							}
							break;
						}
						case 4/*Move*/:
						{
							if ( perform )
							{
								target.GrantMoveAction();
							}
							break;
						}
						default:
						{
							return new ActivationResult( ActivationResultType.Error, string.Format( "simulate GrantActionEffect: invalid legacy action type: {0}", actionType ) );
						}
					}
					break;
				}
				case GrantActionType.Standard:
				{
					if ( perform )
					{
						target.GrantStandardAction();
					}
				} break;
				case GrantActionType.Move:
				{
					if ( perform )
					{
						target.GrantMoveAction();
					}
				} break;
				default:
				{
					return new ActivationResult( ActivationResultType.Error, string.Format( "simulate GrantActionEffect: invalid action type: {0}", ActionType ) );
				}
			}
			
			// The flags and action counts are copied into locals now. The deferred callback then
			// applies this moment's state to the client creature instead of reading the simulation
			// later, and refreshes the controller's action indicators.
			if ( context.sgame.IsPresentation && perform )
			{
				using ( Presentation presentation = new Presentation( "GrantAction" ) )
				{
					// Capture the creature state (copy)
					IID id = target.Iid;
					SCreature.CreatureFlags flags = target.flags;
					ushort standardActions = target.StandardActions;
					ushort moveActions = target.MoveActions;
					presentation.Sequence( target.Iid, PresentationChannel.Property, 0f,
						() =>
						{
							Creature creature = GameController.Instance.GetObject<Creature>( id );
							if ( XDebug.Verify(creature != null ) )
							{

								// Assign captured state to object
								creature.Flags = flags;
								creature.StandardActions = standardActions;
								creature.MoveActions = moveActions;

								// Update the indicators
								creature.Controller.UpdateCreatureActionIndicators();
								creature.Controller.UpdatePlayerModifierActionIndicators();
							}
						}
					);
				}
			}
			
			return result;
		}
	}
}
