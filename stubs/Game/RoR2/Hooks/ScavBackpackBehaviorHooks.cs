// Stand-in for the HookGen (MMHOOK) hook class of RoR2.ScavBackpackBehavior: On.RoR2.ScavBackpackBehavior.
namespace On.RoR2
{
    public static class ScavBackpackBehavior
    {
        public delegate void orig_Open(global::RoR2.ScavBackpackBehavior self);
        public delegate void hook_Open(orig_Open orig, global::RoR2.ScavBackpackBehavior self);
        public static event hook_Open Open;
        public delegate void orig_ItemDrop(global::RoR2.ScavBackpackBehavior self);
        public delegate void hook_ItemDrop(orig_ItemDrop orig, global::RoR2.ScavBackpackBehavior self);
        public static event hook_ItemDrop ItemDrop;

        /// <summary>
        /// Open and ItemDrop handlers are dropped on World.OnReset, which HookGen hooks never are.
        /// </summary>
        static ScavBackpackBehavior() => StandIn.World.OnReset += () => { Open = null; ItemDrop = null; };
        internal static orig_Open Chain_Open(orig_Open body) => StandIn.HookChain.Wrap(Open, body);
        internal static orig_ItemDrop Chain_ItemDrop(orig_ItemDrop body) => StandIn.HookChain.Wrap(ItemDrop, body);
    }
}
