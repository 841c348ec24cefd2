// Stand-in driver: the game's content set. Builds the catalogs (items, equipment, elites, buffs,
// artifacts, pickups) once from a small fixed list: a few items of each tier plus every item,
// equipment, artifact and buff that the plug-in names, and gives the lists a run draws from.
// Stand-in plug-ins append their own items and equipment; those go with the world.
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using RoR2;
using UnityEngine;

namespace StandIn
{
    /// <summary>
    /// Build runs once and records each catalog's size; every world reset cuts the catalogs back to
    /// those sizes, so content appended later through AddItem, AddEquipment or the artifact catalog
    /// lasts only until the next reset. Item, equipment and pickup indices are positions in their
    /// arrays, and at build the pickups number all items first, then all equipment, so a built
    /// equipment's pickup index is the built item count plus its equipment index. Init also puts
    /// the English names back when the language table has lost them.
    /// </summary>
    public static class Content
    {
        private static bool _built, _ready;
        private static int _baseArtifacts, _baseItems, _baseEquipment, _basePickups;
        private static Sprite _icon;
        private static readonly List<BuffDef> _buffs = new List<BuffDef>();
        private static readonly Dictionary<string, string> _english = new Dictionary<string, string>();
        private static readonly Dictionary<string, DroneDef> _drones = new Dictionary<string, DroneDef>();

        private static readonly (ItemTier tier, string names)[] ItemSet =
        {
            (ItemTier.Tier1, "Syringe Pebble Feather LowerPricedChests SaleStar"),
            (ItemTier.Tier2, "Lantern Compass ExtraShrineItem ChanceDoll"),
            (ItemTier.Tier3, "Clover Crown Comet"),
            (ItemTier.Boss, "BossHorn BossCore"),
            (ItemTier.Lunar, "LunarDagger GoldOnHit ShieldOnly RepeatHeal AutoCastEquipment LunarTrinket FocusConvergence MonstersOnShrineUse " +
                "RandomDamageZone LunarBadLuck LunarPrimaryReplacement LunarSecondaryReplacement LunarUtilityReplacement LunarSpecialReplacement " +
                "RandomlyLunar LunarSun HalfSpeedDoubleHealth HalfAttackSpeedHalfCooldowns OnLevelUpFreeUnlock TransferDebuffOnHit"),
            (ItemTier.VoidTier1, "VoidPebble VoidFeather"),
            (ItemTier.VoidTier2, "VoidLantern VoidCompass"),
            (ItemTier.VoidTier3, "VoidCrown"),
            (ItemTier.VoidBoss, "VoidBossCore"),
            (HexTier, "HexCurse RoamingItemDisable SlipperyGround IncreasedDifficulty RandomDebuffOnInteract Blindness WeakAssHamstring " +
                "OutOfTPRadius HexMountain LowerHealing HexHaunting Mimicry BarrierEnemiesOnKill ShareItemsWithEnemies"),
            (ItemTier.NoTier, "LowerPricedChestsConsumed MinionLeash InvadingDoppelganger"),
        };
        private const string HiddenItems = "MinionLeash InvadingDoppelganger";
        private const string Equipment = "Blaster Scanner Jetpack";
        private const string LunarEquipment = "Tonic Meteor BurnNearby CrippleWard SpawnAltar";
        private const string Aspects = "AffixRed AffixBlue AffixWhite AffixPoison AffixHaunted AffixLunar EliteEarthEquipment EliteVoidEquipment";
        private const string Buffs = "PermanentCurse Nullified";
        private const string Artifacts = "Bomb EliteOnly FriendlyFire MixEnemy SingleMonsterType Swarms WeakAssKnees WispOnDeath Glass " +
            "MonsterTeamGainsItems ShadowClone RandomSurvivorOnRespawn Enigma Sacrifice Command TeamDeath Devotion Delusion Rebirth Warfare";

