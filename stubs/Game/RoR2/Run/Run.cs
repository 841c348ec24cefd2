// Stand-in for the game's run and stage flow (Run, Stage, scenes, teleporter, global events,
// pause, application object, sounds, chat and pickup notifications). StandIn.GameRun drives it.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;

namespace RoR2
{
    /// <summary>
    /// Singleton instances and static events, raised through internal methods and cleared on a
    /// world reset, stand for the run, stage and teleporter; the run's stopwatch advances only
    /// while no pause screen is open.
    /// </summary>
    public class Run : NetworkBehaviour
    {
        public static Run instance { get; private set; }
        public static event Action<Run> onRunStartGlobal, onRunDestroyGlobal;
        public const float baseGravity = -30f;

        static Run() => StandIn.World.OnReset += () => { instance = null; onRunStartGlobal = null; onRunDestroyGlobal = null; };

        public ulong seed;
        public Xoroshiro128Plus runRng, stageRng;
        public int stageClearCount;
        private float _stopwatch;

        public int participatingPlayerCount => PlayerCharacterMasterController.instances.Count;
        /// <summary>
        /// 1 + seconds/300 + 0.5 per cleared stage (600 s after two stages gives 1 + 2 + 1 = 4), a
        /// simpler curve than the game's, which also weighs player count and the chosen difficulty.
        /// </summary>
        public float difficultyCoefficient => 1f + _stopwatch / 300f + 0.5f * stageClearCount;
        public float GetRunStopwatch() => _stopwatch;
        public int GetDifficultyScaledCost(int baseCost) => (int)(baseCost * MathF.Pow(difficultyCoefficient, 1.25f));

        public List<PickupIndex> availableTier1DropList = new List<PickupIndex>(), availableTier2DropList = new List<PickupIndex>(),
            availableTier3DropList = new List<PickupIndex>(), availableBossDropList = new List<PickupIndex>(),
            availableLunarItemDropList = new List<PickupIndex>(), availableLunarEquipmentDropList = new List<PickupIndex>(),
            availableEquipmentDropList = new List<PickupIndex>(), availableVoidTier1DropList = new List<PickupIndex>(),
            availableVoidTier2DropList = new List<PickupIndex>(), availableVoidTier3DropList = new List<PickupIndex>(),
            availableVoidBossDropList = new List<PickupIndex>(), availableHexTierDropList = new List<PickupIndex>();

        private void Awake() => instance = this;
        private void Update() { if (!PauseManager.isPaused) _stopwatch += Time.deltaTime; }

        private void OnDestroy()
        {
            if (instance != this) return;
            onRunDestroyGlobal?.Invoke(this);
            instance = null;
        }

        /// <summary>Fills the drop lists from the item and equipment catalogs.</summary>
        internal void BuildDropLists()
        {
            for (ItemIndex i = 0; (int)i < ItemCatalog.itemCount; i++)
            {
                var def = ItemCatalog.GetItemDef(i);
                if (def == null || def.hidden) continue;
                List<PickupIndex> list = def.tier switch
                {
                    ItemTier.Tier1 => availableTier1DropList, ItemTier.Tier2 => availableTier2DropList, ItemTier.Tier3 => availableTier3DropList,
                    ItemTier.Boss => availableBossDropList, ItemTier.Lunar => availableLunarItemDropList,
                    ItemTier.VoidTier1 => availableVoidTier1DropList, ItemTier.VoidTier2 => availableVoidTier2DropList,
                    ItemTier.VoidTier3 => availableVoidTier3DropList, ItemTier.VoidBoss => availableVoidBossDropList,
                    (ItemTier)13 => availableHexTierDropList, _ => null
                };
                list?.Add(PickupCatalog.FindPickupIndex(i));
            }
            foreach (var e in EquipmentCatalog.allEquipment)
            {
                var def = EquipmentCatalog.GetEquipmentDef(e);
                if (def != null && def.canDrop) (def.isLunar ? availableLunarEquipmentDropList : availableEquipmentDropList).Add(PickupCatalog.FindPickupIndex(e));
            }
        }

