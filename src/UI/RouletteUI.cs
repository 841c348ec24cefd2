/*
 * Drives the client-side roulette banner drawn with IMGUI over the game HUD, as a small state
 * machine that moves between hidden, warning, spinning, finished and a take/reroll/decline
 * decision screen. Update reads the hotkeys (taps, hold-to-toggle, hold-to-queue), advances the
 * eased reel scroll and counts down display timers, while OnGUI only draws from the same fields.
 * TriggerSpinAction fills a decorative local reel and sends a request through ServerSpinService.
 * The server's answer comes back in HandleSpinResultReceived, which writes the won entry into slot
 * 65, and the animation is held near its end until that answer is in. FinishSpin then claims the
 * award or opens the decision screen, whose choices go to the server and return through
 * HandleVoidDecisionResultReceived; queued mandatory tiers, queued Void spins and auto-spin are
 * chained from the points where the banner becomes free.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using RoR2;
using RoR2.Networking;
using ItemRoulette.Core;
using ItemRoulette.Configuration;

namespace ItemRoulette.UI
{
    /// <summary>
    /// Update mutates all state and OnGUI reads it, except for the decision buttons, which call the
    /// same Accept/Reroll/Decline methods as the hotkeys. Both methods bail out early through
    /// ShouldDisplayUI, so while the HUD is hidden or the game is paused nothing advances,
    /// including a running spin.
    /// </summary>
    public class RouletteUI : MonoBehaviour
    {
        /// <summary>
        /// Assigned in Awake and cleared in OnDestroy only when it still points at this component,
        /// so destroying an older copy does not wipe out a newer one that has already registered.
        /// </summary>
        private static RouletteUI _instance;
        public static RouletteUI Instance => _instance;

        /// <summary>
        /// Which of the banner's layouts OnGUI draws and which branch of Update runs each frame.
        /// </summary>
        private enum BannerState
        {
            /// <summary>
            /// Only the compact one-line tray above the inventory bar is drawn; auto-spin and
            /// queued Void spins are polled from here.
            /// </summary>
            Hidden,
            /// <summary>
            /// A red message box shown for _visibilityTimer seconds (2 s at every call site here),
            /// after which the banner returns to Hidden.
            /// </summary>
            Warning,
            /// <summary>
            /// The reel is animating toward _targetScrollX; it cannot leave this state by itself
            /// while _spinRequestInFlight is still set.
            /// </summary>
            Spinning,
            /// <summary>
            /// The reel rests on the won card until _visibilityTimer runs out; pressing the spin
            /// hotkey here starts the next spin straight away.
            /// </summary>
            Finished,
            /// <summary>
            /// Waits with no timeout for take, reroll or decline (or for the item turning up in the
            /// inventory); hotkeys other than the decision keys are ignored.
            /// </summary>
            VoidDecision
        }

        private BannerState _state = BannerState.Hidden;
        /// <summary>
        /// Holds up to ReelSize entries rolled locally for the animation. Only index
        /// WinningSlotIndex is overwritten with the server's result; every other card is
        /// decoration.
        /// </summary>
        private List<RouletteItemEntry> _reelItems = new List<RouletteItemEntry>();
        private RouletteItemEntry _wonItem;

        /// <summary>
        /// 130 cards give the reel enough length for the scroll to travel past about 65 cards
        /// before stopping on the middle one.
        /// </summary>
        private const int ReelSize = 130;
        /// <summary>
        /// Index of the card the reel stops on. TriggerSpinAction aims the scroll at it, and the
        /// result handler and reroll handler both overwrite this index.
        /// </summary>
        private const int WinningSlotIndex = 65;
        private const float CardWidth = 94f;
        private const float CardHeight = 94f;
        private const float CardSpacing = 8f;
        /// <summary>
        /// Horizontal stride of one card: 94 + 8 = 102 px. Card i's left edge sits at i * 102 in
        /// reel coordinates, before the scroll offset is subtracted.
        /// </summary>
        private const float SlotWidth = CardWidth + CardSpacing;

        /// <summary>
        /// Current reel offset in pixels. It is eased from 0 to _targetScrollX while spinning and
        /// snapped to the target in FinishSpin.
        /// </summary>
        private float _currentScrollX;
        /// <summary>
        /// Computed once per spin in TriggerSpinAction. A Void/Lunar reroll replays the animation
        /// toward this same value.
        /// </summary>
        private float _targetScrollX;
        /// <summary>
        /// Unscaled seconds since the spin started, so the animation keeps its speed whatever the
        /// game's time scale.
        /// </summary>
        private float _spinTimer;
        /// <summary>
        /// Countdown for Warning and Finished. FinishSpin sets it to float.MaxValue for decisions,
        /// and the Finished status line shows it as the time until the next auto-spin.
        /// </summary>
        private float _visibilityTimer;
        /// <summary>
        /// Set from the local cost estimate when a spin starts and replaced by the server's
        /// paidCost when the result arrives.
        /// </summary>
        private int _paidCostForCurrentSpin;
        private float _toastTimer;
        /// <summary>
        /// Seconds the Void hotkey has been held. Reset on release, while typing, or when no Void
        /// rolls are pending.
        /// </summary>
        private float _voidHoldTimer;
        /// <summary>
        /// Latches after a hold fires, so one long press starts or queues only a single Void spin
        /// until the key is released.
        /// </summary>
        private bool _voidHoldTriggered;
        /// <summary>
        /// Set when the Void hold completes while a spin is running or finished.
        /// TryTriggerNextAutoSpin consumes it as soon as the banner is not spinning and a pending
        /// Void roll exists.
        /// </summary>
        private bool _queuedVoidSpin;
        /// <summary>
        /// Tier used to roll the decorative reel and to label the spin. Null means an ordinary paid
        /// roll, a free roll with no active tier, or a forced chaos event.
        /// </summary>
        private RouletteTierType? _spinTierType = null;
        private bool _isCurrentSpinFree = false;
        /// <summary>
        /// Rerolls spent on the item currently under decision. It is compared against
        /// VoidRerollMaxPerItem and reset whenever a new spin or decision starts or ends.
        /// </summary>
        private int _voidRerollsUsed = 0;

        public bool IsAutoSpinActive { get; private set; }
        /// <summary>
        /// Finished and Warning do not count as open, so other code may treat the banner as free
        /// even while a result is still being shown.
        /// </summary>
        public bool IsSpinningOrBannerOpen => _state == BannerState.Spinning || _state == BannerState.VoidDecision;
        /// <summary>
        /// Seconds the auto-spin hotkey has been held. It drives both the toggle and the hold
        /// progress drawn in the tray and the hold bar.
        /// </summary>
        private float _autoSpinHoldTimer;
        private bool _autoSpinHoldTriggered;
        /// <summary>
        /// In Hidden with auto-spin on, this counts down so TryTriggerNextAutoSpin is polled every
        /// 0.25 s rather than every frame. FinishVoidDecision also uses it to delay the first spin
        /// after a decision.
        /// </summary>
        private float _autoSpinCheckTimer;
        /// <summary>
        /// The reel slot last under the needle. A hover sound plays each time the centered slot
        /// changes; -1 makes the first frame of a spin always tick.
        /// </summary>
        private int _lastTickedSlot = -1;

        private string _warningMessage = "";
        private string _toastMessage = "";
        private Color _toastColor = Color.white;

        // Кэшируем стили UI для устранения мусора (GC), вычисления хэша строк и трудных лейаут-пассов GUI.Label каждый кадр!
        private GUIStyle _topLabelStyle;
        /// <summary>
        /// All six styles stay null until the first OnGUI pass calls InitStyles, because GUI.skin
        /// can only be read inside OnGUI. The drawing code overwrites normal.textColor on these
        /// shared styles before each label, so every label must set its color first.
        /// </summary>
        private GUIStyle _cardTitleStyle;
        private GUIStyle _warningStyle;
        private GUIStyle _questionMarkStyle;
        private GUIStyle _toastStyle;
        private GUIStyle _actionBtnStyle;

        /// <summary>
        /// True from sending a spin request until HandleSpinResultReceived runs. It blocks new
        /// spins, defers mandatory spins, and keeps the reel from finishing before the result is
        /// known.
        /// </summary>
        private bool _spinRequestInFlight = false;

        /// <summary>
        /// Prevents a second take/reroll/decline from being sent while one is awaiting an answer.
        /// Update clears it after 3.5 s with no reply.
        /// </summary>
        private bool _voidDecisionInFlight = false;
        /// <summary>
        /// Copied from the server's result. It decides in FinishSpin whether the reel ends in
        /// Finished or opens the decision screen, and it stays set through rerolls.
        /// </summary>
        private bool _currentSpinRequiresVoidDecision = false;
        /// <summary>
        /// The effective count of the won item in the inventory when the decision opened. Update
        /// treats a higher count as the player having picked the item up; -1 means no baseline was
        /// taken.
        /// </summary>
        private int _voidItemBaselineCount = -1;
        /// <summary>
        /// The equipment slot's content when an equipment decision opened. Update reports a pickup
        /// only if the won equipment appears there and was not already there.
        /// </summary>
        private EquipmentIndex _voidItemBaselineEquipment = EquipmentIndex.None;
        /// <summary>
        /// Unscaled seconds a decision has been in flight. Once past 3.5 s, the in-flight latch is
        /// dropped so the player can retry.
        /// </summary>
        private float _voidDecisionFlightTimer = 0f;

        /// <summary>
        /// Registers as the shared instance and subscribes to both network result events before
        /// anything can send a request, then clears all state through ResetUI. Auto-spin is off at
        /// this point because the property starts false.
        /// </summary>
        private void Awake()
        {
            _instance = this;
            ServerSpinService.OnSpinResultReceived += HandleSpinResultReceived;
            ServerSpinService.OnVoidDecisionResultReceived += HandleVoidDecisionResultReceived;
            ResetUI();
        }

        /// <summary>
        /// Unsubscribes both handlers so the static events do not keep calling into a destroyed
        /// component.
        /// </summary>
        private void OnDestroy()
        {
            ServerSpinService.OnSpinResultReceived -= HandleSpinResultReceived;
            ServerSpinService.OnVoidDecisionResultReceived -= HandleVoidDecisionResultReceived;
            if (_instance == this)
            {
                _instance = null;
            }
        }

        /// <summary>
        /// Returns every field to its idle value. With preserveAutoSpin true, auto-spin survives
        /// only if it was already on. A spin or decision still showing a result is first converted
        /// into compensation by HandleSceneExitTransition, so the reset does not silently lose a
        /// reward.
        /// </summary>
        public void ResetUI(bool preserveAutoSpin = false)
        {
            // Страховка на случай, если между текущим кадром и OnGUI мы закончим этап:
            if ((_state == BannerState.Spinning || _state == BannerState.VoidDecision) && _wonItem != null)
            {
                // Runs before the fields are cleared because it reads _state and _wonItem to
                // decide what to give back.
                HandleSceneExitTransition();
            }

            // Captured before the reset, because IsAutoSpinActive is reassigned at the end from
            // this value.
            bool autoSpin = preserveAutoSpin && IsAutoSpinActive;

            _state = BannerState.Hidden;
            _spinRequestInFlight = false;
            _spinTimer = 0f;
            _visibilityTimer = 0f;
            _currentScrollX = 0f;
            _targetScrollX = 0f;
            _wonItem = null;
            _reelItems.Clear();
            _lastTickedSlot = -1;
            _warningMessage = "";
            _toastTimer = 0f;
            _toastMessage = "";
            _voidHoldTimer = 0f;
            _voidHoldTriggered = false;
            _queuedVoidSpin = false;
            _queuedMandatorySpinTier = null;
            _voidRerollsUsed = 0;
            _currentSpinRequiresVoidDecision = false;
            _voidDecisionInFlight = false;
            _voidDecisionFlightTimer = 0f;
            _voidItemBaselineCount = -1;
            _voidItemBaselineEquipment = EquipmentIndex.None;

            _autoSpinHoldTimer = 0f;
            _autoSpinHoldTriggered = false;
            _autoSpinCheckTimer = 0f;
            _spinTierType = null;
            _isCurrentSpinFree = false;

            // Restored last, so that nothing earlier in the reset could observe a changed
            // auto-spin flag.
            IsAutoSpinActive = autoSpin;
        }

        /// <summary>
        /// Settles an unfinished roulette when the stage is left, so that a paid or granted spin is
        /// neither lost nor awarded twice. Case 1 handles an open decision screen. Case 2 handles a
        /// reel still spinning with a known result, which is either banked as a pending Void drop
        /// or finished normally. If the state is anything else, the method does nothing.
        /// </summary>
        public void HandleSceneExitTransition()
        {
            // 1. Экран решения: снаряжение возвращается бесплатной круткой снаряжения, лунный предмет — лунной круткой, предмет — отложенной круткой Бездны.
            if (_state == BannerState.VoidDecision && _wonItem != null)
            {
                // Equipment is checked before the lunar flag, so an equipment decision is always
                // returned as a free equipment roll and never stored as a Void drop.
                if (_wonItem.PickupDef != null && _wonItem.PickupDef.equipmentIndex != EquipmentIndex.None)
                {
                    RouletteManager.Instance.AddFreeEquipmentRolls(1);
                }
                else if (_wonItem.IsLunarItem)
                {
                    // The manager is told to add one free lunar roll, so a declined-by-leaving
                    // lunar choice can be rolled again on the next stage.
                    RouletteManager.Instance.AddFreeLunarRolls(1);
                }
                else
                {
                    // The won entry is kept on the manager together with one pending Void roll, so
                    // the same item can come back through a later Void spin.
                    RouletteManager.Instance.StoredPendingVoidDrop = _wonItem;
                    RouletteManager.Instance.AddPendingVoidRolls(1);
                }
                // Clearing the state and item here prevents ResetUI or a second call from
                // compensating the same result twice.
                _state = BannerState.Hidden;
                _wonItem = null;
                _reelItems.Clear();
                return;
            }

            // 2. Если прокрутка в процессе, награда ЕЩЁ НЕ ВЫДАНА:
            if (_state == BannerState.Spinning && _wonItem != null)
            {
                // The Void check only counts a Void item the player does not yet own. Anything
                // already in the inventory falls through to the normal finish below.
                var master = this.GetLocalMaster();
                bool isVoid = _wonItem.IsVoidItem;
                // A missing PickupDef yields ItemIndex.None, and the inventory lookup is made with
                // that index.
                bool alreadyOwns = isVoid && RouletteManager.HasItemInInventory(master, _wonItem.PickupDef?.itemIndex ?? ItemIndex.None);

                // Если награда - это предмет Void, которого игрок ЕЩЁ НЕ ИМЕЕТ:
                // Сохраняем предмет и заменяем его круткой бездны без затрат (+1 Void roll):
                if (isVoid && !alreadyOwns && ModConfig.EnableVoidCorruptChoice.Value)
                {
                    // Banks the item instead of granting it, but only when EnableVoidCorruptChoice
                    // is on; otherwise the spin ends normally through FinishSpin.
                    RouletteManager.Instance.StoredPendingVoidDrop = _wonItem;
                    RouletteManager.Instance.AddPendingVoidRolls(1);

                    _state = BannerState.Hidden;
                    _wonItem = null;
                    _reelItems.Clear();
                    return;
                }

                // Otherwise finish the spin normally
                FinishSpin();
                // FinishSpin may have opened the decision screen. Re-entering this method then
                // takes case 1 and converts that decision into its compensation, rather than
                // leaving a decision open across the transition.
                if (_state == BannerState.VoidDecision)
                {
                    HandleSceneExitTransition();
                }
            }
        }

        /// <summary>
        /// Public alias for callers that need the banner settled at once; it performs exactly the
        /// scene-exit conversion.
        /// </summary>
        public void ForceFinishSpinImmediate()
        {
            HandleSceneExitTransition();
        }

        /// <summary>
        /// Inverts the current flag; toasts and the immediate first spin come from SetAutoSpin.
        /// </summary>
        public void ToggleAutoSpin()
        {
            SetAutoSpin(!IsAutoSpinActive);
        }

        /// <summary>
        /// Returns at once when the flag is already in the requested state, so repeated calls
        /// produce no extra toasts or sounds.
        /// </summary>
        public void SetAutoSpin(bool active)
        {
            if (IsAutoSpinActive == active) return;
            IsAutoSpinActive = active;

            if (IsAutoSpinActive)
            {
                // The toast shows the configured AutoSpinDelay with one decimal, e.g. a delay of
                // 1.25 appears as 1.3.
                ShowToast(Localization.Format("[АВТО-РУЛЕТКА] Постоянный режим ВКЛЮЧЁН (Пауза: {0:F1}с)", "[AUTO-SPIN] Persistent mode ON (Delay: {0:F1}s)", ModConfig.AutoSpinDelay.Value), new Color(0.3f, 0.95f, 0.5f), 3.0f);
                PlaySound("Play_UI_menuClick");

                // Если сейчас нет активной рулетки (Hidden или Warning), немедленно запускаем первую авто-прокрутку
                if (_state == BannerState.Hidden || _state == BannerState.Warning)
                {
                    // From Hidden or Warning the first auto-spin is attempted immediately. From
                    // Finished the remaining display time is cut down to the auto delay, floored
                    // at 0.1 s: for example, 4 s remaining and a 1 s delay leaves 1 s.
                    TryTriggerNextAutoSpin();
                }
                else if (_state == BannerState.Finished)
                {
                    // Если этап уже завершён, сокращаем таймер паузы до минимальной задержки
                    _visibilityTimer = Mathf.Min(_visibilityTimer, Mathf.Max(0.1f, ModConfig.AutoSpinDelay.Value));
                }
            }
            else
            {
                ShowToast(Localization.Get("[АВТО-РУЛЕТКА] Постоянный режим ВЫКЛЮЧЕН", "[AUTO-SPIN] Persistent mode OFF"), new Color(0.95f, 0.45f, 0.35f), 2.5f);
                PlaySound("Play_UI_menuClick");
            }
        }

        /// <summary>
        /// Chooses what to spin next when the banner is free, in priority order: a queued mandatory
        /// tier, then a queued Void spin, then an auto-spin the player can afford. It is called
        /// from the Finished/Warning countdown, from Hidden polling and when auto-spin is switched
        /// on.
        /// </summary>
        public void TryTriggerNextAutoSpin()
        {
            if (Run.instance == null) return;
            // No spin is started while the banner would not be drawn, e.g. during pause,
            // cinematics or the scoreboard.
            if (!ShouldDisplayUI()) return;

            // skip auto-spin while casino is open / spinning / has a pending banner to avoid double-spinning
            if (CasinoRouletteUI.IsOpen || CasinoRouletteUI.IsSpinning || CasinoRouletteUI.IsBannerActive)
                return;

            // A pending decision blocks every automatic spin; FinishVoidDecision restarts the
            // chain after it.
            if (_state == BannerState.VoidDecision) return;

            // Mandatory tiers bypass the auto-spin switch and the gold check. The queue slot is
            // cleared before the call, so a spin that fails to start is not retried from here.
            if (_queuedMandatorySpinTier.HasValue && _state != BannerState.Spinning && !_spinRequestInFlight)
            {
                RouletteTierType tier = _queuedMandatorySpinTier.Value;
                _queuedMandatorySpinTier = null;
                TriggerSpinAction(ChaosEventType.None, tier);
                return;
            }

            // While a Void spin is queued and rolls remain, this branch returns even when it
            // cannot start yet. This keeps auto-spin from starting a regular spin ahead of the
            // queued Void spin.
            if (_queuedVoidSpin && RouletteManager.Instance.PendingVoidRollsAvailable > 0)
            {
                if (_state != BannerState.Spinning)
                {
                    _queuedVoidSpin = false;
                    TriggerSpinAction(ChaosEventType.None, RouletteTierType.Void);
                }
                return;
            }

            // Everything below applies only to persistent auto-spin.
            if (!IsAutoSpinActive) return;

            var master = this.GetLocalMaster();
            if (master == null) return;

            // A free next roll skips the gold check. Otherwise auto-spin waits silently, with no
            // warning banner, until the player can pay.
            if (!RouletteManager.Instance.IsNextRollFree && !RouletteManager.Instance.CanAfford(master)) return;

            if (_state != BannerState.Spinning)
            {
                TriggerSpinAction();
            }
        }

        /// <summary>
        /// True if the game's pause flag is set or any pause screen object is active in the
        /// hierarchy. Either one hides the banner and freezes its timers.
        /// </summary>
        private bool IsPauseActive()
        {
            if (PauseManager.isPaused) return true;
            if (RoR2.UI.PauseScreenController.instancesList != null)
            {
                for (int i = 0; i < RoR2.UI.PauseScreenController.instancesList.Count; i++)
                {
                    var pause = RoR2.UI.PauseScreenController.instancesList[i];
                    if (pause != null && pause.gameObject != null && pause.gameObject.activeInHierarchy)
                        return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Decides whether the roulette may show and run this frame. It needs an active run, no
        /// pause, the first HUD visible and enabled, no cinematic, scoreboard or game-over screen,
        /// and a local master with an inventory. Update and OnGUI both return early when it is
        /// false.
        /// </summary>
        private bool ShouldDisplayUI()
        {
            if (Run.instance == null) return false;
            if (IsPauseActive()) return false;

            if (RoR2.UI.HUD.readOnlyInstanceList == null || RoR2.UI.HUD.readOnlyInstanceList.Count == 0) return false;
            var hud = RoR2.UI.HUD.readOnlyInstanceList[0];

            if (hud == null || !hud.gameObject.activeInHierarchy) return false;

            // The Canvas may sit on the HUD object itself or on a parent, so both places are
            // tried.
            var canvas = hud.GetComponent<Canvas>() ?? hud.GetComponentInParent<Canvas>();
            if (canvas != null && !canvas.enabled) return false;

            if (hud.mainContainer != null && !hud.mainContainer.activeInHierarchy) return false;
            if (hud.cinematicPanel != null && hud.cinematicPanel.activeInHierarchy) return false;
            if (hud.scoreboardPanel != null && hud.scoreboardPanel.activeInHierarchy) return false;

            if (GameOverController.instance != null) return false;

            var master = this.GetLocalMaster();
            if (master == null || master.inventory == null) return false;

            // With more than one network user, or in a multiplayer session, the banner stays
            // available while the player has no body, e.g. while dead. In single player a body is
            // required.
            bool isLocalMultiplayer = RoR2Application.isInMultiPlayer ||
                                      (NetworkUser.readOnlyInstancesList != null && NetworkUser.readOnlyInstancesList.Count > 1);

            if (!isLocalMultiplayer && !master.hasBody) return false;

            // With a body present, the inventory strip must be visible too, because the banner is
            // laid out over it.
            if (master.hasBody)
            {
                if (hud.itemInventoryDisplay == null || !hud.itemInventoryDisplay.gameObject.activeInHierarchy) return false;
            }

            return true;
        }

        /// <summary>
        /// Returns the GUI-space rectangle the banner occupies, fitted around the HUD's inventory
        /// strip when that can be measured. Otherwise it falls back to a centered bar near the top.
        /// OnGUI, Update and TriggerSpinAction all call it, so the reel's center is computed from
        /// the same width that is drawn.
        /// </summary>
        public static Rect GetInventoryFieldRect(RoR2.UI.HUD hud)
        {
            // Fallback width is 65% of the screen, clamped to 750–1300 px. On a 1920-wide screen
            // this gives 1248 px, centered at x = 336, 8 px from the top and 126 px tall.
            float width = Mathf.Clamp(Screen.width * 0.65f, 750f, 1300f);
            float height = 126f;
            float x = (Screen.width - width) / 2f;
            float y = 8f;

            if (hud != null && hud.itemInventoryDisplay != null)
            {
                Canvas canvas = hud.GetComponent<Canvas>() ?? hud.GetComponentInParent<Canvas>();
                // Overlay canvases convert world corners with a null camera. Camera-space and
                // world canvases use their world camera.
                Camera uiCam = (canvas != null && canvas.renderMode != RenderMode.ScreenSpaceOverlay) ? canvas.worldCamera : null;

                // The strip's parent, the strip itself and its hide image are measured together,
                // so the banner covers the union of their screen bounds.
                var bounds = new List<RectTransform>();
                if (hud.itemInventoryDisplay.transform.parent is RectTransform parentRt)
                {
                    bounds.Add(parentRt);
                }
                if (hud.itemInventoryDisplay.transform is RectTransform itemRt)
                {
                    bounds.Add(itemRt);
                }
                if (hud.itemInventoryDisplay.hideInventoryImage != null)
                {
                    if (hud.itemInventoryDisplay.hideInventoryImage.transform is RectTransform hideRt)
                    {
                        bounds.Add(hideRt);
                    }
                }

                float minSx = float.MaxValue;
                float maxSx = float.MinValue;
                float minSy = float.MaxValue;
                float maxSy = float.MinValue;

                Vector3[] corners = new Vector3[4];
                int validCount = 0;

                foreach (var rt in bounds)
                {
                    if (rt == null) continue;
                    rt.GetWorldCorners(corners);
                    for (int i = 0; i < 4; i++)
                    {
                        // Each world corner is projected to screen pixels, which have a
                        // bottom-left origin, and the min/max are tracked across all corners of
                        // all rects.
                        Vector2 sp = RectTransformUtility.WorldToScreenPoint(uiCam, corners[i]);
                        if (sp.x < minSx) minSx = sp.x;
                        if (sp.x > maxSx) maxSx = sp.x;
                        if (sp.y < minSy) minSy = sp.y;
                        if (sp.y > maxSy) maxSy = sp.y;
                    }
                    validCount++;
                }

                // A measured span of 250 px or less is treated as unusable and the fallback
                // rectangle is kept.
                if (validCount > 0 && (maxSx - minSx) > 250f)
                {
                    float barWidth = maxSx - minSx;
                    float barHeight = maxSy - minSy;

                    float padX = 24f;
                    x = Mathf.Max(0f, minSx - padX);
                    width = barWidth + padX * 2f;

                    // Screen y grows upward but IMGUI y grows downward. The top of the union,
                    // maxSy, becomes Screen.height - maxSy: on a 1080-high screen, a top edge at
                    // 1060 gives GUI y 20, which minus 4 px padding places the banner at y 16.
                    float topGuiY = Screen.height - maxSy;
                    float padY = 4f;
                    y = Mathf.Max(0f, topGuiY - padY);
                    // The height never drops below the 126 px the wheel layout needs, even over a
                    // thinner strip.
                    height = Mathf.Max(126f, barHeight + padY * 2f);
                }
            }

            return new Rect(x, y, width, height);
        }

        /// <summary>
        /// Shortens text to fit maxWidth by trying ever-shorter prefixes with an ellipsis until one
        /// measures narrow enough. This costs up to one CalcSize per character, so it suits short
        /// card titles. If even the ellipsis alone does not fit, the ellipsis is returned.
        /// </summary>
        private string GetTruncatedText(string text, GUIStyle style, float maxWidth)
        {
            if (string.IsNullOrEmpty(text)) return "";
            if (style.CalcSize(new GUIContent(text)).x <= maxWidth) return text;

            string ellipsis = "...";
            if (style.CalcSize(new GUIContent(ellipsis)).x >= maxWidth) return ellipsis;

            // Trailing spaces are trimmed from each prefix before the ellipsis is added, so a cut
            // at a word gap gives "Sword..." rather than "Sword ...".
            for (int i = text.Length - 1; i > 0; i--)
            {
                string tmp = text.Substring(0, i).TrimEnd() + ellipsis;
                if (style.CalcSize(new GUIContent(tmp)).x <= maxWidth)
                {
                    return tmp;
                }
            }
            return ellipsis;
        }

        /// <summary>
        /// Per-frame driver. It handles stage transitions, hides the banner when the run ends,
        /// times out stuck decisions, detects decision items picked up from the floor, handles all
        /// hotkeys, advances the spin, and counts down the result banner. Each decision key press
        /// and each pickup detection returns immediately, so nothing later in the frame sees the
        /// half-changed state.
        /// </summary>
        private void Update()
        {
            try
            {
                // Runs before every early return, so single-player pause handling keeps working
                // even while the banner is hidden.
                UiCommon.UpdateSinglePlayerPause();
                // Outside a run every banner state is cleared, which also compensates any open
                // result through ResetUI.
                if (Run.instance == null)
                {
                    if (_state != BannerState.Hidden)
                    {
                        ResetUI();
                    }
                    return;
                }

                // Lets the manager notice a stage change first, so any reset it triggers happens
                // before this frame's input and animation.
                RouletteManager.Instance.CheckAndHandleStageTransition();

                // Only Warning collapses here. A spin, result or decision is frozen in place until
                // the UI can show again, because the rest of Update is skipped.
                if (!ShouldDisplayUI())
                {
                    if (_state == BannerState.Warning) _state = BannerState.Hidden;
                    return;
                }

                if (_toastTimer > 0f)
                {
                    _toastTimer -= Time.unscaledDeltaTime;
                }

                // A decision reply that never arrives unlocks the buttons after 3.5 s, e.g. after
                // a lost message. The timer is zeroed whenever nothing is in flight.
                if (_voidDecisionInFlight)
                {
                    _voidDecisionFlightTimer += Time.unscaledDeltaTime;
                    if (_voidDecisionFlightTimer > 3.5f)
                    {
                        _voidDecisionInFlight = false;
                        _voidDecisionFlightTimer = 0f;
                    }
                }
                else
                {
                    _voidDecisionFlightTimer = 0f;
                }

                // Нативное отслеживание: если игрок поднял предмет с пола во время экрана решения:
                if ((_state == BannerState.VoidDecision || _state == BannerState.Finished) && _wonItem != null)
                {
                    var master = this.GetLocalMaster();
                    if (master != null && master.inventory != null && _wonItem.PickupDef != null)
                    {
                        bool itemPicked = false;
                        // For items, a count above the baseline taken when the decision opened
                        // means the item entered the inventory another way, for instance picked up
                        // from the floor. The decision is then closed without sending a choice.
                        if (_wonItem.PickupDef.itemIndex != ItemIndex.None && _voidItemBaselineCount >= 0)
                        {
                            if (master.inventory.GetItemCountEffective(_wonItem.PickupDef.itemIndex) > _voidItemBaselineCount)
                            {
                                itemPicked = true;
                            }
                        }
                        else if (_state == BannerState.VoidDecision && _wonItem.PickupDef.equipmentIndex != EquipmentIndex.None)
                        {
                            // For equipment, a pickup is detected only on the decision screen, and
                            // only when the won equipment is now held but was not held when the
                            // screen opened. Re-equipping the same equipment therefore does not
                            // count.
                            if (master.inventory.currentEquipmentIndex == _wonItem.PickupDef.equipmentIndex && _voidItemBaselineEquipment != _wonItem.PickupDef.equipmentIndex)
                            {
                                itemPicked = true;
                            }
                        }

                        if (itemPicked)
                        {
                            FinishVoidDecision();
                            return;
                        }
                    }
                }

                // While typing or while input is blocked, both hold timers reset, so a key held in
                // a text field cannot complete a hold.
                if (GUIHelper.IsTypingOrInputBlocked())
                {
                    _autoSpinHoldTimer = 0f;
                    _autoSpinHoldTriggered = false;
                    _voidHoldTimer = 0f;
                    _voidHoldTriggered = false;
                }
                else
                {
                    // During a decision, only three keys are read: the spin hotkey takes, the
                    // reroll key rerolls non-equipment items when enabled, and the Void key
                    // declines. The return at the end also skips the auto-spin and Void-hold
                    // handling below.
                    if (_state == BannerState.VoidDecision)
                    {
                        bool isEquipDecision = _wonItem != null && _wonItem.PickupDef != null && _wonItem.PickupDef.equipmentIndex != EquipmentIndex.None;

                        if (Input.GetKeyDown(ModConfig.HotkeyKey))
                        {
                            AcceptVoidItem();
                            return;
                        }
                        else if (!isEquipDecision && ModConfig.EnableVoidReroll.Value && Input.GetKeyDown(ModConfig.VoidRerollHotkeyKey))
                        {
                            RerollVoidItem();
                            return;
                        }
                        else if (Input.GetKeyDown(ModConfig.VoidSpinHotkeyKey))
                        {
                            DeclineVoidItem();
                            return;
                        }
                        return;
                    }

                    var autoSpinKey = ModConfig.AutoSpinHotkeyKey;
                    // Hold handling runs only while the casino roulette is neither open nor
                    // spinning; otherwise the hold state is cleared so it cannot carry over.
                    if (!CasinoRouletteUI.IsOpen && !CasinoRouletteUI.IsSpinning)
                    {
                        if (Input.GetKey(autoSpinKey))
                        {
                            _autoSpinHoldTimer += Time.unscaledDeltaTime;
                            // The required hold is floored at 0.4 s. With AutoSpinHoldDuration 0.3
                            // the key must be held 0.4 s, and _autoSpinHoldTriggered makes a
                            // longer hold toggle once only.
                            float requiredHold = Mathf.Max(0.4f, ModConfig.AutoSpinHoldDuration.Value);

                            if (_autoSpinHoldTimer >= requiredHold && !_autoSpinHoldTriggered)
                            {
                                _autoSpinHoldTriggered = true;
                                ToggleAutoSpin();
                            }
                        }
                        else
                        {
                            float requiredHold = Mathf.Max(0.4f, ModConfig.AutoSpinHoldDuration.Value);
                            // A release after more than 0.05 s but before the threshold counts as
                            // a tap and shows how long to hold. Shorter blips and completed holds
                            // show nothing.
                            if (!_autoSpinHoldTriggered && _autoSpinHoldTimer > 0.05f && _autoSpinHoldTimer < requiredHold)
                            {
                                ShowToast(Localization.Format("[АВТО-РУЛЕТКА] Для переключения удерживайте [{0}] {1:F1}с", "[AUTO-SPIN] Hold [{0}] {1:F1}s to toggle", autoSpinKey, requiredHold), new Color(0.95f, 0.85f, 0.35f), 2.0f);
                                PlaySound("Play_UI_button_hover");
                            }
                            _autoSpinHoldTimer = 0f;
                            _autoSpinHoldTriggered = false;
                        }
                    }
                    else
                    {
                        _autoSpinHoldTimer = 0f;
                        _autoSpinHoldTriggered = false;
                    }

                    var voidSpinKey = ModConfig.VoidSpinHotkeyKey;

                    // The Void hold counts only while pending Void rolls exist, and it uses the
                    // same hold length as auto-spin.
                    if (RouletteManager.Instance.PendingVoidRollsAvailable > 0)
                    {
                        if (Input.GetKey(voidSpinKey) && !CasinoRouletteUI.IsOpen && !CasinoRouletteUI.IsSpinning)
                        {
                            _voidHoldTimer += Time.unscaledDeltaTime;
                            float requiredHold = Mathf.Max(0.4f, ModConfig.AutoSpinHoldDuration.Value);

                            if (_voidHoldTimer >= requiredHold && !_voidHoldTriggered)
                            {
                                _voidHoldTriggered = true;
                                PlaySound("Play_UI_button_hover");

                                // A hold during Spinning or Finished only queues the Void spin. In
                                // Hidden or Warning it spins immediately.
                                if (_state == BannerState.Spinning || _state == BannerState.Finished)
                                {
                                    _queuedVoidSpin = true;
                                    ShowToast(Localization.Get("<color=#C084FC>★ [БЕЗДНА] Рулетка Бездны поставлена в очередь (следующий спин)! ★</color>", "<color=#C084FC>★ [VOID] Void spin queued for next spin! ★</color>"), ItemPoolHelper.ColorVoid, 2.5f);
                                }
                                else
                                {
                                    TriggerSpinAction(ChaosEventType.None, RouletteTierType.Void);
                                }
                            }
                        }
                        else
                        {
                            float requiredHold = Mathf.Max(0.4f, ModConfig.AutoSpinHoldDuration.Value);
                            if (!_voidHoldTriggered && _voidHoldTimer > 0.05f && _voidHoldTimer < requiredHold)
                            {
                                ShowToast(Localization.Format("[БЕЗДНА] Для крутки удерживайте [{0}] {1:F1}с", "[VOID] Hold [{0}] {1:F1}s to spin Void roll", voidSpinKey, requiredHold), ItemPoolHelper.ColorVoid, 1.5f);
                                PlaySound("Play_UI_menuClick");
                            }
                            _voidHoldTimer = 0f;
                            _voidHoldTriggered = false;
                        }
                    }
                    else
                    {
                        _voidHoldTimer = 0f;
                        _voidHoldTriggered = false;

                        // With no pending Void rolls, a single press of the Void key explains why
                        // nothing happened instead of starting a hold.
                        if (Input.GetKeyDown(voidSpinKey) && !CasinoRouletteUI.IsOpen && !CasinoRouletteUI.IsSpinning)
                        {
                            ShowToast(Localization.Get("[БЕЗДНА] Нет доступных круток Бездны (откройте Колыбель Бездны)", "[VOID] No Void spins available (open a Void Cradle)"), ItemPoolHelper.ColorVoid, 2.5f);
                        }
                    }

                    // A plain tap of the spin hotkey starts a spin; TriggerSpinAction ignores it
                    // while spinning or while a request is in flight. Because Finished is not
                    // blocked, a tap on a shown result starts the next spin at once.
                    if (Input.GetKeyDown(ModConfig.HotkeyKey) && !CasinoRouletteUI.IsOpen && !CasinoRouletteUI.IsSpinning)
                    {
                        TriggerSpinAction();
                    }
                }

                if (_state == BannerState.Spinning)
                {
                    _spinTimer += Time.unscaledDeltaTime;
                    // Spin length comes from config, floored at 1 s, and t is the clamped fraction
                    // of it elapsed.
                    float duration = Mathf.Max(1.0f, ModConfig.SpinDuration.Value);
                    float t = Mathf.Clamp01(_spinTimer / duration);

                    // Quartic-style ease-out with exponent 4.4, so most of the distance is covered
                    // early. At t = 0.5, (0.5)^4.4 ≈ 0.047, so the reel has already travelled
                    // about 95% of the way to its target.
                    float easeT = 1f - Mathf.Pow(1f - t, 4.4f);
                    _currentScrollX = Mathf.Lerp(0f, _targetScrollX, easeT);

                    // Перетаскиваем динамический прямоугольник колеса для точного отслеживания на любых разрешениях экрана
                    Rect currentRouletteRect = GetInventoryFieldRect(RoR2.UI.HUD.readOnlyInstanceList.Count > 0 ? RoR2.UI.HUD.readOnlyInstanceList[0] : null);
                    float boxWidth = currentRouletteRect.width - 16f;

                    // The reel coordinate under the needle is scroll + half the wheel width.
                    // Dividing by the 102 px stride gives the slot index: with a 1232 px wheel at
                    // scroll 0, floor(616 / 102) = 6.
                    int centeredSlot = Mathf.FloorToInt((_currentScrollX + boxWidth / 2f) / SlotWidth);
                    if (centeredSlot != _lastTickedSlot)
                    {
                        _lastTickedSlot = centeredSlot;
                        PlaySound("Play_UI_button_hover");
                    }

                    // Reaching the end while the server has not answered rewinds the clock to 85%
                    // of the duration. There the eased position is 1 - 0.15^4.4 ≈ 0.9998, so the
                    // reel barely moves and waits another 15% of the duration before checking
                    // again.
                    if (t >= 1f)
                    {
                        if (_spinRequestInFlight)
                        {
                            _spinTimer = duration * 0.85f;
                        }
                        else
                        {
                            FinishSpin();
                        }
                    }
                }
                else if (_state == BannerState.Finished || _state == BannerState.Warning)
                {
                    // Unscaled countdown of the result or warning banner. On expiry a queued
                    // mandatory tier starts first; otherwise the auto-spin chain decides what, if
                    // anything, comes next.
                    _visibilityTimer -= Time.unscaledDeltaTime;
                    if (_visibilityTimer <= 0f)
                    {
                        _state = BannerState.Hidden;
                        if (_queuedMandatorySpinTier.HasValue)
                        {
                            RouletteTierType tier = _queuedMandatorySpinTier.Value;
                            _queuedMandatorySpinTier = null;
                            TriggerSpinAction(ChaosEventType.None, tier);
                        }
                        else
                        {
                            TryTriggerNextAutoSpin();
                        }
                    }
                }
                else if (_state == BannerState.Hidden)
                {
                    // In Hidden a queued Void spin is retried every frame. Plain auto-spin is
                    // polled every 0.25 s through _autoSpinCheckTimer.
                    if (_queuedVoidSpin && RouletteManager.Instance.PendingVoidRollsAvailable > 0)
                    {
                        TryTriggerNextAutoSpin();
                    }
                    else if (IsAutoSpinActive)
                    {
                        _autoSpinCheckTimer -= Time.unscaledDeltaTime;
                        if (_autoSpinCheckTimer <= 0f)
                        {
                            _autoSpinCheckTimer = 0.25f;
                            TryTriggerNextAutoSpin();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Exceptions are logged as warnings and the frame ends. Fields already changed
                // during this frame keep their values.
                Debug.LogWarning($"[ItemRoulette] Exception in RouletteUI.Update: {ex}");
            }
        }

        /// <summary>
        /// Holds one mandatory tier waiting for the banner to become free. A second request while
        /// busy replaces the first.
        /// </summary>
        private RouletteTierType? _queuedMandatorySpinTier;

        /// <summary>
        /// Starts a spin of the given tier right away when the banner is idle. Otherwise it parks
        /// the tier for FinishVoidDecision, the Finished/Warning countdown or
        /// TryTriggerNextAutoSpin to start later.
        /// </summary>
        public void QueueOrTriggerMandatorySpin(RouletteTierType tier)
        {
            if (_state == BannerState.Spinning || _state == BannerState.VoidDecision || _state == BannerState.Finished || _spinRequestInFlight)
            {
                _queuedMandatorySpinTier = tier;
            }
            else
            {
                _queuedMandatorySpinTier = null;
                TriggerSpinAction(ChaosEventType.None, tier);
            }
        }

        /// <summary>
        /// Thin wrapper around PlayerUtil.GetLocalMaster, used wherever this class needs the local
        /// player's master.
        /// </summary>
        public CharacterMaster GetLocalMaster()
        {
            return PlayerUtil.GetLocalMaster();
        }
    /// <summary>
    /// Starts one spin. It validates locally, decides the cost and tier, pre-rolls a 130-card
    /// decorative reel, aims the scroll at slot 65 with a random offset, switches to Spinning and
    /// sends the request. The result handler then replaces slot 65 and allows Update to finish. Any
    /// rejection before the request sets Warning and returns without changing the reel.
    /// </summary>
    public void TriggerSpinAction(ChaosEventType forcedEvent = ChaosEventType.None, RouletteTierType? explicitTier = null)
    {
        // Finished is not in this guard, so a new spin may replace a shown result.
        if (_state == BannerState.Spinning || _state == BannerState.VoidDecision || _spinRequestInFlight) return;

        // Decision bookkeeping from a previous spin is cleared before any early return below.
        _voidRerollsUsed = 0;
        _currentSpinRequiresVoidDecision = false;
        _voidDecisionInFlight = false;

        var master = this.GetLocalMaster();
        if (master == null) return;

        bool isVoidForcedSpin = explicitTier == RouletteTierType.Void;
        bool isLunarVoidForcedSpin = explicitTier == RouletteTierType.LunarVoid;
        // The server request carries only 2 for LunarVoid, 1 for Void, or 0 for everything else.
        // Other explicit tiers such as BossReward are used only here, to roll the reel and to
        // label the spin.
        byte tierByteForRequest = isLunarVoidForcedSpin ? (byte)2 : (isVoidForcedSpin ? (byte)1 : (byte)0);

        // LunarVoid spins are treated as free and skip every local cost or roll check.
        if (isLunarVoidForcedSpin)
        {
            _paidCostForCurrentSpin = 0;
            _isCurrentSpinFree = true;
            _spinTierType = RouletteTierType.LunarVoid;
        }
        else if (isVoidForcedSpin)
        {
            // A Void spin needs at least one pending Void roll. Otherwise a 2-second warning is
            // shown and no request is sent.
            if (RouletteManager.Instance.PendingVoidRollsAvailable <= 0)
            {
                _state = BannerState.Warning;
                _warningMessage = Localization.Get("ITEMROULETTE_UI_NO_VOID_SPINS", "Нет доступных круток Бездны!", "No Void spins available!");
                _visibilityTimer = 2.0f;
                PlaySound("Play_UI_insufficient_funds");
                return;
            }
            _paidCostForCurrentSpin = 0;
            _isCurrentSpinFree = true;
            _spinTierType = RouletteTierType.Void;
        }
        else
        {
            int currentCost = RouletteManager.Instance.GetCurrentCost();
            // The gold check is skipped for forced chaos events, which the next line also counts
            // as free.
            if (forcedEvent == ChaosEventType.None && !RouletteManager.Instance.CanAfford(master))
            {
                _state = BannerState.Warning;
                _warningMessage = Localization.FormatToken("ITEMROULETTE_UI_NOT_ENOUGH_GOLD", currentCost);
                _visibilityTimer = 2.0f;
                PlaySound("Play_UI_insufficient_funds");
                return;
            }

            // A spin is free when it carries a forced event or the manager reports a free next
            // roll. The paid cost here is only an estimate until the server's result replaces it.
            bool isFree = forcedEvent != ChaosEventType.None || RouletteManager.Instance.IsNextRollFree;
            _isCurrentSpinFree = isFree;
            _paidCostForCurrentSpin = isFree ? 0 : currentCost;
            // An explicit tier always wins. Otherwise a free, non-event roll takes the manager's
            // active free tier, and paid or event spins use null. For example, a forced event with
            // free Boss rolls available still spins with a null tier.
            _spinTierType = explicitTier ?? (forcedEvent == ChaosEventType.None && isFree ? RouletteManager.Instance.ActiveFreeRollTier : null);
        }

        // Set before the request goes out, so Update holds the animation until
        // HandleSpinResultReceived clears it.
        _spinRequestInFlight = true;
        _reelItems.Clear();

        // Chaos odds are computed once per spin and passed to every reel roll.
        var chances = ChaosEventManager.CalculateChances(master, RouletteManager.Instance.FiftyFiftyActive);

        // Предварительная генерация ленты для интерполяции / холостого хода
        bool applyQualityFilter = false;
        Compat.QualityTierCompat minQual = Compat.QualityTierCompat.None;
        // The quality filter for the decorative reel is chosen by tier. A boss reward with a
        // queued minimum uses the boss queue's head. An ordinary or Common spin with free quality
        // rolls uses the general queue's head, if there is one. QualityEquipment filters with no
        // minimum. Heads are only peeked here; HandleSpinResultReceived dequeues them after a
        // successful spin.
        if (_spinTierType == RouletteTierType.BossReward && RouletteManager.Instance.PendingBossMinQualityTiers.Count > 0)
        {
            minQual = RouletteManager.Instance.PendingBossMinQualityTiers.Peek();
            applyQualityFilter = true;
        }
        else if ((!_spinTierType.HasValue || _spinTierType.Value == RouletteTierType.Common) && RouletteManager.Instance.FreeQualityRollsAvailable > 0)
        {
            applyQualityFilter = true;
            if (RouletteManager.Instance.PendingGeneralMinQualityTiers.Count > 0)
            {
                minQual = RouletteManager.Instance.PendingGeneralMinQualityTiers.Peek();
            }
        }
        else if (_spinTierType == RouletteTierType.QualityEquipment)
        {
            applyQualityFilter = true;
        }

        // Fills up to 130 cards. LunarVoid spins build a fresh lunar-void pool for each card, and
        // all other spins draw through ItemPoolHelper with the chosen tier and quality filter.
        for (int i = 0; i < ReelSize; i++)
        {
            RouletteItemEntry entry = null;
            if (isLunarVoidForcedSpin)
            {
                var pool = CustomRoulettePool.CreateLunarVoidPool();
                entry = pool.Roll(null, master, chances, false, false, false, 0f, Compat.QualityTierCompat.None);
            }
            else
            {
                entry = ItemPoolHelper.RollRandomEntry(null, chances, _spinTierType, master, applyQualityFilter, 0f, minQual);
            }

            // A null roll leaves no card, so the reel can be shorter than 130 and later indices
            // shift. Writes to the winning slot are guarded by the count.
            if (entry != null) _reelItems.Add(entry);
        }

        // A forced event marks the stopping card at once with its event and polarity, so the chaos
        // overlay is already visible while the result is pending.
        if (forcedEvent != ChaosEventType.None && _reelItems.Count > WinningSlotIndex)
        {
            _reelItems[WinningSlotIndex].ChaosEvent = forcedEvent;
            var def = ChaosEventManager.GetDefinition(forcedEvent);
            _reelItems[WinningSlotIndex].ChaosPolarity = def != null ? def.Polarity : ChaosPolarity.Neutral;
        }

        // Используем динамический прямоугольник и выпираем его границы правильно от начала поля
        Rect currentRoulette = GetInventoryFieldRect(RoR2.UI.HUD.readOnlyInstanceList.Count > 0 ? RoR2.UI.HUD.readOnlyInstanceList[0] : null);
        float localBoxWidth = currentRoulette.width - 16f;

        // Slot 65's center in reel coordinates: 65 × 102 + 47 = 6677 px.
        float cellCenter = (WinningSlotIndex * SlotWidth) + (CardWidth / 2f);
        // A random offset of up to ±32.9 px (35% of the card) keeps the needle from always
        // stopping dead center.
        float micro = UnityEngine.Random.Range(-CardWidth * 0.35f, CardWidth * 0.35f);
        // The scroll is chosen so the needle, at half the wheel width, lands on the offset point.
        // With a 1232 px wheel and no offset, the target is 6677 - 616 = 6061. Because the card
        // spans 6630–6724 and the offset stays within ±32.9, the needle ends inside card 65 as
        // long as the wheel width does not change mid-spin.
        _targetScrollX = cellCenter + micro - localBoxWidth / 2f;

        _currentScrollX = 0f;
        _spinTimer = 0f;
        _lastTickedSlot = -1;
        _state = BannerState.Spinning;
        PlaySound("Play_UI_menuClick");

        // Sent last, after every local field is ready. The cost actually paid and the pickup won
        // come back only in the result message.
        ServerSpinService.SendSpinRequest(tierByteForRequest, forcedEvent);
    }

        /// <summary>
        /// Applies the server's answer to the pending spin. A rejection ends the spin with a
        /// warning. A success records the won entry, the paid cost and whether a decision is
        /// required, consumes queued quality requirements, and puts the result onto the stopping
        /// card.
        /// </summary>
        private void HandleSpinResultReceived(SpinResultMessage msg)
        {
            // Cleared first, so that on success Update can finish the reel and on failure a new
            // spin can be started at once.
            _spinRequestInFlight = false;

            if (!msg.success)
            {
                _state = BannerState.Warning;
                // Reason codes: 1 is not enough gold (showing the server's current cost), 2 is no
                // Void rolls, 3 is an earlier choice still pending, 4 is an empty pool, and
                // anything else is a generic spin error. Switching to Warning stops the reel
                // wherever it is.
                if (msg.rejectReason == 1)
                {
                    _warningMessage = Localization.FormatToken("ITEMROULETTE_UI_NOT_ENOUGH_GOLD", msg.currentCost);
                }
                else if (msg.rejectReason == 2)
                {
                    _warningMessage = Localization.Get("ITEMROULETTE_UI_NO_VOID_SPINS", "Нет доступных круток Бездны!", "No Void spins available!");
                }
                else if (msg.rejectReason == 3)
                {
                    _warningMessage = Localization.Get("ITEMROULETTE_UI_CHOICE_PENDING", "Сделайте выбор предыдущего предмета!", "Make a choice for the previous item!");
                }
                else if (msg.rejectReason == 4)
                {
                    _warningMessage = Localization.Get("ITEMROULETTE_UI_EMPTY_POOL", "Пул предметов пуст!", "Item pool is empty!");
                }
                else
                {
                    _warningMessage = Localization.Get("ITEMROULETTE_UI_SPIN_ERROR", "Ошибка прокрутки!", "Spin error!");
                }
                _visibilityTimer = 2.0f;
                PlaySound("Play_UI_insufficient_funds");
                Debug.LogWarning($"[ItemRoulette] Spin failed on client. rejectReason={msg.rejectReason}, currentCost={msg.currentCost}");
                return;
            }

            // The entry is rebuilt from the raw pickup index and tier byte; the chaos event,
            // polarity and Chance Doll data from the message are then copied onto it.
            _wonItem = ItemPoolHelper.CreateEntry(new PickupIndex(msg.pickupIndex), (RouletteTierType)msg.tierType);
            if (_wonItem != null)
            {
                _wonItem.ChaosEvent = (ChaosEventType)msg.chaosEvent;
                _wonItem.ChaosPolarity = (ChaosPolarity)msg.chaosPolarity;
                _wonItem.UpgradedByChanceDoll = msg.upgradedByChanceDoll;
                _wonItem.OriginalNameBeforeDollUpgrade = msg.oldItemName;
            }
            // The server's paid cost overrides the local estimate, and a cost of 0 marks the spin
            // free, so the Spinning label follows what was actually charged.
            _paidCostForCurrentSpin = msg.paidCost;
            _isCurrentSpinFree = (msg.paidCost == 0);
            _currentSpinRequiresVoidDecision = msg.requiresVoidDecision;

            // DEQUE PENDING REQUIREMENTS AFTER SUCCESSFUL SPIN!
            if (_spinTierType == RouletteTierType.BossReward && RouletteManager.Instance.PendingBossMinQualityTiers.Count > 0)
            {
                // This mirrors the peek in TriggerSpinAction and only runs on success, so a
                // rejected spin keeps its quality requirement for the next try. The general queue
                // is dequeued for any ordinary or Common spin.
                RouletteManager.Instance.PendingBossMinQualityTiers.Dequeue();
            }
            else if (!_spinTierType.HasValue || _spinTierType.Value == RouletteTierType.Common)
            {
                if (RouletteManager.Instance.PendingGeneralMinQualityTiers.Count > 0)
                {
                    RouletteManager.Instance.PendingGeneralMinQualityTiers.Dequeue();
                }
            }

            // The card the reel stops on now shows the real result instead of the decorative roll,
            // as long as the reel reached that length.
            if (WinningSlotIndex < _reelItems.Count && _wonItem != null)
            {
                _reelItems[WinningSlotIndex] = _wonItem;
            }
        }

        /// <summary>
        /// Ends the animation and routes the result. It either opens the decision screen with
        /// inventory baselines for pickup detection, or shows the result, its chaos and Chance Doll
        /// toasts, and sends the claim request. HandleSceneExitTransition also calls it, which is
        /// why it snaps the scroll rather than relying on the easing.
        /// </summary>
        private void FinishSpin()
        {
            // Snapping ensures the stopping card is exactly where it was aimed, even when this is
            // called before the easing reached t = 1.
            _currentScrollX = _targetScrollX;
            CharacterMaster masterObj = this.GetLocalMaster();

            if (masterObj != null && _wonItem != null)
            {
                // The decision path sends no claim: the item stays undecided until take, reroll or
                // decline is answered by the server.
                if (_currentSpinRequiresVoidDecision)
                {
                    _state = BannerState.VoidDecision;
                    // The float.MaxValue timer keeps the result on screen indefinitely; only a
                    // decision, a detected pickup or a reset closes it.
                    _visibilityTimer = float.MaxValue;
                    _voidDecisionInFlight = false;
                    _voidDecisionFlightTimer = 0f;

                    // Запоминаем исходное состояние инвентаря, чтобы заметить подбор предмета с пола
                    if (masterObj.inventory != null && _wonItem.PickupDef != null)
                    {
                        // A baseline is taken for whichever kind the pickup has, item count or
                        // equipment slot. Update compares against it to notice the player
                        // acquiring the item by other means.
                        if (_wonItem.PickupDef.itemIndex != ItemIndex.None)
                        {
                            _voidItemBaselineCount = masterObj.inventory.GetItemCountEffective(_wonItem.PickupDef.itemIndex);
                        }
                        else if (_wonItem.PickupDef.equipmentIndex != EquipmentIndex.None)
                        {
                            _voidItemBaselineEquipment = masterObj.inventory.currentEquipmentIndex;
                        }
                    }

                    PlaySound("Play_UI_shrine_gamble_win");
                    return;
                }

                // Спин не предусматривает Void-решения
                _voidRerollsUsed = 0;
                _currentSpinRequiresVoidDecision = false;
                _voidDecisionInFlight = false;
                _state = BannerState.Finished;
                // The display time is the auto delay floored at 0.1 s when auto-spin is on, and
                // PostSpinDisplayDuration floored at 0.5 s otherwise. A 0 s delay still shows the
                // result for 0.1 s.
                _visibilityTimer = IsAutoSpinActive ? Mathf.Max(0.1f, ModConfig.AutoSpinDelay.Value) : Mathf.Max(0.5f, ModConfig.PostSpinDisplayDuration.Value);

                if (_wonItem.ChaosEvent != ChaosEventType.None)
                {
                    var evDef = ChaosEventManager.GetDisplayDefinition(_wonItem.ChaosEvent);
                    if (evDef != null)
                    {
                        string polarityTitle = evDef.Polarity == ChaosPolarity.Good ? Localization.Get("УДАЧА", "FORTUNE") : Localization.Get("БЕДСТВИЕ", "CALAMITY");
                        ShowToast($"[{polarityTitle}] <b>{evDef.Title}</b>: {evDef.Description}", evDef.Color, 3.5f);
                    }
                }

                if (_wonItem.UpgradedByChanceDoll)
                {
                    string dollToast = Localization.Format("<color=#38E54D>★ [Кукла удачи] {0} ➔ <b>{1}</b> ({2})! ★</color>", "<color=#38E54D>★ [Chance Doll] {0} ➔ <b>{1}</b> ({2})! ★</color>", _wonItem.OriginalNameBeforeDollUpgrade ?? "", _wonItem.LocalizedName, _wonItem.TierLabel);
                    ShowToast(dollToast, new Color(0.2f, 1f, 0.4f), 4.0f);
                }

                PlaySound("Play_UI_shrine_gamble_win");
                // In the normal path, the server is asked to grant the award only here, after the
                // reel has stopped.
                ServerSpinService.SendClaimAwardRequest();

                // Показываем локальное уведомление о полученном предмете (на хосте его уже показал сервер)
                try
                {
                    // Skipped when this instance is also the server. Any exception while pushing
                    // the notification is swallowed, so the result banner still shows.
                    PickupIndex pi = _wonItem.PickupIndex;
                    if (pi != PickupIndex.none && !UnityEngine.Networking.NetworkServer.active)
                    {
                        CharacterMasterNotificationQueue.PushPickupNotification(masterObj, new UniquePickup { pickupIndex = pi, isRental = false });
                    }
                }
                catch
                {
                }
            }
            else
            {
                // With no local master or no result entry, the banner still goes to Finished on
                // the usual timer, but nothing is claimed.
                _state = BannerState.Finished;
                _visibilityTimer = IsAutoSpinActive ? Mathf.Max(0.1f, ModConfig.AutoSpinDelay.Value) : Mathf.Max(0.5f, ModConfig.PostSpinDisplayDuration.Value);
            }
        }

        /// <summary>
        /// Sends decision code 0 (take) with the won pickup's index and tier, so the server can
        /// check it against the decision it is holding. The in-flight latch blocks repeats until a
        /// reply arrives or the 3.5 s timeout passes.
        /// </summary>
        public void AcceptVoidItem()
        {
            if (_voidDecisionInFlight || _state != BannerState.VoidDecision || _wonItem == null) return;
            _voidDecisionInFlight = true;
            _voidDecisionFlightTimer = 0f;
            ServerSpinService.SendVoidDecision(0, _wonItem.PickupIndex.value, (byte)_wonItem.TierType);
        }

        /// <summary>
        /// Sends decision code 1 after two local checks: the per-item reroll limit and the player's
        /// lunar coin balance. Either failure shows a red toast and sends nothing. The server can
        /// still refuse, and its reply text is then shown by the result handler.
        /// </summary>
        public void RerollVoidItem()
        {
            if (_voidDecisionInFlight || _state != BannerState.VoidDecision || _wonItem == null) return;
            if (!ModConfig.EnableVoidReroll.Value) return;

            // The limit is floored at 1, so a configured 0 still allows one reroll per item.
            int maxRolls = Mathf.Max(1, ModConfig.VoidRerollMaxPerItem.Value);
            if (_voidRerollsUsed >= maxRolls)
            {
                bool isLunarItem = _wonItem != null && _wonItem.IsLunarItem;
                string coinPrefix = isLunarItem ? "[ЛУНА]" : "[БЕЗДНА]";
                string coinPrefixEn = isLunarItem ? "[LUNAR]" : "[VOID]";
                ShowToast(Localization.Format("<color=#FF6B6B>" + coinPrefix + " Достигнут лимит переролов этого предмета ({0}/{1})!</color>", "<color=#FF6B6B>" + coinPrefixEn + " Reroll limit reached for this item ({0}/{1})!</color>", _voidRerollsUsed, maxRolls), new Color(1f, 0.4f, 0.4f), 3.5f);
                PlaySound("Play_UI_insufficient_funds");
                return;
            }

            uint lunarCoins = GetLocalPlayerLunarCoins();
            int cost = Mathf.Max(0, ModConfig.VoidRerollLunarCoinsCost.Value);
            // The cost is clamped to zero or more before the cast, so the unsigned comparison is a
            // plain coin-count check. With 3 coins and a cost of 5, the request is refused
            // locally.
            if (lunarCoins < (uint)cost)
            {
                bool isLunarItem = _wonItem != null && _wonItem.IsLunarItem;
                string coinPrefix = isLunarItem ? "[ЛУНА]" : "[БЕЗДНА]";
                string coinPrefixEn = isLunarItem ? "[LUNAR]" : "[VOID]";
                ShowToast(Localization.Format("<color=#FF6B6B>" + coinPrefix + " Недостаточно Лунных монет для перерола ({0}/{1} Лун. монет)!</color>", "<color=#FF6B6B>" + coinPrefixEn + " Not enough Lunar Coins for reroll ({0}/{1} Lunar Coins)!</color>", lunarCoins, cost), new Color(1f, 0.4f, 0.4f), 3.5f);
                PlaySound("Play_UI_insufficient_funds");
                return;
            }

            _voidDecisionInFlight = true;
            _voidDecisionFlightTimer = 0f;
            ServerSpinService.SendVoidDecision(1, _wonItem.PickupIndex.value, (byte)_wonItem.TierType);
        }

        /// <summary>
        /// Sends decision code 2 (decline or drop). Any decline price, whether lunar coins or max
        /// health, is applied by the server, not checked here.
        /// </summary>
        public void DeclineVoidItem()
        {
            if (_voidDecisionInFlight || _state != BannerState.VoidDecision || _wonItem == null) return;
            _voidDecisionInFlight = true;
            _voidDecisionFlightTimer = 0f;
            ServerSpinService.SendVoidDecision(2, _wonItem.PickupIndex.value, (byte)_wonItem.TierType);
        }

        /// <summary>
        /// Applies the server's reply to take (0), reroll (1) or decline (2). It always releases
        /// the in-flight latch first, so the buttons work again whatever the outcome.
        /// </summary>
        private void HandleVoidDecisionResultReceived(VoidDecisionResultMessage msg)
        {
            _voidDecisionInFlight = false;
            _voidDecisionFlightTimer = 0f;

            // A failed reply shows the server's message. If that text reports no active decision,
            // in either localized form, the local screen is closed as well, because there is
            // nothing left to decide.
            if (!msg.success)
            {
                ShowToast(msg.message, new Color(1f, 0.4f, 0.4f), 3.5f);
                PlaySound("Play_UI_insufficient_funds");
                if (msg.message.Contains("Нет активного решения") || msg.message.Contains("No active Void decision"))
                {
                    FinishVoidDecision();
                }
                return;
            }

            if (msg.decision == 0)
            {
                // Kind and name are read before FinishVoidDecision clears _wonItem, so the toast
                // can still name what was taken.
                bool isEquipmentItem = _wonItem != null && _wonItem.PickupDef != null && _wonItem.PickupDef.equipmentIndex != EquipmentIndex.None;
                bool isLunarItem = _wonItem != null && _wonItem.IsLunarItem;
                string itemName = _wonItem?.LocalizedName ?? "";
                FinishVoidDecision();

                if (isEquipmentItem)
                    ShowToast(Localization.Format("<color=#E58238>[СНАРЯЖЕНИЕ] Экипировано: {0}!</color>", "<color=#E58238>[EQUIPMENT] Equipped: {0}!</color>", itemName), ItemPoolHelper.ColorEquipment, 3.5f);
                else if (isLunarItem)
                    ShowToast(Localization.Format("<color=#38BDF8>[ЛУНА] Принята ересь: {0}!</color>", "<color=#38BDF8>[LUNAR] Embraced heresy: {0}!</color>", itemName), ItemPoolHelper.ColorLunar, 3.5f);
                else
                    ShowToast(Localization.Format("<color=#BF58FF>[БЕЗДНА] Принято заражение: {0}!</color>", "<color=#BF58FF>[VOID] Embraced corruption: {0}!</color>", itemName), ItemPoolHelper.ColorVoid, 3.5f);
                PlaySound("Play_UI_shrine_gamble_win");
            }
            else if (msg.decision == 1)
            {
                // The reroll counter rises only on a confirmed reroll. A refused reroll does not
                // use up the allowance.
                _voidRerollsUsed++;
                bool isLunarItem = _wonItem != null && _wonItem.IsLunarItem;
                // The new pickup is rebuilt as Lunar when the old item was lunar, and as Void
                // otherwise. The local UI offers reroll only for non-equipment decisions.
                _wonItem = ItemPoolHelper.CreateEntry(new PickupIndex(msg.newPickupIndex), isLunarItem ? RouletteTierType.Lunar : RouletteTierType.Void);
                if (WinningSlotIndex < _reelItems.Count && _wonItem != null)
                {
                    _reelItems[WinningSlotIndex] = _wonItem;
                }

                // Baselines are retaken for the new pickup, so the pickup detection in Update
                // compares against the current inventory rather than the previous item's.
                var master = this.GetLocalMaster();
                if (master != null && master.inventory != null && _wonItem != null && _wonItem.PickupDef != null)
                {
                    if (_wonItem.PickupDef.itemIndex != ItemIndex.None)
                    {
                        _voidItemBaselineCount = master.inventory.GetItemCountEffective(_wonItem.PickupDef.itemIndex);
                    }
                    else if (_wonItem.PickupDef.equipmentIndex != EquipmentIndex.None)
                    {
                        _voidItemBaselineEquipment = master.inventory.currentEquipmentIndex;
                    }
                }

                // The reel replays toward the unchanged _targetScrollX. No request is in flight
                // and _currentSpinRequiresVoidDecision is still true, so when the animation ends
                // FinishSpin reopens the decision screen for the new item.
                _currentScrollX = 0f;
                _spinTimer = 0f;
                _lastTickedSlot = -1;
                _state = BannerState.Spinning;
                PlaySound("Play_obj_lunarCoin_consume");
                if (isLunarItem)
                    ShowToast(Localization.Format("<color=#38BDF8>★ [ЛУНА] Перерол предмета! ★</color>", "<color=#38BDF8>★ [LUNAR] Item Reroll! ★</color>"), ItemPoolHelper.ColorLunar, 3.0f);
                else
                    ShowToast(Localization.Format("<color=#38E54D>★ [БЕЗДНА] Перерол предмета! ★</color>", "<color=#38E54D>★ [VOID] Item Reroll! ★</color>"), new Color(0.35f, 0.9f, 1f), 3.0f);
            }
            else if (msg.decision == 2)
            {
                // Kind flags are captured before _wonItem is cleared, so the toast distinguishes
                // dropped equipment from declined lunar or Void items.
                bool isEquipmentItem = _wonItem != null && _wonItem.PickupDef != null && _wonItem.PickupDef.equipmentIndex != EquipmentIndex.None;
                bool isLunarItem = _wonItem != null && _wonItem.IsLunarItem;
                FinishVoidDecision();

                if (isEquipmentItem)
                    ShowToast(Localization.Get("<color=#E58238>[СНАРЯЖЕНИЕ] Снаряжение сброшено на пол.</color>", "<color=#E58238>[EQUIPMENT] Dropped equipment on the floor.</color>"), ItemPoolHelper.ColorEquipment, 3.0f);
                else if (isLunarItem)
                    ShowToast(Localization.Get("<color=#9E9E9E>[ЛУНА] Вы отказались от Лунного предмета.</color>", "<color=#9E9E9E>[LUNAR] Declined Lunar item.</color>"), Color.gray, 3.0f);
                else
                    ShowToast(Localization.Get("<color=#9E9E9E>[БЕЗДНА] Вы отказались от предмета Бездны.</color>", "<color=#9E9E9E>[VOID] Declined Void item.</color>"), Color.gray, 3.0f);
            }
        }

        /// <summary>
        /// Closes a decision from any path (reply, detected pickup, stale-decision error). It
        /// clears every decision field and goes straight to Hidden, then either starts a queued
        /// mandatory tier or sets the auto-spin poll to fire after the configured delay, floored at
        /// 0.2 s.
        /// </summary>
        private void FinishVoidDecision()
        {
            _voidRerollsUsed = 0;
            _currentSpinRequiresVoidDecision = false;
            _voidDecisionInFlight = false;
            _voidDecisionFlightTimer = 0f;
            _voidItemBaselineCount = -1;
            _voidItemBaselineEquipment = EquipmentIndex.None;

            _wonItem = null;
            _state = BannerState.Hidden;
            _visibilityTimer = 0f;

            // The mandatory tier is started here directly, because TryTriggerNextAutoSpin would
            // otherwise wait for the next Hidden poll.
            if (_queuedMandatorySpinTier.HasValue)
            {
                RouletteTierType tier = _queuedMandatorySpinTier.Value;
                _queuedMandatorySpinTier = null;
                TriggerSpinAction(ChaosEventType.None, tier);
            }
            else if (IsAutoSpinActive)
            {
                _autoSpinCheckTimer = Mathf.Max(0.2f, ModConfig.AutoSpinDelay.Value);
            }
        }

        /// <summary>
        /// There is a single toast slot, so a newer toast replaces any older one immediately. The
        /// duration is counted down in unscaled time by Update.
        /// </summary>
        public void ShowToast(string message, Color color, float duration = 3.5f)
        {
            _toastMessage = message;
            _toastColor = color;
            _toastTimer = duration;
        }

        /// <summary>
        /// Plays through the application's game object. Without that object the call does nothing,
        /// and exceptions are swallowed so a missing sound event cannot break Update or OnGUI.
        /// </summary>
        private void PlaySound(string soundString)
        {
            try
            {
                if (RoR2Application.instance != null)
                {
                    Util.PlaySound(soundString, RoR2Application.instance.gameObject);
                }
            }
            catch
            {
            }
        }

        // Инициализация стилей заранее однократно — никакого мусора (GC) в каждом кадре!
        private void InitStyles()
        {
            // The first style doubles as the initialized flag. All six are created together, so
            // checking one is enough.
            if (_topLabelStyle != null) return;

            _topLabelStyle = new GUIStyle(GUI.skin.label)
            {
                fontSize = 11,
                fontStyle = FontStyle.Bold,
                alignment = TextAnchor.MiddleCenter,
                richText = true,
                normal = { textColor = new Color(0.85f, 0.88f, 0.95f) }
            };

            _cardTitleStyle = new GUIStyle(GUI.skin.label)
            {
                fontSize = 10,
                fontStyle = FontStyle.Bold,
                alignment = TextAnchor.MiddleCenter,
                wordWrap = false,
                clipping = TextClipping.Clip,
                richText = true,
                normal = { textColor = Color.white }
            };

            _warningStyle = new GUIStyle(GUI.skin.label)
            {
                fontSize = 12,
                fontStyle = FontStyle.Bold,
                alignment = TextAnchor.MiddleCenter,
                normal = { textColor = new Color(1f, 0.35f, 0.35f) }
            };

            _questionMarkStyle = new GUIStyle(GUI.skin.label)
            {
                fontSize = 18,
                fontStyle = FontStyle.Bold,
                alignment = TextAnchor.MiddleCenter,
                normal = { textColor = Color.white }
            };

            _toastStyle = new GUIStyle(GUI.skin.label)
            {
                fontSize = 11,
                fontStyle = FontStyle.Bold,
                alignment = TextAnchor.MiddleCenter,
                wordWrap = true,
                richText = true,
                normal = { textColor = Color.white }
            };

            _actionBtnStyle = new GUIStyle(GUI.skin.label)
            {
                fontSize = 11,
                fontStyle = FontStyle.Bold,
                alignment = TextAnchor.MiddleCenter,
                wordWrap = false,
                clipping = TextClipping.Overflow,
                richText = true,
                normal = { textColor = Color.white }
            };
        }

        /// <summary>
        /// Builds a bracketed text bar for the hold hints in the tray line. Progress 0.6 over 8
        /// segments rounds 4.8 to 5 filled and 3 empty; values outside 0–1 are clamped to an empty
        /// or full bar.
        /// </summary>
        private static string GenerateTextProgressBar(float progress, int segments = 8)
        {
            int filled = Mathf.Clamp(Mathf.RoundToInt(progress * segments), 0, segments);
            return "[" + new string('■', filled) + new string('□', segments - filled) + "]";
        }

        /// <summary>
        /// Draws the single toast centered under the banner, fading it out as its timer runs down.
        /// </summary>
        private void DrawToastNotification(Rect boxRect)
        {
            float requiredHold = Mathf.Max(0.4f, ModConfig.AutoSpinHoldDuration.Value);
            // While a hold is in progress, the hold bar occupies the same spot under the banner,
            // so the toast waits until the hold completes or is released.
            if ((_autoSpinHoldTimer > 0f && _autoSpinHoldTimer < requiredHold) ||
                (_voidHoldTimer > 0f && _voidHoldTimer < requiredHold))
            {
                return;
            }

            if (_toastTimer <= 0f || string.IsNullOrEmpty(_toastMessage)) return;

            // Alpha follows the last half second of the timer: 0.25 s left gives alpha 0.5, and
            // anything above 0.5 s is fully opaque.
            float alpha = Mathf.Clamp01(_toastTimer / 0.5f);
            float tWidth = Mathf.Min(boxRect.width, 560f);
            float tHeight = 24f;
            float tX = boxRect.x + (boxRect.width - tWidth) / 2f;
            // On the decision screen the toast moves 40 px below the bar. The buttons span yMax +
            // 6 to yMax + 34, so this keeps it clear of them.
            float tY = (_state == BannerState.VoidDecision) ? boxRect.yMax + 40f : boxRect.yMax + 6f;
            Rect toastRect = new Rect(tX, tY, tWidth, tHeight);

            Color bg = new Color(0.06f, 0.08f, 0.12f, 0.92f * alpha);
            Color border = new Color(_toastColor.r, _toastColor.g, _toastColor.b, 0.95f * alpha);
            Color text = new Color(_toastColor.r, _toastColor.g, _toastColor.b, alpha);

            GUIHelper.DrawRect(toastRect, bg);
            GUIHelper.DrawBorder(toastRect, border, 1);

            if (_toastStyle != null)
            {
                _toastStyle.normal.textColor = text;
                GUI.Label(toastRect, _toastMessage, _toastStyle);
            }
        }

        /// <summary>
        /// Draws the 340 px progress bar for an unfinished auto-spin or Void hold. The auto-spin
        /// hold wins when both are held, and its color shows whether the hold will switch auto-spin
        /// on or off.
        /// </summary>
        private void DrawHoldProgressBar(Rect boxRect)
        {
            float requiredHold = Mathf.Max(0.4f, ModConfig.AutoSpinHoldDuration.Value);
            bool isHoldingAuto = _autoSpinHoldTimer > 0f && _autoSpinHoldTimer < requiredHold;
            bool isHoldingVoid = _voidHoldTimer > 0f && _voidHoldTimer < requiredHold;

            if (!isHoldingAuto && !isHoldingVoid) return;

            float progress;
            string actionPart;
            Color barFill, barBorder;

            if (isHoldingAuto)
            {
                progress = Mathf.Clamp01(_autoSpinHoldTimer / requiredHold);
                string toggleText = IsAutoSpinActive ? Localization.Get("Выключение", "Disabling") : Localization.Get("Включение", "Enabling");
                actionPart = Localization.Format("{0} авто-рулетки [{1}]", "{0} auto-roulette [{1}]", toggleText, ModConfig.AutoSpinHotkeyKey);
                barFill = IsAutoSpinActive ? new Color(0.95f, 0.38f, 0.32f, 0.92f) : new Color(0.22f, 0.88f, 0.44f, 0.92f);
                barBorder = IsAutoSpinActive ? new Color(0.98f, 0.5f, 0.45f, 0.95f) : new Color(0.4f, 0.98f, 0.55f, 0.95f);
            }
            else
            {
                progress = Mathf.Clamp01(_voidHoldTimer / requiredHold);
                string qTxt = (_state == BannerState.Spinning || _state == BannerState.Finished) ? Localization.Get(" в очередь", " to queue") : "";
                actionPart = Localization.Format("Крутка Бездны{0} [{1}]", "Void Spin{0} [{1}]", qTxt, ModConfig.VoidSpinHotkeyKey);
                barFill = new Color(0.68f, 0.38f, 0.95f, 0.92f);
                barBorder = new Color(0.8f, 0.55f, 1f, 0.95f);
            }

            float hWidth = Mathf.Min(340f, boxRect.width);
            float hHeight = 22f;
            float hX = boxRect.x + (boxRect.width - hWidth) / 2f;
            float hY = boxRect.yMax + 6f;

            Rect holdRect = new Rect(hX, hY, hWidth, hHeight);
            GUIHelper.DrawRect(holdRect, new Color(0.05f, 0.07f, 0.11f, 0.96f));

            // The fill spans the inner width times progress: a 340 px bar half-held fills (340 -
            // 4) × 0.5 = 168 px, inset 2 px on each side.
            float barWidth = Mathf.Max(0f, (hWidth - 4f) * progress);
            GUIHelper.DrawRect(new Rect(holdRect.x + 2f, holdRect.y + 2f, barWidth, hHeight - 4f), barFill);
            GUIHelper.DrawBorder(holdRect, barBorder, 1);

            if (_toastStyle != null)
            {
                // The label is drawn twice, 1 px offset in black and then in white, which gives a
                // drop shadow; the shared style's color is left white afterwards.
                Rect shadowRect = new Rect(holdRect.x + 1f, holdRect.y + 1f, holdRect.width, holdRect.height);
                _toastStyle.normal.textColor = new Color(0f, 0f, 0f, 0.85f);
                GUI.Label(shadowRect, actionPart, _toastStyle);
                _toastStyle.normal.textColor = Color.white;
                GUI.Label(holdRect, actionPart, _toastStyle);
            }
        }

        /// <summary>
        /// Draws the current state, reading fields that Update maintains. Hidden gives a one-line
        /// tray and Warning a small box; every other state gives the full bar with a status line, a
        /// clipped scrolling reel, the center needle and, on decisions, the action buttons. The
        /// decision buttons are the only place it changes state.
        /// </summary>
        private void OnGUI()
        {
            try
            {
                if (!ShouldDisplayUI()) return;
                // While the casino roulette shows its own banner, this one draws nothing, so the
                // two do not overlap.
                if (CasinoRouletteUI.IsBannerActive) return;

                // Styles are created here and not in Awake, because GUI.skin can only be read
                // during OnGUI.
                InitStyles();

                // Index 0 exists here, because ShouldDisplayUI has already returned false for an
                // empty HUD list.
                var hud = RoR2.UI.HUD.readOnlyInstanceList[0];
                Rect bar = GetInventoryFieldRect(hud);

                // The idle tray shows one line: what the spin hotkey will do next, Void roll
                // availability, chaos odds, rarity multiplier, casino and log hotkeys, and
                // auto-spin status. Its frame color reflects any hold in progress.
                if (_state == BannerState.Hidden)
                {
                    bool voidAvailable = RouletteManager.Instance.PendingVoidRollsAvailable > 0;
                    bool freeHighTierAvailable = RouletteManager.Instance.FreeHighTierRollsAvailable > 0;
                    bool freeLegendaryAvailable = RouletteManager.Instance.FreeLegendaryRollsAvailable > 0;
                    bool freeBossAvailable = RouletteManager.Instance.FreeBossRollsAvailable > 0;
                    bool freeQualityEquipAvailable = RouletteManager.Instance.FreeQualityEquipmentRollsAvailable > 0;
                    bool freeEquipAvailable = RouletteManager.Instance.FreeEquipmentRollsAvailable > 0;
                    bool freeLunarAvailable = RouletteManager.Instance.FreeLunarRollsAvailable > 0;
                    bool freeVoidPotentialAvailable = RouletteManager.Instance.FreeVoidPotentialRollsAvailable > 0;
                    bool freeUncommonAvailable = RouletteManager.Instance.FreeUncommonRollsAvailable > 0;
                    bool freeQualityAvailable = RouletteManager.Instance.FreeQualityRollsAvailable > 0;
                    bool freeSolitudeAvailable = RouletteManager.Instance.SolitudeRollsAvailable > 0;
                    bool freeAvailable = RouletteManager.Instance.FreeRollsAvailable > 0;
                    bool isNextRollFree = RouletteManager.Instance.IsNextRollFree;

                    int voidStacks = RouletteManager.Instance.PendingVoidRollsAvailable;
                    int highStacks = RouletteManager.Instance.FreeHighTierRollsAvailable;
                    int legendStacks = RouletteManager.Instance.FreeLegendaryRollsAvailable;
                    int bossStacks = RouletteManager.Instance.FreeBossRollsAvailable;
                    int qualEquipStacks = RouletteManager.Instance.FreeQualityEquipmentRollsAvailable;
                    int equipStacks = RouletteManager.Instance.FreeEquipmentRollsAvailable;
                    int lunarStacks = RouletteManager.Instance.FreeLunarRollsAvailable;
                    int voidPotentialStacks = RouletteManager.Instance.FreeVoidPotentialRollsAvailable;
                    int uncommonStacks = RouletteManager.Instance.FreeUncommonRollsAvailable;
                    int qualStacks = RouletteManager.Instance.FreeQualityRollsAvailable;
                    int solitudeStacks = RouletteManager.Instance.SolitudeRollsAvailable;
                    int freeStacks = RouletteManager.Instance.FreeRollsAvailable;
                    int dynamicCost = RouletteManager.Instance.GetCurrentCost();
                    var playerMaster = this.GetLocalMaster();
                    uint playerMoney = playerMaster != null ? playerMaster.money : 0;
                    // Money is an unsigned count and the cost a signed int, so both are compared
                    // as long. A free next roll counts as affordable regardless of the balance.
                    bool canAfford = isNextRollFree || ((long)playerMoney >= dynamicCost);

                    bool showChance = ModConfig.IsChaosSystemActive && ModConfig.ShowChanceWidgetInUI.Value;
                    var chances = ChaosEventManager.CalculateChances(playerMaster, RouletteManager.Instance.FiftyFiftyActive);
                    string chanceCompact = "";
                    if (showChance)
                    {
                        chanceCompact = $"   |   <color=#4ADE80>● {chances.GoodPercent:F0}%</color> / <color=#C0C0C0>{chances.NeutralPercent:F0}%</color> / <color=#F87171>● {chances.BadPercent:F0}%</color>";
                    }

                    // The player's tier multiplier, plus the Solitude bonus while Solitude rolls
                    // are available. For example 1.2 + 0.5 shows green "x1.70", 0.95 shows red,
                    // and anything within 0.01 of 1 is hidden.
                    float rarityMulti = (playerMaster != null ? RouletteManager.Instance.GetPlayerTierMultiplier(playerMaster) : 1f) + (freeSolitudeAvailable ? RouletteManager.Instance.SolitudeRarityMultiplierBonus : 0f);
                    string tierMultiplierCompact = "";
                    if (Mathf.Abs(rarityMulti - 1f) > 0.01f)
                    {
                        tierMultiplierCompact = rarityMulti > 1f 
                            ? $"   |   <color=#4ADE80>{Localization.Get("Редкость", "Rarity")}: x{rarityMulti:F2}</color>"
                            : $"   |   <color=#F87171>{Localization.Get("Редкость", "Rarity")}: x{rarityMulti:F2}</color>";
                    }

                    string casinoHintCompact = ModConfig.IsCasinoRouletteActive ? $"   |   <color=#F1C40F>[{ModConfig.CasinoToggleHotkeyKey}] {Localization.Get("Рулетка", "Casino")}</color>" : "";
                    string notifyHintCompact = $"   |   <color=#38BDF8>[{ModConfig.NotificationJournalHotkeyKey}] {Localization.Get("Журнал", "Log")}</color>";

                    string autoRouletteHint = "";
                    // While the auto-spin key is held, the hint becomes a live progress bar.
                    // Otherwise it shows auto-spin status, with a waiting marker when auto-spin is
                    // on but the next roll is unaffordable.
                    if (_autoSpinHoldTimer > 0f)
                    {
                        float requiredHold = Mathf.Max(0.4f, ModConfig.AutoSpinHoldDuration.Value);
                        float progress = Mathf.Clamp01(_autoSpinHoldTimer / requiredHold);
                        string action = IsAutoSpinActive ? Localization.Get("Выкл", "Off") : Localization.Get("Вкл", "On");
                        string pBar = GenerateTextProgressBar(progress, 8);
                        autoRouletteHint = Localization.Format("   |   <color=#FACC15>[Удерж. {0}] {1} {2}</color>", "   |   <color=#FACC15>[Hold {0}] {1} {2}</color>", ModConfig.AutoSpinHotkeyKey, action, pBar);
                    }
                    else
                    {
                        string activeColor = IsAutoSpinActive ? "#4ADE80" : "#94A3B8";
                        string status = IsAutoSpinActive ? Localization.Get("ВКЛ", "ON") : Localization.Get("ВЫКЛ", "OFF");
                        string waitingPart = IsAutoSpinActive && !canAfford ? Localization.Get(" (Ожидание $)", " (Waiting $)") : "";
                        autoRouletteHint = Localization.Format("   |   <color={0}>[Зажать {1}] Авто: {2}{3}</color>", "   |   <color={0}>[Hold {1}] Auto: {2}{3}</color>", activeColor, ModConfig.AutoSpinHotkeyKey, status, waitingPart);
                    }

                    string voidQueueHint = "";
                    // A queued Void spin outranks the ordinary Void hint. The Void hint shows hold
                    // progress while the Void key is held, and the count of free Void rolls
                    // otherwise.
                    if (_queuedVoidSpin && RouletteManager.Instance.PendingVoidRollsAvailable > 0)
                    {
                        voidQueueHint = Localization.Get("   |   <color=#C084FC><b>[БЕЗДНА В ОЧЕРЕДИ]</b></color>", "   |   <color=#C084FC><b>[VOID QUEUED]</b></color>");
                    }
                    else if (voidAvailable)
                    {
                        if (_voidHoldTimer > 0f)
                        {
                            float requiredHold = Mathf.Max(0.4f, ModConfig.AutoSpinHoldDuration.Value);
                            float vProgress = Mathf.Clamp01(_voidHoldTimer / requiredHold);
                            string vBar = GenerateTextProgressBar(vProgress, 8);
                            voidQueueHint = Localization.Format("   |   <color=#D8B4FE>[Удерж. {0}] Бездна {1}</color>", "   |   <color=#D8B4FE>[Hold {0}] Void {1}</color>", ModConfig.VoidSpinHotkeyKey, vBar);
                        }
                        else
                        {
                            voidQueueHint = Localization.Format("   |   <color=#C084FC>[Зажать {0}] Бездна: БЕСПЛАТНО ({1})</color>", "   |   <color=#C084FC>[Hold {0}] Void: FREE ({1})</color>", ModConfig.VoidSpinHotkeyKey, voidStacks);
                        }
                    }

                    Color cardBg;
                    Color accentColor;
                    string mainText;

                    // The first available free roll type in this order decides the tray's label,
                    // colors and count: high-tier pylon, legendary, boss, quality equipment,
                    // equipment, lunar, Void potential, uncommon, quality, Solitude, generic free.
                    // The paid price comes last.
                    if (freeHighTierAvailable)
                    {
                        cardBg = new Color(0.18f, 0.05f, 0.22f, 0.94f);
                        accentColor = ItemPoolHelper.ColorHighTierPylon;
                        mainText = Localization.Format("[{0}] ЛУННЫЙ ПИЛОН (Красный/Бездна/Босс): БЕСПЛАТНО ({1})", "[{0}] LUNAR PYLON (Red/Void/Boss): FREE ({1})", ModConfig.HotkeyKey, highStacks);
                        _topLabelStyle.normal.textColor = new Color(0.95f, 0.5f, 1.0f);
                    }
                    else if (freeLegendaryAvailable)
                    {
                        cardBg = new Color(0.16f, 0.05f, 0.05f, 0.94f);
                        accentColor = ItemPoolHelper.ColorLegendary;
                        mainText = Localization.Format("[{0}] ЛЕГЕНДАРНЫЙ КЕЙС: БЕСПЛАТНО ({1})", "[{0}] LEGENDARY CASE: FREE ({1})", ModConfig.HotkeyKey, legendStacks);
                        _topLabelStyle.normal.textColor = new Color(1f, 0.45f, 0.45f);
                    }
                    else if (freeBossAvailable)
                    {
                        cardBg = new Color(0.18f, 0.15f, 0.04f, 0.94f);
                        accentColor = ItemPoolHelper.ColorBoss;
                        mainText = Localization.Format("[{0}] БОСС-КЕЙС (Желтый): БЕСПЛАТНО ({1})", "[{0}] BOSS CASE (Yellow): FREE ({1})", ModConfig.HotkeyKey, bossStacks);
                        _topLabelStyle.normal.textColor = new Color(1f, 0.85f, 0.2f);
                    }
                    else if (freeQualityEquipAvailable)
                    {
                        cardBg = new Color(0.04f, 0.16f, 0.12f, 0.94f);
                        accentColor = new Color(0.2f, 0.9f, 0.55f, 0.95f);
                        mainText = Localization.Format("[{0}] СНАРЯЖЕНИЕ КАЧЕСТВА: БЕСПЛАТНО ({1})", "[{0}] QUALITY EQUIPMENT: FREE ({1})", ModConfig.HotkeyKey, qualEquipStacks);
                        _topLabelStyle.normal.textColor = new Color(0.35f, 1f, 0.7f);
                    }
                    else if (freeEquipAvailable)
                    {
                        cardBg = new Color(0.2f, 0.12f, 0.04f, 0.94f);
                        accentColor = ItemPoolHelper.ColorEquipment;
                        mainText = Localization.Format("[{0}] СНАРЯЖЕНИЕ: БЕСПЛАТНО ({1})", "[{0}] EQUIPMENT: FREE ({1})", ModConfig.HotkeyKey, equipStacks);
                        _topLabelStyle.normal.textColor = ItemPoolHelper.ColorEquipment;
                    }
                    else if (freeLunarAvailable)
                    {
                        cardBg = new Color(0.04f, 0.12f, 0.22f, 0.94f);
                        accentColor = ItemPoolHelper.ColorLunar;
                        mainText = Localization.Format("[{0}] ЛУННЫЙ КЕЙС (Синий): БЕСПЛАТНО ({1})", "[{0}] LUNAR CASE (Blue): FREE ({1})", ModConfig.HotkeyKey, lunarStacks);
                        _topLabelStyle.normal.textColor = ItemPoolHelper.ColorLunar;
                    }
                    else if (freeVoidPotentialAvailable)
                    {
                        cardBg = new Color(0.14f, 0.06f, 0.18f, 0.94f);
                        accentColor = ItemPoolHelper.ColorVoidPotential;
                        mainText = Localization.Format("[{0}] ПОТЕНЦИАЛ БЕЗДНЫ (80/15/5%): БЕСПЛАТНО ({1})", "[{0}] VOID POTENTIAL (80/15/5%): FREE ({1})", ModConfig.HotkeyKey, voidPotentialStacks);
                        _topLabelStyle.normal.textColor = new Color(0.85f, 0.5f, 1f);
                    }
                    else if (freeUncommonAvailable)
                    {
                        cardBg = new Color(0.05f, 0.16f, 0.06f, 0.94f);
                        accentColor = ItemPoolHelper.ColorUncommon;
                        mainText = Localization.Format("[{0}] НЕОБЫЧНЫЙ КЕЙС (Зеленый): БЕСПЛАТНО ({1})", "[{0}] UNCOMMON CASE (Green): FREE ({1})", ModConfig.HotkeyKey, uncommonStacks);
                        _topLabelStyle.normal.textColor = new Color(0.5f, 1f, 0.5f);
                    }
                    else if (freeQualityAvailable)
                    {
                        cardBg = new Color(0.04f, 0.16f, 0.12f, 0.94f);
                        accentColor = new Color(0.2f, 0.9f, 0.55f, 0.95f);
                        mainText = Localization.Format("[{0}] КРУТКА КАЧЕСТВА: БЕСПЛАТНО ({1})", "[{0}] QUALITY SPIN: FREE ({1})", ModConfig.HotkeyKey, qualStacks);
                        _topLabelStyle.normal.textColor = new Color(0.35f, 1f, 0.7f);
                    }
                    else if (freeSolitudeAvailable)
                    {
                        cardBg = new Color(0.04f, 0.12f, 0.2f, 0.94f);
                        accentColor = new Color(0.3f, 0.85f, 1f, 0.95f);
                        float sMod = RouletteManager.Instance.SolitudeRarityMultiplierBonus;
                        mainText = Localization.Format("[{0}] ОДИНОЧЕСТВО (+x{2:F2} Редкость): БЕСПЛАТНО ({1})", "[{0}] SOLITUDE (+x{2:F2} Rarity): FREE ({1})", ModConfig.HotkeyKey, solitudeStacks, sMod);
                        _topLabelStyle.normal.textColor = new Color(0.4f, 0.9f, 1f);
                    }
                    else if (freeAvailable)
                    {
                        cardBg = new Color(0.08f, 0.1f, 0.14f, 0.88f);
                        accentColor = new Color(1f, 0.85f, 0.2f, 0.95f);
                        mainText = Localization.Format("[{0}] Крутить рулетку: БЕСПЛАТНО ({1})", "[{0}] Spin Roulette: FREE ({1})", ModConfig.HotkeyKey, freeStacks);
                        _topLabelStyle.normal.textColor = new Color(1f, 0.9f, 0.3f);
                    }
                    else
                    {
                        cardBg = new Color(0.08f, 0.1f, 0.14f, 0.88f);
                        accentColor = canAfford ? new Color(0.25f, 0.8f, 0.35f, 0.85f) : new Color(0.45f, 0.45f, 0.5f, 0.65f);
                        int paid = RouletteManager.Instance.PaidRollsThisStage;
                        string stackPart = paid > 0 ? Localization.Format(" (Круток: {0})", " (Spins: {0})", paid) : "";
                        mainText = Localization.Format("[{0}] Крутить рулетку: ${1}{2}", "[{0}] Spin Roulette: ${1}{2}", ModConfig.HotkeyKey, dynamicCost, stackPart);
                        _topLabelStyle.normal.textColor = canAfford ? new Color(0.7f, 1f, 0.7f) : new Color(0.85f, 0.85f, 0.85f);
                    }

                    // The frame accent is overridden by state in priority order: yellow while
                    // holding the auto key, Void color while holding the Void key, green while
                    // auto-spin is on.
                    if (_autoSpinHoldTimer > 0f)
                    {
                        accentColor = new Color(0.98f, 0.8f, 0.15f, 0.95f);
                    }
                    else if (_voidHoldTimer > 0f)
                    {
                        accentColor = ItemPoolHelper.ColorVoid;
                    }
                    else if (IsAutoSpinActive)
                    {
                        accentColor = new Color(0.25f, 0.9f, 0.5f, 0.95f);
                    }

                    string fullLine = mainText + voidQueueHint + chanceCompact + tierMultiplierCompact + casinoHintCompact + notifyHintCompact + autoRouletteHint;

                    // The tray grows with its text: measured width plus 24 px, clamped to 230–1250
                    // px, and centered over the inventory bar.
                    float boxWidth = _topLabelStyle.CalcSize(new GUIContent(fullLine)).x + 24f;
                    boxWidth = Mathf.Clamp(boxWidth, 230f, 1250f);
                    float boxHeight = 22f;

                    float boxX = bar.x + (bar.width - boxWidth) / 2f;
                    // The tray sits 4 px above the bar but never closer than 2 px to the top of
                    // the screen, so with the fallback bar at y 8 it is pinned at 2.
                    float boxY = Mathf.Max(2f, bar.y - boxHeight - 4f);
                    Rect trayRect = new Rect(boxX, boxY, boxWidth, boxHeight);

                    GUIHelper.DrawRect(trayRect, cardBg);
                    GUIHelper.DrawBorder(trayRect, accentColor, 1);
                    GUI.Label(trayRect, fullLine, _topLabelStyle);

                    DrawToastNotification(bar);
                    DrawHoldProgressBar(bar);
                    return;
                }

                // The warning uses a fixed 320 px box in the tray's position, so longer messages
                // are clipped by the label rather than widening the box.
                if (_state == BannerState.Warning)
                {
                    float wWidth = 320f;
                    float wHeight = 22f;
                    float wX = bar.x + (bar.width - wWidth) / 2f;
                    float wY = Mathf.Max(2f, bar.y - wHeight - 4f);
                    Rect warningBox = new Rect(wX, wY, wWidth, wHeight);

                    GUIHelper.DrawRect(warningBox, new Color(0.22f, 0.05f, 0.05f, 0.95f));
                    GUIHelper.DrawBorder(warningBox, new Color(0.95f, 0.25f, 0.25f, 1f), 1);
                    GUI.Label(warningBox, _warningMessage, _warningStyle);

                    DrawToastNotification(bar);
                    DrawHoldProgressBar(bar);
                    return;
                }

                // Spinning, Finished and VoidDecision all draw the full bar background first, then
                // a status line along its top 16 px and the wheel below it.
                GUIHelper.DrawRect(bar, new Color(0.07f, 0.08f, 0.11f, 0.96f));
                GUIHelper.DrawBorder(bar, new Color(0.26f, 0.29f, 0.38f, 0.92f), 1);

                Rect statusRect = new Rect(bar.x, bar.y + 2, bar.width, 16);

                int currentCost = RouletteManager.Instance.GetCurrentCost();
                // The displayed stage number is the cleared-stage count plus 1, so the first stage
                // shows as 1.
                int roundNumber = Run.instance.stageClearCount + 1;
                int totalRolls = RouletteManager.Instance.TotalRolls;
                string statusMsg;

                if (_state == BannerState.Spinning)
                {
                    string freeTierName = "";
                    // For a free spin, the tier recorded when it started picks both the suffix and
                    // the status color. Paid spins use the neutral color with no suffix.
                    if (_isCurrentSpinFree)
                    {
                        if (_spinTierType == RouletteTierType.Void)
                        {
                            freeTierName = Localization.Get(" (БЕЗДНА - БЕСПЛАТНО)", " (VOID - FREE)");
                            _topLabelStyle.normal.textColor = ItemPoolHelper.ColorVoid;
                        }
                        else if (_spinTierType == RouletteTierType.LunarVoid)
                        {
                            freeTierName = Localization.Get(" (АНОМАЛИЯ - БЕЗДНА / ЛУНА)", " (ANOMALY - VOID / LUNAR)");
                            _topLabelStyle.normal.textColor = ItemPoolHelper.ColorLunarVoid;
                        }
                        else if (_spinTierType == RouletteTierType.HighTierPylon)
                        {
                            freeTierName = Localization.Get(" (ЛУННЫЙ ПИЛОН - БЕСПЛАТНО)", " (LUNAR PYLON - FREE)");
                            _topLabelStyle.normal.textColor = ItemPoolHelper.ColorHighTierPylon;
                        }
                        else if (_spinTierType == RouletteTierType.Legendary)
                        {
                            freeTierName = Localization.Get(" (ЛЕГЕНДАРНЫЙ - БЕСПЛАТНО)", " (LEGENDARY - FREE)");
                            _topLabelStyle.normal.textColor = ItemPoolHelper.ColorLegendary;
                        }
                        else if (_spinTierType == RouletteTierType.Boss)
                        {
                            freeTierName = Localization.Get(" (БОСС-КЕЙС - БЕСПЛАТНО)", " (BOSS CASE - FREE)");
                            _topLabelStyle.normal.textColor = ItemPoolHelper.ColorBoss;
                        }
                        else if (_spinTierType == RouletteTierType.BossReward)
                        {
                            string rewardQualityLabel = "";
                            // The boss-reward label peeks at the queue head, which still belongs
                            // to this spin until its successful result dequeues it.
                            if (RouletteManager.Instance.PendingBossMinQualityTiers.Count > 0)
                            {
                                var minQ = RouletteManager.Instance.PendingBossMinQualityTiers.Peek();
                                rewardQualityLabel = " [" + Compat.QualityCompat.GetQualityName(minQ) + "]";
                            }
                            freeTierName = Localization.Format(" (НАГРАДА БОССА{0} - БЕСПЛАТНО)", " (BOSS REWARD{0} - FREE)", rewardQualityLabel);
                            _topLabelStyle.normal.textColor = ItemPoolHelper.ColorBoss;
                        }
                        else if (_spinTierType == RouletteTierType.ZetAspects || _spinTierType == RouletteTierType.VanillaAspect)
                        {
                            freeTierName = Localization.Get(" (АСПЕКТ - БЕСПЛАТНО)", " (ASPECT - FREE)");
                            _topLabelStyle.normal.textColor = ItemPoolHelper.ColorZetAspects;
                        }
                        else if (_spinTierType == RouletteTierType.QualityEquipment)
                        {
                            freeTierName = Localization.Get(" (СНАРЯЖЕНИЕ КАЧЕСТВА - БЕСПЛАТНО)", " (QUALITY EQUIPMENT - FREE)");
                            _topLabelStyle.normal.textColor = new Color(0.35f, 1f, 0.7f);
                        }
                        else if (_spinTierType == RouletteTierType.Equipment)
                        {
                            freeTierName = Localization.Get(" (СНАРЯЖЕНИЕ - БЕСПЛАТНО)", " (EQUIPMENT - FREE)");
                            _topLabelStyle.normal.textColor = ItemPoolHelper.ColorEquipment;
                        }
                        else if (_spinTierType == RouletteTierType.Lunar)
                        {
                            freeTierName = Localization.Get(" (ЛУННЫЙ КЕЙС - БЕСПЛАТНО)", " (LUNAR CASE - FREE)");
                            _topLabelStyle.normal.textColor = ItemPoolHelper.ColorLunar;
                        }
                        else if (_spinTierType == RouletteTierType.VoidPotential)
                        {
                            freeTierName = Localization.Get(" (ПОТЕНЦИАЛ БЕЗДНЫ 80/15/5% - БЕСПЛАТНО)", " (VOID POTENTIAL 80/15/5% - FREE)");
                            _topLabelStyle.normal.textColor = ItemPoolHelper.ColorVoidPotential;
                        }
                        else if (_spinTierType == RouletteTierType.Uncommon)
                        {
                            freeTierName = Localization.Get(" (НЕОБЫЧНЫЙ КЕЙС - БЕСПЛАТНО)", " (UNCOMMON CASE - FREE)");
                            _topLabelStyle.normal.textColor = ItemPoolHelper.ColorUncommon;
                        }
                        else
                        {
                            freeTierName = Localization.Get(" (БЕСПЛАТНО)", " (FREE)");
                            _topLabelStyle.normal.textColor = new Color(1f, 0.9f, 0.3f);
                        }
                    }
                    else
                    {
                        freeTierName = "";
                        _topLabelStyle.normal.textColor = new Color(0.85f, 0.88f, 0.95f);
                    }
                    
                    string autoBadge = IsAutoSpinActive ? Localization.Get("<color=#4ADE80>[АВТО]</color> ", "<color=#4ADE80>[AUTO]</color> ") : "";
                    int currentPaid = RouletteManager.Instance.PaidRollsThisStage;
                    string voidQueueBadge = _queuedVoidSpin && RouletteManager.Instance.PendingVoidRollsAvailable > 0 ? Localization.Get(" <color=#C084FC>[СЛЕД: БЕЗДНА]</color>", " <color=#C084FC>[NEXT: VOID]</color>") : "";
                    statusMsg = Localization.Format("{0}ПРОКРУТКА РУЛЕТКИ{1}...{2}   |   Этап {3}   |   Платных на этапе: {4}   |   Всего: {5}", "{0}SPINNING ROULETTE{1}...{2}   |   Stage {3}   |   Paid this stage: {4}   |   Total: {5}", autoBadge, freeTierName, voidQueueBadge, roundNumber, currentPaid, totalRolls);
                }
                else if (_state == BannerState.VoidDecision)
                {
                    // Equipment decisions get a two-choice line (equip or drop). Lunar and Void
                    // decisions add the decline price and, when enabled, the reroll state.
                    bool isEquipmentDecisionUI = _wonItem != null && _wonItem.PickupDef != null && _wonItem.PickupDef.equipmentIndex != EquipmentIndex.None;
                    bool isLunarItemUI = _wonItem != null && _wonItem.IsLunarItem;
                    string wonName = _wonItem != null ? _wonItem.LocalizedName : (isEquipmentDecisionUI ? Localization.Get("Снаряжение", "Equipment") : (isLunarItemUI ? Localization.Get("Лунный предмет", "Lunar Item") : Localization.Get("Предмет Бездны", "Void Item")));
                    if (isEquipmentDecisionUI)
                    {
                        statusMsg = Localization.Format("<color=#FB923C><b>[СНАРЯЖЕНИЕ: ВЫБОР]</b></color> ВЫПАЛО: <color=#FED7AA>{0}</color>   |   <color=#4ADE80>[{1}] ВЗЯТЬ (ЭКИПИРОВАТЬ)</color>   |   <color=#FB923C>[{2}] СКИНУТЬ НА ПОЛ</color>", "<color=#FB923C><b>[EQUIPMENT: CHOICE]</b></color> WON: <color=#FED7AA>{0}</color>   |   <color=#4ADE80>[{1}] TAKE (EQUIP)</color>   |   <color=#FB923C>[{2}] DROP TO FLOOR</color>", wonName, ModConfig.HotkeyKey, ModConfig.VoidSpinHotkeyKey);
                        _topLabelStyle.normal.textColor = ItemPoolHelper.ColorEquipment;
                    }
                    else
                    {
                        string penaltyDesc;
                        // In health-penalty mode the decline shows the configured max-HP
                        // percentage. In coin mode it shows the coin price, or that the coins are
                        // needed when the balance is short.
                        if (ModConfig.VoidDeclineCostType.Value == VoidDeclineCostMode.MaxHealthPenalty)
                        {
                            float penaltyPercent = ModConfig.VoidDeclineMaxHealthPenaltyPercent.Value;
                            penaltyDesc = Localization.Format("<color=#FF6B6B>(-{0:0}% Макс. ХП)</color>", "<color=#FF6B6B>(-{0:0}% Max HP)</color>", penaltyPercent);
                        }
                        else
                        {
                            int lunarCost = Mathf.Max(0, ModConfig.VoidDeclineLunarCoinsCost.Value);
                            penaltyDesc = GetLocalPlayerLunarCoins() >= (uint)lunarCost 
                                ? Localization.Format("<color=#8CE6FF>(-{0} Лун. монет)</color>", "<color=#8CE6FF>(-{0} Lunar Coins)</color>", lunarCost)
                                : Localization.Format("<color=#FF6B6B>(Нужно {0} Лун. монет)</color>", "<color=#FF6B6B>(Requires {0} Lunar Coins)</color>", lunarCost);
                        }
                        
                        string rerollPart = "";
                        if (ModConfig.EnableVoidReroll.Value)
                        {
                            int maxRolls = Mathf.Max(1, ModConfig.VoidRerollMaxPerItem.Value);
                            int rollCost = Mathf.Max(0, ModConfig.VoidRerollLunarCoinsCost.Value);
                            uint lCoins = GetLocalPlayerLunarCoins();
                            // The reroll hint is blue when it can be used, grey when the per-item
                            // limit is reached, and red when only the coins are missing.
                            string rStatusColor = (_voidRerollsUsed < maxRolls && lCoins >= (uint)rollCost) ? "#38BDF8" : (_voidRerollsUsed >= maxRolls ? "#9CA3AF" : "#FF6B6B");
                            rerollPart = Localization.Format("   |   <color={0}>[{1}] ПЕРЕКРУТИТЬ (-{2} Лун., {3}/{4})</color>", "   |   <color={0}>[{1}] REROLL (-{2} Lunar, {3}/{4})</color>", rStatusColor, ModConfig.VoidRerollHotkeyKey, rollCost, _voidRerollsUsed, maxRolls);
                        }

                        if (isLunarItemUI)
                        {
                            statusMsg = Localization.Format("<color=#38BDF8><b>[ЛУНА: ВЫБОР ЕРЕСИ]</b></color> ВЫПАЛО: <color=#7DD3FC>{0}</color>   |   <color=#4ADE80>[{1}] ВЗЯТЬ</color>{2}   |   <color=#38BDF8>[{3}] ОТКАЗАТЬСЯ {4}</color>", "<color=#38BDF8><b>[LUNAR: CHOICE OF HERESY]</b></color> WON: <color=#7DD3FC>{0}</color>   |   <color=#4ADE80>[{1}] TAKE</color>{2}   |   <color=#38BDF8>[{3}] DECLINE {4}</color>", wonName, ModConfig.HotkeyKey, rerollPart, ModConfig.VoidSpinHotkeyKey, penaltyDesc);
                            _topLabelStyle.normal.textColor = ItemPoolHelper.ColorLunar;
                        }
                        else
                        {
                            statusMsg = Localization.Format("<color=#C084FC><b>[БЕЗДНА: НОВОЕ ЗАРАЖЕНИЕ]</b></color> ВЫПАЛО: <color=#D8B4FE>{0}</color>   |   <color=#4ADE80>[{1}] ВЗЯТЬ</color>{2}   |   <color=#C084FC>[{3}] ОТКАЗАТЬСЯ {4}</color>", "<color=#C084FC><b>[VOID: NEW INFESTATION]</b></color> WON: <color=#D8B4FE>{0}</color>   |   <color=#4ADE80>[{1}] TAKE</color>{2}   |   <color=#C084FC>[{3}] DECLINE {4}</color>", wonName, ModConfig.HotkeyKey, rerollPart, ModConfig.VoidSpinHotkeyKey, penaltyDesc);
                            _topLabelStyle.normal.textColor = ItemPoolHelper.ColorVoid;
                        }
                    }
                }
                else
                {
                    // The result line: won name with quality tag, tier, chaos and Chance Doll
                    // badges, the label for what the next spin will be, and with auto-spin on, the
                    // seconds left before it starts.
                    string wonName = _wonItem != null ? _wonItem.LocalizedName : Localization.Get("Предмет", "Item");
                    if (_wonItem != null && _wonItem.QualityTier != Compat.QualityTierCompat.None)
                    {
                        string hex = ColorUtility.ToHtmlStringRGB(_wonItem.QualityColor);
                        wonName += $" <color=#{hex}>[{_wonItem.QualityLabel}]</color>";
                    }
                    string tierLabel = _wonItem != null ? _wonItem.TierLabel : "";
                    string costPart;
                    // The next-spin label uses the same free-roll priority as the tray, ending
                    // with the paid price and the paid-spin count for this stage.
                    if (RouletteManager.Instance.FreeHighTierRollsAvailable > 0)
                        costPart = Localization.Format("ЛУННЫЙ ПИЛОН ({0})", "LUNAR PYLON ({0})", RouletteManager.Instance.FreeHighTierRollsAvailable);
                    else if (RouletteManager.Instance.FreeLegendaryRollsAvailable > 0)
                        costPart = Localization.Format("ЛЕГЕНДАРНЫЙ ({0})", "LEGENDARY ({0})", RouletteManager.Instance.FreeLegendaryRollsAvailable);
                    else if (RouletteManager.Instance.FreeBossRollsAvailable > 0)
                        costPart = Localization.Format("НАГРАДА БОССА ({0})", "BOSS REWARD ({0})", RouletteManager.Instance.FreeBossRollsAvailable);
                    else if (RouletteManager.Instance.FreeQualityEquipmentRollsAvailable > 0)
                        costPart = Localization.Format("СНАРЯЖЕНИЕ КАЧЕСТВА ({0})", "QUALITY EQUIPMENT ({0})", RouletteManager.Instance.FreeQualityEquipmentRollsAvailable);
                    else if (RouletteManager.Instance.FreeEquipmentRollsAvailable > 0)
                        costPart = Localization.Format("СНАРЯЖЕНИЕ ({0})", "EQUIPMENT ({0})", RouletteManager.Instance.FreeEquipmentRollsAvailable);
                    else if (RouletteManager.Instance.FreeLunarRollsAvailable > 0)
                        costPart = Localization.Format("ЛУННЫЙ КЕЙС ({0})", "LUNAR CASE ({0})", RouletteManager.Instance.FreeLunarRollsAvailable);
                    else if (RouletteManager.Instance.FreeVoidPotentialRollsAvailable > 0)
                        costPart = Localization.Format("ПОТЕНЦИАЛ БЕЗДНЫ ({0})", "VOID POTENTIAL ({0})", RouletteManager.Instance.FreeVoidPotentialRollsAvailable);
                    else if (RouletteManager.Instance.FreeUncommonRollsAvailable > 0)
                        costPart = Localization.Format("НЕОБЫЧНЫЙ ({0})", "UNCOMMON ({0})", RouletteManager.Instance.FreeUncommonRollsAvailable);
                    else if (RouletteManager.Instance.FreeQualityRollsAvailable > 0)
                        costPart = Localization.Format("КАЧЕСТВО ({0})", "QUALITY ({0})", RouletteManager.Instance.FreeQualityRollsAvailable);
                    else if (RouletteManager.Instance.SolitudeRollsAvailable > 0)
                    {
                        float sMod = RouletteManager.Instance.SolitudeRarityMultiplierBonus;
                        costPart = Localization.Format("ОДИНОЧЕСТВО +x{1:F2} ({0})", "SOLITUDE +x{1:F2} ({0})", RouletteManager.Instance.SolitudeRollsAvailable, sMod);
                    }
                    else if (RouletteManager.Instance.FreeRollsAvailable > 0)
                        costPart = Localization.Format("БЕСПЛАТНО ({0})", "FREE ({0})", RouletteManager.Instance.FreeRollsAvailable);
                    else
                    {
                        int paid = RouletteManager.Instance.PaidRollsThisStage;
                        string stackPart = paid > 0 ? Localization.Format(" (Круток: {0})", " (Spins: {0})", paid) : "";
                        costPart = string.Format("${0}{1}", currentCost, stackPart);
                    }

                    string voidNextPart = "";
                    if (_queuedVoidSpin && RouletteManager.Instance.PendingVoidRollsAvailable > 0)
                    {
                        voidNextPart = Localization.Get("   |   <color=#C084FC><b>[СЛЕДУЮЩИЙ: БЕЗДНА]</b></color>", "   |   <color=#C084FC><b>[NEXT: VOID]</b></color>");
                    }
                    else if (RouletteManager.Instance.PendingVoidRollsAvailable > 0)
                    {
                        voidNextPart = Localization.Format("   |   <color=#C084FC>[Зажать {0}] Бездна ({1})</color>", "   |   <color=#C084FC>[Hold {0}] Void ({1})</color>", ModConfig.VoidSpinHotkeyKey, RouletteManager.Instance.PendingVoidRollsAvailable);
                    }

                    string chaosPart = "";
                    if (_wonItem != null && _wonItem.ChaosEvent != ChaosEventType.None)
                    {
                        var dDef = ChaosEventManager.GetDefinition(_wonItem.ChaosEvent);
                        if (dDef != null)
                        {
                            string cCodeHex = dDef.Polarity == ChaosPolarity.Good ? "#4ADE80" : "#F87171";
                            chaosPart = $"  |  <color={cCodeHex}><b>[{dDef.Title}]</b></color>";
                        }
                    }

                    string autoBadge = IsAutoSpinActive ? Localization.Get("<color=#4ADE80>[АВТО]</color> ", "<color=#4ADE80>[AUTO]</color> ") : "";
                    // Shows the remaining result time, which in auto-spin mode is the delay before
                    // TryTriggerNextAutoSpin runs.
                    string autoNextBadge = IsAutoSpinActive
                        ? Localization.Format("   |   След. через {0:F1}с...", "   |   Next in {0:F1}s...", _visibilityTimer)
                        : "";

                    string badge = _spinTierType == RouletteTierType.Void
                        ? Localization.Get("БЕЗДНА", "VOID")
                        : (_spinTierType == RouletteTierType.LunarVoid
                        ? Localization.Get("АНОМАЛИЯ", "ANOMALY")
                        : (_spinTierType == RouletteTierType.BossReward ? Localization.Get("НАГРАДА БОССА", "BOSS REWARD") : Localization.Get("РУЛЕТКА", "ROULETTE")));
                    var chanceDollBadge = (_wonItem != null && _wonItem.UpgradedByChanceDoll) ? Localization.Get(" <color=#38E54D>[КУКЛА УДАЧИ ★]</color>", " <color=#38E54D>[CHANCE DOLL ★]</color>") : "";
                    statusMsg = Localization.Format("{0}{1}: ВЫПАЛО {2} ({3}){4}{5}   |   След. [{6}]: {7}{8}{9}", "{0}{1}: WON {2} ({3}){4}{5}   |   Next [{6}]: {7}{8}{9}", autoBadge, badge, wonName, tierLabel, chanceDollBadge, chaosPart, ModConfig.HotkeyKey, costPart, voidNextPart, autoNextBadge);
                    _topLabelStyle.normal.textColor = _wonItem != null ? _wonItem.RarityColor : Color.yellow;
                }

                GUI.Label(statusRect, statusMsg, _topLabelStyle);

                // The wheel starts 20 px below the bar top, under the status line, and is at least
                // 98 px tall. With the 126 px bar it is 100 px tall, so cards are centered at y
                // (100 - 94) / 2 = 3 inside it.
                float wheelY = bar.y + 20f;
                float wheelHeight = Mathf.Max(98f, bar.height - 26f);
                float itemLeftX = bar.x + 8f;
                float wheelWidth = (bar.width - 16f);
                
                Rect wheelWrapper = new Rect(itemLeftX, wheelY, wheelWidth, wheelHeight);
                GUIHelper.DrawRect(wheelWrapper, new Color(0.03f, 0.04f, 0.06f, 0.95f));

                // Inside the group, coordinates are relative to the wheel and drawing is clipped
                // to it, so cards sliding past the edges are cut off cleanly.
                GUI.BeginGroup(wheelWrapper);

                float cardY = (wheelHeight - CardHeight) / 2f;

                for (int i = 0; i < _reelItems.Count; i++)
                {
                    // A card's x is its reel position minus the scroll. Cards entirely outside the
                    // wheel, with a 10 px margin, are skipped, so only a handful of the 130 are
                    // drawn each frame.
                    float cardX = (i * SlotWidth) - _currentScrollX;
                    // CULLING OPTIMIZATION: skip rendering items that are outside the visible wrapper bounds!
                    if (cardX + CardWidth < -10f || cardX > wheelWidth + 10f) continue;

                    Rect slotRect = new Rect(cardX, cardY, CardWidth, CardHeight);
                    var item = _reelItems[i];

                    // Any non-neutral polarity marks a chaos card. This includes the stopping card
                    // of a forced-event spin before its result arrives.
                    bool isChaosEvent = item.ChaosPolarity != ChaosPolarity.Neutral;

                    GUIHelper.DrawRect(slotRect, new Color(0.11f, 0.12f, 0.17f, 0.95f));

                    float texSize = 64f;
                    float texX = slotRect.x + (CardWidth - texSize) / 2f;
                    float texY = slotRect.y + 4f;
                    Rect texRect = new Rect(texX, texY, texSize, texSize);

                    // A sprite icon is drawn from its sub-rectangle of the texture using its UV
                    // rect; a plain texture is scaled to fit the 64 px icon square.
                    if (item.IconTexture != null)
                    {
                        if (item.IconSprite != null)
                        {
                            GUI.DrawTextureWithTexCoords(texRect, item.IconTexture, item.SpriteUvRect);
                        }
                        else
                        {
                            GUI.DrawTexture(texRect, item.IconTexture, ScaleMode.ScaleToFit);
                        }
                    }

                    if (isChaosEvent)
                    {
                        Color overlayDark = item.ChaosPolarity == ChaosPolarity.Good
                            ? new Color(0.10f, 0.35f, 0.16f, 1f)
                            : new Color(0.40f, 0.08f, 0.12f, 1f);

                        Color overlayLight = item.ChaosPolarity == ChaosPolarity.Good
                            ? new Color(0.35f, 0.98f, 0.45f, 1f)
                            : new Color(0.98f, 0.30f, 0.35f, 1f);

                        // The striped overlay covers the whole card in green for good polarity and
                        // red for bad, beneath the question-mark badge.
                        Texture2D diagonalOverlay = GUIHelper.CreateDiagonalOverlayTexture(94, 94, overlayDark, overlayLight, 2, 0.72f);
                        GUI.DrawTexture(slotRect, diagonalOverlay);

                        float badgeW = 22f;
                        float badgeH = 22f;
                        float badgeX = slotRect.xMax - badgeW - 3;
                        float badgeY = slotRect.y + 4;
                        Rect badgeRect = new Rect(badgeX, badgeY, badgeW, badgeH);

                        Color questionColor = item.ChaosPolarity == ChaosPolarity.Good
                            ? new Color(1f, 0.92f, 0.25f, 1f)
                            : new Color(1f, 0.35f, 0.38f, 1f);

                        Color questionShadow = item.ChaosPolarity == ChaosPolarity.Good
                            ? new Color(0.02f, 0.12f, 0.04f, 0.95f)
                            : new Color(0.14f, 0.02f, 0.04f, 0.95f);

                        // The badge is tilted 4 degrees around its own center. The saved matrix is
                        // restored after the badge, so the rotation does not carry over to later
                        // cards.
                        Matrix4x4 oldMatrix = GUI.matrix;
                        Vector2 pivot = badgeRect.center;

                        GUIUtility.RotateAroundPivot(4f, pivot);

                        _questionMarkStyle.fontSize = 18;

                        // Four copies offset by 1 px in each direction form a dark outline, then
                        // the colored mark is drawn on top.
                        _questionMarkStyle.normal.textColor = questionShadow;
                        GUI.Label(new Rect(badgeRect.x - 1, badgeRect.y, badgeW, badgeH), "?", _questionMarkStyle);
                        GUI.Label(new Rect(badgeRect.x + 1, badgeRect.y, badgeW, badgeH), "?", _questionMarkStyle);
                        GUI.Label(new Rect(badgeRect.x, badgeRect.y - 1, badgeW, badgeH), "?", _questionMarkStyle);
                        GUI.Label(new Rect(badgeRect.x, badgeRect.y + 1, badgeW, badgeH), "?", _questionMarkStyle);

                        _questionMarkStyle.normal.textColor = questionColor;
                        GUI.Label(badgeRect, "?", _questionMarkStyle);

                        GUI.matrix = oldMatrix;
                    }

                    // A 3 px strip in the rarity color along the card's bottom edge.
                    GUIHelper.DrawRect(new Rect(slotRect.x, slotRect.yMax - 3, slotRect.width, 3f), item.RarityColor);

                    // The title sits 23 px above the card's bottom, in the band between the 64 px
                    // icon and the rarity strip. Quality items get a colored star prefix before
                    // truncation.
                    Rect titleRect = new Rect(slotRect.x + 2, slotRect.y + CardHeight - 23, CardWidth - 4, 17f);
                    _cardTitleStyle.normal.textColor = item.RarityColor;

                    string qualityPrefix = item.QualityTier != Compat.QualityTierCompat.None ? 
                        $"<color=#{ColorUtility.ToHtmlStringRGB(item.QualityColor)}>✦</color> " : "";
                        
                    string truncatedName = GetTruncatedText(qualityPrefix + item.LocalizedName, _cardTitleStyle, CardWidth - 4);
                    GUI.Label(titleRect, truncatedName, _cardTitleStyle);

                    // Once the reel has stopped, the stopping card gets a 2 px frame: equipment,
                    // lunar or Void color on the decision screen, and gold on a plain result. It
                    // then skips the thinner borders below.
                    if ((_state == BannerState.Finished || _state == BannerState.VoidDecision) && i == WinningSlotIndex)
                    {
                        Color winBorderColor;
                        if (_state == BannerState.VoidDecision)
                        {
                            if (_wonItem != null && _wonItem.PickupDef != null && _wonItem.PickupDef.equipmentIndex != EquipmentIndex.None)
                                winBorderColor = ItemPoolHelper.ColorEquipment;
                            else if (_wonItem != null && _wonItem.IsLunarItem)
                                winBorderColor = ItemPoolHelper.ColorLunar;
                            else
                                winBorderColor = ItemPoolHelper.ColorVoid;
                        }
                        else
                        {
                            winBorderColor = new Color(1f, 0.85f, 0.15f, 1f);
                        }
                        GUIHelper.DrawBorder(slotRect, winBorderColor, 2);
                        continue;
                    }

                    if (isChaosEvent)
                    {
                        Color chaosEdgeColor = item.ChaosPolarity == ChaosPolarity.Good
                            ? new Color(0.25f, 0.85f, 0.35f, 0.9f)
                            : new Color(0.95f, 0.25f, 0.3f, 0.9f);
                        GUIHelper.DrawBorder(slotRect, chaosEdgeColor, 1);
                        continue;
                    }

                    // Ordinary cards get a 1 px border in their rarity color at 45% opacity; chaos
                    // cards have already drawn their own edge.
                    GUIHelper.DrawBorder(slotRect, new Color(item.RarityColor.r, item.RarityColor.g, item.RarityColor.b, 0.45f), 1);
                }

                GUI.EndGroup();
                // Drawn after the group ends, in screen coordinates at the wheel's horizontal
                // center, which is the point TriggerSpinAction aims slot 65 at.
                UiCommon.DrawCenterNeedle(itemLeftX + wheelWidth / 2f, wheelY, wheelHeight);

                if (_state == BannerState.VoidDecision)
                {
                    // Mouse clicks are ignored while typing or while input is blocked, the same
                    // gate that Update applies to the hotkeys.
                    bool isMouseControlsAllowed = !GUIHelper.IsTypingOrInputBlocked();
                    bool isEquipmentDecision = _wonItem != null && _wonItem.PickupDef != null && _wonItem.PickupDef.equipmentIndex != EquipmentIndex.None;

                    float btnH = 28f;
                    // Falls back to the toast style if the button style is missing. Each button
                    // sets the shared style's text color before drawing its own label.
                    var btnStyle = (_actionBtnStyle != null) ? _actionBtnStyle : _toastStyle;
                    float actionY = bar.yMax + 6;

                    if (isEquipmentDecision)
                    {
                        float actionW = 280f;
                        float actionGap = 20f;
                        float totalActionW = (actionW * 2) + actionGap;
                        float startActionX = bar.x + (bar.width - totalActionW) / 2;

                        Rect takeBtnRect = new Rect(startActionX, actionY, actionW, btnH);
                        Rect declineBtnRect = new Rect(startActionX + actionW + actionGap, actionY, actionW, btnH);

                        Color takeBg = new Color(0.08f, 0.18f, 0.1f, 0.96f);
                        Color takeEdge = new Color(0.35f, 0.9f, 0.45f, 0.95f);
                        GUIHelper.DrawRect(takeBtnRect, takeBg);
                        GUIHelper.DrawBorder(takeBtnRect, takeEdge, 1);
                        btnStyle.normal.textColor = new Color(0.4f, 0.98f, 0.55f);
                        GUI.Label(takeBtnRect, Localization.Format("✓ ВЗЯТЬ (ЭКИПИРОВАТЬ) [{0}]", "✓ TAKE (EQUIP) [{0}]", ModConfig.HotkeyKey), btnStyle);
                        // An invisible button laid over the drawn box turns a click into the same
                        // action as the hotkey. The action's own guards stop double sends.
                        if (isMouseControlsAllowed && GUI.Button(takeBtnRect, GUIContent.none, GUIStyle.none))
                        {
                            AcceptVoidItem();
                        }

                        Color declineBg = new Color(0.2f, 0.12f, 0.05f, 0.96f);
                        Color declineEdge = new Color(0.95f, 0.6f, 0.25f, 0.95f);
                        GUIHelper.DrawRect(declineBtnRect, declineBg);
                        GUIHelper.DrawBorder(declineBtnRect, declineEdge, 1);
                        btnStyle.normal.textColor = new Color(1f, 0.75f, 0.4f);
                        GUI.Label(declineBtnRect, Localization.Format("↓ СКИНУТЬ НА ПОЛ [{0}]", "↓ DROP TO FLOOR [{0}]", ModConfig.VoidSpinHotkeyKey), btnStyle);
                        if (isMouseControlsAllowed && GUI.Button(declineBtnRect, GUIContent.none, GUIStyle.none))
                        {
                            DeclineVoidItem();
                        }
                    }
                    else
                    {
                        int lunarDeclineCost = Mathf.Max(0, ModConfig.VoidDeclineLunarCoinsCost.Value);
                        uint currentLunarCoins = GetLocalPlayerLunarCoins();
                        bool canAffordDecline = currentLunarCoins >= (uint)lunarDeclineCost;

                        bool rerollEnabled = ModConfig.EnableVoidReroll.Value;
                        int maxRolls = Mathf.Max(1, ModConfig.VoidRerollMaxPerItem.Value);
                        int rollCost = Mathf.Max(0, ModConfig.VoidRerollLunarCoinsCost.Value);
                        bool hasRolls = _voidRerollsUsed < maxRolls;
                        bool canAffordRoll = currentLunarCoins >= (uint)rollCost;

                        if (rerollEnabled)
                        {
                            float gap = 12f;
                            // Three buttons split the bar width minus padding and two 12 px gaps,
                            // clamped to 200–280 px each. A 1248 px bar gives (1248 - 48) / 3 =
                            // 400, clamped to 280, so the row is 864 px wide and centered.
                            float singleW = Mathf.Clamp((bar.width - 24f - gap * 2f) / 3f, 200f, 280f);
                            float totalActionW = singleW * 3f + gap * 2f;
                            float startActionX = bar.x + (bar.width - totalActionW) / 2;

                            Rect takeBtnRect = new Rect(startActionX, actionY, singleW, btnH);
                            Rect rerollBtnRect = new Rect(startActionX + singleW + gap, actionY, singleW, btnH);
                            Rect declineBtnRect = new Rect(startActionX + (singleW + gap) * 2, actionY, singleW, btnH);

                            Color takeBg = new Color(0.08f, 0.18f, 0.1f, 0.96f);
                            Color takeEdge = new Color(0.35f, 0.9f, 0.45f, 0.95f);
                            GUIHelper.DrawRect(takeBtnRect, takeBg);
                            GUIHelper.DrawBorder(takeBtnRect, takeEdge, 1);
                            btnStyle.normal.textColor = new Color(0.4f, 0.98f, 0.55f);
                            GUI.Label(takeBtnRect, Localization.Format("✓ ВЗЯТЬ [{0}]", "✓ TAKE [{0}]", ModConfig.HotkeyKey), btnStyle);
                            if (isMouseControlsAllowed && GUI.Button(takeBtnRect, GUIContent.none, GUIStyle.none))
                            {
                                AcceptVoidItem();
                            }

                            Color rerollBg, rerollEdge;
                            string rerollText;
                            // The reroll button shows the limit first, then missing coins, then
                            // the usable price with uses so far. It stays clickable in every case,
                            // and RerollVoidItem then explains the refusal with a toast.
                            if (!hasRolls)
                            {
                                rerollBg = new Color(0.12f, 0.12f, 0.14f, 0.9f);
                                rerollEdge = new Color(0.4f, 0.4f, 0.4f, 0.6f);
                                btnStyle.normal.textColor = new Color(0.6f, 0.6f, 0.6f);
                                rerollText = Localization.Format("↻ ЛИМИТ ПЕРЕРОЛОВ ({0}/{1})", "↻ REROLL LIMIT ({0}/{1})", _voidRerollsUsed, maxRolls);
                            }
                            else if (!canAffordRoll)
                            {
                                rerollBg = new Color(0.15f, 0.08f, 0.08f, 0.96f);
                                rerollEdge = new Color(0.85f, 0.35f, 0.35f, 0.7f);
                                btnStyle.normal.textColor = new Color(0.95f, 0.45f, 0.45f);
                                rerollText = Localization.Format("↻ ПЕРЕКРУТИТЬ (Нужно {0} Лун.) [{1}]", "↻ REROLL (Need {0} Lunar) [{1}]", rollCost, ModConfig.VoidRerollHotkeyKey);
                            }
                            else
                            {
                                rerollBg = new Color(0.06f, 0.14f, 0.22f, 0.96f);
                                rerollEdge = new Color(0.25f, 0.75f, 1f, 0.95f);
                                btnStyle.normal.textColor = new Color(0.45f, 0.88f, 1f);
                                rerollText = Localization.Format("↻ ПЕРЕКРУТИТЬ (-{0} Лун.) [{1}/{2}] [{3}]", "↻ REROLL (-{0} Lunar) [{1}/{2}] [{3}]", rollCost, _voidRerollsUsed, maxRolls, ModConfig.VoidRerollHotkeyKey);
                            }
                            GUIHelper.DrawRect(rerollBtnRect, rerollBg);
                            GUIHelper.DrawBorder(rerollBtnRect, rerollEdge, 1);
                            GUI.Label(rerollBtnRect, rerollText, btnStyle);
                            if (isMouseControlsAllowed && GUI.Button(rerollBtnRect, GUIContent.none, GUIStyle.none))
                            {
                                RerollVoidItem();
                            }

                            Color declineBg, declineEdge;
                            string declineText;
                            // The decline button follows the same cost mode as the status line: a
                            // max-HP penalty in red, or a coin price styled by whether the balance
                            // covers it.
                            if (ModConfig.VoidDeclineCostType.Value == VoidDeclineCostMode.MaxHealthPenalty)
                            {
                                float penaltyPercent = ModConfig.VoidDeclineMaxHealthPenaltyPercent.Value;
                                declineBg = new Color(0.2f, 0.06f, 0.08f, 0.96f);
                                declineEdge = new Color(0.95f, 0.35f, 0.4f, 0.95f);
                                btnStyle.normal.textColor = new Color(1f, 0.55f, 0.55f);
                                declineText = Localization.Format("✕ ОТКАЗАТЬСЯ (-{0:0}% ХП) [{1}]", "✕ DECLINE (-{0:0}% HP) [{1}]", penaltyPercent, ModConfig.VoidSpinHotkeyKey);
                            }
                            else
                            {
                                declineBg = canAffordDecline ? new Color(0.18f, 0.08f, 0.22f, 0.96f) : new Color(0.15f, 0.08f, 0.08f, 0.96f);
                                declineEdge = canAffordDecline ? new Color(0.75f, 0.45f, 0.95f, 0.95f) : new Color(0.85f, 0.35f, 0.35f, 0.7f);
                                btnStyle.normal.textColor = canAffordDecline ? new Color(0.85f, 0.6f, 1f) : new Color(0.95f, 0.45f, 0.45f);
                                declineText = canAffordDecline
                                    ? Localization.Format("✕ ОТКАЗАТЬСЯ (-{0} Лун.) [{1}]", "✕ DECLINE (-{0} Lunar) [{1}]", lunarDeclineCost, ModConfig.VoidSpinHotkeyKey)
                                    : Localization.Format("✕ ОТКАЗАТЬСЯ (Нужно {0} Лун.) [{1}]", "✕ DECLINE (Need {0} Lunar) [{1}]", lunarDeclineCost, ModConfig.VoidSpinHotkeyKey);
                            }
                            GUIHelper.DrawRect(declineBtnRect, declineBg);
                            GUIHelper.DrawBorder(declineBtnRect, declineEdge, 1);
                            GUI.Label(declineBtnRect, declineText, btnStyle);
                            if (isMouseControlsAllowed && GUI.Button(declineBtnRect, GUIContent.none, GUIStyle.none))
                            {
                                DeclineVoidItem();
                            }
                        }
                        else
                        {
                            float actionW = 280f;
                            float actionGap = 20f;
                            float totalActionW = (actionW * 2) + actionGap;
                            float startActionX = bar.x + (bar.width - totalActionW) / 2;

                            Rect takeBtnRect = new Rect(startActionX, actionY, actionW, btnH);
                            Rect declineBtnRect = new Rect(startActionX + actionW + actionGap, actionY, actionW, btnH);

                            Color takeBg = new Color(0.08f, 0.18f, 0.1f, 0.96f);
                            Color takeEdge = new Color(0.35f, 0.9f, 0.45f, 0.95f);
                            GUIHelper.DrawRect(takeBtnRect, takeBg);
                            GUIHelper.DrawBorder(takeBtnRect, takeEdge, 1);
                            btnStyle.normal.textColor = new Color(0.4f, 0.98f, 0.55f);
                            GUI.Label(takeBtnRect, Localization.Format("✓ ВЗЯТЬ ПРЕДМЕТ [{0}]", "✓ TAKE ITEM [{0}]", ModConfig.HotkeyKey), btnStyle);
                            if (isMouseControlsAllowed && GUI.Button(takeBtnRect, GUIContent.none, GUIStyle.none))
                            {
                                AcceptVoidItem();
                            }

                            Color declineBg, declineEdge;
                            string declineText;
                            if (ModConfig.VoidDeclineCostType.Value == VoidDeclineCostMode.MaxHealthPenalty)
                            {
                                float penaltyPercent = ModConfig.VoidDeclineMaxHealthPenaltyPercent.Value;
                                declineBg = new Color(0.2f, 0.06f, 0.08f, 0.96f);
                                declineEdge = new Color(0.95f, 0.35f, 0.4f, 0.95f);
                                btnStyle.normal.textColor = new Color(1f, 0.55f, 0.55f);
                                declineText = Localization.Format("✕ ОТКАЗАТЬСЯ (-{0:0}% Макс. ХП) [{1}]", "✕ DECLINE (-{0:0}% Max HP) [{1}]", penaltyPercent, ModConfig.VoidSpinHotkeyKey);
                            }
                            else
                            {
                                declineBg = canAffordDecline ? new Color(0.18f, 0.08f, 0.22f, 0.96f) : new Color(0.15f, 0.08f, 0.08f, 0.96f);
                                declineEdge = canAffordDecline ? new Color(0.75f, 0.45f, 0.95f, 0.95f) : new Color(0.85f, 0.35f, 0.35f, 0.7f);
                                btnStyle.normal.textColor = canAffordDecline ? new Color(0.85f, 0.6f, 1f) : new Color(0.95f, 0.45f, 0.45f);
                                declineText = canAffordDecline
                                    ? Localization.Format("✕ ОТКАЗАТЬСЯ (-{0} Лун. монет) [{1}]", "✕ DECLINE (-{0} Lunar Coins) [{1}]", lunarDeclineCost, ModConfig.VoidSpinHotkeyKey)
                                    : Localization.Format("✕ ОТКАЗАТЬСЯ (Нужно {0} Лун. монет) [{1}]", "✕ DECLINE (Need {0} Lunar Coins) [{1}]", lunarDeclineCost, ModConfig.VoidSpinHotkeyKey);
                            }
                            GUIHelper.DrawRect(declineBtnRect, declineBg);
                            GUIHelper.DrawBorder(declineBtnRect, declineEdge, 1);
                            GUI.Label(declineBtnRect, declineText, btnStyle);
                            if (isMouseControlsAllowed && GUI.Button(declineBtnRect, GUIContent.none, GUIStyle.none))
                            {
                                DeclineVoidItem();
                            }
                        }
                    }
                }

                // The toast and hold bar are drawn last, so they appear above the bar and the
                // decision buttons.
                DrawToastNotification(bar);
                DrawHoldProgressBar(bar);
            }
            catch (Exception ex)
            {
                Debug.LogWarning($"[ItemRoulette] Exception in RouletteUI.OnGUI: {ex}");
            }
        }
        /// <summary>
        /// Reads the first local user's lunar coins, from the user profile when one exists and
        /// otherwise from the network user. It returns 0 when neither is available. Both the local
        /// reroll check and the decision button labels use it.
        /// </summary>
        public static uint GetLocalPlayerLunarCoins()
        {
            var firstUser = LocalUserManager.GetFirstLocalUser();
            if (firstUser != null)
            {
                // The profile's count is taken first; the network user's count is used only when
                // there is no profile.
                if (firstUser.userProfile != null) return firstUser.userProfile.coins;
                if (firstUser.currentNetworkUser != null) return firstUser.currentNetworkUser.lunarCoins;
            }
            return 0;
        }
    }
}
