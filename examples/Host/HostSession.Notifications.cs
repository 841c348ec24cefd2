// Host commands for what the game's text shows: `describe <item>` prints an item's (or equipment's)
// description as the game's Language gives it, `subtitles` the subtitle of every character that is
// not a player.
using System.Linq;
using RoR2;
using StandIn;

namespace ItemRoulette.Host
{
    public sealed partial class HostSession
    {
        private static readonly bool _describeCommand = AddCommand("describe", (h, a) =>
        {
            string what = string.Join(" ", a.Skip(1));
            var def = PickupCatalog.GetPickupDef(Content.FindPickup(what));
            if (def == null) { h._out.WriteLine($"no item or equipment named {what}"); return; }
            string token = def.nameToken.Replace("_NAME", "_DESC");
            h._out.WriteLine($"{Language.GetString(def.nameToken)} ({token}): {Language.GetString(token)}");
        });

        private static readonly bool _subtitlesCommand = AddCommand("subtitles", (h, a) =>
        {
            var bodies = CharacterBody.readOnlyInstancesList.Where(b => b != null && !b.isPlayerControlled).ToList();
            if (bodies.Count == 0) h._out.WriteLine("no characters besides the players");
            foreach (var b in bodies)
                h._out.WriteLine($"{b.name.Replace("(Clone)", "")} ({b.GetComponent<TeamComponent>()?.teamIndex}): {b.GetSubtitle()}");
        });
    }
}
