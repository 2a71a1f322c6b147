/*
 * Loads module assets by name and textures, audio, sprites and models from paths, and unloads a
 * module's asset bundle.
 */
using Cysharp.Threading.Tasks;
using UnityEngine;
namespace lanralia.pelletor.module {
    public interface IResourceLoader {

        //加载模块中的资源
        UniTask<T> LoadAssetAsync<T>(string moduleIdent, string assetName) where T : UnityEngine.Object;

        //通过文件路径加载Texture
        Texture2D LoadTextureFromFile(string path, Vector2Int size);

        // 通过文件路径加载AudioClip
        UniTask<AudioClip> LoadAudioClipFromFile(string path);

        //加载指定路径的模型
        UniTask<GameObject> LoadModelAsync(string modelPath);
        
        UniTask<Sprite> LoadSpriteFromFileAsync(string path);

        /// <summary>
        /// Async counterpart of LoadTextureFromFile, which takes no target size.
        /// </summary>
        UniTask<Texture2D> LoadTextureFromFileAsync(string path);

        void UnloadAssetBundle(string moduleIdent);
    }
}
