// Stand-in driver for playing a run of the game: hosts, creates the players (network users,
// masters, bodies, HUD), moves between stages, charges the teleporter, kills and levels bodies,
// and records what the game shows (chat, sounds, pickup notifications, spawns, pause) for the host.
using System;
using System.Collections.Generic;
using System.Linq;
using RoR2;
using RoR2.UI;
using UnityEngine;
using UnityEngine.Networking;
using Object = UnityEngine.Object;

namespace StandIn
{
    public static class GameRun
    {
        public static readonly List<string> Chat = new List<string>(), Sounds = new List<string>(), Notifications = new List<string>(), Events = new List<string>();
        /// <summary>Raised for every recorded line: (kind, text), e.g. chat, sound, notification, spawn, pause, stage, run.</summary>
        public static event Action<string, string> OnRecord;
        public static readonly string[] StageScenes = { "golemplains", "blackbeach", "foggyswamp", "goolake", "frozenwall", "dampcavesimple", "skymeadow" };
        private static readonly List<GameObject> _runObjects = new List<GameObject>();
        private static int _stageNumber;

        static GameRun() => World.OnReset += () =>
        {
            Chat.Clear(); Sounds.Clear(); Notifications.Clear(); Events.Clear();
            OnRecord = null;
            _runObjects.Clear();
            _stageNumber = 0;
            _defeatedBossGroup = null;
        };

        internal static void Record(List<string> list, string kind, string text)
        {
            list.Add(text);
            OnRecord?.Invoke(kind, text);
        }

        internal static string NameOf(CharacterMaster master) =>
            master == null ? "?" : master.playerCharacterMasterController?.networkUser?.userName ?? master.gameObject.name;

        internal static float AmbientLevel => PlayerCharacterMasterController.instances.Select(p => p.master?.level ?? 1f).DefaultIfEmpty(1f).Max();

        /// <summary>Hosts a run with the given number of players (player 1 is local) and enters the first stage.</summary>
        public static Run Start(int players = 1, ulong seed = 1)
        {
            if (Run.instance != null) End();
            Content.Init();
            Language.CollectRootFolders();
            _ = RoR2Application.instance;
            var client = Network.StartHost();
            RoR2.Networking.NetworkManagerSystem.RaiseStartServer();
            RoR2.Networking.NetworkManagerSystem.RaiseStartClient(client);

            var runGo = new GameObject("ClassicRun(Clone)");
            Object.DontDestroyOnLoad(runGo);
            _runObjects.Add(runGo);
            var run = runGo.AddComponent<Run>();
            run.seed = seed;
            run.runRng = new Xoroshiro128Plus(seed);
            run.BuildDropLists();
            Network.Spawn(runGo);

            var users = new List<NetworkUser>();
            for (int n = 1; n <= players; n++)
                users.Add(CreatePlayer(n, n == 1 ? NetworkServer.localConnection : null, new NetworkInstanceId(0), new NetworkInstanceId(0)));
            users.AddRange(Remote.AddWaitingPlayers());
            foreach (var user in users) user.RaiseDiscovered();
            Record(Events, "run", $"run started: {players} player(s), seed {seed}");
            Run.RaiseRunStart(run);
            NextStage();
            return run;
        }

        /// <summary>Creates player n's NetworkUser and master (with the HUD when it is this process's
        /// local player). On the host the ids are given fresh; a joined client passes the host's.</summary>
        internal static NetworkUser CreatePlayer(int n, NetworkConnection connection, NetworkInstanceId userId, NetworkInstanceId masterId)
        {
            bool local = connection != null && (connection == ClientScene.readyConnection || connection == NetworkServer.localConnection);
            var userGo = new GameObject("NetworkUser(Clone)");
            Object.DontDestroyOnLoad(userGo);
            _runObjects.Add(userGo);
            var user = userGo.AddComponent<NetworkUser>();
            user.userName = "Player" + n;
            user.isLocalPlayer = local;
            Network.Spawn(userGo, userId);

            var master = MasterCatalog.Instantiate("PlayerMaster", TeamIndex.Player);
            _runObjects.Add(master.gameObject);
            master.isLocalPlayer = local;
            Network.Spawn(master.gameObject, masterId);
            var pcmc = master.gameObject.AddComponent<PlayerCharacterMasterController>();
            pcmc.networkUser = user;
            user.master = master;
            connection?.playerControllers.Add(new PlayerController(userGo));
            if (local)
            {
                var localUser = new LocalUser { currentNetworkUser = user, userProfile = new UserProfile() };
                localUser.userProfile.owner = localUser;
                LocalUserManager.firstLocalUser = localUser;
                _runObjects.Add(HUD.Create(master).gameObject);
            }
            return user;
        }