        /// <summary>The curse tier the plug-in reads as (ItemTier)13.</summary>
        public const ItemTier HexTier = (ItemTier)13;

        static Content()
        {
            // Catalogs stay built; what plug-ins added at run time goes with the world.
            World.OnReset += () =>
            {
                if (_built && ArtifactCatalog.defs.Count > _baseArtifacts)
                    ArtifactCatalog.defs.RemoveRange(_baseArtifacts, ArtifactCatalog.defs.Count - _baseArtifacts);
                if (_built)
                {
                    ItemCatalog.defs = ItemCatalog.defs.Take(_baseItems).ToArray();
                    EquipmentCatalog.defs = EquipmentCatalog.defs.Take(_baseEquipment).ToArray();
                    PickupCatalog.defs = PickupCatalog.defs.Take(_basePickups).ToArray();
                }
                _drones.Clear();
            };
        }

        private static string[] Split(string names) => names.Split(' ');
        private static string Display(string name) => Regex.Replace(name, "(?<=[a-z])(?=[A-Z])|(?<=[A-Za-z])(?=[0-9])", " ");

        public static void Init()
        {
            if (!_built)
            {
                _built = true;
                Build();
                _ready = true;
            }
            if (_ready && !Language.english.TokenIsRegistered("ITEM_SYRINGE_NAME"))
                foreach (var kv in _english) Language.english.SetStringByToken(kv.Key, kv.Value);
        }

        private static void Build()
        {
            _icon = Sprite.Create(new Texture2D(64, 64) { name = "StandInIcon" }, new Rect(0, 0, 64, 64), new Vector2(0.5f, 0.5f));
            foreach (var name in Split(Buffs + " " + Aspects))
                _buffs.Add(new BuffDef { name = name, buffIndex = (BuffIndex)_buffs.Count });

            var items = new List<ItemDef>();
            foreach (var (tier, names) in ItemSet)
                foreach (var name in Split(names))
                {
                    var def = ScriptableObject.CreateInstance<ItemDef>();
                    def.name = name;
                    def.itemIndex = (ItemIndex)items.Count;
                    def.tier = tier;
                    def.hidden = HiddenItems.Contains(name);
                    def.canRemove = tier != ItemTier.NoTier;
                    def.nameToken = Token("ITEM_", name);
                    def.pickupIconSprite = _icon;
                    items.Add(def);
                }
            ItemCatalog.defs = items.ToArray();

            var equipment = new List<EquipmentDef>();
            void AddEquipment(string names, bool lunar, bool aspect)
            {
                foreach (var name in Split(names))
                {
                    var def = ScriptableObject.CreateInstance<EquipmentDef>();
                    def.name = name;
                    def.equipmentIndex = (EquipmentIndex)equipment.Count;
                    def.isLunar = lunar;
                    def.canDrop = !aspect;
                    def.passiveBuffDef = aspect ? Buff(name) : null;
                    def.nameToken = Token("EQUIPMENT_", name);
                    def.pickupIconSprite = _icon;
                    equipment.Add(def);
                }
            }
            AddEquipment(Equipment, false, false);
            AddEquipment(LunarEquipment, true, false);
            AddEquipment(Aspects, false, true);
            EquipmentCatalog.defs = equipment.ToArray();

            EliteCatalog.defs = Split(Aspects).Select((name, i) =>
            {
                var def = ScriptableObject.CreateInstance<EliteDef>();
                def.name = "Elite" + name.Replace("Affix", "").Replace("Elite", "").Replace("Equipment", "");
                def.eliteIndex = (EliteIndex)i;
                def.eliteEquipmentDef = equipment.First(e => e.name == name);
                return def;
            }).ToArray();

            var pickups = new List<PickupDef>();
            foreach (var item in items)
                pickups.Add(new PickupDef
                {
                    pickupIndex = new PickupIndex(pickups.Count), internalName = "ItemIndex." + item.name, itemIndex = item.itemIndex,
                    itemTier = item.tier, nameToken = item.nameToken, baseColor = TierColor(item.tier), iconSprite = _icon,
                });
            foreach (var eq in equipment)
                pickups.Add(new PickupDef
                {
                    pickupIndex = new PickupIndex(pickups.Count), internalName = "EquipmentIndex." + eq.name, equipmentIndex = eq.equipmentIndex,
                    nameToken = eq.nameToken, baseColor = eq.isLunar ? TierColor(ItemTier.Lunar) : new Color(1f, 0.6f, 0.1f), iconSprite = _icon,
                });
            PickupCatalog.defs = pickups.ToArray();
            (_baseItems, _baseEquipment, _basePickups) = (items.Count, equipment.Count, pickups.Count);

            foreach (var name in Split(Artifacts))
            {
                var def = ScriptableObject.CreateInstance<ArtifactDef>();
                def.name = def.cachedName = name;
                def.nameToken = Token("ARTIFACT_", name);
                def.smallIconSelectedSprite = def.smallIconDeselectedSprite = _icon;
                ArtifactCatalog.Add(def);
            }
            _baseArtifacts = ArtifactCatalog.defs.Count;

            // Sets each public static field to the def named like the field, or to null when the
            // set has none, whereas the game fills all of them from its content packs.
            Fill(typeof(RoR2Content.Items), n => items.FirstOrDefault(d => d.name == n));
            Fill(typeof(DLC4Content.Items), n => items.FirstOrDefault(d => d.name == n));
            Fill(typeof(RoR2Content.Equipment), n => equipment.FirstOrDefault(d => d.name == n));
            Fill(typeof(DLC1Content.Equipment), n => equipment.FirstOrDefault(d => d.name == n));
            Fill(typeof(RoR2Content.Buffs), Buff);
            Fill(typeof(RoR2Content.Artifacts), ArtifactCatalog.FindArtifactDef);
        }

