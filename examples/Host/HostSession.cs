// The host's part for one session: loads the stand-in loader, the stand-in plug-ins asked for and
// ItemRoulettePlugin, then runs one command a line and prints what the game shows. Tests drive the
// same class.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using ItemRoulette.Core;
using RoR2;
using StandIn;
using UnityEngine;

namespace ItemRoulette.Host
{
    public sealed partial class HostSession : IDisposable
    {
        /// <summary>Commands that the job files (HostSession.*.cs) add beside the basic ones.</summary>
        private static Dictionary<string, Action<HostSession, string[]>> _jobCommands;

        /// <summary>
        /// The ??= creates the dictionary on first use. This matters because the job files' field
        /// initializers may run before any assignment to _jobCommands in this file. Assigning
        /// through the indexer means a second command with the same name replaces the first instead
        /// of throwing.
        /// </summary>
        private static bool AddCommand(string name, Action<HostSession, string[]> run)
        {
            (_jobCommands ??= new Dictionary<string, Action<HostSession, string[]>>())[name] = run;
            return true;
        }

        private static readonly Dictionary<string, Type> StandInPlugins = new Dictionary<string, Type>(StringComparer.OrdinalIgnoreCase)
        {
            ["R2API"] = typeof(R2API.ContentManagementPlugin),
            ["RiskOfOptions"] = typeof(RiskOfOptions.RiskOfOptionsPlugin),
            ["ItemQualities"] = typeof(ItemQualities.ItemQualitiesPlugin),
            ["ZetAspects"] = typeof(TPDespair.ZetAspects.ZetAspectsPlugin),
        };

        /// <summary>
        /// This is internal so the job files' static handlers can write through the session they
        /// are given as h.
        /// </summary>
        internal readonly TextWriter _out;

        public BaseUnityPlugin Plugin { get; }

        /// <param name="configRoot">The stand-in BepInEx root (config files); a fresh temp folder when null.</param>
        public HostSession(TextWriter output, IEnumerable<string> with = null, string configRoot = null)
        {
            // A null output writer turns into TextWriter.Null, so output is thrown away instead of
            // failing.
            _out = output ?? TextWriter.Null;
            World.Reset();
            // Without a config root, each session gets a new temp folder named with a 32-hex-digit
            // GUID, so its config files start out empty.
            Paths.SetRoot(configRoot ?? Path.Combine(Path.GetTempPath(), "ItemRouletteHost-" + Guid.NewGuid().ToString("N")));
            StandIn.Log.OnLine += line => _out.WriteLine(line);
            foreach (var name in with ?? Enumerable.Empty<string>())
            {
                if (StandInPlugins.TryGetValue(name.Trim(), out var type)) Chainloader.LoadPlugin(type);
                else _out.WriteLine($"unknown stand-in plug-in: {name}");
            }
            Plugin = Chainloader.LoadPlugin(typeof(ItemRoulettePlugin));
            // Every game record except sounds is printed with its kind in brackets, for example
            // "[chat] text".
            GameRun.OnRecord += (kind, text) => { if (kind != "sound") _out.WriteLine($"[{kind}] {text}"); };
        }

