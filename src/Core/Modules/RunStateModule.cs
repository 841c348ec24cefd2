/*
 * Resets roulette run state and synced configuration at both run start and run destroy, and resets
 * stage state at each stage start. On server stage completion it clears temporary artifacts,
 * restores gravity and clears tier multipliers, in that order.
 */
using RoR2;
using UnityEngine.SceneManagement;

namespace ItemRoulette.Core.Modules
{
    public sealed class RunStateModule : IModModule, IRunLifecycleListener, IStageLifecycleListener
    {
        public string Name => "RunState";
        public int Priority => 60;

        public void Initialize() { }

        public void Cleanup() { }

        public void OnRunStart(Run run)
        {
            RouletteManager.Instance.ResetForNewRun();
            Configuration.ModConfig.ResetSyncedConfig();
        }

        public void OnRunDestroy(Run run)
        {
            RouletteManager.Instance.ResetForNewRun();
            Configuration.ModConfig.ResetSyncedConfig();
        }

        public void OnStageStart(Stage stage)
        {
            RouletteManager.Instance.ResetForNewStage();
        }

        public void OnServerStageComplete(Stage stage)
        {
            RunStateStore.Instance.ClearStageTemporaryArtifacts();
            RunStateStore.Instance.RestoreStageGravity();
            RunStateStore.Instance.ClearPlayerTierMultipliers();
        }

        public void OnSceneExitBegin(SceneExitController sec) { }

        public void OnSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            // sceneLoaded also fires for scenes outside a run, such as menus; those are ignored
            // here.
            if (Run.instance != null)
            {
                RouletteManager.Instance.CheckAndHandleStageTransition();
            }
        }
    }
}
