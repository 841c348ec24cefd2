/*
 * Keeps the local player's roulette counters and the host's per-player roulette state, and applies
 * stage and run resets to both. Nearly every property and helper forwards to
 * RunStateStore.Instance, so this class itself holds only the two minimum-quality queues and a
 * static dictionary of PlayerRouletteState keyed by master id. CheckAndHandleStageTransition,
 * which GetCurrentCost calls before pricing, spots a new stage and runs ResetForNewStage. On the
 * host that method first grants each player's pending award, then resets the player's state and
 * refreshes its stars. Inventory helpers count sale stars and chance dolls by catalog name, with a
 * name-substring scan as fallback, and the host-side Execute methods swap or drop equipment as
 * physical droplets.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Networking;
using RoR2;
using RoR2.UI;
using BepInEx;
using ItemRoulette.Configuration;
using ItemRoulette.Compat;
using ItemRoulette.Hooks;
using ItemRoulette.UI;
using Object = UnityEngine.Object;

namespace ItemRoulette.Core
{
    /// <summary>
    /// Manages state of free rolls, escalating per-stage price, luck boosts, star discounts,
    /// Chance Doll upgrades and server-side per-player roulette state.
    /// </summary>
    public class RouletteManager
    {
        #region Singleton & Properties

        /// <summary>
        /// Created lazily on the first read of Instance. The object keeps no roll counters of its
        /// own, because every counter property reads and writes RunStateStore.Instance, so even a
        /// second RouletteManager would see the same values.
        /// </summary>
        private static RouletteManager _instance;
        /// <summary>
        /// Gets the global singleton instance of the RouletteManager.
        /// </summary>
        public static RouletteManager Instance => _instance ?? (_instance = new RouletteManager());

        /// <summary>
        /// Gets or sets the number of available free rolls.
        /// </summary>
        public int FreeRollsAvailable { get => RunStateStore.Instance.FreeRollsAvailable; internal set => RunStateStore.Instance.FreeRollsAvailable = value; }

        /// <summary>
        /// Gets or sets the number of available free uncommon rolls.
        /// </summary>
        public int FreeUncommonRollsAvailable { get => RunStateStore.Instance.FreeUncommonRollsAvailable; internal set => RunStateStore.Instance.FreeUncommonRollsAvailable = value; }

        /// <summary>
        /// Gets or sets the number of available free boss rolls.
        /// </summary>
        public int FreeBossRollsAvailable { get => RunStateStore.Instance.FreeBossRollsAvailable; internal set => RunStateStore.Instance.FreeBossRollsAvailable = value; }

        /// <summary>
        /// Gets or sets the number of available free legendary rolls.
        /// </summary>
        public int FreeLegendaryRollsAvailable { get => RunStateStore.Instance.FreeLegendaryRollsAvailable; internal set => RunStateStore.Instance.FreeLegendaryRollsAvailable = value; }
        
        /// <summary>
        /// Gets or sets the number of available free void potential rolls.
        /// </summary>
        public int FreeVoidPotentialRollsAvailable { get => RunStateStore.Instance.FreeVoidPotentialRollsAvailable; internal set => RunStateStore.Instance.FreeVoidPotentialRollsAvailable = value; }

        /// <summary>
        /// Gets or sets the number of available free high tier rolls.
        /// </summary>
        public int FreeHighTierRollsAvailable { get => RunStateStore.Instance.FreeHighTierRollsAvailable; internal set => RunStateStore.Instance.FreeHighTierRollsAvailable = value; }

        /// <summary>
        /// Gets or sets the number of available free quality (honor) rolls.
        /// </summary>
        public int FreeQualityRollsAvailable { get => RunStateStore.Instance.FreeQualityRollsAvailable; internal set => RunStateStore.Instance.FreeQualityRollsAvailable = value; }

        /// <summary>
        /// Gets or sets the number of available free equipment rolls.
        /// </summary>
        public int FreeEquipmentRollsAvailable { get => RunStateStore.Instance.FreeEquipmentRollsAvailable; internal set => RunStateStore.Instance.FreeEquipmentRollsAvailable = value; }

        /// <summary>
        /// Gets or sets the number of available free quality equipment rolls.
        /// </summary>
        public int FreeQualityEquipmentRollsAvailable { get => RunStateStore.Instance.FreeQualityEquipmentRollsAvailable; internal set => RunStateStore.Instance.FreeQualityEquipmentRollsAvailable = value; }

        /// <summary>
        /// Gets or sets the number of available free lunar rolls.
        /// </summary>
        public int FreeLunarRollsAvailable { get => RunStateStore.Instance.FreeLunarRollsAvailable; internal set => RunStateStore.Instance.FreeLunarRollsAvailable = value; }

        /// <summary>
        /// Gets or sets the number of pending forced void rolls.
        /// </summary>
        public int PendingVoidRollsAvailable { get => RunStateStore.Instance.PendingVoidRollsAvailable; internal set => RunStateStore.Instance.PendingVoidRollsAvailable = value; }

        /// <summary>
        /// Gets or sets the number of available "Solitude" free rolls.
        /// </summary>
        public int SolitudeRollsAvailable { get => RunStateStore.Instance.SolitudeRollsAvailable; internal set => RunStateStore.Instance.SolitudeRollsAvailable = value; }

        /// <summary>
        /// Gets or sets the rarity multiplier bonus granted by active "Solitude" rolls.
        /// </summary>
        public float SolitudeRarityMultiplierBonus { get => RunStateStore.Instance.SolitudeRarityMultiplierBonus; internal set => RunStateStore.Instance.SolitudeRarityMultiplierBonus = value; }

        /// <summary>
        /// Gets or sets the void potential item entry currently stored for confirmation/rejection.
        /// </summary>
        public RouletteItemEntry StoredPendingVoidDrop { get => RunStateStore.Instance.StoredPendingVoidDrop; set => RunStateStore.Instance.StoredPendingVoidDrop = value; }

        /// <summary>
        /// Gets or sets the number of paid rolls made this stage (used for escalating cost).
        /// </summary>
        public int PaidRollsThisStage { get => RunStateStore.Instance.PaidRollsThisStage; internal set => RunStateStore.Instance.PaidRollsThisStage = value; }

        /// <summary>
        /// Gets or sets the cumulative total number of rolls since the run beginning.
        /// </summary>
        public int TotalRolls { get => RunStateStore.Instance.TotalRolls; internal set => RunStateStore.Instance.TotalRolls = value; }

        /// <summary>
        /// Gets or sets a value indicating whether the last obtained roll was a free roll.
        /// </summary>
        public bool LastSpinWasFree { get => RunStateStore.Instance.LastSpinWasFree; internal set => RunStateStore.Instance.LastSpinWasFree = value; }

        /// <summary>
        /// Gets or sets the number of Mountain Shrine activations this stage (used for free roll bonus).
        /// </summary>
        public int MountainShrinesUsedThisStage { get => RunStateStore.Instance.MountainShrinesUsedThisStage; internal set => RunStateStore.Instance.MountainShrinesUsedThisStage = value; }

        #endregion

        #region Solitude ("Уединение") Buff Helpers

        /// <summary>
        /// Returns true if the given master has the specified item in their inventory.
        /// </summary>
        public static bool HasItemInInventory(CharacterMaster master, ItemIndex itemIndex)
        {
            // A null master, a missing inventory or ItemIndex.None all give false before the
            // inventory is read, so callers may pass the result of a catalog lookup that failed.
            if (master == null || master.inventory == null || itemIndex == ItemIndex.None)
                return false;
            // Uses the effective count, so the check follows whatever GetItemCountEffective
            // reports rather than the raw stack size.
            return master.inventory.GetItemCountEffective(itemIndex) > 0;
        }

        /// <summary>
        /// Finds the ItemIndex of the Solitude item ("Уединение").
        /// Returns ItemIndex.None if not present.
        /// </summary>
        public static ItemIndex GetSolitudeItemIndex()
        {
            // The lookup is by internal catalog name, not by display name, and gives
            // ItemIndex.None when no item with that name is registered.
            return ItemCatalog.FindItemIndex("OnLevelUpFreeUnlock");
        }

        /// <summary>
        /// Returns how many Solitude items the given inventory has.
        /// </summary>
        public static int GetSolitudeCount(Inventory inv)
        {
            if (inv == null) return 0;
            // The index is looked up again on every call instead of being cached, so the result
            // follows the current catalog.
            ItemIndex index = GetSolitudeItemIndex();
            // When the item is not registered the count is 0 rather than a lookup with
            // ItemIndex.None.
            return index == ItemIndex.None ? 0 : inv.GetItemCountEffective(index);
        }

        /// <summary>
        /// Gets whether the next roll from the local queue will be free.
        /// </summary>
        public bool IsNextRollFree
        {
            get
            {
                // True if any of the eleven free counters is positive. PendingVoidRollsAvailable
                // is left out: void confirmation rolls are tracked through IsVoidRollAvailable and
                // DeductVoidRoll, so a pending void roll alone does not make the price 0.
                return FreeHighTierRollsAvailable > 0 || FreeLegendaryRollsAvailable > 0 || FreeBossRollsAvailable > 0 || FreeQualityEquipmentRollsAvailable > 0 || FreeEquipmentRollsAvailable > 0 || FreeLunarRollsAvailable > 0 || FreeVoidPotentialRollsAvailable > 0 || FreeUncommonRollsAvailable > 0 || FreeQualityRollsAvailable > 0 || SolitudeRollsAvailable > 0 || FreeRollsAvailable > 0;
            }
        }

        /// <summary>
        /// Gets whether a void potential confirmation roll is available.
        /// </summary>
        public bool IsVoidRollAvailable => PendingVoidRollsAvailable > 0;

        /// <summary>
        /// Gets the tier category of the active free roll (if any).
        /// </summary>
        public RouletteTierType? ActiveFreeRollTier
        {
            get
            {
                // The order of these checks sets the priority when several free kinds are queued.
                // With one high-tier and three uncommon rolls queued, HighTierPylon is reported
                // until the high-tier counter reaches 0, and only then Uncommon.
                if (FreeHighTierRollsAvailable > 0) return RouletteTierType.HighTierPylon;
                if (FreeLegendaryRollsAvailable > 0) return RouletteTierType.Legendary;
                if (FreeBossRollsAvailable > 0) return RouletteTierType.BossReward;
                if (FreeQualityEquipmentRollsAvailable > 0) return RouletteTierType.QualityEquipment;
                if (FreeEquipmentRollsAvailable > 0) return RouletteTierType.Equipment;
                if (FreeLunarRollsAvailable > 0) return RouletteTierType.Lunar;
                if (FreeVoidPotentialRollsAvailable > 0) return RouletteTierType.VoidPotential;
                if (FreeUncommonRollsAvailable > 0) return RouletteTierType.Uncommon;
                // Null is also returned while plain, quality or Solitude free rolls remain, so
                // null here does not mean the next roll is paid; use IsNextRollFree for that.
                return null;
            }
        }

        /// <summary>
        /// Adds normal free rolls to the local queue.
        /// </summary>
        /// <param name="count">The number of free rolls to add.</param>
        public void AddFreeRolls(int count)
        {
            // Zero and negative counts are ignored, so these Add methods can only raise a counter
            // and never take rolls away.
            if (count > 0) FreeRollsAvailable += count;
        }

        /// <summary>
        /// Adds free uncommon rolls to the local queue.
        /// </summary>
        /// <param name="count">The number of free uncommon rolls to add.</param>
        public void AddFreeUncommonRolls(int count)
        {
            if (count > 0) FreeUncommonRollsAvailable += count;
        }

        /// <summary>
        /// Adds free boss rolls to the local queue.
        /// </summary>
        /// <param name="count">The number of free boss rolls to add.</param>
        public void AddFreeBossRolls(int count)
        {
            if (count > 0) FreeBossRollsAvailable += count;
        }

        /// <summary>
        /// Adds free legendary rolls to the local queue.
        /// </summary>
        /// <param name="count">The number of free legendary rolls to add.</param>
        public void AddFreeLegendaryRolls(int count)
        {
            if (count > 0) FreeLegendaryRollsAvailable += count;
        }

        /// <summary>
        /// Adds free void potential rolls to the local queue.
        /// </summary>
        /// <param name="count">The number of free void potential rolls to add.</param>
        public void AddFreeVoidPotentialRolls(int count)
        {
            if (count > 0) FreeVoidPotentialRollsAvailable += count;
        }

        /// <summary>
        /// Adds free high-tier rolls to the local queue.
        /// </summary>
        /// <param name="count">The number of free high-tier rolls to add.</param>
        public void AddFreeHighTierRolls(int count)
        {
            if (count > 0) FreeHighTierRollsAvailable += count;
        }

        /// <summary>
        /// Adds free quality rolls to the local queue.
        /// </summary>
        /// <param name="count">The number of free quality rolls to add.</param>
        public void AddFreeQualityRolls(int count)
        {
            if (count > 0) FreeQualityRollsAvailable += count;
        }

        /// <summary>
        /// Adds free equipment rolls to the local queue.
        /// </summary>
        /// <param name="count">The number of free equipment rolls to add.</param>
        public void AddFreeEquipmentRolls(int count)
        {
            if (count > 0) FreeEquipmentRollsAvailable += count;
        }

        /// <summary>
        /// Adds free quality equipment rolls to the local queue.
        /// </summary>
        /// <param name="count">The number of free quality equipment rolls to add.</param>
        public void AddFreeQualityEquipmentRolls(int count)
        {
            if (count > 0) FreeQualityEquipmentRollsAvailable += count;
        }

        /// <summary>
        /// Adds free lunar rolls to the local queue.
        /// </summary>
        /// <param name="count">The number of free lunar rolls to add.</param>
        public void AddFreeLunarRolls(int count)
        {
            if (count > 0) FreeLunarRollsAvailable += count;
        }

        /// <summary>
        /// Adds "Solitude" free rolls with a configurable rarity bonus.
        /// </summary>
        /// <param name="count">The number of solitude free rolls.</param>
        /// <param name="rarityBonus">The rarity bonus multiplier provided.</param>
        public void AddSolitudeFreeRolls(int count, float rarityBonus)
        {
            if (count > 0)
            {
                SolitudeRollsAvailable += count;
                // The bonus keeps the largest value ever granted rather than adding up. With a
                // stored 1.5 and a new grant of 1.2 it stays 1.5. Nothing here lowers it when the
                // Solitude rolls run out.
                SolitudeRarityMultiplierBonus = Mathf.Max(SolitudeRarityMultiplierBonus, rarityBonus);
            }
        }

        /// <summary>
        /// Server-side helper: grants solitude free rolls to a specific master.
        /// Updates both ServerState and syncs local UI state if master is local player.
        /// </summary>
        public static void AddSolitudeFreeRollsServer(CharacterMaster master, int count, float rarityBonus)
        {
            // Unlike the local AddSolitudeFreeRolls, this works on the per-player server state
            // looked up by master, and does nothing for a null master or a non-positive count.
            if (master == null || count <= 0) return;
            // Creates and stores a new state the first time this master is seen.
            var state = GetServerState(master);
            state.SolitudeRollsAvailable += count;
            state.SolitudeRarityMultiplierBonus = Mathf.Max(state.SolitudeRarityMultiplierBonus, rarityBonus);
            // If it's the local master, sync the local singleton too
            if (NetworkHelper.IsLocalMaster(master))
            {
                var localState = Instance;
                // The local counters are overwritten with the server values rather than
                // incremented, so after this call the host's own UI shows exactly the server
                // totals.
                localState.SolitudeRollsAvailable = state.SolitudeRollsAvailable;
                localState.SolitudeRarityMultiplierBonus = state.SolitudeRarityMultiplierBonus;
            }
        }

        /// <summary>
        /// Attempts to consume a free quality roll.
        /// </summary>
        /// <returns>True if a free quality roll was consumed successfully.</returns>
        public bool ConsumeFreeQualityRoll()
        {
            // Consumes one quality roll only when one is left, so the counter never drops below 0
            // and false tells the caller that no roll was taken.
            if (FreeQualityRollsAvailable > 0)
            {
                FreeQualityRollsAvailable--;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Adds runtime pending void rolls to the local queue.
        /// </summary>
        /// <param name="count">The number of pending void rolls to add.</param>
        public void AddPendingVoidRolls(int count)
        {
            if (count > 0) PendingVoidRollsAvailable += count;
        }

        /// <summary>
        /// Cancels a pending void choice (declines the offer).
        /// </summary>
        public void CancelPendingVoidChoice()
        {
            // Declining when nothing is pending does nothing, so repeated cancels cannot push the
            // counter below 0.
            if (PendingVoidRollsAvailable > 0)
            {
                PendingVoidRollsAvailable--;
            }
        }
        #endregion

        #region Server Stage Reset Safeguards

        // Server-only tracking flags
        private bool _starsAppliedThisStage { get => RunStateStore.Instance.StarsAppliedThisStage; set => RunStateStore.Instance.StarsAppliedThisStage = value; }
        /// <summary>
        /// Set by AddTeleporterChargedFreeRoll and shared with AddBossDefeatedFreeRoll, so that
        /// only one teleporter award is made per stage. It is presumably cleared in the store's
        /// per-stage reset.
        /// </summary>
        private bool _teleporterChargedThisStage { get => RunStateStore.Instance.TeleporterChargedThisStage; set => RunStateStore.Instance.TeleporterChargedThisStage = value; }
        /// <summary>
        /// 0 means that no stage instance id has been recorded yet, and the stage-change test skips
        /// the instance-id comparison while it is 0.
        /// </summary>
        private int _lastResetStageInstanceId { get => RunStateStore.Instance.LastResetStageInstanceId; set => RunStateStore.Instance.LastResetStageInstanceId = value; }
        /// <summary>
        /// -1 is the sentinel for no reset yet. CheckAndHandleStageTransition treats it as a
        /// transition, so the first call of a run always resets.
        /// </summary>
        private int _lastResetStageClearCount { get => RunStateStore.Instance.LastResetStageClearCount; set => RunStateStore.Instance.LastResetStageClearCount = value; }
        public int PendingFreeRollsNextStage { get => RunStateStore.Instance.PendingFreeRollsNextStage; set => RunStateStore.Instance.PendingFreeRollsNextStage = value; }
        public float ChaosCostPenaltyMultiplier { get => RunStateStore.Instance.ChaosCostPenaltyMultiplier; set => RunStateStore.Instance.ChaosCostPenaltyMultiplier = value; }
        public bool FiftyFiftyActive { get => RunStateStore.Instance.FiftyFiftyActive; set => RunStateStore.Instance.FiftyFiftyActive = value; }
        
        /// <summary>
        /// Returns the store's set as exposed by RunStateStore.
        /// </summary>
        public HashSet<ArtifactIndex> StageTemporaryArtifacts => RunStateStore.Instance.StageTemporaryArtifacts;

        public void ClearStageTemporaryArtifacts()
        {
            RunStateStore.Instance.ClearStageTemporaryArtifacts();
        }

        public bool IsLowGravityActive => RunStateStore.Instance.IsLowGravityActive;
        public float OriginalGravityValue { get => RunStateStore.Instance.OriginalGravityValue; set => RunStateStore.Instance.OriginalGravityValue = value; }

        public void ApplyStageLowGravity(float newGravity)
        {
            RunStateStore.Instance.ApplyStageLowGravity(newGravity);
        }

        public void RestoreStageGravity()
        {
            RunStateStore.Instance.RestoreStageGravity();
        }

        public float GetPlayerTierMultiplier(CharacterMaster master)
        {
            return RunStateStore.Instance.GetPlayerTierMultiplier(master);
        }

        public void SetPlayerTierMultiplier(uint masterNetId, float multiplier)
        {
            RunStateStore.Instance.SetPlayerTierMultiplier(masterNetId, multiplier);
        }

        public void ClearPlayerTierMultipliers()
        {
            RunStateStore.Instance.ClearPlayerTierMultipliers();
        }

        public void GrantSpectralItems(CharacterMaster master, ItemIndex itemIndex, int count)
        {
            RunStateStore.Instance.GrantSpectralItems(master, itemIndex, count);
        }

        public void ClearSpectralItems()
        {
            RunStateStore.Instance.ClearSpectralItems();
        }

        public int GetVoidCurseStacks(CharacterMaster master)
        {
            return RunStateStore.Instance.GetVoidCurseStacks(master);
        }

        public void AddVoidCurseStack(CharacterMaster master)
        {
            RunStateStore.Instance.AddVoidCurseStack(master);
        }

        public void SetVoidCurseStacksClient(uint masterNetIdValue, int stacks)
        {
            RunStateStore.Instance.SetVoidCurseStacksClient(masterNetIdValue, stacks);
        }

        public void ClearVoidCurseStacks()
        {
            RunStateStore.Instance.ClearVoidCurseStacks();
        }

        /// <summary>
        /// Grants temporary items to a player's inventory directly on the server.
        /// </summary>
        public void GrantTemporaryItems(CharacterMaster master, ItemIndex itemIndex, int count, float durationSeconds)
        {
            // Returns early on clients and for masters without an inventory, so the temporary
            // items are only given on the host. durationSeconds is not read in this method.
            if (!NetworkServer.active || master == null || master.inventory == null) return;

            // Grant items directly to server inventory
            master.inventory.GiveItemTemp(itemIndex, count);
            
            // Show a pickup notification for the local master
            try
            {
                // The notification is cosmetic. Any exception in this block is swallowed, so a
                // failed notification never undoes the items already given above.
                PickupIndex pi = PickupCatalog.FindPickupIndex(itemIndex);
                if (pi != PickupIndex.none)
                {
                    RoR2.UniquePickup up = new RoR2.UniquePickup
                    {
                        pickupIndex = pi,
                        decayValue = count
                    };
                    // The popup is only pushed when this master belongs to the local player, so a
                    // remote player's grant shows no pickup notification on the host.
                    if (NetworkHelper.IsLocalMaster(master))
                    {
                        CharacterMasterNotificationQueue.PushPickupNotification(master, up);
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Checks if a new stage has started and resets state if needed.
        /// </summary>
        public void CheckAndHandleStageTransition()
        {
            // With no run active, both markers are put back to their sentinels. The first call of
            // the next run then sees -1 and resets even if its clear count matches the old one.
            if (Run.instance == null)
            {
                _lastResetStageInstanceId = 0;
                _lastResetStageClearCount = -1;
                return;
            }

            int currentClearCount = Run.instance.stageClearCount;
            // GetInstanceID gives a different id for each Stage object, so reloading the same map
            // still yields a new id. 0 stands for no stage loaded.
            int currentStageId = Stage.instance != null ? Stage.instance.GetInstanceID() : 0;

            bool stageTransition = false;
            // Three ways to spot a new stage, in order: no reset recorded yet; the clear count
            // changed, for example from 2 to 3 after leaving a stage; or the count is the same but
            // a different Stage object is live. The last case only applies when both ids are
            // known, that is, not 0.
            if (_lastResetStageClearCount == -1)
            {
                stageTransition = true;
            }
            else if (currentClearCount != _lastResetStageClearCount)
            {
                stageTransition = true;
            }
            else if (currentStageId != 0 && _lastResetStageInstanceId != 0 && currentStageId != _lastResetStageInstanceId)
            {
                stageTransition = true;
            }

            if (stageTransition)
            {
                // The order below matters: drop suppression is reset first, then the roulette
                // counters, and the UI is reset last so it redraws from the already-reset values.
                Debug.Log($"[ItemRoulette] Stage transition detected (clearCount: {_lastResetStageClearCount} -> {currentClearCount}, stageId: {_lastResetStageInstanceId} -> {currentStageId}). Resetting for new stage.");

                // Reset drop suppression state
                DropSuppressionHooks.ResetStageDropState();
                ResetForNewStage();

                // Reset UI
                RouletteUI.Instance?.ResetUI(true);
            }
        }

        /// <summary>
        /// Resets stage-based rolling state (paid rolls, free rolls, stars, choice state).
        /// </summary>
        public void ResetForNewStage()
        {
            // ResetForNewStage can also be called directly, so it repeats its own guard. It
            // returns early only when both the clear count and the stage instance id match what
            // was recorded, and an unknown count (-1) or an unknown stage (0) never matches.
            int currentClearCount = Run.instance != null ? Run.instance.stageClearCount : -1;
            int currentStageId = Stage.instance != null ? Stage.instance.GetInstanceID() : 0;

            if (currentClearCount != -1 && currentClearCount == _lastResetStageClearCount && currentStageId != 0 && currentStageId == _lastResetStageInstanceId)
            {
                return; // Already reset for this stage
            }

            // The clear count is always recorded, even -1. The stage id is only recorded when
            // known, so a reset done before Stage.instance exists keeps the previous id instead of
            // writing 0.
            _lastResetStageClearCount = currentClearCount;
            if (currentStageId != 0)
            {
                _lastResetStageInstanceId = currentStageId;
            }

            // The base free rolls per stage and the reset-cost flag are read from config on every
            // reset, so config changes take effect at the next stage.
            RunStateStore.Instance.ResetForNewStage(ModConfig.FreeRollsPerStageBase.Value, ModConfig.ResetCostOnNewStage.Value);

            // Both queues belong to this object rather than to the store, so they are cleared
            // here; otherwise quality floors queued on one stage would carry over to the next.
            PendingBossMinQualityTiers.Clear();
            PendingGeneralMinQualityTiers.Clear();

            if (NetworkServer.active)
            {
                // ToList takes a snapshot of the keys first, so the dictionary is not enumerated
                // directly while awards are granted and states reset. A pending award is granted
                // before the state reset so that the reset does not discard it first.
                foreach(var key in _serverStates.Keys.ToList())
                {
                    var state = _serverStates[key];
                    if (state.PendingAward != null)
                    {
                        // The dictionary key is used as the lookup id. If no master is found for
                        // that key, no award is granted, and the state is reset anyway.
                        var master = PlayerUtil.FindMaster(key, "", null);
                        if (master != null)
                        {
                            ServerSpinService.GrantPendingAwardServer(master, state);
                        }
                    }
                    state.ResetForNewStage(ModConfig.FreeRollsPerStageBase.Value, ModConfig.ResetCostOnNewStage.Value);
                }
                
                // Stars are refreshed after the per-player reset, so the star count for the new
                // stage is taken from each player's current inventory. Players with no master or
                // inventory are skipped.
                if (PlayerCharacterMasterController.instances != null)
                {
                    foreach (var pcmc in PlayerCharacterMasterController.instances)
                    {
                        if (pcmc != null && pcmc.master != null && pcmc.master.inventory != null)
                        {
                            GetServerState(pcmc.master).UpdateStarsIfPending(pcmc.master);
                        }
                    }
                }
            }

        }

        /// <summary>
        /// Resets all roulette state for a fresh run.
        /// </summary>
        public void ResetForNewRun()
        {
            // Unlike a stage reset, per-player server states are dropped entirely on the host
            // rather than reset one by one. Clients only clear their local store and queues.
            RunStateStore.Instance.ResetForNewRun();

            PendingBossMinQualityTiers.Clear();
            PendingGeneralMinQualityTiers.Clear();

            if (NetworkServer.active)
            {
                ClearServerStates();
            }
        }
        #endregion

        #region Server Authority Logic

        /// <summary>
        /// Updates star discount count for a specific CharacterMaster.
        /// </summary>
        public void UpdateStarsIfPending(CharacterMaster master)
        {
            // Only the host updates anything. On clients this method does nothing, because star
            // discounts live in the server-side per-player state.
            if (master == null) return;

            if (NetworkServer.active)
            {
                // Server-authoritative path
                GetServerState(master).UpdateStarsIfPending(master);
            }
        }

        /// <summary>
        /// Counts sale stars from local inventory (LowerPricedChests + variants + vanilla SaleStar).
        /// </summary>
        public static int GetSaleStarCount(Inventory inventory)
        {
            // The total is the sum of every stack found: base and consumed variants, their Quality
            // tiers and the vanilla item. For example, 2 LowerPricedChests plus 1 consumed gives
            // 3.
            if (inventory == null) return 0;

            int count = 0;

            // LowerPricedChests (Sale Star)
            ItemIndex lowerPricedIdx = ItemCatalog.FindItemIndex("LowerPricedChests");
            if (lowerPricedIdx != ItemIndex.None)
            {
                count += inventory.GetItemCountEffective(lowerPricedIdx);
            }

            // LowerPricedChestsConsumed (sometimes used when chests are purchased)
            ItemIndex consumedIdx = ItemCatalog.FindItemIndex("LowerPricedChestsConsumed");
            if (consumedIdx != ItemIndex.None)
            {
                count += inventory.GetItemCountEffective(consumedIdx);
            }

            // Check Quality variants
            if (QualityCompat.IsQualityLoaded)
            {
                // Walks every QualityTierCompat value from Uncommon to Legendary inclusive. A
                // variant index equal to the base index is skipped so the base stack, already
                // counted above, is not added twice.
                for (QualityTierCompat tier = QualityTierCompat.Uncommon; tier <= QualityTierCompat.Legendary; tier++)
                {
                    if (lowerPricedIdx != ItemIndex.None)
                    {
                        ItemIndex qIdx = QualityCompat.GetItemIndexOfQuality(lowerPricedIdx, tier);
                        if (qIdx != ItemIndex.None && qIdx != lowerPricedIdx)
                            count += inventory.GetItemCountEffective(qIdx);
                    }
                    if (consumedIdx != ItemIndex.None)
                    {
                        ItemIndex qcIdx = QualityCompat.GetItemIndexOfQuality(consumedIdx, tier);
                        if (qcIdx != ItemIndex.None && qcIdx != consumedIdx)
                            count += inventory.GetItemCountEffective(qcIdx);
                    }
                }
            }

            // Vanilla SaleStar
            ItemIndex vanillaIdx = ItemCatalog.FindItemIndex("SaleStar");
            // Added only when SaleStar is a different catalog entry from the two names above, so
            // one item is never counted twice through two names.
            if (vanillaIdx != ItemIndex.None && vanillaIdx != lowerPricedIdx && vanillaIdx != consumedIdx)
            {
                count += inventory.GetItemCountEffective(vanillaIdx);
            }

            // Fallback searching if index search failed
            if (count == 0 && ItemCatalog.itemCount > 0)
            {
                // The full catalog scan runs only when every named lookup gave 0. Any item whose
                // internal name contains either substring, in any case, is counted, so modded
                // variants with longer names are included.
                for (ItemIndex i = 0; (int)i < ItemCatalog.itemCount; i++)
                {
                    ItemDef itemDef = ItemCatalog.GetItemDef(i);
                    if (itemDef != null)
                    {
                        string name = itemDef.name ?? "";
                        if (name.IndexOf("LowerPricedChests", StringComparison.OrdinalIgnoreCase) >= 0 ||
                            name.IndexOf("SaleStar", StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            count += inventory.GetItemCountEffective(i);
                        }
                    }
                }
            }

            return count;
        }

        #endregion

        #region Chance Doll Support

        /// <summary>
        /// Counts the number of "Фигурка шанса" (Chance Doll) or
        /// vanilla "По сюрпризу" (ExtraShrineItem) in the inventory.
        /// </summary>
        public static int GetChanceDollCount(Inventory inventory)
        {
            // The same pattern as the sale-star count: two exact lookups summed, then a substring
            // scan of the whole catalog only if the total is still 0.
            if (inventory == null) return 0;

            int count = 0;

            // ExtraShrineItem (По сюрпризу)
            ItemIndex extraShrineIdx = ItemCatalog.FindItemIndex("ExtraShrineItem");
            if (extraShrineIdx != ItemIndex.None)
            {
                count += inventory.GetItemCountEffective(extraShrineIdx);
            }

            // Chance Doll (Фигурка шанса)
            ItemIndex chanceDollIdx = ItemCatalog.FindItemIndex("ChanceDoll");
            // Skipped when both names resolve to the same index, so one item cannot be counted
            // twice.
            if (chanceDollIdx != ItemIndex.None && chanceDollIdx != extraShrineIdx)
            {
                count += inventory.GetItemCountEffective(chanceDollIdx);
            }

            // Fallback searching if index search failed
            if (count == 0 && ItemCatalog.itemCount > 0)
            {
                for (ItemIndex i = 0; (int)i < ItemCatalog.itemCount; i++)
                {
                    ItemDef itemDef = ItemCatalog.GetItemDef(i);
                    if (itemDef != null)
                    {
                        string name = itemDef.name ?? "";
                        if (name.IndexOf("ExtraShrineItem", StringComparison.OrdinalIgnoreCase) >= 0 ||
                            name.IndexOf("ChanceDoll", StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            count += inventory.GetItemCountEffective(i);
                        }
                    }
                }
            }

            return count;
        }

        /// <summary>
        /// Attempts to upgrade a drop entry one tier (Common to Uncommon, Uncommon to Legendary).
        /// Leaves ChaosEvent and ChaosPolarity untouched.
        /// </summary>
        public bool TryUpgradeWithChanceDoll(CharacterMaster master, ref RouletteItemEntry entry, out string oldItemName, out float chancePercent, out int dollCount)
        {
            // The out values are set before any early return, so on failure callers always see an
            // empty name and 0 for both chance and dolls.
            oldItemName = "";
            chancePercent = 0;
            dollCount = 0;

            // An entry already marked as doll-upgraded is rejected, so each entry can be upgraded
            // at most once. The feature config switch is checked before any inventory work.
            if (!ModConfig.EnableChanceDollSupport.Value || master == null || master.inventory == null || entry == null || entry.UpgradedByChanceDoll) return false;

            // Determine the upgrade target tier
            RouletteTierType upgradeTier;
            // Only two upgrade steps exist: Common goes to Uncommon and Uncommon goes straight to
            // Legendary. Every other tier, including Boss, Lunar and equipment, returns false with
            // the chance still 0.
            if (entry.TierType == RouletteTierType.Common)
            {
                upgradeTier = RouletteTierType.Uncommon;
            }
            else if (entry.TierType == RouletteTierType.Uncommon)
            {
                upgradeTier = RouletteTierType.Legendary;
            }
            else
            {
                return false; // Only Common and Uncommon entries can be upgraded
            }

            dollCount = GetChanceDollCount(master.inventory);
            if (dollCount <= 0) return false;

            // Calculate total upgrade chance: Base + (Stacks - 1) * Stack, capped at 100%
            float baseChance = ModConfig.ChanceDollBaseChancePercent.Value;
            float stackChance = ModConfig.ChanceDollStackChancePercent.Value;
            // The first doll gives the base chance and each extra doll adds the stack chance,
            // clamped to 0–100. With a base of 20 and a stack of 10, three dolls give 20 + 2 × 10
            // = 40 percent.
            chancePercent = Mathf.Clamp(baseChance + ((dollCount - 1) * stackChance), 0f, 100f);

            // Roll for upgrade
            if (UnityEngine.Random.Range(0f, 100f) >= chancePercent)
            {
                // A roll of 40 or more against a 40 percent chance fails, so Random.Range(0, 100)
                // below chancePercent is the success case. On failure chancePercent and dollCount
                // stay set for the caller to report.
                return false;
            }

            // Roll a new item of the next tier
            List<PickupIndex> upgradeList = ItemPoolHelper.GetListForTier(upgradeTier, false);
            // An empty or missing pool for the target tier ends the attempt without changing the
            // entry, even though the chance roll succeeded.
            if (upgradeList == null || upgradeList.Count == 0)
            {
                return false;
            }

            // Preserve the name of the old item for the notification message and ChaosEvent display!
            oldItemName = !string.IsNullOrEmpty(entry.LocalizedName) ? entry.LocalizedName :
                          (entry.PickupDef != null ? Language.GetString(entry.PickupDef.nameToken) : Localization.Get("Предмет", "Item"));

            // Pick uniform random upgrade item
            int upgradeIdx = UnityEngine.Random.Range(0, upgradeList.Count);
            // The int overload of Random.Range excludes its upper bound, so the index always falls
            // inside the list and every item is equally likely.
            RouletteItemEntry newEntry = ItemPoolHelper.CreateEntry(upgradeList[upgradeIdx], upgradeTier);

            // Preserve chaos attributes
            newEntry.ChaosEvent = entry.ChaosEvent;
            newEntry.ChaosPolarity = entry.ChaosPolarity;
            // Setting the flag on the new entry is what makes the guard at the top refuse a second
            // upgrade. The old name is stored so that later display can show what was replaced.
            newEntry.UpgradedByChanceDoll = true;
            newEntry.OriginalNameBeforeDollUpgrade = oldItemName;

            // Replace entry
            entry = newEntry;
            // Because entry is passed by ref, the caller's variable now points to the new entry;
            // the old entry object itself is left unchanged.
            return true;
        }

        #endregion

        #region Free Roll Logic

        /// <summary>
        /// Called when a Mountain Shrine is activated. Increments shrine counter and sends notification.
        /// </summary>
        public void OnMountainShrineActivated()
        {
            // The counter rises before the message is attempted, and the try only covers the chat
            // call, so a failure to send never loses the shrine count. The roll bonus itself is
            // not granted here but later, by AddTeleporterChargedFreeRoll.
            MountainShrinesUsedThisStage++;
            try
            {
                int bonusPerShrine = ModConfig.FreeRollsPerMountainShrine.Value;
                // Only the wording of the message changes with this setting. The count shown is
                // the per-shrine bonus, not the total for all shrines.
                if (ModConfig.MountainShrineGrantsBossRolls.Value)
                {
                    NetworkHelper.SendChatMessage(Localization.Format(
                        "<color=#E5C962>[ItemRoulette] Вызов Горы принят! Полная зарядка портала принесёт +{0} бесплатную крутку Награды Босса (85% Зелёный / 5% Красный / 10% Босс)!</color>",
                        "<color=#E5C962>[ItemRoulette] Mountain Shrine activated! Fully charging the teleporter will award +{0} free Boss Reward spin(s) (85% Green / 5% Red / 10% Boss)!</color>",
                        bonusPerShrine));
                }
                else
                {
                    NetworkHelper.SendChatMessage(Localization.Format(
                        "<color=#E5C962>[ItemRoulette] Вызов Горы принят! Полная зарядка портала принесёт +{0} бесплатную прокрутку рулетки!</color>",
                        "<color=#E5C962>[ItemRoulette] Mountain Shrine activated! Fully charging the teleporter will award +{0} free roulette spin(s)!</color>",
                        bonusPerShrine));
                }
            }
            catch { }
        }

        /// <summary>
        /// Grants free roulette spins when the teleporter is fully charged
        /// (config slider + bonus per Mountain Shrine used). Guarantees one award per stage.
        /// </summary>
        public void AddTeleporterChargedFreeRoll(int mountainShrineCount = 0)
        {
            // The flag is set before the total is computed, so the stage's award is used up even
            // when the configured total is 0.
            if (_teleporterChargedThisStage) return; // Guarantee one award per stage
            _teleporterChargedThisStage = true;

            // Takes the larger of the local shrine counter and the caller's count. With a base of
            // 1, a per-shrine bonus of 1 and shrines = 2, totalFree = 1 + 2 = 3.
            int shrines = Mathf.Max(MountainShrinesUsedThisStage, mountainShrineCount);
            int baseFree = ModConfig.FreeRollsOnTeleporterCharged.Value;
            int bonusFree = shrines * ModConfig.FreeRollsPerMountainShrine.Value;
            int totalFree = baseFree + bonusFree;

            if (totalFree > 0)
            {
                // When MountainShrineGrantsBossRolls is set, the shrine bonus goes into the boss
                // free-roll counter and only the base award into the plain counter.
                if (ModConfig.MountainShrineGrantsBossRolls.Value)
                {
                    FreeRollsAvailable += baseFree;
                    FreeBossRollsAvailable += bonusFree;
                }
                else
                {
                    FreeRollsAvailable += totalFree;
                }
                try
                {
                    // The breakdown text is only appended when shrines added a bonus; a base-only
                    // award shows just the total.
                    string bonusText = bonusFree > 0 ? 
                        Localization.Format(" (Портал: +{0}, Тотем Горы x{1}: +{2})", " (Teleporter: +{0}, Mountain Shrine x{1}: +{2})", baseFree, shrines, bonusFree) : 
                        "";
                    NetworkHelper.SendChatMessage(Localization.Format(
                        "<color=#FFE853>[ItemRoulette] Портал полностью заряжен! Получено бесплатных прокруток: +{0}!{1}</color>",
                        "<color=#FFE853>[ItemRoulette] Teleporter fully charged! Free roulette spins awarded: +{0}!{1}</color>", 
                        totalFree, bonusText));
                }
                catch { }
            }
        }

        /// <summary>
        /// Grants free roulette spins when the last teleporter boss is defeated
        /// (config slider + bonus per Mountain Shrine used). Guarantees one award per stage.
        /// </summary>
        public void AddBossDefeatedFreeRoll(int mountainShrineCount = 0)
        {
            // Forwards to the teleporter award and shares its per-stage flag, so whichever of the
            // two events comes first pays out and the other does nothing for the rest of that
            // stage.
            AddTeleporterChargedFreeRoll(mountainShrineCount);
        }
        #endregion

        #region Server State Management

        /// <summary>
        /// Static, so it is shared by every RouletteManager and lives outside RunStateStore. It is
        /// only emptied by ClearServerStates, which ResetForNewRun calls on the host.
        /// </summary>
        private static readonly Dictionary<uint, PlayerRouletteState> _serverStates = new Dictionary<uint, PlayerRouletteState>();

        /// <summary>
        /// Gets the PlayerRouletteState for a specific CharacterMaster.
        /// </summary>
        public static PlayerRouletteState GetServerState(CharacterMaster master)
        {
            // A null master gets a new state that is not stored, so any change made to it is not
            // kept.
            if (master == null) return new PlayerRouletteState();
            // The key is the network id when it is non-zero, and otherwise the Unity instance id
            // cast to uint. A negative instance id therefore maps to a large uint key rather than
            // clashing with small network ids.
            uint id = (uint)(master.netId.Value != 0 ? (int)master.netId.Value : master.GetInstanceID());
            if (!_serverStates.TryGetValue(id, out var state))
            {
                state = new PlayerRouletteState();
                _serverStates[id] = state;
            }
            return state;
        }

        /// <summary>
        /// Clears all server player states.
        /// </summary>
        public static void ClearServerStates()
        {
            // Afterwards the next GetServerState call for any master creates a fresh state with
            // default values.
            _serverStates.Clear();
        }

        /// <summary>
        /// Server-side logic for granting free rolls to all players.
        /// </summary>
        public static void AddFreeRollsToAllServer(int count)
        {
            // Grants the same count to every player master that exists. Unlike the local Add
            // methods, the count is added as given, without a positive check.
            if (PlayerCharacterMasterController.instances != null)
            {
                foreach (var pcmc in PlayerCharacterMasterController.instances)
                {
                    if (pcmc != null && pcmc.master != null)
                    {
                        var state = GetServerState(pcmc.master);
                        state.FreeRollsAvailable += count;
                    }
                }
            }
        }

        /// <summary>
        /// Server-side logic to grant targeted free rolls to a specific player.
        /// </summary>
        public static void AddTargetedFreeRollServer(CharacterMaster master, ClientEventKind kind, int count, float value = 0f)
        {
            // Every case adds to the per-player server state only; the local counters are not
            // touched here.
            var state = GetServerState(master);
            switch (kind)
            {
                case ClientEventKind.FreeRoll:
                    state.FreeRollsAvailable += count;
                    // For these kinds, value doubles as a minimum quality tier: it is truncated to
                    // an int and queued once per granted roll, so 2.7 queues tier 2. With the
                    // default of 0 a tier-0 entry is queued for each roll, and only a negative
                    // value skips queuing.
                    if (value >= 0f) 
                    {
                        for (int i = 0; i < count; i++)
                            state.PendingGeneralMinQualityTiers.Enqueue((QualityTierCompat)(int)value);
                    }
                    break;
                case ClientEventKind.FreeLegendary:
                    state.FreeLegendaryRollsAvailable += count;
                    if (value >= 0f) 
                    {
                        for (int i = 0; i < count; i++)
                            state.PendingGeneralMinQualityTiers.Enqueue((QualityTierCompat)(int)value);
                    }
                    break;
                case ClientEventKind.FreeQuality:
                    state.FreeQualityRollsAvailable += count;
                    if (value >= 0f) 
                    {
                        for (int i = 0; i < count; i++)
                            state.PendingGeneralMinQualityTiers.Enqueue((QualityTierCompat)(int)value);
                    }
                    break;
                case ClientEventKind.FreeHighTier:
                    state.FreeHighTierRollsAvailable += count;
                    break;
                case ClientEventKind.FreeUncommon:
                    state.FreeUncommonRollsAvailable += count;
                    break;
                case ClientEventKind.FreeBoss:
                    state.FreeBossRollsAvailable += count;
                    // Boss rolls queue their tier floor in the separate boss queue, so boss and
                    // general floors are consumed independently.
                    if (value >= 0f) 
                    {
                        for (int i = 0; i < count; i++)
                            state.PendingBossMinQualityTiers.Enqueue((QualityTierCompat)(int)value);
                    }
                    break;
                case ClientEventKind.FreeEquipment:
                    state.FreeEquipmentRollsAvailable += count;
                    break;
                case ClientEventKind.FreeQualityEquipment:
                    state.FreeQualityEquipmentRollsAvailable += count;
                    break;
                case ClientEventKind.FreeLunar:
                    state.FreeLunarRollsAvailable += count;
                    break;
                case ClientEventKind.SolitudeFreeRoll:
                    state.SolitudeRollsAvailable += count;
                    // For Solitude, value is the rarity bonus instead of a quality tier, and it
                    // keeps the maximum the same way AddSolitudeFreeRollsServer does.
                    state.SolitudeRarityMultiplierBonus = Mathf.Max(state.SolitudeRarityMultiplierBonus, value);
                    break;
                case ClientEventKind.AurelioniteMax:
                    // A fixed bundle: count and value are ignored, and every call gives one
                    // legendary and two void potential rolls.
                    state.FreeLegendaryRollsAvailable += 1;
                    state.FreeVoidPotentialRollsAvailable += 2;
                    break;
                case ClientEventKind.VoidChoice:
                    state.PendingVoidRollsAvailable += count;
                    break;
                case ClientEventKind.FreeVoidPotential:
                    state.FreeVoidPotentialRollsAvailable += count;
                    break;
            }
        }

        #endregion

        #region Pricing & Cost

        /// <summary>
        /// Calculates the escalating roll cost in fragments.
        /// </summary>
        public static int CalculateCost(int paidRollsThisStage, float chaosPenaltyMultiplier)
        {
            // Static pass-through, so the cost for any roll count can be computed without reading
            // the current state.
            return RoulettePricing.CalculateCost(paidRollsThisStage, chaosPenaltyMultiplier);
        }

        /// <summary>
        /// Gets the current cost of a roll.
        /// </summary>
        public int GetCurrentCost()
        {
            // The stage check runs first so that a paid-roll count left from the previous stage is
            // reset before it is priced. Any queued free roll of any kind makes the price 0.
            CheckAndHandleStageTransition();
            if (IsNextRollFree) return 0;
            return RoulettePricing.CalculateCost(PaidRollsThisStage, ChaosCostPenaltyMultiplier);
        }

        /// <summary>
        /// Checks if the local player can afford a roll.
        /// </summary>
        public bool CanAfford(CharacterMaster master)
        {
            if (IsNextRollFree) return true;
            // GetCurrentCost checks IsNextRollFree again and performs the stage check, so the
            // affordability test uses the same price that the UI would show.
            return RoulettePricing.CanAfford(master, GetCurrentCost());
        }

        /// <summary>
        /// Deducts a void potential roll on the client.
        /// </summary>
        public bool DeductVoidRoll()
        {
            if (PendingVoidRollsAvailable > 0)
            {
                // A void roll is always marked free and counted in TotalRolls, but leaves
                // PaidRollsThisStage alone, so it does not raise the escalating cost.
                PendingVoidRollsAvailable--;
                TotalRolls++;
                LastSpinWasFree = true;
                return true;
            }
            return false;
        }

        #endregion

        #region Server Execution

        /// <summary>
        /// Executes the grant of equipment on the host server, dropping the previous one as a droplet.
        /// </summary>
        public static void ExecuteGrantEquipmentServer(CharacterMaster master, EquipmentIndex newEquipment)
        {
            // Nothing happens for a missing master or inventory or for EquipmentIndex.None, so the
            // old equipment is only dropped when a real replacement is set.
            if (master == null || master.inventory == null || newEquipment == EquipmentIndex.None) return;

            CharacterBody body = master.GetBody();
            EquipmentIndex oldEquipment = PlayerUtil.GetStoredEquipmentIndex(master.inventory);

            if (oldEquipment != EquipmentIndex.None)
            {
                PickupIndex pickupIndex = PickupCatalog.FindPickupIndex(oldEquipment);
                if (pickupIndex != PickupIndex.none)
                {
                    // The drop point falls back in order: 1.5 units above the body's core, then
                    // above the death position when that is not the zero vector, then above the
                    // master's own transform.
                    Vector3 spawnPosition = body != null 
                        ? body.corePosition + Vector3.up * 1.5f 
                        : (master.deathFootPosition != Vector3.zero ? master.deathFootPosition + Vector3.up * 1.5f : master.transform.position + Vector3.up * 1.5f);

                    // With a body, the droplet is thrown up 5 and 3 forward along the body's
                    // facing so it lands in front of the player; without one it only goes straight
                    // up.
                    Vector3 launchVelocity = body != null
                        ? Vector3.up * 5f + body.transform.forward * 3f
                        : Vector3.up * 5f;

                    PickupDropletController.CreatePickupDroplet(
                        new GenericPickupController.CreatePickupInfo
                        {
                            pickup = new UniquePickup { pickupIndex = pickupIndex }
                        },
                        spawnPosition,
                        launchVelocity
                    );
                }
            }

            // The old equipment is dropped before the new one is written, and the new index goes
            // into the currently active slot. The location is passed by ref as SetEquipmentIndex
            // requires.
            var location = master.inventory.activeEquipmentLocation;
            master.inventory.SetEquipmentIndex(newEquipment, ref location);
        }

        /// <summary>
        /// Executes the drop of an equipment pickup as a physical droplet on the ground.
        /// </summary>
        public static void ExecuteDropEquipmentToGroundServer(CharacterMaster master, PickupIndex pickupIndex)
        {
            // Only drops a droplet; it never changes the inventory, so the caller decides whether
            // the pickup also leaves the player.
            if (master == null || pickupIndex == PickupIndex.none) return;

            CharacterBody body = master.GetBody();
            // Uses the same position fallbacks and launch velocity as ExecuteGrantEquipmentServer,
            // so dropped and swapped equipment appear in the same place.
            Vector3 spawnPosition = body != null 
                ? body.corePosition + Vector3.up * 1.5f 
                : (master.deathFootPosition != Vector3.zero ? master.deathFootPosition + Vector3.up * 1.5f : master.transform.position + Vector3.up * 1.5f);

            Vector3 launchVelocity = body != null
                ? Vector3.up * 5f + body.transform.forward * 3f
                : Vector3.up * 5f;

            PickupDropletController.CreatePickupDroplet(
                new GenericPickupController.CreatePickupInfo
                {
                    pickup = new UniquePickup { pickupIndex = pickupIndex }
                },
                spawnPosition,
                launchVelocity
            );
        }

        #endregion

        /// <summary>
        /// Gets the queue of minimum quality tiers for pending boss rolls.
        /// </summary>
        public System.Collections.Generic.Queue<ItemRoulette.Compat.QualityTierCompat> PendingBossMinQualityTiers { get; } = new System.Collections.Generic.Queue<ItemRoulette.Compat.QualityTierCompat>();

        /// <summary>
        /// Gets the queue of minimum quality tiers for pending general rolls.
        /// </summary>
        public System.Collections.Generic.Queue<ItemRoulette.Compat.QualityTierCompat> PendingGeneralMinQualityTiers { get; } = new System.Collections.Generic.Queue<ItemRoulette.Compat.QualityTierCompat>();
    }
}
