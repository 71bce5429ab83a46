/*
 * Extends the UI dropdown so that callers get a hook after each pointer click, the opened list
 * shows on the same sorting layer and GameObject layer as the nearest parent Canvas, and the
 * entries of the open list can be read as wrapped items. A pointer click clears the item cache
 * before the base class opens the list, so the next read of Items rebuilds it from the list then
 * present.
 */
using System;
using BrisaTec;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace BrisaTec.Ccg {
    public class XDropdown : Dropdown {
        public Action<PointerEventData> OnPointerClickAction;

        public override void OnPointerClick(PointerEventData eventData) {
            itemCache = null;
            base.OnPointerClick(eventData);
            // Runs after the base click handling, so a listener sees the dropdown after the base
            // class has handled the click.
            OnPointerClickAction?.Invoke(eventData);
        }

        protected override GameObject CreateDropdownList(GameObject template) {
            var g = base.CreateDropdownList(template);
            if (g != null) {
                var c = g.GetComponent<Canvas>();
                if (c != null) {
                    // NOTE: dropdown list must be on same layer as dropdown
                    var parent = GetComponentInParent<Canvas>();
                    // The sorting layer and object layer are copied only when a parent Canvas is
                    // found; otherwise the list keeps the values set by the base class.
                    if (XDebug.Verify(parent != null)) {
                        c.sortingLayerID = parent.sortingLayerID;

                        CcgUtil.SetLayerRecursively(g.gameObject, parent.gameObject.layer);
                    }
                }
            }
            return g;
        }

        /// <summary>
        /// Wraps one dropdown entry; each property reads straight through to the entry passed to
        /// the constructor.
        /// </summary>
        public class Item {
            private readonly DropdownItem dropdownItem;

            internal Item(MonoBehaviour item) {
                dropdownItem = item as DropdownItem;
            }
            
            public Text text => dropdownItem.text;

            public Image image => dropdownItem.image;

            public Toggle toggle => dropdownItem.toggle;

            public RectTransform rectTransform => dropdownItem.rectTransform;
        }

        /// <summary>
        /// Built once and then served from itemCache until the next pointer click clears it.
        /// Returns null when no child Canvas or no entries exist. With three entries found, for
        /// example, the array holds two items, taken from entries 1 and 2.
        /// </summary>
        public Item[] Items {
            get {
                if(itemCache != null) {
                    return itemCache;
                }
                
                var c = GetComponentInChildren<Canvas>();
                if (c == null) {
                    return null;
                }

                var dropdownItems = c.GetComponentsInChildren<DropdownItem>(true);
                if (dropdownItems == null || dropdownItems.Length < 1) {
                    return null;
                }

                itemCache = new Item[dropdownItems.Length - 1];
                // first one might not count.
                for (var i = 1; i < dropdownItems.Length; i++) {
                    itemCache[i - 1] = new Item(dropdownItems[i]);
                }
                return itemCache;
            }
        }

        private Item[] itemCache;
    }
}
