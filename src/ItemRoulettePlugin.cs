/*
 * Sets up the mod's modules when BepInEx loads the plugin, and tears them down when it is
 * destroyed. Awake registers nine modules with ModuleManager in a fixed order, has it initialize
 * them together, then registers the roulette artifact and its gate.
 */
using BepInEx;
using ItemRoulette.Artifacts;
using ItemRoulette.Configuration;
using ItemRoulette.Core;
using ItemRoulette.Core.Modules;

namespace ItemRoulette
{
    /// <summary>
    /// Soft dependencies let the plugin load without those plugins, but when they are present
    /// BepInEx loads them first.
    /// </summary>
    [BepInPlugin(PluginGUID, PluginName, PluginVersion)]
    [BepInDependency("com.rune580.riskofoptions", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("com.bepis.r2api.content_management", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("com.TPDespair.ZetAspects", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("com.Gorakh.ItemQualities", BepInDependency.DependencyFlags.SoftDependency)]
    public class ItemRoulettePlugin : BaseUnityPlugin
    {
        /// <summary>
        /// BepInEx names this plugin's default config file after the GUID, so changing it starts a
        /// fresh settings file.
        /// </summary>
        public const string PluginGUID = "com.user.itemroulette";
        public const string PluginName = "ItemRoulette";
        public const string PluginVersion = "1.5.5";

        /// <summary>
        /// Config is BepInEx's per-plugin config file, and Info.Location is this plugin's DLL path.
        /// </summary>
        private void Awake()
        {
            // 1. Configuration
            ModuleManager.RegisterModule(new ConfigurationModule(Config));

            // 2. Localization
            ModuleManager.RegisterModule(new LocalizationModule(Info.Location));

            // 3. Network
            ModuleManager.RegisterModule(new NetworkModule());

            // 4. Server Events
            ModuleManager.RegisterModule(new ServerEventsModule());

            // 5. Server Spin Service
            ModuleManager.RegisterModule(new ServerSpinServiceModule());

            // 6. Casino Server Service
            ModuleManager.RegisterModule(new CasinoServerServiceModule());

            // 7. Run State Module
            ModuleManager.RegisterModule(new RunStateModule());

            // 8. Drop Suppression Module
            ModuleManager.RegisterModule(new DropSuppressionModule());

            // 9. Roulette UI Module
            ModuleManager.RegisterModule(new RouletteUIModule());

            // Initialize all registered modules
            ModuleManager.InitializeAll();

            // Register the roulette artifact
            RouletteArtifact.Register();

            // Initialize the roulette artifact gate
            RouletteGate.Init();

            // This line runs only if every step above completed without throwing.
            Logger.LogInfo($"[{PluginName} v{PluginVersion}] All modules successfully loaded! Roulette: [{ModConfig.HotkeyKey}], Casino: [{ModConfig.CasinoToggleHotkeyKey}], Admin: [{ModConfig.AdminMenuHotkeyKey}]");
        }

        private void OnDestroy()
        {
            // Unity calls OnDestroy when the plugin's GameObject is destroyed.
            ModuleManager.CleanupAll();
        }
    }
}
