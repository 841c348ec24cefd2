// Stand-in for the game's characters: masters (the persistent player/AI side with money and
// inventory), bodies (stats, buffs, level), health and damage, teams, skills, input banks.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using UnityEngine;
using UnityEngine.Networking;
using Object = UnityEngine.Object;

namespace RoR2
{
    public class CharacterMaster : NetworkBehaviour
    {
        public Inventory inventory;
        public uint money { get; set; }
        public TeamIndex teamIndex;
        public string bodyName;
        public bool lostBodyToDeath;
        public Vector3 deathFootPosition;
        internal float level = 1f;
        private CharacterBody _body;

        public PlayerCharacterMasterController playerCharacterMasterController => GetComponent<PlayerCharacterMasterController>();
        public MinionOwnership minionOwnership => GetComponent<MinionOwnership>();
        public CharacterBody GetBody() => _body != null ? _body : null;
        public GameObject GetBodyObject() => GetBody()?.gameObject;
        public bool hasBody => GetBody() != null;

        public void GiveMoney(uint amount, bool x = false) => money += amount;

        public void TrueKill()
        {
            GetBody()?.healthComponent.Die((CharacterMaster)null);
            lostBodyToDeath = true;
        }

        /// <summary>Creates this master's body (named as an instantiated prefab) at the position.</summary>
        public CharacterBody SpawnBody(Vector3 position)
        {
            var stats = BodyCatalog.Stats(bodyName);
            var go = new GameObject(bodyName + "(Clone)");
            go.transform.position = position;
            var team = go.AddComponent<TeamComponent>();
            team.teamIndex = teamIndex;
            var body = go.AddComponent<CharacterBody>();
            team.body = body;
            body.master = this;
            body.bodyIndex = BodyCatalog.FindBodyIndex(bodyName);
            body.baseNameToken = stats.token;
            body.isBoss = stats.boss;
            body.baseMaxHealth = stats.health;
            body.levelMaxHealth = stats.health * 0.3f;
            body.baseDamage = stats.damage;
            body.levelDamage = stats.damage * 0.2f;
            body.baseRegen = 1f;
            body.levelRegen = 0.2f;
            body.level = level;
            body.healthComponent = go.AddComponent<HealthComponent>();
            body.healthComponent.body = body;
            body.inputBank = go.AddComponent<InputBankTest>();
            body.skillLocator = go.AddComponent<SkillLocator>();
            body.skillLocator.primary = go.AddComponent<GenericSkill>();
            body.skillLocator.secondary = go.AddComponent<GenericSkill>();
            body.skillLocator.utility = go.AddComponent<GenericSkill>();
            body.skillLocator.special = go.AddComponent<GenericSkill>();
            body.mainHurtBox = go.AddComponent<HurtBox>();
            go.AddComponent<SetStateOnHurt>();
            body.RecalculateStats();
            body.healthComponent.health = body.maxHealth;
            _body = body;
            lostBodyToDeath = false;
            if (NetworkServer.active) StandIn.Network.Spawn(go);
            return body;
        }

        internal void OnBodyDeath(CharacterBody body)
        {
            if (_body != body) return;
            deathFootPosition = body.transform.position;
            lostBodyToDeath = true;
            _body = null;
        }
    }

    public enum BodyIndex { None = -1 }
    public enum BuffIndex { None = -1 }

    public class BuffDef : Object
    {
        public BuffIndex buffIndex = BuffIndex.None;
    }

    public class CharacterBody : MonoBehaviour
    {
        private static readonly List<CharacterBody> _instances = new List<CharacterBody>();
        public static readonly ReadOnlyCollection<CharacterBody> readOnlyInstancesList = _instances.AsReadOnly();
        public static event Action<CharacterBody> onBodyStartGlobal;

        static CharacterBody() => StandIn.World.OnReset += () => { _instances.Clear(); onBodyStartGlobal = null; };

        public CharacterMaster master;
        public HealthComponent healthComponent;
        public SkillLocator skillLocator;
        public InputBankTest inputBank;
        public HurtBox mainHurtBox;
        public BodyIndex bodyIndex = BodyIndex.None;
        public string baseNameToken;
        public string subtitleNameToken { get; set; }
        public bool isBoss, isElite;
        public float level = 1f;
        public float baseDamage, levelDamage, baseMaxHealth, levelMaxHealth, baseRegen, levelRegen;
        public float maxHealth { get; private set; }
        public float damage { get; private set; }
        public float regen { get; private set; }
        private readonly Dictionary<BuffIndex, int> _buffs = new Dictionary<BuffIndex, int>();
        private readonly List<(BuffIndex index, float until)> _timedBuffs = new List<(BuffIndex, float)>();

