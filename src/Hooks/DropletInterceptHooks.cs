/*
 * Replaces option-style pickups with a chat broadcast on the server once DisableChestDrops is on.
 * The droplet-creation detour sorts each drop: client, Bazaar and plain-item drops spawn as usual,
 * and shop-suppressed drops vanish. Option drops (picker spheres, void potentials, Command and
 * Aurelionite fragment spheres) are swallowed. For those, AnalyzeOptionDrop maps the mix of item
 * tiers among the options, or the prefab name, to an OptionDropRewardTier, and the detour
 * announces that tier's free spin. DropStateManager's shared timestamps and last tier keep a burst
 * of drops from producing repeated announcements.
 */
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.Networking;
using RoR2;
using ItemRoulette.Core;
using ItemRoulette.Configuration;
using ItemRoulette.Compat;

namespace ItemRoulette.Hooks
{
    /// <summary>
    /// AnalyzeOptionDrop never returns None; DropStateManager uses it as the starting and per-stage
    /// reset value of the last announced tier.
    /// </summary>
    public enum OptionDropRewardTier
    {
        None,
        Common,
        Uncommon,
        Legendary,
        VoidPotential,
        VoidChoice,
        Boss,
        HighTierPylon,
        AurelioniteFragmentLow,
        AurelioniteFragmentMid,
        AurelioniteFragmentMax
    }

    public static class DropletInterceptHooks
    {
        private static bool _initialized = false;
        /// <summary>
        /// The guard keeps the droplet detour attached at most once.
        /// </summary>
        public static void Init()
        {
            if (_initialized) return;
            On.RoR2.PickupDropletController.CreatePickupDroplet_CreatePickupInfo_Vector3_Vector3 += OnCreatePickupDroplet_CreatePickupInfo;
            _initialized = true;
        }

        public static void Cleanup()
        {
            if (!_initialized) return;
            On.RoR2.PickupDropletController.CreatePickupDroplet_CreatePickupInfo_Vector3_Vector3 -= OnCreatePickupDroplet_CreatePickupInfo;
            _initialized = false;
        }

