/*
 * Loads module content at runtime: binary glTF models, textures, sprites, MP3 audio and assets
 * from per-module AssetBundles. Models and textures go into small caches keyed by path. Each model
 * request gets a fresh, active clone of a hidden template, while a cached texture is handed back
 * shared. Asset requests first resolve the module's bundle through LoadAssetBundleAsync, which
 * loads each bundle file once and keeps it in m_assetBundles until UnloadAssetBundle removes it.
 * Most failures are logged and come back as null.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Cysharp.Threading.Tasks;
using GLTFast;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.Networking;
using Object = UnityEngine.Object;

namespace lanralia.pelletor.module
{
public class ModuleResourcesLoaderDefault : IResourceLoader
{
    private const string TAG = "ModuleResourcesLoader";
    /// <summary>
    /// Inactive template roots keyed by model path. Because the dictionary is sorted, Keys.First()
    /// is the alphabetically lowest path, so eviction removes that entry rather than the oldest.
    /// </summary>
    private SortedDictionary<string, GameObject> m_glbCache = new SortedDictionary<string, GameObject>();

    private SortedDictionary<string, Texture2D> m_picturesCache = new SortedDictionary<string, Texture2D>();

    /// <summary>
    /// Keyed by ModuleConfig.ModuleBundleFileName(moduleIdent). It is protected, so subclasses that
    /// override the load methods share the same map.
    /// </summary>
    protected Dictionary<string, AssetBundle> m_assetBundles = new Dictionary<string, AssetBundle>();

    /// <summary>
    /// With a count of 1, at most one bundle load runs at a time across all modules.
    /// </summary>
    private SemaphoreSlim m_bundleLoadSlim = new SemaphoreSlim(1, 1);

    /// <summary>
    /// Synchronous. A null path returns null. A missing file throws from File.ReadAllBytes.
    /// LoadImage replaces the texture's dimensions with the image's own, so size only sets the
    /// initial allocation.
    /// </summary>
    public Texture2D LoadTextureFromFile(string path, Vector2Int size)
    {
        Texture2D texture2D = null;
        if (path != null)
        {
            var fileData = File.ReadAllBytes(path);
            texture2D = new Texture2D(size.x, size.y);
            if (!texture2D.LoadImage(fileData))
            {
                return null;
            }
        }

        return texture2D;
    }

    public async UniTask<GameObject> LoadModelAsync(string modelPath)
    {
        var clone = default(GameObject);
        var rootGameObj = default(GameObject);
        try
        {
            // On a hit no file is read. The inactive template is copied and only the copy is
            // activated, so each caller gets its own instance.
            if (m_glbCache.ContainsKey(modelPath))
            {
                clone = Object.Instantiate(m_glbCache[modelPath]);
                clone.SetActive(true);
                return clone;
            }

            rootGameObj = new GameObject
            {
                name = Path.GetFileNameWithoutExtension(modelPath) + "-model"
            };
            var data = await File.ReadAllBytesAsync(modelPath);
            var gltf = new GltfImport();
            // A file that is not binary glTF, or a scene that gives no children, returns null and
            // caches nothing; the root made for it is destroyed.
            if (!await gltf.LoadGltfBinary(data, new Uri(modelPath)) ||
                !await gltf.InstantiateMainSceneAsync(rootGameObj.transform) ||
                rootGameObj.transform.childCount <= 0)
            {
                Object.Destroy(rootGameObj);
                return null;
            }

            // Eviction runs before the add, so the cache never grows past six templates. At six
            // entries one is destroyed, leaving five, and the new template brings it back to six.
            if (m_glbCache.Count > 5)
            {
                var firstKey = m_glbCache.Keys.First();
                Object.Destroy(m_glbCache[firstKey]);
                m_glbCache.Remove(firstKey);
            }

            // The template is deactivated so the cached copy stays hidden. Instantiate copies that
            // inactive state, which is why the clone is activated next.
            rootGameObj.SetActive(false);
            // A concurrent load of the same path may have cached its template meanwhile; that one
            // is replaced and destroyed rather than left in the scene.
            if (m_glbCache.TryGetValue(modelPath, out var older))
            {
                Object.Destroy(older);
            }
            m_glbCache[modelPath] = rootGameObj;

            clone = Object.Instantiate(rootGameObj);
            clone.SetActive(true);
        }
        catch (Exception e)
        {
            Debug.LogError("ModuleResourcesLoader 加载GLB文件失败 " + modelPath);
            Debug.LogError(e);
            // A root that never reached the cache (e.g. the file is missing) is not left behind.
            if (rootGameObj != null && !m_glbCache.ContainsValue(rootGameObj))
            {
                Object.Destroy(rootGameObj);
            }
        }

        return clone;
    }

    public async UniTask<AudioClip> LoadAudioClipFromFile(string path)
    {
        string audioUriPath = path.StartsWith("file://") ? path : ("file://" + path);
        AudioClip clip = null;
        using (var www = UnityWebRequestMultimedia.GetAudioClip(audioUriPath,
            AudioType.MPEG))
        {
            // A failed request makes the await throw; its result is checked below.
            try { await www.SendWebRequest(); } catch (UnityWebRequestException) { }
            if (www.result == UnityWebRequest.Result.Success)
            {
                clip = DownloadHandlerAudioClip.GetContent(www);
            }
            else
            {
                Debug.LogError("ModuleResourcesLoader 加载音频(MP3)文件失败 " + path + " \n 错误：" + www.error);
            }
        }

        return clip;
    }

    public async UniTask<Texture2D> LoadTextureFromFileAsync(string path)
    {
        Texture2D texture2D = null;
        // A null or empty path returns null without logging anything.
        if (!string.IsNullOrEmpty(path))
        {
            // A hit returns the same Texture2D instance, so a change made by one caller is seen by
            // all of them.
            if (m_picturesCache.ContainsKey(path))
            {
                texture2D = m_picturesCache[path];
            }
            else
            {
                string pathUri = path.StartsWith("file://") ? path : ("file://" + path);
                using (UnityWebRequest request = UnityWebRequestTexture.GetTexture(pathUri))
                {
                    try { await request.SendWebRequest(); } catch (UnityWebRequestException) { }
                    if (request.result != UnityWebRequest.Result.Success)
                    {
                        Debug.LogError("ModuleResourcesLoader 加载图片文件失败 " + path + " \n 错误：" + (request.error));
                    }
                    else
                    {
                        texture2D = DownloadHandlerTexture.GetContent(request);
                        // Uses the same eviction order as the model cache, but the limit is above
                        // ten. At eleven entries one is removed before the add, so the cache stays
                        // at eleven.
                        if (m_picturesCache.Count > 10)
                        {
                            var firstKey = m_picturesCache.Keys.First();
                            m_picturesCache.Remove(firstKey);
                        }

                        m_picturesCache[path] = texture2D;
                    }
                }
            }
        }

        return texture2D;
    }

    /// <summary>
    /// Builds the sprite over the whole texture with the pivot at its centre. Each call creates a
    /// new Sprite, even when the texture came from the cache. A failed texture load gives null.
    /// </summary>
    public async UniTask<Sprite> LoadSpriteFromFileAsync(string path)
    {
        Sprite sprite = null;
        var texture2D = await LoadTextureFromFileAsync(path);
        if (texture2D != null)
        {
            sprite = Sprite.Create(texture2D, new Rect(0f, 0f, texture2D.width, texture2D.height),
                new Vector2(0.5f, 0.5f));
        }

        return sprite;
    }

    protected virtual async UniTask<AssetBundle> LoadAssetBundleAsync(string moduleIdent)
    {
        // The map key comes from ModuleConfig, while the file path comes from
        // ModulePackageManager. Subclasses may override this method.
        string ABName = ModuleConfig.ModuleBundleFileName(moduleIdent);
        AssetBundle ab = null;
        // One load at a time, so a second request for a module whose bundle is still loading waits
        // and then finds it in the map instead of loading the same file again.
        await m_bundleLoadSlim.WaitAsync();
        try
        {
            if (m_assetBundles.TryGetValue(ABName, out ab))
            {
                Debug.Log("ModuleResourcesLoader AssetBundle文件已加载过，返回缓存即可:" + ABName + " ");
            }
            else
            {
                var path = ModulePackageManager.GetModuleAssetBundlePath(moduleIdent);
                Debug.Log("ModuleResourcesLoader AssetBundle文件开始加载:" + path + " ");
                ab = await AssetBundle.LoadFromFileAsync(path);
                // A failed load is not stored, so the next request for that module reads the file
                // again.
                if (ab != null)
                {
                    m_assetBundles.Add(ABName, ab);
                    Debug.Log("ModuleResourcesLoader AssetBundle文件加载成功:" + path + " ");
                }
                else
                {
                    Debug.LogError("ModuleResourcesLoader AssetBundle文件加载失败:" + path);
                }
            }
        }
        finally
        {
            m_bundleLoadSlim.Release();
        }

        return ab;
    }

    public virtual async UniTask<T> LoadAssetAsync<T>(string moduleIdent, string assetName) where T : Object
    {
        T item = default(T);
        AssetBundle assetBundle = await LoadAssetBundleAsync(moduleIdent);
        if (assetBundle == null)
        {
            return null;
        }

        // Null also when no asset has that name or the asset is not a T, since the as cast yields
        // null in that case.
        item = await assetBundle.LoadAssetAsync(assetName) as T;
        if (item == null)
        {
            Debug.LogError(string.Concat("ModuleResourcesLoader AssetBundle:", assetBundle.name, " 文件 资源:", assetName,
                " 加载失败：bundle中不存在这个目标" + assetName));
            return null;
        }

        return item;
    }

    /// <summary>
    /// Unload(true) also destroys every object already loaded from the bundle. An unknown module is
    /// ignored. A later LoadAssetAsync for the module reads the file again.
    /// </summary>
    public void UnloadAssetBundle(string moduleIdent) {
        string key = ModuleConfig.ModuleBundleFileName(moduleIdent);
        if (m_assetBundles.TryGetValue(key, out AssetBundle value)) {
            value.Unload(true);
            m_assetBundles.Remove(key);
        }
    }
}
}
