/*
 * Forwards voice command add and remove, with the command text and phonogram, to
 * ReflectionCallTools.MethodCall under their own names via nameof. Pause and resume go under the
 * shared PauseTriggers and ResumeTrigger names with TriggerType.Voice.
 */
using Cysharp.Threading.Tasks;

namespace lanralia.pelletor.module
{
    public class VoiceCmdTrigger : IVoiceCmdTrigger
    {
        public UniTask AddCommand(string cmd, string phonogram)
        {
            return ReflectionCallTools.MethodCall(nameof(AddCommand), cmd, phonogram);
        }

        public UniTask RemoveCommand(string cmd)
        {
            return ReflectionCallTools.MethodCall(nameof(RemoveCommand), cmd);
        }
        public UniTask PauseVoiceTriggers()
        {
            return ReflectionCallTools.MethodCall("PauseTriggers", TriggerType.Voice);
        }

        public UniTask ResumeVoiceTrigger()
        {
            return ReflectionCallTools.MethodCall("ResumeTrigger", TriggerType.Voice);
        }
    }
}
