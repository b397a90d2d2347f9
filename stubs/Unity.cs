// Stand-in for Unity's objects, components, coroutines, frames and scenes: only what the plugins
// and the game stand-in call. Engine runs the frames that Unity's player loop would.
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public enum HideFlags { None = 0, HideAndDontSave = 61 }
    public enum FindObjectsSortMode { None, InstanceID }

    public class Object
    {
        internal bool destroyed;
        public string name { get; set; } = "";
        public HideFlags hideFlags { get; set; }

        static bool Dead(Object o) => o is null || o.destroyed;
        // A destroyed object compares equal to null, as in Unity.
        public static bool operator ==(Object a, Object b) => a is null || b is null ? Dead(a) && Dead(b) : ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !Dead(o);

        public static void Destroy(Object o)
        {
            if (Dead(o)) return;
            if (o is GameObject g) { foreach (var c in g.components.ToArray()) Destroy(c); foreach (var child in g.transform.children.ToArray()) Destroy(child.gameObject); Engine.objects.Remove(g); }
            else if (o is Component c) { c.gameObject.components.Remove(c); Engine.Call(c, "OnDestroy"); }
            o.destroyed = true;
        }

        public static void DontDestroyOnLoad(Object o) => ((o as Component)?.gameObject ?? (GameObject)o).kept = true;

        public static T[] FindObjectsByType<T>(FindObjectsSortMode mode) where T : Object
            => Engine.objects.Where(g => g.activeSelf).SelectMany(g => g.components.OfType<T>()).ToArray();
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new();
        internal bool kept;
        public Transform transform { get; }
        public bool activeSelf { get; private set; } = true;

        public GameObject(string name = "New Game Object")
        {
            this.name = name;
            transform = AddComponent<Transform>();
            Engine.objects.Add(this);
        }

        public void SetActive(bool value) => activeSelf = value;

        // Creates the component and calls its Awake; Start waits for its first frame.
        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            c.gameObject = this;
            components.Add(c);
            Engine.Call(c, "Awake");
            return c;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
        public bool TryGetComponent<T>(out T component) => (component = GetComponent<T>()) != null;

        // A path such as "HangarShip/Plane.001" is matched against the end of each object's path.
        public static GameObject Find(string path) => Engine.objects.FirstOrDefault(g => g.activeSelf && ("/" + g.transform.Path).EndsWith("/" + path));
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public bool TryGetComponent<T>(out T component) => gameObject.TryGetComponent(out component);
    }

    public sealed class Transform : Component
    {
        internal readonly List<Transform> children = new();
        Transform parent;
        public Vector3 position { get; set; }
        internal string Path => parent == null ? gameObject.name : parent.Path + "/" + gameObject.name;
        public void SetParent(Transform p) { parent?.children.Remove(this); parent = p; p?.children.Add(this); }
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class Coroutine
    {
        internal readonly MonoBehaviour owner;
        internal readonly IEnumerator routine;
        internal Coroutine(MonoBehaviour owner, IEnumerator routine) { this.owner = owner; this.routine = routine; }
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool started;

        // Runs at once up to its first yield, then a step a frame, as Unity's coroutines do.
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var co = new Coroutine(this, routine);
            if (Engine.Step(co)) Engine.coroutines.Add(co);
            return co;
        }

        public void StopAllCoroutines() => Engine.coroutines.RemoveAll(c => c.owner == this);
    }

    public class YieldInstruction { }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float until;
        public WaitForSeconds(float seconds) => until = Time.realtimeSinceStartup + seconds;
    }

    public class AsyncOperation : YieldInstruction
    {
        public bool isDone { get; internal set; }
    }

    public static class Time
    {
        static readonly Stopwatch clock = Stopwatch.StartNew();
        public static float realtimeSinceStartup => (float)clock.Elapsed.TotalSeconds;
    }

    /// <summary>The stand-in's player loop: one call of Step is one frame.</summary>
    public static class Engine
    {
        internal static readonly List<GameObject> objects = new();
        internal static readonly List<Coroutine> coroutines = new();
        static readonly ConcurrentQueue<Action> posted = new();
        static readonly Dictionary<(Type, string), MethodInfo> methods = new();

        /// <summary>Runs the action on the frame loop; other threads hand their work on this way.</summary>
        public static void Post(Action action) => posted.Enqueue(action);

        public static void Step()
        {
            while (posted.TryDequeue(out var action)) Guard(action, "a posted action");
            var live = objects.Where(g => g.activeSelf).SelectMany(g => g.components).OfType<MonoBehaviour>().ToArray();
            foreach (var c in live.Where(c => !c.started && !c.destroyed)) { c.started = true; Call(c, "Start"); }
            foreach (var c in live.Where(c => c.enabled && !c.destroyed)) Call(c, "Update");
            foreach (var co in coroutines.ToArray())
                if (co.owner.destroyed || !Step(co)) coroutines.Remove(co);
            GUI.drawn.Clear();
            foreach (var c in live.Where(c => c.enabled && !c.destroyed)) Call(c, "OnGUI");
        }

        // Moves a coroutine on unless what it waits for isn't ready; false once it has ended.
        internal static bool Step(Coroutine co)
        {
            switch (co.routine.Current)
            {
                case WaitForSeconds wait when Time.realtimeSinceStartup < wait.until: return true;
                case AsyncOperation op when !op.isDone: return true;
            }
            bool more = false;
            Guard(() => more = co.routine.MoveNext(), co.owner.GetType().Name + " coroutine");
            return more;
        }

        // Calls a message method such as Awake or Update, public or not, logging what it throws.
        internal static void Call(Component c, string message)
        {
            var type = c.GetType();
            if (!methods.TryGetValue((type, message), out var method))
            {
                for (var t = type; t != null && method == null; t = t.BaseType)
                    method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                methods[(type, message)] = method;
            }
            if (method != null) Guard(() => method.Invoke(c, null), type.Name + "." + message);
        }

        static void Guard(Action action, string where)
        {
            try { action(); }
            catch (Exception e)
            {
                while (e is TargetInvocationException { InnerException: { } inner }) e = inner;
                LogError($"{e.GetType().FullName} in {where}: {e.Message}");
            }
        }

        public static void LogError(string message) => Console.WriteLine("[Error : Unity] " + message);
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene { public string name { get; internal set; } }
    public enum LoadSceneMode { Single, Additive }

    public static class SceneManager
    {
        public static event Action<Scene, LoadSceneMode> sceneLoaded;

        /// <summary>What each scene holds: the game stand-in registers a builder per scene name.</summary>
        public static readonly Dictionary<string, Action> Builders = new();

        // Loaded at once: every object not kept across loads is destroyed, then the scene is built.
        public static void LoadScene(string name)
        {
            Console.WriteLine("Loading scene " + name);
            foreach (var g in Engine.objects.ToArray())
                if (!g.kept) Object.Destroy(g);
            Builders[name]();
            sceneLoaded?.Invoke(new Scene { name = name }, LoadSceneMode.Single);
        }
    }
}
