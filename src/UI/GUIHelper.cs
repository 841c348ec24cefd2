/*
 * Decides whether keystrokes belong to a text field or a pause menu, gives clamped overlay scale
 * factors and a disposable scope that scales IMGUI drawing, and builds small generated textures.
 * It also draws a mouse cursor on top of IMGUI output. Generated textures share one static
 * dictionary keyed by a string of their parameters. Cleanup destroys them all, plus the cursor
 * texture when it is the drawn fallback. The cursor loads lazily on first draw: the game's own
 * cursor sprite is tried first, and a drawn arrow is the fallback. The drawing members change GUI
 * state and put back the GUI.color, matrix or depth they change.
 */
using System.Collections.Generic;
using System.Reflection;
using ItemRoulette.Configuration;
using RoR2.UI;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace ItemRoulette.UI;

public static class GUIHelper
{
    /// <summary>
    /// Shared by all texture builders; lookups also test the stored texture for null, so an entry
    /// destroyed elsewhere is rebuilt instead of returned.
    /// </summary>
    private static readonly Dictionary<string, Texture2D> _textureCache = [];

    /// <summary>
    /// Looked up once when the class is first used; if no such static field exists this stays null
    /// and the reflection check below is skipped.
    /// </summary>
    private static readonly FieldInfo _chatBoxInstanceField = typeof(ChatBox).GetField("instance",
        BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static);

    /// <summary>
    /// Returns true at the first sign that keystrokes are going elsewhere: chat, console, IMGUI
    /// keyboard focus, a selected input field in any event system, or an active pause screen. It
    /// returns false only when none applies.
    /// </summary>
    public static bool IsTypingOrInputBlocked()
    {
        // Checks if game is actively receiving input (e.g., typing in chat/console)
        if (ChatBox.IsActive)
        {
            return true;
        }

        if (_chatBoxInstanceField != null)
        {
            // Exceptions from reading the field are swallowed so the later checks still run.
            try
            {
                var instance = _chatBoxInstanceField.GetValue(null) as ChatBox;
                if (instance != null && instance.inputField != null && instance.inputField.isFocused)
                {
                    return true;
                }
            }
            catch { }
        }

        if (ConsoleWindow.instance != null && ConsoleWindow.instance.gameObject != null && ConsoleWindow.instance.gameObject.activeInHierarchy)
        {
            return true;
        }

        // Any IMGUI control holding keyboard focus has a nonzero id, and this covers text fields
        // drawn by this mod as well.
        if (GUIUtility.keyboardControl != 0)
        {
            return true;
        }

        var eventSystem = EventSystem.current;
        if (eventSystem != null && eventSystem.currentSelectedGameObject != null)
        {
            var selected = eventSystem.currentSelectedGameObject;
            if (selected.GetComponent<TMP_InputField>() != null || selected.GetComponent<InputField>() != null)
            {
                return true;
            }
        }

        // Every instance in this list gets the same selected-input-field test as
        // EventSystem.current, since a field may be selected in any of them.
        if (MPEventSystem.readOnlyInstancesList != null)
        {
            for (int i = 0; i < MPEventSystem.readOnlyInstancesList.Count; i++)
            {
                var mpEventSystem = MPEventSystem.readOnlyInstancesList[i];
                if (mpEventSystem != null && mpEventSystem.currentSelectedGameObject != null)
                {
                    var selected = mpEventSystem.currentSelectedGameObject;
                    if (selected.GetComponent<TMP_InputField>() != null || selected.GetComponent<InputField>() != null)
                    {
                        return true;
                    }
                }
            }
        }

        // An active pause screen blocks hotkeys even when no text field is focused.
        if (PauseScreenController.instancesList != null)
        {
            for (int i = 0; i < PauseScreenController.instancesList.Count; i++)
            {
                var pause = PauseScreenController.instancesList[i];
                if (pause != null && pause.gameObject != null && pause.gameObject.activeInHierarchy)
                {
                    return true;
                }
            }
        }

        return false;
    }

    /// <summary>
    /// A missing config entry counts as 1, and each result is clamped to 0.1..5. The base is
    /// clamped before multiplying, so UiScale 2 with UiScaleRoulette 3 gives 6, clamped to 5.
    /// </summary>
    public static float SafeUiScale => Mathf.Clamp(ModConfig.UiScale?.Value ?? 1f, 0.1f, 5f);
    public static float SafeRouletteScale => Mathf.Clamp(SafeUiScale * (ModConfig.UiScaleRoulette?.Value ?? 1f), 0.1f, 5f);
    public static float SafeWindowsScale => Mathf.Clamp(SafeUiScale * (ModConfig.UiScaleWindows?.Value ?? 1f), 0.1f, 5f);
    public static float SafeToastsScale => Mathf.Clamp(SafeUiScale * (ModConfig.UiScaleToasts?.Value ?? 1f), 0.1f, 5f);

