// Stand-in for the HookGen (MMHOOK) hook class of RoR2.PlayerCharacterMasterController.
namespace On.RoR2
{
    public static class PlayerCharacterMasterController
    {
        public delegate void orig_PollButtonInput(global::RoR2.PlayerCharacterMasterController self);
        public delegate void hook_PollButtonInput(orig_PollButtonInput orig, global::RoR2.PlayerCharacterMasterController self);
        public static event hook_PollButtonInput PollButtonInput;

        public delegate void orig_PollInputToButtonBuffers(global::RoR2.PlayerCharacterMasterController self);
        public delegate void hook_PollInputToButtonBuffers(orig_PollInputToButtonBuffers orig, global::RoR2.PlayerCharacterMasterController self);
        public static event hook_PollInputToButtonBuffers PollInputToButtonBuffers;

        /// <summary>
        /// A reset drops the handlers of both events. They run only through the Chain_ methods,
        /// since no real detour is installed.
        /// </summary>
        static PlayerCharacterMasterController() => StandIn.World.OnReset += () => { PollButtonInput = null; PollInputToButtonBuffers = null; };
        internal static orig_PollButtonInput Chain_PollButtonInput(orig_PollButtonInput body) => StandIn.HookChain.Wrap(PollButtonInput, body);
        internal static orig_PollInputToButtonBuffers Chain_PollInputToButtonBuffers(orig_PollInputToButtonBuffers body) => StandIn.HookChain.Wrap(PollInputToButtonBuffers, body);
    }
}
