using System.Collections.Generic;
using ItemRoulette.Core;
using UnityEngine;

namespace ItemRoulette.UI;

/// <summary>
/// Shared helpers for ItemRoulette menus: themed drawing and a reference-counted
/// bootstrap UI cursor shared by every menu.
/// </summary>
public static class UiCommon
{
    // ----------------------------------------------------------------
    // Drawing
    // ----------------------------------------------------------------

    public static void DrawRect(Rect rect, Color color)
    {
        var prev = GUI.color;
        GUI.color = color;
        GUI.DrawTexture(rect, Texture2D.whiteTexture);
        GUI.color = prev;
    }

    public static void DrawBorder(Rect rect, Color color, int thickness = 1)
    {
        if (thickness <= 0) return;
        var prev = GUI.color;
        GUI.color = color;
        GUI.DrawTexture(new Rect(rect.x, rect.y, rect.width, thickness), Texture2D.whiteTexture);
        GUI.DrawTexture(new Rect(rect.x, rect.yMax - thickness, rect.width, thickness), Texture2D.whiteTexture);
        GUI.DrawTexture(new Rect(rect.x, rect.y + thickness, thickness, rect.height - thickness * 2), Texture2D.whiteTexture);
        GUI.DrawTexture(new Rect(rect.xMax - thickness, rect.y + thickness, thickness, rect.height - thickness * 2), Texture2D.whiteTexture);
        GUI.color = prev;
    }

    /// <summary>Center ticker needle drawn across a reel viewport.</summary>
    public static void DrawCenterNeedle(float centerX, float vpY, float vpH)
    {
        var c = new Color(1f, 0.82f, 0.12f, 1f);
        DrawRect(new Rect(centerX - 1f, vpY, 2f, vpH), c);
        DrawRect(new Rect(centerX - 4f, vpY, 8f, 2f), c);
        DrawRect(new Rect(centerX - 2f, vpY + 2f, 4f, 2f), c);
        DrawRect(new Rect(centerX - 2f, vpY + vpH - 4f, 4f, 2f), c);
        DrawRect(new Rect(centerX - 4f, vpY + vpH - 2f, 8f, 2f), c);
    }

    public static void DrawProgressBar(Rect barRect, float progress, Color fillColor, Color borderColor, string label, GUIStyle style)
    {
        DrawRect(barRect, new Color(0.05f, 0.07f, 0.11f, 0.96f));
        var fillW = Mathf.Max(0f, (barRect.width - 4f) * Mathf.Clamp01(progress));
        DrawRect(new Rect(barRect.x + 2f, barRect.y + 2f, fillW, barRect.height - 4f), fillColor);
        DrawBorder(barRect, borderColor, 1);
        if (style != null && !string.IsNullOrEmpty(label))
        {
            var prev = style.normal.textColor;
            var shadow = new Rect(barRect.x + 1f, barRect.y + 1f, barRect.width, barRect.height);
            style.normal.textColor = new Color(0f, 0f, 0f, 0.85f);
            GUI.Label(shadow, label, style);
            style.normal.textColor = Color.white;
            GUI.Label(barRect, label, style);
            style.normal.textColor = prev;
        }
    }

    // ----------------------------------------------------------------
    // Bootstrap cursor (reference counted, shared across menus)
    // ----------------------------------------------------------------

    private static readonly HashSet<object> _cursorRequesters = new HashSet<object>();
    private static readonly CursorCapture _cursorCapture = new CursorCapture();

    public static void AcquireCursor(object requester)
    {
        if (requester == null) return;
        if (_cursorRequesters.Add(requester) && _cursorRequesters.Count == 1)
            _cursorCapture.Capture();
    }

    public static void ReleaseCursor(object requester)
    {
        if (requester == null) return;
        if (_cursorRequesters.Remove(requester) && _cursorRequesters.Count == 0)
            _cursorCapture.Release();
    }

    public static void ClearAllCursorRequesters()
    {
        _cursorRequesters.Clear();
        _cursorCapture.Release();
    }

