// Stand-in for the game's RoR2.Inventory: per item a permanent, a temporary and a rented count
// (the effective count is their sum), the acquisition order, and equipment slots.
using System;
using System.Collections.Generic;
using UnityEngine.Networking;

namespace RoR2
{
    public class Inventory : NetworkBehaviour
    {
        private readonly Dictionary<ItemIndex, int> _permanent = new Dictionary<ItemIndex, int>();
        private readonly Dictionary<ItemIndex, int> _temp = new Dictionary<ItemIndex, int>();
        private readonly Dictionary<ItemIndex, int> _rented = new Dictionary<ItemIndex, int>();
        private readonly List<EquipmentIndex> _equipment = new List<EquipmentIndex>();

        public readonly List<ItemIndex> itemAcquisitionOrder = new List<ItemIndex>();
        public EquipmentLocation activeEquipmentLocation;
        /// <summary>Raised after any change of items or equipment (for the stand-in's replication and host).</summary>
        public event Action onInventoryChanged;

        private static int Get(Dictionary<ItemIndex, int> d, ItemIndex i) => d.TryGetValue(i, out var n) ? n : 0;

        private void Change(Dictionary<ItemIndex, int> d, ItemIndex i, int delta)
        {
            if (ItemCatalog.GetItemDef(i) == null || delta == 0) return;
            int n = Math.Max(0, Get(d, i) + delta);
            if (n == 0) d.Remove(i); else d[i] = n;
            int total = GetItemCountEffective(i);
            if (total > 0 && !itemAcquisitionOrder.Contains(i)) itemAcquisitionOrder.Add(i);
            if (total == 0) itemAcquisitionOrder.Remove(i);
            onInventoryChanged?.Invoke();
        }

        /// <summary>
        /// No server check here, unlike the game, whose inventory changes items only on the server.
        /// </summary>
        public void GiveItemPermanent(ItemIndex itemIndex, int count = 1) { if (count > 0) Change(_permanent, itemIndex, count); }
        public void GiveItem(ItemIndex itemIndex, int count = 1) => GiveItemPermanent(itemIndex, count);
        public void GiveItemTemp(ItemIndex itemIndex, int count = 1) { if (count > 0) Change(_temp, itemIndex, count); }
        public void GiveItemRented(ItemIndex itemIndex, int count = 1) { if (count > 0) Change(_rented, itemIndex, count); }
        public void RemoveItemPermanent(ItemIndex itemIndex, int count = 1) { if (count > 0) Change(_permanent, itemIndex, -count); }
        public void RemoveItemRented(ItemIndex itemIndex, int count = 1) { if (count > 0) Change(_rented, itemIndex, -count); }

        /// <summary>Sets the three counts at once (the stand-in's replication to joined clients).</summary>
        internal void SetCounts(ItemIndex i, int permanent, int temp, int rented)
        {
            Change(_permanent, i, permanent - Get(_permanent, i));
            Change(_temp, i, temp - Get(_temp, i));
            Change(_rented, i, rented - Get(_rented, i));
        }

        public int GetItemCountPermanent(ItemIndex itemIndex) => Get(_permanent, itemIndex);
        public int GetItemCountTemp(ItemIndex itemIndex) => Get(_temp, itemIndex);
        public int GetItemCountRented(ItemIndex itemIndex) => Get(_rented, itemIndex);
        public int GetItemCountEffective(ItemIndex itemIndex) => Get(_permanent, itemIndex) + Get(_temp, itemIndex) + Get(_rented, itemIndex);

        public void CopyItemsFrom(Inventory other)
        {
            _permanent.Clear(); _temp.Clear(); _rented.Clear(); itemAcquisitionOrder.Clear();
            foreach (var kv in other._permanent) _permanent[kv.Key] = kv.Value;
            foreach (var kv in other._temp) _temp[kv.Key] = kv.Value;
            foreach (var kv in other._rented) _rented[kv.Key] = kv.Value;
            itemAcquisitionOrder.AddRange(other.itemAcquisitionOrder);
            onInventoryChanged?.Invoke();
        }

        public EquipmentIndex currentEquipmentIndex =>
            (int)activeEquipmentLocation.equipmentSlot < _equipment.Count ? _equipment[(int)activeEquipmentLocation.equipmentSlot] : EquipmentIndex.None;

        public void SetEquipmentIndex(EquipmentIndex equipmentIndex, ref EquipmentLocation location)
        {
            while (_equipment.Count <= (int)location.equipmentSlot) _equipment.Add(EquipmentIndex.None);
            _equipment[(int)location.equipmentSlot] = equipmentIndex;
            onInventoryChanged?.Invoke();
        }
    }
}
