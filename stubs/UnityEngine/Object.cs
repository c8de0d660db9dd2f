// Stand-in for Unity's UnityEngine.Object: instance ids, Unity's null, the registry of live objects,
// Destroy/DestroyImmediate/DontDestroyOnLoad and Instantiate (deep copy of a hierarchy), plus Resources.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public class Object
    {
        static int s_nextId;
        // Every live object, assets too, by instance id.
        internal static readonly Dictionary<int, Object> s_live = new Dictionary<int, Object>();
        // Open EditScopes each collect what is created inside them.
        internal static readonly List<List<Object>> s_editScopes = new List<List<Object>>();
        internal static int s_assetDepth;
        static readonly List<KeyValuePair<Object, float>> s_pendingDestroy = new List<KeyValuePair<Object, float>>();

        [NonSerialized] int m_id;
        [NonSerialized] internal bool m_destroyed;
        [NonSerialized] string m_name = "";

        public Object()
        {
            Register();
        }

        internal void Register()
        {
            // Ids here count up from 1 for every object, whether made at runtime or as an asset,
            // so they are always positive; Unity gives objects created at runtime negative
            // instance ids.
            m_id = ++s_nextId;
            s_live[m_id] = this;
            foreach (var scope in s_editScopes) scope.Add(this);
        }

        public virtual string name
        {
            get { return m_name; }
            set { m_name = value ?? ""; }
        }

        public int GetInstanceID() => m_id;

        public override string ToString()
        {
            return IsNull(this) ? "null" : name + " (" + GetType().FullName + ")";
        }

        public override bool Equals(object other)
        {
            if (other != null && !(other is Object)) return false;
            return this == (Object)other;
        }

        public override int GetHashCode() => m_id;

        static bool IsNull(Object o) => ReferenceEquals(o, null) || o.m_destroyed;

        public static bool operator ==(Object a, Object b)
        {
            bool an = IsNull(a), bn = IsNull(b);
            if (an || bn) return an && bn;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);

        public static implicit operator bool(Object o) => !IsNull(o);

        // While open, new GameObjects are prefab assets: in no scene, never awake.
        internal static IDisposable AssetScope()
        {
            s_assetDepth++;
            return new ScopeEnd(() => s_assetDepth--);
        }

        internal sealed class ScopeEnd : IDisposable
        {
            Action m_end;
            public ScopeEnd(Action end) => m_end = end;
            public void Dispose() { m_end?.Invoke(); m_end = null; }
        }

        // ---- destruction ----

        public static void Destroy(Object obj) => Destroy(obj, 0f);

        public static void Destroy(Object obj, float t)
        {
            if (IsNull(obj)) return;
            s_pendingDestroy.Add(new KeyValuePair<Object, float>(obj, Time.time + t));
        }

        // Called by the frame loop at the end of each frame.
        internal static void ProcessPendingDestroys()
        {
            var due = s_pendingDestroy.FindAll(p => p.Value <= Time.time);
            s_pendingDestroy.RemoveAll(p => p.Value <= Time.time);
            foreach (var p in due) DestroyImmediate(p.Key);
        }

        /// <summary>
        /// The one-argument form passes true here; Unity's one-argument DestroyImmediate passes
        /// false, so by default it refuses to destroy assets.
        /// </summary>
        public static void DestroyImmediate(Object obj) => DestroyImmediate(obj, true);

        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets)
        {
            // The allowDestroyingAssets flag is ignored, so an asset is destroyed whatever it
            // holds; Unity logs an error and leaves an asset in place when the flag is false.
            if (IsNull(obj)) return;
            GameObject go = obj as GameObject;
            if (go != null) { go.DestroyTree(); return; }
            Component c = obj as Component;
            if (c is Transform) Debug.LogError("Destroying the transform component is not permitted.");
            else if (c != null) c.DestroyComponent();
            else obj.MarkDestroyed();
        }

        internal void MarkDestroyed()
        {
            m_destroyed = true;
            s_live.Remove(m_id);
        }

        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            if (IsNull(go)) return;
            if (go.transform.parent != null)
            {
                Debug.LogWarning("DontDestroyOnLoad only works for root GameObjects or components on root GameObjects.");
                return;
            }
            if (go.m_scene == null) return;
            go.MoveToScene(SceneManager.DontDestroyScene());
        }

        // ---- finding ----

        public static T[] FindObjectsOfType<T>() where T : Object
        {
            var list = new List<T>();
            foreach (T o in Resources.FindObjectsOfTypeAll<T>())
            {
                GameObject go = o as GameObject ?? (o as Component)?.gameObject;
                if (go != null && go.activeInHierarchy && go.scene.isLoaded) list.Add(o);
            }
            return list.ToArray();
        }


        // ---- Instantiate ----

        public static T Instantiate<T>(T original) where T : Object => (T)Clone(original, null, true);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Clone(original, parent, false);
        public static T Instantiate<T>(T original, Transform parent, bool instantiateInWorldSpace) where T : Object => (T)Clone(original, parent, instantiateInWorldSpace);

        static Object Clone(Object original, Transform parent, bool worldStays)
        {
            if (IsNull(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject source = original as GameObject ?? (original as Component)?.gameObject;
            var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            if (source == null)
            {
                Object copy = (Object)NewInstance(original.GetType());
                map[original] = copy;
                CopyFields(original, copy, map);
                copy.name = original.name + "(Clone)";
                return copy;
            }
            GameObject root;
            GameObject.s_suspendWake++;
            try
            {
                root = CloneShells(source, map);
                foreach (var pair in new List<KeyValuePair<object, object>>(map))
                {
                    if (pair.Key is Component && !(pair.Key is Transform)) CopyFields(pair.Key, pair.Value, map);
                }
                root.name = source.name + "(Clone)";
                if (parent != null) root.transform.SetParent(parent, false);
                if (parent == null || worldStays) root.transform.SetPositionAndRotation(source.transform.position, source.transform.rotation);
            }
            finally
            {
                GameObject.s_suspendWake--;
            }
            GameObject.WakeTree(root);
            return map[original] as Object;
        }

        // Creates the copy's GameObjects and components (fields not yet copied), inactive ones stay inactive.
        static GameObject CloneShells(GameObject source, Dictionary<object, object> map)
        {
            GameObject copy = new GameObject(source.name);
            copy.m_activeSelf = source.m_activeSelf;
            copy.layer = source.layer;
            map[source] = copy;
            Transform st = source.transform, ct = copy.transform;
            map[st] = ct;
            ct.m_localPosition = st.m_localPosition;
            ct.m_localRotation = st.m_localRotation;
            ct.m_localScale = st.m_localScale;
            foreach (Component c in source.m_components)
            {
                if (c is Transform) continue;
                Component cc = (Component)NewInstance(c.GetType());
                copy.Attach(cc);
                map[c] = cc;
            }
            foreach (Transform child in st.m_children)
            {
                GameObject cg = CloneShells(child.gameObject, map);
                cg.transform.SetParent(ct, false);
            }
            return copy;
        }

        internal static object NewInstance(Type t)
        {
            try
            {
                return Activator.CreateInstance(t, true);
            }
            catch (MissingMethodException)
            {
                object o = RuntimeHelpers.GetUninitializedObject(t);
                (o as Object)?.Register();
                return o;
            }
        }

        static readonly object s_keep = new object();

        // Copies every serialized instance field (not readonly, not [NonSerialized]) through base classes.
        static void CopyFields(object src, object dst, Dictionary<object, object> map)
        {
            for (Type t = src.GetType(); t != null && t != typeof(Object) && t != typeof(object); t = t.BaseType)
            {
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    // Private fields without [SerializeField] are copied here as well; Unity's
                    // Instantiate copies only the fields it serializes, so a clone there starts
                    // such private fields at the values its constructor and field initializers
                    // give.
                    if (f.IsInitOnly || f.IsDefined(typeof(NonSerializedAttribute), false)) continue;
                    object v = CopyValue(f.GetValue(src), map);
                    if (!ReferenceEquals(v, s_keep)) f.SetValue(dst, v);
                }
            }
        }

        // References into the copied hierarchy point at the copies; arrays and lists are new; plain
        // [Serializable] classes are copied deeply; anything else keeps the copy's own value.
        static object CopyValue(object v, Dictionary<object, object> map)
        {
            if (v == null) return null;
            if (v is Object)
            {
                object mapped;
                return map.TryGetValue(v, out mapped) ? mapped : v;
            }
            Type vt = v.GetType();
            if (vt.IsPrimitive || vt.IsEnum || vt.IsValueType || v is string) return v;
            object done;
            if (map.TryGetValue(v, out done)) return done;
            if (vt.IsArray)
            {
                Array a = (Array)v, c = Array.CreateInstance(vt.GetElementType(), a.Length);
                map[v] = c;
                for (int i = 0; i < a.Length; i++)
                {
                    object e = CopyValue(a.GetValue(i), map);
                    c.SetValue(ReferenceEquals(e, s_keep) ? null : e, i);
                }
                return c;
            }
            if (vt.IsGenericType && vt.GetGenericTypeDefinition() == typeof(List<>))
            {
                IList l = (IList)v, c = (IList)Activator.CreateInstance(vt);
                map[v] = c;
                foreach (object e in l)
                {
                    object ce = CopyValue(e, map);
                    c.Add(ReferenceEquals(ce, s_keep) ? null : ce);
                }
                return c;
            }
            if (vt.IsGenericType && vt.GetGenericTypeDefinition() == typeof(Dictionary<,>))
            {
                // Here a dictionary field becomes a new dictionary holding the same entries, with
                // keys and values shared rather than remapped; Unity does not serialize
                // dictionaries, so a clone there keeps whatever its own initializer gave that
                // field.
                return Activator.CreateInstance(vt, v);
            }
            bool system = vt.Assembly == typeof(object).Assembly || (vt.Namespace ?? "").StartsWith("System");
            if (vt.IsDefined(typeof(SerializableAttribute), false) && !system && !(v is Delegate))
            {
                object c = NewInstance(vt);
                map[v] = c;
                CopyFields(v, c, map);
                return c;
            }
            return s_keep;
        }
    }

    public static class Resources
    {
        // A destroyed object leaves the registry as it's marked, so every entry is live.
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.s_live.Values.OfType<T>().ToArray();

        // Nothing tracks references, so nothing is unloaded; the operation ends on the next frame.
        public static AsyncOperation UnloadUnusedAssets()
        {
            var op = new AsyncOperation();
            SceneManager.Queue(op, 0, () => { });
            return op;
        }
    }
}
