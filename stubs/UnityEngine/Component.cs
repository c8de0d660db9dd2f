// Stand-in for Unity's Component, Behaviour, MonoBehaviour (messages found by reflection), ScriptableObject
// and the serialization attributes scripts carry.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public class Component : Object
    {
        [NonSerialized] internal GameObject m_gameObject;

        public GameObject gameObject => m_gameObject;

        public Transform transform => m_gameObject != null ? m_gameObject.transform : null;

        public override string name
        {
            get { return m_gameObject != null ? m_gameObject.name : base.name; }
            set { if (m_gameObject != null) m_gameObject.name = value; else base.name = value; }
        }

        public T GetComponent<T>() => m_gameObject.GetComponent<T>();
        public Component GetComponent(Type type) => m_gameObject.GetComponent(type);
        public T[] GetComponents<T>() => m_gameObject.GetComponents<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => m_gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>() => m_gameObject.GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => m_gameObject.GetComponentsInChildren<T>(includeInactive);

        internal virtual void DestroyComponent()
        {
            if (m_gameObject != null) m_gameObject.m_components.Remove(this);
            MarkDestroyed();
        }
    }

    public class Behaviour : Component
    {
        [SerializeField] bool m_Enabled = true;

        public bool enabled
        {
            get { return m_Enabled; }
            set
            {
                if (m_Enabled == value) return;
                m_Enabled = value;
                EnabledChanged();
            }
        }

        public bool isActiveAndEnabled => m_Enabled && m_gameObject != null && m_gameObject.activeInHierarchy;

        internal virtual void EnabledChanged()
        {
        }
    }

    public class MonoBehaviour : Behaviour
    {
        // Awoken behaviours that have Start/Update/LateUpdate/OnGUI, for the frame loop.
        internal static readonly List<MonoBehaviour> s_running = new List<MonoBehaviour>();

        [NonSerialized] internal bool m_awoken, m_started, m_onEnabled;

        internal Messages Msg => Messages.For(GetType());

        internal void Wake()
        {
            if (!GameObject.CanWake(m_gameObject)) return;
            if (!m_awoken)
            {
                m_awoken = true;
                Messages m = Msg;
                if (m.Start != null || m.Update != null || m.LateUpdate != null || m.OnGUI != null) s_running.Add(this);
                Call(m.Awake);
            }
            if (enabled && !m_onEnabled && !m_destroyed && m_gameObject.activeInHierarchy)
            {
                m_onEnabled = true;
                Call(Msg.OnEnable);
            }
        }

        internal void Disable()
        {
            m_onEnabled = false;
            Call(Msg.OnDisable);
        }

        internal override void EnabledChanged()
        {
            if (!m_awoken || m_destroyed || !m_gameObject.activeInHierarchy) return;
            if (enabled) Wake();
            else if (m_onEnabled) Disable();
        }

        internal override void DestroyComponent()
        {
            if (m_onEnabled) Disable();
            if (m_awoken) Call(Msg.OnDestroy);
            Coroutine.StopAll(this);
            base.DestroyComponent();
        }

        // Runs a message; an exception is logged and the frame goes on.
        internal object Call(MethodInfo m)
        {
            object result = null;
            if (m != null) Debug.Safe(() => result = m.Invoke(this, null));
            return result;
        }

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null) throw new NullReferenceException("routine is null");
            if (m_gameObject == null || !m_gameObject.activeInHierarchy)
            {
                Debug.LogError("Coroutine couldn't be started because the the game object '" + name + "' is inactive!");
                return null;
            }
            return Coroutine.Start(this, routine);
        }

        public void StopAllCoroutines()
        {
            Coroutine.StopAll(this);
        }

    }

    // The Unity messages of one script class, found by name at any access level.
    internal sealed class Messages
    {
        static readonly Dictionary<Type, Messages> s_cache = new Dictionary<Type, Messages>();

        /// <summary>
        /// Only these eight messages are looked up, each with no parameters. Unity also sends
        /// others, such as FixedUpdate and OnApplicationQuit, which nothing here finds.
        /// </summary>
        public MethodInfo Awake, OnEnable, OnDisable, Start, Update, LateUpdate, OnGUI, OnDestroy;

        public static Messages For(Type type)
        {
            Messages m;
            if (s_cache.TryGetValue(type, out m)) return m;
            m = new Messages
            {
                Awake = Find(type, "Awake"),
                OnEnable = Find(type, "OnEnable"),
                OnDisable = Find(type, "OnDisable"),
                Start = Find(type, "Start"),
                Update = Find(type, "Update"),
                LateUpdate = Find(type, "LateUpdate"),
                OnGUI = Find(type, "OnGUI"),
                OnDestroy = Find(type, "OnDestroy"),
            };
            s_cache[type] = m;
            return m;
        }

        static MethodInfo Find(Type type, string name)
        {
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
            for (Type t = type; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                MethodInfo m = t.GetMethod(name, flags, null, Type.EmptyTypes, null);
                if (m != null) return m;
            }
            return null;
        }
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject
        {
            return (T)CreateInstance(typeof(T));
        }

        public static ScriptableObject CreateInstance(Type type)
        {
            return (ScriptableObject)NewInstance(type);
        }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute
    {
    }

}
