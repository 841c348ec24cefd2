// Stand-in for the HookGen (MMHOOK) hook class of RoR2.RouletteChestController: On.RoR2.RouletteChestController.
namespace On.RoR2
{
    public static class RouletteChestController
    {
        public delegate void orig_EjectPickupServer(global::RoR2.RouletteChestController self, global::RoR2.UniquePickup pickup);
        public delegate void hook_EjectPickupServer(orig_EjectPickupServer orig, global::RoR2.RouletteChestController self, global::RoR2.UniquePickup pickup);
        public static event hook_EjectPickupServer EjectPickupServer;
        public delegate void orig_Awake(global::RoR2.RouletteChestController self);
        public delegate void hook_Awake(orig_Awake orig, global::RoR2.RouletteChestController self);
        public static event hook_Awake Awake;
        public delegate void orig_Start(global::RoR2.RouletteChestController self);
        public delegate void hook_Start(orig_Start orig, global::RoR2.RouletteChestController self);
        public static event hook_Start Start;

        /// <summary>
        /// All three events lose their handlers on World.OnReset and install no detour; handlers
        /// run only through the matching Chain_ method.
        /// </summary>
        static RouletteChestController() => StandIn.World.OnReset += () => { EjectPickupServer = null; Awake = null; Start = null; };
        internal static orig_EjectPickupServer Chain_EjectPickupServer(orig_EjectPickupServer body) => StandIn.HookChain.Wrap(EjectPickupServer, body);
        internal static orig_Awake Chain_Awake(orig_Awake body) => StandIn.HookChain.Wrap(Awake, body);
        internal static orig_Start Chain_Start(orig_Start body) => StandIn.HookChain.Wrap(Start, body);
    }
}