    /// <summary>
    /// Use with a using statement. Dispose puts back the matrix captured at construction, so nested
    /// scopes must be disposed in reverse order of creation. A default instance has _active false
    /// and does nothing.
    /// </summary>
    public readonly struct GuiScaleScope : System.IDisposable
    {
        private readonly Matrix4x4 _previousMatrix;
        private readonly bool _active;

        public GuiScaleScope(float scale, Vector2 pivot)
        {
            // A scale within 0.001 of 1, or not positive, leaves GUI.matrix untouched.
            if (Mathf.Abs(scale - 1f) > 0.001f && scale > 0.001f)
            {
                // Capture current matrix before modifying
                _previousMatrix = GUI.matrix;
                _active = true;
                // ScaleAroundPivot multiplies onto the current GUI.matrix, so nested scopes
                // compound.
                GUIUtility.ScaleAroundPivot(new Vector2(scale, scale), pivot);
            }
            else
            {
                // Assigned only because readonly fields must be set; Dispose ignores it when
                // inactive.
                _previousMatrix = Matrix4x4.identity;
                _active = false;
            }
        }

        public void Dispose()
        {
            if (_active)
            {
                GUI.matrix = _previousMatrix;
            }
        }
    }

    public static GuiScaleScope UseScale(float scale, Vector2 pivot)
    {
        return new GuiScaleScope(scale, pivot);
    }

    public static Texture2D GetSolidTexture(Color color)
    {
        // Channels are rounded to three decimals in the key, so 0.1231 and 0.1234 both become
        // 0.123 and share one texture.
        string key = $"solid_{color.r:F3}_{color.g:F3}_{color.b:F3}_{color.a:F3}";
        if (_textureCache.TryGetValue(key, out var tex) && tex != null)
        {
            return tex;
        }

        tex = new Texture2D(1, 1, TextureFormat.ARGB32, false);
        tex.SetPixel(0, 0, color);
        tex.Apply();
        _textureCache[key] = tex;
        return tex;
    }

    public static Texture2D CreateBorderedTexture(int width, int height, Color fill, Color border, int borderWidth = 2)
    {
        string key = $"border_{width}_{height}_{fill.GetHashCode()}_{border.GetHashCode()}_{borderWidth}";
        if (_textureCache.TryGetValue(key, out var tex) && tex != null)
        {
            return tex;
        }

        tex = new Texture2D(width, height, TextureFormat.ARGB32, false);
        var pixels = new Color[width * height];
        
        for (int y = 0; y < height; y++)
        {
            for (int x = 0; x < width; x++)
            {
                // A pixel is border when it is within borderWidth of any edge. With width 10 and
                // borderWidth 2, columns 0, 1, 8 and 9 are border and 2..7 are fill.
                bool isBorder = x < borderWidth || x >= width - borderWidth || y < borderWidth || y >= height - borderWidth;
                pixels[y * width + x] = isBorder ? border : fill;
            }
        }
        
        tex.SetPixels(pixels);
        tex.Apply();
        _textureCache[key] = tex;
        return tex;
    }

    /// <summary>
    /// Tints the built-in white texture with GUI.color. The side strips start below the top strip
    /// and are 2 * thickness shorter, so translucent corners are not drawn twice. A 100x50 rect
    /// with thickness 2 gives 100x2 top and bottom strips and 2x46 sides.
    /// </summary>
    public static void DrawBorder(Rect rect, Color color, int thickness = 2)
    {
        if (thickness <= 0) return;
        var prev = GUI.color;
        GUI.color = color;

        // Top
        GUI.DrawTexture(new Rect(rect.x, rect.y, rect.width, thickness), Texture2D.whiteTexture);
        // Bottom
        GUI.DrawTexture(new Rect(rect.x, rect.yMax - thickness, rect.width, thickness), Texture2D.whiteTexture);
        // Left
        GUI.DrawTexture(new Rect(rect.x, rect.y + thickness, thickness, rect.height - thickness * 2), Texture2D.whiteTexture);
        // Right
        GUI.DrawTexture(new Rect(rect.xMax - thickness, rect.y + thickness, thickness, rect.height - thickness * 2), Texture2D.whiteTexture);

        GUI.color = prev;
    }

