// Stand-in for Unity's colours and images (Color, ColorUtility, Texture, Texture2D, Sprite,
// ImageConversion): colours are real values; textures are blank placeholders that keep a size.
using System;
using System.Globalization;

namespace UnityEngine
{
    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public Color(float r, float g, float b) : this(r, g, b, 1f) { }

        public static Color white => new Color(1f, 1f, 1f);
        public static Color black => new Color(0f, 0f, 0f);
        public static Color gray => new Color(0.5f, 0.5f, 0.5f);
        public static Color red => new Color(1f, 0f, 0f);
        public static Color green => new Color(0f, 1f, 0f);
        public static Color blue => new Color(0f, 0f, 1f);
        public static Color yellow => new Color(1f, 0.92f, 0.016f);
        public static Color cyan => new Color(0f, 1f, 1f);
        public static Color magenta => new Color(1f, 0f, 1f);
        public static Color clear => new Color(0f, 0f, 0f, 0f);

        public static Color Lerp(Color x, Color y, float t)
        {
            t = Mathf.Clamp01(t);
            return new Color(x.r + (y.r - x.r) * t, x.g + (y.g - x.g) * t, x.b + (y.b - x.b) * t, x.a + (y.a - x.a) * t);
        }

        public static Color operator *(Color c, float f) => new Color(c.r * f, c.g * f, c.b * f, c.a * f);
        public static bool operator ==(Color x, Color y) => x.r == y.r && x.g == y.g && x.b == y.b && x.a == y.a;
        public static bool operator !=(Color x, Color y) => !(x == y);
        public override bool Equals(object o) => o is Color c && this == c;
        public override int GetHashCode() => (r, g, b, a).GetHashCode();
        public override string ToString() => $"RGBA({r:F3}, {g:F3}, {b:F3}, {a:F3})";
    }

    public static class ColorUtility
    {
        private static int Byte(float f) => (int)Math.Round(Mathf.Clamp01(f) * 255f);

        public static string ToHtmlStringRGB(Color c) => $"{Byte(c.r):X2}{Byte(c.g):X2}{Byte(c.b):X2}";
        public static string ToHtmlStringRGBA(Color c) => ToHtmlStringRGB(c) + Byte(c.a).ToString("X2");

        /// <summary>Reads #RGB, #RGBA, #RRGGBB, #RRGGBBAA and a few colour names.</summary>
        public static bool TryParseHtmlString(string html, out Color color)
        {
            color = default;
            if (string.IsNullOrEmpty(html)) return false;
            if (html[0] != '#')
            {
                // Fewer colour names are recognised than in Unity, which also accepts names such
                // as cyan and magenta.
                switch (html.ToLowerInvariant())
                {
                    case "white": color = Color.white; return true;
                    case "black": color = Color.black; return true;
                    case "red": color = Color.red; return true;
                    case "green": color = Color.green; return true;
                    case "blue": color = Color.blue; return true;
                    case "yellow": color = new Color(1f, 1f, 0f); return true;
                    case "grey": case "gray": color = Color.gray; return true;
                    default: return false;
                }
            }
            var hex = html.Substring(1);
            if (hex.Length == 3 || hex.Length == 4)
            {
                var wide = "";
                foreach (var ch in hex) wide += new string(ch, 2);
                hex = wide;
            }
            if (hex.Length != 6 && hex.Length != 8) return false;
            if (!uint.TryParse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var v)) return false;
            if (hex.Length == 6) v = (v << 8) | 0xFF;
            color = new Color((v >> 24) / 255f, ((v >> 16) & 0xFF) / 255f, ((v >> 8) & 0xFF) / 255f, (v & 0xFF) / 255f);
            return true;
        }
    }

    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5 }
    public enum FilterMode { Point, Bilinear, Trilinear }

    public class Texture : Object
    {
        public virtual int width { get; internal set; }
        public virtual int height { get; internal set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
    }

    public class Texture2D : Texture
    {
        private static Texture2D _white;

        public Texture2D(int width, int height) { this.width = width; this.height = height; }
        public Texture2D(int width, int height, TextureFormat format, bool mipChain) : this(width, height) { this.format = format; }

        public TextureFormat format { get; }

        public static Texture2D whiteTexture => _white != null ? _white : (_white = new Texture2D(4, 4) { name = "whiteTexture" });

        // Pixels are not kept: nothing in the stand-in reads them back.
        public void SetPixel(int x, int y, Color color) { }
        public void SetPixels(Color[] colors) { }
        public void Apply() { }
    }

    public static class ImageConversion
    {
        /// <summary>Accepts PNG data and takes the size from its header; the pixels are not decoded.</summary>
        public static bool LoadImage(Texture2D tex, byte[] data)
        {
            byte[] sig = { 0x89, (byte)'P', (byte)'N', (byte)'G' };
            if (tex == null || data == null || data.Length < 24) return false;
            for (int i = 0; i < sig.Length; i++) if (data[i] != sig[i]) return false;
            int BigEndian(int at) => (data[at] << 24) | (data[at + 1] << 16) | (data[at + 2] << 8) | data[at + 3];
            tex.width = BigEndian(16);
            tex.height = BigEndian(20);
            return true;
        }
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Vector2 pivot { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) =>
            new Sprite { texture = texture, rect = rect, pivot = pivot, name = texture?.name };
    }
}