        internal void BeginStage() => stageRng = new Xoroshiro128Plus(runRng.nextUlong);
        internal static void RaiseRunStart(Run run) => onRunStartGlobal?.Invoke(run);
    }

    public class Stage : MonoBehaviour
    {
        public static Stage instance { get; private set; }
        public static event Action<Stage> onStageStartGlobal, onServerStageComplete;
        public float entryDifficultyCoefficient;
        public SceneDef sceneDef;

        static Stage() => StandIn.World.OnReset += () => { instance = null; onStageStartGlobal = null; onServerStageComplete = null; };

        private void Awake() => instance = this;
        private void OnDestroy() { if (instance == this) instance = null; }
        internal static void RaiseStart(Stage s) => onStageStartGlobal?.Invoke(s);
        internal static void RaiseComplete(Stage s) => onServerStageComplete?.Invoke(s);
    }

    public class SceneExitController : MonoBehaviour
    {
        public static event Action<SceneExitController> onBeginExit;
        static SceneExitController() => StandIn.World.OnReset += () => onBeginExit = null;
        internal void BeginExit() => onBeginExit?.Invoke(this);
    }

    public class SceneDef
    {
        public string baseSceneName;
    }

    public static class SceneCatalog
    {
        /// <summary>
        /// Builds a new def from the active scene's name on each call and is never null, unlike the
        /// game, which returns its catalog's entry for the scene.
        /// </summary>
        public static SceneDef GetSceneDefForCurrentScene() => new SceneDef { baseSceneName = SceneManager.GetActiveScene().name };
    }

    /// <summary>xoroshiro128+ (public-domain generator by Blackman and Vigna), seeded through splitmix64.</summary>
    public class Xoroshiro128Plus
    {
        private ulong _s0, _s1;

        public Xoroshiro128Plus(ulong seed)
        {
            _s0 = SplitMix(ref seed);
            _s1 = SplitMix(ref seed);
        }

        private static ulong SplitMix(ref ulong x)
        {
            ulong z = x += 0x9E3779B97F4A7C15UL;
            z = (z ^ (z >> 30)) * 0xBF58476D1CE4E5B9UL;
            z = (z ^ (z >> 27)) * 0x94D049BB133111EBUL;
            return z ^ (z >> 31);
        }

        private static ulong Rotl(ulong x, int k) => (x << k) | (x >> (64 - k));

        public ulong nextUlong
        {
            get
            {
                ulong s0 = _s0, s1 = _s1, result = s0 + s1;
                s1 ^= s0;
                _s0 = Rotl(s0, 24) ^ s1 ^ (s1 << 16);
                _s1 = Rotl(s1, 37);
                return result;
            }
        }

        public float nextNormalizedFloat => (nextUlong >> 40) * (1f / (1 << 24));
        public float RangeFloat(float minInclusive, float maxExclusive) => minInclusive + (maxExclusive - minInclusive) * nextNormalizedFloat;

        public int RangeInt(int minInclusive, int maxExclusive)
        {
            if (maxExclusive <= minInclusive) return minInclusive;
            return minInclusive + (int)(nextUlong % (ulong)((long)maxExclusive - minInclusive));
        }
    }

    public class RoR2Application : MonoBehaviour
    {
        private static RoR2Application _instance;

        public static RoR2Application instance
        {
            get
            {
                if (_instance == null)
                {
                    var go = new GameObject("RoR2Application");
                    DontDestroyOnLoad(go);
                    _instance = go.AddComponent<RoR2Application>();
                    go.AddComponent<UI.MPEventSystem>();
                }
                return _instance;
            }
        }

        public static bool isInMultiPlayer => NetworkUser.readOnlyInstancesList.Count > 1 || (!NetworkServer.active && ClientScene.readyConnection != null);
        public static bool isInSinglePlayer => NetworkServer.active && !isInMultiPlayer;

        static RoR2Application() => StandIn.World.OnReset += () => _instance = null;

        private void Update()
        {
            if (Run.instance != null && Input.GetKeyDown(KeyCode.Escape)) PauseManager.TogglePauseScreen();
        }
    }

