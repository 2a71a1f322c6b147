// Stands in for UnityEditor.AssetDatabase: the project's assets are the files under <project>/Assets, each with a
// .meta (guid, bundle name) next to it; "Packages/..." paths read the package copy beside the program.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.StandIn;
using UnityEngine.UIElements;
using Object = UnityEngine.Object;

namespace UnityEditor
{
    public static partial class AssetDatabase
    {
        static readonly Dictionary<string, (Object obj, DateTime time)> s_Loaded = new();
        static readonly ConditionalWeakTable<Object, string> s_Paths = new();
        static readonly HashSet<Object> s_Dirty = new(ReferenceEqualityComparer.Instance);
        static readonly Dictionary<string, string> s_Guids = new();

        internal static string Norm(string path) => path.Replace('\\', '/').TrimEnd('/');
        internal static string Full(string path) => StandInPaths.Resolve(path);
        static bool Exists(string path) => File.Exists(Full(path)) || Directory.Exists(Full(path));

        // Every file and folder Unity would see under a folder: no .meta, nothing hidden, no "name~" folders.
        internal static IEnumerable<string> All(string folder)
        {
            if (!Directory.Exists(Full(folder))) yield break;
            foreach (string e in Directory.EnumerateFileSystemEntries(Full(folder)).OrderBy(x => x, StringComparer.Ordinal))
            {
                string n = Path.GetFileName(e);
                if (n.StartsWith(".") || n.EndsWith("~") || n.EndsWith(".meta")) continue;
                string p = folder + "/" + n;
                yield return p;
                if (Directory.Exists(e)) foreach (string c in All(p)) yield return c;
            }
        }

        // The asset's .meta, written with a new guid when an asset under Assets has none yet; null when the asset
        // (or a package file's .meta) is missing.
        internal static AssetMeta Meta(string path)
        {
            path = Norm(path);
            if (!Exists(path)) return null;
            var meta = new AssetMeta(path, Full(path) + ".meta");
            if (!File.Exists(meta.File))
            {
                if (!path.StartsWith("Assets")) return null;
                meta.Create(Directory.Exists(Full(path)));
            }
            meta.Read();
            s_Guids[meta.Guid] = path;
            return meta;
        }

        public static string AssetPathToGUID(string path) => Meta(path)?.Guid ?? "";

        public static string GUIDToAssetPath(string guid)
        {
            if (s_Guids.TryGetValue(guid, out string p) && Meta(p)?.Guid == guid) return p;
            // Only assets under Assets are searched here, unlike Unity, which also resolves the
            // guids of package assets.
            foreach (string a in All("Assets")) if (Meta(a).Guid == guid) return a;
            return "";
        }

        public static string[] FindAssets(string filter) => FindAssets(filter, null);

        public static string[] FindAssets(string filter, string[] searchInFolders)
        {
            string[] words = filter.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            string[] types = words.Where(w => w.StartsWith("t:")).Select(w => w.Substring(2)).ToArray();
            // Words with any other prefix, such as l: for labels, are dropped in this stub,
            // whereas Unity filters by them.
            string[] names = words.Where(w => !w.Contains(':')).ToArray();
            var guids = new List<string>();
            foreach (string folder in searchInFolders ?? new[] { "Assets" })
                foreach (string p in All(Norm(folder)))
                {
                    string name = Path.GetFileNameWithoutExtension(p);
                    if (!names.All(w => name.Contains(w, StringComparison.OrdinalIgnoreCase))) continue;
                    if (types.Length > 0 && !TypeNames(p).Any(t => types.Contains(t, StringComparer.OrdinalIgnoreCase))) continue;
                    if (Meta(p) is AssetMeta m) guids.Add(m.Guid);
                }
            return guids.Distinct().ToArray();
        }

        static IEnumerable<string> TypeNames(string path)
        {
            if (Directory.Exists(Full(path))) yield break;
            for (Type t = AssetType(path); t != null && t != typeof(object); t = t.BaseType) yield return t.Name;
        }

        static Type AssetType(string path) => Path.GetExtension(path).ToLowerInvariant() switch
        {
            ".prefab" => typeof(GameObject),
            ".asset" => AssetYaml.TypeOf(File.ReadAllText(Full(path))) ?? typeof(ScriptableObject),
            ".png" or ".jpg" or ".jpeg" => typeof(Texture2D),
            ".uxml" => typeof(VisualTreeAsset),
            _ => typeof(TextAsset),
        };

