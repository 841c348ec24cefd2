/*
 * Draws a host test window with Unity's immediate-mode GUI for the roulette add-on and routes its
 * buttons to host-side admin actions. Update watches the configured hotkey and Escape, and it
 * closes the window whenever no run exists or the host config turns the panel off. OnGUI lays out
 * a row of utility buttons, two columns of chaos events split by polarity, and a status bar built
 * from RouletteManager and ChaosEventManager readings. Every grant, reset or event test goes
 * through SendAdminAction. It runs the action directly when this machine is the network server and
 * otherwise sends a colon-delimited command string to the server. Opening and closing go through
 * SetOpen, so each cursor capture through UiCommon is matched by a release.
 */
using BepInEx.Configuration;
using ItemRoulette.Configuration;
using ItemRoulette.Core;
using RoR2;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;

namespace ItemRoulette.UI
{
    /// <summary>
    /// Component that owns the panel's open state and its cursor capture; it exposes itself through
    /// a static Instance so other UI code can query IsOpen.
    /// </summary>
    public class AdminMenuUI : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake, so the last component to wake wins; OnDestroy clears it only while it
        /// still points at this component, so destroying an older copy never wipes a newer one.
        /// </summary>
        private static AdminMenuUI _instance;
        public static AdminMenuUI Instance => _instance;

        /// <summary>
        /// Changed through SetOpen, which pairs cursor capture and release. The one place that sets
        /// it directly is the Casino button handler.
        /// </summary>
        private bool _isOpen = false;
        public bool IsOpen => _isOpen;

        /// <summary>
        /// All styles are built together on the first OnGUI pass, so a non-null header style means
        /// the whole set exists.
        /// </summary>
        private GUIStyle _winHeaderStyle;
        private GUIStyle _sectionHeaderStyle;
        private GUIStyle _itemRowStyle;
        private GUIStyle _buttonStyleGood;
        private GUIStyle _buttonStyleBad;
        private GUIStyle _buttonStyleUtil;
        private GUIStyle _statsStyle;
        /// <summary>
        /// The starting value is only a placeholder, because OnGUI recomputes the rectangle on
        /// every pass.
        /// </summary>
        private Rect _windowRect = new Rect(50f, 40f, 1040f, 640f);
        private Vector2 _scrollPos = Vector2.zero;

        private void Awake()
        {
            _instance = this;
        }

        /// <summary>
        /// Releasing here means a component that is disabled while the panel is open does not keep
        /// the cursor, even though _isOpen itself stays true.
        /// </summary>
        private void OnDisable()
        {
            ReleaseCursor();
        }

        private void OnDestroy()
        {
            ReleaseCursor();
            if (_instance == this) _instance = null;
        }

        private void CaptureCursor()
        {
            UiCommon.AcquireCursor(this);
        }

        private void ReleaseCursor()
        {
            UiCommon.ReleaseCursor(this);
        }

        /// <summary>
        /// Opening captures the cursor; closing releases it and suppresses the local player's
        /// buttons in CasinoRouletteUI.
        /// </summary>
        public void SetOpen(bool open)
        {
            // Returning early on an unchanged state keeps capture and release calls paired, so
            // calling SetOpen(true) twice never acquires the cursor twice.
            if (_isOpen == open) return;
            _isOpen = open;
            if (_isOpen)
            {
                CaptureCursor();
            }
            else
            {
                ReleaseCursor();

                // The suppression step is wrapped in an empty catch so that a failure while
                // finding the local master or its controller never stops the panel from closing.
                try
                {
                    CharacterMaster master = GetLocalMaster();
                    if (master != null && master.playerCharacterMasterController != null)
                    {
                        CasinoRouletteUI.SuppressPlayerButtons(master.playerCharacterMasterController);
                    }
                }
                catch { }
            }
        }

