/*
 * Async contract to initialize, pause and resume NFC recognition; each call returns an awaitable
 * UniTask.
 */
using Cysharp.Threading.Tasks;
using lanralia.pelletor.module;

namespace lanralia.pelletor.module {
    public interface INFCRecognitionManger {
        //暂停NFC识别；
        UniTask PauseNFCRecognition();

        //恢复NFC识别；
        UniTask ResumeNFCRecognition();

        //初始化NFC识别；
        UniTask InitNFCRecognition();

    }
}
