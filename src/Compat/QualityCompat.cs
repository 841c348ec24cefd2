/*
 * Connects this mod to an optional quality plugin through reflection, so the mod runs with or
 * without it. The first read of IsQualityLoaded runs Init, which finds the plugin's assembly and
 * caches the types, methods, fields and config entry that later calls use. When a lookup fails,
 * its cache stays null and the matching wrapper falls back. The public wrappers convert game item,
 * equipment and pickup indices to and from their quality variants, roll qualities for drops, and
 * move one item up or down one tier in an inventory. They also count SaleStar stacks and read
 * SaleStar use from purchase results, returning their input or a neutral value when reflection
 * fails.
 */
using BepInEx;
using BepInEx.Bootstrap;
using RoR2;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using ItemRoulette.Configuration;
using System.Linq.Expressions;

namespace ItemRoulette.Compat
{
    /// <summary>
    /// All state lives in static fields, so the reflection cache is shared process-wide and filled
    /// at most once per session.
    /// </summary>
    public static class QualityCompat
    {
        /// <summary>
        /// Key looked up in the BepInEx chainloader's plugin table; only its presence there makes
        /// Init search for the assembly.
        /// </summary>
        public const string ModGuid = "com.Gorakh.ItemQualities";
        /// <summary>
        /// Set at the very start of Init, before any reflection, so an init that throws or finds
        /// nothing is never retried.
        /// </summary>
        private static bool _initialized = false;
        /// <summary>
        /// True only when the plugin is registered and its assembly was found, and cleared again if
        /// Init throws. It is read through IsQualityLoaded, which also applies the user's config
        /// switch.
        /// </summary>
        private static bool _isLoaded = false;

        // Reflection Cache
        private static Type? _qualityCatalogType;
        /// <summary>
        /// When this stays null, the method lookups below use int as the tier parameter type, so
        /// they then match only overloads that take a plain int.
        /// </summary>
        private static Type? _qualityTierType;
        private static Type? _itemQualityGroupType;
        private static Type? _dropTableQualityHandlerType;
        private static Type? _configsGeneralType;

        /// <summary>
        /// These are static catalog methods, invoked later with a null target and a boxed argument
        /// array.
        /// </summary>
        private static MethodInfo? _getQualityTierItemMethod;
        private static MethodInfo? _getQualityTierPickupMethod;
        private static MethodInfo? _getItemIndexOfQualityMethod;
        private static MethodInfo? _getEquipmentIndexOfQualityMethod;
        private static MethodInfo? _getPickupIndexOfQualityMethod;
        private static MethodInfo? _getItemQualityGroupMethod;
        private static MethodInfo? _getQualityTierDefMethod;
        /// <summary>
        /// Read from the group object returned by GetItemQualityGroup to recover the unqualified
        /// item behind any quality variant.
        /// </summary>
        private static FieldInfo? _baseItemIndexField;
        private static MethodInfo? _groupGetItemIndexMethod;

        /// <summary>
        /// The config entry object is kept and its Value property is read on each call, so changes
        /// to that setting after Init are still seen.
        /// </summary>
        private static PropertyInfo? _globalQualityChanceProp;
        private static object? _globalQualityChanceEntry;

        /// <summary>
        /// These members read, from a purchased object, how many quality SaleStars the purchase
        /// consumed.
        /// </summary>
        private static Type? _objectPurchaseContextType;
        private static PropertyInfo? _opcResultsProp;
        private static FieldInfo? _usedSaleStarCountsField;

        /// <summary>
        /// The two getters below are invoked on the counts object found in a chest's purchase
        /// results.
        /// </summary>
        private static Type? _itemQualityCountsType;
        private static MethodInfo? _qualityCountsGetTotalQualityMethod;
        private static MethodInfo? _qualityCountsGetHighestQualityMethod;

        public static bool IsQualityLoaded
        {
            get
            {
                // Init returns at once after its first run, so only the first caller pays for the
                // assembly scan and lookups.
                if (!_initialized) Init();
                // The config switch is read on every access, so turning integration off at runtime
                // makes every gated wrapper fall back immediately, even though the cache stays
                // filled.
                return _isLoaded && ModConfig.EnableQualityIntegration.Value;
            }
        }

