// Stand-in for the game's interactable behaviours (ChestBehavior, OptionChestBehavior,
// ScavBackpackBehavior, ShopTerminalBehavior, RouletteChestController, ShrineChanceBehavior,
// ShrineBossBehavior, BossGroup): each rolls its pickups from the run's drop lists and drops them
// through PickupDropletController; the hooked methods run their On.RoR2 hooks.
using System.Linq;
using UnityEngine;
using Drops = StandIn.Interactables;

namespace RoR2
{
    public class ChestBehavior : MonoBehaviour
    {
        public float tier1Chance = 0.8f, tier2Chance = 0.2f, tier3Chance = 0.01f, lunarChance;
        /// <summary>Equipment barrels drop equipment; void chests drop the void tier of the rolled tier.</summary>
        public bool dropsEquipment, dropsVoid;
        public PickupIndex dropPickup = PickupIndex.none;

        public PickupIndex Roll() =>
            dropsEquipment ? Drops.Pick(Drops.EquipmentList()) : Drops.RollTier(tier1Chance, tier2Chance, tier3Chance, lunarChance, dropsVoid);

        public void Open()
        {
            if (dropPickup == PickupIndex.none) dropPickup = Roll();
            ItemDrop();
        }

        public void ItemDrop() => On.RoR2.ChestBehavior.Chain_ItemDrop(static self =>
        {
            if (self.dropPickup == PickupIndex.none) return;
            Drops.Drop(self.dropPickup, self.transform);
            self.dropPickup = PickupIndex.none;
        })(this);
    }

    public class OptionChestBehavior : MonoBehaviour
    {
        public ItemTier displayTier = ItemTier.Tier1;
        public ItemTier[] optionTiers = { ItemTier.Tier1, ItemTier.Tier2, ItemTier.Tier3 };
        public GameObject pickupPrefab;
        private PickupPickerController.Option[] generatedPickups;

        public void Roll() =>
            generatedPickups = optionTiers.Select(t => new PickupPickerController.Option { pickupIndex = Drops.Pick(Drops.DropList(t)) }).ToArray();

        public void Open()
        {
            if (generatedPickups == null) Roll();
            ItemDrop();
        }

        public void ItemDrop() => On.RoR2.OptionChestBehavior.Chain_ItemDrop(static self =>
        {
            if (self.generatedPickups == null || self.generatedPickups.Length == 0) return;
            PickupDropletController.CreatePickupDroplet(new GenericPickupController.CreatePickupInfo
            {
                pickup = new UniquePickup { pickupIndex = self.generatedPickups[0].pickupIndex },
                pickerOptions = self.generatedPickups,
                prefabOverride = self.pickupPrefab,
            }, self.transform.position + Vector3.up * 2f, Vector3.up * 10f);
            self.generatedPickups = null;
        })(this);
    }

    public class ScavBackpackBehavior : MonoBehaviour
    {
        public int totalItems = 10;

        public void Open() => On.RoR2.ScavBackpackBehavior.Chain_Open(static self =>
        {
            for (int i = 0; i < self.totalItems; i++) self.ItemDrop();
        })(this);

        public void ItemDrop() => On.RoR2.ScavBackpackBehavior.Chain_ItemDrop(static self =>
        {
            var chest = self.GetComponent<ChestBehavior>();
            Drops.Drop(chest != null ? chest.Roll() : Drops.RollTier(0.8f, 0.2f, 0.01f, 0f, false), self.transform);
        })(this);
    }

    public class ShopTerminalBehavior : MonoBehaviour
    {
        public ItemTier itemTier = ItemTier.Tier1;
        public bool dropsEquipment;
        /// <summary>Printers keep their pickup after a purchase; multishop terminals give theirs away.</summary>
        public bool keepsPickup;
        public bool hasBeenPurchased;
        private PickupIndex pickupIndex = PickupIndex.none;

