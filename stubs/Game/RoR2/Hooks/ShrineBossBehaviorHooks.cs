// Stand-in for the HookGen (MMHOOK) hook class of RoR2.ShrineBossBehavior: On.RoR2.ShrineBossBehavior.
namespace On.RoR2
{
    public static class ShrineBossBehavior
    {
        public delegate void orig_AddShrineStack(global::RoR2.ShrineBossBehavior self, global::RoR2.Interactor activator);
        public delegate void hook_AddShrineStack(orig_AddShrineStack orig, global::RoR2.ShrineBossBehavior self, global::RoR2.Interactor activator);
        public static event hook_AddShrineStack AddShrineStack;

        static ShrineBossBehavior() => StandIn.World.OnReset += () => { AddShrineStack = null; };
        internal static orig_AddShrineStack Chain_AddShrineStack(orig_AddShrineStack body) => StandIn.HookChain.Wrap(AddShrineStack, body);
    }
}
