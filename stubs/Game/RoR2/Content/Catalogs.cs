// Stand-in for the game's content catalogs and definitions (ItemDef/ItemCatalog, EquipmentDef/
// EquipmentCatalog, EliteDef/EliteCatalog, PickupDef/PickupCatalog): plain tables that
// StandIn.Content fills from its small fixed content set on first use.
using System.Collections.Generic;
using System.Linq;
using HG;
using UnityEngine;
using UnityEngine.AddressableAssets;

namespace RoR2
{
    public class ItemDef : ScriptableObject
    {
        public ItemIndex itemIndex = ItemIndex.None;
        public ItemTier tier;
        public bool hidden;
        public bool canRemove = true;
        public string nameToken;
        public Sprite pickupIconSprite;
        public AssetReferenceT<Sprite> pickupIconSpriteReference;
    }

    public class EquipmentDef : ScriptableObject
    {
        public EquipmentIndex equipmentIndex = EquipmentIndex.None;
        public string nameToken;
        public bool canDrop = true;
        public bool isLunar;
        public BuffDef passiveBuffDef;
        public Sprite pickupIconSprite;
        public AssetReferenceT<Sprite> pickupIconSpriteReference;
    }

    public class EliteDef : ScriptableObject
    {
        public EliteIndex eliteIndex = EliteIndex.None;
        public EquipmentDef eliteEquipmentDef;
    }

    public class PickupDef
    {
        public PickupIndex pickupIndex;
        public string internalName;
        public ItemIndex itemIndex = ItemIndex.None;
        public EquipmentIndex equipmentIndex = EquipmentIndex.None;
        public ItemTier itemTier = ItemTier.NoTier;
        public string nameToken;
        public Color baseColor;
        public Sprite iconSprite;
        public AssetReferenceT<Sprite> iconSpriteReference;
        public Texture iconTexture;
    }

    public static class ItemCatalog
    {
        internal static ItemDef[] defs = new ItemDef[0];
        /// <summary>
        /// First use of the class runs StandIn.Content.Init. In the game, catalogs are filled
        /// during startup initialization, not on first access.
        /// </summary>
        static ItemCatalog() => StandIn.Content.Init();

        public static ReadOnlyArray<ItemDef> allItemDefs => defs;
        public static int itemCount => defs.Length;
        public static ItemDef GetItemDef(ItemIndex i) => (int)i >= 0 && (int)i < defs.Length ? defs[(int)i] : null;
        public static ItemIndex FindItemIndex(string name) => defs.FirstOrDefault(d => d.name == name)?.itemIndex ?? ItemIndex.None;
    }

    public static class EquipmentCatalog
    {
        internal static EquipmentDef[] defs = new EquipmentDef[0];
        static EquipmentCatalog() => StandIn.Content.Init();

        public static int equipmentCount => defs.Length;
        public static IEnumerable<EquipmentIndex> allEquipment => defs.Select(d => d.equipmentIndex).ToList();
        public static EquipmentDef GetEquipmentDef(EquipmentIndex i) => (int)i >= 0 && (int)i < defs.Length ? defs[(int)i] : null;
    }

    public static class EliteCatalog
    {
        internal static EliteDef[] defs = new EliteDef[0];
        static EliteCatalog() => StandIn.Content.Init();

        public static List<EliteIndex> eliteList => defs.Select(d => d.eliteIndex).ToList();
        public static EliteDef GetEliteDef(EliteIndex i) => (int)i >= 0 && (int)i < defs.Length ? defs[(int)i] : null;
    }

    public static class PickupCatalog
    {
        internal static PickupDef[] defs = new PickupDef[0];
        static PickupCatalog() => StandIn.Content.Init();

        public static PickupDef GetPickupDef(PickupIndex i) => i.value >= 0 && i.value < defs.Length ? defs[i.value] : null;
        public static PickupIndex FindPickupIndex(ItemIndex i) => defs.FirstOrDefault(d => d.itemIndex == i && i != ItemIndex.None)?.pickupIndex ?? PickupIndex.none;
        public static PickupIndex FindPickupIndex(EquipmentIndex i) => defs.FirstOrDefault(d => d.equipmentIndex == i && i != EquipmentIndex.None)?.pickupIndex ?? PickupIndex.none;
    }
}
