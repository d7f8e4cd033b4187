// Stand-in for the Unity engine: the host loop (EngineHost) that the player drives. It keeps the
// scene (objects and components in creation order), sends the script messages found by reflection
// (Awake, OnEnable, Start, Update, LateUpdate, OnGUI, OnDisable, OnDestroy, OnApplicationQuit),
// steps coroutines, carries out Destroy at frame end and runs posted continuations on the main
// thread, as Unity's player loop does.
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;

namespace UnityEngine
{
    /// <summary>
    /// Keeps the scene in two lists in creation order and runs each frame in this order: posted
    /// work, Start for newly running scripts, Update, coroutines, LateUpdate, GUI passes,
    /// end-of-frame coroutines, then due destroys. Activation and destruction walk the hierarchy
    /// breadth-first, and destruction sends OnDisable to every component in it before any
    /// OnDestroy. A cache maps each script type to its parameterless message methods.
    /// </summary>
    public sealed class GuiItem
    {
        public string Kind;      // label, button, toggle, box, texture, area
        public string Text;
        public Rect Rect;
        public bool Enabled;
        public string Texture;
        public float Alpha;
    }

    public static class EngineHost
    {
        static readonly List<GameObject> Objects = new();
        static readonly List<Component> Components = new();
        static readonly List<Coroutine> Coroutines = new();
        static readonly List<(Object obj, float at)> Doomed = new();
        static readonly Dictionary<Type, Dictionary<string, MethodInfo>> Messages = new();
        static MainContext _context;
        static int _pending;
        static bool _booted;
        static double _lastReal;

        /// <summary>Set by the player: turns a .glb file's bytes (and its name) into a prefab.</summary>
        public static Func<byte[], string, GameObject> ModelImporter;
        public static bool QuitRequested { get; internal set; }
        public static int Pending => Volatile.Read(ref _pending);
        public static void BeginPending() => Interlocked.Increment(ref _pending);
        public static void EndPending() => Interlocked.Decrement(ref _pending);

        /// <summary>What the last OnGUI pass drew.</summary>
        public static List<GuiItem> GuiLog => GUI.Log;
        /// <summary>Clicks the first enabled button or toggle labelled so (else containing it) in a
        /// following OnGUI pass; null clears a queued click.</summary>
        public static void QueueClick(string label) => GUI.QueueClick(label);
        public static bool ClickPending => GUI.ClickLabel != null;

        public static IEnumerable<GameObject> SceneObjects =>
            Objects.Where(g => !g.destroyed && !g.asset && g.transform._parent == null).ToList();

        public static void Boot()
        {
            if (_booted) return;
            _booted = true;
            Time.Init(Environment.GetEnvironmentVariable("PIP_SIMCLOCK") == "1");
            _context = new MainContext(Thread.CurrentThread);
            SynchronizationContext.SetSynchronizationContext(_context);
        }

