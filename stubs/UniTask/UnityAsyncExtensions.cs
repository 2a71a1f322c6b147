// Stand-in for UniTask's awaiters over Unity async operations (AsyncOperation, ResourceRequest, AssetBundle requests,
// UnityWebRequestAsyncOperation) and ToUniTask(progress). A web request that ends in an error makes the await throw UnityWebRequestException.
using System;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.Networking;
using Object = UnityEngine.Object;

namespace Cysharp.Threading.Tasks
{
    public static partial class UnityAsyncExtensions
    {
        public static UniTask.Awaiter GetAwaiter(this AsyncOperation op) => op.ToUniTask().GetAwaiter();
        public static UniTask<Object>.Awaiter GetAwaiter(this ResourceRequest op) => op.ToUniTask().GetAwaiter();
        public static UniTask<AssetBundle>.Awaiter GetAwaiter(this AssetBundleCreateRequest op) => op.ToUniTask().GetAwaiter();
        public static UniTask<UnityWebRequest>.Awaiter GetAwaiter(this UnityWebRequestAsyncOperation op) => op.ToUniTask().GetAwaiter();

        /// <summary>
        /// The timing argument is ignored in this stub, whereas UniTask checks the operation at
        /// that point of the player loop.
        /// </summary>
        public static UniTask ToUniTask(this AsyncOperation op, IProgress<float> progress = null, PlayerLoopTiming timing = PlayerLoopTiming.Update,
            CancellationToken cancellationToken = default) => new UniTask(Watch(op, progress, cancellationToken));
        public static UniTask<Object> ToUniTask(this ResourceRequest op, IProgress<float> progress = null, PlayerLoopTiming timing = PlayerLoopTiming.Update,
            CancellationToken cancellationToken = default) => new UniTask<Object>(Watch(op, progress, cancellationToken).ContinueWith(_ => op.asset, TaskContinuationOptions.ExecuteSynchronously));
        public static UniTask<AssetBundle> ToUniTask(this AssetBundleCreateRequest op, IProgress<float> progress = null, PlayerLoopTiming timing = PlayerLoopTiming.Update,
            CancellationToken cancellationToken = default) => new UniTask<AssetBundle>(Watch(op, progress, cancellationToken).ContinueWith(_ => op.assetBundle, TaskContinuationOptions.ExecuteSynchronously));
        public static UniTask<UnityWebRequest> ToUniTask(this UnityWebRequestAsyncOperation op, IProgress<float> progress = null, PlayerLoopTiming timing = PlayerLoopTiming.Update,
            CancellationToken cancellationToken = default) => new UniTask<UnityWebRequest>(Watch(op, progress, cancellationToken).ContinueWith(_ => op.webRequest.result is UnityWebRequest.Result.ConnectionError
                or UnityWebRequest.Result.ProtocolError or UnityWebRequest.Result.DataProcessingError ? throw new UnityWebRequestException(op.webRequest) : op.webRequest,
                TaskContinuationOptions.ExecuteSynchronously));

        // Reports the operation's progress about once a frame (16 ms) until it is done.
        static Task Watch(AsyncOperation op, IProgress<float> progress, CancellationToken ct)
        {
            // Without a progress reporter the token is ignored here, unlike UniTask, whose await
            // ends with OperationCanceledException once the token is cancelled.
            if (progress == null || op.isDone) return op.Task;
            return Poll();
            async Task Poll()
            {
                while (!op.Task.IsCompleted)
                {
                    progress.Report(op.progress);
                    await Task.WhenAny(op.Task, Task.Delay(16, ct)).ConfigureAwait(false);
                    ct.ThrowIfCancellationRequested();
                }
                await UniTask.SwitchToMainThread();
            }
        }
    }
}

namespace Cysharp.Threading.Tasks
{
    /// <summary>What awaiting a web request throws when it ends in a connection, protocol or data processing error.</summary>
    public class UnityWebRequestException : Exception
    {
        public UnityWebRequest UnityWebRequest { get; }
        public UnityWebRequest.Result Result { get; }
        public string Error { get; }
        public long ResponseCode { get; }

        public UnityWebRequestException(UnityWebRequest request) : base(request.error)
        {
            UnityWebRequest = request;
            Result = request.result;
            Error = request.error;
            ResponseCode = request.responseCode;
        }
    }
}

namespace Cysharp.Threading.Tasks.Linq
{
    // Namespace of UniTask's async LINQ; the code imports it but calls none of its operators.
    internal static class UniTaskAsyncEnumerable { }
}
