/*
 * Checks the mod's settings. On first start the config file is written with every section and its
 * defaults, and hand-edited values are used on the next start. An option set on the options page
 * takes effect, is saved to the file and is sent to a connected client as a config sync message.
 * The two UI scale options resize windows and toasts. FreshProcess resets static state the plug-in
 * keeps for the life of the process, so each test begins as a new process would.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using ItemRoulette.Configuration;
using ItemRoulette.Core;
using ItemRoulette.Host;
using StandIn;
using Xunit;

namespace ItemRoulette.Tests
{
    public class SettingsTests : IDisposable
    {
        // The options page's categories are named once per process: each test (and the next one) starts fresh.
        public SettingsTests() => FreshProcess.Forget(typeof(RiskOfOptionsCompat));
        public void Dispose() => FreshProcess.Forget(typeof(RiskOfOptionsCompat));

        /// <summary>
        /// Config sections expected as bracketed headers in the written file.
        /// </summary>
        private static readonly string[] Sections =
        {
            "00a. Client - General & UI", "00b. Client - Controls & Hotkeys", "01. Drop Suppression", "02a. Economy - Cost Scaling",
            "02b. Economy - Free Spins", "02c. Economy - Item Modifiers", "02d. Rewards - Team Share", "02e. Rewards - Confirmations & Declines",
            "03a. Item Pools - Tier Weights", "03b. Item Pools - Rules & Blacklists", "03c. Item Pools - Lunar Items", "03d. Item Pools - Lunar Equipment",
            "03e. Item Pools - Elite Aspects", "04. Mod Compatibility", "05a. Chaos System - Settings & Odds", "05b. Chaos Events - Positive",
            "05c. Chaos Events - Negative", "05d. Chaos System - Artifact Pool", "06. Casino Roulette",
        };

        [Fact]
        public void ConfigFileIsWrittenWithDefaultsAndEditedValuesAreUsed()
        {
            // A unique temporary root keeps this test's config file apart from any other
            // session's.
            string root = Path.Combine(Path.GetTempPath(), "ItemRouletteSettings-" + Guid.NewGuid().ToString("N"));
            string path;
            // The first session only creates the config file with its defaults. It is disposed
            // before the file is read and edited.
            using (var first = new HostSession(TextWriter.Null, null, root)) path = first.Plugin.Config.ConfigFilePath;

            string cfg = File.ReadAllText(path);
            foreach (var section in Sections) Assert.Contains($"[{section}]", cfg);
            foreach (var line in new[] { "Language = Auto", "Hotkey = B", "BaseCost = 25", "SpinDuration = 5.2", "EnableCasinoRoulette = true" })
                Assert.Contains(line, cfg);

            // Changes the hotkey to K and the base cost to 40. The second session must read these
            // values instead of the defaults.
            File.WriteAllText(path, cfg.Replace("Hotkey = B", "Hotkey = K").Replace("BaseCost = 25", "BaseCost = 40"));
            using var host = new HostSession(TextWriter.Null, null, root);
            host.Execute("run");
            ModConfig.EnableChaosSystem.Value = false;
            host.Execute("money 1 500");
            Assert.NotNull(ScreenLog.Find("[K] Spin Roulette: $40"));

            host.Execute("key K");
            host.Execute("wait 8");
            Assert.Equal(460u, TestSupport.Player().money);
            // K spent 40 of 500 gold. B is no longer the hotkey, so pressing it starts nothing and
            // gold stays at 460.
            host.Execute("key B");
            host.Execute("wait 8");
            Assert.Equal(460u, TestSupport.Player().money);
        }

        [Fact]
        public void OptionSetOnThePageTakesEffectIsSavedAndSyncedToClients()
        {
            using var host = TestSupport.StartRun(1, "RiskOfOptions");
            var received = new List<ClientEventMessage>();
            // A connected client records each client event message it receives.
            var client = StandIn.Network.Connect();
            client.RegisterHandler(ServerEvents.ClientEventMsgType, m => received.Add(m.ReadMessage<ClientEventMessage>()));

            var page = ModOptions.Page();
            // The page lists each category as a "-- name" line, followed by one line per option
            // giving key, value, display name and range.
            int category = page.IndexOf("-- Economy - Cost Scaling");
            Assert.True(category > 0);
            Assert.Equal("   BaseCost = 25  (Base Cost, 5..200)", page[category + 1]);
            // Every option's name and description token must resolve to real text rather than fall
            // back to the token itself.
            Assert.All(ModOptions.Mods.Single().Options, o =>
            {
                Assert.NotEqual(o.NameToken, RoR2.Language.GetString(o.NameToken));
                Assert.NotEqual(o.DescriptionToken, RoR2.Language.GetString(o.DescriptionToken));
            });

            // Setting the option updates the tray price at once and also writes the new value to
            // the config file.
            host.Execute("option BaseCost 60");
            Assert.NotNull(ScreenLog.Find("Spin Roulette: $60"));
            Assert.Contains("BaseCost = 60", File.ReadAllText(host.Plugin.Config.ConfigFilePath));

            host.Execute("option EnableCasinoRoulette false");
            // Exactly one SyncConfig message is expected after the change, with flag value 1 clear
            // and flag value 4 set.
            var sync = Assert.Single(received, m => m.kind == (byte)ClientEventKind.SyncConfig);
            Assert.Equal(0, sync.flags & 1);
            Assert.NotEqual(0, sync.flags & 4);
            // With the casino off, its "[N] Casino" tray entry is no longer shown.
            Assert.Null(ScreenLog.Find("[N] Casino"));
        }

        [Fact]
        public void UiScaleSettingsScaleTheWindowsAndToasts()
        {
            using var host = TestSupport.StartRun();
            host.Execute("key J");
            ServerEvents.Broadcast("Scale check");
            host.Execute("screen");
            float window = ScreenLog.Find("Run Event Journal").Rect.width, toast = ScreenLog.Find("Scale check").Rect.width;

            host.Execute("option UiScale 1.2");
            host.Execute("option UiScaleWindows 1.5");
            // Windows scale by both factors (1.2 × 1.5 = 1.8), while toasts scale by UiScale
            // alone. Widths are compared to within one unit.
            Assert.Equal(window * 1.8f, ScreenLog.Find("Run Event Journal").Rect.width, 1f);
            Assert.Equal(toast * 1.2f, ScreenLog.Find("Scale check").Rect.width, 1f);
        }
    }

    /// <summary>The plug-in remembers some things for the life of the process (categories named
    /// on the options page, soft dependencies detected); a test starts it as a fresh process would.</summary>
    internal static class FreshProcess
    {
        /// <summary>
        /// Resets every non-public static field of the given types: booleans become false and
        /// string hash sets are emptied. Fields of any other type are left as they are.
        /// </summary>
        public static void Forget(params Type[] types)
        {
            foreach (var type in types)
                foreach (var f in type.GetFields(BindingFlags.NonPublic | BindingFlags.Static))
                {
                    if (f.FieldType == typeof(bool)) f.SetValue(null, false);
                    else if (f.GetValue(null) is HashSet<string> set) set.Clear();
                }
        }
    }
}
