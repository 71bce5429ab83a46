using System;
using System.Collections;
using UnityEngine;

namespace BrisaTec.Util
{
    public static class MonoBehaviourUtil
    {
        #region Activation and existence

        public static void SetGameObjectActive(this GameObject gameObject, bool active)
        {
            if (gameObject != null && gameObject.activeSelf != active)
            {
                gameObject.SetActive(active);
            }
        }

        public static void SetGameObjectActive(this Component component, bool active)
        {
            if (component != null)
            {
                component.gameObject.SetGameObjectActive(active);
            }
        }

        /// <summary>Same as the Component form; callers also name the flag "value".</summary>
        public static void SetGameObjectActive<T>(this T component, bool value) where T : Component
        {
            if (component != null)
            {
                component.gameObject.SetGameObjectActive(value);
            }
        }

        /// <summary>Unity's null test: false for null and for destroyed objects.</summary>
        public static bool ExistsInScene<T>(this T obj) where T : UnityEngine.Object
        {
            UnityEngine.Object o = obj;
            return o != null;
        }

        #endregion

        #region Destruction

        public static void DestroyChildren(this Transform transform)
        {
            if (transform == null)
            {
                return;
            }
            for (int i = transform.childCount - 1; i >= 0; i--)
            {
                Transform child = transform.GetChild(i);
                // Detached at once so the parent's child list is already empty for the caller;
                // the objects themselves go at the end of the frame.
                child.SetParent(null, false);
                UnityEngine.Object.Destroy(child.gameObject);
            }
        }

        public static void DestroyChildren(this GameObject gameObject)
        {
            if (gameObject != null)
            {
                gameObject.transform.DestroyChildren();
            }
        }

        /// <summary>Destroys every other child of the GameObject's parent (nothing for a root object).</summary>
        public static void DestroySiblings(this GameObject gameObject)
        {
            if (gameObject == null || gameObject.transform.parent == null)
            {
                return;
            }
            Transform self = gameObject.transform;
            Transform parent = self.parent;
            for (int i = parent.childCount - 1; i >= 0; i--)
            {
                Transform sibling = parent.GetChild(i);
                if (sibling != self)
                {
                    sibling.SetParent(null, false);
                    UnityEngine.Object.Destroy(sibling.gameObject);
                }
            }
        }

        /// <summary>Destroys the GameObject of obj (itself if it is one) and clears the reference.</summary>
        public static void SafeDestroyGameObject<T>(ref T obj) where T : UnityEngine.Object
        {
            UnityEngine.Object o = obj;
            if (o != null)
            {
                GameObject go = o as GameObject;
                Component component = o as Component;
                if (go == null && component != null)
                {
                    go = component.gameObject;
                }
                UnityEngine.Object.Destroy(go != null ? (UnityEngine.Object)go : o);
            }
            obj = null;
        }

        public static void SafeDestroyGameObject<T>(this Component owner, ref T obj) where T : UnityEngine.Object
        {
            SafeDestroyGameObject(ref obj);
        }

        /// <summary>Destroys the object itself (a material, a component, ...) and clears the reference.</summary>
        public static void SafeDestroyObject<T>(ref T obj) where T : UnityEngine.Object
        {
            UnityEngine.Object o = obj;
            if (o != null)
            {
                UnityEngine.Object.Destroy(o);
            }
            obj = null;
        }

        #endregion

        #region Coroutines

        /// <summary>
        /// Starts routine on owner and stores its handle in coroutine; an inactive or destroyed
        /// owner starts nothing. A routine that ends within this call leaves the handle null.
        /// </summary>
        public static void SafeStartCoroutine(this MonoBehaviour owner, ref Coroutine coroutine, IEnumerator routine)
        {
            if (!canRunCoroutines(owner, routine))
            {
                return;
            }
            bool finished = false;
            Coroutine started = owner.StartCoroutine(track(routine, () => finished = true));
            coroutine = finished ? null : started;
        }

        /// <summary>Stops the coroutine stored in coroutine, if any, then starts routine in its place.</summary>
        public static void SafeStartSingleCoroutine(this MonoBehaviour owner, ref Coroutine coroutine, IEnumerator routine)
        {
            SafeStopCoroutine(owner, ref coroutine);
            SafeStartCoroutine(owner, ref coroutine, routine);
        }

        public static void SafeStopCoroutine(this MonoBehaviour owner, ref Coroutine coroutine)
        {
            if (coroutine == null)
            {
                return;
            }
            if (owner != null)
            {
                owner.StopCoroutine(coroutine);
            }
            coroutine = null;
        }

        public static Coroutine DoAfterDelay(this MonoBehaviour owner, float delaySeconds, Action action)
        {
            return startAction(owner, afterDelay(delaySeconds, action));
        }

