/*
 * Drives one player's mana bar UI. Init links the player's mana bubble, the optional tooltip and
 * the drop zone; any of drop zone, hit zone or animator left unset is taken from the player's burn
 * health indicator. Play-phase and burn callbacks then turn game events into animator triggers and
 * refresh the bubble's can-burn state. UpdateMana copies the incoming gem, mana and temp arrays
 * into the bar's own seven-slot buffers and sends slot 6's total to the bubble. UpdateDragDrop
 * switches raycasting on the tooltip, bubble and power so that a dragged card reaches the drop
 * zone, and the glow hooks do nothing here so subclasses can override them.
 */
using System;
using System.Collections.Generic;
using BrisaTec;
using BrisaTec.Util;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.Profiling;
using Debug = BrisaTec.XDebug;

namespace BrisaTec.Ccg
{
	public class ManaBarBase : MonoBehaviour, IBeginPlayPhaseHandler, IEventSystemHandler, IEndPlayPhaseHandler
	{
		/// <summary>
		/// Each trigger and bool name is hashed once here, so the animator calls below pass ints
		/// instead of strings.
		/// </summary>
		private static readonly int AnimatorParamBeginTurn = Animator.StringToHash("BeginTurn");
		private static readonly int AnimatorParamCanBurn = Animator.StringToHash("CanBurn");
		private static readonly int AnimatorParamUnthreatenBurn = Animator.StringToHash("UnthreatenBurn");
		private static readonly int AnimatorParamThreatenBurn = Animator.StringToHash("ThreatenBurn");
		private static readonly int AnimatorParamBeginBurn = Animator.StringToHash("BeginBurn");
		private static readonly int AnimatorParamEndTurn = Animator.StringToHash("EndTurn");

		public enum RefreshCause { PredictiveBurn, Burn, AddGems, Refresh, PayCost, Destroy, Reset }

		public ManaBubble ManaBubble { get; private set; }

		public bool HasDropZone { get { return dropZone != null; } }

		protected Player player = null;
		public RectTransform HitZone;
		public ManaBarDropZone dropZone;

		public Animator Animator;

		public ManaBarTooltip ManaBarTooltipZone;
		public ManaBarGem GemPrefab;

		public Sprite FlareSprite;
		public Sprite GlowSprite;
		public Color[] FlareColors = new Color[7];

		/// <summary>
		/// These are seven-slot buffers indexed by mana type. UpdateMana fills them with CopyTo,
		/// which throws if an incoming array has more than seven entries.
		/// </summary>
		protected readonly int[] gems = new int[7];
		protected readonly int[] mana = new int[7];
		protected readonly int[] temp = new int[7];

		public Player Owner { get { return player; } }

		/// <summary>
		/// Returns the same player as Owner.
		/// </summary>
		public Player Controller { get { return player; } }

		public void Awake()
		{
		}

		/// <summary>
		/// Must run before any other callback, because player and ManaBubble stay null until it
		/// does. Fields already set in the inspector are kept, and only null ones are filled from
		/// the burn health indicator. It ends with UpdateDragDrop(false) so the tooltip, bubble and
		/// power start with raycasts enabled.
		/// </summary>
		public virtual void Init(Player player)
		{
			this.player = player;

			ManaBubble = player.ManaBubble;
			if (Debug.Verify(ManaBubble != null, default(ParamGuard)))
			{
				ManaBubble.Init(this);
			}

			if (ManaBarTooltipZone != null)
			{
				ManaBarTooltipZone.Init(this);
			}

			if (player.BurnHealthIndicator != null)
			{
				if (dropZone == null)
				{
					dropZone = player.BurnHealthIndicator.DropZone;
				}
				if (HitZone == null)
				{
					HitZone = player.BurnHealthIndicator.HitZone;
				}
				if (Animator == null)
				{
					Animator = player.BurnHealthIndicator.Animator;
				}
			}

			if (dropZone != null)
			{
				dropZone.Init(player);
			}

			UpdateDragDrop(false, out var _);
		}

		public void Show(bool visible)
		{
			gameObject.SetActive(visible);
		}

		/// <summary>
		/// Lazily built, cached inverse of the UiData display order: the index is a mana type and
		/// the value is its position. For example, if the configured order lists type 3 first,
		/// entry 3 becomes 0. Types missing from the order stay at 0.
		/// </summary>
		static int[] manaDisplayOrder = null;
		public static int GetManaDisplayOrder(ManaType manaType)
		{
			if (manaDisplayOrder == null)
			{
				manaDisplayOrder = new int[7];
				for (int i = 0; i < GameDatabase.UiData.ManaDisplayOrder.Length; i++)
				{
					var d = GameDatabase.UiData.ManaDisplayOrder[i];
					manaDisplayOrder[(int)d] = i;
				}
			}

			// Types beyond the seven slots return -1 instead of indexing out of range.
			if (manaType >= (ManaType)manaDisplayOrder.Length)
			{
				return -1;
			}

			return manaDisplayOrder[(int)manaType];
		}

		/// <summary>
		/// Clears pending threaten and unthreaten triggers so no stale hover state plays after the
		/// burn animation. Drag-drop state is refreshed only when a card is passed.
		/// </summary>
		public void OnBurned(Card card)
		{
			if (Animator != null)
			{
				Animator.ResetTrigger(AnimatorParamUnthreatenBurn);
				Animator.ResetTrigger(AnimatorParamThreatenBurn);
				Animator.SetTrigger(AnimatorParamBeginBurn);
			}

			if (card != null)
			{
				UpdateDragDrop(false, out var _);
			}

			if (Debug.Verify(ManaBubble != null, default(ParamGuard)))
			{
				ManaBubble.UpdateCanBurn();
			}
		}

