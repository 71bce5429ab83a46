/*
 * Writes a health number as text into an optional text component; Init and SetHealthText do the
 * same, and the other references are only stored here.
 */
namespace BrisaTec.Ccg
{
    using UnityEngine;
    using UnityEngine.EventSystems;
	using UnityEngine.UI;

    public class BurnHealthIndicator : MonoBehaviour
    {
        public RectTransform HitZone;
        public ManaBarDropZone DropZone;
        public TypogenicText healthText;
        public Animator Animator;

        public void Init(int health)
        {
            SetHealthText(health);
        }

        public void SetHealthText(int health)
        {
            if (healthText != null)
            {
                healthText.Text = health.ToString();
            }
        }
    }
}
