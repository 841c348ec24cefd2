// Stand-in for the HookGen (MMHOOK) hook class of RoR2.PurchaseInteraction: On.RoR2.PurchaseInteraction.
namespace On.RoR2
{
    public static class PurchaseInteraction
    {
        public delegate void orig_OnInteractionBegin(global::RoR2.PurchaseInteraction self, global::RoR2.Interactor activator);
        public delegate void hook_OnInteractionBegin(orig_OnInteractionBegin orig, global::RoR2.PurchaseInteraction self, global::RoR2.Interactor activator);
        /// <summary>
        /// Subscribing makes no detour, unlike HookGen; handlers run only via
        /// Chain_OnInteractionBegin.
        /// </summary>
        public static event hook_OnInteractionBegin OnInteractionBegin;

        static PurchaseInteraction() => StandIn.World.OnReset += () => { OnInteractionBegin = null; };
        internal static orig_OnInteractionBegin Chain_OnInteractionBegin(orig_OnInteractionBegin body) => StandIn.HookChain.Wrap(OnInteractionBegin, body);
    }
}
