// Stand-in for the game's body and master catalogs, summoning, and the combat director: a small
// fixed set of bodies and masters (every one src names plus a few monsters); master "prefabs" are
// inactive named GameObjects, and instantiating one makes a new master of that name.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Networking;
using Object = UnityEngine.Object;

namespace RoR2
{
    public static class BodyCatalog
    {
        internal struct BodyStats { public string name, token; public float health, damage; public bool boss; }

        private static readonly BodyStats[] _bodies =
        {
            new BodyStats { name = "CommandoBody", token = "COMMANDO_BODY_NAME", health = 110f, damage = 12f },
            new BodyStats { name = "BeetleBody", token = "BEETLE_BODY_NAME", health = 80f, damage = 12f },
            new BodyStats { name = "LemurianBody", token = "LEMURIAN_BODY_NAME", health = 80f, damage = 11f },
            new BodyStats { name = "GolemBody", token = "GOLEM_BODY_NAME", health = 480f, damage = 20f },
            new BodyStats { name = "SuperRoboBallBossBody", token = "SUPERROBOBALLBOSS_BODY_NAME", health = 2500f, damage = 15f, boss = true },
            new BodyStats { name = "Drone1Body", token = "DRONE_GUNNER_BODY_NAME", health = 150f, damage = 10f },
            new BodyStats { name = "Drone2Body", token = "DRONE_HEALING_BODY_NAME", health = 150f, damage = 10f },
            new BodyStats { name = "FlameDroneBody", token = "FLAMEDRONE_BODY_NAME", health = 300f, damage = 14f },
            new BodyStats { name = "MissileDroneBody", token = "DRONE_MISSILE_BODY_NAME", health = 300f, damage = 14f },
            new BodyStats { name = "EmergencyDroneBody", token = "EMERGENCYDRONE_BODY_NAME", health = 300f, damage = 10f },
            new BodyStats { name = "MegaDroneBody", token = "MEGADRONE_BODY_NAME", health = 600f, damage = 14f },
            new BodyStats { name = "DroneCommanderBody", token = "DRONECOMMANDER_BODY_NAME", health = 300f, damage = 14f },
        };

        public static BodyIndex FindBodyIndex(string bodyName) => (BodyIndex)Array.FindIndex(_bodies, b => b.name == bodyName);
        public static string GetBodyName(BodyIndex index) => (int)index >= 0 && (int)index < _bodies.Length ? _bodies[(int)index].name : null;
        internal static BodyStats Stats(string bodyName) => _bodies.FirstOrDefault(b => b.name == bodyName) is var s && s.name != null ? s : new BodyStats { name = bodyName, token = bodyName, health = 100f, damage = 10f };
    }

    public static class MasterCatalog
    {
        public enum MasterIndex { none = -1 }

        private static readonly (string master, string body)[] _masters =
        {
            ("PlayerMaster", "CommandoBody"), ("CommandoMonsterMaster", "CommandoBody"),
            ("BeetleMaster", "BeetleBody"), ("LemurianMaster", "LemurianBody"), ("GolemMaster", "GolemBody"),
            ("SuperRoboBallBossMaster", "SuperRoboBallBossBody"),
            ("Drone1Master", "Drone1Body"), ("Drone2Master", "Drone2Body"), ("FlameDroneMaster", "FlameDroneBody"),
            ("MissileDroneMaster", "MissileDroneBody"), ("EmergencyDroneMaster", "EmergencyDroneBody"),
            ("MegaDroneMaster", "MegaDroneBody"), ("DroneCommanderMaster", "DroneCommanderBody"),
        };

        private static readonly Dictionary<string, GameObject> _prefabs = new Dictionary<string, GameObject>();
        static MasterCatalog() => StandIn.World.OnReset += _prefabs.Clear;

        public static GameObject GetMasterPrefab(MasterIndex index)
        {
            if ((int)index < 0 || (int)index >= _masters.Length) return null;
            string name = _masters[(int)index].master;
            if (!_prefabs.TryGetValue(name, out var go) || go == null)
            {
                go = new GameObject(name);
                go.SetActive(false);
                Object.DontDestroyOnLoad(go);
                _prefabs[name] = go;
            }
            return go;
        }

        public static GameObject FindMasterPrefab(string name) => GetMasterPrefab((MasterIndex)Array.FindIndex(_masters, m => m.master == name));

        public static MasterIndex FindAiMasterIndexForBody(BodyIndex bodyIndex)
        {
            string body = BodyCatalog.GetBodyName(bodyIndex);
            return (MasterIndex)Array.FindIndex(_masters, m => m.body == body && m.master != "PlayerMaster");
        }

        internal static string BodyOf(string masterName) => _masters.FirstOrDefault(m => m.master == masterName).body;