        public bool isPlayerControlled => master != null && master.playerCharacterMasterController != null;
        public Vector3 corePosition => transform.position + new Vector3(0f, 1f, 0f);

        private void OnEnable() => _instances.Add(this);
        private void OnDisable() => _instances.Remove(this);
        private void Start() => onBodyStartGlobal?.Invoke(this);

        private void Update()
        {
            bool changed = false;
            for (int i = _timedBuffs.Count - 1; i >= 0; i--)
            {
                if (_timedBuffs[i].until > Time.time) continue;
                SetBuffCountQuiet(_timedBuffs[i].index, GetBuffCount(_timedBuffs[i].index) - 1);
                _timedBuffs.RemoveAt(i);
                changed = true;
            }
            if (changed) RecalculateStats();
        }

        /// <summary>
        /// Stats come only from level and the permanent curse here, whereas the game's
        /// RecalculateStats also folds in items, buffs, armor, shield, crit and speed.
        /// </summary>
        public void RecalculateStats()
        {
            float levels = level - 1f;
            float curse = 1f;
            if (RoR2Content.Buffs.PermanentCurse != null) curse += 0.01f * GetBuffCount(RoR2Content.Buffs.PermanentCurse);
            float oldMax = maxHealth;
            maxHealth = (baseMaxHealth + levelMaxHealth * levels) / curse;
            damage = baseDamage + levelDamage * levels;
            regen = baseRegen + levelRegen * levels;
            if (healthComponent == null || !healthComponent.alive || oldMax <= 0f) return;
            healthComponent.health = Math.Min(maxHealth, healthComponent.health + Math.Max(0f, maxHealth - oldMax));
        }

        public int GetBuffCount(BuffIndex index) => _buffs.TryGetValue(index, out var n) ? n : 0;
        public int GetBuffCount(BuffDef def) => def != null ? GetBuffCount(def.buffIndex) : 0;
        private void SetBuffCountQuiet(BuffIndex index, int count) { if (count > 0) _buffs[index] = count; else _buffs.Remove(index); }

        public void SetBuffCount(BuffIndex index, int count)
        {
            SetBuffCountQuiet(index, count);
            RecalculateStats();
        }

        /// <summary>
        /// Each call adds a stack with its own timer here, whereas the game stacks only buffs whose
        /// BuffDef allows stacking and otherwise refreshes the single timer.
        /// </summary>
        public void AddTimedBuff(BuffDef def, float duration)
        {
            if (def == null) return;
            _timedBuffs.Add((def.buffIndex, Time.time + duration));
            SetBuffCount(def.buffIndex, GetBuffCount(def.buffIndex) + 1);
        }

        public string GetUserName() =>
            master?.playerCharacterMasterController?.networkUser?.userName is string user && user.Length > 0 ? user : Language.GetString(baseNameToken);

        public string GetSubtitle() => On.RoR2.CharacterBody.Chain_GetSubtitle(static self => self.subtitleNameToken == null ? "" : Language.GetString(self.subtitleNameToken))(this);
    }

    public class HealthComponent : MonoBehaviour
    {
        public CharacterBody body;
        private bool _dead;
        public float health { get; set; }
        public float barrier { get; set; }
        public bool alive => !_dead && health > 0f;
        public float fullHealth => body.maxHealth;
        public float fullBarrier => body.maxHealth;
        /// <summary>
        /// There is no shield in this stub, so this equals full health, whereas the game adds the
        /// full shield.
        /// </summary>
        public float fullCombinedHealth => fullHealth;
        public float combinedHealth => health + barrier;

        /// <summary>
        /// Only barrier, health and the NonLethal flag count here, whereas the game's TakeDamage
        /// also applies armor, shield, crit and the other damage-type flags.
        /// </summary>
        public void TakeDamage(DamageInfo damageInfo)
        {
            if (!alive || damageInfo == null) return;
            float rest = damageInfo.damage;
            float fromBarrier = Math.Min(barrier, rest);
            barrier -= fromBarrier;
            rest -= fromBarrier;
            if ((damageInfo.damageType.damageType & DamageType.NonLethal) != 0 && rest >= health) rest = health - 1f;
            health = Math.Max(0f, health - Math.Max(0f, rest));
            if (health <= 0f) Die(damageInfo.attacker);
        }

