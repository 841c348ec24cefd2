// Stand-in driver: the game's interactables. Builds each kind (chests, shops, printers, shrines,
// void chests, backpacks…) as its spawn card's prefab, spawns through DirectorCore, opens them
// through the opener's Interactor, populates a stage through SceneDirector, and lands droplets as
// pickups in the nearest living player's inventory. Also switches artifacts for the host.
using System;
using System.Collections.Generic;
using System.Linq;
using RoR2;
using UnityEngine;
using Object = UnityEngine.Object;

namespace StandIn
{
    public static class Interactables
    {
        /// <summary>A droplet the game created, and who took what from it when it landed.</summary>
        public sealed class Droplet
        {
            public GenericPickupController.CreatePickupInfo Info;
            public Vector3 Position;
            public PickupIndex Taken = PickupIndex.none;
            public CharacterMaster PickedUpBy;

            public override string ToString()
            {
                string what = Content.PickupName(Info.pickup.pickupIndex);
                if (Info.pickerOptions != null && Info.pickerOptions.Length > 0)
                    what = "choice of " + string.Join("/", Info.pickerOptions.Select(o => Content.PickupName(o.pickupIndex)));
                return PickedUpBy != null ? $"{what} -> {PlayerName(PickedUpBy)} took {Content.PickupName(Taken)}" : $"{what} (on the ground)";
            }
        }

        private sealed class Kind
        {
            public string Key, Card, Prefab, Category;
            public int Credits, Weight;
            public Action<GameObject> Build;
        }

        public const string QualityGuid = "com.Gorakh.ItemQualities";
        public static readonly List<Droplet> Droplets = new List<Droplet>();
        /// <summary>Every interactable of the current stage (its population, preplaced ones, host spawns).</summary>
        public static readonly List<GameObject> Spawned = new List<GameObject>();
        private static readonly Dictionary<string, InteractableSpawnCard> _cards = new Dictionary<string, InteractableSpawnCard>();
        private static System.Random _rng = new System.Random(1);
        private static int _placed;

        static Interactables() => World.OnReset += () =>
        {
            Droplets.Clear();
            Spawned.Clear();
            _cards.Clear();
            _rng = new System.Random(1);
            _placed = 0;
        };

        // ---- The kinds ----

