/*
 * Defines the casino bet kinds, the pocket colours and the tier categories that roulette rewards
 * draw from.
 */
using RoR2;

namespace ItemRoulette.Core
{
    /// <summary>
    /// Includes the standard outside bets for a 1 to 36 wheel, a single-number bet and Life; None
    /// is the zero default.
    /// </summary>
    public enum CasinoBetType
    {
        None,
        Red,
        Black,
        Even,
        Odd,
        Low1_18,
        High19_36,
        Dozen1_12,
        Dozen13_24,
        Dozen25_36,
        Column1,
        Column2,
        Column3,
        StraightNumber,
        Life
    }

    /// <summary>
    /// Green is listed first, so it is the default colour.
    /// </summary>
    public enum RouletteColor
    {
        Green,
        Red,
        Black
    }

    public enum RouletteTierType {
        Common,
        Uncommon,
        Legendary,
        Boss,
        Lunar,
        Void,
        VoidPotential,
        HighTierPylon,
        ZetAspects,
        Equipment,
        VanillaAspect,
        QualityEquipment,
        LunarVoid,
        BossReward
    }
}
