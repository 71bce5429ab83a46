using System;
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

		/// <summary>A power became usable: the power hint counts as shown.</summary>
		public static void OnPowerReady()
		{
			if (!GameController.IsInstantiated || GameController.Instance.Hints == null || !GameController.Instance.Hints.Enabled)
			{
				return;
			}
			GameController.Instance.Hints.Add(Hint.Power);
		}
	}
}
