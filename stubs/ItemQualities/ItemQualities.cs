// Stand-in for the ItemQualities plug-in, written from its caller src/Compat/QualityCompat.cs alone:
// adds an Uncommon, Rare, Epic and Legendary variant of every item and droppable equipment to the
// stand-in's catalogs (same item tier, kept out of the run's drop lists), answers the catalog
// look-ups the caller makes by reflection, keeps its global quality chance in its config, and puts
// on what a player buys the quality Sale Stars the purchase used.
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using RoR2;
using StandIn;
using UnityEngine;

namespace ItemQualities
{
    /// <summary>
    /// Build, called from Awake, fills the catalog only while it is empty. It records each base and
    /// variant index with a shared group and its tier, with None marking the base: an
    /// ItemQualityGroup for each item that is not hidden and whose tier is not 13, and a five-slot
    /// array for each droppable equipment. In that array the base sits in slot 0 and the variants
    /// in 1 to 4, so GetEquipmentIndexOfQuality(x, Rare) reads slot 2. Look-ups of an index Build
    /// never saw give None or null. At every run start, variant pickups are removed from each
    /// List&lt;PickupIndex&gt; field of Run. An affordable, sale-star-compatible purchase counts
    /// the buyer's quality Sale Stars before the original handler runs.
    /// </summary>
    public enum QualityTier { None = -1, Uncommon, Rare, Epic, Legendary }

    [BepInPlugin("com.Gorakh.ItemQualities", "ItemQualities", "1.0.0")]
    public class ItemQualitiesPlugin : BaseUnityPlugin
    {
        private void Awake()
        {
            Configs.General.GlobalQualityChance = Config.Bind("General", "GlobalQualityChance", 10f, "Chance (%) that a dropped item rolls a quality.");
            QualityCatalog.Build();
            Run.onRunStartGlobal += QualityCatalog.KeepOutOfDropLists;
            On.RoR2.PurchaseInteraction.OnInteractionBegin += ObjectPurchaseContext.OnPurchase;
        }

        private void OnDestroy()
        {
            Run.onRunStartGlobal -= QualityCatalog.KeepOutOfDropLists;
            On.RoR2.PurchaseInteraction.OnInteractionBegin -= ObjectPurchaseContext.OnPurchase;
        }
    }

    public static class Configs
    {
        public static class General
        {
            public static ConfigEntry<float> GlobalQualityChance;
        }
    }

    /// <summary>An item and its quality variants.</summary>
    public sealed class ItemQualityGroup
    {
        public ItemIndex BaseItemIndex;
        internal readonly ItemIndex[] Variants = new ItemIndex[4];
        public ItemIndex GetItemIndex(QualityTier tier) => tier == QualityTier.None ? BaseItemIndex : Variants[(int)tier];
    }

    public sealed class QualityTierDef
    {
        public QualityTier tier;
        public string name;
    }

    public static class QualityCatalog
    {
        private static readonly Dictionary<ItemIndex, (ItemQualityGroup group, QualityTier tier)> _items = new Dictionary<ItemIndex, (ItemQualityGroup, QualityTier)>();
        private static readonly Dictionary<EquipmentIndex, (EquipmentIndex[] group, QualityTier tier)> _equipment = new Dictionary<EquipmentIndex, (EquipmentIndex[], QualityTier)>();
        private static readonly HashSet<PickupIndex> _variantPickups = new HashSet<PickupIndex>();
        private static readonly QualityTier[] Tiers = { QualityTier.Uncommon, QualityTier.Rare, QualityTier.Epic, QualityTier.Legendary };

        static QualityCatalog() => World.OnReset += () => { _items.Clear(); _equipment.Clear(); _variantPickups.Clear(); };

        internal static void Build()
        {
            if (_items.Count > 0) return;
            foreach (var def in ItemCatalog.allItemDefs.Where(d => !d.hidden && d.tier != (ItemTier)13).ToList())
            {
                var group = new ItemQualityGroup { BaseItemIndex = def.itemIndex };
                _items[def.itemIndex] = (group, QualityTier.None);
                foreach (var tier in Tiers)
                {
                    var variant = Content.AddItem(def.name + tier, def.tier, $"{English(PickupCatalog.FindPickupIndex(def.itemIndex))} ({tier})");
                    group.Variants[(int)tier] = variant.itemIndex;
                    _items[variant.itemIndex] = (group, tier);
                    _variantPickups.Add(PickupCatalog.FindPickupIndex(variant.itemIndex));
                }
            }
            foreach (var def in EquipmentCatalog.allEquipment.Select(EquipmentCatalog.GetEquipmentDef).Where(d => d.canDrop).ToList())
            {
                var group = new EquipmentIndex[5];
                group[0] = def.equipmentIndex;
                _equipment[def.equipmentIndex] = (group, QualityTier.None);
                foreach (var tier in Tiers)
                {
                    var variant = Content.AddEquipment(def.name + tier, $"{English(PickupCatalog.FindPickupIndex(def.equipmentIndex))} ({tier})", def.isLunar, false);
                    group[(int)tier + 1] = variant.equipmentIndex;
                    _equipment[variant.equipmentIndex] = (group, tier);
                }
            }
        }

