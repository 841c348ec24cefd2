/*
 * Lists the reward tiers an option drop can grant, including three Aurelionite fragment grades,
 * with None as the default.
 */
namespace ItemRoulette.Hooks
{
    public enum OptionDropRewardTier {
        None,
        Legendary, Uncommon, Boss, VoidChoice, HighTierPylon, VoidPotential, Common,
        AurelioniteFragmentLow, AurelioniteFragmentMid, AurelioniteFragmentMax
    }
}