        /// <summary>
        /// Counts the picker options per item tier, then tests rules in a fixed order where the
        /// first match wins. Non-lunar equipment is not counted. Lunar items and lunar equipment
        /// are counted but affect no rule below, so an all-lunar set falls through to the
        /// prefab-name test or to Common.
        /// </summary>
        public static OptionDropRewardTier AnalyzeOptionDrop(GenericPickupController.CreatePickupInfo pickupInfo)
        {
            int commonCount = 0;
            int uncommonCount = 0;
            int legendaryCount = 0;
            int bossCount = 0;
            int voidCount = 0;
            int lunarCount = 0;
            int totalItems = 0;

            if (pickupInfo.pickerOptions != null && pickupInfo.pickerOptions.Length > 0)
            {
                foreach (var opt in pickupInfo.pickerOptions)
                {
                    PickupDef pickupDef = PickupCatalog.GetPickupDef(opt.pickupIndex);
                    if (pickupDef == null) continue;

                    if (pickupDef.itemIndex != ItemIndex.None)
                    {
                        ItemDef itemDef = ItemCatalog.GetItemDef(pickupDef.itemIndex);
                        if (itemDef == null) continue;

                        totalItems++;
                        switch (itemDef.tier)
                        {
                            case ItemTier.Tier1:
                                commonCount++;
                                break;
                            case ItemTier.Tier2:
                                uncommonCount++;
                                break;
                            case ItemTier.Tier3:
                                legendaryCount++;
                                break;
                            case ItemTier.Lunar:
                                lunarCount++;
                                break;
                            case ItemTier.Boss:
                                bossCount++;
                                break;
                            case ItemTier.VoidTier1:
                            case ItemTier.VoidTier2:
                            case ItemTier.VoidTier3:
                            case ItemTier.VoidBoss:
                                voidCount++;
                                break;
                        }
                    }
                    else if (pickupDef.equipmentIndex != EquipmentIndex.None)
                    {
                        EquipmentDef equipDef = EquipmentCatalog.GetEquipmentDef(pickupDef.equipmentIndex);
                        if (equipDef != null && equipDef.isLunar)
                        {
                            lunarCount++;
                        }
                    }
                }
            }

            // A missing prefab or name gives an empty string, so the name tests below simply fail.
            string prefabName = pickupInfo.prefabOverride != null ? pickupInfo.prefabOverride.name ?? "" : "";
            string pn = prefabName.ToLowerInvariant();

            // 0. Aurelionite Fragment Sphere Check
            if (pickupInfo.prefabOverride != null)
            {
                // Aurelionite spheres are recognised by prefab name alone, before any count rule,
                // and their tier follows the number of options. Three or fewer gives Low, and a
                // missing option array is read as 3. Exactly 4 gives Mid, and 5 or more gives Max.
                if (pn.Contains("fragment") || pn.Contains("halcyon") || pn.Contains("aurelion"))
                {
                    int fOptions = pickupInfo.pickerOptions != null ? pickupInfo.pickerOptions.Length : 3;
                    if (fOptions <= 3) return OptionDropRewardTier.AurelioniteFragmentLow;
                    if (fOptions == 4) return OptionDropRewardTier.AurelioniteFragmentMid;
                    return OptionDropRewardTier.AurelioniteFragmentMax;
                }
            }

            // 1. Legendary Shrine Chance (purely Orange/Legendary option)
            if (legendaryCount > 0 && commonCount == 0 && uncommonCount == 0 && voidCount == 0 && bossCount == 0)
            {
                // Red items alone, possibly with lunar options, give Legendary; this runs before
                // the pylon rule so an all-red set never counts as a pylon.
                return OptionDropRewardTier.Legendary;
            }

            // 2. Lunar Pylon
            if (legendaryCount > 0 || voidCount > 0 || bossCount > 0)
            {
                // Two or more of red, void and boss, with no white or green, give HighTierPylon;
                // red plus void is one example. A single high tier on its own falls through to its
                // pure-tier rule below.
                int distinctTiersPresent = 0;
                if (legendaryCount > 0) distinctTiersPresent++;
                if (voidCount > 0) distinctTiersPresent++;
                if (bossCount > 0) distinctTiersPresent++;

                if (distinctTiersPresent >= 2 && commonCount == 0 && uncommonCount == 0)
                {
                    return OptionDropRewardTier.HighTierPylon;
                }
            }

            // 3. Green-only droplet
            if (uncommonCount > 0 && commonCount == 0 && legendaryCount == 0 && voidCount == 0 && bossCount == 0)
            {
                return OptionDropRewardTier.Uncommon;
            }

            // 4. Yellow-only droplet (Boss Reward)
            if (bossCount > 0 && commonCount == 0 && uncommonCount == 0 && legendaryCount == 0 && voidCount == 0)
            {
                return OptionDropRewardTier.Boss;
            }

            // 5. Void Choice (purely Void items)
            if (voidCount > 0 && commonCount == 0 && uncommonCount == 0 && legendaryCount == 0 && bossCount == 0)
            {
                return OptionDropRewardTier.VoidChoice;
            }

            // 6. Void Potential (80% Uncommon + 15% Legendary + 5% Boss)
            if (uncommonCount > 0)
            {
                // Any green mixed with red, void or boss lands here. Green plus red plus void is
                // one example; the pylon rule rejected it because green is present.
                if (legendaryCount > 0 || voidCount > 0 || bossCount > 0)
                {
                    return OptionDropRewardTier.VoidPotential;
                }
            }

            // 7. Common Rarity
            if (commonCount > 0 && uncommonCount == 0 && legendaryCount == 0 && bossCount == 0 && voidCount == 0)
            {
                // Only white-only sets reach Common here. Mixes that no rule covers, such as white
                // plus red or white plus green, go on to the name test and otherwise also end as
                // Common.
                return OptionDropRewardTier.Common;
            }

            if (pickupInfo.prefabOverride != null)
            {
                // Empty option sets reach this test too, so a sphere named this way still counts
                // as VoidPotential when it has no readable options.
                if (pn.Contains("void") || pn.Contains("potential") || pn.Contains("triple"))
                {
                    return OptionDropRewardTier.VoidPotential;
                }
            }

            return OptionDropRewardTier.Common;
        }