        public static void RunStartup(Assembly game)
        {
            Boot();
            var methods = game.GetTypes()
                .SelectMany(t => t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                .Select(m => (m, a: m.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>()))
                .Where(x => x.a != null)
                .OrderBy(x => x.a.loadType);
            foreach (var (m, _) in methods)
            {
                try { m.Invoke(null, null); }
                catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
            }
        }

        public static void Frame()
        {
            Boot();
            if (Time.simulated)
            {
                var started = DateTime.UtcNow;
                while (Pending > 0 && (DateTime.UtcNow - started).TotalSeconds < 30)
                {
                    _context.Drain();
                    Thread.Sleep(1);
                }
                var fps = Application.targetFrameRate > 0 ? Application.targetFrameRate : 60;
                Time.Advance(1.0 / fps, 1.0 / fps);
            }
            else
            {
                var now = Time.Real;
                var dt = Time.frameCount == 0 ? 1.0 / 60 : now - _lastReal;
                _lastReal = now;
                Time.Advance(dt, 0);
            }
            _context.Drain();

            foreach (var mb in Scripts())
            {
                if (!mb.started && Runs(mb))
                {
                    mb.started = true;
                    Send(mb, "Start");
                }
            }
            Each("Update");
            foreach (var co in Coroutines.ToArray())
            {
                if (!co.done && Ready(co, false)) Advance(co);
            }
            Each("LateUpdate");
            // A pass that delivers a click is followed by a repaint pass, as in Unity, so the log
            // shows what the click changed.
            for (var clicked = true; clicked;)
            {
                clicked = GUI.BeginPass();
                if (clicked) GUI.LayoutFirst(OnGui);
                // Without a queued click, only this single pass runs, with no Layout event before
                // it and Event.current of type Repaint; Unity sends OnGUI a Layout event and then
                // a Repaint event every frame.
                OnGui();
                GUI.EndPass();
            }
            foreach (var co in Coroutines.ToArray())
            {
                if (!co.done && Ready(co, true)) Advance(co);
            }
            var due = Doomed.Where(d => d.at <= Time.time).ToList();
            Doomed.RemoveAll(d => d.at <= Time.time);
            foreach (var (obj, _) in due) DestroyNow(obj);
        }

        static void OnGui()
        {
            foreach (var mb in Scripts())
            {
                if (mb.started && Runs(mb) && Find(mb.GetType(), "OnGUI") != null)
                {
                    GUI.ResetState();
                    Send(mb, "OnGUI");
                }
            }
        }

        public static void Shutdown()
        {
            foreach (var mb in Scripts())
            {
                if (!mb.destroyed && !mb.go.asset && mb.go.activeInHierarchy) Send(mb, "OnApplicationQuit");
            }
            foreach (var go in SceneObjects) DestroyNow(go);
            PlayerPrefs.Save();
        }

        /// <summary>Takes a GameObject hierarchy out of the scene: it becomes an asset (a prefab)
        /// that gets no messages and is not found by Find*; Instantiate clones it into the scene.</summary>
        public static void MarkAsset(GameObject go)
        {
            go.asset = true;
            foreach (Transform child in go.transform) MarkAsset(child.gameObject);
        }

        // ---- scene bookkeeping ----

        internal static void Register(GameObject go) => Objects.Add(go);
        internal static void Register(Component c) => Components.Add(c);

        internal static IEnumerable<Object> SceneObjectsOf(Type type, bool inactive)
        {
            if (type.IsAssignableFrom(typeof(GameObject)))
            {
                foreach (var g in Objects.ToArray())
                {
                    if (!g.destroyed && !g.asset && (inactive || g.activeInHierarchy)) yield return g;
                }
                yield break;
            }
            foreach (var c in Components.ToArray())
            {
                if (type.IsInstanceOfType(c) && !c.destroyed && !c.go.asset && (inactive || c.go.activeInHierarchy)) yield return c;
            }
        }

        static IEnumerable<MonoBehaviour> Scripts() => Components.OfType<MonoBehaviour>().ToArray();

        static bool Runs(MonoBehaviour mb) => !mb.destroyed && mb.awoken && mb.enabled && !mb.go.asset && mb.go.activeInHierarchy;

        static void Each(string message)
        {
            foreach (var mb in Scripts())
            {
                if (mb.started && Runs(mb)) Send(mb, message);
            }
        }

        static MethodInfo Find(Type type, string message)
        {
            lock (Messages)
            {
                if (!Messages.TryGetValue(type, out var map)) Messages[type] = map = new Dictionary<string, MethodInfo>();
                if (map.TryGetValue(message, out var m)) return m;
                for (var t = type; m == null && t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                {
                    m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                        null, Type.EmptyTypes, null);
                }
                return map[message] = m;
            }
        }

        // One message to one script; what it throws is printed, as Unity does, and the loop goes on.
        static void Send(Component c, string message)
        {
            if (c is not MonoBehaviour mb) return;
            var m = Find(c.GetType(), message);
            if (m == null) return;
            try
            {
                if (m.Invoke(c, null) is IEnumerator e && mb.go.activeInHierarchy) StartCoroutine(mb, e);
            }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
        }

        internal static void Activate(Component c)
        {
            if (c.destroyed || c.go.asset) return;
            if (!c.awoken)
            {
                c.awoken = true;
                Send(c, "Awake");
            }
            if (c.destroyed || (c is Behaviour b && !b.enabled) || !c.go.activeInHierarchy || c.enabledCalled) return;
            c.enabledCalled = true;
            Send(c, "OnEnable");
        }

        internal static void Deactivate(Component c, bool stopCoroutines)
        {
            if (c.enabledCalled)
            {
                c.enabledCalled = false;
                Send(c, "OnDisable");
            }
            if (stopCoroutines && c is MonoBehaviour mb) StopCoroutines(mb, null);
        }

        // The object's activeInHierarchy may have changed (SetActive, SetParent, Instantiate).
        internal static void ActiveChanged(GameObject go, bool was)
        {
            var now = go.activeInHierarchy;
            if (now == was) return;
            foreach (var g in Tree(go))
            {
                if (now && !g.activeInHierarchy) continue;
                foreach (var c in g.components.ToArray())
                {
                    if (now) Activate(c);
                    else Deactivate(c, true);
                }
            }
        }

        static List<GameObject> Tree(GameObject go)
        {
            var list = new List<GameObject> { go };
            for (var i = 0; i < list.Count; i++)
            {
                foreach (var t in list[i].transform._children) list.Add(t.go);
            }
            return list;
        }

        internal static void ScheduleDestroy(Object o, float delay)
        {
            if (!Doomed.Exists(d => ReferenceEquals(d.obj, o))) Doomed.Add((o, delay > 0 ? Time.time + delay : float.MinValue));
        }

        internal static void DestroyNow(Object o)
        {
            if (o.destroyed) return;
            if (o is GameObject go)
            {
                var tree = Tree(go);
                foreach (var g in tree)
                {
                    foreach (var c in g.components.ToArray()) Deactivate(c, true);
                }
                foreach (var g in tree)
                {
                    foreach (var c in g.components.ToArray())
                    {
                        if (c.awoken) Send(c, "OnDestroy");
                    }
                }
                go.transform._parent?._children.Remove(go.transform);
                go.transform._parent = null;
                foreach (var g in tree)
                {
                    g.destroyed = true;
                    Objects.Remove(g);
                    foreach (var c in g.components)
                    {
                        c.destroyed = true;
                        Components.Remove(c);
                    }
                }
            }
            else if (o is Component c)
            {
                if (c is Transform)
                {
                    Debug.LogError("Destroying the transform component is not permitted.");
                    return;
                }
                Deactivate(c, true);
                if (c.awoken) Send(c, "OnDestroy");
                c.go.components.Remove(c);
                c.destroyed = true;
                Components.Remove(c);
            }
            else
            {
                o.destroyed = true;
            }
        }

        // ---- coroutines ----

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            var co = new Coroutine { owner = owner, routine = routine };
            co.stack.Push(routine);
            Coroutines.Add(co);
            Advance(co);
            return co;
        }

