/*
 * Computes the price of one paid spin and checks whether a master can pay it. The base cost is
 * scaled by run difficulty and cleared stages and rounded, then raised by the chosen per-spin
 * formula, then by the penalty multiplier, and finally floored at 1.
 */
using ItemRoulette.Configuration;
using RoR2;
using UnityEngine;

namespace ItemRoulette.Core
{
    public static class RoulettePricing
    {
        public static int CalculateCost(int paidRollsThisStage, float chaosPenaltyMultiplier)
        {
            // With no run there is no difficulty or stage data, so the unscaled configured base
            // cost is returned.
            if (Run.instance == null)
                return ModConfig.BaseCost.Value;

            var baseCost = (float)ModConfig.BaseCost.Value;

            // Apply time scaling to base cost
            if (ModConfig.ScaleWithTime.Value)
            {
                float difficultyScaled = Run.instance.GetDifficultyScaledCost(ModConfig.BaseCost.Value);
                float timeMultiplier = Mathf.Max(0f, ModConfig.TimeCostScalingMultiplier.Value);
                // A multiplier of 1 uses the scaled cost directly; other values move along the
                // gap, e.g. base 25, scaled 50, multiplier 0.5 gives 25 + 25 × 0.5 = 37.5.
                if (Mathf.Abs(timeMultiplier - 1f) > 0.001f)
                {
                    // Lerp between base cost and difficulty scaled cost
                    baseCost = ModConfig.BaseCost.Value + (difficultyScaled - ModConfig.BaseCost.Value) * timeMultiplier;
                }
                else
                {
                    baseCost = difficultyScaled;
                }
            }

            // Apply stage scaling to base cost
            if (ModConfig.ScaleWithStage.Value && Run.instance.stageClearCount > 0)
            {
                float increasePercent = Mathf.Max(0f, ModConfig.StageCostIncreasePercent.Value);
                // Stage growth is linear, not compounded: 20 percent with two clears gives 1 + 0.2
                // × 2 = 1.4.
                float stageMultiplier = 1f + (increasePercent / 100f) * Run.instance.stageClearCount;
                baseCost *= stageMultiplier;
            }

            int roundedBaseCost = Mathf.RoundToInt(baseCost);
            int calculatedCost;

            // All modes start from the rounded base; with base 40 and three paid spins, 10 percent
            // gives 52, an exponential factor of 1.5 gives 135, and an increment of 5 gives 55.
            if (ModConfig.CostScalingMode.Value == CostFormula.LinearPercent) // Percentage
            {
                float percentIncrease = Mathf.Max(0f, ModConfig.RollCostIncreasePercent.Value);
                float multiplier = 1f + (percentIncrease / 100f) * paidRollsThisStage;
                calculatedCost = Mathf.RoundToInt(roundedBaseCost * multiplier);
            }
            else if (ModConfig.CostScalingMode.Value == CostFormula.Exponential)
            {
                float expMult = Mathf.Max(1f, ModConfig.ExponentialCostMultiplier.Value);
                float multiplier = Mathf.Pow(expMult, paidRollsThisStage);
                calculatedCost = Mathf.RoundToInt(roundedBaseCost * multiplier);
            }
            else // Linear
            {
                int linearInc = ModConfig.LinearCostIncrement.Value;
                
                if (ModConfig.ScaleWithTime.Value)
                {
                    linearInc = Run.instance.GetDifficultyScaledCost(linearInc);
                }
                
                calculatedCost = roundedBaseCost + (linearInc * paidRollsThisStage);
            }

            // Apply Chaos penalty (global)
            if (chaosPenaltyMultiplier > 0f)
            {
                // A penalty of 0.5 makes the cost 1.5 times as high; zero or negative values leave
                // it unchanged.
                calculatedCost = Mathf.RoundToInt(calculatedCost * (1f + chaosPenaltyMultiplier));
            }

            return Mathf.Max(1, calculatedCost);
        }

        public static bool CanAfford(CharacterMaster master, int cost)
        {
            // The cast below runs only for positive costs, so it cannot wrap.
            if (cost <= 0) return true;
            if (master == null) return false;
            return master.money >= (uint)cost;
        }
    }
}
