/*
 * Sets a layer on a GameObject and its descendants, with a callback deciding for each object
 * whether the walk goes deeper. The default callback hands any object carrying a Card to
 * Card.SetLayer and stops there. Other objects get the layer directly, and their children are
 * visited.
 */
using System;
using UnityEngine;

namespace BrisaTec.Ccg
{
    internal static class CcgUtil
    {
        static bool defaultSetLayerOverride(GameObject obj, int newLayer)
        {
            Card card = obj.GetComponent<Card>();
            if(card != null) {
                card.SetLayer(newLayer);
                // Returning false stops the walk below this object, leaving its children to
                // Card.SetLayer.
                return false;
            }

            obj.layer = newLayer;
            return true;
        }
        public static void SetLayerRecursively(this GameObject gameObject, int newLayer, Func<GameObject, int, bool> setLayerOverride)
        {
            if(null == gameObject) {
                return;
            }

            if(setLayerOverride(gameObject, newLayer)) {
                foreach(Transform childTransform in gameObject.transform) {
                    if(null == childTransform) {
                        continue;
                    }

                    SetLayerRecursively(childTransform.gameObject, newLayer, setLayerOverride);
                }
            }
        }
        public static void SetLayerRecursively(this GameObject gameObject, int newLayer)
        {
            SetLayerRecursively(gameObject, newLayer, defaultSetLayerOverride);
        }
    } // class CcgUtil
} // namespace BrisaTec.Ccg
