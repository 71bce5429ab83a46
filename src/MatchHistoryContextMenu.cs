/*
 * Pops up a list of labeled actions that all act on one context object. `Show` registers the
 * `ContextMenu` modal state with a callback that hides the menu. It adds the items under
 * sequential ids, each mapped to an action, then places and clamps the menu inside the screen
 * margins. It also disables the parent panel's `CanvasGroup` until `Hide`. Clicking an item clears
 * the modal state and calls that item's action with the stored context.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using BrisaTec;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
    /// <summary>
    /// Closes the generic menu over `MatchEntryContext`.
    /// </summary>
    public class MatchHistoryContextMenu : ContextMenu<MatchEntryContext>
    {
    }

    public class ContextMenu<T> : XScrollList, IPointerEnterHandler, IPointerExitHandler, IPointerDownHandler, IPointerUpHandler
    {
        // The current context that set the summoning position
		private T Context {get; set;}

        /// <summary>
        /// Maps each list item id to the action run when that item is clicked; it is rebuilt on
        /// every `Show`.
        /// </summary>
        private Dictionary<int, Action<T>> actionLookup = new Dictionary<int, Action<T>>();

        /// <summary>
        /// Refused when `items` is null or a context menu is already active. Item1 is the label,
        /// Item2 the action and Item3 is passed to `AddItem`. `Fit` runs before positioning and
        /// clamping, because clamping reads the fitted size.
        /// </summary>
        public void Show(Vector3 pos, T context, IEnumerable<STuple<string, Action<T>, bool>> items)
        {
            if (!XDebug.Verify(items != null && !ModalStates.Instance.IsActive(ModalState.ContextMenu)))
            {
                return;
            }
         
            Context = context;

            ModalStates.Instance.Set(ModalState.ContextMenu, null, () =>
                Hide());

            actionLookup.Clear();
            ClearItems();

            // Ids run 0, 1, 2… in enumeration order, so they cannot collide in `actionLookup.Add`.
            int id = 0;
            foreach(STuple<string, Action<T>, bool> item in items)
            {
                AddItem(item.Item1, id, item.Item3);
                actionLookup.Add(id, item.Item2);
                ++id;
            }

            OnClick = onClickItem;
            Fit();

            transform.position = pos;
            Show();
            clampToScreen();

            setParentInteractable(false);
        }

        /// <summary>
        /// Moves the menu by the least amount that brings its edges within the tooltip margins of
        /// the screen. It returns early if the parent, rect or canvas is missing.
        /// </summary>
        private void clampToScreen()
        {
            if (!XDebug.Verify(transform.parent != null))
            {
                return;
            }

            RectTransform parent = transform.parent.GetComponentInParent<RectTransform>();
            if (parent == null)
            {
                return;
            }

            RectTransform rt = GetComponent<RectTransform>();
            if (!XDebug.Verify(rt != null))
            {
                return;
            }

            Canvas canvas = GetComponentInParent<Canvas>();
            if (!XDebug.Verify(canvas != null))
            {
                return;
            }

            RectTransform canvasTransform = canvas.GetComponent<RectTransform>();
            RectOffset margins = TooltipManager<UITooltip>.GetMargins();
            Vector2 marginBL = new Vector2(margins.left, margins.bottom);
            Vector2 marginTR = new Vector2(Screen.width - margins.right, Screen.height - margins.top);
            Vector2 bottomLeft;
            Vector2 topRight;

            // The margin corners are converted into the parent's local space, then shifted by
            // `parent.rect.position` so they are measured from the parent rect's lower-left
            // corner.
            RectTransformUtility.ScreenPointToLocalPointInRectangle(parent, marginBL, canvas.worldCamera, out bottomLeft);
            RectTransformUtility.ScreenPointToLocalPointInRectangle(parent, marginTR, canvas.worldCamera, out topRight);
            bottomLeft -= parent.rect.position;
            topRight -= parent.rect.position;

            Vector2 offset = Vector2.zero;

            // Setting width and height keeps xMin and yMin, so only the size is scaled before the
            // rect is moved by `anchoredPosition`.
            Rect rect = rt.rect;
            rect.width = rect.width * rt.localScale.x;
            rect.height = rect.height * rt.localScale.y;
            rect.position += rt.anchoredPosition;

            // Example: xMin −20 with an allowed left edge of 10 gives offset.x +30. The left edge
            // is tested first, so a menu wider than the area is held to the left; on y, the top
            // edge wins.
            if (rect.xMin < bottomLeft.x)
            {
                offset.x += bottomLeft.x - rect.xMin;
            }
            else if (rect.xMax > topRight.x)
            {
                offset.x -= rect.xMax - topRight.x;
            }

            if (rect.yMax > topRight.y)
            {
                offset.y -= rect.yMax - topRight.y;
            }
            else if (rect.yMin < bottomLeft.y)
            {
                offset.y += bottomLeft.y - rect.yMin;
            }

            if (offset != Vector2.zero)
            {
                rt.anchoredPosition += offset;
            }
        }

        /// <summary>
        /// Restores the parent panel's interaction whichever path closes the menu.
        /// </summary>
        public override void Hide(bool immediate = false)
        {
            base.Hide(immediate);
            setParentInteractable(true);
        }

        private void setParentInteractable(bool value)
        {
            if (XDebug.Verify(ParentPanel != null))
            {
                CanvasGroup cg = ParentPanel.GetComponent<CanvasGroup>();
                if (XDebug.Verify(cg != null))
                {
                    cg.interactable = value;
                    cg.blocksRaycasts = value;
                }
            }
        }

        /// <summary>
        /// The modal state is cleared before the action runs, so the action can open another menu;
        /// `Show` refuses while `ContextMenu` is active.
        /// </summary>
        private void onClickItem(XScrollListItem item)
        {
            ModalStates.Instance.Clear(ModalState.ContextMenu);
            Action<T> action;
            if (XDebug.Verify(actionLookup.TryGetValue(item.Value, out action)))
            {
                if (XDebug.Verify(action != null))
                {
                    action(Context);
                }
            }
        }
    }
}
