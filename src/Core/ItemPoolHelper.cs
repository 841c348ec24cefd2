/*
 * Builds the candidate pickup lists that the roulette draws from for each tier, filtered by the
 * mod's config, and turns a chosen pickup into a display entry with name, color, label, icon and
 * optional quality data. GetListForTier is the central dispatcher: it reads the current run's drop
 * lists and, for some tiers, merges in or substitutes aspect pools from the GetFiltered helpers.
 * Those helpers share one pattern of config toggles plus a comma- or semicolon-separated substring
 * blacklist. Most builders return null instead of an empty list when nothing survives filtering,
 * so callers must handle null. The Roll methods build weighted CustomRoulettePool instances and
 * delegate the draw to them, while CreateEntry and ResolveIcon build the UI record and cache icons
 * per pickup across calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RoR2;
using ItemRoulette.Configuration;

namespace ItemRoulette.Core
{
    /// <summary>
    /// Holds no per-call state apart from the icon cache further down; every method reads the
    /// current run and config when called, so results follow changes to the run's drop lists and to
    /// settings.
    /// </summary>
    public static class ItemPoolHelper
    {
        /// <summary>
        /// Fixed opaque RGBA colors that CreateEntry assigns as RarityColor by tier. VanillaAspect
        /// reuses ColorZetAspects and QualityEquipment reuses ColorEquipment, so changing either of
        /// those two colors affects both tiers.
        /// </summary>
        public static readonly UnityEngine.Color ColorCommon = new UnityEngine.Color(0.85f, 0.85f, 0.85f, 1.0f);
        public static readonly UnityEngine.Color ColorUncommon = new UnityEngine.Color(0.35f, 0.88f, 0.35f, 1.0f);
        public static readonly UnityEngine.Color ColorLegendary = new UnityEngine.Color(0.92f, 0.28f, 0.28f, 1.0f);
        public static readonly UnityEngine.Color ColorBoss = new UnityEngine.Color(0.95f, 0.80f, 0.15f, 1.0f);
        public static readonly UnityEngine.Color ColorLunar = new UnityEngine.Color(0.20f, 0.65f, 0.95f, 1.0f);
        public static readonly UnityEngine.Color ColorVoid = new UnityEngine.Color(0.85f, 0.30f, 0.90f, 1.0f);
        public static readonly UnityEngine.Color ColorVoidPotential = new UnityEngine.Color(0.75f, 0.35f, 1.0f, 1.0f);
        public static readonly UnityEngine.Color ColorHighTierPylon = new UnityEngine.Color(0.92f, 0.40f, 1.0f, 1.0f);
        public static readonly UnityEngine.Color ColorZetAspects = new UnityEngine.Color(1.0f, 0.55f, 0.05f, 1.0f);
        public static readonly UnityEngine.Color ColorEquipment = new UnityEngine.Color(0.95f, 0.55f, 0.15f, 1.0f);
        public static readonly UnityEngine.Color ColorLunarVoid = new UnityEngine.Color(0.70f, 0.45f, 1.0f, 1.0f);

        /// <summary>
        /// Returns the candidate pickups for one tier, or null when there is no run. Several tiers
        /// return the run's own list object, so a caller that adds to or removes from the result
        /// changes the run's drop list; tiers that merge extra pickups build a new list instead.
        /// forceLunarEquipment only matters for the Lunar tier, where it is passed on to
        /// GetFilteredLunarPool.
        /// </summary>
        public static List<PickupIndex> GetListForTier(RouletteTierType tier, bool forceLunarEquipment = false)
        {
            // Checked first because every branch below dereferences Run.instance.
            if (Run.instance == null) return null;

            switch (tier)
            {
                case RouletteTierType.Common:
                    return Run.instance.availableTier1DropList;

                case RouletteTierType.Uncommon:
                    return Run.instance.availableTier2DropList;

                case RouletteTierType.Legendary:
                    // Aspects join the legendary pool only when inclusion is on, the compat layer
                    // reports the mod loaded, and the mode either forces LegendaryTier or, under
                    // AutoByModTier, the aspects' own item tier is Tier3.
                    var legPool = Run.instance.availableTier3DropList;
                    if (ItemRoulette.Configuration.ModConfig.IncludeZetAspectsInPool.Value && 
                        Compat.ZetAspectsCompat.IsZetAspectsLoaded)
                    {
                        var mode = ItemRoulette.Configuration.ModConfig.ZetAspectsPoolModeSetting.Value;
                        bool shouldIncludeInLegendary = mode == ItemRoulette.Configuration.ZetAspectsPoolMode.LegendaryTier ||
                            (mode == ItemRoulette.Configuration.ZetAspectsPoolMode.AutoByModTier &&
                             Compat.ZetAspectsCompat.GetAspectItemTier() == ItemTier.Tier3);

                        if (shouldIncludeInLegendary)
                        {
                            var zetPool = GetFilteredZetAspectsPool();
                            if (zetPool != null && zetPool.Count > 0)
                            {
                                // Copies the run list before appending, so availableTier3DropList
                                // itself is left unchanged; a null run list becomes an empty
                                // start. Contains keeps each pickup once: legendaries [A, B] plus
                                // aspects [B, C] give [A, B, C].
                                var combined = new List<PickupIndex>(legPool ?? new List<PickupIndex>());
                                foreach (var pi in zetPool)
                                {
                                    if (!combined.Contains(pi)) combined.Add(pi);
                                }
                                return combined;
                            }
                        }
                    }
                    // Reached when aspects are off, assigned to another tier, or filtered down to
                    // nothing; the run's list is returned as is and may be null.
                    return legPool;

                case RouletteTierType.Boss:
                    // Same decision as the legendary case, but with BossTier as the forcing mode
                    // and ItemTier.Boss as the automatic match.
                    var bossPool = Run.instance.availableBossDropList;
                    if (ItemRoulette.Configuration.ModConfig.IncludeZetAspectsInPool.Value &&
                        Compat.ZetAspectsCompat.IsZetAspectsLoaded)
                    {
                        var mode = ItemRoulette.Configuration.ModConfig.ZetAspectsPoolModeSetting.Value;
                        bool shouldIncludeInBoss = mode == ItemRoulette.Configuration.ZetAspectsPoolMode.BossTier ||
                            (mode == ItemRoulette.Configuration.ZetAspectsPoolMode.AutoByModTier &&
                             Compat.ZetAspectsCompat.GetAspectItemTier() == ItemTier.Boss);

                        if (shouldIncludeInBoss)
                        {
                            var zetPool = GetFilteredZetAspectsPool();
                            if (zetPool != null && zetPool.Count > 0)
                            {
                                // Copy-and-deduplicate merge as in the legendary case, leaving
                                // availableBossDropList untouched.
                                var combined = new List<PickupIndex>(bossPool ?? new List<PickupIndex>());
                                foreach (var pi in zetPool)
                                {
                                    if (!combined.Contains(pi)) combined.Add(pi);
                                }
                                return combined;
                            }
                        }
                    }
                    else if (!Compat.ZetAspectsCompat.IsZetAspectsLoaded && 
                             ItemRoulette.Configuration.ModConfig.IncludeVanillaAspectsInRoulette.Value &&
                             ItemRoulette.Configuration.ModConfig.VanillaAspectsPoolModeSetting.Value == ItemRoulette.Configuration.VanillaAspectsPoolMode.BossTier)
                    {
                        // Vanilla aspects reach the boss pool only when the compat layer reports
                        // ZetAspects not loaded, vanilla aspects are enabled and their mode is
                        // BossTier. While ZetAspects is loaded this branch never runs, even with
                        // its own inclusion switched off.
                        var vanillaPool = GetFilteredVanillaAspectsPool();
                        if (vanillaPool != null && vanillaPool.Count > 0)
                        {
                            // New list again, so merging vanilla aspects never alters the run's
                            // boss list.
                            var combined = new List<PickupIndex>(bossPool ?? new List<PickupIndex>());
                            foreach (var pi in vanillaPool)
                            {
                                if (!combined.Contains(pi)) combined.Add(pi);
                            }
                            return combined;
                        }
                    }
                    // Without any merge the run's boss list is returned by reference and may be
                    // null.
                    return bossPool;

                case RouletteTierType.Lunar:
                    // Lunar filtering is delegated so the per-item toggles and the custom
                    // blacklist apply; null here means every lunar pickup was filtered out or the
                    // run has no lunar list.
                    return GetFilteredLunarPool(forceLunarEquipment);

                case RouletteTierType.Void:
                    // Concatenates the four void drop lists in a fixed order without removing
                    // duplicates, skipping any list the run leaves null; an all-empty result
                    // becomes null rather than an empty list.
                    var voidPool = new List<PickupIndex>();
                    if (Run.instance.availableVoidTier1DropList != null)
                        voidPool.AddRange(Run.instance.availableVoidTier1DropList);
                    if (Run.instance.availableVoidTier2DropList != null)
                        voidPool.AddRange(Run.instance.availableVoidTier2DropList);
                    if (Run.instance.availableVoidTier3DropList != null)
                        voidPool.AddRange(Run.instance.availableVoidTier3DropList);
                    if (Run.instance.availableVoidBossDropList != null)
                        voidPool.AddRange(Run.instance.availableVoidBossDropList);
                    return voidPool.Count > 0 ? voidPool : null;

                case RouletteTierType.VoidPotential:
                    // VoidPotential returns the uncommon list here; RollRandomEntry instead rolls
                    // this tier through CustomRoulettePool.CreateVoidPotentialPool.
                    return Run.instance.availableTier2DropList;

                case RouletteTierType.LunarVoid:
                    var lunarVoidPool = new List<PickupIndex>();
                    // The recursive Void call returns a freshly built list, so appending to the
                    // combined list cannot alter the run's void lists. Only passive lunar items
                    // are added, never lunar equipment, and the two halves are not deduplicated
                    // against each other.
                    var voidList = GetListForTier(RouletteTierType.Void);
                    if (voidList != null) lunarVoidPool.AddRange(voidList);
                    
                    var lunarPassivePool = GetFilteredPassiveLunarPool();
                    if (lunarPassivePool != null) lunarVoidPool.AddRange(lunarPassivePool);
                    
                    // Null when both halves are missing or empty.
                    return lunarVoidPool.Count > 0 ? lunarVoidPool : null;

                case RouletteTierType.ZetAspects:
                    return GetFilteredZetAspectsPool();

                case RouletteTierType.Equipment:
                // Both equipment tiers read the same list here; RollRandomEntry additionally
                // forces the guaranteed-quality flag when QualityEquipment is the forced tier.
                case RouletteTierType.QualityEquipment:
                    // GetFilteredEquipmentPool may randomly swap in an aspect-only pool, so two
                    // calls for the same tier can return different lists.
                    return GetFilteredEquipmentPool();

                case RouletteTierType.VanillaAspect:
                    return GetFilteredVanillaAspectsPool();

                default:
                    // Tiers with no case here, such as BossReward and HighTierPylon, fall back to
                    // the run's common list.
                    return Run.instance.availableTier1DropList;
            }
        }

        /// <summary>
        /// Collects the built-in elite aspect equipment that the per-aspect toggles allow, then
        /// every other elite equipment registered in EliteCatalog, and finally removes entries
        /// matched by the custom blacklist. Returns null when there is no run or nothing remains.
        /// </summary>
        public static List<PickupIndex> GetFilteredVanillaAspectsPool()
        {
            if (Run.instance == null) return null;

            var result = new List<PickupIndex>();
            // Tracks every equipment already considered, whether it was accepted or rejected.
            var seen = new HashSet<EquipmentIndex>();

            // TryAdd records the index in seen before checking allowed, so a disabled aspect is
            // remembered as handled; the later EliteCatalog sweep, which passes allowed as true,
            // then skips it instead of adding it back. Example: with AllowAspectFire off, AffixRed
            // lands in seen but not in result, and an elite whose equipment is AffixRed is skipped
            // by the sweep.
            void TryAdd(EquipmentIndex eqIndex, bool allowed)
            {
                if (eqIndex == EquipmentIndex.None || !seen.Add(eqIndex)) return;
                if (!allowed) return;

                // Equipment with no pickup entry is skipped without error.
                var pi = PickupCatalog.FindPickupIndex(eqIndex);
                if (pi != PickupIndex.none)
                {
                    result.Add(pi);
                }
            }

            TryAdd(RoR2.RoR2Content.Equipment.AffixRed.equipmentIndex, ModConfig.AllowAspectFire.Value);
            TryAdd(RoR2.RoR2Content.Equipment.AffixBlue.equipmentIndex, ModConfig.AllowAspectLightning.Value);
            TryAdd(RoR2.RoR2Content.Equipment.AffixWhite.equipmentIndex, ModConfig.AllowAspectIce.Value);
            TryAdd(RoR2.RoR2Content.Equipment.AffixPoison.equipmentIndex, ModConfig.AllowAspectMalachite.Value);
            TryAdd(RoR2.RoR2Content.Equipment.AffixHaunted.equipmentIndex, ModConfig.AllowAspectCelestine.Value);
            TryAdd(RoR2.RoR2Content.Equipment.AffixLunar.equipmentIndex, ModConfig.AllowAspectPerfected.Value);

            // The two DLC1 definitions are guarded on their own, so an exception while reading
            // them only skips these two aspects and the rest of the method still runs.
            try
            {
                if (RoR2.DLC1Content.Equipment.EliteEarthEquipment != null)
                {
                    TryAdd(RoR2.DLC1Content.Equipment.EliteEarthEquipment.equipmentIndex, ModConfig.AllowAspectMending.Value);
                }
                if (RoR2.DLC1Content.Equipment.EliteVoidEquipment != null)
                {
                    TryAdd(RoR2.DLC1Content.Equipment.EliteVoidEquipment.equipmentIndex, ModConfig.AllowAspectVoid.Value);
                }
            }
            catch { }

            // Adds aspect equipment from every registered elite not already seen, with no
            // per-aspect toggle; only the custom blacklist below can remove these. An exception
            // stops the sweep but keeps what was collected so far.
            try
            {
                if (RoR2.EliteCatalog.eliteList != null)
                {
                    foreach (var eliteIdx in RoR2.EliteCatalog.eliteList)
                    {
                        var eDef = RoR2.EliteCatalog.GetEliteDef(eliteIdx);
                        if (eDef != null && eDef.eliteEquipmentDef != null)
                        {
                            var eqIdx = eDef.eliteEquipmentDef.equipmentIndex;
                            if (eqIdx != EquipmentIndex.None && !seen.Contains(eqIdx))
                            {
                                TryAdd(eqIdx, true);
                            }
                        }
                    }
                }
            }
            catch { }

            // Each comma- or semicolon-separated entry is trimmed and matched as a
            // case-insensitive substring of the equipment's internal name, its name token or its
            // localized name, so a short entry like fire removes every aspect where any of those
            // contains it.
            var customBlacklist = ModConfig.VanillaAspectsCustomBlacklist.Value;
            if (!string.IsNullOrWhiteSpace(customBlacklist) && result.Count > 0)
            {
                var blacklistEntries = customBlacklist.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries);
                // Walks backward so RemoveAt(i) only shifts entries that were already checked.
                for (int i = result.Count - 1; i >= 0; i--)
                {
                    var pickupDef = PickupCatalog.GetPickupDef(result[i]);
                    // Pickups without a definition are kept, since nothing can be matched against
                    // them.
                    if (pickupDef == null) continue;

                    var equipmentDef = EquipmentCatalog.GetEquipmentDef(pickupDef.equipmentIndex);
                    string equipName = equipmentDef?.name ?? "";
                    string nameToken = pickupDef.nameToken ?? "";
                    string localizedName = Language.GetString(nameToken);

                    bool blacklisted = false;
                    foreach (var entry in blacklistEntries)
                    {
                        string trimmedEntry = entry.Trim();
                        if (string.IsNullOrEmpty(trimmedEntry)) continue;

                        if (equipName.IndexOf(trimmedEntry, StringComparison.OrdinalIgnoreCase) >= 0 ||
                            nameToken.IndexOf(trimmedEntry, StringComparison.OrdinalIgnoreCase) >= 0 ||
                            localizedName.IndexOf(trimmedEntry, StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            blacklisted = true;
                            break;
                        }
                    }

                    if (blacklisted)
                    {
                        result.RemoveAt(i);
                    }
                }
            }

            return result.Count > 0 ? result : null;
        }

        /// <summary>
        /// Prefers the run's equipment drop list, returned by reference. When there is no run or
        /// that list is empty, it builds a list from the equipment catalog, keeping droppable
        /// non-lunar equipment that has a pickup. It never returns null, though the fallback can be
        /// empty, for example while the catalog is empty or after an exception during the scan.
        /// </summary>
        public static List<PickupIndex> GetBaseEquipmentPool()
        {
            var listGame = Run.instance?.availableEquipmentDropList;
            if (listGame != null && listGame.Count > 0)
            {
                return listGame;
            }

            var list = new List<PickupIndex>();
            try
            {
                if (EquipmentCatalog.equipmentCount > 0)
                {
                    foreach (var eqIdx in EquipmentCatalog.allEquipment)
                    {
                        var def = EquipmentCatalog.GetEquipmentDef(eqIdx);
                        if (def != null && def.canDrop && !def.isLunar)
                        {
                            var pickupIdx = PickupCatalog.FindPickupIndex(eqIdx);
                            if (pickupIdx != PickupIndex.none)
                            {
                                list.Add(pickupIdx);
                            }
                        }
                    }
                }
            }
            catch { }

            return list;
        }

        /// <summary>
        /// Returns an aspect-only pool on a random share of calls when aspects are enabled for
        /// equipment, otherwise the base equipment pool; null when there is no run or no equipment
        /// at all.
        /// </summary>
        public static List<PickupIndex> GetFilteredEquipmentPool()
        {
            if (Run.instance == null) return null;

            if (ItemRoulette.Configuration.ModConfig.IncludeAspectsInEquipmentPool.Value)
            {
                // The configured percentage is clamped to 0 to 100 and rolled with
                // UnityEngine.Random, not with any rng passed to the roll methods. With 25, about
                // one call in four returns aspects instead of normal equipment; 0 never does and
                // 150 is treated as 100.
                float chance = UnityEngine.Mathf.Clamp(ItemRoulette.Configuration.ModConfig.AspectDropRateInEquipmentPool.Value, 0f, 100f);
                if (chance > 0f && UnityEngine.Random.Range(0f, 100f) < chance)
                {
                    List<PickupIndex> aspectPool = null;
                    // ZetAspects is tried first; if it is unavailable or filtered empty, vanilla
                    // aspects are used, and if both are empty control falls through to normal
                    // equipment.
                    if (ItemRoulette.Compat.ZetAspectsCompat.IsZetAspectsLoaded)
                    {
                        aspectPool = GetFilteredZetAspectsPool();
                    }
                    if (aspectPool == null || aspectPool.Count == 0)
                    {
                        aspectPool = GetFilteredVanillaAspectsPool();
                    }
                    if (aspectPool != null && aspectPool.Count > 0)
                    {
                        return aspectPool;
                    }
                }
            }

            // GetBaseEquipmentPool never returns null, so Count is safe; an empty list is turned
            // into null for callers.
            var list = GetBaseEquipmentPool();
            return list.Count > 0 ? list : null;
        }

        /// <summary>
        /// Filters the aspect pickups reported by the compat layer. The void and lunar toggles only
        /// apply to item pickups with a known ItemDef, so equipment-type aspects skip them and face
        /// only the blacklist. Unlike GetFilteredVanillaAspectsPool it does not require a run.
        /// Returns null when the mod is absent or nothing survives.
        /// </summary>
        public static List<PickupIndex> GetFilteredZetAspectsPool()
        {
            if (!ItemRoulette.Compat.ZetAspectsCompat.IsZetAspectsLoaded) return null;

            var pool = ItemRoulette.Compat.ZetAspectsCompat.GetAspectPickupIndexes();
            if (pool == null || pool.Count == 0) return null;

            var result = new List<PickupIndex>();
            var customBlacklist = ItemRoulette.Configuration.ModConfig.ZetAspectsCustomBlacklist.Value;
            // Split once up front and reused for every pickup; null means no blacklist is set.
            var blacklistEntries = !string.IsNullOrWhiteSpace(customBlacklist) 
                ? customBlacklist.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries) 
                : null;

            foreach (var pickupIndex in pool)
            {
                var pickupDef = PickupCatalog.GetPickupDef(pickupIndex);
                if (pickupDef == null) continue;

                // Stays empty for non-item pickups, so only the token and localized name can match
                // the blacklist for them.
                string itemName = "";
                string nameToken = pickupDef.nameToken ?? "";
                string localizedName = Language.GetString(nameToken);

                if (pickupDef.itemIndex != ItemIndex.None)
                {
                    var itemDef = ItemCatalog.GetItemDef(pickupDef.itemIndex);
                    if (itemDef != null)
                    {
                        itemName = itemDef.name ?? "";
                        
                        if (!ItemRoulette.Configuration.ModConfig.ZetAspectsAllowVoidAspect.Value)
                        {
                            // The word void is matched anywhere in the internal name or token, in
                            // any letter case, so every such aspect is dropped while void aspects
                            // are disallowed.
                            if (itemName.IndexOf("void", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                nameToken.IndexOf("void", StringComparison.OrdinalIgnoreCase) >= 0)
                            {
                                continue;
                            }
                        }

                        if (!ItemRoulette.Configuration.ModConfig.ZetAspectsAllowLunarAspect.Value)
                        {
                            // Both lunar and perfect count as marking the lunar aspect, in either
                            // the internal name or the token.
                            if (itemName.IndexOf("lunar", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                itemName.IndexOf("perfect", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                nameToken.IndexOf("lunar", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                nameToken.IndexOf("perfect", StringComparison.OrdinalIgnoreCase) >= 0)
                            {
                                continue;
                            }
                        }
                    }
                }

                if (blacklistEntries != null && blacklistEntries.Length > 0)
                {
                    bool blacklisted = false;
                    foreach (var entry in blacklistEntries)
                    {
                        string trimmedEntry = entry.Trim();
                        if (string.IsNullOrEmpty(trimmedEntry)) continue;

                        // Same three-way substring test as the vanilla blacklist, stopping at the
                        // first matching entry.
                        if (itemName.IndexOf(trimmedEntry, StringComparison.OrdinalIgnoreCase) >= 0 ||
                            nameToken.IndexOf(trimmedEntry, StringComparison.OrdinalIgnoreCase) >= 0 ||
                            localizedName.IndexOf(trimmedEntry, StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            blacklisted = true;
                            break;
                        }
                    }
                    if (blacklisted) continue;
                }

                result.Add(pickupIndex);
            }

            return result.Count > 0 ? result : null;
        }

        /// <summary>
        /// Keeps lunar items that pass IsLunarPickupAllowed, then, when the caller forces it or
        /// config enables lunar equipment, appends allowed lunar equipment not already present.
        /// Null when nothing passes.
        /// </summary>
        public static List<PickupIndex> GetFilteredLunarPool(bool forceIncludeEquipment = false)
        {
            if (Run.instance == null) return null;

            var sourceList = Run.instance.availableLunarItemDropList;
            var filteredList = new List<PickupIndex>();

            if (sourceList != null)
            {
                foreach (var pi in sourceList)
                {
                    // Items from the item list are not deduplicated; only the equipment appended
                    // below is checked against the list.
                    if (IsLunarPickupAllowed(pi))
                    {
                        filteredList.Add(pi);
                    }
                }
            }

            if (forceIncludeEquipment || ModConfig.IncludeLunarEquipment.Value)
            {
                if (Run.instance.availableLunarEquipmentDropList != null)
                {
                    foreach (var pi in Run.instance.availableLunarEquipmentDropList)
                    {
                        // forceIncludeEquipment is passed on so the equipment gate inside
                        // IsLunarPickupAllowed does not reject what the caller asked for when
                        // IncludeLunarEquipment is off.
                        if (IsLunarPickupAllowed(pi, forceIncludeEquipment))
                        {
                            if (!filteredList.Contains(pi))
                            {
                                filteredList.Add(pi);
                            }
                        }
                    }
                }
            }

            return filteredList.Count > 0 ? filteredList : null;
        }

        /// <summary>
        /// Same source list as GetFilteredLunarPool but drops any pickup with an equipment index
        /// and never reads the lunar equipment list; a missing definition also excludes the pickup.
        /// Used for the lunar half of the LunarVoid tier.
        /// </summary>
        public static List<PickupIndex> GetFilteredPassiveLunarPool()
        {
            if (Run.instance == null) return null;
            var sourceList = Run.instance.availableLunarItemDropList;
            if (sourceList == null) return null;

            var filteredList = new List<PickupIndex>();
            foreach (var pi in sourceList)
            {
                var pDef = PickupCatalog.GetPickupDef(pi);
                if (pDef != null && pDef.equipmentIndex == EquipmentIndex.None)
                {
                    if (IsLunarPickupAllowed(pi))
                    {
                        filteredList.Add(pi);
                    }
                }
            }

            return filteredList.Count > 0 ? filteredList : null;
        }

        /// <summary>
        /// Decides one pickup by kind: items against the per-item toggles, equipment first against
        /// the lunar-equipment gate and then the per-equipment toggles, and every survivor against
        /// the lunar custom blacklist. A missing pickup definition means rejected; a pickup that is
        /// neither item nor equipment, or whose def is missing, keeps empty names and is allowed,
        /// since empty names cannot contain a non-empty blacklist entry.
        /// </summary>
        public static bool IsLunarPickupAllowed(PickupIndex pickupIndex, bool forceIncludeEquipment = false)
        {
            var pickupDef = PickupCatalog.GetPickupDef(pickupIndex);
            if (pickupDef == null) return false;

            // Start empty rather than null so the blacklist comparisons at the end can always call
            // IndexOf.
            string itemName = "";
            string nameToken = "";
            string localizedName = "";

            if (pickupDef.itemIndex != ItemIndex.None)
            {
                var itemDef = ItemCatalog.GetItemDef(pickupDef.itemIndex);
                if (itemDef != null)
                {
                    itemName = itemDef.name ?? "";
                    nameToken = itemDef.nameToken ?? "";
                    // The localized name is only used by the custom blacklist; the toggles below
                    // look at the internal name and the token.
                    localizedName = Language.GetString(nameToken);

                    if (!ItemRoulette.Configuration.ModConfig.AllowShapedGlass.Value)
                    {
                        // Each toggle matches three ways: the exact internal name, a
                        // case-insensitive substring of the internal name, or a substring of the
                        // name token. Any hit rejects the pickup while that toggle is off.
                        if (itemName == "LunarDagger" || 
                            itemName.IndexOf("ShapedGlass", StringComparison.OrdinalIgnoreCase) >= 0 ||
                            nameToken.IndexOf("LUNARDAGGER", StringComparison.OrdinalIgnoreCase) >= 0) return false;
                    }
                    if (!ItemRoulette.Configuration.ModConfig.AllowBrittleCrown.Value)
                    {
                        if (itemName == "GoldOnHit" || 
                            itemName.IndexOf("BrittleCrown", StringComparison.OrdinalIgnoreCase) >= 0 ||
                            nameToken.IndexOf("GOLDONHIT", StringComparison.OrdinalIgnoreCase) >= 0) return false;
                    }
                    if (!ItemRoulette.Configuration.ModConfig.AllowTranscendence.Value)
                    {
                        if (itemName == "ShieldOnly" || 
                            itemName.IndexOf("Transcendence", StringComparison.OrdinalIgnoreCase) >= 0 ||
                            nameToken.IndexOf("SHIELDONLY", StringComparison.OrdinalIgnoreCase) >= 0) return false;
                    }
                    if (!ItemRoulette.Configuration.ModConfig.AllowCorpsebloom.Value)
                    {
                        if (itemName == "RepeatHeal" || 
                            itemName.IndexOf("Corpsebloom", StringComparison.OrdinalIgnoreCase) >= 0 ||
                            nameToken.IndexOf("REPEATHEAL", StringComparison.OrdinalIgnoreCase) >= 0) return false;
                    }
                    if (!ItemRoulette.Configuration.ModConfig.AllowGestureOfTheDrowned.Value)
                    {
                        if (itemName == "AutoCastEquipment" || 
                            itemName.IndexOf("Gesture", StringComparison.OrdinalIgnoreCase) >= 0 ||
                            nameToken.IndexOf("AUTOCASTEQUIPMENT", StringComparison.OrdinalIgnoreCase) >= 0) return false;
                    }
                    if (!ItemRoulette.Configuration.ModConfig.AllowBeadsOfFealty.Value)
                    {
                        if (itemName == "LunarTrinket" || 
                            itemName.IndexOf("Beads", StringComparison.OrdinalIgnoreCase) >= 0 ||
                            nameToken.IndexOf("LUNARTRINKET", StringComparison.OrdinalIgnoreCase) >= 0) return false;
                    }
                    if (!ItemRoulette.Configuration.ModConfig.AllowFocusedConvergence.Value)
                    {
                        // Two token spellings are checked for this one toggle.
                        if (itemName == "FocusConvergence" || 
                            itemName.IndexOf("FocusedConvergence", StringComparison.OrdinalIgnoreCase) >= 0 ||
                            nameToken.IndexOf("FOCUSEDCONVERGENCE", StringComparison.OrdinalIgnoreCase) >= 0 ||
                            nameToken.IndexOf("FOCUSCONVERGENCE", StringComparison.OrdinalIgnoreCase) >= 0) return false;
                    }
                    if (!ItemRoulette.Configuration.ModConfig.AllowDefiantGouge.Value)
                    {
                        // Two exact internal names are accepted for this one toggle.
                        if (itemName == "MonstersOnShrineUse" || 
                            itemName == "MonksEarring" || 
                            itemName.IndexOf("DefiantGouge", StringComparison.OrdinalIgnoreCase) >= 0 ||
                            nameToken.IndexOf("MONSTERSONSHRINEUSE", StringComparison.OrdinalIgnoreCase) >= 0) return false;
                    }
                    if (!ItemRoulette.Configuration.ModConfig.AllowMercurialRachis.Value)
                    {
                        if (itemName == "RandomDamageZone" || 
                            itemName.IndexOf("MercurialRachis", StringComparison.OrdinalIgnoreCase) >= 0 ||
                            nameToken.IndexOf("RANDOMDAMAGEZONE", StringComparison.OrdinalIgnoreCase) >= 0) return false;
                    }
                    if (!ItemRoulette.Configuration.ModConfig.AllowPurity.Value)
                    {
                        if (itemName == "LunarBadLuck" || 
                            itemName.IndexOf("Purity", StringComparison.OrdinalIgnoreCase) >= 0 ||
                            nameToken.IndexOf("LUNARBADLUCK", StringComparison.OrdinalIgnoreCase) >= 0) return false;
                    }
                    if (!ItemRoulette.Configuration.ModConfig.AllowVisionsOfHeresy.Value)
                    {
                        // Short substrings such as Vision, Hook, Stride and Essence reject every
                        // lunar item whose internal name contains that word while the toggle is
                        // off, not only the item named exactly.
                        if (itemName == "LunarPrimaryReplacement" || 
                            itemName.IndexOf("Vision", StringComparison.OrdinalIgnoreCase) >= 0 ||
                            nameToken.IndexOf("LUNARPRIMARYREPLACEMENT", StringComparison.OrdinalIgnoreCase) >= 0) return false;
                    }
                    if (!ItemRoulette.Configuration.ModConfig.AllowHooksOfHeresy.Value)
                    {
                        if (itemName == "LunarSecondaryReplacement" || 
                            itemName.IndexOf("Hook", StringComparison.OrdinalIgnoreCase) >= 0 ||
                            nameToken.IndexOf("LUNARSECONDARYREPLACEMENT", StringComparison.OrdinalIgnoreCase) >= 0) return false;
                    }
                    if (!ItemRoulette.Configuration.ModConfig.AllowStridesOfHeresy.Value)
                    {
                        if (itemName == "LunarUtilityReplacement" || 
                            itemName.IndexOf("Stride", StringComparison.OrdinalIgnoreCase) >= 0 ||
                            nameToken.IndexOf("LUNARUTILITYREPLACEMENT", StringComparison.OrdinalIgnoreCase) >= 0) return false;
                    }
                    if (!ItemRoulette.Configuration.ModConfig.AllowEssenceOfHeresy.Value)
                    {
                        if (itemName == "LunarSpecialReplacement" || 
                            itemName.IndexOf("Essence", StringComparison.OrdinalIgnoreCase) >= 0 ||
                            nameToken.IndexOf("LUNARSPECIALREPLACEMENT", StringComparison.OrdinalIgnoreCase) >= 0) return false;
                    }
                    if (!ItemRoulette.Configuration.ModConfig.AllowEulogyZero.Value)
                    {
                        if (itemName == "RandomlyLunar" || 
                            itemName.IndexOf("Eulogy", StringComparison.OrdinalIgnoreCase) >= 0 ||
                            nameToken.IndexOf("RANDOMLYLUNAR", StringComparison.OrdinalIgnoreCase) >= 0) return false;
                    }
                    if (!ItemRoulette.Configuration.ModConfig.AllowEgocentrism.Value)
                    {
                        if (itemName == "LunarSun" || 
                            itemName.IndexOf("Egocentrism", StringComparison.OrdinalIgnoreCase) >= 0 ||
                            nameToken.IndexOf("LUNARSUN", StringComparison.OrdinalIgnoreCase) >= 0) return false;
                    }
                    if (!ItemRoulette.Configuration.ModConfig.AllowStoneFluxPauldron.Value)
                    {
                        if (itemName == "HalfSpeedDoubleHealth" || 
                            itemName.IndexOf("StoneFlux", StringComparison.OrdinalIgnoreCase) >= 0 ||
                            nameToken.IndexOf("HALFSPEEDDOUBLEHEALTH", StringComparison.OrdinalIgnoreCase) >= 0) return false;
                    }
                    if (!ItemRoulette.Configuration.ModConfig.AllowLightFluxPauldron.Value)
                    {
                        if (itemName == "HalfAttackSpeedHalfCooldowns" || 
                            itemName.IndexOf("LightFlux", StringComparison.OrdinalIgnoreCase) >= 0 ||
                            nameToken.IndexOf("HALFATTACKSPEEDHALFCOOLDOWNS", StringComparison.OrdinalIgnoreCase) >= 0) return false;
                    }
                    if (!ItemRoulette.Configuration.ModConfig.AllowLongstandingSolitude.Value)
                    {
                        if (itemName == "OnLevelUpFreeUnlock" || 
                            itemName.IndexOf("Solitude", StringComparison.OrdinalIgnoreCase) >= 0 ||
                            nameToken.IndexOf("ONLEVELUPFREEUNLOCK", StringComparison.OrdinalIgnoreCase) >= 0) return false;
                    }
                    if (!ItemRoulette.Configuration.ModConfig.AllowNeutroniumWeight.Value)
                    {
                        if (itemName == "TransferDebuffOnHit" || 
                            itemName.IndexOf("Neutronium", StringComparison.OrdinalIgnoreCase) >= 0 ||
                            nameToken.IndexOf("TRANSFERDEBUFFONHIT", StringComparison.OrdinalIgnoreCase) >= 0) return false;
                    }
                }
            }
            else if (pickupDef.equipmentIndex != EquipmentIndex.None)
            {
                // Lunar equipment is rejected outright unless forced or enabled in config, before
                // any per-equipment toggle is read.
                if (!forceIncludeEquipment && !ItemRoulette.Configuration.ModConfig.IncludeLunarEquipment.Value) return false;

                var equipmentDef = EquipmentCatalog.GetEquipmentDef(pickupDef.equipmentIndex);
                if (equipmentDef != null)
                {
                    itemName = equipmentDef.name ?? "";
                    nameToken = equipmentDef.nameToken ?? "";
                    localizedName = Language.GetString(nameToken);

                    if (!ItemRoulette.Configuration.ModConfig.AllowSpinelTonic.Value)
                    {
                        // Two exact names plus substring matches on Tonic in the name and TONIC in
                        // the token; any of them rejects the pickup while the toggle is off.
                        if (itemName == "LunarPotion" || itemName == "Tonic" ||
                            itemName.IndexOf("Tonic", StringComparison.OrdinalIgnoreCase) >= 0 ||
                            nameToken.IndexOf("TONIC", StringComparison.OrdinalIgnoreCase) >= 0) return false;
                    }
                    if (!ItemRoulette.Configuration.ModConfig.AllowGlowingMeteorite.Value)
                    {
                        if (itemName == "Meteor" || 
                            itemName.IndexOf("Meteor", StringComparison.OrdinalIgnoreCase) >= 0 ||
                            nameToken.IndexOf("METEOR", StringComparison.OrdinalIgnoreCase) >= 0) return false;
                    }
                    if (!ItemRoulette.Configuration.ModConfig.AllowHelfireTincture.Value)
                    {
                        if (itemName == "BurnNearby" || 
                            itemName.IndexOf("Helfire", StringComparison.OrdinalIgnoreCase) >= 0 ||
                            nameToken.IndexOf("BURNNEARBY", StringComparison.OrdinalIgnoreCase) >= 0) return false;
                    }
                    if (!ItemRoulette.Configuration.ModConfig.AllowEffigyOfGrief.Value)
                    {
                        if (itemName == "CrippleWard" || 
                            itemName.IndexOf("Effigy", StringComparison.OrdinalIgnoreCase) >= 0 ||
                            nameToken.IndexOf("CRIPPLEWARD", StringComparison.OrdinalIgnoreCase) >= 0) return false;
                    }
                    if (!ItemRoulette.Configuration.ModConfig.AllowTotemOfSacrifice.Value)
                    {
                        if (itemName == "SpawnAltar" || 
                            itemName.IndexOf("Totem", StringComparison.OrdinalIgnoreCase) >= 0 ||
                            nameToken.IndexOf("SPAWNALTAR", StringComparison.OrdinalIgnoreCase) >= 0) return false;
                    }
                }
            }

            // Applies to items and equipment alike, after the toggles, with the same
            // case-insensitive substring test over internal name, token and localized name used by
            // the other blacklists; the first matching entry rejects the pickup.
            var customBlacklist = ItemRoulette.Configuration.ModConfig.LunarCustomBlacklist.Value;
            if (!string.IsNullOrWhiteSpace(customBlacklist))
            {
                var blacklistEntries = customBlacklist.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries);
                foreach (var entry in blacklistEntries)
                {
                    string trimmedEntry = entry.Trim();
                    if (string.IsNullOrEmpty(trimmedEntry)) continue;

                    if (itemName.IndexOf(trimmedEntry, StringComparison.OrdinalIgnoreCase) >= 0 ||
                        nameToken.IndexOf(trimmedEntry, StringComparison.OrdinalIgnoreCase) >= 0 ||
                        localizedName.IndexOf(trimmedEntry, StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        return false;
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Thin factories; how weights are interpreted belongs to CustomRoulettePool.
        /// </summary>
        public static CustomRoulettePool CreatePool(IDictionary<RouletteTierType, float> weights)
        {
            return new CustomRoulettePool(weights);
        }

        public static CustomRoulettePool CreatePool(params (RouletteTierType Tier, float Weight)[] weights)
        {
            return new CustomRoulettePool(weights);
        }

        /// <summary>
        /// Builds a throwaway pool per call, so nothing a CustomRoulettePool keeps is carried
        /// between rolls. rng, master and chances default to null and are passed through unchanged.
        /// </summary>
        public static RouletteItemEntry RollCustom(IDictionary<RouletteTierType, float> weights, Xoroshiro128Plus rng = null, CharacterMaster master = null, ChaosChances? chances = null, bool applyPlayerTierMultiplier = false, bool applyChanceDoll = false)
        {
            var pool = new CustomRoulettePool(weights);
            return pool.Roll(rng, master, chances, applyPlayerTierMultiplier, applyChanceDoll);
        }

        /// <summary>
        /// Tuple form of the same call, for example weights of (Common, 80) and (Uncommon, 20).
        /// </summary>
        public static RouletteItemEntry RollCustom((RouletteTierType Tier, float Weight)[] weights, Xoroshiro128Plus rng = null, CharacterMaster master = null, ChaosChances? chances = null, bool applyPlayerTierMultiplier = false, bool applyChanceDoll = false)
        {
            var pool = new CustomRoulettePool(weights);
            return pool.Roll(rng, master, chances, applyPlayerTierMultiplier, applyChanceDoll);
        }

        /// <summary>
        /// Without forcedTier this rolls the default paid pool, the only path that passes true
        /// where RollCustom passes its player-tier-multiplier flag and the only one that forwards
        /// solitudeRarityBonus. With forcedTier, special tiers use their dedicated factory pools
        /// and every other tier gets a pool with that tier as its only entry, weighted 100; the
        /// bonus is replaced by 0 on all forced paths.
        /// </summary>
        public static RouletteItemEntry RollRandomEntry(Xoroshiro128Plus rng = null, ChaosChances? chances = null, RouletteTierType? forcedTier = null, CharacterMaster master = null, bool guaranteeQuality = false, float solitudeRarityBonus = 0f, Compat.QualityTierCompat minQualityTier = Compat.QualityTierCompat.None)
        {
            if (Run.instance == null) return null;

            if (forcedTier.HasValue)
            {
                if (forcedTier.Value == RouletteTierType.BossReward)
                {
                    var rewardPool = CustomRoulettePool.CreateBossRewardPool();
                    return rewardPool.Roll(rng, master, chances, false, false, guaranteeQuality, 0f, minQualityTier);
                }
                else if (forcedTier.Value == RouletteTierType.HighTierPylon)
                {
                    var pylonPool = CustomRoulettePool.CreateHighTierPylonPool();
                    return pylonPool.Roll(rng, master, chances, false, false, guaranteeQuality, 0f, minQualityTier);
                }
                else if (forcedTier.Value == RouletteTierType.VoidPotential)
                {
                    var voidPotPool = CustomRoulettePool.CreateVoidPotentialPool();
                    return voidPotPool.Roll(rng, master, chances, false, false, guaranteeQuality, 0f, minQualityTier);
                }
                else if (forcedTier.Value == RouletteTierType.QualityEquipment)
                {
                    // QualityEquipment ignores the caller's guaranteeQuality and always passes
                    // true.
                    var qeqPool = new CustomRoulettePool((RouletteTierType.QualityEquipment, 100f));
                    return qeqPool.Roll(rng, master, chances, false, false, true, 0f, minQualityTier);
                }
                else if (forcedTier.Value == RouletteTierType.Lunar)
                {
                    var lunarPool = CustomRoulettePool.CreateLunarChestPool();
                    return lunarPool.Roll(rng, master, chances, false, false, guaranteeQuality, 0f, minQualityTier);
                }
                else if (forcedTier.Value == RouletteTierType.LunarVoid)
                {
                    var lunarVoidPool = CustomRoulettePool.CreateLunarVoidPool();
                    return lunarVoidPool.Roll(rng, master, chances, false, false, guaranteeQuality, 0f, minQualityTier);
                }
                else
                {
                    // Any other forced tier, such as Common or Void, becomes a pool whose only
                    // weighted entry is that tier.
                    var singlePool = new CustomRoulettePool((forcedTier.Value, 100f));
                    return singlePool.Roll(rng, master, chances, false, false, guaranteeQuality, 0f, minQualityTier);
                }
            }

            var pool = CustomRoulettePool.CreateDefaultPaidPool();
            return pool.Roll(rng, master, chances, true, false, guaranteeQuality, solitudeRarityBonus, minQualityTier);
        }

        /// <summary>
        /// Turns a pickup into the record the UI shows. The color and label come from tierType, not
        /// from the pickup, so a Common entry shows the common color whatever the pickup is.
        /// Quality fields are filled only when the Quality compat layer is loaded and reports a
        /// tier for the pickup.
        /// </summary>
        public static RouletteItemEntry CreateEntry(PickupIndex pickupIndex, RouletteTierType tierType)
        {
            var pickupDef = PickupCatalog.GetPickupDef(pickupIndex);
            // Resolved before the name so the icon cache is filled even if naming falls back.
            var (sprite, texture, uvRect) = ResolveIcon(pickupIndex, pickupDef);

            // With no definition the name is a localized generic word and no further fallback is
            // attempted.
            string localizedName = pickupDef != null ? Language.GetString(pickupDef.nameToken) : Localization.Get("Предмет", "Item");
            if (pickupDef != null)
            {
                // Treats an empty result, the raw token echoed back, or text still starting with
                // ITEM_ as untranslated. Only item pickups get the ChaosEventManager fallback;
                // equipment keeps whatever Language returned.
                if (string.IsNullOrEmpty(localizedName) || localizedName == pickupDef.nameToken ||
                    localizedName.StartsWith("ITEM_", StringComparison.OrdinalIgnoreCase))
                {
                    if (pickupDef.itemIndex != ItemIndex.None)
                    {
                        localizedName = ChaosEventManager.GetItemName(pickupDef.itemIndex);
                    }
                }
            }

            if (!string.IsNullOrEmpty(localizedName))
            {
                // Removes inline sprite tags and trims the ends only: Foo <sprite name=x> Bar
                // becomes Foo, two spaces, Bar.
                localizedName = System.Text.RegularExpressions.Regex.Replace(localizedName, @"<sprite\b[^>]*>", "").Trim();
            }

            UnityEngine.Color color;
            string label;

            switch (tierType)
            {
                case RouletteTierType.Common:
                    color = ColorCommon;
                    label = Localization.Get("ITEMROULETTE_TIER_COMMON", "Обычный", "Common");
                    break;

                case RouletteTierType.Uncommon:
                    color = ColorUncommon;
                    label = Localization.Get("ITEMROULETTE_TIER_UNCOMMON", "Необычный", "Uncommon");
                    break;

                case RouletteTierType.Legendary:
                    color = ColorLegendary;
                    label = Localization.Get("ITEMROULETTE_TIER_LEGENDARY", "Легендарный", "Legendary");
                    break;

                case RouletteTierType.Boss:
                    color = ColorBoss;
                    label = Localization.Get("ITEMROULETTE_TIER_BOSS", "Босс", "Boss");
                    break;

                case RouletteTierType.Lunar:
                    color = ColorLunar;
                    label = Localization.Get("ITEMROULETTE_TIER_LUNAR", "Лунный", "Lunar");
                    break;

                case RouletteTierType.Void:
                    color = ColorVoid;
                    label = Localization.Get("ITEMROULETTE_TIER_VOID", "Бездна", "Void");
                    break;

                case RouletteTierType.VoidPotential:
                    color = ColorVoidPotential;
                    label = Localization.Get("ITEMROULETTE_TIER_VOID_POTENTIAL", "Потенциал Бездны", "Void Potential");
                    break;

                case RouletteTierType.HighTierPylon:
                    color = ColorHighTierPylon;
                    label = Localization.Get("ITEMROULETTE_TIER_HIGH_TIER_PYLON", "Лунный Пилон", "Lunar Pylon");
                    break;

                case RouletteTierType.ZetAspects:
                    color = ColorZetAspects;
                    label = Localization.Get("ITEMROULETTE_TIER_ASPECT", "Аспект", "Aspect");
                    break;

                case RouletteTierType.Equipment:
                    color = ColorEquipment;
                    label = Localization.Get("ITEMROULETTE_TIER_EQUIPMENT", "Снаряжение", "Equipment");
                    break;

                case RouletteTierType.QualityEquipment:
                    color = ColorEquipment;
                    label = Localization.Get("ITEMROULETTE_TIER_QUALITY_EQUIPMENT", "Снаряжение Качества", "Quality Equipment");
                    break;

                case RouletteTierType.VanillaAspect:
                    color = ColorZetAspects;
                    label = Localization.Get("ITEMROULETTE_TIER_ASPECT", "Аспект", "Aspect");
                    break;

                case RouletteTierType.LunarVoid:
                    color = ColorLunarVoid;
                    label = Localization.Get("ITEMROULETTE_TIER_LUNAR_VOID", "Бездна / Луна", "Void / Lunar");
                    break;

                default:
                    // Tiers without a case, such as BossReward, use the pickup's own base color,
                    // or the common color when the definition is missing.
                    color = pickupDef != null ? pickupDef.baseColor : ColorCommon;
                    label = Localization.Get("ITEMROULETTE_WORD_ITEM", "Предмет", "Item");
                    break;
            }

            var entry = new RouletteItemEntry
            {
                PickupIndex = pickupIndex,
                PickupDef = pickupDef,
                LocalizedName = localizedName,
                RarityColor = color,
                IconSprite = sprite,
                IconTexture = texture,
                SpriteUvRect = uvRect,
                TierType = tierType,
                TierLabel = label
            };

            // Without the compat layer, or with no tier reported, the quality fields keep their
            // defaults.
            if (Compat.QualityCompat.IsQualityLoaded)
            {
                var qualityTier = Compat.QualityCompat.GetQualityTier(pickupIndex);
                if (qualityTier != Compat.QualityTierCompat.None)
                {
                    entry.QualityTier = qualityTier;
                    entry.QualityColor = Compat.QualityCompat.GetQualityColor(qualityTier);
                    entry.QualityLabel = Compat.QualityCompat.GetQualityName(qualityTier);
                }
            }

            return entry;
        }

        /// <summary>
        /// Keyed by pickup index and filled on first resolution, including results with no sprite
        /// at all; nothing in this class removes entries, so resolved icons are reused for the
        /// lifetime of the process.
        /// </summary>
        private static readonly Dictionary<PickupIndex, (UnityEngine.Sprite sprite, UnityEngine.Texture texture, UnityEngine.Rect uvRect)> _iconCache = new Dictionary<PickupIndex, (UnityEngine.Sprite, UnityEngine.Texture, UnityEngine.Rect)>();

        /// <summary>
        /// Finds an icon by trying, in order, the pickup's sprite, the item's pickup sprite or its
        /// asset reference, the pickup's sprite reference, then the equipment's sprite or
        /// reference, stopping at the first non-null sprite. Unloaded references are loaded with
        /// WaitForCompletion, which blocks the calling thread; load failures are swallowed and the
        /// next source is tried.
        /// </summary>
        public static (UnityEngine.Sprite sprite, UnityEngine.Texture texture, UnityEngine.Rect uvRect) ResolveIcon(PickupIndex pIndex, PickupDef pDef = null)
        {
            if (pDef == null)
            {
                // Callers may pass the def they already hold to skip this lookup.
                pDef = PickupCatalog.GetPickupDef(pIndex);
            }

            if (pDef == null)
            {
                // An unknown pickup yields an empty icon with the full 0 to 1 UV rect and is not
                // cached, so it is looked up again on the next call.
                return (null, null, new UnityEngine.Rect(0f, 0f, 1f, 1f));
            }

            // The cache is checked after the def lookup, so a cached result is returned even when
            // the caller passes a different pDef for the same index.
            if (_iconCache.TryGetValue(pIndex, out var cached))
            {
                return cached;
            }

            UnityEngine.Sprite finalSprite = null;
            if (pDef.iconSprite != null)
            {
                finalSprite = pDef.iconSprite;
            }

            if (finalSprite == null && pDef.itemIndex != ItemIndex.None)
            {
                var itemDef = ItemCatalog.GetItemDef(pDef.itemIndex);
                if (itemDef != null)
                {
                    if (itemDef.pickupIconSprite != null)
                    {
                        finalSprite = itemDef.pickupIconSprite;
                    }
                    else if (itemDef.pickupIconSpriteReference != null)
                    {
                        // A reference that is already loaded exposes its Asset directly; only
                        // otherwise is a load started here.
                        if (itemDef.pickupIconSpriteReference.Asset != null)
                        {
                            // The as cast leaves the sprite null when the loaded asset is not a
                            // Sprite, letting the later sources run.
                            finalSprite = itemDef.pickupIconSpriteReference.Asset as UnityEngine.Sprite;
                        }
                        else
                        {
                            try
                            {
                                var op = itemDef.pickupIconSpriteReference.LoadAssetAsync<UnityEngine.Sprite>();
                                finalSprite = op.WaitForCompletion();
                            }
                            catch { }
                        }
                    }
                }
            }

            if (finalSprite == null && pDef.iconSpriteReference != null)
            {
                if (pDef.iconSpriteReference.Asset != null)
                {
                    finalSprite = pDef.iconSpriteReference.Asset as UnityEngine.Sprite;
                }
                else
                {
                    try
                    {
                        var op = pDef.iconSpriteReference.LoadAssetAsync<UnityEngine.Sprite>();
                        finalSprite = op.WaitForCompletion();
                    }
                    catch { }
                }
            }

            if (finalSprite == null && pDef.equipmentIndex != EquipmentIndex.None)
            {
                var eDef = EquipmentCatalog.GetEquipmentDef(pDef.equipmentIndex);
                if (eDef != null)
                {
                    if (eDef.pickupIconSprite != null)
                    {
                        finalSprite = eDef.pickupIconSprite;
                    }
                    else if (eDef.pickupIconSpriteReference != null)
                    {
                        if (eDef.pickupIconSpriteReference.Asset != null)
                        {
                            finalSprite = eDef.pickupIconSpriteReference.Asset as UnityEngine.Sprite;
                        }
                        else
                        {
                            try
                            {
                                finalSprite = eDef.pickupIconSpriteReference.LoadAssetAsync<UnityEngine.Sprite>().WaitForCompletion();
                            }
                            catch { }
                        }
                    }
                }
            }

            UnityEngine.Texture resolvedTexture = null;
            UnityEngine.Rect resolvedUv = new UnityEngine.Rect(0f, 0f, 1f, 1f);

            // The sprite may be a region of a larger atlas texture, so its pixel rect is converted
            // to normalized UVs. Example: a 64 by 64 sprite at (128, 0) in a 256 by 256 texture
            // gives (0.5, 0, 0.25, 0.25).
            if (finalSprite != null && finalSprite.texture != null)
            {
                resolvedTexture = finalSprite.texture;
                var r = finalSprite.rect;
                float texW = resolvedTexture.width;
                float texH = resolvedTexture.height;
                // A zero-sized texture keeps the full 0 to 1 rect instead of dividing by zero.
                if (texW > 0 && texH > 0)
                {
                    resolvedUv = new UnityEngine.Rect(r.x / texW, r.y / texH, r.width / texW, r.height / texH);
                }
            }
            else if (pDef.iconTexture != null)
            {
                // Without a sprite the pickup's plain icon texture is used with the full-rect UVs.
                resolvedTexture = pDef.iconTexture;
            }

            var result = (finalSprite, resolvedTexture, resolvedUv);
            // Stored even when both sprite and texture are null, so failed lookups are not retried
            // on later calls.
            _iconCache[pIndex] = result;
            return result;
        }
    }
}