        private static readonly Kind[] Kinds =
        {
            K("chest1", "Chest1", "Chests", 15, 24, Chest("CHEST1", CostTypeIndex.Money, 25, c => { })),
            K("chest2", "Chest2", "Chests", 30, 6, Chest("CHEST2", CostTypeIndex.Money, 50, c => Weights(c, 0f, 0.8f, 0.2f))),
            K("goldchest", "GoldChest", "Chests", 60, 1, Chest("GOLDCHEST", CostTypeIndex.Money, 400, c => Weights(c, 0f, 0f, 1f))),
            K("equipmentbarrel", "EquipmentBarrel", "Chests", 8, 4, Chest("EQUIPMENTBARREL", CostTypeIndex.Money, 25, c => c.dropsEquipment = true)),
            K("lunarchest", "LunarChest", "Chests", 15, 2, Chest("LUNAR_CHEST", CostTypeIndex.LunarCoin, 1, c => Weights(c, 0f, 0f, 0f, 1f))),
            K("casinochest", "CasinoChest", "Chests", 15, 3, Roulette),
            K("multishop", "TripleShop", "Chests", 20, 6, Multi("MultiShopTerminal", Terminal("MULTISHOP_TERMINAL", CostTypeIndex.Money, 25, ItemTier.Tier1, false, false))),
            K("equipmentmultishop", "TripleShopEquipment", "Chests", 20, 2, Multi("MultiShopEquipmentTerminal", Terminal("MULTISHOP_EQUIPMENT_TERMINAL", CostTypeIndex.Money, 50, ItemTier.Tier1, true, false))),
            K("shopterminal", "MultiShopTerminal", null, 0, 0, Terminal("MULTISHOP_TERMINAL", CostTypeIndex.Money, 25, ItemTier.Tier1, false, false)),
            K("printer", "Duplicator", "Duplicator", 10, 8, Terminal("DUPLICATOR", CostTypeIndex.WhiteItem, 1, ItemTier.Tier1, false, true)),
            K("printer2", "DuplicatorGreen", "Duplicator", 10, 3, Terminal("DUPLICATOR_GREEN", CostTypeIndex.GreenItem, 1, ItemTier.Tier2, false, true)),
            K("printer3", "DuplicatorRed", "Duplicator", 10, 1, Terminal("DUPLICATOR_RED", CostTypeIndex.RedItem, 1, ItemTier.Tier3, false, true)),
            K("printerboss", "DuplicatorBoss", "Duplicator", 10, 1, Terminal("DUPLICATOR_BOSS", CostTypeIndex.BossItem, 1, ItemTier.Boss, false, true)),
            K("fabricator", "Fabricator", "Fabricator", 15, 1, Terminal("FABRICATOR", CostTypeIndex.Money, 50, ItemTier.Tier2, false, false)),
            K("chanceshrine", "ShrineChance", "Shrines", 10, 4, ChanceShrine),
            K("mountainshrine", "ShrineBoss", "Shrines", 10, 2, go => Purchase(go, "SHRINE_BOSS", CostTypeIndex.None, 0).onPurchase = go.AddComponent<ShrineBossBehavior>().AddShrineStack),
            K("combatshrine", "ShrineCombat", "Shrines", 10, 2, go => Purchase(go, "SHRINE_COMBAT", CostTypeIndex.None, 0).onPurchase = go.AddComponent<ShrineCombatBehavior>().AddShrineStack),
            K("voidchest", "VoidChest", "Void Stuff", 10, 3, Chest("VOID_CHEST", CostTypeIndex.PercentHealth, 20, c => c.dropsVoid = true)),
            K("voidcradle", "VoidCradle", "Void Stuff", 10, 2, Option("VOID_CRADLE", CostTypeIndex.PercentHealth, 20, ItemTier.VoidTier1, "VoidOptionPickup",
                ItemTier.VoidTier1, ItemTier.VoidTier2, ItemTier.VoidTier3)),
            K("voidtriple", "VoidTriple", "Void Stuff", 20, 2, Option("VOID_TRIPLE", CostTypeIndex.Money, 25, ItemTier.Tier2, "OptionPickup",
                ItemTier.Tier1, ItemTier.Tier2, ItemTier.Tier3)),
            K("scavbackpack", "ScavBackpack", null, 0, 0, Backpack(10, c => { })),
            K("lunarscavbackpack", "ScavLunarBackpack", null, 0, 0, Backpack(5, c => Weights(c, 0f, 0f, 0f, 1f))),
            K("voidlockbox", "LockboxVoid", null, 0, 0, Chest("LOCKBOXVOID", CostTypeIndex.None, 0, c => c.dropsVoid = true)),
            K("qualitychest1", "QualityChest1", "Chests", 15, 4, Chest("QUALITYCHEST1", CostTypeIndex.Money, 25, c => { })),
            K("qualitychest2", "QualityChest2", "Chests", 30, 2, Chest("QUALITYCHEST2", CostTypeIndex.Money, 50, c => Weights(c, 0f, 0.8f, 0.2f))),
            K("qualityequipmentbarrel", "QualityEquipmentBarrel", "Chests", 8, 2, Chest("QUALITYEQUIPMENTBARREL", CostTypeIndex.Money, 25, c => c.dropsEquipment = true)),
        };

        private static readonly Dictionary<string, float> CategoryWeights = new Dictionary<string, float>
        {
            ["Chests"] = 45f, ["Void Stuff"] = 6f, ["Shrines"] = 10f, ["Duplicator"] = 8f, ["Fabricator"] = 2f,
        };

        public static IEnumerable<string> KindNames => Kinds.Select(k => k.Key);

        private static Kind K(string key, string prefab, string category, int credits, int weight, Action<GameObject> build) =>
            new Kind { Key = key, Card = "isc" + prefab, Prefab = prefab, Category = category, Credits = credits, Weight = weight, Build = build };

        private static void Weights(ChestBehavior c, float t1, float t2, float t3, float lunar = 0f)
        {
            c.tier1Chance = t1; c.tier2Chance = t2; c.tier3Chance = t3; c.lunarChance = lunar;
        }

