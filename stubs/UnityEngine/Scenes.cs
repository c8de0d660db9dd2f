// Stand-in for Unity's scene management: Scene, SceneManager, SceneUtility, AsyncOperation.
// Scenes are found and filled from the game's files by SceneFiles (Files/).
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine.Events;

namespace UnityEngine
{
    public class AsyncOperation : YieldInstruction
    {
        bool m_done;

        public bool isDone => m_done;

        internal void Complete() => m_done = true;
    }
}

namespace UnityEngine.SceneManagement
{
    internal sealed class SceneData
    {
        public int handle, buildIndex = -1;
        public string name, path;
        public bool loaded;
        public readonly List<GameObject> roots = new List<GameObject>();
    }

    public enum LoadSceneMode { Single, Additive }

    public struct Scene
    {
        int m_Handle;

        internal Scene(int handle) => m_Handle = handle;

        internal SceneData Data => SceneManager.Data(m_Handle);

        public int handle => m_Handle;
        public string name => Data?.name;
        public string path => Data?.path ?? "";
        public int buildIndex => Data?.buildIndex ?? -1;
        public bool isLoaded => Data?.loaded == true;
        public bool IsValid() => Data != null;
        public GameObject[] GetRootGameObjects() => Data?.roots.ToArray() ?? new GameObject[0];

        public static bool operator ==(Scene a, Scene b) => a.m_Handle == b.m_Handle;
        public static bool operator !=(Scene a, Scene b) => a.m_Handle != b.m_Handle;
        public override bool Equals(object o) => o is Scene && ((Scene)o).m_Handle == m_Handle;
        public override int GetHashCode() => m_Handle;
    }

    public static class SceneManager
    {
        sealed class Pending { public AsyncOperation op; public int frames; public Action run; }

        // Loaded (or loading) scenes in load order; the DontDestroyOnLoad scene is kept apart.
        static readonly List<SceneData> s_scenes = new List<SceneData>();
        static readonly Dictionary<int, SceneData> s_byHandle = new Dictionary<int, SceneData>();
        static readonly List<Pending> s_queue = new List<Pending>();
        static SceneData s_active, s_dontDestroy;
        static int s_nextHandle;
        // The scene SceneFiles is filling: new GameObjects land in it and wake once it is full.
        internal static SceneData s_filling;
        internal static readonly List<GameObject> s_filled = new List<GameObject>();

        public static event UnityAction<Scene, LoadSceneMode> sceneLoaded;

        internal static SceneData Data(int handle) => s_byHandle.TryGetValue(handle, out SceneData d) ? d : null;

        static SceneData NewScene(string name, string path, int buildIndex, bool listed)
        {
            var s = new SceneData { handle = ++s_nextHandle, name = name, path = path, buildIndex = buildIndex };
            s_byHandle[s.handle] = s;
            if (listed) s_scenes.Add(s);
            return s;
        }

        static SceneData Active()
        {
            if (s_active == null)
            {
                s_active = s_scenes.Find(s => s.loaded);
                if (s_active == null) s_active = NewScene("Untitled", "", -1, true);
                s_active.loaded = true;
            }
            return s_active;
        }

        internal static SceneData TargetScene() => s_filling ?? Active();

        internal static SceneData DontDestroyScene()
        {
            if (s_dontDestroy == null) s_dontDestroy = NewScene("DontDestroyOnLoad", "", -1, false);
            s_dontDestroy.loaded = true;
            return s_dontDestroy;
        }

        internal static IEnumerable<SceneData> LoadedScenes(bool withDontDestroy)
        {
            foreach (SceneData s in s_scenes.ToArray()) if (s.loaded) yield return s;
            if (withDontDestroy && s_dontDestroy != null) yield return s_dontDestroy;
        }

        public static int sceneCount => s_scenes.FindAll(s => s.loaded).Count;
        public static int sceneCountInBuildSettings => SceneFiles.BuildScenePaths().Length;

        public static Scene GetActiveScene() => new Scene(Active().handle);

        public static bool SetActiveScene(Scene scene)
        {
            SceneData s = scene.Data;
            if (s == null || !s.loaded || s == s_dontDestroy) return false;
            s_active = s;
            return true;
        }

        public static Scene GetSceneByName(string name)
        {
            return new Scene(s_scenes.Find(d => d.name == name || d.path == name)?.handle ?? 0);
        }

        // Loads on the next frame, as Unity does.
        public static void LoadScene(string sceneName, LoadSceneMode mode = LoadSceneMode.Single) => Load(sceneName, mode, 0);

        public static void LoadScene(int sceneBuildIndex, LoadSceneMode mode = LoadSceneMode.Single) => Load(PathOf(sceneBuildIndex), mode, 0);

