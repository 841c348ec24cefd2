// Stand-in for Unity's UNET high-level API (NetworkServer, NetworkClient, NetworkConnection,
// NetworkMessage, ClientScene, NetworkManager, PlayerController). Connections carry bytes through
// a "send bytes" delegate; StandIn.Network wires them (local loopback) and pumps delivery.
using System;
using System.Collections.Generic;

namespace UnityEngine.Networking
{
    public delegate void NetworkMessageDelegate(NetworkMessage netMsg);

    public class NetworkMessage
    {
        public short msgType;
        public NetworkConnection conn;
        public NetworkReader reader;

        public TMsg ReadMessage<TMsg>() where TMsg : MessageBase, new()
        {
            var msg = new TMsg();
            msg.Deserialize(reader);
            return msg;
        }
    }

    public class PlayerController
    {
        public GameObject gameObject;
        public PlayerController() { }
        public PlayerController(GameObject gameObject) { this.gameObject = gameObject; }
    }

    /// <summary>One end of a link. Send serializes and hands the bytes to sendBytes (the transport);
    /// Receive runs this end's handler for bytes that arrived.</summary>
    public class NetworkConnection
    {
        public int connectionId;
        public bool isConnected;
        public List<PlayerController> playerControllers = new List<PlayerController>();
        /// <summary>The transport: carries (msgType, bytes) to the far end's Receive.</summary>
        public Action<short, byte[]> sendBytes;
        /// <summary>Handlers of the side this end belongs to (the server's or its client's).</summary>
        public Dictionary<short, NetworkMessageDelegate> handlers;

        public bool Send(short msgType, MessageBase msg)
        {
            if (!isConnected || sendBytes == null) return false;
            var w = new NetworkWriter();
            msg.Serialize(w);
            sendBytes(msgType, w.ToArray());
            return true;
        }

        public void Receive(short msgType, byte[] bytes)
        {
            if (handlers == null || !handlers.TryGetValue(msgType, out var handler) || handler == null)
            {
                // An unknown message type is only counted here, unlike UNET, which logs an error
                // naming the message id.
                StandIn.Network.Unhandled++;
                return;
            }
            StandIn.Network.Delivered++;
            try { handler(new NetworkMessage { msgType = msgType, conn = this, reader = new NetworkReader(bytes) }); }
            catch (Exception e) { Debug.LogError($"Exception in network handler for message {msgType}: {e}"); }
        }

        public override string ToString() => $"connection {connectionId}";
    }

    public static class NetworkServer
    {
        /// <summary>
        /// Settable here, unlike UNET, where NetworkServer.active is read-only and is turned on by
        /// starting the server and off by shutting it down.
        /// </summary>
        public static bool active { get; set; }
        public static readonly List<NetworkConnection> connections = new List<NetworkConnection>();
        public static NetworkConnection localConnection { get; internal set; }
        public static readonly Dictionary<short, NetworkMessageDelegate> handlers = new Dictionary<short, NetworkMessageDelegate>();
        internal static readonly Dictionary<uint, GameObject> spawned = new Dictionary<uint, GameObject>();

        public static void RegisterHandler(short msgType, NetworkMessageDelegate handler) => handlers[msgType] = handler;
        public static void UnregisterHandler(short msgType) => handlers.Remove(msgType);

        public static bool SendToAll(short msgType, MessageBase msg)
        {
            bool ok = true;
            foreach (var c in connections.ToArray()) ok &= c.Send(msgType, msg);
            return ok;
        }

        public static void Destroy(GameObject obj)
        {
            if (obj == null) return;
            var id = obj.GetComponent<NetworkIdentity>();
            if (id != null) spawned.Remove(id.netId.Value);
            // Only drops the object from the spawned table and destroys it locally, unlike UNET,
            // whose NetworkServer.Destroy also destroys the matching object on every client.
            Object.Destroy(obj);
        }

        public static GameObject FindLocalObject(NetworkInstanceId netId) =>
            spawned.TryGetValue(netId.Value, out var go) && go != null ? go : null;
    }

    public class NetworkClient
    {
        public static readonly List<NetworkClient> allClients = new List<NetworkClient>();
        internal readonly Dictionary<short, NetworkMessageDelegate> handlers = new Dictionary<short, NetworkMessageDelegate>();

        public NetworkConnection connection { get; internal set; }
        public bool isConnected => connection != null && connection.isConnected;

        public void RegisterHandler(short msgType, NetworkMessageDelegate handler) => handlers[msgType] = handler;
        public void UnregisterHandler(short msgType) => handlers.Remove(msgType);
        public bool Send(short msgType, MessageBase msg) => connection != null && connection.Send(msgType, msg);
    }

    public class ClientScene
    {
        public static NetworkConnection readyConnection { get; set; }
    }

    public class NetworkManager : MonoBehaviour
    {
        public static NetworkManager singleton;
        public NetworkClient client;
    }
}
