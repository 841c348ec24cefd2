/*
 * Holds the roulette's per-run and per-stage state in one shared instance: free-spin counters by
 * kind, the paid spin count, penalty and stage flags, and stage-scoped effects it can undo itself,
 * namely temporary artifacts, changed gravity, rented items, per-player multipliers and curse
 * stacks. ResetForNewStage undoes those effects and rolls the counters over, and ResetForNewRun
 * calls it and then zeroes the run-wide counters.
 */
using ItemRoulette.Hooks;
using System;
using System.Collections.Generic;
using System.Linq;
using R2API;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace ItemRoulette.Core
{
    public class RunStateStore
    {
        private static RunStateStore _instance;

        /// <summary>
        /// Created on first access and kept afterwards, so the state survives between runs until
        /// ResetForNewRun clears it.
        /// </summary>
        public static RunStateStore Instance => _instance ?? (_instance = new RunStateStore());

        public int FreeRollsAvailable { get; set; }
        public int FreeUncommonRollsAvailable { get; set; }
        public int FreeBossRollsAvailable { get; set; }
        public int FreeLegendaryRollsAvailable { get; set; }
        public int FreeVoidPotentialRollsAvailable { get; set; }
        public int FreeHighTierRollsAvailable { get; set; }
        public int FreeQualityRollsAvailable { get; set; }
        public int FreeEquipmentRollsAvailable { get; set; }
        public int FreeQualityEquipmentRollsAvailable { get; set; }
        public int FreeLunarRollsAvailable { get; set; }
        public int PendingVoidRollsAvailable { get; set; }
        public int SolitudeRollsAvailable { get; set; }
        public float SolitudeRarityMultiplierBonus { get; set; }
        public int PendingFreeRollsNextStage { get; set; }
        public int PaidRollsThisStage { get; set; }
        public int TotalRolls { get; set; }
        public bool LastSpinWasFree { get; set; }

        public RouletteItemEntry StoredPendingVoidDrop { get; set; }
        public float ChaosCostPenaltyMultiplier { get; set; }
        public bool FiftyFiftyActive { get; set; }

        public bool IsLowGravityActive { get; private set; }
        public int MountainShrinesUsedThisStage { get; set; }
        public bool StarsAppliedThisStage { get; set; }
        public bool TeleporterChargedThisStage { get; set; }
        public float OriginalGravityValue { get; set; } = -30f;
        private readonly Dictionary<uint, float> _playerTierMultipliers = new Dictionary<uint, float>();
        /// <summary>
        /// Records every rented grant so that ClearSpectralItems can take back exactly those
        /// counts.
        /// </summary>
        private readonly List<(CharacterMaster master, ItemIndex itemIndex, int count)> _spectralItems = new List<(CharacterMaster master, ItemIndex itemIndex, int count)>();
        /// <summary>
        /// Curse stacks per master net id; a master with no entry of its own has none.
        /// </summary>
        private readonly Dictionary<uint, int> _playerVoidCurseStacks = new Dictionary<uint, int>();
        public readonly HashSet<ArtifactIndex> StageTemporaryArtifacts = new HashSet<ArtifactIndex>();

        /// <summary>
        /// Artifacts are disabled only on the server, but the set is emptied in the finally block
        /// even on a client or after an exception, so the same artifacts are never processed again
        /// next stage.
        /// </summary>
        public void ClearStageTemporaryArtifacts()
        {
            if (StageTemporaryArtifacts.Count == 0)
                return;

            try
            {
                if (RunArtifactManager.instance != null)
                {
                    foreach (var artifact in StageTemporaryArtifacts)
                    {
                        var artifactDef = ArtifactCatalog.GetArtifactDef(artifact);
                        if (artifactDef != null && UnityEngine.Networking.NetworkServer.active)
                        { RunArtifactManager.instance.SetArtifactEnabledServer(artifactDef, false); }
                    }
                }
            }
            catch (Exception ex)
            {
                Debug.LogWarning($"[ItemRoulette] Exception clearing stage temporary artifacts: {ex}");
            }
            finally
            {
                StageTemporaryArtifacts.Clear();
            }
        }

        /// <summary>
        /// Only the first call records the current gravity, so repeated calls within a stage change
        /// the strength without losing the value to restore.
        /// </summary>
        public void ApplyStageLowGravity(float newGravity)
        {
            if (!IsLowGravityActive)
            {
                OriginalGravityValue = Physics.gravity.y;
                IsLowGravityActive = true;
            }
            Physics.gravity = new Vector3(0, newGravity, 0);
        }

        public void RestoreStageGravity()
        {
            if (IsLowGravityActive)
            {
                IsLowGravityActive = false;
                // A stored 0 would mean no gravity at all, so it falls back to the run's base
                // gravity, or to -30 outside a run.
                float fallback = OriginalGravityValue != 0f ? OriginalGravityValue : (Run.instance != null ? Run.baseGravity : -30f);
                Physics.gravity = new Vector3(0, fallback, 0);
            }
        }
        public int LastResetStageInstanceId { get; set; }
        public int LastResetStageClearCount { get; set; } = -1;

        public float GetPlayerTierMultiplier(CharacterMaster master)
        {
            if (master == null) return 1f;
            // A master without a network id falls back to its instance id, cast through int to
            // uint, so a negative instance id wraps to a large key; masters with no stored entry
            // get 1.
            uint key = (uint)(master.netId.Value != 0 ? (int)master.netId.Value : master.GetInstanceID());
            return _playerTierMultipliers.TryGetValue(key, out var mult) ? mult : 1f;
        }

        public void SetPlayerTierMultiplier(uint masterNetId, float multiplier)
        {
            // Values below 0.05 are raised to 0.05, so a stored multiplier is never zero or
            // negative.
            _playerTierMultipliers[masterNetId] = Mathf.Max(0.05f, multiplier);
        }

        public void ClearPlayerTierMultipliers()
        {
            _playerTierMultipliers.Clear();
        }

        /// <summary>
        /// Runs only on the server: it gives the items as rentals, records the grant, and shows a
        /// rental pickup notification only for this machine's own master. Errors while building the
        /// notification are swallowed, so the grant itself stands.
        /// </summary>
        public void GrantSpectralItems(CharacterMaster master, ItemIndex itemIndex, int count)
        {
            if (!NetworkServer.active || master == null || master.inventory == null)
                return;

            master.inventory.GiveItemRented(itemIndex, count);
            _spectralItems.Add((master, itemIndex, count));

            try
            {
                var pickupIndex = PickupCatalog.FindPickupIndex(itemIndex);
                if (pickupIndex != PickupIndex.none)
                {
                    var uniquePickup = new UniquePickup
                    {
                        pickupIndex = pickupIndex,
                        isRental = true
                    };

                    if (NetworkHelper.IsLocalMaster(master))
                    {
                        CharacterMasterNotificationQueue.PushPickupNotification(master, uniquePickup);
                    }
                }
            }
            catch { }
        }

        public void ClearSpectralItems()
        {
            if (!NetworkServer.active)
            {
                _spectralItems.Clear();
                return;
            }

            // Each grant is removed with its own recorded count, skipping masters that are gone or
            // hold no rented copies. Clients only forget the list, since they never grant
            // anything.
            foreach (var (master, itemIndex, count) in _spectralItems)
            {
                if (master != null && master.inventory != null && master.inventory.GetItemCountRented(itemIndex) > 0)
                {
                    master.inventory.RemoveItemRented(itemIndex, count);
                }
            }
            _spectralItems.Clear();
        }

        public int GetVoidCurseStacks(CharacterMaster master)
        {
            if (master == null) return 0;
            uint mKey = master.netId.Value;
            if (mKey != 0 && _playerVoidCurseStacks.TryGetValue(mKey, out int stacks))
                return stacks;

            return 0;
        }

        public void AddVoidCurseStack(CharacterMaster master)
        {
            if (master == null) return;
            int current = GetVoidCurseStacks(master);
            uint mKey = master.netId.Value;
            _playerVoidCurseStacks[mKey] = current + 1;
        }

        public void SetVoidCurseStacksClient(uint masterNetIdValue, int stacks)
        {
            _playerVoidCurseStacks[masterNetIdValue] = stacks;
        }

        public void ClearVoidCurseStacks()
        {
            // On the server, each player with a body loses the PermanentCurse buffs that
            // CursePenaltyHooks.CalculateCurseBuffs derives from their stacks, never going below
            // zero. This has to happen before the map is cleared below, because the stacks are
            // read from it.
            if (NetworkServer.active && PlayerCharacterMasterController.instances != null && RoR2Content.Buffs.PermanentCurse != null)
            {
                foreach (var controller in PlayerCharacterMasterController.instances)
                {
                    if (controller != null && controller.master != null)
                    {
                        var body = controller.master.GetBody();
                        if (body != null)
                        {
                            int stacks = GetVoidCurseStacks(controller.master);
                            if (stacks > 0)
                            {
                                int buffCount = CursePenaltyHooks.CalculateCurseBuffs(stacks);
                                int currentCount = body.GetBuffCount(RoR2Content.Buffs.PermanentCurse);
                                body.SetBuffCount(RoR2Content.Buffs.PermanentCurse.buffIndex, Mathf.Max(0, currentCount - buffCount));
                            }
                        }
                    }
                }
            }
            _playerVoidCurseStacks.Clear();
        }

        public void ResetForNewStage(int freeRollsPerStageBase = 0, bool resetCost = true)
        {
            // The clear calls come first so that the last stage's effects are undone before the
            // counters change.
            ClearStageTemporaryArtifacts();
            RestoreStageGravity();
            ClearSpectralItems();
            ClearPlayerTierMultipliers();
            ClearVoidCurseStacks();

            // Passing false keeps PaidRollsThisStage, so spin prices keep climbing into the next
            // stage.
            if (resetCost)
            {
                PaidRollsThisStage = 0;
            }

            // Free spins add up instead of being replaced: 1 left over, a base of 2 and 1 pending
            // gives 4, and the pending count is then used up.
            FreeRollsAvailable += freeRollsPerStageBase + PendingFreeRollsNextStage;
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
            // The stage reset undoes the stage effects but also adds pending free spins, which the
            // lines below zero again, so nothing carries into the new run.
            ResetForNewStage(0, true);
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
            StoredPendingVoidDrop = null;

            LastResetStageInstanceId = 0;
            LastResetStageClearCount = -1;
        }
    }
}