        public static AsyncOperation LoadSceneAsync(string sceneName, LoadSceneMode mode = LoadSceneMode.Single) => Load(sceneName, mode, 1);

        public static AsyncOperation LoadSceneAsync(int sceneBuildIndex, LoadSceneMode mode = LoadSceneMode.Single) => Load(PathOf(sceneBuildIndex), mode, 1);

        static string PathOf(int buildIndex)
        {
            string[] paths = SceneFiles.BuildScenePaths();
            return buildIndex >= 0 && buildIndex < paths.Length ? paths[buildIndex] : "#" + buildIndex;
        }

        static AsyncOperation Load(string nameOrPath, LoadSceneMode mode, int frames)
        {
            string path = nameOrPath == null ? null : SceneFiles.FindScenePath(nameOrPath);
            if (path == null)
            {
                Debug.LogError("Scene '" + nameOrPath + "' couldn't be loaded because it has not been added to the build settings or the AssetBundle has not been loaded.");
                return null;
            }
            var op = new AsyncOperation();
            Queue(op, frames, () => DoLoad(path, mode));
            return op;
        }

        static void DoLoad(string path, LoadSceneMode mode)
        {
            if (mode == LoadSceneMode.Single) foreach (SceneData old in s_scenes.ToArray()) Unload(old);
            SceneData s = NewScene(Path.GetFileNameWithoutExtension(path), path, Array.IndexOf(SceneFiles.BuildScenePaths(), path), true);
            s_filling = s;
            s_filled.Clear();
            Debug.Safe(() => SceneFiles.Populate(path));
            s_filling = null;
            s.loaded = true;
            if (mode == LoadSceneMode.Single || s_active == null) SetActiveScene(new Scene(s.handle));
            // Woken in creation order, then anything that came into the scene otherwise.
            GameObject[] created = s_filled.ToArray();
            s_filled.Clear();
            foreach (GameObject go in created)
            {
                if (!GameObject.CanWake(go)) continue;
                foreach (Component c in go.m_components.ToArray()) (c as MonoBehaviour)?.Wake();
            }
            foreach (GameObject root in s.roots.ToArray()) GameObject.WakeTree(root);
            foreach (Delegate h in sceneLoaded?.GetInvocationList() ?? new Delegate[0])
            {
                Debug.Safe(() => ((UnityAction<Scene, LoadSceneMode>)h)(new Scene(s.handle), mode));
            }
        }

        static void Unload(SceneData s)
        {
            if (!s_scenes.Contains(s)) return;
            // Unloading raises no event here; Unity also reports each unloaded scene through
            // SceneManager.sceneUnloaded.
            foreach (GameObject root in s.roots.ToArray()) root.DestroyTree();
            s.loaded = false;
            s_scenes.Remove(s);
            if (s_active == s) s_active = null;
            s_byHandle.Remove(s.handle);
        }

        public static AsyncOperation UnloadSceneAsync(Scene scene)
        {
            SceneData s = scene.Data;
            if (s == null || !s.loaded || s == s_dontDestroy)
            {
                Debug.LogError("Scene to unload is invalid");
                return null;
            }
            if (sceneCount <= 1)
            {
                Debug.LogWarning("Unloading the last loaded scene " + s.path + "(" + s.name + "), is not supported. Please use SceneManager.LoadScene()/EditorSceneManager.OpenScene() to switch to another scene.");
                return null;
            }
            var op = new AsyncOperation();
            Queue(op, 0, () => Unload(s));
            return op;
        }

        public static void MoveGameObjectToScene(GameObject go, Scene scene)
        {
            SceneData s = scene.Data;
            if (go == null) throw new ArgumentException("The GameObject is null.");
            if (s == null || (!s.loaded && s != s_filling)) throw new ArgumentException("The scene is invalid.");
            if (go.transform.parent != null) throw new ArgumentException("Gameobject is not a root in a scene");
            go.MoveToScene(s);
            GameObject.WakeTree(go);
        }

        internal static void Queue(AsyncOperation op, int frames, Action run) => s_queue.Add(new Pending { op = op, frames = frames, run = run });

        // At the start of each frame: operations complete in order, each after its frames have passed.
        internal static void ProcessQueue()
        {
            int count = s_queue.Count;
            while (count-- > 0 && s_queue.Count > 0)
            {
                Pending p = s_queue[0];
                if (p.frames > 0)
                {
                    p.frames--;
                    return;
                }
                s_queue.RemoveAt(0);
                Debug.Safe(p.run);
                p.op.Complete();
            }
        }
    }

    public static class SceneUtility
    {
        public static string GetScenePathByBuildIndex(int buildIndex)
        {
            string[] paths = SceneFiles.BuildScenePaths();
            return buildIndex >= 0 && buildIndex < paths.Length ? paths[buildIndex] : "";
        }
    }
}
