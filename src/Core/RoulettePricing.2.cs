/*
 * Turns configuration and run progress into the price of one roll. The base cost is scaled by run
 * difficulty and by cleared stages, then rounded, then raised for each paid roll this stage by the
 * configured formula, and finally inflated by any chaos penalty. CanAfford compares a price with a
 * master's money.
 */
using RoR2;
using ItemRoulette.Configuration;
using UnityEngine;

namespace ItemRoulette.Core
{
    /// <summary>
    /// Calculates roll costs from the configured base cost, time, stage and per-roll scaling.
    /// </summary>
    public static class RoulettePricing
    {
        public static int CalculateCost(int paidRollsThisStage, float chaosPenaltyMultiplier)
        {
            // Without a run, the raw configured base cost is returned and every scaling step is
            // skipped.
            if (Run.instance == null) return ModConfig.BaseCost.Value;

            float baseCost = ModConfig.BaseCost.Value;

            // 1. Time-based scaling of the base cost.
            if (ModConfig.ScaleWithTime.Value)
            {
                float scaledBase = Run.instance.GetDifficultyScaledCost(ModConfig.BaseCost.Value);
                float multiplier = Mathf.Max(0f, ModConfig.TimeCostScalingMultiplier.Value);
                // A multiplier of 1 uses the difficulty-scaled cost as is; otherwise only the rise
                // above the base is scaled, e.g. base 25, scaled 50 and multiplier 0.5 give 25 +
                // 25 × 0.5 = 37.5.
                baseCost = Mathf.Abs(multiplier - 1.0f) > 0.001f
                    ? ModConfig.BaseCost.Value + ((scaledBase - ModConfig.BaseCost.Value) * multiplier)
                    : scaledBase;
            }

            // 2. Stage-based scaling: applied to the base.
            if (ModConfig.ScaleWithStage.Value && Run.instance.stageClearCount > 0)
            {
                float stagePercent = Mathf.Max(0f, ModConfig.StageCostIncreasePercent.Value);
                // The increase is linear in cleared stages, e.g. 10 percent after 3 cleared stages
                // gives a factor of 1.3.
                float stageMultiplier = 1.0f + (stagePercent / 100f) * Run.instance.stageClearCount;
                baseCost *= stageMultiplier;
            }

            int baseCostRounded = Mathf.RoundToInt(baseCost);
            int finalCost;

            // 3. Per-roll scaling (multiplicative / exponential / linear).
            if (ModConfig.CostScalingMode.Value == CostFormula.Multiplicative)
            {
                float rollPercent = Mathf.Max(0f, ModConfig.RollCostIncreasePercent.Value);
                float scalingFactor = 1.0f + (rollPercent / 100f) * paidRollsThisStage;
                // With base 50, 20 percent and 2 paid rolls, the factor is 1.4 and the cost is 70.
                finalCost = Mathf.RoundToInt(baseCostRounded * scalingFactor);
            }
            else if (ModConfig.CostScalingMode.Value == CostFormula.Exponential)
            {
                float expMultiplier = Mathf.Max(1f, ModConfig.ExponentialCostMultiplier.Value);
                // The multiplier is floored at 1 so each paid roll never costs less than the one
                // before; 1.5 after 2 rolls turns 40 into 90.
                finalCost = Mathf.RoundToInt(baseCostRounded * Mathf.Pow(expMultiplier, paidRollsThisStage));
            }
            else
            {
                int increment = ModConfig.LinearCostIncrement.Value;
                if (ModConfig.ScaleWithTime.Value)
                {
                    // With time scaling on, the linear step grows with difficulty just as the base
                    // does.
                    increment = Run.instance.GetDifficultyScaledCost(increment);
                }
                finalCost = baseCostRounded + (increment * paidRollsThisStage);
            }

            // 4. Chaos cost-inflation penalty.
            if (chaosPenaltyMultiplier > 0f)
            {
                // A penalty of 0.5 turns a cost of 100 into 150.
                finalCost = Mathf.RoundToInt(finalCost * (1f + chaosPenaltyMultiplier));
            }

            // Rounding, or a zero base, could give 0, so the price is clamped to at least 1.
            return Mathf.Max(1, finalCost);
        }

        public static bool CanAfford(CharacterMaster master, int cost)
        {
            // A non-positive cost is affordable even for a null master.
            if (cost <= 0) return true;
            if (master == null) return false;
            return master.money >= (uint)cost;
        }
    }
}
