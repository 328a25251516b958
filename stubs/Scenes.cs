// Stand-in for Unity's scenes (UnityEngine.SceneManagement): only what src/ and example/ call.
using System.Linq;
using UnityEngine.Events;

namespace UnityEngine
{
    public sealed class AsyncOperation { }
}

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single, Additive }

    public struct Scene
    {
        private readonly int handle;
        private readonly Game game;
        public string name { get; }

        internal Scene(int handle, string name, Game game)
        {
            this.handle = handle;
            this.name = name;
            this.game = game;
        }

        public bool isLoaded => game != null && game.scenes.Contains(this);
        public bool IsValid() => isLoaded;
        public static bool operator ==(Scene a, Scene b) => a.handle == b.handle;
        public static bool operator !=(Scene a, Scene b) => a.handle != b.handle;
        public override bool Equals(object other) => other is Scene scene && scene == this;
        public override int GetHashCode() => handle;
    }

    public static class SceneManager
    {
        public static event UnityAction<Scene> sceneUnloaded
        {
            add { Game.Current.sceneUnloaded += value; }
            remove { Game.Current.sceneUnloaded -= value; }
        }

        public static Scene GetActiveScene() => Game.Current.active;
        public static Scene GetSceneByName(string name) => Game.Current.scenes.FirstOrDefault(s => s.name == name);
        public static void MoveGameObjectToScene(GameObject go, Scene scene) => go.scene = scene;

        public static bool SetActiveScene(Scene scene)
        {
            // The active scene is set even when the scene is not loaded, unlike Unity, which then
            // leaves the active scene as it was and returns false.
            Game.Current.active = scene;
            return scene.isLoaded;
        }

        // Loads an empty scene at once, for the example to build from code.
        public static void LoadScene(string sceneName, LoadSceneMode mode)
        {
            if (mode != LoadSceneMode.Additive) { throw new System.NotSupportedException("The stand-in loads scenes additively only."); }
            Game.Current.Load(sceneName);
        }

        // Unloads at once: destroys the scene's objects, then raises sceneUnloaded.
        public static AsyncOperation UnloadSceneAsync(string sceneName)
        {
            Game game = Game.Current;
            Scene scene = GetSceneByName(sceneName);
            foreach (GameObject gameObject in game.objects.Where(o => o.scene == scene).ToArray()) { Object.Destroy(gameObject); }
            game.scenes.Remove(scene);
            if (game.active == scene) { game.active = game.scenes[0]; }
            game.sceneUnloaded?.Invoke(scene);
            return new AsyncOperation();
        }
    }
}
