/*
 * Handles one icon in a creature's action menu. It tracks hover, press, interactable and visible
 * state, turns them into one animator trigger, and reports pointer enter, exit and left clicks to
 * its CreatureActionMenu. When hovered while a creature owns the action-menu modal state or is
 * being dragged, it places a child StickyTarget where the line from the camera through the icon
 * meets a plane just above the battle mat. It then makes that the creature's action target and
 * clears it on exit. Init must run first; before it, pointer events only update the hover flag.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace BrisaTec.Ccg
{
	public class ActionMenuTarget : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler, IPointerDownHandler, IPointerUpHandler, IPointerClickHandler
	{
		public CreatureActionMenu ActionMenu { get; private set; }
		public Creature Creature { get; private set; }
		public int AbilityIndex { get; private set; }

		public Image Icon;
		public Image Background;

		private GameObject StickyTarget;

		public Animator Animator;
		private bool initialized;
		private Coroutine updateAnimatorDelayedCoroutine;
		private static readonly int AnimatorParamHidden = Animator.StringToHash("Hidden");
		private static readonly int AnimatorParamNormal = Animator.StringToHash("Normal");
		private static readonly int AnimatorParamHover = Animator.StringToHash("Hover");
		private static readonly int AnimatorParamPressed = Animator.StringToHash("Pressed");
		private static readonly int AnimatorParamDisabled = Animator.StringToHash("Disabled");

		private bool pointerInside;
		/// <summary>
		/// These setters rerun updateAnimator only on an actual change, so repeated assignments do
		/// not fire triggers again.
		/// </summary>
		private bool PointerInside
		{
			get { return pointerInside; }
			set { if (pointerInside != value) { pointerInside = value; updateAnimator(); } }
		}
		private bool interactable;
		public bool Interactable
		{
			get { return interactable; }
			set { if (interactable != value) { interactable = value; updateAnimator(); } }
		}
		private bool visible;
		public bool Visible
		{
			get { return visible; }
			set { if (visible != value) { visible = value; updateAnimator(); } }
		}

		public RectTransform RectTransform;
		public void Init(CreatureActionMenu actionMenu, Creature creature, int abilityIndex, bool interactable, Sprite icon)
		{
			ActionMenu = actionMenu;
			Creature = creature;
			AbilityIndex = abilityIndex;
			Interactable = interactable;
			Visible = true;
			Icon.sprite = icon;
			RectTransform = GetComponent<RectTransform>();
			initialized = true;
		}

		public void FadeOutAndDestroy()
		{
			Visible = false;
			Destroy(gameObject);
		}

		int frameCreated = int.MaxValue;
		private void Start()
		{
			frameCreated = Time.frameCount;
		}

		void OnEnable()
		{
			updateAnimator();
		}
		
		/// <summary>
		/// Resets all five triggers first so that only the one set below is pending. Priority runs
		/// hidden, disabled, pressed, hover, normal. Does nothing while inactive; OnEnable
		/// reapplies the state.
		/// </summary>
		void updateAnimator()
		{
			if (isActiveAndEnabled)
			{
				Animator.ResetTrigger(AnimatorParamHidden);
				Animator.ResetTrigger(AnimatorParamHover);
				Animator.ResetTrigger(AnimatorParamNormal);
				Animator.ResetTrigger(AnimatorParamPressed);
				Animator.ResetTrigger(AnimatorParamDisabled);
				if (Visible)
				{
					if (Interactable)
					{
						if (PointerInside)
						{
							// Pressed needs the left button held while the menu's creature is not
							// being dragged. Creature is read here, so this path relies on Init.
							if (Input.GetMouseButton(0) && !Creature.Dragging)
							{
								Animator.SetTrigger(AnimatorParamPressed);
							}
							else
							{
								Animator.SetTrigger(AnimatorParamHover);
							}
						}
						else
						{
							Animator.SetTrigger(AnimatorParamNormal);
						}
					}
					else
					{
						Animator.SetTrigger(AnimatorParamDisabled);
					}
				}
				else
				{
					Animator.SetTrigger(AnimatorParamHidden);
				}
			}
		}

		public void OnPointerEnter(PointerEventData eventData)
		{
			PointerInside = true;
			if (initialized)
			{
				if (Interactable)
				{
					Creature creature = GetModalOrDraggingCreature();
					if (creature != null)
					{
						// Created once per target and parented to it, so it goes away with this
						// object.
						if (StickyTarget == null)
						{
							StickyTarget = new GameObject("StickyTarget");
							StickyTarget.transform.SetParent(transform);
						}

						// Upward-facing plane 0.06 above the battle mat's position. If the ray
						// misses it, StickyTarget keeps its previous position.
						Plane plane = new Plane(Vector3.up, Util.SceneSingleton<GameController>.Instance.BattleMat.transform.position + Vector3.up * 0.06f);
						Vector3 begin = Camera.main.transform.position;
						Vector3 direction = Icon.transform.position - begin;
						Ray ray = new Ray(begin, direction);

						float dist;
						if (plane.Raycast(ray, out dist))
						{
							StickyTarget.transform.position = ray.GetPoint(dist);
						}

						creature.SetActionTarget(StickyTarget);
					}
				}

				ActionMenu.OnPointerEnter(this);
			}
		}

		public void OnPointerExit(PointerEventData eventData)
		{
			// Once the game is no longer valid, exit is ignored entirely, including the hover
			// flag.
			if (!GameController.IsGameValid)
			{
				return;
			}

			PointerInside = false;
			if (initialized)
			{
				ActionMenu.OnPointerExit(this);

				if (Interactable)
				{
					Creature creature = GetModalOrDraggingCreature();
					if (creature != null)
					{
						creature.SetActionTarget(null);
					}
				}

				updateAnimator();
			}
		}

		public void OnPointerClick(PointerEventData eventData)
		{
			if (initialized && Interactable && eventData.button == PointerEventData.InputButton.Left)
			{
				ActionMenu.OnPointerClick();
			}
		}

		/// <summary>
		/// Prefers the creature owning the CreatureActionMenu modal state, then the dragged
		/// creature; may return null.
		/// </summary>
		public static Creature GetModalOrDraggingCreature()
		{
			Creature creature = ModalStates.Instance.GetActorForState<Creature>(ModalState.CreatureActionMenu);
			if (creature == null)
			{
				creature = GameController.Instance.GetDraggingCreature();
			}
			return creature;
		}

		public override string ToString()
		{
			return string.Format("ActionMenuTarget({0}[{1}])", Creature, AbilityIndex);
		}

		/// <summary>
		/// Button state is read inside updateAnimator but changes no property, so down and up
		/// re-evaluate it directly.
		/// </summary>
		public void OnPointerDown(PointerEventData eventData)
		{
			updateAnimator();
		}

		public void OnPointerUp(PointerEventData eventData)
		{
			updateAnimator();
		}
	}
}
