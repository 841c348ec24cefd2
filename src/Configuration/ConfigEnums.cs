namespace ItemRoulette.Configuration
{
    public enum CostFormula
    {
        LinearPercent,
        Exponential,
        Linear
    }

    public enum SaleStarBossTriggerTiming
    {
        OnTeleporterCharged,
        OnAllBossesDefeated
    }

    /// <summary>
    /// Vanilla Aspects pool generation mode.
    /// </summary>
    public enum VanillaAspectsPoolMode
    {
        EquipmentPool,
        DedicatedTier,
        BossTier,
        Disabled
    }

    /// <summary>
    /// What declining the Void offer costs.
    /// </summary>
    public enum VoidDeclineCostMode
    {
        LunarCoins,
        MaxHealthPenalty
    }

    /// <summary>
    /// ZetAspects rarity pool targeting mode.
    /// </summary>
    public enum ZetAspectsPoolMode
    {
        DedicatedTier,
        BossTier,
        LegendaryTier,
        AutoByModTier
    }
}