    /// <summary>
    /// Bootstrap pointer drawn at the very top of the GUI stack. Optionally pass the
    /// menu bounding box.
    /// </summary>
    public static void DrawTopCursor(Rect? boundingBox = null)
    {
        GUIHelper.DrawTopCursor(boundingBox);
    }

    // ----------------------------------------------------------------
    // Escape / pause-suppression helpers (shared across menus)
    // ----------------------------------------------------------------

    private static float _lastEscapeCloseTime = -10f;

    /// <summary>Call immediately after closing a menu via Escape to arm pause-screen suppression.</summary>
    public static void NotifyEscapeClosed()
    {
        _lastEscapeCloseTime = Time.unscaledTime;
    }

    /// <summary>
    /// True when any mod UI menu (CasinoRouletteUI, AdminMenuUI, NotificationJournalUI) is
    /// currently open.
    /// </summary>
    public static bool IsAnyMenuOpen()
    {
        if (CasinoRouletteUI.IsOpen) return true;
        if (AdminMenuUI.Instance != null && AdminMenuUI.Instance.IsOpen) return true;
        if (NotificationJournalUI.IsOpen) return true;
        return false;
    }

    /// <summary>
    /// True when any menu is open OR the most recent Escape close was less than 0.3 s ago.
    /// The short grace window absorbs the race between Escape-Close and the game's own
    /// Back->Pause transition within the same frame.
    /// </summary>
    public static bool ShouldSuppressPauseScreen()
    {
        if (IsAnyMenuOpen()) return true;
        if (Time.unscaledTime - _lastEscapeCloseTime < 0.3f) return true;
        return false;
    }

    /// <summary>Force-close every mod UI menu.</summary>
    public static void CloseOpenMenus()
    {
        if (CasinoRouletteUI.IsOpen)
            CasinoRouletteUI.Instance?.Close();
        if (AdminMenuUI.Instance != null && AdminMenuUI.Instance.IsOpen)
            AdminMenuUI.Instance.SetOpen(false);
        if (NotificationJournalUI.IsOpen)
            NotificationJournalUI.Instance?.SetOpen(false);
        NotifyEscapeClosed();
    }

    /// <summary>Releases any outstanding cursor requests and cleans up <see cref="GUIHelper"/>.</summary>
    public static void Cleanup()
    {
        ClearAllCursorRequesters();
        GUIHelper.Cleanup();
    }

    // ----------------------------------------------------------------
    // Shared toast state
    // ----------------------------------------------------------------

    /// <summary>
    /// Lightweight status toast. Holds a message + remaining timer and draws a
    /// short fade-out pill below an anchor rect.
    /// </summary>
    public class ToastState
    {
        public string Message { get; private set; } = "";
        public Color Color { get; private set; } = Color.white;
        public float Timer { get; private set; }

        public void Show(string message, Color color, float duration = 3.5f)
        {
            Message = message;
            Color = color;
            Timer = duration;
        }

        public void Update(float unscaledDeltaTime)
        {
            if (Timer > 0f) Timer -= unscaledDeltaTime;
        }

        public void Draw(Rect anchorRect, float yOffset, GUIStyle style, float maxToastWidth = 560f)
        {
            if (Timer <= 0f || string.IsNullOrEmpty(Message)) return;

            var alpha = Mathf.Clamp01(Timer / 0.5f);
            var toastW = Mathf.Min(anchorRect.width, maxToastWidth);
            var toastH = 24f;
            var toastX = anchorRect.x + (anchorRect.width - toastW) / 2f;
            var toastY = anchorRect.yMax + yOffset;
            var toastRect = new Rect(toastX, toastY, toastW, toastH);

            var bgColor = new Color(0.06f, 0.08f, 0.12f, 0.92f * alpha);
            var borderColor = new Color(Color.r, Color.g, Color.b, 0.95f * alpha);
            var textColor = new Color(Color.r, Color.g, Color.b, alpha);

            UiCommon.DrawRect(toastRect, bgColor);
            UiCommon.DrawBorder(toastRect, borderColor, 1);

            var prevColor = style.normal.textColor;
            style.normal.textColor = textColor;
            GUI.Label(toastRect, Message, style);
            style.normal.textColor = prevColor;
        }
    }
}
