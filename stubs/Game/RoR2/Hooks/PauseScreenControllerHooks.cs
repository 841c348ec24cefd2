// Stand-in for the HookGen (MMHOOK) hook class of RoR2.UI.PauseScreenController (static target).
namespace On.RoR2.UI
{
    public static class PauseScreenController
    {
        public delegate UnityEngine.GameObject orig_InstantiatePauseScreen(bool minimal);
        public delegate UnityEngine.GameObject hook_InstantiatePauseScreen(orig_InstantiatePauseScreen orig, bool minimal);
        public static event hook_InstantiatePauseScreen InstantiatePauseScreen;

        static PauseScreenController() => StandIn.World.OnReset += () => InstantiatePauseScreen = null;
        internal static orig_InstantiatePauseScreen Chain_InstantiatePauseScreen(orig_InstantiatePauseScreen body) => StandIn.HookChain.Wrap(InstantiatePauseScreen, body);
    }
}
