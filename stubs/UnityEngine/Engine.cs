// Stand-in for the Unity engine's player loop: time, coroutines, deferred destroys, scene loading
// and the start-up attribute. Engine.Frame is stand-in only (the host part calls it for each frame).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public static class Time
    {
        public static float time { get; internal set; }
        public static float unscaledTime { get; internal set; }
        public static float deltaTime { get; internal set; } = 1f / 60f;
    }

    public class YieldInstruction { }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) => this.seconds = seconds;
    }

    public sealed class WaitForFixedUpdate : YieldInstruction { }

    public class AsyncOperation : YieldInstruction
    {
        public bool isDone { get; internal set; }
    }

    public enum RuntimeInitializeLoadType { AfterSceneLoad, BeforeSceneLoad }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class RuntimeInitializeOnLoadMethodAttribute : Attribute
    {
        public RuntimeInitializeLoadType loadType { get; }
        public RuntimeInitializeOnLoadMethodAttribute(RuntimeInitializeLoadType loadType) => this.loadType = loadType;
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal readonly MonoBehaviour owner;
        private readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        private object wait;
        private int waitFrame;
        private float waitUntil;
        internal bool done;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine) { this.owner = owner; stack.Push(routine); }

        /// <summary>Runs until the next wait; a nested IEnumerator runs in place of its caller.</summary>
        internal void Run()
        {
            while (stack.Count > 0)
            {
                var top = stack.Peek();
                try
                {
                    if (!top.MoveNext()) { stack.Pop(); continue; }
                }
                catch (Exception e) { Engine.LogException(e); break; }
                if (top.Current is IEnumerator nested) { stack.Push(nested); continue; }
                wait = top.Current;
                waitFrame = Engine.FrameCount;
                if (wait is WaitForSeconds w) waitUntil = Time.time + w.seconds;
                return;
            }
            done = true;
        }

        internal bool Ready(bool fixedStep)
        {
            if (Engine.FrameCount <= waitFrame || fixedStep != wait is WaitForFixedUpdate) return false;
            return wait switch
            {
                WaitForSeconds _ => Time.time >= waitUntil,
                AsyncOperation op => op.isDone,
                _ => true,
            };
        }
    }

    /// <summary>Stand-in only: the engine's frame loop, which the host part drives.</summary>
    public static class Engine
    {
        internal static readonly List<GameObject> Objects = new List<GameObject>();
        internal static readonly List<MonoBehaviour> Behaviours = new List<MonoBehaviour>();
        private static readonly List<Coroutine> Routines = new List<Coroutine>();
        private static readonly List<Object> PendingDestroys = new List<Object>();
        internal static int FrameCount;

        /// <summary>One frame: time, Start, FixedUpdate, physics, Update, coroutines, then the deferred destroys.</summary>
        public static void Frame(float deltaTime = 1f / 60f)
        {
            FrameCount++;
            Time.deltaTime = deltaTime;
            Time.time += deltaTime;
            Time.unscaledTime += deltaTime;
            foreach (var mb in Live())
            {
                if (mb.started) continue;
                mb.started = true;
                if (mb.Send("Start") is IEnumerator routine) mb.StartCoroutine(routine);
            }
            // FixedUpdate and the physics step run exactly once per frame here whatever deltaTime
            // is, unlike Unity, which runs them as many times as its fixed timestep fits into the
            // elapsed time, possibly zero.
            foreach (var mb in Live()) mb.Send("FixedUpdate");
            Physics.Step();
            ResumeRoutines(true);
            foreach (var mb in Live()) if (mb.started) mb.Send("Update");
            ResumeRoutines(false);
            foreach (var o in PendingDestroys.ToList()) Destroy(o, true);
            PendingDestroys.Clear();
        }

        private static IEnumerable<MonoBehaviour> Live() => Behaviours.ToList().Where(mb => mb && mb.enabled);

        private static void ResumeRoutines(bool fixedStep)
        {
            foreach (var r in Routines.ToList())
                if (!r.done && r.owner && r.Ready(fixedStep)) r.Run();
            Routines.RemoveAll(r => r.done || !r.owner);
        }

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            var c = new Coroutine(owner, routine);
            Routines.Add(c);
            c.Run();
            return c;
        }

        internal static IEnumerable<Component> SceneComponents(Type type) =>
            Objects.ToList().SelectMany(go => go.components).Where(c => c && type.IsInstanceOfType(c));

        internal static void Destroy(Object o, bool immediate)
        {
            if (!o) return;
            if (!immediate) { PendingDestroys.Add(o); return; }
            if (o is GameObject go)
            {
                foreach (var t in go.transform.SelfAndDescendants().Reverse().ToList())
                {
                    foreach (var c in t.gameObject.components.ToList()) Destroy(c, true);
                    t.gameObject.destroyed = true;
                    Objects.Remove(t.gameObject);
                }
                go.transform.parent?.children.Remove(go.transform);
                return;
            }
            if (o is MonoBehaviour mb)
            {
                if (mb.enabled) mb.Send("OnDisable");
                mb.Send("OnDestroy");
                Behaviours.Remove(mb);
            }
            o.destroyed = true;
            if (o is Component comp && !(o is Transform)) comp.gameObject.components.Remove(comp);
        }

        internal static void LogException(Exception e) => Console.WriteLine($"[Engine] Exception: {e}");
    }
}

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single, Additive }

    public struct Scene
    {
        public string name { get; internal set; }
    }

    public static class SceneManager
    {
        private static Scene _active = new Scene { name = "" };
        private static bool _initialized;

        public static event Action<Scene, LoadSceneMode> sceneLoaded;

        public static Scene GetActiveScene() => _active;

        /// <summary>Destroys what is not kept, makes the scene active and raises sceneLoaded; after
        /// the first load, runs each AfterSceneLoad start-up method once.</summary>
        public static void LoadScene(string sceneName)
        {
            // The load completes inside the call and builds no scene content, only destroying the
            // root objects not kept, unlike Unity, where LoadScene finishes in the next frame and
            // instantiates the scene's objects.
            foreach (var go in Engine.Objects.ToList())
                if (go && go.transform.parent == null && !go.keptOnLoad && (go.hideFlags & HideFlags.DontSave) != HideFlags.DontSave)
                    Engine.Destroy(go, true);
            _active = new Scene { name = sceneName };
            sceneLoaded?.Invoke(_active, LoadSceneMode.Single);
            if (_initialized) return;
            _initialized = true;
            // Only AfterSceneLoad methods are looked for; BeforeSceneLoad ones never run here,
            // unlike Unity, which calls them before the first scene loads.
            var methods = AppDomain.CurrentDomain.GetAssemblies()
                .Where(a => a.GetReferencedAssemblies().Any(n => n.Name == "UnityEngine"))
                .SelectMany(a => a.GetTypes())
                .SelectMany(t => t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                .Where(m => m.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>()?.loadType == RuntimeInitializeLoadType.AfterSceneLoad);
            foreach (var m in methods.ToList()) m.Invoke(null, null);
        }
    }
}
