/*
 * Shows a player's mana as a number, with the maximum in a ring beside it, a hover tooltip giving
 * both, and an animator flag for burning. `SetCount` is the main update: it plays a rise or drop
 * effect when the count changes, except on Reset. It also keeps `current` and `maximum`, which the
 * tooltip reads later.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using BrisaTec;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
    public class ManaBubble : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
    {
        private static readonly int AnimatorParamCanBurn = Animator.StringToHash("CanBurn");
        /// <summary>
        /// Ring widths: one digit fits the narrow width, and two digits need the wider one.
        /// </summary>
        private const float SingleDigitWidth = 30;
        private const float DoubleDigitWidth = 45;

        public Text Text;
        public Animator Animator;
        public TouchableGraphic touchable;
        public RectTransform MaxRing;
        public Text MaxText;
        public Vector3 Bias;

        private ManaBarBase manaBar;
        private int current;
        private int maximum;

        /// <summary>
        /// Puts every display back to 0 before the first `SetCount`; the first change after this is
        /// measured from 0.
        /// </summary>
        public void Init(ManaBarBase manaBar)
        {
            this.manaBar = manaBar;
            current = 0;

            if (XDebug.Verify(Text != null))
            {
                Text.text = "0";
            }

            if (XDebug.Verify(touchable != null))
            {
                touchable.SetVisible(false);
                touchable.raycastTarget = manaBar.Owner.IsFrontPlayer;
            }

            if (XDebug.Verify(MaxRing != null))
            {
                // Outside four-player games, the back player's ring gets a positive y offset
                // through `Mathf.Abs`; `SetCount` repeats this.
                if (!SceneSingleton<GameController>.Instance.IsFourPlayer && this.manaBar.Controller.IsBackPlayer)
                {
                    MaxRing.anchoredPosition = new Vector2(MaxRing.anchoredPosition.x, Mathf.Abs(MaxRing.anchoredPosition.y));
                }
                MaxRing.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, SingleDigitWidth);
            }

            if (XDebug.Verify(MaxText != null))
            {
                MaxText.text = "0";
            }
        }

        public void EnableRaycast(bool value)
        {
            if (XDebug.Verify(touchable != null))
            {
                touchable.raycastTarget = value;
            }
        }

        public void OnPointerEnter(PointerEventData data)
        {
            if (!XDebug.Verify(manaBar != null) || ModalStates.Instance.Mode == ModalState.CardDragging)
            {
                return;
            }
            TooltipManager<UITooltip>.ShowTooltip(gameObject, Bias, (tooltip) =>
            {
                string text = Localization.GetFormatted("ManaBubbleTooltipFmt", current, maximum);

                return tooltip.SetValues(text, TextAnchor.MiddleCenter);
            });
        }

        public void OnPointerExit(PointerEventData data)
        {
            if (!GameController.IsGameValid)
            {
                return;
            }

            TooltipManager<UITooltip>.HideTooltip(gameObject);
        }

        /// <summary>
        /// `curmana` is compared with the old `current` before that is overwritten. Example:
        /// `current` 3, then `SetCount(Refresh, 5, 6)` plays the up effect, while the same call
        /// with Reset just updates the text.
        /// </summary>
        public void SetCount(ManaBarBase.RefreshCause refreshCause, int curmana, int maxmana)
        {
            if (curmana != current && refreshCause != ManaBarBase.RefreshCause.Reset)
            {
                playManaChangeFx(curmana > current);
            }
            
            current = curmana;
            maximum = maxmana;

            if (XDebug.Verify(Text != null))
            {
                Text.text = curmana.ToString();
            }

            if (XDebug.Verify(MaxRing != null))
            {
                if (!SceneSingleton<GameController>.Instance.IsFourPlayer && manaBar.Controller.IsBackPlayer)
                {
                    MaxRing.anchoredPosition = new Vector2(MaxRing.anchoredPosition.x, Mathf.Abs(MaxRing.anchoredPosition.y));
                }
                // A maximum of 10 or more widens the ring to 45; 9 keeps it at 30.
                MaxRing.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, maxmana > 9 ? DoubleDigitWidth : SingleDigitWidth);
            }

            if (XDebug.Verify(MaxText != null))
            {
                MaxText.text = maxmana.ToString();
            }
        }

        /// <summary>
        /// The flag is true only during the owner's turn while the owner can still burn.
        /// </summary>
        public void UpdateCanBurn()
        {
            if (XDebug.Verify(Animator != null))
            {
                Animator.SetBool(AnimatorParamCanBurn, manaBar.Owner.IsCurrentTurn && manaBar.Owner.CanBurn);
            }
        }

        /// <summary>
        /// true plays `ManaUpFx` and false plays `ManaDownFx`, with parameters built from the bar's
        /// owner.
        /// </summary>
        private void playManaChangeFx(bool upOrDown)
        {
            FxRoot prefab = upOrDown ? GameDatabase.Instance.prefabs.ManaUpFx : GameDatabase.Instance.prefabs.ManaDownFx;
            FxParams fxParams = new FxParams(manaBar.Owner);
            FxRoot.PlayFromPrefab(prefab, fxParams);
        }
    }
}
