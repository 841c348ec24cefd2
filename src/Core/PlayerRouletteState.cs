/*
 * Holds one player's roulette bookkeeping: free-spin counters per tier, paid and total spin
 * counts, per-stage flags, queued minimum quality tiers, and the state of an open void decision
 * and pending award. IsNextRollFree and GetActiveFreeRollTier read the free-spin counters, and
 * DeductFirstFreeRoll consumes them in the same priority order, so a tier reported before a spin
 * is the one deducted after it. ResetForNewStage must run at each stage start: it folds base and
 * pending spins into FreeRollsAvailable and settles an unresolved void decision. ResetForNewRun
 * returns the counters to zero.
 */
using System.Collections.Generic;
using RoR2;
using UnityEngine;

namespace ItemRoulette.Core
{
    /// <summary>
    /// Состояние рулетки для одного игрока.
    /// </summary>
    public class PlayerRouletteState
    {
        /// <summary>
        /// Generic free spins; ResetForNewStage adds the stage base spins and
        /// PendingFreeRollsNextStage to this counter.
        /// </summary>
        public int FreeRollsAvailable;
        public int FreeUncommonRollsAvailable;
        public int FreeBossRollsAvailable;
        public int FreeLegendaryRollsAvailable;
        public int FreeVoidPotentialRollsAvailable;
        public int FreeHighTierRollsAvailable;
        public int FreeQualityRollsAvailable;
        public int FreeEquipmentRollsAvailable;
        public int FreeQualityEquipmentRollsAvailable;
        public int FreeLunarRollsAvailable;
        /// <summary>
        /// Counts void spins owed; ResetForNewStage adds one when a stage ends during a void
        /// decision whose entry is neither equipment nor a lunar item.
        /// </summary>
        public int PendingVoidRollsAvailable;
        public int SolitudeRollsAvailable;
        /// <summary>
        /// Bonus tied to the solitude spins; DeductFirstFreeRoll zeroes it when the last solitude
        /// spin is spent.
        /// </summary>
        public float SolitudeRarityMultiplierBonus;

        public int PaidRollsThisStage;
        public int TotalRolls;
        /// <summary>
        /// Free spins carried into the next stage; ResetForNewStage adds them to FreeRollsAvailable
        /// and then zeroes this counter.
        /// </summary>
        public int PendingFreeRollsNextStage;
        public float ChaosCostPenaltyMultiplier;
        public bool FiftyFiftyActive;
        /// <summary>
        /// Guards UpdateStarsIfPending so sale stars are counted once per stage; both resets clear
        /// it.
        /// </summary>
        public bool StarsAppliedThisStage;
        public bool LastSpinWasFree;

        public bool IsNextRollFree
        {
            // True when any free counter above zero exists, solitude included. This also covers
            // quality, solitude and generic spins, for which GetActiveFreeRollTier returns null,
            // so a null tier together with true here means a free spin without a forced tier.
            get
            {
                return FreeHighTierRollsAvailable > 0 ||
                       FreeLegendaryRollsAvailable > 0 ||
                       FreeBossRollsAvailable > 0 ||
                       FreeQualityEquipmentRollsAvailable > 0 ||
                       FreeEquipmentRollsAvailable > 0 ||
                       FreeLunarRollsAvailable > 0 ||
                       FreeVoidPotentialRollsAvailable > 0 ||
                       FreeUncommonRollsAvailable > 0 ||
                       FreeQualityRollsAvailable > 0 ||
                       SolitudeRollsAvailable > 0 ||
                       FreeRollsAvailable > 0;
            }
        }

        /// <summary>
        /// Возвращает приоритетный тип бесплатного/скидочного спина, который будет использован
        /// при следующем нажатии. Если есть забронированные Uncommon/Boss/Legendary/etc — возвращает его,
        /// иначе — null.
        /// </summary>
        public RouletteTierType? GetActiveFreeRollTier()
        {
            // Приоритет бесплатных/скидочных спинов:
            // Высший уровень -> Легендарка -> Босс -> Качество/Эквип -> Эквип -> Древность -> Умоляющий взор -> Необычный
            if (FreeHighTierRollsAvailable > 0) return RouletteTierType.HighTierPylon;
            if (FreeLegendaryRollsAvailable > 0) return RouletteTierType.Legendary;
            if (FreeBossRollsAvailable > 0) return RouletteTierType.BossReward;
            if (FreeQualityEquipmentRollsAvailable > 0) return RouletteTierType.QualityEquipment;
            if (FreeEquipmentRollsAvailable > 0) return RouletteTierType.Equipment;
            if (FreeLunarRollsAvailable > 0) return RouletteTierType.Lunar;
            if (FreeVoidPotentialRollsAvailable > 0) return RouletteTierType.VoidPotential;
            if (FreeUncommonRollsAvailable > 0) return RouletteTierType.Uncommon;
            // Null here also covers quality, solitude and generic free spins; IsNextRollFree is
            // what tells whether the spin is free.
            return null;
        }