        public static void Init()
        {
            if (_initialized) return;
            _initialized = true;

            try
            {
                // A registered GUID alone is not enough; the assembly search below can still clear
                // this flag.
                _isLoaded = Chainloader.PluginInfos.ContainsKey(ModGuid);

                if (_isLoaded)
                {
                    // Find assembly 'ItemQualities'
                    Assembly? assembly = null;
                    // Linear scan by simple assembly name; the first match wins.
                    foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
                    {
                        if (asm.GetName().Name == "ItemQualities")
                        {
                            assembly = asm;
                            break;
                        }
                    }

                    if (assembly != null)
                    {
                        _qualityCatalogType = assembly.GetType("ItemQualities.QualityCatalog");
                        _qualityTierType = assembly.GetType("ItemQualities.QualityTier");
                        _itemQualityGroupType = assembly.GetType("ItemQualities.ItemQualityGroup");
                        _dropTableQualityHandlerType = assembly.GetType("ItemQualities.DropTableQualityHandler");
                        _configsGeneralType = assembly.GetType("ItemQualities.Configs+General");

                        if (_qualityCatalogType != null)
                        {
                            // The two GetQualityTier overloads share a name and are told apart by
                            // their exact parameter type; either lookup yields null if no such
                            // overload exists.
                            _getQualityTierItemMethod = _qualityCatalogType.GetMethod("GetQualityTier", new Type[] { typeof(ItemIndex) });
                            _getQualityTierPickupMethod = _qualityCatalogType.GetMethod("GetQualityTier", new Type[] { typeof(PickupIndex) });
                            _getItemIndexOfQualityMethod = _qualityCatalogType.GetMethod("GetItemIndexOfQuality", new Type[] { typeof(ItemIndex), _qualityTierType ?? typeof(int) });
                            _getEquipmentIndexOfQualityMethod = _qualityCatalogType.GetMethod("GetEquipmentIndexOfQuality", new Type[] { typeof(EquipmentIndex), _qualityTierType ?? typeof(int) });
                            _getPickupIndexOfQualityMethod = _qualityCatalogType.GetMethod("GetPickupIndexOfQuality", new Type[] { typeof(PickupIndex), _qualityTierType ?? typeof(int) });
                            _getItemQualityGroupMethod = _qualityCatalogType.GetMethod("GetItemQualityGroup", new Type[] { typeof(ItemIndex) });
                            _getQualityTierDefMethod = _qualityCatalogType.GetMethod("GetQualityTierDef", new Type[] { _qualityTierType ?? typeof(int) });
                        }

                        if (_itemQualityGroupType != null)
                        {
                            // Looked up as an instance field of any visibility.
                            _baseItemIndexField = _itemQualityGroupType.GetField("BaseItemIndex", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                            _groupGetItemIndexMethod = _itemQualityGroupType.GetMethod("GetItemIndex", new Type[] { _qualityTierType ?? typeof(int) });
                        }

                        if (_configsGeneralType != null)
                        {
                            // Only a public static field is accepted; its value is expected to be
                            // an entry object that exposes a Value property.
                            var chanceField = _configsGeneralType.GetField("GlobalQualityChance", BindingFlags.Static | BindingFlags.Public);
                            if (chanceField != null)
                            {
                                // A null target reads the static field.
                                var configEntry = chanceField.GetValue(null);
                                if (configEntry != null)
                                {
                                    _globalQualityChanceEntry = configEntry;
                                    _globalQualityChanceProp = configEntry.GetType().GetProperty("Value");
                                }
                            }
                        }

                        // Reflection for Purchase Quality Multipliers
                        _objectPurchaseContextType = assembly.GetType("ItemQualities.ObjectPurchaseContext");
                        _itemQualityCountsType = assembly.GetType("ItemQualities.ItemQualityCounts");

                        if (_objectPurchaseContextType != null)
                        {
                            // Results is read as a public instance property of the purchase
                            // context component.
                            _opcResultsProp = _objectPurchaseContextType.GetProperty("Results", BindingFlags.Public | BindingFlags.Instance);
                            var resultsType = assembly.GetType("ItemQualities.ObjectPurchaseContext+PurchaseResults");
                            if (resultsType != null)
                            {
                                _usedSaleStarCountsField = resultsType.GetField("UsedSaleStarCounts", BindingFlags.Public | BindingFlags.Instance);
                            }
                        }

                        if (_itemQualityCountsType != null)
                        {
                            // The getters are fetched as get_ accessor methods so they can be
                            // invoked like plain methods on the counts object.
                            _qualityCountsGetTotalQualityMethod = _itemQualityCountsType.GetMethod("get_TotalQualityCount", BindingFlags.Public | BindingFlags.Instance);
                            _qualityCountsGetHighestQualityMethod = _itemQualityCountsType.GetMethod("get_HighestQuality", BindingFlags.Public | BindingFlags.Instance);
                        }
                        // Reached whenever the assembly is found, however many individual lookups
                        // succeeded; each wrapper checks its own cached member before use.
                        UnityEngine.Debug.Log("[ItemRoulette] Successfully hooked into SampleDev-Quality (ItemQualities.dll).");
                    }
                    else
                    {
                        UnityEngine.Debug.LogWarning("[ItemRoulette] ItemQualities plugin GUID detected, but assembly 'ItemQualities' not found in AppDomain.");
                        // Registered but not loadable, so integration is treated as absent and the
                        // gated wrappers skip reflection.
                        _isLoaded = false;
                    }
                }
            }
            catch (Exception ex)
            {
                UnityEngine.Debug.LogWarning($"[ItemRoulette] Failed to initialize QualityCompat: {ex}");
                // Because _initialized is already true, any reflection error here disables
                // integration for the rest of the session.
                _isLoaded = false;
            }
        }

        /// <summary>
        /// Asks the quality catalog for the item's tier and converts it by its integer value, so
        /// QualityTierCompat's numbering must match the plugin's tier numbering. Returns None when
        /// integration is off, the method is missing, the index is None, or the call throws or
        /// returns null.
        /// </summary>
        public static QualityTierCompat GetQualityTier(ItemIndex itemIndex)
        {
            if (!IsQualityLoaded || _getQualityTierItemMethod == null || itemIndex == ItemIndex.None)
                return QualityTierCompat.None;

            try
            {
                var result = _getQualityTierItemMethod.Invoke(null, new object[] { itemIndex });
                if (result != null)
                    return (QualityTierCompat)(int)result;
            }
            catch { }

            return QualityTierCompat.None;
        }

        /// <summary>
        /// Same conversion as the item overload, but resolved through the catalog's PickupIndex
        /// overload; PickupIndex.none short-circuits to None.
        /// </summary>
        public static QualityTierCompat GetQualityTier(PickupIndex pickupIndex)
        {
            if (!IsQualityLoaded || _getQualityTierPickupMethod == null || pickupIndex == PickupIndex.none)
                return QualityTierCompat.None;

            try
            {
                var result = _getQualityTierPickupMethod.Invoke(null, new object[] { pickupIndex });
                if (result != null)
                    return (QualityTierCompat)(int)result;
            }
            catch { }

            return QualityTierCompat.None;
        }

        /// <summary>
        /// Normalizes the argument to its base item first, so asking for Epic of an already Rare
        /// item finds the Epic variant of their shared base. Any failure or None result returns the
        /// argument unchanged, so callers detect a missing variant by comparing the result with
        /// their input.
        /// </summary>
        public static ItemIndex GetItemIndexOfQuality(ItemIndex baseItem, QualityTierCompat tier)
        {
            if (!IsQualityLoaded || _getItemIndexOfQualityMethod == null || baseItem == ItemIndex.None)
                return baseItem;

            try
            {
                var actualBase = GetBaseItemIndex(baseItem);
                var result = _getItemIndexOfQualityMethod.Invoke(null, new object[] { actualBase != ItemIndex.None ? actualBase : baseItem, (int)tier });
                if (result is ItemIndex itemIndex && itemIndex != ItemIndex.None)
                    return itemIndex;
            }
            catch { }

            return baseItem;
        }

        /// <summary>
        /// Unlike the item version, this does no base normalization: the equipment index is passed
        /// as given. Any failure or None result returns the argument.
        /// </summary>
        public static EquipmentIndex GetEquipmentIndexOfQuality(EquipmentIndex baseEquip, QualityTierCompat tier)
        {
            if (!IsQualityLoaded || _getEquipmentIndexOfQualityMethod == null || baseEquip == EquipmentIndex.None)
                return baseEquip;

            try
            {
                var result = _getEquipmentIndexOfQualityMethod.Invoke(null, new object[] { baseEquip, (int)tier });
                if (result is EquipmentIndex eqIndex && eqIndex != EquipmentIndex.None)
                    return eqIndex;
            }
            catch { }

            return baseEquip;
        }

        /// <summary>
        /// Does not use a cached pickup method. It resolves the pickup to its equipment or item,
        /// converts that with the wrappers above and maps the result back to a pickup. Equipment is
        /// checked before items. An unchanged result means no variant exists for that tier.
        /// </summary>
        public static PickupIndex GetPickupIndexOfQuality(PickupIndex basePickup, QualityTierCompat tier)
        {
            if (!IsQualityLoaded || basePickup == PickupIndex.none)
                return basePickup;

            try
            {
                var def = PickupCatalog.GetPickupDef(basePickup);
                if (def == null)
                    return basePickup;

                if (def.equipmentIndex != EquipmentIndex.None)
                {
                    var newEquip = GetEquipmentIndexOfQuality(def.equipmentIndex, tier);
                    // An unchanged index means the plugin has no variant at this tier, so the
                    // original pickup is kept.
                    if (newEquip != EquipmentIndex.None && newEquip != def.equipmentIndex)
                    {
                        var newPickup = PickupCatalog.FindPickupIndex(newEquip);
                        if (newPickup != PickupIndex.none)
                            return newPickup;
                    }
                    return basePickup;
                }
                else if (def.itemIndex != ItemIndex.None)
                {
                    var newItem = GetItemIndexOfQuality(def.itemIndex, tier);
                    if (newItem != ItemIndex.None && newItem != def.itemIndex)
                    {
                        var newPickup = PickupCatalog.FindPickupIndex(newItem);
                        if (newPickup != PickupIndex.none)
                            return newPickup;
                    }
                    return basePickup;
                }
            }
            catch (Exception e)
            {
                UnityEngine.Debug.LogWarning($"[ItemRoulette] Exception calling GetPickupIndexOfQuality: {e}");
            }

            // Reached for pickups that are neither equipment nor item, and after an exception.
            return basePickup;
        }

        /// <summary>
        /// Looks up the quality group that contains the item and reads the base index from its
        /// field. Items with no group, a None base, or any failure return the argument, so a base
        /// item maps to itself.
        /// </summary>
        public static ItemIndex GetBaseItemIndex(ItemIndex itemIndex)
        {
            if (!IsQualityLoaded || _getItemQualityGroupMethod == null || itemIndex == ItemIndex.None)
                return itemIndex;

            try
            {
                var group = _getItemQualityGroupMethod.Invoke(null, new object[] { itemIndex });
                if (group != null && _baseItemIndexField != null)
                {
                    if (_baseItemIndexField.GetValue(group) is ItemIndex baseIndex && baseIndex != ItemIndex.None)
                        return baseIndex;
                }
            }
            catch { }

            return itemIndex;
        }

        /// <summary>
        /// Extension method giving a UI tint per tier; None and any unlisted value map to white.
        /// </summary>
        public static Color GetQualityColor(this QualityTierCompat tier)
        {
            switch (tier)
            {
                case QualityTierCompat.Uncommon: return new Color(0.2f, 0.85f, 0.65f); // Teal/Green
                case QualityTierCompat.Rare: return new Color(0.3f, 0.6f, 1.0f);      // Blue
                case QualityTierCompat.Epic: return new Color(0.75f, 0.35f, 0.95f);   // Purple
                case QualityTierCompat.Legendary: return new Color(1.0f, 0.7f, 0.15f); // Gold/Orange
                default: return Color.white;
            }
        }

        /// <summary>
        /// Each tier's display name is chosen by Core.Localization.Get from a Russian and an
        /// English form; None and unlisted values yield an empty string.
        /// </summary>
        public static string GetQualityName(QualityTierCompat tier)
        {
            switch (tier)
            {
                case QualityTierCompat.Uncommon: return Core.Localization.Get("Необычное", "Uncommon");
                case QualityTierCompat.Rare: return Core.Localization.Get("Редкое", "Rare");
                case QualityTierCompat.Epic: return Core.Localization.Get("Эпическое", "Epic");
                case QualityTierCompat.Legendary: return Core.Localization.Get("Легендарное", "Legendary");
                default: return "";
            }
        }

        /// <summary>
        /// Returns the plugin's configured chance as a percentage, which RollQuality compares
        /// against a 0–100 roll. Falls back to 10 when integration is off, the entry was not found,
        /// reading throws, or the value is not a float.
        /// </summary>
        public static float GetBaseGlobalQualityChance()
        {
            if (!IsQualityLoaded || _globalQualityChanceProp == null)
                return 10f; // Fallback

            try
            {
                var val = _globalQualityChanceProp.GetValue(_globalQualityChanceEntry);
                if (val is float f)
                    return f;
            }
            catch { }

            return 10f;
        }

        // Perform quality roll on drop, updates pickup index if successful
        public static PickupIndex RollQuality(PickupIndex basePickup, CharacterMaster? master, float extraBonusChance, bool guaranteeQuality = false, QualityTierCompat minTier = QualityTierCompat.None)
        {
            // Works in two stages: it first decides whether any quality applies, then picks a tier
            // and swaps the pickup for that tier's variant. guaranteeQuality, or any minTier above
            // None, skips the chance stage. When no variant can be found, the original pickup is
            // returned.
            if (!IsQualityLoaded || basePickup == PickupIndex.none) return basePickup;

            try
            {
                var baseChance = GetBaseGlobalQualityChance();
                var multiplier = ModConfig.QualityRollChanceMultiplier.Value;
                // Example: a base chance of 10 with a multiplier of 2 and a bonus of 5 gives 25, a
                // 25% chance per attempt; the clamp keeps negative or oversized totals inside
                // 0–100.
                var totalChance = baseChance * multiplier + extraBonusChance;
                
                totalChance = Mathf.Clamp(totalChance, 0f, 100f);

                int cloversLuck = 0;
                if (master != null && master.inventory != null)
                {
                    // Net luck is Clover stacks minus LunarBadLuck stacks. Negative luck is
                    // floored at zero in the loop, so bad luck never drops below one attempt.
                    cloversLuck = master.inventory.GetItemCountEffective(RoR2.RoR2Content.Items.Clover.itemIndex) - 
                                  master.inventory.GetItemCountEffective(RoR2.RoR2Content.Items.LunarBadLuck.itemIndex);
                }

                bool rollSuccess = guaranteeQuality || (minTier > QualityTierCompat.None);
                if (!rollSuccess)
                {
                    // Runs 1 + max(0, luck) independent attempts. Example: a 25% chance with 2
                    // Clovers gives 3 attempts, for a success probability of 1 − 0.75³ ≈ 57.8%.
                    for (int i = 0; i <= Mathf.Max(0, cloversLuck); i++)
                    {
                        if (UnityEngine.Random.value * 100f <= totalChance)
                        {
                            rollSuccess = true;
                            break;
                        }
                    }
                }

                if (rollSuccess)
                {
                    QualityTierCompat rolledTier;
                    // Here a minimum tier is used as the exact tier, not as a lower bound for a
                    // tier roll.
                    if (minTier > QualityTierCompat.None)
                    {
                        rolledTier = minTier;
                    }
                    else
                    {
                        // Base dice rolls:
                        // 0-60: Uncommon
                        // 61-88: Rare
                        // 89-98: Epic
                        // 99-100: Legendary
                        float roll = UnityEngine.Random.value * 100f;
                        
                        // Random.value spans 0–1 inclusive, so the roll spans 0–100: about 60%
                        // Uncommon, 28% Rare, 10% Epic and 2% Legendary. Example: a roll of 92.4
                        // is above 88 but not above 98, giving Epic.
                        if (roll > 98f)
                            rolledTier = QualityTierCompat.Legendary;
                        else if (roll > 88f)
                            rolledTier = QualityTierCompat.Epic;
                        else if (roll > 60f)
                            rolledTier = QualityTierCompat.Rare;
                        else
                            rolledTier = QualityTierCompat.Uncommon;
                    }

                    // Get the new pickup index of targeted quality tier
                    var upgradedPickup = GetPickupIndexOfQuality(basePickup, rolledTier);

                    // Fall back to another tier if the targeted pickup is not found
                    if (upgradedPickup == PickupIndex.none || upgradedPickup == basePickup)
                    {
                        // Only guaranteed or minimum-tier rolls fall back; an ordinary successful
                        // roll that finds no variant keeps the base pickup. The fallback tries
                        // tiers from lowest to highest and returns the first that exists, which
                        // can be below minTier.
                        if (guaranteeQuality || minTier > QualityTierCompat.None)
                        {
                            // Try fallback to any tier available
                            var fallbackTiers = new[] { QualityTierCompat.Uncommon, QualityTierCompat.Rare, QualityTierCompat.Epic, QualityTierCompat.Legendary };
                            foreach (var fallback in fallbackTiers)
                            {
                                var fallbackPickup = GetPickupIndexOfQuality(basePickup, fallback);
                                if (fallbackPickup != PickupIndex.none && fallbackPickup != basePickup)
                                {
                                    return fallbackPickup;
                                }
                            }
                        }
                    }
                    else
                    {
                        return upgradedPickup;
                    }
                }
            }
            catch (Exception e)
            {
                UnityEngine.Debug.LogWarning($"[ItemRoulette] Exception rolling quality: {e}");
            }

            return basePickup;
        }

        /// <summary>
        /// Rolls a tier no lower than minTier without consulting the catalog or the integration
        /// switch; Legendary or higher returns at once. With an Epic minimum the odds are 85% Epic
        /// and 15% Legendary. With a Rare minimum they are 70% Rare, 24% Epic and 6% Legendary.
        /// Uncommon, None and other low values use the unconstrained 60/28/10/2 split.
        /// </summary>
        public static QualityTierCompat RollQualityTierWithMinimum(QualityTierCompat minTier)
        {
            if (minTier >= QualityTierCompat.Legendary) return QualityTierCompat.Legendary;
            
            float roll = UnityEngine.Random.value * 100f;
            
            switch (minTier)
            {
                case QualityTierCompat.Epic:
                    // Base: 89-98: Epic, 99-100: Legendary.
                    // Constrain to Epic or Legendary: roll 0-85 -> Epic, 85-100 -> Legendary
                    return roll > 85f ? QualityTierCompat.Legendary : QualityTierCompat.Epic;
                    
                case QualityTierCompat.Rare:
                    // Base: 61-88: Rare, 89-98: Epic, 99-100: Legendary.
                    // Constrain to Rare, Epic, or Legendary: roll 0-70 -> Rare, 70-94 -> Epic, 94-100 -> Legendary
                    if (roll > 94f) return QualityTierCompat.Legendary;
                    if (roll > 70f) return QualityTierCompat.Epic;
                    return QualityTierCompat.Rare;
                    
                case QualityTierCompat.Uncommon:
                default:
                    // Base: 0-60: Uncommon, 61-88: Rare, 89-98: Epic, 99-100: Legendary.
                    if (roll > 98f) return QualityTierCompat.Legendary;
                    if (roll > 88f) return QualityTierCompat.Epic;
                    if (roll > 60f) return QualityTierCompat.Rare;
                    return QualityTierCompat.Uncommon;
            }
        }

        /// <summary>
        /// Collects every held, visible, tiered item that has a variant one tier up, then upgrades
        /// one unit of a randomly chosen candidate. Candidates are counted per distinct item, not
        /// per stack, so a single item is as likely as one copy from a large stack. On false the
        /// out values stay empty and None.
        /// </summary>
        public static bool UpgradeItemQualityInInventory(CharacterMaster master, out string upgradedName, out QualityTierCompat newTier)
        {
            upgradedName = "";
            newTier = QualityTierCompat.None;

            if (!IsQualityLoaded || master == null || master.inventory == null)
                return false;

            try
            {
                var upgradableItems = new List<(ItemIndex currentIndex, ItemIndex upgradedIndex, QualityTierCompat upgradedTier, ItemIndex baseIndex)>();

                // Iterate over all items in inventory
                foreach (var itemIndex in master.inventory.itemAcquisitionOrder)
                {
                    // Only items with a positive effective count become candidates.
                    if (master.inventory.GetItemCountEffective(itemIndex) <= 0) continue;

                    var itemDef = ItemCatalog.GetItemDef(itemIndex);
                    if (itemDef == null || itemDef.hidden || itemDef.tier == ItemTier.NoTier) continue;

                    var tier = GetQualityTier(itemIndex);
                    // Legendary is the top tier, so items at Legendary or above have nothing to
                    // upgrade to.
                    if (tier >= QualityTierCompat.Legendary) 
                        continue;

                    // Example: a Rare variant gives nextTier Epic, and the Epic index is looked up
                    // from the shared base item rather than the Rare index. Items without quality
                    // use themselves as the base.
                    var nextTier = tier + 1;
                    var baseIndex = tier == QualityTierCompat.None ? itemIndex : GetBaseItemIndex(itemIndex);
                    var upgradedIndex = GetItemIndexOfQuality(baseIndex, nextTier);

                    // Getting the same index back means no variant exists at the next tier.
                    if (upgradedIndex != ItemIndex.None && upgradedIndex != itemIndex)
                    {
                        upgradableItems.Add((itemIndex, upgradedIndex, nextTier, baseIndex));
                    }
                }

                // The removal and gift happen only after the scan, so the inventory is not
                // modified while itemAcquisitionOrder is being enumerated. Exactly one unit is
                // removed and one unit of the variant is given.
                if (upgradableItems.Count > 0)
                {
                    // Select a random upgradeable item
                    var chosen = upgradableItems[UnityEngine.Random.Range(0, upgradableItems.Count)];

                    // Remove the old item
                    master.inventory.RemoveItemPermanent(chosen.currentIndex, 1);
                    
                    // Give the upgraded item
                    master.inventory.GiveItemPermanent(chosen.upgradedIndex, 1);

                    // Push pickup notification to ensure HUD updates icons instantly
                    var pickupIndex = PickupCatalog.FindPickupIndex(chosen.upgradedIndex);
                    // A notification is pushed only when the upgraded item has a pickup index.
                    if (pickupIndex != PickupIndex.none)
                    {
                        CharacterMasterNotificationQueue.PushPickupNotification(master, new UniquePickup() { pickupIndex = pickupIndex, isRental = false });
                    }

                    newTier = chosen.upgradedTier;
                    
                    var itemDef = ItemCatalog.GetItemDef(chosen.upgradedIndex);
                    string itemRawName = itemDef != null ? Language.GetString(itemDef.nameToken) : chosen.upgradedIndex.ToString();
                    // Removes any <sprite ...> tags from the localized name and trims it, leaving
                    // plain text for messages; without a definition the enum name is used.
                    upgradedName = System.Text.RegularExpressions.Regex.Replace(itemRawName, @"<sprite\b[^>]*>", string.Empty).Trim();
                    
                    return true;
                }
            }
            catch (Exception e)
            {
                UnityEngine.Debug.LogWarning($"[ItemRoulette] Exception upgrading quality in inventory: {e}");
            }

            return false;
        }

        /// <summary>
        /// Mirrors the upgrade: candidates are held, visible, tiered items that already have a
        /// quality, and one unit of a random candidate is replaced with the tier below. Example: an
        /// Uncommon item targets None and is swapped for its base item, while an Epic item is
        /// swapped for the Rare variant of its base. No pickup notification is pushed here.
        /// </summary>
        public static bool DowngradeItemQualityInInventory(CharacterMaster master, out string downgradedName, out QualityTierCompat oldTier, out QualityTierCompat newTier)
        {
            downgradedName = "";
            oldTier = QualityTierCompat.None;
            newTier = QualityTierCompat.None;

            if (!IsQualityLoaded || master == null || master.inventory == null)
                return false;

            try
            {
                var downgradableItems = new List<(ItemIndex currentIndex, ItemIndex downgradedIndex, QualityTierCompat currentTier, QualityTierCompat targetTier)>();

                // Iterate over all items in inventory
                foreach (var itemIndex in master.inventory.itemAcquisitionOrder)
                {
                    if (master.inventory.GetItemCountEffective(itemIndex) <= 0) continue;

                    var itemDef = ItemCatalog.GetItemDef(itemIndex);
                    if (itemDef == null || itemDef.hidden || itemDef.tier == ItemTier.NoTier) continue;

                    var tier = GetQualityTier(itemIndex);
                    if (tier <= QualityTierCompat.None)
                        continue; // Items without quality cannot be downgraded

                    // Stepping down to None uses the base item directly, because the catalog is
                    // only asked for real quality tiers.
                    var nextTier = tier - 1;
                    var baseIndex = GetBaseItemIndex(itemIndex);
                    var downgradedIndex = nextTier == QualityTierCompat.None ? baseIndex : GetItemIndexOfQuality(baseIndex, nextTier);

                    // The same index back means the lower tier has no distinct item, so the item
                    // is not offered.
                    if (downgradedIndex != ItemIndex.None && downgradedIndex != itemIndex)
                    {
                        downgradableItems.Add((itemIndex, downgradedIndex, tier, nextTier));
                    }
                }

                if (downgradableItems.Count > 0)
                {
                    // Select a random downgradable item
                    var chosen = downgradableItems[UnityEngine.Random.Range(0, downgradableItems.Count)];

                    // Remove the old item
                    master.inventory.RemoveItemPermanent(chosen.currentIndex, 1);
                    
                    // Give the downgraded item
                    master.inventory.GiveItemPermanent(chosen.downgradedIndex, 1);

                    // Both tiers are reported so callers can show the change, for example Epic to
                    // Rare.
                    oldTier = chosen.currentTier;
                    newTier = chosen.targetTier;
                    
                    // The reported name comes from the removed item, not from its replacement.
                    var itemDef = ItemCatalog.GetItemDef(chosen.currentIndex);
                    string itemRawName = itemDef != null ? Language.GetString(itemDef.nameToken) : chosen.currentIndex.ToString();
                    downgradedName = System.Text.RegularExpressions.Regex.Replace(itemRawName, @"<sprite\b[^>]*>", string.Empty).Trim();
                    
                    return true;
                }
            }
            catch (Exception e)
            {
                UnityEngine.Debug.LogWarning($"[ItemRoulette] Exception downgrading quality in inventory: {e}");
            }

            return false;
        }

        /// <summary>
        /// Gets all active LowerPricedChests (of every quality tier) and SaleStar stacks in the player's inventory.
        /// </summary>
        public static List<(ItemIndex Index, int Count, QualityTierCompat Quality)> GetActiveSaleStarsInInventory(Inventory inventory)
        {
            // An empty list comes back for a null inventory or when none of the matching items are
            // held.
            var results = new List<(ItemIndex Index, int Count, QualityTierCompat Quality)>();
            if (inventory == null) return results;

            // Items are found by internal catalog name. If the base name is unknown, no quality
            // variants are checked either.
            var baseSaleStar = ItemCatalog.FindItemIndex("LowerPricedChests");
            if (baseSaleStar != ItemIndex.None)
            {
                int countBase = inventory.GetItemCountEffective(baseSaleStar);
                if (countBase > 0)
                {
                    results.Add((baseSaleStar, countBase, QualityTierCompat.None));
                }

                if (IsQualityLoaded)
                {
                    // Steps from Uncommon to Legendary by incrementing the enum; only variants
                    // that differ from the base and are actually held are added, each with its own
                    // tier.
                    for (QualityTierCompat tier = QualityTierCompat.Uncommon; tier <= QualityTierCompat.Legendary; tier += 1)
                    {
                        var upgradedIndex = GetItemIndexOfQuality(baseSaleStar, tier);
                        if (upgradedIndex != ItemIndex.None && upgradedIndex != baseSaleStar)
                        {
                            int countUpgraded = inventory.GetItemCountEffective(upgradedIndex);
                            if (countUpgraded > 0)
                            {
                                results.Add((upgradedIndex, countUpgraded, tier));
                            }
                        }
                    }
                }
            }

            // Checked even when the base is missing, and skipped if both names resolve to the same
            // index so that stack is not counted twice.
            var consumedSaleStar = ItemCatalog.FindItemIndex("SaleStar");
            if (consumedSaleStar != ItemIndex.None && consumedSaleStar != baseSaleStar)
            {
                int countConsumed = inventory.GetItemCountEffective(consumedSaleStar);
                if (countConsumed > 0)
                {
                    results.Add((consumedSaleStar, countConsumed, QualityTierCompat.None));
                }
            }

            return results;
        }

        /// <summary>
        /// Maps an active SaleStar index to its consumed SaleStar counterpart index.
        /// </summary>
        public static ItemIndex GetConsumedSaleStarIndex(ItemIndex activeSaleStarIndex)
        {
            // Keeps the quality tier across the mapping: an Epic active star maps to the Epic
            // variant of the consumed item. Returns None only when the consumed item is missing
            // from the catalog; otherwise it falls back to the plain consumed item.
            var baseConsumed = ItemCatalog.FindItemIndex("LowerPricedChestsConsumed");
            if (baseConsumed == ItemIndex.None) return ItemIndex.None;

            if (!IsQualityLoaded || activeSaleStarIndex == ItemIndex.None)
                return baseConsumed;

            var tier = GetQualityTier(activeSaleStarIndex);
            if (tier == QualityTierCompat.None)
                return baseConsumed;

            // GetItemIndexOfQuality already returns its argument on failure, so a missing variant
            // yields the plain consumed item.
            var upgradedConsumed = GetItemIndexOfQuality(baseConsumed, tier);
            return upgradedConsumed != ItemIndex.None ? upgradedConsumed : baseConsumed;
        }

        /// <summary>
        /// Checks if a chest object was purchased using quality-scaled SaleStars.
        /// </summary>
        public static bool GetChestUsedQualitySaleStars(UnityEngine.GameObject? chestObj, out int qualityCount, out QualityTierCompat highestTier)
        {
            // Reads the chest's purchase-context component, then its Results and the
            // UsedSaleStarCounts inside them, through the cached members. Returns true only when
            // the total quality count is above zero; highestTier is then filled if its getter was
            // found, and otherwise stays None.
            qualityCount = 0;
            highestTier = QualityTierCompat.None;

            if (!IsQualityLoaded || chestObj == null || _objectPurchaseContextType == null || _opcResultsProp == null || _usedSaleStarCountsField == null)
                return false;

            try
            {
                var opcComponent = chestObj.GetComponent(_objectPurchaseContextType);
                if (opcComponent != null)
                {
                    var resultsObj = _opcResultsProp.GetValue(opcComponent);
                    if (resultsObj != null)
                    {
                        var countsObj = _usedSaleStarCountsField.GetValue(resultsObj);
                        if (countsObj != null && _qualityCountsGetTotalQualityMethod != null)
                        {
                            // The total is unboxed straight to int; a null or differently typed
                            // result throws and is caught below, which gives false.
                            int qCount = (int)_qualityCountsGetTotalQualityMethod.Invoke(countsObj, null);
                            if (qCount > 0)
                            {
                                qualityCount = qCount;
                                if (_qualityCountsGetHighestQualityMethod != null)
                                {
                                    var highestObj = _qualityCountsGetHighestQualityMethod.Invoke(countsObj, null);
                                    if (highestObj != null)
                                    {
                                        // Converted by integer value, relying on the same tier
                                        // numbering as GetQualityTier.
                                        highestTier = (QualityTierCompat)(int)highestObj;
                                    }
                                }
                                return true;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                UnityEngine.Debug.LogWarning($"[ItemRoulette] Exception in GetChestUsedQualitySaleStars: {ex}");
            }

            return false;
        }
    }
}