		public void ThreatenBurn(bool value)
		{
			if (Animator != null)
			{
				if (value)
				{
					Animator.ResetTrigger(AnimatorParamUnthreatenBurn);
					Animator.SetTrigger(AnimatorParamThreatenBurn);
				}
				else
				{
					Animator.ResetTrigger(AnimatorParamThreatenBurn);
					Animator.SetTrigger(AnimatorParamUnthreatenBurn);
				}
			}
		}

		/// <summary>
		/// The turn-start triggers and the CanBurn bool are set only on this player's turn, so on
		/// the opponent's turn CanBurn keeps its last value.
		/// </summary>
		public void OnBeginPlayPhase(bool resume, SGame presentationSGame)
		{
			bool isPlayersTurn = presentationSGame != null && presentationSGame.IsPlayersTurn(player.Index);
			if (isPlayersTurn && Animator != null)
			{
				Animator.ResetTrigger(AnimatorParamEndTurn);
				Animator.ResetTrigger(AnimatorParamThreatenBurn);
				Animator.ResetTrigger(AnimatorParamUnthreatenBurn);
				Animator.SetTrigger(AnimatorParamBeginTurn);
				Animator.SetBool(AnimatorParamCanBurn, isPlayersTurn && player.canBurn(presentationSGame));
			}

			if (Debug.Verify(ManaBubble != null, default(ParamGuard)))
			{
				ManaBubble.UpdateCanBurn();
			}
		}

		/// <summary>
		/// Clears the turn-start and burn triggers, then fires UnthreatenBurn and EndTurn. CanBurn
		/// is recomputed from the player's live state, not from an SGame.
		/// </summary>
		public void OnEndPlayPhase()
		{
			UpdateDragDrop(false, out var _);

			if (Animator != null)
			{
				Animator.ResetTrigger(AnimatorParamBeginTurn);
				Animator.ResetTrigger(AnimatorParamThreatenBurn);
				Animator.ResetTrigger(AnimatorParamBeginBurn);
				Animator.SetTrigger(AnimatorParamUnthreatenBurn);
				Animator.SetTrigger(AnimatorParamEndTurn);
				Animator.SetBool(AnimatorParamCanBurn, player.IsCurrentTurn && player.CanBurn);
			}

			if (Debug.Verify(ManaBubble != null, default(ParamGuard)))
			{
				ManaBubble.UpdateCanBurn();
			}
		}

		public void OnAddCardToHand()
		{
			if (ManaBubble != null)
			{
				ManaBubble.UpdateCanBurn();
			}
		}

		/// <summary>
		/// Tests the mouse in screen space against HitZone using the main camera, and returns false
		/// when there is no hit zone.
		/// </summary>
		public bool IsPointerInside()
		{
			if (HitZone == null)
			{
				return false;
			}
			return RectTransformUtility.RectangleContainsScreenPoint(HitZone, Input.mousePosition, Camera.main);
		}

		/// <summary>
		/// pointerInDropZone stays false when there is no drop zone. While a card is dragged,
		/// raycasts on the tooltip, bubble and power are turned off so they cannot catch the drop,
		/// and passing false turns them back on.
		/// </summary>
		public void UpdateDragDrop(bool dragCard, out bool pointerInDropZone)
		{
			pointerInDropZone = false;
			dropZone?.UpdateDragDrop(dragCard, out pointerInDropZone);
			ManaBarTooltipZone?.EnableRaycast(!dragCard);
			ManaBubble?.EnableRaycast(!dragCard);
			Controller?.Power?.EnableRaycast(!dragCard);
		}

		/// <summary>
		/// Only the bar of the card's owner reacts, and a null card gives false.
		/// </summary>
		public bool CanReactToCard(Card card)
		{
			return card != null && card.Owner.ManaBar == this;
		}

		public bool CanBeSelected()
		{
			return !ModalStates.Instance.IsSelectionDisabled() && !TargetingController.Instance.IsTargeting
				&& player.IsUiEnabled;
		}

		/// <summary>
		/// Slot 6 belongs to the bubble: its count is mana[6] plus temp[6] when temp is given, with
		/// gems[6] as the gem count. For example, mana[6]=2, temp[6]=1 and gems[6]=4 give
		/// SetCount(cause, 3, 4). A null temp resets the temp buffer to zeros, and CanBurn is
		/// updated only during the player's turn.
		/// </summary>
		public virtual void UpdateMana(RefreshCause refreshCause, int[] gems, int[] mana, int[] temp)
		{
			var threat = player;
			if (Debug.Verify(ManaBubble != null, default(ParamGuard)))
			{
				var val = mana[6];
				if (temp != null)
				{
					val += temp[6];
				}
				ManaBubble.SetCount(refreshCause, val, gems[6]);
			}

			gems.CopyTo(this.gems, 0);
			mana.CopyTo(this.mana, 0);
			if (temp != null)
			{
				temp.CopyTo(this.temp, 0);
			}
			else
			{
				this.temp.Fill(0);
			}

			if (threat.IsCurrentTurn && Animator != null)
			{
				Animator.SetBool(AnimatorParamCanBurn, threat.IsCurrentTurn && threat.CanBurn);
			}

			if (Debug.Verify(ManaBubble != null, default(ParamGuard)))
			{
				ManaBubble.UpdateCanBurn();
			}
		}

		public virtual void InitGlows(Card card)
		{
			// Nothing for base
		}

		public virtual void ClearGlows()
		{
			// Nothing for base
		}

		/// <summary>
		/// Falls back to UnknownPlayer when there is no player or no name, for example before Init.
		/// </summary>
		public override string ToString()
		{
			string name = "UnknownPlayer";
			if (player != null && player.Name != null)
			{
				name = player.Name;
			}
			return string.Format("ManaBar({0})", name);
		}
	}
}
