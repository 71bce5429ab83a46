/*
 * Base for band panels holding a row of button items instantiated from a prefab into a container.
 * AddItem creates an item, wires its click handler and can fill its label, art and a colored
 * second tooltip line; ClearItems destroys them all. The page handlers move the highlighted item
 * left or right with wraparound by making the neighbour's button instance the navigation's current
 * element.
 */
using System;
using System.Collections.Generic;
using BrisaTec.Util;

using UnityEngine;
using UnityEngine.UI;

using UiNavigation = BrisaTec.UiNavigation;
namespace BrisaTec.Ccg
{	
public class MainMenuBuffetPanel<T> : XBandPanel<T> where T : MainMenuBuffetPanel<T>
{
    public GameObject   ItemPrefab;
    public RectTransform ItemContainer;
    /// <summary>
    /// Font size for the second tooltip line, used in UpdateItem's size rich-text tag in place of
    /// its own default of 14.
    /// </summary>
    public int          Tooltip2Size = 18;

    /// <summary>
    /// Order in this list is the order used for paging; only items created by AddItem are tracked.
    /// </summary>
    List<GameObject>    items = new List<GameObject>();
    
    //
    // Mono Behaviour Methods
    //
    
    protected override void Awake()
    {
        base.Awake();
    }

    //
    // BasicPanel Methods
    //

    public override void Show(bool immediate = false, object param = null)
    {
        base.Show(immediate, param);
    }

    //
    // Instance Methods
    //
    
    private void selectItem(int itemIndex)
    {
        // Selection goes through the proxy's Instance, the button that navigation actually works
        // with.
        if (XDebug.Verify(itemIndex >= 0 && itemIndex < items.Count))
        {
            UiNavigation.SetCurrent(items[itemIndex].GetComponentInChildren<ProxyButton>().Instance);
        }
    }
    
    private void onPageLeft()
    {
        if (items.Count == 0)
        {
            return;
        }

        // The selected item is the first whose button is in the Highlighted state; when none is,
        // paging left starts from the last item.
        int selectedItemIndex = items.FindIndex(gameObject => gameObject.GetComponentInChildren<MainMenuProxyButton>().Instance.CurrentSelectionState == XButton.EState.Highlighted);
        if (selectedItemIndex < 0) // if nothing selected, select last
        {
            selectItem(items.Count - 1);
        }
        else
        {
            // Adding items.Count before the modulo keeps the index non-negative: with 4 items and
            // index 0, (-1 + 4) % 4 = 3.
            selectItem(((selectedItemIndex - 1) + items.Count) % items.Count);
        }
    }
 
    private void onPageRight()
    {
        if ( items.Count == 0)
        {
            return;
        }
 
        int selectedItemIndex = items.FindIndex(gameObject => gameObject.GetComponentInChildren<ProxyButton>().Instance.CurrentSelectionState == XButton.EState.Highlighted);
        if (selectedItemIndex < 0)
        {
            selectItem(0);
        }
        else
        {
            // With 4 items and index 3, (3 + 1) % 4 wraps to 0.
            selectItem((selectedItemIndex + 1) % items.Count);
        }
    }
    
    public void ClearItems()
    {
        foreach (var item in items)
        {
            UnityEngine.Object.Destroy(item);
        }
        // Clearing after destroying drops the references, so later paging and AddItem start again
        // from index 0.
        items.Clear();
    }

    public MainMenuProxyButton AddItem(UnityEngine.Events.UnityAction onClick)
    {
        var newItem = Instantiate(ItemPrefab, ItemContainer);
        // An item is tracked only if instantiation succeeded; otherwise null is returned.
        if (XDebug.Verify(newItem != null))
        {
            items.Add(newItem);
            var proxyButton = newItem.GetComponentInChildren<MainMenuProxyButton>();
            ProxyButton.VerifySetButtonClickHandler(proxyButton, onClick);

            return proxyButton;
        }
        return null;
    }
    
    public MainMenuProxyButton AddItem(UnityEngine.Events.UnityAction onClick, string label, Texture2D artTexture, Texture2D highlightTexture, string tooltip2 = "", Color tooltip2Color = new ())
    {
        var buttonInstance = AddItem(onClick);
        // The label is localized inside UpdateItem, and null textures leave the prefab's art as it
        // is.
        buttonInstance.UpdateItem(label, artTexture, highlightTexture, tooltip2, tooltip2Color, Tooltip2Size);
        return buttonInstance;
    }
}

} // namespace BrisaTec.Ccg
