/*
 * Collects feature modules, starts them once in descending Priority order and tears them down in
 * reverse order. It also forwards six global run, stage and scene events to each module that
 * implements the matching listener interface. Modules must be registered before InitializeAll, and
 * listeners only receive events between InitializeAll and CleanupAll. Every call into a module is
 * wrapped, so an exception is logged and the remaining modules still run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ItemRoulette.Core.Modules;
using RoR2;
using UnityEngine.SceneManagement;

namespace ItemRoulette.Core
{
    public interface IModModule
    {
        string Name { get; }
        void Initialize();
        void Cleanup();
        /// <summary>
        /// Default for modules that declare no Priority of their own; a class with a public
        /// Priority property implements this member instead.
        /// </summary>
        int Priority => 0;
    }

    public static class ModuleManager
    {
        /// <summary>
        /// Holds registration order until InitializeAll sorts it in place; that sorted order then
        /// drives initialization, event dispatch and GetModule lookups.
        /// </summary>
        private static readonly List<IModModule> _modules = new List<IModModule>();
        private static bool _initialized = false;

        public static void RegisterModule(IModModule module)
        {
            if (module == null) return;
            // A module registered after InitializeAll is dropped rather than started, because
            // initialization is a single pass.
            if (_initialized)
            {
                UnityEngine.Debug.LogWarning($"[ItemRoulette] Attempted to register module '{module.Name}' after ModuleManager has already initialized.");
                return;
            }
            _modules.Add(module);
        }

        public static T GetModule<T>() where T : class, IModModule
        {
            // Returns the first module assignable to T in the current list order, or null when
            // none matches.
            return _modules.OfType<T>().FirstOrDefault();
        }

        public static void InitializeAll()
        {
            if (_initialized) return;

            // Descending sort, so a module with Priority 110 comes before one with 100. Modules
            // with equal priority have no guaranteed relative order, because List.Sort is not
            // stable.
            _modules.Sort((a, b) => b.Priority.CompareTo(a.Priority));

            // The dispatchers read _modules on each event, so listeners are called in the same
            // priority order used for initialization.
            Run.onRunStartGlobal += DispatchRunStart;
            Run.onRunDestroyGlobal += DispatchRunDestroy;
            Stage.onStageStartGlobal += DispatchStageStart;
            Stage.onServerStageComplete += DispatchServerStageComplete;
            SceneExitController.onBeginExit += DispatchSceneExitBegin;
            SceneManager.sceneLoaded += DispatchSceneLoaded;

            foreach (var module in _modules)
            {
                try
                {
                    module.Initialize();
                }
                catch (Exception e)
                {
                    UnityEngine.Debug.LogError($"[ItemRoulette] Exception initializing module '{module.Name}': {e}");
                }
            }
            // Set even when some modules threw, so a failed module is not retried and a second
            // call returns early.
            _initialized = true;
        }

        public static void CleanupAll()
        {
            if (!_initialized) return;

            Run.onRunStartGlobal -= DispatchRunStart;
            Run.onRunDestroyGlobal -= DispatchRunDestroy;
            Stage.onStageStartGlobal -= DispatchStageStart;
            Stage.onServerStageComplete -= DispatchServerStageComplete;
            SceneExitController.onBeginExit -= DispatchSceneExitBegin;
            SceneManager.sceneLoaded -= DispatchSceneLoaded;

            // Walks the sorted list backwards, so the lowest-priority module is cleaned up first
            // and the highest-priority one last.
            for (int i = _modules.Count - 1; i >= 0; i--)
            {
                try
                {
                    _modules[i].Cleanup();
                }
                catch (Exception e)
                {
                    UnityEngine.Debug.LogError($"[ItemRoulette] Exception during cleanup of module '{_modules[i].Name}': {e}");
                }
            }

            // Clearing both the list and the flag lets a fresh set of modules be registered and
            // initialized again.
            _modules.Clear();
            _initialized = false;
        }

        private static void DispatchRunStart(Run run)
        {
            // Only modules implementing IRunLifecycleListener are called; a throw in one is logged
            // and the next listener still runs.
            foreach (var module in _modules.OfType<IRunLifecycleListener>())
            {
                try { module.OnRunStart(run); }
                catch (Exception e) { UnityEngine.Debug.LogError($"[ItemRoulette] Error in OnRunStart listener: {e}"); }
            }
        }

        private static void DispatchRunDestroy(Run run)
        {
            foreach (var module in _modules.OfType<IRunLifecycleListener>())
            {
                try { module.OnRunDestroy(run); }
                catch (Exception e) { UnityEngine.Debug.LogError($"[ItemRoulette] Error in OnRunDestroy listener: {e}"); }
            }
        }

        private static void DispatchStageStart(Stage stage)
        {
            foreach (var module in _modules.OfType<IStageLifecycleListener>())
            {
                try { module.OnStageStart(stage); }
                catch (Exception e) { UnityEngine.Debug.LogError($"[ItemRoulette] Error in OnStageStart listener: {e}"); }
            }
        }

        private static void DispatchServerStageComplete(Stage stage)
        {
            foreach (var module in _modules.OfType<IStageLifecycleListener>())
            {
                try { module.OnServerStageComplete(stage); }
                catch (Exception e) { UnityEngine.Debug.LogError($"[ItemRoulette] Error in OnServerStageComplete listener: {e}"); }
            }
        }

        private static void DispatchSceneExitBegin(SceneExitController sec)
        {
            foreach (var module in _modules.OfType<IStageLifecycleListener>())
            {
                try { module.OnSceneExitBegin(sec); }
                catch (Exception e) { UnityEngine.Debug.LogError($"[ItemRoulette] Error in OnSceneExitBegin listener: {e}"); }
            }
        }

        private static void DispatchSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            foreach (var module in _modules.OfType<IStageLifecycleListener>())
            {
                try { module.OnSceneLoaded(scene, mode); }
                catch (Exception e) { UnityEngine.Debug.LogError($"[ItemRoulette] Error in OnSceneLoaded listener: {e}"); }
            }
        }
    }
}
