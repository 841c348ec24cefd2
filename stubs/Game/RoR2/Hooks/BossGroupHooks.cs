// Stand-in for the HookGen (MMHOOK) hook class of RoR2.BossGroup: On.RoR2.BossGroup.
namespace On.RoR2
{
    public static class BossGroup
    {
        public delegate void orig_DropRewards(global::RoR2.BossGroup self);
        public delegate void hook_DropRewards(orig_DropRewards orig, global::RoR2.BossGroup self);
        /// <summary>
        /// Unlike HookGen, adding a handler detours nothing; it runs only via Chain_DropRewards.
        /// </summary>
        public static event hook_DropRewards DropRewards;

        static BossGroup() => StandIn.World.OnReset += () => { DropRewards = null; };
        internal static orig_DropRewards Chain_DropRewards(orig_DropRewards body) => StandIn.HookChain.Wrap(DropRewards, body);
    }
}
