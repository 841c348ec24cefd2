// Stand-in for the HookGen (MMHOOK) hook class of RoR2.ChestBehavior: On.RoR2.ChestBehavior.
namespace On.RoR2
{
    public static class ChestBehavior
    {
        public delegate void orig_ItemDrop(global::RoR2.ChestBehavior self);
        public delegate void hook_ItemDrop(orig_ItemDrop orig, global::RoR2.ChestBehavior self);
        public static event hook_ItemDrop ItemDrop;

        static ChestBehavior() => StandIn.World.OnReset += () => { ItemDrop = null; };
        internal static orig_ItemDrop Chain_ItemDrop(orig_ItemDrop body) => StandIn.HookChain.Wrap(ItemDrop, body);
    }
}
