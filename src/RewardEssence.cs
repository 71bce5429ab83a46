/*
 * Shows an essence reward. Initialize sets the labels and animator parameters, starts a coroutine
 * that counts the shown number up from zero, and plays an optional show effect at EssenceParent.
 * Hide clears the show flag, plays an optional hide effect and deactivates the object after
 * HideAnimationLength. CancelAmountAnimate ends the count-up early, and the label then jumps to
 * the full amount.
 */
using System.Collections;
using BrisaTec.Util;
using TMPro;
using UnityEngine;

namespace BrisaTec.Ccg
{
	public class RewardEssence : MonoBehaviour
	{
		public Animator Animator;
		public TextMeshProUGUI AmountText;
		public TextMeshProUGUI EssenceText;
		public Transform EssenceParent;
		public FxRoot ShowFxPrefab;
		public FxRoot HideFxPrefab;
		public float AmountAnimateStartOffset;
		public float AmountAnimateStartDuration;
		public float AmountAnimateUpdatePeriod;
		public float ShowAnimationLength;
		public float HideAnimationLength;

		private Coroutine AmountAnimateCoroutine;
		/// <summary>
		/// Total set by Initialize; read by the count-up and passed to both effects.
		/// </summary>
		private int Amount;
		private bool AnimateAmountCanceled;

		public void Initialize(int amount)
		{
			Amount = amount;
			EssenceText.text = Localization.GetFormattedCount("RewardEssence", amount);
			AmountText.text = Localization.GetFormattedNumber(0);
			Animator.SetBool(AnimatorParamShow, true);
			// Unlike the gold reward, the amount is also handed to the animator as an integer
			// parameter.
			Animator.SetInteger(AnimatorParamEssenceAmount, amount);
			this.SafeStartSingleCoroutine(ref AmountAnimateCoroutine, DoAmountAnimate());
			if (ShowFxPrefab != null)
			{
				FxRoot.PlayFromPrefab(ShowFxPrefab, new FxParams(new FxEntity(0, EssenceParent), null, Amount));
			}
		}

		public void Hide()
		{
			Animator.SetBool(AnimatorParamShow, false);
			if (HideFxPrefab != null)
			{
				FxRoot.PlayFromPrefab(HideFxPrefab, new FxParams(new FxEntity(0, EssenceParent), null, Amount));
			}
			this.DoAfterDelay(HideAnimationLength, () => gameObject.SetActive(false));
		}

		public void CancelAmountAnimate()
		{
			AnimateAmountCanceled = true;
		}

		private IEnumerator DoAmountAnimate()
		{
			// Taken before the offset wait, so passed below is the time since counting began; e.g.
			// Amount 200, duration 2, passed 0.5 shows (int)(200*0.5/2) = 50.
			var startTime = Time.time;
			yield return new WaitForSeconds(AmountAnimateStartOffset);
			while (Time.time < startTime + AmountAnimateStartOffset + AmountAnimateStartDuration && !AnimateAmountCanceled)
			{
				var passed = Time.time - AmountAnimateStartOffset - startTime;
				AmountText.text = Localization.GetFormattedNumber((int)(Amount * passed / AmountAnimateStartDuration));
				yield return new WaitForSeconds(AmountAnimateUpdatePeriod);
			}
			// Reached after the time limit or a cancel, so the label ends on the exact amount
			// despite the truncation above.
			AmountText.text = Localization.GetFormattedNumber(Amount);
		}

		private static readonly int AnimatorParamShow = Animator.StringToHash("Enabled");
		private static readonly int AnimatorParamEssenceAmount = Animator.StringToHash("Essence Amount");
	}
}
