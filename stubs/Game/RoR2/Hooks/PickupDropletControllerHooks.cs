// Stand-in for the HookGen (MMHOOK) hook class of RoR2.PickupDropletController: On.RoR2.PickupDropletController.
namespace On.RoR2
{
    public static class PickupDropletController
    {
        public delegate void orig_CreatePickupDroplet_CreatePickupInfo_Vector3_Vector3(global::RoR2.GenericPickupController.CreatePickupInfo pickupInfo, UnityEngine.Vector3 position, UnityEngine.Vector3 velocity);
        public delegate void hook_CreatePickupDroplet_CreatePickupInfo_Vector3_Vector3(orig_CreatePickupDroplet_CreatePickupInfo_Vector3_Vector3 orig, global::RoR2.GenericPickupController.CreatePickupInfo pickupInfo, UnityEngine.Vector3 position, UnityEngine.Vector3 velocity);
        public static event hook_CreatePickupDroplet_CreatePickupInfo_Vector3_Vector3 CreatePickupDroplet_CreatePickupInfo_Vector3_Vector3;

        static PickupDropletController() => StandIn.World.OnReset += () => { CreatePickupDroplet_CreatePickupInfo_Vector3_Vector3 = null; };
        internal static orig_CreatePickupDroplet_CreatePickupInfo_Vector3_Vector3 Chain_CreatePickupDroplet_CreatePickupInfo_Vector3_Vector3(orig_CreatePickupDroplet_CreatePickupInfo_Vector3_Vector3 body) => StandIn.HookChain.Wrap(CreatePickupDroplet_CreatePickupInfo_Vector3_Vector3, body);
    }
}
