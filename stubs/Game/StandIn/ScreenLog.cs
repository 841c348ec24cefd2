// Stand-in "screen": what the last IMGUI Repaint showed (labels, buttons, textures with their
// screen rects), for the host to print and for tests to find and click.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace StandIn
{
    public static class ScreenLog
    {
        public sealed class Entry
        {
            public string Kind { get; internal set; }
            public string Text { get; internal set; }
            public Rect Rect { get; internal set; }

            public override string ToString() =>
                $"[{Kind}] ({Mathf.RoundToInt(Rect.x)},{Mathf.RoundToInt(Rect.y)},{Mathf.RoundToInt(Rect.width)},{Mathf.RoundToInt(Rect.height)}) {Text}";
        }

        private static List<Entry> _entries = new List<Entry>();
        private static List<Entry> _building;

        static ScreenLog() { World.OnReset += () => { _entries = new List<Entry>(); _building = null; }; }

        // Hooks the IMGUI pass into the frame driver when the assembly loads.
        [ModuleInitializer]
        internal static void Install() => World.OnGuiPass += GUI.RunPass;

        public static IReadOnlyList<Entry> Entries => _entries;

        public static Entry Find(string text) =>
            _entries.FirstOrDefault(e => e.Text.IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0);

        /// <summary>Clicks (on the next frame) the centre of the top-most (last drawn) entry that reads exactly text,
        /// else of the first button whose text holds text, else of any such entry.</summary>
        public static bool Click(string text)
        {
            var hit = _entries.LastOrDefault(e => string.Equals(e.Text.Trim(), text.Trim(), StringComparison.OrdinalIgnoreCase)) ?? _entries.FirstOrDefault(e => e.Kind == "button" && e.Text.IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0) ?? Find(text);
            if (hit == null) return false;
            Input.Click(hit.Rect.center);
            return true;
        }

        /// <summary>One line per entry; textures only when asked, as solid fills make up most of them.</summary>
        public static IEnumerable<string> Dump(bool textures = false) =>
            _entries.Where(e => textures || e.Kind != "texture").Select(e => e.ToString()).ToList();

        internal static void Begin() => _building = new List<Entry>();

        internal static void Add(string kind, string text, Rect rect) => _building?.Add(new Entry { Kind = kind, Text = text, Rect = rect });

        internal static void End()
        {
            if (_building != null) _entries = _building;
            _building = null;
        }
    }
}

namespace System.Runtime.CompilerServices
{
    // The attribute is not in netstandard2.1; the compiler only needs one by this name.
    [AttributeUsage(AttributeTargets.Method, Inherited = false)]
    internal sealed class ModuleInitializerAttribute : Attribute { }
}
