/*
 * Holds a player's cards in two orders: cards is the logical order and holds only Card instances,
 * and visual is the on-screen order that sets each card's slot in a fan laid out around this
 * transform. Layout comes from GetPositionInHand, and AdjustCardPositions animates every card to
 * its slot through AnimPath. FrontCardIdx indexes visual and marks one raised card. Select,
 * Unselect and SelectNext change it and then lay out again. A card being dragged or zoom-locked
 * stays in both lists but is left out of layout. Init must run first, because FrontCardIdx
 * defaults to 0 and would otherwise raise the first card.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using BrisaTec;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
	public class BaseHand : MonoBehaviour, ICardContainer, IEnumerable<Card>
	{
		[Tooltip("Distance between neighbouring cards")]
		public float CardSpacing = 1.0f;
		[Tooltip("Degrees each card turns from its neighbour")]
		public float FanAngle = 3.0f;
		public float FanDrop = 0.05f;
		public Vector3 CardScale = Vector3.one;
		public Vector3 FrontCardRaise = new Vector3(0f, 0.3f, 0f);

		/// <summary>
		/// Logical order; AddLogical keeps it free of duplicates and non-Card objects.
		/// </summary>
		readonly List<Card> cards = new List<Card>();
		/// <summary>
		/// Visual order; a card's index here is its fan slot, and FrontCardIdx refers to this list,
		/// not to cards.
		/// </summary>
		readonly List<BaseCard> visual = new List<BaseCard>();
		Player player;
		/// <summary>
		/// Set by BeginDragCard; AdjustCardPositions skips this card so it stays where the pointer
		/// put it.
		/// </summary>
		Card draggingCard;

		/// <summary>The card raised above the others (-1 for none).</summary>
		public int FrontCardIdx { get; set; }

		public bool PointerCaptured { get; set; }
		public Player Player { get { return player; } }
		public List<Card> Cards { get { return cards; } }
		public int Count { get { return cards.Count; } }
		public Transform PlaceholderParent { get { return transform; } }

		public void Init(Player player)
		{
			this.player = player;
			// -1 means no raised card; the int default of 0 would raise the first one.
			FrontCardIdx = -1;
		}

		public void Show(bool visible)
		{
			gameObject.SetActive(visible);
		}

		public Card GetCardInHand(IID iid)
		{
			// Returns null when no card in the hand has that IID.
			return cards.Find(c => c != null && c.Iid == iid);
		}

		public IEnumerator<Card> GetEnumerator()
		{
			return cards.GetEnumerator();
		}

		System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
		{
			return cards.GetEnumerator();
		}

		// ---------------------------------------------------------------- ICardContainer

		public void AddLogical(BaseCard card)
		{
			var c = card as Card;
			// The cast drops anything that is not a Card, and Contains stops a second copy of the
			// same card.
			if (c != null && !cards.Contains(c))
			{
				cards.Add(c);
			}
		}

		public void RemoveLogical(BaseCard card)
		{
			var c = card as Card;
			if (c != null)
			{
				cards.Remove(c);
			}
		}

		public void AddVisual(BaseCard card, int index)
		{
			if (card == null)
			{
				return;
			}
			// Removing first turns a re-add into a move, so a card never appears twice in visual.
			visual.Remove(card);
			// The index is clamped after removal: with 3 other cards, index 10 puts the card last
			// and -2 puts it first.
			visual.Insert(Mathf.Clamp(index, 0, visual.Count), card);
			// worldPositionStays is true, so the card keeps its world pose and any later animation
			// starts from where it already is.
			card.transform.SetParent(transform, true);
		}

		public void RemoveVisual(BaseCard card)
		{
			visual.Remove(card);
		}

		public int LogicalIndex(BaseCard card)
		{
			var c = card as Card;
			return c != null ? cards.IndexOf(c) : -1;
		}

		public int VisualIndex(BaseCard card)
		{
			return visual.IndexOf(card);
		}

		public void Select(BaseCard card, SelectionController selector)
		{
			// A card not in visual gives -1, which means no raised card.
			FrontCardIdx = VisualIndex(card);
			AdjustCardPositions(false);
		}

		public void Unselect(BaseCard card, SelectionController selector)
		{
			// Clears the raise only when the card leaving selection is the raised one, so
			// unselecting another card keeps the current raise.
			if (FrontCardIdx == VisualIndex(card))
			{
				FrontCardIdx = -1;
			}
			AdjustCardPositions(false);
		}

		public bool SelectNext(int dir)
		{
			if (visual.Count == 0)
			{
				return false;
			}
			// With nothing raised, the first step always lands on 0 whatever the direction;
			// otherwise it moves one slot by the sign of dir, so from 2 with dir -5 it goes to 1.
			int next = FrontCardIdx < 0 ? 0 : FrontCardIdx + Math.Sign(dir);
			// Stops at either end without wrapping, and returns false so the caller can hand
			// navigation on.
			if (next < 0 || next >= visual.Count)
			{
				return false;
			}
			FrontCardIdx = next;
			AdjustCardPositions(false);
			return true;
		}

		public void GetCardPosition(BaseCard card, out Vector3 pos, out Quaternion rot, out Vector3 sca)
		{
			int index = VisualIndex(card);
			// A card not in the hand gets the slot just past the last one, where it would land if
			// appended.
			GetPositionInHand(index < 0 ? visual.Count : index, out pos, out rot, out sca, false, false);
		}

		public void GetCardPosition(Placeholder placeholder, out Vector3 pos, out Quaternion rot, out Vector3 sca)
		{
			// A placeholder with no card, or whose card is not in the hand, also gets the appended
			// slot.
			int index = placeholder != null && placeholder.card != null ? VisualIndex(placeholder.card) : -1;
			GetPositionInHand(index < 0 ? visual.Count : index, out pos, out rot, out sca, false, false);
		}

		/// <summary>A zoomed card of the hand goes back to its place in the fan.</summary>
		public void Unzoom(BaseCard card)
		{
			// Once the unzoom finishes, the callback lays the whole fan out again so the card
			// returns to its slot.
			card.Unzoom(CardState.IdleInHand, Layers.Default, false, () => AdjustCardPositions(false));
		}

		// ---------------------------------------------------------------- layout

		/// <summary>The place of the card at index in a fan of the current size, in world space.</summary>
		public void GetPositionInHand(int index, out Vector3 pos, out Quaternion rot, out Vector3 scale, bool dragging, bool ignoreFrontCard)
		{
			// The count grows to index+1, so asking for the appended slot centres the fan as if it
			// already held one more card.
			int count = Math.Max(visual.Count, index + 1);
			float middle = (count - 1) * 0.5f;
			// The offset is the distance from the fan centre: with 3 cards the middle is 1, so
			// index 0 has offset -1, index 1 has 0 and index 2 has +1.
			float offset = index - middle;
			// x spreads the cards by CardSpacing, y drops each card by FanDrop per step from the
			// centre, and each later index sits 0.01 further along local -z so no two cards share
			// a depth.
			Vector3 local = new Vector3(offset * CardSpacing, -Mathf.Abs(offset) * FanDrop, -index * 0.01f);
			// The raise applies only to the FrontCardIdx slot, and not while dragging or when the
			// caller asks to ignore it.
			if (!ignoreFrontCard && !dragging && index == FrontCardIdx)
			{
				local += FrontCardRaise;
			}
			pos = transform.TransformPoint(local);
			// Tilts each card about local z by -offset*FanAngle: with FanAngle 3, offset -1 turns
			// the card +3 degrees and offset +1 turns it -3.
			rot = transform.rotation * Quaternion.Euler(0f, 0f, -offset * FanAngle);
			scale = CardScale;
		}

		/// <summary>Moves every card to its place in the fan.</summary>
		public void AdjustCardPositions(bool startDrag)
		{
			// Every card moves over the same duration, so the whole fan settles together.
			float time = GameDatabase.UiData.HandAdjustTime;
			for (int i = 0; i < visual.Count; i++)
			{
				var card = visual[i];
				// Null, dragged and zoom-locked cards keep their current pose.
				if (card == null || card == draggingCard || card.ZoomLocked)
				{
					continue;
				}
				Vector3 pos, scale;
				Quaternion rot;
				// startDrag is passed as dragging, so during a drag no card gets the front raise.
				GetPositionInHand(i, out pos, out rot, out scale, startDrag, false);
				AnimPath.Animate(card.gameObject, pos, rot, time, null);
			}
		}

		public void UpdateCastableHighlights()
		{
			foreach (var card in cards)
			{
				if (card != null)
				{
					card.UpdateCastableHighlight();
				}
			}
		}

		public void MoveCard(Card card, int destinationIndex)
		{
			// Remove returns false for a card not in the hand, so nothing is reordered or moved.
			if (card == null || !cards.Remove(card))
			{
				return;
			}
			// The clamp runs after removal, so with 4 cards destination 9 puts the card last, at
			// index 3.
			cards.Insert(Mathf.Clamp(destinationIndex, 0, cards.Count), card);
			visual.Remove(card);
			// The card takes the same destination index in both lists.
			visual.Insert(Mathf.Clamp(destinationIndex, 0, visual.Count), card);
			AdjustCardPositions(false);
		}

		/// <summary>A card is dragged out of the hand: the hand keeps the pointer and leaves the card where the pointer takes it.</summary>
		public void BeginDragCard(Card card)
		{
			// The card stays in both lists; only layout skips it until CancelDragCard or TryRemove
			// clears it.
			draggingCard = card;
			PointerCaptured = true;
		}

		/// <summary>A dragged card goes back to its place.</summary>
		public void CancelDragCard()
		{
			// Cleared before the layout call so the dragged card is animated back to its slot
			// along with the rest.
			draggingCard = null;
			PointerCaptured = false;
			AdjustCardPositions(false);
		}

		public void PutCardInHand(Card card, float animationLength)
		{
			// A failed null check stops here.
			if (!XDebug.Verify(card != null))
			{
				return;
			}
			// The visual index passed is the end slot, so GetCardPosition then finds the card's
			// place at the end of the fan.
			card.SetContainer(this, visual.Count);
			Vector3 pos, scale;
			Quaternion rot;
			GetCardPosition(card, out pos, out rot, out scale);
			AnimPath.Animate(card.gameObject, pos, rot, animationLength, null);
			AdjustCardPositions(false);
		}

		/// <summary>A card chosen in the card wheel (divination) is drawn into the hand on the presentation timeline.</summary>
		public void PresentDrawCardFromWheel(IID cardIid, uint revealed, uint revealedStealth, Presentation presentation, float delay)
		{
			float time = GameDatabase.UiData.BoardToHandTime;
			// The card is looked up when the presentation step runs, not now, and BoardToHandTime
			// is both the step's length and the card's animation length.
			presentation.Sequence(cardIid, PresentationChannel.All, delay, time, () =>
			{
				var card = GameController.Instance.TryGetObject<Card>(cardIid);
				if (XDebug.Verify(card != null))
				{
					card.SetReveal(revealed, revealedStealth);
					PutCardInHand(card, time);
				}
			});
		}

		public void Remove(Card card)
		{
			// Reports a card that is not in the hand; removal itself is done by TryRemove.
			XDebug.Verify(TryRemove(card), "{0}: {1} is not in the hand", this, card);
		}

		public bool TryRemove(Card card)
		{
			// Only cards in the logical list are removed; a card only in visual returns false.
			if (card == null || !cards.Contains(card))
			{
				return false;
			}
			// Container references are cleared only while they still point at this hand, so a card
			// already given to another container keeps it.
			if (card.LogicalContainer == (ICardContainer)this)
			{
				card.SetLogicalContainer(null);
			}
			cards.Remove(card);
			if (card.VisualContainer == (ICardContainer)this)
			{
				card.SetVisualContainer(null, 0);
			}
			visual.Remove(card);
			// A removed card that was being dragged is forgotten, so layout no longer skips
			// anything.
			if (draggingCard == card)
			{
				draggingCard = null;
			}
			AdjustCardPositions(false);
			return true;
		}
	}
}
