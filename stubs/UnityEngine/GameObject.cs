// Stand-in for Unity's GameObject: components, activation (which wakes behaviours), layer, scene membership.
using System;
using System.Collections.Generic;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }

    public sealed class GameObject : Object
    {
        // Set while Instantiate builds a copy: it wakes once complete.
        internal static int s_suspendWake;

        [NonSerialized] internal readonly List<Component> m_components = new List<Component>();
        [NonSerialized] internal bool m_activeSelf = true;
        // Only roots hold their scene; null for a prefab asset (in no scene).
        [NonSerialized] internal SceneData m_scene;
        [NonSerialized] readonly Transform m_transform;
        [NonSerialized] int m_layer;

        public GameObject() : this("New Game Object")
        {
        }

        public GameObject(string name)
        {
            this.name = name;
            m_transform = new Transform();
            Attach(m_transform);
            if (s_assetDepth == 0)
            {
                m_scene = SceneManager.TargetScene();
                m_scene.roots.Add(this);
                if (m_scene == SceneManager.s_filling) SceneManager.s_filled.Add(this);
            }
        }

        public Transform transform => m_transform;

        public int layer
        {
            get { return m_layer; }
            // Any value is stored here, whereas Unity accepts only layers 0 to 31 and logs an
            // error for others.
            set { m_layer = value; }
        }

        public bool activeSelf => m_activeSelf;

        public bool activeInHierarchy
        {
            get
            {
                if (m_destroyed) return false;
                for (Transform t = m_transform; t != null; t = t.m_parent)
                {
                    if (!t.m_gameObject.m_activeSelf) return false;
                }
                return true;
            }
        }

        public GameObject gameObject => this;

        internal SceneData RootScene => m_transform.root.m_gameObject.m_scene;

        public Scene scene { get { SceneData s = RootScene; return new Scene(s != null ? s.handle : 0); } }

        public void SetActive(bool value)
        {
            if (m_activeSelf == value) return;
            bool was = activeInHierarchy;
            m_activeSelf = value;
            bool now = activeInHierarchy;
            if (!was && now) WakeTree(this);
            else if (was && !now) DisableTree(this);
        }

        // ---- components ----

        internal void Attach(Component c)
        {
            c.m_gameObject = this;
            m_components.Add(c);
        }

        public T AddComponent<T>() where T : Component
        {
            return (T)AddComponent(typeof(T));
        }

        public Component AddComponent(Type type)
        {
            if (type == null || !typeof(Component).IsAssignableFrom(type) || type.IsAbstract || type.IsInterface)
            {
                Debug.LogError("AddComponent asking for invalid type " + type);
                return null;
            }
            if (type == typeof(Transform)) return m_transform;
            Component c = (Component)NewInstance(type);
            Attach(c);
            MonoBehaviour mb = c as MonoBehaviour;
            if (mb != null && CanWake(this)) mb.Wake();
            return c;
        }

        public T GetComponent<T>()
        {
            foreach (Component c in m_components)
            {
                if (c is T) return (T)(object)c;
            }
            return default(T);
        }

        public Component GetComponent(Type type)
        {
            foreach (Component c in m_components)
            {
                if (type.IsInstanceOfType(c)) return c;
            }
            return null;
        }

        public T[] GetComponents<T>()
        {
            var list = new List<T>();
            foreach (Component c in m_components)
            {
                if (c is T) list.Add((T)(object)c);
            }
            return list.ToArray();
        }

        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);

        public T GetComponentInChildren<T>(bool includeInactive)
        {
            T[] all = GetComponentsInChildren<T>(includeInactive);
            return all.Length > 0 ? all[0] : default(T);
        }

        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);

        // Depth first, each object's components in order; inactive objects only when asked.
        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var list = new List<T>();
            if (includeInactive || activeInHierarchy) Collect(list, includeInactive);
            return list.ToArray();
        }

        void Collect<T>(List<T> list, bool includeInactive)
        {
            foreach (Component c in m_components)
            {
                if (c is T) list.Add((T)(object)c);
            }
            foreach (Transform child in m_transform.m_children)
            {
                if (includeInactive || child.m_gameObject.m_activeSelf) child.m_gameObject.Collect(list, includeInactive);
            }
        }

        // ---- finding and making ----

        // Active objects in loaded scenes, by name or by path from a root.
        public static GameObject Find(string name)
        {
            foreach (SceneData s in SceneManager.LoadedScenes(true))
            {
                foreach (GameObject root in s.roots.ToArray())
                {
                    GameObject found = FindIn(root, name);
                    if (found != null) return found;
                }
            }
            return null;
        }

        static GameObject FindIn(GameObject root, string name)
        {
            if (!root.activeInHierarchy) return null;
            if (name.Contains("/"))
            {
                string path = name.TrimStart('/');
                int slash = path.IndexOf('/');
                if (slash < 0) return root.name == path ? root : null;
                if (path.Substring(0, slash) != root.name) return null;
                Transform t = root.transform.Find(path.Substring(slash + 1));
                return t != null && t.gameObject.activeInHierarchy ? t.gameObject : null;
            }
            if (root.name == name) return root;
            foreach (Transform child in root.m_transform.m_children)
            {
                GameObject found = FindIn(child.m_gameObject, name);
                if (found != null) return found;
            }
            return null;
        }

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            var mesh = new Mesh { name = type.ToString() };
            var v = new List<Vector3>();
            // Every primitive type gets this same unit cube of 8 corners and 12 triangles, plus a
            // BoxCollider. Unity instead builds a sphere, capsule, cylinder, plane or quad mesh
            // with a collider suited to that shape.
            for (int i = 0; i < 8; i++) v.Add(new Vector3((i & 1) - 0.5f, ((i >> 1) & 1) - 0.5f, ((i >> 2) & 1) - 0.5f));
            mesh.vertices = v.ToArray();
            mesh.triangles = new[] { 0, 2, 1, 1, 2, 3, 4, 5, 6, 5, 7, 6, 0, 1, 4, 1, 5, 4, 2, 6, 3, 3, 6, 7, 0, 4, 2, 2, 4, 6, 1, 3, 5, 3, 7, 5 };
            mesh.RecalculateBounds();
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            go.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard")) { name = "Default-Material" };
            go.AddComponent<BoxCollider>();
            return go;
        }

        // ---- lifecycle ----

        internal static bool CanWake(GameObject go)
        {
            if (s_suspendWake > 0 || go.m_destroyed || !go.activeInHierarchy) return false;
            SceneData s = go.RootScene;
            return s != null && s != SceneManager.s_filling;
        }

        // Awake/OnEnable for the behaviours of an object that is now active, then its children.
        internal static void WakeTree(GameObject go)
        {
            if (!CanWake(go)) return;
            foreach (Component c in go.m_components.ToArray())
            {
                MonoBehaviour mb = c as MonoBehaviour;
                if (mb != null && !mb.m_destroyed) mb.Wake();
            }
            foreach (Transform child in go.m_transform.m_children.ToArray())
            {
                if (!go.m_destroyed) WakeTree(child.m_gameObject);
            }
        }

        internal static void DisableTree(GameObject go)
        {
            foreach (MonoBehaviour mb in go.GetComponentsInChildren<MonoBehaviour>(true))
            {
                if (mb.m_onEnabled && !mb.gameObject.activeInHierarchy) mb.Disable();
            }
            Coroutine.StopInactive();
        }

        internal void DestroyTree()
        {
            if (m_destroyed) return;
            for (int i = m_components.Count - 1; i >= 0; i--)
            {
                if (i < m_components.Count && !(m_components[i] is Transform)) m_components[i].DestroyComponent();
            }
            foreach (Transform child in m_transform.m_children.ToArray()) child.m_gameObject.DestroyTree();
            if (m_transform.m_parent != null) m_transform.m_parent.m_children.Remove(m_transform);
            else if (m_scene != null) m_scene.roots.Remove(this);
            m_transform.MarkDestroyed();
            MarkDestroyed();
        }

        // Moves this root into another scene (or out of every scene when s is null).
        internal void MoveToScene(SceneData s)
        {
            if (m_scene != null) m_scene.roots.Remove(this);
            m_scene = s;
            if (s != null) s.roots.Add(this);
        }
    }
}
