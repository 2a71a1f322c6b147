// Stand-in for Unity's AsyncOperation family. An operation finishes on the main thread (if one is installed),
// then raises `completed`; UniTask awaits it through the internal Task.
using System;
using System.Threading.Tasks;
using UnityEngine.StandIn;

namespace UnityEngine
{
    public partial class AsyncOperation : YieldInstruction
    {
        readonly TaskCompletionSource<bool> m_tcs = new TaskCompletionSource<bool>();
        Action<AsyncOperation> m_completed;
        internal float m_progress;

        public bool isDone { get; private set; }
        public virtual float progress => isDone ? 1f : m_progress;
        internal Task Task => m_tcs.Task;

        public event Action<AsyncOperation> completed
        {
            add { if (isDone) value(this); else m_completed += value; }
            remove => m_completed -= value;
        }

        internal void Finish() => MainThread.Post(() =>
        {
            isDone = true;
            try { m_completed?.Invoke(this); } catch (Exception e) { Debug.LogException(e); }
            m_tcs.TrySetResult(true);
        });
    }

    public partial class ResourceRequest : AsyncOperation
    {
        public Object asset { get; internal set; }
    }

    public partial class AssetBundleRequest : ResourceRequest { }

    public partial class AssetBundleCreateRequest : AsyncOperation
    {
        public AssetBundle assetBundle { get; internal set; }
    }
}
