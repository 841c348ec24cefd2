/*
 * Installs the drop suppression hooks on initialize and removes them on cleanup, and resets drop
 * state at each run start and stage start.
 */
using ItemRoulette.Hooks;
using RoR2;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;

namespace ItemRoulette.Core.Modules
{
    public sealed class DropSuppressionModule : IModModule, IRunLifecycleListener, IStageLifecycleListener
    {
        public string Name => "DropSuppression";
        public int Priority => 50;

        public void Initialize()
        {
            DropSuppressionHooks.Init();
        }

        public void Cleanup()
        {
            DropSuppressionHooks.Cleanup();
        }

        public void OnRunStart(Run run)
        {
            DropStateManager.ResetForNewStage();
        }

        public void OnRunDestroy(Run run) { }

        public void OnStageStart(Stage stage)
        {
            DropStateManager.ResetForNewStage();
            // Only the server broadcasts its configuration, and it does so after the stage reset;
            // on clients a stage start just resets local drop state.
            if (NetworkServer.active)
            {
                DropSuppressionHooks.BroadcastHostConfigSync();
            }
        }

        public void OnServerStageComplete(Stage stage) { }

        public void OnSceneExitBegin(SceneExitController sec) { }

        public void OnSceneLoaded(Scene scene, LoadSceneMode mode) { }
    }
}
