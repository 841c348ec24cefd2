// Stand-in for the HookGen (MMHOOK) hook class of RoR2.Interactor: On.RoR2.Interactor.
namespace On.RoR2
{
    public static class Interactor
    {
        public delegate void orig_PerformInteraction(global::RoR2.Interactor self, UnityEngine.GameObject interactableObject);
        public delegate void hook_PerformInteraction(orig_PerformInteraction orig, global::RoR2.Interactor self, UnityEngine.GameObject interactableObject);
        public static event hook_PerformInteraction PerformInteraction;

        /// <summary>
        /// Handlers are cleared on World.OnReset, unlike real HookGen hooks, which stay until
        /// removed.
        /// </summary>
        static Interactor() => StandIn.World.OnReset += () => { PerformInteraction = null; };
        internal static orig_PerformInteraction Chain_PerformInteraction(orig_PerformInteraction body) => StandIn.HookChain.Wrap(PerformInteraction, body);
    }
}
