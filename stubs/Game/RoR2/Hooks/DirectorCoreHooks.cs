// Stand-in for the HookGen (MMHOOK) hook class of RoR2.DirectorCore: On.RoR2.DirectorCore.
namespace On.RoR2
{
    public static class DirectorCore
    {
        public delegate UnityEngine.GameObject orig_TrySpawnObject(global::RoR2.DirectorCore self, global::RoR2.DirectorSpawnRequest directorSpawnRequest);
        public delegate UnityEngine.GameObject hook_TrySpawnObject(orig_TrySpawnObject orig, global::RoR2.DirectorCore self, global::RoR2.DirectorSpawnRequest directorSpawnRequest);
        public static event hook_TrySpawnObject TrySpawnObject;

        static DirectorCore() => StandIn.World.OnReset += () => { TrySpawnObject = null; };
        internal static orig_TrySpawnObject Chain_TrySpawnObject(orig_TrySpawnObject body) => StandIn.HookChain.Wrap(TrySpawnObject, body);
    }
}
