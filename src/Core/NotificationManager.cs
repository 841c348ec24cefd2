/*
 * Turns message text into notification entries, keeps them in a run archive plus a short list of
 * timed toasts, and carries them from server to clients over a custom HLAPI message. A caller uses
 * BroadcastNotification on the server or AddNotification for local-only entries; both pick a
 * category, colour and initiator from the text and then go through AddNotificationLocal.
 * AddNotificationLocal drops near-duplicates, appends to the archive, starts a toast and raises
 * the events. Archive and toast lists are shared static state guarded by one lock. Readers take
 * snapshots, and a per-frame caller ticks toasts through UpdateActiveToasts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Networking;   // для HLAPI
using ItemRoulette;
using ItemRoulette.Core;
using ItemRoulette.Hooks;
using RoR2;
using RoR2.Networking;
using MessageBase = UnityEngine.Networking.MessageBase;
using NetworkReader = UnityEngine.Networking.NetworkReader;
using NetworkWriter = UnityEngine.Networking.NetworkWriter;

namespace ItemRoulette.Core
{
    /// <summary>
    /// Единая сущность записи уведомления (записи в архиве/тосте)
    /// </summary>
    public class NotificationEntry
    {
        /// <summary>
        /// A fresh GUID in "N" form (32 hex digits, no hyphens), so even two entries with identical
        /// text have distinct ids.
        /// </summary>
        public string Id { get; } = Guid.NewGuid().ToString("N");
        public string Message { get; set; } = "";
        public string PlainText { get; set; } = "";
        public Color AccentColor { get; set; } = Color.white;
        public NotificationCategory Category { get; set; } = NotificationCategory.General;
        public int StageNumber { get; set; } = 1;
        /// <summary>
        /// This default only survives the parameterless constructor; the full constructor replaces
        /// it with the localized stage string.
        /// </summary>
        public string StageFormatted { get; set; } = "Этап 1";
        public string TimeFormatted { get; set; } = "00:00";
        public float RunTimeSeconds { get; set; }
        public string Initiator { get; set; } = "";
        public DateTime RealTime { get; set; } = DateTime.Now;

        public NotificationEntry() { }

        /// <summary>
        /// Callers in this class reject blank text before reaching here; a null message would make
        /// Regex.Replace throw.
        /// </summary>
        public NotificationEntry(string message, Color accentColor, NotificationCategory category, int stage, float runTime, string initiator = null)
        {
            // Убираем спрайты из сообщения; PlainText дополнительно очищается от всех тегов.
            Message = System.Text.RegularExpressions.Regex.Replace(message, @"<sprite\b[^>]*>", string.Empty).Trim();
            // Non-greedy tag removal, e.g. "<color=#FF0000>Hi</color>" becomes "Hi"; runs on the
            // already sprite-free Message.
            PlainText = System.Text.RegularExpressions.Regex.Replace(Message, @"<.*?>", string.Empty).Trim();
            AccentColor = accentColor;
            Category = category;
            // Stage 0 or negative is raised to 1 so the stage label never shows a non-positive
            // number.
            StageNumber = Mathf.Max(1, stage);
            StageFormatted = Localization.FormatToken("ITEMROULETTE_STAGE_FORMAT", StageNumber);
            RunTimeSeconds = Mathf.Max(0f, runTime);
            // Uses the original message, not the stripped one; a non-blank explicit initiator wins
            // over name detection.
            Initiator = NotificationManager.DetectInitiator(message, initiator);

            // Example: 125.7 s gives 2 minutes and 5 seconds, "02:05"; past 99 minutes D2 just
            // widens, 6000 s gives "100:00".
            int minutes = Mathf.FloorToInt(RunTimeSeconds / 60f);
            int seconds = Mathf.FloorToInt(RunTimeSeconds % 60f);
            TimeFormatted = $"{minutes:D2}:{seconds:D2}";
            // Wall-clock time when this object is built, so for an entry received over the network
            // it is the receiver's local time.
            RealTime = DateTime.Now;
        }
    }

    /// <summary>
    /// Активный тост с оффсетом анимации и временем жизни
    /// </summary>
    public class ActiveToast
    {
        public NotificationEntry Entry { get; set; }
        public float TimeRemaining { get; set; }
        public float TotalDuration { get; set; }
        public float SlideOffset { get; set; }

        public ActiveToast(NotificationEntry entry, float duration = 5.0f)
        {
            Entry = entry;
            TotalDuration = duration;
            TimeRemaining = duration;
            // Starts the toast 40 units up; UpdateActiveToasts eases this value toward 0 to slide
            // it into place.
            SlideOffset = -40f; // Стартовый сдвиг анимации сверху вниз
        }

        public float Alpha
        {
            get
            {
                if (TimeRemaining <= 0) return 0f;
                // Fade-in is checked before fade-out. With a 5 s toast, 4.9 s remaining gives
                // elapsed 0.1 and alpha 0.4. At 0.2 s remaining, alpha is 0.2/0.5 = 0.4.
                float elapsed = TotalDuration - TimeRemaining;
                if (elapsed < 0.25f) return Mathf.Clamp01(elapsed / 0.25f); // Появление
                if (TimeRemaining < 0.5f) return Mathf.Clamp01(TimeRemaining / 0.5f); // Исчезновение
                return 1.0f; // Полная непрозрачность
            }
        }
    }

    // HLAPI NetworkMessage implementation for notifications
    public class NotificationNetMessage : MessageBase
    {
        /// <summary>
        /// Colour travels as three floats without alpha; the receiver rebuilds it with alpha 1.
        /// </summary>
        public string text = "";
        public float r = 1f;
        public float g = 1f;
        public float b = 1f;
        public byte category = 0;
        public int stage = 1;
        public float runTime = 0f;
        public string initiator = "";

        /// <summary>
        /// Field order here must match Deserialize exactly, since the reader consumes values
        /// positionally.
        /// </summary>
        public override void Serialize(NetworkWriter writer)
        {
            writer.Write(text);
            writer.Write(r);
            writer.Write(g);
            writer.Write(b);
            writer.Write(category);
            writer.WritePackedUInt32((uint)stage);
            writer.Write(runTime);
            // A null initiator is written as an empty string so the reader always finds a string
            // in this slot.
            writer.Write(initiator ?? "");
        }

        public override void Deserialize(NetworkReader reader)
        {
            text = reader.ReadString();
            r = reader.ReadSingle();
            g = reader.ReadSingle();
            b = reader.ReadSingle();
            category = reader.ReadByte();
            stage = (int)reader.ReadPackedUInt32();
            runTime = reader.ReadSingle();
            initiator = reader.ReadString();
        }
    }

    /// <summary>
    /// Центральный контроллер очереди и архива уведомлений
    /// </summary>
    public static class NotificationManager
    {
        /// <summary>
        /// Must differ from other custom message ids on the same connection, such as the 10077 used
        /// by NetworkHelper for tag messages.
        /// </summary>
        public const short NotificationMsgType = 10087;

        private static readonly List<NotificationEntry> _archive = new List<NotificationEntry>();
        private static readonly List<ActiveToast> _activeToasts = new List<ActiveToast>();
        private static readonly object _lock = new object();
        /// <summary>
        /// Remembers which NetworkClient already has the handler, so repeated hooks skip it, while
        /// a new client object gets registered again.
        /// </summary>
        private static NetworkClient _clientWithHandler;

        public static event Action<NotificationEntry> OnNotificationAdded;
        public static event Action OnArchiveChanged;

        /// <summary>
        /// Each call adds another set of subscriptions, so this is meant to run once. A run start
        /// both clears the archive and re-registers the handler.
        /// </summary>
        public static void Init()
        {
            // Сброс архива при запуске нового рана
            Run.onRunStartGlobal += _ => ClearArchive();
            Run.onRunDestroyGlobal += _ => ClearArchive();

            // Регистрируем клиентский обработчик при запуске клиента (срабатывает всегда при присоединении)
            NetworkManagerSystem.onStartClientGlobal += _ => EnsureClientHandlerRegistered();

            // Устойчивая повторная регистрация на start run/stage для случаев пропуска клиентского хука
            Run.onRunStartGlobal += _ => EnsureClientHandlerRegistered();
            Stage.onStageStartGlobal += _ => EnsureClientHandlerRegistered();
        }

        /// <summary>
        /// Регистрирует HLAPI сетевой обработчик на клиенте (идемпотентно)
        /// </summary>
        public static void EnsureClientHandlerRegistered()
        {
            try
            {
                // Only NetworkManager.singleton's client is covered; with no singleton or no
                // client nothing is registered and the next hook tries again.
                var client = NetworkManager.singleton != null ? NetworkManager.singleton.client : null;
                if (client != null && client != _clientWithHandler)
                {
                    // Вызываем без проверки (переназначение обработчика, который уже есть или не обязан быть)
                    client.RegisterHandler(NotificationMsgType, OnClientReceiveNotification);
                    _clientWithHandler = client;
                }
            }
            catch (Exception ex)
            {
                Debug.LogWarning($"[ItemRoulette] Failed to register client NotificationMsg handler: {ex}");
            }
        }

        private static void OnClientReceiveNotification(NetworkMessage netMsg)
        {
            // A host already added the entry locally in BroadcastNotification, and SendToAll also
            // reaches the host's own client, so handling it here would duplicate it.
            if (NetworkServer.active) return; // Локальный хост обрабатывает сообщение напрямую, чтобы не дублировать

            try
            {
                var msg = netMsg.ReadMessage<NotificationNetMessage>();
                if (msg != null && !string.IsNullOrWhiteSpace(msg.text))
                {
                    Color color = new Color(msg.r, msg.g, msg.b, 1f);
                    // The byte is cast straight back to the enum with no range check, so unknown
                    // values pass through as they are.
                    NotificationCategory cat = (NotificationCategory)msg.category;
                    
                    // The server-chosen colour and category are used as-is, with no re-detection.
                    // The initiator sent by the server is non-blank, so the client keeps it
                    // instead of matching names itself.
                    var entry = new NotificationEntry(msg.text, color, cat, msg.stage, msg.runTime, msg.initiator);
                    AddNotificationLocal(entry);
                }
            }
            catch (Exception ex)
            {
                Debug.LogWarning($"[ItemRoulette] Exception handling NotificationNetMessage: {ex}");
            }
        }

        /// <summary>
        /// Рассылает уведомление всем игрокам (Сервер -> Всем клиентам через HLAPI и локально)
        /// </summary>
        public static void BroadcastNotification(string message, Color? customColor = null, NotificationCategory? customCategory = null, string initiator = null)
        {
            if (string.IsNullOrWhiteSpace(message)) return;

            // Stage is cleared stages plus one, e.g. after clearing two stages this is 3. Without
            // a run it is stage 1 at 0 s.
            int currentStage = Run.instance != null ? Run.instance.stageClearCount + 1 : 1;
            float currentTime = Run.instance != null ? Run.instance.GetRunStopwatch() : 0f;

            // Определяем категорию и цвет автоматически, если не заданы
            var detected = DetectCategoryAndColor(message);
            // Detection always runs, but an explicit category or colour overrides each part
            // independently.
            NotificationCategory cat = customCategory ?? detected.category;
            Color color = customColor ?? detected.color;
            string init = DetectInitiator(message, initiator);

            var entry = new NotificationEntry(message, color, cat, currentStage, currentTime, init);

            if (NetworkServer.active)
            {
                try
                {
                    // Sends entry.Message, which already has sprite tags removed, rather than the
                    // raw input.
                    var msg = new NotificationNetMessage
                    {
                        text = entry.Message,
                        r = color.r,
                        g = color.g,
                        b = color.b,
                        category = (byte)cat,
                        stage = currentStage,
                        runTime = currentTime,
                        initiator = init
                    };

                    // Server-only path; clients calling BroadcastNotification just get a local
                    // entry.
                    NetworkServer.SendToAll(NotificationMsgType, msg);
                }
                catch (Exception ex)
                {
                    Debug.LogWarning($"[ItemRoulette] Exception broadcasting NotificationNetMessage: {ex}");
                }
            }

            // Всегда добавляем локально (на сервере или соло)
            AddNotificationLocal(entry);
        }

        /// <summary>
        /// Добавляет уведомление только локально (без рассылки по сети)
        /// </summary>
        public static void AddNotification(string message, Color? customColor = null, NotificationCategory? customCategory = null, string initiator = null)
        {
            // Same entry building as BroadcastNotification without any network send, so other
            // players never see it.
            if (string.IsNullOrWhiteSpace(message)) return;

            int currentStage = Run.instance != null ? Run.instance.stageClearCount + 1 : 1;
            float currentTime = Run.instance != null ? Run.instance.GetRunStopwatch() : 0f;

            var detected = DetectCategoryAndColor(message);
            NotificationCategory cat = customCategory ?? detected.category;
            Color color = customColor ?? detected.color;
            string init = DetectInitiator(message, initiator);

            var entry = new NotificationEntry(message, color, cat, currentStage, currentTime, init);
            AddNotificationLocal(entry);
        }

        private static void AddNotificationLocal(NotificationEntry entry)
        {
            lock (_lock)
            {
                // Анти-дубликат в очень короткий период (окно 1 секунда)
                if (_archive.Count > 0)
                {
                    // Only the newest entry is compared. Repeats of A at 10.2 s and 10.9 s drop
                    // the second, while 10.2 s and 11.3 s keep both. A, B, A is always kept. A
                    // dropped entry gets no toast and raises no events.
                    var last = _archive[_archive.Count - 1];
                    if (string.Equals(last.Message, entry.Message, StringComparison.Ordinal) &&
                        Mathf.Abs(last.RunTimeSeconds - entry.RunTimeSeconds) < 1.0f)
                    {
                        return;
                    }
                }

                // The archive grows without limit until ClearArchive runs on run start or run
                // destroy.
                _archive.Add(entry);

                // Создаем и добавляем активный тост
                var toast = new ActiveToast(entry, 5.0f);
                _activeToasts.Add(toast);

                // Вытесняем лишние тосты, если их больше 4
                if (_activeToasts.Count > 4)
                {
                    // With 5 toasts, diff is 1, so the oldest has its time cut to at most 0.4 s.
                    // That puts it in the fade-out window, and it leaves on a later update.
                    // Meanwhile the list can briefly hold more than 4.
                    int diff = _activeToasts.Count - 4;
                    for (int i = 0; i < diff; i++)
                    {
                        _activeToasts[i].TimeRemaining = Mathf.Min(_activeToasts[i].TimeRemaining, 0.4f);
                    }
                }
            }

            // Events fire after the lock is released, so handlers run without holding _lock. If
            // the first handler throws, OnArchiveChanged is skipped for this entry.
            try
            {
                OnNotificationAdded?.Invoke(entry);
                OnArchiveChanged?.Invoke();
            }
            catch (Exception ex)
            {
                UnityEngine.Debug.LogWarning($"[ItemRoulette] Exception in notification event handler: {ex}");
            }
        }

        /// <summary>
        /// Очистка журнала и активных тостов
        /// </summary>
        public static void ClearArchive()
        {
            // Toasts are cleared together with the archive, so nothing from a previous run stays
            // on screen.
            lock (_lock)
            {
                _archive.Clear();
                _activeToasts.Clear();
            }

            try
            {
                OnArchiveChanged?.Invoke();
            }
            catch { }
        }

        /// <summary>
        /// Снэпшот копии архива уведомлений
        /// </summary>
        public static List<NotificationEntry> GetArchiveSnapshot()
        {
            lock (_lock)
            {
                // New list, same entry objects; callers can iterate it while notifications keep
                // arriving.
                return new List<NotificationEntry>(_archive);
            }
        }

        public static List<ActiveToast> GetActiveToastsSnapshot()
        {
            lock (_lock)
            {
                // The toast objects are shared, so values read from the snapshot still change as
                // UpdateActiveToasts ticks them.
                return new List<ActiveToast>(_activeToasts);
            }
        }

        public static void UpdateActiveToasts(float deltaTime)
        {
            lock (_lock)
            {
                // Walks backwards so RemoveAt does not shift unvisited items and skip one.
                for (int i = _activeToasts.Count - 1; i >= 0; i--)
                {
                    var toast = _activeToasts[i];
                    toast.TimeRemaining -= deltaTime;
                    // Mathf.Lerp clamps t to 1. At 60 fps t is about 0.233, so -40 moves to about
                    // -30.7 on the first frame.
                    toast.SlideOffset = Mathf.Lerp(toast.SlideOffset, 0f, deltaTime * 14f);

                    if (toast.TimeRemaining <= 0)
                    {
                        _activeToasts.RemoveAt(i);
                    }
                }
            }
        }

        /// <summary>
        /// Автоматическое определение категории и акцентного цвета по содержимому текста
        /// </summary>
        public static (NotificationCategory category, Color color) DetectCategoryAndColor(string message)
        {
            if (string.IsNullOrEmpty(message))
                return (NotificationCategory.General, Color.white);

            // Checks run on the raw uppercased text, tags included, and the first matching group
            // wins. For example, "CHAOS JACKPOT" is Chaos, not Casino. Matching is by substring,
            // so a key like "BET" also matches inside longer words.
            string plain = message.ToUpperInvariant();

            // 1. Категория хаоса
            if (plain.Contains("ХАОС") || plain.Contains("CHAOS") || plain.Contains("УДАЧ") || plain.Contains("FORTUNE") ||
                plain.Contains("БЕДСТВИ") || plain.Contains("CALAMITY") || plain.Contains("АНОМАЛИ") || plain.Contains("ANOMALY"))
            {
                // Если есть слова о предметах / негативном опыте - красный, иначе зеленый.
                var color = new Color(0.30f, 0.88f, 0.50f); // Зеленый
                // Negative words inside a chaos message switch the default green to red.
                if (plain.Contains("БЕДСТВИ") || plain.Contains("CALAMITY") || plain.Contains("ОТРИЦАТ") || plain.Contains("BAD") ||
                    plain.Contains("УНИЧТОЖ") || plain.Contains("КОРРОЗИ") || plain.Contains("CORROSION"))
                {
                    color = new Color(0.95f, 0.35f, 0.35f); // Красный
                }
                return (NotificationCategory.Chaos, color);
            }

            // 2. Категория казино
            if (plain.Contains("КАЗИНО") || plain.Contains("CASINO") || plain.Contains("СТАВК") || plain.Contains("BET") ||
                plain.Contains("ДЖЕКПОТ") || plain.Contains("JACKPOT") || plain.Contains("ЗЕРО") || plain.Contains("ZERO"))
            {
                var color = new Color(1.0f, 0.82f, 0.20f); // Золотистый
                // Смерть в казино
                if (plain.Contains("ЖИЗН") || plain.Contains("LIFE") || plain.Contains("СМЕРТ") || plain.Contains("DEAD"))
                {
                    color = new Color(1.0f, 0.35f, 0.4f); // Тёплый красно-розовый
                }
                return (NotificationCategory.Casino, color);
            }

            // 3. Кукла удачи (рулетка)
            if (plain.Contains("[РУЛЕТКА]") || plain.Contains("[ROULETTE]") || plain.Contains("КУКЛА УДАЧИ") || plain.Contains("CHANCE DOLL"))
            {
                var color = new Color(0.35f, 0.85f, 1.0f); // Голубой
                
                // Попробуем найти цвет из rich text тега <color=#...>
                var matchColor = System.Text.RegularExpressions.Regex.Match(message, @"<color=(#[0-9A-Fa-f]{6})>");
                if (matchColor.Success && ColorUtility.TryParseHtmlString(matchColor.Groups[1].Value, out Color parsed))
                {
                    color = parsed;
                }
                
                return (NotificationCategory.Roulette, color);
            }

            // 4. Награды, Пилоны, Боссы, Сундуки, Кампании
            if (plain.Contains("НАГРАД") || plain.Contains("REWARD") || plain.Contains("БОСС") || plain.Contains("BOSS") ||
                plain.Contains("ПИЛОН") || plain.Contains("PYLON") || plain.Contains("БЕЗДН") || plain.Contains("VOID") ||
                plain.Contains("СНАРЯЖЕН") || plain.Contains("EQUIPMENT") || plain.Contains("СУНДУК") || plain.Contains("CHEST") ||
                plain.Contains("ЛУНН") || plain.Contains("LUNAR") || plain.Contains("КРУТК") || plain.Contains("SPIN"))
            {
                var color = new Color(1.0f, 0.85f, 0.25f); // Ярко-золотой
                // Void takes precedence over boss, and boss over lunar; other reward texts keep
                // the bright gold.
                if (plain.Contains("БЕЗДН") || plain.Contains("VOID"))
                    color = new Color(0.75f, 0.45f, 1.0f); // Пурпурный
                else if (plain.Contains("БОСС") || plain.Contains("BOSS"))
                    color = new Color(1.0f, 0.88f, 0.25f); // Золотой
                else if (plain.Contains("ЛУНН") || plain.Contains("LUNAR"))
                    color = new Color(0.35f, 0.85f, 1.0f); // Лунно-синий
                
                return (NotificationCategory.Reward, color);
            }

            // 5. Проверка на пользовательский тег <color=#...> внутри сообщения
            var match = System.Text.RegularExpressions.Regex.Match(message, @"<color=(#[0-9A-Fa-f]{6})>");
            // Reached only when no keyword group matched; an embedded colour tag then sets the
            // General colour.
            if (match.Success && ColorUtility.TryParseHtmlString(match.Groups[1].Value, out Color c))
            {
                return (NotificationCategory.General, c);
            }

            return (NotificationCategory.General, new Color(0.85f, 0.88f, 0.95f)); // Светлый нейтральный
        }

        /// <summary>
        /// Определение игрока-инициатора события по имени в сообщении
        /// </summary>
        public static string DetectInitiator(string message, string explicitInitiator = null)
        {
            // An explicit initiator is returned trimmed, with no check against the message.
            if (!string.IsNullOrWhiteSpace(explicitInitiator))
                return explicitInitiator.Trim();

            // Empty text falls back to the localized server label.
            if (string.IsNullOrEmpty(message))
                return Localization.Get("ITEMROULETTE_INITIATOR_SERVER");

            try
            {
                // 1) Ищем имена всех активных игроков в текущей игре
                if (PlayerCharacterMasterController.instances != null)
                {
                    foreach (var p in PlayerCharacterMasterController.instances)
                    {
                        if (p == null) continue;

                        string name = p.networkUser != null ? p.networkUser.userName : null;
                        if (string.IsNullOrWhiteSpace(name) && p.master != null)
                        {
                            name = PlayerUtil.GetMasterDisplayName(p.master);
                        }

                        // Names shorter than two characters are skipped so a single letter cannot
                        // match almost any message. The first player in instance order whose name
                        // appears wins.
                        if (!string.IsNullOrWhiteSpace(name) && name.Length >= 2)
                        {
                            if (message.IndexOf(name, StringComparison.OrdinalIgnoreCase) >= 0)
                            {
                                return name;
                            }
                        }
                    }
                }
            }
            catch { }

            // 2) Фолбэк: имя текущего локального игрока, если его имя есть в сообщении
            try 
            {
                // Second pass runs if the player scan found nothing or threw; it checks only the
                // local player's display name.
                var local = PlayerUtil.GetLocalMaster();
                if (local != null)
                {
                    string localName = PlayerUtil.GetMasterDisplayName(local);
                    if (!string.IsNullOrWhiteSpace(localName) && message.IndexOf(localName, StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        return localName;
                    }
                }
            }
            catch { }

            // When no name is found, the initiator is the localized server label, which is never
            // empty for this non-empty token.
            return Localization.Get("ITEMROULETTE_INITIATOR_SERVER");
        }
    }
}
