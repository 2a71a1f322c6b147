// Stand-in for the Unity host itself: project paths, the pumped main thread, the log hook and the open scene
// (UnityEngine.StandIn helpers), and UnityEngine.SceneManagement.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Threading;
using UnityEngine.SceneManagement;

namespace UnityEngine.StandIn
{
    public static class StandInPaths
    {
        public static string ProjectPath { get; set; } = Directory.GetCurrentDirectory();
        public static RuntimePlatform Platform { get; set; } = RuntimePlatform.LinuxPlayer;
        public static string PackagesRoot => AppContext.BaseDirectory;

        public static string Resolve(string assetPath)
        {
            if (assetPath == null) return null;
            var p = assetPath.Replace('\\', '/');
            if (p.StartsWith("Packages/")) return Path.Combine(PackagesRoot, p);
            if (p.StartsWith("Assets/") || p == "Assets") return Path.Combine(ProjectPath, p);
            return assetPath;
        }
    }

    public static class MainThread
    {
        sealed class PumpContext : SynchronizationContext
        {
            internal readonly ConcurrentQueue<(SendOrPostCallback, object)> Queue = new ConcurrentQueue<(SendOrPostCallback, object)>();
            internal readonly AutoResetEvent Signal = new AutoResetEvent(false);
            public override void Post(SendOrPostCallback d, object state) { Queue.Enqueue((d, state)); Signal.Set(); }
            public override void Send(SendOrPostCallback d, object state)
            {
                if (IsMainThread) { d(state); return; }
                using var done = new ManualResetEventSlim();
                Post(_ => { try { d(state); } finally { done.Set(); } }, null);
                done.Wait();
            }
            public override SynchronizationContext CreateCopy() => this;
        }

        static PumpContext s_ctx;
        static int s_threadId = -1;

        public static SynchronizationContext Context => s_ctx;
        public static bool IsInstalled => s_ctx != null;
        public static bool IsMainThread => Environment.CurrentManagedThreadId == s_threadId;

        public static void Install()
        {
            s_ctx ??= new PumpContext();
            s_threadId = Environment.CurrentManagedThreadId;
            SynchronizationContext.SetSynchronizationContext(s_ctx);
        }

        // Runs the action on the main thread: at once when already there or when no main thread is installed.
        public static void Post(Action action)
        {
            if (s_ctx == null || IsMainThread) action();
            else s_ctx.Post(_ => action(), null);
        }

        // Queues the action for the next pump (the next "frame"), or runs it on the thread pool without a main thread.
        public static void Defer(Action action)
        {
            if (s_ctx == null) ThreadPool.QueueUserWorkItem(_ => action());
            else s_ctx.Post(_ => action(), null);
        }

        public static int Pump()
        {
            if (s_ctx == null) return 0;
            int n = 0, max = s_ctx.Queue.Count;
            while (n < max && s_ctx.Queue.TryDequeue(out var item))
            {
                n++;
                try { item.Item1(item.Item2); }
                catch (Exception e) { Debug.LogException(e); }
            }
            return n;
        }

        public static void PumpFor(int ms) => PumpUntil(() => false, ms);

        public static bool PumpUntil(Func<bool> done, int timeoutMs)
        {
            var end = DateTime.UtcNow.AddMilliseconds(timeoutMs);
            while (true)
            {
                Pump();
                if (done()) return true;
                var left = end - DateTime.UtcNow;
                if (left <= TimeSpan.Zero) return false;
                if (s_ctx == null) Thread.Sleep(Math.Min(10, (int)left.TotalMilliseconds + 1));
                else if (s_ctx.Queue.IsEmpty) s_ctx.Signal.WaitOne(Math.Min(10, (int)left.TotalMilliseconds + 1));
            }
        }
    }

    public static class LogCapture
    {
        public static event Action<LogType, string> Logged;
        internal static void Raise(LogType type, string msg) => Logged?.Invoke(type, msg);
    }

    public static class StandInScene
    {
        static int s_active = 1, s_next = 1;
        public static int ActiveHandle => s_active;
        public static Scene Active => new Scene(s_active);

        // Destroys every object of the open scene and opens an empty one; returns the scene that was closed.
        public static Scene Reset()
        {
            var closed = new Scene(s_active);
            foreach (var go in closed.GetRootGameObjects()) Object.DestroyImmediate(go);
            s_active = Interlocked.Increment(ref s_next);
            return closed;
        }
    }
}

namespace UnityEngine.SceneManagement
{
    public partial struct Scene : IEquatable<Scene>
    {
        readonly int m_handle;
        internal Scene(int handle) { m_handle = handle; }
        public int handle => m_handle;
        public bool IsValid() => m_handle != 0;
        public bool isLoaded => m_handle != 0 && m_handle == StandIn.StandInScene.ActiveHandle;
        /// <summary>
        /// The name and path are always empty in this stub, unlike Unity, where a saved scene
        /// reports its own name and asset path.
        /// </summary>
        public string name => "";
        public string path => "";
        public int rootCount => GetRootGameObjects().Length;
        public GameObject[] GetRootGameObjects()
        {
            var h = m_handle;
            if (h == 0) return new GameObject[0];
            // A handle of 0 gives an empty array here, and a closed scene's handle still finds any
            // objects kept under it, whereas Unity throws an ArgumentException for a scene that is
            // not loaded.
            lock (GameObject.s_all) return GameObject.s_all.Where(g => g.m_scene == h && g.transform.m_parent is null).ToArray();
        }
        public bool Equals(Scene o) => m_handle == o.m_handle;
        public override bool Equals(object o) => o is Scene s && Equals(s);
        public override int GetHashCode() => m_handle;
        public static bool operator ==(Scene a, Scene b) => a.m_handle == b.m_handle;
        public static bool operator !=(Scene a, Scene b) => a.m_handle != b.m_handle;
    }

    public static partial class SceneManager
    {
        public static Scene GetActiveScene() => StandIn.StandInScene.Active;
    }
}
