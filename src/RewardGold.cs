/*
 * Shows a gold reward and works like the essence reward. Initialize sets the labels, raises the
 * animator's show flag, starts the count-up coroutine and plays an optional show effect at
 * CoinsParent. Hide clears the flag, plays an optional hide effect and a coin effect at each of
 * three coin anchors, then deactivates the object after HideAnimationLength.
 */
using System.Collections;
using BrisaTec.Util;
using TMPro;
using UnityEngine;

namespace BrisaTec.Ccg
{
	public class RewardGold : MonoBehaviour
	{
		public Animator Animator;
		public TextMeshProUGUI AmountText;
		public TextMeshProUGUI CoinText;
		public Transform CoinsParent;
		public FxRoot ShowFxPrefab;
		public FxRoot HideFxPrefab;
		public FxRoot HideCoinFxPrefab;
		public Transform CoinLeft, CoinRight, CoinCenter;
		public float AmountAnimateStartOffset;
		public float AmountAnimateStartDuration;
		public float AmountAnimateUpdatePeriod;
		public float ShowAnimationLength;
		public float HideAnimationLength;

		private Coroutine AmountAnimateCoroutine;
		/// <summary>
		/// Total set by Initialize; used by the count-up and by every effect.
		/// </summary>
		private int Amount;
		private bool AnimateAmountCanceled;

		public void Initialize(int amount)
		{
			Amount = amount;
			CoinText.text = Localization.GetFormattedCount("RewardGold", amount);
			AmountText.text = Localization.GetFormattedNumber(0);
			Animator.SetBool(AnimatorParamShow, true);
			this.SafeStartSingleCoroutine(ref AmountAnimateCoroutine, DoAmountAnimate());
			if (ShowFxPrefab != null)
			{
				FxRoot.PlayFromPrefab(ShowFxPrefab, new FxParams(new FxEntity(0, CoinsParent), null, Amount));
			}
		}

		public void Hide()
		{
			Animator.SetBool(AnimatorParamShow, false);
			if (HideFxPrefab != null)
			{
				FxRoot.PlayFromPrefab(HideFxPrefab, new FxParams(new FxEntity(0, CoinsParent), null, Amount));
			}
			if (HideCoinFxPrefab != null)
			{
				// Each of the three coin effects also receives this object's transform as an extra
				// argument.
				FxRoot.PlayFromPrefab(HideCoinFxPrefab, new FxParams(new FxEntity(0, CoinLeft), null, Amount), transform);
				FxRoot.PlayFromPrefab(HideCoinFxPrefab, new FxParams(new FxEntity(0, CoinRight), null, Amount), transform);
				FxRoot.PlayFromPrefab(HideCoinFxPrefab, new FxParams(new FxEntity(0, CoinCenter), null, Amount), transform);
			}
			this.DoAfterDelay(HideAnimationLength, () => gameObject.SetActive(false));
		}

		public void CancelAmountAnimate()
		{
			AnimateAmountCanceled = true;
		}

		private IEnumerator DoAmountAnimate()
		{
			var startTime = Time.time;
			// The label stays at zero during the offset; e.g. offset 0.5, duration 1 and period
			// 0.1 give about ten updates, and Amount 1000 at passed 0.25 shows 250.
			yield return new WaitForSeconds(AmountAnimateStartOffset);
			// A cancel is only noticed at this check, so the count can run up to one more update
			// period before stopping.
			while (Time.time < startTime + AmountAnimateStartOffset + AmountAnimateStartDuration && !AnimateAmountCanceled)
			{
				var passed = Time.time - AmountAnimateStartOffset - startTime;
				AmountText.text = Localization.GetFormattedNumber((int)(Amount * passed / AmountAnimateStartDuration));
				yield return new WaitForSeconds(AmountAnimateUpdatePeriod);
			}
			AmountText.text = Localization.GetFormattedNumber(Amount);
		}

		/// <summary>
		/// Hash of the animator's Enabled parameter, computed once; Initialize sets it true and
		/// Hide sets it false.
		/// </summary>
		private static readonly int AnimatorParamShow = Animator.StringToHash("Enabled");
	}
}