    public static class PauseManager
    {
        public static bool isPaused => UI.PauseScreenController.instancesList.Count > 0;

        public static void TogglePauseScreen() => On.RoR2.PauseManager.Chain_TogglePauseScreen(static () => Toggle(false))();

        public static void OpenMinimalPauseScreen() => On.RoR2.PauseManager.Chain_OpenMinimalPauseScreen(static () => { if (!isPaused) Toggle(true); })();

        private static void Toggle(bool minimal)
        {
            if (isPaused) foreach (var screen in UI.PauseScreenController.instancesList.ToArray()) Object.DestroyImmediate(screen.gameObject);
            else UI.PauseScreenController.InstantiatePauseScreen(minimal);
        }
    }

    public class GameOverController : MonoBehaviour
    {
        public static GameOverController instance { get; private set; }
        static GameOverController() => StandIn.World.OnReset += () => instance = null;
        private void OnEnable() => instance = this;
        private void OnDisable() { if (instance == this) instance = null; }
    }

    public static class GlobalEventManager
    {
        public static event Action<DamageReport> onCharacterDeathServer;
        public static event Action<CharacterBody> onCharacterLevelUp;
        static GlobalEventManager() => StandIn.World.OnReset += () => { onCharacterDeathServer = null; onCharacterLevelUp = null; };
        internal static void RaiseDeath(DamageReport report) => onCharacterDeathServer?.Invoke(report);
        internal static void RaiseLevelUp(CharacterBody body) => onCharacterLevelUp?.Invoke(body);
    }

    public class DamageReport
    {
        public CharacterBody victimBody;
        public CharacterMaster attackerMaster;
    }

    public class TeleporterInteraction : MonoBehaviour
    {
        public static TeleporterInteraction instance { get; private set; }
        public static event Action<TeleporterInteraction> onTeleporterChargedGlobal;
        public int shrineBonusStacks;
        public bool isCharged;

        static TeleporterInteraction() => StandIn.World.OnReset += () => { instance = null; onTeleporterChargedGlobal = null; };
        private void Awake() => instance = this;
        private void OnDestroy() { if (instance == this) instance = null; }

        internal void Charge()
        {
            if (isCharged) return;
            isCharged = true;
            onTeleporterChargedGlobal?.Invoke(this);
        }
    }

    public static class Util
    {
        private static uint _nextSoundId;
        static Util() => StandIn.World.OnReset += () => _nextSoundId = 0;
        public static uint PlaySound(string soundString, GameObject gameObject)
        {
            // Records the sound instead of posting it to the game's sound engine; the returned id
            // is only a counter, which a reset sets back to 0.
            StandIn.GameRun.Record(StandIn.GameRun.Sounds, "sound", soundString + (gameObject != null ? " @ " + gameObject.name : ""));
            return ++_nextSoundId;
        }
    }

    public static class Chat
    {
        public class SimpleChatMessage
        {
            public string baseToken;
            public string[] paramTokens;
        }

        /// <summary>The line every player's chat shows (recorded once, on the host).</summary>
        public static void SendBroadcastChat(SimpleChatMessage message)
        {
            // Formats and records the line locally instead of sending it to every client; when the
            // parameters can't fill the format, the raw format is recorded.
            string format = Language.GetString(message.baseToken);
            string text;
            try { text = string.Format(format, message.paramTokens ?? Array.Empty<string>()); } catch (FormatException) { text = format; }
            StandIn.GameRun.Record(StandIn.GameRun.Chat, "chat", text);
        }
    }

    public class CharacterMasterNotificationQueue : MonoBehaviour
    {
        public static void PushPickupNotification(CharacterMaster master, UniquePickup pickup)
        {
            // Records a text line in place of the game's on-screen pickup notification.
            var def = PickupCatalog.GetPickupDef(pickup.pickupIndex);
            string what = def != null ? Language.GetString(def.nameToken) : "pickup " + pickup.pickupIndex.value;
            StandIn.GameRun.Record(StandIn.GameRun.Notifications, "notification", $"{StandIn.GameRun.NameOf(master)}: {what}{(pickup.isRental ? " (rental)" : "")}");
        }
    }
}