        /// <summary>Runs one command line; false when the session should end.</summary>
        public bool Execute(string line)
        {
            // Empty entries are removed, so repeated spaces between words do not create blank
            // arguments.
            var a = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
            // Blank lines and lines starting with # do nothing and return true, which lets scripts
            // carry comments.
            if (a.Length == 0 || a[0].StartsWith("#")) return true;
            try
            {
                switch (a[0].ToLowerInvariant())
                {
                    case "quit": return false;
                    // GameRun.Start receives 1 when no number follows "run".
                    case "run": GameRun.Start(a.Length > 1 ? int.Parse(a[1]) : 1); World.Step(); break;
                    case "stage": GameRun.NextStage(); World.Step(); break;
                    case "wait": World.Run(ParseFloat(a[1])); break;
                    // After a press, 0.1 seconds of frames run so the game can see the key go
                    // down.
                    case "key": StandIn.Input.Press(ParseKey(a[1])); World.Run(0.1f); break;
                    // The key is held for a[2] seconds, then released, then another 0.1 seconds
                    // run so the release is seen.
                    case "hold":
                        StandIn.Input.Hold(ParseKey(a[1]));
                        World.Run(ParseFloat(a[2]));
                        StandIn.Input.Release(ParseKey(a[1]));
                        World.Run(0.1f);
                        break;
                    case "click":
                        // One step comes first so the screen entries reflect the current frame
                        // before the text is looked up.
                        World.Step();
                        string text = string.Join(" ", a.Skip(1));
                        if (!ScreenLog.Click(text)) _out.WriteLine($"nothing on screen reads \"{text}\"");
                        World.Run(0.1f);
                        break;
                    case "screen":
                        World.Step();
                        foreach (var entry in ScreenLog.Dump()) _out.WriteLine(entry);
                        break;
                    case "status": foreach (var s in Status()) _out.WriteLine(s); break;
                    case "money": Master(a[1]).money = uint.Parse(a[2]); World.Step(); break;
                    case "coins": GameRun.Player(int.Parse(a[1])).networkUser.lunarCoins = uint.Parse(a[2]); World.Step(); break;
                    case "give": Give(Master(a[1]), string.Join(" ", a.Skip(2))); World.Step(); break;
                    case "spawn":
                        // Each new spawn is placed 4 units further along x than the last. With two
                        // already spawned, the next lands at (8, 0, 10).
                        var spawned = Interactables.Spawn(a[1], new Vector3(Interactables.Spawned.Count * 4f, 0f, 10f));
                        // The printed number is 1-based, and it is the same "#n" that "open"
                        // accepts.
                        if (spawned != null) _out.WriteLine($"#{Interactables.Spawned.IndexOf(spawned) + 1} {Interactables.Describe(spawned)}");
                        World.Step();
                        break;
                    case "open":
                        if (!Interactables.Open(Spawned(a[1]), Master(a.Length > 2 ? a[2] : "1"))) _out.WriteLine($"nothing to open: {a[1]}");
                        World.Step();
                        break;
                    case "kill": GameRun.KillBody(Master(a[1]).GetBody()); World.Step(); break;
                    case "levelup": GameRun.LevelUp(Master(a[1]).GetBody()); World.Step(); break;
                    case "artifact":
                        // Only the exact word "on" enables the artifact. Any other word disables
                        // it.
                        if (!Interactables.SetArtifact(a[1], a[2] == "on")) _out.WriteLine($"no artifact {a[1]}");
                        World.Step();
                        break;
                    default:
                        // Commands not handled above are looked up among the ones the job files
                        // registered, using the lowercased name.
                        if (_jobCommands != null && _jobCommands.TryGetValue(a[0].ToLowerInvariant(), out var run)) run(this, a);
                        else _out.WriteLine($"unknown command: {a[0]}");
                        break;
                }
            }
            catch (Exception e) when (e is FormatException || e is IndexOutOfRangeException || e is ArgumentException || e is NullReferenceException)
            {
                _out.WriteLine($"bad command: {line} ({e.Message})");
            }
            return true;
        }

