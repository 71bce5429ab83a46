using UnityEngine;
using UnityEngine.EventSystems;

namespace BrisaTec.Ccg.Tests
{
    /// <summary>
    /// The event system's part, which the engine stand-in leaves to its host: the pointer (Input's
    /// mouse position and buttons) is put over an object on screen and the object, or the nearest
    /// parent that handles the event, gets the pointer events the engine would send it.
    /// </summary>
    public static class Pointer
    {
        static PointerEventData data;

        /// <summary>Where the object lies on screen, through the camera of its canvas (none for an overlay; the main camera for a world-space one without, or for an object with a collider, which no canvas draws) or the main camera.</summary>
        public static Vector2 ScreenPoint(GameObject target)
        {
            Canvas canvas = target.GetComponentInParent<Canvas>();
            Camera camera = canvas != null ? (canvas.renderMode == RenderMode.ScreenSpaceOverlay ? null : canvas.worldCamera) : Camera.main;
            if (canvas != null && camera == null && (canvas.renderMode == RenderMode.WorldSpace || target.GetComponentInChildren<Collider>() != null))
                camera = Camera.main;
            return RectTransformUtility.WorldToScreenPoint(camera, target.transform.position);
        }

        /// <summary>
        /// What the pointer at the part's place (where it lies on screen, unless given) reaches first, as the event
        /// system finds it: the hits of its raycasters (the canvases' graphics, the colliders the cameras draw), a
        /// higher camera's first, then nearest first; it belongs to the part.
        /// </summary>
        public static GameObject UnderThePointer(Component part, Vector2? place = null)
        {
            Vector2 at = place ?? ScreenPoint(part.gameObject);
            GameObject first = firstHit(at);
            Assert.True(first != null && first.GetComponentInParent(part.GetType()) == part, part.name + " lies at " + at + ", where the pointer reaches " + (first == null ? "nothing" : first.name + " of " + first.transform.parent?.name));
            return first;
        }

        /// <summary>Whether the pointer at the part's place (or at the given one) reaches it first.</summary>
        public static bool Reaches(Component part, Vector2? place = null)
        {
            GameObject first = firstHit(place ?? ScreenPoint(part.gameObject));
            return first != null && first.GetComponentInParent(part.GetType()) == part;
        }

        /// <summary>The first of the event system's hits at the screen place, or null.</summary>
        static GameObject firstHit(Vector2 at)
        {
            var hits = new List<RaycastResult>();
            EventSystem.current.RaycastAll(new PointerEventData(EventSystem.current) { position = at }, hits);
            return hits.Count > 0 ? hits[0].gameObject : null;
        }

        static void send<T>(GameObject target, Action<T, PointerEventData> handle) where T : class, IEventSystemHandler
        {
            for (Transform t = target.transform; t != null; t = t.parent)
            {
                T[] handlers = t.GetComponents<T>();
                if (handlers.Length == 0)
                    continue;
                foreach (T handler in handlers)
                    handle(handler, data);
                return;
            }
        }

        static void moveTo(GameObject target, GameObject over)
        {
            Vector2 at = ScreenPoint(over ?? target);
            Input.SetMousePosition(at);
            data.delta = at - data.position;
            data.position = at;
            data.pointerCurrentRaycast = new RaycastResult { gameObject = target, screenPosition = at };
        }

        /// <summary>
        /// The hover cast again at the pointer's place, as the event system does each frame: the first hit
        /// there is entered, the object the pointer was over left, when it changes.
        /// </summary>
        static void hover()
        {
            GameObject over = firstHit(data.position);
            if (over == data.pointerEnter)
                return;
            GameObject was = data.pointerEnter;
            data.pointerEnter = over;
            if (was != null)
                send<IPointerExitHandler>(was, (h, d) => h.OnPointerExit(d));
            if (over != null)
                send<IPointerEnterHandler>(over, (h, d) => h.OnPointerEnter(d));
        }

        /// <summary>
        /// The pointer moves onto the object (leaving the one it was over); with over, onto where
        /// over lies on screen, under the target (a scroll view or wheel, which finds the items
        /// under the pointer by a ray of its own).
        /// </summary>
        public static void Enter(GameObject target, GameObject over = null)
        {
            data ??= new PointerEventData(EventSystem.current);
            if (data.pointerEnter == target && over == null)
                return;
            Exit();
            moveTo(target, over);
            data.pointerEnter = target;
            send<IPointerEnterHandler>(target, (h, d) => h.OnPointerEnter(d));
            EngineLoop.RunFrame();
        }

        /// <summary>The pointer leaves the object it is over.</summary>
        public static void Exit()
        {
            if (data?.pointerEnter == null)
                return;
            GameObject was = data.pointerEnter;
            data.pointerEnter = null;
            if (was != null)
                send<IPointerExitHandler>(was, (h, d) => h.OnPointerExit(d));
            EngineLoop.RunFrame();
        }

        /// <summary>
        /// A click (press and release) with the button on the object (where over lies, when given); the pointer rests
        /// there, the hover cast again on the frame after.
        /// </summary>
        public static void Click(GameObject target, PointerEventData.InputButton button = PointerEventData.InputButton.Left, GameObject over = null)
        {
            Enter(target, over);
            data.button = button;
            Input.SetMouseButton((int)button, true);
            data.pressPosition = data.position;
            data.pointerPress = target;
            send<IPointerDownHandler>(target, (h, d) => h.OnPointerDown(d));
            EngineLoop.RunFrame();
            Input.SetMouseButton((int)button, false);
            send<IPointerUpHandler>(target, (h, d) => h.OnPointerUp(d));
            send<IPointerClickHandler>(target, (h, d) => h.OnPointerClick(d));
            data.pointerPress = null;
            hover();
            EngineLoop.RunFrame();
        }

        /// <summary>
        /// A drag with the left button from one object, over the board, released over another (or over nothing when to
        /// is null), which takes the drop before the dragged object's end; the pointer is held over it some frames
        /// before, the hover cast again each frame at its place.
        /// </summary>
        public static void Drag(GameObject from, GameObject to)
        {
            Enter(from);
            data.button = PointerEventData.InputButton.Left;
            Input.SetMouseButton(0, true);
            data.pressPosition = data.position;
            data.pointerPress = from;
            send<IPointerDownHandler>(from, (h, d) => h.OnPointerDown(d));
            EngineLoop.RunFrame();
            data.dragging = true;
            data.pointerDrag = from;
            send<IInitializePotentialDragHandler>(from, (h, d) => h.OnInitializePotentialDrag(d));
            send<IBeginDragHandler>(from, (h, d) => h.OnBeginDrag(d));
            EngineLoop.RunFrame();
            if (to != null)
                moveTo(to, null);
            else
                Exit();
            for (int frame = 0; frame < 3; frame++)
            {
                if (to != null)
                    hover();
                if (frame == 0)
                    send<IDragHandler>(from, (h, d) => h.OnDrag(d));
                EngineLoop.RunFrame();
            }
            Input.SetMouseButton(0, false);
            send<IPointerUpHandler>(from, (h, d) => h.OnPointerUp(d));
            if (to != null)
                send<IDropHandler>(to, (h, d) => h.OnDrop(d));
            send<IEndDragHandler>(from, (h, d) => h.OnEndDrag(d));
            data.dragging = false;
            data.pointerDrag = null;
            data.pointerPress = null;
            EngineLoop.RunFrame();
        }

        /// <summary>Forgets the pointer (a fresh engine's).</summary>
        public static void Reset()
        {
            data = null;
            Input.SetMousePosition(Vector3.zero);
        }
    }
}
