// Stand-in for the game's multiplayer over UNET: a loopback TCP transport between a hosting
// process and joining ones, and the replication of what clients read (players, net ids, names,
// money, lunar coins, inventories, equipment, bodies alive, stage). Frames pace to real time
// while a process hosts or has joined, so both sides see each other's messages.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;
using Object = UnityEngine.Object;

namespace StandIn
{
    /// <summary>
    /// Links processes over loopback TCP: on the host, a background thread collects accepted
    /// sockets, and each frame OnFrame wires them into server connections and adds a player for
    /// each, or parks them in _waiting until AddWaitingPlayers runs once a run exists. Every sixth
    /// frame, the host sends each connected remote end a Snapshot of the scene, stage clear count,
    /// seed and each player's state. Messages travel as a 2-byte type, a 4-byte length, then the
    /// bytes. Reader threads pass them to Network.Enqueue, so handlers run in the frame pump rather
    /// than on those threads. A joined process applies each snapshot. It creates the run on first
    /// sight and adds unknown players under the host's net ids. It restarts the stage when the
    /// scene or clear count changes, then overwrites money, coins, items, equipment and bodies.
    /// Once Host or Join starts the clock, OnFrame sleeps whenever game time has got ahead of wall
    /// time.
    /// </summary>
    public static class Remote
    {
        private const short SnapshotMsg = 32000;
        private static TcpListener _listener;
        private static readonly List<TcpClient> _accepted = new List<TcpClient>();
        private static readonly List<NetworkConnection> _waiting = new List<NetworkConnection>();
        private static readonly List<NetworkConnection> _remote = new List<NetworkConnection>();
        private static readonly Stopwatch _clock = new Stopwatch();
        private static double _clockOffset;
        private static string _appliedScene;
        private static int _appliedClear = -1;

        /// <summary>The port this process listens on when hosting.</summary>
        public static int Port { get; private set; }
        public static bool Joined { get; private set; }

        static Remote()
        {
            World.OnFrameStart += OnFrame;
            World.OnReset += () =>
            {
                _listener?.Stop();
                _listener = null;
                lock (_accepted) _accepted.Clear();
                foreach (var c in _remote) c.isConnected = false;
                _remote.Clear();
                _waiting.Clear();
                _clock.Reset();
                Joined = false;
                _appliedScene = null;
                _appliedClear = -1;
            };
        }

        /// <summary>Listens on 127.0.0.1:port (0 picks a free one) for joining players.</summary>
        public static int Host(int port)
        {
            _listener = new TcpListener(IPAddress.Loopback, port);
            _listener.Start();
            Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
            var listener = _listener;
            new Thread(() =>
            {
                try { while (true) { var c = listener.AcceptTcpClient(); lock (_accepted) _accepted.Add(c); } }
                catch (Exception) { }
            }) { IsBackground = true }.Start();
            StartClock();
            return Port;
        }

        /// <summary>Joins a hosting process: this process becomes a client of its game.</summary>
        public static void Join(string host, int port, float timeoutSeconds = 10f)
        {
            Content.Init();
            Language.CollectRootFolders();
            _ = RoR2Application.instance;
            TcpClient tcp = null;
            var until = DateTime.UtcNow.AddSeconds(timeoutSeconds);
            while (tcp == null)
            {
                try { tcp = new TcpClient(host, port); }
                catch (SocketException) when (DateTime.UtcNow < until) { Thread.Sleep(100); }
            }
            if (NetworkManager.singleton == null)
            {
                var go = new GameObject("NetworkManager");
                Object.DontDestroyOnLoad(go);
                NetworkManager.singleton = go.AddComponent<NetworkManager>();
            }
            var client = new NetworkClient();
            client.connection = Wire(tcp, client.handlers);
            client.RegisterHandler(SnapshotMsg, msg => Apply(msg.ReadMessage<Snapshot>()));
            NetworkClient.allClients.Add(client);
            ClientScene.readyConnection = client.connection;
            NetworkManager.singleton.client = client;
            Joined = true;
            StartClock();
            RoR2.Networking.NetworkManagerSystem.RaiseStartClient(client);
        }

