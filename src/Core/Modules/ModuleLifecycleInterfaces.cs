using RoR2;
using UnityEngine.SceneManagement;

namespace ItemRoulette.Core.Modules
{
    /// <summary>
    /// Implemented by modules that need a per-run hook.
    /// </summary>
    public interface IRunLifecycleListener
    {
        void OnRunStart(Run run);
        void OnRunDestroy(Run run);
    }

    /// <summary>
    /// Implemented by modules that need a per-stage hook.
    /// </summary>
    public interface IStageLifecycleListener
    {
        void OnStageStart(Stage stage);
        void OnServerStageComplete(Stage stage);
        void OnSceneExitBegin(SceneExitController sec);
        void OnSceneLoaded(Scene scene, LoadSceneMode mode);
    }
}
