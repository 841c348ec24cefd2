/*
 * Holds one roulette candidate: its pickup, its display data (name, colors, icon sprite or texture
 * with a UV rect), its tier and chaos-event tags, and any doll or quality upgrade. Two computed
 * properties derive the void and lunar status from the tier tag or the pickup definition.
 */
using ItemRoulette.Compat;
using RoR2;
using UnityEngine;

namespace ItemRoulette.Core
{
    public class RouletteItemEntry
    {
        public PickupIndex PickupIndex { get; set; }
        public PickupDef PickupDef { get; set; }
        public string LocalizedName { get; set; } = "";
        public Color RarityColor { get; set; }
        public Sprite IconSprite { get; set; }
        public Texture IconTexture { get; set; }
        public Rect SpriteUvRect { get; set; }
        public RouletteTierType TierType { get; set; }
        public string TierLabel { get; set; } = "";
        public ChaosEventType ChaosEvent { get; set; }
        public ChaosPolarity ChaosPolarity { get; set; }
        public bool UpgradedByChanceDoll { get; set; }
        /// <summary>
        /// Quality starts as None with a clear color and an empty label, which means no quality
        /// upgrade.
        /// </summary>
        public QualityTierCompat QualityTier { get; set; } = QualityTierCompat.None;
        public Color QualityColor { get; set; } = Color.clear;
        public string QualityLabel { get; set; } = "";
        /// <summary>
        /// Unlike the other strings, this one defaults to null.
        /// </summary>
        public string OriginalNameBeforeDollUpgrade { get; set; }
        public bool IsVoidItem
        {
            get
            {
                // The tier tag wins; otherwise the pickup's void item tiers decide, and a null
                // PickupDef gives false.
                if (TierType == RouletteTierType.Void) return true;
                return PickupDef != null && (PickupDef.itemTier == ItemTier.VoidTier1
                    || PickupDef.itemTier == ItemTier.VoidTier2
                    || PickupDef.itemTier == ItemTier.VoidTier3
                    || PickupDef.itemTier == ItemTier.VoidBoss);
            }
        }
        public bool IsLunarItem
        {
            get
            {
                if (TierType == RouletteTierType.Lunar) return true;
                if (PickupDef != null)
                {
                    if (PickupDef.itemTier == ItemTier.Lunar) return true;
                    // For equipment pickups, the lunar status comes from the EquipmentDef's
                    // isLunar, and a missing definition gives false.
                    if (PickupDef.equipmentIndex != EquipmentIndex.None)
                        return EquipmentCatalog.GetEquipmentDef(PickupDef.equipmentIndex)?.isLunar ?? false;
                }
                return false;
            }
        }
    }
}
