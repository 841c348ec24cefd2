/*
 * Holds per-stage drop bookkeeping shared by the hook classes: the last interactor per object,
 * chest instance ids already handled, sale-star snapshots per chest, and reward timings and flags.
 * ResetForNewStage returns all of it to its defaults, and TryGetSaleStarSnapshot finds and
 * consumes a chest's snapshot.
 */
using System.Collections.Generic;
using RoR2;
using UnityEngine;
using Time = UnityEngine.Time;
using GameObject = UnityEngine.GameObject;
using ItemRoulette.Compat;
using ItemRoulette.Core;

namespace ItemRoulette.Hooks
{
    /// <summary>
    /// A tally of sale stars per quality tier for a master, stamped with game time so a reader can
    /// reject it once it is more than 30 seconds old.
    /// </summary>
    public class SaleStarSnapshot
    {
        public List<(QualityTierCompat tier, int count)> StarEntries { get; set; } = new List<(QualityTierCompat, int)>();
        public CharacterMaster Master { get; set; }
        public int TotalStars { get; set; }
        public float Timestamp { get; set; }
    }

    public static class DropStateManager
    {
        public static readonly Dictionary<GameObject, Interactor> LastInteractors = new Dictionary<GameObject, Interactor>();
        public static readonly HashSet<int> ProcessedChestInstanceIds = new HashSet<int>();
        public static readonly Dictionary<GameObject, SaleStarSnapshot> ChestSaleStarSnapshots = new Dictionary<GameObject, SaleStarSnapshot>();

        // Shared state properties
        public static float LastVoidRewardTime { get; set; } = -100f;
        /// <summary>
        /// The -100 defaults put the last rewards far in the past, so the first option drop of a
        /// stage passes the 1.0 and 1.2 second checks in DropletInterceptHooks.
        /// </summary>
        public static float LastWorldBurstTime { get; set; } = -100f;
        public static OptionDropRewardTier LastWorldBurstTier { get; set; } = OptionDropRewardTier.None;
        public static bool TeleporterChargedThisStage { get; set; } = false;
        public static bool BossSaleStarAwardedThisStage { get; set; } = false;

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
        /// Searches the object itself, then its root, then any key that is its child or parent.
        /// Each match found is removed whether usable or not, so a snapshot is read at most once. A
        /// match is usable only if at most 30 seconds old with stars above zero; an unusable one
        /// lets the search go on.
        /// </summary>
        public static bool TryGetSaleStarSnapshot(GameObject obj, out SaleStarSnapshot snapshot)
        {
            snapshot = null;
            if (obj == null) return false;
            float currentTime = Time.time;

            if (ChestSaleStarSnapshots.TryGetValue(obj, out snapshot))
            {
                if (snapshot != null)
                {
                    ChestSaleStarSnapshots.Remove(obj);
                    if (currentTime - snapshot.Timestamp <= 30.0f && snapshot.TotalStars > 0) return true;
                }
            }

            if (obj.transform.root != null && ChestSaleStarSnapshots.TryGetValue(obj.transform.root.gameObject, out snapshot))
            {
                if (snapshot != null)
                {
                    ChestSaleStarSnapshots.Remove(obj.transform.root.gameObject);
                    if (currentTime - snapshot.Timestamp <= 30.0f && snapshot.TotalStars > 0) return true;
                }
            }

            // The key is removed after the loop because the dictionary cannot change while
            // enumerated; the first match in enumeration order wins.
            GameObject matchedKey = null;
            foreach (var kvp in ChestSaleStarSnapshots)
            {
                if (kvp.Key != null && (kvp.Key.transform.IsChildOf(obj.transform) || obj.transform.IsChildOf(kvp.Key.transform)))
                {
                    matchedKey = kvp.Key;
                    snapshot = kvp.Value;
                    break;
                }
            }

            if (matchedKey != null)
            {
                ChestSaleStarSnapshots.Remove(matchedKey);
                if (snapshot != null && currentTime - snapshot.Timestamp <= 30.0f && snapshot.TotalStars > 0) return true;
            }

            // Cleared so a failed lookup never hands back a stale or empty snapshot.
            snapshot = null;
            return false;
        }
    }
}
