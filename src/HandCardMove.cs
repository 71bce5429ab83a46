/*
 * Reorders one card within a player's hand, as a game event carrying the player index, the card's
 * id, a target index and an optional anchor id, Prev. Perform moves the card in the local Hand
 * object, while SPerform rewrites the server-side vishand id list; in both, an anchor found in the
 * hand overrides the raw index. Validate checks that the sending account owns that player index,
 * that the card entity exists and that the index lies inside the hand.
 */
using System;
using System.Linq;
using BrisaTec.Ccg;

namespace BrisaTec.Ccg
{
	[Serializable]
	[Readable]
	internal class HandCardMove : IGameEvent
	{
		public bool IsNetReliable()
		{
			return false;
		}
		public bool CanPerformDuringReplay => false;
		public int ThrottleCost => 1;
		public bool Broadcast => true;

		public int PlayerIndex;
		public IID CardIid;
		public int DestinationIndex;
		public IID Prev;

		public HandCardMove()
		{
			PlayerIndex = -1;
			CardIid = IID.Invalid;
			DestinationIndex = -1;
			Prev = IID.Invalid;
		}

		public HandCardMove(Card card, int destinationIndex, IID prev)
		{
			PlayerIndex = card.Owner.Index;
			CardIid = card.Iid;
			DestinationIndex = destinationIndex;
			Prev = prev;
		}

		public void Perform()
		{
			Player player = GetPlayerOrLog(PlayerIndex);
			if (player != null)
			{
				if (GameController.Instance.LocalPlayer == player)
				{
					GamePerformer.Instance?.ResetIdleEmoteTimer();
				}

				Card cardInHand = player.Hand.GetCardInHand(CardIid);
				if (cardInHand != null)
				{
					if (DestinationIndex >= 0 && DestinationIndex < player.Hand.Count)
					{
						// As on the server, an anchor still in the hand places the card just after it,
						// counted in the hand without the moved card.
						int destinationIndex = DestinationIndex;
						Card prevCard = Prev != IID.Invalid ? player.Hand.GetCardInHand(Prev) : null;
						if (prevCard != null && prevCard != cardInHand)
						{
							int prevIndex = player.Hand.LogicalIndex(prevCard);
							// E.g. an anchor at 0 and the card at 3 give 1; an anchor at 2 and the
							// card at 0 give 2, since taking the card out first shifts the anchor
							// down by one.
							destinationIndex = prevIndex < player.Hand.LogicalIndex(cardInHand) ? prevIndex + 1 : prevIndex;
						}
						player.Hand.MoveCard(cardInHand, destinationIndex);
					} else
					{
						XDebug.LogWarning("{0} - invalid destination. Max {1}", this, player.Hand.Count);
					}
				}
			}
		}

		private Player GetPlayerOrLog(int playerIndex)
		{
			var player = GameController.GetPlayer(playerIndex);
			if (player == null)
			{
				XDebug.LogWarning("{0} - Failed to get player index {1}", this, playerIndex);
			}

			return player;
		}

		public bool SPerform(SGame sgame, IServerPlayer serverPlayer, GameHistory history, bool isLive, bool isLocal)
		{
			SPlayer player = sgame.GetPlayer(PlayerIndex);
			if (!XDebug.Verify(player != null && player.vishand != null))
			{
				// Each rejection returns isLocal instead of false, so the result for a dropped
				// move follows the caller's flag.
				return isLocal;
			}

			// Only the upper bound is checked here; negative indexes are rejected by Validate.
			if (DestinationIndex >= player.vishand.Count)
			{
				return isLocal;
			}

			int srcIndex = player.vishand.FindIndex(iid => iid == CardIid);
			if (srcIndex < 0)
			{
				return isLocal;
			}

			player.vishand.RemoveAt(srcIndex);

			// The list is one shorter after the removal, so with 5 ids a DestinationIndex of 4
			// inserts at the end.
			int insertIndex = DestinationIndex;
			if (Prev != IID.Invalid)
			{
				// The anchor is looked up after the removal, so prevIndex + 1 is right after it;
				// if Prev names the moved card itself, it is no longer found and DestinationIndex
				// is used.
				int prevIndex = player.vishand.FindIndex(iid => iid == Prev);
				if (prevIndex >= 0)
				{
					insertIndex = prevIndex + 1;
				}
			}
			player.vishand.Insert(insertIndex, CardIid);
			return true;
		}

		public bool Validate(SGame sgame, IServerPlayer serverPlayer)
		{
			if (sgame == null || serverPlayer == null)
			{
				return false;
			}

			int serverPlayerIndex = sgame.GetPlayer(serverPlayer.AccountId);
			if (serverPlayerIndex < 0 || serverPlayerIndex != PlayerIndex)
			{
				return false;
			}

			SPlayer player = sgame.GetPlayer(serverPlayerIndex);
			if (player == null || player.hand == null)
			{
				return false;
			}

			if (sgame.GetEntity<SCard>(CardIid) == null)
			{
				return false;
			}

			// This range uses hand, while SPerform checks against vishand.
			if (DestinationIndex < 0 || DestinationIndex >= player.hand.Count)
			{
				return false;
			}
			return true;
		}

		public override string ToString()
		{
			return $"HandCardMove(PlayerIndex: {PlayerIndex}, CardIid: {CardIid}, DestinationIndex: {DestinationIndex})";
		}

		public IGameEvent Clone()
		{
			return new HandCardMove()
			{
				PlayerIndex = this.PlayerIndex,
				CardIid = this.CardIid,
				DestinationIndex = this.DestinationIndex,
				Prev = this.Prev,
			};
		}
	}
}