        private static string English(PickupIndex pickup) => Content.PickupName(pickup);

        /// <summary>Quality items drop only through quality rolls, not from the game's own lists.</summary>
        internal static void KeepOutOfDropLists(Run run)
        {
            foreach (var field in typeof(Run).GetFields().Where(f => f.FieldType == typeof(List<PickupIndex>)))
                ((List<PickupIndex>)field.GetValue(run)).RemoveAll(_variantPickups.Contains);
        }

        public static QualityTier GetQualityTier(ItemIndex itemIndex) => _items.TryGetValue(itemIndex, out var e) ? e.tier : QualityTier.None;

        public static QualityTier GetQualityTier(PickupIndex pickupIndex)
        {
            var def = PickupCatalog.GetPickupDef(pickupIndex);
            if (def == null) return QualityTier.None;
            if (def.itemIndex != ItemIndex.None) return GetQualityTier(def.itemIndex);
            return _equipment.TryGetValue(def.equipmentIndex, out var e) ? e.tier : QualityTier.None;
        }

        public static ItemQualityGroup GetItemQualityGroup(ItemIndex itemIndex) => _items.TryGetValue(itemIndex, out var e) ? e.group : null;

        public static ItemIndex GetItemIndexOfQuality(ItemIndex itemIndex, QualityTier tier) => GetItemQualityGroup(itemIndex)?.GetItemIndex(tier) ?? ItemIndex.None;

        public static EquipmentIndex GetEquipmentIndexOfQuality(EquipmentIndex equipmentIndex, QualityTier tier) =>
            _equipment.TryGetValue(equipmentIndex, out var e) ? e.group[(int)tier + 1] : EquipmentIndex.None;

        public static PickupIndex GetPickupIndexOfQuality(PickupIndex pickupIndex, QualityTier tier)
        {
            var def = PickupCatalog.GetPickupDef(pickupIndex);
            if (def == null) return PickupIndex.none;
            return def.itemIndex != ItemIndex.None ? PickupCatalog.FindPickupIndex(GetItemIndexOfQuality(def.itemIndex, tier))
                : PickupCatalog.FindPickupIndex(GetEquipmentIndexOfQuality(def.equipmentIndex, tier));
        }

        public static QualityTierDef GetQualityTierDef(QualityTier tier) => new QualityTierDef { tier = tier, name = tier.ToString() };
    }

    /// <summary>How many quality Sale Stars of each quality.</summary>
    public class ItemQualityCounts
    {
        private readonly int[] _counts = new int[4];
        public int this[QualityTier tier] { get => _counts[(int)tier]; set => _counts[(int)tier] = value; }
        public int TotalQualityCount => _counts.Sum();
        public QualityTier HighestQuality => Enumerable.Range(0, 4).Where(i => _counts[i] > 0).Select(i => (QualityTier)i).DefaultIfEmpty(QualityTier.None).Max();
    }

    /// <summary>Put on what a player buys while holding quality Sale Stars: the stars the purchase used.</summary>
    public class ObjectPurchaseContext : MonoBehaviour
    {
        public sealed class PurchaseResults
        {
            public ItemQualityCounts UsedSaleStarCounts;
        }

        public PurchaseResults Results { get; private set; }

        internal static void OnPurchase(On.RoR2.PurchaseInteraction.orig_OnInteractionBegin orig, PurchaseInteraction self, Interactor activator)
        {
            var body = activator != null ? activator.GetComponent<CharacterBody>() : null;
            var inventory = body != null && body.master != null ? body.master.inventory : null;
            if (inventory != null && self.saleStarCompatible && self.available && self.CanBeAffordedByInteractor(activator))
            {
                var counts = new ItemQualityCounts();
                var saleStar = ItemCatalog.FindItemIndex("LowerPricedChests");
                for (var tier = QualityTier.Uncommon; tier <= QualityTier.Legendary; tier++)
                    counts[tier] = inventory.GetItemCountEffective(QualityCatalog.GetItemIndexOfQuality(saleStar, tier));
                if (counts.TotalQualityCount > 0)
                    (self.GetComponent<ObjectPurchaseContext>() ?? self.gameObject.AddComponent<ObjectPurchaseContext>()).Results = new PurchaseResults { UsedSaleStarCounts = counts };
            }
            orig(self, activator);
        }
    }

    /// <summary>Looked up by the caller; the stand-in's quality rolls go through QualityCatalog.</summary>
    public static class DropTableQualityHandler { }
}
