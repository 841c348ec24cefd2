// Stand-in for the HookGen (MMHOOK) hook class of RoR2.OptionChestBehavior: On.RoR2.OptionChestBehavior.
namespace On.RoR2
{
    public static class OptionChestBehavior
    {
        public delegate void orig_ItemDrop(global::RoR2.OptionChestBehavior self);
        public delegate void hook_ItemDrop(orig_ItemDrop orig, global::RoR2.OptionChestBehavior self);
        /// <summary>
        /// A plain event: no detour is made, so handlers run only through Chain_ItemDrop.
        /// </summary>
        public static event hook_ItemDrop ItemDrop;

        static OptionChestBehavior() => StandIn.World.OnReset += () => { ItemDrop = null; };
        internal static orig_ItemDrop Chain_ItemDrop(orig_ItemDrop body) => StandIn.HookChain.Wrap(ItemDrop, body);
    }
}
