// Plain stand-in for the engine (UnityEngine.CoreModule), which cannot be had here: engine objects,
// game objects that really hold their components, and the component base classes. Adding a
// component runs its Awake and OnEnable, and destroying it runs OnDisable and OnDestroy, as the
// engine does; destruction takes effect at once rather than at the end of the frame.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        private static int s_nextId;
        private readonly int m_InstanceID = System.Threading.Interlocked.Increment(ref s_nextId);
        private string m_Name = "";
        internal bool m_Destroyed;

        public string name { get => GetName(); set => SetName(value); }

        internal virtual string GetName() => m_Name;

        internal virtual void SetName(string value) => m_Name = value ?? "";

        public int GetInstanceID() => m_InstanceID;

        /// <summary>Destroyed objects compare equal to null, as in the engine.</summary>
        public static implicit operator bool(Object? exists) => exists is not null && !exists.m_Destroyed;

        public static bool operator ==(Object? a, Object? b)
        {
            bool aNull = !a, bNull = !b;
            if (aNull || bNull) return aNull && bNull;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object? a, Object? b) => !(a == b);

        public override bool Equals(object? other) => other is Object o ? this == o : other is null && !this;

        public override int GetHashCode() => m_InstanceID;

        public override string ToString() => name + " (" + GetType().FullName + ")";

        public static void Destroy(Object obj) => Destroy(obj, 0f);

        public static void Destroy(Object obj, float t)
        {
            // The delay t is ignored and the object is destroyed at once, with its OnDisable and
            // OnDestroy run inside this call; the engine waits t seconds, and at least until the
            // end of the current frame, before it destroys the object.
            if (obj) obj.DestroyNow();
        }

        /// <summary>The stand-in has one scene that is never unloaded.</summary>
        public static void DontDestroyOnLoad(Object target) { }

        internal virtual void DestroyNow() => m_Destroyed = true;

        /// <summary>Runs an engine message method (Awake, OnDestroy, ...) declared anywhere in the class chain.</summary>
        internal void SendHook(string method, object? argument = null, bool withArgument = false)
        {
            for (Type? t = GetType(); t != null && t != typeof(Object); t = t.BaseType)
            {
                foreach (MethodInfo m in t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (m.Name != method || m.IsGenericMethod) continue;
                    ParameterInfo[] ps = m.GetParameters();
                    if (withArgument ? ps.Length != 1 : ps.Length != 0) continue;
                    try { m.Invoke(this, withArgument ? new[] { argument } : null); }
                    catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
                    return;
                }
            }
        }
    }

    public sealed class GameObject : Object
    {
        private static readonly List<GameObject> s_all = new List<GameObject>();
        internal readonly List<Component> m_Components = new List<Component>();
        private bool m_Active = true;

        public GameObject() : this("New Game Object") { }

        public GameObject(string name)
        {
            this.name = name;
            var t = new Transform();
            t.m_GameObject = this;
            m_Components.Add(t);
            s_all.Add(this);
        }

        public GameObject(string name, params Type[] components) : this(name)
        {
            foreach (Type c in components) AddComponent(c);
        }

        public Transform transform => (Transform)m_Components[0];

        public int layer { get; set; }

        public bool activeSelf => m_Active;

        public bool activeInHierarchy => m_Active && (transform.parent is null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (m_Active == value) return;
            bool was = activeInHierarchy;
            m_Active = value;
            if (was == activeInHierarchy) return;
            // Only this object's own enabled behaviours get OnEnable or OnDisable. Its children's
            // behaviours get neither, though their activeInHierarchy changes too; the engine sends
            // these messages down the whole hierarchy.
            foreach (Behaviour b in m_Components.OfType<Behaviour>().ToArray())
                if (b.enabled) b.SendHook(value ? "OnEnable" : "OnDisable");
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type componentType)
        {
            var c = (Component)Activator.CreateInstance(componentType, nonPublic: true)!;
            c.m_GameObject = this;
            m_Components.Add(c);
            // A component added while its object is inactive never gets Awake, not even when the
            // object is later activated, because SetActive sends only OnEnable; the engine runs
            // Awake when the object first becomes active.
            if (activeInHierarchy)
            {
                c.SendHook("Awake");
                if (c is Behaviour { enabled: true }) c.SendHook("OnEnable");
            }
            return c;
        }

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T))!;

        public Component? GetComponent(Type type) => m_Components.FirstOrDefault(c => c && type.IsInstanceOfType(c));

        public bool TryGetComponent<T>(out T component)
        {
            component = GetComponent<T>();
            return component != null;
        }

        public T[] GetComponents<T>() => m_Components.Where(c => c && c is T).Cast<T>().ToArray();

        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);

        public T GetComponentInChildren<T>(bool includeInactive) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault()!;

        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var result = new List<T>();
            GetComponentsInChildren(includeInactive, result);
            return result.ToArray();
        }

        public void GetComponentsInChildren<T>(bool includeInactive, List<T> result)
        {
            result.Clear();
            Collect(this, includeInactive, result);
        }

        private static void Collect<T>(GameObject o, bool includeInactive, List<T> result)
        {
            if (!includeInactive && !o.activeInHierarchy) return;
            result.AddRange(o.m_Components.Where(c => c && c is T).Cast<T>());
            foreach (Transform child in o.transform.m_Children.ToArray()) Collect(child.gameObject, includeInactive, result);
        }

        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);

        public T GetComponentInParent<T>(bool includeInactive) => (T)(object)GetComponentInParent(typeof(T), includeInactive)!;

        public Component? GetComponentInParent(Type type) => GetComponentInParent(type, false);

        public Component? GetComponentInParent(Type type, bool includeInactive)
        {
            for (Transform? t = transform; t is not null; t = t.parent)
            {
                if (!includeInactive && !t.gameObject.activeInHierarchy) continue;
                Component? c = t.gameObject.GetComponent(type);
                if (c) return c;
            }
            return null;
        }

        public T[] GetComponentsInParent<T>(bool includeInactive)
        {
            var result = new List<T>();
            for (Transform? t = transform; t is not null; t = t.parent)
                if (includeInactive || t.gameObject.activeInHierarchy)
                    result.AddRange(t.gameObject.GetComponents<T>());
            return result.ToArray();
        }

        /// <summary>Calls the named method on every component of this object that has it.</summary>
        public void SendMessage(string methodName, object value)
        {
            // Only methods taking exactly one parameter are called, and components without the
            // method are skipped silently; with its default options the engine logs an error when
            // no component receives the message.
            foreach (Component c in m_Components.ToArray())
                if (c) c.SendHook(methodName, value, withArgument: true);
        }

        /// <summary>The first active game object with this name.</summary>
        public static GameObject? Find(string name) => s_all.FirstOrDefault(o => o && o.activeInHierarchy && o.name == name);

        internal override void DestroyNow()
        {
            if (m_Destroyed) return;
            foreach (Transform child in transform.m_Children.ToArray()) child.gameObject.DestroyNow();
            transform.SetParent(null, false);
            foreach (Component c in Enumerable.Reverse(m_Components.ToArray())) c.DestroyNow();
            s_all.Remove(this);
            base.DestroyNow();
        }
    }

    public class Component : Object
    {
        internal GameObject m_GameObject = null!;

        public GameObject gameObject => m_GameObject;

        public Transform transform => m_GameObject.transform;

        internal override string GetName() => m_GameObject is null ? base.GetName() : m_GameObject.name;

        internal override void SetName(string value)
        {
            if (m_GameObject is null) base.SetName(value);
            else m_GameObject.name = value;
        }

        public T GetComponent<T>() => m_GameObject.GetComponent<T>();

        public bool TryGetComponent<T>(out T component) => m_GameObject.TryGetComponent(out component);

        public T[] GetComponents<T>() => m_GameObject.GetComponents<T>();

        public T GetComponentInChildren<T>() => m_GameObject.GetComponentInChildren<T>();

        public T[] GetComponentsInChildren<T>() => m_GameObject.GetComponentsInChildren<T>();

        public T[] GetComponentsInChildren<T>(bool includeInactive) => m_GameObject.GetComponentsInChildren<T>(includeInactive);

        public void GetComponentsInChildren<T>(bool includeInactive, List<T> result) => m_GameObject.GetComponentsInChildren(includeInactive, result);

        public T GetComponentInParent<T>() => m_GameObject.GetComponentInParent<T>();

        public Component? GetComponentInParent(Type type) => m_GameObject.GetComponentInParent(type);

        public T[] GetComponentsInParent<T>(bool includeInactive) => m_GameObject.GetComponentsInParent<T>(includeInactive);

        internal override void DestroyNow()
        {
            if (m_Destroyed) return;
            if (this is Behaviour { enabled: true } && m_GameObject.activeInHierarchy) SendHook("OnDisable");
            SendHook("OnDestroy");
            m_GameObject.m_Components.Remove(this);
            base.DestroyNow();
        }
    }

    public class Behaviour : Component
    {
        private bool m_Enabled = true;

        public bool enabled
        {
            get => m_Enabled;
            set
            {
                if (m_Enabled == value) return;
                m_Enabled = value;
                if (m_GameObject is not null && m_GameObject.activeInHierarchy) SendHook(value ? "OnEnable" : "OnDisable");
            }
        }

        public bool isActiveAndEnabled => m_Enabled && m_GameObject is not null && m_GameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
    }

    /// <summary>A data object that lives outside any game object.</summary>
    public class ScriptableObject : Object
    {
    }

    /// <summary>A mesh: its bounds.</summary>
    public sealed class Mesh : Object
    {
        public Bounds bounds { get; set; }
    }
}

namespace UnityEngine.SceneManagement
{
    /// <summary>
    /// The engine's scene manager, of which nothing is called: it stands here only so that the
    /// namespace exists for the plug-in's using of it.
    /// </summary>
    public static class SceneManager
    {
    }
}
