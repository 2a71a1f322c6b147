/*
 * Async contract to load and unload a scene by its id.
 */
using Cysharp.Threading.Tasks;
namespace lanralia.pelletor.module {

    public interface ISceneManager {

        UniTask LoadScene(string sceneId);

        UniTask UnLoadScene(string sceneId);
    }
}
