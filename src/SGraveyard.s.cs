/*
 * Keeps one player's graveyard on the server as an ordered list of cards and exposes it as a game
 * entity that abilities can target. Add strips a card's in-play abilities, sets its zone and
 * parent id, stamps the current turn under "GraveyardAddTurn" and fires triggers; Remove clears
 * those marks. A second list, created on first use, holds cards whose abilities trigger from the
 * graveyard. Neither that list nor the id is serialized, so after JSON loading
 * OnAfterJsonDeserialize1Self must run first to restore the owner, id and card list, and then
 * OnAfterJsonDeserialize2Post rebuilds the trigger list.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
	[Serializable]
	public class SGraveyard : SEntity, ISEntity
	{
		public SPlayer SPlayer { get; private set; }
		[System.NonSerialized]
		private IID iid;

		[SerializeToJson]
		private List<SCard> cards;

		[System.NonSerialized]
		private List<SCard> cardsTriggeredFromGraveyard;

		public IEnumerable<SCard> Cards => cards;
		public IEnumerable<SCard> CardsTriggeredFromGraveyard => cardsTriggeredFromGraveyard;
		public IID Iid => iid;

		public string Desc => $"Graveyard({SPlayer.Name}[{SPlayer.index}])";

		public new int GetPlayerIdx(SGame sgame)
		{
			return SPlayer.GetPlayerIdx(sgame);
		}

		public new int GetTeamIndex(SGame sgame)
		{
			return SPlayer.GetTeamIndex(sgame);
		}

		/// <summary>
		/// A graveyard has no card, so these entity members report none (null, GUID.Invalid, lane
		/// -1, no effect flags), refuse abilities and give InPlay as the zone.
		/// </summary>
		public new bool HasCard => false;
		public new SCard SCard => null;
		public new  GUID CardGuid => GUID.Invalid;
		public new CardData CardData => null;
		public new TargetZone Zone => TargetZone.InPlay;

		/// <summary>
		/// Each read builds a new SAbilitiesDummy, so writes through the returned reference are not
		/// kept.
		/// </summary>
		public new ref SAbilities Abilities => ref (new SAbilitiesDummy()).Abilities;
		public new bool HasEffectFlag(CardEffectFlagSet flag) => false;

		public new int Lane => -1;

		public new ActionTarget.Type ActionTargetType => ActionTarget.Type.Graveyard;

		public new ActionTarget BuildActionTarget() => ActionTarget.BuildGraveyard(SPlayer.SGame, this);
		public new bool AddAbility(ref SActivationContext context, SCardAbility ability) => false;
			
		public new void OnAddOrRemoveAbilities(ref AddOrRemoveAbilityContext context) { }

		bool ISEntity.ImplementsValuesStore => false;

		SValueStore ISEntity.ValueStoreImmutable => default(SValueStore);

		SValueStore ISEntity.ValueStoreMutable => default(SValueStore);

		public override ISEntity ISEntity => this;

		public int Count => cards.Count;

		private SGraveyard ()
		{ }

		public SGraveyard(SGame sgame, SPlayer splayer)
		{
			this.SPlayer = splayer;
			this.iid = sgame.CreateStaticIID(SGame.StaticIIDType.Graveyard, splayer.Index);
			cards = new List<SCard>();

		}

		public SGraveyard Clone(SGame sgame, SPlayer player)
		{
			var clone = new SGraveyard();
			clone.SPlayer = player;
			clone.iid = this.iid;
			// Cards are cloned one by one; a card whose Clone returns null is left out, so the
			// copy can hold fewer cards.
			clone.cards = new List<SCard>(cards.Count);
			// The copy gets a trigger list only if this graveyard has one, which is also the
			// condition checked before each add below.
			if (this.cardsTriggeredFromGraveyard != null)
			{
				clone.cardsTriggeredFromGraveyard = new List<SCard>(cardsTriggeredFromGraveyard.Count);
			}
			
			foreach (var card in this.Cards)
			{
				var clonedCard = card.Clone(sgame);
				if (clonedCard != null)
				{
					clone.cards.Add(clonedCard);
					if (cardsTriggeredFromGraveyard != null && card.HasAbilityTriggeredFromGraveyard)
					{
						clone.cardsTriggeredFromGraveyard.Add(clonedCard);
					}
				}
			}
			return clone;
		}

		public void Add(SGame sgame, SCard card)
		{
			const string ValueStoreGraveyardAddTurn = "GraveyardAddTurn";
			if (!XDebug.Verify(card != null))
			{
				return;
			}
			var ctx = new SActivationContext(sgame, card);
			var addOrRemoveAbilityContext = new AddOrRemoveAbilityContext(ref ctx, card);
			// In-play abilities are removed before the card joins the list and changes zone.
			card.RemoveInPlayAbilities(ref addOrRemoveAbilityContext);
			cards.Add(card);
			card.Zone = TargetZone.Graveyard;
			card.ParentEntityIid = this.Iid;
			card.ValueStore.Add(ValueStoreGraveyardAddTurn, (long)sgame.turn);
			tryAddCardTriggeredFromGraveyard(card);
			// The card's own AddCardToGraveyard trigger fires first, then a PropertyChanged
			// trigger on the graveyard that names the card.
			SAbilities.TriggerAbilities(new SActivationContext(sgame, card, Trigger.AddCardToGraveyard));
			SAbilities.TriggerAbilities(new SActivationContext(sgame, this, Trigger.PropertyChanged, card));

			if (sgame.IsPopulateOnReload)
			{
				GameController.TrackCard(card.owner, this.SPlayer.Index, card.Iid, card.CardGuid, card.BurnState, card.Flags, card.revealedStealth, CardTracker.TrackedZone.Graveyard);
			}
		}

		public void Insert(SGame sgame, SCard card, int index)
		{
			// index may equal Count, which appends.
			if (!XDebug.Verify(card != null && index >= 0 && index <= cards.Count))
			{
				return;
			}
			
			// Unlike Add, no abilities are removed, no triggers fire and the card is not tracked.
			cards.Insert(index, card);
			card.Zone = TargetZone.Graveyard;
			card.ParentEntityIid = this.Iid;
			card.ValueStore.Add("GraveyardAddTurn", (long)sgame.turn);
			tryAddCardTriggeredFromGraveyard(card);
		}

		public bool Remove(SGame sgame, SCard card)
		{
			bool removed = cards.Remove(card);
			if (removed)
			{
				// A removed card is reset to InPlay, not to its earlier zone.
				card.zone = TargetZone.InPlay;
				card.ParentEntityIid = BrisaTec.IID.Invalid;
				card.ValueStore.Remove("GraveyardAddTurn");
			}
			// The trigger list is cleaned even when the card was not in cards.
			if (cardsTriggeredFromGraveyard != null)
			{
				XList.RemoveAndSetToNullIfEmpty(ref cardsTriggeredFromGraveyard, card);
			}

			if (removed)
			{
				SAbilities.TriggerAbilities(new SActivationContext(sgame, this, Trigger.PropertyChanged, card));
			}

			return removed;
		}

		public void Clear(SGame sgame)
		{
			// Taking the last card each time avoids shifting the list; each card also leaves the
			// game's entities, with no triggers and no zone change.
			while (cards.Count > 0)
			{
				var card = cards[cards.Count - 1];
				cards.RemoveAt(cards.Count - 1);
				card.ParentEntityIid = BrisaTec.IID.Invalid;
				if (cardsTriggeredFromGraveyard != null)
				{
					XList.RemoveAndSetToNullIfEmpty(ref cardsTriggeredFromGraveyard, card);
				}
				sgame.RemoveEntity(card.iid);
			}
		}

		public bool Contains(SCard card)
		{
			return Cards.Contains(card);
		}

		public bool Contains(BrisaTec.IID iid)
		{
			return this.cards.FindIndex(cc => cc.iid == iid) >= 0;
		}

		public int IndexOf(SCard card)
		{
			return cards.IndexOf(card);
		}

		public int FindIndex(IID iid)
		{
			return cards.FindIndex(scard => scard.iid == iid);
		}

		public SCard At(int index)
		{
			if (cards.IsValidIdx(index))
			{
				return cards[index];
			}
			return null;
		}

		private void tryAddCardTriggeredFromGraveyard(SCard card)
		{
			if (card.HasAbilityTriggeredFromGraveyard)
			{
				XList.GetAndCreateIfNull(ref cardsTriggeredFromGraveyard).Add(card);
			}
		}

		public uint Checksum(uint cur, ChecksumFlags checksumFlags)
		{
			// Folds each card's checksum into the running value in list order.
			foreach (var card in Cards)
			{
				cur = card.Checksum(cur, checksumFlags);
			}

			return cur;
		}

		public uint Print(StringBuilder strb, uint cur, ChecksumFlags checksumFlags)
		{
			strb.Append("Graveyard:\n");
			uint count = cur;
			foreach (var card in Cards)
			{
				// The counter passed in is threaded through every card's Print and returned.
				count = card.Print(strb, count, checksumFlags);
			}

			return count;
		}

		public bool OnAfterJsonDeserialize1Self(SGame sgame, SPlayer splayer)
		{
			this.SPlayer = splayer;
			// Rebuilt from the player index, as in the constructor, since iid is not serialized.
			this.iid = sgame.CreateStaticIID(SGame.StaticIIDType.Graveyard, splayer.Index);

			// Creates an empty list if none came from JSON.
			XList.GetAndCreateIfNull(ref cards);
			foreach (var card in cards)
			{
				card.Zone = TargetZone.Graveyard;
				if (!card.OnAfterJsonDeserialize1Self(sgame, this, sgame.AllPlayersRevealedFlags, sgame.AllPlayersRevealedFlags))
				{
					// Stops at the first card that fails, leaving later cards unprocessed.
					return false;
				}
			}
			return true;
		}

		public bool OnAfterJsonDeserialize2Post(SGame sgame, SPlayer splayer)
		{
			foreach (var card in cards)
			{
				if (! card.OnAfterJsonDeserialize2Post(sgame, card))
				{
					return false;
				}
				// Rebuilt here, after each card's own post step.
				tryAddCardTriggeredFromGraveyard(card);
			}
			return true;
		}

		public override string ToString()
		{
			return $"SGraveyard({SPlayer})";
		}
	}
}