        /// <summary>"Instantiates" a master prefab: a new master GameObject with its inventory and AI.</summary>
        internal static CharacterMaster Instantiate(string masterName, TeamIndex team)
        {
            var go = new GameObject(masterName + "(Clone)");
            var inventory = go.AddComponent<Inventory>();
            var master = go.AddComponent<CharacterMaster>();
            master.inventory = inventory;
            master.bodyName = BodyOf(masterName) ?? "CommandoBody";
            master.teamIndex = team;
            go.AddComponent<MinionOwnership>();
            if (masterName != "PlayerMaster") { go.AddComponent<CharacterAI.BaseAI>(); go.AddComponent<CharacterAI.AIOwnership>(); }
            if (team == TeamIndex.Player) Object.DontDestroyOnLoad(go);
            if (NetworkServer.active) StandIn.Network.Spawn(go);
            return master;
        }
    }

    public class MasterSummon
    {
        public GameObject masterPrefab;
        public Vector3 position;
        public Quaternion rotation;
        public GameObject summonerBodyObject;
        public TeamIndex? teamIndexOverride;
        public bool ignoreTeamMemberLimit;
        public bool? useAmbientLevel;

        /// <summary>
        /// ignoreTeamMemberLimit is never read, so no team size limit applies here, whereas the
        /// game's MasterSummon refuses to summon once the team is at its member limit unless that
        /// flag is set.
        /// </summary>
        public CharacterMaster Perform()
        {
            if (masterPrefab == null) return null;
            var summoner = summonerBodyObject != null ? summonerBodyObject.GetComponent<CharacterBody>() : null;
            var team = teamIndexOverride ?? (summoner?.master != null ? summoner.master.teamIndex : TeamIndex.Monster);
            var master = MasterCatalog.Instantiate(masterPrefab.name, team);
            if (useAmbientLevel == true) master.level = StandIn.GameRun.AmbientLevel;
            var body = master.SpawnBody(position);
            body.transform.rotation = rotation;
            return master;
        }
    }

    public class DroneDef : Object
    {
        public GameObject masterPrefab;
    }

    public class CombatDirector : MonoBehaviour
    {
        public static readonly List<CombatDirector> instancesList = new List<CombatDirector>();
        static CombatDirector() => StandIn.World.OnReset += instancesList.Clear;

        private static readonly (string master, int cost)[] _monsterCards = { ("BeetleMaster", 10), ("LemurianMaster", 11), ("GolemMaster", 40) };
        public Xoroshiro128Plus rng;

        private void OnEnable() => instancesList.Add(this);
        private void OnDisable() => instancesList.Remove(this);

        public DirectorCard SelectMonsterCardForCombatShrine(float monsterCredit)
        {
            var affordable = _monsterCards.Where(c => c.cost <= monsterCredit).ToArray();
            if (affordable.Length == 0) return null;
            var pick = affordable[rng != null ? rng.RangeInt(0, affordable.Length) : 0];
            var card = new SpawnCard { name = "csc" + pick.master.Replace("Master", ""), prefab = MasterCatalog.FindMasterPrefab(pick.master) };
            return new DirectorCard { spawnCard = card };
        }

        public void CombatShrineActivation(Interactor interactor, float monsterCredit, DirectorCard chosenDirectorCard) =>
            SpawnWave(monsterCredit, chosenDirectorCard, interactor != null ? interactor.transform.position : transform.position);

        public void StartManualMonsterWave(float monsterCredit, DirectorCard monsterCard, float delay) =>
            SpawnWave(monsterCredit, monsterCard, transform.position);

        /// <summary>Spends the credit on monsters of the card (at most 10), team Monster, and records the wave.</summary>
        private void SpawnWave(float credit, DirectorCard card, Vector3 around)
        {
            var prefab = card?.spawnCard?.prefab;
            if (prefab == null) return;
            int cost = Math.Max(1, _monsterCards.FirstOrDefault(c => c.master == prefab.name).cost);
            int count = Math.Min(10, Math.Max(1, (int)(credit / cost)));
            for (int i = 0; i < count; i++)
                new MasterSummon { masterPrefab = prefab, position = around + new Vector3(3f + i, 0f, 3f), teamIndexOverride = TeamIndex.Monster }.Perform();
            StandIn.GameRun.Record(StandIn.GameRun.Events, "spawn", $"monster wave: {count} x {prefab.name} (credit {credit:0})");
        }
    }

    public class ShrineCombatBehavior : MonoBehaviour
    {
        public float baseMonsterCredit = 100f;
        public int purchaseCount;

        public void AddShrineStack(Interactor activator)
        {
            purchaseCount++;
            var director = GetComponent<CombatDirector>() ?? (CombatDirector.instancesList.Count > 0 ? CombatDirector.instancesList[0] : null);
            if (director == null) return;
            float credit = baseMonsterCredit * (Run.instance != null ? Run.instance.difficultyCoefficient : 1f);
            director.CombatShrineActivation(activator, credit, director.SelectMonsterCardForCombatShrine(credit));
        }
    }
}
