/*
 * Forwards scene trigger pause and resume to ReflectionCallTools.MethodCall with TriggerType.Scene
 * under the shared PauseTriggers and ResumeTrigger names. It forwards LoadScene and UnLoadScene,
 * with their scene id, under their own names via nameof.
 */
using Cysharp.Threading.Tasks;

namespace lanralia.pelletor.module
{
    public class SceneManager : ISceneManager
    {
        public UniTask PauseTriggers()
        {
            return ReflectionCallTools.MethodCall("PauseTriggers", TriggerType.Scene);
        }

        public UniTask ResumeTrigger()
        {
            return ReflectionCallTools.MethodCall("ResumeTrigger", TriggerType.Scene);
        }

        public UniTask LoadScene(string sceneId)
        {
            return ReflectionCallTools.MethodCall(nameof(LoadScene), sceneId);
        }

        public UniTask UnLoadScene(string sceneId)
        {
            return ReflectionCallTools.MethodCall(nameof(UnLoadScene), sceneId);
        }

    }
}
