/*
 * Creates one persistent root object carrying the roulette, admin, casino, toast and journal UI
 * components, and resets or finishes UI state at run and stage boundaries. At Priority 10 it
 * initializes after, and cleans up before, every module with a higher priority.
 */
using ItemRoulette.UI;
using RoR2;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace ItemRoulette.Core.Modules
{
    public sealed class RouletteUIModule : IModModule, IRunLifecycleListener, IStageLifecycleListener
    {
        public string Name => "RouletteUI";
        public int Priority => 10;

        private GameObject _uiRoot;

        public void Initialize()
        {
            _uiRoot = new GameObject("ItemRoulette_UIRoot");
            _uiRoot.AddComponent<RouletteUI>();
            _uiRoot.AddComponent<AdminMenuUI>();
            _uiRoot.AddComponent<CasinoRouletteUI>();
            _uiRoot.AddComponent<NotificationToastUI>();
            _uiRoot.AddComponent<NotificationJournalUI>();
            // DontDestroyOnLoad keeps the root and its components alive across scene loads, so
            // they are created once per initialization.
            Object.DontDestroyOnLoad(_uiRoot);
        }

        public void Cleanup()
        {
            if (_uiRoot != null)
            {
                Object.Destroy(_uiRoot);
                _uiRoot = null;
            }
            // Runs even when the root was never created or is already gone.
            UiCommon.Cleanup();
        }

        public void OnRunStart(Run run)
        {
            RouletteUI.Instance?.ResetUI(false);
        }

        public void OnRunDestroy(Run run) { }

        public void OnStageStart(Stage stage)
        {
            RouletteUI.Instance?.ResetUI(true);
        }

        public void OnServerStageComplete(Stage stage)
        {
            // Both stage completion and scene exit finish the transition and any running casino
            // spin, so whichever event fires first handles it; null instances are skipped.
            RouletteUI.Instance?.HandleSceneExitTransition();
            CasinoRouletteUI.Instance?.ForceFinishSpinImmediate();
        }

        public void OnSceneExitBegin(SceneExitController sec)
        {
            RouletteUI.Instance?.HandleSceneExitTransition();
            CasinoRouletteUI.Instance?.ForceFinishSpinImmediate();
        }

        public void OnSceneLoaded(Scene scene, LoadSceneMode mode) { }
    }
}
