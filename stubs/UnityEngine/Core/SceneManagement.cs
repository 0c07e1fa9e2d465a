// Stand-in for UnityEngine.SceneManagement (host engine, not rebuilt): scenes as lists of root objects, the
// active scene, the DontDestroyOnLoad scene, and the load/unload events.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.SceneManagement
{
    internal sealed class SceneData
    {
        internal readonly int handle;
        internal string name;
        internal string path;
        internal int buildIndex = -1;
        internal bool loaded = true;
        internal readonly List<GameObject> roots = new List<GameObject>();

        internal SceneData(int handle, string name)
        {
            this.handle = handle;
            this.name = name;
            path = "Assets/Scenes/" + name + ".unity";
        }
    }

    [Serializable]
    public struct Scene : IEquatable<Scene>
    {
        private readonly SceneData data;

        internal Scene(SceneData data)
        {
            this.data = data;
        }

        internal SceneData Data => data;

        public int handle => data?.handle ?? 0;
        public string name
        {
            get => data?.name;
            set
            {
                if (data != null) data.name = value;
            }
        }

        public string path => data?.path;
        public int buildIndex => data?.buildIndex ?? -1;
        public bool isLoaded => data != null && data.loaded;
        public bool IsValid() => data != null && SceneManager.AllScenes().Contains(data);

        public GameObject[] GetRootGameObjects() => data == null ? new GameObject[0] : data.roots.Where(g => !g.m_Destroyed).ToArray();

        public void GetRootGameObjects(List<GameObject> rootGameObjects)
        {
            rootGameObjects.Clear();
            rootGameObjects.AddRange(GetRootGameObjects());
        }

        public static bool operator ==(Scene lhs, Scene rhs) => lhs.handle == rhs.handle;
        public static bool operator !=(Scene lhs, Scene rhs) => lhs.handle != rhs.handle;
        public bool Equals(Scene other) => handle == other.handle;
        public override bool Equals(object other) => other is Scene s && Equals(s);
        public override int GetHashCode() => handle;
        public override string ToString() => name ?? "(invalid scene)";
    }

    public enum LoadSceneMode
    {
        Single = 0,
        Additive = 1
    }

    public struct LoadSceneParameters
    {
        public LoadSceneMode loadSceneMode;

        public LoadSceneParameters(LoadSceneMode mode)
        {
            loadSceneMode = mode;
        }
    }

    public struct CreateSceneParameters
    {
    }

    public static class SceneManager
    {
        private static int nextHandle;
        private static readonly List<SceneData> scenes = new List<SceneData>();
        private static SceneData active;
        private static SceneData dontDestroy;

        public static event Action<Scene, LoadSceneMode> sceneLoaded;
        public static event Action<Scene> sceneUnloaded;
        public static event Action<Scene, Scene> activeSceneChanged;

        static SceneManager()
        {
            ResetScenes();
        }

        internal static void ResetScenes()
        {
            scenes.Clear();
            dontDestroy = null;
            active = NewScene("SampleScene");
            active.buildIndex = 0;
        }

        private static SceneData NewScene(string name)
        {
            var data = new SceneData(++nextHandle, name);
            scenes.Add(data);
            return data;
        }

        // Project assets (prefabs) belong to no scene; this one is never listed, so their scene is not valid.
        internal static readonly SceneData Assets = new SceneData(0, "Assets") { loaded = false };

        internal static SceneData ActiveData => active;

        internal static SceneData DontDestroyScene
        {
            get
            {
                if (dontDestroy == null)
                {
                    dontDestroy = new SceneData(++nextHandle, "DontDestroyOnLoad");
                    scenes.Add(dontDestroy);
                }
                return dontDestroy;
            }
        }

        internal static IEnumerable<SceneData> AllScenes() => scenes.ToArray();

        internal static void MoveRoot(GameObject go, SceneData to)
        {
            if (go.transform.parent != null || ReferenceEquals(go.m_Scene, to)) return;
            go.m_Scene?.roots.Remove(go);
            go.m_Scene = to;
            to.roots.Add(go);
        }

        public static int sceneCount => scenes.Count(s => !ReferenceEquals(s, dontDestroy));

        public static Scene GetActiveScene() => new Scene(active);

        public static Scene GetSceneAt(int index) => new Scene(scenes.Where(s => !ReferenceEquals(s, dontDestroy)).ElementAt(index));

        public static Scene GetSceneByName(string name) => new Scene(scenes.FirstOrDefault(s => s.name == name || s.path == name));

        public static Scene CreateScene(string sceneName) => CreateScene(sceneName, default);

        public static Scene CreateScene(string sceneName, CreateSceneParameters parameters)
        {
            if (scenes.Any(s => s.name == sceneName)) throw new ArgumentException("A scene named " + sceneName + " already exists");
            return new Scene(NewScene(sceneName));
        }

        public static void MoveGameObjectToScene(GameObject go, Scene scene)
        {
            if (go == null) throw new ArgumentException("The GameObject is null");
            if (!scene.IsValid()) throw new ArgumentException("The scene is not valid");
            if (go.transform.parent != null) throw new ArgumentException("Only root GameObjects can be moved to a scene");
            MoveRoot(go, scene.Data);
        }

        public static void LoadScene(string sceneName) => LoadScene(sceneName, LoadSceneMode.Single);

        public static void LoadScene(int sceneBuildIndex) => LoadScene("Scene" + sceneBuildIndex, LoadSceneMode.Single);

        public static Scene LoadScene(string sceneName, LoadSceneParameters parameters)
        {
            LoadScene(sceneName, parameters.loadSceneMode);
            return GetSceneByName(sceneName);
        }

        public static void LoadScene(string sceneName, LoadSceneMode mode)
        {
            if (mode == LoadSceneMode.Single)
            {
                foreach (var s in scenes.ToArray())
                    if (!ReferenceEquals(s, dontDestroy)) Unload(s);
            }
            SceneData data = NewScene(sceneName);
            Time.levelLoadTime = Time.time;
            if (mode == LoadSceneMode.Single || active == null || !scenes.Contains(active))
            {
                Scene old = new Scene(active);
                active = data;
                activeSceneChanged?.Invoke(old, new Scene(data));
            }
            sceneLoaded?.Invoke(new Scene(data), mode);
        }

        public static AsyncOperation LoadSceneAsync(string sceneName) => LoadSceneAsync(sceneName, LoadSceneMode.Single);

        public static AsyncOperation LoadSceneAsync(string sceneName, LoadSceneMode mode)
        {
            LoadScene(sceneName, mode);
            return new AsyncOperation();
        }

        public static AsyncOperation UnloadSceneAsync(Scene scene)
        {
            if (scene.IsValid()) Unload(scene.Data);
            return new AsyncOperation();
        }

        public static AsyncOperation UnloadSceneAsync(string sceneName) => UnloadSceneAsync(GetSceneByName(sceneName));

        private static void Unload(SceneData data)
        {
            foreach (var go in data.roots.ToArray()) Host.DestroyNow(go);
            data.loaded = false;
            scenes.Remove(data);
            if (ReferenceEquals(active, data)) active = scenes.FirstOrDefault(s => !ReferenceEquals(s, dontDestroy)) ?? NewScene("Untitled");
            sceneUnloaded?.Invoke(new Scene(data));
        }
    }
}