        public static Coroutine DoAfterDelay(this MonoBehaviour owner, TimeSpan delay, Action action)
        {
            return startAction(owner, afterDelay((float)delay.TotalSeconds, action));
        }

        public static Coroutine DoNextFrame(this MonoBehaviour owner, Action action)
        {
            return startAction(owner, nextFrame(action));
        }

        public static Coroutine DoAtEndOfFrame(this MonoBehaviour owner, Action action)
        {
            return startAction(owner, endOfFrame(action));
        }

        /// <summary>Replaces a pending DoNextFrame stored in coroutine with a new one.</summary>
        public static void SafeDoNextFrame(this MonoBehaviour owner, ref Coroutine coroutine, Action action)
        {
            SafeStartSingleCoroutine(owner, ref coroutine, nextFrame(action));
        }

        private static bool canRunCoroutines(MonoBehaviour owner, object what)
        {
            if (owner == null)
            {
                XDebug.LogWarning("Coroutine {0} not started: its owner is null or destroyed", what);
                return false;
            }
            if (!owner.gameObject.activeInHierarchy)
            {
                XDebug.LogWarning("Coroutine {0} not started: '{1}' is inactive", what, owner.gameObject.name);
                return false;
            }
            return true;
        }

        private static Coroutine startAction(MonoBehaviour owner, IEnumerator routine)
        {
            return canRunCoroutines(owner, routine) ? owner.StartCoroutine(routine) : null;
        }

        private static IEnumerator track(IEnumerator routine, Action onFinished)
        {
            while (routine.MoveNext())
            {
                yield return routine.Current;
            }
            onFinished();
        }

        private static IEnumerator afterDelay(float delaySeconds, Action action)
        {
            yield return new WaitForSeconds(delaySeconds);
            if (action != null)
            {
                action();
            }
        }

        private static IEnumerator nextFrame(Action action)
        {
            yield return null;
            if (action != null)
            {
                action();
            }
        }

        private static IEnumerator endOfFrame(Action action)
        {
            yield return new WaitForEndOfFrame();
            if (action != null)
            {
                action();
            }
        }

        #endregion

        #region Lookup and geometry

        /// <summary>First T on component's GameObject or its ancestors, skipping inactive ones unless asked.</summary>
        public static T GetComponentInParent<T>(Component component, bool includeInactive) where T : Component
        {
            for (Transform t = component != null ? component.transform : null; t != null; t = t.parent)
            {
                if (!includeInactive && !t.gameObject.activeInHierarchy)
                {
                    continue;
                }
                T found = t.GetComponent<T>();
                if (found != null)
                {
                    return found;
                }
            }
            return null;
        }

        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : UnityEngine.Object
        {
            return UnityEngine.Object.FindObjectsOfType<T>(includeInactive);
        }

        /// <summary>
        /// Fills corners (length 4) with the rect's screen-space corners: bottom-left, top-left,
        /// top-right, bottom-right. camera may be null for screen-space overlay canvases.
        /// </summary>
        public static void GetScreenCorners(this RectTransform rectTransform, Camera camera, Vector3[] corners)
        {
            rectTransform.GetWorldCorners(corners);
            for (int i = 0; i < corners.Length; i++)
            {
                Vector2 screen = RectTransformUtility.WorldToScreenPoint(camera, corners[i]);
                corners[i] = new Vector3(screen.x, screen.y, 0f);
            }
        }

        /// <summary>
        /// The point seen at the same place on screen as worldPosition but lying on the plane
        /// facing the camera at distance planeDistance in front of it.
        /// </summary>
        public static Vector3 ProjectToCameraPlane(this Camera camera, Vector3 worldPosition, float planeDistance)
        {
            Transform view = camera.transform;
            Vector3 forward = view.forward;
            Vector3 offset = worldPosition - view.position;
            float depth = Vector3.Dot(offset, forward);
            if (camera.orthographic)
            {
                return worldPosition + forward * (planeDistance - depth);
            }
            if (Math.Abs(depth) < 1e-6f)
            {
                // On the camera plane itself: no ray to follow, keep the lateral offset.
                return view.position + offset + forward * planeDistance;
            }
            return view.position + offset * (planeDistance / depth);
        }

        /// <summary>"#RRGGBBAA", as rich-text color tags take it.</summary>
        public static string ToHtmlColorString(this Color color)
        {
            return "#" + toByte(color.r).ToString("X2") + toByte(color.g).ToString("X2")
                + toByte(color.b).ToString("X2") + toByte(color.a).ToString("X2");
        }

        public static string ToHtmlColorString(this Color32 color)
        {
            return "#" + color.r.ToString("X2") + color.g.ToString("X2") + color.b.ToString("X2") + color.a.ToString("X2");
        }

        private static int toByte(float channel)
        {
            return (int)Math.Round(Math.Clamp(channel, 0f, 1f) * 255f);
        }

        #endregion
    }
}
