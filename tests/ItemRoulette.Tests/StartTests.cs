/*
 * Checks the plug-in's startup and teardown, and the artifact gate on its drop hooks, through a
 * host session. The first test reads the written .cfg for section headers and checks the server
 * message handlers and the UI root with its five components. It then unloads every plug-in and
 * expects a chest to leave a plain single droplet. The second test starts with R2API and shows
 * chest opens grant a spin only while the ItemRoulette artifact is on.
 */
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using ItemRoulette.UI;
using StandIn;
using UnityEngine;
using UnityEngine.Networking;
using Xunit;

namespace ItemRoulette.Tests
{
    public class StartTests
    {
        [Fact]
        public void PluginLoadsItsModulesAndUnloadsClean()
        {
            using var host = TestSupport.StartRun();
            TestSupport.Player().money = 1000;

            string cfg = File.ReadAllText(Path.Combine(Paths.ConfigPath, ItemRoulettePlugin.PluginGUID + ".cfg"));
            Assert.Contains("[00a. Client - General & UI]", cfg);
            Assert.Contains("[06. Casino Roulette]", cfg);
            // Each of these message ids needs a registered server handler; the failure message
            // names the missing one.
            foreach (short id in new short[] { 10077, 10079, 10081, 10083, 10084, 10086 })
                Assert.True(NetworkServer.handlers.ContainsKey(id), $"no server handler for {id}");
            // Single() fails if the UI root exists more than once or not at all.
            var root = Object.FindObjectsOfType<RouletteUI>().Single().gameObject;
            Assert.Equal("ItemRoulette_UIRoot", root.name);
            Assert.NotNull(root.GetComponent<RouletteUI>());
            Assert.NotNull(root.GetComponent<AdminMenuUI>());
            Assert.NotNull(root.GetComponent<CasinoRouletteUI>());
            Assert.NotNull(root.GetComponent<NotificationToastUI>());
            Assert.NotNull(root.GetComponent<NotificationJournalUI>());

            Chainloader.UnloadAll();
            // One frame step lets the destroy take effect, after which Unity's overloaded equality
            // makes the root compare equal to null.
            World.Step();
            Assert.True(root == null);
            var chest = Interactables.Spawn("chest1", Vector3.zero);
            // With the plug-in unloaded, opening the chest leaves its item as a droplet instead of
            // granting a spin.
            Interactables.Open(chest, TestSupport.Player());
            Assert.Single(Interactables.Droplets);
        }

        [Fact]
        public void ArtifactGatesTheDropHooks()
        {
            using var host = TestSupport.StartRun(1, "R2API");
            var player = TestSupport.Player();
            player.money = 1000;

            // Chests spawn while the gate holds the hooks off (the hooks would refuse them).
            var chests = new[] { "chest1", "chest1", "chest1" }.Select(k => Interactables.Spawn(k, Vector3.zero)).ToArray();
            Interactables.Open(chests[0], player);
            // Before the artifact is on, opening a chest grants no spin.
            Assert.Equal(0, TestSupport.State().FreeRollsAvailable);

            host.Execute("artifact ItemRoulette on");
            Interactables.Open(chests[1], player);
            Assert.Equal(1, TestSupport.State().FreeRollsAvailable);

            host.Execute("artifact ItemRoulette off");
            Interactables.Open(chests[2], player);
            // Once the artifact is off again, opening a chest grants nothing, so the count stays
            // at 1.
            Assert.Equal(1, TestSupport.State().FreeRollsAvailable);
        }
    }
}