        public void HealFraction(float fraction, ProcChainMask procChainMask)
        {
            if (alive) health = Math.Min(fullHealth, health + fraction * fullHealth);
        }

        public void Suicide(GameObject killerOverride = null, GameObject inflictorOverride = null, DamageTypeCombo damageType = default) => Die(killerOverride);

        private void Die(GameObject attacker) => Die(attacker == null ? null : attacker.GetComponent<CharacterBody>()?.master ?? attacker.GetComponent<CharacterMaster>());

        /// <summary>Death: the master loses its body, onCharacterDeathServer is raised, the body goes.</summary>
        internal void Die(CharacterMaster attackerMaster)
        {
            if (_dead || body == null) return;
            _dead = true;
            health = 0f;
            barrier = 0f;
            var master = body.master;
            master?.OnBodyDeath(body);
            GlobalEventManager.RaiseDeath(new DamageReport { victimBody = body, attackerMaster = attackerMaster });
            Destroy(body.gameObject);
            if (master != null && master.playerCharacterMasterController == null) Destroy(master.gameObject);
            StandIn.GameRun.CheckGameOver();
        }
    }

    public class DamageInfo
    {
        public float damage;
        public Vector3 position;
        public GameObject attacker, inflictor;
        public DamageTypeCombo damageType;
        public DamageColorIndex damageColorIndex;
        public bool crit;
    }

    [Flags]
    public enum DamageType : uint
    {
        Generic = 0,
        NonLethal = 1 << 0,
        BypassArmor = 1 << 1,
        BypassOneShotProtection = 1 << 2,
        BypassBlock = 1 << 3,
    }

    public struct DamageTypeCombo
    {
        public DamageType damageType;
        public DamageTypeCombo(DamageType damageType) { this.damageType = damageType; }
        public static implicit operator DamageTypeCombo(DamageType damageType) => new DamageTypeCombo(damageType);
    }

    public enum DamageColorIndex { Default, DeathMark }
    public struct ProcChainMask { }
    public enum TeamIndex : sbyte { None = -1, Neutral, Player, Monster }

    public class TeamComponent : MonoBehaviour
    {
        private static readonly Dictionary<TeamIndex, List<TeamComponent>> _members = new Dictionary<TeamIndex, List<TeamComponent>>();
        public CharacterBody body;
        private TeamIndex _team = TeamIndex.None;
        private bool _listed;

        static TeamComponent() => StandIn.World.OnReset += () => _members.Clear();

        private static List<TeamComponent> List(TeamIndex team)
        {
            if (!_members.TryGetValue(team, out var list)) _members[team] = list = new List<TeamComponent>();
            return list;
        }

        public static ReadOnlyCollection<TeamComponent> GetTeamMembers(TeamIndex teamIndex) => List(teamIndex).AsReadOnly();

        public TeamIndex teamIndex
        {
            get => _team;
            set { bool on = _listed; OnDisable(); _team = value; if (on || isActiveAndEnabled) OnEnable(); }
        }

        private void OnEnable() { if (!_listed) List(_team).Add(this); _listed = true; }
        private void OnDisable() { if (_listed) List(_team).Remove(this); _listed = false; }
    }

    public class GenericSkill : Behaviour { }

    public class SkillLocator : MonoBehaviour
    {
        public GenericSkill primary, secondary, utility, special;
    }

    public struct ButtonState
    {
        public bool down;
        public bool wasDown;
        public bool justPressed => down && !wasDown;
        public bool justReleased => !down && wasDown;
        public void PushState(bool newState) { wasDown = down; down = newState; }
    }

    public class InputBankTest : MonoBehaviour
    {
        public ButtonState skill1, skill2, skill3, skill4, interact, jump, activateEquipment, sprint, ping;
        public Vector3 moveVector { get; set; }
    }

    public class SetStateOnHurt : MonoBehaviour
    {
        public bool canBeStunned { get; set; } = true;
        public float stunDuration;
        public void SetStun(float duration) { if (canBeStunned) stunDuration = duration; }
    }

    public class HurtBox : MonoBehaviour { }

    public class MinionOwnership : MonoBehaviour
    {
        public CharacterMaster ownerMaster { get; private set; }
        public void SetOwner(CharacterMaster newOwner) => ownerMaster = newOwner;
    }
}
