/*
 * Drives the tutorial hint that shows a creature where to attack. Init must run first: it aims a
 * targeting arrow from the creature to a fixed target transform and sets a lerp path from the
 * creature to a lane on the opposing team. Update then sets the animator's show flag each frame,
 * hiding the hint while a creature is dragged or the tutorial is hidden. ShowArrow and HideArrow
 * change only the arrow's alpha.
 */
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using BrisaTec.Util;
using BrisaTec;
using static BrisaTec.Util.Extensions;

namespace BrisaTec.Ccg
{
	public class TutorialHelperAttack : TutorialHelperBase
	{
		private TargetingArrowBase			CombatArrow;

		public Transform					CombatArrowTarget;

		public LerpToggleTransform			lerpToggleTransform;

		public void ShowArrow ()
		{
			if (XDebug.Verify(CombatArrow != null)) {
				var col = CombatArrow.TintColor;
				col.a = 0.65f;
				CombatArrow.TintColor = col;
			}
		}

		public void HideArrow ()
		{
			if (XDebug.Verify(CombatArrow != null)) {
				var col = CombatArrow.TintColor;
				col.a = 00f;
				CombatArrow.TintColor = col;
			}
		}

		public void Init (Player tutorialPlayer, Creature creature, int attackLane)
		{
			gameObject.SetActive(true);

			TutorialPlayer = tutorialPlayer;
			HideTutorial = false;
			HelperAnimator = GetComponent<Animator>();
			if (XDebug.Verify(HelperAnimator != null)) {
				HelperAnimator.SetBool(AnimatorParamShow, false);
			}
			
			// The arrow is created once and reused on later Init calls, where Begin re-aims it.
			if (CombatArrow == null) {
				CombatArrow = Instantiate(GameDatabase.Instance.prefabs.TargetingArrow, transform);
			}
			if (XDebug.Verify(CombatArrow != null && CombatArrowTarget != null)) {
				CombatArrow.Begin(GameDatabase.Instance.uiData.StandardActionTargetingArrowColor, creature.AnimationRoot.transform, CombatArrowTarget);
				// The arrow starts transparent; ShowArrow raises its alpha to 0.65.
				HideArrow();
			}

			if (XDebug.Verify(lerpToggleTransform != null)) {
				// Off is the attacker's position and On is lane attackLane of the opponent's team,
				// so the lerp moves from creature to lane.
				lerpToggleTransform.PositionOff = creature.AnimationRoot.transform.position;
				lerpToggleTransform.PositionOn = GameController.Instance.GetOppositePlayer(TutorialPlayer.Index).Team.GetLaneByIndex(attackLane).transform.position;
			}
		}

		void Update ()
		{
			var hideIt = false;

			// Hidden while any creature is being dragged, so the hint does not sit over a real
			// drag.
			if (GameController.Instance.IsCreatureDragging()) {
				hideIt = true;
			}

			hideIt |= HideTutorial;

			// Do it
			if (HelperAnimator) {
				HelperAnimator.SetBool(AnimatorParamShow, !hideIt);
			}
		}
	}
}
