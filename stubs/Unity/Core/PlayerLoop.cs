// Stand-in for Unity: the player loop (frames, Start/Update/LateUpdate, coroutines, Invoke, deferred Destroy),
// Time, yield instructions and the main-thread SynchronizationContext that async code returns to.
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;

namespace UnityEngine
{
    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static float unscaledTime { get; internal set; }
        public static float unscaledDeltaTime { get; internal set; }
        public static float timeScale { get; set; } = 1f;
        public static float fixedDeltaTime { get; set; } = 0.02f;
        /// <summary>
        /// Unity resets this value when a level loads; here it always equals Time.time.
        /// </summary>
        public static float timeSinceLevelLoad => time;
        public static int frameCount { get; internal set; }
        /// <summary>
        /// In Unity this reads the real clock and keeps advancing inside a frame; here it is the
        /// frame-based unscaled time, so it stays fixed for the whole frame.
        /// </summary>
        public static float realtimeSinceStartup => unscaledTime;
        public static double timeAsDouble => time;
    }

    public class YieldInstruction { }

    public sealed class Coroutine : YieldInstruction
    {
        private readonly MonoBehaviour owner;
        private readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        private object waitingOn;
        private float waitUntil;
        internal IEnumerator Root { get; }
        internal string MethodName { get; }
        internal bool Finished { get; private set; }

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            this.owner = owner;
            Root = routine;
            MethodName = routine.GetType().Name.Split('>')[0].TrimStart('<');
            stack.Push(routine);
        }

        internal void Stop() { Finished = true; stack.Clear(); }

        private bool Waiting()
        {
            switch (waitingOn)
            {
                case null: return false;
                case WaitForSeconds w: return Time.time < waitUntil;
                case WaitForSecondsRealtime w: return Time.unscaledTime < waitUntil;
                case Coroutine c: return !c.Finished;
                case AsyncOperation op: return !op.isDone;
                case System.Threading.Tasks.Task task: return !task.IsCompleted;
                default: return false;
            }
        }

        // Runs the routine up to its next yield; nested enumerators run as part of it.
        internal void Step()
        {
            if (Finished || Waiting()) return;
            waitingOn = null;
            while (stack.Count > 0)
            {
                IEnumerator top = stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e) { Debug.LogException(e); Stop(); break; }
                if (Finished) return;
                if (!more) { stack.Pop(); continue; }
                object y = top.Current;
                if (y is IEnumerator nested) { stack.Push(nested); continue; }
                waitingOn = y;
                if (y is WaitForSeconds ws) waitUntil = Time.time + ws.seconds;
                if (y is WaitForSecondsRealtime wr) waitUntil = Time.unscaledTime + wr.waitTime;
                return;
            }
            Finished = true;
            owner.coroutines.Remove(this);
        }
    }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }
    /// <summary>
    /// Unity resumes a coroutine that yields this at the end of the same frame; this stub resumes
    /// it on the next frame's step instead.
    /// </summary>
    public sealed class WaitForEndOfFrame : YieldInstruction { }
    /// <summary>
    /// This stub has no FixedUpdate step, so a coroutine that yields this resumes on the next
    /// frame's step rather than after the next fixed update as in Unity.
    /// </summary>
    public sealed class WaitForFixedUpdate : YieldInstruction { }

    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public virtual void Reset() { }
    }
    public class WaitForSecondsRealtime : CustomYieldInstruction
    {
        public float waitTime { get; set; }
        private float until = -1f;
        public WaitForSecondsRealtime(float time) { waitTime = time; }
        public override bool keepWaiting
        {
            get
            {
                if (until < 0) until = Time.unscaledTime + waitTime;
                if (Time.unscaledTime < until) return true;
                until = -1f;
                return false;
            }
        }
    }
    public sealed class WaitUntil : CustomYieldInstruction
    {
        private readonly Func<bool> predicate;
        public WaitUntil(Func<bool> predicate) { this.predicate = predicate; }
        public override bool keepWaiting => !predicate();
    }
    public sealed class WaitWhile : CustomYieldInstruction
    {
        private readonly Func<bool> predicate;
        public WaitWhile(Func<bool> predicate) { this.predicate = predicate; }
        public override bool keepWaiting => predicate();
    }

    public class AsyncOperation : YieldInstruction
    {
        private bool done;
        private Action<AsyncOperation> completedHandlers;
        public virtual bool isDone => done;
        /// <summary>
        /// Unity reports progress in between, and stops at 0.9 while scene activation is held back;
        /// this stub only ever reports 0 or 1.
        /// </summary>
        public float progress => isDone ? 1f : 0f;
        /// <summary>
        /// This class only stores the flag and never waits on it, whereas Unity holds a scene load
        /// back until the flag is true.
        /// </summary>
        public bool allowSceneActivation { get; set; } = true;
        public event Action<AsyncOperation> completed
        {
            add { if (done) value(this); else completedHandlers += value; }
            remove { completedHandlers -= value; }
        }
        protected void SetDone()
        {
            if (done) return;
            done = true;
            completedHandlers?.Invoke(this);
        }
    }

    // Posts work to the main thread; it runs at the start of the next frame.
    public static class MainThread
    {
        public static void Post(Action action) => PlayerLoop.Context.Post(_ => action(), null);
    }

    public sealed class MainThreadContext : SynchronizationContext
    {
        private readonly ConcurrentQueue<(SendOrPostCallback, object)> queue = new ConcurrentQueue<(SendOrPostCallback, object)>();
        public override void Post(SendOrPostCallback d, object state) => queue.Enqueue((d, state));
        public override void Send(SendOrPostCallback d, object state)
        {
            if (Thread.CurrentThread.ManagedThreadId == PlayerLoop.MainThreadId) d(state);
            else { using var done = new ManualResetEventSlim(); Post(s => { try { d(s); } finally { done.Set(); } }, state); done.Wait(); }
        }
        public override SynchronizationContext CreateCopy() => this;
        internal void Pump()
        {
            int n = queue.Count;
            while (n-- > 0 && queue.TryDequeue(out var item))
            {
                try { item.Item1(item.Item2); }
                catch (Exception e) { Debug.LogException(e); }
            }
        }
    }

    /// <summary>
    /// The player's frame loop. The start calls <see cref="Run"/> (real time); tests call
    /// <see cref="RunFrames"/> or <see cref="RunSeconds"/> with a fixed delta so nothing waits on the clock.
    /// </summary>
    public static class PlayerLoop
    {
        private static readonly List<Behaviour> behaviours = new List<Behaviour>();
        private static readonly List<(Object obj, float at)> pendingDestroy = new List<(Object, float)>();
        public static MainThreadContext Context { get; private set; } = new MainThreadContext();
        internal static int MainThreadId { get; private set; } = Thread.CurrentThread.ManagedThreadId;
        public static bool QuitRequested { get; internal set; }

        // As Unity's player does, an exception that escapes a thread of the program's own is logged and the program runs on.
        static PlayerLoop() => System.Runtime.ExceptionServices.ExceptionHandling.SetUnhandledExceptionHandler(e => { Debug.LogException(e); return true; });

        internal static void Register(Behaviour b) { lock (behaviours) behaviours.Add(b); }
        internal static void Unregister(Behaviour b) { lock (behaviours) behaviours.Remove(b); }
        internal static void QueueDestroy(Object o, float delay) => pendingDestroy.Add((o, Time.time + delay));

        /// <summary>Makes the calling thread the main thread (its SynchronizationContext is the frame loop's).</summary>
        public static void Install()
        {
            MainThreadId = Thread.CurrentThread.ManagedThreadId;
            SynchronizationContext.SetSynchronizationContext(Context);
        }

        /// <summary>Runs one frame that advances the clock by deltaTime seconds.</summary>
        public static void RunFrame(float deltaTime)
        {
            Install();
            Time.unscaledDeltaTime = deltaTime;
            Time.unscaledTime += deltaTime;
            // Unlike Unity, deltaTime is not capped at Time.maximumDeltaTime, so one long frame
            // advances Time.time by its whole scaled length.
            Time.deltaTime = deltaTime * Time.timeScale;
            Time.time += Time.deltaTime;
            Time.frameCount++;

            Context.Pump();
            List<Behaviour> list;
            lock (behaviours) list = behaviours.ToList();
            foreach (Behaviour b in list)
                if (!b.started && b.isActiveAndEnabled) { b.started = true; StartBehaviour(b); }
            // Unity's FixedUpdate and OnGUI calls have no step in this loop, so only Start,
            // Update, Invoke, coroutines and LateUpdate run each frame.
            foreach (Behaviour b in list)
                if (b.started && b.isActiveAndEnabled) Lifecycle.Call(b, "Update");
            foreach (Behaviour b in list)
                if (b is MonoBehaviour mb && !mb.destroyed)
                {
                    mb.RunInvokes();
                    foreach (Coroutine c in mb.coroutines.ToList()) c.Step();
                }
            foreach (Behaviour b in list)
                if (b.started && b.isActiveAndEnabled) Lifecycle.Call(b, "LateUpdate");
            Context.Pump();
            DestroyPending();
        }

        private static void StartBehaviour(Behaviour b)
        {
            object result = Lifecycle.Call(b, "Start");
            if (result is IEnumerator routine && b is MonoBehaviour mb) mb.StartCoroutine(routine);
        }

        private static void DestroyPending()
        {
            foreach (var item in pendingDestroy.Where(p => p.at <= Time.time).ToList())
            {
                pendingDestroy.Remove(item);
                if (!item.obj.destroyed) item.obj.DestroyNow();
            }
        }

        public static void RunFrames(int count, float deltaTime = 1f / 60f)
        {
            for (int i = 0; i < count && !QuitRequested; i++) RunFrame(deltaTime);
        }

        public static void RunSeconds(float seconds, float deltaTime = 1f / 60f) =>
            RunFrames((int)Math.Ceiling(seconds / deltaTime), deltaTime);

        /// <summary>Runs frames in real time until Application.Quit, at about targetFps frames a second.</summary>
        public static void Run(int targetFps = 60)
        {
            var clock = Stopwatch.StartNew();
            double last = 0, frame = 1.0 / targetFps;
            while (!QuitRequested)
            {
                double now = clock.Elapsed.TotalSeconds;
                RunFrame((float)Math.Max(now - last, 1e-4));
                last = now;
                double wait = frame - (clock.Elapsed.TotalSeconds - now);
                if (wait > 0) Thread.Sleep(TimeSpan.FromSeconds(wait));
            }
        }

        internal static void Quit()
        {
            List<Behaviour> list;
            lock (behaviours) list = behaviours.ToList();
            foreach (Behaviour b in list) if (!b.destroyed) Lifecycle.Call(b, "OnApplicationQuit");
            QuitRequested = true;
        }

        /// <summary>Destroys every object and starts a fresh clock (for tests that build the scene again).</summary>
        public static void Reset()
        {
            List<Object> all;
            lock (Object.live) all = Object.live.ToList();
            foreach (GameObject go in all.OfType<GameObject>().Where(g => g.transform.parent == null)) go.DestroyNow();
            foreach (Object o in all.Where(o => !o.destroyed && !(o is Component))) o.DestroyNow();
            lock (behaviours) behaviours.Clear();
            pendingDestroy.Clear();
            Context = new MainThreadContext();
            QuitRequested = false;
            Time.time = Time.unscaledTime = Time.deltaTime = Time.unscaledDeltaTime = 0;
            Time.frameCount = 0;
        }
    }
}
