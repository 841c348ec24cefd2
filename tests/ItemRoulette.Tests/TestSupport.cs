using System.IO;
using ItemRoulette.Core;
using ItemRoulette.Host;
using RoR2;
using Xunit;

// The plug-in and the stand-in keep static state: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ItemRoulette.Tests
{
    internal static class TestSupport
    {
        /// <summary>Starts the plug-in through the example host, as the host does.</summary>
        public static HostSession Start(params string[] with) => new HostSession(System.Environment.GetEnvironmentVariable("HOST_OUT") == "1" ? System.Console.Out : TextWriter.Null, with);

        public static HostSession StartRun(int players = 1, params string[] with)
        {
            var host = Start(with);
            host.Execute($"run {players}");
            return host;
        }

        public static CharacterMaster Player(int n = 1) => StandIn.GameRun.Player(n).master;

        public static PlayerRouletteState State(int n = 1) => RouletteManager.GetServerState(Player(n));
    }
}
