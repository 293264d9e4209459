// Stand-in for Unity's player loop: the host-driven frame loop (Engine), Time, coroutines and yield instructions, Debug and the script attributes.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public static partial class Engine
    {
        internal static readonly List<GameObject> objects = new List<GameObject>();
        internal static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        internal static readonly List<Coroutine> coroutines = new List<Coroutine>();
        internal static readonly List<(Object obj, float at)> pendingDestroy = new List<(Object, float)>();
        private static readonly Dictionary<Type, int> orders = new Dictionary<Type, int>();
        internal static bool inFrame;

        /// <summary>
        /// Each call is one frame of exactly 1/60 s with one FixedUpdate pass. Unity can run zero
        /// or several FixedUpdate passes per frame, depending on elapsed time.
        /// </summary>
        public static void Frame()
        {
            inFrame = true;
            try
            {
                Time.Advance();
                RunStarts();
                Each("FixedUpdate");
                // Coroutines that yielded null or an unknown value resume here, after FixedUpdate
                // and before Update. In Unity, a yield of null resumes after Update.
                StepCoroutines(false);
                RunStarts();
                Each("Update");
                Each("LateUpdate");
                StepCoroutines(true);
                DestroyDue();
            }
            finally { inFrame = false; }
        }
        public static void Run(float seconds)
        {
            for (int i = (int)Math.Round(seconds / Time.fixedDeltaTime); i > 0; i--) Frame();
        }
        public static void Reset()
        {
            foreach (GameObject go in objects.ToArray()) Object.DestroyImmediate(go);
            objects.Clear();
            behaviours.Clear();
            coroutines.Clear();
            pendingDestroy.Clear();
            Time.Restart();
        }

        internal static void Register(MonoBehaviour mb)
        {
            int order = Order(mb), i = behaviours.Count;
            while (i > 0 && Order(behaviours[i - 1]) > order) i--;
            behaviours.Insert(i, mb);
        }
        private static int Order(MonoBehaviour mb)
        {
            Type type = mb.GetType();
            if (!orders.TryGetValue(type, out int order)) orders[type] = order = type.GetCustomAttribute<DefaultExecutionOrder>(true)?.order ?? 0;
            return order;
        }
        private static void RunStarts()
        {
            foreach (MonoBehaviour b in behaviours.ToArray())
                if (!b.started && b.isActiveAndEnabled) { b.started = true; b.Send("Start"); }
        }
        private static void Each(string message)
        {
            foreach (MonoBehaviour b in behaviours.ToArray())
                if (b.started && b.isActiveAndEnabled) b.Send(message);
        }
        private static void StepCoroutines(bool endOfFrame)
        {
            foreach (Coroutine co in coroutines.ToArray()) co.Step(endOfFrame);
            coroutines.RemoveAll(c => c.done);
        }
        private static void DestroyDue()
        {
            for (bool any = true; any;)
            {
                any = false;
                foreach (var item in pendingDestroy.ToArray())
                {
                    if (item.at > Time.time + 1e-4f) continue;
                    pendingDestroy.Remove(item);
                    Object.DestroyImmediate(item.obj);
                    any = true;
                }
            }
            behaviours.RemoveAll(b => b.destroyed);
        }
    }

    public static partial class Time
    {
        /// <summary>
        /// This is a constant of 1/60 here, while Unity's fixedDeltaTime defaults to 0.02 and can
        /// be set.
        /// </summary>
        public const float fixedDeltaTime = 1f / 60f;
        private static double scaled, unscaled;
        public static float time => (float)scaled;
        public static float deltaTime { get; private set; } = fixedDeltaTime;
        public static float fixedTime => (float)scaled;
        public static float unscaledTime => (float)unscaled;
        public static float unscaledDeltaTime => fixedDeltaTime;
        /// <summary>
        /// This follows the simulated frames, not the wall clock as in Unity.
        /// </summary>
        public static float realtimeSinceStartup => unscaledTime;
        public static float timeScale { get; set; } = 1f;
        public static int frameCount { get; private set; }
        internal static void Advance()
        {
            frameCount++;
            // With timeScale at 0 only scaled time stops, and Frame still runs FixedUpdate, which
            // Unity skips while time is paused.
            deltaTime = fixedDeltaTime * timeScale;
            scaled += (double)timeScale / 60.0;
            unscaled += 1.0 / 60.0;
        }
        internal static void Restart()
        {
            scaled = unscaled = 0.0;
            frameCount = 0;
            timeScale = 1f;
            deltaTime = fixedDeltaTime;
        }
    }

    public partial class YieldInstruction { }
    public sealed partial class WaitForEndOfFrame : YieldInstruction { }
    public sealed partial class WaitForFixedUpdate : YieldInstruction { }
    public sealed partial class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }
    public partial class WaitForSecondsRealtime
    {
        public float waitTime;
        public WaitForSecondsRealtime(float time) { waitTime = time; }
    }

    public sealed partial class Coroutine : YieldInstruction
    {
        internal readonly MonoBehaviour owner;
        internal readonly IEnumerator root;
        private readonly List<IEnumerator> stack = new List<IEnumerator>();
        private object wait;
        private float until;
        internal bool done;

        internal Coroutine(MonoBehaviour owner, IEnumerator root) { this.owner = owner; this.root = root; stack.Add(root); }

        private bool Ready(bool endOfFrame)
        {
            if (wait is WaitForEndOfFrame || endOfFrame) return wait is WaitForEndOfFrame && endOfFrame;
            return wait switch
            {
                WaitForSeconds => Time.time >= until - 1e-4f,
                WaitForSecondsRealtime => Time.unscaledTime >= until - 1e-4f,
                Coroutine c => c.done,
                _ => true
            };
        }
        internal void Step(bool endOfFrame)
        {
            if (done || !Ready(endOfFrame)) return;
            while (!done)
            {
                if (stack.Count == 0) { done = true; return; }
                IEnumerator top = stack[^1];
                bool moved;
                try { moved = top.MoveNext(); }
                catch (Exception e) { Debug.LogException(e); done = true; return; }
                if (!moved) { stack.RemoveAt(stack.Count - 1); continue; }
                wait = top.Current;
                if (wait is IEnumerator nested) { stack.Add(nested); continue; }
                if (wait is WaitForSeconds w) until = Time.time + w.seconds;
                else if (wait is WaitForSecondsRealtime r) until = Time.unscaledTime + r.waitTime;
                return;
            }
        }
    }

    public static partial class Debug
    {
        public static void Log(object message) => Write("Info   ", message);
        public static void LogWarning(object message) => Write("Warning", message);
        public static void LogError(object message) => Write("Error  ", message);
        public static void LogException(Exception exception) => Write("Error  ", exception);
        private static void Write(string level, object message) => Console.Out.WriteLine($"[{level}:Unity] {message}");
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed partial class SerializeField : Attribute { }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed partial class DefaultExecutionOrder : Attribute
    {
        public int order;
        public DefaultExecutionOrder(int order) { this.order = order; }
    }
}
