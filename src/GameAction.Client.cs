using System.Collections.Generic;
using BrisaTec;

namespace BrisaTec.Ccg
{
	/// <summary>
	/// GameAction factories taking the client's scene objects (Player, Card); they build the same
	/// actions as the game-state forms.
	/// </summary>
	public partial class GameAction
	{
		public static GameAction BuildConcede(IEntity player, int emoteIndex)
		{
			return new GameAction(Type.Concede, player.BuildActionTarget(), null, emoteIndex);
		}

		public static GameAction BuildRetry(IEntity player, int emoteIndex)
		{
			return new GameAction(Type.Retry, player.BuildActionTarget(), null, emoteIndex);
		}

		/// <summary>
		/// The card kept from a divination; null keeps none.
		/// </summary>
		public static GameAction BuildDivinationChoice(IEntity chooser, IEntity card)
		{
			return new GameAction(Type.DivinationChoice, chooser.BuildActionTarget(), card != null ? new ActionTarget[] { card.BuildActionTarget() } : null, 0);
		}

		public static GameAction BuildDivinationChoice(IEntity chooser, IEnumerable<IEntity> cards)
		{
			var list = new List<ActionTarget>();
			if (cards != null)
			{
				foreach (var card in cards)
				{
					if (card != null)
						list.Add(card.BuildActionTarget());
				}
			}
			return new GameAction(Type.DivinationChoice, chooser.BuildActionTarget(), list.ToArray(), 0);
		}
	}
}
