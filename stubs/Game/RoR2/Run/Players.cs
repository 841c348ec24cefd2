// Stand-in for the game's players: network users, their player-controlled masters (input polled
// through hooks each frame for the local player), local users and profiles, the network manager's
// start events, and the AI components of AI masters.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    /// <summary>
    /// Controllers and network users list themselves while enabled, and a world reset empties the
    /// lists; the local player's controller reads input, then pushes it to its body, through two
    /// hook chains each frame.
    /// </summary>
    public class PlayerCharacterMasterController : MonoBehaviour
    {
        private static readonly List<PlayerCharacterMasterController> _instances = new List<PlayerCharacterMasterController>();
        public static readonly ReadOnlyCollection<PlayerCharacterMasterController> instances = _instances.AsReadOnly();
        static PlayerCharacterMasterController() => StandIn.World.OnReset += _instances.Clear;

        public NetworkUser networkUser;
        public CharacterMaster master => GetComponent<CharacterMaster>();
        private bool _suppressed;
        private bool _primary, _secondary, _special;
        private Vector3 _move;

        private void OnEnable() => _instances.Add(this);
        private void OnDisable() => _instances.Remove(this);

        private void Update()
        {
            if (networkUser == null || !networkUser.isLocalPlayer) return;
            On.RoR2.PlayerCharacterMasterController.Chain_PollInputToButtonBuffers(static self => self.ReadInput())(this);
            On.RoR2.PlayerCharacterMasterController.Chain_PollButtonInput(static self => self.PushButtons())(this);
        }

        /// <summary>Reads the mouse buttons and R into the button buffers (all up while suppressed), WASD into the move.</summary>
        private void ReadInput()
        {
            // Reads fixed keys straight from Unity's Input, unlike the game, which reads bound
            // actions through the local user's input mapping.
            _move = new Vector3((Input.GetKey(KeyCode.D) ? 1f : 0f) - (Input.GetKey(KeyCode.A) ? 1f : 0f), 0f, (Input.GetKey(KeyCode.W) ? 1f : 0f) - (Input.GetKey(KeyCode.S) ? 1f : 0f));
            bool p = Input.GetMouseButton(0), s = Input.GetMouseButton(1), r = Input.GetKey(KeyCode.R);
            if (_suppressed && !p && !s && !r) _suppressed = false;
            _primary = p && !_suppressed;
            _secondary = s && !_suppressed;
            _special = r && !_suppressed;
        }

        private void PushButtons()
        {
            var bank = master?.GetBody()?.inputBank;
            if (bank == null) return;
            bank.moveVector = _move;
            bank.skill1.PushState(_primary);
            bank.skill2.PushState(_secondary);
            // The third skill, interact, jump, equipment, sprint and ping are always pushed up
            // here, where the game drives each from input.
            bank.skill3.PushState(false);
            bank.skill4.PushState(_special);
            bank.interact.PushState(false);
            bank.jump.PushState(false);
            bank.activateEquipment.PushState(false);
            bank.sprint.PushState(false);
            bank.ping.PushState(false);
        }

        private void SuppressAllButtonsUntilReleased() { _suppressed = true; _primary = _secondary = _special = false; }
    }

    public class NetworkUser : NetworkBehaviour
    {
        public delegate void NetworkUserGenericDelegate(NetworkUser networkUser);
        private static readonly List<NetworkUser> _instances = new List<NetworkUser>();
        public static readonly ReadOnlyCollection<NetworkUser> readOnlyInstancesList = _instances.AsReadOnly();
        public static event NetworkUserGenericDelegate onNetworkUserDiscovered;
        static NetworkUser() => StandIn.World.OnReset += () => { _instances.Clear(); onNetworkUserDiscovered = null; };

        public string userName;
        public uint lunarCoins;
        public CharacterMaster master;

        public void DeductLunarCoins(uint count) => lunarCoins = count >= lunarCoins ? 0 : lunarCoins - count;
        public void AwardLunarCoins(uint count) => lunarCoins += count;

        private void OnEnable() => _instances.Add(this);
        private void OnDisable() => _instances.Remove(this);
        internal void RaiseDiscovered() => onNetworkUserDiscovered?.Invoke(this);
    }

    public static class LocalUserManager
    {
        internal static LocalUser firstLocalUser;
        static LocalUserManager() => StandIn.World.OnReset += () => firstLocalUser = null;
        public static LocalUser GetFirstLocalUser() => firstLocalUser;
    }

    public class LocalUser
    {
        public NetworkUser currentNetworkUser;
        public UserProfile userProfile;
        public CharacterMaster cachedMaster => currentNetworkUser != null ? currentNetworkUser.master : null;
    }

    public class UserProfile
    {
        internal LocalUser owner;
        /// <summary>The profile's lunar coins: the local network user's.</summary>
        public uint coins
        {
            // Mirrors the local network user's coins and reads 0 without one, while the game's
            // profile keeps its own saved count.
            get => owner?.currentNetworkUser != null ? owner.currentNetworkUser.lunarCoins : 0;
            set { if (owner?.currentNetworkUser != null) owner.currentNetworkUser.lunarCoins = value; }
        }
    }

    public class MPEventSystemManager
    {
        public static UI.MPEventSystem kbmEventSystem => RoR2Application.instance.GetComponent<UI.MPEventSystem>();
    }
}

namespace RoR2.Networking
{
    public class NetworkManagerSystem : NetworkManager
    {
        public static event Action onStartServerGlobal;
        public static event Action<NetworkClient> onStartClientGlobal;
        static NetworkManagerSystem() => StandIn.World.OnReset += () => { onStartServerGlobal = null; onStartClientGlobal = null; };
        internal static void RaiseStartServer() => onStartServerGlobal?.Invoke();
        internal static void RaiseStartClient(NetworkClient client) => onStartClientGlobal?.Invoke(client);
    }
}

namespace RoR2.CharacterAI
{
    public class BaseAI : MonoBehaviour
    {
        public class Target
        {
            public GameObject gameObject { get; set; }
            public HurtBox bestHurtBox { get; set; }
        }

        public bool prioritizePlayers { get; set; }
        public float enemyAttention { get; set; }
        public Target currentEnemy = new Target();
        public Target leader = new Target();
    }

    public class AIOwnership : MonoBehaviour
    {
        public CharacterMaster ownerMaster { get; set; }
    }
}

namespace RoR2.Hologram { internal static class HologramNamespaceStandIn { } }
namespace RoR2.ContentManagement { internal static class ContentManagementNamespaceStandIn { } }