        private static string Token(string prefix, string name)
        {
            string token = prefix + name.ToUpperInvariant() + "_NAME";
            _english[token] = Display(name);
            return token;
        }

        private static void Fill(System.Type holder, System.Func<string, object> find)
        {
            foreach (var f in holder.GetFields(BindingFlags.Public | BindingFlags.Static)) f.SetValue(null, find(f.Name));
        }

        private static Color TierColor(ItemTier tier)
        {
            switch (tier)
            {
                case ItemTier.Tier1: return new Color(0.9f, 0.9f, 0.9f);
                case ItemTier.Tier2: return new Color(0.4f, 0.85f, 0.3f);
                case ItemTier.Tier3: return new Color(0.9f, 0.25f, 0.25f);
                case ItemTier.Boss: return new Color(0.95f, 0.85f, 0.2f);
                case ItemTier.Lunar: return new Color(0.3f, 0.6f, 1f);
                case ItemTier.VoidTier1: case ItemTier.VoidTier2: case ItemTier.VoidTier3: case ItemTier.VoidBoss: return new Color(0.8f, 0.3f, 0.9f);
                default: return new Color(0.5f, 0.5f, 0.5f);
            }
        }

        // ---- Content a stand-in plug-in adds (as its content pack would); it goes with the world ----

        /// <summary>Appends an item with its pickup to the catalogs, its name token giving the English name.</summary>
        public static ItemDef AddItem(string name, ItemTier tier, string englishName)
        {
            Init();
            var def = ScriptableObject.CreateInstance<ItemDef>();
            def.name = name;
            def.itemIndex = (ItemIndex)ItemCatalog.defs.Length;
            def.tier = tier;
            def.nameToken = Named("ITEM_", name, englishName);
            def.pickupIconSprite = _icon;
            ItemCatalog.defs = ItemCatalog.defs.Append(def).ToArray();
            AddPickup(new PickupDef { internalName = "ItemIndex." + name, itemIndex = def.itemIndex, itemTier = tier, nameToken = def.nameToken, baseColor = TierColor(tier) });
            return def;
        }