        void Update()
        {
            // Outside a run there is nothing to administer, so an open panel is closed and no
            // hotkeys are read.
            if (RoR2.Run.instance == null)
            {
                if (_isOpen) SetOpen(false);
                return;
            }

            // Safety: do not capture hotkeys while typing in chat / search / any text input
            if (GUIHelper.IsTypingOrInputBlocked()) return;

            // The hotkey toggles the panel only when the host config allows it; otherwise it shows
            // a red toast and forces the panel closed.
            if (Input.GetKeyDown(ModConfig.AdminMenuHotkeyKey))
            {
                if (!ModConfig.IsAdminPanelActive)
                {
                    RouletteUI.Instance?.ShowToast(Localization.Get("<color=#FF5555>[АДМИН] Панель отключена в настройках хоста.</color>", "<color=#FF5555>[ADMIN] Panel is disabled in host settings.</color>"), new Color(1f, 0.4f, 0.4f), 3f);
                    if (_isOpen) SetOpen(false);
                    return;
                }
                SetOpen(!_isOpen);
            }

            // This covers the config being switched off while the panel is already open, without
            // any key press.
            if (!ModConfig.IsAdminPanelActive && _isOpen)
            {
                SetOpen(false);
                return;
            }

            if (_isOpen && Input.GetKeyDown(KeyCode.Escape))
            {
                // Escape is handed to UiCommon.CloseOpenMenus rather than calling SetOpen here, so
                // this panel closes the same way as the other open menus.
                UiCommon.CloseOpenMenus();
            }
        }

        void LateUpdate()
        {
        }

        /// <summary>
        /// Must run inside OnGUI, because Unity only allows GUI.skin to be read during a GUI event;
        /// that is why it is called from OnGUI rather than from Awake.
        /// </summary>
        private void InitStyles()
        {
            if (_winHeaderStyle != null) return;

            _winHeaderStyle = new GUIStyle(GUI.skin.label)
            {
                fontSize = 15, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter,
                normal = { textColor = new Color(1f, 0.88f, 0.35f) }
            };

            _sectionHeaderStyle = new GUIStyle(GUI.skin.label)
            {
                fontSize = 12, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleLeft,
                richText = true, normal = { textColor = Color.white }
            };

            _itemRowStyle = new GUIStyle(GUI.skin.label)
            {
                fontSize = 11, fontStyle = FontStyle.Normal, alignment = TextAnchor.MiddleLeft,
                richText = true, normal = { textColor = new Color(0.9f, 0.9f, 0.9f) }
            };

            _buttonStyleGood = new GUIStyle(GUI.skin.button)
            {
                fontSize = 11, fontStyle = FontStyle.Bold,
                normal = { textColor = new Color(0.2f, 1f, 0.4f) }
            };

            _buttonStyleBad = new GUIStyle(GUI.skin.button)
            {
                fontSize = 11, fontStyle = FontStyle.Bold,
                normal = { textColor = new Color(1f, 0.35f, 0.35f) }
            };

            _buttonStyleUtil = new GUIStyle(GUI.skin.button)
            {
                fontSize = 11, fontStyle = FontStyle.Bold,
                normal = { textColor = new Color(0.85f, 0.9f, 1f) }
            };

            _statsStyle = new GUIStyle(GUI.skin.label)
            {
                fontSize = 11, fontStyle = FontStyle.Normal, alignment = TextAnchor.MiddleLeft,
                richText = true, normal = { textColor = new Color(0.8f, 0.85f, 0.95f) }
            };
        }

        /// <summary>
        /// Every master lookup in this class goes through PlayerUtil, so the buttons and the status
        /// bar work on the same player.
        /// </summary>
        private CharacterMaster GetLocalMaster()
        {
            return PlayerUtil.GetLocalMaster();
        }

