// Stand-in for UnityEngine (CoreModule): objects, components and their lifecycle, the frame loop and scene loads, without an engine.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        internal bool destroyed;
        public virtual string name { get; set; } = "";

        public static implicit operator bool(Object o) => !(o is null) && !o.destroyed;

        /// <summary>
        /// Marks the root of the given object's hierarchy as kept, while Unity applies
        /// DontDestroyOnLoad only to root GameObjects or to components on them.
        /// </summary>
        public static void DontDestroyOnLoad(Object o)
        {
            if (o is GameObject go)
            {
                go.transform.root.gameObject.kept = true;
            }
            else if (o is Component c)
            {
                DontDestroyOnLoad(c.gameObject);
            }
        }

        /// <summary>
        /// Takes effect at once, running OnDisable and OnDestroy and removing the object before
        /// returning, unlike Unity, which defers destruction until after the current Update loop.
        /// </summary>
        public static void Destroy(Object o)
        {
            if (!o)
            {
                return;
            }
            if (o is GameObject go)
            {
                foreach (var child in go.transform.children.ToList())
                {
                    Destroy(child.gameObject);
                }
                foreach (var c in go.components.ToList())
                {
                    go.Remove(c);
                }
                go.transform.SetParent(null);
                GameObject.all.Remove(go);
            }
            else if (o is Component c)
            {
                c.gameObject.Remove(c);
            }
            o.destroyed = true;
        }

        public static GameObject Instantiate(GameObject original, Vector3 position, Quaternion rotation)
        {
            var clone = Clone(original, null);
            clone.name = original.name + "(Clone)";
            clone.transform.position = position;
            clone.transform.rotation = rotation;
            clone.Sync();
            return clone;
        }

        static GameObject Clone(GameObject source, Transform parent)
        {
            var clone = new GameObject(source.name) { layer = source.layer, activeSelf = source.activeSelf };
            clone.transform.parent = parent;
            clone.transform.localPosition = source.transform.localPosition;
            clone.transform.localRotation = source.transform.localRotation;
            clone.transform.localScale = source.transform.localScale;
            foreach (var c in source.components.Where(c => !(c is Transform)))
            {
                var copy = (Component)c.MemberwiseClone();
                copy.awoken = copy.live = false;
                copy.gameObject = clone;
                copy.Cloned();
                clone.components.Add(copy);
            }
            foreach (var child in source.transform.children)
            {
                Clone(child.gameObject, clone.transform);
            }
            return clone;
        }

        /// <summary>
        /// Searches only the components of active scene objects, so a GameObject or
        /// ScriptableObject type finds nothing, unlike Unity.
        /// </summary>
        public static T[] FindObjectsOfType<T>() where T : Object => GameObject.Scene().SelectMany(g => g.components.OfType<T>()).ToArray();
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> all = new List<GameObject>();
        internal readonly List<Component> components = new List<Component>();
        internal bool kept;

        public bool asset;
        public int layer;
        public Transform transform { get; }
        public bool activeSelf { get; internal set; } = true;
        public bool activeInHierarchy => activeSelf && (!transform.parent || transform.parent.gameObject.activeInHierarchy);

        public GameObject(string name = "New Game Object")
        {
            this.name = name;
            transform = new Transform { gameObject = this };
            components.Add(transform);
            all.Add(this);
        }

        internal static IEnumerable<GameObject> Scene() => all.Where(g => !g.transform.root.gameObject.asset && g.activeInHierarchy).ToList();

        /// <summary>
        /// Matches only an exact name, unlike Unity, which also treats a name containing '/' as a
        /// path through the hierarchy.
        /// </summary>
        public static GameObject Find(string name) => Scene().FirstOrDefault(g => g.name == name);

        public void SetActive(bool value)
        {
            activeSelf = value;
            Sync();
        }

        public T AddComponent<T>() where T : Component
        {
            var c = (T)Activator.CreateInstance(typeof(T), true);
            c.gameObject = this;
            components.Add(c);
            c.Sync();
            return c;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            Collect(found, includeInactive);
            return found.ToArray();
        }

        void Collect<T>(List<T> found, bool includeInactive)
        {
            if (includeInactive || activeInHierarchy)
            {
                found.AddRange(components.OfType<T>());
                foreach (var child in transform.children)
                {
                    child.gameObject.Collect(found, includeInactive);
                }
            }
        }

        internal void Sync()
        {
            foreach (var c in components.ToList())
            {
                c.Sync();
            }
            foreach (var child in transform.children.ToList())
            {
                child.gameObject.Sync();
            }
        }

        internal void Remove(Component c)
        {
            if (c.live)
            {
                c.live = false;
                c.Call("OnDisable");
            }
            if (c.awoken)
            {
                c.Call("OnDestroy");
            }
            components.Remove(c);
            c.destroyed = true;
        }
    }

    public class Component : Object
    {
        internal bool awoken, live;

        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);

        internal virtual bool Enabled => true;
        internal virtual void Cloned() { }
        internal new object MemberwiseClone() => base.MemberwiseClone();

        internal void Sync()
        {
            if (destroyed || !gameObject.activeInHierarchy && !live)
            {
                return;
            }
            if (!awoken && gameObject.activeInHierarchy)
            {
                awoken = true;
                Call("Awake");
            }
            bool shouldLive = gameObject.activeInHierarchy && Enabled;
            if (shouldLive != live)
            {
                live = shouldLive;
                Call(live ? "OnEnable" : "OnDisable");
            }
        }

        /// <summary>
        /// Only Awake, OnEnable, OnDisable, OnDestroy and Update are ever called through this;
        /// Start, LateUpdate and FixedUpdate, which Unity calls, never run.
        /// </summary>
        internal void Call(string method)
        {
            MethodInfo info = null;
            for (var t = GetType(); info == null && t != typeof(Component); t = t.BaseType)
            {
                info = t.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
            }
            info?.Invoke(this, null);
        }
    }

    public class Behaviour : Component
    {
        bool isEnabled = true;
        public bool enabled { get => isEnabled; set { isEnabled = value; Sync(); } }
        public bool isActiveAndEnabled => live;
        internal override bool Enabled => isEnabled;
    }

    public class MonoBehaviour : Behaviour
    {
    }

    public class ScriptableObject : Object
    {
    }

    public class Transform : Component
    {
        Transform parentTransform;
        internal readonly List<Transform> children = new List<Transform>();
        public Vector3 localPosition;
        public Quaternion localRotation = Quaternion.identity;
        public Vector3 localScale = Vector3.one;

        public Transform parent { get => parentTransform; set => SetParent(value); }
        public Transform root => parentTransform ? parentTransform.root : this;
        public Vector3 lossyScale => parentTransform ? Vector3.Scale(parentTransform.lossyScale, localScale) : localScale;
        public Vector3 position
        {
            get => parentTransform ? parentTransform.TransformPoint(localPosition) : localPosition;
            set => localPosition = parentTransform ? parentTransform.InverseTransformPoint(value) : value;
        }
        public Quaternion rotation
        {
            get => parentTransform ? parentTransform.rotation * localRotation : localRotation;
            set => localRotation = parentTransform ? Quaternion.Inverse(parentTransform.rotation) * value : value;
        }

        /// <summary>
        /// Keeps localPosition, localRotation and localScale, so the world position changes, unlike
        /// Unity's SetParent and parent setter, which keep the world position by default.
        /// </summary>
        public void SetParent(Transform value)
        {
            parentTransform?.children.Remove(this);
            parentTransform = value;
            value?.children.Add(this);
            gameObject.Sync();
        }

        public Vector3 TransformPoint(Vector3 point) => position + rotation * Vector3.Scale(lossyScale, point);

        public Vector3 InverseTransformPoint(Vector3 point)
        {
            var local = Quaternion.Inverse(rotation) * (point - position);
            var scale = lossyScale;
            return new Vector3(local.x / scale.x, local.y / scale.y, local.z / scale.z);
        }

        public bool IsChildOf(Transform other) => this == other || parentTransform && parentTransform.IsChildOf(other);
    }

    public static class Time
    {
        public static float deltaTime { get; internal set; }
        public static float time { get; internal set; }
    }

    // Stand-in only, the host's part of the engine: one frame step advances Time and calls Update on every active, enabled behaviour.
    public static class Engine
    {
        public static void Step(float deltaTime = 1f / 60f)
        {
            Time.deltaTime = deltaTime;
            Time.time += deltaTime;
            foreach (var behaviour in Object.FindObjectsOfType<Behaviour>())
            {
                if (behaviour.live)
                {
                    behaviour.Call("Update");
                }
            }
        }
    }
}

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single }

    public struct Scene
    {
        public string name { get; internal set; }
    }

    public static class SceneManager
    {
        static Scene active;

        public static event Action<Scene, LoadSceneMode> sceneLoaded;

        public static Scene GetActiveScene() => active;

        /// <summary>
        /// Destroys the old objects and fires sceneLoaded before returning, unlike Unity, which
        /// loads the scene on the next frame; nothing is loaded, and the new scene only gets a
        /// name.
        /// </summary>
        public static void LoadScene(string name)
        {
            foreach (var go in GameObject.all.Where(g => !g.transform.parent && !g.kept && !g.asset).ToList())
            {
                Object.Destroy(go);
            }
            active = new Scene { name = name };
            sceneLoaded?.Invoke(active, LoadSceneMode.Single);
        }
    }
}

namespace UnityEngine.Events
{
    public class UnityEvent
    {
        event Action listeners;
        public void AddListener(Action call) => listeners += call;
        public void Invoke() => listeners?.Invoke();
    }
}
