/*
 * Works like the image recognition wrapper, but every call passes TriggerType.Nfc to
 * ReflectionCallTools.MethodCall under the names AsyncInitTrigger, PauseTriggers and
 * ResumeTrigger.
 */
using Cysharp.Threading.Tasks;

namespace lanralia.pelletor.module
{
    public class NFCRecognitionManger : INFCRecognitionManger
    {
        public UniTask InitNFCRecognition()
        {
            return ReflectionCallTools.MethodCall("AsyncInitTrigger", TriggerType.Nfc);
        }

        public UniTask PauseNFCRecognition()
        {
            return ReflectionCallTools.MethodCall("PauseTriggers", TriggerType.Nfc);
        }

        public UniTask ResumeNFCRecognition()
        {
            return ReflectionCallTools.MethodCall("ResumeTrigger", TriggerType.Nfc);
        }
    }
}
