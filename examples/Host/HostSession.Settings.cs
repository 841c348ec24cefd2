// Host commands for the settings: the options page (RiskOfOptions stand-in), setting an option and
// the game's language.
using System;
using System.Linq;
using StandIn;

namespace ItemRoulette.Host
{
    public sealed partial class HostSession
    {
        private static readonly bool _optionsCommand = AddCommand("options", (h, a) =>
        {
            h._out.WriteLine($"config file: {h.Plugin.Config.ConfigFilePath}");
            if (ModOptions.Mods.Count == 0) h._out.WriteLine("no options page (start with --with RiskOfOptions)");
            foreach (var line in ModOptions.Page()) h._out.WriteLine(line);
        });

        // Through the options page when it shows the key; a key it does not show is set in the
        // plug-in's config as a config editor would.
        private static readonly bool _optionCommand = AddCommand("option", (h, a) =>
        {
            string key = a[1], value = string.Join(" ", a.Skip(2));
            if (ModOptions.Set(key, value)) h._out.WriteLine($"option {key} = {value}");
            else
            {
                var entry = h.Plugin.Config.Where(kv => string.Equals(kv.Key.Key, key, StringComparison.OrdinalIgnoreCase)).Select(kv => kv.Value).FirstOrDefault();
                if (entry == null) { h._out.WriteLine($"no option {key}"); return; }
                entry.SetSerializedValue(value);
                h._out.WriteLine($"config {entry.Definition} = {entry.GetSerializedValue()}");
            }
            World.Step();
        });

        private static readonly bool _languageCommand = AddCommand("language", (h, a) =>
        {
            GameRun.SetLanguage(a[1]);
            World.Step();
            h._out.WriteLine($"game language: {RoR2.Language.currentLanguageName}");
        });
    }
}
