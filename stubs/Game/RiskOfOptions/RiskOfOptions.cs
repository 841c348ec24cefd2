// Stand-in for the RiskOfOptions plug-in (ModSettingsManager, the option classes and their configs,
// the plug-in class): records each mod's options with their category and tokens, and lets the host
// list the options page and set an option (which sets its ConfigEntry's value) via StandIn.ModOptions.
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using RiskOfOptions.OptionConfigs;
using RiskOfOptions.Options;
using UnityEngine;

namespace RiskOfOptions
{
    [BepInPlugin("com.rune580.riskofoptions", "RiskOfOptions", "2.8.0")]
    public class RiskOfOptionsPlugin : BaseUnityPlugin { }

    /// <summary>
    /// Only records options for StandIn.ModOptions' text page; unlike RiskOfOptions, which builds
    /// the in-game settings menu and its controls, no UI is created here.
    /// </summary>
    public static class ModSettingsManager
    {
        /// <summary>The mod calling in: the plug-in whose type lives in the calling assembly.</summary>
        private static StandIn.ModOptions.Mod Caller(Assembly assembly)
        {
            var info = Chainloader.PluginInfos.Values.FirstOrDefault(p => p.Instance != null && p.Instance.GetType().Assembly == assembly);
            return StandIn.ModOptions.Get(info?.Metadata.GUID ?? assembly.GetName().Name, info?.Metadata.Name ?? assembly.GetName().Name);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void SetModDescriptionToken(string descriptionToken) => Caller(Assembly.GetCallingAssembly()).DescriptionToken = descriptionToken;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void SetModIcon(Sprite iconSprite) => Caller(Assembly.GetCallingAssembly()).Icon = iconSprite;

        public static void AddOption(BaseOption option, string modGuid, string modName, string nameToken, string descToken)
        {
            option.ModGuid = modGuid;
            option.NameToken = nameToken;
            option.DescriptionToken = descToken;
            StandIn.ModOptions.Get(modGuid, modName).Options.Add(option);
        }

        public static void SetCategoryNameToken(string modGuid, BaseOption option, string nameToken) =>
            StandIn.ModOptions.Get(modGuid, modGuid).CategoryTokens[option.Category] = nameToken;
    }
}

namespace RiskOfOptions.OptionConfigs
{
    public class SliderConfig
    {
        public float min;
        public float max = 100f;
        public string FormatString { get; set; } = "{0:0}%";
    }

    public class IntSliderConfig
    {
        public int min;
        public int max = 100;
    }
}

namespace RiskOfOptions.Options
{
    public abstract class BaseOption
    {
        public string ModGuid, NameToken, DescriptionToken;
        public ConfigEntryBase ConfigEntry { get; }
        public string Category => ConfigEntry.Definition.Section;
        public string Name => ConfigEntry.Definition.Key;
        /// <summary>What the options page shows as the control's range, if any.</summary>
        public virtual string Range => "";

        protected BaseOption(ConfigEntryBase entry) { ConfigEntry = entry; }
    }

    public class CheckBoxOption : BaseOption { public CheckBoxOption(ConfigEntry<bool> entry) : base(entry) { } }
    public class KeyBindOption : BaseOption { public KeyBindOption(ConfigEntry<KeyboardShortcut> entry) : base(entry) { } }
    public class StringInputFieldOption : BaseOption { public StringInputFieldOption(ConfigEntry<string> entry) : base(entry) { } }

    public class ChoiceOption : BaseOption
    {
        public ChoiceOption(ConfigEntryBase entry) : base(entry) { }
        public override string Range => ConfigEntry.SettingType.IsEnum ? string.Join("|", System.Enum.GetNames(ConfigEntry.SettingType)) : "";
    }

    public class SliderOption : BaseOption
    {
        public readonly SliderConfig Config;
        public SliderOption(ConfigEntry<float> entry, SliderConfig config) : base(entry) { Config = config ?? new SliderConfig(); }
        public override string Range => $"{Config.min}..{Config.max}";
    }

    public class IntSliderOption : BaseOption
    {
        public readonly IntSliderConfig Config;
        public IntSliderOption(ConfigEntry<int> entry, IntSliderConfig config) : base(entry) { Config = config ?? new IntSliderConfig(); }
        public override string Range => $"{Config.min}..{Config.max}";
    }
}

namespace StandIn
{
    /// <summary>The options page the RiskOfOptions stand-in keeps, for the host.</summary>
    public static class ModOptions
    {
        public sealed class Mod
        {
            public string Guid, Name, DescriptionToken;
            public Sprite Icon;
            public readonly List<BaseOption> Options = new List<BaseOption>();
            public readonly Dictionary<string, string> CategoryTokens = new Dictionary<string, string>();
        }

        public static readonly List<Mod> Mods = new List<Mod>();

        /// <summary>
        /// Every registered mod, option and category token is dropped on World.OnReset.
        /// RiskOfOptions keeps registrations for the whole session, so a mod that registers only
        /// once loses its options here after a reset.
        /// </summary>
        static ModOptions() => World.OnReset += Mods.Clear;

        internal static Mod Get(string guid, string name)
        {
            var mod = Mods.FirstOrDefault(m => m.Guid == guid);
            if (mod == null) Mods.Add(mod = new Mod { Guid = guid, Name = name });
            return mod;
        }

        /// <summary>The options page: per mod its description, then per category its options with their values.</summary>
        public static List<string> Page()
        {
            string L(string token) => token == null ? "" : RoR2.Language.GetString(token);
            var lines = new List<string>();
            foreach (var mod in Mods)
            {
                lines.Add($"== {mod.Name} ({mod.Guid}){(mod.DescriptionToken != null ? ": " + L(mod.DescriptionToken) : "")}{(mod.Icon != null ? " [icon]" : "")}");
                foreach (var cat in mod.Options.GroupBy(o => o.Category))
                {
                    lines.Add($"-- {(mod.CategoryTokens.TryGetValue(cat.Key, out var t) ? L(t) : cat.Key)}");
                    foreach (var o in cat)
                        lines.Add($"   {o.Name} = {o.ConfigEntry.GetSerializedValue()}  ({L(o.NameToken)}{(o.Range != "" ? ", " + o.Range : "")})");
                }
            }
            return lines;
        }

        /// <summary>Sets an option by its config key (or name token), as the page's control would: the ConfigEntry's value changes.</summary>
        public static bool Set(string key, string value)
        {
            var option = Mods.SelectMany(m => m.Options).FirstOrDefault(o =>
                string.Equals(o.Name, key, System.StringComparison.OrdinalIgnoreCase) || string.Equals(o.NameToken, key, System.StringComparison.OrdinalIgnoreCase));
            if (option == null) return false;
            try { option.ConfigEntry.SetSerializedValue(value); }
            catch (System.Exception e) when (e is System.FormatException || e is System.ArgumentException || e is System.OverflowException) { return false; }
            return true;
        }
    }
}
