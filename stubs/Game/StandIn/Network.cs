// Stand-in driver for UNET hosting: starts a host (server + local client linked by a loopback
// pair of connections), queues every message as bytes and delivers it at each frame start,
// gives objects net ids. A link's ends only know a "send bytes" delegate, so another transport
// (e.g. a socket to a second process) can be wired the same way.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;
using Object = UnityEngine.Object;

namespace StandIn
{
    public static class Network
    {
        private static readonly Queue<(NetworkConnection to, short msgType, byte[] bytes)> _queue = new Queue<(NetworkConnection, short, byte[])>();
        private static uint _nextNetId = 1;
        private static int _nextConnectionId;

        /// <summary>Messages handed to a handler / arriving with no handler registered.</summary>
        public static int Delivered, Unhandled;

        static Network()
        {
            World.OnFrameStart += Pump;
            World.OnReset += () =>
            {
                Stop();
                NetworkManager.singleton = null;
                NetworkServer.spawned.Clear();
                _nextNetId = 1;
                Delivered = Unhandled = 0;
            };
        }

        /// <summary>Hosts: NetworkServer.active, and a local client whose connection is
        /// ClientScene.readyConnection and NetworkManager.singleton.client. Idempotent.</summary>
        public static NetworkClient StartHost()
        {
            if (NetworkServer.active && NetworkManager.singleton != null && NetworkManager.singleton.client != null)
                return NetworkManager.singleton.client;
            NetworkServer.active = true;
            if (NetworkManager.singleton == null)
            {
                var go = new GameObject("NetworkManager");
                Object.DontDestroyOnLoad(go);
                NetworkManager.singleton = go.AddComponent<NetworkManager>();
            }
            var client = Connect();
            NetworkServer.localConnection = NetworkServer.connections[NetworkServer.connections.Count - 1];
            ClientScene.readyConnection = client.connection;
            NetworkManager.singleton.client = client;
            return client;
        }

        /// <summary>A further in-process client with its own loopback link to the server (its
        /// server-side end joins NetworkServer.connections; both ends share playerControllers).</summary>
        public static NetworkClient Connect()
        {
            var client = new NetworkClient();
            var serverEnd = new NetworkConnection { connectionId = _nextConnectionId++, isConnected = true, handlers = NetworkServer.handlers };
            var clientEnd = new NetworkConnection { connectionId = serverEnd.connectionId, isConnected = true, handlers = client.handlers, playerControllers = serverEnd.playerControllers };
            clientEnd.sendBytes = (t, b) => Enqueue(serverEnd, t, b);
            serverEnd.sendBytes = (t, b) => Enqueue(clientEnd, t, b);
            client.connection = clientEnd;
            NetworkServer.connections.Add(serverEnd);
            NetworkClient.allClients.Add(client);
            return client;
        }

        /// <summary>Queues bytes for the given receiving end (thread-safe, for any transport).</summary>
        public static void Enqueue(NetworkConnection to, short msgType, byte[] bytes)
        {
            lock (_queue) _queue.Enqueue((to, msgType, bytes));
        }

        /// <summary>Delivers queued messages, including those sent by the handlers it runs.</summary>
        public static void Pump()
        {
            for (int n = 0; n < 100000; n++)
            {
                (NetworkConnection to, short msgType, byte[] bytes) m;
                lock (_queue)
                {
                    if (_queue.Count == 0) return;
                    m = _queue.Dequeue();
                }
                if (m.to.isConnected) m.to.Receive(m.msgType, m.bytes);
            }
        }

        /// <summary>Ends hosting: drops connections, clients, server handlers and queued messages.</summary>
        public static void Stop()
        {
            foreach (var c in NetworkServer.connections) c.isConnected = false;
            foreach (var c in NetworkClient.allClients) if (c.connection != null) c.connection.isConnected = false;
            NetworkServer.active = false;
            NetworkServer.connections.Clear();
            NetworkServer.localConnection = null;
            NetworkServer.handlers.Clear();
            NetworkClient.allClients.Clear();
            ClientScene.readyConnection = null;
            if (NetworkManager.singleton != null) NetworkManager.singleton.client = null;
            lock (_queue) _queue.Clear();
            _nextConnectionId = 0;
        }

        /// <summary>Gives the object a NetworkIdentity with a fresh net id (kept if it has one), so
        /// its NetworkBehaviours report it and NetworkServer.FindLocalObject finds it.</summary>
        public static NetworkInstanceId Spawn(GameObject go) => Spawn(go, default);

        /// <summary>As Spawn, with a given id when it is not 0 (a joined client takes the host's ids).</summary>
        public static NetworkInstanceId Spawn(GameObject go, NetworkInstanceId id)
        {
            var identity = go.GetComponent<NetworkIdentity>() ?? go.AddComponent<NetworkIdentity>();
            if (id.Value != 0) identity.netId = id;
            else if (identity.netId.Value == 0) identity.netId = new NetworkInstanceId(_nextNetId++);
            NetworkServer.spawned[identity.netId.Value] = go;
            return identity.netId;
        }
    }
}
