/*
 * Acts as the BepInEx entry point, registering the configuration, localization, network, server,
 * run-state, drop-suppression and UI modules with ModuleManager during Awake. It then initializes
 * them together and logs the configured hotkeys, and on destruction hands teardown back to
 * ModuleManager.
 */
using BepInEx;
using ItemRoulette.Configuration;
using ItemRoulette.Core.Modules;

namespace ItemRoulette
{
    /// <summary>
    /// The attribute takes its identity from the constants below, and the soft dependencies let
    /// BepInEx load this plugin whether or not those plugins are installed.
    /// </summary>
    [BepInPlugin(PluginGUID, PluginName, PluginVersion)]
    [BepInDependency("com.rune580.riskofoptions", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("com.TPDespair.ZetAspects", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("com.Gorakh.ItemQualities", BepInDependency.DependencyFlags.SoftDependency)]
    public class ItemRoulettePlugin : BaseUnityPlugin
    {
        public const string PluginGUID = "com.user.itemroulette";
        public const string PluginName = "ItemRoulette";
        public const string PluginVersion = "1.4.4";

        private void Awake()
        {
            // Реєструємо всі модулі
            ModuleManager.RegisterModule(new ConfigurationModule(this.Config));
            ModuleManager.RegisterModule(new LocalizationModule(this.Info.Location));
            ModuleManager.RegisterModule(new NetworkModule());
            ModuleManager.RegisterModule(new ServerEventsModule());
            ModuleManager.RegisterModule(new ServerSpinServiceModule());
            ModuleManager.RegisterModule(new CasinoServerServiceModule());
            ModuleManager.RegisterModule(new RunStateModule());
            ModuleManager.RegisterModule(new DropSuppressionModule());
            ModuleManager.RegisterModule(new RouletteUIModule());

            // Initialization is called only after all nine modules above are registered.
            ModuleManager.InitializeAll();

            Logger.LogInfo($"[{PluginName} v{PluginVersion}] Все модули успешно загружены! Рулетка: [{ModConfig.HotkeyKey}], Казино: [{ModConfig.CasinoToggleHotkeyKey}], Админ: [{ModConfig.AdminMenuHotkeyKey}]");
        }

        private void OnDestroy()
        {
            // Unity calls OnDestroy when the plugin component is destroyed, so module cleanup is
            // delegated to ModuleManager here.
            ModuleManager.CleanupAll();
        }
    }
}
