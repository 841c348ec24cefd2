/*
 * Holds the roulette's mutable state in one lazily created shared instance: counters of free and
 * special rolls, per-stage flags, and effects it must undo later, such as temporary artifacts,
 * changed gravity, rented spectral items, per-player tier multipliers and Void Curse stacks.
 * ResetForNewStage undoes each of these effects and clears per-stage counters while carrying
 * leftover free rolls forward. ResetForNewRun calls it and then zeroes the run-wide counters as
 * well. Work that changes shared game state is gated on NetworkServer.active, and Void Curse
 * stacks reach clients through ClientEventMessage kind 12.
 */
using System.Collections.Generic;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace ItemRoulette.Core
{
    /// <summary>
    /// Per-stage and per-run roulette state, reset explicitly on stage and run changes.
    /// </summary>
    public class RunStateStore
    {
        private static RunStateStore _instance;

        /// <summary>
        /// Created on first access and then reused across runs, so nothing is cleared unless
        /// ResetForNewRun or ResetForNewStage is called.
        /// </summary>
        public static RunStateStore Instance => _instance ?? (_instance = new RunStateStore());

        public int FreeRollsAvailable { get; set; } = 0;
        public int FreeUncommonRollsAvailable { get; set; } = 0;
        public int FreeBossRollsAvailable { get; set; } = 0;
        public int FreeLegendaryRollsAvailable { get; set; } = 0;
        public int FreeVoidPotentialRollsAvailable { get; set; } = 0;
        public int FreeHighTierRollsAvailable { get; set; } = 0;
        public int FreeQualityRollsAvailable { get; set; } = 0;
        public int FreeEquipmentRollsAvailable { get; set; } = 0;
        public int FreeQualityEquipmentRollsAvailable { get; set; } = 0;
        public int FreeLunarRollsAvailable { get; set; } = 0;
        public int PendingVoidRollsAvailable { get; set; } = 0;
        public int SolitudeRollsAvailable { get; set; } = 0;
        public float SolitudeRarityMultiplierBonus { get; set; } = 0f;

        // Free rolls granted for the NEXT stage. Folded into FreeRollsAvailable
        // on the next ResetForNewStage.
        public int PendingFreeRollsNextStage { get; set; } = 0;
        public int PaidRollsThisStage { get; set; } = 0;
        public int TotalRolls { get; set; } = 0;
        public bool LastSpinWasFree { get; set; } = false;

        public RouletteItemEntry StoredPendingVoidDrop { get; set; } = null;
        public float ChaosCostPenaltyMultiplier { get; set; } = 0f;
        public bool FiftyFiftyActive { get; set; } = false;
        public bool IsLowGravityActive { get; private set; } = false;
        /// <summary>
        /// Only read after ApplyStageLowGravity has recorded the real gravity, so the -30 default
        /// matters only if that recorded value is overwritten.
        /// </summary>
        public float OriginalGravityValue { get; set; } = -30f;

        public int MountainShrinesUsedThisStage { get; set; } = 0;
        public bool StarsAppliedThisStage { get; set; } = false;
        public bool TeleporterChargedThisStage { get; set; } = false;
        public int LastResetStageInstanceId { get; set; } = 0;
        /// <summary>
        /// Set back to 0 and -1 by ResetForNewRun; nothing else in this class writes them.
        /// </summary>
        public int LastResetStageClearCount { get; set; } = -1;

        // Temporary artifacts enabled for the current stage; disabled again on stage reset.
        public readonly HashSet<ArtifactIndex> StageTemporaryArtifacts = new HashSet<ArtifactIndex>();

        // Per-player tier multiplier, keyed by master netId (or instance id).
        private readonly Dictionary<uint, float> _playerTierMultipliers = new Dictionary<uint, float>();

        // Spectral items granted this stage: (master, itemIndex, count). Cleared on stage transition.
        private readonly List<(CharacterMaster master, ItemIndex item, int count)> _spectralItems
            = new List<(CharacterMaster, ItemIndex, int)>();

        // Void Curse stacks per player, keyed by master netId.
        private readonly Dictionary<NetworkInstanceId, int> _playerVoidCurseStacks = new Dictionary<NetworkInstanceId, int>();

        public void ClearStageTemporaryArtifacts()
        {
            if (StageTemporaryArtifacts.Count == 0) return;
            try
            {
                if (RunArtifactManager.instance != null)
                {
                    foreach (ArtifactIndex idx in StageTemporaryArtifacts)
                    {
                        ArtifactDef def = ArtifactCatalog.GetArtifactDef(idx);
                        // Disabling an artifact needs the server; on a client nothing is disabled,
                        // but the set is still emptied below.
                        if (def != null && NetworkServer.active)
                        {
                            RunArtifactManager.instance.SetArtifactEnabledServer(def, false);
                        }
                    }
                }
            }
            catch (System.Exception ex)
            {
                Debug.LogWarning($"[ItemRoulette] Exception clearing stage temporary artifacts: {ex}");
            }
            finally
            {
                // Runs even after an exception, so artifacts that failed to disable are not tried
                // again on the next stage.
                StageTemporaryArtifacts.Clear();
            }
        }

        public void ApplyStageLowGravity(float newGravity)
        {
            // Only the first call records the original gravity, so calls with -10 and then -5
            // still restore the value from before -10.
            if (!IsLowGravityActive)
            {
                OriginalGravityValue = Physics.gravity.y;
                IsLowGravityActive = true;
            }

            Physics.gravity = new Vector3(0f, newGravity, 0f);
        }

        public void RestoreStageGravity()
        {
            if (IsLowGravityActive)
            {
                IsLowGravityActive = false;
                // A recorded zero falls back to the run's base gravity, or to -30 with no run.
                float restore = OriginalGravityValue != 0f
                    ? OriginalGravityValue
                    : (Run.instance != null ? Run.baseGravity : -30f);
                Physics.gravity = new Vector3(0f, restore, 0f);
            }
        }

        public float GetPlayerTierMultiplier(CharacterMaster master)
        {
            if (master == null) return 1f;
            // A master without a network id (value 0) is keyed by its Unity instance id;
            // SetPlayerTierMultiplier takes the key as given, so callers must choose it the same
            // way.
            uint key = master.netId.Value != 0u ? master.netId.Value : (uint)master.GetInstanceID();
            return _playerTierMultipliers.TryGetValue(key, out float m) ? m : 1f;
        }

        public void SetPlayerTierMultiplier(uint masterNetId, float multiplier)
        {
            // Floored at 0.05, so 0 or a negative value is stored as 0.05.
            _playerTierMultipliers[masterNetId] = Mathf.Max(0.05f, multiplier);
        }

        public void ClearPlayerTierMultipliers()
        {
            _playerTierMultipliers.Clear();
        }

        public void GrantSpectralItems(CharacterMaster master, ItemIndex itemIndex, int count)
        {
            // Only the server grants items; a client call records nothing.
            if (!NetworkServer.active || master == null || master.inventory == null) return;
            master.inventory.GiveItemRented(itemIndex, count);
            // Recorded so that ClearSpectralItems can take back exactly this count when the stage
            // ends.
            _spectralItems.Add((master, itemIndex, count));

            // Show a pickup notification to the local player.
            try
            {
                PickupIndex pickupIndex = PickupCatalog.FindPickupIndex(itemIndex);
                if (pickupIndex != PickupIndex.none)
                {
                    UniquePickup up = new UniquePickup
                    {
                        pickupIndex = pickupIndex,
                        isRental = true
                    };
                    
                    // The item is granted to everyone, but the popup is shown only for the local
                    // player's own master.
                    if (NetworkHelper.IsLocalMaster(master))
                    {
                        CharacterMasterNotificationQueue.PushPickupNotification(master, up);
                    }
                }
            }
            catch { }
        }

        public void ClearSpectralItems()
        {
            // A client has no rented items to remove, so it only drops its records.
            if (!NetworkServer.active)
            {
                _spectralItems.Clear();
                return;
            }
            foreach ((CharacterMaster master, ItemIndex item, int count) in _spectralItems)
            {
                // Masters that are gone, or whose rented count is already zero, are skipped;
                // removal uses the granted count, not the current one.
                if (master != null && master.inventory != null && master.inventory.GetItemCountRented(item) > 0)
                {
                    master.inventory.RemoveItemRented(item, count);
                }
            }
            _spectralItems.Clear();
        }


        // ---- Void Curse stack bookkeeping ---------------
        //
        // The server clears the stacks and tells clients through ClientEventMessage (kind 12).

        public int GetVoidCurseStacks(CharacterMaster master)
        {
            if (master == null) return 0;
            // Keyed by netId, so masters without a network id share one entry.
            return _playerVoidCurseStacks.TryGetValue(master.netId, out int s) ? s : 0;
        }

        public void AddVoidCurseStack(CharacterMaster master)
        {
            if (master == null) return;
            int current = GetVoidCurseStacks(master);
            _playerVoidCurseStacks[master.netId] = current + 1;

            // Stats are recomputed so the new stack takes effect at once.
            CharacterBody body = master.GetBody();
            if (body != null) body.RecalculateStats();
        }

        // Client-side setter driven by ClientEventMessage (kind 12).
        public void SetVoidCurseStacksClient(uint masterNetIdValue, int stacks)
        {
            // The value is stored even if no player matches; only the first master with this netId
            // is recalculated, and the loop stops there even when that master has no body.
            var netId = new NetworkInstanceId(masterNetIdValue);
            _playerVoidCurseStacks[netId] = stacks;
            if (PlayerCharacterMasterController.instances != null)
            {
                foreach (var pcmc in PlayerCharacterMasterController.instances)
                {
                    if (pcmc == null || pcmc.master == null) continue;
                    if (pcmc.master.netId.Value != masterNetIdValue) continue;
                    CharacterBody body = pcmc.master.GetBody();
                    if (body == null) break;
                    body.RecalculateStats();
                    break;
                }
            }
        }

        public void ClearVoidCurseStacks()
        {
            _playerVoidCurseStacks.Clear();
            if (NetworkServer.active)
            {
                // Sends kind 12 with count 0 and subject id 0 to every client; the clients'
                // handling of a zero subject is done elsewhere.
                ServerEvents.SendToAll(new ClientEventMessage
                {
                    kind = 12,
                    count = 0,
                    subjectNetId = 0
                });
            }
            // Recalculate so the debuffs clear immediately.
            if (PlayerCharacterMasterController.instances != null)
            {
                foreach (var pcmc in PlayerCharacterMasterController.instances)
                {
                    if (pcmc == null || pcmc.master == null) continue;
                    CharacterBody body = pcmc.master.GetBody();
                    if (body != null) body.RecalculateStats();
                }
            }
        }

        /// <summary>
        /// Undoes the stage effects before resetting counters. With resetCost false,
        /// PaidRollsThisStage carries over and prices keep climbing. Free rolls accumulate, e.g. 2
        /// left over, base 1 and 3 pending give 6.
        /// </summary>
        public void ResetForNewStage(int freeRollsPerStageBase = 0, bool resetCost = true)
        {
            ClearStageTemporaryArtifacts();
            RestoreStageGravity();
            ClearSpectralItems();
            ClearPlayerTierMultipliers();
            ClearVoidCurseStacks();
            if (resetCost) PaidRollsThisStage = 0;

            // Base and pending grants add to the free rolls left over from the last stage.
            FreeRollsAvailable += freeRollsPerStageBase + PendingFreeRollsNextStage;

            // Cleared after folding into FreeRollsAvailable, so pending grants are counted once.
            PendingFreeRollsNextStage = 0;
            ChaosCostPenaltyMultiplier = 0f;
            FiftyFiftyActive = false;
            MountainShrinesUsedThisStage = 0;
            StarsAppliedThisStage = false;
            TeleporterChargedThisStage = false;
            LastSpinWasFree = false;
        }

        public void ResetForNewRun()
        {
            // The stage reset runs first to undo effects, and it also adds pending grants to
            // FreeRollsAvailable.
            ResetForNewStage(0, resetCost: true);
            // Zeroed after the stage reset because that reset has just added pending grants to it.
            FreeRollsAvailable = 0;
            FreeUncommonRollsAvailable = 0;
            FreeBossRollsAvailable = 0;
            FreeLegendaryRollsAvailable = 0;
            FreeVoidPotentialRollsAvailable = 0;
            FreeHighTierRollsAvailable = 0;
            FreeQualityRollsAvailable = 0;
            FreeEquipmentRollsAvailable = 0;
            FreeQualityEquipmentRollsAvailable = 0;
            FreeLunarRollsAvailable = 0;
            PendingVoidRollsAvailable = 0;
            SolitudeRollsAvailable = 0;
            SolitudeRarityMultiplierBonus = 0f;
            PendingFreeRollsNextStage = 0;
            TotalRolls = 0;
            LastSpinWasFree = false;
            // A stored void drop from the previous run is discarded here and is not carried into
            // the new run.
            StoredPendingVoidDrop = null;
            LastResetStageInstanceId = 0;
            LastResetStageClearCount = -1;
        }
    }
}
