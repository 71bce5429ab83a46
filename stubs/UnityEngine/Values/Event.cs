// Stand-in for UnityEngine.Event, GUIUtility and Physics (Unity engine API): IMGUI event data, an in-memory clipboard, and ray casts against the scene's box colliders.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Event
    {
        private static Event s_Current;

        public Event() { type = EventType.Layout; }
        public Event(Event other)
        {
            if (other == null) throw new ArgumentException("Event to copy from is null.");
            type = other.type; mousePosition = other.mousePosition; delta = other.delta; button = other.button;
            clickCount = other.clickCount; keyCode = other.keyCode; character = other.character;
            shift = other.shift; control = other.control; alt = other.alt; command = other.command;
        }

        // The event being handled by OnGUI; a Layout event when none is set.
        public static Event current
        {
            // Unity's Event.current is null outside event handling. This stub instead creates one
            // Layout event on first read and keeps returning that same object until it is
            // replaced, so a read outside OnGUI never gives null.
            get { if (s_Current == null) s_Current = new Event(); return s_Current; }
            set { s_Current = value; }
        }

        public EventType type { get; set; }
        public Vector2 mousePosition { get; set; }
        public Vector2 delta { get; set; }
        public int button { get; set; }
        public int clickCount { get; set; }
        public KeyCode keyCode { get; set; }
        public char character { get; set; }
        public bool shift { get; set; }
        public bool control { get; set; }
        public bool alt { get; set; }
        public bool command { get; set; }

        public bool isKey { get { return type == EventType.KeyDown || type == EventType.KeyUp; } }
        public bool isMouse { get { return type == EventType.MouseDown || type == EventType.MouseUp || type == EventType.MouseMove || type == EventType.MouseDrag || type == EventType.ContextClick; } }
        public bool isScrollWheel { get { return type == EventType.ScrollWheel; } }

        public void Use() { type = EventType.Used; }
    }

    public class GUIUtility
    {
        /// <summary>
        /// In Unity this reads and writes the operating system clipboard. Here it is only an
        /// in-memory string that starts empty and is shared by every caller in the process.
        /// </summary>
        public static string systemCopyBuffer { get; set; } = string.Empty;
        public static int hotControl { get; set; }
        public static int keyboardControl { get; set; }
    }

    // The physics scene is the enabled box colliders of the active objects: a ray hits each box it
    // enters (not one it starts inside) within maxDistance, on the layers of layerMask.
    public static class Physics
    {
        public const int DefaultRaycastLayers = -5;

        public static RaycastHit[] RaycastAll(Ray ray) { return RaycastAll(ray, Mathf.Infinity); }
        public static RaycastHit[] RaycastAll(Ray ray, float maxDistance) { return RaycastAll(ray, maxDistance, DefaultRaycastLayers); }
        public static RaycastHit[] RaycastAll(Ray ray, float maxDistance, int layerMask)
        {
            var hits = new List<RaycastHit>();
            foreach (BoxCollider box in Object.FindObjectsOfType<BoxCollider>())
            {
                RaycastHit hit;
                if (box.enabled && (layerMask & (1 << box.gameObject.layer)) != 0 && hitBox(ray, box, out hit) && hit.distance <= maxDistance)
                    hits.Add(hit);
            }
            // Unity does not promise any order for RaycastAll results. This stub sorts them
            // nearest first, which is why the Raycast overloads take hits[0] as the closest hit.
            hits.Sort((a, b) => a.distance.CompareTo(b.distance));
            return hits.ToArray();
        }

        public static bool Raycast(Ray ray) { RaycastHit hit; return Raycast(ray, out hit); }
        public static bool Raycast(Ray ray, float maxDistance) { RaycastHit hit; return Raycast(ray, out hit, maxDistance); }
        public static bool Raycast(Ray ray, out RaycastHit hitInfo) { return Raycast(ray, out hitInfo, Mathf.Infinity); }
        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance) { return Raycast(ray, out hitInfo, maxDistance, DefaultRaycastLayers); }
        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance, int layerMask)
        {
            RaycastHit[] hits = RaycastAll(ray, maxDistance, layerMask);
            hitInfo = hits.Length > 0 ? hits[0] : new RaycastHit();
            return hits.Length > 0;
        }

        // Slab test in the box's local space, where the ray's parameter stays the world distance.
        private static bool hitBox(Ray ray, BoxCollider box, out RaycastHit hit)
        {
            hit = new RaycastHit();
            Transform t = box.transform;
            Vector3 o = t.InverseTransformPoint(ray.origin) - box.center;
            Vector3 d = t.InverseTransformVector(ray.direction);
            float enter = 0f, exit = Mathf.Infinity;
            int axis = -1;
            for (int i = 0; i < 3; i++)
            {
                float half = Mathf.Abs(box.size[i]) * 0.5f;
                if (Mathf.Abs(d[i]) < 1e-9f)
                {
                    if (o[i] < -half || o[i] > half) return false;
                    continue;
                }
                float t0 = (-half - o[i]) / d[i], t1 = (half - o[i]) / d[i];
                if (t0 > t1) { float swap = t0; t0 = t1; t1 = swap; }
                if (t0 > enter || axis < 0 && t0 >= enter) { enter = t0; axis = i; }
                exit = Mathf.Min(exit, t1);
                if (enter > exit) return false;
            }
            if (axis < 0) return false; // the ray starts inside the box
            Vector3 normal = Vector3.zero;
            normal[axis] = d[axis] > 0f ? -1f : 1f;
            hit.point = ray.GetPoint(enter);
            hit.normal = t.TransformDirection(normal).normalized;
            hit.distance = enter;
            hit.collider = box;
            return true;
        }
    }
}