    public static void DrawRect(Rect rect, Color color)
    {
        var prev = GUI.color;
        GUI.color = color;
        GUI.DrawTexture(rect, Texture2D.whiteTexture);
        GUI.color = prev;
    }

    /// <summary>
    /// The native cursor texture is the game's sprite texture, so only the drawn fallback is
    /// destroyed. Resetting the flag makes the next EnsureCursorLoaded search again.
    /// </summary>
    public static void Cleanup()
    {
        foreach (var kvp in _textureCache)
        {
            if (kvp.Value != null)
            {
                Object.Destroy(kvp.Value);
            }
        }
        _textureCache.Clear();

        if (_cursorTexture != null && !_isNativeCursorLoaded)
        {
            Object.Destroy(_cursorTexture);
        }
        _cursorTexture = null;
        _isNativeCursorLoaded = false;
    }

    public static Texture2D CreateDiagonalSplitTexture(int width, int height,
        Color bottomLeftColor, Color topRightColor, Color dividerColor, int dividerThickness = 2)
    {
        string key = $"split_{width}_{height}_{bottomLeftColor.GetHashCode()}_{topRightColor.GetHashCode()}_{dividerColor.GetHashCode()}_{dividerThickness}";
        if (_textureCache.TryGetValue(key, out var tex) && tex != null)
        {
            return tex;
        }

        tex = new Texture2D(width, height, TextureFormat.ARGB32, false);
        var pixels = new Color[width * height];

        for (int y = 0; y < height; y++)
        {
            for (int x = 0; x < width; x++)
            {
                // SetPixels fills rows bottom-up, so y = 0 is the bottom row. The sum x + y equals
                // height - 1 along the line from the top-left pixel towards the bottom-right.
                // Pixel (0,0) gives -(height - 1) and gets bottomLeftColor. The divider is every
                // pixel within dividerThickness of that line: for height 10 and thickness 2, x + y
                // from 7 to 11.
                int signedDist = x + y - (height - 1);
                int dist = Mathf.Abs(signedDist);

                if (dist <= dividerThickness)
                {
                    // Diagonal divider
                    pixels[y * width + x] = dividerColor;
                }
                else if (signedDist > 0)
                {
                    // Top-Right corner
                    pixels[y * width + x] = topRightColor;
                }
                else
                {
                    // Bottom-Left corner
                    pixels[y * width + x] = bottomLeftColor;
                }
            }
        }

        tex.SetPixels(pixels);
        tex.Apply();
        _textureCache[key] = tex;
        return tex;
    }

    public static Texture2D CreateDiagonalOverlayTexture(int width, int height,
        Color topRightColor, Color dividerColor, int dividerThickness = 2, float cutoffRatio = 0.5f)
    {
        string key = $"overlay_{width}_{height}_{topRightColor.GetHashCode()}_{dividerColor.GetHashCode()}_{dividerThickness}_{cutoffRatio:F2}";
        if (_textureCache.TryGetValue(key, out var tex) && tex != null)
        {
            return tex;
        }

        tex = new Texture2D(width, height, TextureFormat.ARGB32, false);
        var pixels = new Color[width * height];
        // Pixels below the line stay fully transparent, so whatever is drawn underneath shows
        // through.
        var clear = new Color(0f, 0f, 0f, 0f);
        // Sets where the line x + y = startY falls. For 64x64 and cutoff 0.5, round(64) - 1 = 63,
        // the same line as the split texture. A cutoff of 0.75 gives 95, moving the line towards
        // the top-right corner and leaving more of the texture transparent.
        int startY = Mathf.RoundToInt((width + height) * cutoffRatio) - 1;

        for (int y = 0; y < height; y++)
        {
            for (int x = 0; x < width; x++)
            {
                int signedDist = x + y - startY;
                int dist = Mathf.Abs(signedDist);

                if (dist <= dividerThickness)
                {
                    pixels[y * width + x] = dividerColor;
                }
                else if (signedDist > 0)
                {
                    pixels[y * width + x] = topRightColor;
                }
                else
                {
                    pixels[y * width + x] = clear;
                }
            }
        }

        tex.SetPixels(pixels);
        tex.Apply();
        _textureCache[key] = tex;
        return tex;
    }

