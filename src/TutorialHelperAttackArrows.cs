/*
 * Shows one targeting arrow from a creature to each given lane, for tutorial steps with several
 * targets. Init destroys arrows left from an earlier call, creates one from the game database
 * prefab per target and starts them all transparent. Update then sets every arrow's alpha each
 * frame, 0.65 when shown and 0 while a creature is dragged or the tutorial is hidden.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using BrisaTec;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
	public class TutorialHelperAttackArrows : TutorialHelperBase
	{
		public struct TargetDesc
		{
			public Lane							lane;
			public Color						color;

			/// <summary>
			/// Takes the standard action arrow colour from the game database.
			/// </summary>
			public TargetDesc (Lane _lane)
			{
				lane = _lane;
				color = GameDatabase.Instance.uiData.StandardActionTargetingArrowColor;
			}

			public TargetDesc (Lane _lane, Color _color)
			{
				lane = _lane;
				color = _color;
			}
		}

		private List<TargetingArrowBase>	CombatArrows = new List<TargetingArrowBase>();

		public void ShowArrows ()
		{
			foreach (var arrow in CombatArrows) {
				var col = arrow.TintColor;
				col.a = 0.65f;
				arrow.TintColor = col;
			}
		}

		public void HideArrows ()
		{
			foreach (var arrow in CombatArrows) {
				var col = arrow.TintColor;
				col.a = 00f;
				arrow.TintColor = col;
			}
		}

		public void Init (Player tutorialPlayer, Creature creature, TargetDesc[] targets)
		{
			// Arrows from a previous Init are destroyed before the list is emptied, so repeated
			// calls do not pile up arrows.
			foreach (var arrow in CombatArrows) {
				var nonnullArrow = arrow;
				MonoBehaviourUtil.SafeDestroyGameObject(ref nonnullArrow);
			}
			CombatArrows.Clear();

			gameObject.SetActive(true);

			TutorialPlayer = tutorialPlayer;
			HideTutorial = false;
			HelperAnimator = GetComponent<Animator>();

			foreach (var target in targets) {
				var lane = target.lane;
				var arrow = Instantiate(GameDatabase.Instance.prefabs.TargetingArrow, transform);
				// An arrow that fails to instantiate is skipped, so CombatArrows can hold fewer
				// entries than targets.
				if (XDebug.Verify(arrow != null)) {
					arrow.Begin(target.color, creature.AnimationRoot.transform, lane.Transform);
					CombatArrows.Add(arrow);
				}
			}

			HideArrows();
		}

		void Update ()
		{
			var hideIt = false;

			if (GameController.Instance.IsCreatureDragging()) {
				hideIt = true;
			}

			hideIt |= HideTutorial;

			// Visibility is applied straight to arrow alpha every frame, not through the animator.
			if (hideIt) {
				HideArrows();
			} else {
				ShowArrows();
			}
		}
	}
}
