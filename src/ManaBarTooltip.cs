/*
 * Shows a hover tooltip on the mana bar saying whether its owner can still burn mana. `Init` binds
 * the bar and hides the touch graphic, which takes raycasts only for the front player until
 * `EnableRaycast` changes that. Pointer enter has the text built through `TooltipManager`'s
 * callback, and pointer exit hides it.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using BrisaTec;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
    public class ManaBarTooltip : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
    {
        public TouchableGraphic touchable;

        public Vector3 Bias;

        private ManaBarBase ManaBar;

        public void Init(ManaBarBase manaBar)
        {
            ManaBar = manaBar;
            if (XDebug.Verify(touchable != null))
            {
                touchable.SetVisible(false);
                touchable.raycastTarget = manaBar.Owner.IsFrontPlayer;
            }
        }

        public void EnableRaycast(bool value)
        {
            if (XDebug.Verify(touchable != null))
            {
                touchable.raycastTarget = value;
            }
        }

        /// <summary>
        /// Ignored while a card is being dragged. The message key is chosen when the tooltip is
        /// built, so it uses `CanBurn` as it is at that moment.
        /// </summary>
        public void OnPointerEnter(PointerEventData data)
        {
            if (!XDebug.Verify(ManaBar != null) || ModalStates.Instance.Mode == ModalState.CardDragging)
            {
                return;
            }
            TooltipManager<UITooltip>.ShowTooltip(gameObject, Bias, (tooltip) =>
            {
				string msgKey = "ManaBarTooltip_CanBurn";
				if (!ManaBar.Owner.CanBurn)
				{
					msgKey = "ManaBarTooltip_AlreadyBurned";
				}

				string text = Localization.Get(msgKey);

                return tooltip.SetValues(text, TextAnchor.MiddleCenter);
            });
        }

        /// <summary>
        /// Skipped when the game is no longer valid.
        /// </summary>
        public void OnPointerExit(PointerEventData data)
        {
            if (!GameController.IsGameValid)
            {
                return;
            }

            TooltipManager<UITooltip>.HideTooltip(gameObject);
        }
    }
}
