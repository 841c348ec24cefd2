namespace ItemRoulette.Core
{
    /// <summary>
    /// Everything the server may tell a single client. One byte on the wire.
    /// </summary>
    public enum ClientEventKind : byte
    {
        None,

        FreeRoll,
        FreeLegendary,
        FreeQuality,
        FreeHighTier,
        FreeUncommon,
        FreeBoss,

        AurelioniteMax,
        LunarCoins,

        VoidChoice,
        FreeVoidPotential,

        // Startup/session synchronization
        SyncConfig,
        SyncVoidCurse,

        SetStageGravity,
        SetPlayerTierLuck,

        FreeEquipment,
        FreeQualityEquipment,
        FreeLunar,
        MandatoryLunarVoidSpin,
        SolitudeFreeRoll
    }
}