        /// <summary>One end of a socket link: sends frames [type][length][bytes]; a reader thread queues arrivals.</summary>
        private static NetworkConnection Wire(TcpClient tcp, Dictionary<short, NetworkMessageDelegate> handlers)
        {
            tcp.NoDelay = true;
            var stream = tcp.GetStream();
            var end = new NetworkConnection { connectionId = tcp.Client.RemoteEndPoint.GetHashCode(), isConnected = true, handlers = handlers };
            end.sendBytes = (type, bytes) =>
            {
                var frame = new byte[6 + bytes.Length];
                BitConverter.GetBytes(type).CopyTo(frame, 0);
                BitConverter.GetBytes(bytes.Length).CopyTo(frame, 2);
                bytes.CopyTo(frame, 6);
                try { lock (stream) stream.Write(frame, 0, frame.Length); }
                catch (Exception) { end.isConnected = false; }
            };
            new Thread(() =>
            {
                try
                {
                    var header = new byte[6];
                    while (ReadAll(stream, header))
                    {
                        var bytes = new byte[BitConverter.ToInt32(header, 2)];
                        if (!ReadAll(stream, bytes)) break;
                        Network.Enqueue(end, BitConverter.ToInt16(header, 0), bytes);
                    }
                }
                catch (Exception) { }
                end.isConnected = false;
            }) { IsBackground = true }.Start();
            return end;
        }

        private static bool ReadAll(NetworkStream stream, byte[] buffer)
        {
            for (int read = 0; read < buffer.Length;)
            {
                int n = stream.Read(buffer, read, buffer.Length - read);
                if (n <= 0) return false;
                read += n;
            }
            return true;
        }

        private static void StartClock()
        {
            _clockOffset = Time.unscaledTime;
            _clock.Restart();
        }

        private static void OnFrame()
        {
            if (!_clock.IsRunning) return;
            double ahead = Time.unscaledTime - _clockOffset - _clock.Elapsed.TotalSeconds;
            if (ahead > 0) Thread.Sleep((int)(ahead * 1000));
            if (_listener == null) return;
            List<TcpClient> accepted;
            lock (_accepted) { accepted = _accepted.ToList(); _accepted.Clear(); }
            foreach (var tcp in accepted)
            {
                var end = Wire(tcp, NetworkServer.handlers);
                NetworkServer.connections.Add(end);
                _remote.Add(end);
                if (Run.instance == null) _waiting.Add(end);
                else AddPlayer(end).RaiseDiscovered();
            }
            if (World.FrameCount % 6 == 0) foreach (var end in _remote.Where(c => c.isConnected)) end.Send(SnapshotMsg, Snapshot.Take(end));
        }

        /// <summary>Players for links that joined before the run started (GameRun.Start calls it).</summary>
        internal static IEnumerable<NetworkUser> AddWaitingPlayers()
        {
            var users = _waiting.Where(c => c.isConnected).Select(AddPlayer).ToList();
            _waiting.Clear();
            return users;
        }

        private static NetworkUser AddPlayer(NetworkConnection end)
        {
            end.Send(SnapshotMsg, Snapshot.Take(end)); // the client enters the run before it hears of its player
            var user = GameRun.CreatePlayer(PlayerCharacterMasterController.instances.Count + 1, end, default, default);
            if (Stage.instance != null) user.master.SpawnBody(new Vector3(2f * PlayerCharacterMasterController.instances.Count, 0f, 0f));
            GameRun.Record(GameRun.Events, "net", $"{user.userName} joined");
            return user;
        }

        /// <summary>What a client reads of the host's game.</summary>
        private sealed class Snapshot : MessageBase
        {
            public string scene;
            public int stageClearCount;
            public ulong seed;
            public readonly List<Player> players = new List<Player>();

            public sealed class Player
            {
                public uint userId, masterId, money, lunarCoins;
                public string userName;
                public bool you, alive;
                public int equipment;
                public readonly List<(int item, int permanent, int temp, int rented)> items = new List<(int, int, int, int)>();
            }

            public static Snapshot Take(NetworkConnection to)
            {
                var snap = new Snapshot
                {
                    scene = UnityEngine.SceneManagement.SceneManager.GetActiveScene().name,
                    stageClearCount = Run.instance != null ? Run.instance.stageClearCount : -1,
                    seed = Run.instance != null ? Run.instance.seed : 0,
                };
                if (Run.instance == null) return snap;
                foreach (var pc in PlayerCharacterMasterController.instances)
                {
                    var m = pc.master;
                    var p = new Player
                    {
                        userId = pc.networkUser.netId.Value, masterId = m.netId.Value, money = m.money, lunarCoins = pc.networkUser.lunarCoins,
                        userName = pc.networkUser.userName, alive = m.hasBody, equipment = (int)m.inventory.currentEquipmentIndex,
                        you = to.playerControllers.Any(c => c.gameObject == pc.networkUser.gameObject),
                    };
                    foreach (var i in m.inventory.itemAcquisitionOrder)
                        p.items.Add(((int)i, m.inventory.GetItemCountPermanent(i), m.inventory.GetItemCountTemp(i), m.inventory.GetItemCountRented(i)));
                    snap.players.Add(p);
                }
                return snap;
            }

