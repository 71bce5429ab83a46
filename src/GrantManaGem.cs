/*
 * Adds mana to a target player: a permanent gem of one mana type, or, when temp is set, a count of
 * temporary mana of that type. CanTarget and Activate share InternalActivate, which validates in
 * both modes. Only when perform is true does it change the player and queue a mana-bar refresh.
 */
namespace BrisaTec.Ccg
{
	public class GrantManaGem : CardEffect
	{
		/// <summary>
		/// Chosen at construction: true adds temporary mana, false adds a permanent gem.
		/// </summary>
		private bool temp;
		
		public GrantManaGem( bool temp )
		{
			this.temp = temp;
		}
		
		public override TargetFlagSet ValidTargetFlags
		{
			get { return TargetFlagPreset.AnyPlayer; }
		}

		public override bool CanTarget( SActivationContext context, SCardAbility ability, int effectIndex, bool evaluateForTriggerScheduling )
		{
			return InternalActivate( ref context, ability, effectIndex, perform: false).Error == null;
		}

		private ActivationResult InternalActivate( ref SActivationContext context, SCardAbility ability, int effectIndex, bool perform )
		{
			if ( context.sgame.IsPlacement )
			{
				return new ActivationResult( ActivationResultType.Fizzled, null );
			}
			
			SPlayer player = context.STarget as SPlayer;
			if ( player == null )
			{
				return new ActivationResult( ActivationResultType.Error, "simulate GrantManaGem: invalid player" );
			}
			
			if ( !temp )
			{
				// The general gem-capacity check applies only to permanent gems and runs before
				// any ability value is evaluated.
				if ( !player.CanAddManaGem )
				{
					return new ActivationResult( ActivationResultType.NoTargets, "simulate GrantManaGem: cannot add gems" );
				}
			}

			// Values[0] is the mana type and must be 0 through 6 before the cast to ManaType;
			// Values[1] is the amount.
			long manaType = ability.Values[0].EvaluateLong( ref context );
			if ( manaType < 0 ||
				   manaType >= 7 )
			{
				return new ActivationResult( ActivationResultType.Error, "simulate GrantManaGem: Unknown mana type" );
			}

			ManaType mt = ( ManaType )manaType;

			int count = ability.Values[ 1 ].EvaluateInteger( ref context );

			ActivationResult result;
			if ( temp )
			{
				// A zero or negative count fizzles instead of failing.
				if ( count <= 0 )
				{
					return new ActivationResult( ActivationResultType.Fizzled, null );
				}

				if ( !player.CanAddTempManaOfType( mt, count ) )
				{
					return new ActivationResult( ActivationResultType.Error, "simulate GrantManaGem: cannot add temp mana" );
				}

				result = InitializeAndTryRevealStealthAndPresent(context.sgame, context.sactor, ability, context.STarget, null, perform);

				if ( perform )
				{
					player.AddTempMana( mt, count );
				}
			}
			else
			{
				if ( !player.CanAddManaGemOfType( mt ) )
				{
					return new ActivationResult( ActivationResultType.Error, "simulate GrantManaGem: cannot add typed mana gem" );
				}

				result = InitializeAndTryRevealStealthAndPresent( context.sgame, context.sactor, ability, context.STarget, null, perform );

				if ( perform )
				{
					// Each activation in gem mode adds a single gem of type mt.
					player.AddManaGem( mt );
				}
			}

			if( perform && context.sgame.IsPresentation )
			{
				using ( Presentation presentation = new Presentation( "GrantManaGem" ) )
				{
					int[] cmana, cmanaTemporary, cmanaGems;
					int playerIndex = player.Index;
					// Mana arrays are captured now so the deferred ManaBar update shows the state
					// right after this grant.
					player.CaptureMana( out cmanaGems, out cmana, out cmanaTemporary );
					presentation.Sequence( player.Iid, PresentationChannel.ManaBar, 0f,
						() =>
						{
							Player p = GameController.GetPlayer( playerIndex );
							if ( XDebug.Verify( p != null ) )
							{
								p.UpdateMana( ManaBarBase.RefreshCause.AddGems, cmana, cmanaTemporary, cmanaGems );
							}
						}
					);
				}
			}

			// Success is set on whichever stealth-initialised result was built in the temp or gem
			// branch.
			result.Success = true;

			return result;
		}

		public override ActivationResult Activate( ref SActivationContext context, SCardAbility ability, int effectIndex )
		{
			return InternalActivate( ref context, ability, effectIndex, perform: true );
		}
	}
}
