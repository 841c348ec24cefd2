/*
 * Shows a movable window that lists the current run's archived notifications, newest first, with
 * category filter tabs, per-tab counts, a scrolling list and buttons to clear the archive or close
 * the window. Update toggles the window with the configured hotkey, and SetOpen takes or releases
 * the shared cursor. Each OnGUI pass reads one archive snapshot from NotificationManager and uses
 * it for the stats line, the tab counts and the filtered list. The open flag, window rect, drag
 * fields, active filter and scroll position persist between frames and are shared by the drawing,
 * drag and tab methods.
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
        /// Awake sets this and OnDestroy clears it, so IsOpen reads false whenever no instance
        /// exists.
        /// </summary>
        public static NotificationJournalUI Instance { get; private set; }
        public static bool IsOpen => Instance != null && Instance._isOpen;

        private bool _isOpen;
        /// <summary>
        /// The 740x540 size is kept, but the position is replaced by the centring in
        /// EnsureWindowPosition the first time the window opens.
        /// </summary>
        private Rect _windowRect = new Rect(120f, 100f, 740f, 540f);
        private Vector2 _scrollPosition = Vector2.zero;
        /// <summary>
        /// Centring happens only once, so reopening keeps the window wherever it was last dragged.
        /// </summary>
        private bool _isWindowPosInitialized;

        /// <summary>
        /// Drag state is the mouse and window positions at the moment of the press, and each
        /// frame's position is computed as an offset from them, not by adding up per-frame
        /// movement.
        /// </summary>
        private bool _isDragging;
        private Vector2 _dragMouseStart;
        private Vector2 _dragWindowStart;
        /// <summary>
        /// Stays at All until a tab is clicked, and changing it also resets the scroll position to
        /// the top.
        /// </summary>
        private NotificationCategory _activeFilter = NotificationCategory.All;

        // GUI Styles
        private GUIStyle _winHeaderStyle;
        /// <summary>
        /// All five styles are built together in InitStyles and stay null until the first OnGUI
        /// pass that draws the open window.
        /// </summary>
        private GUIStyle _badgeStyle;
        private GUIStyle _entryStyle;
        private GUIStyle _tabBtnStyle;
        private GUIStyle _emptyHintStyle;

        private void Awake() => Instance = this;

        private void OnDestroy()
        {
            // The identity check stops a later instance from being unregistered when an older one
            // is destroyed.
            if (Instance == this) Instance = null;
        }

        public void SetOpen(bool open)
        {
            // Returning early when nothing changes keeps cursor acquire and release calls paired
            // and stops repeated click sounds.
            if (_isOpen == open) return;
            _isOpen = open;

            // This runs on both opening and closing, and it passes null when no local master is
            // found, because of the ?. operator.
            CasinoRouletteUI.SuppressPlayerButtons(PlayerUtil.GetLocalMaster()?.playerCharacterMasterController);

            if (_isOpen)
            {
                // The cursor is acquired with this component as owner and released with the same
                // owner in the closing branch.
                UiCommon.AcquireCursor(this);
                EnsureWindowPosition();
                PlaySound("Play_UI_menuClick");
            }
            else
            {
                UiCommon.ReleaseCursor(this);
                // Clearing the drag flag on close stops a drag from carrying over into the next
                // time the window opens.
                _isDragging = false;
                PlaySound("Play_UI_menuClick");
            }
        }

        public void Toggle() => SetOpen(!_isOpen);

        private void EnsureWindowPosition()
        {
            if (!_isWindowPosInitialized)
            {
                // Centres the window but keeps it at least 20 px from the left and 30 px from the
                // top. On 1920x1080, x = (1920-740)/2 = 590 and y = (1080-540)/2 = 270. On a 700
                // px wide screen, (700-740)/2 = -20, which becomes 20.
                float x = Mathf.Max(20f, (Screen.width - _windowRect.width) / 2f);
                float y = Mathf.Max(30f, (Screen.height - _windowRect.height) / 2f);
                _windowRect.position = new Vector2(x, y);
                _isWindowPosInitialized = true;
            }
        }

        private void Update()
        {
            // The hotkey is ignored while GUIHelper reports typing or blocked input, so typing the
            // key into a text field does not toggle the journal.
            if (Input.GetKeyDown(ModConfig.NotificationJournalHotkeyKey) && !GUIHelper.IsTypingOrInputBlocked())
            {
                Toggle();
            }

            // Escape closes through UiCommon.CloseOpenMenus and does not call SetOpen directly.
            if (_isOpen && Input.GetKeyDown(KeyCode.Escape))
            {
                UiCommon.CloseOpenMenus();
            }
        }

        private void InitStyles()
        {
            // The first style is used as the marker for all of them, because they are always
            // assigned together. Building is deferred to here because GUI.skin can only be read
            // inside OnGUI.
            if (_winHeaderStyle != null) return;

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
            // The raw input position is flipped from Unity's bottom-left origin to the GUI's
            // top-left origin, so the drag keeps tracking on every OnGUI event type, even when the
            // pointer leaves the handle.
            Vector2 mouseGui = new Vector2(Input.mousePosition.x, Screen.height - Input.mousePosition.y);

            // A drag starts only on a left press inside the handle, and the press is consumed so
            // nothing behind the handle reacts to it.
            if (e.type == EventType.MouseDown && e.button == 0 && dragHandleRect.Contains(e.mousePosition))
            {
                _isDragging = true;
                _dragMouseStart = mouseGui;
                _dragWindowStart = _windowRect.position;
                e.Use();
            }
            else if (_isDragging && Input.GetMouseButton(0))
            {
                Vector2 delta = mouseGui - _dragMouseStart;
                // Clamps the window inside the screen. With a 1920 px screen and a 740 px window,
                // x stays in [0, 1180]. Mathf.Max keeps the upper bound at 0 when the window is
                // wider than the screen.
                float x = Mathf.Clamp(_dragWindowStart.x + delta.x, 0f, Mathf.Max(0f, Screen.width - _windowRect.width));
                float y = Mathf.Clamp(_dragWindowStart.y + delta.y, 0f, Mathf.Max(0f, Screen.height - _windowRect.height));
                _windowRect.position = new Vector2(x, y);

                // The position is updated on every event while the button is held, but only
                // MouseDrag is consumed, so layout and repaint events still pass through.
                if (e.type == EventType.MouseDrag)
                {
                    e.Use();
                }
            }
            else if (_isDragging)
            {
                // The drag ends when the button is no longer held or a MouseUp arrives, whichever
                // this pass sees first.
                if (!Input.GetMouseButton(0) || e.type == EventType.MouseUp)
                {
                    _isDragging = false;
                    if (e.type == EventType.MouseUp) e.Use();
                }
            }
        }

        /// <summary>
        /// Draws a filled, bordered button with hover highlighting and returns true on the frame it
        /// is clicked. On hover, the background is blended 15% and the border 30% towards white.
        /// </summary>
        private bool DrawUnifiedButton(Rect rect, string text, Color baseBg, Color baseBorder, Color textColor, int fontSize = 11, FontStyle fontStyle = FontStyle.Bold)
        {
            bool hov = rect.Contains(Event.current.mousePosition);
            Color bg = hov ? Color.Lerp(baseBg, Color.white, 0.15f) : baseBg;
            Color border = hov ? Color.Lerp(baseBorder, Color.white, 0.3f) : baseBorder;

            GUIHelper.DrawRect(rect, bg);
            GUIHelper.DrawBorder(rect, border);

            // The single tab style is changed in place on every call, so each caller's font and
            // colour apply only to its own label. The label is skipped while the styles are still
            // null.
            if (_tabBtnStyle != null)
            {
                _tabBtnStyle.fontSize = fontSize;
                _tabBtnStyle.fontStyle = fontStyle;
                _tabBtnStyle.normal.textColor = textColor;
                GUI.Label(rect, text, _tabBtnStyle);
            }

            // An invisible button over the same rect detects the click, because GUIStyle.none
            // draws nothing on top of the custom visuals.
            return GUI.Button(rect, GUIContent.none, GUIStyle.none);
        }

        private void OnGUI()
        {
            // Any exception is logged as a warning, and the rest of that frame's drawing is
            // skipped.
            try { OnGUIInternal(); }
            catch (Exception ex) { Debug.LogWarning($"[ItemRoulette] Exception in NotificationJournalUI.OnGUI: {ex}"); }
        }

        private void OnGUIInternal()
        {
            // Nothing is drawn while the window is closed or when no run exists.
            if (!_isOpen || Run.instance == null) return;

            InitStyles();
            EnsureWindowPosition();

            // Background window
            GUIHelper.DrawRect(_windowRect, new Color(0.06f, 0.08f, 0.12f, 0.96f));
            GUIHelper.DrawBorder(_windowRect, new Color(0.35f, 0.7f, 0.95f, 0.9f));

            // Title Bar
            GUI.Label(new Rect(_windowRect.x + 14f, _windowRect.y + 6f, _windowRect.width - 90f, 22f), Localization.Get("ITEMROULETTE_JOURNAL_TITLE"), _winHeaderStyle);

            // Move handle ✥
            Rect moveBtnRect = new Rect(_windowRect.xMax - 62f, _windowRect.y + 5f, 26f, 22f);
            // The drag is handled before the handle's colours are chosen, so the handle shows its
            // dragging state in the same pass.
            HandleWindowDrag(moveBtnRect);
            bool moveHov = moveBtnRect.Contains(Event.current.mousePosition);
            Color moveBg = _isDragging ? new Color(0.2f, 0.45f, 0.7f, 0.95f) : (moveHov ? new Color(0.22f, 0.28f, 0.38f, 0.95f) : new Color(0.14f, 0.17f, 0.24f, 0.92f));
            Color moveBorder = _isDragging ? new Color(0.40f, 0.85f, 0.95f, 1f) : (moveHov ? new Color(0.45f, 0.8f, 0.95f, 0.9f) : new Color(0.38f, 0.45f, 0.58f, 0.8f));
            Color moveText = _isDragging ? Color.white : (moveHov ? new Color(0.40f, 0.85f, 0.95f, 1f) : new Color(0.55f, 0.75f, 0.88f, 0.9f));
            DrawUnifiedButton(moveBtnRect, "✥", moveBg, moveBorder, moveText, 14, FontStyle.Bold);

            // Close X
            Rect closeBtnRect = new Rect(_windowRect.xMax - 32f, _windowRect.y + 5f, 24f, 22f);
            bool closeHov = closeBtnRect.Contains(Event.current.mousePosition);
            Color closeBg = closeHov ? new Color(0.7f, 0.18f, 0.22f, 0.95f) : new Color(0.14f, 0.16f, 0.22f, 0.9f);
            Color closeBorder = closeHov ? new Color(1.0f, 0.45f, 0.50f, 1.0f) : new Color(0.42f, 0.35f, 0.40f, 0.75f);
            Color closeText = closeHov ? Color.white : new Color(0.85f, 0.85f, 0.85f);
            if (DrawUnifiedButton(closeBtnRect, "✕", closeBg, closeBorder, closeText, 12, FontStyle.Bold))
            {
                SetOpen(false);
            }

            // Separator
            GUIHelper.DrawRect(new Rect(_windowRect.x + 10f, _windowRect.y + 32f, _windowRect.width - 20f, 1f), new Color(0.25f, 0.28f, 0.38f, 0.8f));

            // Mission summary stats
            int currentStage = Run.instance.stageClearCount + 1;
            // The run stopwatch is split into minutes and seconds. For example, 125.7 s gives m =
            // 2 and s = 5, shown as "02:05". Runs of 100 minutes or more show three minute digits.
            float elapsed = Run.instance.GetRunStopwatch();
            int m = Mathf.FloorToInt(elapsed / 60f);
            int s = Mathf.FloorToInt(elapsed % 60f);
            string missionTimeStr = string.Format("{0:D2}:{1:D2}", m, s);

            // A single snapshot feeds the stats line, every tab count and the list, so they all
            // agree within one frame.
            List<NotificationEntry> archiveSnapshot = NotificationManager.GetArchiveSnapshot();
            // The stage shown is the number of cleared stages plus one.
            string statsString = Localization.FormatToken("ITEMROULETTE_JOURNAL_STATS", currentStage, missionTimeStr, archiveSnapshot.Count);
            GUI.Label(new Rect(_windowRect.x + 14f, _windowRect.y + 38f, _windowRect.width - 28f, 18f), statsString, _badgeStyle);

            // Category Filters Tabs
            float tabY = _windowRect.y + 60f;
            float tabH = 24f;
            float tabGap = 5f;
            // Five equal tabs with four 5 px gaps between them fill the width inside 14 px
            // margins. At a width of 740, each tab is (740-28-20)/5 = 138.4 px.
            float tabW = (_windowRect.width - 28f - tabGap * 4f) / 5f;

            DrawCategoryTab(new Rect(_windowRect.x + 14f, tabY, tabW, tabH), NotificationCategory.All, Localization.Get("ITEMROULETTE_TAB_ALL"), archiveSnapshot.Count);
            // The All and Chaos tab counts follow CountCategory's rules, so the Chaos count also
            // includes Curse entries.
            DrawCategoryTab(new Rect(_windowRect.x + 14f + (tabW + tabGap), tabY, tabW, tabH), NotificationCategory.Roulette, Localization.Get("ITEMROULETTE_TAB_ROULETTE"), CountCategory(archiveSnapshot, NotificationCategory.Roulette));
            DrawCategoryTab(new Rect(_windowRect.x + 14f + (tabW + tabGap) * 2f, tabY, tabW, tabH), NotificationCategory.Casino, Localization.Get("ITEMROULETTE_TAB_CASINO"), CountCategory(archiveSnapshot, NotificationCategory.Casino));
            DrawCategoryTab(new Rect(_windowRect.x + 14f + (tabW + tabGap) * 3f, tabY, tabW, tabH), NotificationCategory.Chaos, Localization.Get("ITEMROULETTE_TAB_CHAOS"), CountCategory(archiveSnapshot, NotificationCategory.Chaos));
            DrawCategoryTab(new Rect(_windowRect.x + 14f + (tabW + tabGap) * 4f, tabY, tabW, tabH), NotificationCategory.Reward, Localization.Get("ITEMROULETTE_TAB_REWARDS"), CountCategory(archiveSnapshot, NotificationCategory.Reward));

            // Entries List container
            float viewY = tabY + tabH + 8f;
            // At the default height of 540, the list area is 402 px tall and starts 92 px below
            // the top, which leaves the footer row clear.
            float viewH = _windowRect.height - 138f;
            Rect scrollContainerRect = new Rect(_windowRect.x + 14f, viewY, _windowRect.width - 28f, viewH);
            GUIHelper.DrawRect(scrollContainerRect, new Color(0.04f, 0.05f, 0.08f, 0.85f));
            GUIHelper.DrawBorder(scrollContainerRect, new Color(0.2f, 0.24f, 0.32f, 0.7f));

            // Filter items
            List<NotificationEntry> filtered = new List<NotificationEntry>();
            for (int i = 0; i < archiveSnapshot.Count; i++)
            {
                // Uses the same matching rule as CountCategory: Curse entries have no tab of their
                // own and appear under Chaos.
                if (_activeFilter == NotificationCategory.All || archiveSnapshot[i].Category == _activeFilter || (_activeFilter == NotificationCategory.Chaos && archiveSnapshot[i].Category == NotificationCategory.Curse))
                {
                    filtered.Add(archiveSnapshot[i]);
                }
            }

            // With no matches, a centred hint replaces the scroll view, and the scroll view is not
            // begun.
            if (filtered.Count == 0)
            {
                GUI.Label(scrollContainerRect, Localization.Get("ITEMROULETTE_JOURNAL_EMPTY"), _emptyHintStyle);
            }
            else
            {
                float rowGap = 4f;
                // Message heights are measured at innerWidth - 28, which equals the width the
                // message label gets below (row width innerWidth - 8, minus 20). This keeps the
                // measured and drawn wrapping the same.
                float innerWidth = scrollContainerRect.width - 20f;
                float totalHeight = 0f;

                // Pre-calculate row heights for variable-height entries
                float[] rowHeights = new float[filtered.Count];
                for (int i = 0; i < filtered.Count; i++)
                {
                    // Newest first
                    int logicalIdx = filtered.Count - 1 - i;
                    float msgHeight = _entryStyle.CalcHeight(new GUIContent(filtered[logicalIdx].Message), innerWidth - 28f);
                    // Rows are at least 38 px tall. For example, a 14 px message gives 36, which
                    // is raised to 38, and a 40 px message gives 62.
                    float rowHeight = Mathf.Max(38f, 18f + msgHeight + 4f);
                    // Heights are stored by draw position i, not by logicalIdx, so the drawing
                    // loop can read them with its own i.
                    rowHeights[i] = rowHeight;
                    totalHeight += rowHeight + rowGap;
                }

                // The content is never shorter than the viewport minus 4 px. The extra 10 px
                // covers the 6 px top offset plus bottom padding.
                Rect viewRect = new Rect(0f, 0f, innerWidth, Mathf.Max(viewH - 4f, totalHeight + 10f));
                // Keeping the returned position across frames is what preserves scrolling. It is
                // reset only when a tab is clicked.
                _scrollPosition = GUI.BeginScrollView(scrollContainerRect, _scrollPosition, viewRect);

                float curY = 6f;
                for (int i = 0; i < filtered.Count; i++)
                {
                    // Draw descending
                    int logicalIdx = filtered.Count - 1 - i;
                    NotificationEntry entry = filtered[logicalIdx];
                    float rowHeight = rowHeights[i];

                    // Coordinates here are relative to the scroll view's content, not to the
                    // screen.
                    Rect rowRect = new Rect(4f, curY, innerWidth - 8f, rowHeight);
                    GUIHelper.DrawRect(rowRect, new Color(0.08f, 0.1f, 0.15f, 0.9f));
                    GUIHelper.DrawRect(new Rect(rowRect.x, rowRect.y, 4f, rowRect.height), entry.AccentColor); // Left accent border bar
                    // The outline is the accent colour at 60% brightness and 35% alpha.
                    GUIHelper.DrawBorder(rowRect, new Color(entry.AccentColor.r * 0.6f, entry.AccentColor.g * 0.6f, entry.AccentColor.b * 0.6f, 0.35f));

                    string catName = NotificationToastUI.GetCategoryNameSafe(entry.Category);
                    string serverTxt = Localization.Get("ITEMROULETTE_INITIATOR_SERVER");
                    // An empty initiator shows the localised server text. The colour test compares
                    // case-insensitively, so an initiator whose name matches that text also gets
                    // the grey colour.
                    string initiatorStr = !string.IsNullOrEmpty(entry.Initiator) ? entry.Initiator : serverTxt;
                    string initColor = string.Equals(initiatorStr, serverTxt, StringComparison.OrdinalIgnoreCase) ? "#94A3B8" : "#38BDF8";

                    string badgeString = $"<color=#{ColorUtility.ToHtmlStringRGB(entry.AccentColor)}>● {catName}</color>  <color=#64748B>•</color>  <color=#94A3B8>[{entry.TimeFormatted} | {entry.StageFormatted} | <color={initColor}>{initiatorStr}</color>]</color>";
                    GUI.Label(new Rect(rowRect.x + 12f, rowRect.y + 4f, rowRect.width - 20f, 15f), badgeString, _badgeStyle);
                    GUI.Label(new Rect(rowRect.x + 12f, rowRect.y + 19f, rowRect.width - 20f, rowHeight - 22f), entry.Message, _entryStyle);

                    curY += rowHeight + rowGap;
                }

                // Closes the scroll view opened in this branch. It is paired only here because the
                // empty-list branch never begins one.
                GUI.EndScrollView();
            }

            // Footer bottom controls
            float footerY = _windowRect.yMax - 32f;
            float btnW = 140f;

            // Clear button
            Rect clearRect = new Rect(_windowRect.x + 14f, footerY, btnW, 24f);
            if (DrawUnifiedButton(clearRect, Localization.Get("ITEMROULETTE_JOURNAL_CLEAR"), new Color(0.24f, 0.12f, 0.14f, 0.9f), new Color(0.60f, 0.22f, 0.26f, 0.8f), new Color(0.95f, 0.70f, 0.75f), 10, FontStyle.Bold))
            {
                // The archive is cleared right away. The list shown this frame still comes from
                // the snapshot taken earlier, and the next frame shows it empty.
                NotificationManager.ClearArchive();
                PlaySound("Play_UI_menuClick");
            }

            // Hint label
            Rect hintRect = new Rect(_windowRect.x + btnW + 24f, footerY, _windowRect.width - btnW * 2f - 48f, 24f);
            // At a width of 740, the hint spans 412 px, starting 164 px from the left edge and
            // ending 10 px before the close button.
            string hintStr = Localization.FormatToken("ITEMROULETTE_JOURNAL_HINT", ModConfig.NotificationJournalHotkeyKey);
            GUI.Label(hintRect, $"<color=#64748B>{hintStr}</color>", _emptyHintStyle);

            // Close button
            Rect closeFooterRect = new Rect(_windowRect.xMax - btnW - 14f, footerY, btnW, 24f);
            if (DrawUnifiedButton(closeFooterRect, Localization.Get("ITEMROULETTE_JOURNAL_CLOSE"), new Color(0.14f, 0.17f, 0.24f, 0.9f), new Color(0.35f, 0.42f, 0.55f, 0.75f), Color.white, 10, FontStyle.Bold))
            {
                SetOpen(false);
            }

            GUIHelper.DrawTopCursor(_windowRect);

            // Block input pass-through
            Event e = Event.current;
            // Mouse presses and releases inside the window are consumed after every control has
            // handled them, so they are marked used before anything later sees them.
            if (e != null && (e.type == EventType.MouseDown || e.type == EventType.MouseUp))
            {
                if (_windowRect.Contains(e.mousePosition))
                {
                    e.Use();
                }
            }
        }

        /// <summary>
        /// Clicking a tab, even the one already active, resets the scroll to the top and plays the
        /// click sound.
        /// </summary>
        private void DrawCategoryTab(Rect rect, NotificationCategory category, string title, int count)
        {
            bool active = _activeFilter == category;
            Color bg = active ? new Color(0.20f, 0.45f, 0.70f, 0.95f) : new Color(0.12f, 0.15f, 0.22f, 0.9f);
            Color border = active ? new Color(0.40f, 0.85f, 0.95f, 1f) : new Color(0.30f, 0.35f, 0.46f, 0.75f);
            Color text = active ? Color.white : new Color(0.85f, 0.88f, 0.95f);

            string btnText = $"{title} ({count})";
            if (DrawUnifiedButton(rect, btnText, bg, border, text, 11, FontStyle.Bold))
            {
                _activeFilter = category;
                _scrollPosition = Vector2.zero;
                PlaySound("Play_UI_menuClick");
            }
        }

        /// <summary>
        /// All counts every entry, Chaos counts both Chaos and Curse, and any other category counts
        /// only exact matches.
        /// </summary>
        private static int CountCategory(List<NotificationEntry> list, NotificationCategory cat)
        {
            int c = 0;
            for (int i = 0; i < list.Count; i++)
            {
                if (cat == NotificationCategory.All)
                {
                    c++;
                }
                else
                {
                    if (cat == NotificationCategory.Chaos)
                    {
                        if (list[i].Category == NotificationCategory.Chaos || list[i].Category == NotificationCategory.Curse)
                        {
                            c++;
                            // Without this continue, a Chaos entry would also pass the exact-match
                            // test below and be counted twice.
                            continue;
                        }
                    }

                    if (list[i].Category == cat)
                    {
                        c++;
                    }
                }
            }
            return c;
        }

        private void PlaySound(string sound)
        {
            // Any exception from the sound call is swallowed. For example, when
            // RoR2Application.instance is null, the resulting exception is ignored and no sound
            // plays.
            try { Util.PlaySound(sound, RoR2Application.instance.gameObject); } catch { }
        }
    }
}
