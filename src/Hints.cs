using System;
using System.Linq;
using UnityEngine;
using BrisaTec;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
	public class Hints
	{
		readonly GameController controller;
		ZoomHint zoomHint;
		bool enabled;

		public Hints(GameController controller)
		{
			this.controller = controller;
			var cc = GlobalSingleton<ClientController>.Instance;
			enabled = cc != null && cc.IsHintsEnabled;
		}

		public bool Enabled
		{
			get { return enabled; }
			set { enabled = value; }
		}

		static SHints sHints
		{
			get
			{
				var cc = GlobalSingleton<ClientController>.Instance;
				return cc != null ? cc.SHints : null;
			}
		}

		public int Get(Hint hint)
		{
			var hints = sHints;
			return hints != null ? hints.Get(hint) : 0;
		}

		public bool IsSet(Hint hint)
		{
			return Get(hint) > 0;
		}

		/// <summary>Counts the hint as shown once more.</summary>
		public void Add(Hint hint)
		{
			var hints = sHints;
			if (hint == Hint.None || hints == null)
			{
				return;
			}
			int value;
			hints.Add(hint, out value);
		}

		/// <summary>The hint counts as never shown again.</summary>
		public void Clear(Hint hint)
		{
			var hints = sHints;
			if (hints != null)
			{
				hints.Clear(hint);
			}
		}

		public T GetHintControl<T>() where T : MonoBehaviour
		{
			if (typeof(T) == typeof(ZoomHint))
			{
				return LoadZoomHint() as T;
			}
			return UnityEngine.Object.FindObjectOfType<T>();
		}

		public ZoomHint LoadZoomHint()
		{
			if (zoomHint == null)
			{
				zoomHint = controller != null ? controller.GetComponentInChildren<ZoomHint>(true) : null;
				if (zoomHint == null)
				{
					zoomHint = UnityEngine.Object.FindObjectOfType<ZoomHint>();
				}
			}
			return zoomHint;
		}

		public bool ZoomHintAvailable(BaseCard card)
		{
			return enabled && card != null && ZoomHint.HasZoomHint(card) && LoadZoomHint() != null;
		}

		public void OnZoom()
		{
			if (!enabled)
			{
				return;
			}
			Add(Hint.Zoom);
		}

		/// <summary>A zoom hint finished showing: the zoom hint counts as shown.</summary>
		public void OnZoomed()
		{
			if (enabled)
			{
				Add(Hint.ZoomMinion);
			}
		}

		/// <summary>A local player's attack teaches combat (and attacking a player, the player's life).</summary>
		public void OnAttack(Creature attacker, Creature defender)
		{
			if (enabled && attacker != null && attacker.Controller != null && attacker.Controller.IsLocal)
			{
				Add(Hint.Combat);
			}
		}

		public void OnAttack(Creature attacker, Player defender)
		{
			if (enabled && attacker != null && attacker.Controller != null && attacker.Controller.IsLocal)
			{
				Add(Hint.PlayerLife);
			}
		}

		/// <summary>A power became usable: in a story match the power hint shows.</summary>
		public static void OnPowerReady()
		{
			if (GameController.IsInstantiated && GameController.Instance.Hints != null)
			{
				GameController.Instance.Hints.Show(Hint.Power, TutorialController.ShowTutorialPowerReady);
			}
		}

		/// <summary>A turn is shown begun; at the user's own: the deck-out hint if his library is empty; at his first turn a hand card's casting cost; the card tracker's at his first turn no other hint holds.</summary>
		public void OnTurnBegin(SGame sgame)
		{
			Player me = controller.FrontPlayer;
			SPlayer mine = sgame.GetPlayer(me.Index);
			if (!mine.IsCurrentTurn)
			{
				return;
			}
			if (mine.library.Count == 0)
			{
				Show(Hint.Deckout, TutorialController.ShowTutorialDeckout);
			}
			if (sgame.Turn / sgame.players.Count == 0)
			{
				Card card = me.Hand.Cards.FirstOrDefault(c => c.CanBeZoomed());
				Show(Hint.CastingCost, () => card != null && TutorialController.ShowTutorialCastingCost(card));
			}
			Show(Hint.DeckTracker, TutorialController.ShowTutorialDeckTracker);
		}

		/// <summary>A creature came into play: the demise hint if it has Demise.</summary>
		public void OnEnterPlay(Creature creature)
		{
			if (creature.Abilities.GetAbilities(creature.CardData).Any(a => a.Data == MTSingleton<CardAbilityDatabase>.Instance.Demise))
			{
				Show(Hint.Demise, () => TutorialController.ShowTutorialDemise(creature));
			}
		}

		/// <summary>
		/// A hint never shown, hints on and no step of the match's tutorial waiting for the turn (End
		/// Turn locked for it): shown, it counts as shown for the account.
		/// </summary>
		void Show(Hint hint, Func<bool> show)
		{
			if (enabled && Get(hint) == 0 && TutorialController.CanEndTurn() && show())
			{
				GlobalSingleton<ClientController>.Instance.SetHint(hint);
			}
		}
	}
}