        private static PurchaseInteraction Purchase(GameObject go, string token, CostTypeIndex type, int cost)
        {
            var pi = go.AddComponent<PurchaseInteraction>();
            pi.displayNameToken = token + "_NAME";
            pi.contextToken = token + "_CONTEXT";
            pi.costType = type;
            pi.cost = type == CostTypeIndex.Money && Run.instance != null ? Run.instance.GetDifficultyScaledCost(cost) : cost;
            pi.saleStarCompatible = type == CostTypeIndex.Money;
            return pi;
        }

        private static Action<GameObject> Chest(string token, CostTypeIndex type, int cost, Action<ChestBehavior> set) => go =>
        {
            var chest = go.AddComponent<ChestBehavior>();
            set(chest);
            Purchase(go, token, type, cost).onPurchase = who => chest.Open();
        };

        private static Action<GameObject> Backpack(int items, Action<ChestBehavior> set) => go =>
        {
            set(go.AddComponent<ChestBehavior>());
            var pack = go.AddComponent<ScavBackpackBehavior>();
            pack.totalItems = items;
            Purchase(go, "SCAVBACKPACK", CostTypeIndex.None, 0).onPurchase = who => pack.Open();
        };

        private static Action<GameObject> Option(string token, CostTypeIndex type, int cost, ItemTier display, string pickupPrefab, params ItemTier[] tiers) => go =>
        {
            var chest = go.AddComponent<OptionChestBehavior>();
            chest.displayTier = display;
            chest.optionTiers = tiers;
            chest.pickupPrefab = PickupPrefab(pickupPrefab);
            Purchase(go, token, type, cost).onPurchase = who => chest.Open();
        };

        private static readonly Dictionary<string, GameObject> _pickupPrefabs = new Dictionary<string, GameObject>();

        private static GameObject PickupPrefab(string name)
        {
            if (!_pickupPrefabs.TryGetValue(name, out var go) || go == null)
            {
                _pickupPrefabs[name] = go = new GameObject(name);
                go.SetActive(false);
                Object.DontDestroyOnLoad(go);
            }
            return go;
        }

        private static Action<GameObject> Terminal(string token, CostTypeIndex type, int cost, ItemTier tier, bool equipment, bool keeps) => go =>
        {
            var terminal = go.AddComponent<ShopTerminalBehavior>();
            terminal.itemTier = tier;
            terminal.dropsEquipment = equipment;
            terminal.keepsPickup = keeps;
            var pi = Purchase(go, token, type, cost);
            pi.onPurchase = who =>
            {
                terminal.DropPickup();
                if (keeps) pi.available = true;
                else if (go.transform.parent != null)
                    foreach (var sibling in go.transform.parent.gameObject.GetComponentsInChildren<PurchaseInteraction>()) sibling.available = false;
            };
        };

        private static Action<GameObject> Multi(string childName, Action<GameObject> child) => go =>
        {
            for (int i = 0; i < 3; i++)
            {
                var c = new GameObject(childName);
                c.transform.SetParent(go.transform);
                c.transform.position = go.transform.position + new Vector3(2f * i - 2f, 0f, 0f);
                child(c);
            }
        };

        private static void Roulette(GameObject go)
        {
            var chest = go.AddComponent<RouletteChestController>();
            // A purchase rolls and ejects one pickup at once, unlike the game's adaptive chest,
            // which cycles through its items over time and ejects the one showing when it is
            // bought.
            Purchase(go, "CASINOCHEST", CostTypeIndex.Money, 30).onPurchase = who => chest.EjectPickupServer(new UniquePickup { pickupIndex = chest.Roll() });
        }

        private static void ChanceShrine(GameObject go)
        {
            var shrine = go.AddComponent<ShrineChanceBehavior>();
            var pi = Purchase(go, "SHRINE_CHANCE", CostTypeIndex.Money, 17);
            pi.saleStarCompatible = false;
            pi.onPurchase = shrine.AddShrineStack;
        }

        // ---- Cards, spawning, the stage ----

        private static readonly Dictionary<string, string> Aliases = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["lunarpod"] = "lunarchest", ["duplicator"] = "printer", ["adaptivechest"] = "casinochest",
        };

        private static Kind Find(string kind) => kind != null && Aliases.TryGetValue(kind, out var real) ? Find(real) :
            Kinds.FirstOrDefault(k => string.Equals(k.Key, kind, StringComparison.OrdinalIgnoreCase) || string.Equals(k.Card, kind, StringComparison.OrdinalIgnoreCase)
                || string.Equals(k.Prefab, kind, StringComparison.OrdinalIgnoreCase));

