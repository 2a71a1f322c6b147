// Stand-in for UniTask (Cysharp.Threading.Tasks): UniTask/UniTask<T> are structs over Task with their own async
// method builders. Awaiting does not capture the caller's context: the code goes on where the awaited work
// finishes, and Delay/SwitchToMainThread finish on the installed main thread (UnityEngine.StandIn.MainThread).
using System;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.StandIn;
using Cysharp.Threading.Tasks.CompilerServices;

namespace Cysharp.Threading.Tasks
{
    public enum PlayerLoopTiming
    {
        Initialization = 0, LastInitialization = 1, EarlyUpdate = 2, LastEarlyUpdate = 3, FixedUpdate = 4, LastFixedUpdate = 5,
        PreUpdate = 6, LastPreUpdate = 7, Update = 8, LastUpdate = 9, PreLateUpdate = 10, LastPreLateUpdate = 11,
        PostLateUpdate = 12, LastPostLateUpdate = 13, TimeUpdate = 14, LastTimeUpdate = 15
    }

        [AsyncMethodBuilder(typeof(AsyncUniTaskMethodBuilder))]
    public readonly partial struct UniTask
    {
        readonly Task m_task;
        public UniTask(Task task) { m_task = task; }
        internal Task Inner => m_task ?? Task.CompletedTask;

        public static UniTask CompletedTask => default;
        public static UniTask<T> FromResult<T>(T value) => new UniTask<T>(Task.FromResult(value));

        public Awaiter GetAwaiter() => new Awaiter(Inner);

        public readonly struct Awaiter : ICriticalNotifyCompletion
        {
            readonly Task m_t;
            internal Awaiter(Task t) { m_t = t; }
            public bool IsCompleted => m_t.IsCompleted;
            public void GetResult() => m_t.GetAwaiter().GetResult();
            public void OnCompleted(Action c) => Continue(m_t, c);
            public void UnsafeOnCompleted(Action c) => Continue(m_t, c);
        }

        // Runs the continuation inline on the thread that finishes the task, even on the main thread (an await
        // continuation would be sent to the thread pool there because a SynchronizationContext is installed).
        internal static void Continue(Task t, Action c) =>
            t.ContinueWith((_, s) => ((Action)s)(), c, CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);

        // Finishes on the main thread (if installed) after the time; ignoreTimeScale/timing have no effect without a player loop.
        public static UniTask Delay(int millisecondsDelay, bool ignoreTimeScale = false, PlayerLoopTiming delayTiming = PlayerLoopTiming.Update,
            CancellationToken cancellationToken = default) => new UniTask(OnMain(Task.Delay(millisecondsDelay, cancellationToken)));

        static Task OnMain(Task source)
        {
            var tcs = new TaskCompletionSource<bool>(TaskCreationOptions.None);
            source.ContinueWith(t =>
            {
                void Done()
                {
                    if (t.IsCanceled) tcs.TrySetCanceled();
                    else if (t.IsFaulted) tcs.TrySetException(t.Exception.InnerExceptions);
                    else tcs.TrySetResult(true);
                }
                MainThread.Post(Done);
            }, TaskContinuationOptions.ExecuteSynchronously);
            return tcs.Task;
        }

        /// <summary>
        /// The token is ignored in this stub, unlike UniTask, whose await throws
        /// OperationCanceledException when the token is already cancelled.
        /// </summary>
        public static SwitchToMainThreadAwaitable SwitchToMainThread(CancellationToken cancellationToken = default) => default;
        public static SwitchToThreadPoolAwaitable SwitchToThreadPool() => default;

        public override string ToString() => Inner.Status.ToString();
    }

    [AsyncMethodBuilder(typeof(AsyncUniTaskMethodBuilder<>))]
    public readonly partial struct UniTask<T>
    {
        readonly Task<T> m_task;
        public UniTask(Task<T> task) { m_task = task; }
        internal Task<T> Inner => m_task ?? Task.FromResult(default(T));

        public Awaiter GetAwaiter() => new Awaiter(Inner);
        public static implicit operator UniTask(UniTask<T> t) => new UniTask(t.Inner);

        public readonly struct Awaiter : ICriticalNotifyCompletion
        {
            readonly Task<T> m_t;
            internal Awaiter(Task<T> t) { m_t = t; }
            public bool IsCompleted => m_t.IsCompleted;
            public T GetResult() => m_t.GetAwaiter().GetResult();
            public void OnCompleted(Action c) => UniTask.Continue(m_t, c);
            public void UnsafeOnCompleted(Action c) => UniTask.Continue(m_t, c);
        }

        public override string ToString() => Inner.Status.ToString();
    }

