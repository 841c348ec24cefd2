using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using ItemRoulette.Core;
using ItemRoulette.Host;
using RoR2;
using StandIn;
using Xunit;

// The plug-in and the stand-in keep static state: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ItemRoulette.Tests
{
    internal static class TestSupport
    {
        /// <summary>Starts the plug-in through the example host, as the host does.</summary>
        public static HostSession Start(params string[] with) => new HostSession(Environment.GetEnvironmentVariable("HOST_OUT") == "1" ? Console.Out : TextWriter.Null, with);

        public static HostSession StartRun(int players = 1, params string[] with)
        {
            var host = Start(with);
            host.Execute($"run {players}");
            return host;
        }

        public static CharacterMaster Player(int n = 1) => GameRun.Player(n).master;

        public static PlayerRouletteState State(int n = 1) => RouletteManager.GetServerState(Player(n));

        /// <summary>Runs frames (paced to real time while joined) until the condition holds.</summary>
        public static void StepUntil(Func<bool> condition, float seconds = 15f)
        {
            var until = DateTime.UtcNow.AddSeconds(seconds);
            while (!condition())
            {
                Assert.True(DateTime.UtcNow < until, "timed out waiting for the host");
                World.Step();
            }
        }
    }

    /// <summary>Another example host process hosting a run on loopback (with the given .cfg text),
    /// which this process has joined as Player2 through the example host's own session.</summary>
    internal sealed class RemoteHost : IDisposable
    {
        private readonly Process _process;

        public HostSession Client { get; }
        public CharacterMaster Me => LocalUserManager.GetFirstLocalUser().cachedMaster;

        public RemoteHost(string config = null)
        {
            string root = Path.Combine(Path.GetTempPath(), "ItemRouletteHostTest-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(root, "config"));
            if (config != null) File.WriteAllText(Path.Combine(root, "config", ItemRoulettePlugin.PluginGUID + ".cfg"), config);
            _process = Process.Start(new ProcessStartInfo("dotnet", $"\"{Path.Combine(AppContext.BaseDirectory, "Host.dll")}\" --host 0 --config \"{root}\"")
            {
                RedirectStandardInput = true, RedirectStandardOutput = true, UseShellExecute = false,
            });
            string line;
            while ((line = _process.StandardOutput.ReadLine()) != null && !line.StartsWith("listening on ")) { }
            Assert.NotNull(line);
            Send("run");
            Client = TestSupport.Start();
            Remote.Join("127.0.0.1", int.Parse(line.Split(':').Last()));
            TestSupport.StepUntil(() => LocalUserManager.GetFirstLocalUser()?.cachedMaster != null);
        }

        /// <summary>Commands for the hosting process, as its player types them.</summary>
        public void Send(params string[] commands)
        {
            foreach (var c in commands) _process.StandardInput.WriteLine(c);
            _process.StandardInput.Flush();
        }

        public void Dispose()
        {
            Client?.Dispose();
            if (_process.HasExited) return;
            Send("quit");
            if (!_process.WaitForExit(10000)) _process.Kill();
            _process.Dispose();
        }
    }
}