        /// <summary>
        /// Runs for every GUI event, so the layout and the status text are rebuilt each time and
        /// always reflect current manager state.
        /// </summary>
        void OnGUI()
        {
            if (!_isOpen) return;
            if (RoR2.Run.instance == null) return;

            // During chat/search typing: disable GUI controls so typing never unlocks the cursor.
            bool prevGuiEnabled = GUI.enabled;
            if (GUIHelper.IsTypingOrInputBlocked()) GUI.enabled = false;

            try
            {
            // The style setup is cheap after the first call because of its null guard.
            InitStyles();

            // The window is designed at a logical 1040x640 and scaled by SafeWindowsScale.
            float scale = GUIHelper.SafeWindowsScale;
            float logicalWidth = 1040f;
            float logicalHeight = 640f;

            float width = logicalWidth * scale;
            float height = logicalHeight * scale;

            // The position centres the scaled size, but the rectangle keeps the logical size. For
            // example, at scale 1.5 on a 1920x1080 screen the scaled size is 1560x960, so x =
            // (1920-1560)/2 = 180 and y = (1080-960)/2 = 60. The rectangle becomes (180, 60, 1040,
            // 640), and the minimums of 10 and 20 keep it on screen when the scaled window is
            // larger than the screen.
            float x = Mathf.Max(10f, (Screen.width - width) / 2f);
            float y = Mathf.Max(20f, (Screen.height - height) / 2f);

            _windowRect = new Rect(x, y, logicalWidth, logicalHeight);

            // Everything drawn inside this block uses logical coordinates relative to _windowRect,
            // with the scale and the window position handed to GUIHelper.UseScale.
            using (GUIHelper.UseScale(scale, _windowRect.position))
            {
            GUI.color = Color.white;

            GUIHelper.DrawRect(_windowRect, new Color(0.06f, 0.08f, 0.12f, 0.98f));
            GUIHelper.DrawBorder(_windowRect, new Color(0.35f, 0.45f, 0.65f, 0.95f), 2);

            GUI.Label(
                new Rect(_windowRect.x + 10f, _windowRect.y + 6f, _windowRect.width - 90f, 24f),
                Localization.Format("[ItemRoulette] ТЕСТОВОЕ АДМИН-МЕНЮ ХАОСА [{0}]", "[ItemRoulette] CHAOS ADMIN TEST MENU [{0}]", ModConfig.AdminMenuHotkey.Value),
                _winHeaderStyle
            );

            // Returning right after closing skips the rest of the layout; the scale scope is still
            // disposed and the finally block still restores GUI.enabled.
            if (GUI.Button(new Rect(_windowRect.xMax - 75f, _windowRect.y + 6f, 65f, 22f), Localization.Get("✕ Закрыть", "✕ Close"), _buttonStyleUtil))
            {
                SetOpen(false);
                return;
            }

            // Master may be null, so every button that acts on the player checks it after
            // GUI.Button. The button is still drawn, but a click does nothing.
            CharacterMaster master = GetLocalMaster();

            Rect utilRow = new Rect(_windowRect.x + 12f, _windowRect.y + 34f, _windowRect.width - 24f, 28f);
            GUIHelper.DrawRect(utilRow, new Color(0.1f, 0.13f, 0.18f, 0.95f));
            GUIHelper.DrawBorder(utilRow, new Color(0.2f, 0.25f, 0.35f, 0.85f), 1);

            // Buttons are placed left to right, each step being the button width plus a 4-pixel
            // gap.
            float ux = utilRow.x + 4f;
            float uy = utilRow.y + 3f;

            if (GUI.Button(new Rect(ux, uy, 82f, 22f), Localization.Get("+1,000 Золота", "+1,000 Gold"), _buttonStyleGood) && master != null)
            {
                // The gold is granted by the host through SendAdminAction; nothing is changed
                // locally, so the status bar shows the new balance only once master.money updates.
                SendAdminAction(master, "AddMoney", 1000);
            }
            ux += 86f;

            // ★ Кнопка перехода в новый UI Казино
            if (GUI.Button(new Rect(ux, uy, 78f, 22f), Localization.Get("★ Казино", "★ Casino"), _buttonStyleGood))
            {
                // Clearing the flag makes the next OnGUI pass return at once, so the panel stops
                // drawing while the casino UI opens.
                _isOpen = false;
                ReleaseCursor();
                CasinoRouletteUI.Instance?.Open();
            }
            ux += 82f;

            // Auto-spin state is read live from RouletteUI, so the label and its colour always
            // match the toggle's current state.
            bool autoOn = RouletteUI.Instance != null && RouletteUI.Instance.IsAutoSpinActive;
            string autoLabel = autoOn ? Localization.Get("Авто: ВКЛ", "Auto: ON") : Localization.Get("Авто: ВЫКЛ", "Auto: OFF");
            if (GUI.Button(new Rect(ux, uy, 74f, 22f), autoLabel, autoOn ? _buttonStyleGood : _buttonStyleUtil) && RouletteUI.Instance != null)
            {
                RouletteUI.Instance.ToggleAutoSpin();
            }
            ux += 78f;

            if (GUI.Button(new Rect(ux, uy, 72f, 22f), Localization.Get("+5 Беспл.", "+5 Free"), _buttonStyleGood) && master != null)
            {
                SendAdminAction(master, "AddFreeRolls", 5);
            }
            ux += 76f;

            if (GUI.Button(new Rect(ux, uy, 68f, 22f), Localization.Get("+1 Красн.", "+1 Red"), _buttonStyleGood) && master != null)
            {
                SendAdminAction(master, "AddFreeLegendary", 1);
            }
            ux += 72f;

            if (GUI.Button(new Rect(ux, uy, 72f, 22f), Localization.Get("+1 Бездна", "+1 Void"), _buttonStyleGood) && master != null)
            {
                SendAdminAction(master, "AddPendingVoid", 1);
            }
            ux += 76f;

            if (GUI.Button(new Rect(ux, uy, 74f, 22f), Localization.Get("50/50: ВКЛ", "50/50: ON"), _buttonStyleBad) && master != null)
            {
                SendAdminAction(master, "SetFiftyFifty", 1);
                // Besides asking the host, the local RouletteManager flag is set at once, so the
                // odds in the status bar on this machine reflect 50/50 mode without waiting for
                // the host.
                RouletteManager.Instance.FiftyFiftyActive = true;
                RouletteUI.Instance?.ShowToast(Localization.Get("Режим 50/50 активен!", "50/50 mode active!"), new Color(1f, 0.5f, 0.2f), 2.5f);
            }
            ux += 78f;

            if (GUI.Button(new Rect(ux, uy, 78f, 22f), Localization.Get("Сброс цены", "Reset Cost"), _buttonStyleUtil) && master != null)
            {
                SendAdminAction(master, "ResetCost", 0);
                // A multiplier of 0 is written locally so the next-spin cost shown here updates at
                // once, matching the reset requested from the host.
                RouletteManager.Instance.ChaosCostPenaltyMultiplier = 0f;
                RouletteUI.Instance?.ShowToast(Localization.Get("Штраф цены рулетки сброшен!", "Cost penalty reset!"), new Color(0.4f, 0.95f, 0.5f), 2.5f);
            }
            ux += 82f;

            if (GUI.Button(new Rect(ux, uy, 82f, 22f), Localization.Get("Сброс редк.", "Reset Luck"), _buttonStyleUtil) && master != null)
            {
                SendAdminAction(master, "ResetLuck", 0);
                // Clearing the local tier multipliers brings the rarity tag in the status bar back
                // to x1.00 on this machine right away, which hides the tag.
                RouletteManager.Instance.ClearPlayerTierMultipliers();
                RouletteUI.Instance?.ShowToast(Localization.Get("Модификатор редкости сброшен (x1.00)!", "Rarity odds modifier reset (x1.00)!"), new Color(0.4f, 0.95f, 0.5f), 2.5f);
            }
            ux += 86f;

            if (GUI.Button(new Rect(ux, uy, 80f, 22f), Localization.Get("+Спектр x5", "+Spectral x5"), _buttonStyleGood) && master != null)
            {
                SendAdminAction(master, "GrantSpectral", 5);
            }
            ux += 84f;

            if (GUI.Button(new Rect(ux, uy, 76f, 22f), Localization.Get("+Врем x10", "+Temp x10"), _buttonStyleGood) && master != null)
            {
                SendAdminAction(master, "GrantTemp", 10);
            }
            ux += 80f;

            // This button only previews a price: nothing is sent to the host, master is passed
            // as-is, and the toast appears only when CasinoRouletteUI exists.
            if (GUI.Button(new Rect(ux, uy, 88f, 22f), Localization.Get("☠ Цена жизни", "☠ Life Price"), _buttonStyleBad))
            {
                // Calculate life price locally for preview
                var (total, levelStage, itemSum) = CasinoRouletteHelper.CalculateLifeBetPrice(master);
                if (CasinoRouletteUI.Instance != null)
                {
                    CasinoRouletteUI.Instance.ShowToast(
                        Localization.Format("[Цена Жизни] Итого: ${0} (Ур*Этап: ${1} | Вещи: ${2})", "[Life Price] Total: ${0} (Lvl*Stage: ${1} | Items: ${2})", total, levelStage, itemSum),
                        new Color(1f, 0.4f, 0.4f), 5f);
                }
            }

            // Two equal columns share the width less 32 pixels of margins: (1040 - 32) / 2 = 504
            // wide and 640 - 135 = 505 tall. The right column starts at 16 + 504 = 520, which
            // leaves a 4-pixel gap between the columns.
            float colWidth = (_windowRect.width - 32) / 2f;
            float colHeight = _windowRect.height - 135f;

            Rect leftCol = new Rect(_windowRect.x + 12f, _windowRect.y + 68f, colWidth, colHeight);
            Rect rightCol = new Rect(_windowRect.x + 16f + colWidth, _windowRect.y + 68f, colWidth, colHeight);

            DrawEventsColumn(leftCol, ChaosPolarity.Good, master);
            DrawEventsColumn(rightCol, ChaosPolarity.Bad, master);

            Rect statsBar = new Rect(_windowRect.x + 12f, _windowRect.yMax - 28f, _windowRect.width - 24f, 24f);
            GUIHelper.DrawRect(statsBar, new Color(0.09f, 0.11f, 0.16f, 0.95f));
            GUIHelper.DrawBorder(statsBar, new Color(0.25f, 0.3f, 0.4f, 0.85f), 1);

            // The odds use the local FiftyFiftyActive flag, so they change as soon as the 50/50
            // button sets it.
            var chances = ChaosEventManager.CalculateChances(master, RouletteManager.Instance.FiftyFiftyActive);
            int nextCost = RouletteManager.Instance.GetCurrentCost();
            int freeRolls = RouletteManager.Instance.FreeRollsAvailable;
            uint goldBal = master != null ? master.money : 0;

            // Without a master, the rarity multiplier defaults to 1, which keeps the tag below
            // hidden.
            float currentRarityMultiplier = master != null ? RouletteManager.Instance.GetPlayerTierMultiplier(master) : 1f;
            string multTag = "";
            // The tag appears only when the multiplier differs from 1 by more than 0.01: green
            // above 1 and red below it, with two decimals, so 1.25 shows as x1.25.
            if (Mathf.Abs(currentRarityMultiplier - 1f) > 0.01f)
            {
                multTag = currentRarityMultiplier > 1f
                    ? Localization.Format("  |  <b>{0}:</b> <color=#4ADE80>x{1:F2}</color>", "  |  <b>{0}:</b> <color=#4ADE80>x{1:F2}</color>", Localization.Get("Редкость", "Rarity"), currentRarityMultiplier)
                    : Localization.Format("  |  <b>{0}:</b> <color=#F87171>x{1:F2}</color>", "  |  <b>{0}:</b> <color=#F87171>x{1:F2}</color>", Localization.Get("Редкость", "Rarity"), currentRarityMultiplier);
            }

            // Chance Doll indicator
            int chanceDollCount = RouletteManager.GetChanceDollCount(master?.inventory);
            string chanceDollTag = "";
            if (chanceDollCount > 0)
            {
                // The first doll gives the base chance and each extra doll adds the stack chance,
                // clamped to 0–100. With a base of 10 and a stack of 5, three dolls give 10 + 2 ×
                // 5 = 20%.
                float dollChance = Mathf.Clamp(
                    ModConfig.ChanceDollBaseChancePercent.Value +
                    (chanceDollCount - 1) * ModConfig.ChanceDollStackChancePercent.Value,
                    0f, 100f);
                chanceDollTag = Localization.Format("  |  <b>{0}:</b> <color=#38E54D>{1} шт. ({2:F0}%)</color>", "  |  <b>{0}:</b> <color=#38E54D>{1}x ({2:F0}%)</color>", Localization.Get("Кукла", "Doll"), chanceDollCount, dollChance);
            }

            // Solitude indicator
            int solitudeCount = RouletteManager.GetSolitudeCount(master?.inventory);
            int solitudeRollsAvail = RouletteManager.Instance.SolitudeRollsAvailable;
            string solitudeTag = "";
            // The Solitude tag also appears when rolls remain but the item count is zero, so
            // leftover spins stay visible.
            if (solitudeCount > 0 || solitudeRollsAvail > 0)
            {
                float solBonus = RouletteManager.Instance.SolitudeRarityMultiplierBonus;
                solitudeTag = Localization.Format("  |  <b>{0}:</b> <color=#4ADEDE>{1} шт. ({2} кр., +x{3:F2})</color>", "  |  <b>{0}:</b> <color=#4ADEDE>{1}x ({2} spins, +x{3:F2})</color>", Localization.Get("Одиночество", "Solitude"), solitudeCount, solitudeRollsAvail, solBonus);
            }

            int pendingVoidAvail = RouletteManager.Instance.PendingVoidRollsAvailable;
            // When present, the void tag fills slot {7}, just before the odds, and ends with its
            // own separator; otherwise the slot is empty.
            string voidTag = pendingVoidAvail > 0 ? Localization.Format("<b>{0} [{1}]:</b> <color=#C084FC>{2}</color>  |  ", "<b>{0} [{1}]:</b> <color=#C084FC>{2}</color>  |  ", Localization.Get("Бездна", "Void"), ModConfig.VoidSpinHotkey.Value, pendingVoidAvail) : "";
            // Both language variants share one template whose slots 15–17 take the optional
            // rarity, doll and Solitude tags, each starting with its own separator.
            string statsText = Localization.Format("<b>{0}:</b> ${1}  |  <b>{2} [{3}]:</b> ${4}  |  <b>{5}:</b> {6}  |  {7}<b>{8}:</b> <color=#4ADE80>● {9} {10:F0}%</color> / <color=#C0C0C0>{11} {12:F0}%</color> / <color=#F87171>● {13} {14:F0}%</color>{15}{16}{17}", "<b>{0}:</b> ${1}  |  <b>{2} [{3}]:</b> ${4}  |  <b>{5}:</b> {6}  |  {7}<b>{8}:</b> <color=#4ADE80>● {9} {10:F0}%</color> / <color=#C0C0C0>{11} {12:F0}%</color> / <color=#F87171>● {13} {14:F0}%</color>{15}{16}{17}", Localization.Get("Золото", "Gold"), goldBal, Localization.Get("След. крутка", "Next Spin"), ModConfig.Hotkey.Value, nextCost, Localization.Get("Бесплатных", "Free"), freeRolls, voidTag, Localization.Get("Шансы", "Odds"), Localization.Get("Удача", "Fortune"), chances.GoodPercent, Localization.Get("Нейтр.", "Neutral"), chances.NeutralPercent, Localization.Get("Бедствие", "Calamity"), chances.BadPercent, multTag, chanceDollTag, solitudeTag);

            GUI.Label(new Rect(statsBar.x + 8f, statsBar.y + 3f, statsBar.width - 16f, 20f), statsText, _statsStyle);

            // The top cursor is drawn last so it renders above every other element in the window.
            GUIHelper.DrawTopCursor(_windowRect, scale, _windowRect.position);
            }  // end using GuiScaleScope
            }
            finally
            {
                GUI.enabled = prevGuiEnabled;  // always restore
            }
        }

