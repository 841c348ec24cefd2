/*
 * Initializes ServerSpinService once and, at every run start and stage start, re-ensures its
 * server handlers before its client handlers; it does nothing on the other lifecycle events. With
 * Priority 70 it receives each run and stage event before CasinoServerServiceModule at 65.
 */
using ItemRoulette;
using RoR2;
using UnityEngine.SceneManagement;

namespace ItemRoulette.Core.Modules
{
    public sealed class ServerSpinServiceModule : IModModule, IRunLifecycleListener, IStageLifecycleListener
    {
        public string Name => "ServerSpinService";
        public int Priority => 70;

        public void Initialize()
        {
            ServerSpinService.Init();
        }

        public void Cleanup() { }

        public void OnRunStart(Run run)
        {
            ServerSpinService.EnsureServerHandlers();
            ServerSpinService.EnsureClientHandlers();
        }

        public void OnRunDestroy(Run run) { }

        public void OnStageStart(Stage stage)
        {
            ServerSpinService.EnsureServerHandlers();
            ServerSpinService.EnsureClientHandlers();
        }

        public void OnServerStageComplete(Stage stage) { }

        public void OnSceneExitBegin(SceneExitController sec) { }

        public void OnSceneLoaded(Scene scene, LoadSceneMode mode) { }
    }
}