        public static T LoadAssetAtPath<T>(string assetPath) where T : Object => LoadAssetAtPath(assetPath, typeof(T)) as T;

        public static Object LoadAssetAtPath(string assetPath, Type type)
        {
            if (string.IsNullOrEmpty(assetPath)) return null;
            string path = Norm(assetPath);
            if (!path.StartsWith("Assets/") && !path.StartsWith("Packages/")) return null;
            if (s_Loaded.TryGetValue(path, out var e) && e.obj != null) return type.IsInstanceOfType(e.obj) ? e.obj : null;
            string full = Full(path);
            if (!File.Exists(full)) return null;
            Object obj = Path.GetExtension(path).ToLowerInvariant() switch
            {
                ".uxml" => VisualTreeAsset.FromFile(full),
                ".prefab" => PrefabJson.Read(File.ReadAllText(full)),
                ".asset" => AssetYaml.Read(File.ReadAllText(full)) ?? (type.IsAbstract ? null : (Object)Activator.CreateInstance(type)),
                ".png" or ".jpg" or ".jpeg" => LoadTexture(full),
                _ => new TextAsset(File.ReadAllText(full)),
            };
            if (obj == null) return null;
            obj.name = Path.GetFileNameWithoutExtension(path);
            Remember(path, obj);
            // Only the main object is matched in this stub, whereas Unity also returns a sub-asset
            // of the asked type, such as a component on a prefab's root.
            return type.IsInstanceOfType(obj) ? obj : null;
        }

        static Texture2D LoadTexture(string full)
        {
            var tex = new Texture2D(2, 2);
            tex.LoadImage(File.ReadAllBytes(full));
            return tex;
        }

        static void Remember(string path, Object obj)
        {
            s_Loaded[path] = (obj, File.GetLastWriteTimeUtc(Full(path)));
            s_Paths.AddOrUpdate(obj, path);
            Meta(path);
        }

        // Drops the loaded object of a path written outside the loaded object, so the next load reads the file.
        internal static void Forget(string path) => s_Loaded.Remove(Norm(path));

        public static string GetAssetPath(Object assetObject)
        {
            if (assetObject == null) return "";
            if (s_Paths.TryGetValue(assetObject, out string p) && s_Loaded.TryGetValue(p, out var e) && ReferenceEquals(e.obj, assetObject)) return p;
            if (assetObject is Component c) return GetAssetPath(c.gameObject);
            if (assetObject is GameObject g && g.transform.parent != null) return GetAssetPath(g.transform.root.gameObject);
            return "";
        }

        public static bool Contains(Object obj) => GetAssetPath(obj) != "";

        internal static void SetDirty(Object obj) => s_Dirty.Add(obj);

        public static void CreateAsset(Object asset, string path)
        {
            path = Norm(path);
            asset.name = Path.GetFileNameWithoutExtension(path);
            Write(asset, path);
        }

        static void Write(Object asset, string path)
        {
            // Objects other than ScriptableObjects and GameObjects are written as an empty file in
            // this stub, whereas Unity serializes them.
            File.WriteAllText(Full(path), asset switch
            {
                ScriptableObject so => AssetYaml.Write(so),
                GameObject go => PrefabJson.Write(go),
                _ => "",
            });
            Remember(path, asset);
        }

        // Writes back every dirty asset: ScriptableObjects as YAML, prefab assets (or their parts) as prefab JSON.
        public static void SaveAssets()
        {
            foreach (Object o in s_Dirty.ToList())
            {
                string p = o == null ? "" : GetAssetPath(o);
                if (p != "") Write(s_Loaded[p].obj, p);
            }
            s_Dirty.Clear();
        }

        // Imports new files (writes their .meta), deletes .meta files whose asset is gone, and forgets loaded
        // objects whose file changed on disk.
        public static void Refresh()
        {
            // As Unity does, an asset whose .meta repeats an older asset's guid (a copied folder) gets a new guid.
            foreach (var g in All("Assets").Select(Meta).GroupBy(m => m.Guid).Where(g => g.Count() > 1))
                foreach (var m in g.OrderBy(m => File.GetLastWriteTimeUtc(m.File)).Skip(1)) { m.NewGuid(); s_Guids[m.Guid] = m.Path; }
            foreach (string d in All("Assets").Prepend("Assets").Where(p => Directory.Exists(Full(p))))
                foreach (string m in Directory.GetFiles(Full(d), "*.meta"))
                    if (!File.Exists(m[..^5]) && !Directory.Exists(m[..^5])) File.Delete(m);
            foreach (var kv in s_Loaded.ToList())
            {
                string f = Full(kv.Key);
                if (!File.Exists(f) || File.GetLastWriteTimeUtc(f) != kv.Value.time) s_Loaded.Remove(kv.Key);
            }
        }

