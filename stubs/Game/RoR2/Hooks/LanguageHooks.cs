// Stand-in for the HookGen (MMHOOK) hook class of RoR2.Language: On.RoR2.Language.
namespace On.RoR2
{
    public static class Language
    {
        public delegate string orig_GetLocalizedStringByToken(global::RoR2.Language self, string token);
        public delegate string hook_GetLocalizedStringByToken(orig_GetLocalizedStringByToken orig, global::RoR2.Language self, string token);
        public static event hook_GetLocalizedStringByToken GetLocalizedStringByToken;

        /// <summary>
        /// Each reset drops all handlers; real HookGen hooks stay until removed.
        /// </summary>
        static Language() => StandIn.World.OnReset += () => GetLocalizedStringByToken = null;
        internal static orig_GetLocalizedStringByToken Chain_GetLocalizedStringByToken(orig_GetLocalizedStringByToken body) => StandIn.HookChain.Wrap(GetLocalizedStringByToken, body);
    }
}
