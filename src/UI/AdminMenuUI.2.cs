/*
 * Provides an in-run test panel, drawn with Unity's immediate-mode GUI, that grants resources and
 * fires chaos events on demand. Update watches the configured hotkey and the host's enable flag,
 * and routes each open or close through SetOpen, which takes or releases the shared cursor. While
 * the panel is open, OnGUI rebuilds the whole window every frame: an action bar of grant buttons,
 * two columns listing good and bad chaos events with Test and Spin buttons, and a footer of live
 * roulette stats. Grants and tests go through SendAdminAction, which runs the action directly on
 * the host or sends a text request to the server from a client. Several buttons also update the
 * local RouletteManager and show a toast.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using RoR2;
using ItemRoulette.Compat;
using ItemRoulette.Configuration;
using ItemRoulette.Core;
using ItemRoulette.Hooks;
using UnityEngine.Networking;

namespace ItemRoulette.UI
{
    /// <summary>
    /// Other scripts reach the panel through the static Instance, which points at the last
    /// component to run Awake.
    /// </summary>
    public class AdminMenuUI : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake and cleared in OnDestroy, so Instance is null once the registered component
        /// is destroyed.
        /// </summary>
        private static AdminMenuUI _instance;
        public static AdminMenuUI Instance => _instance;

        /// <summary>
        /// Default window position and size in screen pixels. OnGUI replaces it whenever it no
        /// longer fits the screen or is narrower than 960.
        /// </summary>
        private Rect _windowRect = new Rect(50, 40, 1040, 640);
        
        /// <summary>
        /// Changed only through SetOpen, so cursor capture stays paired with the open state.
        /// </summary>
        private bool _isOpen = false;
        public bool IsOpen => _isOpen;

        /// <summary>
        /// All seven styles are built lazily by InitStyles on the first OnGUI call and are null
        /// until then.
        /// </summary>
        private GUIStyle _winHeaderStyle;
        private GUIStyle _sectionHeaderStyle;
        private GUIStyle _itemRowStyle;
        private GUIStyle _buttonStyleGood;
        private GUIStyle _buttonStyleBad;
        private GUIStyle _buttonStyleUtil;
        private GUIStyle _statsStyle;
        private Vector2 _scrollPos = Vector2.zero;

        private void Awake()
        {
            _instance = this;
        }

        /// <summary>
        /// The cursor is released on disable as well as on destroy, so a hidden or removed panel
        /// does not keep holding it.
        /// </summary>
        private void OnDisable()
        {
            ReleaseCursor();
        }

        private void OnDestroy()
        {
            ReleaseCursor();
            // Cleared only if this is still the registered instance, so destroying an older copy
            // leaves a newer one reachable.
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
        /// Sole place that changes _isOpen. A call with the current value returns at once, so
        /// acquire and release happen only once per real transition.
        /// </summary>
        public void SetOpen(bool open)
        {
            if (_isOpen == open) return;
            _isOpen = open;
            if (_isOpen)
            {
                CaptureCursor();
            }
            else
            {
                ReleaseCursor();
                // Suppressing player buttons on close is best effort. Any exception from the
                // master lookup or the casino UI is caught and ignored, so the state change and
                // cursor release above always stand.
                try
                {
                    var master = GetLocalMaster();
                    if (master != null && master.playerCharacterMasterController != null)
                    {
                        CasinoRouletteUI.SuppressPlayerButtons(master.playerCharacterMasterController);
                    }
                }
                catch { }
            }
        }

        private void Update()
        {
            // Outside a run the panel is forced shut and nothing else is checked.
            if (RoR2.Run.instance == null)
            {
                if (_isOpen) SetOpen(false);
                return;
            }

            // While typing or input is blocked, everything below is skipped, including the forced
            // close when the host disables the panel. That check runs again once input is free.
            if (GUIHelper.IsTypingOrInputBlocked()) return;

            if (UnityEngine.Input.GetKeyDown(ModConfig.AdminMenuHotkeyKey))
            {
                // When the host has the panel disabled, the hotkey shows a warning toast and
                // closes the panel instead of toggling it.
                if (!ModConfig.IsAdminPanelActive)
                {
                    RouletteUI.Instance?.ShowToast(
                        Localization.Get("<color=#FF5555>[АДМИН] Панель отключена в настройках хоста.</color>", "<color=#FF5555>[ADMIN] Panel is disabled in host settings.</color>"),
                        new Color(1f, 0.4f, 0.4f), 3f);
                    if (_isOpen) SetOpen(false);
                    return;
                }
                SetOpen(!_isOpen);
            }

            // Also closes the panel when the host disables it while it is open, even without a key
            // press.
            if (!ModConfig.IsAdminPanelActive && _isOpen)
            {
                SetOpen(false);
                return;
            }

            // Escape goes to the shared menu closer instead of calling SetOpen directly.
            if (_isOpen && UnityEngine.Input.GetKeyDown(KeyCode.Escape))
            {
                UiCommon.CloseOpenMenus();
            }
        }

        private void LateUpdate()
        {
        }

        private void InitStyles()
        {
            // _winHeaderStyle serves as the sentinel for every style because all of them are
            // created together. GUI.skin can only be used inside OnGUI, which is why this runs
            // from there.
            if (_winHeaderStyle != null) return;
            _winHeaderStyle = new GUIStyle(GUI.skin.label)
            {
                fontSize = 15,
                fontStyle = FontStyle.Bold,
                alignment = TextAnchor.MiddleCenter,
                normal = { textColor = new Color(1f, 0.88f, 0.35f) }
            };
            _sectionHeaderStyle = new GUIStyle(GUI.skin.label)
            {
                fontSize = 12,
                fontStyle = FontStyle.Bold,
                alignment = TextAnchor.MiddleLeft,
                richText = true,
                normal = { textColor = Color.white }
            };
            _itemRowStyle = new GUIStyle(GUI.skin.label)
            {
                fontSize = 11,
                fontStyle = FontStyle.Normal,
                alignment = TextAnchor.MiddleLeft,
                richText = true,
                normal = { textColor = new Color(0.9f, 0.9f, 0.9f) }
            };
            _buttonStyleGood = new GUIStyle(GUI.skin.button)
            {
                fontSize = 11,
                fontStyle = FontStyle.Bold,
                normal = { textColor = new Color(0.2f, 1f, 0.4f) }
            };
            _buttonStyleBad = new GUIStyle(GUI.skin.button)
            {
                fontSize = 11,
                fontStyle = FontStyle.Bold,
                normal = { textColor = new Color(1f, 0.35f, 0.35f) }
            };
            _buttonStyleUtil = new GUIStyle(GUI.skin.button)
            {
                fontSize = 11,
                fontStyle = FontStyle.Bold,
                normal = { textColor = new Color(0.85f, 0.9f, 1f) }
            };
            _statsStyle = new GUIStyle(GUI.skin.label)
            {
                fontSize = 11,
                fontStyle = FontStyle.Normal,
                alignment = TextAnchor.MiddleLeft,
                richText = true,
                normal = { textColor = new Color(0.8f, 0.85f, 0.95f) }
            };
        }

        private CharacterMaster GetLocalMaster()
        {
            return PlayerUtil.GetLocalMaster();
        }

        private void OnGUI()
        {
            if (!_isOpen || RoR2.Run.instance == null) return;

            // GUI.enabled is global to all OnGUI drawing, so the prior value is saved here and
            // restored in finally, including on the early return after Close. While the player is
            // typing, the panel still draws, but its controls stop reacting.
            bool savedEnabled = GUI.enabled;
            if (GUIHelper.IsTypingOrInputBlocked())
            {
                GUI.enabled = false;
            }

            try
            {
                InitStyles();

                // Keep window framed to the safe visible screen area at all times.
                if (_windowRect.width > Screen.width || _windowRect.height > Screen.height || _windowRect.width < 960f)
                {
                    // Resets to (30,30) with a 60-pixel margin. On 1920x1080 this gives 1040x640.
                    // On a screen 1000 wide the width becomes 940, which is still under 960, so
                    // the same reset runs every frame.
                    _windowRect = new Rect(30f, 30f, Mathf.Min(1040f, Screen.width - 60f), Mathf.Min(640f, Screen.height - 60f));
                }
                
                // Reset GUI tint
                GUI.color = Color.white;

                // 1. Main Background & Borders
                GUIHelper.DrawRect(_windowRect, new Color(0.06f, 0.08f, 0.12f, 0.98f));
                GUIHelper.DrawBorder(_windowRect, new Color(0.35f, 0.45f, 0.65f, 0.95f), 2);

                // 2. Header
                GUI.Label(new Rect(_windowRect.x + 10, _windowRect.y + 6, _windowRect.width - 90, 24), 
                    Localization.Format("[ItemRoulette] ТЕСТОВОЕ АДМИН-МЕНЮ ХАОСА [{0}]", "[ItemRoulette] CHAOS ADMIN TEST MENU [{0}]", ModConfig.AdminMenuHotkey.Value), _winHeaderStyle);
                
                // Closing returns at once, so no further controls are drawn or handled this frame.
                // The finally block still restores GUI.enabled.
                if (GUI.Button(new Rect(_windowRect.xMax - 75, _windowRect.y + 6, 65, 22), Localization.Get("✕ Закрыть", "✕ Close"), _buttonStyleUtil))
                {
                    SetOpen(false);
                    return;
                }

                // 3. Action Bar
                var master = GetLocalMaster();
                Rect actionBar = new Rect(_windowRect.x + 12, _windowRect.y + 34, _windowRect.width - 24, 28);
                GUIHelper.DrawRect(actionBar, new Color(0.1f, 0.13f, 0.18f, 0.95f));
                GUIHelper.DrawBorder(actionBar, new Color(0.2f, 0.25f, 0.35f, 0.85f), 1);

                // Buttons are laid out from left to right, and each one advances curX by its width
                // plus a 4-pixel gap: the 82-wide gold button moves it by 86.
                float curX = actionBar.x + 4;
                float btnY = actionBar.y + 3;

                if (GUI.Button(new Rect(curX, btnY, 82, 22), Localization.Get("+1,000 Золота", "+1,000 Gold"), _buttonStyleGood))
                {
                    // Only sends the request; no local state changes here.
                    if (master != null) SendAdminAction(master, "AddMoney", 1000);
                }
                curX += 86;

                if (GUI.Button(new Rect(curX, btnY, 78, 22), Localization.Get("★ Казино", "★ Casino"), _buttonStyleGood))
                {
                    // The admin panel is closed before the casino opens, so both are not open
                    // together.
                    SetOpen(false);
                    CasinoRouletteUI.Instance?.Open();
                }
                curX += 82;

                // The label and colour come from RouletteUI's current auto-spin state on every
                // frame. With no RouletteUI the button reads OFF and clicking it does nothing.
                bool forceAuto = RouletteUI.Instance != null && RouletteUI.Instance.IsAutoSpinActive;
                string autoTxt = forceAuto
                    ? Localization.Get("Авто: ВКЛ", "Auto: ON")
                    : Localization.Get("Авто: ВЫКЛ", "Auto: OFF");
                if (GUI.Button(new Rect(curX, btnY, 74, 22), autoTxt, forceAuto ? _buttonStyleGood : _buttonStyleUtil))
                {
                    if (RouletteUI.Instance != null)
                    {
                        RouletteUI.Instance.ToggleAutoSpin();
                    }
                }
                curX += 78;

                // The master check is part of the condition, so with no local master a click does
                // nothing. After the request is sent, the same grant is applied to the local
                // RouletteManager and a toast confirms it; the next buttons follow this pattern.
                if (GUI.Button(new Rect(curX, btnY, 72, 22), Localization.Get("+5 Беспл.", "+5 Free"), _buttonStyleGood) && master != null)
                {
                    SendAdminAction(master, "AddFreeRolls", 5);
                    RouletteManager.Instance.AddFreeRolls(5);
                    RouletteUI.Instance?.ShowToast(
                        Localization.Get("+5 Бесплатных круток!", "+5 Free spins!"),
                        new Color(0.40f, 0.95f, 0.50f), 2.5f);
                }
                curX += 76;

                if (GUI.Button(new Rect(curX, btnY, 68, 22), Localization.Get("+1 Красн.", "+1 Red"), _buttonStyleGood) && master != null)
                {
                    SendAdminAction(master, "AddFreeLegendary", 1);
                    RouletteManager.Instance.AddFreeLegendaryRolls(1);
                    RouletteUI.Instance?.ShowToast(
                        Localization.Get("+1 Легендарная крутка!", "+1 Legendary spin!"),
                        ItemPoolHelper.ColorLegendary, 2.5f);
                }
                curX += 72;

                if (GUI.Button(new Rect(curX, btnY, 72, 22), Localization.Get("+1 Бездна", "+1 Void"), _buttonStyleGood) && master != null)
                {
                    SendAdminAction(master, "AddPendingVoid", 1);
                    RouletteManager.Instance.AddPendingVoidRolls(1);
                    RouletteUI.Instance?.ShowToast(
                        Localization.Get("+1 Крутка Бездны!", "+1 Void spin!"),
                        ItemPoolHelper.ColorVoid, 2.5f);
                }
                curX += 76;

                // Only switches 50/50 on; this bar has no matching off button.
                if (GUI.Button(new Rect(curX, btnY, 74, 22), Localization.Get("50/50: ВКЛ", "50/50: ON"), _buttonStyleBad) && master != null)
                {
                    SendAdminAction(master, "SetFiftyFifty", 1);
                    RouletteManager.Instance.FiftyFiftyActive = true;
                    RouletteUI.Instance?.ShowToast(
                        Localization.Get("Режим 50/50 активен!", "50/50 mode active!"),
                        new Color(1f, 0.50f, 0.20f), 2.5f);
                }
                curX += 78;

                if (GUI.Button(new Rect(curX, btnY, 78, 22), Localization.Get("Сброс цены", "Reset Cost"), _buttonStyleUtil) && master != null)
                {
                    SendAdminAction(master, "ResetCost");
                    // Sets the local cost penalty multiplier to zero alongside the ResetCost
                    // request.
                    RouletteManager.Instance.ChaosCostPenaltyMultiplier = 0.0f;
                    RouletteUI.Instance?.ShowToast(
                        Localization.Get("Штраф цены рулетки сброшен!", "Cost penalty reset!"),
                        new Color(0.40f, 0.95f, 0.50f), 2.5f);
                }
                curX += 82;

                if (GUI.Button(new Rect(curX, btnY, 82, 22), Localization.Get("Сброс редк.", "Reset Luck"), _buttonStyleUtil) && master != null)
                {
                    SendAdminAction(master, "ResetLuck");
                    // Clears the local per-player tier multipliers. The footer then hides its
                    // rarity segment, which shows only outside 0.01 of 1.
                    RouletteManager.Instance.ClearPlayerTierMultipliers();
                    RouletteUI.Instance?.ShowToast(
                        Localization.Get("Модификатор редкости сброшен (x1.00)!", "Rarity odds modifier reset (x1.00)!"),
                        new Color(0.40f, 0.95f, 0.50f), 2.5f);
                }
                curX += 86;

                // The spectral and temporary grants send counts of 5 and 10 and change no local
                // state.
                if (GUI.Button(new Rect(curX, btnY, 80, 22), Localization.Get("+Спектр x5", "+Spectral x5"), _buttonStyleGood))
                {
                    if (master != null) SendAdminAction(master, "GrantSpectral", 5);
                }
                curX += 84;

                if (GUI.Button(new Rect(curX, btnY, 76, 22), Localization.Get("+Врем x10", "+Temp x10"), _buttonStyleGood))
                {
                    if (master != null) SendAdminAction(master, "GrantTemp", 10);
                }
                curX += 80;

                if (GUI.Button(new Rect(curX, btnY, 88, 22), Localization.Get("☠ Цена жизни", "☠ Life Price"), _buttonStyleBad))
                {
                    // CalculateLifeBetPrice returns a tuple of the total, the level-times-stage
                    // part and the item part. The result is only shown as a five-second toast
                    // through the casino UI, so nothing appears when that UI is absent.
                    var priceParts = CasinoRouletteHelper.CalculateLifeBetPrice(master);
                    uint totalPrice = priceParts.Item1;
                    uint levelStagePrice = priceParts.Item2;
                    uint itemComponentPrice = priceParts.Item3;
                    if (CasinoRouletteUI.Instance != null)
                    {
                        CasinoRouletteUI.Instance.ShowToast(Localization.Format("[Цена Жизни] Итого: ${0} (Ур*Этап: ${1} | Вещи: ${2})", "[Life Price] Total: ${0} (Lvl*Stage: ${1} | Items: ${2})", totalPrice, levelStagePrice, itemComponentPrice), new Color(1f, 0.4f, 0.4f), 5f);
                    }
                }

                // 4. Split Panels
                float panelWidth = (_windowRect.width - 32) / 2f;
                // Panels start 68 pixels below the window top. With the default 1040x640 window,
                // each is (1040-32)/2 = 504 wide and 640-135 = 505 tall, and the bad column starts
                // at x+520, which leaves room for the footer at yMax-28.
                float panelHeight = _windowRect.height - 135;

                Rect goodRect = new Rect(_windowRect.x + 12, _windowRect.y + 68, panelWidth, panelHeight);
                Rect badRect = new Rect(_windowRect.x + 16 + panelWidth, _windowRect.y + 68, panelWidth, panelHeight);

                DrawEventsColumn(goodRect, ChaosPolarity.Good, master);
                DrawEventsColumn(badRect, ChaosPolarity.Bad, master);

                // 5. Footer
                Rect footerRect = new Rect(_windowRect.x + 12, _windowRect.yMax - 28, _windowRect.width - 24, 24);
                GUIHelper.DrawRect(footerRect, new Color(0.09f, 0.11f, 0.16f, 0.95f));
                GUIHelper.DrawBorder(footerRect, new Color(0.25f, 0.30f, 0.40f, 0.85f), 1);

                // Odds use the local master and the current 50/50 flag. With no master, gold shows
                // 0 and the tier multiplier falls back to 1.
                ChaosChances chances = ChaosEventManager.CalculateChances(master, RouletteManager.Instance.FiftyFiftyActive);
                int currentCost = RouletteManager.Instance.GetCurrentCost();
                int freeRolls = RouletteManager.Instance.FreeRollsAvailable;
                uint playerMoney = master != null ? master.money : 0;
                
                float tierMultiplier = master != null ? RouletteManager.Instance.GetPlayerTierMultiplier(master) : 1.0f;
                string tierTxt = "";
                // The rarity segment appears only when the multiplier differs from 1 by more than
                // 0.01: 1.25 shows a green x1.25, 0.80 shows a red x0.80, and 1.005 shows nothing.
                if (Mathf.Abs(tierMultiplier - 1.0f) > 0.01f)
                {
                    tierTxt = tierMultiplier > 1.0f
                        ? Localization.Format("  |  <b>{0}:</b> <color=#4ADE80>x{1:F2}</color>", "  |  <b>{0}:</b> <color=#4ADE80>x{1:F2}</color>", Localization.Get("Редкость", "Rarity"), tierMultiplier)
                        : Localization.Format("  |  <b>{0}:</b> <color=#F87171>x{1:F2}</color>", "  |  <b>{0}:</b> <color=#F87171>x{1:F2}</color>", Localization.Get("Редкость", "Rarity"), tierMultiplier);
                }

                int dollCount = RouletteManager.GetChanceDollCount(master?.inventory);
                string dollTxt = "";
                if (dollCount > 0)
                {
                    // The bonus is the base percent plus the stack percent for each extra doll,
                    // clamped to 0..100. With a base of 10 and a stack of 5, three dolls give 10 +
                    // 2*5 = 20%.
                    float dollBonus = Mathf.Clamp(ModConfig.ChanceDollBaseChancePercent.Value + (dollCount - 1) * ModConfig.ChanceDollStackChancePercent.Value, 0f, 100f);
                    dollTxt = Localization.Format("  |  <b>{0}:</b> <color=#38E54D>{1} шт. ({2:F0}%)</color>", "  |  <b>{0}:</b> <color=#38E54D>{1}x ({2:F0}%)</color>", Localization.Get("Кукла", "Doll"), dollCount, dollBonus);
                }

                int solitudeCount = RouletteManager.GetSolitudeCount(master?.inventory);
                int solSpinsAvailable = RouletteManager.Instance.SolitudeRollsAvailable;
                string solituteTxt = "";
                // Shown when the local player holds the item or solitude spins remain, so leftover
                // spins stay visible after the item is gone.
                if (solitudeCount > 0 || solSpinsAvailable > 0)
                {
                    float soloMulti = RouletteManager.Instance.SolitudeRarityMultiplierBonus;
                    solituteTxt = Localization.Format("  |  <b>{0}:</b> <color=#4ADEDE>{1} шт. ({2} кр., +x{3:F2})</color>", "  |  <b>{0}:</b> <color=#4ADEDE>{1}x ({2} spins, +x{3:F2})</color>", Localization.Get("Одиночество", "Solitude"), solitudeCount, solSpinsAvailable, soloMulti);
                }

                int pendingSpins = RouletteManager.Instance.PendingVoidRollsAvailable;
                // This segment ends with its own separator because it is inserted at {7}, just
                // before the odds. It is empty when no void spins are pending.
                string spinTxt = pendingSpins > 0 ? Localization.Format("<b>{0} [{1}]:</b> <color=#C084FC>{2}</color>  |  ", "<b>{0} [{1}]:</b> <color=#C084FC>{2}</color>  |  ", Localization.Get("Бездна", "Void"), ModConfig.VoidSpinHotkey.Value, pendingSpins) : "";

                // Placeholders {15} to {17} take the optional rarity, doll and solitude segments.
                // Each starts with its own separator or is empty, so missing ones leave no stray
                // dividers.
                string statsInfo = Localization.Format("<b>{0}:</b> ${1}  |  <b>{2} [{3}]:</b> ${4}  |  <b>{5}:</b> {6}  |  {7}<b>{8}:</b> <color=#4ADE80>● {9} {10:F0}%</color> / <color=#C0C0C0>{11} {12:F0}%</color> / <color=#F87171>● {13} {14:F0}%</color>{15}{16}{17}", "<b>{0}:</b> ${1}  |  <b>{2} [{3}]:</b> ${4}  |  <b>{5}:</b> {6}  |  {7}<b>{8}:</b> <color=#4ADE80>● {9} {10:F0}%</color> / <color=#C0C0C0>{11} {12:F0}%</color> / <color=#F87171>● {13} {14:F0}%</color>{15}{16}{17}",
                    Localization.Get("Золото", "Gold"), playerMoney,
                    Localization.Get("След. крутка", "Next Spin"), ModConfig.Hotkey.Value, currentCost,
                    Localization.Get("Бесплатных", "Free"), freeRolls,
                    spinTxt,
                    Localization.Get("Шансы", "Odds"), Localization.Get("Удача", "Fortune"), chances.GoodPercent, Localization.Get("Нейтр.", "Neutral"), chances.NeutralPercent, Localization.Get("Бедствие", "Calamity"), chances.BadPercent,
                    tierTxt, dollTxt, solituteTxt
                );

                GUI.Label(new Rect(footerRect.x + 8, footerRect.y + 3, footerRect.width - 16, 20), statsInfo, _statsStyle);
                GUIHelper.DrawTopCursor(_windowRect);
            }
            finally
            {
                GUI.enabled = savedEnabled;
            }
        }

        /// <summary>
        /// Draws one bordered column for the given polarity: a fixed event list, a header counting
        /// how many of those events are currently allowed, and one row per event with Test and Spin
        /// buttons.
        /// </summary>
        private void DrawEventsColumn(Rect rect, ChaosPolarity polarity, CharacterMaster master)
        {
            GUIHelper.DrawRect(rect, new Color(0.08f, 0.10f, 0.14f, 0.92f));
            Color headerColor = polarity == ChaosPolarity.Good ? new Color(0.25f, 0.80f, 0.40f, 0.85f) : new Color(0.90f, 0.30f, 0.35f, 0.85f);
            GUIHelper.DrawBorder(rect, headerColor, 1);

            // The lists are fixed here at 13 good and 15 bad events. Each list gains one more
            // event when the Quality compat layer reports that it is loaded.
            List<ChaosEventType> validList;
            if (polarity == ChaosPolarity.Good)
            {
                validList = new List<ChaosEventType>
                {
                    ChaosEventType.DoubleItem, ChaosEventType.TemporaryDuplicates, ChaosEventType.SpectralDuplicates, ChaosEventType.QualityCashback,
                    ChaosEventType.DoubleGold, ChaosEventType.NextStageFreeRolls, ChaosEventType.KillEnemies30, ChaosEventType.AllyMirror,
                    ChaosEventType.Heal50Percent, ChaosEventType.FriendlyClone, ChaosEventType.ElementalAspectDrop, ChaosEventType.TierOddsBoost,
                    ChaosEventType.AlliedDroneSquad
                };
                if (QualityCompat.IsQualityLoaded) validList.Add(ChaosEventType.ForgeAnomaly);
            }
            else
            {
                validList = new List<ChaosEventType>
                {
                    ChaosEventType.LoseGold30, ChaosEventType.CostIncrease10, ChaosEventType.RandomLunarOrVoid, ChaosEventType.TierDownSacrifice,
                    ChaosEventType.NextSpinFiftyFifty, ChaosEventType.HallowedCurse, ChaosEventType.DamageHp30, ChaosEventType.ConvertHpToBarrier,
                    ChaosEventType.EnemyItemMimic, ChaosEventType.EvilClone, ChaosEventType.RandomStageArtifact, ChaosEventType.CombatShrineX2,
                    ChaosEventType.LowGravityMoonX2, ChaosEventType.TierOddsPenalty, ChaosEventType.HostileDroneSquad
                };
                if (QualityCompat.IsQualityLoaded) validList.Add(ChaosEventType.VoidCorrosion);
            }

            // activeCount counts only the events that IsEventAllowed accepts. The header shows it
            // against the full list length, for example 11/13.
            var events = validList.ToArray();
            int activeCount = 0;
            for (int i = 0; i < events.Length; i++)
            {
                if (ChaosEventManager.IsEventAllowed(events[i])) activeCount++;
            }

            string headerText = polarity == ChaosPolarity.Good
                ? Localization.Format("<color=#4ADE80><b>🟢 {0}/{1} ПОЛОЖИТЕЛЬНЫХ СОБЫТИЙ (УДАЧА)</b></color>", "<color=#4ADE80><b>🟢 {0}/{1} POSITIVE EVENTS (FORTUNE)</b></color>", activeCount, events.Length)
                : Localization.Format("<color=#F87171><b>🔴 {0}/{1} НЕГАТИВНЫХ СОБЫТИЙ (БЕДСТВИЕ)</b></color>", "<color=#F87171><b>🔴 {0}/{1} NEGATIVE EVENTS (CALAMITY)</b></color>", activeCount, events.Length);

            GUI.Label(new Rect(rect.x + 8, rect.y + 4, rect.width - 16, 20), headerText, _sectionHeaderStyle);

            float curY = rect.y + 26;
            // Rows share the height below the header evenly. With a panel 505 tall, this gives
            // (505-30)/13 = 36.5 per row for 13 good events and about 31.7 for 15 bad ones.
            float rowHeight = (rect.height - 30) / events.Length;

            for (int i = 0; i < events.Length; i++)
            {
                var evType = events[i];
                var def = ChaosEventManager.GetDefinition(evType);
                // An event with no definition is skipped. Row positions are computed from i, so
                // its slot stays as an empty gap and later rows do not shift up.
                if (def == null) continue;

                Rect rowRect = new Rect(rect.x + 4, curY + (i * rowHeight), rect.width - 8, rowHeight - 2);
                GUIHelper.DrawRect(rowRect, i % 2 == 0 ? new Color(0.10f, 0.12f, 0.17f, 0.85f) : new Color(0.12f, 0.14f, 0.20f, 0.85f));

                string indexTag = $"{i + 1}. ";
                // Disallowed events are still listed and can still be tested; they only get a grey
                // OFF marker, or its Russian text.
                string disabledTag = ChaosEventManager.IsEventAllowed(evType) ? "" : (Localization.IsRussian ? " <color=#6B7280>[ВЫКЛ]</color>" : " <color=#6B7280>[OFF]</color>");
                string titleTxt = indexTag + $"<b>{def.Title}</b>" + disabledTag;
                
                // The title width leaves 150 pixels on the right for the two 68-wide buttons at
                // xMax-144 and xMax-72.
                GUI.Label(new Rect(rowRect.x + 6, rowRect.y + 4, rowRect.width - 150, rowHeight - 6), titleTxt, _itemRowStyle);

                Rect testBtn = new Rect(rowRect.xMax - 144, rowRect.y + 3, 68, rowHeight - 6);
                GUIStyle btnStyle = polarity == ChaosPolarity.Good ? _buttonStyleGood : _buttonStyleBad;
                // Test fires the event at once through ExecuteInstantTest, without closing the
                // panel.
                if (GUI.Button(testBtn, Localization.Get("Тест", "Test"), btnStyle))
                {
                    ExecuteInstantTest(master, evType);
                }

                Rect spinBtn = new Rect(rowRect.xMax - 72, rowRect.y + 3, 68, rowHeight - 6);
                // Spin closes the panel first, then asks RouletteUI to run a spin with this event.
                // Without a RouletteUI the click only closes the panel.
                if (GUI.Button(spinBtn, Localization.Get("Спин", "Spin"), _buttonStyleUtil))
                {
                    SetOpen(false);
                    if (RouletteUI.Instance != null)
                    {
                        RouletteUI.Instance.TriggerSpinAction(evType);
                    }
                }
            }
        }

        /// <summary>
        /// On the host (NetworkServer.active) the action runs directly through
        /// DropSuppressionHooks; on a client it becomes a bracketed text message for the server. A
        /// null master drops the request.
        /// </summary>
        private void SendAdminAction(CharacterMaster master, string actionKind, int param = 0)
        {
            if (master == null) return;
            if (NetworkServer.active)
            {
                DropSuppressionHooks.ExecuteAdminActionServer(master, actionKind, param);
                return;
            }

            // The message is colon-separated: a new 32-hex-digit request id (format N has no
            // hyphens), the master's network id, the URL-escaped player identifier, the action
            // name and the integer parameter. Escaping turns any colon in the identifier into %3A,
            // so the identifier cannot add an extra field.
            string requestId = Guid.NewGuid().ToString("N");
            string playerId = Uri.EscapeDataString(PlayerUtil.GetMasterIdentifier(master));
            NetworkHelper.SendToServer($"[ItemRoulette:AdminAction:{requestId}:{master.netId.Value}:{playerId}:{actionKind}:{param}]");
        }

        /// <summary>
        /// Sends TestChaos with the event's enum value as the integer parameter, then shows a local
        /// toast. The display definition is preferred over the base one, and no toast appears if
        /// neither exists or RouletteUI is missing.
        /// </summary>
        private void ExecuteInstantTest(CharacterMaster master, ChaosEventType evType)
        {
            if (master == null) return;
            SendAdminAction(master, "TestChaos", (int)evType);

            ChaosEventDefinition def = ChaosEventManager.GetDisplayDefinition(evType) ?? ChaosEventManager.GetDefinition(evType);
            if (RouletteUI.Instance != null && def != null)
            {
                // The toast prefix follows the definition's own polarity, not the column the
                // button was in.
                string prefix = def.Polarity == ChaosPolarity.Good ? Localization.Get("УДАЧА", "FORTUNE") : Localization.Get("БЕДСТВИЕ", "CALAMITY");
                RouletteUI.Instance.ShowToast($"[{prefix}] <b>{def.Title}</b>: {def.Description}", def.Color, 3.5f);
            }
        }
    }
}
