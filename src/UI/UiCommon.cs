/*
 * Static helper shared by the overlay menus. The drawing helpers tint Texture2D.whiteTexture
 * through GUI.color or a GUIStyle text color and put the previous color back after drawing. A set
 * of requester objects captures the cursor when the first one arrives and releases it when the
 * last one leaves. The menu-state queries and CloseOpenMenus share an escape timestamp that
 * briefly suppresses the pause screen. UpdateSinglePlayerPause sets Time.timeScale to 0 while
 * anything is open and restores the saved scale afterwards, and Cleanup undoes the pause, the
 * cursor capture and the GUIHelper state together.
 */
using System.Collections.Generic;
using ItemRoulette.Configuration;
using ItemRoulette.Core;
using RoR2;
using UnityEngine;

namespace ItemRoulette.UI
{
    public static class UiCommon
    {
        /// <summary>
        /// Being a set, the same requester added twice counts once, so a single ReleaseCursor from
        /// that object undoes it.
        /// </summary>
        private static readonly HashSet<object> _cursorRequesters = new();
        private static readonly CursorCapture _cursorCapture = new();

        /// <summary>
        /// Starting at -10 keeps the 0.3 s suppression window in ShouldSuppressPauseScreen closed
        /// at startup, because unscaledTime minus -10 is at least 10.
        /// </summary>
        private static float _lastEscapeCloseTime = -10f;
        /// <summary>
        /// True only while timeScale is 0 because this class set it, which lets a restore run once
        /// and never touch a pause the game set itself.
        /// </summary>
        private static bool _pausedByUs;
        private static float _savedTimeScale = 1f;

        /// <summary>
        /// Holds a single message, and each Show replaces the current message, color and countdown.
        /// </summary>
        public class ToastState
        {
            public string Message { get; private set; } = "";
            public float Timer { get; private set; }
            public Color Color { get; private set; } = Color.white;

            public void Show(string message, Color color, float duration = 3.5f)
            {
                Message = message;
                Color = color;
                Timer = duration;
            }

            public void Update(float unscaledDeltaTime)
            {
                // The timer counts down in unscaled time, so a toast still expires while the game
                // is paused at timeScale 0.
                if (Timer > 0f)
                {
                    Timer -= unscaledDeltaTime;
                }
            }

            public void Draw(Rect anchorRect, float yOffset, GUIStyle style, float maxToastWidth = 560f)
            {
                if (Timer <= 0f || string.IsNullOrEmpty(Message))
                {
                    return;
                }

                // Opacity stays full until the last 0.5 s and then falls linearly: at Timer 0.25
                // the fade is 0.5, so the background alpha becomes 0.46.
                var fade = Mathf.Clamp01(Timer / 0.5f);
                // The toast is centered under the anchor, with its width capped: an anchor 800
                // wide at x 100 gives a width of 560 and x 220.
                var toastWidth = Mathf.Min(anchorRect.width, maxToastWidth);
                var toastHeight = 24f;
                var toastX = anchorRect.x + (anchorRect.width - toastWidth) / 2f;
                var toastY = anchorRect.yMax + yOffset;
                var toastRect = new Rect(toastX, toastY, toastWidth, toastHeight);
                var toastBg = new Color(0.06f, 0.08f, 0.12f, 0.92f * fade);
                var toastBorder = new Color(Color.r, Color.g, Color.b, 0.95f * fade);
                var toastText = new Color(Color.r, Color.g, Color.b, fade);
                DrawRect(toastRect, toastBg);
                DrawBorder(toastRect, toastBorder);
                // The style may be shared with other labels, so its text color is changed only for
                // this label and then put back.
                var previousColor = style.normal.textColor;
                style.normal.textColor = toastText;
                GUI.Label(toastRect, Message, style);
                style.normal.textColor = previousColor;
            }
        }

        public static void DrawRect(Rect rect, Color color)
        {
            // The white texture takes on the GUI.color tint, and restoring the color afterwards
            // keeps the tint from spreading to later GUI draws.
            var previousColor = GUI.color;
            GUI.color = color;
            GUI.DrawTexture(rect, Texture2D.whiteTexture);
            GUI.color = previousColor;
        }

