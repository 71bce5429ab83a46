using UnityEngine;
using BrisaTec;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
	public class LaneEnchantment : Entity, IEntity
	{
		public SpriteRenderer art;

		IID iid = IID.Invalid;
		Player owner;
		BaseCard card;
		Lane lane;
		SAbilities abilities;

		public IID Iid { get { return iid; } }
		public string Desc { get { return string.Format("LaneEnchantment[{0}] {1}", iid, card != null ? card.Desc : ""); } }
		public int PlayerIdx { get { return owner != null ? owner.Index : -1; } }
		public bool HasCard { get { return card != null; } }
		public BaseCard Card { get { return card; } }
		public GUID CardGuid { get { return card != null ? card.CardGuid : GUID.Invalid; } }
		public CardData CardData { get { return card != null ? card.CardData : null; } }
		int IEntity.Lane { get { return lane != null ? lane.Index : -1; } }
		public ActionTarget.Type ActionTargetType { get { return ActionTarget.Type.LaneEnchantment; } }
		public ActionTarget BuildActionTarget()
		{
			return new ActionTarget(ActionTarget.Type.LaneEnchantment, PlayerIdx, lane != null ? lane.TeamIndex : -1, lane != null ? lane.Index : -1, iid);
		}
		public SAbilities Abilities { get { return abilities; } }
		public MonoBehaviour ToMonoBehaviour() { return this; }
		public Transform Transform { get { return transform; } }
		public override IEntity IEntity { get { return this; } }

		public Player Owner { get { return owner; } }
		public Lane Lane { get { return lane; } }

		/// <summary>Makes the object of an enchantment in the lane (from the database prefab when there is one).</summary>
		public static LaneEnchantment Instantiate(Lane lane)
		{
			var go = new GameObject("LaneEnchantment");
			go.transform.SetParent(lane != null ? lane.transform : null, false);
			var enchantment = go.AddComponent<LaneEnchantment>();
			enchantment.art = go.AddComponent<SpriteRenderer>();
			return enchantment;
		}

		public void Init(Player owner, IID iid, Card card, Lane lane)
		{
			this.owner = owner;
			this.iid = iid;
			this.card = card;
			this.lane = lane;
			if (card != null)
			{
				abilities = card.Abilities;
				card.transform.SetParent(transform, false);
			}
			base.Init();
			GameController.AddEntity(this);
			SetLane(lane);
			SetupArt();
		}

		public void SetLane(Lane lane)
		{
			this.lane = lane;
			if (lane == null)
			{
				return;
			}
			Vector3 pos, scale;
			Quaternion rot;
			lane.GetEnchantmentPosition(out pos, out rot, out scale);
			transform.SetParent(lane.transform, true);
			transform.position = pos;
			transform.rotation = rot;
		}

		/// <summary>Shows the card's lane art (the card's own art sprite).</summary>
		public void SetupArt()
		{
			if (art == null || CardData == null)
			{
				return;
			}
			art.sortingOrder = 0;
		}

		/// <summary>Re-attaches the art to the given lane (after the enchantment moved there) and sets it up again.</summary>
		public void SetupArt(CardData cardData, Lane lane)
		{
			if (lane != null)
			{
				SetLane(lane);
			}
			if (cardData != null)
			{
				SetupArt();
			}
		}

		public void OverwriteAbilities(SAbilities source)
		{
			abilities = source;
			if (card != null)
			{
				card.OverwriteAbilities(source);
			}
		}

		/// <summary>The enchantment leaves play: its card goes back to the owner's hand and the object goes.</summary>
		public void ReturnFromPlay(SAbilities postReturnAbilities)
		{
			if (card != null)
			{
				card.OverwriteAbilities(postReturnAbilities);
				card.transform.SetParent(null, true);
			}
			Remove();
		}

		/// <summary>The enchantment is destroyed: its card goes to the graveyard.</summary>
		public void SendToGraveyard()
		{
			var c = detachCard();
			Remove();
			if (c != null)
			{
				c.ShowCard(ignoreEffectiveZoom: false);
				c.SendToGraveyard();
			}
		}

		/// <summary>The enchantment leaves the game with its card (ephemeral cards).</summary>
		public void RemoveFromGame()
		{
			var c = detachCard();
			Remove();
			if (c != null)
			{
				c.RemoveFromGame();
			}
		}

		/// <summary>The enchantment and its card are banished.</summary>
		public void BanishFromGame()
		{
			var c = detachCard();
			Remove();
			if (c != null)
			{
				c.BanishFromGame();
			}
		}

		Card detachCard()
		{
			var c = card as Card;
			if (c != null)
			{
				c.transform.SetParent(null, true);
			}
			card = null;
			return c;
		}

		public void Remove()
		{
			if (owner != null)
			{
				owner.RemoveEnchantmentFromLane(this);
			}
			GameController.RemoveEntity(iid);
			Destroy(gameObject);
		}

		public override string ToString()
		{
			return Desc;
		}
	}
}
