// Stand-in for the Unity engine's object model (UnityEngine.Object, GameObject, Component,
// Behaviour, MonoBehaviour) and its player loop. It is not Unity: it keeps objects in plain lists,
// calls the MonoBehaviour messages by name and lets the host example drive the frames.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public class Object
    {
        internal static readonly List<Object> Live = new List<Object>();
        internal static readonly List<Object> PendingDestroy = new List<Object>();
        internal bool m_destroyed;
        private string m_name = string.Empty;

        public Object()
        {
            Live.Add(this);
        }

        public virtual string name
        {
            get => m_name;
            set => m_name = value ?? string.Empty;
        }

        /// <summary>A destroyed object compares equal to null, as in Unity.</summary>
        public static bool operator ==(Object a, Object b)
        {
            bool aNull = a is null || a.m_destroyed;
            bool bNull = b is null || b.m_destroyed;
            if (aNull || bNull)
                return aNull && bNull;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);

        public static implicit operator bool(Object o) => !(o is null) && !o.m_destroyed;

        public override bool Equals(object other) => other is Object o ? this == o : other == null && m_destroyed;

        public override int GetHashCode() => base.GetHashCode();

        /// <summary>
        /// This gives only the bare name, while Unity's Object.ToString adds the type in
        /// parentheses after the name.
        /// </summary>
        public override string ToString() => name;

        /// <summary>Destroys the object at the end of the frame.</summary>
        public static void Destroy(Object obj)
        {
            if (obj != null && !PendingDestroy.Contains(obj))
                PendingDestroy.Add(obj);
        }

        public static void DestroyImmediate(Object obj)
        {
            if (obj != null)
                obj.DestroyNow();
        }

        internal virtual void DestroyNow()
        {
            m_destroyed = true;
            Live.Remove(this);
        }
    }

    public sealed class DisallowMultipleComponent : Attribute
    {
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> m_components = new List<Component>();
        private bool m_activeSelf = true;

        public GameObject() : this("New Game Object")
        {
        }

        public GameObject(string name) : this(name, Type.EmptyTypes)
        {
        }

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            Attach(components.Contains(typeof(RectTransform)) ? new RectTransform() : new Transform());
            foreach (Type type in components)
            {
                if (!typeof(Transform).IsAssignableFrom(type))
                    AddComponent(type);
            }
        }

        public Transform transform { get; private set; }

        public GameObject gameObject => this;

        public Scene scene => new Scene(this);

        public bool activeSelf => m_activeSelf;

        public bool activeInHierarchy =>
            m_activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (value == m_activeSelf)
                return;

            List<(MonoBehaviour, bool)> before = Behaviours(true).Select(b => (b, b.isActiveAndEnabled)).ToList();
            m_activeSelf = value;
            foreach ((MonoBehaviour behaviour, bool wasActive) in before)
                behaviour.ActiveChanged(wasActive);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            if (type == typeof(RectTransform))
            {
                if (!(transform is RectTransform))
                    ReplaceTransform(new RectTransform());
                return transform;
            }

            Component component = (Component)Activator.CreateInstance(type, true);
            Attach(component);
            if (component is EventSystems.UIBehaviour || component is Canvas)
            {
                if (!(transform is RectTransform))
                    ReplaceTransform(new RectTransform());
            }
            if (component is MonoBehaviour behaviour)
                behaviour.ActiveChanged(false);
            return component;
        }

        public T GetComponent<T>() => m_components.OfType<T>().FirstOrDefault();

        public T[] GetComponents<T>() => m_components.OfType<T>().ToArray();

        public T GetComponentInChildren<T>(bool includeInactive = false) => transform.GetComponentInChildren<T>(includeInactive);

        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => transform.GetComponentsInChildren<T>(includeInactive);

        public T GetComponentInParent<T>() => transform.GetComponentInParent<T>();

        private void Attach(Component component)
        {
            component.m_gameObject = this;
            m_components.Add(component);
            if (component is Transform t)
                transform = t;
        }

        private void ReplaceTransform(Transform replacement)
        {
            Transform old = transform;
            replacement.m_gameObject = this;
            replacement.localScale = old.localScale;
            Transform parent = old.parent;
            int index = parent != null ? old.GetSiblingIndex() : 0;
            foreach (Transform child in old.m_children.ToList())
                child.SetParent(replacement, false);
            old.SetParent(null, false);
            m_components[m_components.IndexOf(old)] = replacement;
            transform = replacement;
            old.DestroyNow();
            if (parent != null)
            {
                replacement.SetParent(parent, false);
                replacement.SetSiblingIndex(index);
            }
        }

        /// <summary>The behaviours on this object and every object below it.</summary>
        internal IEnumerable<MonoBehaviour> Behaviours(bool children)
        {
            foreach (MonoBehaviour behaviour in m_components.OfType<MonoBehaviour>().ToList())
                yield return behaviour;
            if (!children)
                yield break;
            foreach (Transform child in transform.m_children.ToList())
            {
                foreach (MonoBehaviour behaviour in child.gameObject.Behaviours(true))
                    yield return behaviour;
            }
        }

        internal override void DestroyNow()
        {
            if (m_destroyed)
                return;
            // Children and behaviours go first, while the hierarchy still tells who was active.
            foreach (Transform child in transform.m_children.ToList())
                child.gameObject.DestroyNow();
            foreach (Component component in m_components.Where(c => c != transform).ToList())
                component.DestroyNow();
            transform.SetParent(null, false);
            transform.DestroyNow();
            base.DestroyNow();
        }
    }

    public class Component : Object
    {
        internal GameObject m_gameObject;

        public GameObject gameObject => m_gameObject;

        public Transform transform => m_gameObject?.transform;

        public override string name
        {
            get => m_gameObject != null ? m_gameObject.name : base.name;
            set
            {
                if (m_gameObject != null)
                    m_gameObject.name = value;
            }
        }

        public T GetComponent<T>() => m_gameObject.GetComponent<T>();

        public T GetComponentInChildren<T>(bool includeInactive = false) => transform.GetComponentInChildren<T>(includeInactive);

        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => transform.GetComponentsInChildren<T>(includeInactive);

        public T GetComponentInParent<T>() => transform.GetComponentInParent<T>();

        internal override void DestroyNow()
        {
            if (m_destroyed)
                return;
            if (this is MonoBehaviour behaviour)
                behaviour.Destroyed();
            m_gameObject?.m_components.Remove(this);
            base.DestroyNow();
        }
    }

    public class Behaviour : Component
    {
        /// <summary>Behaviours are never disabled on their own here, so this follows the object.</summary>
        public bool isActiveAndEnabled => m_gameObject != null && m_gameObject.activeInHierarchy;
    }

    /// <summary>
    /// Awake runs when the behaviour is first active, OnEnable and OnDisable when that changes,
    /// Start before its first Update, and OnDestroy when it is destroyed.
    /// </summary>
    public class MonoBehaviour : Behaviour
    {
        private static readonly Dictionary<(Type, string), MethodInfo> Messages = new Dictionary<(Type, string), MethodInfo>();
        private bool m_awoken;
        internal bool m_started;

        internal void ActiveChanged(bool wasActive)
        {
            bool active = isActiveAndEnabled;
            if (active && !m_awoken)
            {
                m_awoken = true;
                Send("Awake");
            }
            if (active && !wasActive)
                Send("OnEnable");
            else if (!active && wasActive)
                Send("OnDisable");
        }

        internal void Destroyed()
        {
            if (isActiveAndEnabled)
                Send("OnDisable");
            if (m_awoken)
                Send("OnDestroy");
        }

        internal void Send(string message)
        {
            MethodInfo method = Find(GetType(), message);
            if (method == null)
                return;
            try
            {
                method.Invoke(this, null);
            }
            catch (TargetInvocationException e)
            {
                PlayerLoop.Report(e.InnerException ?? e);
            }
        }

        private static MethodInfo Find(Type type, string message)
        {
            lock (Messages)
            {
                if (Messages.TryGetValue((type, message), out MethodInfo cached))
                    return cached;
                MethodInfo found = null;
                for (Type t = type; t != null && found == null && t != typeof(MonoBehaviour); t = t.BaseType)
                {
                    found = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic
                        | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                }
                Messages[(type, message)] = found;
                return found;
            }
        }
    }

    /// <summary>
    /// The frame loop the host example runs: Start and Update on every live, active behaviour,
    /// then the objects destroyed during the frame. Exceptions are logged as Unity logs them.
    /// </summary>
    public static class PlayerLoop
    {
        public static void RunFrame()
        {
            Time.BeginFrame();
            foreach (MonoBehaviour behaviour in Object.Live.OfType<MonoBehaviour>().ToList())
            {
                if (behaviour.m_destroyed || !behaviour.isActiveAndEnabled)
                    continue;
                if (!behaviour.m_started)
                {
                    behaviour.m_started = true;
                    behaviour.Send("Start");
                }
                if (!behaviour.m_destroyed && behaviour.isActiveAndEnabled)
                    behaviour.Send("Update");
            }
            DestroyPending();
        }

        public static void DestroyPending()
        {
            while (Object.PendingDestroy.Count > 0)
            {
                Object obj = Object.PendingDestroy[0];
                Object.PendingDestroy.RemoveAt(0);
                if (obj)
                    obj.DestroyNow();
            }
        }

        /// <summary>Destroys every live object, as quitting does.</summary>
        public static void DestroyAll()
        {
            foreach (GameObject root in Object.Live.OfType<GameObject>().Where(g => g.transform.parent == null).ToList())
                root.DestroyNow();
            foreach (Object obj in Object.Live.ToList())
                obj.DestroyNow();
            Object.PendingDestroy.Clear();
        }

        internal static void Report(Exception e)
        {
            System.Console.Error.WriteLine(e);
            Application.Log(e.GetType().Name + ": " + e.Message, e.StackTrace ?? string.Empty, LogType.Exception);
        }
    }

    public enum LogType
    {
        Error,
        Assert,
        Warning,
        Log,
        Exception
    }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);

        public static event LogCallback logMessageReceived;

        internal static void Log(string condition, string stackTrace, LogType type) =>
            logMessageReceived?.Invoke(condition, stackTrace, type);
    }

    public static class Time
    {
        /// <summary>
        /// The stopwatch starts when Time is first used, so unscaledTime counts from that moment
        /// rather than from player start-up as in Unity. It changes only when BeginFrame runs.
        /// </summary>
        private static readonly System.Diagnostics.Stopwatch Clock = System.Diagnostics.Stopwatch.StartNew();

        public static float unscaledTime { get; private set; }

        public static int frameCount { get; private set; }

        internal static void BeginFrame()
        {
            frameCount++;
            unscaledTime = (float)Clock.Elapsed.TotalSeconds;
        }
    }

    public static class Screen
    {
        /// <summary>Set by the host example.</summary>
        public static int width { get; set; } = 1920;

        /// <summary>
        /// Like width, this has a public setter in this stub, while Unity's Screen.height is
        /// read-only and reports the actual window size.
        /// </summary>
        public static int height { get; set; } = 1080;
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.Live.OfType<T>().ToArray();
    }

    public static class Random
    {
        private static readonly System.Random Source = new System.Random();

        public static float value
        {
            get
            {
                // NextDouble never returns 1, so the value falls in [0, 1), while Unity's
                // Random.value can also return 1.
                lock (Source)
                    return (float)Source.NextDouble();
            }
        }
    }

    public class Font : Object
    {
        public Font(string name)
        {
            this.name = name;
        }
    }

    public class Camera : Behaviour
    {
    }

    public enum KeyCode
    {
        None = 0,
        Escape = 27
    }
}

namespace UnityEngine.SceneManagement
{
    public readonly struct Scene
    {
        private readonly GameObject m_owner;

        internal Scene(GameObject owner)
        {
            m_owner = owner;
        }

        /// <summary>Every live object is in the one loaded scene.</summary>
        public bool IsValid() => m_owner != null;
    }
}
