using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using ItemRoulette.Configuration;
using RoR2;
using StandIn;
using Xunit;

namespace ItemRoulette.Tests
{
    public class MultiplayerTests
    {
        /// <summary>Runs frames (paced to real time while joined) until the condition holds.</summary>
        private static void StepUntil(Func<bool> condition, float seconds = 15f)
        {
            var until = DateTime.UtcNow.AddSeconds(seconds);
            while (!condition())
            {
                Assert.True(DateTime.UtcNow < until, "timed out waiting for the host");
                World.Step();
            }
        }

        [Fact]
        public void ClientSpinGoesThroughTheHostAndHostSettingsReachTheClient()
        {
            // The host process: its config turns the casino off.
            string root = Path.Combine(Path.GetTempPath(), "ItemRouletteHostTest-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(root, "config"));
            File.WriteAllText(Path.Combine(root, "config", ItemRoulettePlugin.PluginGUID + ".cfg"), "[06. Casino Roulette]\nEnableCasinoRoulette = false\n");
            var start = new ProcessStartInfo("dotnet", $"\"{Path.Combine(AppContext.BaseDirectory, "Host.dll")}\" --host 0 --config \"{root}\"")
            {
                RedirectStandardInput = true, RedirectStandardOutput = true, UseShellExecute = false,
            };
            using var hostProcess = Process.Start(start);
            try
            {
                string line;
                while ((line = hostProcess.StandardOutput.ReadLine()) != null && !line.StartsWith("listening on ")) { }
                Assert.NotNull(line);
                int port = int.Parse(line.Split(':').Last());
                hostProcess.StandardInput.WriteLine("run");
                hostProcess.StandardInput.Flush();

                // This process joins as Player2.
                using var client = TestSupport.Start();
                Remote.Join("127.0.0.1", port);
                StepUntil(() => LocalUserManager.GetFirstLocalUser()?.cachedMaster != null);
                var me = LocalUserManager.GetFirstLocalUser().cachedMaster;
                hostProcess.StandardInput.WriteLine("money 2 500");
                hostProcess.StandardInput.Flush();
                StepUntil(() => me.money == 500);

                Assert.True(ModConfig.EnableCasinoRoulette.Value);
                Assert.False(ModConfig.IsCasinoRouletteActive);

                StandIn.Input.Press(UnityEngine.KeyCode.B);
                StepUntil(() => me.inventory.itemAcquisitionOrder.Count > 0);
                Assert.True(me.money < 500u);
            }
            finally
            {
                if (!hostProcess.HasExited)
                {
                    hostProcess.StandardInput.WriteLine("quit");
                    hostProcess.StandardInput.Flush();
                    if (!hostProcess.WaitForExit(10000)) hostProcess.Kill();
                }
            }
        }
    }
}
