// Stands in for UnityEditor.PrefabUtility: prefab assets are prefab JSON files (UnityEngine.StandIn.PrefabJson);
// an instance keeps a link to its prefab asset's path.
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.StandIn;
using Object = UnityEngine.Object;

namespace UnityEditor
{
    public enum PrefabInstanceStatus { NotAPrefab = 0, Connected = 1, MissingAsset = 3 }

    public enum InteractionMode { AutomatedAction, UserAction }

    public static partial class PrefabUtility
    {
        static readonly ConditionalWeakTable<GameObject, string> s_Links = new();

        public delegate void PrefabInstanceUpdated(GameObject instance);
        public static event PrefabInstanceUpdated prefabInstanceUpdated;

        public static GameObject SaveAsPrefabAsset(GameObject instanceRoot, string assetPath)
        {
            File.WriteAllText(StandInPaths.Resolve(assetPath), PrefabJson.Write(instanceRoot));
            AssetDatabase.Forget(assetPath);
            return AssetDatabase.LoadAssetAtPath<GameObject>(assetPath);
        }

        public static GameObject LoadPrefabContents(string assetPath)
        {
            GameObject go = PrefabJson.Read(File.ReadAllText(StandInPaths.Resolve(assetPath)));
            go.name = Path.GetFileNameWithoutExtension(assetPath);
            return go;
        }

        public static void UnloadPrefabContents(GameObject contentsRoot) => Object.DestroyImmediate(contentsRoot);

        // A copy of the prefab asset in the open scene, linked to the asset.
        public static Object InstantiatePrefab(Object assetComponentOrGameObject)
        {
            GameObject asset = assetComponentOrGameObject as GameObject ?? (assetComponentOrGameObject as Component)?.gameObject;
            GameObject go = Object.Instantiate(asset);
            go.name = asset.name;
            string path = AssetDatabase.GetAssetPath(asset);
            if (path != "") s_Links.AddOrUpdate(go, path);
            return go;
        }

        static GameObject GameObjectOf(Object o) => o as GameObject ?? (o as Component)?.gameObject;

        // The instance root linked to a prefab asset that holds this object, or null.
        static GameObject InstanceRoot(GameObject go, out string path)
        {
            path = null;
            for (Transform t = go == null ? null : go.transform; t != null; t = t.parent)
                if (s_Links.TryGetValue(t.gameObject, out path)) return t.gameObject;
            return null;
        }

        public static bool IsPartOfPrefabInstance(Object componentOrGameObject) => InstanceRoot(GameObjectOf(componentOrGameObject), out _) != null;

        public static PrefabInstanceStatus GetPrefabInstanceStatus(Object componentOrGameObject)
        {
            if (InstanceRoot(GameObjectOf(componentOrGameObject), out string path) == null) return PrefabInstanceStatus.NotAPrefab;
            return File.Exists(StandInPaths.Resolve(path)) ? PrefabInstanceStatus.Connected : PrefabInstanceStatus.MissingAsset;
        }

        // The object of the prefab asset that this instance object was made from (same place in the hierarchy).
        public static T GetCorrespondingObjectFromSource<T>(T componentOrGameObject) where T : Object
        {
            GameObject go = GameObjectOf(componentOrGameObject);
            GameObject root = InstanceRoot(go, out string path);
            if (root == null) return null;
            var names = new List<string>();
            // The source object is matched by its chain of names below the instance root through
            // Transform.Find, so objects with duplicate sibling names resolve to the first match,
            // and a component resolves to the first of its type there; Unity follows its internal
            // object links instead.
            for (Transform t = go.transform; t != root.transform; t = t.parent) names.Insert(0, t.name);
            GameObject asset = AssetDatabase.LoadAssetAtPath<GameObject>(path);
            Transform found = names.Count == 0 || asset == null ? asset?.transform : asset.transform.Find(string.Join("/", names));
            if (found == null) return null;
            return componentOrGameObject is Component c ? found.GetComponent(c.GetType()) as T : found.gameObject as T;
        }

        // Writes the instance back to its prefab asset; the root keeps the asset's own position and rotation.
        public static void ApplyPrefabInstance(GameObject instanceRoot, InteractionMode action)
        {
            GameObject root = InstanceRoot(instanceRoot, out string path);
            if (root == null) throw new System.ArgumentException("不是预制件实例: " + instanceRoot.name);
            GameObject asset = AssetDatabase.LoadAssetAtPath<GameObject>(path);
            Transform t = root.transform;
            (Vector3 pos, Quaternion rot) = (t.localPosition, t.localRotation);
            if (asset != null) (t.localPosition, t.localRotation) = (asset.transform.localPosition, asset.transform.localRotation);
            string json = PrefabJson.Write(root);
            (t.localPosition, t.localRotation) = (pos, rot);
            File.WriteAllText(StandInPaths.Resolve(path), json);
            AssetDatabase.Forget(path);
            // Raised once, for this root only, while Unity raises it for each instance in the open
            // scenes that the change updates.
            prefabInstanceUpdated?.Invoke(root);
        }
    }
}