    public readonly struct SwitchToMainThreadAwaitable
    {
        public Awaiter GetAwaiter() => default;
        public readonly struct Awaiter : ICriticalNotifyCompletion
        {
            public bool IsCompleted => !MainThread.IsInstalled || MainThread.IsMainThread;
            public void GetResult() { }
            public void OnCompleted(Action c) => MainThread.Post(c);
            public void UnsafeOnCompleted(Action c) => MainThread.Post(c);
        }
    }

    public readonly struct SwitchToThreadPoolAwaitable
    {
        public Awaiter GetAwaiter() => default;
        public readonly struct Awaiter : ICriticalNotifyCompletion
        {
            public bool IsCompleted => false;
            public void GetResult() { }
            public void OnCompleted(Action c) => ThreadPool.QueueUserWorkItem(_ => c());
            public void UnsafeOnCompleted(Action c) => ThreadPool.UnsafeQueueUserWorkItem(_ => c(), null);
        }
    }

    public static partial class UniTaskExtensions
    {
        public static void Forget(this UniTask task) =>
            task.Inner.ContinueWith(t => Debug.LogException(t.Exception.InnerException), TaskContinuationOptions.OnlyOnFaulted);
    }

    public static partial class Progress
    {
        // Reports straight to the handler on the reporting thread (no context capture).
        public static IProgress<T> Create<T>(Action<T> handler) => new Direct<T>(handler);
        sealed class Direct<T> : IProgress<T>
        {
            readonly Action<T> m_h;
            public Direct(Action<T> h) { m_h = h; }
            public void Report(T value) => m_h?.Invoke(value);
        }
    }
}

namespace Cysharp.Threading.Tasks.CompilerServices
{
    public struct AsyncUniTaskMethodBuilder
    {
        AsyncTaskMethodBuilder m_b;
        public static AsyncUniTaskMethodBuilder Create() => new AsyncUniTaskMethodBuilder { m_b = AsyncTaskMethodBuilder.Create() };
        public UniTask Task => new UniTask(m_b.Task);
        public void Start<TStateMachine>(ref TStateMachine sm) where TStateMachine : IAsyncStateMachine => m_b.Start(ref sm);
        public void SetStateMachine(IAsyncStateMachine sm) => m_b.SetStateMachine(sm);
        public void SetResult() => m_b.SetResult();
        public void SetException(Exception e) => m_b.SetException(e);
        public void AwaitOnCompleted<TAwaiter, TStateMachine>(ref TAwaiter a, ref TStateMachine sm)
            where TAwaiter : INotifyCompletion where TStateMachine : IAsyncStateMachine => m_b.AwaitOnCompleted(ref a, ref sm);
        public void AwaitUnsafeOnCompleted<TAwaiter, TStateMachine>(ref TAwaiter a, ref TStateMachine sm)
            where TAwaiter : ICriticalNotifyCompletion where TStateMachine : IAsyncStateMachine => m_b.AwaitUnsafeOnCompleted(ref a, ref sm);
    }

    public struct AsyncUniTaskMethodBuilder<T>
    {
        AsyncTaskMethodBuilder<T> m_b;
        public static AsyncUniTaskMethodBuilder<T> Create() => new AsyncUniTaskMethodBuilder<T> { m_b = AsyncTaskMethodBuilder<T>.Create() };
        public UniTask<T> Task => new UniTask<T>(m_b.Task);
        public void Start<TStateMachine>(ref TStateMachine sm) where TStateMachine : IAsyncStateMachine => m_b.Start(ref sm);
        public void SetStateMachine(IAsyncStateMachine sm) => m_b.SetStateMachine(sm);
        public void SetResult(T result) => m_b.SetResult(result);
        public void SetException(Exception e) => m_b.SetException(e);
        public void AwaitOnCompleted<TAwaiter, TStateMachine>(ref TAwaiter a, ref TStateMachine sm)
            where TAwaiter : INotifyCompletion where TStateMachine : IAsyncStateMachine => m_b.AwaitOnCompleted(ref a, ref sm);
        public void AwaitUnsafeOnCompleted<TAwaiter, TStateMachine>(ref TAwaiter a, ref TStateMachine sm)
            where TAwaiter : ICriticalNotifyCompletion where TStateMachine : IAsyncStateMachine => m_b.AwaitUnsafeOnCompleted(ref a, ref sm);
    }
}