        internal static void StopCoroutines(MonoBehaviour owner, Func<Coroutine, bool> which)
        {
            foreach (var co in Coroutines.ToArray())
            {
                if (co.owner == (object)owner && (which == null || which(co)))
                {
                    co.done = true;
                    Coroutines.Remove(co);
                }
            }
        }

        static bool Ready(Coroutine co, bool endOfFrame)
        {
            if (endOfFrame) return co.wait is WaitForEndOfFrame;
            try
            {
                // Any yield not listed, including null and WaitForFixedUpdate, resumes on the next
                // frame's coroutine step; Unity resumes WaitForFixedUpdate after the next physics
                // step, which this loop does not run.
                return co.wait switch
                {
                    WaitForEndOfFrame => false,
                    WaitForSeconds => Time.time >= co.resumeAt,
                    Coroutine other => other.done,
                    AsyncOperation op => op.isDone,
                    _ => Time.frameCount > co.waitFrame
                };
            }
            catch (Exception e)
            {
                Debug.LogException(e);
                return true;
            }
        }

        // Runs the coroutine up to its next yield: nested enumerators (and custom yield
        // instructions, which are enumerators) run on a stack, anything else is waited for.
        static void Advance(Coroutine co)
        {
            while (!co.done)
            {
                if (co.stack.Count == 0)
                {
                    co.done = true;
                    break;
                }
                var top = co.stack.Peek();
                bool moved;
                try
                {
                    moved = top.MoveNext();
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                    co.done = true;
                    break;
                }
                if (co.done) break;
                if (!moved)
                {
                    co.stack.Pop();
                    continue;
                }
                var y = top.Current;
                if (y is IEnumerator nested)
                {
                    co.stack.Push(nested);
                    continue;
                }
                co.wait = y;
                co.waitFrame = Time.frameCount;
                if (y is WaitForSeconds w) co.resumeAt = Time.time + w.seconds;
                return;
            }
            Coroutines.Remove(co);
        }

        // Unity's main-thread context: posts run at the start of the next frame.
        sealed class MainContext : SynchronizationContext
        {
            readonly ConcurrentQueue<(SendOrPostCallback, object)> _queue = new();
            readonly Thread _main;
            public MainContext(Thread main) { _main = main; }
            public override SynchronizationContext CreateCopy() => this;
            public override void Post(SendOrPostCallback d, object state) => _queue.Enqueue((d, state));
            public override void Send(SendOrPostCallback d, object state)
            {
                if (Thread.CurrentThread == _main)
                {
                    d(state);
                    return;
                }
                using var done = new ManualResetEventSlim();
                Post(_ => { try { d(state); } finally { done.Set(); } }, null);
                done.Wait();
            }

            public void Drain()
            {
                for (var n = _queue.Count; n > 0 && _queue.TryDequeue(out var work); n--)
                {
                    try { work.Item1(work.Item2); }
                    catch (Exception e) { Debug.LogException(e); }
                }
            }
        }
    }
}