            public override void Serialize(NetworkWriter w)
            {
                w.Write(scene ?? ""); w.Write(stageClearCount); w.Write((uint)(seed >> 32)); w.Write((uint)seed);
                w.Write(players.Count);
                foreach (var p in players)
                {
                    w.Write(p.userId); w.Write(p.masterId); w.Write(p.money); w.Write(p.lunarCoins); w.Write(p.userName);
                    w.Write(p.you); w.Write(p.alive); w.Write(p.equipment); w.Write(p.items.Count);
                    foreach (var (item, permanent, temp, rented) in p.items) { w.Write(item); w.Write(permanent); w.Write(temp); w.Write(rented); }
                }
            }

            public override void Deserialize(NetworkReader r)
            {
                scene = r.ReadString(); stageClearCount = r.ReadInt32(); seed = ((ulong)r.ReadUInt32() << 32) | r.ReadUInt32();
                for (int n = r.ReadInt32(); n > 0; n--)
                {
                    var p = new Player
                    {
                        userId = r.ReadUInt32(), masterId = r.ReadUInt32(), money = r.ReadUInt32(), lunarCoins = r.ReadUInt32(), userName = r.ReadString(),
                        you = r.ReadBoolean(), alive = r.ReadBoolean(), equipment = r.ReadInt32(),
                    };
                    for (int k = r.ReadInt32(); k > 0; k--) p.items.Add((r.ReadInt32(), r.ReadInt32(), r.ReadInt32(), r.ReadInt32()));
                    players.Add(p);
                }
            }
        }

        /// <summary>The client's copy of the host's game follows the snapshot: run, stage, players.</summary>
        private static void Apply(Snapshot snap)
        {
            if (snap.stageClearCount < 0) return;
            var run = Run.instance;
            if (run == null)
            {
                var runGo = new GameObject("ClassicRun(Clone)");
                Object.DontDestroyOnLoad(runGo);
                run = runGo.AddComponent<Run>();
                run.seed = snap.seed;
                run.runRng = new Xoroshiro128Plus(snap.seed);
                run.BuildDropLists();
                Run.RaiseRunStart(run);
            }
            var users = NetworkUser.readOnlyInstancesList.ToDictionary(u => u.netId.Value);
            int number = users.Count;
            foreach (var p in snap.players)
            {
                if (users.ContainsKey(p.userId)) continue;
                var user = GameRun.CreatePlayer(++number, p.you ? ClientScene.readyConnection : null, new NetworkInstanceId(p.userId), new NetworkInstanceId(p.masterId));
                user.userName = p.userName;
                users[p.userId] = user;
                user.RaiseDiscovered();
            }
            bool newStage = snap.scene != _appliedScene || snap.stageClearCount != _appliedClear;
            if (newStage)
            {
                if (Stage.instance != null) new GameObject("SceneExitController").AddComponent<SceneExitController>().BeginExit();
                run.stageClearCount = snap.stageClearCount;
                run.BeginStage();
                Scenes.Load(snap.scene, () => new GameObject("Stage").AddComponent<Stage>());
                _appliedScene = snap.scene;
                _appliedClear = snap.stageClearCount;
            }
            foreach (var p in snap.players)
            {
                var user = users[p.userId];
                var m = user.master;
                user.lunarCoins = p.lunarCoins;
                m.money = p.money;
                foreach (var i in m.inventory.itemAcquisitionOrder.ToList())
                    if (!p.items.Any(x => x.item == (int)i)) m.inventory.SetCounts(i, 0, 0, 0);
                foreach (var (item, permanent, temp, rented) in p.items) m.inventory.SetCounts((ItemIndex)item, permanent, temp, rented);
                if (m.inventory.currentEquipmentIndex != (EquipmentIndex)p.equipment)
                    m.inventory.SetEquipmentIndex((EquipmentIndex)p.equipment, ref m.inventory.activeEquipmentLocation);
                if (p.alive && !m.hasBody) m.SpawnBody(Vector3.zero);
                else if (!p.alive && m.hasBody) { m.lostBodyToDeath = true; Object.DestroyImmediate(m.GetBodyObject()); }
            }
            if (newStage)
            {
                Stage.instance.sceneDef = SceneCatalog.GetSceneDefForCurrentScene();
                Stage.RaiseStart(Stage.instance);
            }
        }
    }
}