        /// <summary>
        /// Fills one column with every event of the given polarity, with a Test button to run it on
        /// the host and a Spin button to run it through the roulette UI.
        /// </summary>
        private void DrawEventsColumn(Rect rect, ChaosPolarity polarity, CharacterMaster master)
        {
            GUIHelper.DrawRect(rect, new Color(0.08f, 0.1f, 0.14f, 0.92f));
            Color borderColor = polarity == ChaosPolarity.Good 
                ? new Color(0.25f, 0.8f, 0.4f, 0.85f) 
                : new Color(0.9f, 0.3f, 0.35f, 0.85f);
            GUIHelper.DrawBorder(rect, borderColor, 1);

            List<ChaosEventType> eventsList;
            if (polarity == ChaosPolarity.Good)
            {
                // The list is rebuilt on every GUI event, and its order sets the row numbers
                // shown.
                eventsList = new List<ChaosEventType>
                {
                    ChaosEventType.DoubleItem, ChaosEventType.TemporaryDuplicates, ChaosEventType.SpectralDuplicates, ChaosEventType.QualityCashback, ChaosEventType.DoubleGold,
                    ChaosEventType.NextStageFreeRolls, ChaosEventType.KillEnemies30, ChaosEventType.AllyMirror, ChaosEventType.Heal50Percent, ChaosEventType.FriendlyClone, 
                    ChaosEventType.ElementalAspectDrop, ChaosEventType.TierOddsBoost, ChaosEventType.AlliedDroneSquad
                };
                // The extra Quality-only events are appended only when QualityCompat reports the
                // Quality add-on as loaded, so the column has 14 rows instead of 13 in that case.
                if (Compat.QualityCompat.IsQualityLoaded) eventsList.Add(ChaosEventType.ForgeAnomaly);
            }
            else
            {
                eventsList = new List<ChaosEventType>
                {
                    ChaosEventType.LoseGold30, ChaosEventType.CostIncrease10, ChaosEventType.RandomLunarOrVoid, ChaosEventType.TierDownSacrifice, ChaosEventType.NextSpinFiftyFifty,
                    ChaosEventType.HallowedCurse, ChaosEventType.DamageHp30, ChaosEventType.ConvertHpToBarrier, ChaosEventType.EnemyItemMimic, ChaosEventType.EvilClone, 
                    ChaosEventType.RandomStageArtifact, ChaosEventType.CombatShrineX2,
                    ChaosEventType.LowGravityMoonX2, ChaosEventType.TierOddsPenalty, ChaosEventType.HostileDroneSquad
                };
                if (Compat.QualityCompat.IsQualityLoaded) eventsList.Add(ChaosEventType.VoidCorrosion);
            }
            ChaosEventType[] events = eventsList.ToArray();

            // Disabled events are counted out of the header total but stay listed with an [OFF]
            // tag, and their buttons still work.
            int activeCount = 0;
            for (int i = 0; i < events.Length; i++)
            {
                if (ChaosEventManager.IsEventAllowed(events[i])) activeCount++;
            }

            string colHeader = polarity == ChaosPolarity.Good 
                ? Localization.Format("<color=#4ADE80><b>🟢 {0}/{1} ПОЛОЖИТЕЛЬНЫХ СОБЫТИЙ (УДАЧА)</b></color>", "<color=#4ADE80><b>🟢 {0}/{1} POSITIVE EVENTS (FORTUNE)</b></color>", activeCount, events.Length) 
                : Localization.Format("<color=#F87171><b>🔴 {0}/{1} НЕГАТИВНЫХ СОБЫТИЙ (БЕДСТВИЕ)</b></color>", "<color=#F87171><b>🔴 {0}/{1} NEGATIVE EVENTS (CALAMITY)</b></color>", activeCount, events.Length);
            
            GUI.Label(new Rect(rect.x + 8f, rect.y + 4f, rect.width - 16f, 20f), colHeader, _sectionHeaderStyle);

            float rowYStart = rect.y + 26f;
            // The available height is split evenly among the rows. The bad column has 15 events,
            // so each row is (505 - 30) / 15 ≈ 31.7 pixels tall.
            float rowHeight = (rect.height - 30f) / events.Length;

            for (int i = 0; i < events.Length; i++)
            {
                ChaosEventType evType = events[i];
                ChaosEventDefinition def = ChaosEventManager.GetDefinition(evType);
                // A missing definition skips drawing, but the row keeps its slot, since the
                // position comes from i; that leaves a blank gap instead of moving later rows up.
                if (def == null) continue;

                Rect itemRow = new Rect(rect.x + 4f, rowYStart + i * rowHeight, rect.width - 8f, rowHeight - 2f);
                
                // Alternating zebra striping
                Color zebraColor = (i % 2 == 0) ? new Color(0.1f, 0.12f, 0.17f, 0.85f) : new Color(0.12f, 0.14f, 0.2f, 0.85f);
                GUIHelper.DrawRect(itemRow, zebraColor);

                string numStr = (i + 1).ToString() + ". ";
                string disabledTag = ChaosEventManager.IsEventAllowed(evType) ? "" : (Localization.IsRussian ? " <color=#6B7280>[ВЫКЛ]</color>" : " <color=#6B7280>[OFF]</color>");
                string labelStr = numStr + "<b>" + def.Title + "</b>" + disabledTag;
                
                // The label leaves 150 pixels on the right for the two 68-pixel buttons and their
                // gaps.
                GUI.Label(new Rect(itemRow.x + 6f, itemRow.y + 4f, itemRow.width - 150f, rowHeight - 6f), labelStr, _itemRowStyle);

                Rect testBtn = new Rect(itemRow.xMax - 144f, itemRow.y + 3f, 68f, rowHeight - 6f);
                GUIStyle actionStyle = polarity == ChaosPolarity.Good ? _buttonStyleGood : _buttonStyleBad;
                if (GUI.Button(testBtn, Localization.Get("Тест", "Test"), actionStyle))
                {
                    ExecuteInstantTest(master, evType);
                }

                Rect spinBtn = new Rect(itemRow.xMax - 72f, itemRow.y + 3f, 68f, rowHeight - 6f);
                if (GUI.Button(spinBtn, Localization.Get("Спин", "Spin"), _buttonStyleUtil))
                {
                    // The panel is closed first so the spin runs with the admin window hidden and
                    // its cursor released.
                    SetOpen(false);
                    if (RouletteUI.Instance != null)
                    {
                        RouletteUI.Instance.TriggerSpinAction(evType, null);
                    }
                }
            }
        }

