/*
 * Gives one of a player's artifact slots a place on the board as a selectable entity with its own
 * IID, tooltip target and canvas sorting layer. Player.Init calls Init with the player, the slot
 * index and the IID, and Init registers the slot; before that, Desc and PlayerIdx show -1.
 * Selection and pointer events go to the static SelectionController, and the slot never zooms.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using BrisaTec;

namespace BrisaTec.Ccg
{
	public class PlayerModifierSlot : Entity, IEntity, ISelectableObject, IPointerEnterHandler, IPointerExitHandler
	{
		public HighlightSelector HighlightSelector;
		public Transform TooltipTarget;
		public Transform TooltipAnchor;
		public Canvas Canvas;
		public string SortingLayerName = "Default";

		IID iid = IID.Invalid;
		Player player;
		int slotIndex = -1;

		public IID Iid { get { return iid; } }
		public string Desc { get { return string.Format("Player[{0}].Slot[{1}]", PlayerIdx, slotIndex); } }
		public int PlayerIdx { get { return player != null ? player.Index : -1; } }
		public bool HasCard { get { return false; } }
		public BaseCard Card { get { return null; } }
		public GUID CardGuid { get { return GUID.Invalid; } }
		public CardData CardData { get { return null; } }
		public int Lane { get { return -1; } }
		public ActionTarget.Type ActionTargetType { get { return ActionTarget.Type.PlayerModifierSlot; } }
		public ActionTarget BuildActionTarget()
		{
			// Uses team index -1 when no player is set.
			return new ActionTarget(ActionTarget.Type.PlayerModifierSlot, PlayerIdx, player != null ? player.TeamIndex : -1, slotIndex, iid);
		}
		public SAbilities Abilities { get { return default(SAbilities); } }
		public MonoBehaviour ToMonoBehaviour() { return this; }
		public Transform Transform { get { return transform; } }
		public override IEntity IEntity { get { return this; } }

		public Player Player { get { return player; } }
		public int SlotIndex { get { return slotIndex; } }

		public void Init(Player player, int slotIndex, IID iid)
		{
			this.player = player;
			this.slotIndex = slotIndex;
			this.iid = iid;
			if (HighlightSelector == null)
			{
				// Searches inactive children as well, when no selector is assigned in the
				// inspector.
				HighlightSelector = GetComponentInChildren<HighlightSelector>(true);
			}
			if (TooltipTarget == null)
			{
				// Creates a TooltipTarget child when none is set, so the tooltip methods always
				// have a transform to move.
				var go = new GameObject("TooltipTarget");
				go.transform.SetParent(transform, false);
				TooltipTarget = go.transform;
			}
			base.Init();
			GameController.AddEntity(this);
		}

		public void GetTooltipTargetPositionAndRotation(out Vector3 pos, out Quaternion rot)
		{
			// Falls back to the slot's own transform when no anchor is set.
			Transform anchor = TooltipAnchor != null ? TooltipAnchor : transform;
			pos = anchor.position;
			rot = anchor.rotation;
		}

		/// <summary>Moves the tooltip target to the anchor of the slot.</summary>
		public void UpdateTooltipTargetPositionAndRotation()
		{
			if (TooltipTarget == null)
			{
				return;
			}
			Vector3 pos;
			Quaternion rot;
			GetTooltipTargetPositionAndRotation(out pos, out rot);
			TooltipTarget.position = pos;
			TooltipTarget.rotation = rot;
		}

		public void UpdateCanvasSortingLayer()
		{
			if (Canvas != null)
			{
				// Applies SortingLayerName, which is Default unless it is set.
				Canvas.sortingLayerName = SortingLayerName;
			}
		}

		#region Selection and pointer
		public bool IsSelectable(SelectionController controller)
		{
			// The answer depends only on this entity; the controller argument is not read.
			return SelectionController.IsSelectableEntity(this);
		}

		public void OnSelected(SelectionController controller)
		{
		}

		public void OnUnselected(SelectionController controller)
		{
		}

		/// <summary>
		/// Slots never zoom, so the zoom calls do nothing.
		/// </summary>
		public bool IsZoomed { get { return false; } }
		public bool CanBeZoomed() { return false; }
		public bool CanBeUnzoomed() { return false; }
		public void Zoom() { }
		public void Unzoom() { }

		public void OnPointerEnter(PointerEventData eventData)
		{
			// Pointer enter and exit go to the static SelectionController along with this slot.
			SelectionController.PointerEntered(this);
		}

		public void OnPointerExit(PointerEventData eventData)
		{
			SelectionController.PointerExited(this);
		}
		#endregion

		public override string ToString()
		{
			return Desc;
		}
	}
}
