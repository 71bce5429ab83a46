// Stand-in for UnityEngine.Input and Touch (Unity engine API): reports no key, button or touch unless a host sets one through the Set* hooks.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public struct Touch
    {
        public int fingerId { get; set; }
        public Vector2 position { get; set; }
        public Vector2 rawPosition { get; set; }
        public Vector2 deltaPosition { get; set; }
        public float deltaTime { get; set; }
        public int tapCount { get; set; }
        public TouchPhase phase { get; set; }
        public float pressure { get; set; }
    }

    // Key presses queued through SetKey become "down"/"up" for exactly one frame: the first
    // frame (Time.frameCount) after the one in which they were queued. Held state is immediate.
    public static class Input
    {
        private struct KeyEvent
        {
            public KeyCode key;
            public bool down;
            public int frame;
        }

        private static readonly object gate = new object();
        private static readonly HashSet<KeyCode> held = new HashSet<KeyCode>();
        private static readonly List<KeyEvent> pending = new List<KeyEvent>();
        private static readonly HashSet<KeyCode> downThisFrame = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> upThisFrame = new HashSet<KeyCode>();
        private static readonly Dictionary<string, float> axes = new Dictionary<string, float>();
        private static readonly List<Touch> touches = new List<Touch>();
        private static int currentFrame = int.MinValue;
        private static Vector3 mousePos;
        private static Vector3 mousePosAtFrameStart;
        private static Vector2 mouseDelta;
        private static Vector2 pendingScroll;
        private static int pendingScrollFrame;
        private static Vector2 scrollThisFrame;

        public static bool mousePresent { get; set; } = true;
        /// <summary>
        /// Always false in this stub, whereas Unity reports whether the device has a touch screen;
        /// the touches set through SetTouches still show up in touchCount and GetTouch.
        /// </summary>
        public static bool touchSupported { get { return false; } }
        public static bool multiTouchEnabled { get; set; } = true;

        // ---- host hooks ----

        public static void SetKey(KeyCode key, bool pressed)
        {
            lock (gate)
            {
                bool was = held.Contains(key);
                if (was == pressed) return;
                if (pressed) held.Add(key); else held.Remove(key);
                // Between frames, frameCount is already the next frame's: a press then belongs to the frame just run.
                pending.Add(new KeyEvent { key = key, down = pressed, frame = EngineLoop.s_InFrame ? Time.frameCount : Time.frameCount - 1 });
            }
        }

        public static void SetMouseButton(int button, bool pressed) { SetKey(KeyCode.Mouse0 + button, pressed); }

        public static void SetMousePosition(Vector3 position) { lock (gate) { mousePos = position; } }

        public static void SetMouseScrollDelta(Vector2 delta)
        {
            lock (gate) { pendingScroll += delta; pendingScrollFrame = Time.frameCount; }
        }

        public static void SetAxis(string axisName, float value) { lock (gate) { axes[axisName] = value; } }

        public static void SetTouches(params Touch[] current)
        {
            lock (gate) { touches.Clear(); if (current != null) touches.AddRange(current); }
        }

        // ---- frame roll-over ----

        private static void Roll()
        {
            int frame = Time.frameCount;
            if (frame == currentFrame) return;
            currentFrame = frame;
            downThisFrame.Clear();
            upThisFrame.Clear();
            for (int i = 0; i < pending.Count; )
            {
                KeyEvent e = pending[i];
                if (e.frame != frame)
                {
                    if (e.down) downThisFrame.Add(e.key); else upThisFrame.Add(e.key);
                    pending.RemoveAt(i);
                }
                else i++;
            }
            if (pendingScroll != Vector2.zero && pendingScrollFrame != frame)
            {
                scrollThisFrame = pendingScroll;
                pendingScroll = Vector2.zero;
            }
            else scrollThisFrame = Vector2.zero;
            mouseDelta = new Vector2(mousePos.x - mousePosAtFrameStart.x, mousePos.y - mousePosAtFrameStart.y);
            mousePosAtFrameStart = mousePos;
        }

        // ---- Unity API ----

        public static bool GetKey(KeyCode key) { lock (gate) { return held.Contains(key); } }

        public static bool GetKeyDown(KeyCode key) { lock (gate) { Roll(); return downThisFrame.Contains(key); } }

        public static bool GetKeyUp(KeyCode key) { lock (gate) { Roll(); return upThisFrame.Contains(key); } }

        public static bool GetMouseButton(int button) { return GetKey(KeyCode.Mouse0 + button); }
        public static bool GetMouseButtonDown(int button) { return GetKeyDown(KeyCode.Mouse0 + button); }
        public static bool GetMouseButtonUp(int button) { return GetKeyUp(KeyCode.Mouse0 + button); }

        public static bool anyKey { get { lock (gate) { return held.Count > 0; } } }
        public static bool anyKeyDown { get { lock (gate) { Roll(); return downThisFrame.Count > 0; } } }

        public static Vector3 mousePosition { get { lock (gate) { return mousePos; } } }

        public static Vector2 mouseScrollDelta { get { lock (gate) { Roll(); return scrollThisFrame; } } }

        // Buttons of Unity's default Input Manager, mapped to their keys.
        private static KeyCode[] ButtonKeys(string buttonName)
        {
            switch (buttonName)
            {
                case "Submit": return new[] { KeyCode.Return, KeyCode.KeypadEnter, KeyCode.Space };
                case "Cancel": return new[] { KeyCode.Escape };
                case "Fire1": return new[] { KeyCode.LeftControl, KeyCode.Mouse0 };
                // Unity's default Input Manager also defines buttons such as Fire2, Fire3 and
                // Jump, which Unity accepts but which throw here because only these three are
                // mapped.
                default: throw new ArgumentException("Input Button " + buttonName + " is not setup.");
            }
        }

        public static bool GetButtonDown(string buttonName)
        {
            foreach (KeyCode k in ButtonKeys(buttonName)) if (GetKeyDown(k)) return true;
            return false;
        }

        // Mouse axes come from the pointer's movement and the wheel (Unity's sensitivity 0.1);
        // other axes hold what SetAxis stored, else 0.
        public static float GetAxis(string axisName)
        {
            lock (gate)
            {
                Roll();
                float v;
                if (axes.TryGetValue(axisName, out v)) return v;
                switch (axisName)
                {
                    case "Mouse X": return mouseDelta.x * 0.1f;
                    case "Mouse Y": return mouseDelta.y * 0.1f;
                    case "Mouse ScrollWheel": return scrollThisFrame.y * 0.1f;
                    // Unity throws an ArgumentException for an axis name that is not set up and
                    // reads Horizontal and Vertical from the arrow and WASD keys; this stub gives
                    // 0 for any such name that SetAxis has not stored.
                    default: return 0f;
                }
            }
        }

        public static int touchCount { get { lock (gate) { return touches.Count; } } }

        public static Touch GetTouch(int index) { lock (gate) { return touches[index]; } }

    }
}
