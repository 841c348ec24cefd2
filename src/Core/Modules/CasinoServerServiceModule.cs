/*
 * Ties the casino server service to the run lifecycle. It is initialized once, and its server and
 * client handlers are re-ensured at every run and stage start. Pending awards are flushed when a
 * stage completes on the server or a scene exit begins, and cleared when the run is destroyed.
 */
using ItemRoulette;
using RoR2;
using UnityEngine.SceneManagement;

namespace ItemRoulette.Core.Modules
{
    public sealed class CasinoServerServiceModule : IModModule, IRunLifecycleListener, IStageLifecycleListener
    {
        public string Name => "CasinoServerService";
        public int Priority => 65;

        public void Initialize()
        {
            CasinoServerService.Init();
        }

        public void Cleanup() { }

        public void OnRunStart(Run run)
        {
            CasinoServerService.EnsureServerHandlers();
            CasinoServerService.EnsureClientHandlers();
        }

        public void OnRunDestroy(Run run)
        {
            // Clears rather than flushes, so awards still pending when the run ends are discarded
            // instead of granted.
            CasinoServerService.ClearPendingAwardsServer();
        }

        public void OnStageStart(Stage stage)
        {
            CasinoServerService.EnsureServerHandlers();
            CasinoServerService.EnsureClientHandlers();
        }

        public void OnServerStageComplete(Stage stage)
        {
            CasinoServerService.FlushAllPendingAwardsServer();
        }

        public void OnSceneExitBegin(SceneExitController sec)
        {
            // Ensure that any pending casino saw awards are granted to active players 
            // BEFORE the scene changes and players or gravity containers are destroyed!
            CasinoServerService.FlushAllPendingAwardsServer();
        }

        public void OnSceneLoaded(Scene scene, LoadSceneMode mode) { }
    }
}
