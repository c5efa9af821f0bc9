// Stand-in for the Unity engine: objects, components, the frame loop that calls their messages by name,
// coroutines and the few helpers the project calls. Not Unity; just enough for the scripts to run.
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;

namespace UnityEngine
{
    public class Object
    {
        internal bool destroyed;
        public string name { get; set; }

        public static implicit operator bool(Object o) => o is not null && !o.destroyed;

        public static void Destroy(Object o) => Player.destroyQueue.Add(o);
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public T GetComponent<T>() => gameObject.GetComponent<T>();

        public bool TryGetComponent(Type type, out Component component)
        {
            component = gameObject.components.FirstOrDefault(type.IsInstanceOfType);
            return component != null;
        }
    }

    public class Behaviour : Component { }

    public class MonoBehaviour : Behaviour
    {
        internal bool started;

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var coroutine = new Coroutine { owner = this, routine = routine };
            if (coroutine.Step())
                Player.coroutines.Add(coroutine);
            return coroutine;
        }

        public void StopCoroutine(IEnumerator routine) => Player.coroutines.RemoveAll(c => c.routine == routine);
    }

    public class Coroutine
    {
        internal MonoBehaviour owner;
        internal IEnumerator routine;
        readonly Stopwatch clock = new Stopwatch();
        double wait;

        /// <summary>
        /// The wait runs on real time, while Unity's WaitForSeconds runs on scaled game time.
        /// </summary>
        internal bool Due => clock.Elapsed.TotalSeconds >= wait;

        /// <summary>Advances to the next yield; false when the routine has finished.</summary>
        internal bool Step()
        {
            if (!routine.MoveNext())
                return false;
            // Only WaitForSeconds delays: any other yield, including a Coroutine, resumes next
            // frame, while Unity waits for a yielded Coroutine to finish.
            wait = routine.Current is WaitForSeconds delay ? delay.seconds : 0;
            clock.Restart();
            return true;
        }
    }

    public class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();

        /// <summary>The thread that builds the scene is the loop's thread: awaits post back to it.</summary>
        public GameObject(string name = "GameObject")
        {
            this.name = name;
            SynchronizationContext.SetSynchronizationContext(Player.context);
        }

        public T AddComponent<T>() where T : Component, new()
        {
            var component = new T { gameObject = this, name = name };
            components.Add(component);
            if (component is MonoBehaviour behaviour)
            {
                Player.behaviours.Add(behaviour);
                Player.Send(behaviour, "Awake");
                Player.Send(behaviour, "OnEnable");
            }
            return component;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
    }

    public class ScriptableObject : Object
    {
        /// <summary>
        /// Unlike Unity, CreateInstance here calls no Awake or OnEnable on the new object.
        /// </summary>
        public static T CreateInstance<T>() where T : ScriptableObject, new() => new T();
    }

    public class Texture2D : Object { }

    public struct Vector3
    {
        public float x, y, z;
    }

    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);
        public static void LogError(object message) => Console.Error.WriteLine(message);
    }

    public static class Application
    {
        public static string persistentDataPath =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Program");
    }

    public class WaitForSeconds
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) => this.seconds = seconds;
    }

    /// <summary>
    /// The player's frame loop. Each frame runs what awaits posted back, Start then Update, due coroutines,
    /// particle collisions and pending destroys, all on the thread that calls Run.
    /// </summary>
    public static class Player
    {
        internal static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        internal static readonly List<Coroutine> coroutines = new List<Coroutine>();
        internal static readonly List<Object> destroyQueue = new List<Object>();
        internal static readonly List<(ParticleSystem system, Component collider)> hits = new();
        internal static readonly LoopContext context = new LoopContext();
        const BindingFlags Members = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

        /// <summary>Runs frames until the condition holds after a frame; false when the time ran out first.</summary>
        public static bool Run(Func<bool> until, double timeoutSeconds)
        {
            SynchronizationContext.SetSynchronizationContext(context);
            var clock = Stopwatch.StartNew();
            do
            {
                Frame();
                if (until())
                    return true;
                Thread.Sleep(10);
            } while (clock.Elapsed.TotalSeconds < timeoutSeconds);
            return false;
        }

        /// <summary>Sets a field, private ones too, as a scene's saved values would.</summary>
        public static void Set(object target, string field, object value)
        {
            FieldInfo info = null;
            for (var type = target.GetType(); info == null; type = type.BaseType)
                info = type.GetField(field, Members);
            info.SetValue(target, value);
        }

        static void Frame()
        {
            while (context.queue.TryDequeue(out var work))
                work();
            foreach (var behaviour in behaviours.ToList().Where(b => b))
            {
                if (!behaviour.started)
                {
                    behaviour.started = true;
                    Send(behaviour, "Start");
                }
                Send(behaviour, "Update");
            }
            foreach (var coroutine in coroutines.ToList())
            {
                if (coroutines.Contains(coroutine) && coroutine.Due && !coroutine.Step())
                    coroutines.Remove(coroutine);
            }
            var frameHits = hits.ToList();
            hits.Clear();
            foreach (var hit in frameHits.DistinctBy(h => (h.system, h.collider.gameObject)))
            {
                hit.system.collisions = frameHits.Where(h => h.system == hit.system).Select(h => h.collider).ToList();
                // Only the particle system's behaviours get the message, while Unity also sends it
                // to scripts on the collider's object.
                foreach (var behaviour in hit.system.gameObject.components.OfType<MonoBehaviour>())
                    Send(behaviour, "OnParticleCollision", hit.collider.gameObject);
            }
            foreach (var target in destroyQueue.ToList())
            {
                destroyQueue.Remove(target);
                foreach (var component in target is GameObject gameObject ? gameObject.components.ToList() : new List<Component> { (Component)target })
                {
                    // Only OnDisable is sent, while Unity then also calls OnDestroy.
                    if (component is MonoBehaviour behaviour)
                        Send(behaviour, "OnDisable");
                    behaviours.Remove(component as MonoBehaviour);
                    coroutines.RemoveAll(c => c.owner == component);
                    component.gameObject.components.Remove(component);
                    component.destroyed = true;
                }
                target.destroyed = true;
            }
        }

        internal static void Send(MonoBehaviour target, string message, params object[] args)
        {
            MethodInfo method = null;
            for (var type = target.GetType(); method == null && type != typeof(MonoBehaviour); type = type.BaseType)
                method = type.GetMethod(message, Members | BindingFlags.DeclaredOnly);
            if (method?.Invoke(target, args) is IEnumerator routine)
                target.StartCoroutine(routine);
        }

        internal class LoopContext : SynchronizationContext
        {
            internal readonly ConcurrentQueue<Action> queue = new ConcurrentQueue<Action>();
            public override void Post(SendOrPostCallback callback, object state) => queue.Enqueue(() => callback(state));
        }
    }

    [AttributeUsage(AttributeTargets.Field)] public class SerializeField : Attribute { }
    [AttributeUsage(AttributeTargets.Field)] public class TextAreaAttribute : Attribute { }
    [AttributeUsage(AttributeTargets.Field)] public class HeaderAttribute : Attribute { public HeaderAttribute(string header) { } }
    [AttributeUsage(AttributeTargets.Field)] public class TooltipAttribute : Attribute { public TooltipAttribute(string tooltip) { } }
    [AttributeUsage(AttributeTargets.Field)] public class RangeAttribute : Attribute { public RangeAttribute(float min, float max) { } }
    /// <summary>
    /// The attribute adds nothing here, while Unity's AddComponent also adds the required
    /// component.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)] public class RequireComponent : Attribute { public RequireComponent(Type type) { } }
    /// <summary>
    /// The order is ignored: behaviours get Start and Update in the order they were added, while
    /// Unity sorts them by it.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)] public class DefaultExecutionOrder : Attribute { public DefaultExecutionOrder(int order) { } }

    [AttributeUsage(AttributeTargets.Class)]
    public class CreateAssetMenuAttribute : Attribute
    {
        public string fileName { get; set; }
        public string menuName { get; set; }
        public int order { get; set; }
    }
}

namespace UnityEngine.Serialization
{
    [AttributeUsage(AttributeTargets.Field, AllowMultiple = true)]
    public class FormerlySerializedAs : System.Attribute { public FormerlySerializedAs(string oldName) { } }
}
