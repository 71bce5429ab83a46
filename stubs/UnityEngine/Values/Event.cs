// Stand-in for UnityEngine.Event, GUIUtility and Physics (Unity engine API): IMGUI event data, an in-memory clipboard, and an empty physics scene.
using System;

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
        public static string systemCopyBuffer { get; set; } = string.Empty;
        public static int hotControl { get; set; }
        public static int keyboardControl { get; set; }
    }

    // No physics scene exists: ray casts hit nothing.
    public static class Physics
    {
        public const int DefaultRaycastLayers = -5;

        public static RaycastHit[] RaycastAll(Ray ray) { return new RaycastHit[0]; }
        public static RaycastHit[] RaycastAll(Ray ray, float maxDistance) { return new RaycastHit[0]; }
        public static RaycastHit[] RaycastAll(Ray ray, float maxDistance, int layerMask) { return new RaycastHit[0]; }

        public static bool Raycast(Ray ray) { return false; }
        public static bool Raycast(Ray ray, float maxDistance) { return false; }
        public static bool Raycast(Ray ray, out RaycastHit hitInfo) { hitInfo = new RaycastHit(); return false; }
        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance) { hitInfo = new RaycastHit(); return false; }
        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance, int layerMask) { hitInfo = new RaycastHit(); return false; }
    }
}
