// Stands in for the Unity engine's object model: Object, GameObject, Component, MonoBehaviour,
// Transform, coroutines, Time and the frame loop (StandInEngine.RunFrame drives everything).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;

namespace UnityEngine
{
    public class Object
    {
        private static int _nextId;
        internal static readonly List<Object> Live = new List<Object>();
        private readonly int _id = Interlocked.Increment(ref _nextId);
        private string _name = "";
        internal bool destroyed;

        public Object()
        {
            lock (Live) Live.Add(this);
        }

        public virtual string name { get => _name; set => _name = value; }

        public int GetInstanceID() => _id;

        // A destroyed object counts as null, as the engine's own objects do.
        private static bool Alive(Object o) => o is not null && !o.destroyed;

        public static bool operator ==(Object a, Object b) =>
            Alive(a) || Alive(b) ? ReferenceEquals(a, b) : true;

        public static bool operator !=(Object a, Object b) => !(a == b);

        public override bool Equals(object other) => this == other as Object;

        public override int GetHashCode() => _id;

        // Inside a frame the engine destroys at the frame's end; outside one, at once.
        public static void Destroy(Object obj)
        {
            if (!Alive(obj)) return;
            if (StandInEngine.InFrame && Thread.CurrentThread == StandInEngine.MainThread)
                lock (StandInEngine.PendingDestroy) StandInEngine.PendingDestroy.Add(obj);
            else
                obj.DestroyNow();
        }

        public static void DestroyImmediate(Object obj)
        {
            if (Alive(obj)) obj.DestroyNow();
        }

        // There are no scene loads in the stand-in, so every object already survives them.
        public static void DontDestroyOnLoad(Object obj)
        {
        }

        internal virtual void DestroyNow()
        {
            destroyed = true;
            lock (Live) Live.Remove(this);
        }
    }

    public enum PrimitiveType { Quad }

    public class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();

        /// <summary>
        /// The stub's default name is "GameObject", whereas Unity names a new GameObject "New Game
        /// Object".
        /// </summary>
        public GameObject(string name = "GameObject")
        {
            this.name = name;
            transform = (Transform)AddComponent(typeof(Transform));
        }

