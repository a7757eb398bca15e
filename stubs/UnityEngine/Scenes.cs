// Stand-in for the Unity engine: SceneManagement over the scenes the host registers by path.
using UnityEngine.Events;

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single }

    public struct SceneHandle
    {
        internal int value;
        public static bool operator ==(SceneHandle a, SceneHandle b) => a.value == b.value;
        public static bool operator !=(SceneHandle a, SceneHandle b) => a.value != b.value;
        public override bool Equals(object o) => o is SceneHandle h && h.value == value;
        public override int GetHashCode() => value;
    }

    public struct Scene
    {
        internal const int AssetHandle = -1, DontDestroyHandle = -2;
        readonly int id;
        internal Scene(int id) { this.id = id; }
        public SceneHandle handle => new SceneHandle { value = id };
        public bool IsValid() => id != 0 && id != AssetHandle;
        public string path => id == DontDestroyHandle ? "" : Engine.ScenePath(id);
        public string name => id == DontDestroyHandle ? "DontDestroyOnLoad" : System.IO.Path.GetFileNameWithoutExtension(path);
        public static bool operator ==(Scene a, Scene b) => a.id == b.id;
        public static bool operator !=(Scene a, Scene b) => a.id != b.id;
        public override bool Equals(object o) => o is Scene s && s.id == id;
        public override int GetHashCode() => id;
    }

    public static class SceneManager
    {
        public static event UnityAction<Scene, LoadSceneMode> sceneLoaded;
        public static event UnityAction<Scene> sceneUnloaded;
        internal static void ClearEvents() { sceneLoaded = null; sceneUnloaded = null; }
        internal static void RaiseLoaded(Scene s) => sceneLoaded?.Invoke(s, LoadSceneMode.Single);
        internal static void RaiseUnloaded(Scene s) => sceneUnloaded?.Invoke(s);
        public static Scene GetActiveScene() => new Scene(Engine.ActiveSceneHandle);
        /// <summary>
        /// The mode argument is not passed on, so every loaded scene reports Single to sceneLoaded,
        /// whatever mode the caller gave.
        /// </summary>
        public static AsyncOperation LoadSceneAsync(string sceneName, LoadSceneMode mode) => Engine.RequestLoad(sceneName);
        public static void MoveGameObjectToScene(GameObject go, Scene scene) => go.transform.root.gameObject.sceneHandle = scene.handle.value;
    }
}