        /// <summary>The kind's spawn card; its prefab is an inactive template kept across stages.</summary>
        public static InteractableSpawnCard Card(string kind)
        {
            var k = Find(kind) ?? throw new ArgumentException($"unknown interactable kind '{kind}'; kinds: {string.Join(", ", KindNames)}");
            if (_cards.TryGetValue(k.Key, out var card) && card.prefab != null) return card;
            Content.Init();
            var prefab = new GameObject(k.Prefab);
            prefab.SetActive(false);
            Object.DontDestroyOnLoad(prefab);
            k.Build(prefab);
            card = ScriptableObject.CreateInstance<InteractableSpawnCard>();
            card.name = k.Card;
            card.prefab = prefab;
            card.directorCreditCost = k.Credits;
            card.kind = k.Key;
            return _cards[k.Key] = card;
        }

        /// <summary>DirectorCore's spawn: a fresh copy of the card's prefab at the position.</summary>
        internal static GameObject Instantiate(SpawnCard card, Vector3 position)
        {
            var k = Find(card.kind);
            if (k == null || card.prefab == null) return null;
            // Unlike Object.Instantiate, this builds a new object by running the kind's Build
            // again rather than copying the card's prefab, so later edits to the prefab do not
            // reach the copies. The copy is also active, while Unity's clone of this inactive
            // prefab would stay inactive.
            var go = new GameObject(card.prefab.name + "(Clone)");
            go.transform.position = position;
            k.Build(go);
            Spawned.Add(go);
            return go;
        }

        private static void EnsureDirector()
        {
            Content.Init();
            if (DirectorCore.instance != null) return;
            var go = new GameObject("Director");
            go.AddComponent<DirectorCore>();
            go.AddComponent<SceneDirector>();
        }

        /// <summary>Spawns a kind through DirectorCore.TrySpawnObject (so spawn hooks act); null when a hook refused.</summary>
        public static GameObject Spawn(string kind, Vector3 position)
        {
            EnsureDirector();
            var go = DirectorCore.instance.TrySpawnObject(new DirectorSpawnRequest(Card(kind), new DirectorPlacementRule { position = position }));
            Record(go != null ? $"spawned {go.name} at {position}" : $"spawn of {kind} refused");
            return go;
        }

        /// <summary>An interactable the stage's scene holds from the start (not the director's), so no spawn hook acts on it.</summary>
        public static GameObject Place(string kind, Vector3 position)
        {
            var go = Instantiate(Card(kind), position);
            Record($"placed {go.name} at {position}");
            return go;
        }

        /// <summary>The stage's deck: one card per kind of each category, the quality chests only with ItemQualities loaded.</summary>
        internal static DirectorCardCategorySelection Deck()
        {
            bool quality = BepInEx.Bootstrap.Chainloader.PluginInfos.ContainsKey(QualityGuid);
            var deck = ScriptableObject.CreateInstance<DirectorCardCategorySelection>();
            deck.name = "dccsStandInInteractables";
            deck.categories = CategoryWeights.Select(cw => new DirectorCardCategorySelection.Category
            {
                name = cw.Key,
                selectionWeight = cw.Value,
                cards = Kinds.Where(k => k.Category == cw.Key && (quality || !k.Key.StartsWith("quality")))
                    .Select(k => new DirectorCard { spawnCard = Card(k.Key), selectionWeight = k.Weight }).ToArray(),
            }).ToArray();
            return deck;
        }

        /// <summary>SceneDirector.PopulateScene for the current stage, with credits growing with stages cleared.</summary>
        public static void PopulateStage()
        {
            EnsureDirector();
            _placed = 0;
            Spawned.Clear();
            var director = DirectorCore.instance.GetComponent<SceneDirector>();
            // The credit is fixed at 100 plus 20 per stage cleared, whatever the scene or player
            // count, unlike the game, which takes the base credit from the stage's
            // ClassicStageInfo.
            director.interactableCredit = 100 + 20 * (Run.instance != null ? Run.instance.stageClearCount : 0);
            director.PopulateScene();
        }

        internal static Vector3 NextPosition()
        {
            int i = _placed++;
            return new Vector3(-30f + 6f * (i % 11), 0f, 12f + 6f * (i / 11));
        }

