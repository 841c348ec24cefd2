/*
 * Initializes the network helper once and re-ensures its server message handler at every run start
 * and stage start; it reacts to no other lifecycle event. At Priority 80 it initializes and
 * receives each event before modules with a lower priority.
 */
using ItemRoulette;
using RoR2;
using UnityEngine.SceneManagement;
using UnityEngine.Networking;

namespace ItemRoulette.Core.Modules
{
    public sealed class NetworkModule : IModModule, IRunLifecycleListener, IStageLifecycleListener
    {
        public string Name => "Networking";
        public int Priority => 80;

        public void Initialize()
        {
            NetworkHelper.Init();
        }

        public void Cleanup() { }

        public void OnRunStart(Run run)
        {
            NetworkHelper.EnsureServerHandlerRegistered();
        }

        public void OnRunDestroy(Run run) { }

        public void OnStageStart(Stage stage)
        {
            NetworkHelper.EnsureServerHandlerRegistered();
        }

        public void OnServerStageComplete(Stage stage) { }

        public void OnSceneExitBegin(SceneExitController sec) { }

        public void OnSceneLoaded(Scene scene, LoadSceneMode mode) { }
    }
}