        /// <summary>Appends an equipment with its pickup to the catalogs.</summary>
        public static EquipmentDef AddEquipment(string name, string englishName, bool lunar, bool canDrop)
        {
            Init();
            var def = ScriptableObject.CreateInstance<EquipmentDef>();
            def.name = name;
            def.equipmentIndex = (EquipmentIndex)EquipmentCatalog.defs.Length;
            def.isLunar = lunar;
            def.canDrop = canDrop;
            def.nameToken = Named("EQUIPMENT_", name, englishName);
            def.pickupIconSprite = _icon;
            EquipmentCatalog.defs = EquipmentCatalog.defs.Append(def).ToArray();
            AddPickup(new PickupDef { internalName = "EquipmentIndex." + name, equipmentIndex = def.equipmentIndex, nameToken = def.nameToken,
                baseColor = lunar ? TierColor(ItemTier.Lunar) : new Color(1f, 0.6f, 0.1f) });
            return def;
        }

        private static string Named(string prefix, string name, string englishName)
        {
            string token = prefix + name.ToUpperInvariant() + "_NAME";
            _english[token] = englishName;
            Language.english.SetStringByToken(token, englishName);
            return token;
        }

        private static void AddPickup(PickupDef def)
        {
            def.pickupIndex = new PickupIndex(PickupCatalog.defs.Length);
            def.iconSprite = _icon;
            PickupCatalog.defs = PickupCatalog.defs.Append(def).ToArray();
        }

        // ---- Lists and look-ups for the run, the host and the other parts of the stand-in ----

        /// <summary>Pickups of the items of a tier that can drop (not hidden), in catalog order.</summary>
        public static List<PickupIndex> PickupsOfTier(ItemTier tier)
        {
            Init();
            return ItemCatalog.defs.Where(d => d.tier == tier && !d.hidden).Select(d => PickupCatalog.FindPickupIndex(d.itemIndex)).ToList();
        }

        /// <summary>Pickups of the equipment that can drop, lunar or not.</summary>
        public static List<PickupIndex> EquipmentPickups(bool lunar)
        {
            Init();
            return EquipmentCatalog.defs.Where(d => d.canDrop && d.isLunar == lunar).Select(d => PickupCatalog.FindPickupIndex(d.equipmentIndex)).ToList();
        }

        /// <summary>Every buff of the content set, indexed by BuffIndex.</summary>
        public static IReadOnlyList<BuffDef> AllBuffs { get { Init(); return _buffs; } }

        public static BuffDef Buff(string name) { Init(); return _buffs.FirstOrDefault(b => b.name == name); }

        /// <summary>The pickup of an item or equipment by internal name or English display name (case ignored), or none.</summary>
        public static PickupIndex FindPickup(string name)
        {
            Init();
            string Key(string s) => (s ?? "").Replace(" ", "").ToLowerInvariant();
            var def = PickupCatalog.defs.FirstOrDefault(p => Key(p.internalName.Substring(p.internalName.IndexOf('.') + 1)) == Key(name)
                || (_english.TryGetValue(p.nameToken, out var en) && Key(en) == Key(name)));
            return def?.pickupIndex ?? PickupIndex.none;
        }

        /// <summary>The English name of a pickup, for the host's output.</summary>
        public static string PickupName(PickupIndex pickup)
        {
            var def = PickupCatalog.GetPickupDef(pickup);
            return def == null ? "none" : _english.TryGetValue(def.nameToken, out var en) ? en : def.internalName;
        }

        /// <summary>A drone definition whose master prefab is the master catalog's one of that name.</summary>
        public static DroneDef Drone(string masterName)
        {
            if (!_drones.TryGetValue(masterName, out var def) || def.masterPrefab == null)
                _drones[masterName] = def = new DroneDef { masterPrefab = MasterCatalog.FindMasterPrefab(masterName) };
            return def.masterPrefab != null ? def : null;
        }
    }
}
