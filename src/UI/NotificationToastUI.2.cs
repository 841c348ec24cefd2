/*
 * Draws the currently active notification toasts as a stack that grows upward from near the
 * bottom-left of the screen. It draws only while a run exists and the first HUD is active. Update
 * advances NotificationManager's toast timers each frame, and OnGUI draws a snapshot of them,
 * fading each toast by its Alpha and shifting it sideways by its SlideOffset. Two static helpers
 * map categories to icons and localised names, and the journal window also uses the name helper.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using RoR2;
using RoR2.UI;
using ItemRoulette.Core;

namespace ItemRoulette.UI
{
    public class NotificationToastUI : MonoBehaviour
    {
        public static NotificationToastUI Instance { get; private set; }

        private GUIStyle _badgeStyle;
        private GUIStyle _contentStyle;

        private void Awake() => Instance = this;

        private void OnDestroy()
        {
            // The identity check stops a later instance from being unregistered when an older one
            // is destroyed.
            if (Instance == this) Instance = null;
        }

        private void Update()
        {
            // Unscaled delta time keeps toasts timing out while the game's time scale is slowed or
            // zero.
            NotificationManager.UpdateActiveToasts(Time.unscaledDeltaTime);
        }

        private void InitStyles()
        {
            // Both styles are built together on the first drawing pass, because GUI.skin can only
            // be read inside OnGUI.
            if (_badgeStyle != null) return;

            _badgeStyle = new GUIStyle(GUI.skin.label)
            {
                fontSize = 10,
                fontStyle = FontStyle.Bold,
                alignment = TextAnchor.MiddleLeft,
                richText = true,
                normal = { textColor = new Color(0.65f, 0.72f, 0.82f, 0.9f) }
            };

            _contentStyle = new GUIStyle(GUI.skin.label)
            {
                fontSize = 11,
                fontStyle = FontStyle.Normal,
                alignment = TextAnchor.MiddleLeft,
                wordWrap = true,
                richText = true,
                normal = { textColor = Color.white }
            };
        }

        private void OnGUI()
        {
            try { OnGUIInternal(); }
            catch (Exception ex) { Debug.LogWarning($"[ItemRoulette] Exception in NotificationToastUI.OnGUI: {ex}"); }
        }

        private void OnGUIInternal()
        {
            if (Run.instance == null) return;
            // Only the first registered HUD is checked, and toasts are hidden when there is no HUD
            // or it is inactive.
            if (HUD.readOnlyInstanceList == null || HUD.readOnlyInstanceList.Count == 0) return;

            HUD hud = HUD.readOnlyInstanceList[0];
            if (hud == null || !hud.gameObject.activeInHierarchy) return;

            InitStyles();

            List<ActiveToast> snapshot = NotificationManager.GetActiveToastsSnapshot();
            if (snapshot.Count == 0) return;

            float marginX = 24f;
            float baseHY = Screen.height - 180f;
            // Width is 28% of the screen, clamped to 380-480 px. For example, 1920 gives 537.6,
            // which becomes 480, and 1280 gives 358.4, which becomes 380.
            float width = Mathf.Clamp(Screen.width * 0.28f, 380f, 480f);
            float rowGap = 6f;

            float startPosY = baseHY;

            for (int i = 0; i < snapshot.Count; i++)
            {
                ActiveToast toast = snapshot[i];
                float alpha = toast.Alpha;
                // Nearly invisible toasts are skipped and take up no space in the stack.
                if (alpha <= 0.01f) continue;

                string message = toast.Entry.Message;
                float msgHeight = _contentStyle.CalcHeight(new GUIContent(message), width - 28f);
                float rowHeight = Mathf.Max(38f, 18f + msgHeight + 4f);

                // Each toast is placed above the previous one, so the first entry in the snapshot
                // sits lowest. On a 1080 px screen, a 38 px toast spans 862-900 and the next one
                // ends at 856.
                startPosY -= rowHeight;

                // SlideOffset moves the toast only horizontally, and its vertical slot stays
                // fixed.
                Rect rect = new Rect(marginX + toast.SlideOffset, startPosY, width, rowHeight);
                startPosY -= rowGap;

                // Background
                Color bgColor = new Color(0.05f, 0.07f, 0.11f, 0.94f * alpha);
                // Every colour's alpha is multiplied by the toast's alpha, so the background,
                // accent and border fade together.
                GUIHelper.DrawRect(rect, bgColor);

                // Left Category Color Border Accent
                Color accentColor = new Color(toast.Entry.AccentColor.r, toast.Entry.AccentColor.g, toast.Entry.AccentColor.b, 0.98f * alpha);
                GUIHelper.DrawRect(new Rect(rect.x, rect.y, 4f, rect.height), accentColor);

                // Outline border
                Color borderColor = new Color(toast.Entry.AccentColor.r * 0.7f, toast.Entry.AccentColor.g * 0.7f, toast.Entry.AccentColor.b * 0.7f, 0.35f * alpha);
                GUIHelper.DrawBorder(rect, borderColor);

                string catIcon = GetCategoryIcon(toast.Entry.Category);
                string catName = GetCategoryNameSafe(toast.Entry.Category);
                
                string serverTxt = Localization.Get("ITEMROULETTE_INITIATOR_SERVER");
                string initiatorStr = !string.IsNullOrEmpty(toast.Entry.Initiator) ? toast.Entry.Initiator : serverTxt;
                // The server label is grey, and any other initiator is blue.
                string initColor = string.Equals(initiatorStr, serverTxt, StringComparison.OrdinalIgnoreCase) ? "#94A3B8" : "#38BDF8";

                string badgeString = $"<color=#{ColorUtility.ToHtmlStringRGB(toast.Entry.AccentColor)}>{catIcon} {catName}</color>  <color=#64748B>•</color>  <color=#94A3B8>[{toast.Entry.TimeFormatted} | {toast.Entry.StageFormatted} | <color={initColor}>{initiatorStr}</color>]</color>";
                
                GUI.Label(new Rect(rect.x + 12f, rect.y + 4f, width - 20f, 15f), badgeString, _badgeStyle);
                GUI.Label(new Rect(rect.x + 12f, rect.y + 19f, width - 20f, rowHeight - 22f), message, _contentStyle);
            }
        }

        /// <summary>
        /// Category values with no case of their own fall back to the info symbol.
        /// </summary>
        public static string GetCategoryIcon(NotificationCategory category)
        {
            switch (category)
            {
                case NotificationCategory.Roulette: return "🎰";
                case NotificationCategory.Casino: return "★";
                case NotificationCategory.Chaos: return "🎲";
                case NotificationCategory.Reward: return "📦";
                case NotificationCategory.Curse: return "☠";
                default: return "ℹ";
            }
        }

        public static string GetCategoryNameSafe(NotificationCategory category)
        {
            switch (category)
            {
                case NotificationCategory.Roulette: return Localization.Get("ITEMROULETTE_CAT_ROULETTE");
                case NotificationCategory.Casino: return Localization.Get("ITEMROULETTE_CAT_CASINO");
                case NotificationCategory.Chaos: return Localization.Get("ITEMROULETTE_CAT_CHAOS");
                case NotificationCategory.Reward: return Localization.Get("ITEMROULETTE_CAT_REWARD");
                // Curse entries are labelled with the calamity token, and unmatched categories use
                // the generic event token.
                case NotificationCategory.Curse: return Localization.Get("ITEMROULETTE_CAT_CALAMITY");
                default: return Localization.Get("ITEMROULETTE_CAT_EVENT");
            }
        }
    }
}
