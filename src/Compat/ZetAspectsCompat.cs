/*
 * Detects through the BepInEx Chainloader whether the plugin registered under ModGuid is loaded.
 * If it is, the code finds that plugin's Catalog type by reflection and caches one static method
 * and two static fields from it. GetAspectItemIndex maps an elite equipment index to its item
 * form, and GetAspectItemIndexes returns the plugin's aspect item list, from which
 * GetAspectPickupIndexes and GetAspectItemTier derive pickups and a tier. Each lookup passes
 * through IsZetAspectsLoaded, which runs Init lazily the first time, so callers need no explicit
 * setup. Failures are logged and answered with None, null, an empty list or a Boss fallback rather
 * than thrown.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using RoR2;
using UnityEngine;

namespace ItemRoulette.Compat
{
    /// <summary>
    /// None sits at -1 so that the four quality tiers take the values 0 through 3.
    /// </summary>
    public enum QualityTierCompat
    {
        None = -1,
        Uncommon = 0,
        Rare = 1,
        Epic = 2,
        Legendary = 3
    }

    public static class ZetAspectsCompat
    {
        public const string ModGuid = "com.TPDespair.ZetAspects";
        /// <summary>
        /// Set once by Init and never cleared, so detection happens at most once per process.
        /// </summary>
        private static bool _initialized;
        private static bool _isLoaded;

        /// <summary>
        /// Reflection handles filled by Init; any of them stays null when the Catalog type or that
        /// member is not found.
        /// </summary>
        private static Type _catalogType;
        private static MethodInfo _itemizeMethod;
        private static FieldInfo _aspectItemIndexesField;
        private static FieldInfo _equipToItemField;

        public static bool IsZetAspectsLoaded
        {
            get
            {
                if (!_initialized) Init();
                return _isLoaded;
            }
        }

        public static void Init()
        {
            if (_initialized) return;
            // The flag is set before the try, so an Init that throws is not retried; the catch
            // then leaves _isLoaded false for the rest of the process.
            _initialized = true;

            try
            {
                _isLoaded = Chainloader.PluginInfos.ContainsKey(ModGuid);
                if (_isLoaded)
                {
                    // Scan all assemblies for the Catalog type
                    foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
                    {
                        // Matches the simple assembly name exactly and stops at the first match.
                        if (assembly.GetName().Name == "ZetAspects")
                        {
                            _catalogType = assembly.GetType("TPDespair.ZetAspects.Catalog");
                            break;
                        }
                    }

                    if (_catalogType == null)
                    {
                        // Fallback by assembly-qualified name; Type.GetType returns null here
                        // instead of throwing when the type cannot be resolved.
                        _catalogType = Type.GetType("TPDespair.ZetAspects.Catalog, ZetAspects");
                    }

                    if (_catalogType != null)
                    {
                        // Only static members are looked up, public or not; an overloaded method
                        // name makes GetMethod throw AmbiguousMatchException, which lands in the
                        // catch below.
                        _itemizeMethod = _catalogType.GetMethod("ItemizeEliteEquipment", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
                        _aspectItemIndexesField = _catalogType.GetField("aspectItemIndexes", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
                        _equipToItemField = _catalogType.GetField("equipToItem", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);

                        // Logged even when some of the three members came back null; each lookup
                        // method checks its own handle.
                        Debug.Log("[ItemRoulette] ZetAspects integration successfully initialized.");
                    }
                    else
                    {
                        Debug.LogWarning("[ItemRoulette] ZetAspects plugin was detected, but Catalog type could not be loaded.");
                    }
                }
            }
            catch (Exception ex)
            {
                Debug.LogWarning($"[ItemRoulette] Exception initializing ZetAspects compat: {ex}");
                _isLoaded = false;
            }
        }

        public static ItemIndex GetAspectItemIndex(EquipmentIndex equipIndex)
        {
            if (!IsZetAspectsLoaded || equipIndex == EquipmentIndex.None) return ItemIndex.None;

            try
            {
                if (_itemizeMethod != null)
                {
                    var result = _itemizeMethod.Invoke(null, new object[] { equipIndex });
                    // A None or non-ItemIndex result falls through to ItemIndex.None; the
                    // dictionary branch is used only when the method itself was not found.
                    if (result is ItemIndex itemIdx && itemIdx != ItemIndex.None)
                    {
                        return itemIdx;
                    }
                }
                else if (_equipToItemField != null)
                {
                    // The as cast yields null if the field holds a different type, which then
                    // counts as no mapping.
                    var dict = _equipToItemField.GetValue(null) as Dictionary<EquipmentIndex, ItemIndex>;
                    if (dict != null && dict.TryGetValue(equipIndex, out var itemIdx))
                    {
                        return itemIdx;
                    }
                }
            }
            catch (Exception ex)
            {
                Debug.LogWarning($"[ItemRoulette] Exception calling ZetAspects.ItemizeEliteEquipment: {ex}");
            }

            return ItemIndex.None;
        }

        public static List<ItemIndex> GetAspectItemIndexes()
        {
            if (!IsZetAspectsLoaded) return null;

            try
            {
                if (_aspectItemIndexesField != null)
                {
                    var list = _aspectItemIndexesField.GetValue(null) as List<ItemIndex>;
                    // An empty list is reported as null, the same as a missing field.
                    if (list != null && list.Count > 0) return list;
                }
            }
            catch (Exception ex)
            {
                Debug.LogWarning($"[ItemRoulette] Exception getting ZetAspects aspectItemIndexes: {ex}");
            }

            return null;
        }

        public static List<PickupIndex> GetAspectPickupIndexes()
        {
            // Never returns null; without the plugin or its list the result is empty. For item
            // indexes [5, 5, None] only one pickup is added, because None is skipped and Contains
            // drops the repeat.
            var indexes = new List<PickupIndex>();
            var itemIndexes = GetAspectItemIndexes();
            if (itemIndexes != null)
            {
                foreach (var ii in itemIndexes)
                {
                    if (ii != ItemIndex.None)
                    {
                        var pi = PickupCatalog.FindPickupIndex(ii);
                        if (pi != PickupIndex.none && !indexes.Contains(pi))
                        {
                            indexes.Add(pi);
                        }
                    }
                }
            }
            return indexes;
        }

        public static ItemTier GetAspectItemTier()
        {
            var indexes = GetAspectItemIndexes();
            if (indexes != null && indexes.Count > 0)
            {
                // The tier of the first listed item stands for every aspect item.
                var def = ItemCatalog.GetItemDef(indexes[0]);
                if (def != null) return def.tier;
            }
            // Boss is returned when the list is missing or empty or the first item has no
            // definition.
            return ItemTier.Boss; // Default fallback
        }
    }
}
