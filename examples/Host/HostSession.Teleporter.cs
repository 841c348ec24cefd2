// Host commands for the teleporter event and its rewards: `teleporter` (full charge), `bosses` (the
// teleporter bosses die), `secretboss [player]` (the stage 4 secret boss, killed by that player) and
// `shrine <kind> [player]` (spawns a shrine of that kind and the player uses it).
using StandIn;
using UnityEngine;

namespace ItemRoulette.Host
{
    public sealed partial class HostSession
    {
        private static readonly bool _teleporterCommand = AddCommand("teleporter", (h, a) => { GameRun.ChargeTeleporter(); World.Step(); });

        private static readonly bool _bossesCommand = AddCommand("bosses", (h, a) => { GameRun.DefeatBosses(); World.Step(); });

        private static readonly bool _secretBossCommand = AddCommand("secretboss", (h, a) =>
        {
            var boss = GameRun.SpawnMonster("SuperRoboBallBossBody", true);
            GameRun.KillBody(boss.GetBody(), Master(a.Length > 1 ? a[1] : "1"));
            World.Step();
        });

        private static readonly bool _shrineCommand = AddCommand("shrine", (h, a) =>
        {
            var shrine = Interactables.Spawn(a[1] + "shrine", new Vector3(Interactables.Spawned.Count * 4f, 0f, 10f));
            if (shrine == null || !Interactables.Open(shrine, Master(a.Length > 2 ? a[2] : "1"))) h._out.WriteLine($"could not use a {a[1]} shrine");
            World.Step();
        });
    }
}
