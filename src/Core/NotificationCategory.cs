namespace ItemRoulette.Core
{
    /// <summary>
    /// Controls which notifications are visible to the local player.
    /// </summary>
    public enum NotificationCategory : byte
    {
        All = 0,
        Casino = 1,
        Chaos = 2,
        Reward = 3,
        General = 4,
        Curse = 5,
        Roulette = 6
    }
}
