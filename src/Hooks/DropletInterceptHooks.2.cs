/*
 * Intercepts pickup droplet creation on the server and, when chest drops are disabled, swallows
 * choice-style drops such as option pickups, void potentials and Aurelionite fragments, replacing
 * each with a chat broadcast naming a free spin reward. AnalyzeOptionDrop classifies such a drop
 * from the item tiers of its picker options and its prefab name, and the hook picks the message
 * from that result. Timestamps in DropStateManager silence the broadcast right after a void reward
 * and collapse repeats of the same tier within a short window.
 */
using RoR2;
using UnityEngine;
using UnityEngine.Networking;
using Time = UnityEngine.Time;
using ItemRoulette;
using ItemRoulette.Configuration;
using ItemRoulette.Core;
using ItemRoulette.Compat;

namespace ItemRoulette.Hooks
{
    public static class DropletInterceptHooks
    {
        /// <summary>
        /// Guards Init and Cleanup against double subscription or double removal.
        /// </summary>
        private static bool _initialized = false;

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
        /// Counts the options per tier, then returns the first rule that matches in a fixed order,
        /// so the order of the checks decides mixed cases.
        /// </summary>
        public static OptionDropRewardTier AnalyzeOptionDrop(GenericPickupController.CreatePickupInfo pickupInfo)
        {
            int commonCount = 0;
            int uncommonCount = 0;
            int legendaryCount = 0;
            int bossCount = 0;
            int voidCount = 0;
            int lunarCount = 0;
            int totalValidItems = 0;

            if (pickupInfo.pickerOptions != null && pickupInfo.pickerOptions.Length > 0)
            {
                foreach (PickupPickerController.Option opt in pickupInfo.pickerOptions)
                {
                    PickupDef pickupDef = PickupCatalog.GetPickupDef(opt.pickupIndex);
                    if (pickupDef == null) continue;

                    // Item options are counted by tier; a tier outside the listed cases raises
                    // totalValidItems but no bucket. Equipment options count only when lunar.
                    if (pickupDef.itemIndex != ItemIndex.None)
                    {
                        ItemDef itemDef = ItemCatalog.GetItemDef(pickupDef.itemIndex);
                        if (itemDef == null) continue;
                        totalValidItems++;
                        switch (itemDef.tier)
                        {
                            case ItemTier.Tier1: commonCount++; break;
                            case ItemTier.Tier2: uncommonCount++; break;
                            case ItemTier.Tier3: legendaryCount++; break;
                            case ItemTier.Boss: bossCount++; break;
                            case ItemTier.VoidTier1:
                            case ItemTier.VoidTier2:
                            case ItemTier.VoidTier3:
                            case ItemTier.VoidBoss:
                                voidCount++;
                                break;
                            case ItemTier.Lunar:
                                lunarCount++;
                                break;
                        }
                    }
                    else if (pickupDef.equipmentIndex != EquipmentIndex.None)
                    {
                        EquipmentDef equipmentDef = EquipmentCatalog.GetEquipmentDef(pickupDef.equipmentIndex);
                        if (equipmentDef != null && equipmentDef.isLunar)
                        {
                            lunarCount++;
                        }
                    }
                }
            }

            // Check for Aurelionite fragment drop ("fragment"/"aurelion"/"halcyon" keyword in prefab name)
            if (pickupInfo.prefabOverride != null)
            {
                string pName = pickupInfo.prefabOverride.name?.ToLowerInvariant() ?? "";
                if (pName.Contains("fragment") || pName.Contains("aurelion") || pName.Contains("halcyon"))
                {
                    // Fragment drops are classified by option count before any tier rule: a
                    // missing array counts as 3, so no options, an empty array or up to 3 give
                    // Low, exactly 4 gives Mid, and 5 or more give Max.
                    int fragOptionCount = pickupInfo.pickerOptions != null ? pickupInfo.pickerOptions.Length : 3;
                    if (fragOptionCount <= 3) return OptionDropRewardTier.AurelioniteFragmentLow;
                    if (fragOptionCount == 4) return OptionDropRewardTier.AurelioniteFragmentMid;
                    return OptionDropRewardTier.AurelioniteFragmentMax;
                }
            }

            // No rule checks lunar counts, so lunar options never block a match: a red plus a
            // lunar option returns Legendary.
            if (legendaryCount > 0 && commonCount == 0 && uncommonCount == 0 && voidCount == 0 && bossCount == 0) return OptionDropRewardTier.Legendary;
            // Matches when at least two of red, void and boss appear with no white or green, e.g.
            // one red and one void; a single kind fails the pair test and reaches its own rule
            // below.
            if ((legendaryCount > 0 || voidCount > 0 || bossCount > 0) && commonCount == 0 && uncommonCount == 0)
            {
                if ((legendaryCount > 0 && voidCount > 0) || (legendaryCount > 0 && bossCount > 0) || (voidCount > 0 && bossCount > 0))
                    return OptionDropRewardTier.HighTierPylon;
            }
            if (uncommonCount > 0 && commonCount == 0 && legendaryCount == 0 && voidCount == 0 && bossCount == 0) return OptionDropRewardTier.Uncommon;
            if (bossCount > 0 && commonCount == 0 && uncommonCount == 0 && legendaryCount == 0 && voidCount == 0) return OptionDropRewardTier.Boss;
            if (voidCount > 0 && commonCount == 0 && uncommonCount == 0 && legendaryCount == 0 && bossCount == 0) return OptionDropRewardTier.VoidChoice;
            // Green mixed with any red, void or boss, e.g. green plus red, counts as void
            // potential.
            if (uncommonCount > 0 && (legendaryCount > 0 || voidCount > 0 || bossCount > 0)) return OptionDropRewardTier.VoidPotential;
            // Mixes not covered above, such as white plus red, fall to the prefab name check and
            // otherwise to Common.
            if (commonCount > 0 && uncommonCount == 0 && legendaryCount == 0 && voidCount == 0 && bossCount == 0) return OptionDropRewardTier.Common;

            if (pickupInfo.prefabOverride != null)
            {
                string pName = pickupInfo.prefabOverride.name?.ToLowerInvariant() ?? "";
                if (pName.Contains("void") || pName.Contains("potential") || pName.Contains("triple"))
                    return OptionDropRewardTier.VoidPotential;
            }

            // Also the result when there are no options and the prefab name matches nothing.
            return OptionDropRewardTier.Common;
        }