        /// <summary>The opener's body interacts with the target (or, for a multishop, its first open terminal).</summary>
        public static bool Open(GameObject target, CharacterMaster opener)
        {
            var body = opener != null ? opener.GetBody() : null;
            if (target == null || body == null) return false;
            var interactor = body.GetComponent<Interactor>() ?? body.gameObject.AddComponent<Interactor>();
            var purchase = target.GetComponent<PurchaseInteraction>()
                ?? target.GetComponentsInChildren<PurchaseInteraction>().FirstOrDefault(p => p.available);
            interactor.PerformInteraction(purchase != null ? purchase.gameObject : target);
            return true;
        }

        /// <summary>One line about an interactable: name, cost, and the pickup a shop or printer shows.</summary>
        public static string Describe(GameObject go)
        {
            if (go == null) return "(gone)";
            var parts = go.GetComponentsInChildren<PurchaseInteraction>().Select(pi =>
            {
                var shop = pi.GetComponent<ShopTerminalBehavior>();
                string shows = shop != null ? " " + Content.PickupName(shop.CurrentPickupIndex()) : "";
                return $"{pi.cost} {pi.costType}{shows}{(pi.available ? "" : " (closed)")}";
            });
            return $"{go.name} at {go.transform.position}: {string.Join("; ", parts)}";
        }

        // ---- Drops ----

        public static float Roll() => Run.instance != null && Run.instance.stageRng != null ? Run.instance.stageRng.RangeFloat(0f, 1f) : (float)_rng.NextDouble();

        internal static PickupIndex Pick(List<PickupIndex> list) =>
            list == null || list.Count == 0 ? PickupIndex.none : list[Math.Min(list.Count - 1, (int)(Roll() * list.Count))];

        internal static List<PickupIndex> DropList(ItemTier tier)
        {
            var run = Run.instance;
            List<PickupIndex> list = null;
            if (run != null)
                switch (tier)
                {
                    case ItemTier.Tier1: list = run.availableTier1DropList; break;
                    case ItemTier.Tier2: list = run.availableTier2DropList; break;
                    case ItemTier.Tier3: list = run.availableTier3DropList; break;
                    case ItemTier.Boss: list = run.availableBossDropList; break;
                    case ItemTier.Lunar: list = run.availableLunarItemDropList; break;
                    case ItemTier.VoidTier1: list = run.availableVoidTier1DropList; break;
                    case ItemTier.VoidTier2: list = run.availableVoidTier2DropList; break;
                    case ItemTier.VoidTier3: list = run.availableVoidTier3DropList; break;
                    case ItemTier.VoidBoss: list = run.availableVoidBossDropList; break;
                }
            return list != null && list.Count > 0 ? list : Content.PickupsOfTier(tier);
        }

        internal static List<PickupIndex> EquipmentList()
        {
            var list = Run.instance != null ? Run.instance.availableEquipmentDropList : null;
            return list != null && list.Count > 0 ? list : Content.EquipmentPickups(false);
        }

        internal static PickupIndex RollTier(float t1, float t2, float t3, float lunar, bool voidItems)
        {
            float r = Roll() * (t1 + t2 + t3 + lunar);
            var tier = r < t1 ? ItemTier.Tier1 : r < t1 + t2 ? ItemTier.Tier2 : r < t1 + t2 + t3 ? ItemTier.Tier3 : ItemTier.Lunar;
            if (voidItems) tier = tier == ItemTier.Tier1 ? ItemTier.VoidTier1 : tier == ItemTier.Tier2 ? ItemTier.VoidTier2 : ItemTier.VoidTier3;
            return Pick(DropList(tier));
        }

        internal static void Drop(PickupIndex pickup, Transform at)
        {
            if (pickup == PickupIndex.none) return;
            PickupDropletController.CreatePickupDroplet(new GenericPickupController.CreatePickupInfo { pickup = new UniquePickup { pickupIndex = pickup } },
                at.position + Vector3.up * 2f, Vector3.up * 15f);
        }

