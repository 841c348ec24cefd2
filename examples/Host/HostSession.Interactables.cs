// Host commands for the interactables job: a stage's preplaced interactables, the list of what the
// stage holds, and droplets with options (command essence, void potential, Aurelionite fragments).
using System;
using System.Linq;
using RoR2;
using StandIn;
using UnityEngine;

namespace ItemRoulette.Host
{
    public sealed partial class HostSession
    {
        private static readonly bool _placeCommand = AddCommand("place", (h, a) =>
        {
            var placed = Interactables.Place(a[1], new Vector3(Interactables.Spawned.Count * 4f, 0f, 10f));
            h._out.WriteLine($"#{Interactables.Spawned.IndexOf(placed) + 1} {Interactables.Describe(placed)}");
            World.Step();
        });

        private static readonly bool _interactablesCommand = AddCommand("interactables", (h, a) =>
        {
            for (int i = 0; i < Interactables.Spawned.Count; i++)
            {
                var go = Interactables.Spawned[i];
                h._out.WriteLine($"#{i + 1} {(go != null ? Interactables.Describe(go) : go.name + " (removed)")}");
            }
        });

        /// <summary>droplet &lt;prefab&gt; &lt;tier&gt;…: the game drops a pickup with one option of each tier beside player 1.</summary>
        private static readonly bool _dropletCommand = AddCommand("droplet", (h, a) =>
        {
            var options = a.Skip(2).Select(t => (ItemTier)Enum.Parse(typeof(ItemTier), t, true))
                .Select(t => new PickupPickerController.Option { pickupIndex = Content.PickupsOfTier(t).First() }).ToArray();
            var prefab = new GameObject(a[1]);
            prefab.SetActive(false);
            PickupDropletController.CreatePickupDroplet(new GenericPickupController.CreatePickupInfo
            {
                pickup = new UniquePickup { pickupIndex = options[0].pickupIndex },
                pickerOptions = options,
                prefabOverride = prefab,
            }, Master("1").GetBody().corePosition + Vector3.up * 2f, Vector3.up * 10f);
            World.Step();
        });
    }
}