        public Transform transform { get; }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            c.gameObject = this;
            components.Add(c);
            if (c is MonoBehaviour b)
            {
                lock (StandInEngine.Behaviours) StandInEngine.Behaviours.Add(b);
                // The stub sends only Awake here, whereas Unity also sends OnEnable right after
                // Awake to an enabled behaviour.
                b.Send("Awake");
            }
            return c;
        }

        public T GetComponent<T>() => components.Where(c => !c.destroyed).OfType<T>().FirstOrDefault();

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            // The stub adds only a renderer and a collider, whereas Unity's primitives also get a
            // MeshFilter holding the shape's mesh.
            go.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard")) { name = "Default-Material" };
            go.AddComponent<MeshCollider>();
            return go;
        }

        internal override void DestroyNow()
        {
            if (destroyed) return;
            destroyed = true;
            foreach (Transform child in transform.children.ToList()) child.gameObject.DestroyNow();
            foreach (Component c in components.ToList()) c.DestroyNow();
            transform.parent?.children.Remove(transform);
            base.DestroyNow();
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        public T GetComponent<T>() => gameObject.GetComponent<T>();

        internal override void DestroyNow()
        {
            if (destroyed) return;
            gameObject.components.Remove(this);
            base.DestroyNow();
        }
    }

    public class Coroutine
    {
        internal IEnumerator routine;
        internal MonoBehaviour owner;
        internal Func<bool> waitUntil;
        internal bool finished;
        internal int lastFrame = -1;
    }

    public class MonoBehaviour : Component
    {
        private static readonly Dictionary<(Type, string), MethodInfo> Messages = new();
        internal bool started;
        internal readonly List<Coroutine> coroutines = new List<Coroutine>();

        // Messages may be private, protected or public, declared here or on a base class; the
        // found MethodInfo is invoked so that patched methods run their patches.
        internal static MethodInfo FindMessage(Type type, string message)
        {
            lock (Messages)
            {
                if (Messages.TryGetValue((type, message), out MethodInfo found)) return found;
                for (Type t = type; found == null && t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                    found = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic |
                        BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                return Messages[(type, message)] = found;
            }
        }

        internal void Send(string message)
        {
            MethodInfo m = FindMessage(GetType(), message);
            if (m == null) return;
            try
            {
                m.Invoke(this, null);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogError(e.InnerException);
            }
        }

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var co = new Coroutine { routine = routine, owner = this };
            coroutines.Add(co);
            StandInEngine.Step(co);
            return co;
        }

        public void StopCoroutine(Coroutine routine)
        {
            if (routine == null) return;
            routine.finished = true;
            coroutines.Remove(routine);
        }

        public void StopAllCoroutines()
        {
            foreach (var co in coroutines) co.finished = true;
            coroutines.Clear();
        }

        internal override void DestroyNow()
        {
            if (destroyed) return;
            StopAllCoroutines();
            Send("OnDestroy");
            lock (StandInEngine.Behaviours) StandInEngine.Behaviours.Remove(this);
            base.DestroyNow();
        }
    }

    public class ScriptableObject : Object
    {
        /// <summary>
        /// The stub sends no messages to the new instance, whereas Unity's CreateInstance calls
        /// Awake and OnEnable on it.
        /// </summary>
        public static T CreateInstance<T>() where T : ScriptableObject => (T)Activator.CreateInstance(typeof(T), true);
    }

    public class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();
        private Transform _parent;

        public Vector3 localPosition { get; set; } = Vector3.zero;
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;

        internal Vector3 lossyScale => _parent is null ? localScale : Vector3.Scale(_parent.lossyScale, localScale);

        public Vector3 position
        {
            get => _parent is null ? localPosition : _parent.position + _parent.rotation * Vector3.Scale(_parent.lossyScale, localPosition);
            set => localPosition = _parent is null ? value : Vector3.Unscale(Quaternion.Inverse(_parent.rotation) * (value - _parent.position), _parent.lossyScale);
        }

        public Quaternion rotation
        {
            get => _parent is null ? localRotation : _parent.rotation * localRotation;
            set => localRotation = _parent is null ? value : Quaternion.Inverse(_parent.rotation) * value;
        }

        // A new parent keeps the world pose, as the engine does.
        public Transform parent
        {
            get => _parent;
            set
            {
                Vector3 pos = position, scale = lossyScale;
                Quaternion rot = rotation;
                _parent?.children.Remove(this);
                _parent = value;
                value?.children.Add(this);
                position = pos;
                rotation = rot;
                localScale = _parent is null ? scale : Vector3.Unscale(scale, _parent.lossyScale);
            }
        }

        /// <summary>
        /// The stub matches only a direct child's exact name, whereas Unity's Find also accepts a
        /// slash-separated path through nested children.
        /// </summary>
        public Transform Find(string childName) => children.FirstOrDefault(c => c.name == childName);
    }

    public static class Time
    {
        public static int frameCount => StandInEngine.frame;
        public static float deltaTime => StandInEngine.delta;
        public static float unscaledTime => (float)StandInEngine.clock;
        /// <summary>
        /// In the stub this is the frame clock, fixed for the whole frame, whereas Unity's
        /// realtimeSinceStartup is wall-clock time that keeps rising during a frame.
        /// </summary>
        public static float realtimeSinceStartup => (float)StandInEngine.clock;
        public static double realtimeSinceStartupAsDouble => StandInEngine.clock;
    }

    public static class Debug
    {
        private static void Write(string level, object message)
        {
            lock (Console.Out)
            {
                Console.Out.WriteLine("[" + level + "] " + message);
                Console.Out.Flush();
            }
        }

        public static void Log(object message) => Write("Log", message);
        public static void LogError(object message) => Write("Error", message);
    }

    public class AsyncOperation
    {
        private Action<AsyncOperation> _completed;
        private bool _fired;

        public bool isDone { get; private set; }

        // Subscribing after the callbacks fired calls the handler at once, as the engine does.
        public event Action<AsyncOperation> completed
        {
            add
            {
                if (_fired) value(this);
                else _completed += value;
            }
            remove => _completed -= value;
        }

        // May be called from any thread; the callbacks wait for the next frame on the main thread.
        internal void Finish()
        {
            isDone = true;
            lock (StandInEngine.Finished) StandInEngine.Finished.Enqueue(this);
        }

        internal void Fire()
        {
            _fired = true;
            Action<AsyncOperation> handlers = _completed;
            _completed = null;
            try
            {
                handlers?.Invoke(this);
            }
            catch (Exception e)
            {
                Debug.LogError(e);
            }
        }
    }

    // The stand-in's frame driver: the stand-in game calls RunFrame in real time, tests with their own steps.
    public static class StandInEngine
    {
        private static readonly object FrameLock = new object();
        internal static readonly List<MonoBehaviour> Behaviours = new List<MonoBehaviour>();
        internal static readonly List<Object> PendingDestroy = new List<Object>();
        internal static readonly Queue<AsyncOperation> Finished = new Queue<AsyncOperation>();
        internal static int frame;
        internal static float delta;
        internal static double clock;
        internal static bool InFrame;

        public static Thread MainThread { get; private set; } = Thread.CurrentThread;

        public static void RunFrame(float deltaTime)
        {
            lock (FrameLock)
            {
                MainThread = Thread.CurrentThread;
                InFrame = true;
                try
                {
                    frame++;
                    delta = deltaTime;
                    clock += deltaTime;
                    InputSystem.Keyboard.current.BeginFrame();
                    MonoBehaviour[] all;
                    lock (Behaviours) all = Behaviours.ToArray();
                    foreach (var b in all)
                    {
                        if (b.destroyed || b.started) continue;
                        b.started = true;
                        b.Send("Start");
                    }
                    // Only Start and Update reach behaviours each frame in the stub, whereas Unity
                    // also sends FixedUpdate and LateUpdate.
                    foreach (var b in all)
                        if (b.started && !b.destroyed) b.Send("Update");
                    while (true)
                    {
                        AsyncOperation op;
                        lock (Finished)
                        {
                            if (Finished.Count == 0) break;
                            op = Finished.Dequeue();
                        }
                        op.Fire();
                    }
                    foreach (var b in all)
                        foreach (var co in b.coroutines.ToArray())
                            if (!b.destroyed && co.lastFrame != frame) Step(co);
                    AudioSource[] sources;
                    lock (Object.Live) sources = Object.Live.OfType<AudioSource>().ToArray();
                    foreach (var s in sources) s.Advance(deltaTime);
                }
                finally
                {
                    InFrame = false;
                    Object[] doomed;
                    lock (PendingDestroy)
                    {
                        doomed = PendingDestroy.ToArray();
                        PendingDestroy.Clear();
                    }
                    foreach (var o in doomed) Object.DestroyImmediate(o);
                }
            }
        }

        // Runs a coroutine until its next yield whose wait isn't over yet.
        internal static void Step(Coroutine co)
        {
            if (co.finished || (co.waitUntil != null && !co.waitUntil())) return;
            co.lastFrame = frame;
            try
            {
                if (co.routine.MoveNext())
                {
                    // An async operation is waited for; null and anything else resume next frame.
                    co.waitUntil = co.routine.Current is AsyncOperation op ? () => op.isDone : null;
                    return;
                }
            }
            catch (Exception e)
            {
                Debug.LogError(e);
            }
            co.finished = true;
            co.owner.coroutines.Remove(co);
        }

        public static void Quit()
        {
            MonoBehaviour[] all;
            lock (Behaviours) all = Behaviours.ToArray();
            foreach (var b in all)
                if (!b.destroyed) b.Send("OnApplicationQuit");
        }
    }
}