        /// <summary>Leaves the current stage (if any) and loads the next one with fresh player bodies.</summary>
        public static Stage NextStage()
        {
            var run = Run.instance;
            if (run == null) return null;
            if (Stage.instance != null)
            {
                Stage.RaiseComplete(Stage.instance);
                var exit = new GameObject("SceneExitController").AddComponent<SceneExitController>();
                exit.BeginExit();
                run.stageClearCount++;
            }
            string scene = StageScenes[_stageNumber++ % StageScenes.Length];
            run.BeginStage();
            Stage stage = null;
            // The stage's own objects exist (as a scene's objects do) when sceneLoaded is raised.
            Scenes.Load(scene, () =>
            {
                stage = new GameObject("Stage").AddComponent<Stage>();
                stage.entryDifficultyCoefficient = run.difficultyCoefficient;
                var tp = new GameObject("Teleporter1(Clone)").AddComponent<TeleporterInteraction>();
                tp.transform.position = new Vector3(0f, 0f, 60f);
                tp.gameObject.AddComponent<BossGroup>().dropPosition = tp.transform;
                var director = new GameObject("Director").AddComponent<CombatDirector>();
                director.rng = new Xoroshiro128Plus(run.stageRng.nextUlong);
            });
            stage.sceneDef = SceneCatalog.GetSceneDefForCurrentScene();

            int i = 0;
            foreach (var master in Object.FindObjectsOfType<CharacterMaster>())
                master.SpawnBody(new Vector3(2f * i++, 0f, 0f));
            Interactables.PopulateStage();
            Record(Events, "stage", $"stage {run.stageClearCount + 1}: {scene}");
            Stage.RaiseStart(stage);
            return stage;
        }

        /// <summary>Ends the run: onRunDestroyGlobal, the run's objects go, hosting stops.</summary>
        public static void End()
        {
            if (Run.instance != null) Object.DestroyImmediate(Run.instance.gameObject);
            foreach (var go in _runObjects) if (go != null) Object.DestroyImmediate(go);
            _runObjects.Clear();
            foreach (var pcmc in PlayerCharacterMasterController.instances.ToList()) Object.DestroyImmediate(pcmc.gameObject);
            if (GameOverController.instance != null) Object.DestroyImmediate(GameOverController.instance.gameObject);
            LocalUserManager.firstLocalUser = null;
            _stageNumber = 0;
            World.UnloadScene();
            Network.Stop();
            Record(Events, "run", "run ended");
        }

        /// <summary>The n-th player (1-based).</summary>
        public static PlayerCharacterMasterController Player(int n) =>
            PlayerCharacterMasterController.instances.FirstOrDefault(p => p.networkUser != null && p.networkUser.userName == "Player" + n)
            ?? (n >= 1 && n <= PlayerCharacterMasterController.instances.Count ? PlayerCharacterMasterController.instances[n - 1] : null);

        /// <summary>The teleporter reaches full charge: onTeleporterChargedGlobal (once a stage).</summary>
        public static void ChargeTeleporter()
        {
            var tp = TeleporterInteraction.instance;
            if (tp == null || tp.isCharged) return;
            tp.Charge();
        }

        private static BossGroup _defeatedBossGroup;

        /// <summary>The teleporter's bosses are all defeated: its boss group drops its rewards (once a stage).</summary>
        public static void DefeatBosses()
        {
            var tp = TeleporterInteraction.instance;
            var group = tp != null ? tp.GetComponent<BossGroup>() : null;
            if (group == null || group == _defeatedBossGroup) return;
            _defeatedBossGroup = group;
            group.DropRewards();
        }

        /// <summary>Kills the body as if the attacker's master (may be null) struck the last blow.</summary>
        public static void KillBody(CharacterBody victim, CharacterMaster attacker = null) => victim?.healthComponent?.Die(attacker);

        /// <summary>A monster (team Monster) of the given body near the first player.</summary>
        public static CharacterMaster SpawnMonster(string bodyName, bool boss = false)
        {
            var masterPrefab = MasterCatalog.GetMasterPrefab(MasterCatalog.FindAiMasterIndexForBody(BodyCatalog.FindBodyIndex(bodyName)));
            var master = masterPrefab != null
                ? new MasterSummon { masterPrefab = masterPrefab, position = new Vector3(0f, 0f, 10f), teamIndexOverride = TeamIndex.Monster }.Perform()
                : null;
            if (master == null)
            {
                master = MasterCatalog.Instantiate(bodyName.Replace("Body", "") + "Master", TeamIndex.Monster);
                master.bodyName = bodyName;
                master.SpawnBody(new Vector3(0f, 0f, 10f));
            }
            if (boss) master.GetBody().isBoss = true;
            Record(Events, "spawn", $"{bodyName} spawned");
            return master;
        }

        /// <summary>One level up: level+1, stats recalculated, onCharacterLevelUp.</summary>
        public static void LevelUp(CharacterBody body)
        {
            body.level += 1f;
            if (body.master != null) body.master.level = body.level;
            body.RecalculateStats();
            GlobalEventManager.RaiseLevelUp(body);
        }

        /// <summary>Switches the game's language (raises Language.onCurrentLanguageChanged).</summary>
        public static void SetLanguage(string name) => Language.SetCurrentLanguage(name);

        /// <summary>Game over once every player has lost their body.</summary>
        internal static void CheckGameOver()
        {
            var players = PlayerCharacterMasterController.instances;
            if (Run.instance == null || players.Count == 0 || GameOverController.instance != null) return;
            if (players.All(p => p.master == null || !p.master.hasBody))
            {
                new GameObject("GameOverController").AddComponent<GameOverController>();
                Record(Events, "run", "game over");
            }
        }
    }
}
