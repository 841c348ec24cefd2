/*
 * Hands the BepInEx ConfigFile received at construction to ModConfig, then initializes the options
 * and external-mod compatibility layers. Priority 100 puts it ahead of any module with a lower
 * priority.
 */
using BepInEx.Configuration;
using ItemRoulette.Configuration;

namespace ItemRoulette.Core.Modules
{
    public sealed class ConfigurationModule : IModModule
    {
        private readonly ConfigFile _config;

        public ConfigurationModule(ConfigFile config)
        {
            _config = config;
        }

        public string Name => "Configuration";
        public int Priority => 100;

        public void Initialize()
        {
            ModConfig.Init(_config);
            RiskOfOptionsCompat.Init();
            
            // Initialize external mod compatibility
            ItemRoulette.Compat.ZetAspectsCompat.Init();
            ItemRoulette.Compat.QualityCompat.Init();
        }

        public void Cleanup() { }
    }
}
