using System;
using System.Collections.Generic;
using BrisaTec;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
	/// <summary>
	/// What an AI remembers across the searches of one match: the cards each player has been
	/// seen to play, and which creatures moved in each turn (so the search does not shuffle a
	/// creature back and forth). Written from the main thread, read by a search that may run on
	/// a worker thread.
	/// </summary>
	public class SAILongTermMemory
	{
		readonly object sync = new object();
		readonly Dictionary<int, List<GUID>> cardsPlayed = new Dictionary<int, List<GUID>>();
		readonly Dictionary<IID, int> movesThisTurn = new Dictionary<IID, int>();
		int movesTurn = -1;
		int actionsPerformed;

		public int ActionsPerformed
		{
			get { lock (sync) return actionsPerformed; }
		}

		/// <summary>
		/// Records action, just performed by playerIndex in gs.
		/// </summary>
		public void OnPerformedAction(int playerIndex, GameAction action, SGame gs)
		{
			if (gs == null)
				return;
			lock (sync)
			{
				actionsPerformed++;
				if (movesTurn != gs.Turn)
				{
					movesTurn = gs.Turn;
					movesThisTurn.Clear();
				}

				switch (action.type)
				{
					case GameAction.Type.Move:
					case GameAction.Type.SwapMove:
						int count;
						movesThisTurn.TryGetValue(action.actor.iid, out count);
						movesThisTurn[action.actor.iid] = count + 1;
						if (action.type == GameAction.Type.SwapMove && action.targets != null)
						{
							foreach (var target in action.targets)
							{
								movesThisTurn.TryGetValue(target.iid, out count);
								movesThisTurn[target.iid] = count + 1;
							}
						}
						break;

					case GameAction.Type.Summon:
					case GameAction.Type.CastSpell:
					case GameAction.Type.CastArtifact:
					case GameAction.Type.EnchantLane:
					case GameAction.Type.Burn:
					case GameAction.Type.SummonOutOfTurn:
					case GameAction.Type.CastSpellOutOfTurn:
					case GameAction.Type.CastArtifactOutOfTurn:
					case GameAction.Type.EnchantLaneOutOfTurn:
						var entity = gs.GetEntity(action.actor.iid);
						if (entity != null && entity.CardGuid != GUID.Invalid)
						{
							List<GUID> list;
							if (!cardsPlayed.TryGetValue(playerIndex, out list))
								cardsPlayed[playerIndex] = list = new List<GUID>();
							list.Add(entity.CardGuid);
						}
						break;
				}
			}
		}

		/// <summary>
		/// How often the entity has moved in the given turn (0 for any other turn).
		/// </summary>
		public int GetMoveCount(int turn, IID iid)
		{
			lock (sync)
			{
				if (turn != movesTurn)
					return 0;
				int count;
				return movesThisTurn.TryGetValue(iid, out count) ? count : 0;
			}
		}

		/// <summary>
		/// The cards playerIndex has played so far, in order (a copy).
		/// </summary>
		public List<GUID> GetCardsPlayed(int playerIndex)
		{
			lock (sync)
			{
				List<GUID> list;
				return cardsPlayed.TryGetValue(playerIndex, out list) ? new List<GUID>(list) : new List<GUID>();
			}
		}
	}
}
