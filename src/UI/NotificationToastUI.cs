/*
 * Draws the currently active notices as a stack of fading, sliding cards in the lower left of the
 * screen. Update advances the toast timers in NotificationManager every frame. OnGUI reads the
 * active toasts and draws them from the bottom upward, and draws nothing when there is no run or
 * no active HUD. Two static helpers map a category to its icon and to its localized name, and the
 * journal window reuses the name helper for its badges.
 */
using System;
using UnityEngine;
using RoR2;
using ItemRoulette.Core;

namespace ItemRoulette.UI
{
    public class NotificationToastUI : MonoBehaviour
    {
        /// <summary>
        /// Follows the same rule as the journal: the last Awake wins, and OnDestroy clears only its
        /// own reference.
        /// </summary>
        public static NotificationToastUI Instance { get; private set; }

        private GUIStyle _badgeStyle;
        private GUIStyle _contentStyle;

        private void Awake()
        {
            Instance = this;
        }

        private void OnDestroy()
        {
            if (Instance == this)
                Instance = null;
        }

        private void Update()
        {
            // Advances toasts on unscaled time, whether or not they are drawn
            NotificationManager.UpdateActiveToasts(Time.unscaledDeltaTime);
        }

        private void InitStyles()
        {
            // GUI.skin is only valid inside OnGUI, so the styles are built on the first draw.
            // _badgeStyle acts as the built flag.
            if (_badgeStyle != null)
                return;

            _badgeStyle = new GUIStyle(GUI.skin.label)
            {
                fontSize = 10,
                fontStyle = FontStyle.Bold,
                alignment = TextAnchor.MiddleLeft,
                richText = true,
                normal = { textColor = new Color(0.65f, 0.72f, 0.82f, 0.90f) }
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
            try
            {
                if (Run.instance == null)
                    return;
                // Toasts are hidden while the first HUD in the list is missing or inactive. Their
                // timers still advance in Update during that time.
                if (RoR2.UI.HUD.readOnlyInstanceList == null || RoR2.UI.HUD.readOnlyInstanceList.Count == 0)
                    return;
                RoR2.UI.HUD localHud = RoR2.UI.HUD.readOnlyInstanceList[0];
                if (localHud == null || !localHud.gameObject.activeInHierarchy)
                    return;

                InitStyles();

                var activeToasts = NotificationManager.GetActiveToastsSnapshot();
                if (activeToasts.Count == 0)
                    return;

                float toastMarginX = 24f;
                // The stack grows upward from 180 pixels above the bottom of the screen. The same
                // point is passed to UseScale as the pivot.
                float toastBottomReserve = Screen.height - 180f;

                using (GUIHelper.UseScale(GUIHelper.SafeToastsScale, new Vector2(toastMarginX, toastBottomReserve)))
                {
                    // The width is 28% of the screen, clamped to 380–480. A 1920-wide screen gives
                    // 537.6, clamped to 480; a 1280-wide screen gives 358.4, raised to 380.
                    float cardWidth = Mathf.Clamp(Screen.width * 0.28f, 380f, 480f);
                    float entryGap = 6f;
                    float currentBottomY = toastBottomReserve;

                    // Index 0 is placed lowest, and each later toast goes above it. Example on a
                    // screen of height H, with heights 38 then 52: the first card's top is at H -
                    // 218, and after the 6-pixel gap the second card's top is at H - 276.
                    for (int i = 0; i < activeToasts.Count; i++)
                    {
                        ActiveToast toast = activeToasts[i];
                        float a = toast.Alpha;
                        // Nearly invisible toasts are skipped without taking space, so the toasts
                        // above move down as one fades out.
                        if (a <= 0.01f)
                            continue;

                        string bodyText = toast.Entry.Message;
                        float bodyHeight = _contentStyle.CalcHeight(new GUIContent(bodyText), cardWidth - 28f);
                        // Uses the same height rule as journal cards: 18 for the badge line, 4 for
                        // padding, and a minimum of 38.
                        float totalH = Mathf.Max(38f, 18f + bodyHeight + 4f);

                        currentBottomY -= totalH;

                        // SlideOffset shifts only x, so sliding never changes the stacking.
                        Rect cardRect = new Rect(toastMarginX + toast.SlideOffset, currentBottomY, cardWidth, totalH);
                        currentBottomY -= entryGap;

                        // Card Background
                        Color bgTranslucent = new Color(0.05f, 0.07f, 0.11f, 0.94f * a);
                        // Each color's alpha is multiplied by the toast's Alpha so the whole card
                        // fades together.
                        GUIHelper.DrawRect(cardRect, bgTranslucent);

                        // Accent Left Stripe
                        Color accentColor = new Color(toast.Entry.AccentColor.r, toast.Entry.AccentColor.g, toast.Entry.AccentColor.b, 0.98f * a);
                        GUIHelper.DrawRect(new Rect(cardRect.x, cardRect.y, 4f, cardRect.height), accentColor);

                        // Subtle border
                        Color borderColor = new Color(toast.Entry.AccentColor.r * 0.7f, toast.Entry.AccentColor.g * 0.7f, toast.Entry.AccentColor.b * 0.7f, 0.35f * a);
                        GUIHelper.DrawBorder(cardRect, borderColor, 1);

                        // Badge line with category icon, category name, timestamp, stage, and initiator
                        string catIcon = GetCategoryIcon(toast.Entry.Category);
                        string catName = GetCategoryNameSafe(toast.Entry.Category);
                        string serverInit = Localization.Get("ITEMROULETTE_INITIATOR_SERVER");
                        string displayName = !string.IsNullOrEmpty(toast.Entry.Initiator) ? toast.Entry.Initiator : serverInit;
                        string initHex = string.Equals(displayName, serverInit, StringComparison.OrdinalIgnoreCase) ? "#94A3B8" : "#38BDF8";
                        string badgeRich = "<color=#" + ColorUtility.ToHtmlStringRGB(toast.Entry.AccentColor) + ">" + catIcon + " " + catName + "</color>  <color=#64748B>•</color>  <color=#94A3B8>[" + toast.Entry.TimeFormatted + " | " + toast.Entry.StageFormatted + " | <color=" + initHex + ">" + displayName + "</color>]</color>";
                        GUI.Label(new Rect(cardRect.x + 12f, cardRect.y + 4f, cardRect.width - 20f, 15f), badgeRich, _badgeStyle);

                        // Main message text
                        GUI.Label(
                            new Rect(cardRect.x + 12f, cardRect.y + 19f, cardRect.width - 20f, totalH - 22f),
                            bodyText,
                            _contentStyle
                        );
                    }
                }
            }
            catch (Exception ex)
            {
                Debug.LogWarning($"[ItemRoulette] Exception in NotificationToastUI.OnGUI: {ex}");
            }
        }

        /// <summary>
        /// Any category without its own icon, such as All, gets the fallback.
        /// </summary>
        public static string GetCategoryIcon(NotificationCategory category)
        {
            return category switch
            {
                NotificationCategory.Roulette => "🎰",
                NotificationCategory.Casino => "★",
                NotificationCategory.Chaos => "🎲",
                NotificationCategory.Reward => "📦",
                NotificationCategory.Curse => "☠",
                _ => "ℹ"
            };
        }

        /// <summary>
        /// Curse uses the CALAMITY token. Any unlisted value, including All, falls back to the
        /// generic event token.
        /// </summary>
        public static string GetCategoryNameSafe(NotificationCategory category)
        {
            return category switch
            {
                NotificationCategory.Roulette => Localization.Get("ITEMROULETTE_CAT_ROULETTE"),
                NotificationCategory.Casino => Localization.Get("ITEMROULETTE_CAT_CASINO"),
                NotificationCategory.Chaos => Localization.Get("ITEMROULETTE_CAT_CHAOS"),
                NotificationCategory.Reward => Localization.Get("ITEMROULETTE_CAT_REWARD"),
                NotificationCategory.Curse => Localization.Get("ITEMROULETTE_CAT_CALAMITY"),
                _ => Localization.Get("ITEMROULETTE_CAT_EVENT")
            };
        }
    }
}
