using ItemRoulette.Hooks;
using RoR2;

namespace ItemRoulette.Artifacts
{
    /// <summary>
    /// The roulette artifact gates the mod's game hooks: in a run where it is registered but not
    /// enabled the drop hooks are off, where it is enabled they are on. With no artifact registered
    /// they stay on.
    /// </summary>
    public static class RouletteGate
    {
        public static void Init()
        {
            Run.onRunStartGlobal -= OnRunStart;
            Run.onRunStartGlobal += OnRunStart;
            RunArtifactManager.onArtifactEnabledGlobal -= OnArtifactChanged;
            RunArtifactManager.onArtifactEnabledGlobal += OnArtifactChanged;
            RunArtifactManager.onArtifactDisabledGlobal -= OnArtifactChanged;
            RunArtifactManager.onArtifactDisabledGlobal += OnArtifactChanged;
        }

        private static void OnRunStart(Run run) => Apply();

        private static void OnArtifactChanged(RunArtifactManager manager, ArtifactDef def)
        {
            if (def == RouletteArtifact.Def) Apply();
        }

        private static void Apply()
        {
            if (RouletteArtifact.Def == null) return;
            if (RunArtifactManager.instance != null && RunArtifactManager.instance.IsArtifactEnabled(RouletteArtifact.Def))
                DropSuppressionHooks.Init();
            else
                DropSuppressionHooks.Cleanup();
        }
    }
}
