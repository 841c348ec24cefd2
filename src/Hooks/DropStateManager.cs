/*
 * Holds per-stage server state that the drop hooks share through static members. It keeps the
 * timestamps and last tier used to dedupe option-drop broadcasts, records of interactors and chest
 * ids, stage flags, and sale-star snapshots keyed by game object. ResetForNewStage returns all of
 * it to its starting values. The time fields start at −100, so the first comparison against
 * Time.time always clears the one-second windows.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;
using RoR2;
using ItemRoulette.Core;
using ItemRoulette.Configuration;
using ItemRoulette.Compat;

namespace ItemRoulette.Hooks
{
    /// <summary>
    /// Records star counts per quality tier for one master at one moment. Timestamp is compared
    /// with Time.time, and a snapshot is only handed out while TotalStars is above zero.
    /// </summary>
    public class SaleStarSnapshot
    {
        public List<(QualityTierCompat Tier, int Count)> StarEntries { get; set; } = new List<(QualityTierCompat, int)>();
        public int TotalStars { get; set; } = 0;
        public CharacterMaster Master { get; set; } = null;
        public float Timestamp { get; set; } = 0f;
    }

    public static class DropStateManager
    {
        public static float LastVoidRewardTime { get; set; } = -100f;
        public static float LastWorldBurstTime { get; set; } = -100f;
        public static OptionDropRewardTier LastWorldBurstTier { get; set; } = OptionDropRewardTier.None;

        public static readonly Dictionary<GameObject, Interactor> LastInteractors = new Dictionary<GameObject, Interactor>();
        public static readonly HashSet<int> ProcessedChestInstanceIds = new HashSet<int>();

        public static bool TeleporterChargedThisStage { get; set; } = false;
        public static bool BossSaleStarAwardedThisStage { get; set; } = false;

        public static readonly Dictionary<GameObject, SaleStarSnapshot> ChestSaleStarSnapshots = new Dictionary<GameObject, SaleStarSnapshot>();

        public static void ResetForNewStage()
        {
            LastInteractors.Clear();
            ProcessedChestInstanceIds.Clear();
            ChestSaleStarSnapshots.Clear();
            LastVoidRewardTime = -100f;
            LastWorldBurstTime = -100f;
            LastWorldBurstTier = OptionDropRewardTier.None;
            TeleporterChargedThisStage = false;
            BossSaleStarAwardedThisStage = false;
        }

        /// <summary>
        /// Looks up a snapshot for obj by exact key, then by its root object, then by any key in
        /// the same hierarchy. Every entry it matches is removed even when stale or empty, so each
        /// snapshot is handed out at most once, and a discarded match still lets the next step try.
        /// Fresh means within 30 s: a snapshot taken at 100 s is returned at 125 s but dropped at
        /// 131 s.
        /// </summary>
        public static bool TryGetSaleStarSnapshot(GameObject obj, out SaleStarSnapshot snapshot)
        {
            snapshot = null;
            if (obj == null) return false;

            float now = Time.time;

            // 1. Try exact match
            if (ChestSaleStarSnapshots.TryGetValue(obj, out snapshot) && snapshot != null)
            {
                ChestSaleStarSnapshots.Remove(obj);
                if (now - snapshot.Timestamp <= 30.0f && snapshot.TotalStars > 0)
                {
                    return true;
                }
            }

            // 2. Try match against root transform (the chest body object might be a direct child of the interactable prefab)
            if (obj.transform.root != null && ChestSaleStarSnapshots.TryGetValue(obj.transform.root.gameObject, out snapshot) && snapshot != null)
            {
                ChestSaleStarSnapshots.Remove(obj.transform.root.gameObject);
                if (now - snapshot.Timestamp <= 30.0f && snapshot.TotalStars > 0)
                {
                    return true;
                }
            }

            // 3. Scan for parent-child hierarchy overlap
            GameObject matchedKey = null;
            // IsChildOf is also true for the transform itself. Keys of destroyed objects compare
            // equal to null and are skipped, but they stay in the map. The match is removed after
            // the loop because removing during enumeration would throw.
            foreach (var kvp in ChestSaleStarSnapshots)
            {
                if (kvp.Key == null) continue;

                // Check if kvp.Key is parent of obj or obj is parent of kvp.Key
                if (kvp.Key.transform.IsChildOf(obj.transform) || obj.transform.IsChildOf(kvp.Key.transform))
                {
                    matchedKey = kvp.Key;
                    snapshot = kvp.Value;
                    break;
                }
            }

            if (matchedKey != null)
            {
                ChestSaleStarSnapshots.Remove(matchedKey);
                if (snapshot != null && now - snapshot.Timestamp <= 30.0f && snapshot.TotalStars > 0)
                {
                    return true;
                }
            }

            // 4. Default fallback
            snapshot = null;
            return false;
        }
    }
}
