/*
 * Builds a menu of XMenuItem instances from a prefab and coordinates their pointer handling,
 * highlighting, cursor and show and hide animations. Each item forwards its pointer events here
 * through its MenuPanel reference. PointerEnter, Exit, Down and Up update the shared
 * pointerOverItem, highlightedItem and pressedItem fields and pass through setHighlightedItem and
 * clearHighlightedItem. Show preshows every item and the cursor and resets those fields. A
 * coroutine then resizes the item container, waits one fixed update and positions the items.
 * Releasing over the pressed, enabled item dismisses the menu, then runs the item's OnClick or
 * opens its destination panel.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;

namespace BrisaTec.Util
{


    //------------------------------------------------------------
    [Serializable]
    public class XMenuPanelEvent: UnityEngine.Events.UnityEvent<XMenuPanel>
    {
    }


    //------------------------------------------------------------
    public class XMenuPanel: XPanel
    {
        //------------------------------------------------------------
        //
        // Inspector fields
        //
        //------------------------------------------------------------ 
        [Header("Menu")]
        public XAnimatedPanel TitlePanel;
        /// <summary>
        /// AddMenuItem instantiates this once per item under MenuItemsParent, and the instance must
        /// hold an XMenuItem on itself or on a child.
        /// </summary>
        public GameObject    MenuItemPrefab;
        public RectTransform MenuItemsParent;
        public XMenuCursor   Cursor;
        /// <summary>
        /// resizeAllItems sets the container height to the item count times one of these bounds.
        /// </summary>
        public float         MinItemHeight = 26.0f;
        public float         MaxItemHeight = 36.0f;
        /// <summary>
        /// getCursorPosition adds this to the cursor's computed Y.
        /// </summary>
        public float         CursorBiasY;
        /// <summary>
        /// This is the X offset given to the highlighted item's VisiblePanel, while every other
        /// item goes to X 0.
        /// </summary>
        public float         SelectedItemHorizontalShift = 0.0f;
        /// <summary>
        /// These values are the velocities passed to MoveTo for the item panels and for the cursor.
        /// </summary>
        public float         MoveVelocity = 150;
        public float         CursorMoveVelocity = 450;
        public float         AnimationTime = 0.2f;
        /// <summary>
        /// showDestination passes this duration to the destination menu's title MoveTo.
        /// </summary>
        public float         TitleAnimationTime = 0.3f;
        public RectOffset    Margins;
        /// <summary>
        /// Each call site uses a null-conditional call, so a missing sound is simply not played.
        /// </summary>
        public MObject       HoverSound;
        public MObject       PressSound;
        public MObject       ReleaseSound;
        
        public Action                 OnShow;
        public Action                 OnHide;
        public Action<bool>           OnHoverItem;
        public Action                 OnPressItem;
        /// <summary>
        /// PointerEnter passes the item's Tooltip, Tooltip2 and Tooltip2Color here, and PointerExit
        /// passes nulls with Color.clear. A missing handler fails the XDebug.Verify and is skipped.
        /// </summary>
        public Action<string, string, Color> SetTooltip;
        

        //------------------------------------------------------------
        //
        // Private fields
        //
        //------------------------------------------------------------  
        List<XMenuItem>  menuItems = new List<XMenuItem>();

        /// <summary>
        /// This holds the item the pointer was last seen over. PointerUp compares it with
        /// pressedItem to decide whether a release counts as a click.
        /// </summary>
        XMenuItem pointerOverItem;
        XMenuItem highlightedItem;
        /// <summary>
        /// PointerDown sets this field, and PointerUp or Show clears it. setHighlightedItem shows
        /// Pressed when the highlighted item equals it.
        /// </summary>
        XMenuItem pressedItem;
        /// <summary>
        /// Show never clears this field, so it persists between showings. repositionItems fills it
        /// only while it is null, and setHighlightedItem compares against it to report cursor
        /// movement.
        /// </summary>
        XMenuItem lastSelection;

        /// <summary>
        /// This handle is passed by ref to SafeStartSingleCoroutine, and repositionItems sets it
        /// back to null when it finishes.
        /// </summary>
        Coroutine repositionCoroutine;
        
        //------------------------------------------------------------
        //
        // Properties
        //
        //------------------------------------------------------------
        public string Name
        {
            get{ return gameObject.name; }
        }

        public XMenuItem HighlightedItem
        {
            get{ return highlightedItem; }
        }
        
        //------------------------------------------------------------
        //
        // Public Methods
        //
        //------------------------------------------------------------
        public void Init(bool visible = false)
        {
            // The cursor needs its animator data before Preshow or any SetState reaches it.
            if(XDebug.Verify(Cursor != null))
            {
                Cursor.Init();
            }

            // The menu starts hidden by default. Hide returns early when the object is already
            // inactive.
            if(!visible)
            {
                Hide(true);
            }
        }

        //------------------------------------------------------------
        public IEnumerable<XMenuItem> MenuItems
        {
            get
            {
                // Items are yielded one at a time, so callers never get the list itself and cannot
                // change it.
                foreach(XMenuItem item in menuItems)
                {   
                    yield return item;
                }
            }
        }

        public XMenuItem AddMenuItem(string key, Action<XMenuItem> validate, Action onClick, XMenuPanel dest = null)
        {
            // Each guard below returns null and adds nothing. Items need a non-empty key and
            // either a click action or a destination panel.
            if(!XDebug.Verify(!string.IsNullOrEmpty(key) && (onClick != null || dest != null)))
                return null;

            if(!XDebug.Verify(MenuItemPrefab != null && MenuItemsParent != null))
                return null;

            GameObject  go =  GameObject.Instantiate(MenuItemPrefab, MenuItemsParent);
            if(!XDebug.Verify((bool)go))
                return null;
                        
            XMenuItem xmenuItem = go.transform.GetComponentInChildren<XMenuItem>();
            if (!XDebug.Verify(xmenuItem))
                return null;

            // The key names both the instance and the item object, and SetLabelKey passes it on to
            // the label.
            go.name = key;
            xmenuItem.gameObject.name = key;
            xmenuItem.SetLabelKey(key);
            xmenuItem.Validate = validate;
            xmenuItem.OnClick = onClick;
            xmenuItem.DestinationPanel = dest;
            // Items start enabled, so Init's SetState picks Normal, because XMenuItem.SetState
            // swaps Normal for Disabled only when Enabled is false.
            xmenuItem.Enabled = true;

            // The item is added before Init, so list order is insertion order. That order decides
            // the default selection and which item's Dismiss clip sets the delay in click.
            menuItems.Add(xmenuItem);

            // Init stores this panel in the item, which makes IsInitialized true so the item's
            // down and up handlers forward here.
            xmenuItem.Init(this);
            
            return xmenuItem;
        }

        //------------------------------------------------------------
        public override void Show(bool immediate = false)
        {
            foreach(XMenuItem item in menuItems)
            {
                // Each item runs its Validate callback. It then goes to Normal when immediate, or
                // to Appear, which moves to Normal after the Appear clip plus 0.1 seconds.
                item.Preshow(immediate);
            }

            if(Cursor != null)
            {
                Cursor.Preshow(immediate);
            }

            base.Show(immediate);

            // Interaction state from an earlier showing is dropped here, but lastSelection is
            // kept.
            pressedItem = null;
            highlightedItem = null;
            pointerOverItem = null;

            if(OnShow != null)
            {
                OnShow();
            }
            
            // Layout runs in a coroutine because positioning has to wait one fixed update after
            // resizing.
            MonoBehaviourUtil.SafeStartSingleCoroutine(this, ref repositionCoroutine, repositionItems());            
        }

        //------------------------------------------------------------
        IEnumerator repositionItems()
        {
            resizeAllItems();
           
            // Menu items have horisontal layout group, which actually
            // rearranging items horizontally in the scene.
            // Therefore we must wait at least for the next frame rirgh after we resized all items,
            // otherwise positioning leads to incorrect(upwards) offset, which not even being changed after layout group does his thing in fixed update.
            yield return TempObject.WaitForFixedUpdate;

            // Find default selection
            foreach(XMenuItem item in menuItems)
            {
                // The loop keeps the first enabled item in list order, and the null check blocks
                // any later assignment. When every item is disabled, lastSelection stays null.
                if(lastSelection == null && item.Enabled)
                {
                    lastSelection = item;
                }
            }
            
            // Show cleared highlightedItem, so unless a pointer event highlighted an item during
            // the wait, every item goes to X 0 and the cursor is not moved.
            positionMenuItems(0.0f);

            repositionCoroutine = null;            
        }

        //------------------------------------------------------------
        public override void Hide(bool immediate = false)
        {
            // Checking first means OnHide fires only for a panel that was active.
            if(!IsActive())
                return;

            base.Hide(immediate);

            if(OnHide != null)
            {
                OnHide();
            }
        }  
        
        //------------------------------------------------------------
        public void Refresh()
        {
            foreach(XMenuItem item in menuItems)
            {
                // Refresh only reruns each item's Validate callback and changes no highlight or
                // animation state itself.
                item.Refresh();
            }
        }    

        //------------------------------------------------------------
        //
        // Protected methods
        //
        //------------------------------------------------------------        
        protected override void OnRectTransformDimensionsChange()
        {
            base.OnRectTransformDimensionsChange();
        }       

        float getMaxAllItemsHeight()
        {
            // The usable height is the panel Height reduced by how far MenuItemsParent sits below
            // its anchor. For example, Height 300 with anchored Y -40 gives 260. A Y of zero or
            // more fails the verify and leaves Height unchanged.
            float height = Height;
            RectTransform menuItemsParentRectTransform = MenuItemsParent != null ? MenuItemsParent.GetComponent<RectTransform>() : null;
            if(menuItemsParentRectTransform != null)
            {
                if(XDebug.Verify(menuItemsParentRectTransform.anchoredPosition.y < 0))
                {
                    height += menuItemsParentRectTransform.anchoredPosition.y;
                }
            }
            return  height;
        }
      
        void resizeAllItems()
        {
            if(!XDebug.Verify(MenuItemsParent != null))
                return;

            float   maximumAllItemsHeight = getMaxAllItemsHeight();

            int itemsCount  = menuItems.Count;
            float newHeight = MenuItemsParent.sizeDelta.y;
            // The container uses the minimum height when even that fills the space, the maximum
            // when it still fits, and otherwise keeps its height. With 26, 36 and 260 available,
            // 10 items give 260 (min), 7 give 252 (max) and 8 keep the old height, because 208 is
            // below 260 and 288 is not. Zero items give 0 when the space is positive.
            if (itemsCount * MinItemHeight >= maximumAllItemsHeight)
            {
                newHeight = itemsCount * MinItemHeight;
            }
            else if (itemsCount * MaxItemHeight < maximumAllItemsHeight)
            {
                newHeight = itemsCount * MaxItemHeight;
            }
            MenuItemsParent.sizeDelta = new Vector2(MenuItemsParent.sizeDelta.x, newHeight);
        }

        /// <summary>
        /// The cursor Y is the anchored Y of MenuItemsParent, the item's parent and the item added
        /// together, plus half of the parent height minus the item height, plus CursorBiasY, with X
        /// always 0. For example, Ys of -20, 0 and -30 with heights 40 and 30 give -45 before the
        /// bias.
        /// </summary>
        Vector2 getCursorPosition(XMenuItem menuItem)
        {
            float newCursorPosition = 0;
            RectTransform menuItemsParentRectTransform = MenuItemsParent != null ? MenuItemsParent.GetComponent<RectTransform>() : null;
            if(menuItemsParentRectTransform != null)
            {
                newCursorPosition += menuItemsParentRectTransform.anchoredPosition.y;
            }
            
            RectTransform menuItemParentRectTransform = menuItem.transform.parent != null ? menuItem.transform.parent.GetComponent<RectTransform>() : null;
            if(menuItemParentRectTransform != null)
            {
                newCursorPosition += menuItemParentRectTransform.anchoredPosition.y;
            }

            RectTransform menuItemRectTransform = menuItem.transform.GetComponent<RectTransform>();
            if(menuItemRectTransform != null)
            {
                newCursorPosition += menuItemRectTransform.anchoredPosition.y;
                
                if (menuItemParentRectTransform != null)
                {
                    newCursorPosition += (menuItemParentRectTransform.rect.height - menuItemRectTransform.rect.height) / 2;
                }
            }

            return new Vector2(0, newCursorPosition + CursorBiasY);
        }
                
        private void positionMenuItems(float animationTime)
        {
            // Every item's VisiblePanel is moved, and only the highlighted one gets the horizontal
            // shift. The cursor follows only the highlighted item, so with none highlighted it
            // stays where it is.
            foreach (XMenuItem menuItem in menuItems)
            {
                float hspace = (menuItem == highlightedItem) ? SelectedItemHorizontalShift : 0;
                Vector2 dst = new Vector2(hspace, 0);
                if (menuItem.VisiblePanel != null)
                {
                     menuItem.VisiblePanel.MoveTo(dst, MoveVelocity);
                } 

                if(menuItem == highlightedItem && Cursor != null)
                {
                    Cursor.MoveTo(getCursorPosition(menuItem), CursorMoveVelocity);
                }
            }
        }

        private void setHighlightedItem(XMenuItem item)
        {
            // The previous item is reset only when the incoming item is Enabled. Otherwise the old
            // item keeps its Highlighted or Pressed look until it is cleared elsewhere.
            if(highlightedItem != null && item.Enabled)
            {
                highlightedItem.SetState(XMenuItem.EState.Normal);
            }

            highlightedItem = item;

            if(item != null)
            {
                // This is true when the highlight lands on a different item than last time, and it
                // is passed to OnHoverItem.
                bool        cursorIsMoving = lastSelection != highlightedItem;
                
                lastSelection = highlightedItem;
                
                // This case occurs when PointerDown sets pressedItem just before calling here, or
                // when the pointer re-enters a still-pressed item.
                if(highlightedItem == pressedItem)
                {
                    highlightedItem.SetState(XMenuItem.EState.Pressed);
                    if(Cursor != null)
                    {
                        Cursor.SetState(XMenuCursor.EState.Press);
                    }

                    if(OnPressItem != null)
                    {
                        OnPressItem();
                    }
                }
                else
                {
                    // A disabled item keeps its state, but it still draws the cursor and fires
                    // OnHoverItem.
                    if(highlightedItem.Enabled)
                    {
                        highlightedItem.SetState(XMenuItem.EState.Highlighted);
                    }
                    
                    if(Cursor != null)
                    {
                        Cursor.SetState(XMenuCursor.EState.Idle);
                    }

                    if(OnHoverItem != null)
                    {
                        OnHoverItem(cursorIsMoving);
                    }
                }
            }
            // Positions are refreshed after every change, so the shift and the cursor follow the
            // new highlight.
            positionMenuItems(AnimationTime);
        }
    
        private void clearHighlightedItem(XMenuItem item)
        {
            // Exits from items that are not highlighted are ignored, such as a late exit after the
            // pointer already entered another item.
            if(highlightedItem != item)
                return;
            
            if(highlightedItem != null)
            {
                highlightedItem.SetState(XMenuItem.EState.Normal);
                if(Cursor != null)
                {
                    Cursor.SetState(XMenuCursor.EState.Idle);
                }
            }
            highlightedItem = null;

            positionMenuItems(AnimationTime);
        }
        
        //------------------------------------------------------------
        public void PointerEnter(XMenuItem item, PointerEventData eventData)
        {
            if(!XDebug.Verify(item != null && eventData != null))
                return;
        
            // Remember OverItem if event pressed without enter event.
            pointerOverItem = item;
        
            // no drag & drop      //  v - that's actually handling drag&drop, + hover events work differently somehow in unity
            if(eventData.pointerPress != null && eventData.pointerPress != item.gameObject)
                return;

            // Code reaches this point only when no press is active or the press began on this
            // item. Entering while holding a press from another item changes no tooltip or
            // highlight.
            if(XDebug.Verify(SetTooltip != null))
            {
                SetTooltip(item.Tooltip, item.Tooltip2, item.Tooltip2Color);
            }

            HoverSound?.Play2D();
            
            setHighlightedItem(item);
        }
        
        //------------------------------------------------------------
        public void PointerExit(XMenuItem item, PointerEventData eventData)
        {
            if(!XDebug.Verify(item != null && eventData != null))
                return;
        
            //  If mouse moves over the item, then enters another item without async PointerExit called,
            //  we will last PointerEnterItem. Event PointerExit comes later and does not affect highlighted item.
            pointerOverItem = pointerOverItem == item ? null : pointerOverItem;         
            
            // The highlight is cleared before the tooltip, and the tooltip is blanked even when
            // this item was not highlighted.
            clearHighlightedItem(item);    

            if(XDebug.Verify(SetTooltip != null))
            {
                SetTooltip(null, null, Color.clear);
            }
        }
     
        //------------------------------------------------------------
        public void PointerDown(XMenuItem item, PointerEventData eventData)
        {
            if(!XDebug.Verify(item != null && eventData != null))
                return;
        
            PressSound?.Play2D();

            // The item is recorded here too because a press may arrive without a preceding enter
            // event.
            pointerOverItem = item;
            pressedItem = item;
            
            // We will check for pointerOverItem == pressedItem in PointerUp,
            // also, we could check eventData.pointerCurrentRaycast on the top of this method on every call (some kind of self/auto refreshing).
            // But we won't do that, because we might processing some kind of gamepad/joystick input (unlike mouse) and eventData would not be updated in this case.
            
            setHighlightedItem(item);
        }
     
        //------------------------------------------------------------
        public void PointerUp(XMenuItem item, PointerEventData eventData)
        {
            if(!XDebug.Verify(item != null && eventData != null))
                return;
            
            // Releases reported by any item other than the pressed one are ignored.
            if(pressedItem != item)
                return;
                
            ReleaseSound?.Play2D();
            
            // Check if hover item is still the same
            if(pointerOverItem == pressedItem && pressedItem.Enabled)
            {
                // The click goes through only when the pointer is still over the pressed item and
                // that item is enabled.
                click(pressedItem);

                // All three references are cleared, so the dismissed menu keeps no interaction
                // state.
                pointerOverItem = pressedItem = highlightedItem = null;
            }
            else
            {
                // If not, release pressed item 
                clearHighlightedItem(pressedItem);
                // Releasing elsewhere drops the press and then highlights whatever item the
                // pointer is over now.
                pressedItem = null;
                setHighlightedItem(pointerOverItem);
            }
        }
 
        private void showDestination(XMenuItem item)
        {
            // Panels with no destination do nothing here. An XMenuPanel destination with a
            // TitlePanel has its title placed at this item's anchored position, then MoveTo is
            // given the title's own position, the item's position and TitleAnimationTime.
            if(item.DestinationPanel != null)
            {
                item.DestinationPanel.Show();

                XMenuPanel newMenu = item.DestinationPanel as XMenuPanel;
                if(newMenu && newMenu.TitlePanel != null)
                {
                    var src = newMenu.TitlePanel.AnchoredPosition;
                    newMenu.TitlePanel.AnchoredPosition = item.AnchoredPosition;
                    newMenu.TitlePanel.MoveTo(src, item.AnchoredPosition, TitleAnimationTime);
                }
            }
        }

        private void click(XMenuItem item)
        {
            if(XDebug.Verify(menuItems != null))
            {
                // The other items play Dismiss, while the clicked one only stops being
                // interactable and keeps its Pressed look.
                foreach(XMenuItem it in menuItems)
                {
                    if(it != item)
                    {
                        it.SetState(XMenuItem.EState.Dismiss);
                    }
                    else
                    {
                        it.Interactable = false;
                    }
                
                }      

                // The delay is the first item's Dismiss clip length. After it the panel hides, and
                // showDestination runs only when the item has no OnClick.
                MonoBehaviourUtil.DoAfterDelay(this, menuItems[0].GetAnimLength(XMenuItem.EState.Dismiss), delegate{                        
                    Hide();
                    if(!item.Click())
                    {
                        // Auto move to Destination Panel
                        showDestination(item); 
                    }
                });     
            }

            if(Cursor != null)
            {
                // The cursor starts its Dismiss at once, without waiting for the delayed hide.
                Cursor.SetState(XMenuCursor.EState.Dismiss);
            }
        }


        //------------------------------------------------------------
    }
}
