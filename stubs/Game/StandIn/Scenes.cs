// Stand-in scene loading: unloads the current scene's objects and raises SceneManager.sceneLoaded.
namespace StandIn
{
    public static class Scenes
    {
        public static void Load(string sceneName)
        {
            World.UnloadScene();
            UnityEngine.SceneManagement.SceneManager.Load(sceneName);
        }
    }
}