    /// <summary>
    /// Holds either the game's sprite texture or the drawn fallback; the fields below describe how
    /// to draw it.
    /// </summary>
    private static Texture2D _cursorTexture;
    /// <summary>
    /// Normalised part of _cursorTexture to draw, since a native sprite may sit inside a larger
    /// atlas.
    /// </summary>
    private static Rect _cursorUv = new Rect(0f, 0f, 1f, 1f);
    /// <summary>
    /// Fraction of the cursor size that sits under the mouse point; zero puts the top-left corner
    /// there.
    /// </summary>
    private static Vector2 _cursorHotspot = Vector2.zero;
    private static float _cursorWidth = 24f;
    private static float _cursorHeight = 24f;
    /// <summary>
    /// True means _cursorTexture belongs to the game and must not be destroyed.
    /// </summary>
    private static bool _isNativeCursorLoaded = false;

    /// <summary>
    /// Returns early only once the native cursor is loaded. While the fallback is in use, every
    /// call searches for the native cursor again and switches to it once it appears. The fallback
    /// is built only the first time.
    /// </summary>
    public static void EnsureCursorLoaded()
    {
        if (_cursorTexture != null && _isNativeCursorLoaded) return;

        var previousTexture = _cursorTexture;
        if (TryLoadNativeRoR2Cursor())
        {
            if (previousTexture != null)
            {
                Object.Destroy(previousTexture);
            }
            _isNativeCursorLoaded = true;
            return;
        }

        if (_cursorTexture != null) return;
        _cursorTexture = CreateProceduralCursorTexture();
        _cursorUv = new Rect(0f, 0f, 1f, 1f);
        _cursorWidth = 24f;
        _cursorHeight = 24f;
        _cursorHotspot = Vector2.zero;
    }

    private static bool TryLoadNativeRoR2Cursor()
    {
        try
        {
            // Searches the loaded scene on every call; the first controller whose pointer object
            // has an Image with a textured sprite wins.
            var controllers = Object.FindObjectsOfType<RoR2.UI.CursorIndicatorController>();
            foreach (var controller in controllers)
            {
                if (controller != null && controller.mouseCursorSet.pointerObject != null)
                {
                    var image = controller.mouseCursorSet.pointerObject.GetComponentInChildren<UnityEngine.UI.Image>();
                    if (image != null && image.sprite != null && image.sprite.texture != null)
                    {
                        var sprite = image.sprite;
                        _cursorTexture = sprite.texture;
                        
                        // Extract UV rect
                        float tw = sprite.texture.width;
                        float th = sprite.texture.height;
                        var r = sprite.rect;
                        // Divides the sprite's pixel rect by the texture size. A 32x32 sprite at
                        // (64,0) in a 256x128 atlas gives (0.25, 0, 0.125, 0.25).
                        _cursorUv = new Rect(r.x / tw, r.y / th, r.width / tw, r.height / th);

                        // Extract visual size
                        float w = 24f;
                        float h = 24f;
                        // Prefers the laid-out RectTransform size, then the sprite's own size when
                        // at most 32 pixels wide, else 24. The clamp keeps the result in 18..26,
                        // so a 48x48 rect draws at 26x26.
                        if (image.rectTransform != null && image.rectTransform.rect.width > 0)
                        {
                            w = image.rectTransform.rect.width;
                            h = image.rectTransform.rect.height;
                        }
                        else if (r.width > 0f && r.width <= 32f)
                        {
                            w = r.width;
                            h = r.height;
                        }

                        _cursorWidth = Mathf.Clamp(w, 18f, 26f);
                        _cursorHeight = Mathf.Clamp(h, 18f, 26f);

                        // Native RoR2 cursor hotspot is default at top-left
                        _cursorHotspot = Vector2.zero;

                        return true;
                    }
                }
            }
        }
        catch { }
        return false;
    }

