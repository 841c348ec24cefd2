// Stand-in for the HookGen (MMHOOK) hook class of RoR2.SceneDirector: On.RoR2.SceneDirector.
namespace On.RoR2
{
    public static class SceneDirector
    {
        public delegate global::RoR2.WeightedSelection<global::RoR2.DirectorCard> orig_GenerateInteractableCardSelection(global::RoR2.SceneDirector self);
        public delegate global::RoR2.WeightedSelection<global::RoR2.DirectorCard> hook_GenerateInteractableCardSelection(orig_GenerateInteractableCardSelection orig, global::RoR2.SceneDirector self);
        /// <summary>
        /// No detour is installed when a handler is added; it runs only via
        /// Chain_GenerateInteractableCardSelection.
        /// </summary>
        public static event hook_GenerateInteractableCardSelection GenerateInteractableCardSelection;

        static SceneDirector() => StandIn.World.OnReset += () => { GenerateInteractableCardSelection = null; };
        internal static orig_GenerateInteractableCardSelection Chain_GenerateInteractableCardSelection(orig_GenerateInteractableCardSelection body) => StandIn.HookChain.Wrap(GenerateInteractableCardSelection, body);
    }
}
