// Stand-in for the Unity engine's scene management (namespace UnityEngine.SceneManagement).
using System;
using System.Linq;

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        public string name;
    }

    public enum LoadSceneMode { Single, Additive }

    public static class SceneManager
    {
        public static event Action<Scene, LoadSceneMode> sceneLoaded;

        /// <summary>
        /// Destroys the scene's objects, all but those marked to survive, and its NavMesh, then raises
        /// sceneLoaded. The host lays out the new scene afterwards.
        /// </summary>
        public static void LoadScene(string sceneName)
        {
            foreach (var go in Object.All.OfType<GameObject>().Where(g => g.transform.parent == null && !g.survives).ToList())
                Object.Destroy(go);
            AI.NavMesh.areas.Clear();
            sceneLoaded?.Invoke(new Scene { name = sceneName }, LoadSceneMode.Single);
        }
    }
}
