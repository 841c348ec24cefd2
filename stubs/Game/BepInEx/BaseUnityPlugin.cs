// Stand-in for BepInEx's plug-in base and metadata (BaseUnityPlugin, PluginInfo, BepInPlugin,
// BepInDependency, Paths): plain types the stand-in Chainloader fills in.
using System;
using System.IO;
using System.Reflection;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }

        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = System.Version.TryParse(Version, out var v) ? v : null;
        }

        internal static BepInPlugin Of(Type type) =>
            type.GetCustomAttribute<BepInPlugin>() ?? throw new InvalidOperationException($"{type.FullName} has no [BepInPlugin]");
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }

        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }

        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
        {
            this.DependencyGUID = DependencyGUID;
            this.Flags = Flags;
        }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
        public string Location { get; internal set; }
        public override string ToString() => $"{Metadata?.Name} {Metadata?.Version}";
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public PluginInfo Info { get; }
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }

        // Runs before Awake: the Chainloader sets the PluginInfo it is loading.
        protected BaseUnityPlugin()
        {
            var meta = BepInPlugin.Of(GetType());
            Info = Chainloader.loading ?? new PluginInfo { Metadata = meta, Location = GetType().Assembly.Location };
            Info.Instance = this;
            // The source is made directly rather than through Logger.CreateLogSource, so it is
            // never registered with BepInEx's log listeners.
            Logger = new ManualLogSource(meta.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"), false, meta);
        }
    }

    public static class Paths
    {
        public static string BepInExRootPath { get; private set; }
        public static string ConfigPath { get; private set; }
        public static string PluginPath { get; private set; }

        /// <summary>
        /// By default the folders sit under the system temp folder. BepInEx roots them at the
        /// BepInEx folder beside the game.
        /// </summary>
        static Paths() => SetRoot(Path.Combine(Path.GetTempPath(), "StandIn-BepInEx"));

        /// <summary>Roots the stand-in's folders: dir/config and dir/plugins.</summary>
        public static void SetRoot(string dir)
        {
            BepInExRootPath = Path.GetFullPath(dir);
            ConfigPath = Path.Combine(BepInExRootPath, "config");
            PluginPath = Path.Combine(BepInExRootPath, "plugins");
        }
    }
}
