/*
 * Defines the chaos events that a spin can trigger and the polarity that sorts them into good, bad
 * or neutral.
 */
using RoR2;

namespace ItemRoulette.Core
{
    /// <summary>
    /// None is the zero default, meaning that no chaos event is chosen.
    /// </summary>
    public enum ChaosEventType
    {
        None,
        DoubleItem,
        TemporaryDuplicates,
        SpectralDuplicates,
        QualityCashback,
        DoubleGold,
        NextStageFreeRolls,
        KillEnemies30,
        AllyMirror,
        Heal50Percent,
        FriendlyClone,
        ElementalAspectDrop,
        TierOddsBoost,
        AlliedDroneSquad,
        ForgeAnomaly,
        LoseGold30,
        CostIncrease10,
        RandomLunarOrVoid,
        TierDownSacrifice,
        NextSpinFiftyFifty,
        HallowedCurse,
        DamageHp30,
        ConvertHpToBarrier,
        EnemyItemMimic,
        EvilClone,
        RandomStageArtifact,
        CombatShrineX2,
        LowGravityMoonX2,
        TierOddsPenalty,
        HostileDroneSquad,
        VoidCorrosion
    }

    public enum ChaosPolarity
    {
        None,
        /// <summary>
        /// Neutral is an alias with the same value as None, so the two cannot be told apart at
        /// runtime.
        /// </summary>
        Neutral = None,
        Good,
        Bad
    }
}