        public static string GenerateUniqueAssetPath(string path)
        {
            path = Norm(path);
            if (!Exists(path)) return path;
            string dir = Path.GetDirectoryName(path).Replace('\\', '/'), name = Path.GetFileNameWithoutExtension(path), ext = Path.GetExtension(path);
            for (int i = 1; ; i++)
                if (!Exists($"{dir}/{name} {i}{ext}")) return $"{dir}/{name} {i}{ext}";
        }

        public static string[] GetAllAssetBundleNames() =>
            All("Assets").Select(p => Meta(p).BundleFullName).Where(n => n != "").Distinct().OrderBy(n => n, StringComparer.Ordinal).ToArray();

        public static string[] GetAssetPathsFromAssetBundle(string assetBundleName) =>
            All("Assets").Where(p => File.Exists(Full(p)) && Meta(p).BundleFullName == assetBundleName).ToArray();

        // Unless forced, a name still set on an asset is kept; forced, it is taken off every asset.
        public static bool RemoveAssetBundleName(string assetBundleName, bool forceRemove)
        {
            var used = All("Assets").Select(Meta).Where(m => m.BundleFullName == assetBundleName).ToList();
            if (used.Count > 0 && !forceRemove) return false;
            foreach (AssetMeta m in used) m.SetBundle("", "");
            return true;
        }

        // Bundle names live only in the .meta files, so once no asset uses a name it is gone already.
        public static void RemoveUnusedAssetBundleNames() { }
    }

    // One asset's .meta file (Unity-like YAML).
    internal class AssetMeta
    {
        public readonly string Path, File;
        public string Guid = "", Bundle = "", Variant = "";
        public AssetMeta(string path, string file) { Path = path; File = file; }
        public string BundleFullName => Variant == "" || Bundle == "" ? Bundle : Bundle + "." + Variant;

        public void Create(bool folder)
        {
            string importer = folder ? "DefaultImporter" : System.IO.Path.GetExtension(Path).ToLowerInvariant() switch
            {
                ".prefab" => "PrefabImporter",
                ".asset" => "NativeFormatImporter",
                ".png" or ".jpg" or ".jpeg" => "TextureImporter",
                ".cs" => "MonoImporter",
                ".txt" or ".json" or ".bytes" or ".xml" => "TextScriptImporter",
                _ => "DefaultImporter",
            };
            System.IO.File.WriteAllText(File, $"fileFormatVersion: 2\nguid: {System.Guid.NewGuid():N}\n" + (folder ? "folderAsset: yes\n" : "") +
                $"{importer}:\n  externalObjects: {{}}\n  userData: \n  assetBundleName: \n  assetBundleVariant: \n");
        }

        public void NewGuid()
        {
            Guid = System.Guid.NewGuid().ToString("N");
            System.IO.File.WriteAllLines(File, System.IO.File.ReadAllLines(File).Select(l => l.StartsWith("guid:") ? "guid: " + Guid : l));
        }

        public void Read()
        {
            foreach (string line in System.IO.File.ReadAllLines(File))
            {
                string t = line.Trim();
                if (t.StartsWith("guid:")) Guid = t.Substring(5).Trim();
                else if (t.StartsWith("assetBundleName:")) Bundle = t.Substring(16).Trim();
                else if (t.StartsWith("assetBundleVariant:")) Variant = t.Substring(19).Trim();
            }
        }

        public void SetBundle(string bundle, string variant)
        {
            Bundle = bundle; Variant = variant;
            var lines = System.IO.File.ReadAllLines(File).ToList();
            Put(lines, "assetBundleName", bundle);
            Put(lines, "assetBundleVariant", variant);
            System.IO.File.WriteAllText(File, string.Join("\n", lines) + "\n");
        }

        static void Put(List<string> lines, string key, string value)
        {
            int i = lines.FindIndex(l => l.Trim().StartsWith(key + ":"));
            if (i < 0) lines.Add($"  {key}: {value}");
            else lines[i] = lines[i].Substring(0, lines[i].IndexOf(key)) + $"{key}: {value}";
        }
    }
}