        /// <summary>Players' state as the game holds it, with the plug-in's server-side roulette counters.</summary>
        public IEnumerable<string> Status()
        {
            if (Run.instance == null) { yield return "no run"; yield break; }
            // stageClearCount counts cleared stages, so the first stage of a run shows as "stage
            // 1".
            yield return $"stage {Run.instance.stageClearCount + 1} ({UnityEngine.SceneManagement.SceneManager.GetActiveScene().name})";
            // Players are numbered from 1 to match GameRun.Player, the same numbering that Master
            // and the commands use.
            for (int n = 1; n <= PlayerCharacterMasterController.instances.Count; n++)
            {
                var pc = GameRun.Player(n);
                var m = pc.master;
                var inv = m.inventory;
                string items = string.Join(", ", inv.itemAcquisitionOrder.Select(i => $"{Language.GetString(ItemCatalog.GetItemDef(i).nameToken)} x{inv.GetItemCountEffective(i)}"));
                var eq = EquipmentCatalog.GetEquipmentDef(inv.currentEquipmentIndex);
                var st = RouletteManager.GetServerState(m);
                yield return $"{pc.networkUser.userName}: money {m.money}, lunar coins {pc.networkUser.lunarCoins}, {(m.hasBody ? "alive" : "dead")}" +
                             $", equipment {(eq != null ? Language.GetString(eq.nameToken) : "none")}, items [{items}]";
                // The roulette counters are only printed when the player has server state and the
                // server is active.
                if (st != null && UnityEngine.Networking.NetworkServer.active)
                    yield return $"  roulette: free {st.FreeRollsAvailable}, quality {st.FreeQualityRollsAvailable}, legendary {st.FreeLegendaryRollsAvailable}, uncommon {st.FreeUncommonRollsAvailable}, boss {st.FreeBossRollsAvailable}" +
                                 $", equipment {st.FreeEquipmentRollsAvailable}, lunar {st.FreeLunarRollsAvailable}, void potential {st.FreeVoidPotentialRollsAvailable}, void {st.PendingVoidRollsAvailable}" +
                                 $", solitude {st.SolitudeRollsAvailable}, paid this stage {st.PaidRollsThisStage}, total {st.TotalRolls}";
                // After each player's own lines come the chaos and decision lines. The stage and
                // menu lines follow once, after all players.
                yield return ChaosStatus(m);
                foreach (var s in DecisionStatus(m)) yield return s;
            }
            foreach (var s in ChaosStageStatus()) yield return s;
            foreach (var s in MenusStatus()) yield return s;
        }

        /// <summary>A spawned interactable by its number (#n as printed) or the last one of a kind.</summary>
        private static GameObject Spawned(string which) =>
            int.TryParse(which.TrimStart('#'), out int n) ? Interactables.Spawned.ElementAtOrDefault(n - 1)
                : Interactables.Spawned.LastOrDefault(g => g != null && g.name.StartsWith(Interactables.Card(which).prefab.name));

        /// <summary>Gives an item (or sets the equipment) named in English or by internal name.</summary>
        private void Give(CharacterMaster master, string what)
        {
            var parts = what.Split(' ');
            int count = 1;
            // A trailing number is taken as the count: "Syringe 3" gives 3 Syringes. A single word
            // is always treated as the name. TryParse sets count to 0 when it fails, which is why
            // the else branch puts it back to 1.
            if (parts.Length > 1 && int.TryParse(parts[^1], out count)) what = string.Join(" ", parts[..^1]);
            else count = 1;
            var pickup = PickupCatalog.GetPickupDef(Content.FindPickup(what));
            if (pickup == null) { _out.WriteLine($"no item or equipment named {what}"); return; }
            // Items are given permanently with the count. Equipment replaces whatever is in the
            // active slot, and the count is ignored.
            if (pickup.itemIndex != ItemIndex.None) master.inventory.GiveItemPermanent(pickup.itemIndex, count);
            else master.inventory.SetEquipmentIndex(pickup.equipmentIndex, ref master.inventory.activeEquipmentLocation);
        }

        /// <summary>
        /// Players are numbered from 1. A word that is not a number throws FormatException, which
        /// Execute catches.
        /// </summary>
        internal static CharacterMaster Master(string player) => GameRun.Player(int.Parse(player)).master;

        /// <summary>
        /// The invariant culture makes "0.5" parse as a half on machines whose locale uses a
        /// decimal comma.
        /// </summary>
        internal static float ParseFloat(string s) => float.Parse(s, CultureInfo.InvariantCulture);

        /// <summary>
        /// The key name is matched ignoring case, so "space" gives KeyCode.Space. An unknown name
        /// throws ArgumentException, which Execute catches.
        /// </summary>
        private static KeyCode ParseKey(string s) => (KeyCode)Enum.Parse(typeof(KeyCode), s, true);

        public void Dispose()
        {
            // All loaded plug-ins are unloaded before the world is reset.
            Chainloader.UnloadAll();
            World.Reset();
        }
    }
}