        public PickupIndex CurrentPickupIndex()
        {
            if (pickupIndex == PickupIndex.none && !hasBeenPurchased)
                pickupIndex = Drops.Pick(dropsEquipment ? Drops.EquipmentList() : Drops.DropList(itemTier));
            return pickupIndex;
        }

        public void DropPickup() => On.RoR2.ShopTerminalBehavior.Chain_DropPickup(static self =>
        {
            var pickup = self.CurrentPickupIndex();
            if (pickup == PickupIndex.none) return;
            Drops.Drop(pickup, self.transform);
            if (self.keepsPickup) return;
            self.hasBeenPurchased = true;
            self.pickupIndex = PickupIndex.none;
        })(this);
    }

    public class RouletteChestController : MonoBehaviour
    {
        /// <summary>
        /// Awake and Start have empty bodies here and only run their hooks, whereas the game's
        /// versions set up the chest's components and state.
        /// </summary>
        private void Awake() => On.RoR2.RouletteChestController.Chain_Awake(static self => { })(this);
        private void Start() => On.RoR2.RouletteChestController.Chain_Start(static self => { })(this);

        /// <summary>Where the cycling stops: a random entry of the chest's mix (white, green, red).</summary>
        public PickupIndex Roll() => Drops.RollTier(0.6f, 0.3f, 0.1f, 0f, false);

        public void EjectPickupServer(UniquePickup pickup) => On.RoR2.RouletteChestController.Chain_EjectPickupServer(static (self, p) =>
            Drops.Drop(p.pickupIndex, self.transform))(this, pickup);
    }

    public class ShrineChanceBehavior : MonoBehaviour
    {
        public float failureChance = 0.55f;
        public int maxPurchaseCount = 2;
        public int successfulPurchaseCount;

        public void AddShrineStack(Interactor activator) => On.RoR2.ShrineChanceBehavior.Chain_AddShrineStack(static (self, who) =>
        {
            bool success = Drops.Roll() >= self.failureChance;
            Drops.Record($"{self.gameObject.name}: {(success ? "success" : "failure")}");
            if (success)
            {
                self.successfulPurchaseCount++;
                Drops.Drop(Drops.RollTier(0.7f, 0.25f, 0.05f, 0f, false), self.transform);
            }
            var purchase = self.GetComponent<PurchaseInteraction>();
            if (purchase != null && self.successfulPurchaseCount < self.maxPurchaseCount)
            {
                purchase.available = true;
                purchase.cost = Mathf.RoundToInt(purchase.cost * 1.4f);
            }
        })(this, activator);
    }

    public class ShrineBossBehavior : MonoBehaviour
    {
        public void AddShrineStack(Interactor activator) => On.RoR2.ShrineBossBehavior.Chain_AddShrineStack(static (self, who) =>
        {
            var tp = TeleporterInteraction.instance;
            if (tp != null) tp.shrineBonusStacks++;
            Drops.Record($"{self.gameObject.name}: the boss gains a stack{(tp != null ? $" ({tp.shrineBonusStacks})" : "")}");
        })(this, activator);
    }

    public class BossGroup : MonoBehaviour
    {
        public Transform dropPosition;

        /// <summary>One reward per player, more for each mountain shrine stack; a boss item by chance, else green.</summary>
        public void DropRewards() => On.RoR2.BossGroup.Chain_DropRewards(static self =>
        {
            var tp = TeleporterInteraction.instance;
            int players = Run.instance != null ? Mathf.Max(1, Run.instance.participatingPlayerCount) : 1;
            int count = players * (1 + (tp != null ? tp.shrineBonusStacks : 0));
            for (int i = 0; i < count; i++)
                Drops.Drop(Drops.Roll() < 0.15f ? Drops.Pick(Drops.DropList(ItemTier.Boss)) : Drops.Pick(Drops.DropList(ItemTier.Tier2)),
                    self.dropPosition != null ? self.dropPosition : self.transform);
        })(this);
    }
}
