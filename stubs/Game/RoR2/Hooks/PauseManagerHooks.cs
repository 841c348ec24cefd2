// Stand-in for the HookGen (MMHOOK) hook class of RoR2.PauseManager (static targets, no self).
namespace On.RoR2
{
    public static class PauseManager
    {
        public delegate void orig_TogglePauseScreen();
        public delegate void hook_TogglePauseScreen(orig_TogglePauseScreen orig);
        public static event hook_TogglePauseScreen TogglePauseScreen;

        public delegate void orig_OpenMinimalPauseScreen();
        public delegate void hook_OpenMinimalPauseScreen(orig_OpenMinimalPauseScreen orig);
        public static event hook_OpenMinimalPauseScreen OpenMinimalPauseScreen;

        /// <summary>
        /// Both events lose all handlers on World.OnReset; HookGen hooks stay installed until
        /// removed.
        /// </summary>
        static PauseManager() => StandIn.World.OnReset += () => { TogglePauseScreen = null; OpenMinimalPauseScreen = null; };
        internal static orig_TogglePauseScreen Chain_TogglePauseScreen(orig_TogglePauseScreen body) => StandIn.HookChain.Wrap(TogglePauseScreen, body);
        internal static orig_OpenMinimalPauseScreen Chain_OpenMinimalPauseScreen(orig_OpenMinimalPauseScreen body) => StandIn.HookChain.Wrap(OpenMinimalPauseScreen, body);
    }
}
