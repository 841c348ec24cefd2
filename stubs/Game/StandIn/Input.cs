// Stand-in input driver: the host or a test presses keys and clicks; at the next frame start the
// presses become UnityEngine.Input edges (GetKeyDown/GetKey/GetKeyUp) and IMGUI events for OnGUI.
using System.Collections.Generic;
using UnityEngine;

namespace StandIn
{
    public static class Input
    {
        private enum Kind { Tap, Hold, Release, Click, Move }

        internal static readonly HashSet<KeyCode> keysDown = new HashSet<KeyCode>();
        internal static readonly HashSet<KeyCode> keysHeld = new HashSet<KeyCode>();
        internal static readonly HashSet<KeyCode> keysUp = new HashSet<KeyCode>();
        /// <summary>Mouse position in GUI screen coordinates (y down).</summary>
        internal static Vector2 mouse;

        private static readonly List<(Kind kind, KeyCode key, Vector2 pos)> _pending = new List<(Kind, KeyCode, Vector2)>();
        private static readonly List<KeyCode> _releaseNext = new List<KeyCode>();
        private static List<Event> _events = new List<Event>();

        static Input()
        {
            World.OnFrameStart += Advance;
            World.OnReset += () =>
            {
                keysDown.Clear(); keysHeld.Clear(); keysUp.Clear();
                _pending.Clear(); _releaseNext.Clear(); _events.Clear();
                mouse = Vector2.zero;
            };
        }

        /// <summary>Down on the next frame, up the frame after.</summary>
        public static void Press(KeyCode key) => _pending.Add((Kind.Tap, key, default));
        public static void Hold(KeyCode key) => _pending.Add((Kind.Hold, key, default));
        public static void Release(KeyCode key) => _pending.Add((Kind.Release, key, default));
        /// <summary>Moves the mouse there and clicks (MouseDown then MouseUp) on the next frame.</summary>
        public static void Click(Vector2 guiPos, int button = 0) => _pending.Add((Kind.Click, KeyCode.Mouse0 + button, guiPos));
        /// <summary>Moves the mouse on the next frame (a MouseDrag event while a mouse button is held).</summary>
        public static void MoveMouse(Vector2 guiPos) => _pending.Add((Kind.Move, KeyCode.None, guiPos));

        /// <summary>The IMGUI events of this frame, for the GUI pass.</summary>
        internal static List<Event> TakeGuiEvents()
        {
            var taken = _events;
            _events = new List<Event>();
            return taken;
        }

        private static bool IsMouse(KeyCode k) => k >= KeyCode.Mouse0 && k <= KeyCode.Mouse6;

        private static void Advance()
        {
            keysDown.Clear();
            keysUp.Clear();
            _events.Clear();
            foreach (var k in _releaseNext) Up(k, !IsMouse(k));
            _releaseNext.Clear();
            foreach (var (kind, key, pos) in _pending)
            {
                switch (kind)
                {
                    case Kind.Tap: Down(key); _releaseNext.Add(key); break;
                    case Kind.Hold: Down(key); break;
                    case Kind.Release: Up(key, true); break;
                    case Kind.Click:
                        mouse = pos;
                        Down(key);
                        Emit(EventType.MouseUp, key);
                        _releaseNext.Add(key);
                        break;
                    case Kind.Move:
                        mouse = pos;
                        foreach (var k in keysHeld)
                            if (IsMouse(k)) { Emit(EventType.MouseDrag, k); break; }
                        break;
                }
            }
            _pending.Clear();
        }

        private static void Down(KeyCode key)
        {
            if (key == KeyCode.None || !keysHeld.Add(key)) return;
            keysDown.Add(key);
            Emit(IsMouse(key) ? EventType.MouseDown : EventType.KeyDown, key);
        }

        private static void Up(KeyCode key, bool emit)
        {
            if (!keysHeld.Remove(key)) return;
            keysUp.Add(key);
            if (emit) Emit(IsMouse(key) ? EventType.MouseUp : EventType.KeyUp, key);
        }

        private static void Emit(EventType type, KeyCode key) => _events.Add(IsMouse(key)
            ? new Event { type = type, button = key - KeyCode.Mouse0, screenMouse = mouse }
            : new Event { type = type, keyCode = key, screenMouse = mouse });
    }
}
