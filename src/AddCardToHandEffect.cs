/*
 * Creates a generated card from a GUID held in the ability's values and puts it into a target
 * player's hand. The GUID is first matched to the source card's set and vanity variant. The new
 * card is revealed, given a burn state, announced to the scenario script and added to the hand. A
 * presentation may follow, then an optional secondary effect aimed at the new card, and finally
 * any AddCardToHand triggers on the new card. The result from the initial reveal step is returned,
 * and errors raised by those triggers are attached to it.
 */
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
	public class AddCardToHandEffect : CardEffect
    {
        public override TargetFlagSet ValidTargetFlags => TargetFlagPreset.AnyPlayer;

        public override ActivationResult Activate(ref SActivationContext context, SCardAbility ability, int effectIndex)
        {
            if (context.sgame.IsPlacement)
                return new ActivationResult(ActivationResultType.Fizzled);

            // The target must be a player both by its declared target type and by its runtime
            // type.
            if (context.STarget.ActionTargetType != ActionTarget.Type.Player)
                return new ActivationResult(ActivationResultType.Error, "simulate AddCardToHandEffect: invalid target type");
            if (!(context.STarget is SPlayer target))
                return new ActivationResult(ActivationResultType.Error, "simulate AddCardToHandEffect: invalid target player");

            // The value at the same index as the effect supplies the card data GUID.
            var cardDataGuid = ability.Values[effectIndex].EvaluateGuid(ref context);
            if (!cardDataGuid.IsValid)
                return new ActivationResult(ActivationResultType.Error, "simulate AddCardToHandEffect: invalid card guid");

            // Swaps in the variant of that card that shares the source card's set and vanity flag;
            // if no such variant exists, the GUID is unchanged.
            cardDataGuid = CardDatabase.Instance.GetMatchingCardDataVariant(cardDataGuid, ability.CardGuid);

            var cardData = CardDatabase.Instance.GetCardData(cardDataGuid, "AddCardToHandEffect::Activate");
            if (cardData == null)
                return new ActivationResult(ActivationResultType.Error, "simulate AddCardToHandEffect: card data not found");

            // This result is what the method returns on success; later trigger errors are written
            // into it.
            var result = InitializeAndTryRevealStealthAndPresent(context.sgame, context.sactor, ability, context.STarget);

            var card = new SCard(context.sgame, cardDataGuid, target.Index, TargetZone.Hand, CardFlags.Generated, false, true);
            card.RevealAll(context.sgame);
            card.BurnState = cardData.IsBurnable ? BurnState.Available : BurnState.Unburnable;
            // The scenario's card-init event fires before the card enters the hand.
            ScenarioScript.FireEvent(GameScriptContext.InitCard(context.sgame, card));
            target.AddCardToHand(card);

            // The effect's second VFX is used when the card is presented flying into the hand.
            var vfx2 = ability.Data.effects[effectIndex].secondaryEffectVfx2;
            if (context.sgame.IsPresentation)
            {
                using (var presentation = Presentation.Build(context.sgame, nameof(AddCardToHandEffect)))
                {
                    presentation.Block(target.Iid, PresentationChannel.FocusCard);
                    target.CreateCardPresent(context.sgame, card, presentation, target.PresentDrawCardInAirIntoHand, vfx2, context.sactor.Iid);
                }
            }

            // The secondary effect targets the new card under the AddCardToHand trigger. Its value
            // store is copied back only on success, and an error returns at once, skipping the
            // draw presentation and triggers below.
            if (!(ability.Data.effects[effectIndex].SecondaryEffect is NullEffect))
            {
                var subcontext = new SActivationContext(context.sgame, context.sactor, Trigger.AddCardToHand, card, context.ValueStore);
                var res = ApplySecondaryEffect(this, ref subcontext, ability, effectIndex);
                if (res.Error != null)
                    return res;
                context.ValueStore = subcontext.ValueStore;
            }

            if (context.sgame.IsPresentation)
            {
                using (var presentation = Presentation.Build(context.sgame, nameof(AddCardToHandEffect)))
                {
                    presentation.Block(target.Iid, PresentationChannel.FocusCard, 0, 1);
                    if (XDebug.Verify(card != null))
                    {
                        target.DrawCardPresent(context.sgame, card, presentation);
                    }
                }
            }

            // The new card is the actor here, with a null entity as target; an error does not stop
            // the method but is recorded on the result.
            var error = SAbilities.TriggerAbilities(new SActivationContext(context.sgame, card, Trigger.AddCardToHand, NullSEntity.Instance, null));
            if (error != null)
                result.SetError(error);

            return result;
        }
    }
}
