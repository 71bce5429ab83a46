/*
 * A board lane that takes part in the game as an entity and a selectable target. Init gives it its
 * team, player, lane index and IID, then registers it with GameController. BuildActionTarget and
 * Desc describe the lane from those same values. The lane holds at most one creature and one
 * enchantment. Four highlight flags and an attack preview each switch an optional child object on
 * or off. Pointer enter and exit go straight to SelectionController.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using BrisaTec;

namespace BrisaTec.Ccg
{
	public class Lane : Entity, IEntity, ISelectableObject, IPointerEnterHandler, IPointerExitHandler
	{
		/// <summary>
		/// A requested lane line past the end uses the last entry, and an empty or null slot falls
		/// back to the lane's own transform.
		/// </summary>
		[Tooltip("Where creatures stand, one per lane line (front first)")]
		public Transform[] CreaturePositions = new Transform[0];
		public Transform EnchantmentPosition;
		/// <summary>
		/// May be left unassigned; PlayerAttackTarget then uses the lane's own transform.
		/// </summary>
		[Tooltip("Where an attack on the player through this lane strikes")]
		public Transform playerAttackTarget;
		public GameObject AttackPreviewObject;
		public GameObject SummonTargetingObject;
		public GameObject SummonThreatenObject;
		public GameObject EnchantTargetingObject;
		public GameObject EnchantThreatenObject;

		/// <summary>
		/// These identity fields hold their defaults (invalid IID, index -1) until Init runs. Desc
		/// and BuildActionTarget report those defaults if called earlier.
		/// </summary>
		IID iid = IID.Invalid;
		int teamIndex;
		int playerIndex = -1;
		int index = -1;
		bool isShared;
		bool summonTargeting, summonThreaten, enchantTargeting, enchantThreaten;

		public IID Iid { get { return iid; } }
		public string Desc { get { return string.Format("Team[{0}].Lane[{1}]", teamIndex, index); } }
		public int PlayerIdx { get { return playerIndex; } }
		/// <summary>
		/// A lane is never a card, so the card members always report no card, null or invalid.
		/// </summary>
		public bool HasCard { get { return false; } }
		public BaseCard Card { get { return null; } }
		public GUID CardGuid { get { return GUID.Invalid; } }
		public CardData CardData { get { return null; } }
		int IEntity.Lane { get { return index; } }
		public ActionTarget.Type ActionTargetType { get { return ActionTarget.Type.Lane; } }
		/// <summary>
		/// Packs the lane's indices and IID into a target of type Lane; the values match what Init
		/// last set.
		/// </summary>
		public ActionTarget BuildActionTarget() { return new ActionTarget(ActionTarget.Type.Lane, playerIndex, teamIndex, index, iid); }
		public SAbilities Abilities { get { return default(SAbilities); } }
		public MonoBehaviour ToMonoBehaviour() { return this; }
		public Transform Transform { get { return transform; } }
		public override IEntity IEntity { get { return this; } }

		public int Index { get { return index; } }
		public int TeamIndex { get { return teamIndex; } }
		public bool IsShared { get { return isShared; } }
		/// <summary>
		/// The player is looked up through GameController on every read, so it follows playerIndex.
		/// </summary>
		public Player Player { get { return GameController.GetPlayer(playerIndex); } }
		public Creature CreatureInLane { get; set; }
		public Transform PlayerAttackTarget { get { return playerAttackTarget != null ? playerAttackTarget : transform; } }

		Creature attackPreviewCreature;

		/// <summary>The creature whose attack through this lane is previewed (null for none).</summary>
		public Creature AttackPreviewCreature { get { return attackPreviewCreature; } }

		/// <summary>
		/// Passing null clears the preview and hides the preview object.
		/// </summary>
		public void ShowAttackPreview(Creature attacker)
		{
			attackPreviewCreature = attacker;
			setActive(AttackPreviewObject, attacker != null);
		}

		public void HideAttackPreview(Creature attacker)
		{
			// A hide only takes effect for the current attacker, or when null forces it. For
			// example, if attacker A's preview has been replaced by B's, HideAttackPreview(A)
			// leaves B's preview shown.
			if (attackPreviewCreature == attacker || attacker == null)
			{
				attackPreviewCreature = null;
				setActive(AttackPreviewObject, false);
			}
		}
		public LaneEnchantment Enchantment { get; set; }

		/// <summary>
		/// Each highlight setter stores the flag and shows or hides its object. An unassigned
		/// object is skipped, but the flag is still kept.
		/// </summary>
		public bool SummonTargeting
		{
			get { return summonTargeting; }
			set { summonTargeting = value; setActive(SummonTargetingObject, value); }
		}

		public bool SummonThreaten
		{
			get { return summonThreaten; }
			set { summonThreaten = value; setActive(SummonThreatenObject, value); }
		}

		public bool EnchantTargeting
		{
			get { return enchantTargeting; }
			set { enchantTargeting = value; setActive(EnchantTargetingObject, value); }
		}

		public bool EnchantThreaten
		{
			get { return enchantThreaten; }
			set { enchantThreaten = value; setActive(EnchantThreatenObject, value); }
		}

		/// <summary>
		/// The fields are set before base.Init and before registration, so the entity reaches
		/// GameController with its identity already in place.
		/// </summary>
		public void Init(int teamIndex, int playerIndex, int laneIndex, IID iid, bool isShared)
		{
			this.teamIndex = teamIndex;
			this.playerIndex = playerIndex;
			this.index = laneIndex;
			this.iid = iid;
			this.isShared = isShared;
			base.Init();
			GameController.AddEntity(this);
		}

		/// <summary>Where a creature on the given lane line stands.</summary>
		public void GetCreaturePosition(out Vector3 pos, out Quaternion rot, out Vector3 scale, int laneLine = 0)
		{
			Transform target = transform;
			if (CreaturePositions != null && CreaturePositions.Length > 0)
			{
				// Example: with three positions, laneLine 5 resolves to 2 and -1 resolves to 0.
				int line = Mathf.Clamp(laneLine, 0, CreaturePositions.Length - 1);
				if (CreaturePositions[line] != null)
				{
					target = CreaturePositions[line];
				}
			}
			pos = target.position;
			rot = target.rotation;
			scale = target.localScale;
		}

		/// <summary>
		/// A shortcut that returns only the position of the given lane line.
		/// </summary>
		public Vector3 GetCreaturePosition(int laneLine)
		{
			Vector3 pos, scale;
			Quaternion rot;
			GetCreaturePosition(out pos, out rot, out scale, laneLine);
			return pos;
		}

		public void GetEnchantmentPosition(out Vector3 pos, out Quaternion rot, out Vector3 scale)
		{
			// Falls back to the lane's own transform when no enchantment spot is assigned.
			Transform target = EnchantmentPosition != null ? EnchantmentPosition : transform;
			pos = target.position;
			rot = target.rotation;
			scale = target.localScale;
		}

		/// <summary>
		/// Shared by the highlight setters and the preview methods so that any of their objects may
		/// be left unassigned.
		/// </summary>
		static void setActive(GameObject go, bool value)
		{
			if (go != null)
			{
				go.SetActive(value);
			}
		}

		#region Selection and pointer
		/// <summary>
		/// Selectability is decided by SelectionController alone; the controller argument is not
		/// consulted.
		/// </summary>
		public bool IsSelectable(SelectionController controller)
		{
			return SelectionController.IsSelectableEntity(this);
		}

		/// <summary>
		/// Selection changes need no response from a lane.
		/// </summary>
		public void OnSelected(SelectionController controller)
		{
		}

		public void OnUnselected(SelectionController controller)
		{
		}

		/// <summary>
		/// Lanes never zoom, so the zoom members are fixed no-ops.
		/// </summary>
		public bool IsZoomed { get { return false; } }
		public bool CanBeZoomed() { return false; }
		public bool CanBeUnzoomed() { return false; }
		public void Zoom() { }
		public void Unzoom() { }

		/// <summary>
		/// Hover is reported to SelectionController's static handlers rather than handled here.
		/// </summary>
		public void OnPointerEnter(PointerEventData eventData)
		{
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
