// Stand-in for the ZetAspects plug-in, written from its caller src/Compat/ZetAspectsCompat.cs alone:
// turns each elite's aspect equipment into an aspect item (boss tier) added to the stand-in's
// catalogs and kept out of the run's drop lists, and lists them in TPDespair.ZetAspects.Catalog in
// the form the caller reads by reflection.
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using RoR2;
using StandIn;

namespace TPDespair.ZetAspects
{
    [BepInPlugin("com.TPDespair.ZetAspects", "ZetAspects", "1.0.0")]
    public class ZetAspectsPlugin : BaseUnityPlugin
    {
        private void Awake()
        {
            Catalog.Build();
            Run.onRunStartGlobal += Catalog.KeepOutOfDropLists;
        }

        private void OnDestroy() => Run.onRunStartGlobal -= Catalog.KeepOutOfDropLists;
    }

    public static class Catalog
    {
        public static List<ItemIndex> aspectItemIndexes = new List<ItemIndex>();
        public static Dictionary<EquipmentIndex, ItemIndex> equipToItem = new Dictionary<EquipmentIndex, ItemIndex>();

        static Catalog() => World.OnReset += () => { aspectItemIndexes.Clear(); equipToItem.Clear(); };

        internal static void Build()
        {
            if (aspectItemIndexes.Count > 0) return;
            foreach (var equipment in EliteCatalog.eliteList.Select(e => EliteCatalog.GetEliteDef(e).eliteEquipmentDef).Where(d => d != null).Distinct().ToList())
            {
                var item = Content.AddItem("Zet" + equipment.name, ItemTier.Boss, "Aspect of " + Content.PickupName(PickupCatalog.FindPickupIndex(equipment.equipmentIndex)));
                equipToItem[equipment.equipmentIndex] = item.itemIndex;
                aspectItemIndexes.Add(item.itemIndex);
            }
        }

        /// <summary>Aspect items are had from elites (and the caller's pools), not from the game's drop lists.</summary>
        internal static void KeepOutOfDropLists(Run run)
        {
            foreach (var field in typeof(Run).GetFields().Where(f => f.FieldType == typeof(List<PickupIndex>)))
                ((List<PickupIndex>)field.GetValue(run)).RemoveAll(p => aspectItemIndexes.Contains(PickupCatalog.GetPickupDef(p)?.itemIndex ?? ItemIndex.None));
        }

        public static ItemIndex ItemizeEliteEquipment(EquipmentIndex equipmentIndex) => equipToItem.TryGetValue(equipmentIndex, out var item) ? item : ItemIndex.None;
    }
}
