// Stand-in for the HookGen (MMHOOK) hook class of RoR2.CharacterBody: On.RoR2.CharacterBody.
namespace On.RoR2
{
    public static class CharacterBody
    {
        public delegate string orig_GetSubtitle(global::RoR2.CharacterBody self);
        public delegate string hook_GetSubtitle(orig_GetSubtitle orig, global::RoR2.CharacterBody self);
        public static event hook_GetSubtitle GetSubtitle;

        /// <summary>
        /// World.OnReset drops every GetSubtitle handler, which real HookGen events never do.
        /// </summary>
        static CharacterBody() => StandIn.World.OnReset += () => GetSubtitle = null;
        internal static orig_GetSubtitle Chain_GetSubtitle(orig_GetSubtitle body) => StandIn.HookChain.Wrap(GetSubtitle, body);
    }
}
