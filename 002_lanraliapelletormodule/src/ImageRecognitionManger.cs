/*
 * Forwards init, pause and resume to ReflectionCallTools.MethodCall under the shared names
 * AsyncInitTrigger, PauseTriggers and ResumeTrigger, always passing TriggerType.Image. The other
 * trigger wrappers reuse these names with their own trigger type.
 */
using Cysharp.Threading.Tasks;

namespace lanralia.pelletor.module
{
    public class ImageRecognitionManger : IImageRecognitionManger
    {
        public UniTask InitImageRecognition()
        {
            return ReflectionCallTools.MethodCall("AsyncInitTrigger", TriggerType.Image);
        }


        public UniTask PauseImageRecognition()
        {
            return ReflectionCallTools.MethodCall("PauseTriggers", TriggerType.Image);
        }

        public UniTask ResumeImageRecognition()
        {
            return ReflectionCallTools.MethodCall("ResumeTrigger", TriggerType.Image);
        }
    }
}
