/*
 * Turns a numeric stat, set through its public fields, into text and Animator parameters. Callers
 * set BaseValue, CurrentValue, MaxValue and the flags, then call Rebuild. Rebuild updates the text
 * at once and pushes Animator changes by comparing against the state saved by the previous
 * rebuild. If the Animator is not initialised yet, one retry is queued after the next fixed
 * update, but only while the object is active.
 */
using BrisaTec.Util;
using System.Collections;
using TMPro;
using UnityEngine;

namespace BrisaTec.Ccg
{
	public class PowerHealthText : MonoBehaviour
	{
		public Animator Animator;
		public global::TypogenicText Text;
		public int BaseValue;
		public int CurrentValue;
		public int MaxValue;
		public float AnimationTime;
		public bool HealthChange;
		public bool LifeSupport;
		public bool HasStealthAndHidden;

		/// <summary>
		/// Stops Rebuild from queuing more than one delayed retry.
		/// </summary>
		private bool pendingRebuild;

		// Last rebuild state.
		private int currentValue;

		private bool buffed;
		private bool debuffed;
		private bool specialBuffed;
		private bool damaged;
		private bool lifeSupport;

		/// <summary>
		/// A hidden stealth value never counts as buffed, debuffed or damaged. For example,
		/// BaseValue 4, MaxValue 6 and CurrentValue 5 is both buffed and damaged.
		/// </summary>
		public bool Buffed { get { return !HasStealthAndHidden && MaxValue > BaseValue; } }

		public bool Debuffed { get { return !HasStealthAndHidden && MaxValue < BaseValue; } }

		public bool Damaged { get { return !HasStealthAndHidden && CurrentValue < MaxValue; } }

		public bool SpecialBuffed { get; set; }

		public void Rebuild()
		{
			if (Animator.isInitialized)
			{
				rebuild();
			}
			else if (!pendingRebuild && this.gameObject != null && this.gameObject.activeInHierarchy)
			{
				StartCoroutine(rebuildDelayed());
				pendingRebuild = true;
			}

			// The text is updated even when the Animator work is deferred; a hidden stealth value
			// is shown as an asterisk.
			if (HasStealthAndHidden)
			{
				Text.Text = '*'.ToString();
			}
			else
			{
				Text.Text = CurrentValue.ToString();
			}
		}

		private void rebuild()
		{
			var wasSpecialBuffed = specialBuffed;
			var wasBuffed = buffed;
			var wasDebuffed = debuffed;
			var wasDamaged = damaged;

			// Compared with the value saved by the last rebuild, which starts at 0. Going from 3
			// to 5 sends CurrentValue 5 with Delta 2 and fires Changed.
			var delta = CurrentValue - currentValue;
			if (delta != 0)
			{
				Animator.SetInteger(ParamCurrentValue, CurrentValue);
				Animator.SetInteger(ParamDelta, delta);
				Animator.SetTrigger(ParamChanged);
			}

			// Set new state.
			buffed = Buffed;
			debuffed = Debuffed;
			specialBuffed = SpecialBuffed;
			damaged = Damaged;
			currentValue = CurrentValue;

			// HealthChange.
			if (HealthChange)
			{
				Animator.SetTrigger(ParamHealthChange);
			}
			// HealthChange is a one-shot request and is cleared after its trigger fires.
			HealthChange = false;

			// Life support is hidden by stealth too. Like the state bools below, it is sent to the
			// Animator only when it changes.
			var newLifeSupport = LifeSupport && !HasStealthAndHidden;
			if (lifeSupport != newLifeSupport)
			{
				lifeSupport = newLifeSupport;
				Animator.SetBool(ParamLifeSupport, lifeSupport);
			}

			// Damaged state.
			if (!wasDamaged && Damaged)
			{
				Animator.SetBool(ParamDamaged, true);
			}
			else if (wasDamaged && !Damaged)
			{
				Animator.SetBool(ParamDamaged, false);
			}

			// Special buff state.
			if (!wasSpecialBuffed && SpecialBuffed)
			{
				Animator.SetBool(ParamSpecialBuffed, true);
			}
			else if (wasSpecialBuffed && !SpecialBuffed)
			{
				Animator.SetBool(ParamSpecialBuffed, false);
			}

			// Buffed state.
			if (!wasBuffed && Buffed)
			{
				Animator.SetBool(ParamBuffed, true);
			}
			else if (wasBuffed && !Buffed)
			{
				Animator.SetBool(ParamBuffed, false);
			}

			// Debuffed state.
			if (!wasDebuffed && Debuffed)
			{
				Animator.SetBool(ParamDebuffed, true);
			}
			else if (wasDebuffed && !Debuffed)
			{
				Animator.SetBool(ParamDebuffed, false);
			}
		}

		/// <summary>
		/// Waits one fixed update and then runs the full Rebuild again, which can queue another
		/// wait if the Animator is still not initialised.
		/// </summary>
		private IEnumerator rebuildDelayed()
		{
			yield return TempObject.WaitForFixedUpdate;
			pendingRebuild = false;
			Rebuild();
		}

		/// <summary>
		/// Parameter names are hashed once. The strings must match the Animator controller's
		/// parameter names, such as SpecialBuff for the special buff state.
		/// </summary>
		private static readonly int ParamBuffed = Animator.StringToHash("Buffed");
		private static readonly int ParamDebuffed = Animator.StringToHash("Debuffed");

		private static readonly int ParamSpecialBuffed = Animator.StringToHash("SpecialBuff");
		private static readonly int ParamLifeSupport = Animator.StringToHash("LifeSupport");
		private static readonly int ParamDamaged = Animator.StringToHash("Damaged");

		private static readonly int ParamChanged = Animator.StringToHash("Changed");
		private static readonly int ParamDelta = Animator.StringToHash("Delta");
		private static readonly int ParamCurrentValue = Animator.StringToHash("CurrentValue");
		private static readonly int ParamHealthChange = Animator.StringToHash("HealthChange");
	}
}
