// Stand-in for the Unity engine: plain math types, a small object and component model, and a
// frame loop (Engine.RunFrame) that runs behaviours, coroutines and main-thread tasks the way the
// engine would. Not a rebuild of Unity: only what the plugin calls.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public static Vector3 zero => new Vector3(0f, 0f, 0f);
        public static Vector3 one => new Vector3(1f, 1f, 1f);
        public static Vector3 up => new Vector3(0f, 1f, 0f);
        public static Vector3 forward => new Vector3(0f, 0f, 1f);
        public static Vector3 right => new Vector3(1f, 0f, 0f);

        public float sqrMagnitude => x * x + y * y + z * z;
        public float magnitude => (float)Math.Sqrt(sqrMagnitude);

        public Vector3 normalized
        {
            get
            {
                var length = magnitude;
                return length > 1e-5f ? this / length : zero;
            }
        }

        public static float Dot(Vector3 a, Vector3 b) => a.x * b.x + a.y * b.y + a.z * b.z;

        public static Vector3 Cross(Vector3 a, Vector3 b) =>
            new Vector3(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);

        public static Vector3 Lerp(Vector3 a, Vector3 b, float t)
        {
            t = Mathf.Clamp01(t);
            return a + (b - a) * t;
        }

        /// <summary>
        /// Unsigned angle in degrees; 0 when either vector has no length.
        /// </summary>
        public static float Angle(Vector3 from, Vector3 to)
        {
            var lengths = (float)Math.Sqrt(from.sqrMagnitude * to.sqrMagnitude);
            if (lengths < 1e-15f)
            {
                return 0f;
            }

            var cos = Mathf.Clamp(Dot(from, to) / lengths, -1f, 1f);
            return (float)(Math.Acos(cos) * 180.0 / Math.PI);
        }

        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator -(Vector3 a) => new Vector3(-a.x, -a.y, -a.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
        public static Vector3 operator *(float d, Vector3 a) => a * d;
        public static Vector3 operator /(Vector3 a, float d) => new Vector3(a.x / d, a.y / d, a.z / d);
        public override bool Equals(object other) => other is Vector3 v && x == v.x && y == v.y && z == v.z;
        public override int GetHashCode() => HashCode.Combine(x, y, z);
    }

    public struct Quaternion
    {
        public float x, y, z, w;

        public Quaternion(float x, float y, float z, float w)
        {
            this.x = x;
            this.y = y;
            this.z = z;
            this.w = w;
        }

        public static Quaternion identity => new Quaternion(0f, 0f, 0f, 1f);

        public static Quaternion AngleAxis(float angle, Vector3 axis)
        {
            var n = axis.normalized;
            var half = angle * Math.PI / 360.0;
            var s = (float)Math.Sin(half);
            return new Quaternion(n.x * s, n.y * s, n.z * s, (float)Math.Cos(half));
        }

        /// <summary>
        /// The shortest rotation that turns the first direction into the second.
        /// </summary>
        public static Quaternion FromToRotation(Vector3 from, Vector3 to)
        {
            var a = from.normalized;
            var b = to.normalized;
            var dot = Vector3.Dot(a, b);
            if (dot > 0.999999f)
            {
                return identity;
            }

            if (dot < -0.999999f)
            {
                var axis = Vector3.Cross(Vector3.right, a);
                if (axis.sqrMagnitude < 1e-6f)
                {
                    axis = Vector3.Cross(Vector3.up, a);
                }

                return AngleAxis(180f, axis);
            }

            return AngleAxis(Vector3.Angle(a, b), Vector3.Cross(a, b));
        }

        public static Quaternion Inverse(Quaternion q)
        {
            var norm = q.x * q.x + q.y * q.y + q.z * q.z + q.w * q.w;
            return new Quaternion(-q.x / norm, -q.y / norm, -q.z / norm, q.w / norm);
        }

        public static Vector3 operator *(Quaternion q, Vector3 v)
        {
            var u = new Vector3(q.x, q.y, q.z);
            var t = 2f * Vector3.Cross(u, v);
            return v + q.w * t + Vector3.Cross(u, t);
        }
    }

    public struct Color
    {
        public float r, g, b, a;

        public Color(float r, float g, float b, float a)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }

        public Color(float r, float g, float b) : this(r, g, b, 1f)
        {
        }

        public static Color white => new Color(1f, 1f, 1f);
        public static Color red => new Color(1f, 0f, 0f);
        public static Color green => new Color(0f, 1f, 0f);
        public static Color magenta => new Color(1f, 0f, 1f);

        public static Color Lerp(Color a, Color b, float t)
        {
            t = Mathf.Clamp01(t);
            return new Color(a.r + (b.r - a.r) * t, a.g + (b.g - a.g) * t, a.b + (b.b - a.b) * t, a.a + (b.a - a.a) * t);
        }
    }

    public static class Mathf
    {
        public static float Exp(float f) => (float)Math.Exp(f);
        public static float Pow(float f, float p) => (float)Math.Pow(f, p);
        public static float Sqrt(float f) => (float)Math.Sqrt(f);
        public static float Abs(float f) => Math.Abs(f);
        public static float Sign(float f) => f >= 0f ? 1f : -1f;
        public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;
        public static float Clamp01(float value) => Clamp(value, 0f, 1f);
    }

    /// <summary>
    /// Unity overloads == so that a destroyed object compares equal to null; this stub has no such
    /// operator, so a reference still tests non-null after Destroy.
    /// </summary>
    public class Object
    {
        public string name { get; set; }

        /// <summary>
        /// Destroys a component, or a game object with all its components and children.
        /// </summary>
        public static void Destroy(Object obj)
        {
            // Unity defers destruction until after the current Update loop; this stub removes the
            // object and calls OnDisable and OnDestroy at once, inside the Destroy call.
            switch (obj)
            {
                case GameObject gameObject:
                    foreach (var child in gameObject.transform.children.ToArray())
                    {
                        Destroy(child.gameObject);
                    }

                    foreach (var component in gameObject.components.ToArray())
                    {
                        Destroy(component);
                    }

                    gameObject.transform.SetParent(null);
                    break;
                case Component component:
                    component.gameObject?.components.Remove(component);
                    if (component is Behaviour behaviour)
                    {
                        Engine.Remove(behaviour);
                    }

                    break;
            }
        }
    }

    public class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();

        public GameObject(string name)
        {
            this.name = name;
            transform = AddComponent<Transform>();
        }

        public Transform transform { get; }

        /// <summary>
        /// As in the engine, an added behaviour is enabled at once and gets OnEnable.
        /// </summary>
        public T AddComponent<T>() where T : Component, new()
        {
            var component = new T { name = name };
            component.gameObject = this;
            components.Add(component);
            if (component is Behaviour behaviour)
            {
                // Unity calls Awake and then OnEnable on a new behaviour, and Start before its
                // first Update; this stub only ever calls OnEnable here and never calls Awake or
                // Start.
                Engine.Add(behaviour);
            }

            return component;
        }

        public T GetComponent<T>() where T : class => components.OfType<T>().FirstOrDefault();

        public T GetComponentInChildren<T>() where T : class => GetComponentsInChildren<T>(false).FirstOrDefault();

        /// <summary>
        /// includeInactive is passed down but never used to filter, since objects here have no
        /// active state; every component in the hierarchy is returned.
        /// </summary>
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) where T : class =>
            components.OfType<T>().Concat(transform.children.SelectMany(c => c.gameObject.GetComponentsInChildren<T>(includeInactive))).ToArray();
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject?.transform;

        public T GetComponent<T>() where T : class => gameObject?.GetComponent<T>();
        public T GetComponentInChildren<T>() where T : class => gameObject?.GetComponentInChildren<T>();
        public T[] GetComponentsInChildren<T>() where T : class => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) where T : class =>
            gameObject?.GetComponentsInChildren<T>(includeInactive) ?? new T[0];
    }

    public class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();

        /// <summary>
        /// Unity's position is in world space and follows the parent transform; here it is a plain
        /// stored value, so moving a parent never moves its children.
        /// </summary>
        public Vector3 position { get; set; }
        public Quaternion rotation { get; set; } = Quaternion.identity;
        public Transform parent { get; private set; }

        public Vector3 up => rotation * Vector3.up;
        public Vector3 forward => rotation * Vector3.forward;

        public void SetParent(Transform newParent)
        {
            parent?.children.Remove(this);
            parent = newParent;
            newParent?.children.Add(this);
        }
    }

    public class Behaviour : Component
    {
        private bool isEnabled = true;

        /// <summary>
        /// A change calls OnEnable or OnDisable on the behaviour, as the engine does.
        /// </summary>
        public bool enabled
        {
            get => isEnabled;
            set
            {
                if (isEnabled == value)
                {
                    return;
                }

                isEnabled = value;
                Engine.Call(this, value ? "OnEnable" : "OnDisable");
            }
        }
    }

    public class MonoBehaviour : Behaviour
    {
        public Coroutine StartCoroutine(IEnumerator routine) => Engine.Start(this, routine);

        public void StopAllCoroutines() => Engine.Stop(this);
    }

    public class Collider : Component
    {
    }

    public class Rigidbody : Component
    {
    }

    public class CapsuleCollider : Collider
    {
        public float height { get; set; }
        public float radius { get; set; }
    }

    public class Shader : Object
    {
        /// <summary>
        /// Unity returns null for a shader name it cannot find; this stub always returns a new
        /// shader carrying the given name.
        /// </summary>
        public static Shader Find(string name) => new Shader { name = name };
    }

    public class Material : Object
    {
        private readonly Dictionary<string, float> floats = new Dictionary<string, float>();

        public Material(Shader shader)
        {
            this.shader = shader;
        }

        public Shader shader { get; }
        public Color color { get; set; }

        public void SetFloat(string name, float value) => floats[name] = value;
    }

    public class Font : Object
    {
    }

    public enum FontStyle
    {
        Normal,
        Bold
    }

    public static class Resources
    {
        public static Object GetBuiltinResource(Type type, string path)
        {
            // Unity returns a built-in asset loaded by its path; this stub creates a fresh empty
            // instance of the requested type and sets its name to the path.
            var resource = (Object)Activator.CreateInstance(type);
            resource.name = path;
            return resource;
        }
    }

    public static class Time
    {
        /// <summary>
        /// Unity reports wall-clock time here; this stub reports the frame clock, which only
        /// advances by FrameStep each time RunFrame runs, whatever time really passes.
        /// </summary>
        public static float realtimeSinceStartup => Engine.Now;
    }

    public class YieldInstruction
    {
    }

    public abstract class CustomYieldInstruction
    {
        public abstract bool keepWaiting { get; }
    }

    public sealed class WaitUntil : CustomYieldInstruction
    {
        private readonly Func<bool> predicate;

        public WaitUntil(Func<bool> predicate)
        {
            this.predicate = predicate;
        }

        public override bool keepWaiting => !predicate();
    }

    public sealed class WaitForSeconds : YieldInstruction
    {
        public WaitForSeconds(float seconds)
        {
            Seconds = seconds;
        }

        internal float Seconds { get; }
    }

    public sealed class WaitForSecondsRealtime : CustomYieldInstruction
    {
        private readonly float until;

        public WaitForSecondsRealtime(float seconds)
        {
            until = Engine.Now + seconds;
        }

        /// <summary>
        /// Because Engine.Now is the frame clock, this wait counts frames rather than real seconds:
        /// 0.1 seconds ends after 5 frames of 0.02.
        /// </summary>
        public override bool keepWaiting => Engine.Now < until;
    }

    public sealed class WaitForFixedUpdate : YieldInstruction
    {
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            Owner = owner;
            Routine = routine;
        }

        internal MonoBehaviour Owner { get; }
        internal IEnumerator Routine { get; }
        internal object Waiting { get; set; }
        internal float ResumeAt { get; set; }
        internal bool Done { get; set; }
    }

    /// <summary>
    /// The engine part of the stand-in host: the live behaviours, their coroutines, the stand-in
    /// clock, and RunFrame, which runs one frame.
    /// </summary>
    public static class Engine
    {
        public const float FrameStep = 0.02f;

        private static readonly object sync = new object();
        private static readonly List<Behaviour> behaviours = new List<Behaviour>();
        private static readonly List<Coroutine> coroutines = new List<Coroutine>();
        private static float now;

        public static float Now
        {
            get
            {
                lock (sync)
                {
                    return now;
                }
            }
        }

        /// <summary>
        /// Calls Update and then FixedUpdate on every enabled behaviour that declares them, steps
        /// the running coroutines, runs the tasks queued for the main thread and moves the clock.
        /// </summary>
        public static void RunFrame()
        {
            Behaviour[] live;
            lock (sync)
            {
                live = behaviours.ToArray();
            }

            // Unity runs FixedUpdate before Update, and may run it zero or several times a frame;
            // this loop runs Update first and FixedUpdate exactly once per frame.
            foreach (var behaviour in live.Where(IsLive))
            {
                Call(behaviour, "Update");
            }

            foreach (var behaviour in live.Where(IsLive))
            {
                Call(behaviour, "FixedUpdate");
            }

            Coroutine[] running;
            lock (sync)
            {
                running = coroutines.ToArray();
            }

            foreach (var coroutine in running)
            {
                if (!coroutine.Done && IsReady(coroutine))
                {
                    Step(coroutine);
                }
            }

            lock (sync)
            {
                coroutines.RemoveAll(c => c.Done);
            }

            UnityThreading.UnityThreadHelper.Dispatcher.ProcessTasks();

            lock (sync)
            {
                now += FrameStep;
            }
        }

        /// <summary>
        /// Runs frames until the condition holds, giving worker threads a moment between frames;
        /// false when it still does not hold after the given number of frames.
        /// </summary>
        public static bool RunFramesUntil(Func<bool> condition, int maxFrames = 5000)
        {
            for (var frame = 0; frame < maxFrames; frame++)
            {
                if (condition())
                {
                    return true;
                }

                RunFrame();
                System.Threading.Thread.Sleep(1);
            }

            return condition();
        }

        public static void RunFrames(int count)
        {
            for (var frame = 0; frame < count; frame++)
            {
                RunFrame();
            }
        }

        internal static void Add(Behaviour behaviour)
        {
            lock (sync)
            {
                behaviours.Add(behaviour);
            }

            Call(behaviour, "OnEnable");
        }

        internal static void Remove(Behaviour behaviour)
        {
            if (behaviour.enabled)
            {
                Call(behaviour, "OnDisable");
            }

            Call(behaviour, "OnDestroy");
            lock (sync)
            {
                behaviours.Remove(behaviour);
            }

            if (behaviour is MonoBehaviour mono)
            {
                Stop(mono);
            }
        }

        internal static Coroutine Start(MonoBehaviour owner, IEnumerator routine)
        {
            var coroutine = new Coroutine(owner, routine);
            lock (sync)
            {
                coroutines.Add(coroutine);
            }

            // As in the engine, the routine runs at once up to its first yield.
            Step(coroutine);
            return coroutine;
        }

        internal static void Stop(MonoBehaviour owner)
        {
            lock (sync)
            {
                foreach (var coroutine in coroutines.Where(c => c.Owner == owner))
                {
                    coroutine.Done = true;
                }
            }
        }

        /// <summary>
        /// Calls a message method by name, as the engine does, when the behaviour's type declares
        /// one with no parameters.
        /// </summary>
        internal static void Call(Behaviour behaviour, string message)
        {
            var method = behaviour.GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
            try
            {
                method?.Invoke(behaviour, null);
            }
            catch (TargetInvocationException exception)
            {
                // The engine logs an exception from a message and goes on with the frame.
                Console.Error.WriteLine(exception.InnerException);
            }
        }

        private static bool IsLive(Behaviour behaviour)
        {
            lock (sync)
            {
                return behaviour.enabled && behaviours.Contains(behaviour);
            }
        }

        private static bool IsReady(Coroutine coroutine)
        {
            switch (coroutine.Waiting)
            {
                case CustomYieldInstruction custom:
                    return !custom.keepWaiting;
                case WaitForSeconds _:
                    return Now >= coroutine.ResumeAt;
                // WaitForFixedUpdate falls to this default, so it resumes on the next coroutine
                // step after Update and FixedUpdate rather than right after the physics step as in
                // Unity.
                default:
                    return true;
            }
        }

        private static void Step(Coroutine coroutine)
        {
            bool more;
            try
            {
                more = coroutine.Routine.MoveNext();
            }
            catch (Exception exception)
            {
                // The engine logs an exception from a coroutine and ends that coroutine.
                Console.Error.WriteLine(exception);
                more = false;
            }

            if (!more)
            {
                coroutine.Done = true;
                return;
            }

            coroutine.Waiting = coroutine.Routine.Current;
            if (coroutine.Waiting is WaitForSeconds wait)
            {
                coroutine.ResumeAt = Now + wait.Seconds;
            }
        }
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    public delegate void UnityAction<T0>(T0 arg0);

    public class UnityEvent
    {
        private readonly List<UnityAction> listeners = new List<UnityAction>();

        public void AddListener(UnityAction call) => listeners.Add(call);

        public void RemoveListener(UnityAction call) => listeners.Remove(call);

        public void Invoke()
        {
            foreach (var listener in listeners.ToArray())
            {
                listener();
            }
        }
    }
}

namespace UnityEngine.UI
{
    public class Text : MonoBehaviour
    {
        public Font font { get; set; }
        public string text { get; set; }
        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public Color color { get; set; }
    }

    public class Button : MonoBehaviour
    {
        public class ButtonClickedEvent : Events.UnityEvent
        {
        }

        public ButtonClickedEvent onClick { get; } = new ButtonClickedEvent();
    }
}
