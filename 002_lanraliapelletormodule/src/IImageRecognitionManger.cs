/*
 * Async contract to initialize, pause and resume image recognition; each call returns an awaitable
 * UniTask.
 */
using Cysharp.Threading.Tasks;
using lanralia.pelletor.module;
namespace lanralia.pelletor.module {
    public interface IImageRecognitionManger {

        //暂停图像行为；
        UniTask PauseImageRecognition();

        //恢复图像行为；
        UniTask ResumeImageRecognition();

        //初始化图像识别；
        UniTask InitImageRecognition();

    }
}