        /// <summary>PickupDropletController's own body: the droplet is recorded and lands at once.</summary>
        internal static void DropletCreated(GenericPickupController.CreatePickupInfo info, Vector3 position, Vector3 velocity)
        {
            // The velocity is ignored and the droplet lands at its launch point. Drop therefore
            // leaves the pickup 2 units above the opener's transform, unlike the game, where the
            // droplet flies under physics and the pickup appears where it touches down.
            var droplet = new Droplet { Info = info, Position = position };
            Droplets.Add(droplet);
            DropletLanded(droplet);
        }

        /// <summary>The droplet becomes a pickup that the nearest living player takes (the first option of a choice); equipment is left lying.</summary>
        public static void DropletLanded(Droplet droplet)
        {
            var go = new GameObject("GenericPickup");
            go.transform.position = droplet.Position;
            var controller = go.AddComponent<GenericPickupController>();
            controller.pickup = droplet.Info.pickup;
            var pickup = droplet.Info.pickup;
            if (droplet.Info.pickerOptions != null && droplet.Info.pickerOptions.Length > 0)
            {
                go.AddComponent<PickupPickerController>().options = droplet.Info.pickerOptions;
                pickup.pickupIndex = droplet.Info.pickerOptions[0].pickupIndex;
            }
            // Equipment stays on the ground until a player uses it; items are taken on touch.
            var def = PickupCatalog.GetPickupDef(pickup.pickupIndex);
            // The nearest living player at any distance takes the item without touching it. Lying
            // equipment never reaches Grant.
            var master = def != null && def.equipmentIndex == EquipmentIndex.None ? NearestLivingPlayer(droplet.Position) : null;
            if (master == null)
            {
                Record($"droplet {droplet}");
                return;
            }
            Grant(master, pickup);
            droplet.Taken = pickup.pickupIndex;
            droplet.PickedUpBy = master;
            Record($"droplet {droplet}");
            Object.Destroy(go);
        }

        private static CharacterMaster NearestLivingPlayer(Vector3 position)
        {
            CharacterMaster best = null;
            float bestDistance = float.MaxValue;
            foreach (var pcmc in PlayerCharacterMasterController.instances)
            {
                var body = pcmc != null && pcmc.master != null ? pcmc.master.GetBody() : null;
                if (body == null || (body.healthComponent != null && !body.healthComponent.alive)) continue;
                float d = Vector3.Distance(body.corePosition, position);
                if (d < bestDistance) { bestDistance = d; best = pcmc.master; }
            }
            return best;
        }

        private static void Grant(CharacterMaster master, UniquePickup pickup)
        {
            var def = PickupCatalog.GetPickupDef(pickup.pickupIndex);
            if (master.inventory == null) return;
            if (def.itemIndex != ItemIndex.None)
            {
                if (pickup.isRental) master.inventory.GiveItemRented(def.itemIndex, 1);
                else master.inventory.GiveItemPermanent(def.itemIndex, 1);
            }
            else
            {
                var slot = master.inventory.activeEquipmentLocation;
                master.inventory.SetEquipmentIndex(def.equipmentIndex, ref slot);
            }
            CharacterMasterNotificationQueue.PushPickupNotification(master, pickup);
        }

        private static string PlayerName(CharacterMaster master)
        {
            var user = master.playerCharacterMasterController != null ? master.playerCharacterMasterController.networkUser : null;
            return user != null ? user.userName : master.name;
        }

        /// <summary>A line of what the game did (paid, refused, shrine results, droplets), in the run's recorded events.</summary>
        internal static void Record(string line) => GameRun.Record(GameRun.Events, "interact", line);

        // ---- Artifacts ----

        /// <summary>Enables or disables an artifact of the running game by its name (cachedName, token or English name).</summary>
        public static bool SetArtifact(string name, bool enabled)
        {
            Content.Init();
            var def = ArtifactCatalog.defs.FirstOrDefault(d => string.Equals(d.cachedName, name, StringComparison.OrdinalIgnoreCase)
                || string.Equals(d.nameToken, name, StringComparison.OrdinalIgnoreCase)
                || string.Equals(Language.GetString(d.nameToken).Replace(" ", ""), name.Replace(" ", ""), StringComparison.OrdinalIgnoreCase));
            var manager = RunArtifactManager.instance;
            if (def == null || manager == null) return false;
            manager.SetArtifactEnabledServer(def, enabled);
            Record($"artifact {def.cachedName} {(manager.IsArtifactEnabled(def) ? "enabled" : "disabled")}");
            return true;
        }
    }
}
