// Stand-in for the game's content indices and small value types (ItemIndex, EquipmentIndex,
// ArtifactIndex, EliteIndex, ItemTier, PickupIndex, UniquePickup, EquipmentLocation): plain values.
using System;

namespace RoR2
{
    public enum ItemIndex { None = -1 }
    public enum EquipmentIndex { None = -1 }
    public enum ArtifactIndex { None = -1 }
    public enum EliteIndex { None = -1 }

    public enum ItemTier
    {
        Tier1, Tier2, Tier3, Lunar, Boss, NoTier, VoidTier1, VoidTier2, VoidTier3, VoidBoss,
    }

    public struct PickupIndex : IEquatable<PickupIndex>
    {
        public static readonly PickupIndex none = new PickupIndex(-1);
        public int value;

        public PickupIndex(int value) { this.value = value; }

        public static bool operator ==(PickupIndex a, PickupIndex b) => a.value == b.value;
        public static bool operator !=(PickupIndex a, PickupIndex b) => a.value != b.value;
        public bool Equals(PickupIndex other) => value == other.value;
        public override bool Equals(object obj) => obj is PickupIndex p && p.value == value;
        public override int GetHashCode() => value;
        public override string ToString() => PickupCatalog.GetPickupDef(this)?.internalName ?? $"PickupIndex({value})";
    }

    public struct UniquePickup
    {
        public PickupIndex pickupIndex;
        public bool isRental;
        public float decayValue;
    }

    /// <summary>An equipment slot: the set and the slot within it.</summary>
    public struct EquipmentLocation
    {
        public uint equipmentSet;
        public uint equipmentSlot;
    }
}
