// Stand-in for UnityEngine.SceneManagement (host engine, not rebuilt): scenes as lists of root objects and the
// active scene.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.SceneManagement
{
    internal sealed class SceneData
    {
        internal readonly int handle;
        internal string name;
        internal bool loaded = true;
        internal readonly List<GameObject> roots = new List<GameObject>();

        internal SceneData(int handle, string name)
        {
            this.handle = handle;
            this.name = name;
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

        public bool isLoaded => data != null && data.loaded;
        public bool IsValid() => data != null && SceneManager.AllScenes().Contains(data);

        /// <summary>
        /// A default Scene with no data gives an empty array here, unlike Unity, which throws an
        /// ArgumentException for an invalid scene.
        /// </summary>
        public GameObject[] GetRootGameObjects() => data == null ? new GameObject[0] : data.roots.Where(g => !g.m_Destroyed).ToArray();

        public static bool operator ==(Scene lhs, Scene rhs) => lhs.handle == rhs.handle;
        public static bool operator !=(Scene lhs, Scene rhs) => lhs.handle != rhs.handle;
        public bool Equals(Scene other) => handle == other.handle;
        public override bool Equals(object other) => other is Scene s && Equals(s);
        public override int GetHashCode() => handle;
        public override string ToString() => name ?? "(invalid scene)";
    }

    public static class SceneManager
    {
        private static int nextHandle;
        private static readonly List<SceneData> scenes = new List<SceneData>();
        private static SceneData active;

        static SceneManager()
        {
            active = NewScene("SampleScene");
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

        internal static IEnumerable<SceneData> AllScenes() => scenes.ToArray();

        internal static void MoveRoot(GameObject go, SceneData to)
        {
            if (go.transform.parent != null || ReferenceEquals(go.m_Scene, to)) return;
            go.m_Scene?.roots.Remove(go);
            go.m_Scene = to;
            to.roots.Add(go);
        }

        public static int sceneCount => scenes.Count;

        public static Scene GetActiveScene() => new Scene(active);

        public static Scene GetSceneAt(int index) => new Scene(scenes[index]);

        public static void MoveGameObjectToScene(GameObject go, Scene scene)
        {
            if (go == null) throw new ArgumentException("The GameObject is null");
            if (!scene.IsValid()) throw new ArgumentException("The scene is not valid");
            if (go.transform.parent != null) throw new ArgumentException("Only root GameObjects can be moved to a scene");
            MoveRoot(go, scene.Data);
        }
    }
}
