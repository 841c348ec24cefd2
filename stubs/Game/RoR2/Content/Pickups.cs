// Stand-in for the game's pickups on the ground (PickupDropletController, GenericPickupController,
// PickupPickerController): a droplet lands at once as a pickup that the nearest living player takes
// (StandIn.Interactables.DropletLanded); a pickup with options is a choice, the first option taken.
using UnityEngine;

namespace RoR2
{
    public class PickupDropletController : MonoBehaviour
    {
        public static void CreatePickupDroplet(GenericPickupController.CreatePickupInfo pickupInfo, Vector3 position, Vector3 velocity) =>
            On.RoR2.PickupDropletController.Chain_CreatePickupDroplet_CreatePickupInfo_Vector3_Vector3(
                static (info, pos, vel) => StandIn.Interactables.DropletCreated(info, pos, vel))(pickupInfo, position, velocity);
    }

    public class GenericPickupController : MonoBehaviour
    {
        public struct CreatePickupInfo
        {
            public UniquePickup pickup;
            public PickupPickerController.Option[] pickerOptions;
            public GameObject prefabOverride;
        }

        public UniquePickup pickup;
    }

    public class PickupPickerController : MonoBehaviour
    {
        public struct Option
        {
            public PickupIndex pickupIndex;
        }

        public Option[] options = new Option[0];
    }
}