        /// <summary>
        /// A server applies the action in the same call, and a client only sends the command, so
        /// the result arrives later over the network.
        /// </summary>
        private void SendAdminAction(CharacterMaster master, string actionKind, int param = 0)
        {
            if (master == null) return;
            if (NetworkServer.active)
            {
                Hooks.DropSuppressionHooks.ExecuteAdminActionServer(master, actionKind, param);
            }
            else
            {
                // A new GUID in N format (32 hex digits, no dashes) makes every command string
                // unique, even when the same action is repeated with the same parameter.
                string cmdNonce = Guid.NewGuid().ToString("N");
                // The identifier is percent-encoded, which escapes any colons so the
                // colon-separated fields of the command text stay apart.
                string encIdentifier = Uri.EscapeDataString(PlayerUtil.GetMasterIdentifier(master));
                NetworkHelper.SendToServer($"[ItemRoulette:AdminAction:{cmdNonce}:{master.netId.Value}:{encIdentifier}:{actionKind}:{param}]");
            }
        }

        /// <summary>
        /// Sends the event type as the TestChaos parameter. The toast is only a local preview and
        /// is shown whether or not the host runs the event.
        /// </summary>
        private void ExecuteInstantTest(CharacterMaster master, ChaosEventType evType)
        {
            if (master == null) return;
            
            // Route instant test actions through the server admin action command
            // so execution happens authoritatively on the host.
            SendAdminAction(master, "TestChaos", (int)evType);

            // The display definition is preferred, and the plain definition is used only when no
            // display one exists; without either, no toast is shown.
            var def = ChaosEventManager.GetDisplayDefinition(evType) ?? ChaosEventManager.GetDefinition(evType);
            if (RouletteUI.Instance != null && def != null)
            {
                string polText = def.Polarity == ChaosPolarity.Good ? Localization.Get("УДАЧА", "FORTUNE") : Localization.Get("БЕДСТВИЕ", "CALAMITY");
                RouletteUI.Instance.ShowToast($"[{polText}] <b>{def.Title}</b>: {def.Description}", def.Color, 3.5f);
            }
        }
    }
}