        public static void DrawBorder(Rect rect, Color color, int thickness = 1)
        {
            if (thickness <= 0)
            {
                return;
            }

            var previousColor = GUI.color;
            GUI.color = color;
            GUI.DrawTexture(new Rect(rect.x, rect.y, rect.width, thickness), Texture2D.whiteTexture);
            GUI.DrawTexture(new Rect(rect.x, rect.yMax - thickness, rect.width, thickness), Texture2D.whiteTexture);
            // The side strips start below the top strip and are shortened by twice the thickness,
            // so translucent corners are not drawn twice: a height of 20 at thickness 1 gives
            // sides 18 tall starting at y+1.
            GUI.DrawTexture(new Rect(rect.x, rect.y + thickness, thickness, rect.height - thickness * 2), Texture2D.whiteTexture);
            GUI.DrawTexture(new Rect(rect.xMax - thickness, rect.y + thickness, thickness, rect.height - thickness * 2), Texture2D.whiteTexture);
            GUI.color = previousColor;
        }

        // Casino-style picker needle: full-height body with arrowheads cleanly bookending it
        // (no visible squared point). Gold for high contrast on all themes.
        public static void DrawCenterNeedle(float centerX, float vpY, float vpH)
        {
            var gold = new Color(1f, 0.82f, 0.12f, 1f);
            // The body is 2 px wide and centered on centerX, and each end stacks an 8 px and a 4
            // px strip, each 2 px tall, to form a stepped arrowhead.
            DrawRect(new Rect(centerX - 1f, vpY, 2f, vpH), gold);     // Body
            DrawRect(new Rect(centerX - 4f, vpY, 8f, 2f), gold);       // Top arrowhead wide
            DrawRect(new Rect(centerX - 2f, vpY + 2f, 4f, 2f), gold);   // Top arrowhead narrow
            DrawRect(new Rect(centerX - 2f, vpY + vpH - 4f, 4f, 2f), gold); // Bottom narrow
            DrawRect(new Rect(centerX - 4f, vpY + vpH - 2f, 8f, 2f), gold); // Bottom wide
        }

        public static void DrawProgressBar(Rect barRect, float progress, Color fillColor, Color borderColor, string label, GUIStyle style)
        {
            DrawRect(barRect, new Color(0.05f, 0.07f, 0.11f, 0.96f));
            // The fill is inset 2 px on each side and progress is clamped to 0–1: a bar 204 wide
            // at progress 0.5 fills 100 px.
            var fillWidth = Mathf.Max(0f, (barRect.width - 4f) * Mathf.Clamp01(progress));
            DrawRect(new Rect(barRect.x + 2f, barRect.y + 2f, fillWidth, barRect.height - 4f), fillColor);
            DrawBorder(barRect, borderColor, 1);

            if (style != null && !string.IsNullOrEmpty(label))
            {
                var previousColor = style.normal.textColor;

                // Black contrast shadow
                var shadowRect = new Rect(barRect.x + 1f, barRect.y + 1f, barRect.width, barRect.height);
                style.normal.textColor = new Color(0f, 0f, 0f, 0.85f);
                GUI.Label(shadowRect, label, style);

                // White label
                style.normal.textColor = Color.white;
                GUI.Label(barRect, label, style);

                // Restore color
                style.normal.textColor = previousColor;
            }
        }

        public static void AcquireCursor(object requester)
        {
            if (requester == null)
            {
                return;
            }

            var added = _cursorRequesters.Add(requester);
            // The cursor is captured only when the count goes from zero to one, because repeat
            // adds return false.
            if (added && _cursorRequesters.Count == 1)
            {
                _cursorCapture.Capture();
            }
        }

        public static void ReleaseCursor(object requester)
        {
            if (requester == null)
            {
                return;
            }

            var removed = _cursorRequesters.Remove(requester);
            // The cursor is released only when the last requester leaves, and removing an object
            // that was never added changes nothing.
            if (removed && _cursorRequesters.Count == 0)
            {
                _cursorCapture.Release();
            }
        }

