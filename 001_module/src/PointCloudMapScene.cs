using System;
using System.IO;

using Cysharp.Threading.Tasks;
using GLTFast;
using GLTFast.Logging;
using lanralia.pelletor.module;
using UnityEditor;
using UnityEditor.SceneManagement;
using UnityEngine;
using UnityEngine.SceneManagement;

[InitializeOnLoadAttribute]
public static class PointCloudMapScene
{
    /// <summary>
    /// Runs on every domain reload; it picks up a map object that survived the reload so that
    /// IsShowMap stays correct.
    /// </summary>
    static PointCloudMapScene()
    {
        EditorSceneManager.sceneClosed += OnSceneClosed;

        var allObjects = Resources.FindObjectsOfTypeAll<GameObject>();
        foreach (var go in allObjects)
        {
            if (go.name == MapObjectName && go.scene.isLoaded)
            {
                s_CurrentMapGameObj = go;
                break;
            }
        }
    }

    /// <summary>
    /// A fixed name that identifies the map root among scene objects.
    /// </summary>
    const string MapObjectName = "d5e04bcb-c304-4ffc-b16b-1b8d0f6616de";
    private static GameObject s_CurrentMapGameObj = null;
    // The import behind the shown map; disposing it frees the map's meshes, materials and textures.
    private static GltfImport s_CurrentGltf = null;

    public static System.Action<bool> MapListener;

    public static bool IsShowMap
    {
        get
        {
            // A destroyed object compares equal to null in Unity, so this turns false after
            // HideMap.
            return s_CurrentMapGameObj != null;
        }
    }

    private static void OnSceneClosed(Scene scene)
    {
        MapListener?.Invoke(false);
        HideMap();
    }

    private async static UniTask<GameObject> LoadGLBMeshesWithMaterials(string path)
    {
        if (!File.Exists(path))
        {
            UnityEngine.Debug.LogError($"点云地图GLB文件不存在: {path}");
            return null;
        }

        string fileUrl = path;
        // On the Windows editor the path gets a "file:" prefix before it is passed to glTFast.
        if (Application.platform == RuntimePlatform.WindowsEditor)
        {
            fileUrl = "file:" + path;
        }

        GltfImport gltf = new GltfImport(null, new GenericDeferAgent(0.5f), null, new ConsoleLogger());

        bool success = await gltf.Load(fileUrl);

        if (!success)
        {
            UnityEngine.Debug.LogError($"加载点云地图GLB文件失败");
            gltf.Dispose();
            return null;
        }

        // 修改材质 Shader
        for (int i = 0; i < gltf.MaterialCount; i++)
        {
            Material mat = gltf.GetMaterial(i);
            // Every imported material is switched to the point-cloud shader before the scene is
            // instantiated.
            mat.shader  = Shader.Find("Shader Graphs/PointCloudMap");
        }

        var gltfParent = new GameObject(MapObjectName);
        gltfParent.transform.position = Vector3.zero;
        gltfParent.transform.rotation = Quaternion.identity;
        gltfParent.transform.localScale = Vector3.one;

        await gltf.InstantiateMainSceneAsync(gltfParent.transform);
        s_CurrentGltf?.Dispose();
        s_CurrentGltf = gltf;

        // The map and all its children are hidden from the hierarchy, cannot be edited and are not
        // saved with the scene, so the user cannot pick or save them by hand.
        SetFlags(gltfParent.transform, HideFlags.NotEditable | HideFlags.HideInHierarchy | HideFlags.DontSaveInEditor);
        return gltfParent;
    }

    private static void SetFlags(Transform trans, HideFlags flags)
    {
        trans.gameObject.hideFlags = flags;
        foreach (Transform item in trans)
        {
            item.gameObject.hideFlags = flags;
            SetFlags(item, flags);
        }
    }

    /// <summary>
    /// async void: exceptions from loading are not returned to the caller. The old map is destroyed
    /// before the new file is checked, and a map that finished loading meanwhile is destroyed when
    /// this one replaces it.
    /// </summary>
    public async static void ShowMap(string fileName)
    {
        if (s_CurrentMapGameObj != null) UnityEngine.Object.DestroyImmediate(s_CurrentMapGameObj);
        string fullPath = ModuleSettings.Instance.PointCloudMapPath() + "/" + fileName;
        if (File.Exists(fullPath))
        {
            GameObject map = await LoadGLBMeshesWithMaterials(fullPath);
            if (s_CurrentMapGameObj != null) UnityEngine.Object.DestroyImmediate(s_CurrentMapGameObj);
            s_CurrentMapGameObj = map;
            MapListener?.Invoke(map != null);
        }
    }

    public static void HideMap()
    {
        if (s_CurrentMapGameObj != null)
        {
            UnityEngine.Object.DestroyImmediate(s_CurrentMapGameObj);
        }
        s_CurrentGltf?.Dispose();
        s_CurrentGltf = null;
    }

}
