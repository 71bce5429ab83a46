/*
 * Shows a player's health number and plays damage or heal feedback for it. A new value is held in
 * pendingHealth and written to the text in one of three ways: by a call to UpdatePendingHealth, by
 * the 2 second safety coroutine, or at once when no animator is assigned. int.MaxValue marks that
 * nothing is pending, and Init must run first because SetHealth reads Player.
 */
using System.Collections;
using System.Collections.Generic;
using BrisaTec.Util;
using UnityEngine;
using TMPro;
using BrisaTec;

namespace BrisaTec.Ccg
{
    [System.Serializable]
    public class PortraitHealth : MonoBehaviour
    {
		public Player Player { get; private set; }

        public TextMeshProUGUI healthText;
        public Animator healthAnimator;
        public TextMeshProUGUI floatingHealthText;
        private Coroutine pendingHealthSafetyRoutine;
        /// <summary>
        /// int.MaxValue means nothing is pending, so that exact value can never be queued as a
        /// health value.
        /// </summary>
        private int pendingHealth = int.MaxValue;

		public void Init(Player player)
		{
			Player = player;
			SetHealth(Player.CurHealth);
		}

		/// <summary>
		/// Any value still pending from an earlier hit is applied first, so back-to-back hits do
		/// not drop it. A delta of 0 still fires the Damage trigger but gets the default floating
		/// text material.
		/// </summary>
		public void ShowHealthEffect(int newHealth, int healthDelta)
		{
            UpdatePendingHealth();
            pendingHealth = newHealth;
            MonoBehaviourUtil.SafeStartSingleCoroutine(this, ref pendingHealthSafetyRoutine, DelayedUpdatePendingHealth());
            var damaged = healthDelta <= 0;
            
			if (XDebug.Verify(healthAnimator != null))
			{
                healthAnimator.SetTrigger(damaged ? "Damage" : "Heal");
			}
			else
			{
                // If there isn't an animation to update it at a certain frame,
                // just update the pending amount immediately.
                UpdatePendingHealth();
            }

            if (XDebug.Verify(floatingHealthText != null))
            {
                floatingHealthText.text = newHealth.ToString();
                floatingHealthText.fontSharedMaterial = healthDelta > 0 ? GameDatabase.UiData.FloatingHealthTextMaterialUp :
                                                        healthDelta < 0 ? GameDatabase.UiData.FloatingHealthTextMaterialDown :
                                                        GameDatabase.UiData.FloatingHealthTextMaterialDefault;
            }
		}

		public void SetHealth(int health)
		{
			if (XDebug.Verify(healthText != null))
			{
				healthText.text = health.ToString();
			}

			if (Player.BurnHealthIndicator != null)
			{
				// Also copies the value to the player's burn health indicator when one exists.
				Player.BurnHealthIndicator.SetHealthText(health);
			}
		}

        private IEnumerator DelayedUpdatePendingHealth()
        {
            yield return new WaitForSeconds(2.0f);
            UpdatePendingHealth();
        }

        /// <summary>
        /// Stops the safety coroutine. Whichever path gets here first applies the value, and a
        /// later call finds nothing pending.
        /// </summary>
        public void UpdatePendingHealth()
        {
            MonoBehaviourUtil.SafeStopCoroutine(this, ref pendingHealthSafetyRoutine);
            
            if (pendingHealth != int.MaxValue)
            {
                SetHealth(pendingHealth);
                pendingHealth = int.MaxValue;
            }
        }

    }
}