        /// <summary>
        /// Spends one free spin from the first non-zero counter, in the order of
        /// GetActiveFreeRollTier, then solitude, quality and generic spins. Example: with one Boss
        /// spin and two generic spins, the Boss counter drops to zero and the generic count stays
        /// at two. When every counter is zero, it changes nothing.
        /// </summary>
        public void DeductFirstFreeRoll()
        {
            if (FreeHighTierRollsAvailable > 0) FreeHighTierRollsAvailable--;
            else if (FreeLegendaryRollsAvailable > 0) FreeLegendaryRollsAvailable--;
            else if (FreeBossRollsAvailable > 0) FreeBossRollsAvailable--;
            else if (FreeQualityEquipmentRollsAvailable > 0) FreeQualityEquipmentRollsAvailable--;
            else if (FreeEquipmentRollsAvailable > 0) FreeEquipmentRollsAvailable--;
            else if (FreeLunarRollsAvailable > 0) FreeLunarRollsAvailable--;
            else if (FreeVoidPotentialRollsAvailable > 0) FreeVoidPotentialRollsAvailable--;
            else if (FreeUncommonRollsAvailable > 0) FreeUncommonRollsAvailable--;
            else if (SolitudeRollsAvailable > 0)
            {
                SolitudeRollsAvailable--;
                // The bonus lasts only while solitude spins remain: going from 1 to 0 resets it to
                // zero.
                if (SolitudeRollsAvailable <= 0) SolitudeRarityMultiplierBonus = 0f;
            }
            else if (FreeQualityRollsAvailable > 0) FreeQualityRollsAvailable--;
            else if (FreeRollsAvailable > 0) FreeRollsAvailable--;
        }

