/*
 * Keeps a table of tier weights and turns it into pickups when a run is active. The table is
 * edited through chainable setters or filled by the constructors, and those never store a weight
 * of zero or below. Every query first resolves each weighted tier to a pickup list through
 * ResolveListForTier and ItemPoolHelper, and it skips tiers whose list is null or empty. Roll
 * picks a tier by cumulative weight and then a pickup uniformly within that tier. It can then swap
 * the pickup for a quality variant, try a chance doll upgrade and attach a chaos event. Static
 * factories build preset pools from fixed numbers or from ModConfig values.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RoR2;
using UnityEngine;

namespace ItemRoulette.Core
{
    /// <summary>
    /// A fully customizable roulette pool where users can freely add, remove, or set weights for any supported tiers.
    /// </summary>
    public class CustomRoulettePool
    {
        /// <summary>
        /// Maps each tier to its raw weight. SetTier and AddTier drop non-positive weights, so a
        /// zero or negative weight never appears here.
        /// </summary>
        private readonly Dictionary<RouletteTierType, float> _tierWeights = new Dictionary<RouletteTierType, float>();

        /// <summary>
        /// Initializes an empty CustomRoulettePool.
        /// </summary>
        public CustomRoulettePool()
        {
        }

        /// <summary>
        /// Initializes a CustomRoulettePool with the specified tier weights.
        /// </summary>
        public CustomRoulettePool(IDictionary<RouletteTierType, float> weights)
        {
            // A null dictionary gives an empty pool. Each entry goes through SetTier, so
            // non-positive entries are dropped; for example {Common: 0, Boss: 5} keeps only Boss.
            if (weights != null)
            {
                foreach (var kvp in weights)
                {
                    SetTier(kvp.Key, kvp.Value);
                }
            }
        }

        /// <summary>
        /// Initializes a CustomRoulettePool with tier weights using tuples.
        /// </summary>
        public CustomRoulettePool(params (RouletteTierType tier, float weight)[] weights)
        {
            if (weights != null)
            {
                // Duplicate tiers in the tuple list do not add up: SetTier overwrites, so (Common,
                // 10), (Common, 3) leaves Common at 3.
                foreach (var (tier, weight) in weights)
                {
                    SetTier(tier, weight);
                }
            }
        }

        /// <summary>
        /// Sets a tier to a specific weight. If weight is <= 0, the tier is removed from the pool.
        /// </summary>
        public CustomRoulettePool SetTier(RouletteTierType tier, float weight)
        {
            // Replaces the weight instead of adding to it. A weight of 0 or less removes the tier,
            // and removing a tier that is absent does nothing.
            if (weight <= 0f)
            {
                _tierWeights.Remove(tier);
            }
            else
            {
                _tierWeights[tier] = weight;
            }
            return this;
        }

        /// <summary>
        /// Adds a weight to an existing tier, or adds the tier with the specified weight if it doesn't exist.
        /// </summary>
        public CustomRoulettePool AddTier(RouletteTierType tier, float weight)
        {
            // A non-positive amount is ignored, so AddTier can never lower a weight or remove a
            // tier. For example, Common 10 followed by AddTier(Common, 5) gives 15.
            if (weight <= 0f) return this;

            if (_tierWeights.TryGetValue(tier, out float current))
            {
                _tierWeights[tier] = current + weight;
            }
            else
            {
                _tierWeights[tier] = weight;
            }
            return this;
        }

        /// <summary>
        /// Removes a tier from the pool.
        /// </summary>
        public CustomRoulettePool RemoveTier(RouletteTierType tier)
        {
            // Dictionary.Remove returns false for an absent key, so removing a missing tier leaves
            // the pool unchanged.
            _tierWeights.Remove(tier);
            return this;
        }

        /// <summary>
        /// Clears all tiers from the pool.
        /// </summary>
        public CustomRoulettePool Clear()
        {
            _tierWeights.Clear();
            return this;
        }

        /// <summary>
        /// Returns the raw weights dictionary for this pool.
        /// </summary>
        public IReadOnlyDictionary<RouletteTierType, float> RawWeights => _tierWeights;

        /// <summary>
        /// Whether to forcibly include lunar equipment when resolving the item pool for RouletteTierType.Lunar.
        /// </summary>
        public bool ForceIncludeLunarEquipment { get; set; } = false;

        /// <summary>
        /// If true, the Lunar tier resolves to passive lunar items only (no lunar equipment).
        /// </summary>
        public bool DisallowEquipment { get; set; } = false;

        /// <summary>
        /// DisallowEquipment takes precedence over ForceIncludeLunarEquipment, and only for the
        /// Lunar tier. Every other tier, and Lunar when DisallowEquipment is false, goes to
        /// ItemPoolHelper with the force flag.
        /// </summary>
        public List<PickupIndex> ResolveListForTier(RouletteTierType tier)
        {
            if (DisallowEquipment && tier == RouletteTierType.Lunar)
            {
                return ItemPoolHelper.GetFilteredPassiveLunarPool();
            }
            return ItemPoolHelper.GetListForTier(tier, ForceIncludeLunarEquipment);
        }

        /// <summary>
        /// Static, so it ignores both instance flags: it always passes false for lunar equipment
        /// and never takes the passive-only lunar path.
        /// </summary>
        public static List<PickupIndex> GetListForTier(RouletteTierType tier)
        {
            return ItemPoolHelper.GetListForTier(tier, false);
        }

        /// <summary>
        /// Gets all pickups available in this pool (flat list of all items/equipment).
        /// </summary>
        public List<PickupIndex> GetAllAvailablePickups()
        {
            // The list keeps first-seen order, and the set removes pickups that appear in more
            // than one tier.
            var all = new List<PickupIndex>();
            var set = new HashSet<PickupIndex>();

            if (Run.instance == null) return all;

            foreach (var kvp in _tierWeights)
            {
                // A weight only decides whether a tier is included here. A weight of 1 and a
                // weight of 100 contribute the same pickups.
                if (kvp.Value <= 0f) continue;

                var list = ResolveListForTier(kvp.Key);
                if (list == null || list.Count == 0) continue;

                for (int i = 0; i < list.Count; i++)
                {
                    PickupIndex pickup = list[i];
                    // HashSet.Add returns false for a pickup that is already present, so each
                    // pickup is listed once.
                    if (set.Add(pickup))
                    {
                        all.Add(pickup);
                    }
                }
            }

            return all;
        }

        /// <summary>
        /// Gets pickups grouped by tier (only containing non-empty tiers with weight > 0).
        /// </summary>
        public Dictionary<RouletteTierType, List<PickupIndex>> GetPickupsByTier()
        {
            var result = new Dictionary<RouletteTierType, List<PickupIndex>>();

            if (Run.instance == null) return result;

            foreach (var kvp in _tierWeights)
            {
                if (kvp.Value <= 0f) continue;

                var list = ResolveListForTier(kvp.Key);
                if (list != null && list.Count > 0)
                {
                    // Each tier gets a new list, so callers can edit the result without changing
                    // the list that ResolveListForTier returned.
                    result[kvp.Key] = new List<PickupIndex>(list);
                }
            }

            return result;
        }

        /// <summary>
        /// Calculates normalized probability percentages per tier.
        /// </summary>
        public Dictionary<RouletteTierType, float> GetNormalizedChances(CharacterMaster master = null, bool applyPlayerTierMultiplier = false, float solitudeRarityBonus = 0f)
        {
            var result = new Dictionary<RouletteTierType, float>();
            // Returns an empty map when no run is active or the pool has no tiers.
            if (Run.instance == null || _tierWeights.Count == 0) return result;

            var rouletteManager = RouletteManager.Instance;
            // The player multiplier is used only when the flag is set and a master is given. The
            // solitude bonus is added to the multiplier, not to the weights, so it has no effect
            // unless applyPlayerTierMultiplier is true. For example, a multiplier of 1.5 with a
            // bonus of 0.25 scales tiers by 1.75.
            float mult = (applyPlayerTierMultiplier && master != null) ? rouletteManager.GetPlayerTierMultiplier(master) : 1f;
            if (solitudeRarityBonus > 0f)
            {
                mult += solitudeRarityBonus;
            }
            float totalWeight = 0f;
            var activeWeights = new Dictionary<RouletteTierType, float>();

            foreach (var kvp in _tierWeights)
            {
                if (kvp.Value <= 0f) continue;

                var list = ResolveListForTier(kvp.Key);
                if (list == null || list.Count == 0) continue;

                float tierWeight = kvp.Value;
                if (applyPlayerTierMultiplier)
                {
                    // Only these five tiers are scaled. Common, Lunar, Void and the rest keep
                    // their raw weight, so a multiplier above 1 moves share toward the scaled
                    // tiers.
                    if (kvp.Key == RouletteTierType.Uncommon || kvp.Key == RouletteTierType.Legendary || kvp.Key == RouletteTierType.Boss || kvp.Key == RouletteTierType.ZetAspects || kvp.Key == RouletteTierType.VanillaAspect)
                    {
                        tierWeight *= mult;
                    }
                }

                // A multiplier of zero or below can push a scaled weight out of range, and those
                // tiers are then left out of the total.
                if (tierWeight > 0f)
                {
                    activeWeights[kvp.Key] = tierWeight;
                    totalWeight += tierWeight;
                }
            }

            if (totalWeight <= 0f) return result;

            foreach (var kvp in activeWeights)
            {
                // Example: Common 70, Uncommon 25 and Legendary 5 with a multiplier of 2 become
                // 70, 50 and 10, for a total of 130. That gives about 53.8%, 38.5% and 7.7%.
                result[kvp.Key] = (kvp.Value / totalWeight) * 100f;
            }

            return result;
        }

        /// <summary>
        /// Rolls a single item entry from this pool.
        /// </summary>
        public RouletteItemEntry Roll(Xoroshiro128Plus rng = null, CharacterMaster master = null, ChaosChances? chances = null, bool applyPlayerTierMultiplier = false, bool applyChanceDoll = false, bool guaranteeQuality = false, float solitudeRarityBonus = 0f, Compat.QualityTierCompat minQualityTier = Compat.QualityTierCompat.None)
        {
            // Returns null when no run is active or the pool is empty.
            if (Run.instance == null || _tierWeights.Count == 0) return null;

            var rouletteManager = RouletteManager.Instance;
            float mult = (applyPlayerTierMultiplier && master != null) ? rouletteManager.GetPlayerTierMultiplier(master) : 1f;
            if (solitudeRarityBonus > 0f)
            {
                mult += solitudeRarityBonus;
            }

            var validTiers = new List<KeyValuePair<RouletteTierType, float>>();
            // Stores each tier's resolved list so the tier that is picked does not need a second
            // resolve.
            var resolvedTiers = new Dictionary<RouletteTierType, List<PickupIndex>>();
            float totalWeight = 0f;

            foreach (var kvp in _tierWeights)
            {
                if (kvp.Value <= 0f) continue;

                var list = ResolveListForTier(kvp.Key);
                if (list == null || list.Count == 0) continue;

                resolvedTiers[kvp.Key] = list;

                float tierWeight = kvp.Value;
                if (applyPlayerTierMultiplier)
                {
                    if (kvp.Key == RouletteTierType.Uncommon || kvp.Key == RouletteTierType.Legendary || kvp.Key == RouletteTierType.Boss || kvp.Key == RouletteTierType.ZetAspects || kvp.Key == RouletteTierType.VanillaAspect)
                    {
                        tierWeight *= mult;
                    }
                }

                if (tierWeight > 0f)
                {
                    validTiers.Add(new KeyValuePair<RouletteTierType, float>(kvp.Key, tierWeight));
                    totalWeight += tierWeight;
                }
            }

            // Used when no tier survived resolution. If the pool holds an Equipment or
            // QualityEquipment key, the base equipment pool is used under the Equipment tier at
            // weight 100. Otherwise the Common list is used at weight 100.
            if (totalWeight <= 0f || validTiers.Count == 0)
            {
                if (_tierWeights.ContainsKey(RouletteTierType.Equipment) || _tierWeights.ContainsKey(RouletteTierType.QualityEquipment))
                {
                    var baseEquipmentPool = ItemPoolHelper.GetBaseEquipmentPool();
                    if (baseEquipmentPool != null && baseEquipmentPool.Count > 0)
                    {
                        resolvedTiers[RouletteTierType.Equipment] = baseEquipmentPool;
                        validTiers.Add(new KeyValuePair<RouletteTierType, float>(RouletteTierType.Equipment, 100f));
                        totalWeight = 100f;
                    }
                }
                else
                {
                    var commonList = ResolveListForTier(RouletteTierType.Common);
                    if (commonList != null && commonList.Count > 0)
                    {
                        resolvedTiers[RouletteTierType.Common] = commonList;
                        validTiers.Add(new KeyValuePair<RouletteTierType, float>(RouletteTierType.Common, 100f));
                        totalWeight = 100f;
                    }
                }

                // If even the fallback list is empty, nothing can be rolled.
                if (totalWeight <= 0f || validTiers.Count == 0) return null;
            }

            // Draws a number between 0 and totalWeight from the supplied rng, or from Unity's
            // global Random when rng is null.
            float roll = rng != null ? rng.RangeFloat(0f, totalWeight) : UnityEngine.Random.Range(0f, totalWeight);
            RouletteTierType selectedTier = validTiers[0].Key;
            float accumulated = 0f;

            // Walks the tiers in dictionary enumeration order, adding up weights until the sum
            // reaches the roll. Example: Common 70, Uncommon 25 and Legendary 5 with a roll of 80
            // gives 70 < 80, then 95 >= 80, so Uncommon is picked. If rounding leaves the sum
            // below the roll, the default of the first tier stays in place.
            for (int t = 0; t < validTiers.Count; t++)
            {
                accumulated += validTiers[t].Value;
                if (accumulated >= roll)
                {
                    selectedTier = validTiers[t].Key;
                    break;
                }
            }

            // If the picked tier has no usable cached list, Roll retries with the first valid
            // tier. If that also fails, it gives up with null.
            if (!resolvedTiers.TryGetValue(selectedTier, out var selectedList) || selectedList == null || selectedList.Count == 0)
            {
                selectedTier = validTiers[0].Key;
                if (!resolvedTiers.TryGetValue(selectedTier, out selectedList) || selectedList == null || selectedList.Count == 0)
                {
                    return null;
                }
            }

            // Picks an index uniformly from 0 to Count - 1, using the same random source as the
            // tier roll.
            int idx = rng != null ? rng.RangeInt(0, selectedList.Count) : UnityEngine.Random.Range(0, selectedList.Count);
            PickupIndex rolled = selectedList[idx];

            // The quality step runs only when the quality compat layer reports itself loaded.
            if (Compat.QualityCompat.IsQualityLoaded)
            {
                float bonusScore = 0f;
                // The chaos bonus is computed from the caller's chances, or from the master's
                // freshly calculated chances when none are passed. Example: 10% good plus 5% bad
                // with a factor of 0.5 gives a bonus score of 7.5.
                if (Configuration.ModConfig.EnableChaosQualityInfluence.Value && master != null)
                {
                    ChaosChances chaosChances = chances ?? ChaosEventManager.CalculateChances(master, false);
                    bonusScore = (chaosChances.GoodPercent + chaosChances.BadPercent) * Configuration.ModConfig.ChaosQualityInfluenceFactor.Value;
                }

                // Any one of these forces a quality roll: an explicit guarantee, a minimum quality
                // tier, a QualityEquipment roll, or free quality rolls remaining on the manager.
                bool forceQualityRoll = guaranteeQuality || minQualityTier != Compat.QualityTierCompat.None || selectedTier == RouletteTierType.QualityEquipment || RouletteManager.Instance.FreeQualityRollsAvailable > 0;
                PickupIndex qualityPickup = Compat.QualityCompat.RollQuality(rolled, master, bonusScore, forceQualityRoll, minQualityTier);

                // The quality result is used only when it is a real, different pickup. For
                // equipment tiers it must also still be equipment, so an equipment roll never
                // turns into an item.
                if (qualityPickup != PickupIndex.none && qualityPickup != rolled)
                {
                    if (selectedTier == RouletteTierType.Equipment || selectedTier == RouletteTierType.QualityEquipment)
                    {
                        var qPickupDef = PickupCatalog.GetPickupDef(qualityPickup);
                        if (qPickupDef != null && qPickupDef.equipmentIndex != EquipmentIndex.None)
                        {
                            rolled = qualityPickup;
                        }
                    }
                    else
                    {
                        rolled = qualityPickup;
                    }
                }
            }

            // The entry keeps the tier chosen by the weighted roll, even if the pickup was swapped
            // for a quality variant.
            RouletteItemEntry entry = ItemPoolHelper.CreateEntry(rolled, selectedTier);

            // The chance doll upgrade needs both the flag and a master. It may replace the entry
            // through ref, and its out values are discarded.
            if (applyChanceDoll && master != null)
            {
                RouletteManager.Instance.TryUpgradeWithChanceDoll(master, ref entry, out _, out _, out _);
            }

            // A chaos event is attached only when the caller passed chances. Chances computed
            // internally for quality influence are not reused here. Polarity falls back to None
            // when the event has no definition.
            if (chances.HasValue)
            {
                entry.ChaosEvent = ChaosEventManager.RollEvent(chances.Value, rng);
                var chaosDef = ChaosEventManager.GetDefinition(entry.ChaosEvent);
                entry.ChaosPolarity = chaosDef != null ? chaosDef.Polarity : ChaosPolarity.None;
            }

            return entry;
        }

        // --- PRE-CONFIGURED FACTORY METHODS ---

        /// <summary>
        /// Creates the default paid pool using configured weights.
        /// </summary>
        public static CustomRoulettePool CreateDefaultPaidPool()
        {
            // Negative config weights are clamped to 0, and zero-weight tiers are left out. Lunar
            // and Void also need their include toggles to be on.
            var pool = new CustomRoulettePool();
            float wC = Mathf.Max(0f, Configuration.ModConfig.WeightCommon.Value);
            float wU = Mathf.Max(0f, Configuration.ModConfig.WeightUncommon.Value);
            float wL = Mathf.Max(0f, Configuration.ModConfig.WeightLegendary.Value);
            float wB = Mathf.Max(0f, Configuration.ModConfig.WeightBoss.Value);
            float wLun = Configuration.ModConfig.IncludeLunar.Value ? Mathf.Max(0f, Configuration.ModConfig.WeightLunar.Value) : 0f;
            float wVoid = Configuration.ModConfig.IncludeVoid.Value ? Mathf.Max(0f, Configuration.ModConfig.WeightVoid.Value) : 0f;

            if (wC > 0f) pool.SetTier(RouletteTierType.Common, wC);
            if (wU > 0f) pool.SetTier(RouletteTierType.Uncommon, wU);
            if (wL > 0f) pool.SetTier(RouletteTierType.Legendary, wL);
            if (wB > 0f) pool.SetTier(RouletteTierType.Boss, wB);
            if (wLun > 0f) pool.SetTier(RouletteTierType.Lunar, wLun);
            if (wVoid > 0f) pool.SetTier(RouletteTierType.Void, wVoid);

            // Zet Aspects pool
            if (Configuration.ModConfig.IncludeZetAspectsInPool.Value && Compat.ZetAspectsCompat.IsZetAspectsLoaded)
            {
                // The Zet aspects tier is added only in DedicatedTier mode with a positive weight;
                // other modes add nothing here.
                if (Configuration.ModConfig.ZetAspectsPoolModeSetting.Value == Configuration.ZetAspectsPoolMode.DedicatedTier)
                {
                    float wZetEquipment = Mathf.Max(0f, Configuration.ModConfig.WeightZetAspects.Value);
                    if (wZetEquipment > 0f)
                    {
                        pool.SetTier(RouletteTierType.ZetAspects, wZetEquipment);
                    }
                }
            }
            else if (!Compat.ZetAspectsCompat.IsZetAspectsLoaded && Configuration.ModConfig.IncludeVanillaAspectsInRoulette.Value)
            {
                // Vanilla aspects are considered only when Zet aspects is not loaded. If Zet
                // aspects is loaded but excluded by config, neither aspects tier is added.
                if (Configuration.ModConfig.VanillaAspectsPoolModeSetting.Value == Configuration.VanillaAspectsPoolMode.DedicatedTier)
                {
                    float wVanillaEquipment = Mathf.Max(0f, Configuration.ModConfig.WeightVanillaAspects.Value);
                    if (wVanillaEquipment > 0f)
                    {
                        pool.SetTier(RouletteTierType.VanillaAspect, wVanillaEquipment);
                    }
                }
            }

            return pool;
        }

        /// <summary>
        /// Creates the default Void Potential pool (80% Uncommon, 15% Legendary, 5% Boss).
        /// </summary>
        public static CustomRoulettePool CreateVoidPotentialPool()
        {
            // The fixed weights sum to 100, so they read directly as percentages as long as every
            // tier resolves to a non-empty list.
            return new CustomRoulettePool(
                (RouletteTierType.Uncommon, 80f),
                (RouletteTierType.Legendary, 15f),
                (RouletteTierType.Boss, 5f)
            );
        }

        /// <summary>
        /// Creates the Boss Reward pool from configured weights (defaults: 85% Uncommon, 5% Legendary, 10% Boss).
        /// </summary>
        public static CustomRoulettePool CreateBossRewardPool()
        {
            // A missing config entry falls back to the default, and a negative value is clamped to
            // 0. The constructor then drops any tier that ends up at 0.
            float wU = (Configuration.ModConfig.BossRewardWeightUncommon != null) ? Mathf.Max(0f, Configuration.ModConfig.BossRewardWeightUncommon.Value) : 85f;
            float wL = (Configuration.ModConfig.BossRewardWeightLegendary != null) ? Mathf.Max(0f, Configuration.ModConfig.BossRewardWeightLegendary.Value) : 5f;
            float wB = (Configuration.ModConfig.BossRewardWeightBoss != null) ? Mathf.Max(0f, Configuration.ModConfig.BossRewardWeightBoss.Value) : 10f;

            return new CustomRoulettePool(
                (RouletteTierType.Uncommon, wU),
                (RouletteTierType.Legendary, wL),
                (RouletteTierType.Boss, wB)
            );
        }

        /// <summary>
        /// Creates the default High-Tier Pylon pool (45% Legendary, 45% Void, 10% Boss).
        /// </summary>
        public static CustomRoulettePool CreateHighTierPylonPool()
        {
            // Fixed weights summing to 100. Legendary and Void get equal odds, and Boss gets the
            // remainder.
            return new CustomRoulettePool(
                (RouletteTierType.Legendary, 45f),
                (RouletteTierType.Void, 45f),
                (RouletteTierType.Boss, 10f)
            );
        }

        /// <summary>
        /// Creates the default Lunar Chest pool (forces including lunar equipment).
        /// </summary>
        public static CustomRoulettePool CreateLunarChestPool()
        {
            // A single Lunar tier. The force flag makes ResolveListForTier ask ItemPoolHelper to
            // include lunar equipment.
            return new CustomRoulettePool((RouletteTierType.Lunar, 100f))
            {
                ForceIncludeLunarEquipment = true
            };
        }

        /// <summary>
        /// Creates the default Void Lunar pool (50% Void, 50% Lunar, excludes equipment).
        /// </summary>
        public static CustomRoulettePool CreateLunarVoidPool()
        {
            // DisallowEquipment already sends Lunar to the passive-only pool, so setting the force
            // flag to false has no effect on resolution here.
            return new CustomRoulettePool(
                (RouletteTierType.Void, 50f),
                (RouletteTierType.Lunar, 50f)
            )
            {
                DisallowEquipment = true,
                ForceIncludeLunarEquipment = false
            };
        }

        /// <summary>
        /// Creates a pool from explicit weight values (from Dictionary).
        /// </summary>
        public static CustomRoulettePool FromWeights(IDictionary<RouletteTierType, float> weights)
        {
            // A thin wrapper over the constructor, so null input and non-positive weights are
            // handled the same way.
            return new CustomRoulettePool(weights);
        }

        /// <summary>
        /// Creates a pool from explicit weight values (from Tuples).
        /// </summary>
        public static CustomRoulettePool FromWeights(params (RouletteTierType tier, float weight)[] weights)
        {
            // A tuple form of the same wrapper, where duplicate tiers follow last-wins through
            // SetTier.
            return new CustomRoulettePool(weights);
        }
    }
}
