/*
 * Draws a draggable, scaled journal window with IMGUI that lists archived notices from
 * NotificationManager, newest at the top, filtered by the selected category tab. Update toggles
 * the window with the configured hotkey and sends Escape to UiCommon.CloseOpenMenus. SetOpen is
 * the only place that changes _isOpen, and it pairs each cursor acquire with a release. Each OnGUI
 * pass fetches the archive once and uses it for the stats line, the tab counts and the filtered
 * list, so all three agree within that pass. Window position, drag state, active filter and scroll
 * offset are kept in fields, so they persist between openings.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using RoR2;
using ItemRoulette.Core;
using ItemRoulette.Configuration;

namespace ItemRoulette.UI
{
    public class NotificationJournalUI : MonoBehaviour
    {
        /// <summary>
        /// Set by the most recent Awake. OnDestroy clears it only if it still points at the
        /// component being destroyed, so a newer instance keeps its reference.
        /// </summary>
        public static NotificationJournalUI Instance { get; private set; }

        /// <summary>
        /// Reports false when no instance exists, so callers need no null check.
        /// </summary>
        public static bool IsOpen => Instance != null && Instance._isOpen;

        private bool _isOpen = false;
        private Rect _windowRect = new Rect(120f, 100f, 740f, 540f);
        /// <summary>
        /// Centering runs once. After that the window keeps its dragged position when it is closed
        /// and reopened.
        /// </summary>
        private bool _isWindowPosInitialized = false;

        /// <summary>
        /// On MouseDown the drag records the screen mouse position and the window position. Each
        /// later event places the window at that start position plus the total mouse delta, so
        /// small per-frame errors never build up.
        /// </summary>
        private bool _isDragging = false;
        private Vector2 _dragMouseStart = Vector2.zero;
        private Vector2 _dragWindowStart = Vector2.zero;
        /// <summary>
        /// The Chaos filter also shows Curse entries, by the rule shared between OnGUI and
        /// CountCategory.
        /// </summary>
        private NotificationCategory _activeFilter = NotificationCategory.All;
        private Vector2 _scrollPosition = Vector2.zero;

        // Styles
        private GUIStyle _winHeaderStyle;
        private GUIStyle _badgeStyle;
        private GUIStyle _entryStyle;
        private GUIStyle _tabBtnStyle;
        private GUIStyle _emptyHintStyle;

        private void Awake()
        {
            Instance = this;
        }

        private void OnDestroy()
        {
            if (Instance == this)
                Instance = null;
        }

        /// <summary>
        /// Returns early when the state is unchanged, so the cursor is acquired or released once
        /// per transition and the click sound does not repeat.
        /// </summary>
        public void SetOpen(bool open)
        {
            if (_isOpen == open)
                return;

            _isOpen = open;
            // Runs on both opening and closing. The null-conditional passes null when there is no
            // local master.
            CasinoRouletteUI.SuppressPlayerButtons(PlayerUtil.GetLocalMaster()?.playerCharacterMasterController);

            if (_isOpen)
            {
                UiCommon.AcquireCursor(this);

                // Centers the window on the first opening only.
                EnsureWindowPosition();

                PlaySound("Play_UI_menuClick");
            }
            else
            {
                UiCommon.ReleaseCursor(this);
                // Cancels any drag in progress so that reopening does not resume it from a stale
                // start point.
                _isDragging = false;

                PlaySound("Play_UI_menuClick");
            }
        }

        public void Toggle()
        {
            SetOpen(!_isOpen);
        }

        private void EnsureWindowPosition()
        {
            if (!_isWindowPosInitialized)
            {
                // Centers using the scaled size. Example: a 1920x1080 screen at scale 1 gives
                // (1920-740)/2 = 590 and (1080-540)/2 = 270. If the scaled window is larger than
                // the screen, the position floors at 20 and 30.
                float scale = GUIHelper.SafeWindowsScale;
                float scaledWidth = _windowRect.width * scale;
                float scaledHeight = _windowRect.height * scale;

                float defaultX = Mathf.Max(20f, (Screen.width - scaledWidth) / 2f);
                float defaultY = Mathf.Max(30f, (Screen.height - scaledHeight) / 2f);
                _windowRect.position = new Vector2(defaultX, defaultY);
                _isWindowPosInitialized = true;
            }
        }

        private void Update()
        {
            // The hotkey is ignored while GUIHelper reports typing or blocked input, so typing
            // that key into a text field does not toggle the window.
            if (Input.GetKeyDown(ModConfig.NotificationJournalHotkeyKey) && !GUIHelper.IsTypingOrInputBlocked())
            {
                Toggle();
            }

            // Allow Escape to close
            if (_isOpen && Input.GetKeyDown(KeyCode.Escape))
            {
                // Escape is checked only while the window is open, and it closes through
                // UiCommon.CloseOpenMenus instead of SetOpen. Both checks run in the same frame,
                // so if the hotkey is set to Escape the window toggles and this call also runs.
                UiCommon.CloseOpenMenus();
            }
        }

        private void InitStyles()
        {
            // GUI.skin can only be used inside OnGUI, so the styles are built lazily from there.
            // _winHeaderStyle acts as the built flag, and all five styles are created together on
            // the first call.
            if (_winHeaderStyle != null)
                return;

            _winHeaderStyle = new GUIStyle(GUI.skin.label)
            {
                fontSize = 13,
                fontStyle = FontStyle.Bold,
                alignment = TextAnchor.MiddleLeft,
                richText = true,
                normal = { textColor = new Color(0.95f, 0.82f, 0.25f) }
            };

            _badgeStyle = new GUIStyle(GUI.skin.label)
            {
                fontSize = 10,
                fontStyle = FontStyle.Bold,
                alignment = TextAnchor.MiddleLeft,
                richText = true,
                normal = { textColor = new Color(0.65f, 0.75f, 0.88f) }
            };

            _entryStyle = new GUIStyle(GUI.skin.label)
            {
                fontSize = 11,
                fontStyle = FontStyle.Normal,
                alignment = TextAnchor.MiddleLeft,
                wordWrap = true,
                richText = true,
                normal = { textColor = Color.white }
            };

            _tabBtnStyle = new GUIStyle(GUI.skin.label)
            {
                fontSize = 11,
                fontStyle = FontStyle.Bold,
                alignment = TextAnchor.MiddleCenter,
                richText = true,
                normal = { textColor = Color.white }
            };

            _emptyHintStyle = new GUIStyle(GUI.skin.label)
            {
                fontSize = 12,
                fontStyle = FontStyle.Normal,
                alignment = TextAnchor.MiddleCenter,
                richText = true,
                normal = { textColor = new Color(0.6f, 0.65f, 0.75f) }
            };
        }

        private void HandleWindowDrag(Rect dragHandleRect)
        {
            Event e = Event.current;
            // Input.mousePosition has its origin at the bottom-left, so y is flipped to GUI's
            // top-left convention. Raw screen coordinates are used instead of e.mousePosition so
            // the delta is in screen pixels, matching the scaled size used for clamping.
            Vector2 currentMouse = new Vector2(Input.mousePosition.x, Screen.height - Input.mousePosition.y);

            // Only a left-button press inside the handle starts a drag. The event is marked used
            // so that the handle's own button does not also react to it.
            if (e.type == EventType.MouseDown && e.button == 0 && dragHandleRect.Contains(e.mousePosition))
            {
                _isDragging = true;
                _dragMouseStart = currentMouse;
                _dragWindowStart = _windowRect.position;
                e.Use();
            }
            else if (_isDragging && Input.GetMouseButton(0))
            {
                // While the button is held, the position updates on every event of the pass, not
                // only on MouseDrag. Movement therefore continues even after the pointer leaves
                // the handle.
                float scale = GUIHelper.SafeWindowsScale;
                float scaledWidth = _windowRect.width * scale;
                float scaledHeight = _windowRect.height * scale;

                Vector2 diff = currentMouse - _dragMouseStart;
                // Clamps against the scaled size so the whole window stays on screen. Example: a
                // 1920-wide screen with width 740 at scale 1.5 gives 1110, so x stays within 0 to
                // 810. A window wider than the screen is pinned to 0.
                float clampedX = Mathf.Clamp(_dragWindowStart.x + diff.x, 0, Mathf.Max(0, Screen.width - scaledWidth));
                float clampedY = Mathf.Clamp(_dragWindowStart.y + diff.y, 0, Mathf.Max(0, Screen.height - scaledHeight));
                _windowRect.position = new Vector2(clampedX, clampedY);

                if (e.type == EventType.MouseDrag)
                {
                    e.Use();
                }
            }
            else if (_isDragging)
            {
                // Ends the drag when the button is no longer held or on MouseUp, which also
                // catches a release that no GUI event reported.
                if (!Input.GetMouseButton(0) || e.type == EventType.MouseUp)
                {
                    _isDragging = false;

                    if (e.type == EventType.MouseUp)
                        e.Use();
                }
            }
        }

        private bool DrawUnifiedButton(Rect rect, string text, Color baseBg, Color baseBorder, Color textColor, int fontSize = 11, FontStyle fontStyle = FontStyle.Bold)
        {
            // On hover, the fill blends 15% toward white and the border blends 30%.
            bool hover = rect.Contains(Event.current.mousePosition);
            Color bgColor = hover ? Color.Lerp(baseBg, Color.white, 0.15f) : baseBg;
            Color borderColor = hover ? Color.Lerp(baseBorder, Color.white, 0.30f) : baseBorder;

            GUIHelper.DrawRect(rect, bgColor);
            GUIHelper.DrawBorder(rect, borderColor, 1);

            // Every button shares _tabBtnStyle, so font size, style and color are reassigned on
            // each call before the label is drawn. Before InitStyles has run, no text is drawn.
            if (_tabBtnStyle != null)
            {
                _tabBtnStyle.fontSize = fontSize;
                _tabBtnStyle.fontStyle = fontStyle;
                _tabBtnStyle.normal.textColor = textColor;
                GUI.Label(rect, text, _tabBtnStyle);
            }

            // An invisible button laid over the painted rect provides click detection. It returns
            // true on the event where the click completes.
            return GUI.Button(rect, GUIContent.none, GUIStyle.none);
        }

        private void OnGUI()
        {
            try
            {
                // Nothing is drawn while the window is closed or when no run is active.
                if (!_isOpen || Run.instance == null)
                    return;
                InitStyles();

                EnsureWindowPosition();

                float scale = GUIHelper.SafeWindowsScale;

                // The rects below use the 740x540 layout size, and GUIHelper.UseScale applies the
                // scale with the window position as its pivot.
                using (GUIHelper.UseScale(scale, _windowRect.position))
                {
                    // Background
                    GUIHelper.DrawRect(_windowRect, new Color(0.06f, 0.08f, 0.12f, 0.96f));
                    GUIHelper.DrawBorder(_windowRect, new Color(0.35f, 0.7f, 0.95f, 0.9f), 1);

                    // Header Title
                    GUI.Label(new Rect(_windowRect.x + 14f, _windowRect.y + 6f, _windowRect.width - 90f, 22f), Localization.Get("ITEMROULETTE_JOURNAL_TITLE"), _winHeaderStyle);

                    // Drag & Close Buttons
                    Rect dragHandleRect = new Rect(_windowRect.xMax - 62f, _windowRect.y + 5f, 26f, 22f);
                    // Handled before any button is drawn, so a MouseDown on the handle is consumed
                    // before the handle's own button can see it.
                    HandleWindowDrag(dragHandleRect);
                    bool dragHover = dragHandleRect.Contains(Event.current.mousePosition);
                    Color dragBg = _isDragging
                        ? new Color(0.20f, 0.45f, 0.70f, 0.95f)
                        : (dragHover ? new Color(0.22f, 0.28f, 0.38f, 0.95f) : new Color(0.14f, 0.17f, 0.24f, 0.92f));
                    Color dragBorder = _isDragging
                        ? new Color(0.40f, 0.85f, 0.95f, 1f)
                        : (dragHover ? new Color(0.45f, 0.80f, 0.95f, 0.9f) : new Color(0.38f, 0.45f, 0.58f, 0.80f));
                    Color dragText = _isDragging
                        ? Color.white
                        : (dragHover ? new Color(0.40f, 0.85f, 0.95f, 1f) : new Color(0.55f, 0.75f, 0.88f, 0.9f));
                    // The click result is ignored here; the handle reacts only through
                    // HandleWindowDrag.
                    DrawUnifiedButton(dragHandleRect, "✥", dragBg, dragBorder, dragText, 14, FontStyle.Bold);

                    Rect closeBtnRect = new Rect(_windowRect.xMax - 32f, _windowRect.y + 5f, 24f, 22f);
                    bool closeHover = closeBtnRect.Contains(Event.current.mousePosition);
                    Color closeBg = closeHover ? new Color(0.70f, 0.18f, 0.22f, 0.95f) : new Color(0.14f, 0.16f, 0.22f, 0.9f);
                    Color closeBorder = closeHover ? new Color(1f, 0.45f, 0.5f, 1f) : new Color(0.42f, 0.35f, 0.4f, 0.75f);
                    Color closeText = closeHover ? Color.white : new Color(0.85f, 0.85f, 0.85f);
                    if (DrawUnifiedButton(closeBtnRect, "✕", closeBg, closeBorder, closeText, 12, FontStyle.Bold))
                    {
                        SetOpen(false);
                    }

                    // Header Divider
                    GUIHelper.DrawRect(new Rect(_windowRect.x + 10f, _windowRect.y + 32f, _windowRect.width - 20f, 1f), new Color(0.25f, 0.28f, 0.38f, 0.8f));

                    // Session badges
                    int stageNumber = Run.instance.stageClearCount + 1;
                    // The stage shown is stageClearCount + 1, so the first stage reads 1. Example
                    // for the time: 125.7 seconds gives 2 minutes and 5 seconds, formatted as
                    // 02:05. Past 99 minutes the minute field grows to three digits.
                    float elapsed = Run.instance.GetRunStopwatch();
                    int minutes = Mathf.FloorToInt(elapsed / 60f);
                    int seconds = Mathf.FloorToInt(elapsed % 60f);
                    string timeStr = string.Format("{0:D2}:{1:D2}", minutes, seconds);
                    // This one fetch per pass feeds the stats line, the tab counts and the list.
                    var archive = NotificationManager.GetArchiveSnapshot();
                    string statsStr = Localization.FormatToken("ITEMROULETTE_JOURNAL_STATS", stageNumber, timeStr, archive.Count);
                    GUI.Label(new Rect(_windowRect.x + 14f, _windowRect.y + 38f, _windowRect.width - 28f, 18f), statsStr, _badgeStyle);

                    // Category Tabs Row
                    float tabY = _windowRect.y + 60f;
                    float tabH = 24f;
                    float tabGap = 5f;
                    float totalTabWidth = _windowRect.width - 28f;
                    // Five equal tabs share the row with four gaps. A width of 740 gives (712 -
                    // 20) / 5 = 138.4 per tab.
                    float tabW = (totalTabWidth - (tabGap * 4f)) / 5f;

                    DrawCategoryTab(new Rect(_windowRect.x + 14f, tabY, tabW, tabH), NotificationCategory.All, Localization.Get("ITEMROULETTE_TAB_ALL"), archive.Count);
                    DrawCategoryTab(new Rect(_windowRect.x + 14f + tabW + tabGap, tabY, tabW, tabH), NotificationCategory.Roulette, Localization.Get("ITEMROULETTE_TAB_ROULETTE"), CountCategory(archive, NotificationCategory.Roulette));
                    DrawCategoryTab(new Rect(_windowRect.x + 14f + (tabW + tabGap) * 2f, tabY, tabW, tabH), NotificationCategory.Casino, Localization.Get("ITEMROULETTE_TAB_CASINO"), CountCategory(archive, NotificationCategory.Casino));
                    DrawCategoryTab(new Rect(_windowRect.x + 14f + (tabW + tabGap) * 3f, tabY, tabW, tabH), NotificationCategory.Chaos, Localization.Get("ITEMROULETTE_TAB_CHAOS"), CountCategory(archive, NotificationCategory.Chaos));
                    DrawCategoryTab(new Rect(_windowRect.x + 14f + (tabW + tabGap) * 4f, tabY, tabW, tabH), NotificationCategory.Reward, Localization.Get("ITEMROULETTE_TAB_REWARDS"), CountCategory(archive, NotificationCategory.Reward));

                    // Scroll Area Section
                    float scrollY = tabY + tabH + 8f;
                    // The height leaves room for the header, tabs and footer. 540 - 138 = 402, so
                    // the list spans offsets 92 to 494, and the footer starts at 508.
                    float scrollH = _windowRect.height - 138f;
                    Rect scrollOuter = new Rect(_windowRect.x + 14f, scrollY, _windowRect.width - 28f, scrollH);
                    GUIHelper.DrawRect(scrollOuter, new Color(0.04f, 0.05f, 0.08f, 0.85f));
                    GUIHelper.DrawBorder(scrollOuter, new Color(0.2f, 0.24f, 0.32f, 0.7f), 1);

                    // Prepare filtered list
                    var filtered = new List<NotificationEntry>();
                    for (int i = 0; i < archive.Count; i++)
                    {
                        // Chaos also matches Curse, which has no tab of its own. CountCategory
                        // applies the same rule, so each tab's number equals the rows it shows.
                        if (_activeFilter == NotificationCategory.All || archive[i].Category == _activeFilter ||
                            (_activeFilter == NotificationCategory.Chaos && archive[i].Category == NotificationCategory.Curse))
                        {
                            filtered.Add(archive[i]);
                        }
                    }

                    if (filtered.Count == 0)
                    {
                        // When nothing matches, a hint is shown instead of the scroll view, and
                        // _scrollPosition keeps its value.
                        GUI.Label(scrollOuter, Localization.Get("ITEMROULETTE_JOURNAL_EMPTY"), _emptyHintStyle);
                    }
                    else
                    {
                        const float entryGap = 4f;
                        // Twenty pixels are reserved for the vertical scrollbar. The body is
                        // measured at viewWidth - 28, which is exactly the width its label gets
                        // (card width viewWidth - 8, minus 20).
                        float viewWidth = scrollOuter.width - 20f;
                        float totalContentHeight = 0f;
                        // Heights are measured first because the scroll view needs the total
                        // content height before any card is drawn. They are stored by display
                        // position so the drawing loop reads them in the same order.
                        float[] cachedHeights = new float[filtered.Count];

                        for (int i = 0; i < filtered.Count; i++)
                        {
                            // Display position i maps to filtered[Count - 1 - i], so the last
                            // entry in the list is drawn at the top.
                            int rev = filtered.Count - 1 - i;
                            float bodyH = _entryStyle.CalcHeight(new GUIContent(filtered[rev].Message), viewWidth - 28f);
                            // 18 covers the badge line and 4 the bottom padding, with 38 as the
                            // minimum. Example: a 14-pixel body gives 36, which is raised to 38; a
                            // 30-pixel body gives 52.
                            float cardH = Mathf.Max(38f, 18f + bodyH + 4f);
                            cachedHeights[i] = cardH;
                            totalContentHeight += cardH + entryGap;
                        }

                        // The content is never shorter than the frame. The extra 10 covers the
                        // 6-pixel top offset plus some bottom padding.
                        Rect viewRect = new Rect(0f, 0f, viewWidth, Mathf.Max(scrollH - 4f, totalContentHeight + 10f));
                        // Inside the scroll view, coordinates are local to the view, so cards
                        // start at x 4 and y 6 rather than at window coordinates.
                        _scrollPosition = GUI.BeginScrollView(scrollOuter, _scrollPosition, viewRect);

                        float currentY = 6f;
                        for (int i = 0; i < filtered.Count; i++)
                        {
                            int rev = filtered.Count - 1 - i;
                            NotificationEntry entry = filtered[rev];
                            float cardH = cachedHeights[i];

                            Rect cardRect = new Rect(4f, currentY, viewWidth - 8f, cardH);

                            // Card Background
                            GUIHelper.DrawRect(cardRect, new Color(0.08f, 0.10f, 0.15f, 0.90f));

                            // Accent Left Stripe
                            GUIHelper.DrawRect(new Rect(cardRect.x, cardRect.y, 4f, cardRect.height), entry.AccentColor);
                            // The border is the accent color darkened to 60% at low alpha.
                            GUIHelper.DrawBorder(cardRect, new Color(entry.AccentColor.r * 0.6f, entry.AccentColor.g * 0.6f, entry.AccentColor.b * 0.6f, 0.35f), 1);

                            // Badge line
                            string categoryName = NotificationToastUI.GetCategoryNameSafe(entry.Category);
                            string serverInit = Localization.Get("ITEMROULETTE_INITIATOR_SERVER");
                            // An empty or null initiator falls back to the localized server label.
                            // A different color is used whenever the name matches that label,
                            // ignoring case, so a player whose name equals it is colored like the
                            // server.
                            string displayName = !string.IsNullOrEmpty(entry.Initiator) ? entry.Initiator : serverInit;
                            string initHex = string.Equals(displayName, serverInit, StringComparison.OrdinalIgnoreCase) ? "#94A3B8" : "#38BDF8";
                            string badgeRich = "<color=#" + ColorUtility.ToHtmlStringRGB(entry.AccentColor) + ">● " + categoryName + "</color>  <color=#64748B>•</color>  <color=#94A3B8>[" + entry.TimeFormatted + " | " + entry.StageFormatted + " | <color=" + initHex + ">" + displayName + "</color>]</color>";
                            GUI.Label(new Rect(cardRect.x + 12f, cardRect.y + 4f, cardRect.width - 20f, 15f), badgeRich, _badgeStyle);

                            // Journal Message
                            GUI.Label(
                                new Rect(cardRect.x + 12f, cardRect.y + 19f, cardRect.width - 20f, cardH - 22f),
                                entry.Message,
                                _entryStyle
                            );

                            currentY += cardH + entryGap;
                        }

                        GUI.EndScrollView();
                    }

                    // Footer row
                    float footerY = _windowRect.yMax - 32f;
                    float footerBtnW = 140f;

                    // Clear Archive Button
                    Rect clearBtnRect = new Rect(_windowRect.x + 14f, footerY, footerBtnW, 24f);
                    // Clearing leaves the active filter and scroll position unchanged.
                    if (DrawUnifiedButton(clearBtnRect, Localization.Get("ITEMROULETTE_JOURNAL_CLEAR"), new Color(0.24f, 0.12f, 0.14f, 0.9f), new Color(0.6f, 0.22f, 0.26f, 0.8f), new Color(0.95f, 0.7f, 0.75f), 10))
                    {
                        NotificationManager.ClearArchive();
                        PlaySound("Play_UI_menuClick");
                    }

                    // Hotkey footer hint
                    Rect footerHintRect = new Rect(_windowRect.x + footerBtnW + 24f, footerY, _windowRect.width - (footerBtnW * 2f) - 48f, 24f);
                    // The hint embeds the configured hotkey, so its text follows the current
                    // config value.
                    string hintText = Localization.FormatToken("ITEMROULETTE_JOURNAL_HINT", ModConfig.NotificationJournalHotkeyKey);
                    GUI.Label(footerHintRect, "<color=#64748B>" + hintText + "</color>", _emptyHintStyle);

                    // Close Journal Button
                    Rect closeJournalRect = new Rect(_windowRect.xMax - footerBtnW - 14f, footerY, footerBtnW, 24f);
                    if (DrawUnifiedButton(closeJournalRect, Localization.Get("ITEMROULETTE_JOURNAL_CLOSE"), new Color(0.14f, 0.17f, 0.24f, 0.9f), new Color(0.35f, 0.42f, 0.55f, 0.75f), Color.white, 10))
                    {
                        SetOpen(false);
                    }

                    GUIHelper.DrawTopCursor(_windowRect, scale, _windowRect.position);

                    Event curr = Event.current;
                    // Mouse presses and releases over the window are marked used last, so IMGUI
                    // code that handles the same event afterwards sees it as consumed.
                    if (curr != null && (curr.type == EventType.MouseDown || curr.type == EventType.MouseUp))
                    {
                        if (_windowRect.Contains(curr.mousePosition))
                        {
                            curr.Use();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // OnGUI runs several times per frame, so a repeating failure logs on every call.
                // The using block disposes its scale scope before this catch runs.
                Debug.LogWarning($"[ItemRoulette] Exception in NotificationJournalUI.OnGUI: {ex}");
            }
        }

        private void DrawCategoryTab(Rect rect, NotificationCategory category, string title, int count)
        {
            bool isActive = _activeFilter == category;

            Color activeBg = isActive ? new Color(0.20f, 0.45f, 0.70f, 0.95f) : new Color(0.12f, 0.15f, 0.22f, 0.9f);
            Color activeBorder = isActive ? new Color(0.40f, 0.85f, 0.95f, 1f) : new Color(0.30f, 0.35f, 0.46f, 0.75f);
            Color activeText = isActive ? Color.white : new Color(0.85f, 0.88f, 0.95f);

            string label = $"{title} ({count})";

            if (DrawUnifiedButton(rect, label, activeBg, activeBorder, activeText, 11, FontStyle.Bold))
            {
                _activeFilter = category;
                // Switching tabs resets scrolling so the new list starts at the top. Clicking the
                // already active tab also resets it.
                _scrollPosition = Vector2.zero;
                PlaySound("Play_UI_menuClick");
            }
        }

        /// <summary>
        /// Counts with the same rule as the filter in OnGUI: All counts every entry, and Chaos
        /// includes Curse. An empty list gives 0.
        /// </summary>
        private static int CountCategory(List<NotificationEntry> list, NotificationCategory cat)
        {
            int count = 0;
            for (int i = 0; i < list.Count; i++)
            {
                if (cat == NotificationCategory.All || list[i].Category == cat ||
                    (cat == NotificationCategory.Chaos && list[i].Category == NotificationCategory.Curse))
                {
                    count++;
                }
            }
            return count;
        }

        private void PlaySound(string sound)
        {
            try
            {
                // Any failure is swallowed, including the NullReferenceException when
                // RoR2Application.instance is null, so a missing sound never interrupts the UI.
                Util.PlaySound(sound, RoR2Application.instance.gameObject);
            }
            catch { }
        }
    }
}
