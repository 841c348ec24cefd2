// Host commands for the chaos events: `chaos <EventType> [player]` runs an event on the server as the
// admin panel's test action does; Status() adds each player's chaos state and the stage's.
using System;
using System.Collections.Generic;
using System.Linq;
using ItemRoulette.Core;
using RoR2;
using UnityEngine;

namespace ItemRoulette.Host
{
    public sealed partial class HostSession
    {
        /// <summary>
        /// Assigning this field runs AddCommand while the class's static fields are set up, which
        /// files the handler under "chaos" in _jobCommands; the field only keeps AddCommand's
        /// return value.
        /// </summary>
        private static readonly bool _chaosCommand = AddCommand("chaos", (h, a) =>
        {
            // The name is matched ignoring case, so "fiftyfifty" and "FiftyFifty" give the same
            // event. None is turned away here because it names no event. With no argument at all,
            // a[1] throws IndexOutOfRangeException, which Execute catches and prints as a bad
            // command.
            if (!Enum.TryParse(a[1], true, out ChaosEventType type) || type == ChaosEventType.None)
            {
                // Enum.GetNames lists names in value order, and Skip(1) leaves out the
                // lowest-valued name from the list of choices.
                h._out.WriteLine($"no chaos event {a[1]}; events: {string.Join(", ", Enum.GetNames(typeof(ChaosEventType)).Skip(1))}");
                return;
            }
            // With no player argument the event goes to player 1. A number that does not parse
            // throws FormatException inside Master, which Execute catches.
            var master = Master(a.Length > 2 ? a[2] : "1");
            // When the master's pool gives no entry, a Common Syringe entry is built so the event
            // still has an entry to carry.
            var entry = ItemPoolHelper.RollRandomEntry(master: master) ?? ItemPoolHelper.CreateEntry(PickupCatalog.FindPickupIndex(RoR2Content.Items.Syringe.itemIndex), RouletteTierType.Common);
            entry.ChaosEvent = type;
            // An event with no definition is marked Neutral.
            entry.ChaosPolarity = ChaosEventManager.GetDefinition(type)?.Polarity ?? ChaosPolarity.Neutral;
            // The event runs at the spin cost RouletteManager reports right now.
            ChaosEventManager.ExecuteEvent(master, type, entry, RouletteManager.Instance.GetCurrentCost());
            StandIn.World.Step();
        });

        /// <summary>A player's chaos state: health, barrier, tier luck, cost penalty, 50/50, next-stage spins, temporary and spectral items.</summary>
        private static string ChaosStatus(CharacterMaster m)
        {
            // st is read without a null check. Status only tests it for the roulette line.
            var st = RouletteManager.GetServerState(m);
            var hc = m.GetBody()?.healthComponent;
            var inv = m.inventory;
            // Both the temporary and the spectral lists go through this helper. It walks the
            // inventory in acquisition order and keeps the items whose count, under the counter
            // passed in, is above zero.
            string Counted(Func<ItemIndex, int> count) => string.Join(", ", inv.itemAcquisitionOrder.Where(i => count(i) > 0).Select(i => $"{Language.GetString(ItemCatalog.GetItemDef(i).nameToken)} x{count(i)}"));
            // With no body, the health component is null, so health prints "-" and barrier prints
            // 0. The penalty multiplier is shown as a percentage: 0.25 prints "+25%".
            return $"  chaos: health {(hc != null ? $"{hc.health:0}/{hc.fullHealth:0}" : "-")}, barrier {(hc != null ? hc.barrier : 0f):0}" +
                   $", tier luck x{RouletteManager.Instance.GetPlayerTierMultiplier(m):0.00}, cost penalty +{st.ChaosCostPenaltyMultiplier * 100f:0}%, 50/50 {(st.FiftyFiftyActive ? "on" : "off")}" +
                   $", free spins next stage {st.PendingFreeRollsNextStage}, temporary [{Counted(inv.GetItemCountTemp)}], spectral [{Counted(inv.GetItemCountRented)}]";
        }

        /// <summary>The stage's chaos state: gravity, temporary artifacts, and the characters besides the players.</summary>
        private static IEnumerable<string> ChaosStageStatus()
        {
            // An artifact index with no def gives a null name, which string.Join prints as an
            // empty slot.
            var artifacts = RouletteManager.Instance.StageTemporaryArtifacts.Select(i => ArtifactCatalog.GetArtifactDef(i)?.cachedName);
            yield return $"gravity {Physics.gravity.y:0.#}, stage artifacts [{string.Join(", ", artifacts)}]";
            foreach (var team in new[] { TeamIndex.Player, TeamIndex.Monster })
            {
                // Players, dead bodies and null bodies are left out. What remains is the other
                // characters on each team.
                var bodies = TeamComponent.GetTeamMembers(team).Select(t => t.body).Where(b => b != null && !b.isPlayerControlled && b.healthComponent.alive).ToList();
                string Describe(CharacterBody b)
                {
                    var extra = new List<string>();
                    if (b.isElite) extra.Add("elite");
                    // Only masters that carry a HostileDroneController get a state label. The
                    // label is "attacking" while any BaseAI on the master is enabled, and
                    // "rebooting" otherwise.
                    if (b.master?.GetComponent<HostileDroneController>() != null)
                        extra.Add(b.master.GetComponents<RoR2.CharacterAI.BaseAI>().Any(ai => ai.enabled) ? "attacking" : "rebooting");
                    // This adds up the effective count of every item the master holds. It is 0
                    // when the body has no master or inventory.
                    int items = b.master?.inventory?.itemAcquisitionOrder.Sum(i => b.master.inventory.GetItemCountEffective(i)) ?? 0;
                    if (items > 0) extra.Add($"{items} items");
                    return b.name.Replace("(Clone)", "") + (extra.Count > 0 ? $" ({string.Join(", ", extra)})" : "");
                }
                // Bodies with the same description are merged. Three plain "Beetle" lines become
                // "Beetle x3", while an elite Beetle stays in its own group because its text
                // differs.
                var groups = bodies.GroupBy(Describe).Select(g => g.Count() > 1 ? $"{g.Key} x{g.Count()}" : g.Key);
                yield return $"{(team == TeamIndex.Player ? "allies" : "monsters")} [{string.Join(", ", groups)}]";
            }
        }
    }
}