        /// <summary>
        /// Ends in one of three ways: call orig, return with no droplet, or return after a
        /// broadcast.
        /// </summary>
        private static void OnCreatePickupDroplet_CreatePickupInfo(On.RoR2.PickupDropletController.orig_CreatePickupDroplet_CreatePickupInfo_Vector3_Vector3 orig, GenericPickupController.CreatePickupInfo pickupInfo, Vector3 position, Vector3 velocity)
        {
            // On clients the droplet is always created unchanged.
            if (!NetworkServer.active) { orig.Invoke(pickupInfo, position, velocity); return; }
            // While shop droplets are suppressed the droplet is discarded without calling orig.
            if (SpawnSuppressionHooks.IsSuppressingShopDroplet) return;
            // Bazaar drops are never intercepted.
            if (InteractableClassifier.IsBazaarScene()) { orig.Invoke(pickupInfo, position, velocity); return; }

            if (ModConfig.DisableChestDrops.Value)
            {
                bool isOptionDrop = false;
                // A prefab decides alone: if its name matches none of these substrings the drop is
                // not an option drop even when it has picker options. Picker options mark it only
                // when there is no prefab.
                if (pickupInfo.prefabOverride != null)
                {
                    string id = pickupInfo.prefabOverride.name ?? "";
                    if (id.IndexOf("OptionPickup", System.StringComparison.OrdinalIgnoreCase) >= 0 ||
                        id.IndexOf("VoidPotential", System.StringComparison.OrdinalIgnoreCase) >= 0 ||
                        id.IndexOf("VoidTriple", System.StringComparison.OrdinalIgnoreCase) >= 0 ||
                        id.IndexOf("Command", System.StringComparison.OrdinalIgnoreCase) >= 0 ||
                        id.IndexOf("Fragment", System.StringComparison.OrdinalIgnoreCase) >= 0 ||
                        id.IndexOf("Aurelion", System.StringComparison.OrdinalIgnoreCase) >= 0 ||
                        id.IndexOf("Halcyon", System.StringComparison.OrdinalIgnoreCase) >= 0) isOptionDrop = true;
                }
                else if (pickupInfo.pickerOptions != null && pickupInfo.pickerOptions.Length > 0) isOptionDrop = true;

                // Option drops never spawn from here; every branch below returns, with or without
                // a broadcast.
                if (isOptionDrop)
                {
                    // Within 1 second of a void reward the droplet is discarded silently.
                    if (Time.time - DropStateManager.LastVoidRewardTime <= 1.0f) return;
                    OptionDropRewardTier dropTier = AnalyzeOptionDrop(pickupInfo);
                    // Repeats of one tier within 1.2 seconds broadcast once, while a different
                    // tier always broadcasts: two Legendary drops 0.5 s apart give one message, a
                    // Legendary then a Boss give two.
                    if (Time.time - DropStateManager.LastWorldBurstTime > 1.2f || DropStateManager.LastWorldBurstTier != dropTier)
                    {
                        // Updated only when a message goes out, so the window runs from the last
                        // broadcast, not the last drop.
                        DropStateManager.LastWorldBurstTime = Time.time;
                        DropStateManager.LastWorldBurstTier = dropTier;
                        // Each case sends one localized message in Russian or English, led by a
                        // bracketed tag that differs by tier.
                        switch (dropTier)
                        {
                            case OptionDropRewardTier.HighTierPylon: ServerEvents.Broadcast(Localization.Get("<color=#E056FD>[ItemRoulette:FreeHighTierRoll:All:1] Активирован Лунный Пилон / Элитная сфера! Всем игрокам начислена 1 бесплатная ЭЛИТНАЯ крутка (Красный / Бездна / Босс)!</color>", "<color=#E056FD>[ItemRoulette:FreeHighTierRoll:All:1] Lunar Pylon / Elite sphere activated! All players awarded 1 free ELITE spin (Red / Void / Boss)!</color>"), null); break;
                            case OptionDropRewardTier.Legendary: ServerEvents.Broadcast(Localization.Get("<color=#FF5555>[ItemRoulette:FreeLegendaryRoll:All:1] Завершена ячейка (Гарантированная редкость)! Всем игрокам начислена 1 бесплатная КРАСНАЯ (Легендарная) крутка!</color>", "<color=#FF5555>[ItemRoulette:FreeLegendaryRoll:All:1] Cell completed (Guaranteed Rarity)! All players awarded 1 free RED (Legendary) spin!</color>"), null); break;
                            case OptionDropRewardTier.Uncommon: ServerEvents.Broadcast(Localization.Get("<color=#55FF55>[ItemRoulette:FreeUncommonRoll:All:1] Завершена ячейка (Гарантированная редкость)! Всем игрокам начислена 1 бесплатная ЗЕЛЕНАЯ (Необычная) крутка!</color>", "<color=#55FF55>[ItemRoulette:FreeUncommonRoll:All:1] Cell completed (Guaranteed Rarity)! All players awarded 1 free GREEN (Uncommon) spin!</color>"), null); break;
                            case OptionDropRewardTier.Boss: ServerEvents.Broadcast(Localization.Get("<color=#FFD700>[ItemRoulette:FreeBossRoll:All:1] Награда босса получена! Всем игрокам начислена 1 бесплатная ЖЕЛТАЯ (Босс) крутка!</color>", "<color=#FFD700>[ItemRoulette:FreeBossRoll:All:1] Boss reward claimed! All players awarded 1 free YELLOW (Boss) spin!</color>"), null); break;
                            case OptionDropRewardTier.VoidChoice: ServerEvents.Broadcast(Localization.Get("<color=#D070FF>[ItemRoulette:VoidChoice:All:1] Сфера Бездны поглощена! Всем игрокам предоставлен выбор бесплатной крутки Бездны.</color>", "<color=#D070FF>[ItemRoulette:VoidChoice:All:1] Void Sphere absorbed! All players granted a free Void spin choice.</color>"), null); break;
                            case OptionDropRewardTier.VoidPotential: ServerEvents.Broadcast(Localization.Get("<color=#BF58FF>[ItemRoulette:FreeVoidPotentialRoll:All:1] Потенциал Бездны поглощен! Всем игрокам начислена 1 бесплатная крутка (80% зеленый / 15% красный / 5% босс)!</color>", "<color=#BF58FF>[ItemRoulette:FreeVoidPotentialRoll:All:1] Void Potential absorbed! All players awarded 1 free spin (80% Green / 15% Red / 5% Boss)!</color>"), null); break;
                            case OptionDropRewardTier.AurelioniteFragmentLow: ServerEvents.Broadcast(Localization.Get("<color=#E8C15A>[ItemRoulette:FreeUncommonRoll:All:1] Святилище Алциона завершено (Базовое качество)! Всем игрокам начислена 1 бесплатная ЗЕЛЕНАЯ крутка!</color>", "<color=#E8C15A>[ItemRoulette:FreeUncommonRoll:All:1] Shrine of the Aurelionite completed (Base tier)! All players awarded 1 free GREEN spin!</color>"), null); break;
                            case OptionDropRewardTier.AurelioniteFragmentMid: ServerEvents.Broadcast(Localization.Get("<color=#E8C15A>[ItemRoulette:FreeVoidPotentialRoll:All:2] Святилище Алциона завершено (Среднее качество)! Всем игрокам начислено по 2 бесплатные крутки Потенциала (80% зеленый / 15% красный / 5% босс)!</color>", "<color=#E8C15A>[ItemRoulette:FreeVoidPotentialRoll:All:2] Shrine of the Aurelionite completed (Mid tier)! All players awarded 2 free Potential spins (80% Green / 15% Red / 5% Boss)!</color>"), null); break;
                            case OptionDropRewardTier.AurelioniteFragmentMax: ServerEvents.Broadcast(Localization.Get("<color=#FFD700>[ItemRoulette:FreeAurelioniteMax:All:3] Святилище Алциона завершено (МАКСИМАЛЬНОЕ качество)! Всем игрокам начислено по 3 элитные крутки (1 Красная + 2 Потенциала)!</color>", "<color=#FFD700>[ItemRoulette:FreeAurelioniteMax:All:3] Shrine of the Aurelionite completed (MAX tier)! All players awarded 3 elite spins (1 Red + 2 Potential)!</color>"), null); break;
                            // Common and any other tier share the generic one-spin message.
                            default: ServerEvents.Broadcast(Localization.Get("<color=#FFE853>[ItemRoulette:FreeRollAll:1] Награда получена! Всем игрокам начислена 1 бесплатная крутка рулетки!</color>", "<color=#FFE853>[ItemRoulette:FreeRollAll:1] Reward claimed! All players awarded 1 free roulette spin!</color>"), null); break;
                        }
                    }
                    return;
                }
            }

            // Reached when chest drops are enabled or the drop is not an option drop.
            orig.Invoke(pickupInfo, position, velocity);
        }
    }
}
