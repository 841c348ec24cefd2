/*
 * Initializes ServerEvents once and re-ensures its client message handler at every run start and
 * stage start; all other lifecycle callbacks do nothing. Priority 75 places it between
 * NetworkModule (80) and ServerSpinServiceModule (70) in the sorted order.
 */
using ItemRoulette;
using RoR2;
using UnityEngine.SceneManagement;

namespace ItemRoulette.Core.Modules
{
    public sealed class ServerEventsModule : IModModule, IRunLifecycleListener, IStageLifecycleListener
    {
        public string Name => "ServerEvents";
        public int Priority => 75;

        public void Initialize()
        {
            ServerEvents.Init();
        }

        public void Cleanup() { }

        public void OnRunStart(Run run)
        {
            ServerEvents.EnsureClientHandlerRegistered();
        }

        public void OnRunDestroy(Run run) { }

        public void OnStageStart(Stage stage)
        {
            ServerEvents.EnsureClientHandlerRegistered();
        }

        public void OnServerStageComplete(Stage stage) { }

        public void OnSceneExitBegin(SceneExitController sec) { }

        public void OnSceneLoaded(Scene scene, LoadSceneMode mode) { }
    }
}