    /// <summary>
    /// The optional box limits drawing to when the mouse is over an area given in unscaled
    /// coordinates. Scale and pivot should match the GuiScaleScope used to draw that area.
    /// </summary>
    public static void DrawTopCursor(Rect? boundingBox = null, float scale = 1f, Vector2? pivot = null)
    {
        // Input.mousePosition has its origin at the bottom-left while IMGUI's y grows downward.
        // With Screen.height 1080, a mouse y of 100 becomes 980.
        var mp = new Vector2(Input.mousePosition.x, Screen.height - Input.mousePosition.y);

        if (boundingBox.HasValue)
        {
            var bb = boundingBox.Value;
            // Maps the box through the same scaling about the pivot that GuiScaleScope applies;
            // the pivot defaults to the box's top-left. Box (100,100,200,100) with scale 2 and
            // pivot (0,0) becomes (200,200,400,200).
            if (Mathf.Abs(scale - 1f) > 0.001f && scale > 0.001f)
            {
                var p = pivot ?? bb.position;
                bb = new Rect(
                    p.x + (bb.x - p.x) * scale,
                    p.y + (bb.y - p.y) * scale,
                    bb.width * scale,
                    bb.height * scale);
            }
            if (!bb.Contains(mp)) return;
        }

        EnsureCursorLoaded();
        if (_cursorTexture == null) return;

        // The matrix is reset to identity because mp is in raw screen pixels. The depth of -5000
        // sorts in front of GUI drawn at higher depths. Both are put back in finally even if
        // drawing throws.
        var prevMatrix = GUI.matrix;
        int prevDepth = GUI.depth;
        try
        {
            GUI.matrix = Matrix4x4.identity;
            GUI.depth = -5000;

            var cursorRect = new Rect(
                mp.x - _cursorHotspot.x * _cursorWidth,
                mp.y - _cursorHotspot.y * _cursorHeight,
                _cursorWidth,
                _cursorHeight);

            var prevColor = GUI.color;
            GUI.color = Color.white;
            GUI.DrawTextureWithTexCoords(cursorRect, _cursorTexture, _cursorUv);
            GUI.color = prevColor;
        }
        finally
        {
            GUI.depth = prevDepth;
            GUI.matrix = prevMatrix;
        }
    }

    private static Texture2D CreateProceduralCursorTexture()
    {
        // Drawn at _cursorWidth x _cursorHeight (24x24 for the fallback), so this texture is
        // scaled down when shown.
        int res = 28; // High-res resolution for crisp, smooth edges
        Texture2D tex = new Texture2D(res, res, TextureFormat.RGBA32, false);
        tex.filterMode = FilterMode.Point; // Keep pixel-art style crisp edges
        
        var pixels = new Color[res * res];
        // Pixels outside the arrow are never written below, so every pixel starts transparent.
        for (int i = 0; i < pixels.Length; i++)
        {
            pixels[i] = Color.clear;
        }

        // Classic arrow cursor coordinates (scaled to 28px)
        var arrowPoly = new Vector2[]
        {
            new Vector2(0f, 0f),
            new Vector2(0f, 21f),
            new Vector2(5.5f, 16.5f),
            new Vector2(9.5f, 25.5f),
            new Vector2(13f, 24f),
            new Vector2(9f, 15f),
            new Vector2(16f, 15f)
        };

        // Tests each pixel's centre against the polygon. Polygon y grows downward, so the flipped
        // row index puts the polygon's (0,0) tip at the texture's top-left, matching the zero
        // hotspot.
        for (int y = 0; y < res; y++)
        {
            for (int x = 0; x < res; x++)
            {
                Vector2 pt = new Vector2(x + 0.5f, y + 0.5f);
                if (IsPointInPolygon(pt, arrowPoly))
                {
                    // A pixel inside the arrow becomes outline when any of its eight neighbours
                    // one pixel away lies outside. The break and the !isEdge loop test stop at the
                    // first miss.
                    bool isEdge = false;
                    for (int dy = -1; dy <= 1 && !isEdge; dy++)
                    {
                        for (int dx = -1; dx <= 1; dx++)
                        {
                            if (!IsPointInPolygon(new Vector2(pt.x + dx, pt.y + dy), arrowPoly))
                            {
                                isEdge = true;
                                break;
                            }
                        }
                    }

                    // Fill: White cursor; Edge: Dark charcoal outline
                    // Note: Texture is stored bottom-up (0,0 is bottom-left)
                    // So y-coordinate is flipped: (res - 1 - y)
                    pixels[(res - 1 - y) * res + x] = isEdge ? new Color(0.1f, 0.12f, 0.15f, 0.95f) : new Color(0.85f, 0.88f, 0.92f, 1f);
                }
            }
        }

        tex.SetPixels(pixels);
        tex.Apply();
        return tex;
    }

    /// <summary>
    /// Even-odd ray casting. Each edge whose y-span straddles p.y, and that a horizontal ray to the
    /// right of p crosses, flips the result. Because the two y tests differ only when the
    /// endpoints' y values differ, horizontal edges are skipped and the division never divides by
    /// zero.
    /// </summary>
    private static bool IsPointInPolygon(Vector2 p, Vector2[] poly)
    {
        bool inside = false;
        for (int i = 0, j = poly.Length - 1; i < poly.Length; j = i++)
        {
            if (((poly[i].y > p.y) != (poly[j].y > p.y)) &&
                (p.x < (poly[j].x - poly[i].x) * (p.y - poly[i].y) / (poly[j].y - poly[i].y) + poly[i].x))
            {
                inside = !inside;
            }
        }
        return inside;
    }
}
