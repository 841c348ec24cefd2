/*
 * Runs a roulette betting table inside the game, drawn with Unity's immediate-mode GUI, and blocks
 * the local character's input and the pause screen while the table is open. The player puts gold
 * chips, a life token or one inventory item on the felt. RequestSpin checks the bets, and
 * StartSpin sends them to CasinoServerService under a fresh transaction id.
 * HandleCasinoSpinResultReceived accepts only the result carrying that id, rebuilds the tape of
 * pockets so the server's winning number sits at a known index, and sets the reel spinning. Update
 * eases the scroll toward that pocket and calls FinishSpin, which sends the claim request and
 * writes the result summary. _reelState ties these steps together: Update, OnGUI and the static
 * properties all read it.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using RoR2;
using RoR2.UI;
using ItemRoulette.Core;
using ItemRoulette.Configuration;

namespace ItemRoulette.UI
{
    /// <summary>
    /// Static members reach a single live instance through _instance. The game hooks are static
    /// methods, but Awake registers them for each instance and OnDestroy removes them, so they stay
    /// attached only while a component exists.
    /// </summary>
    public class CasinoRouletteUI : MonoBehaviour
    {
        /// <summary>
        /// Awake sets this field. OnDestroy clears it only if it still points at the component
        /// being destroyed, so destroying an older instance cannot null out a newer one.
        /// </summary>
        private static CasinoRouletteUI _instance;
        /// <summary>
        /// The method is looked up once, by reflection, with both public and non-public instance
        /// flags. If the lookup finds nothing the field is null, and SuppressPlayerButtons skips
        /// the call through its null-conditional invoke.
        /// </summary>
        private static readonly System.Reflection.MethodInfo _suppressAllButtonsMethod = typeof(RoR2.PlayerCharacterMasterController).GetMethod("SuppressAllButtonsUntilReleased", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public);

        /// <summary>
        /// IsOpen reads this flag, and the input hooks use IsOpen to decide whether to block the
        /// local character. Only Open and Close change it.
        /// </summary>
        private bool _isWindowOpen;
        /// <summary>
        /// Holds the two-click confirmation for life bets. RequestSpin arms it with 5 seconds on
        /// _confirmTimer, and a second click inside that time goes through. Update counts the timer
        /// down only while the window is open. SetBetAmount, the item arrows, Open and Close all
        /// disarm it, so a changed bet has to be confirmed again.
        /// </summary>
        private bool _confirmSpinPending;
        private float _confirmTimer;

        /// <summary>
        /// The reel moves Idle → Spinning in HandleCasinoSpinResultReceived, then Spinning →
        /// Finished in FinishSpin, then Finished → Idle when _finishDisplayTimer runs out in
        /// Update. The banner is drawn in both Spinning and Finished.
        /// </summary>
        private enum ReelState { Idle, Spinning, Finished }
        private ReelState _reelState = ReelState.Idle;
        /// <summary>
        /// The tape holds TapeLoops copies of the wheel order laid end to end. Each pocket carries
        /// its own rolled chaos event, and the tape is rebuilt for each accepted result.
        /// </summary>
        private List<RoulettePocket> _tapePockets = new List<RoulettePocket>();
        /// <summary>
        /// Starts at -1 so that the first centered index computed in a spin counts as a change and
        /// plays a tick.
        /// </summary>
        private int _lastTickedPocket = -1;
        /// <summary>
        /// The placeholder winner sits in loop 3 and a real winner in loop 4 (zero-based). This
        /// leaves whole loops to scroll past before the winner and loops after it to fill the view
        /// to the right of the needle.
        /// </summary>
        private const int TapeLoops = 7;

        private const float CardWidth = 94f;
        private const float CardHeight = 94f;
        private const float CardSpacing = 8f;
        /// <summary>
        /// Each card takes 94 + 8 = 102 px of tape. Pocket i starts at i * 102, and the tick index,
        /// the scroll target and the card positions all multiply or divide by this value.
        /// </summary>
        private const float SlotWidth = CardWidth + CardSpacing;

        /// <summary>
        /// This index into _tapePockets is the pocket that must stop under the needle.
        /// _winningPocket caches that pocket for the finished banner header.
        /// </summary>
        private int _winningTapeIndex;
        /// <summary>
        /// Update eases _currentScrollX from 0 to _targetScrollX. The banner subtracts it from each
        /// card's tape position to place the card in the viewport.
        /// </summary>
        private float _currentScrollX;
        private float _targetScrollX;
        /// <summary>
        /// _spinTimer adds up unscaled seconds since the spin started. _finishDisplayTimer counts
        /// down how long the Finished banner stays up.
        /// </summary>
        private float _spinTimer;
        private float _finishDisplayTimer;
        private RoulettePocket _winningPocket;

        /// <summary>
        /// These starting values are replaced on the first draw: EnsureWindowPosition sets a
        /// 948x330 rect at the saved or default position.
        /// </summary>
        private Rect _windowRect = new Rect(100, 100, 960, 320);
        private bool _isWindowPosInitialized;
        /// <summary>
        /// When the mouse goes down on the handle, the mouse and window positions are recorded.
        /// Later frames place the window at start + (mouse − start mouse), not by adding per-frame
        /// deltas, so clamping at a screen edge never builds up an offset.
        /// </summary>
        private bool _isDraggingWindow;
        private Vector2 _dragMouseStart;
        private Vector2 _dragWindowStart;

        // Felt Bets
        private CasinoFeltBets _feltBets = new CasinoFeltBets();
        /// <summary>
        /// GetEffectiveStake turns this value into the amount placed on a cell.
        /// EnsureValidChipSelection lowers it when the balance falls below it.
        /// </summary>
        private int _selectedChipDenomination = 25; // denomination selected in chip selector (25, 100, 500, or -1 for MAX)

        // Life Bet (Life Token)
        private bool _isPlacingLifeBet;
        /// <summary>
        /// While _isPlacingLifeBet is set, the next left click on the felt picks the sector. After
        /// that, _isLifeBetPlaced holds with _lifeBetType and _lifeBetTarget. The target only
        /// matters for StraightNumber; the felt passes 0 for every other sector.
        /// </summary>
        private bool _isLifeBetPlaced;
        private CasinoBetType _lifeBetType = CasinoBetType.None;
        private int _lifeBetTarget;

        // Item Bet
        private bool _isPlacingItemBet;
        /// <summary>
        /// While _isPlacingItemBet is set, the code waits for a straight-number click.
        /// _selectedItemListIndex indexes _playerAvailableItems, which RefreshPlayerItems rebuilds
        /// and clamps.
        /// </summary>
        private bool _isItemBetActive;
        private int _itemBetTargetNumber;
        private int _selectedItemListIndex;
        private List<ItemIndex> _playerAvailableItems = new List<ItemIndex>();

        // RPC / FSM State
        private string _pendingSpinTxId;
        /// <summary>
        /// StartSpin sets both fields together. They are cleared together when a matching result
        /// arrives or when there is no run. While a request is in flight, RequestSpin and StartSpin
        /// refuse a second one and the spin button shows the waiting label.
        /// </summary>
        private bool _spinRequestInFlight;
        /// <summary>
        /// Holds the last successful result. FinishSpin reads it to send the claim and to build the
        /// summary.
        /// </summary>
        private CasinoSpinResultMessage _lastSpinResult;

        // Local notifications
        private string _toastMessage = "";
        /// <summary>
        /// Only one toast shows at a time, and ShowToast overwrites it. Update counts the timer
        /// down, and DrawToastNotification fades the toast over its last half second.
        /// </summary>
        private Color _toastColor = Color.white;
        private float _toastTimer;
        /// <summary>
        /// The summary is a set of lines joined by newlines, shown in the sidebar; the banner swaps
        /// the newlines for separators. HandleCasinoSpinResultReceived clears it when a spin
        /// starts, and several validation failures in RequestSpin overwrite it.
        /// </summary>
        private string _lastResultSummary = "";
        private string _lastResultHeadline = "";
        private Color _lastResultColor = Color.white;

        // GUISkin & Styles Cache
        private GUIStyle _winHeaderStyle, _labelBoldStyle, _labelSmallStyle, _pocketNumStyle, _pocketSubStyle, _spinBtnStyle, _spinConfirmBtnStyle, _resultStyle, _topLabelStyle, _questionMarkStyle, _toastStyle;
        /// <summary>
        /// InitStyles builds these lazily from GUI.skin, which is only usable inside OnGUI. Several
        /// draw methods change a style's text color or font size before drawing, and those values
        /// stay on the shared style for later draws.
        /// </summary>
        private GUIStyle _feltNumberStyle, _feltHeaderStyle, _feltBadgeStyle, _dragHandleStyle, _unifiedBtnStyle;

        public static CasinoRouletteUI Instance => _instance;
        /// <summary>
        /// Returns false when no instance exists, so the static input hooks can call it safely
        /// before Awake or after OnDestroy.
        /// </summary>
        public static bool IsOpen => _instance != null && _instance._isWindowOpen;
        public static bool IsSpinning => _instance != null && _instance._reelState == ReelState.Spinning;
        /// <summary>
        /// True through both the spin and the post-spin display, the whole time the banner replaces
        /// the plain toast.
        /// </summary>
        public static bool IsBannerActive => _instance != null && (_instance._reelState == ReelState.Spinning || _instance._reelState == ReelState.Finished);

        /// <summary>
        /// Lets other code skip the rest of the animation. It does nothing unless the reel is
        /// spinning; otherwise FinishSpin snaps the scroll to the target and sends the claim.
        /// </summary>
        public void ForceFinishSpinImmediate()
        {
            if (_reelState == ReelState.Spinning)
            {
                FinishSpin();
            }
        }

        /// <summary>
        /// Returns true for any of these: no master, a body lost to death, no body, a dead health
        /// component, or a body name or name token containing one of the listed substrings, matched
        /// case-insensitively. For example, a body name containing "Drone" matches "drone" under
        /// OrdinalIgnoreCase. StartSpin and the sidebar use the result to refuse or clear life
        /// bets.
        /// </summary>
        public static bool IsPlayerInDroneOrDeadMode(CharacterMaster master)
        {
            if (master == null) return true;
            if (master.lostBodyToDeath || !master.hasBody) return true;
            CharacterBody body = master.GetBody();
            if (body == null) return true;
            if (body.healthComponent != null && !body.healthComponent.alive) return true;

            // A null name is treated as empty so IndexOf can run; an empty string contains none of
            // the substrings.
            string bodyName = body.name ?? "";
            if (bodyName.IndexOf("drone", StringComparison.OrdinalIgnoreCase) >= 0) return true;
            if (bodyName.IndexOf("spectat", StringComparison.OrdinalIgnoreCase) >= 0) return true;
            if (bodyName.IndexOf("turret", StringComparison.OrdinalIgnoreCase) >= 0) return true;
            if (bodyName.IndexOf("death", StringComparison.OrdinalIgnoreCase) >= 0) return true;

            string token = body.baseNameToken ?? "";
            if (token.IndexOf("DRONE", StringComparison.OrdinalIgnoreCase) >= 0) return true;
            if (token.IndexOf("TURRET", StringComparison.OrdinalIgnoreCase) >= 0) return true;
            return false;
        }

        /// <summary>
        /// Builds a placeholder tape so the banner has pockets before the first result, subscribes
        /// to spin results, and installs the input and pause hooks. BuildInitialTape dereferences
        /// RouletteManager.Instance, so that instance must already exist when this component wakes.
        /// </summary>
        private void Awake()
        {
            _instance = this;
            BuildInitialTape();
            CasinoServerService.OnCasinoSpinResultReceived += HandleCasinoSpinResultReceived;
            On.RoR2.PlayerCharacterMasterController.PollButtonInput += OnPollButtonInput;
            On.RoR2.PlayerCharacterMasterController.PollInputToButtonBuffers += OnPollInputToButtonBuffers;
            On.RoR2.PauseManager.TogglePauseScreen += OnTogglePauseScreen;
            On.RoR2.PauseManager.OpenMinimalPauseScreen += OnOpenMinimalPauseScreen;
            On.RoR2.UI.PauseScreenController.InstantiatePauseScreen += OnInstantiatePauseScreen;
        }

        /// <summary>
        /// Calls the reflected suppression method, then pushes a false state into the skill,
        /// interact, jump, equipment, sprint and ping buttons of the body's input bank. Any
        /// exception is swallowed so input polling carries on.
        /// </summary>
        public static void SuppressPlayerButtons(PlayerCharacterMasterController pcmc)
        {
            if (pcmc == null) return;
            try
            {
                _suppressAllButtonsMethod?.Invoke(pcmc, null);

                CharacterBody body = pcmc.master != null ? pcmc.master.GetBody() : null;
                if (body != null && body.inputBank != null)
                {
                    body.inputBank.skill1.PushState(false);
                    body.inputBank.skill2.PushState(false);
                    body.inputBank.skill3.PushState(false);
                    body.inputBank.skill4.PushState(false);
                    body.inputBank.interact.PushState(false);
                    body.inputBank.jump.PushState(false);
                    body.inputBank.activateEquipment.PushState(false);
                    body.inputBank.sprint.PushState(false);
                    body.inputBank.ping.PushState(false);
                }
            }
            catch { }
        }

        /// <summary>
        /// Acts only on the local player's controller while the casino or the admin menu is open.
        /// In that case the original polling is skipped and the buttons are cleared. Other players,
        /// and frames with no menu open, go through orig unchanged.
        /// </summary>
        private static void OnPollInputToButtonBuffers(On.RoR2.PlayerCharacterMasterController.orig_PollInputToButtonBuffers orig, PlayerCharacterMasterController self)
        {
            if (self != null && self.networkUser != null && self.networkUser.isLocalPlayer)
            {
                if (IsOpen || (AdminMenuUI.Instance != null && AdminMenuUI.Instance.IsOpen))
                {
                    SuppressPlayerButtons(self);
                    return;
                }
            }
            orig(self);
        }

        /// <summary>
        /// When UiCommon asks for the pause screen to be suppressed, the toggle closes the open
        /// menus instead of pausing.
        /// </summary>
        private static void OnTogglePauseScreen(On.RoR2.PauseManager.orig_TogglePauseScreen orig)
        {
            if (UiCommon.ShouldSuppressPauseScreen())
            {
                UiCommon.CloseOpenMenus();
                return;
            }
            orig();
        }

        /// <summary>
        /// Same rule as the toggle hook, applied to the minimal pause screen.
        /// </summary>
        private static void OnOpenMinimalPauseScreen(On.RoR2.PauseManager.orig_OpenMinimalPauseScreen orig)
        {
            if (UiCommon.ShouldSuppressPauseScreen())
            {
                UiCommon.CloseOpenMenus();
                return;
            }
            orig();
        }

        /// <summary>
        /// When suppressed, returns null instead of a pause screen object, after closing the open
        /// menus.
        /// </summary>
        private static GameObject OnInstantiatePauseScreen(On.RoR2.UI.PauseScreenController.orig_InstantiatePauseScreen orig, bool minimal)
        {
            if (UiCommon.ShouldSuppressPauseScreen())
            {
                UiCommon.CloseOpenMenus();
                return null;
            }
            return orig(minimal);
        }

        /// <summary>
        /// Releases the cursor so a disabled component does not keep it captured.
        /// </summary>
        private void OnDisable()
        {
            ReleaseCursor();
        }

        /// <summary>
        /// Removes each handler added in Awake, one for one. A hook left attached would keep
        /// calling the static handlers after this object is gone.
        /// </summary>
        private void OnDestroy()
        {
            ReleaseCursor();
            CasinoServerService.OnCasinoSpinResultReceived -= HandleCasinoSpinResultReceived;
            On.RoR2.PlayerCharacterMasterController.PollButtonInput -= OnPollButtonInput;
            On.RoR2.PlayerCharacterMasterController.PollInputToButtonBuffers -= OnPollInputToButtonBuffers;
            On.RoR2.PauseManager.TogglePauseScreen -= OnTogglePauseScreen;
            On.RoR2.PauseManager.OpenMinimalPauseScreen -= OnOpenMinimalPauseScreen;
            On.RoR2.UI.PauseScreenController.InstantiatePauseScreen -= OnInstantiatePauseScreen;
            if (_instance == this) _instance = null;
        }

        /// <summary>
        /// Same rule as OnPollInputToButtonBuffers, applied to button polling: for the local player
        /// with a menu open, buttons are cleared and orig is skipped.
        /// </summary>
        private static void OnPollButtonInput(On.RoR2.PlayerCharacterMasterController.orig_PollButtonInput orig, PlayerCharacterMasterController self)
        {
            if (self != null && self.networkUser != null && self.networkUser.isLocalPlayer)
            {
                if (IsOpen || (AdminMenuUI.Instance != null && AdminMenuUI.Instance.IsOpen))
                {
                    SuppressPlayerButtons(self);
                    return;
                }
            }
            orig(self);
        }

        /// <summary>
        /// UiCommon tracks cursor capture by owner, and this component passes itself as that owner.
        /// </summary>
        private void CaptureCursor() => UiCommon.AcquireCursor(this);

        private void ReleaseCursor() => UiCommon.ReleaseCursor(this);

        /// <summary>
        /// With the default of 3.5 s the toast is fully opaque for 3 s and then fades over 0.5 s.
        /// ShowToast(msg, c, 2f) stays opaque for 1.5 s.
        /// </summary>
        public void ShowToast(string message, Color color, float duration = 3.5f)
        {
            _toastMessage = message;
            _toastColor = color;
            _toastTimer = duration;
        }

        /// <summary>
        /// Rolls a chaos event for every pocket with the current chances, passing the fifty-fifty
        /// flag from RouletteManager. If the wheel order holds 37 entries, the tape has 7 * 37 =
        /// 259 pockets.
        /// </summary>
        private void BuildInitialTape()
        {
            _tapePockets.Clear();
            ChaosChances tapeChances = ChaosEventManager.CalculateChances(GetLocalMaster(), RouletteManager.Instance.FiftyFiftyActive);
            for (int loop = 0; loop < TapeLoops; loop++)
            {
                for (int i = 0; i < CasinoRouletteHelper.EuropeanWheelOrder.Length; i++)
                {
                    int num = CasinoRouletteHelper.EuropeanWheelOrder[i];
                    RouletteColor color = CasinoRouletteHelper.GetColorForNumber(num);
                    ChaosEventType rolledEvent = ChaosEventManager.RollEvent(tapeChances, null);
                    ChaosEventDefinition def = ChaosEventManager.GetDefinition(rolledEvent);
                    ChaosPolarity polarity = def != null ? def.Polarity : ChaosPolarity.None;
                    _tapePockets.Add(new RoulettePocket(num, color, polarity, rolledEvent));
                }
            }
            // 3 * length is the first pocket of loop 3 (zero-based), e.g. index 111 for 37
            // entries. It marks a placeholder winner until a real result arrives.
            _winningTapeIndex = 3 * CasinoRouletteHelper.EuropeanWheelOrder.Length;
            _winningPocket = _tapePockets[_winningTapeIndex];
        }

        /// <summary>
        /// Disarms any pending confirmation. It reloads the item list because the inventory may
        /// have changed while the window was closed, and it reapplies the stake so existing chips
        /// match the current balance and denomination.
        /// </summary>
        public void Open()
        {
            _isWindowOpen = true;
            _confirmSpinPending = false;
            CaptureCursor();
            RefreshPlayerItems();
            UpdateSelectedCellsStake();
        }

        /// <summary>
        /// Resets the placement modes and any drag, so the window reopens neutral while placed bets
        /// are kept. It then clears the local character's buttons so the input that closed the
        /// window does not reach the character.
        /// </summary>
        public void Close()
        {
            _isWindowOpen = false;
            _confirmSpinPending = false;
            _isPlacingLifeBet = false;
            _isPlacingItemBet = false;
            _isDraggingWindow = false;
            ReleaseCursor();

            try
            {
                CharacterMaster master = GetLocalMaster();
                if (master != null && master.playerCharacterMasterController != null)
                {
                    SuppressPlayerButtons(master.playerCharacterMasterController);
                }
            }
            catch { }
        }

        private CharacterMaster GetLocalMaster()
        {
            return PlayerUtil.GetLocalMaster();
        }

        /// <summary>
        /// Tries the body's user name first, then the network user's name, and falls back to the
        /// localized "Player".
        /// </summary>
        private string GetPlayerName(CharacterMaster master)
        {
            if (master == null) return Localization.Get("Игрок", "Player");
            CharacterBody body = master.GetBody();
            if (body != null && !string.IsNullOrEmpty(body.GetUserName())) return body.GetUserName();
            if (master.playerCharacterMasterController != null && master.playerCharacterMasterController.networkUser != null) return master.playerCharacterMasterController.networkUser.userName;
            return Localization.Get("Игрок", "Player");
        }

        /// <summary>
        /// Walks the inventory in acquisition order and keeps items that are not hidden, have a
        /// tier, and have a positive effective count. It then clamps the selected index to the new
        /// list.
        /// </summary>
        private void RefreshPlayerItems()
        {
            _playerAvailableItems.Clear();
            CharacterMaster master = GetLocalMaster();
            if (master == null || master.inventory == null) return;
            foreach (ItemIndex idx in master.inventory.itemAcquisitionOrder)
            {
                ItemDef def = ItemCatalog.GetItemDef(idx);
                if (def != null && !def.hidden && def.tier != ItemTier.NoTier && master.inventory.GetItemCountEffective(idx) > 0)
                {
                    _playerAvailableItems.Add(idx);
                }
            }
            // If the selection was index 4 of 5 items and the list drops to 3, the index becomes
            // 2. An empty list gives 0, and callers check Count > 0 before indexing.
            if (_selectedItemListIndex >= _playerAvailableItems.Count)
                _selectedItemListIndex = Mathf.Max(0, _playerAvailableItems.Count - 1);
        }

        /// <summary>
        /// OnGUI draws nothing unless there is a run, the game is not paused, there is no game
        /// over, the first HUD is active, and the local master has an inventory.
        /// </summary>
        private bool ShouldDisplayUI()
        {
            if (Run.instance == null) return false;
            if (PauseManager.isPaused) return false;
            if (GameOverController.instance != null) return false;
            if (HUD.readOnlyInstanceList == null || HUD.readOnlyInstanceList.Count == 0) return false;
            HUD hud = HUD.readOnlyInstanceList[0];
            if (hud == null || !hud.gameObject.activeInHierarchy) return false;

            CharacterMaster master = GetLocalMaster();
            if (master == null || master.inventory == null) return false;

            return true;
        }

        /// <summary>
        /// Uses unscaled delta time throughout, so changes to the game's time scale do not speed up
        /// or slow down the toast, the confirmation timer or the reel.
        /// </summary>
        private void Update()
        {
            if (Run.instance == null)
            {
                // With no run, the window closes and the pending transaction is forgotten, so a
                // result that arrives later cannot match.
                if (_isWindowOpen) Close();
                _spinRequestInFlight = false;
                _pendingSpinTxId = null;
                return;
            }

            // The toast counts down before the typing check, so toasts still expire while chat is
            // open.
            if (_toastTimer > 0f) _toastTimer -= Time.unscaledDeltaTime;

            // Returning here also skips the hotkey, the confirmation countdown, the reel animation
            // and the finished countdown for this frame.
            if (GUIHelper.IsTypingOrInputBlocked())
            {
                return;
            }

            // The hotkey opens the window only while the casino is active, but it closes an open
            // window either way, so the window can still be dismissed after the feature is turned
            // off.
            if (Input.GetKeyDown(ModConfig.CasinoToggleHotkeyKey) && (_isWindowOpen || ModConfig.IsCasinoRouletteActive))
            {
                if (_isWindowOpen)
                {
                    Close();
                    PlaySound("Play_UI_menuClick");
                }
                else
                {
                    Open();
                    PlaySound("Play_UI_menuClick");
                }
            }

            if (_isWindowOpen)
            {
                if (Input.GetKeyDown(KeyCode.Escape))
                {
                    // Escape goes through CloseOpenMenus and returns early, which also skips
                    // advancing the reel for this frame.
                    UiCommon.CloseOpenMenus();
                    return;
                }

                if (_confirmSpinPending)
                {
                    _confirmTimer -= Time.unscaledDeltaTime;
                    if (_confirmTimer <= 0f)
                    {
                        _confirmSpinPending = false;
                    }
                }
            }

            if (_reelState == ReelState.Spinning)
            {
                _spinTimer += Time.unscaledDeltaTime;
                // The duration is at least 1 s. The ease is 1 − (1 − t)^4.4: at t = 0.5, (0.5)^4.4
                // ≈ 0.047, so ease ≈ 0.953 and the reel has covered about 95% of its distance
                // halfway through, then slows sharply near the end.
                float duration = Mathf.Max(1f, ModConfig.SpinDuration.Value);
                float t = Mathf.Clamp01(_spinTimer / duration);
                float ease = 1f - Mathf.Pow(1f - t, 4.4f);
                _currentScrollX = Mathf.Lerp(0f, _targetScrollX, ease);

                // Detect card crossing center marker for ticking feedback
                HUD hud = HUD.readOnlyInstanceList.Count > 0 ? HUD.readOnlyInstanceList[0] : null;
                if (hud != null)
                {
                    Rect fieldRect = RouletteUI.GetInventoryFieldRect(hud);
                    // viewW matches the banner viewport width (field width − 16), so the pocket
                    // under the needle is floor((scroll + viewW / 2) / 102). With scroll 0 and
                    // viewW 800 that is floor(400 / 102) = 3.
                    float viewW = fieldRect.width - 16f;
                    int currentCenterIdx = Mathf.FloorToInt((_currentScrollX + viewW / 2f) / SlotWidth);
                    if (currentCenterIdx != _lastTickedPocket)
                    {
                        _lastTickedPocket = currentCenterIdx;
                        PlaySound("Play_UI_button_hover");
                    }
                }

                // t reaches 1 once _spinTimer ≥ duration. The return that follows keeps the
                // Finished countdown from starting in the same frame.
                if (t >= 1f)
                {
                    FinishSpin();
                }
                return;
            }
            else if (_reelState == ReelState.Finished)
            {
                // The banner stays in Finished until this timer, set in FinishSpin, drops to zero;
                // the reel then goes back to Idle and the plain toast shows again.
                _finishDisplayTimer -= Time.unscaledDeltaTime;
                if (_finishDisplayTimer <= 0f)
                {
                    _reelState = ReelState.Idle;
                }
            }
        }

        private void LateUpdate() { }

        /// <summary>
        /// Checks run in this order: nothing spinning or in flight, some bet present, felt total ≥
        /// 25, enough gold, enough lunar coins, the chosen item still owned, and a second click for
        /// life bets. Each failure returns before StartSpin.
        /// </summary>
        private void RequestSpin()
        {
            if (_reelState == ReelState.Spinning || _spinRequestInFlight) return;
            CharacterMaster master = GetLocalMaster();
            if (master == null) return;

            int totalFelt = _feltBets.GetTotalMoneyBet();
            int lunarNeeded = _feltBets.GetRequiredLunarCoins();
            uint lunarPlayer = RouletteUI.GetLocalPlayerLunarCoins();

            // A placed life token counts only while the life bet feature is active in config. With
            // the feature off, the token is treated as no life bet.
            bool hasLife = _isLifeBetPlaced && ModConfig.IsLifeBetActive;
            bool hasFelt = totalFelt > 0;
            // The item bet counts only when there are items to pick from, since its index points
            // into _playerAvailableItems.
            bool hasItem = _isItemBetActive && _playerAvailableItems.Count > 0;

            if (!hasLife && !hasFelt && !hasItem)
            {
                _lastResultSummary = Localization.Get("<color=#FFAA00>Сделайте ставку на столе (деньгами, жизнью или предметом)!</color>", "<color=#FFAA00>Place a bet on the table (gold, life, or item)!</color>");
                ShowToast(Localization.Get("Сделайте ставку на столе!", "Place a bet on the table!"), new Color(1f, 0.7f, 0.2f), 3f);
                PlaySound("Play_UI_insufficient_funds");
                return;
            }
            // A felt total of 0 never reaches this check because hasFelt is false. A total of 25
            // passes, and 24 is rejected.
            if (hasFelt && totalFelt < 25)
            {
                _lastResultSummary = Localization.Get("<color=#FF5555>Минимальная ставка в казино: $25!</color>", "<color=#FF5555>Minimum casino bet is $25!</color>");
                ShowToast(Localization.Get("Минимальная ставка в казино: $25!", "Minimum casino bet is $25!"), new Color(1f, 0.4f, 0.4f), 3f);
                PlaySound("Play_UI_insufficient_funds");
                return;
            }
            // totalFelt is positive here because hasFelt is true, so the cast to uint keeps its
            // value.
            if (hasFelt && master.money < (uint)totalFelt)
            {
                _lastResultSummary = Localization.Format("<color=#FF5555>Недостаточно золота! У вас ${0}, требуется ${1}.</color>", "<color=#FF5555>Not enough gold! You have ${0}, need ${1}.</color>", master.money, totalFelt);
                ShowToast(Localization.Get("Недостаточно золота для всех ставок!", "Not enough gold for all bets!"), new Color(1f, 0.4f, 0.4f), 3f);
                PlaySound("Play_UI_insufficient_funds");
                return;
            }

            // The lunar coins needed come from _feltBets and apply to picking more than one
            // number. A requirement of 0 skips the check.
            if (lunarNeeded > 0 && lunarPlayer < (uint)lunarNeeded)
            {
                ShowToast(Localization.Format("Недостаточно Лунных монет для мульти-ставок! (Требуется: {0} ☾, у вас: {1} ☾)", "Not enough Lunar Coins for multi-bets! (Need: {0} ☾, have: {1} ☾)", lunarNeeded, lunarPlayer), new Color(0.4f, 0.8f, 1f), 3.5f);
                PlaySound("Play_UI_insufficient_funds");
                return;
            }

            // If the chosen item's effective count has dropped to 0, the list is reloaded so the
            // selector shows what the player still owns, and the spin is refused.
            if (hasItem && _selectedItemListIndex >= 0 && _selectedItemListIndex < _playerAvailableItems.Count)
            {
                ItemIndex idx = _playerAvailableItems[_selectedItemListIndex];
                if (master.inventory != null && master.inventory.GetItemCountEffective(idx) <= 0)
                {
                    _lastResultSummary = Localization.Get("<color=#FF5555>Выбранного предмета больше нет в инвентаре!</color>", "<color=#FF5555>Selected item is no longer in inventory!</color>");
                    RefreshPlayerItems();
                    return;
                }
            }

            // The first click arms a 5-second confirmation and returns. A click while it is armed
            // falls through to the spin. Example: arm at 0 s and click at 3 s → the spin runs;
            // click at 6 s → the timer has expired and the click only re-arms it.
            if (hasLife && !_confirmSpinPending)
            {
                _confirmSpinPending = true;
                _confirmTimer = 5f;
                PlaySound("Play_heretic_laugh");
                ShowToast(Localization.Get("⚠ СТАВКА ЖИЗНИ! Нажмите [ SPIN ] повторно для подтверждения!", "⚠ LIFE BET! Click [ SPIN ] again to confirm!"), new Color(1f, 0.3f, 0.3f), 4f);
                return;
            }

            _confirmSpinPending = false;
            StartSpin();
        }

        /// <summary>
        /// Checks drone or dead mode again for life bets, creates the transaction id, fills the
        /// request and sends it. The reel does not move until the matching result arrives.
        /// </summary>
        private void StartSpin()
        {
            CharacterMaster master = GetLocalMaster();
            if (master == null || _spinRequestInFlight) return;

            // The player's state can change between arming and confirming, so the life token is
            // dropped here rather than sent.
            if (_isLifeBetPlaced && IsPlayerInDroneOrDeadMode(master))
            {
                _isLifeBetPlaced = false;
                ShowToast(Localization.Get("[ОШИБКА] Ставка жизнью недоступна в режиме дрона / спектатора!", "[ERROR] Life bet is not available in drone / spectator mode!"), new Color(1f, 0.4f, 0.4f), 3f);
                return;
            }

            // Format "N" gives 32 hex digits with no hyphens. The id is kept so
            // HandleCasinoSpinResultReceived can match the reply to this request.
            string txId = Guid.NewGuid().ToString("N");
            _pendingSpinTxId = txId;
            _spinRequestInFlight = true;

            // itemIndex -1 marks a request with no item bet. itemTargetNumber is sent either way.
            int itemIdx = -1;
            if (_isItemBetActive && _playerAvailableItems.Count > 0 && _selectedItemListIndex < _playerAvailableItems.Count)
            {
                itemIdx = (int)_playerAvailableItems[_selectedItemListIndex];
            }

            CasinoSpinRequestMessage request = new CasinoSpinRequestMessage
            {
                txId = txId,
                isLifeBet = _isLifeBetPlaced && ModConfig.IsLifeBetActive,
                itemIndex = itemIdx,
                itemTargetNumber = _itemBetTargetNumber
            };

            // A life bet request carries only the life sector with a money amount of 0. In this
            // branch the felt chips are not added to the request.
            if (request.isLifeBet)
            {
                request.betType = (byte)_lifeBetType;
                request.targetNumber = _lifeBetTarget;
                request.moneyBetAmount = 0;
            }
            else
            {
                // The first active bet goes into the primary fields and the rest into parallel
                // arrays. With 3 bets the arrays have length 2 and hold bets[1] and bets[2]; with
                // a single bet the arrays are not created.
                var bets = _feltBets.GetAllActiveBets();
                if (bets.Count > 0)
                {
                    request.betType = (byte)bets[0].Type;
                    request.targetNumber = bets[0].TargetNumber;
                    request.moneyBetAmount = bets[0].Amount;

                    if (bets.Count > 1)
                    {
                        int extraCount = bets.Count - 1;
                        request.extraBetTypes = new byte[extraCount];
                        request.extraTargetNumbers = new int[extraCount];
                        request.extraBetAmounts = new int[extraCount];
                        for (int i = 0; i < extraCount; i++)
                        {
                            request.extraBetTypes[i] = (byte)bets[i + 1].Type;
                            request.extraTargetNumbers[i] = bets[i + 1].TargetNumber;
                            request.extraBetAmounts[i] = bets[i + 1].Amount;
                        }
                    }
                }
            }

            PlaySound("Play_UI_menuClick");
            CasinoServerService.SendCasinoSpinRequest(request);
        }

        /// <summary>
        /// Ignores null results and results whose txId differs from the pending one. After a run
        /// reset the pending id is null, so late replies are dropped. Both in-flight fields are
        /// cleared before anything else, so the failure path unlocks the spin button too.
        /// </summary>
        private void HandleCasinoSpinResultReceived(CasinoSpinResultMessage result)
        {
            if (result == null || result.txId != _pendingSpinTxId) return;

            _spinRequestInFlight = false;
            _pendingSpinTxId = null;

            if (!result.success)
            {
                // Maps reject codes to messages: 1 gold, 2 missing item, 3 drone or spectator, 5
                // lunar coins. Any other code shows the casino-disabled message.
                switch (result.rejectReason)
                {
                    case 1:
                        ShowToast(Localization.Get("Недостаточно золота для ставки!", "Not enough gold for bet!"), new Color(1f, 0.4f, 0.4f), 3.5f);
                        break;
                    case 2:
                        ShowToast(Localization.Get("Выбранного предмета нет в инвентаре!", "Selected item is missing!"), new Color(1f, 0.4f, 0.4f), 3.5f);
                        break;
                    case 3:
                        ShowToast(Localization.Get("Ставка жизнью недоступна в режиме дрона / спектатора!", "Life bet not available in drone / spectator mode!"), new Color(1f, 0.4f, 0.4f), 3.5f);
                        break;
                    case 5:
                        ShowToast(Localization.Get("Недостаточно Лунных монет для мульти-ставок!", "Not enough Lunar Coins for multi-bets!"), new Color(0.4f, 0.8f, 1f), 3.5f);
                        break;
                    default:
                        ShowToast(Localization.Get("Казино отключено на сервере!", "Casino disabled on server!"), new Color(1f, 0.4f, 0.4f), 3.5f);
                        break;
                }
                PlaySound("Play_UI_insufficient_funds");
                _reelState = ReelState.Idle;
                return;
            }

            _lastSpinResult = result;

            // Chances for the rebuilt tape are computed with the fifty-fifty flag set to false.
            ChaosChances chances = ChaosEventManager.CalculateChances(GetLocalMaster(), false);
            int wheelCount = CasinoRouletteHelper.EuropeanWheelOrder.Length;
            _tapePockets.Clear();

            // Finds where the winning number sits in the wheel order. If the number is missing the
            // index stays 0, so the first pocket of loop 4 stops under the needle.
            int winningWheelIdx = 0;
            for (int i = 0; i < wheelCount; i++)
            {
                if (CasinoRouletteHelper.EuropeanWheelOrder[i] == result.winningNumber)
                {
                    winningWheelIdx = i;
                    break;
                }
            }

            for (int loop = 0; loop < TapeLoops; loop++)
            {
                for (int i = 0; i < wheelCount; i++)
                {
                    int num = CasinoRouletteHelper.EuropeanWheelOrder[i];
                    RouletteColor color = CasinoRouletteHelper.GetColorForNumber(num);
                    ChaosEventType rolledEvent;
                    // Puts the server's chaos event on the winning pocket. The other pockets get
                    // fresh random rolls, which only affect how they are drawn.
                    if (loop == 4 && i == winningWheelIdx)
                    {
                        rolledEvent = (ChaosEventType)result.chaosEvent;
                    }
                    else
                    {
                        rolledEvent = ChaosEventManager.RollEvent(chances, null);
                    }

                    ChaosEventDefinition def = ChaosEventManager.GetDefinition(rolledEvent);
                    ChaosPolarity polarity = def != null ? def.Polarity : ChaosPolarity.None;
                    _tapePockets.Add(new RoulettePocket(num, color, polarity, rolledEvent));
                }
            }

            // With 37 entries and the winning number at position 10, the index is 4 * 37 + 10 =
            // 158.
            _winningTapeIndex = 4 * wheelCount + winningWheelIdx;
            _winningPocket = _tapePockets[_winningTapeIndex];

            HUD hud = HUD.readOnlyInstanceList.Count > 0 ? HUD.readOnlyInstanceList[0] : null;
            // Uses 800 px when no HUD exists, so a target can still be computed.
            float viewW = 800f;
            if (hud != null)
            {
                Rect fieldRect = RouletteUI.GetInventoryFieldRect(hud);
                viewW = fieldRect.width - 16f;
            }
            float centerX = viewW / 2f;
            // The card's center on the tape minus half the view. Index 158 → 158 * 102 + 47 =
            // 16163; with viewW 800 the target is 16163 − 400 = 15763. At that scroll the card's
            // center draws at x = 400 in the viewport, under the needle.
            float winningPocketCenter = (_winningTapeIndex * SlotWidth) + (CardWidth / 2f);
            _targetScrollX = winningPocketCenter - centerX;
            // Resets the scroll, the timer and the tick index before switching to Spinning, and
            // clears the previous summary so the banner shows only spin info.
            _currentScrollX = 0f;
            _spinTimer = 0f;
            _lastTickedPocket = -1;
            _reelState = ReelState.Spinning;
            _lastResultSummary = "";
            _lastResultHeadline = "";
            PlaySound("Play_UI_menuClick");
        }

        /// <summary>
        /// The guard makes this run once per spin, even though both Update and
        /// ForceFinishSpinImmediate can call it. The display time is max(3, config + 1.5): a config
        /// of 2 gives 3.5 s, and 1 gives 3 s.
        /// </summary>
        private void FinishSpin()
        {
            if (_reelState == ReelState.Finished) return;
            _reelState = ReelState.Finished;
            _currentScrollX = _targetScrollX;
            _finishDisplayTimer = Mathf.Max(3f, ModConfig.PostSpinDisplayDuration.Value + 1.5f);

            CharacterMaster master = GetLocalMaster();
            // Returns with no claim and no summary when there is no master or no result. The state
            // is already Finished, so the banner still shows.
            if (master == null || _lastSpinResult == null) return;

            // The claim is sent only after the animation ends, using the result's own id.
            if (!string.IsNullOrEmpty(_lastSpinResult.txId))
            {
                CasinoServerService.SendCasinoClaimAwardRequest(_lastSpinResult.txId);
            }

            CasinoSpinResultMessage res = _lastSpinResult;
            int winNum = res.winningNumber;
            string colorName = CasinoRouletteHelper.GetColorName((RouletteColor)res.winningColor);

            List<string> summaryParts = new List<string>();
            bool isPositive = false;

            // A life bet result takes the place of the felt bet summary, because life requests
            // carry no felt bets. A lost life bet also closes the window.
            if (res.isLifeBet)
            {
                string betLabel = CasinoRouletteHelper.GetBetTypeName(_lifeBetType, _lifeBetTarget);
                if (res.lifeBetSurvived)
                {
                    summaryParts.Add(Localization.Format("<color=#2ECC71>★★★ СТАВКА ЖИЗНИ ВЫИГРАЛА: +${0} ({1})! Жизнь сохранена! ★★★</color>", "<color=#2ECC71>★★★ LIFE BET WON: +${0} ({1})! Life spared! ★★★</color>", res.lifeBetJackpot, betLabel));
                    isPositive = true;
                    ShowToast(Localization.Format("[ЖИЗНЬ СОХРАНЕНА] +${0}! ({1})", "[LIFE SPARED] +${0}! ({1})", res.lifeBetJackpot, betLabel), new Color(0.25f, 0.95f, 0.45f), 5f);
                }
                else
                {
                    summaryParts.Add(Localization.Format("<color=#FF3333>☠ СТАВКА ЖИЗНИ ПРОИГРАНА: Вы погибли ({0})! ☠</color>", "<color=#FF3333>☠ LIFE BET LOST: You perished ({0})! ☠</color>", betLabel));
                    isPositive = false;
                    ShowToast(Localization.Format("[СМЕРТЬ] Ставка жизни проиграна на {0}!", "[DEATH] Life bet lost on {0}!", betLabel), new Color(1f, 0.25f, 0.25f), 5f);
                    Close();
                }
            }
            else
            {
                if (res.wonMoney)
                {
                    summaryParts.Add(Localization.Format("<color=#4ADE80>★ Ставки на столе ВЫИГРАЛИ: +${0}!</color>", "<color=#4ADE80>★ Table bets WON: +${0}!</color>", res.totalPayout));
                    isPositive = true;
                }
                else
                {
                    // The loss shown is the local felt total at finish time, read from the chips
                    // still on the table.
                    int localLost = _feltBets.GetTotalMoneyBet();
                    if (localLost > 0) summaryParts.Add(Localization.Format("<color=#FF6666>☠ Ставки деньгами проиграли: -${0}.</color>", "<color=#FF6666>☠ Table bets lost: -${0}.</color>", localLost));
                }
            }

            // A non-negative duplicatedItemIndex means the item bet hit. The pickup notification
            // is wrapped so that a failure there does not stop the summary. The list is reloaded
            // afterwards because the item's count may have changed.
            if (_isItemBetActive && _playerAvailableItems.Count > 0 && _selectedItemListIndex < _playerAvailableItems.Count)
            {
                string itemName = ChaosEventManager.GetItemName(_playerAvailableItems[_selectedItemListIndex]);
                if (res.duplicatedItemIndex >= 0)
                {
                    try
                    {
                        PickupIndex pickup = PickupCatalog.FindPickupIndex((ItemIndex)res.duplicatedItemIndex);
                        if (pickup != PickupIndex.none)
                        {
                            CharacterMasterNotificationQueue.PushPickupNotification(master, new UniquePickup { pickupIndex = pickup, isRental = false });
                        }
                    }
                    catch { }
                    summaryParts.Add(Localization.Format("<color=#2ECC71>★★★ ДЖЕКПОТ НА ЧИСЛЕ {0}! Предмет <b>{1}</b> УДВОЕН (+1 копия)! ★★★</color>", "<color=#2ECC71>★★★ JACKPOT ON NUMBER {0}! Item <b>{1}</b> DOUBLED (+1 copy)! ★★★</color>", _itemBetTargetNumber, itemName));
                    isPositive = true;
                }
                else
                {
                    summaryParts.Add(Localization.Format("<color=#FF4444>☠ Ставка предметом сгорела: потеряна 1 копия <b>{0}</b> (выпало {1}, ставка была на {2}).</color>", "<color=#FF4444>☠ Item bet lost: lost 1 copy of <b>{0}</b> (rolled {1}, bet on {2}).</color>", itemName, winNum, _itemBetTargetNumber));
                }
                RefreshPlayerItems();
            }

            // Shown only when the chaos system is active and the event is not None. The display
            // definition is preferred, with the base definition as fallback. A Good polarity makes
            // the overall result positive even after a lost bet.
            if (ModConfig.IsChaosSystemActive && res.chaosEvent != (byte)ChaosEventType.None)
            {
                ChaosEventDefinition ce = ChaosEventManager.GetDisplayDefinition((ChaosEventType)res.chaosEvent) ?? ChaosEventManager.GetDefinition((ChaosEventType)res.chaosEvent);
                if (ce != null)
                {
                    string titleColor = ce.Polarity == ChaosPolarity.Good ? "#4ADE80" : "#F87171";
                    string polLabel = ce.Polarity == ChaosPolarity.Good ? Localization.Get("УДАЧА", "FORTUNE") : Localization.Get("БЕДСТВИЕ", "CALAMITY");
                    summaryParts.Add("<color=" + titleColor + "><b>[" + polLabel + "]</b> " + ce.Title + ": " + ce.Description + "</color>");
                    ShowToast("[" + polLabel + ": " + ce.Title + "] " + ce.Description, ce.Color, 4f);
                    if (ce.Polarity == ChaosPolarity.Good) isPositive = true;
                }
            }

            // The summary color and the closing sound are green/win if any part set isPositive,
            // and red/laugh otherwise.
            _lastResultHeadline = Localization.Format("Выпало: [{0} {1}]", "Rolled: [{0} {1}]", winNum, colorName);
            _lastResultSummary = string.Join("\n", summaryParts);
            _lastResultColor = isPositive ? new Color(0.35f, 0.95f, 0.5f) : new Color(0.95f, 0.4f, 0.4f);

            if (isPositive)
            {
                PlaySound("Play_UI_shrine_gamble_win");
            }
            else
            {
                PlaySound("Play_heretic_laugh");
            }
        }

        /// <summary>
        /// Plays the sound on the application's object. It is skipped when no application instance
        /// exists, and any exception is ignored so a missing sound never breaks UI code.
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
            catch { }
        }

        /// <summary>
        /// Checking the first style is enough because every style is created together in this one
        /// call.
        /// </summary>
        private void InitStyles()
        {
            if (_winHeaderStyle != null) return;
            _winHeaderStyle = new GUIStyle(GUI.skin.label)
            {
                fontSize = 14, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleLeft,
                normal = { textColor = new Color(1f, 0.85f, 0.35f) }
            };
            _labelBoldStyle = new GUIStyle(GUI.skin.label)
            {
                fontSize = 11, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleLeft, richText = true,
                normal = { textColor = Color.white }
            };
            _labelSmallStyle = new GUIStyle(GUI.skin.label)
            {
                fontSize = 10, alignment = TextAnchor.MiddleLeft, richText = true,
                normal = { textColor = new Color(0.75f, 0.78f, 0.85f) }
            };
            _pocketNumStyle = new GUIStyle(GUI.skin.label)
            {
                fontSize = 28, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter,
                normal = { textColor = Color.white }
            };
            _pocketSubStyle = new GUIStyle(GUI.skin.label)
            {
                fontSize = 10, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter,
                normal = { textColor = Color.white }
            };
            _spinBtnStyle = new GUIStyle(GUI.skin.button)
            {
                fontSize = 13, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter
            };
            _spinConfirmBtnStyle = new GUIStyle(GUI.skin.button)
            {
                fontSize = 12, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter
            };
            _resultStyle = new GUIStyle(GUI.skin.label)
            {
                fontSize = 11, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter, richText = true
            };
            _topLabelStyle = new GUIStyle(GUI.skin.label)
            {
                fontSize = 11, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter, richText = true,
                normal = { textColor = new Color(0.85f, 0.88f, 0.95f) }
            };
            _questionMarkStyle = new GUIStyle(GUI.skin.label)
            {
                fontSize = 38, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter,
                normal = { textColor = Color.white }
            };
            _toastStyle = new GUIStyle(GUI.skin.label)
            {
                fontSize = 11, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter, wordWrap = true, richText = true,
                normal = { textColor = Color.white }
            };
            _feltNumberStyle = new GUIStyle(GUI.skin.label)
            {
                fontSize = 14, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter, richText = true
            };
            _feltHeaderStyle = new GUIStyle(GUI.skin.label)
            {
                fontSize = 11, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter, richText = true
            };
            _feltBadgeStyle = new GUIStyle(GUI.skin.label)
            {
                fontSize = 9, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter, richText = true,
                normal = { textColor = Color.white }
            };
            _dragHandleStyle = new GUIStyle(GUI.skin.label)
            {
                fontSize = 14, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter,
                normal = { textColor = new Color(0.4f, 0.85f, 0.95f) }
            };
            _unifiedBtnStyle = new GUIStyle(GUI.skin.label)
            {
                fontSize = 11, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter, richText = true
            };
        }

        /// <summary>
        /// The toast is at most 560 px wide, centered under the given rect and 6 px below it. Alpha
        /// is timer / 0.5, capped at 1: with 0.25 s left everything draws at half opacity.
        /// </summary>
        private void DrawToastNotification(Rect boxRect)
        {
            if (_toastTimer <= 0f || string.IsNullOrEmpty(_toastMessage)) return;
            float fade = Mathf.Clamp01(_toastTimer / 0.5f);
            float w = Mathf.Min(boxRect.width, 560f);
            float h = 24f;
            float x = boxRect.x + (boxRect.width - w) / 2f;
            float y = boxRect.yMax + 6f;
            Rect toastRect = new Rect(x, y, w, h);

            Color bg = new Color(0.06f, 0.08f, 0.12f, 0.92f * fade);
            Color border = new Color(_toastColor.r, _toastColor.g, _toastColor.b, 0.95f * fade);
            Color text = new Color(_toastColor.r, _toastColor.g, _toastColor.b, fade);
            GUIHelper.DrawRect(toastRect, bg);
            GUIHelper.DrawBorder(toastRect, border, 1);
            // The shared toast style's text color is set on each draw so the fade reaches the
            // text.
            _toastStyle.normal.textColor = text;
            GUI.Label(toastRect, _toastMessage, _toastStyle);
        }

        /// <summary>
        /// Exceptions are logged as warnings instead of propagating, so one bad frame does not stop
        /// later frames from drawing. During a spin or a finish the banner draws the toast itself;
        /// otherwise the toast sits under the inventory field.
        /// </summary>
        private void OnGUI()
        {
            try
            {
                if (!ShouldDisplayUI()) return;
                InitStyles();
                HUD hud = HUD.readOnlyInstanceList[0];

                if (_reelState == ReelState.Spinning || _reelState == ReelState.Finished)
                {
                    DrawTopReelBanner(hud);
                }
                else DrawToastNotification(RouletteUI.GetInventoryFieldRect(hud));

                if (_isWindowOpen)
                {
                    bool wasEnabled = GUI.enabled;
                    // Widgets drawn while GUI.enabled is false ignore clicks. The finally block
                    // restores the previous value even if drawing throws.
                    if (GUIHelper.IsTypingOrInputBlocked())
                    {
                        GUI.enabled = false;
                    }

                    try
                    {
                        DrawCasinoTableWindow();
                    }
                    finally
                    {
                        GUI.enabled = wasEnabled;
                    }
                }
            }
            catch (Exception e)
            {
                Debug.LogWarning($"[ItemRoulette] Exception in CasinoRouletteUI.OnGUI: {e}");
            }
        }

        /// <summary>
        /// Covers the HUD inventory field with a header line and a horizontally scrolling strip of
        /// pocket cards, then draws the center needle and the toast on top.
        /// </summary>
        private void DrawTopReelBanner(HUD hud)
        {
            Rect fieldRect = RouletteUI.GetInventoryFieldRect(hud);
            GUIHelper.DrawRect(fieldRect, new Color(0.07f, 0.08f, 0.11f, 0.96f));
            GUIHelper.DrawBorder(fieldRect, new Color(0.26f, 0.29f, 0.38f, 0.92f), 1);

            Rect statusRect = new Rect(fieldRect.x, fieldRect.y + 2, fieldRect.width, 16f);
            string headerText;
            if (_reelState == ReelState.Spinning)
            {
                // While spinning with a life token, the header is red and shows the life bet price
                // from the helper. This check reads ModConfig.EnableLifeBet.Value directly.
                if (_isLifeBetPlaced && ModConfig.EnableLifeBet.Value)
                {
                    string lifeBet = CasinoRouletteHelper.GetBetTypeName(_lifeBetType, _lifeBetTarget);
                    uint lifePrice = CasinoRouletteHelper.CalculateLifeBetPrice(GetLocalMaster()).Item1;
                    headerText = Localization.Format("РУЛЕТКА: ВРАЩЕНИЕ...   |   ☠ СТАВКА ЖИЗНИ: ${0} на [{1}] (СМЕРТЬ ПРИ ПОРАЖЕНИИ!)", "ROULETTE: SPINNING...   |   ☠ LIFE BET: ${0} on [{1}] (DEATH ON LOSS!)", lifePrice, lifeBet);
                    _topLabelStyle.normal.textColor = new Color(1f, 0.35f, 0.35f);
                }
                else
                {
                    int totalMoney = _feltBets.GetTotalMoneyBet();
                    string betStr = totalMoney > 0 ? $"${totalMoney}" : "";
                    string itemStr = _isItemBetActive && _playerAvailableItems.Count > 0
                        ? Localization.Format(" | Предмет: {0} (на #{1})", " | Item: {0} (on #{1})", ChaosEventManager.GetItemName(_playerAvailableItems[_selectedItemListIndex]), _itemBetTargetNumber)
                        : "";
                    headerText = Localization.Format("РУЛЕТКА: ВРАЩЕНИЕ...   |   Ставка: {0}{1}", "ROULETTE: SPINNING...   |   Bet: {0}{1}", betStr, itemStr);
                    _topLabelStyle.normal.textColor = new Color(1f, 0.85f, 0.35f);
                }
            }
            else
            {
                // The finished header uses the cached winning pocket and the summary lines, with
                // newlines swapped for separators so they fit on one line.
                int wn = _winningPocket.Number;
                RouletteColor rc = _winningPocket.Color;
                string cn = CasinoRouletteHelper.GetColorName(rc);
                string cHex = rc == RouletteColor.Red ? "#E74C3C" : (rc == RouletteColor.Green ? "#2ECC71" : "#AAB7B8");
                string details = _lastResultSummary.Replace("\n", "  |  ");
                headerText = Localization.Format("РУЛЕТКА: ВЫПАЛО <color={0}><b>[{1} {2}]</b></color>!   {3}", "ROULETTE: WON <color={0}><b>[{1} {2}]</b></color>!   {3}", cHex, wn, cn, details);
                _topLabelStyle.normal.textColor = _lastResultColor;
            }
            GUI.Label(statusRect, headerText, _topLabelStyle);

            // The reel is at least 98 px tall and inset 8 px on each side. Its width (field − 16)
            // matches viewW in the target and tick math, which keeps the winning card under the
            // needle.
            float reelY = fieldRect.y + 20f;
            float reelH = Mathf.Max(98f, fieldRect.height - 26f);
            float reelX = fieldRect.x + 8f;
            float reelW = fieldRect.width - 16f;

            Rect viewport = new Rect(reelX, reelY, reelW, reelH);
            GUIHelper.DrawRect(viewport, new Color(0.03f, 0.04f, 0.06f, 0.95f));

            GUI.BeginGroup(viewport);
            // Cards are centered vertically: with reelH 98 the top is (98 − 94) / 2 = 2.
            float cardY = (reelH - CardHeight) / 2f;

            for (int i = 0; i < _tapePockets.Count; i++)
            {
                // A card is skipped when it lies fully more than 10 px outside either edge. With
                // reelW 800, a card at rawX −105 ends at −11 and is skipped; one at −100 ends at
                // −6 and is drawn.
                float rawX = (i * SlotWidth) - _currentScrollX;
                if (rawX + CardWidth < -10f || rawX > reelW + 10f) continue;

                Rect cardRect = new Rect(rawX, cardY, CardWidth, CardHeight);
                RoulettePocket pocket = _tapePockets[i];
                bool isWinningCard = _reelState == ReelState.Finished && i == _winningTapeIndex;
                bool isChaosCard = pocket.ChaosPolarity != ChaosPolarity.None;

                Color bgColor;
                Color borderColor;
                string colorName;
                Color colorSub;

                // Zero is styled green whatever its color value; other pockets are red or black by
                // their color.
                if (pocket.Number == 0)
                {
                    bgColor = new Color(0.04f, 0.22f, 0.1f, 0.95f);
                    borderColor = new Color(0.18f, 0.85f, 0.44f, 0.95f);
                    colorName = Localization.Get("ЗЕРО", "ZERO");
                    colorSub = new Color(0.2f, 0.95f, 0.5f);
                }
                else if (pocket.Color == RouletteColor.Red)
                {
                    bgColor = new Color(0.26f, 0.05f, 0.07f, 0.95f);
                    borderColor = new Color(0.92f, 0.25f, 0.25f, 0.9f);
                    colorName = Localization.Get("КРАСНОЕ", "RED");
                    colorSub = new Color(0.95f, 0.45f, 0.45f);
                }
                else
                {
                    bgColor = new Color(0.09f, 0.1f, 0.14f, 0.95f);
                    borderColor = new Color(0.45f, 0.5f, 0.6f, 0.85f);
                    colorName = Localization.Get("ЧЁРНОЕ", "BLACK");
                    colorSub = new Color(0.7f, 0.75f, 0.85f);
                }

                GUIHelper.DrawRect(cardRect, bgColor);
                // Chance cards get a diagonal stripe overlay and a question mark tilted 4°. The
                // four labels offset by 1 px draw an outline behind it. GUI.matrix is saved and
                // restored so the rotation does not carry over to later cards.
                if (isChaosCard)
                {
                    Color c1 = pocket.ChaosPolarity == ChaosPolarity.Good ? new Color(0.10f, 0.35f, 0.16f, 1f) : new Color(0.40f, 0.08f, 0.12f, 1f);
                    Color c2 = pocket.ChaosPolarity == ChaosPolarity.Good ? new Color(0.35f, 0.98f, 0.45f, 1f) : new Color(0.98f, 0.30f, 0.35f, 1f);
                    Texture2D stripeTex = GUIHelper.CreateDiagonalOverlayTexture(94, 94, c1, c2, 2, 0.72f);
                    GUI.DrawTexture(cardRect, stripeTex);
                    
                    float stripeW = 22f;
                    float stripeH = 22f;
                    float stripX = cardRect.x + cardRect.width - 27f;
                    float stripY = cardRect.y + 7f;
                    
                    Rect stripeRect = new Rect(stripX, stripY, stripeW, stripeH);
                    Color stripeCol = pocket.ChaosPolarity == ChaosPolarity.Good ? new Color(1f, 0.92f, 0.25f, 1f) : new Color(1f, 0.35f, 0.38f, 1f);
                    Color stripeShadow = pocket.ChaosPolarity == ChaosPolarity.Good ? new Color(0.02f, 0.12f, 0.04f, 0.95f) : new Color(0.14f, 0.02f, 0.04f, 0.95f);
                    
                    Matrix4x4 oldMat = GUI.matrix;
                    Vector2 pivot = stripeRect.center;
                    GUIUtility.RotateAroundPivot(4f, pivot);
                    
                    // The shared question-mark style is set to 18 px here and stays that size
                    // afterwards.
                    _questionMarkStyle.fontSize = 18;
                    _questionMarkStyle.normal.textColor = stripeShadow;
                    GUI.Label(new Rect(stripeRect.x - 1f, stripeRect.y, stripeW, stripeH), "?", _questionMarkStyle);
                    GUI.Label(new Rect(stripeRect.x + 1f, stripeRect.y, stripeW, stripeH), "?", _questionMarkStyle);
                    GUI.Label(new Rect(stripeRect.x, stripeRect.y - 1f, stripeW, stripeH), "?", _questionMarkStyle);
                    GUI.Label(new Rect(stripeRect.x, stripeRect.y + 1f, stripeW, stripeH), "?", _questionMarkStyle);
                    
                    _questionMarkStyle.normal.textColor = stripeCol;
                    GUI.Label(stripeRect, "?", _questionMarkStyle);
                    
                    GUI.matrix = oldMat;
                }

                Rect numRect = new Rect(cardRect.x, cardRect.y + 14, cardRect.width, 36);
                _pocketNumStyle.normal.textColor = Color.white;
                GUI.Label(numRect, pocket.Label, _pocketNumStyle);

                Rect nameRect = new Rect(cardRect.x, cardRect.y + 56, cardRect.width, 18);
                _pocketSubStyle.normal.textColor = colorSub;
                GUI.Label(nameRect, colorName, _pocketSubStyle);

                Rect indicatorRect = new Rect(cardRect.x, cardRect.yMax - 3, cardRect.width, 3);
                GUIHelper.DrawRect(indicatorRect, borderColor);

                // Any card whose number matches the item bet target shows the selected item's icon
                // in its top-left corner.
                if (pocket.Number == _itemBetTargetNumber && _isItemBetActive && _playerAvailableItems.Count > 0 && _selectedItemListIndex < _playerAvailableItems.Count)
                {
                    var (icon, tex, uv) = ItemPoolHelper.ResolveIcon(PickupCatalog.FindPickupIndex(_playerAvailableItems[_selectedItemListIndex]), null);
                    if (tex != null)
                    {
                        Rect ibr = new Rect(cardRect.x + 4, cardRect.y + 4, 22, 22);
                        GUIHelper.DrawRect(new Rect(ibr.x - 1, ibr.y - 1, ibr.width + 2, ibr.height + 2), new Color(0f, 0f, 0f, 0.85f));
                        GUI.DrawTextureWithTexCoords(ibr, tex, uv);
                    }
                }

                // Only the winning card, and only after the finish, gets the 3 px gold border.
                // Chance cards get a polarity-colored border, and the rest use their color's
                // border.
                if (isWinningCard)
                {
                    GUIHelper.DrawBorder(cardRect, new Color(1f, 0.85f, 0.15f, 1f), 3);
                }
                else if (isChaosCard)
                {
                    Color cb = pocket.ChaosPolarity == ChaosPolarity.Good ? new Color(0.25f, 0.85f, 0.35f, 0.9f) : new Color(0.95f, 0.25f, 0.3f, 0.9f);
                    GUIHelper.DrawBorder(cardRect, cb, 1);
                }
                else
                {
                    GUIHelper.DrawBorder(cardRect, borderColor, 1);
                }
            }

            GUI.EndGroup();

            // Drawn after EndGroup, so the needle is in screen coordinates at the viewport's
            // horizontal center.
            UiCommon.DrawCenterNeedle(reelX + reelW / 2f, reelY, reelH);
            DrawToastNotification(fieldRect);
        }

        /// <summary>
        /// Runs once. Without a saved position the default is centered and near the bottom: on
        /// 1920x1080, x = (1920 − 948) / 2 = 486 and y = max(60, 1080 − 330 − 50) = 700. Both
        /// coordinates are then clamped so the window stays on screen.
        /// </summary>
        private void EnsureWindowPosition()
        {
            if (_isWindowPosInitialized) return;
            float w = 948f;
            float h = 330f;
            float savedX = ModConfig.CasinoWindowPosX != null ? ModConfig.CasinoWindowPosX.Value : -1f;
            float savedY = ModConfig.CasinoWindowPosY != null ? ModConfig.CasinoWindowPosY.Value : -1f;
            if (savedX < 0f || savedY < 0f)
            {
                savedX = Mathf.Max(10f, (Screen.width - w) / 2f);
                savedY = Mathf.Max(60f, Screen.height - h - 50f);
            }
            savedX = Mathf.Clamp(savedX, 0f, Mathf.Max(0f, Screen.width - w));
            savedY = Mathf.Clamp(savedY, 0f, Mathf.Max(0f, Screen.height - h));
            _windowRect = new Rect(savedX, savedY, w, h);
            _isWindowPosInitialized = true;
        }

        private void HandleWindowDrag(Rect dragHandleRect)
        {
            Event evt = Event.current;
            // Input.mousePosition has its origin at the bottom left and GUI coordinates at the top
            // left, so y is flipped: at screen height 1080, an Input y of 100 becomes a GUI y of
            // 980.
            Vector2 mouseGuiPos = new Vector2(Input.mousePosition.x, Screen.height - Input.mousePosition.y);

            // Only a left press inside the handle starts a drag. Using the event keeps other
            // widgets from reacting to that press.
            if (evt.type == EventType.MouseDown && evt.button == 0 && dragHandleRect.Contains(evt.mousePosition))
            {
                _isDraggingWindow = true;
                _dragMouseStart = mouseGuiPos;
                _dragWindowStart = _windowRect.position;
                evt.Use();
            }
            else if (_isDraggingWindow && Input.GetMouseButton(0))
            {
                Vector2 delta = mouseGuiPos - _dragMouseStart;
                float targetX = Mathf.Clamp(_dragWindowStart.x + delta.x, 0f, Mathf.Max(0f, Screen.width - _windowRect.width));
                float targetY = Mathf.Clamp(_dragWindowStart.y + delta.y, 0f, Mathf.Max(0f, Screen.height - _windowRect.height));
                _windowRect.position = new Vector2(targetX, targetY);
                if (evt.type == EventType.MouseDrag) evt.Use();
            }
            else if (_isDraggingWindow && (!Input.GetMouseButton(0) || evt.type == EventType.MouseUp))
            {
                _isDraggingWindow = false;
                if (ModConfig.CasinoWindowPosX != null) ModConfig.CasinoWindowPosX.Value = Mathf.RoundToInt(_windowRect.x);
                if (ModConfig.CasinoWindowPosY != null) ModConfig.CasinoWindowPosY.Value = Mathf.RoundToInt(_windowRect.y);
                if (evt.type == EventType.MouseUp) evt.Use();
            }
        }

        /// <summary>
        /// Draws the background, border and label itself, then puts an invisible GUI.Button on top
        /// to catch the click. Pulse takes precedence over hover, and hover over disabled. A
        /// disabled button returns false without creating the GUI.Button.
        /// </summary>
        private bool DrawUnifiedButton(Rect rect, string text, Color baseBg, Color baseBorder, Color textColor, int fontSize = 11, FontStyle fontStyle = FontStyle.Bold, bool isEnabled = true, bool pulse = false, Color? pulseBorder = null)
        {
            bool hover = isEnabled && rect.Contains(Event.current.mousePosition);

            Color drawBg = baseBg;
            Color drawBorder = baseBorder;

            if (pulse)
            {
                // Scales the base color between 0.70 and 1.00. sin(8t) repeats every 2π / 8 ≈ 0.79
                // s.
                float pulseScale = 0.85f + Mathf.Sin(Time.unscaledTime * 8f) * 0.15f;
                drawBg = new Color(baseBg.r * pulseScale, baseBg.g * pulseScale, baseBg.b * pulseScale, baseBg.a);
                if (pulseBorder.HasValue) drawBorder = pulseBorder.Value;
            }
            else if (hover)
            {
                drawBg = Color.Lerp(baseBg, Color.white, 0.14f);
                drawBorder = Color.Lerp(baseBorder, Color.white, 0.28f);
            }
            else if (!isEnabled)
            {
                drawBg = new Color(0.12f, 0.14f, 0.18f, 0.7f);
                drawBorder = new Color(0.24f, 0.28f, 0.35f, 0.5f);
                textColor = new Color(0.45f, 0.48f, 0.55f, 0.8f);
            }

            GUIHelper.DrawRect(rect, drawBg);
            GUIHelper.DrawBorder(rect, drawBorder, 1);

            if (_unifiedBtnStyle != null)
            {
                _unifiedBtnStyle.fontSize = fontSize;
                _unifiedBtnStyle.fontStyle = fontStyle;
                _unifiedBtnStyle.normal.textColor = textColor;
                GUI.Label(rect, text, _unifiedBtnStyle);
            }

            return isEnabled && GUI.Button(rect, GUIContent.none, GUIStyle.none);
        }

        /// <summary>
        /// Draws the background, title, drag handle and close button, then the felt and the
        /// sidebar. At the end it uses up mouse down and up events inside the window so that OnGUI
        /// code running later does not also react to those clicks.
        /// </summary>
        private void DrawCasinoTableWindow()
        {
            EnsureWindowPosition();
            GUIHelper.DrawRect(_windowRect, new Color(0.06f, 0.08f, 0.12f, 0.96f));
            GUIHelper.DrawBorder(_windowRect, new Color(0.85f, 0.7f, 0.25f, 0.95f), 1);

            Rect titleRect = new Rect(_windowRect.x + 12, _windowRect.y + 6, _windowRect.width - 90f, 22f);
            GUI.Label(titleRect, Localization.Get("★ СТОЛ КАЗИНО • СТАВКИ ★", "★ CASINO TABLE • BETTING ★"), _winHeaderStyle);

            // HandleWindowDrag runs before the handle is drawn, so the handle's colors reflect
            // this frame's drag state.
            Rect dragHandleBtn = new Rect(_windowRect.xMax - 62f, _windowRect.y + 5f, 26, 22);
            HandleWindowDrag(dragHandleBtn);
            bool dragHover = dragHandleBtn.Contains(Event.current.mousePosition);

            Color dragBg = _isDraggingWindow ? new Color(0.20f, 0.45f, 0.70f, 0.95f) : (dragHover ? new Color(0.22f, 0.28f, 0.38f, 0.95f) : new Color(0.14f, 0.17f, 0.24f, 0.92f));
            Color dragBorder = _isDraggingWindow ? new Color(0.4f, 0.85f, 0.95f, 1f) : (dragHover ? new Color(0.45f, 0.8f, 0.95f, 0.9f) : new Color(0.38f, 0.45f, 0.58f, 0.8f));
            Color dragText = _isDraggingWindow ? Color.white : (dragHover ? new Color(0.4f, 0.85f, 0.95f, 1f) : new Color(0.55f, 0.75f, 0.88f, 0.9f));
            DrawUnifiedButton(dragHandleBtn, "✥", dragBg, dragBorder, dragText, 14, FontStyle.Bold);

            Rect closeBtn = new Rect(_windowRect.xMax - 32f, _windowRect.y + 5f, 24, 22);
            bool closeHover = closeBtn.Contains(Event.current.mousePosition);
            Color closeBg = closeHover ? new Color(0.70f, 0.18f, 0.22f, 0.95f) : new Color(0.14f, 0.16f, 0.22f, 0.9f);
            Color closeBorder = closeHover ? new Color(1f, 0.45f, 0.5f, 1f) : new Color(0.42f, 0.35f, 0.4f, 0.75f);
            Color closeText = closeHover ? Color.white : new Color(0.85f, 0.85f, 0.85f);
            if (DrawUnifiedButton(closeBtn, "✕", closeBg, closeBorder, closeText, 12, FontStyle.Bold))
            {
                Close();
                PlaySound("Play_UI_menuClick");
            }

            GUIHelper.DrawRect(new Rect(_windowRect.x + 10f, _windowRect.y + 32f, _windowRect.width - 20f, 1f), new Color(0.25f, 0.28f, 0.38f, 0.8f));

            float feltX = _windowRect.x + 12f;
            float feltY = _windowRect.y + 38f;
            DrawCasinoFelt(feltX, feltY);

            // The felt is 654 px wide starting at +12 and ends at +666, so the sidebar at +682
            // leaves a 16 px gap.
            float sideX = _windowRect.x + 682f;
            float sideY = _windowRect.y + 38f;
            float sideW = 254f;
            DrawCasinoSidebar(sideX, sideY, sideW);

            GUIHelper.DrawTopCursor(_windowRect);
            Event e = Event.current;
            if (e != null && (e.type == EventType.MouseDown || e.type == EventType.MouseUp))
            {
                if (_windowRect.Contains(e.mousePosition)) e.Use();
            }
        }

        /// <summary>
        /// Lays out a standard roulette felt: a tall zero cell, a 12 x 3 grid of numbers, 2:1
        /// column cells, three dozen cells, six even-money cells, and an instruction line. Each
        /// cell shows chip, life and item badges for its bet.
        /// </summary>
        private void DrawCasinoFelt(float startX, float startY)
        {
            float cw = 46f, cellW = 45f, cellH = 37f, gap = 2f;
            // The three rows plus two gaps give 3 * 37 + 2 * 2 = 115 px, so the zero cell spans
            // the full height of the grid.
            float totalColH = cellH * 3 + gap * 2;

            // 1. Number 0 Column
            Rect zeroRect = new Rect(startX, startY, cw, totalColH);
            bool zeroHover = zeroRect.Contains(Event.current.mousePosition);
            Color zeroBgBase = new Color(0.12f, 0.55f, 0.28f, 0.95f);
            Color zeroBg = zeroHover ? new Color(0.18f, 0.70f, 0.35f, 0.98f) : zeroBgBase;
            // Border priority: green when it is the item bet target, gold when it has a chip, and
            // the default otherwise.
            Color zeroBorder = (_isItemBetActive && _itemBetTargetNumber == 0) ? new Color(0.3f, 1f, 0.5f, 1f) : (_feltBets.NumberBets[0] > 0 ? new Color(1f, 0.85f, 0.25f, 1f) : new Color(0.85f, 0.7f, 0.25f, 0.9f));
            GUIHelper.DrawRect(zeroRect, zeroBg);
            GUIHelper.DrawBorder(zeroRect, zeroBorder, 1);
            GUI.Label(zeroRect, "<color=#FFFFFF><b>0</b></color>", _pocketNumStyle ?? _feltNumberStyle);
            if (HandleFeltCellClick(zeroRect, out int mb)) OnFeltCellClicked(CasinoBetType.StraightNumber, 0, mb);
            if (_feltBets.NumberBets[0] > 0) DrawChipBadge(zeroRect, _feltBets.NumberBets[0]);
            if (_isLifeBetPlaced && _lifeBetType == CasinoBetType.StraightNumber && _lifeBetTarget == 0) DrawLifeBadge(zeroRect);
            if (_isItemBetActive && _itemBetTargetNumber == 0 && _playerAvailableItems.Count > 0 && _selectedItemListIndex < _playerAvailableItems.Count)
            {
                ItemIndex item = _playerAvailableItems[_selectedItemListIndex];
                DrawItemBadge(zeroRect, item);
            }

            // 2. Numbers Grid
            float gridX = startX + cw + gap;
            // 12 cells of 45 px with 2 px gaps give 12 * 47 − 2 = 562 px. The dozen and outside
            // rows divide this width.
            float gridW = 12f * (cellW + gap) - gap;
            for (int row = 0; row < 12; row++)
            {
                for (int r2 = 0; r2 < 3; r2++)
                {
                    // row is a column on the table and r2 is the visual row. The top row holds
                    // multiples of 3: for row 4 the cells read 15, 14, 13 from top to bottom.
                    int num = 0;
                    if (r2 == 0) num = (row + 1) * 3;
                    else if (r2 == 1) num = row * 3 + 2;
                    else num = row * 3 + 1;

                    float cx = gridX + row * (cellW + gap);
                    float cy = startY + r2 * (cellH + gap);
                    Rect nr = new Rect(cx, cy, cellW, cellH);
                    bool hover = nr.Contains(Event.current.mousePosition);

                    bool isRed = CasinoRouletteHelper.RedNumbers.Contains(num);
                    Color bgBase = isRed ? new Color(0.78f, 0.15f, 0.15f, 0.95f) : new Color(0.14f, 0.16f, 0.20f, 0.95f);
                    Color bg = hover ? (isRed ? new Color(0.92f, 0.25f, 0.25f, 0.98f) : new Color(0.24f, 0.28f, 0.36f, 0.98f)) : bgBase;
                    Color border = (_isItemBetActive && _itemBetTargetNumber == num) ? new Color(0.3f, 1f, 0.5f, 1f) : (_feltBets.NumberBets[num] > 0 ? new Color(1f, 0.85f, 0.25f, 1f) : new Color(0.4f, 0.45f, 0.55f, 0.8f));
                    GUIHelper.DrawRect(nr, bg);
                    GUIHelper.DrawBorder(nr, border, 1);
                    GUI.Label(nr, num.ToString(), _feltNumberStyle);
                    if (HandleFeltCellClick(nr, out int mbNum)) OnFeltCellClicked(CasinoBetType.StraightNumber, num, mbNum);
                    if (_feltBets.NumberBets[num] > 0) DrawChipBadge(nr, _feltBets.NumberBets[num]);
                    if (_isLifeBetPlaced && _lifeBetType == CasinoBetType.StraightNumber && _lifeBetTarget == num) DrawLifeBadge(nr);
                    if (_isItemBetActive && _itemBetTargetNumber == num && _playerAvailableItems.Count > 0 && _selectedItemListIndex < _playerAvailableItems.Count)
                    {
                        ItemIndex item = _playerAvailableItems[_selectedItemListIndex];
                        DrawItemBadge(nr, item);
                    }
                }
            }

            // 3. 2:1 Column Bets
            float colW = 12f * (cellW + gap) - gap;
            // The 2:1 cells sit right of the grid. The top cell is Column3 (ColumnBets index 2),
            // matching the top number row, and the bottom cell is Column1.
            float col2X = gridX + colW + gap;
            float col2W = 42f;
            CasinoBetType[] colTypes = { CasinoBetType.Column3, CasinoBetType.Column2, CasinoBetType.Column1 };
            int[] colIndices = { 2, 1, 0 };
            for (int i = 0; i < 3; i++)
            {
                float cy = startY + i * (cellH + gap);
                Rect cr = new Rect(col2X, cy, col2W, cellH);
                bool hover = cr.Contains(Event.current.mousePosition);
                int idx = colIndices[i];
                CasinoBetType ctype = colTypes[i];
                int amount = _feltBets.ColumnBets[idx];
                Color bg = hover ? new Color(0.24f, 0.30f, 0.42f, 0.95f) : new Color(0.16f, 0.19f, 0.26f, 0.92f);
                Color border = amount > 0 ? new Color(1f, 0.85f, 0.25f, 1f) : new Color(0.4f, 0.45f, 0.55f, 0.8f);
                GUIHelper.DrawRect(cr, bg);
                GUIHelper.DrawBorder(cr, border, 1);
                GUI.Label(cr, "2:1", _feltHeaderStyle);
                if (HandleFeltCellClick(cr, out int mbCol)) OnFeltCellClicked(ctype, 0, mbCol);
                if (amount > 0) DrawChipBadge(cr, amount);
                if (_isLifeBetPlaced && _lifeBetType == ctype) DrawLifeBadge(cr);
            }

            // 4. Dozen Bets
            float dozRowY = startY + 3 * (cellH + gap) + 4f;
            // Three dozen cells with two gaps: (562 − 4) / 3 = 186 px each.
            float dozW = (gridW - 2f * gap) / 3f;
            float dozH = 26f;
            CasinoBetType[] doTypes = { CasinoBetType.Dozen1_12, CasinoBetType.Dozen13_24, CasinoBetType.Dozen25_36 };
            string[] doLabels = { Localization.Get("1st 12 (1-12)", "1st 12 (1-12)"), Localization.Get("2nd 12 (13-24)", "2nd 12 (13-24)"), Localization.Get("3rd 12 (25-36)", "3rd 12 (25-36)") };
            for (int i = 0; i < 3; i++)
            {
                float dx = gridX + i * (dozW + gap);
                Rect dr = new Rect(dx, dozRowY, dozW, dozH);
                bool hover = dr.Contains(Event.current.mousePosition);
                int amount = _feltBets.DozenBets[i];
                Color bg = hover ? new Color(0.22f, 0.28f, 0.38f, 0.95f) : new Color(0.14f, 0.17f, 0.24f, 0.92f);
                Color border = amount > 0 ? new Color(1f, 0.85f, 0.25f, 1f) : new Color(0.38f, 0.42f, 0.52f, 0.8f);
                GUIHelper.DrawRect(dr, bg);
                GUIHelper.DrawBorder(dr, border, 1);
                GUI.Label(dr, doLabels[i], _feltHeaderStyle);
                CasinoBetType doType = doTypes[i];
                if (HandleFeltCellClick(dr, out int mbDo)) OnFeltCellClicked(doType, 0, mbDo);
                if (amount > 0) DrawChipBadge(dr, amount);
                if (_isLifeBetPlaced && _lifeBetType == doType) DrawLifeBadge(dr);
            }

            // 5. Outside Bets
            float outRowY = dozRowY + dozH + gap;
            // Six cells with five gaps: (562 − 10) / 6 = 92 px each.
            float outW = (gridW - 5f * gap) / 6f;
            float outH = 26f;
            CasinoBetType[] outTypes = { CasinoBetType.Low1_18, CasinoBetType.Even, CasinoBetType.Red, CasinoBetType.Black, CasinoBetType.Odd, CasinoBetType.High19_36 };
            string[] outLabels = { "1 - 18", Localization.Get("ЧЁТ", "EVEN"), Localization.Get("КРАСНОЕ", "RED"), Localization.Get("ЧЁРНОЕ", "BLACK"), Localization.Get("НЕЧЁТ", "ODD"), "19 - 36" };
            for (int i = 0; i < 6; i++)
            {
                float ox = gridX + i * (outW + gap);
                Rect or_ = new Rect(ox, outRowY, outW, outH);
                bool hover = or_.Contains(Event.current.mousePosition);
                CasinoBetType otype = outTypes[i];
                // Outside bets have no number, so they are looked up with target 0.
                int amount = GetBetAmount(otype, 0);
                
                Color bg;
                if (otype == CasinoBetType.Red)
                    bg = hover ? new Color(0.85f, 0.20f, 0.20f, 0.95f) : new Color(0.70f, 0.12f, 0.12f, 0.92f);
                else if (otype == CasinoBetType.Black)
                    bg = hover ? new Color(0.22f, 0.24f, 0.30f, 0.95f) : new Color(0.12f, 0.14f, 0.18f, 0.92f);
                else
                    bg = hover ? new Color(0.22f, 0.28f, 0.38f, 0.95f) : new Color(0.14f, 0.17f, 0.24f, 0.92f);

                Color border = amount > 0 ? new Color(1f, 0.85f, 0.25f, 1f) : new Color(0.38f, 0.42f, 0.52f, 0.8f);
                GUIHelper.DrawRect(or_, bg);
                GUIHelper.DrawBorder(or_, border, 1);
                GUI.Label(or_, outLabels[i], _feltHeaderStyle);
                if (HandleFeltCellClick(or_, out int mbOut)) OnFeltCellClicked(otype, 0, mbOut);
                if (amount > 0) DrawChipBadge(or_, amount);
                if (_isLifeBetPlaced && _lifeBetType == otype) DrawLifeBadge(or_);
            }

            // 6. Bottom Select Instruction
            float instYBottom = outRowY + outH + 6f;
            // Spans from the zero cell to the right edge of the 2:1 cells: 46 + 2 + 562 + 2 + 42 =
            // 654 px.
            float instW = col2X + col2W - startX;
            Rect instRect = new Rect(startX, instYBottom, instW, 20f);
            // Placement-mode prompts take priority over the chip hint. With no chips the usage
            // hint shows; with a sector chip, the single-bet warning shows; otherwise the count of
            // chosen numbers and their lunar cost show.
            if (_isPlacingLifeBet)
            {
                GUI.Label(instRect, Localization.Get("<color=#FF4444>☠ ВЫБЕРИТЕ СЕКТОР НА СТОЛЕ ДЛЯ СТАВКИ ЖИЗНИ ☠ (Кликните на число, цвет или дюжину)</color>", "<color=#FF4444>☠ SELECT TABLE SECTOR FOR LIFE BET ☠ (Click on number, color or dozen)</color>"), _feltHeaderStyle);
            }
            else if (_isPlacingItemBet)
            {
                GUI.Label(instRect, Localization.Get("<color=#2ECC71>📦 ВЫБЕРИТЕ ЧИСЛО НА СТОЛЕ (0-36) ДЛЯ СТАВКИ ПРЕДМЕТА 📦</color>", "<color=#2ECC71>📦 SELECT A NUMBER (0-36) ON FELT FOR ITEM BET 📦</color>"), _feltHeaderStyle);
            }
            else
            {
                int count = _feltBets.GetNumberBetsCount();
                if (count == 0 && !_feltBets.HasAnyOutsideBet())
                {
                    GUI.Label(instRect, Localization.Get("<color=#94A3B8>ЛКМ: выбрать число (1-е бесплатно) | ПКМ: снять | Секторы (цвет, ряды) только по 1</color>", "<color=#94A3B8>LMB: select number (1st free) | RMB: deselect | Sectors (color, rows) single only</color>"), _labelSmallStyle);
                }
                else if (_feltBets.HasAnyOutsideBet())
                {
                    GUI.Label(instRect, Localization.Get("<color=#F59E0B>⚠ Секторные ставки не поддерживают мультивыбор (только одиночная ставка)</color>", "<color=#F59E0B>⚠ Sector bets do not support multi-betting (single bet only)</color>"), _labelSmallStyle);
                }
                else
                {
                    int nextCost = CasinoRouletteHelper.GetNextCellLunarCost(count);
                    int totalLunar = _feltBets.GetRequiredLunarCoins();
                    GUI.Label(instRect, Localization.Format("<color=#94A3B8>Выбрано чисел: <b>{0}</b> (цена: <color=#38BDF8>{1} ☾</color>) | След. число: <color=#F59E0B>+{2} ☾</color> | ПКМ: снять</color>", "<color=#94A3B8>Numbers selected: <b>{0}</b> (cost: <color=#38BDF8>{1} ☾</color>) | Next: <color=#F59E0B>+{2} ☾</color> | RMB: remove</color>", count, totalLunar, nextCost), _labelSmallStyle);
                }
            }
        }

        /// <summary>
        /// Stacks from top to bottom: a balance box, chip selector, life token button, item
        /// selector, spin button, clear button and the last result summary, each placed by
        /// advancing curY.
        /// </summary>
        private void DrawCasinoSidebar(float sideX, float startY, float sideW)
        {
            CharacterMaster player = GetLocalMaster();
            uint money = player != null ? player.money : 0;
            uint lunar = 0;
            // Lunar coins come from the network user; the value stays 0 when there is no player or
            // network user.
            if (player?.playerCharacterMasterController?.networkUser != null)
            {
                lunar = player.playerCharacterMasterController.networkUser.lunarCoins;
            }

            float curY = startY;
            Rect balBox = new Rect(sideX, curY, sideW, 50f);
            GUIHelper.DrawRect(balBox, new Color(0.10f, 0.12f, 0.18f, 0.85f));
            GUIHelper.DrawBorder(balBox, new Color(0.30f, 0.35f, 0.45f, 0.70f), 1);

            GUI.Label(new Rect(sideX + 8, curY + 4, sideW - 16, 16), Localization.Format("Баланс: <color=#2ECC71><b>${0}</b></color>", "Balance: <color=#2ECC71><b>${0}</b></color>", money), _labelBoldStyle);
            int totalLunar = _feltBets.GetRequiredLunarCoins();
            string lunarCostStr = totalLunar > 0 ? $"<color=#F59E0B>(-{totalLunar} ☾)</color>" : "<color=#94A3B8>(0 ☾)</color>";
            GUI.Label(new Rect(sideX + 8, curY + 20, sideW - 16, 16), Localization.Format("Монеты: <color=#38BDF8><b>{0} ☾</b></color> {1}", "Coins: <color=#38BDF8><b>{0} ☾</b></color> {1}", lunar, lunarCostStr), _labelSmallStyle);
            int totalMoneyBet = _feltBets.GetTotalMoneyBet();
            GUI.Label(new Rect(sideX + 8, curY + 34, sideW - 16, 16), Localization.Format("Ставка на столе: <color=#F59E0B><b>${0}</b></color>", "Table Bet: <color=#F59E0B><b>${0}</b></color>", totalMoneyBet), _labelSmallStyle);

            curY += 54;
            GUI.Label(new Rect(sideX, curY, sideW, 16), Localization.Get("<b>НОМИНАЛ ФИШКИ:</b>", "<b>CHIP VALUE:</b>"), _labelBoldStyle);
            curY += 18;

            // The selection is corrected before the availability flags are drawn, so a chip the
            // player can no longer afford is never left highlighted.
            EnsureValidChipSelection(money);
            bool is25Avail = money >= 25;
            bool is100Avail = money >= 100;
            bool is500Avail = money >= 500;
            // MAX needs strictly more than $500. At exactly $500 only the $500 chip is available.
            bool isMaxAvail = money > 500;

            // Two buttons per row with a 6 px gap: (254 − 6) / 2 = 124 px each.
            float cbw = (sideW - 6f) / 2f;
            DrawChipSelectorButton(new Rect(sideX, curY, cbw, 20), "$25", 25, is25Avail, Localization.Get("Требуется минимум $25", "Requires at least $25"));
            DrawChipSelectorButton(new Rect(sideX + cbw + 6, curY, cbw, 20), "$100", 100, is100Avail, Localization.Get("Требуется минимум $100", "Requires at least $100"));
            curY += 23;
            DrawChipSelectorButton(new Rect(sideX, curY, cbw, 20), "$500", 500, is500Avail, Localization.Get("Требуется минимум $500", "Requires at least $500"));
            DrawChipSelectorButton(new Rect(sideX + cbw + 6, curY, cbw, 20), "MAX", -1, isMaxAvail, Localization.Get("MAX доступен при балансе > $500", "MAX requires balance > $500"));

            curY += 26f;
            if (ModConfig.IsLifeBetActive)
            {
                // In drone or dead mode the life token and placement mode are cleared on every
                // draw, and the button below is shown disabled.
                bool isDrone = IsPlayerInDroneOrDeadMode(player);
                if (isDrone)
                {
                    if (_isLifeBetPlaced || _isPlacingLifeBet)
                    {
                        _isLifeBetPlaced = false;
                        _isPlacingLifeBet = false;
                    }
                }

                Rect lifeToggleRect = new Rect(sideX, curY, sideW, 24f);
                // The button has four states: disabled (drone or dead), placed (click to clear),
                // placing (pulsing, click to cancel), and idle (click to enter placement).
                // Entering life placement cancels item placement.
                if (isDrone)
                {
                    DrawUnifiedButton(lifeToggleRect, Localization.Get("☠ ЖИЗНЬ (ДРОН / МЁРТВ)", "☠ LIFE (DRONE / DEAD)"), new Color(0.14f, 0.14f, 0.16f, 0.75f), new Color(0.26f, 0.26f, 0.30f, 0.6f), new Color(0.50f, 0.50f, 0.55f), 11, FontStyle.Bold, false, false);
                }
                else if (_isLifeBetPlaced)
                {
                    string lifeStr = CasinoRouletteHelper.GetBetTypeName(_lifeBetType, _lifeBetTarget);
                    string btnText = Localization.Format("☠ ЖИЗНЬ НА [{0}] (Снять) ☠", "☠ LIFE ON [{0}] (Clear) ☠", lifeStr);
                    if (DrawUnifiedButton(lifeToggleRect, btnText, new Color(0.58f, 0.14f, 0.18f, 0.95f), new Color(1f, 0.45f, 0.50f, 1f), new Color(1f, 0.95f, 0.95f), 11, FontStyle.Bold, true))
                    {
                        _isLifeBetPlaced = false;
                        _lifeBetType = CasinoBetType.None;
                        PlaySound("Play_UI_menuClick");
                    }
                }
                else if (_isPlacingLifeBet)
                {
                    string btnText = Localization.Get("☠ ВЫБЕРИТЕ СЕКТОР (Отмена) ☠", "☠ CLICK SECTOR (Cancel) ☠");
                    if (DrawUnifiedButton(lifeToggleRect, btnText, new Color(0.70f, 0.15f, 0.18f, 0.95f), new Color(1f, 0.30f, 0.35f, 1f), Color.white, 11, FontStyle.Bold, true, true, new Color(1f, 0.50f, 0.50f, 1f)))
                    {
                        _isPlacingLifeBet = false;
                        PlaySound("Play_UI_menuClick");
                    }
                }
                else
                {
                    string btnText = Localization.Get("☠ СТАВИТЬ ЖИЗНЬ НА СЕКТОР ☠", "☠ BET LIFE ON SECTOR ☠");
                    if (DrawUnifiedButton(lifeToggleRect, btnText, new Color(0.24f, 0.12f, 0.15f, 0.92f), new Color(0.52f, 0.22f, 0.28f, 0.85f), new Color(0.95f, 0.75f, 0.78f), 11, FontStyle.Bold, true, false))
                    {
                        _isPlacingLifeBet = true;
                        _isPlacingItemBet = false;
                        PlaySound("Play_heretic_laugh");
                    }
                }
                curY += 28f;
            }

            // Item Selector
            if (_playerAvailableItems.Count > 0)
            {
                // Two 22 px arrows flank the item box: 254 − 44 − 6 = 204 px for the name and
                // icon.
                float arrowW = 22f;
                float controlW = sideW - arrowW * 2 - 6;
                Rect pL = new Rect(sideX, curY, arrowW, 26f);
                if (DrawUnifiedButton(pL, "<", new Color(0.12f, 0.15f, 0.22f, 0.9f), new Color(0.32f, 0.38f, 0.48f, 0.75f), Color.white, 12, FontStyle.Bold))
                {
                    // Wraps backward: from index 0 with 5 items it goes to 4. Changing the item
                    // disarms the spin confirmation.
                    _selectedItemListIndex = _selectedItemListIndex <= 0 ? _playerAvailableItems.Count - 1 : _selectedItemListIndex - 1;
                    _confirmSpinPending = false;
                    PlaySound("Play_UI_menuClick");
                }
                Rect iBox = new Rect(sideX + arrowW + 3, curY, controlW, 26f);
                GUIHelper.DrawRect(iBox, new Color(0.12f, 0.15f, 0.22f, 0.9f));
                GUIHelper.DrawBorder(iBox, _isItemBetActive ? new Color(0.2f, 0.9f, 0.4f) : new Color(0.35f, 0.4f, 0.5f), 1);
                ItemIndex cur = _playerAvailableItems[_selectedItemListIndex];
                string iName = ChaosEventManager.GetItemName(cur);
                var (icon, tex, uv) = ItemPoolHelper.ResolveIcon(PickupCatalog.FindPickupIndex(cur), null);
                Rect ir2 = new Rect(iBox.x + 2, iBox.y + 2, 22f, 22f);
                if (tex != null) GUI.DrawTextureWithTexCoords(ir2, tex, uv);
                else GUIHelper.DrawRect(ir2, Color.gray);
                GUI.Label(new Rect(ir2.xMax + 4, iBox.y + 4, iBox.width - 28f, 18f), "<b>" + iName + "</b>", _labelSmallStyle);
                Rect pR = new Rect(sideX + arrowW + controlW + 6, curY, arrowW, 26f);
                if (DrawUnifiedButton(pR, ">", new Color(0.12f, 0.15f, 0.22f, 0.9f), new Color(0.32f, 0.38f, 0.48f, 0.75f), Color.white, 12, FontStyle.Bold))
                {
                    // Wraps forward: from the last index it goes back to 0.
                    _selectedItemListIndex = _selectedItemListIndex >= _playerAvailableItems.Count - 1 ? 0 : _selectedItemListIndex + 1;
                    _confirmSpinPending = false;
                    PlaySound("Play_UI_menuClick");
                }

                curY += 29;
                Rect iToggle = new Rect(sideX, curY, sideW, 22f);
                // Same three-state pattern as the life button, but entering item placement cancels
                // life placement.
                if (_isItemBetActive)
                {
                    string btnText = Localization.Format("★ 1x [{0}] на #{1} (Снять) ★", "★ 1x [{0}] on #{1} (Clear) ★", iName, _itemBetTargetNumber);
                    if (DrawUnifiedButton(iToggle, btnText, new Color(0.12f, 0.42f, 0.22f, 0.95f), new Color(0.30f, 0.95f, 0.50f, 1f), Color.white, 11, FontStyle.Bold, true))
                    {
                        _isItemBetActive = false;
                        _confirmSpinPending = false;
                        PlaySound("Play_UI_menuClick");
                    }
                }
                else if (_isPlacingItemBet)
                {
                    string btnText = Localization.Get("📦 КЛИКНИТЕ ЧИСЛО (0-36) (Отмена)", "📦 CLICK NUMBER (0-36) (Cancel)");
                    if (DrawUnifiedButton(iToggle, btnText, new Color(0.15f, 0.55f, 0.28f, 0.95f), new Color(0.40f, 1f, 0.60f, 1f), Color.white, 11, FontStyle.Bold, true, true, new Color(0.6f, 1f, 0.7f, 1f)))
                    {
                        _isPlacingItemBet = false;
                        PlaySound("Play_UI_menuClick");
                    }
                }
                else
                {
                    string btnText = Localization.Get("📦 ПОСТАВИТЬ ПРЕДМЕТ НА ЧИСЛО", "📦 BET ITEM ON A NUMBER");
                    if (DrawUnifiedButton(iToggle, btnText, new Color(0.12f, 0.22f, 0.20f, 0.92f), new Color(0.25f, 0.48f, 0.38f, 0.85f), new Color(0.75f, 0.95f, 0.82f), 11, FontStyle.Bold, true, false))
                    {
                        _isPlacingItemBet = true;
                        _isPlacingLifeBet = false;
                        PlaySound("Play_UI_menuClick");
                    }
                }
                curY += 26f;
            }

            // isValid only picks the button's colors. Any of a live life token, an affordable felt
            // total of at least $25, or an item bet makes it valid, unless a spin is running or a
            // request is in flight.
            bool isSpinningReel = _reelState == ReelState.Spinning || _spinRequestInFlight;
            bool hasLife = _isLifeBetPlaced && ModConfig.IsLifeBetActive && !IsPlayerInDroneOrDeadMode(player);
            // With money 300, a total of 100 is affordable. A total of 350 is not, and neither is
            // a total of 20, which is under the minimum.
            bool canAffordFelt = totalMoneyBet >= 25 && !(money < (uint)totalMoneyBet);
            bool hasItemBet = _isItemBetActive && _playerAvailableItems.Count > 0;
            bool isValid = !isSpinningReel && (hasLife || canAffordFelt || hasItemBet);

            Rect spinRect = new Rect(sideX, curY, sideW, 34f);
            // A request in flight and a spinning reel both show disabled buttons. An armed
            // confirmation shows a pulsing button with the seconds left, rounded up.
            if (_spinRequestInFlight)
            {
                DrawUnifiedButton(spinRect, Localization.Get("ОЖИДАНИЕ СЕРВЕРА...", "WAITING FOR SERVER..."), new Color(0.16f, 0.2f, 0.28f, 0.9f), new Color(0.35f, 0.42f, 0.55f, 0.75f), new Color(0.7f, 0.75f, 0.85f), 12, FontStyle.Bold, false);
            }
            else if (_reelState == ReelState.Spinning)
            {
                DrawUnifiedButton(spinRect, Localization.Get("РУЛЕТКА ВРАЩАЕТСЯ...", "ROULETTE SPINNING..."), new Color(0.18f, 0.22f, 0.3f, 0.9f), new Color(0.38f, 0.45f, 0.58f, 0.75f), new Color(0.75f, 0.8f, 0.9f), 12, FontStyle.Bold, false);
            }
            else if (_confirmSpinPending)
            {
                int remainingS = Mathf.CeilToInt(_confirmTimer);
                if (hasLife)
                {
                    string btnText = Localization.Format("☠ ПОДТВЕРДИТЬ ЖИЗНЬ? ({0}с) ☠", "☠ CONFIRM LIFE? ({0}s) ☠", remainingS);
                    if (DrawUnifiedButton(spinRect, btnText, new Color(0.68f, 0.12f, 0.16f, 0.95f), new Color(1f, 0.35f, 0.40f, 1f), Color.white, 12, FontStyle.Bold, true, true, new Color(1f, 0.50f, 0.50f, 1f)))
                    {
                        RequestSpin();
                    }
                }
                else
                {
                    string btnText = Localization.Format("⚠ ПОДТВЕРДИТЬ СТАВКУ? ({0}с) ⚠", "⚠ CONFIRM BET? ({0}s) ⚠", remainingS);
                    if (DrawUnifiedButton(spinRect, btnText, new Color(0.65f, 0.42f, 0.1f, 0.95f), new Color(1f, 0.75f, 0.25f, 1f), Color.white, 12, FontStyle.Bold, true, true, new Color(1f, 0.85f, 0.4f, 1f)))
                    {
                        RequestSpin();
                    }
                }
            }
            else
            {
                // Red for a life bet, green otherwise, grey when invalid. The button stays
                // clickable even when invalid, and RequestSpin then reports the reason.
                Color normalBase = !isValid ? new Color(0.12f, 0.14f, 0.18f, 0.75f) : (hasLife ? new Color(0.62f, 0.14f, 0.18f, 0.95f) : new Color(0.12f, 0.48f, 0.24f, 0.95f));
                Color normalBorder = !isValid ? new Color(0.25f, 0.28f, 0.35f, 0.55f) : (hasLife ? new Color(1f, 0.4f, 0.45f, 1f) : new Color(0.35f, 0.92f, 0.5f, 1f));
                Color normalText = isValid ? Color.white : new Color(0.45f, 0.48f, 0.55f, 0.75f);
                if (DrawUnifiedButton(spinRect, "[ SPIN ]", normalBase, normalBorder, normalText, 13, FontStyle.Bold))
                {
                    RequestSpin();
                }
            }

            curY += 38f;
            Rect clearRect = new Rect(sideX, curY, sideW, 20f);
            if (DrawUnifiedButton(clearRect, Localization.Get("СБРОС СТАВОК", "CLEAR BETS"), new Color(0.14f, 0.16f, 0.22f, 0.9f), new Color(0.32f, 0.36f, 0.46f, 0.75f), new Color(0.82f, 0.85f, 0.92f), 10, FontStyle.Bold))
            {
                ClearAllBets();
            }

            curY += 24f;
            if (!string.IsNullOrEmpty(_lastResultSummary))
            {
                // The summary gets at most 40 px and is drawn only when more than 16 px remain
                // above the window's bottom edge.
                float sH = Mathf.Min(40f, _windowRect.yMax - curY - 6f);
                if (sH > 16f)
                {
                    Rect sumRect = new Rect(sideX, curY, sideW, sH);
                    _resultStyle.normal.textColor = _lastResultColor;
                    GUI.Label(sumRect, _lastResultSummary, _resultStyle);
                }
            }
        }

        // ── Chip denomination selector ────────────────────────────────────

        private void EnsureValidChipSelection(uint playerMoney)
        {
            // Fall back to an affordable chip if the chosen one exceeds current balance
            if (_selectedChipDenomination == -1)
            {
                // Lowers the chip to the largest one the balance allows. For example, MAX at $500
                // becomes 500, and 500 at $300 becomes 100. After each change it reapplies the
                // stake so chips already on the table follow the new value.
                if (playerMoney <= 500)
                {
                    // MAX requires balance > $500
                    if (playerMoney >= 500) _selectedChipDenomination = 500;
                    else if (playerMoney >= 100) _selectedChipDenomination = 100;
                    else _selectedChipDenomination = 25;
                    UpdateSelectedCellsStake();
                }
            }
            else if (_selectedChipDenomination == 500 && playerMoney < 500)
            {
                // fall back to 100 or 25
                if (playerMoney >= 100) _selectedChipDenomination = 100;
                else _selectedChipDenomination = 25;
                UpdateSelectedCellsStake();
            }
            else if (_selectedChipDenomination == 100 && playerMoney < 100)
            {
                _selectedChipDenomination = 25;
                UpdateSelectedCellsStake();
            }
        }

        /// <summary>
        /// Chips the player cannot afford are drawn dimmed but still react to a click, playing the
        /// insufficient-funds sound and showing disabledReason. A click on an available chip
        /// selects it and restakes every active cell.
        /// </summary>
        private void DrawChipSelectorButton(Rect rect, string label, int denomination, bool isAvailable, string disabledReason = null)
        {
            bool selected = _selectedChipDenomination == denomination;
            Color bgBase, borderBase, text;
            if (!isAvailable)
            {
                bgBase = new Color(0.10f, 0.12f, 0.16f, 0.6f);
                borderBase = new Color(0.22f, 0.25f, 0.32f, 0.45f);
                text = new Color(0.40f, 0.44f, 0.50f, 0.75f);
            }
            else if (selected)
            {
                bgBase = new Color(0.18f, 0.36f, 0.55f, 0.95f);
                borderBase = new Color(0.4f, 0.85f, 0.95f, 1f);
                text = Color.white;
            }
            else
            {
                bgBase = new Color(0.12f, 0.15f, 0.22f, 0.9f);
                borderBase = new Color(0.3f, 0.35f, 0.46f, 0.75f);
                text = new Color(0.85f, 0.88f, 0.95f);
            }

            string displayLabel = selected && isAvailable ? "★ " + label : label;
            bool clicked = DrawUnifiedButton(rect, displayLabel, bgBase, borderBase, text, 11, FontStyle.Bold);

            if (clicked)
            {
                if (!isAvailable)
                {
                    PlaySound("Play_UI_insufficient_funds");
                    if (!string.IsNullOrEmpty(disabledReason)) ShowToast(disabledReason, new Color(1f, 0.45f, 0.45f), 2.5f);
                    return;
                }
                _selectedChipDenomination = denomination;
                PlaySound("Play_UI_menuClick");
                UpdateSelectedCellsStake();
            }
        }

        /// <summary>
        /// Reacts to MouseDown only, reporting Unity's button number (0 left, 1 right) and using
        /// the event so no other cell handles the same press.
        /// </summary>
        private bool HandleFeltCellClick(Rect cellRect, out int mouseButton)
        {
            mouseButton = -1;
            Event e = Event.current;
            if (e.type == EventType.MouseDown && cellRect.Contains(e.mousePosition))
            {
                mouseButton = e.button;
                e.Use();
                return true;
            }
            return false;
        }

        /// <summary>
        /// Handles a felt click. A left click places the life token or item bet when in a placement
        /// mode; otherwise it removes an existing chip or places a new one. A right click removes,
        /// in order, the life token, then the item bet, then the chip on that cell.
        /// </summary>
        private void OnFeltCellClicked(CasinoBetType type, int targetNumber, int mouseButton)
        {
            CharacterMaster master = GetLocalMaster();
            uint playerMoney = master != null ? master.money : 0;

            if (mouseButton == 0) // Left Click (Place/Add)
            {
                if (_isPlacingLifeBet)
                {
                    _lifeBetType = type;
                    _lifeBetTarget = targetNumber;
                    _isLifeBetPlaced = true;
                    _isPlacingLifeBet = false;
                    PlaySound("Play_heretic_laugh");
                    ShowToast(Localization.Format("Жетон Жизни установлен на: {0}!", "Life Bet placed on: {0}!", CasinoRouletteHelper.GetBetTypeName(type, targetNumber)), new Color(1f, 0.30f, 0.30f), 3f);
                    return;
                }
                if (_isPlacingItemBet)
                {
                    if (type == CasinoBetType.StraightNumber)
                    {
                        _itemBetTargetNumber = targetNumber;
                        _isItemBetActive = true;
                        _isPlacingItemBet = false;
                        PlaySound("Play_UI_coins_gain");
                        string iName = _playerAvailableItems.Count > 0 && _selectedItemListIndex < _playerAvailableItems.Count ? ChaosEventManager.GetItemName(_playerAvailableItems[_selectedItemListIndex]) : "Item";
                        ShowToast(Localization.Format("Предмет [{0}] поставлен на число {1}!", "Item [{0}] bet on number {1}!", iName, targetNumber), new Color(0.3f, 0.9f, 0.4f), 3f);
                    }
                    else
                    {
                        ShowToast(Localization.Get("Ставка предметом возможна только на точное число (0-36)!", "Item bet is only allowed on a straight number (0-36)!"), new Color(1f, 0.5f, 0.3f), 3f);
                        PlaySound("Play_UI_insufficient_funds");
                    }
                    return;
                }

                // Below $25 the player cannot place a chip, though placing life and item bets
                // still works above this check.
                if (playerMoney < 25)
                {
                    PlaySound("Play_UI_insufficient_funds");
                    ShowToast(Localization.Get("Минимальная ставка в казино: $25! У вас недостаточно золота.", "Minimum casino bet is $25! You do not have enough gold."), new Color(1f, 0.4f, 0.4f), 2.5f);
                    return;
                }

                // Clicking a cell that already holds a chip removes it, so the left click toggles
                // the chip.
                int existingAmount = GetBetAmount(type, targetNumber);
                if (existingAmount > 0)
                {
                    SetBetAmount(type, targetNumber, 0);
                    PlaySound("Play_UI_menuClick");
                    return;
                }

                // Sector bets must stand alone: a sector is refused if any bet sector is already
                // active, and a number is refused if an outside bet exists.
                bool isStraight = type == CasinoBetType.StraightNumber;
                if (!isStraight)
                {
                    if (_feltBets.GetActiveBetSectorsCount() > 0)
                    {
                        PlaySound("Play_UI_insufficient_funds");
                        ShowToast(Localization.Get("Секторные ставки (цвет, ряды, дюжины) могут быть только одиночными!", "Sector bets (color, rows, dozens) can only be placed as a single solitary bet!"), new Color(1f, 0.5f, 0.2f), 3f);
                        return;
                    }
                }
                else
                {
                    if (_feltBets.HasAnyOutsideBet())
                    {
                        PlaySound("Play_UI_insufficient_funds");
                        ShowToast(Localization.Get("Мультивыбор доступен только для чисел! Снимите секторную ставку.", "Multi-selection is only available for numbers! Clear the sector bet first."), new Color(1f, 0.5f, 0.2f), 3f);
                        return;
                    }
                }

                // A stake of 0 means the chosen chip, or MAX, is not affordable at the current
                // balance.
                int stake = GetEffectiveStake();
                if (stake < 25)
                {
                    PlaySound("Play_UI_insufficient_funds");
                    ShowToast(Localization.Get("Недостаточно золота для выбранной фишки (минимум $25)!", "Not enough gold for selected chip (minimum $25)!"), new Color(1f, 0.4f, 0.4f), 2.5f);
                    return;
                }

                if (isStraight)
                {
                    int currentCount = _feltBets.GetNumberBetsCount();
                    // The first number is free. Further numbers are checked against the total
                    // lunar cost for currentCount + 1, while the toast also shows the extra cost
                    // of that one number.
                    if (currentCount >= 1)
                    {
                        int nextCost = CasinoRouletteHelper.CalculateMultiBetLunarCost(currentCount + 1);
                        int incrementalCost = CasinoRouletteHelper.GetNextCellLunarCost(currentCount);
                        uint lPlayer = RouletteUI.GetLocalPlayerLunarCoins();
                        if (lPlayer < (uint)nextCost)
                        {
                            PlaySound("Play_UI_insufficient_funds");
                            ShowToast(Localization.Format("Для выбора ещё одного числа требуется +{0} ☾ (всего: {1} ☾, у вас: {2} ☾)!", "Selecting an extra number requires +{0} ☾ (total: {1} ☾, you have: {2} ☾)!", incrementalCost, nextCost, lPlayer), new Color(0.4f, 0.8f, 1f), 3.5f);
                            return;
                        }
                    }
                }

                SetBetAmount(type, targetNumber, stake);
                PlaySound("Play_UI_coins_gain");
            }
            else if (mouseButton == 1) // Right Click (Clear/Remove)
            {
                // For a straight-number life token the target must match too; for sector tokens
                // the type alone is enough.
                if (_isLifeBetPlaced && _lifeBetType == type)
                {
                    if (type != CasinoBetType.StraightNumber || _lifeBetTarget == targetNumber)
                    {
                        _isLifeBetPlaced = false;
                        _lifeBetType = CasinoBetType.None;
                        PlaySound("Play_UI_menuClick");
                        ShowToast(Localization.Get("Жетон Жизни снят со стола.", "Life Bet token removed from felt."), Color.white, 2f);
                        return;
                    }
                }
                if (_isItemBetActive && type == CasinoBetType.StraightNumber && _itemBetTargetNumber == targetNumber)
                {
                    _isItemBetActive = false;
                    PlaySound("Play_UI_menuClick");
                    ShowToast(Localization.Get("Ставка предметом снята со стола.", "Item bet removed from felt."), Color.white, 2f);
                    return;
                }

                int existing = GetBetAmount(type, targetNumber);
                if (existing > 0)
                {
                    SetBetAmount(type, targetNumber, 0);
                    PlaySound("Play_UI_menuClick");
                }
            }
        }

        // ── Cell Stake Calculation ────────────────────────────────────────

        private int GetEffectiveStake()
        {
            // Returns 0 below $25. MAX returns the whole balance, but only above $500. Otherwise
            // it returns the chosen chip if affordable: money 740 gives 740 with MAX and 100 with
            // the $100 chip, while money 80 with the $100 chip gives 0.
            CharacterMaster player = GetLocalMaster();
            uint money = player != null ? player.money : 0;
            if (money < 25) return 0;

            if (_selectedChipDenomination == -1) // MAX / ALL-IN mode
            {
                if (money <= 500) return 0;
                return (int)money;
            }

            if ((long)money >= _selectedChipDenomination)
            {
                return _selectedChipDenomination;
            }
            return 0;
        }

        /// <summary>
        /// Sets every cell that holds a chip to the current stake. With $100 selected, chips on 7
        /// and Red both become 100. If the stake is 0, each active chip becomes 0, which removes it
        /// from the table.
        /// </summary>
        private void UpdateSelectedCellsStake()
        {
            int stake = GetEffectiveStake();

            for (int i = 0; i <= 36; i++)
            {
                if (_feltBets.NumberBets[i] > 0) _feltBets.NumberBets[i] = stake;
            }
            for (int i = 0; i < 3; i++)
            {
                if (_feltBets.ColumnBets[i] > 0) _feltBets.ColumnBets[i] = stake;
            }
            for (int i = 0; i < 3; i++)
            {
                if (_feltBets.DozenBets[i] > 0) _feltBets.DozenBets[i] = stake;
            }
            if (_feltBets.BetLow1_18 > 0) _feltBets.BetLow1_18 = stake;
            if (_feltBets.BetHigh19_36 > 0) _feltBets.BetHigh19_36 = stake;
            if (_feltBets.BetEven > 0) _feltBets.BetEven = stake;
            if (_feltBets.BetOdd > 0) _feltBets.BetOdd = stake;
            if (_feltBets.BetRed > 0) _feltBets.BetRed = stake;
            if (_feltBets.BetBlack > 0) _feltBets.BetBlack = stake;
        }

        /// <summary>
        /// Numbers outside 0–36 return 0, and so does any type not listed, including None.
        /// </summary>
        private int GetBetAmount(CasinoBetType type, int targetNumber)
        {
            switch (type)
            {
                case CasinoBetType.StraightNumber: return (targetNumber >= 0 && targetNumber <= 36) ? _feltBets.NumberBets[targetNumber] : 0;
                case CasinoBetType.Column1: return _feltBets.ColumnBets[0];
                case CasinoBetType.Column2: return _feltBets.ColumnBets[1];
                case CasinoBetType.Column3: return _feltBets.ColumnBets[2];
                case CasinoBetType.Dozen1_12: return _feltBets.DozenBets[0];
                case CasinoBetType.Dozen13_24: return _feltBets.DozenBets[1];
                case CasinoBetType.Dozen25_36: return _feltBets.DozenBets[2];
                case CasinoBetType.Low1_18: return _feltBets.BetLow1_18;
                case CasinoBetType.High19_36: return _feltBets.BetHigh19_36;
                case CasinoBetType.Even: return _feltBets.BetEven;
                case CasinoBetType.Odd: return _feltBets.BetOdd;
                case CasinoBetType.Red: return _feltBets.BetRed;
                case CasinoBetType.Black: return _feltBets.BetBlack;
                default: return 0;
            }
        }

        /// <summary>
        /// Negative amounts become 0, and a number outside 0–36 changes nothing. Any change disarms
        /// the spin confirmation so the new bet must be confirmed again.
        /// </summary>
        private void SetBetAmount(CasinoBetType type, int targetNumber, int amount)
        {
            amount = Math.Max(0, amount);
            switch (type)
            {
                case CasinoBetType.StraightNumber: if (targetNumber >= 0 && targetNumber <= 36) _feltBets.NumberBets[targetNumber] = amount; break;
                case CasinoBetType.Column1: _feltBets.ColumnBets[0] = amount; break;
                case CasinoBetType.Column2: _feltBets.ColumnBets[1] = amount; break;
                case CasinoBetType.Column3: _feltBets.ColumnBets[2] = amount; break;
                case CasinoBetType.Dozen1_12: _feltBets.DozenBets[0] = amount; break;
                case CasinoBetType.Dozen13_24: _feltBets.DozenBets[1] = amount; break;
                case CasinoBetType.Dozen25_36: _feltBets.DozenBets[2] = amount; break;
                case CasinoBetType.Low1_18: _feltBets.BetLow1_18 = amount; break;
                case CasinoBetType.High19_36: _feltBets.BetHigh19_36 = amount; break;
                case CasinoBetType.Even: _feltBets.BetEven = amount; break;
                case CasinoBetType.Odd: _feltBets.BetOdd = amount; break;
                case CasinoBetType.Red: _feltBets.BetRed = amount; break;
                case CasinoBetType.Black: _feltBets.BetBlack = amount; break;
            }
            _confirmSpinPending = false;
        }

        /// <summary>
        /// Amounts of 1000 and above are shown in thousands with one decimal: 1500 shows "$1.5k",
        /// and 999 shows "$999".
        /// </summary>
        private void DrawChipBadge(Rect cellRect, int amount)
        {
            float bw = 28f, bh = 15f;
            Rect badgeRect = new Rect(cellRect.xMax - bw - 1f, cellRect.yMax - bh - 1f, bw, bh);
            GUIHelper.DrawRect(badgeRect, new Color(0.08f, 0.12f, 0.22f, 0.95f));
            GUIHelper.DrawBorder(badgeRect, new Color(1f, 0.85f, 0.25f, 0.95f), 1);
            string val = amount >= 1000 ? $"${(amount / 1000f):F1}k" : $"${amount}";
            GUI.Label(badgeRect, val, _feltBadgeStyle);
        }

        private void DrawLifeBadge(Rect cellRect)
        {
            float bw = 24f, bh = 15f;
            Rect badgeRect = new Rect(cellRect.x + 1f, cellRect.y + 1f, bw, bh);
            // Brightness swings between 0.6 and 1.0 of the base red, in step with the pulsing
            // buttons.
            float pulse = 0.8f + Mathf.Sin(Time.unscaledTime * 8f) * 0.2f;
            GUIHelper.DrawRect(badgeRect, new Color(0.9f * pulse, 0.1f * pulse, 0.15f * pulse, 0.95f));
            GUIHelper.DrawBorder(badgeRect, Color.white, 1);
            GUI.Label(badgeRect, "☠", _feltBadgeStyle);
        }

        /// <summary>
        /// The item icon goes in the cell's bottom-left corner. A parcel glyph shows when the icon
        /// has no texture.
        /// </summary>
        private void DrawItemBadge(Rect cellRect, ItemIndex item)
        {
            Rect ibr = new Rect(cellRect.x + 2f, cellRect.yMax - 18f, 16f, 16f);
            var (icon, tex, uv) = ItemPoolHelper.ResolveIcon(PickupCatalog.FindPickupIndex(item), null);
            if (tex != null)
            {
                GUI.DrawTextureWithTexCoords(ibr, tex, uv);
            }
            else
            {
                GUI.Label(ibr, "📦", _feltBadgeStyle);
            }
        }

        /// <summary>
        /// Removes every chip, the life token and the item bet, leaves both placement modes and
        /// disarms the confirmation. The chip denomination and the selected item are kept.
        /// </summary>
        private void ClearAllBets()
        {
            _feltBets.Clear();
            _isLifeBetPlaced = false;
            _lifeBetType = CasinoBetType.None;
            _lifeBetTarget = 0;
            _isItemBetActive = false;
            _confirmSpinPending = false;
            _isPlacingLifeBet = false;
            _isPlacingItemBet = false;
            PlaySound("Play_UI_menuClick");
        }
    }
}