        /// <summary>
        /// Runs for every droplet created from pickup info, and each early branch decides whether
        /// orig creates the real droplet. Clients, the Bazaar and a false DisableChestDrops setting
        /// pass through. Shop suppression drops the droplet silently. Option drops get at most one
        /// broadcast and never spawn.
        /// </summary>
        private static void OnCreatePickupDroplet_CreatePickupInfo(On.RoR2.PickupDropletController.orig_CreatePickupDroplet_CreatePickupInfo_Vector3_Vector3 orig, GenericPickupController.CreatePickupInfo pickupInfo, Vector3 position, Vector3 velocity)
        {
            if (!NetworkServer.active)
            {
                orig(pickupInfo, position, velocity);
                return;
            }

            // This returns without calling orig, so the droplet is discarded and no reward is
            // announced.
            if (SpawnSuppressionHooks.IsSuppressingShopDroplet)
            {
                return;
            }

            if (InteractableClassifier.IsBazaarScene())
            {
                orig(pickupInfo, position, velocity);
                return;
            }

            if (!ModConfig.DisableChestDrops.Value)
            {
                orig(pickupInfo, position, velocity);
                return;
            }

            // With a prefab override, the name alone decides. An override whose name matches none
            // of these is treated as an ordinary droplet even if it carries picker options.
            // Without an override, any non-empty option array marks an option drop.
            bool isOption = false;
            if (pickupInfo.prefabOverride != null)
            {
                string overrideName = pickupInfo.prefabOverride.name ?? "";
                if (overrideName.IndexOf("OptionPickup", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    overrideName.IndexOf("VoidPotential", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    overrideName.IndexOf("VoidTriple", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    overrideName.IndexOf("Command", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    overrideName.IndexOf("Fragment", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    overrideName.IndexOf("Halcyon", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    overrideName.IndexOf("Aurelion", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    isOption = true;
                }
            }
            else if (pickupInfo.pickerOptions != null && pickupInfo.pickerOptions.Length > 0)
            {
                isOption = true;
            }

            if (isOption)
            {
                // Within one second of DropStateManager's last void reward time, the option drop
                // is swallowed with no broadcast.
                if (Time.time - DropStateManager.LastVoidRewardTime <= 1.0f)
                {
                    return;
                }

                OptionDropRewardTier tier = AnalyzeOptionDrop(pickupInfo);
                // A broadcast happens only when more than 1.2 s have passed since the last
                // broadcast or the tier differs. The time updates only on broadcast, so same-tier
                // drops at 10.0, 10.5 and 11.0 s give one message, because each is within 1.2 s of
                // 10.0. A drop at 11.3 s gives another.
                if (Time.time - DropStateManager.LastWorldBurstTime > 1.2f || DropStateManager.LastWorldBurstTier != tier)
                {
                    DropStateManager.LastWorldBurstTime = Time.time;
                    DropStateManager.LastWorldBurstTier = tier;

                    // Each message carries a bracketed tag naming the reward and the count per
                    // player. For example, the mid Aurelionite tier uses
                    // FreeVoidPotentialRoll:All:2. Common and any other unlisted tier get the
                    // default FreeRollAll tag.
                    switch (tier)
                    {
                        case OptionDropRewardTier.HighTierPylon:
                            ServerEvents.Broadcast(Localization.Get(
                                "<color=#E056FD>[ItemRoulette:FreeHighTierRoll:All:1] Активирован Лунный Пилон / Элитная сфера! Всем игрокам начислена 1 бесплатная ЭЛИТНАЯ крутка (Красный / Бездна / Босс)!</color>",
                                "<color=#E056FD>[ItemRoulette:FreeHighTierRoll:All:1] Lunar Pylon / Elite sphere activated! All players awarded 1 free ELITE spin (Red / Void / Boss)!</color>"), null);
                            break;
                        case OptionDropRewardTier.Legendary:
                            ServerEvents.Broadcast(Localization.Get(
                                "<color=#FF5555>[ItemRoulette:FreeLegendaryRoll:All:1] Завершена ячейка (Гарантированная редкость)! Всем игрокам начислена 1 бесплатная КРАСНАЯ (Легендарная) крутка!</color>",
                                "<color=#FF5555>[ItemRoulette:FreeLegendaryRoll:All:1] Cell completed (Guaranteed Rarity)! All players awarded 1 free RED (Legendary) spin!</color>"), null);
                            break;
                        case OptionDropRewardTier.Uncommon:
                            ServerEvents.Broadcast(Localization.Get(
                                "<color=#55FF55>[ItemRoulette:FreeUncommonRoll:All:1] Завершена ячейка (Гарантированная редкость)! Всем игрокам начислена 1 бесплатная ЗЕЛЕНАЯ (Необычная) крутка!</color>",
                                "<color=#55FF55>[ItemRoulette:FreeUncommonRoll:All:1] Cell completed (Guaranteed Rarity)! All players awarded 1 free GREEN (Uncommon) spin!</color>"), null);
                            break;
                        case OptionDropRewardTier.Boss:
                            ServerEvents.Broadcast(Localization.Get(
                                "<color=#FFD700>[ItemRoulette:FreeBossRoll:All:1] Награда босса получена! Всем игрокам начислена 1 бесплатная ЖЕЛТАЯ (Босс) крутка!</color>",
                                "<color=#FFD700>[ItemRoulette:FreeBossRoll:All:1] Boss reward claimed! All players awarded 1 free YELLOW (Boss) spin!</color>"), null);
                            break;
                        case OptionDropRewardTier.VoidChoice:
                            ServerEvents.Broadcast(Localization.Get(
                                "<color=#D070FF>[ItemRoulette:VoidChoice:All:1] Сфера Бездны поглощена! Всем игрокам предоставлен выбор бесплатной крутки Бездны.</color>",
                                "<color=#D070FF>[ItemRoulette:VoidChoice:All:1] Void Sphere absorbed! All players granted a free Void spin choice.</color>"), null);
                            break;
                        case OptionDropRewardTier.VoidPotential:
                            ServerEvents.Broadcast(Localization.Get(
                                "<color=#BF58FF>[ItemRoulette:FreeVoidPotentialRoll:All:1] Потенциал Бездны поглощен! Всем игрокам начислена 1 бесплатная крутка (80% зеленый / 15% красный / 5% босс)!</color>",
                                "<color=#BF58FF>[ItemRoulette:FreeVoidPotentialRoll:All:1] Void Potential absorbed! All players awarded 1 free spin (80% Green / 15% Red / 5% Boss)!</color>"), null);
                            break;
                        case OptionDropRewardTier.AurelioniteFragmentLow:
                            ServerEvents.Broadcast(Localization.Get(
                                "<color=#E8C15A>[ItemRoulette:FreeUncommonRoll:All:1] Святилище Алциона завершено (Базовое качество)! Всем игрокам начислена 1 бесплатная ЗЕЛЕНАЯ крутка!</color>",
                                "<color=#E8C15A>[ItemRoulette:FreeUncommonRoll:All:1] Shrine of the Aurelionite completed (Base tier)! All players awarded 1 free GREEN spin!</color>"), null);
                            break;
                        case OptionDropRewardTier.AurelioniteFragmentMid:
                            ServerEvents.Broadcast(Localization.Get(
                                "<color=#E8C15A>[ItemRoulette:FreeVoidPotentialRoll:All:2] Святилище Алциона завершено (Среднее качество)! Всем игрокам начислено по 2 бесплатные крутки Потенциала (80% зеленый / 15% красный / 5% босс)!</color>",
                                "<color=#E8C15A>[ItemRoulette:FreeVoidPotentialRoll:All:2] Shrine of the Aurelionite completed (Mid tier)! All players awarded 2 free Potential spins (80% Green / 15% Red / 5% Boss)!</color>"), null);
                            break;
                        case OptionDropRewardTier.AurelioniteFragmentMax:
                            ServerEvents.Broadcast(Localization.Get(
                                "<color=#FFD700>[ItemRoulette:FreeAurelioniteMax:All:3] Святилище Алциона завершено (МАКСИМАЛЬНОЕ качество)! Всем игрокам начислено по 3 элитные крутки (1 Красная + 2 Потенциала)!</color>",
                                "<color=#FFD700>[ItemRoulette:FreeAurelioniteMax:All:3] Shrine of the Aurelionite completed (MAX tier)! All players awarded 3 elite spins (1 Red + 2 Potential)!</color>"), null);
                            break;
                        default:
                            ServerEvents.Broadcast(Localization.Get(
                                "<color=#FFE853>[ItemRoulette:FreeRollAll:1] Награда получена! Всем игрокам начислена 1 бесплатная крутка рулетки!</color>",
                                "<color=#FFE853>[ItemRoulette:FreeRollAll:1] Reward claimed! All players awarded 1 free roulette spin!</color>"), null);
                            break;
                    }
                }
                // Option drops always end here without orig, whether or not a message was sent, so
                // no physical pickup appears.
                return;
            }

            // Ordinary single-item droplets still spawn even when DisableChestDrops is on.
            orig(pickupInfo, position, velocity);
        }
    }
}