        public static void ClearAllCursorRequesters()
        {
            // Every holder is dropped and the cursor is released unconditionally, even if nothing
            // held it.
            _cursorRequesters.Clear();
            _cursorCapture.Release();
        }

        public static void DrawTopCursor(Rect? boundingBox = null, float scale = 1f, Vector2? pivot = null)
        {
            GUIHelper.DrawTopCursor(boundingBox, scale, pivot);
        }

        public static void NotifyEscapeClosed()
        {
            _lastEscapeCloseTime = Time.unscaledTime;
        }

        public static bool IsAnyMenuOpen()
        {
            if (CasinoRouletteUI.IsOpen) return true;
            if (AdminMenuUI.Instance != null && AdminMenuUI.Instance.IsOpen) return true;
            if (NotificationJournalUI.IsOpen) return true;
            return false;
        }

        public static bool ShouldSuppressPauseScreen()
        {
            if (IsAnyMenuOpen()) return true;
            // An escape close at 12.0 still suppresses the pause screen at 12.2 but not at 12.35.
            if (Time.unscaledTime - _lastEscapeCloseTime < 0.3f) return true;
            return false;
        }

        public static void CloseOpenMenus()
        {
            // Each menu is checked and closed on its own, and the escape timestamp is set even if
            // none of them was open.
            if (CasinoRouletteUI.IsOpen)
            {
                CasinoRouletteUI.Instance?.Close();
            }

            if (AdminMenuUI.Instance != null && AdminMenuUI.Instance.IsOpen)
            {
                AdminMenuUI.Instance.SetOpen(false);
            }

            if (NotificationJournalUI.IsOpen)
            {
                NotificationJournalUI.Instance?.SetOpen(false);
            }

            NotifyEscapeClosed();
        }

        public static bool IsAnyRouletteOrMenuOpen()
        {
            // Wider than IsAnyMenuOpen: it also counts the banner and a spin in progress, so the
            // game stays paused for those as well.
            if (CasinoRouletteUI.IsOpen || CasinoRouletteUI.IsBannerActive) return true;
            if (AdminMenuUI.Instance != null && AdminMenuUI.Instance.IsOpen) return true;
            if (NotificationJournalUI.IsOpen) return true;
            if (RouletteUI.Instance != null && RouletteUI.Instance.IsSpinningOrBannerOpen) return true;
            return false;
        }

        public static void UpdateSinglePlayerPause()
        {
            // The pause applies only when the config entry exists and is on, a run exists, and the
            // game is single-player; otherwise any pause this class set is undone.
            if (ModConfig.PauseGameWhileOpen == null ||
                !ModConfig.PauseGameWhileOpen.Value ||
                !Run.instance ||
                !RoR2Application.isInSinglePlayer)
            {
                if (_pausedByUs)
                {
                    RestoreSinglePlayerPause();
                }
                return;
            }

            bool isOpen = IsAnyRouletteOrMenuOpen();

            if (isOpen && !_pausedByUs)
            {
                // Do not tamper if the game is already paused
                if (RoR2.PauseManager.isPaused || Time.timeScale == 0f)
                {
                    return;
                }
                // The current scale is saved so the restore can return to it, for example 1.
                _savedTimeScale = Time.timeScale;
                Time.timeScale = 0f;
                _pausedByUs = true;
            }
            else if (!isOpen && _pausedByUs)
            {
                // Do not restore if the user opened the game's own pause menu while our UI was open
                if (RoR2.PauseManager.isPaused)
                {
                    return; // Do not restore
                }
                RestoreSinglePlayerPause();
            }
        }

        public static void RestoreSinglePlayerPause()
        {
            if (_pausedByUs)
            {
                // The scale is restored only if it is still 0, leaving any scale set elsewhere
                // alone. A saved value of 0 or less falls back to 1, and the flag is cleared
                // either way.
                if (Time.timeScale == 0f)
                {
                    Time.timeScale = _savedTimeScale > 0f ? _savedTimeScale : 1f;
                }
                _pausedByUs = false;
            }
        }

        public static void Cleanup()
        {
            RestoreSinglePlayerPause();
            ClearAllCursorRequesters();
            GUIHelper.Cleanup();
        }
    }
}
