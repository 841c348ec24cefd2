// Host commands for the mod's windows and input: `clickrow <button> <row text>` clicks the button on
// the row whose label holds that text (the admin panel's Test/Spin per chaos event), `down`/`up
// <KeyCode>` hold a key down until let go, `typing on|off` puts the player in the chat box;
// Status() adds the cursor, time, pause screen, open windows and the local player's input.
using System.Collections.Generic;
using System.Linq;
using ItemRoulette.UI;
using RoR2;
using StandIn;
using UnityEngine;

namespace ItemRoulette.Host
{
    public sealed partial class HostSession
    {
        private static readonly bool _clickRowCommand = AddCommand("clickrow", (h, a) =>
        {
            World.Step();
            string button = a[1], row = string.Join(" ", a.Skip(2));
            var label = ScreenLog.Entries.FirstOrDefault(e => e.Kind != "button" && e.Text.IndexOf(row, System.StringComparison.OrdinalIgnoreCase) >= 0);
            var hit = label == null ? null : ScreenLog.Entries
                .Where(e => e.Kind == "button" && e.Text.IndexOf(button, System.StringComparison.OrdinalIgnoreCase) >= 0
                            && e.Rect.center.y >= label.Rect.yMin && e.Rect.center.y <= label.Rect.yMax && e.Rect.x >= label.Rect.x)
                .OrderBy(e => e.Rect.x).FirstOrDefault();
            if (hit == null) { h._out.WriteLine($"no \"{button}\" on a row reading \"{row}\""); return; }
            StandIn.Input.Click(hit.Rect.center);
            World.Run(0.1f);
        });

        private static readonly bool _downCommand = AddCommand("down", (h, a) => { StandIn.Input.Hold(ParseKey(a[1])); World.Run(0.1f); });
        private static readonly bool _upCommand = AddCommand("up", (h, a) => { StandIn.Input.Release(ParseKey(a[1])); World.Run(0.1f); });

        private static readonly bool _typingCommand = AddCommand("typing", (h, a) =>
        {
            RoR2.UI.ChatBox.IsActive = a[1] == "on";
            World.Step();
        });

        /// <summary>The cursor, time, pause screen, the mod's open windows and the local player's input.</summary>
        private static IEnumerable<string> MenusStatus()
        {
            var windows = new List<string>();
            if (AdminMenuUI.Instance != null && AdminMenuUI.Instance.IsOpen) windows.Add("admin");
            if (CasinoRouletteUI.IsOpen) windows.Add("casino");
            if (NotificationJournalUI.IsOpen) windows.Add("journal");
            yield return $"ui: cursor {(MPEventSystemManager.kbmEventSystem.cursorOpenerCount > 0 ? "shown" : "hidden")}, time scale {Time.timeScale:0.##}" +
                         $", pause screen {(PauseManager.isPaused ? "open" : "closed")}, windows [{string.Join(", ", windows)}], typing {(RoR2.UI.ChatBox.IsActive ? "on" : "off")}";
            var bank = LocalUserManager.GetFirstLocalUser()?.cachedMaster?.GetBody()?.inputBank;
            if (bank == null) yield break;
            var down = new (string name, bool down)[] { ("primary", bank.skill1.down), ("secondary", bank.skill2.down), ("utility", bank.skill3.down), ("special", bank.skill4.down), ("jump", bank.jump.down), ("sprint", bank.sprint.down) };
            yield return $"input: move ({bank.moveVector.x:0.#}, {bank.moveVector.z:0.#}), buttons [{string.Join(", ", down.Where(d => d.down).Select(d => d.name))}]";
        }
    }
}