        /// <summary>
        /// Takes a quality spin directly, outside the priority order of DeductFirstFreeRoll; when
        /// none are left it returns false and changes nothing.
        /// </summary>
        public bool ConsumeFreeQualityRoll()
        {
            if (FreeQualityRollsAvailable > 0)
            {
                FreeQualityRollsAvailable--;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Ленивый перерасчёт звёзд скидок за этап.
        /// </summary>
        public void UpdateStarsIfPending(CharacterMaster master)
        {
            // When the sale-star rework option is on, this per-stage grant is skipped and the
            // stage flag stays unset.
            if (ItemRoulette.Configuration.ModConfig.EnableSaleStarRework.Value)
            {
                return;
            }
            if (StarsAppliedThisStage || master == null || master.inventory == null) return;
            int starCount = RouletteManager.GetSaleStarCount(master.inventory);
            if (starCount <= 0) return;

            // The flag is set before the granted count is checked, so a per-star setting of zero
            // still marks the stage as handled and later calls return early.
            StarsAppliedThisStage = true;
            // Example: 2 stars with 3 free spins per star gives 6.
            int grantedRolls = starCount * ItemRoulette.Configuration.ModConfig.FreeRollsPerSaleStar.Value;
            if (grantedRolls <= 0) return;

            try
            {
                // The identifier is URI-escaped so it can sit inside the colon-separated tag;
                // FindMaster unescapes names when matching. No counter changes here; the granted
                // count travels in the tagged broadcast text.
                string id = System.Uri.EscapeDataString(PlayerUtil.GetMasterIdentifier(master));
                string displayName = PlayerUtil.GetMasterDisplayName(master);
                ServerEvents.Broadcast(Localization.Format("<color=#8CE6FF>[ItemRoulette:FreeRoll:{0}:{1}] {2} — Звезда скидок ({3} шт.): получено +{1} бесплатных прокруток рулетки на этапе!</color>", "<color=#8CE6FF>[ItemRoulette:FreeRoll:{0}:{1}] {2} — Sale Star (x{3}): granted +{1} free roulette spins for this stage!</color>", id, grantedRolls, displayName, starCount), null);
            }
            catch (System.Exception ex)
            {
                // A failure while building or sending the message is logged and swallowed, and the
                // stage flag stays set.
                UnityEngine.Debug.LogWarning($"[ItemRoulette] Exception in UpdateStarsIfPending: {ex}");
            }
        }

        /// <summary>
        /// Сброс на старте этапа. resetCost — нужно ли обнулить PaidRollsThisStage (обычно true).
        /// </summary>
        public void ResetForNewStage(int stageBaseFreeRolls, bool resetCost)
        {
            // PaidRollsThisStage keeps its value when resetCost is false.
            if (resetCost) PaidRollsThisStage = 0;

            // Example: 3 unspent generic spins, a stage base of 2 and 1 pending gives 6. Unspent
            // generic spins carry over, and the per-tier counters are not touched here.
            FreeRollsAvailable += stageBaseFreeRolls + PendingFreeRollsNextStage;
            PendingFreeRollsNextStage = 0;
            PendingBossMinQualityTiers.Clear();
            PendingGeneralMinQualityTiers.Clear();
            ChaosCostPenaltyMultiplier = 0f;
            FiftyFiftyActive = false;
            CurrentDecisionIsLunarVoid = false;
            StarsAppliedThisStage = false;
            LastSpinWasFree = false;

            // Если закончили этап, не сделав выбор по лут-луп
            if (InVoidDecision && PendingVoidEntry != null)
            {
                // A void decision left open at stage end is refunded as one free spin of matching
                // kind: equipment entries give an equipment spin, lunar items give a lunar spin,
                // and anything else gives one owed void spin.
                if (PendingVoidEntry.PickupDef != null && PendingVoidEntry.PickupDef.equipmentIndex != RoR2.EquipmentIndex.None)
                {
                    FreeEquipmentRollsAvailable++;
                }
                else if (PendingVoidEntry.IsLunarItem)
                {
                    FreeLunarRollsAvailable++;
                }
                else
                {
                    PendingVoidRollsAvailable++;
                }
            }
            // Decision state is cleared after the refund so the same entry cannot be refunded on a
            // later stage; the pending award is dropped with no refund.
            InVoidDecision = false;
            PendingVoidEntry = null;
            VoidRerollsUsed = 0;
            PendingAward = null;
        }

        /// <summary>
        /// Zeroes every free-spin counter, the paid and total counts, the bonus and per-stage
        /// flags, empties both queues, and clears the void decision and the pending award entry.
        /// </summary>
        public void ResetForNewRun()
        {
            PaidRollsThisStage = 0;
            TotalRolls = 0;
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
            PendingBossMinQualityTiers.Clear();
            PendingGeneralMinQualityTiers.Clear();
            ChaosCostPenaltyMultiplier = 0f;
            FiftyFiftyActive = false;
            CurrentDecisionIsLunarVoid = false;
            StarsAppliedThisStage = false;
            LastSpinWasFree = false;
            InVoidDecision = false;
            PendingVoidEntry = null;
            VoidRerollsUsed = 0;
            PendingAward = null;
        }
        
        /// <summary>
        /// Minimum quality tiers waiting to apply to boss and general spins, in arrival order; both
        /// queues are emptied at each stage start and run start.
        /// </summary>
        public Queue<ItemRoulette.Compat.QualityTierCompat> PendingBossMinQualityTiers = new Queue<ItemRoulette.Compat.QualityTierCompat>();
        public Queue<ItemRoulette.Compat.QualityTierCompat> PendingGeneralMinQualityTiers = new Queue<ItemRoulette.Compat.QualityTierCompat>();
        /// <summary>
        /// While this is true, PendingVoidEntry holds the entry awaiting the player's choice and
        /// VoidRerollsUsed counts rerolls within that decision.
        /// </summary>
        public bool InVoidDecision;
        public RouletteItemEntry PendingVoidEntry;
        public int VoidRerollsUsed;
        public int PaidCostForVoidSpin;
        public bool CurrentDecisionIsLunarVoid;
        public int PendingLunarVoidSpins;
        /// <summary>
        /// Award waiting to be granted, with its paid cost and doll upgrade details; the resets
        /// clear only PendingAward itself, not these accompanying fields.
        /// </summary>
        public RouletteItemEntry PendingAward;
        public int PendingAwardPaidCost;
        public bool PendingAwardUpgradedByDoll;
        public string PendingAwardOldItemName;
        public int PendingAwardDollCount;
        public float PendingAwardDollChance;
    }
}
