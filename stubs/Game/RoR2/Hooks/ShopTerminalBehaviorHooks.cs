// Stand-in for the HookGen (MMHOOK) hook class of RoR2.ShopTerminalBehavior: On.RoR2.ShopTerminalBehavior.
namespace On.RoR2
{
    public static class ShopTerminalBehavior
    {
        public delegate void orig_DropPickup(global::RoR2.ShopTerminalBehavior self);
        public delegate void hook_DropPickup(orig_DropPickup orig, global::RoR2.ShopTerminalBehavior self);
        public static event hook_DropPickup DropPickup;

        static ShopTerminalBehavior() => StandIn.World.OnReset += () => { DropPickup = null; };
        internal static orig_DropPickup Chain_DropPickup(orig_DropPickup body) => StandIn.HookChain.Wrap(DropPickup, body);
    }
}
