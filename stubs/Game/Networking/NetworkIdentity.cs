// Stand-in for Unity's UNET object identity (NetworkInstanceId, NetworkIdentity, NetworkBehaviour).
// Ids are given by StandIn.Network.Spawn, one per GameObject; 0 means "not spawned".
using System;

namespace UnityEngine.Networking
{
    public struct NetworkInstanceId : IEquatable<NetworkInstanceId>
    {
        private readonly uint _value;
        public NetworkInstanceId(uint value) { _value = value; }
        public uint Value => _value;
        public bool IsEmpty() => _value == 0;

        public static readonly NetworkInstanceId Invalid = new NetworkInstanceId(uint.MaxValue);
        public static readonly NetworkInstanceId Zero = new NetworkInstanceId(0);

        public bool Equals(NetworkInstanceId other) => _value == other._value;
        public override bool Equals(object obj) => obj is NetworkInstanceId o && Equals(o);
        public override int GetHashCode() => (int)_value;
        public static bool operator ==(NetworkInstanceId a, NetworkInstanceId b) => a._value == b._value;
        public static bool operator !=(NetworkInstanceId a, NetworkInstanceId b) => a._value != b._value;
        public override string ToString() => _value.ToString();
    }

    public class NetworkIdentity : MonoBehaviour
    {
        public NetworkInstanceId netId { get; internal set; }
    }

    public class NetworkBehaviour : MonoBehaviour
    {
        public NetworkInstanceId netId => gameObject != null && GetComponent<NetworkIdentity>() is NetworkIdentity id ? id.netId : default;
        /// <summary>Set by the game stand-in for the local player's objects.</summary>
        public bool isLocalPlayer { get; set; }
        /// <summary>
        /// True for every object while the server is active, unlike UNET, where the object must
        /// also have been spawned on the server.
        /// </summary>
        public bool isServer => NetworkServer.active;
        public bool isClient => ClientScene.readyConnection != null;
    }
}
