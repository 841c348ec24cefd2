// Stand-in for Unity's IMGUI (GUI, GUIUtility, GUIStyle, GUISkin, GUIContent, Event): nothing is
// rendered; during Repaint each label, button and texture is written to StandIn.ScreenLog with its
// screen rect, and buttons answer the mouse events StandIn.Input queues.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace UnityEngine
{
    /// <summary>
    /// Begin/EndGroup and scroll views push and pop an offset and clip rect; ToScreen and ToLocal
    /// apply that offset and GUI.matrix, and Event.mousePosition, Button hits and logged rects all
    /// go through them. RunPass calls ResetState before each behaviour's OnGUI, so matrix, colour,
    /// the enabled flag and open groups never carry over from one call to the next.
    /// </summary>
    public enum EventType { MouseDown = 0, MouseUp = 1, MouseMove = 2, MouseDrag = 3, KeyDown = 4, KeyUp = 5, ScrollWheel = 6, Repaint = 7, Layout = 8, Used = 12 }
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum TextClipping { Overflow, Clip }
    public enum ScaleMode { StretchToFill, ScaleAndCrop, ScaleToFit }

    public class Event
    {
        public static Event current { get; set; }

        public EventType type { get; set; }
        public int button { get; set; }
        public KeyCode keyCode { get; set; }
        /// <summary>GUI screen coordinates (y down), before GUI.matrix and groups.</summary>
        internal Vector2 screenMouse;

        /// <summary>In the coordinates of the current GUI.matrix and group, as IMGUI code sees it.</summary>
        public Vector2 mousePosition { get => GUI.ToLocal(screenMouse); set => screenMouse = GUI.ToScreen(value); }
        public bool isMouse => type == EventType.MouseDown || type == EventType.MouseUp || type == EventType.MouseMove || type == EventType.MouseDrag;
        public bool isKey => type == EventType.KeyDown || type == EventType.KeyUp;

        public void Use() => type = EventType.Used;
        public override string ToString() => $"Event {type} key={keyCode} button={button} at {screenMouse}";
    }

    public class GUIContent
    {
        public string text { get; set; } = "";
        public Texture image { get; set; }
        public GUIContent() { }
        public GUIContent(string text) { this.text = text; }
        public static GUIContent none => new GUIContent();
    }

    public class GUIStyleState
    {
        public Color textColor { get; set; } = Color.white;
        public Texture2D background { get; set; }
    }

    public class GUIStyle
    {
        private static readonly Regex Tags = new Regex(@"</?(b|i|u|s|color|size|material|quad|sub|sup|mark|alpha)(=[^>]*)?>", RegexOptions.IgnoreCase);

        public string name { get; set; } = "";
        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
        public bool richText { get; set; }
        public bool wordWrap { get; set; }
        public TextClipping clipping { get; set; }
        public GUIStyleState normal { get; set; } = new GUIStyleState();

        public GUIStyle() { }

        public GUIStyle(GUIStyle other)
        {
            name = other.name; fontSize = other.fontSize; fontStyle = other.fontStyle; alignment = other.alignment;
            richText = other.richText; wordWrap = other.wordWrap; clipping = other.clipping;
            normal = new GUIStyleState { textColor = other.normal.textColor, background = other.normal.background };
        }

        public static GUIStyle none => new GUIStyle { name = "none" };

        internal static string Strip(string text) => text == null ? "" : Tags.Replace(text, "");

        // A fixed-width estimate: each character is 0.55 em wide, a line is 1.25 em high.
        private float Em => fontSize > 0 ? fontSize : 13f;
        private float CharWidth => Em * (fontStyle == FontStyle.Bold || fontStyle == FontStyle.BoldAndItalic ? 0.6f : 0.55f);
        private float LineHeight => Mathf.Ceil(Em * 1.25f);

        public Vector2 CalcSize(GUIContent content)
        {
            var lines = Strip(content?.text).Split('\n');
            return new Vector2(lines.Max(l => l.Length) * CharWidth, lines.Length * LineHeight);
        }

        public float CalcHeight(GUIContent content, float width)
        {
            var paragraphs = Strip(content?.text).Split('\n');
            if (!wordWrap) return paragraphs.Length * LineHeight;
            int lines = 0;
            foreach (var p in paragraphs)
            {
                lines++;
                float used = -1f;
                foreach (var word in p.Split(' '))
                {
                    float w = word.Length * CharWidth;
                    if (used < 0f) used = w;
                    else if (used + CharWidth + w <= width) used += CharWidth + w;
                    else { lines++; used = w; }
                }
            }
            return lines * LineHeight;
        }
    }

    public class GUISkin
    {
        public GUIStyle label { get; set; } = new GUIStyle { name = "label", wordWrap = true, richText = true };
        public GUIStyle button { get; set; } = new GUIStyle { name = "button", alignment = TextAnchor.MiddleCenter, richText = true };
    }

    public static class GUIUtility
    {
        static GUIUtility() { StandIn.World.OnReset += () => keyboardControl = hotControl = 0; }

        public static int keyboardControl { get; set; }
        public static int hotControl { get; set; }

        public static void ScaleAroundPivot(Vector2 scale, Vector2 pivotPoint) =>
            GUI.AroundPivot(Matrix4x4.Scale(new Vector3(scale.x, scale.y, 1f)), pivotPoint);

        public static void RotateAroundPivot(float angle, Vector2 pivotPoint) =>
            GUI.AroundPivot(Matrix4x4.Rotate2D(angle), pivotPoint);
    }

    public static class GUI
    {
        private static GUISkin _skin;
        private static Vector2 _offset;
        private static Rect _clip = FullScreen;
        private static readonly Stack<(Vector2 offset, Rect clip)> _groups = new Stack<(Vector2, Rect)>();
        private static readonly Dictionary<Type, bool> _hasOnGui = new Dictionary<Type, bool>();

        static GUI() { StandIn.World.OnReset += () => { _skin = null; ResetState(); }; }

        public static GUISkin skin { get => _skin ?? (_skin = new GUISkin()); set => _skin = value; }
        public static Color color { get; set; } = Color.white;
        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;
        /// <summary>
        /// This value is only stored. Unity orders different scripts' OnGUI calls by depth, but
        /// RunPass keeps the world's behaviour order.
        /// </summary>
        public static int depth { get; set; }
        public static bool enabled { get; set; } = true;

        private static Rect FullScreen => new Rect(0f, 0f, Screen.width, Screen.height);

        private static void ResetState()
        {
            matrix = Matrix4x4.identity;
            color = Color.white;
            depth = 0;
            enabled = true;
            _groups.Clear();
            _offset = Vector2.zero;
            _clip = FullScreen;
        }

        internal static Vector2 ToScreen(Vector2 local) => matrix.MultiplyPoint3x4(local + _offset);
        internal static Vector2 ToLocal(Vector2 screen) => (Vector2)matrix.inverse.MultiplyPoint3x4(screen) - _offset;

        /// <summary>The rect on screen: its centre goes through the matrix, its size is scaled; rotation is ignored.</summary>
        internal static Rect ToScreen(Rect r)
        {
            var m = matrix;
            var c = ToScreen(r.center);
            float w = r.width * Mathf.Sqrt(m.m00 * m.m00 + m.m10 * m.m10), h = r.height * Mathf.Sqrt(m.m01 * m.m01 + m.m11 * m.m11);
            return new Rect(c.x - w / 2f, c.y - h / 2f, w, h);
        }

        internal static void AroundPivot(Matrix4x4 transform, Vector2 pivot)
        {
            var p = new Vector3(pivot.x + _offset.x, pivot.y + _offset.y, 0f);
            matrix = matrix * Matrix4x4.Translate(p) * transform * Matrix4x4.Translate(-p);
        }

        private static void Record(string kind, string text, Rect rect)
        {
            if (Event.current == null || Event.current.type != EventType.Repaint) return;
            var screen = ToScreen(rect);
            if (screen.Overlaps(_clip)) StandIn.ScreenLog.Add(kind, GUIStyle.Strip(text), screen);
        }

        private static bool Hit(Rect rect, Event e) => rect.Contains(e.mousePosition) && _clip.Contains(e.screenMouse);

        public static void Label(Rect position, string text, GUIStyle style)
        {
            if (!string.IsNullOrEmpty(text)) Record("label", text, position);
        }

        public static void Label(Rect position, string text) => Label(position, text, skin.label);

        public static bool Button(Rect position, string text, GUIStyle style) => Button(position, new GUIContent(text), style);

        /// <summary>True on a left MouseUp inside the rect; a MouseDown inside is used, as a button takes hold of it.</summary>
        public static bool Button(Rect position, GUIContent content, GUIStyle style)
        {
            var e = Event.current;
            if (e == null) return false;
            if (e.type == EventType.Repaint) Record("button", content?.text, position);
            else if (enabled && e.button == 0 && (e.type == EventType.MouseDown || e.type == EventType.MouseUp) && Hit(position, e))
            {
                // Unity counts a click only when the MouseDown also hit this button, and it holds
                // hotControl in between. Here any left MouseUp inside the rect returns true, and
                // hotControl is never set.
                bool clicked = e.type == EventType.MouseUp;
                e.Use();
                return clicked;
            }
            return false;
        }

        public static void DrawTexture(Rect position, Texture image) => Record("texture", image?.name, position);
        /// <summary>
        /// scaleMode is ignored here, and texCoords is ignored below. The whole rect is logged,
        /// whereas Unity fits, crops or samples the image within it.
        /// </summary>
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode) => Record("texture", image?.name, position);
        public static void DrawTextureWithTexCoords(Rect position, Texture image, Rect texCoords) => Record("texture", image?.name, position);

        public static void BeginGroup(Rect position)
        {
            _groups.Push((_offset, _clip));
            var screen = ToScreen(position);
            _offset += position.position;
            _clip = Intersect(_clip, screen);
        }

        public static void EndGroup() { if (_groups.Count > 0) (_offset, _clip) = _groups.Pop(); }

        /// <summary>
        /// Unlike Unity, no scrollbars are drawn and no wheel or drag input moves the view, so the
        /// returned position differs from the one passed in only through this clamp.
        /// </summary>
        public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect)
        {
            scrollPosition = new Vector2(
                Mathf.Clamp(scrollPosition.x, 0f, Mathf.Max(0f, viewRect.width - position.width)),
                Mathf.Clamp(scrollPosition.y, 0f, Mathf.Max(0f, viewRect.height - position.height)));
            _groups.Push((_offset, _clip));
            var screen = ToScreen(position);
            _offset += position.position - scrollPosition - viewRect.position;
            _clip = Intersect(_clip, screen);
            return scrollPosition;
        }

        public static void EndScrollView() => EndGroup();

        private static Rect Intersect(Rect a, Rect b)
        {
            float x = Mathf.Max(a.x, b.x), y = Mathf.Max(a.y, b.y);
            return new Rect(x, y, Mathf.Max(0f, Mathf.Min(a.xMax, b.xMax) - x), Mathf.Max(0f, Mathf.Min(a.yMax, b.yMax) - y));
        }

        /// <summary>The frame's IMGUI pass: OnGUI once per queued input event, then once for Repaint.</summary>
        internal static void RunPass()
        {
            var events = StandIn.Input.TakeGuiEvents();
            // No Layout event is sent. Unity runs OnGUI with a Layout event before each other
            // event, so code that prepares its state during Layout never gets that call here.
            events.Add(new Event { type = EventType.Repaint, screenMouse = StandIn.Input.mouse });
            var behaviours = StandIn.World.LiveBehaviours().Where(b => b.started && HasOnGui(b.GetType())).ToList();
            foreach (var e in events)
            {
                bool repaint = e.type == EventType.Repaint;
                if (repaint) StandIn.ScreenLog.Begin();
                foreach (var mb in behaviours)
                {
                    if (!mb.isActiveAndEnabled) continue;
                    Event.current = e;
                    ResetState();
                    StandIn.World.Send(mb, "OnGUI");
                }
                if (repaint) StandIn.ScreenLog.End();
            }
            Event.current = null;
            ResetState();
        }

        private static bool HasOnGui(Type type)
        {
            if (_hasOnGui.TryGetValue(type, out var has)) return has;
            for (var t = type; t != null && t != typeof(MonoBehaviour) && !has; t = t.BaseType)
                has = t.GetMethod("OnGUI", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public |
                    System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null) != null;
            return _hasOnGui[type] = has;
        }
    }
}
