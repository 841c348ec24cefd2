// Stand-in scene loading: unloads the current scene's objects, creates the new scene's own objects
// (the caller's) and raises SceneManager.sceneLoaded.
namespace StandIn
{
    public static class Scenes
    {
        public static void Load(string sceneName, System.Action createSceneObjects = null)
        {
            World.UnloadScene();
            createSceneObjects?.Invoke();
            UnityEngine.SceneManagement.SceneManager.Load(sceneName);
        }
    }
}
