/*
 * Tests whether the front player's current selection is of the kind named by the Type field; the
 * passed context is not used at all.
 */
using BrisaTec;

namespace BrisaTec.Ccg
{
	public class GameScriptConditionIsSelectedType : IGameScriptCondition
	{
		public ActionTarget.Type Type;

		public void Initialize(GameScriptTrigger trigger)
		{}

		public bool Evaluate(ref GameScriptContext context)
		{
			// The selection is read from the static SelectionController, so two calls with the
			// same context can give different results.
			ISelectableObject selected = SelectionController.FrontPlayer.SelectedObject;
			switch (Type)
			{
				case ActionTarget.Type.Card:
					return selected is Ccg.Card;
				case ActionTarget.Type.Creature:
					return selected is Creature;
				case ActionTarget.Type.Lane:
					return selected is Lane;
				case ActionTarget.Type.LaneEnchantment:
					return selected is LaneEnchantment;
				case ActionTarget.Type.None:
					// None succeeds only when nothing is selected.
					return selected == null;
				case ActionTarget.Type.Player:
					return selected is Player;
				case ActionTarget.Type.PlayerModifier:
					return selected is PlayerModifier;
				case ActionTarget.Type.PlayerModifierSlot:
					return selected is PlayerModifierSlot;
				// Brand, Path and Power also require the selected object's card data to carry the
				// matching card type, so a player modifier whose card is not a brand fails.
				case ActionTarget.Type.Brand:
					if (!(selected is PlayerModifier)) return false;
					PlayerModifier brand = selected as PlayerModifier;
					return brand != null && brand.CardData.type == Ccg.CardType.Brand;
				case ActionTarget.Type.Path:
					if (!(selected is PathObject)) return false;
					PathObject path = selected as PathObject;
					return path != null && path.CardData.type == Ccg.CardType.Path;
				case ActionTarget.Type.Power:
					if (!(selected is PowerObject)) return false;
					PowerObject power = selected as PowerObject;
					return power != null && power.CardData.type == Ccg.CardType.Power;
				case ActionTarget.Type.Library:
					return selected is Library;
				case ActionTarget.Type.Graveyard:
					return selected is Graveyard;
				// Any Type value without a case here falls through to false.
				default:
					break;
			}
			return false;
		}
	} // GameScriptConditionIsSelectedType
} // namespace BrisaTec.Ccg
